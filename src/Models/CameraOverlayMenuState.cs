/*
 * Flags the live camera overlay reads to pick its pause and audio icons.
 */
namespace MobileClientV2.Models
{
    public class CameraOverlayMenuState
    {
        public bool IsPaused { get; set; }
        public bool IsAudioAvailable { get; set; }
        public bool IsAudioEnabled { get; set; }
    }
}
