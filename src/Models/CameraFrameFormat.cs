namespace MobileClientV2.Models;

/// <summary>
/// Encoding of the frames delivered by a camera.
/// </summary>
public enum CameraFrameFormat
{
    /// <summary>
    /// Numeric values are explicit, so renumbering or reordering members changes stored or
    /// transmitted format codes.
    /// </summary>
    Jpeg = 0,
    H264 = 1,
    H265 = 2,
    Mpeg4 = 3,
}
