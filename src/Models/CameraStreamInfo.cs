namespace MobileClientV2.Models
{
    /// <summary>
    /// What the stream info label shows about the live stream; StatusColorHex is #RRGGBB or
    /// #AARRGGBB.
    /// </summary>
    public class CameraStreamInfo
    {
        public string Link { get; set; } = string.Empty;
        public string Resolution { get; set; } = string.Empty;
        public string Fps { get; set; } = string.Empty;
        public string? Codec { get; set; }
        public string StatusMessage { get; set; } = string.Empty;
        public string StatusColorHex { get; set; } = string.Empty;

        public override string ToString() =>
            $"{StatusMessage}  |  FPS: {Fps}  |  {Resolution}  |  {Codec}\n{Link}";
    }
}
