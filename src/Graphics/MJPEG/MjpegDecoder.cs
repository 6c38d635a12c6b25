/*
 * Decodes encoded still images on a background task and draws the newest one as a MAUI drawable.
 * UpdateFrame stores only the latest bytes, with a version number, and wakes the worker. The
 * worker waits out the frame-rate cap, takes whatever is pending and decodes it. It keeps the
 * result as _nextImage only if no newer frame, clear or disposal arrived meanwhile, then raises
 * InvalidateRequested on the main thread. Draw swaps _nextImage in as _currentImage. The frame and
 * image fields are read and written under _sync, and replaced images are disposed outside the
 * lock.
 */
using System.Diagnostics;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using IImage = Microsoft.Maui.Graphics.IImage;

namespace MobileClientV2.Graphics.MJPEG
{
    public sealed class MjpegDecoder : IDrawable, IDisposable
    {
        private readonly object _sync = new();
        /// <summary>
        /// Starts at 0 with a maximum of 1, so any number of UpdateFrame calls between decodes add
        /// up to a single wake-up.
        /// </summary>
        private readonly SemaphoreSlim _frameSignal = new(0, 1);
        private readonly CancellationTokenSource _decodeCts = new();
        private readonly Task _decodeTask;

        // A low cap keeps a fast source from forcing continuous redraws.
        private int _maxFps = 10;

        // Decode state
        private byte[]? _pendingFrame;
        /// <summary>
        /// _frameVersion counts every UpdateFrame call; _pendingFrameVersion is the count the
        /// pending bytes were stored with, and the worker compares the two to drop results that a
        /// later call has made stale.
        /// </summary>
        private long _frameVersion;
        private long _pendingFrameVersion;

        // Draw state
        private IImage? _currentImage;
        private IImage? _nextImage;
        /// <summary>
        /// Set by a null frame and applied by the next Draw, which then drops the shown image.
        /// </summary>
        private bool _clearRequested;

        /// <summary>
        /// Stopwatch ticks of the last accepted decode, read and written only on the worker; 0
        /// means none yet, so the first frame is not delayed.
        /// </summary>
        private long _lastDecodeTimestamp;
        /// <summary>
        /// Holds 1 while an invalidate is posted to the main thread but has not yet run, so a burst
        /// of frames posts it once.
        /// </summary>
        private int _invalidateScheduled;
        private int _disposed;

        public event Action? InvalidateRequested;

        public MjpegDecoder()
        {
            _decodeTask = Task.Run(DecodeLoopAsync);
        }

        public void SetMaxFps(int fps)
        {
            // Values outside 1 to 25 are clamped; for example, 60 becomes 25 and 0 becomes 1.
            Volatile.Write(ref _maxFps, Math.Clamp(fps, 1, 25));
        }

        // Queues encoded image bytes for decoding; null clears the view.
        public void UpdateFrame(byte[]? data)
        {
            if (Volatile.Read(ref _disposed) != 0) return;

            IImage? replacedNextImage = null;

            lock (_sync)
            {
                // The version is bumped even for null, so any decode still in flight fails its
                // version check and is discarded.
                long frameVersion = ++_frameVersion;
                _pendingFrame = data;
                _pendingFrameVersion = frameVersion;

                if (data == null)
                {
                    // An image that was decoded but not yet drawn is dropped too, so a stale frame
                    // cannot appear after a clear.
                    replacedNextImage = _nextImage;
                    _nextImage = null;
                    _clearRequested = true;
                }
                else
                {
                    _clearRequested = false;
                }
            }

            DisposeImage(replacedNextImage);

            // A null frame needs no decode, only a redraw; real data wakes the worker, which
            // decodes only the latest payload.
            if (data == null)
            {
                ScheduleInvalidate();
                return;
            }

            SignalDecodeWorker();
        }

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            IImage? currentImage;
            IImage? imageToDispose = null;

            lock (_sync)
            {
                // A clear disposes the shown image and leaves the view empty until a new frame is
                // accepted.
                if (_clearRequested)
                {
                    imageToDispose = _currentImage;
                    _currentImage = null;
                    _clearRequested = false;
                }

                if (_nextImage != null)
                {
                    // The ??= keeps an image that a clear already took, so each replaced image is
                    // disposed once.
                    imageToDispose ??= _currentImage;
                    _currentImage = _nextImage;
                    _nextImage = null;
                }

                currentImage = _currentImage;
            }

            // Disposal runs outside the lock so native cleanup does not block the worker or
            // UpdateFrame.
            DisposeImage(imageToDispose);

            // The dirty rect is cleared to transparent first, so an empty view shows nothing.
            canvas.FillColor = Colors.Transparent;
            canvas.FillRectangle(dirtyRect);

            if (currentImage == null)
                return;

            canvas.Antialias = false;
            // Fill stretches the image over the whole dirty rect without keeping its aspect ratio.
            DrawImage(canvas, currentImage, dirtyRect, FrameScaleMode.Fill);
        }

        public void Dispose()
        {
            // Only the first call proceeds; later calls, and ScheduleInvalidate, see _disposed
            // already set.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            try
            {
                _decodeCts.Cancel();
            }
            catch
            {
                // Ignore already-disposed state.
            }

            try
            {
                // Besides the cancellation, the release also wakes a worker that is waiting for a
                // frame.
                _frameSignal.Release();
            }
            catch
            {
                // Ignore semaphore saturation/disposal races.
            }

            IImage? currentImage;
            IImage? nextImage;

            lock (_sync)
            {
                _pendingFrame = null;
                currentImage = _currentImage;
                nextImage = _nextImage;
                _currentImage = null;
                _nextImage = null;
            }

            DisposeImage(currentImage);
            DisposeImage(nextImage);

            // The semaphore and token source are disposed only after the worker task finishes, so
            // the worker does not use them after disposal.
            _ = _decodeTask.ContinueWith(_ =>
                {
                    _frameSignal.Dispose();
                    _decodeCts.Dispose();
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        private async Task DecodeLoopAsync()
        {
            var token = _decodeCts.Token;

            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Cancellation makes WaitAsync throw OperationCanceledException, which ends
                    // the loop through the catch below.
                    await _frameSignal.WaitAsync(token);
                    if (token.IsCancellationRequested)
                        break;

                    await WaitForFrameIntervalAsync(token);

                    byte[]? frameData;
                    long frameVersion;

                    lock (_sync)
                    {
                        // The pending bytes are taken and set to null, so a wake-up with nothing
                        // new pending just loops back.
                        frameData = _pendingFrame;
                        frameVersion = _pendingFrameVersion;
                        _pendingFrame = null;
                    }

                    if (frameData == null)
                        continue;

                    IImage decodedImage;

                    try
                    {
                        using var stream = new MemoryStream(frameData, writable: false);
                        decodedImage = PlatformImage.FromStream(stream);
                    }
                    catch
                    {
                        // Bytes that fail to decode are skipped and the worker keeps running.
                        continue;
                    }

                    IImage? replacedNextImage = null;
                    bool accepted;

                    lock (_sync)
                    {
                        // A result is kept only if nothing changed since its bytes were taken. If
                        // UpdateFrame ran during decoding, _frameVersion is ahead of frameVersion
                        // and this image is disposed; the newer bytes are already pending with a
                        // wake-up.
                        accepted =
                            _disposed == 0
                            && !_clearRequested
                            && frameVersion == _frameVersion;

                        if (accepted)
                        {
                            replacedNextImage = _nextImage;
                            _nextImage = decodedImage;
                        }
                    }

                    if (!accepted)
                    {
                        DisposeImage(decodedImage);
                        continue;
                    }

                    DisposeImage(replacedNextImage);
                    // Set only for accepted frames, so the cap spaces out the images that reach
                    // the screen.
                    _lastDecodeTimestamp = Stopwatch.GetTimestamp();
                    ScheduleInvalidate();
                }
            }
            catch (OperationCanceledException)
            {
                // Normal shutdown.
            }
            catch
            {
                // Swallow background decode failures to prevent unobserved task exceptions.
            }
        }

        private async Task WaitForFrameIntervalAsync(CancellationToken token)
        {
            // With a cap of 10 and a Stopwatch frequency of 10,000,000, the minimum gap is
            // 1,000,000 ticks (100 ms). If 40 ms have passed since the last accepted decode, the
            // worker waits 60 ms more.
            var maxFps = Math.Max(1, Volatile.Read(ref _maxFps));
            if (_lastDecodeTimestamp == 0)
                return;

            long minimumTicks = Stopwatch.Frequency / maxFps;
            long elapsedTicks = Stopwatch.GetTimestamp() - _lastDecodeTimestamp;

            if (elapsedTicks >= minimumTicks)
                return;

            long remainingTicks = minimumTicks - elapsedTicks;
            TimeSpan delay = TimeSpan.FromSeconds(
                remainingTicks / (double)Stopwatch.Frequency);

            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, token);
        }

        private void SignalDecodeWorker()
        {
            try
            {
                // The count check avoids most SemaphoreFullException throws; a race between two
                // callers is still caught below.
                if (_frameSignal.CurrentCount == 0)
                    _frameSignal.Release();
            }
            catch (SemaphoreFullException)
            {
                // A wake-up is already pending.
            }
            catch (ObjectDisposedException)
            {
                // The view is shutting down.
            }
        }

        private void ScheduleInvalidate()
        {
            if (Volatile.Read(ref _disposed) != 0)
                return;

            // Exchange returns the old flag, so only the caller that flips it from 0 to 1 posts
            // the callback.
            if (Interlocked.Exchange(ref _invalidateScheduled, 1) != 0)
                return;

            MainThread.BeginInvokeOnMainThread(() =>
            {
                // The flag is cleared before the event is raised, so a frame accepted while
                // handlers run can post a new invalidate.
                Interlocked.Exchange(ref _invalidateScheduled, 0);

                if (Volatile.Read(ref _disposed) == 0)
                    InvalidateRequested?.Invoke();
            });
        }

        private static void DrawImage(
            ICanvas canvas,
            IImage image,
            RectF dirtyRect,
            FrameScaleMode scaleMode)
        {
            float width = image.Width;
            float height = image.Height;

            // A zero-sized image would divide by zero in the Uniform case, so nothing is drawn.
            if (width <= 0 || height <= 0)
                return;

            float x;
            float y;
            float drawWidth;
            float drawHeight;

            switch (scaleMode)
            {
                // Original keeps the native size and centres it; an image larger than the rect
                // gets negative offsets and overhangs on both sides.
                case FrameScaleMode.Original:
                    drawWidth = width;
                    drawHeight = height;
                    x = (dirtyRect.Width - drawWidth) / 2f;
                    y = (dirtyRect.Height - drawHeight) / 2f;
                    break;

                case FrameScaleMode.Uniform:
                    // Uniform fits the whole image. For 640x480 in a 320x320 rect, the scale is
                    // min(0.5, 0.667) = 0.5, giving a 320x240 image at y = 40.
                    var scale = Math.Min(
                        dirtyRect.Width / width,
                        dirtyRect.Height / height);

                    drawWidth = width * scale;
                    drawHeight = height * scale;
                    x = (dirtyRect.Width - drawWidth) / 2f;
                    y = (dirtyRect.Height - drawHeight) / 2f;
                    break;

                default:
                    x = 0;
                    y = 0;
                    drawWidth = dirtyRect.Width;
                    drawHeight = dirtyRect.Height;
                    break;
            }

            canvas.DrawImage(image, x, y, drawWidth, drawHeight);
        }

        private static void DisposeImage(IImage? image)
        {
            // Only images that implement IDisposable are disposed.
            if (image is IDisposable disposable)
            {
                try
                {
                    disposable.Dispose();
                }
                catch
                {
                    // Some native image providers may dispose defensively.
                }
            }
        }
    }
}
