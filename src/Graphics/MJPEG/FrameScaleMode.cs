/*
 * Ways of scaling an MJPEG frame: Original, Fill or Uniform.
 */
namespace MobileClientV2.Graphics.MJPEG
{
    public enum FrameScaleMode
    {
        Original,
        Fill,
        Uniform
    }
}
