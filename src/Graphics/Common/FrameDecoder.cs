using Android.Graphics;
using MobileClientV2.Graphics.H264;
using MobileClientV2.Graphics.H265;
using MobileClientV2.Graphics.MJPEG;
using MobileClientV2.Interfaces;

namespace MobileClientV2.Graphics.Common;

/// <summary>
/// Decodes a live or archive stream with the decoder for its format ("mjpeg", "h264" or "h265")
/// and passes on its frames: MJPEG bitmaps, or null for each frame an H.26x decoder rendered to
/// its surface. Any other format gets no decoder, and StartDecoding then returns at once.
/// </summary>
public class FrameDecoder : IFrameDecoder
{
    private readonly IFrameDecoder? _decoder;

    public event Action<Bitmap>? FrameReady;
    /// <summary>
    /// The size from the SPS, or of an MJPEG bitmap that differs from the one before.
    /// </summary>
    public event Action<int, int>? VideoSizeChanged;

    public string Format { get; }

    public FrameDecoder(Stream stream, string format)
    {
        Format = format;

        switch (format)
        {
            case "mjpeg":
                var mjpeg = new MjpegStreamDecoder(stream);
                var size = (0, 0);
                mjpeg.FrameReady += bitmap =>
                {
                    if (bitmap != null && size != (bitmap.Width, bitmap.Height))
                    {
                        size = (bitmap.Width, bitmap.Height);
                        VideoSizeChanged?.Invoke(bitmap.Width, bitmap.Height);
                    }

                    FrameReady?.Invoke(bitmap!);
                };
                _decoder = mjpeg;
                break;

            case "h264":
                var h264 = new H264StreamDecoder(stream);
                h264.FrameReady += bitmap => FrameReady?.Invoke(bitmap!);
                h264.VideoSizeChanged += (width, height) => VideoSizeChanged?.Invoke(width, height);
                _decoder = h264;
                break;

            case "h265":
                var h265 = new H265StreamDecoder(stream);
                h265.FrameReady += bitmap => FrameReady?.Invoke(bitmap);
                h265.VideoSizeChanged += (width, height) => VideoSizeChanged?.Invoke(width, height);
                _decoder = h265;
                break;
        }
    }

    public object? GetInternalDecoder() => _decoder;

    public Task StartDecoding(Stream? stream = null, CancellationToken token = default) =>
        _decoder?.StartDecoding(stream, token) ?? Task.CompletedTask;
}
