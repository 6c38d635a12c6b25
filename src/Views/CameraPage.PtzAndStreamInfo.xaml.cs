/*
 * Drives the camera page's pan-tilt-zoom buttons, audio and play/pause toggles, the landscape
 * overlay menu and the stream info overlay for a live camera view on Android. PTZ buttons become
 * PtzControlAsync calls for the page's server and camera ID, either directly or through
 * SendPtzAsync. The flags _isPlaying and _isAudioPlaying feed BuildOverlayState, which the menu
 * re-reads after each command, and a cancellable auto-hide timer closes the menu. Before leaving
 * the page the native surface is hidden and the stream stopped; on return the surface is shown
 * again, reset, and the stream restarted if it was playing. A once-a-second background loop turns
 * the frame counter bumped by RegisterVideoFrame into a status and a smoothed FPS and pushes both
 * to the stream info overlay on the main thread.
 */
using Android.Content.Res;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Views;
using Microsoft.Maui.ApplicationModel;
using MobileClientV2.Extensions;
using MobileClientV2.Graphics.Common;
using MobileClientV2.Models;
using MobileClientV2.Services;
using PixelFormat = Android.Graphics.PixelFormat;

namespace MobileClientV2.Views;

public partial class CameraPage : ContentPage
{
    #region start stop ZOOM IN

    /// <summary>
    /// With IsAdvancedPTZ, zoom is continuous: a start action carrying PtzZoomSpeed runs until
    /// StopZoomAsync sends StopZoom on release. Otherwise one plain ZoomIn action is sent per
    /// press.
    /// </summary>
    private async Task StartZoomInAsync()
    {
        if (IsAdvancedPTZ)
        {
            await SendPtzAsync(Enums.PtzAction.StartZoomIn, speed: PtzZoomSpeed);
        }
        else
        {
            await SendPtzAsync(Enums.PtzAction.ZoomIn);
        }
    }

    /// <summary>
    /// Same press behaviour as StartZoomInAsync, in the zoom-out direction.
    /// </summary>
    private async Task StartZoomOutAsync()
    {
        if (IsAdvancedPTZ)
        {
            await SendPtzAsync(Enums.PtzAction.StartZoomOut, speed: PtzZoomSpeed);
        }
        else
        {
            await SendPtzAsync(Enums.PtzAction.ZoomOut);
        }
    }

    /// <summary>
    /// Basic mode sends nothing on release, because no start action was sent that would need
    /// ending.
    /// </summary>
    private async Task StopZoomAsync()
    {
        if (IsAdvancedPTZ)
            await SendPtzAsync(Enums.PtzAction.StopZoom);
    }

    /// <summary>
    /// Press and release handlers pair up: the press starts the zoom and the release ends it in
    /// advanced mode.
    /// </summary>
    private async void OnPTZZoomInPressed(object sender, EventArgs e)
    {
        await StartZoomInAsync();
    }

    private async void OnPTZZoomOutPressed(object sender, EventArgs e)
    {
        await StartZoomOutAsync();
    }

    private async void OnPTZZoomReleased(object sender, EventArgs e)
    {
        await StopZoomAsync();
    }

    #endregion

    #region PTZ Discrete Buttons

    /// <summary>
    /// Focus and iris buttons each send a single action straight to the HTTP API for the current
    /// camera, with no speed or preset number.
    /// </summary>
    private async void OnPTZFocusInClicked(object sender, EventArgs e)
    {
        await _httpApiService.PtzControlAsync(_server, _camera.CameraID, Enums.PtzAction.FocusIn);
    }

    private async void OnPTZFocusOutClicked(object sender, EventArgs e)
    {
        await _httpApiService.PtzControlAsync(_server, _camera.CameraID, Enums.PtzAction.FocusOut);
    }

    private async void OnPTZFocusAutoClicked(object sender, EventArgs e)
    {
        await _httpApiService.PtzControlAsync(_server, _camera.CameraID, Enums.PtzAction.FocusAuto);
    }

    private async void OnPTZIrisInClicked(object sender, EventArgs e)
    {
        await _httpApiService.PtzControlAsync(_server, _camera.CameraID, Enums.PtzAction.IrisIn);
    }

    private async void OnPTZIrisOutClicked(object sender, EventArgs e)
    {
        await _httpApiService.PtzControlAsync(_server, _camera.CameraID, Enums.PtzAction.IrisOut);
    }

    private async void OnPTZIrisAutoClicked(object sender, EventArgs e)
    {
        await _httpApiService.PtzControlAsync(_server, _camera.CameraID, Enums.PtzAction.IrisAuto);
    }

    #endregion

    #region PTZ presets

    /// <summary>
    /// Steps the selected preset down but never below MinPresetNumber, and refreshes the label only
    /// when the value changes. For example, if the minimum is 1 and 1 is already selected, the
    /// click does nothing.
    /// </summary>
    private async void OnPresetDownClicked(object sender, EventArgs e)
    {
        if (_selectedPresetNumber > MinPresetNumber)
        {
            _selectedPresetNumber--;
            UpdatePresetLabel();
        }
    }

    /// <summary>
    /// Upper counterpart of OnPresetDownClicked, bounded by MaxPresetNumber.
    /// </summary>
    private async void OnPresetUpClicked(object sender, EventArgs e)
    {
        if (_selectedPresetNumber < MaxPresetNumber)
        {
            _selectedPresetNumber++;
            UpdatePresetLabel();
        }
    }

    /// <summary>
    /// Call, set and clear all act on the number chosen with the up/down buttons and shown in
    /// PresetLabel.
    /// </summary>
    private async void OnPTZPresetCallClicked(object sender, EventArgs e)
    {
        await _httpApiService.PtzControlAsync(_server, _camera.CameraID, Enums.PtzAction.CallPreset, presetNumber: _selectedPresetNumber);
    }

    private async void OnPTZPresetSetClicked(object sender, EventArgs e)
    {
        await _httpApiService.PtzControlAsync(_server, _camera.CameraID, Enums.PtzAction.SetPreset, presetNumber: _selectedPresetNumber);
    }

    private async void OnPTZPresetClearClicked(object sender, EventArgs e)
    {
        await _httpApiService.PtzControlAsync(_server, _camera.CameraID, Enums.PtzAction.ClearPreset, presetNumber: _selectedPresetNumber);
    }

    private void UpdatePresetLabel()
    {
        PresetLabel.Text = _selectedPresetNumber.ToString();
    }

    #endregion

    #region audio

    /// <summary>
    /// Cameras without CanUseAudio ignore the button; otherwise it toggles between StopAudio and
    /// StartAudioAsync according to _isAudioPlaying.
    /// </summary>
    private async void OnAudioClicked(object sender, EventArgs e)
    {
        if (!_camera.CanUseAudio)
            return;

        if (_isAudioPlaying)
        {
            StopAudio();
            return;
        }

        await StartAudioAsync();
    }

    /// <summary>
    /// Pausing also clears _startAfterSurfaceReady, so a surface that becomes ready later does not
    /// restart the stream. It stops audio and keeps the last frame on screen. Resuming sets
    /// _isPlaying before RestoreVideoAsync runs, and a cancelled restore is swallowed.
    /// </summary>
    private async void OnPlayPauseClicked(object sender, EventArgs e)
    {
        if (_isPlaying)
        {
            _isPlaying = false;
            _startAfterSurfaceReady = false;
            StopAudio();
            StopStream(clearFrame: false);
            PlayPauseButton.Text = "\uf04b";
            return;
        }

        _isPlaying = true;
        PlayPauseButton.Text = "\uf04c";

        try
        {
            await RestoreVideoAsync();
        }
        catch (OperationCanceledException)
        {
            // ignorado
        }
    }

    /// <summary>
    /// The overlay menu opens on tap only in landscape; portrait taps are ignored here.
    /// </summary>
    private void OnVideoTapped(object? sender, TappedEventArgs e)
    {
        if (!IsLandscape())
            return;

        _overlayMenuService?.Show(BuildOverlayState());
    }

    /// <summary>
    /// IsAudioEnabled is true while audio is not playing, and IsPaused is true while video is not
    /// playing. IsAudioAvailable comes from the camera's IsAudioEnabled and is false when there is
    /// no camera.
    /// </summary>
    private CameraOverlayMenuState BuildOverlayState()
    {
        return new CameraOverlayMenuState
        {
            IsAudioAvailable = _camera?.IsAudioEnabled ?? false,
            IsAudioEnabled = !_isAudioPlaying,
            IsPaused = !_isPlaying
        };
    }

    /// <summary>
    /// Each command runs on the main thread. For "audio", OnAudioClicked is async void and returns
    /// at its first await, so the 100 ms delay gives the audio state time to change before the menu
    /// is refreshed. For "pause", _isPlaying is set before the handler's first await, so the
    /// refresh can follow at once. "exitFullscreen" returns without re-arming the hide timer, and
    /// an unknown command only re-arms it.
    /// </summary>
    private void OnOverlayCommandClicked(string command)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            switch (command)
            {
                case "audio":
                    OnAudioClicked(this, EventArgs.Empty);
                    await Task.Delay(100);
                    _overlayMenuService?.Update(BuildOverlayState());
                    break;

                case "pause":
                    OnPlayPauseClicked(this, EventArgs.Empty);
                    _overlayMenuService?.Update(BuildOverlayState());
                    break;

                case "exitFullscreen":
                    ExitCameraFullscreenToPortrait();
                    return;
            }

            RestartOverlayAutoHideTimer();
        });
    }

    /// <summary>
    /// Showing the menu always arms a fresh auto-hide timer.
    /// </summary>
    private void ShowOverlayMenu()
    {
        _overlayMenuService?.Show(BuildOverlayState());
        RestartOverlayAutoHideTimer();
    }

    /// <summary>
    /// Cancelling the previous source aborts its pending delay, so only the newest timer can hide
    /// the menu. The cancelled Task.Delay throws inside the discarded task, which skips the hide.
    /// </summary>
    private void RestartOverlayAutoHideTimer()
    {
        _overlayAutoHideCts?.Cancel();
        _overlayAutoHideCts?.Dispose();
        _overlayAutoHideCts = new CancellationTokenSource();

        var token = _overlayAutoHideCts.Token;

        _ = Task.Run(async () =>
        {
            // Cameras with audio enabled keep the menu up for 7 seconds, all others for 4.
            await Task.Delay(TimeSpan.FromSeconds(_camera?.IsAudioEnabled == true ? 7 : 4), token);

            if (token.IsCancellationRequested)
                return;

            MainThread.BeginInvokeOnMainThread(() =>
            {
                _overlayMenuService?.Hide();
            });
        }, token);
    }

    /// <summary>
    /// Stores the same inverted flags that BuildOverlayState uses, then pushes the fresh state to
    /// the open menu.
    /// </summary>
    private void SyncOverlayState()
    {
        _isOverlayPaused = !_isPlaying;
        _isOverlayAudioEnabled = !_isAudioPlaying;
        _overlayMenuService?.Update(BuildOverlayState());
    }

    /// <summary>
    /// The _cameraSurfaceHiddenForNavigation guard makes repeat calls before a restore do nothing.
    /// The method records whether playback was on so the restore can resume it, cancels any pending
    /// video restore, hides both overlays and stops the stream while keeping the last frame.
    /// </summary>
    private async Task PrepareCameraSurfaceForNavigationAsync()
    {
        if (_cameraSurfaceHiddenForNavigation)
            return;

        _isNavigatingAwayFromCamera = true;
        _cameraSurfaceHiddenForNavigation = true;
        _resumeStreamAfterNavigation = _isPlaying;
        _startAfterSurfaceReady = false;

        // Cancel or Dispose on an already disposed source can throw; any failure is ignored and
        // the field is nulled afterwards.
        try
        {
            _restoreVideoCts?.Cancel();
            _restoreVideoCts?.Dispose();
        }
        catch
        {
        }

        _restoreVideoCts = null;
        _overlayMenuService?.Hide();
        _streamInfoOverlayService?.Hide();

        StopStream(clearFrame: false);
        _currentSurface = null;

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            CameraView.InputTransparent = true;

            // Besides the MAUI view, the native SurfaceView behind the handler is hidden with
            // alpha 0 and Gone. If the handler is not a CameraViewHandler or its platform view is
            // not a SurfaceView, only the MAUI side changes.
            var nativeView = ((CameraView.Handler as MobileClientV2.Graphics.Common.CameraViewHandler)?.PlatformView as Android.Views.SurfaceView);
            if (nativeView != null)
            {
                nativeView.Alpha = 0f;
                nativeView.Visibility = ViewStates.Gone;
                nativeView.RequestLayout();
                nativeView.Invalidate();
            }

            CameraView.IsVisible = false;
            VideoContainer.InvalidateMeasure();
            RootGrid.InvalidateMeasure();
        });

        // Waits 120 ms after the layout change before returning to the caller.
        await Task.Delay(120);
    }

    /// <summary>
    /// Clears _isNavigatingAwayFromCamera even when nothing was hidden; everything after the guard
    /// runs only after a matching prepare call.
    /// </summary>
    private async Task RestoreCameraSurfaceAfterNavigationAsync()
    {
        _isNavigatingAwayFromCamera = false;

        if (!_cameraSurfaceHiddenForNavigation)
            return;

        _cameraSurfaceHiddenForNavigation = false;

        _currentSurface = null;
        _startAfterSurfaceReady = false;

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            CameraView.IsVisible = true;
            CameraView.InputTransparent = false;

            var nativeView = ((CameraView.Handler as MobileClientV2.Graphics.Common.CameraViewHandler)?.PlatformView as Android.Views.SurfaceView);
            if (nativeView != null)
            {
                nativeView.Visibility = ViewStates.Visible;
                nativeView.Alpha = 1f;
                nativeView.RequestLayout();
                nativeView.Invalidate();
            }

            CameraView.InvalidateMeasure();
            VideoContainer.InvalidateMeasure();
            RootGrid.InvalidateMeasure();
        });

        await Task.Delay(100);
        await ResetCameraSurfaceAsync();

        // The stream restarts only if the page has appeared, playback was on before leaving and is
        // still on, no start is in progress, and no decoder exists yet, so a second decoder is
        // never started here.
        if (_pageAppeared && _resumeStreamAfterNavigation && _isPlaying && !_isStarting && _decoder == null)
        {
            await StartLiveStreamAsync();
        }

        // The resume flag is cleared in every case, so a later restore without a new prepare
        // cannot restart the stream.
        _resumeStreamAfterNavigation = false;
    }

    /// <summary>
    /// Hides the view, waits 120 ms, then shows it again with the portrait size applied, which
    /// forces a fresh layout of the surface. Overlapping calls are dropped by _isResettingSurface.
    /// The version check lets any code that bumps _surfaceResetVersion abandon a reset between its
    /// two halves.
    /// </summary>
    private async Task ResetCameraSurfaceAsync()
    {
        if (_isResettingSurface)
            return;

        var version = ++_surfaceResetVersion;
        _isResettingSurface = true;

        try
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                if (version != _surfaceResetVersion)
                    return;

                CameraView.IsVisible = false;
                CameraView.InputTransparent = true;
                VideoContainer.InvalidateMeasure();
                RootGrid.InvalidateMeasure();

                await Task.Delay(120);

                if (version != _surfaceResetVersion)
                    return;

                CameraView.IsVisible = true;
                CameraView.InputTransparent = false;
                ApplyPortraitVideoSize();
                CameraView.InvalidateMeasure();
                VideoContainer.InvalidateMeasure();
                RootGrid.InvalidateMeasure();
            });
        }
        catch (OperationCanceledException)
        {
            // ignorado
        }
        finally
        {
            // Cleared in finally, so an exception during a reset does not block every later reset.
            _isResettingSurface = false;
        }
    }

    #endregion

    #region stream info

    /// <summary>
    /// Interlocked is used because the updater loop swaps this counter to zero from a thread-pool
    /// thread.
    /// </summary>
    private void RegisterVideoFrame()
    {
        Interlocked.Increment(ref _framesInSecond);
        _lastFrameTime = DateTime.Now;
    }

    /// <summary>
    /// When the overlay is turned off, this only hides it and starts no loop. Otherwise it cancels
    /// any previous loop and resets the counters and samples, so frames from an earlier session are
    /// not counted.
    /// </summary>
    private void StartStreamInfoUpdater()
    {
        if (!_showStreamInfoOverlay)
        {
            _streamInfoOverlayService?.Hide();
            return;
        }

        _streamInfoCts?.Cancel();
        _streamInfoCts = new CancellationTokenSource();

        _framesInSecond = 0;
        _lastFrameTime = DateTime.MinValue;
        _lastFpsUpdate = DateTime.MinValue;
        _currentFps = 0;
        lock (_fpsSamples) _fpsSamples.Clear();

        _streamInfoOverlayService?.Hide();

        var token = _streamInfoCts.Token;

        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                // The delay takes no token, so cancellation is noticed up to one second late; the
                // check after it catches that case.
                await Task.Delay(1000);

                if (token.IsCancellationRequested)
                    break;

                // Exchange reads the count and zeroes it in one step, so frames arriving between
                // the read and the reset are not lost.
                int fps = Interlocked.Exchange(ref _framesInSecond, 0);
                var lastFrameTime = _lastFrameTime;

                string frameStatus;
                string frameColor;

                // Paused wins over everything else. Zero frames this second after at least one
                // frame was seen means Stopped, and zero frames with none ever seen means Wait.
                // Only Active seconds add FPS samples, so stalls do not drag the average down.
                if (!_isPlaying)
                {
                    frameStatus = "Paused";
                    frameColor = GetMauiOverlayColorHex("CameraFrameOverlayPausedFrameColor");
                }
                else if (fps <= 0 && lastFrameTime != DateTime.MinValue)
                {
                    frameStatus = "Stopped";
                    frameColor = GetMauiOverlayColorHex("CameraFrameOverlayStoppedFrameColor");
                }
                else if (fps <= 0)
                {
                    frameStatus = "Wait";
                    frameColor = GetMauiOverlayColorHex("CameraFrameOverlayWaitFrameColor");
                }
                else
                {
                    frameStatus = "Active";
                    frameColor = GetMauiOverlayColorHex("CameraFrameOverlayActiveFrameColor");

                    lock (_fpsSamples)
                    {
                        _fpsSamples.Enqueue(fps);

                        // Keeps only the newest FpsSampleCount readings. For example, with a count
                        // of 3 and readings 24, 25, 26, 25, the 24 is dropped.
                        while (_fpsSamples.Count > FpsSampleCount)
                            _fpsSamples.Dequeue();
                    }
                }

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (token.IsCancellationRequested)
                        return;

                    if (!ShouldShowStreamInfoOverlay())
                    {
                        _streamInfoOverlayService?.Hide();
                        return;
                    }

                    // The overlay stays hidden until the first frame arrives.
                    if (lastFrameTime == DateTime.MinValue)
                    {
                        _streamInfoOverlayService?.Hide();
                        return;
                    }

                    lock (_fpsSamples)
                    {
                        if (_fpsSamples.Count > 0)
                        {
                            // The samples are averaged and rounded: readings of 24, 25 and 25 give
                            // 24.67, which shows as 25.
                            _currentFps = (int)Math.Round(_fpsSamples.Average());
                        }
                        else
                        {
                            _currentFps = 0;
                        }
                    }

                    Android.Views.View? anchorView = null;

                    var nativeView = GetNativeCameraView();
                    var surfaceView = nativeView as Android.Views.SurfaceView;

                    // The overlay is anchored to the surface's parent, or to the surface itself.
                    // If the surface has no size yet, it goes on with a null anchor.
                    if (surfaceView != null && surfaceView.Width > 0 && surfaceView.Height > 0)
                    {
                        anchorView = surfaceView.Parent as Android.Views.View ?? surfaceView;
                    }

                    // FPS shows "--" while paused or stopped. Resolution shows "N/A" until both
                    // dimensions are positive, and Codec is null when there is no decoder.
                    var info = new CameraStreamInfo
                    {
                        Link = GetSafeStreamLink(_camera),
                        Resolution = _videoWidth > 0 && _videoHeight > 0
                            ? $"{_videoWidth}x{_videoHeight}"
                            : "N/A",
                        Fps = (_isPlaying && !string.Equals(frameStatus, "Stopped", StringComparison.OrdinalIgnoreCase))
                            ? _currentFps.ToString()
                            : "--",
                        Codec = _decoder?.Format.ToUpperInvariant(),

                        StatusMessage = frameStatus,
                        StatusColorHex = frameColor
                    };

                    _streamInfoOverlayService?.Show(anchorView, info);
                });
            }
        }, token);
    }

    /// <summary>
    /// The source is nulled so the next StartStreamInfoUpdater creates a fresh one; the hide is
    /// queued to the main thread.
    /// </summary>
    private void StopStreamInfoUpdater()
    {
        try
        {
            _streamInfoCts?.Cancel();
        }
        catch
        {
        }

        _streamInfoCts = null;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            _streamInfoOverlayService?.Hide();
        });
    }

    /// <summary>
    /// The camera's live link; the login goes in a header, never into the link.
    /// </summary>
    private string GetSafeStreamLink(Camera camera) =>
        new UriBuilder(string.IsNullOrWhiteSpace(_server.Protocol) ? "http" : _server.Protocol, _server.IP, _server.Port,
            $"api/v1/cameras/{camera.CameraID}/live").Uri.ToString();

    /// <summary>
    /// The app's colour resource as #AARRGGBB; white when it is missing.
    /// </summary>
    private static string GetMauiOverlayColorHex(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var value) == true && value is Microsoft.Maui.Graphics.Color color
            ? color.ToArgbHex(true)
            : "#FFFFFFFF";

    /// <summary>
    /// Moves the overlay to follow the native camera view, and does nothing when that view does not
    /// exist.
    /// </summary>
    private void UpdateStreamInfoOverlayPosition()
    {
        var anchorView = GetNativeCameraView();

        if (anchorView == null)
            return;

        _streamInfoOverlayService?.UpdatePosition(anchorView);
    }

    private bool ShouldShowStreamInfoOverlay()
    {
        // The stream info is hidden once the video is zoomed past 1.01, a small tolerance above
        // unscaled.
        return _showStreamInfoOverlay && _videoCurrentScale <= 1.01;
    }

    /// <summary>
    /// This method only ever hides the overlay. Showing it again is left to the once-a-second loop,
    /// which calls Show.
    /// </summary>
    private void UpdateStreamInfoOverlayVisibility()
    {
        if (!ShouldShowStreamInfoOverlay())
        {
            _streamInfoOverlayService?.Hide();
            return;
        }

        if (_lastFrameTime == DateTime.MinValue)
        {
            _streamInfoOverlayService?.Hide();
            return;
        }
    }

    #endregion
}
