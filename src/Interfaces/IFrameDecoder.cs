/*
 * Contract for a decoder that reads an optional stream and reports Android bitmaps through
 * FrameReady.
 */
namespace MobileClientV2.Interfaces
{
    public interface IFrameDecoder
    {
        event Action<Android.Graphics.Bitmap> FrameReady;
        Task StartDecoding(Stream? stream = null, CancellationToken token = default);
    }
}
