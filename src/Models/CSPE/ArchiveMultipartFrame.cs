namespace MobileClientV2.Models.CSPE;

/// <summary>
/// One part of a multipart stream: its content type, the audio format from its headers (0 when
/// absent) and its body.
/// </summary>
public class ArchiveMultipartFrame
{
    public string ContentType { get; set; } = string.Empty;
    public byte[]? Payload { get; set; }
    public int SampleFrequency { get; set; }
    public int BitsPerSample { get; set; }
    public int NumberOfChannels { get; set; }
}
