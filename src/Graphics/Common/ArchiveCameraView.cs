/*
 * Passes video data to subscribers through events: callers push a frame (or null to clear it), a
 * render surface, a video size or a fill mode, and each call raises the matching event, doing
 * nothing when no one is subscribed.
 */
namespace MobileClientV2.Graphics.Common;

// MAUI view that forwards frames, surface and size to the Android native handler
public class ArchiveCameraView : View
{
    public event Action<Android.Graphics.Bitmap?> FrameReady;
    public event Action<Android.Views.Surface> SurfaceReady;
    public event Action<int, int> VideoSizeChanged;

    public bool FillMode { get; set; }
    public event Action<bool> FillModeChanged;

    public void SetFillMode(bool fill)
    {
        FillMode = fill;
        FillModeChanged?.Invoke(fill);
    }

    public void UpdateFrame(Android.Graphics.Bitmap bitmap) => FrameReady?.Invoke(bitmap);
    public void ClearFrame() => FrameReady?.Invoke(null);

    public void SetSurface(Android.Views.Surface surface) => SurfaceReady?.Invoke(surface);

    public void SetVideoSize(int width, int height)
    {
        // Zero or negative sizes are dropped without raising the event, so subscribers only ever
        // see positive dimensions.
        if (width <= 0 || height <= 0)
            return;

        VideoSizeChanged?.Invoke(width, height);
    }
}
