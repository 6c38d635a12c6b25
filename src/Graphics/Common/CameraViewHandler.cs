using Android.Graphics;
using Android.Views;
using Microsoft.Maui.Handlers;
using Color = Android.Graphics.Color;
using RectF = Android.Graphics.RectF;

namespace MobileClientV2.Graphics.Common;

/// <summary>
/// Shows CameraView on a SurfaceView. H.264/H.265 decoders render into its surface themselves;
/// MJPEG bitmaps are drawn onto it, fitted and centred on black. The last bitmap is kept, so a
/// recreated surface shows it again.
/// </summary>
public class CameraViewHandler : ViewHandler<CameraView, SurfaceView>
{
    public static PropertyMapper<CameraView, CameraViewHandler> Mapper = new(ViewMapper);

    private readonly object _sync = new();
    private readonly SurfaceCallback _callback;
    private Bitmap? _lastBitmap;

    public CameraViewHandler() : base(Mapper)
    {
        _callback = new SurfaceCallback(this);
    }

    protected override SurfaceView CreatePlatformView() => new SurfaceView(Android.App.Application.Context);

    protected override void ConnectHandler(SurfaceView platformView)
    {
        base.ConnectHandler(platformView);
        VirtualView.FrameReady += OnFrameReady;
        platformView.Holder.AddCallback(_callback);
    }

    protected override void DisconnectHandler(SurfaceView platformView)
    {
        platformView.Holder.RemoveCallback(_callback);
        VirtualView.FrameReady -= OnFrameReady;
        base.DisconnectHandler(platformView);
    }

    /// <summary>
    /// Called on the decoder thread; the previous bitmap is recycled once it is replaced.
    /// </summary>
    private void OnFrameReady(Bitmap? bitmap)
    {
        lock (_sync)
        {
            if (_lastBitmap != bitmap)
                _lastBitmap?.Recycle();

            _lastBitmap = bitmap;
            Draw();
        }
    }

    private void Draw()
    {
        var view = PlatformView;
        if (view?.Holder.Surface is not { IsValid: true })
            return;

        var canvas = view.Holder.LockCanvas();
        if (canvas == null)
            return;

        canvas.DrawColor(Color.Black);

        if (_lastBitmap is { IsRecycled: false } bitmap)
        {
            float scale = Math.Min((float)view.Width / bitmap.Width, (float)view.Height / bitmap.Height);
            float width = bitmap.Width * scale, height = bitmap.Height * scale;
            float left = (view.Width - width) / 2, top = (view.Height - height) / 2;

            canvas.DrawBitmap(bitmap, null, new RectF(left, top, left + width, top + height), null);
        }

        view.Holder.UnlockCanvasAndPost(canvas);
    }

    private sealed class SurfaceCallback : Java.Lang.Object, ISurfaceHolderCallback
    {
        private readonly CameraViewHandler _handler;

        public SurfaceCallback(CameraViewHandler handler) => _handler = handler;

        public void SurfaceCreated(ISurfaceHolder holder)
        {
            if (holder.Surface != null)
                _handler.VirtualView?.SetSurface(holder.Surface);
        }

        /// <summary>
        /// Only an MJPEG frame is redrawn: a surface that a decoder renders into is left alone.
        /// </summary>
        public void SurfaceChanged(ISurfaceHolder holder, Format format, int width, int height)
        {
            lock (_handler._sync)
                if (_handler._lastBitmap != null)
                    _handler.Draw();
        }

        public void SurfaceDestroyed(ISurfaceHolder holder)
        {
        }
    }
}
