namespace MobileClientV2.Models;

/// <summary>
/// Current audio and pause state shown by the overlay menu of a single camera.
/// </summary>
public class CameraOverlayMenuState
{
    public bool IsAudioAvailable { get; set; }
    public bool IsAudioEnabled { get; set; }
    public bool IsPaused { get; set; }
}
