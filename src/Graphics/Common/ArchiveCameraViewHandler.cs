using Android.Graphics;
using Android.Views;
using Microsoft.Maui.Handlers;
using RectF = Android.Graphics.RectF;

namespace MobileClientV2.Graphics.Common;

// Native side of ArchiveCameraView: a SurfaceView whose surface goes to the view for the hardware
// decoders, and on which MJPEG bitmaps are drawn, fitted or filling the view.
public class ArchiveCameraViewHandler : ViewHandler<ArchiveCameraView, SurfaceView>
{
    public static readonly IPropertyMapper<ArchiveCameraView, ArchiveCameraViewHandler> Mapper =
        new PropertyMapper<ArchiveCameraView, ArchiveCameraViewHandler>(ViewMapper);

    private readonly SurfaceCallback _callback;
    private ArchiveCameraView? _view;
    private Bitmap? _lastFrame;

    public ArchiveCameraViewHandler() : base(Mapper)
    {
        _callback = new SurfaceCallback(this);
    }

    protected override SurfaceView CreatePlatformView() => new(MainActivity.Instance);

    protected override void ConnectHandler(SurfaceView platformView)
    {
        base.ConnectHandler(platformView);
        _view = VirtualView;
        _view.FrameReady += OnFrameReady;
        _view.FillModeChanged += OnFillModeChanged;
        _view.VideoSizeChanged += OnVideoSizeChanged;
        platformView.Holder.AddCallback(_callback);
    }

    protected override void DisconnectHandler(SurfaceView platformView)
    {
        platformView.Holder.RemoveCallback(_callback);
        if (_view != null)
        {
            _view.FrameReady -= OnFrameReady;
            _view.FillModeChanged -= OnFillModeChanged;
            _view.VideoSizeChanged -= OnVideoSizeChanged;
            _view = null;
        }
        _lastFrame?.Dispose();
        _lastFrame = null;
        base.DisconnectHandler(platformView);
    }

    /// <summary>
    /// Draws the last MJPEG frame again, e.g. after the view changed size; does nothing before the
    /// first frame or while a hardware decoder owns the surface.
    /// </summary>
    public void RedrawLastFrame()
    {
        if (_lastFrame != null)
            Draw();
    }

    // The view hands over its bitmap: the previous one is released here. Null clears to black.
    private void OnFrameReady(Bitmap? bitmap)
    {
        if (_lastFrame != bitmap)
            _lastFrame?.Dispose();
        _lastFrame = bitmap;
        Draw();
    }

    private void OnFillModeChanged(bool fill) => RedrawLastFrame();

    // The decoder renders at the video's size and the surface scales it to the view.
    private void OnVideoSizeChanged(int width, int height) => PlatformView.Holder.SetFixedSize(width, height);

    private void Draw()
    {
        var holder = PlatformView.Holder;
        var canvas = holder.LockCanvas();
        if (canvas == null)
            return;

        canvas.DrawColor(Android.Graphics.Color.Black);
        if (_lastFrame is { Width: > 0, Height: > 0 } frame)
        {
            float width = PlatformView.Width, height = PlatformView.Height;
            var scale = _view?.FillMode == true
                ? Math.Max(width / frame.Width, height / frame.Height)
                : Math.Min(width / frame.Width, height / frame.Height);
            float left = (width - frame.Width * scale) / 2, top = (height - frame.Height * scale) / 2;
            canvas.DrawBitmap(frame, null, new RectF(left, top, width - left, height - top), null);
        }
        holder.UnlockCanvasAndPost(canvas);
    }

    private sealed class SurfaceCallback : Java.Lang.Object, ISurfaceHolderCallback
    {
        private readonly ArchiveCameraViewHandler _handler;

        public SurfaceCallback(ArchiveCameraViewHandler handler) => _handler = handler;

        public void SurfaceCreated(ISurfaceHolder holder)
        {
            if (holder.Surface != null)
                _handler._view?.SetSurface(holder.Surface);
        }

        public void SurfaceChanged(ISurfaceHolder holder, Format format, int width, int height) => _handler.RedrawLastFrame();

        public void SurfaceDestroyed(ISurfaceHolder holder) { }
    }
}
