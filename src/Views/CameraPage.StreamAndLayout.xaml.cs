/*
 * Runs the camera page's live video and audio and switches its layout between a portrait card and
 * a landscape fullscreen view. Decoding happens on background tasks. Each new stream is tagged
 * with the current _streamVersion, and StopStream increments that value, so frames, errors and UI
 * updates from an older stream see a mismatch and are dropped. The first hardware-decoded frame
 * can start PCM audio, and StopAudio releases every audio resource. Page size changes are
 * debounced, then routed to EnterLandscapeMode or ExitLandscapeMode. Both rely on version counters
 * and delayed re-layouts so that stale delayed callbacks do nothing.
 */
using MobileClientV2.Models.CSPE;
using MobileClientV2.Graphics.Common;
using MobileClientV2.Graphics.H264;
using MobileClientV2.Graphics.H265;
using MobileClientV2.Graphics.MJPEG;
using MobileClientV2.ViewModels;

using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Android.Views;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Layouts;
using Android.Content;
using Android.Media;
using MobileClientV2.Interfaces;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Devices;
using Microsoft.Extensions.DependencyInjection;
using Android.Graphics;

using Microsoft.Maui.Graphics;

namespace MobileClientV2.Views;

public partial class CameraPage : ContentPage
{
    #region Потоки

    /// <summary>
    /// Hooks a bitmap handler to the MJPEG decoder and runs decoding on a background task. The
    /// decoder and CancellationTokenSource are copied to locals first, so the task keeps its own
    /// references after StopStream sets the fields to null.
    /// </summary>
    private void StartMjpeg(long version)
    {
        var decoder = _decoder;
        var cts = _cts;

        if (decoder is null || cts is null)
            return;

        var token = cts.Token;

        // Runs on the decoder's thread for every bitmap. A frame from a stream that has since been
        // stopped, or whose token is cancelled, is disposed here, because nothing else will take
        // ownership of it.
        Action<Android.Graphics.Bitmap> frameHandler = bitmap =>
        {
            if (bitmap is null)
                return;

            if (version != Interlocked.Read(ref _streamVersion) || token.IsCancellationRequested)
            {
                DisposeBitmap(bitmap);
                return;
            }

            RegisterVideoFrame();
            CameraView.UpdateFrame(bitmap);
            _camera.ErrorMessage = null;

            // This check happens off the main thread. The main-thread callback checks the version
            // again, because a stop can occur between queuing the callback and running it.
            if (Loader.IsVisible)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (version != Interlocked.Read(ref _streamVersion))
                        return;

                    Loader.IsVisible = false;
                    Loader.IsRunning = false;
                });
            }
        };

        decoder.FrameReady += frameHandler;

        Task.Run(async () =>
        {
            try
            {
                await decoder.StartDecoding(token: token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MJPEG] decoding error: {ex}");

                // An error is shown only if this stream is still the current one. A failure from a
                // replaced stream would otherwise overwrite the state of the new stream.
                if (version == Interlocked.Read(ref _streamVersion))
                {
                    _camera.ErrorMessage = Localizer.GetString("CameraMonitorService_StreamError");
                }
            }
            finally
            {
                // Detaching the handler in finally means that after decoding ends, by cancellation
                // or error, the decoder no longer calls into this page.
                decoder.FrameReady -= frameHandler;
            }
        }, token);
    }

    /// <summary>
    /// Recycle frees the pixel memory, and Dispose releases the managed wrapper. Each step has its
    /// own try, so a failure in Recycle still lets Dispose run. A bitmap that is already recycled
    /// is only disposed.
    /// </summary>
    private static void DisposeBitmap(Android.Graphics.Bitmap bitmap)
    {
        if (bitmap is null)
            return;

        try
        {
            if (!bitmap.IsRecycled)
                bitmap.Recycle();
        }
        catch
        {
        }

        try
        {
            bitmap.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Prepares the H.264 or H.265 decoder to render straight onto the view's Surface and starts
    /// decoding. Audio is not started here. The flags set below let OnHardwareFrameReady start
    /// audio once the first video frame arrives.
    /// </summary>
    private void StartHardwareVideo(string format, long version)
    {
        if (_decoder is null || _cts is null)
            return;

        // Resetting to 0 lets the next frame that OnHardwareFrameReady receives count as the first
        // one again.
        Interlocked.Exchange(ref _hardwareFirstFrameHandled, 0);

        // Audio is deferred only when the camera supports it and no playback or AudioTrack exists
        // yet, so a stream that is already playing is not started twice.
        var shouldStartAudioAfterVideo =
           _camera.CanUseAudio &&
           !_isAudioPlaying &&
           _audioTrack is null;

        Interlocked.Exchange(
            ref _startAudioAfterFirstVideoFrame,
            shouldStartAudioAfterVideo ? 1 : 0);

        // Records which stream requested deferred audio. OnHardwareFrameReady compares this value
        // to _streamVersion and drops the request if the stream has changed.
        Interlocked.Exchange(ref _hardwareAudioStartVersion, version);

        var surface = GetValidSurface();

        // When no valid Surface exists yet, the start is deferred: _startAfterSurfaceReady marks
        // the pending start and the loader stays visible.
        if (surface is null || !surface.IsValid)
        {
            _startAfterSurfaceReady = true;

            Loader.IsVisible = true;
            Loader.IsRunning = true;

            return;
        }

        var internalDecoder = _decoder.GetInternalDecoder();

        switch (internalDecoder)
        {
            case H264StreamDecoder h264:
                h264.SetSurface(surface);
                break;

            case H265StreamDecoder h265:
                h265.SetSurface(surface);
                break;

            // Any other decoder type cannot render to a Surface, so decoding is not started.
            default:
                return;
        }

        var decoder = _decoder;
        var cts = _cts;

        // Unlike the MJPEG path, no frame handler is attached or detached here. Errors are only
        // logged, and no error message is set.
        _ = Task.Run(
            async () =>
            {
                try
                {
                    await decoder.StartDecoding(
                        token: cts.Token);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Console.WriteLine(
                        $"[Video] {format} error: {ex}");
                }
            },
            cts.Token);
    }

    /// <summary>
    /// Tears down the current stream. _streamVersion is incremented before the
    /// CancellationTokenSource is cancelled, so any frame callback still in flight finds a
    /// mismatched version and discards its work.
    /// </summary>
    private void StopStream(bool clearFrame)
    {
        StopAudio();
        StopStreamInfoUpdater();
        Interlocked.Increment(ref _streamVersion);

        // Detaching OnHardwareFrameReady before cancelling stops late frames from the old decoder
        // from starting audio or hiding the loader.
        if (_decoder is not null)
            _decoder.FrameReady -= OnHardwareFrameReady;

        Interlocked.Exchange(ref _hardwareFirstFrameHandled, 0);

        // Clearing both deferred-audio flags means a first frame that is already queued cannot
        // start audio for a stream that has stopped.
        Interlocked.Exchange(ref _startAudioAfterFirstVideoFrame, 0);
        Interlocked.Exchange(ref _hardwareAudioStartVersion, 0);

        // Each teardown step is wrapped separately, so a failure in one step does not skip
        // releasing the rest.
        try { _cts?.Cancel(); }
        catch { }

        try { _currentStream?.Dispose(); }
        catch { }

        try
        {
            // The internal decoder is checked for both codec types. Only the H.264 or H.265
            // decoder that actually matches has its native decoder released.
            if (_decoder?.GetInternalDecoder() is H264StreamDecoder h264InternalDecoder)
                h264InternalDecoder.DisposeDecoder();

            if (_decoder?.GetInternalDecoder() is H265StreamDecoder h265InternalDecoder)
                h265InternalDecoder.DisposeDecoder();
        }
        catch
        {
        }

        // CancellationTokenSource сначала отменяется,
        // а уже потом освобождается ссылка.
        _cts = null;
        _currentStream = null;
        _decoder = null;

        // When clearFrame is false, the last image stays on the view, for example while switching
        // streams.
        if (clearFrame)
        {
            try { CameraView.ClearFrame(); }
            catch { }
        }

        Loader.IsVisible = false;
        Loader.IsRunning = false;
    }

    /// <summary>
    /// Returns true only after the same Surface object has been valid for 3 checks in a row, spaced
    /// 120 ms apart, with at most 10 checks. For example, checks that return A, A, A succeed on the
    /// third check after about 240 ms. The sequence A, null, A, A, A starts counting again after
    /// the null and succeeds on the fifth check. If the Surface never settles, the method returns
    /// false after about 1.2 s. Cancellation surfaces as OperationCanceledException.
    /// </summary>
    private async Task<bool> WaitForStableSurfaceAsync(
        CancellationToken token)
    {
        // Требуем, чтобы один и тот же Surface стабильно
        // оставался валидным несколько проверок подряд.

        Surface? previousSurface = null;

        var stableCount = 0;

        for (var attempt = 0; attempt < 10; attempt++)
        {
            token.ThrowIfCancellationRequested();

            var surface = GetValidSurface();

            if (surface is not null && surface.IsValid)
            {
                // Reference equality detects a Surface that was recreated. Because GetValidSurface
                // caches the Surface, a Surface that stays valid is returned as the same object
                // each time.
                if (ReferenceEquals(surface, previousSurface))
                    stableCount++;
                else
                {
                    previousSurface = surface;
                    stableCount = 1;
                }

                if (stableCount >= 3)
                    return true;
            }
            else
            {
                previousSurface = null;
                stableCount = 0;
            }

            await Task.Delay(120, token);
        }

        return false;
    }

    /// <summary>
    /// Prefers the cached _currentSurface while it is still valid. Otherwise it reads the Surface
    /// from the native view's SurfaceHolder and caches it. On failure it returns null and leaves
    /// the stale cache in place; the cache is ignored next time because IsValid is checked first.
    /// </summary>
    private Surface? GetValidSurface()
    {
        if (_currentSurface is not null && _currentSurface.IsValid)
            return _currentSurface;

        var handler = CameraView.Handler as CameraViewHandler;

        var surface = handler?.PlatformView?.Holder?.Surface;

        if (surface is not null && surface.IsValid)
        {
            _currentSurface = surface;
            return surface;
        }

        return null;
    }

    /// <summary>
    /// Every frame is counted. Only the first frame after StartHardwareVideo or StopStream moves
    /// past the Exchange, because the Exchange turns 0 into 1 exactly once. That first frame
    /// schedules the hiding of the loader and the deferred start of audio.
    /// </summary>
    private void OnHardwareFrameReady(Bitmap bitmap)
    {
        // Событие может приходить из decoder-потока.
        RegisterVideoFrame();
        if (Interlocked.Exchange(ref _hardwareFirstFrameHandled, 1) != 0)
            return;

        // Reads the version stored at start time, so the main-thread work below can tell whether
        // the stream was replaced before it ran.
        var startVersion = Interlocked.Read(ref _hardwareAudioStartVersion);

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // If the page is hidden, playback has stopped, or the stream has changed, the deferred
            // audio request is dropped so that no later frame can act on it.
            if (!_pageAppeared ||
                !_isPlaying ||
                startVersion != Interlocked.Read(ref _streamVersion))
            {
                Interlocked.Exchange(ref _startAudioAfterFirstVideoFrame, 0);
                return;
            }

            _camera.ErrorMessage = null;

            Loader.IsVisible = false;
            Loader.IsRunning = false;

            // The Exchange consumes the flag, so audio is started at most once for each request.
            // The conditions are checked again because audio may have been started by other means
            // in the meantime.
            if (Interlocked.Exchange(ref _startAudioAfterFirstVideoFrame, 0) == 1)
            {
                if (_camera.CanUseAudio &&
                    !_isAudioPlaying &&
                    _audioTrack is null &&
                    _audioCts is null)
                {
                    await StartAudioAsync();
                }
            }
        });
    }

    #endregion

    #region Аудио

    /// <summary>
    /// Opens a PCM audio stream from the server, marks audio as playing, and hands the stream to
    /// PlayPcmAudioAsync on a background task. On any failure, StopAudio undoes whatever was partly
    /// created before the alert is shown.
    /// </summary>
    private async Task StartAudioAsync()
    {
        try
        {
            _audioCts = new CancellationTokenSource();

            var client = new StreamClient(_httpClientFactory);

            _audioStream = await client.GetAudioStreamAsync(_server, _camera, "PCM", _audioCts.Token);

            _isAudioPlaying = true;

            UpdateAudioButtonIcon();

            _ = Task.Run(() => PlayPcmAudioAsync(_audioStream, _audioCts.Token));
        }
        catch (Exception ex)
        {
            StopAudio();
            await DisplayAlert(Localizer.GetString("Common_Error"), Localizer.GetString("Common_AudioError") + ": " + ex.Message, Localizer.GetString("Common_Ok"));
        }
    }

    /// <summary>
    /// Blocks on the first read before building the AudioTrack, so the format is taken from the
    /// stream once data has actually arrived. If the stream ends at once, no AudioTrack is created.
    /// </summary>
    private async Task PlayPcmAudioAsync(
        System.IO.Stream stream,
        CancellationToken token)
    {
        var buffer = new byte[16384];

        var firstRead = await stream.ReadAsync(
            buffer,
            0,
            buffer.Length,
            token);

        if (firstRead <= 0)
            return;

        // The format comes from the multipart stream when it is one. Any other stream falls back
        // to 44100 Hz, 2 channels and 16 bits.
        var audioStream = stream as MultipartAudioPayloadStream;

        var sampleRate =
            audioStream?.SampleFrequency ?? 44100;

        var channels =
            audioStream?.NumberOfChannels ?? 2;

        var bits =
            audioStream?.BitsPerSample ?? 16;

        // Only two cases are mapped. Any channel count other than 2 plays as mono, and any bit
        // depth other than 16 plays as 8-bit PCM.
        var channelMask =
            channels == 2
                ? ChannelOut.Stereo
                : ChannelOut.Mono;

        var encoding =
            bits == 16
                ? Android.Media.Encoding.Pcm16bit
                : Android.Media.Encoding.Pcm8bit;

        var minBufferSize =
            AudioTrack.GetMinBufferSize(
                sampleRate,
                channelMask,
                encoding);

        var audioFormat = new AudioFormat.Builder()
            .SetSampleRate(sampleRate)
            .SetChannelMask(channelMask)
            .SetEncoding(encoding)
            .Build();

        var audioAttributes = new AudioAttributes.Builder()
        .SetUsage(AudioUsageKind.Media)
        .SetContentType(AudioContentType.Speech)
        .Build();

        // The buffer holds four times the platform minimum, but never less than 32768 bytes. For
        // example, a minimum of 5000 gives 20000, so 32768 is used; a minimum of 10000 gives
        // 40000. The track is also stored in _audioTrack so that StopAudio can release it.
        var audioTrack = _audioTrack = new AudioTrack.Builder()
            .SetAudioAttributes(audioAttributes)
            .SetAudioFormat(audioFormat)
            .SetBufferSizeInBytes(
                Math.Max(minBufferSize * 4, 32768))
            .SetTransferMode(AudioTrackMode.Stream)
            .Build();

        audioTrack.Play();

        // The bytes from the first read are played before the loop, so the audio that was used to
        // detect the format is not lost.
        audioTrack.Write(
            buffer,
            0,
            firstRead);

        while (!token.IsCancellationRequested)
        {
            var read = await stream.ReadAsync(
                buffer,
                0,
                buffer.Length,
                token);

            // A read of 0 means the stream has ended. The loop exits, and the track stays until
            // StopAudio releases it.
            if (read <= 0)
            {
                break;
            }

            audioTrack.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// Stops playback and releases the audio resources. It is idempotent: when nothing is active it
    /// returns at once. Cancelling first stops PlayPcmAudioAsync's pending read before the stream
    /// and the track are torn down.
    /// </summary>
    private void StopAudio()
    {
        if (!_isAudioPlaying &&
            _audioTrack is null &&
            _audioStream is null &&
            _audioCts is null)
        {
            return;
        }

        _isAudioPlaying = false;

        try
        {
            _audioCts?.Cancel();
        }
        catch
        {
        }

        try
        {
            // Pause, Flush and Release are each guarded separately, so a failure in Pause or Flush
            // still lets Release free the native track.
            if (_audioTrack is not null)
            {
                try
                {
                    _audioTrack.Pause();
                }
                catch
                {
                }

                try
                {
                    _audioTrack.Flush();
                }
                catch
                {
                }

                try
                {
                    _audioTrack.Release();
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        _audioTrack = null;

        try
        {
            _audioStream?.Dispose();
        }
        catch
        {
        }

        _audioStream = null;
        _audioCts = null;

        // The null check allows calls from paths that run while the AudioButton element may not
        // exist.
        if (AudioButton is not null)
            UpdateAudioButtonIcon();
    }

    private void UpdateAudioButtonIcon()
    {
        AudioButton.Text = _isAudioPlaying ? "\uf6a9" : "\uf028";
    }

    #endregion

    #region UI

    /// <summary>
    /// Trusts the activity's configured orientation first. Only when it is neither Landscape nor
    /// Portrait does it compare the page's own width and height.
    /// </summary>
    private bool IsActivityActuallyLandscape()
    {
        var activity = MainActivity.Instance;
        var orientation = activity?.Resources?.Configuration?.Orientation;

        if (orientation == Android.Content.Res.Orientation.Landscape)
            return true;

        if (orientation == Android.Content.Res.Orientation.Portrait)
            return false;

        return Width > Height;
    }

    /// <summary>
    /// Saves the page's shell and navigation bar visibility once. Later calls keep the first
    /// snapshot until _normalShellStateCaptured is reset.
    /// </summary>
    private void CaptureNormalShellState()
    {
        if (_normalShellStateCaptured)
            return;

        _normalShellNavBarVisible =
            Shell.GetNavBarIsVisible(this);

        _normalShellTabBarVisible =
            Shell.GetTabBarIsVisible(this);

        _normalNavigationBarVisible =
            NavigationPage.GetHasNavigationBar(this);

        _normalShellStateCaptured = true;
    }

    /// <summary>
    /// Brings the page back to the portrait layout: zoom reset, overlay hidden with its auto-hide
    /// timer cancelled, bars shown, PTZ panel hidden, and the video in grid row 1 with a 12-unit
    /// side margin. Setting size requests to -1 removes the explicit sizes that landscape mode
    /// applied.
    /// </summary>
    private void ForceCameraPageNormalMode()
    {
        ResetVideoZoom();

        _overlayAutoHideCts?.Cancel();
        _overlayAutoHideCts?.Dispose();
        _overlayAutoHideCts = null;

        _overlayMenuService?.Hide();
        _isLandscape = false;

        UpdateVideoTouchCaptureMode(true);

        Shell.SetNavBarIsVisible(this, true);
        NavigationPage.SetHasNavigationBar(this, true);

        VideoButtonsBar.IsVisible = true;
        BottomBar.IsVisible = true;
        PTZPanel.IsVisible = false;

        Grid.SetRow(CenterVideoBlock, 1);
        Grid.SetRowSpan(CenterVideoBlock, 1);

        CenterVideoBlock.VerticalOptions = LayoutOptions.Center;
        CenterVideoBlock.HorizontalOptions = LayoutOptions.Fill;

        VideoHost.Margin = new Thickness(12, 0, 12, 0);

        CenterVideoBlock.WidthRequest = -1;
        CenterVideoBlock.HeightRequest = -1;

        VideoHost.WidthRequest = -1;
        VideoHost.HeightRequest = -1;

        VideoContainer.WidthRequest = -1;
        VideoContainer.HeightRequest = -1;

        ApplyPortraitVideoSize();

        CenterVideoBlock.InvalidateMeasure();
        VideoHost.InvalidateMeasure();
        VideoContainer.InvalidateMeasure();
        RootGrid.InvalidateMeasure();

        MainActivity.Instance?.EnableFlyoutSwipe();
        MainActivity.Instance?.RestoreNormalMode();
    }

    /// <summary>
    /// Applies normal mode at once, then re-applies the portrait video size 250 ms later using the
    /// page size at that moment. The delayed pass is skipped if the page has disappeared or has no
    /// size.
    /// </summary>
    private void ForcePortraitModeAfterLock()
    {
        ForceCameraPageNormalMode();

        Dispatcher.DispatchDelayed(
            TimeSpan.FromMilliseconds(250),
            () =>
            {
                if (!_pageAppeared ||
                    Width <= 0 || Height <= 0)
                {
                    return;
                }

                ApplyPortraitVideoSize();

                CenterVideoBlock.InvalidateMeasure();
                VideoHost.InvalidateMeasure();
                VideoContainer.InvalidateMeasure();
                RootGrid.InvalidateMeasure();

                UpdateStreamInfoOverlayPosition();
            });
    }

    /// <summary>
    /// Ignores size changes while the page is hidden or not yet measured. The layout work itself is
    /// debounced through ScheduleOrientationUpdate.
    /// </summary>
    private void CameraPage_SizeChanged(object? sender, EventArgs e)
    {
        if (!_pageAppeared || Width <= 0 || Height <= 0)
            return;

        TrySchedulePortraitOrientationRelease();
        ScheduleOrientationUpdate(120);
    }

    /// <summary>
    /// Debounces layout updates: each call cancels the pending update and starts a new one. A burst
    /// of size changes therefore applies the layout once, about 120 ms after the last change.
    /// </summary>
    private void ScheduleOrientationUpdate(int delayMilliseconds = 120)
    {
        _orientationCts?.Cancel();
        _orientationCts?.Dispose();

        var cts = new CancellationTokenSource();
        _orientationCts = cts;

        _ = ApplyOrientationAfterDelayAsync(delayMilliseconds, cts.Token);
    }

    private async Task ApplyOrientationAfterDelayAsync(int delayMilliseconds, CancellationToken token)
    {
        try
        {
            if (delayMilliseconds > 0)
            {
                await Task.Delay(delayMilliseconds, token);
            }

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // The token is checked again on the main thread, because a newer call can cancel
                // this one after the delay has finished but before this callback runs.
                if (token.IsCancellationRequested)
                    return;

                if (!_pageAppeared ||
                    Width <= 0 ||
                    Height <= 0)
                {
                    return;
                }

                ApplyCurrentOrientationLayout();
            });
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Decides from the page's own proportions. When the mode is unchanged, only the video size is
    /// reapplied. A change of mode goes through EnterLandscapeMode or ExitLandscapeMode.
    /// </summary>
    private void ApplyCurrentOrientationLayout()
    {
        if (Width <= 0 || Height <= 0)
            return;

        var landscape = Width > Height;

        if (landscape == _isLandscape)
        {
            if (landscape)
                ApplyLandscapeVideoSize();
            else
                ApplyPortraitVideoSize();

            return;
        }

        if (landscape)
            EnterLandscapeMode();
        else
            ExitLandscapeMode();
    }

    /// <summary>
    /// Switches to fullscreen landscape. The video spans all 4 grid rows, and the bars and
    /// navigation are hidden. The new _cameraLandscapeVersion value is captured, so the delayed
    /// steps below do nothing once another enter or exit has incremented it.
    /// </summary>
    private void EnterLandscapeMode()
    {
        var landscapeVersion = Interlocked.Increment(ref _cameraLandscapeVersion);

        // Incrementing _portraitRestoreVersion invalidates any pending work that captured the
        // earlier value.
        Interlocked.Increment(ref _portraitRestoreVersion);

        FullscreenButton.IsEnabled = true;

        ResetVideoZoom();
        PTZPanel.IsVisible = false;

        // When the page is already in landscape, only the size and fullscreen state are refreshed,
        // so the bars and grid placement are not set up a second time.
        if (_isLandscape)
        {
            ApplyLandscapeVideoSize();
            MainActivity.Instance?.EnterFullscreen();

            return;
        }

        _isLandscape = true;

        UpdateVideoTouchCaptureMode(true);

        Shell.SetNavBarIsVisible(this, false);
        NavigationPage.SetHasNavigationBar(this, false);

        MainActivity.Instance?.DisableFlyoutSwipe();
        MainActivity.Instance?.EnterFullscreen();

        VideoButtonsBar.IsVisible = false;
        BottomBar.IsVisible = false;

        Grid.SetRow(CenterVideoBlock, 0);
        Grid.SetRowSpan(CenterVideoBlock, 4);

        CenterVideoBlock.VerticalOptions = LayoutOptions.Fill;
        CenterVideoBlock.HorizontalOptions = LayoutOptions.Fill;

        VideoHost.Margin = 0;

        ApplyLandscapeVideoSize();

        CenterVideoBlock.InvalidateMeasure();
        VideoHost.InvalidateMeasure();
        VideoContainer.InvalidateMeasure();
        RootGrid.InvalidateMeasure();

        // 100 мс:
        // появление overlay.
        Dispatcher.DispatchDelayed(
            TimeSpan.FromMilliseconds(100),
            () =>
            {
                if (landscapeVersion != Volatile.Read(ref _cameraLandscapeVersion) ||
                    !_pageAppeared ||
                    !_isLandscape ||
                    Width <= Height)
                {
                    return;
                }

                // Не перекрываем overlay при активном жесте (зуме/перетаскивании).
                if (!_videoGestureActive && _videoCurrentScale <= 1.01)
                {
                    _overlayMenuService?.Show(BuildOverlayState());
                    RestartOverlayAutoHideTimer();
                }

                MainActivity.Instance?.EnterFullscreen();
            });

        // 250 мс:
        // повторная перекомпоновка контейнеров.
        Dispatcher.DispatchDelayed(
            TimeSpan.FromMilliseconds(250),
            () =>
            {
                if (landscapeVersion != Volatile.Read(ref _cameraLandscapeVersion) ||
                    !_pageAppeared ||
                    !_isLandscape ||
                    Width <= Height)
                {
                    return;
                }

                ApplyLandscapeVideoSize();

                CenterVideoBlock.InvalidateMeasure();
                VideoHost.InvalidateMeasure();
                VideoContainer.InvalidateMeasure();
                RootGrid.InvalidateMeasure();

                MainActivity.Instance?.EnterFullscreen();
            });
    }

    /// <summary>
    /// Incrementing _cameraLandscapeVersion makes the delayed overlay and resize callbacks of any
    /// pending EnterLandscapeMode return early. If the page was not in landscape, only the portrait
    /// size is refreshed.
    /// </summary>
    private void ExitLandscapeMode()
    {
        _cameraFullscreenRequestedByButton = false;

        FullscreenButton.IsEnabled = true;

        Interlocked.Increment(ref _cameraLandscapeVersion);

        if (!_isLandscape)
        {
            ApplyPortraitVideoSize();

            return;
        }

        ForceCameraPageNormalMode();

        // The portrait size is reapplied after 300 ms. The delayed pass is skipped if the page has
        // turned landscape again in the meantime.
        Dispatcher.DispatchDelayed(
            TimeSpan.FromMilliseconds(300),
            () =>
            {
                if (!_pageAppeared ||
                    Width <= 0 ||
                    Height <= 0 ||
                    Width > Height)
                {
                    return;
                }

                ApplyPortraitVideoSize();

                CenterVideoBlock.InvalidateMeasure();
                VideoHost.InvalidateMeasure();
                VideoContainer.InvalidateMeasure();
                RootGrid.InvalidateMeasure();
                UpdateStreamInfoOverlayPosition();
            });
    }

    /// <summary>
    /// Sizes all three video containers to exactly the page's Width and Height, and uses square
    /// corners so that the video fills the screen edge to edge.
    /// </summary>
    private void ApplyLandscapeVideoSize()
    {
        CenterVideoBlock.WidthRequest = Width;
        CenterVideoBlock.HeightRequest = Height;
        VideoHost.WidthRequest = Width;
        VideoHost.HeightRequest = Height;
        VideoContainer.WidthRequest = Width;
        VideoContainer.HeightRequest = Height;

        CenterVideoBlock.HorizontalOptions = LayoutOptions.Fill;
        CenterVideoBlock.VerticalOptions = LayoutOptions.Fill;

        VideoHost.HorizontalOptions = LayoutOptions.Fill;
        VideoHost.VerticalOptions = LayoutOptions.Fill;

        VideoContainer.HorizontalOptions = LayoutOptions.Fill;
        VideoContainer.VerticalOptions = LayoutOptions.Fill;

        CameraView.HorizontalOptions = LayoutOptions.Fill;
        CameraView.VerticalOptions = LayoutOptions.Fill;

        VideoContainer.StrokeShape = new RoundRectangle
        {
            CornerRadius = new CornerRadius(0)
        };

        UpdateStreamInfoOverlayPosition();
    }

    private void ApplyPortraitVideoSize()
    {
        // 1. Сброс WidthRequest/HeightRequest
        // CenterVideoBlock, VideoHost и VideoContainer к -1.
        CenterVideoBlock.WidthRequest = -1;
        CenterVideoBlock.HeightRequest = -1;

        VideoHost.WidthRequest = -1;
        VideoHost.HeightRequest = -1;

        VideoContainer.WidthRequest = -1;
        VideoContainer.HeightRequest = -1;

        // 2. Вычисляем ширину доступную для видео с учётом margin
        // VideoHost = 12 с каждой стороны.
        var availableWidth = Width;

        if (availableWidth <= 0)
            availableWidth = DeviceDisplay.MainDisplayInfo.Width
                / DeviceDisplay.MainDisplayInfo.Density;

        // 24 removes the 12-unit margin on each side. For example, a width of 400 gives a video
        // width of 376 and a height of 376 × 9 / 16 = 211.5.
        var videoWidth = availableWidth - 24;

        // 3. Явно задаём размер VideoContainer
        // как контейнера, вложенного в VideoHost.
        VideoContainer.WidthRequest = videoWidth;
        VideoContainer.HeightRequest = videoWidth * 9.0 / 16.0;

        // В обычном видеорежиме закруглены верхние углы видеоконтейнера.
        VideoContainer.StrokeShape = new RoundRectangle
        {
            CornerRadius = new CornerRadius(20, 20, 0, 0)
        };

        // 4. VideoContainer растягивается по ширине
        // и центрируется по вертикали.
        VideoContainer.HorizontalOptions = LayoutOptions.Fill;
        VideoContainer.VerticalOptions = LayoutOptions.Center;

        UpdateStreamInfoOverlayPosition();
    }

    /// <summary>
    /// Uses the physical display's dimensions, so the result can differ from the page-size check in
    /// ApplyCurrentOrientationLayout.
    /// </summary>
    private bool IsLandscape()
    {
        var displayInfo = DeviceDisplay.Current.MainDisplayInfo;
        return displayInfo.Width > displayInfo.Height;
    }

    #region Видео

    /// <summary>
    /// Begins a touch gesture on the video. Two or more fingers start a pinch using the first two
    /// touches. One finger records its start point and time, and the layer's current translation,
    /// so that later movement is applied as an offset from the existing pan.
    /// </summary>
    private void OnVideoStartInteraction(object? sender, TouchEventArgs e)
    {
        // A touch event with no touches is ignored, and _videoGestureActive is left unchanged.
        if (e.Touches.Length == 0)
            return;

        _videoGestureActive = true;

        if (e.Touches.Length >= 2)
        {
            var firstPoint = ConvertToVideoTouchPoint(
                sender,
                e.Touches[0]);

            var secondPoint = ConvertToVideoTouchPoint(
                sender,
                e.Touches[1]);

            // Два пальца никогда не должны быть обычным tap.
            _wasDragged = true;

            StartVideoPinch(firstPoint, secondPoint);
            return;
        }

        var startPoint = ConvertToVideoTouchPoint(
            sender,
            e.Touches[0]);

        _touchStartPoint = startPoint;
        _touchStartTime = DateTime.UtcNow;

        _videoStartTouch = startPoint;
        _videoLastTouch = startPoint;

        _wasDragged = false;

        _videoIsPanning = true;
        _videoIsPinching = false;
        _videoWasPinching = false;

        _videoPanStartX = VideoTransformLayer.TranslationX;
        _videoPanStartY = VideoTransformLayer.TranslationY;
    }
    #endregion

    #endregion
}
