/*
 * Drives the archive video view's touch handling (pan, pinch zoom, tap and double-tap), its
 * portrait layout reset, the pause and resume of the stream while a flyout slides over it, the
 * seek-step setting and the play button state. Touch events arrive as start, drag, then end or
 * cancel, and share the gesture fields; pinch and pan write Scale and Translation on
 * ArchiveVideoTransformLayer and then clamp them so the zoomed layer still covers its container.
 * At the end of a gesture, a short, still touch becomes a tap, which either resets the zoom on a
 * double tap or shows the overlay in landscape. Two touch layers are swapped depending on zoom and
 * orientation, and points from the global layer are mapped into container coordinates so both
 * layers feed the same math.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using MobileClientV2.Models;
using MobileClientV2.Graphics.Common;
using MobileClientV2.Interfaces;
using MobileClientV2.Services;
using System.Globalization;
using Microsoft.Maui.Graphics;
using Android.Views;
using Android.OS;


namespace MobileClientV2.Views;

public partial class ArchivePage : ContentPage
{
    /// <summary>
    /// Sets every size request back to -1, the MAUI default for no request, so the layout options
    /// below decide the size. The border and camera view fill their parents while the container is
    /// centered.
    /// </summary>
    private void ApplyArchivePortraitVideoSize()
    {
        ArchiveVideoBorder.WidthRequest = -1;
        ArchiveVideoBorder.HeightRequest = -1;
        ArchiveVideoContainer.WidthRequest = -1;
        ArchiveVideoContainer.HeightRequest = -1;
        ArchiveVideoTransformLayer.WidthRequest = -1;
        ArchiveVideoTransformLayer.HeightRequest = -1;
        ArchiveCameraView.WidthRequest = -1;
        ArchiveCameraView.HeightRequest = -1;
        ArchiveVideoBorder.Margin = new Thickness(12f, 16f, 12f, 0f);
        ArchiveVideoTransformLayer.HorizontalOptions = LayoutOptions.Fill;
        ArchiveVideoTransformLayer.VerticalOptions = LayoutOptions.Fill;
        ArchiveVideoBorder.HorizontalOptions = LayoutOptions.Fill;
        ArchiveVideoBorder.VerticalOptions = LayoutOptions.Fill;
        ArchiveVideoContainer.HorizontalOptions = LayoutOptions.Center;
        ArchiveVideoContainer.VerticalOptions = LayoutOptions.Center;
        ArchiveCameraView.HorizontalOptions = LayoutOptions.Fill;
        ArchiveCameraView.VerticalOptions = LayoutOptions.Fill;
        ArchiveVideoBorder.StrokeShape = new RoundRectangle { CornerRadius = 18 };
        // Runs last so the size update sees the cleared requests and the new layout options.
        UpdateArchiveVideoSize();
    }

    /// <summary>
    /// Does nothing when the view, its handler, or a handler of the ArchiveCameraViewHandler type
    /// is missing.
    /// </summary>
    private void RedrawArchiveLastFrame()
    {
        ArchiveCameraViewHandler? handler = ArchiveCameraView?.Handler as ArchiveCameraViewHandler;
        handler?.RedrawLastFrame();
    }

    private void OnFlyoutSlideChanged(float offset)
    {
        // Marshals to the main thread because the body changes view properties and starts or stops
        // the stream.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (!_pageAppeared)
                return;

            // Any offset above 0.01 counts as the flyout being open; values at or below it count
            // as closed.
            if (offset > 0.01f)
            {
                // Cancels a restore that may still be waiting in its delay, so a flyout that
                // reopens quickly does not bring the video back behind it.
                _flyoutRestoreCts?.Cancel();
                _flyoutRestoreCts = new CancellationTokenSource();

                // The view is hidden inside this block, so later offset updates during the same
                // slide skip it and the play state is saved only once.
                if (ArchiveCameraView.IsVisible)
                {
                    _pausedByFlyout = true;
                    _wasPlayingBeforeFlyout = _isPlaying;
                    _startAfterSurfaceReady = false;

                    _archiveOverlayMenuService?.Hide();
                    // Stops with clearFrame: false so the last decoded frame is kept.
                    StopArchiveStream(clearFrame: false);
                    ArchiveCameraView.IsVisible = false;
                    ArchiveCameraView.InputTransparent = true;
                }
            }
            else
            {
                if (_pausedByFlyout) _flyoutRestoreCts?.Cancel();

                // Nothing to restore unless this handler was the one that paused the video.
                if (!_pausedByFlyout)
                    return;

                // Cleared before the first await, so a second near-zero offset returns at the
                // guard above instead of starting a second restore.
                _pausedByFlyout = false;
                var token = (_flyoutRestoreCts = new CancellationTokenSource()).Token;

                try
                {
                    ArchiveCameraView.IsVisible = true;
                    ArchiveCameraView.InputTransparent = false;
					// Waits 250 ms after showing the view; if the flyout reopens during the wait,
					// its cancellation ends the restore here.
					await Task.Delay(250);
					if (token.IsCancellationRequested) return;

					if (_hasArchiveForSelectedDate && _archiveSequences.Count > 0)
                    {
                        // Restarts from the saved playback time, then resumes play only if the
                        // video was playing when the flyout opened.
                        await StartArchiveStreamAtTimeAsync(_archivePlaybackTime, preservePlaybackState: false);

                        if (_wasPlayingBeforeFlyout)
                            await PlayArchivePlaybackAsync();
                    }
                    else
                    {
                        ShowNoArchiveData();
                    }
                }
                catch
                {
                    // Any failure while restarting falls back to the no-data display.
                    ShowNoArchiveData();
                }
                finally
                {
                    // Always cleared, so a stale value cannot carry into the next flyout slide.
                    _wasPlayingBeforeFlyout = false;
                }
            }
        });
    }

    /// <summary>
    /// Ignores events with no touches. The first touch of a gesture runs BeginArchiveVideoGesture
    /// once. Two or more fingers start a pinch, and one finger records the tap origin and the pan
    /// origin.
    /// </summary>
    private void OnArchiveVideoStartInteraction(object? sender, TouchEventArgs e)
    {
		if (e.Touches.Length == 0)
			return;

        if (!_archiveVideoGestureActive)
        {
            BeginArchiveVideoGesture();
        }
        _archiveVideoGestureActive = true;

        if (e.Touches.Length >= 2)
        {
            PointF p1 = ConvertToArchiveVideoTouchPoint(sender, e.Touches[0]);
            PointF p2 = ConvertToArchiveVideoTouchPoint(sender, e.Touches[1]);
            StartArchiveVideoPinch(p1, p2);
            return;
        }

        PointF p = ConvertToArchiveVideoTouchPoint(sender, e.Touches[0]);
        // The tap origin stays fixed for the whole gesture, while the pan origin
        // _archiveVideoStartTouch can be moved when a pinch drops to one finger.
        _archiveVideoTouchStartPoint = p;
        _archiveVideoTouchStartTime = DateTime.UtcNow;
        _archiveVideoStartTouch = p;
        _archiveVideoLastTouch = p;
        _archiveVideoIsPanning = true;
        _archiveVideoIsPinching = false;
        _archiveVideoWasPinching = false;
        _archiveVideoPanStartX = ArchiveVideoTransformLayer.TranslationX;
        _archiveVideoPanStartY = ArchiveVideoTransformLayer.TranslationY;
    }

    private void OnArchiveVideoDragInteraction(object? sender, TouchEventArgs e)
    {
        if (e.Touches.Length >= 2)
        {
            PointF p1 = ConvertToArchiveVideoTouchPoint(sender, e.Touches[0]);
            PointF p2 = ConvertToArchiveVideoTouchPoint(sender, e.Touches[1]);

            // A second finger can join during a drag; the pinch baseline is then taken from the
            // current points.
            if (!_archiveVideoIsPinching)
            {
                StartArchiveVideoPinch(p1, p2);
            }

            UpdateArchiveVideoPinch(p1, p2);
            return;
        }

        if (e.Touches.Length != 1)
            return;

        PointF p = ConvertToArchiveVideoTouchPoint(sender, e.Touches[0]);
        _archiveVideoLastTouch = p;

        // When a pinch drops to one finger, the pan origin moves to the current finger and
        // translation, so the layer does not jump by the distance the finger travelled during the
        // pinch.
        if (_archiveVideoIsPinching)
        {
            _archiveVideoIsPinching = false;
            _archiveVideoIsPanning = true;
            _archiveVideoStartTouch = p;
            _archiveVideoPanStartX = ArchiveVideoTransformLayer.TranslationX;
            _archiveVideoPanStartY = ArchiveVideoTransformLayer.TranslationY;
            return;
        }

        // The first single-finger move after a reset only sets the origin and does not move the
        // layer.
        if (!_archiveVideoIsPanning)
        {
            _archiveVideoIsPanning = true;
            _archiveVideoStartTouch = p;
            _archiveVideoPanStartX = ArchiveVideoTransformLayer.TranslationX;
            _archiveVideoPanStartY = ArchiveVideoTransformLayer.TranslationY;
            return;
        }

        // Offsets are measured from the pan origin and added to the starting translation, so each
        // update sets an absolute position rather than adding increments.
        float dx = p.X - _archiveVideoStartTouch.X;
        float dy = p.Y - _archiveVideoStartTouch.Y;

        // Dead zone: a move only counts once either axis reaches ArchiveVideoPanMoveTolerance.
        if (Math.Abs(dx) < ArchiveVideoPanMoveTolerance && Math.Abs(dy) < ArchiveVideoPanMoveTolerance)
            return;

        // 倍率1倍ではパンしない。
        if (_archiveVideoCurrentScale <= 1.001)
        {
            return;
        }

        // The new translation may overshoot, so the clamp step pulls it back inside the zoomed
        // bounds.
        ArchiveVideoTransformLayer.TranslationX = _archiveVideoPanStartX + dx;
        ArchiveVideoTransformLayer.TranslationY = _archiveVideoPanStartY + dy;
        ClampArchiveVideoTranslation();
    }

    private void OnArchiveVideoEndInteraction(object? sender, TouchEventArgs e)
    {
        TimeSpan elapsed = DateTime.UtcNow - _archiveVideoTouchStartTime;
        // The sticky _archiveVideoWasPinching flag means any gesture that pinched at any point is
        // never treated as a tap, even if it ends with one finger.
        bool wasPinching = _archiveVideoWasPinching || _archiveVideoIsPinching;

        if (wasPinching)
        {
            // Forgets the previous tap so the next tap cannot pair with one made before the pinch.
            _archiveLastVideoTapTime = DateTime.MinValue;
            _archiveLastVideoTapPoint = new PointF(0, 0);
            _archiveVideoGestureActive = false;
            _archiveOverlayWasVisibleAtGestureStart = false;
            ResetArchiveVideoInteraction();
            UpdateArchiveVideoTouchCaptureMode(force: false);
            return;
        }

        // Uses the last recorded drag point, not the points in the end event.
        PointF point = _archiveVideoLastTouch;
        float dx = point.X - _archiveVideoTouchStartPoint.X;
        float dy = point.Y - _archiveVideoTouchStartPoint.Y;
        double moveDistance = Math.Sqrt(dx * dx + dy * dy);
        // A tap needs a total movement within ArchiveVideoTapMoveTolerance and a duration within
        // ArchiveVideoDoubleTapMs; the same limit is also used as the double-tap interval.
        bool isTap = (moveDistance <= ArchiveVideoTapMoveTolerance && elapsed.TotalMilliseconds <= ArchiveVideoDoubleTapMs);

        if (isTap)
        {
            HandleArchiveVideoTap(point);
        }

        _archiveVideoGestureActive = false;
        ResetArchiveVideoInteraction();
        UpdateArchiveVideoTouchCaptureMode(force: false);
    }

    private void OnArchiveVideoCancelInteraction(object? sender, EventArgs e)
    {
        // A cancel resets everything like an end but never produces a tap.
        _archiveVideoGestureActive = false;
        _archiveOverlayWasVisibleAtGestureStart = false;
        ResetArchiveVideoInteraction();
        UpdateArchiveVideoTouchCaptureMode(force: false);
    }

    private void HandleArchiveVideoTap(PointF point)
    {
        DateTime now = DateTime.UtcNow;
        TimeSpan delta = now - _archiveLastVideoTapTime;
        float dx = point.X - _archiveLastVideoTapPoint.X;
        float dy = point.Y - _archiveLastVideoTapPoint.Y;
        double distance = Math.Sqrt(dx * dx + dy * dy);

        // The DateTime.MinValue sentinel means no earlier tap; otherwise both taps must fall
        // within the interval and the distance limit.
        bool isDoubleTap = _archiveLastVideoTapTime != DateTime.MinValue && delta.TotalMilliseconds <= ArchiveVideoDoubleTapMs && distance <= ArchiveVideoDoubleTapDistance;

        if (isDoubleTap)
        {
            // Both taps are used up, so a third tap starts a new pair instead of making another
            // double tap.
            _archiveLastVideoTapTime = DateTime.MinValue;
            _archiveLastVideoTapPoint = new PointF(0, 0);
            _archiveOverlayWasVisibleAtGestureStart = false;

            ResetArchiveVideoZoom();
            return;
        }

        _archiveLastVideoTapTime = now;
        _archiveLastVideoTapPoint = point;

        if (_isArchiveLandscape)
        {
            // BeginArchiveVideoGesture has already hidden the overlay, so a tap while it was
            // visible leaves it hidden and a tap while it was hidden shows it, which acts as a
            // toggle.
            if (!_archiveOverlayWasVisibleAtGestureStart)
            {
                _archiveOverlayMenuService?.Show(GetArchiveOverlayState());
            }
        }

        // The saved visibility belongs to one gesture and is cleared after use.
        _archiveOverlayWasVisibleAtGestureStart = false;
    }

    private void StartArchiveVideoPinch(PointF first, PointF second)
    {
        // Records the finger distance, scale, midpoint and translation at pinch start; every later
        // pinch update is computed from these values, not from the previous update.
        _archiveVideoIsPanning = false;
        _archiveVideoIsPinching = true;
        _archiveVideoWasPinching = true;
        _archiveVideoPinchStartDistance = GetArchiveVideoDistance(first, second);
        // A zero distance (both fingers on one point) is replaced with 1 so the pinch factor never
        // divides by zero.
        if (_archiveVideoPinchStartDistance <= 0f)
            _archiveVideoPinchStartDistance = 1f;

        _archiveVideoPinchStartScale = _archiveVideoCurrentScale;
        _archiveVideoPinchStartCenter = GetArchiveVideoCenter(first, second);
        _archiveVideoPinchStartTranslationX = ArchiveVideoTransformLayer.TranslationX;
        _archiveVideoPinchStartTranslationY = ArchiveVideoTransformLayer.TranslationY;

        // ピンチ中は常に画像の中心を軸にする。
        // ここを RenderAreaView.Width / 2 などにするとスマホ上で横方向だけ外れることがある。
        ArchiveVideoTransformLayer.AnchorX = 0.5;
        ArchiveVideoTransformLayer.AnchorY = 0.5;
    }

    private void UpdateArchiveVideoPinch(PointF first, PointF second)
    {
        if (!_archiveVideoIsPinching || _archiveVideoPinchStartDistance <= 0f)
            return;

        float distance = GetArchiveVideoDistance(first, second);

        if (distance <= 0f)
            return;

        float pinchFactor = distance / _archiveVideoPinchStartDistance;

        if (pinchFactor <= 0f)
            return;

        // Scale is the starting scale times the ratio of distances, clamped. Example: start scale
        // 1, start distance 100 and current distance 250 give 2.5, unless the maximum is lower.
        double targetScale = Math.Clamp(_archiveVideoPinchStartScale * pinchFactor, MinArchiveVideoScale, MaxArchiveVideoScale);
        PointF currentCenter = GetArchiveVideoCenter(first, second);

        double width = ArchiveVideoContainer.Width;
        double height = ArchiveVideoContainer.Height;

        // The translation math needs the container size, so updates are skipped before layout.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // Keeps the content under the starting pinch midpoint near the fingers: the midpoint's
        // offset from the container center is scaled by (1 - ratio), and the midpoint's movement
        // is added as a pan. Example: width 400, start midpoint x 300 (offset 100), scale 1 to 2,
        // so the ratio is 2 and TranslationX changes by -100. The denominator is at least 1.
        double scaleRatio = targetScale / Math.Max(_archiveVideoPinchStartScale, 1d);
        double centerOffsetX = _archiveVideoPinchStartCenter.X - width / 2.0;
        double centerOffsetY = _archiveVideoPinchStartCenter.Y - height / 2.0;
        float panX = currentCenter.X - _archiveVideoPinchStartCenter.X;
        float panY = currentCenter.Y - _archiveVideoPinchStartCenter.Y;

        _archiveVideoCurrentScale = targetScale;
        ArchiveVideoTransformLayer.Scale = _archiveVideoCurrentScale;
        ArchiveVideoTransformLayer.TranslationX = _archiveVideoPinchStartTranslationX
            + centerOffsetX * (1d - scaleRatio)
            + panX;
        ArchiveVideoTransformLayer.TranslationY = _archiveVideoPinchStartTranslationY
            + centerOffsetY * (1d - scaleRatio)
            + panY;

        ClampArchiveVideoTranslation();
    }

    private void ClampArchiveVideoTranslation()
    {
        // At about 1x, any translation is removed so the video stays centered.
        if (_archiveVideoCurrentScale <= 1.001)
        {
            ArchiveVideoTransformLayer.TranslationX = 0;
            ArchiveVideoTransformLayer.TranslationY = 0;
            return;
        }

        double containerWidth = ArchiveVideoContainer.Width;
        double containerHeight = ArchiveVideoContainer.Height;
        double layerWidth = ArchiveVideoTransformLayer.Width;
        double layerHeight = ArchiveVideoTransformLayer.Height;

        // Skipped until both views have been measured.
        if (containerWidth <= 0 || containerHeight <= 0 || layerWidth <= 0 || layerHeight <= 0)
        {
            return;
        }

        double scaledWidth = layerWidth * _archiveVideoCurrentScale;
        double scaledHeight = layerHeight * _archiveVideoCurrentScale;

        // The layer can move by half of its zoomed excess on each side. Example: layer 400 wide at
        // scale 2 is 800 wide; in a 400-wide container it can move from -200 to 200.
        double maxOffsetX = Math.Max(0, (scaledWidth - containerWidth) / 2.0);
        double maxOffsetY = Math.Max(0, (scaledHeight - containerHeight) / 2.0);

        ArchiveVideoTransformLayer.TranslationX =
            Math.Clamp(ArchiveVideoTransformLayer.TranslationX, -maxOffsetX, maxOffsetX);

        ArchiveVideoTransformLayer.TranslationY =
            Math.Clamp(ArchiveVideoTransformLayer.TranslationY, -maxOffsetY, maxOffsetY);
    }

    private static PointF GetArchiveVideoCenter(PointF first, PointF second)
    {
        return new PointF(
            (first.X + second.X) / 2f,
            (first.Y + second.Y) / 2f);
    }

    private static float GetArchiveVideoDistance(PointF first, PointF second)
    {
        float dx = second.X - first.X;
        float dy = second.Y - first.Y;
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    private void ResetArchiveVideoInteraction()
    {
        // Clears the gesture flags and moves every stored origin to the current transform, so the
        // next gesture starts where this one ended; the zoom itself is kept.
        _archiveVideoIsPanning = false;
        _archiveVideoIsPinching = false;
        _archiveVideoWasPinching = false;
        _archiveVideoPinchStartDistance = 0f;
        _archiveVideoPanStartX = ArchiveVideoTransformLayer.TranslationX;
        _archiveVideoPanStartY = ArchiveVideoTransformLayer.TranslationY;
        _archiveVideoPinchStartTranslationX = ArchiveVideoTransformLayer.TranslationX;
        _archiveVideoPinchStartTranslationY = ArchiveVideoTransformLayer.TranslationY;
        _archiveVideoPinchStartScale = _archiveVideoCurrentScale;
    }

    private void ResetArchiveVideoZoom()
    {
        // Resets the transform layer, the MAUI camera view and its native Android view. Per the
        // existing note, Android may not restore these values through animation, so each level is
        // set directly.
        _archiveVideoCurrentScale = 1d;
        _archiveVideoPinchStartScale = 1d;
        _archiveVideoPinchStartDistance = 0f;

        ArchiveVideoTransformLayer.CancelAnimations();
        ArchiveVideoTransformLayer.AnchorX = 0.5;
        ArchiveVideoTransformLayer.AnchorY = 0.5;
        ArchiveVideoTransformLayer.Scale = 1;
        ArchiveVideoTransformLayer.TranslationX = 0;
        ArchiveVideoTransformLayer.TranslationY = 0;

        // Android側でScale/Translationがアニメーションで戻らないケースがあるため、
        // ここで確実に初期状態へ戻す。
        ArchiveCameraView.CancelAnimations();
        ArchiveCameraView.Scale = 1;
        ArchiveCameraView.TranslationX = 0;
        ArchiveCameraView.TranslationY = 0;

        var nativeView = GetNativeArchiveCameraView();

        if (nativeView != null)
        {
            nativeView.ScaleX = 1f;
            nativeView.ScaleY = 1f;
            nativeView.TranslationX = 0f;
            nativeView.TranslationY = 0f;
        }

        _archiveLastVideoTapTime = DateTime.MinValue;
        _archiveLastVideoTapPoint = new PointF(0, 0);
        _archiveVideoGestureActive = false;
        ResetArchiveVideoInteraction();
        // Forced so the touch layers switch back at once, even though the gesture flag was just
        // cleared above.
        UpdateArchiveVideoTouchCaptureMode(force: true);
    }

    private void BeginArchiveVideoGesture()
    {
        // Only in landscape: saves whether the overlay was showing and hides it at once so it
        // stays out of the way during the gesture.
        if (!_isArchiveLandscape)
            return;

        _archiveOverlayWasVisibleAtGestureStart = _archiveOverlayMenuService?.IsVisible ?? false;
        _archiveOverlayMenuService?.HideImmediately();
    }

    private static bool IsSupportedArchiveSpeed(double speed)
    {
        // Compares with a 0.0001 tolerance because speeds are doubles.
        return SupportedArchiveSpeeds.Any(supported => Math.Abs(supported - speed) < 0.0001);
    }

    private static string FormatArchiveSpeed(double speed)
    {
        // Prints at most two decimals with a dot separator whatever the device culture: 1.0 gives
        // "1", 1.5 gives "1.5", 0.25 gives "0.25".
        return speed.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private void UpdateArchiveVideoTouchCaptureMode(bool force = false)
    {
        // Touch layers are not swapped under a finger that is still down unless the caller forces
        // it.
        if (_archiveVideoGestureActive && !force)
            return;

        // The global touch layer takes input only in portrait when zoomed above 1.01x; otherwise
        // the normal touch layer receives touches.
        bool canUseGlobalTouchLayer =
            !_isArchiveLandscape
            && _archiveVideoCurrentScale > 1.01;

        ArchiveVideoGlobalTouchLayer.IsVisible = canUseGlobalTouchLayer;
        ArchiveVideoGlobalTouchLayer.InputTransparent = !canUseGlobalTouchLayer;
        ArchiveVideoTouchLayer.InputTransparent = canUseGlobalTouchLayer;
    }

    /// <summary>
    /// Points from the global layer are in its own coordinates. Both views' window positions are in
    /// pixels, so the point is scaled by density, offset and scaled back. Example: density 2,
    /// global layer at (0,100) px, container at (0,300) px, touch (50,120) gives window (100,340)
    /// and result (50,20).
    /// </summary>
    private PointF ConvertToArchiveVideoTouchPoint(object? sender, PointF point)
    {
        if (!ReferenceEquals(sender, ArchiveVideoGlobalTouchLayer))
            return point;

        Android.Views.View? globalTouchView = ArchiveVideoGlobalTouchLayer.Handler?.PlatformView as Android.Views.View;
        if (globalTouchView == null)
            return point;

        Android.Views.View? containerView = ArchiveVideoContainer.Handler?.PlatformView as Android.Views.View;
        if (containerView == null)
            return point;

        int[] globalLocation = new int[2];
        int[] containerLocation = new int[2];

        globalTouchView.GetLocationInWindow(globalLocation);
        containerView.GetLocationInWindow(containerLocation);

        // A missing or non-positive density is treated as 1.
        float density = globalTouchView.Resources?.DisplayMetrics?.Density ?? 1f;
        if (density <= 0f)
            density = 1f;

        float windowX = globalLocation[0] + point.X * density;
        float windowY = globalLocation[1] + point.Y * density;

        return new PointF(
            (windowX - containerLocation[0]) / density,
            (windowY - containerLocation[1]) / density);
    }

    /// <summary>
    /// アーカイブ設定からシーク単位を読む。
    /// </summary>
    private async Task LoadArchiveSeekStepAsync()
    {
        // Reloads settings from storage. Only 10, 20, 30, 40, 50 and 60 are kept; any other value,
        // or any exception, leaves a 10-second step.
        try
        {
            System.Console.WriteLine("[ARCHIVE SEEK STEP] Loading started.");

            Settings settings = await _configurationService.GetSettingsAsync(forceReload: true);

            System.Console.WriteLine($"[ARCHIVE SEEK STEP] Read from DB: {settings.ArchiveSeekStepSeconds}");

            int loadedValue = settings.ArchiveSeekStepSeconds;

            int normalizedValue = loadedValue switch
            {
                10 => 10,
                20 => 20,
                30 => 30,
                40 => 40,
                50 => 50,
                60 => 60,
                _ => 10
            };

            _archiveSeekStepSeconds = normalizedValue;

            System.Console.WriteLine($"[ARCHIVE SEEK STEP] Applied: {_archiveSeekStepSeconds}");
        }
        catch (System.Exception ex)
        {
            System.Console.WriteLine($"[ARCHIVE SEEK STEP] Loading error: {ex}");
            _archiveSeekStepSeconds = 10;
        }
    }

    /// <summary>
    /// Same mapping as the loader: 30 stays 30, while 25 or 0 become 10.
    /// </summary>
    private static int NormalizeArchiveSeekStep(int seconds)
    {
        return seconds switch
        {
            10 => 10,
            20 => 20,
            30 => 30,
            40 => 40,
            50 => 50,
            60 => 60,
            _ => 10
        };
    }

    private Android.Views.View? GetNativeArchiveCameraView()
    {
        // Returns null when the handler is missing or of another type.
        var handler = ArchiveCameraView.Handler as ArchiveCameraViewHandler;
        return handler?.PlatformView;
    }

    private void SetArchivePlayingState(bool isPlaying)
    {
        // The button text switches between two icon code points for the two states.
        _isPlaying = isPlaying;
        PlayPauseButton.Text = isPlaying ? "\uF04C" : "\uF04B";

        // In landscape the overlay gets the new state so its controls match the button.
        if (_isArchiveLandscape)
        {
            _archiveOverlayMenuService?.Update(GetArchiveOverlayState());
        }
    }
}
