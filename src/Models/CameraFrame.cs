/*
 * Pairs raw frame bytes with their format; Data starts empty, not null.
 */
namespace MobileClientV2.Models;

public class CameraFrame
{
    public byte[] Data { get; set; } = Array.Empty<byte>();
    public CameraFrameFormat Format { get; set; }
}
