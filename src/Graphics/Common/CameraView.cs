namespace MobileClientV2.Graphics.Common;

// MAUI view that forwards live frames and the surface to the Android native handler
public class CameraView : View
{
    /// <summary>
    /// Listeners receive null when the frame should be cleared; a non-null bitmap is drawn and
    /// then belongs to them.
    /// </summary>
    public event Action<Android.Graphics.Bitmap?>? FrameReady;
    public event Action<Android.Views.Surface>? SurfaceReady;

    public void UpdateFrame(Android.Graphics.Bitmap bitmap) => FrameReady?.Invoke(bitmap);
    public void ClearFrame() => FrameReady?.Invoke(null);

    public void SetSurface(Android.Views.Surface surface) => SurfaceReady?.Invoke(surface);
}
