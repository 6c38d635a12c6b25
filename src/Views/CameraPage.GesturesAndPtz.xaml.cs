/*
 * Handles touch gestures on the camera video (pinch-zoom, panning while zoomed, tap, double-tap
 * and horizontal swipe to switch cameras), the landscape fullscreen toggle, snapshot sharing,
 * navigation to events and archive, and PTZ camera control. While fingers move, touches feed
 * OnVideoDragInteraction. When they lift, OnVideoEndInteraction or OnVideoCancelInteraction runs.
 * All of these share the _video* pinch and pan fields, and each end path calls
 * ResetVideoInteraction and UpdateVideoTouchCaptureMode so the next gesture starts from the
 * current transform. Zoom and pan are applied to VideoTransformLayer and bounded by
 * ClampVideoTranslation. Fullscreen requests schedule delayed checks that compare a version
 * counter, so callbacks from an older request do nothing.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Graphics;
using MobileClientV2.Enums;
using MobileClientV2.Models;
using MobileClientV2.Models.CSPE;
using MobileClientV2.Services;
using MobileClientV2.ViewModels;
using Application = Microsoft.Maui.Controls.Application;

namespace MobileClientV2.Views
{
    public partial class CameraPage
    {
        private void OnVideoDragInteraction(object sender, TouchEventArgs e)
        {
            // Это уже multi-touch pinch: не сбрасываем его свайпом переключения камер.
            if (e.Touches.Length >= 2)
            {
                // Points are mapped into VideoZoomContainer coordinates, so touches from the
                // global layer and the local layer share one frame of reference. Only the first
                // two touches count; extra fingers are ignored by the pinch.
                var first = ConvertToVideoTouchPoint(sender, e.Touches[0]);
                var second = ConvertToVideoTouchPoint(sender, e.Touches[1]);

                _wasDragged = true; // это по-прежнему интерактив, не обычный tap

                // Pinch start values are captured once per pinch. If they were recaptured on every
                // callback, the distance ratio would always be about 1 and the scale would never
                // change.
                if (!_videoIsPinching)
                    StartVideoPinch(first, second);

                UpdateVideoPinch(first, second);
                return;
            }

            // Одна точка: pan, если уже зумнули.
            if (e.Touches.Length != 1)
                return;

            var current = ConvertToVideoTouchPoint(sender, e.Touches[0]);
            // Stored so that OnVideoEndInteraction and TryHandleCameraSwipe can measure the total
            // movement from _touchStartPoint after the fingers lift.
            _videoLastTouch = current;

            // Если после pinch остался один палец — НЕ считаем это pan.
            // Сначала входим в пассивный режим и ждём следующего pointer down.
            if (_videoIsPinching)
            {
                // Rebases the pan onto the remaining finger and the current translation. Without
                // this, lifting one finger of a pinch would make the view jump by the gap between
                // that finger and the old pinch center.
                _videoIsPinching = false;
                _videoIsPanning = true;
                _videoStartTouch = current;
                _videoPanStartX = VideoTransformLayer.TranslationX;
                _videoPanStartY = VideoTransformLayer.TranslationY;
                return;
            }

            // Начальный touch-down после второго+ pinch pointer:
            // не делаем его pan, только запоминаем точку.
            if (!_videoIsPanning)
            {
                // The first single-finger callback only anchors the pan, and no translation is
                // applied yet. Later callbacks measure from this point and this translation.
                _videoIsPanning = true;
                _videoStartTouch = current;
                _videoPanStartX = VideoTransformLayer.TranslationX;
                _videoPanStartY = VideoTransformLayer.TranslationY;
                return;
            }

            // Offsets are measured from the pan's start touch rather than from the previous
            // callback. They are then added to the translation saved at that start, so small
            // per-event errors do not accumulate.
            var dx = current.X - _videoStartTouch.X;
            var dy = current.Y - _videoStartTouch.Y;

            // Movement within VideoPanMoveTolerance on both axes counts as finger jitter, and the
            // gesture is not yet marked as a drag.
            if (Math.Abs(dx) < VideoPanMoveTolerance && Math.Abs(dy) < VideoPanMoveTolerance)
                return;

            _wasDragged = true;

            // At a scale of about 1, ClampVideoTranslation would force the translation back to
            // zero, so panning is skipped here. The movement has still been marked as a drag.
            if (_videoCurrentScale <= 1.001)
                return;

            VideoTransformLayer.TranslationX = _videoPanStartX + dx;
            VideoTransformLayer.TranslationY = _videoPanStartY + dy;
            ClampVideoTranslation();
        }

        private void OnVideoEndInteraction(object sender, TouchEventArgs e)
        {
            // Time since _touchStartTime. It is checked against both the tap limit and the swipe
            // limit below.
            var duration = DateTime.UtcNow - _touchStartTime;

            // _videoWasPinching stays true after a pinch turns into a one-finger pan. A gesture
            // that pinched at any point therefore never ends as a tap or a swipe.
            var wasPinching = _videoWasPinching || _videoIsPinching;

            // После zoom/pinch любой End — это конец жеста, не tap.
            // Не добавляем 300-700 мс задержки: сбрасываем double-tap state и touch-режим сразу.
            if (wasPinching)
            {
                _lastVideoTapTime = DateTime.MinValue;
                _lastVideoTapPoint = new PointF();
                _videoGestureActive = false;
                ResetVideoInteraction();
                UpdateVideoTouchCaptureMode(false);
                return;
            }

            // The last recorded move point stands in for the release point; the end event's own
            // touches are not read.
            var point = _videoLastTouch;

            var dx = point.X - _touchStartPoint.X;
            var dy = point.Y - _touchStartPoint.Y;
            var distance = Math.Sqrt(dx * dx + dy * dy);

            // Swipe is tested before tap, so a quick horizontal move long enough to switch cameras
            // does not also count as a tap.
            if (TryHandleCameraSwipe(duration))
            {
                _videoGestureActive = false;
                ResetVideoInteraction();
                UpdateVideoTouchCaptureMode(false);
                return;
            }
            // VideoDoubleTapMs also serves as the longest press that still counts as a tap. For
            // example, a press that moved 3 units and lasted 150 ms is a tap only if the move
            // tolerance is at least 3 and the time limit is at least 150.
            var isTap = distance <= VideoTapMoveTolerance &&
                              duration.TotalMilliseconds <= VideoDoubleTapMs;

            if (isTap)
                HandleVideoTap(point);

            // Runs after a tap and after a non-tap drag alike, leaving all gesture state clear for
            // the next touch.
            _videoGestureActive = false;
            ResetVideoInteraction();
            UpdateVideoTouchCaptureMode(false);
        }

        /// <summary>
        /// Tells a single tap from a double tap by comparing with the previous single tap's time
        /// and position. A _lastVideoTapTime of DateTime.MinValue means there is no pending first
        /// tap.
        /// </summary>
        private void HandleVideoTap(PointF point)
        {
            var now = DateTime.UtcNow;
            var timeSinceLast = now - _lastVideoTapTime;
            var distX = point.X - _lastVideoTapPoint.X;
            var distY = point.Y - _lastVideoTapPoint.Y;
            var distance = Math.Sqrt(distX * distX + distY * distY);

            // All three conditions must hold: a first tap is recorded, this tap comes within
            // VideoDoubleTapMs of it, and it lies within VideoDoubleTapDistance of it.
            var isDoubleTap =
                _lastVideoTapTime != DateTime.MinValue &&
                timeSinceLast.TotalMilliseconds <= VideoDoubleTapMs &&
                distance <= VideoDoubleTapDistance;

            if (isDoubleTap)
            {
                // Clearing the record makes a third quick tap start a new pair, instead of
                // resetting the zoom a second time.
                _lastVideoTapTime = DateTime.MinValue;
                _lastVideoTapPoint = new PointF();
                ResetVideoZoom();
            }
            else
            {
                // A single tap is remembered as the possible first half of a double tap. The
                // overlay is still shown at once, without waiting to see whether a second tap
                // follows.
                _lastVideoTapTime = now;
                _lastVideoTapPoint = point;

                if (IsLandscape())
                    ShowOverlayMenu();

                // в Portrait просто выходим — оверлея нет
            }
        }
        /// <summary>
        /// Cancel skips tap and swipe detection entirely and only clears the gesture state and the
        /// touch-layer mode.
        /// </summary>
        private void OnVideoCancelInteraction(object? sender, EventArgs e)
        {
            _videoGestureActive = false;
            ResetVideoInteraction();
            UpdateVideoTouchCaptureMode(false);
        }
        /// <summary>
        /// Returns true when the finished gesture is accepted as a camera-switch swipe; the switch
        /// itself starts without being awaited. A swipe is recognised only in portrait, unzoomed,
        /// with more than one camera, within CameraSwipeMaxDurationMs, and while no switch is
        /// running.
        /// </summary>
        private bool TryHandleCameraSwipe(TimeSpan duration)
        {
            if (_isSwitchingCamera)
                return false;

            if (IsLandscape())
                return false;

            // При zoom свайп отключаем, иначе удобно случайно сбить просмотр.
            if (_videoCurrentScale > 1.01)
                return false;

            if (_cameraList.Count <= 1)
                return false;

            if (duration.TotalMilliseconds > CameraSwipeMaxDurationMs)
                return false;

            float dx = _videoLastTouch.X - _touchStartPoint.X;
            float dy = _videoLastTouch.Y - _touchStartPoint.Y;

            // Example: dx = -120 and dy = 30 pass both checks if CameraSwipeMinDistance is at most
            // 120 and CameraSwipeMaxVerticalRatio is at least 0.25. That swipe selects the next
            // camera.
            if (Math.Abs(dx) < CameraSwipeMinDistance)
                return false;

            // Вертикаль поглощают LiveView / Event / Archive.
            if (Math.Abs(dy) > Math.Abs(dx) * CameraSwipeMaxVerticalRatio)
                return false;

            // A swipe to the left (negative dx) moves to the next camera in _cameraList, and a
            // swipe to the right moves to the previous one.
            if (dx < 0)
            {
                ResetVideoInteraction();
                _ = SwitchCameraBySwipeAsync(1);
            }
            else
            {
                ResetVideoInteraction();
                _ = SwitchCameraBySwipeAsync(-1);
            }

            return true;
        }
        /// <summary>
        /// Switches to the neighbouring camera in the given direction. It looks up the camera's
        /// server, stops the current stream and audio, resets zoom and rebinds the page. If the
        /// page is visible and playing, it then starts the new live stream.
        /// </summary>
        private async Task SwitchCameraBySwipeAsync(int direction)
        {
            // The flag is set inside the try and cleared in finally. It blocks overlapping
            // switches, and TryHandleCameraSwipe also refuses new swipes while it is set.
            if (_isSwitchingCamera)
                return;

            int newIndex = _currentCameraIndex + direction;

            // Out-of-range indices are ignored rather than wrapped, so swiping past the first or
            // last camera does nothing.
            if (newIndex < 0 || newIndex >= _cameraList.Count)
                return;

            try
            {
                _isSwitchingCamera = true;

                var newCamera = _cameraList[newIndex];
                // The server is resolved before anything is torn down. If this lookup throws, the
                // catch below sets the error on the camera that is still current.
                var newServer = await GetServerForCameraAsync(newCamera);

                StopAudio();
                StopStream(true);
                _streamInfoOverlayService?.Hide();

                // Clearing the frame timestamp makes the later ResetVideoZoom call hide the stream
                // info overlay instead of showing it for the old stream.
                _lastFrameTime = DateTime.MinValue;
                _framesInSecond = 0;

                CameraView.ClearFrame();
                CameraView.IsVisible = false;
                ResetVideoInteraction();
                ResetVideoZoom();
                Loader.IsVisible = true;
                Loader.IsRunning = true;

                // From here on the page state refers to the new camera. A failure after this point
                // leaves the new camera selected and shows the error on it.
                _currentCameraIndex = newIndex;
                _camera = newCamera;

                // When no server is found, the previous _server is kept. The missing server is
                // reported as an error below only if the page is visible and playing.
                if (newServer != null)
                    _server = newServer;

                BindingContext = _camera;
                Title = _camera.Name;

                _camera.ErrorMessage = null;

                // Для RecreateReceiver, чтобы старый nativeView успел исчезнуть до создания нового
                await Task.Delay(150);

                CameraView.IsVisible = true;

                await ResetCameraSurfaceAsync();

                // If the page is not shown or playback is off, the switch only rebinds the new
                // camera and starts no stream.
                if (_pageAppeared && _isPlaying)
                {
                    if (newServer == null)
                    {
                        _camera.ErrorMessage = Localizer.GetString("CameraMonitorService_ServerError");
                        // This return still passes through finally, which hides the loader and
                        // clears _isSwitchingCamera.
                        return;
                    }

                    await StartLiveStreamAsync();
                }
            }
            catch (OperationCanceledException)
            {
                // normal: новый switch отменил старый
            }
            catch
            {
                _camera.ErrorMessage = Localizer.GetString("CameraMonitorService_ConnectionError");
            }
            finally
            {
                // Runs on success, error and early return alike, so the loader never stays visible
                // and the video view is always shown again.
                Loader.IsVisible = false;
                Loader.IsRunning = false;
                CameraView.IsVisible = true;
                ResetVideoInteraction();

                _isSwitchingCamera = false;
            }
        }
        /// <summary>
        /// Returns the current server when the camera belongs to it, which avoids a configuration
        /// lookup. Otherwise it searches the configured servers and returns null when none matches
        /// the camera's ServerID.
        /// </summary>
        private async Task<Server?> GetServerForCameraAsync(Camera camera)
        {
            if (_server.ID == camera.ServerID)
                return _server;

            var servers = await _configurationService.GetServersAsync();

            return servers.FirstOrDefault(x => x.ID == camera.ServerID);
        }
        /// <summary>
        /// Records the starting distance, scale, center and translation that UpdateVideoPinch
        /// measures against, and switches the gesture mode from pan to pinch.
        /// </summary>
        private void StartVideoPinch(PointF first, PointF second)
        {
            _videoIsPanning = false;
            _videoIsPinching = true;
            _videoWasPinching = true;
            _wasDragged = true;

            // A zero distance, with both fingers reported at the same point, is replaced with 1 so
            // the later division stays finite.
            _videoPinchStartDistance = GetVideoDistance(first, second);
            if (_videoPinchStartDistance <= 0f)
                _videoPinchStartDistance = 1f;

            _videoPinchStartScale = _videoCurrentScale;
            _videoPinchStartCenter = GetVideoCenter(first, second);

            _videoPinchStartTranslationX = VideoTransformLayer.TranslationX;
            _videoPinchStartTranslationY = VideoTransformLayer.TranslationY;

            // Scaling about the layer's center matches the offset math in UpdateVideoPinch, which
            // measures the pinch center from the container's center.
            VideoTransformLayer.AnchorX = 0.5;
            VideoTransformLayer.AnchorY = 0.5;
        }

        private static PointF GetVideoCenter(PointF p1, PointF p2)
        {
            return new PointF((p1.X + p2.X) / 2f, (p1.Y + p2.Y) / 2f);
        }

        /// <summary>
        /// Sets the new scale to the start scale times the ratio of the current finger distance to
        /// the starting one, clamped to MinVideoScale..MaxVideoScale. It then shifts the layer so
        /// the content under the starting pinch center stays there, and moves it with any drift of
        /// the finger center.
        /// </summary>
        private void UpdateVideoPinch(PointF first, PointF second)
        {
            if (!_videoIsPinching)
                return;

            if (_videoPinchStartDistance <= 0f)
            {
                return;
            }

            var currentDistance = GetVideoDistance(first, second);

            if (currentDistance <= 0f)
                return;

            var pinchRatio = currentDistance / _videoPinchStartDistance;

            if (pinchRatio <= 0)
                return;

            // Example: a start scale of 1, with fingers 100 apart at the start and 200 apart now,
            // gives a rawScale of 2 before clamping.
            var rawScale = _videoPinchStartScale * pinchRatio;

            var newScale = Math.Clamp(rawScale, MinVideoScale, MaxVideoScale);
            var center = GetVideoCenter(first, second);

            var width = VideoZoomContainer.Width;
            var height = VideoZoomContainer.Height;

            // Skipped before layout, while the container has no size yet.
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // Коэффициент относительно стартового scale
            var ratio = newScale / Math.Max(_videoPinchStartScale, 1.0);

            // Центр пинча относительно центра контейнера
            var centerX = _videoPinchStartCenter.X - width / 2;
            var centerY = _videoPinchStartCenter.Y - height / 2;

            // Смещение текущего центра пальцев относительно начального
            var dx = center.X - _videoPinchStartCenter.X;
            var dy = center.Y - _videoPinchStartCenter.Y;

            // Применяем масштаб и компенсируем смещение пальцев
            _videoCurrentScale = newScale;
            VideoTransformLayer.Scale = _videoCurrentScale;

            // Example: for a container 400 wide with the pinch started at x 300, centerX is 100.
            // With a start scale of 1 and a new scale of 2, the ratio is 2, and 100 * (1 - 2)
            // moves the layer 100 left so the pinched point stays under the fingers. dx then adds
            // how far the finger center has moved.
            VideoTransformLayer.TranslationX =
                _videoPinchStartTranslationX +
                (centerX * (1 - ratio)) +
                dx;

            VideoTransformLayer.TranslationY =
                _videoPinchStartTranslationY +
                (centerY * (1 - ratio)) +
                dy;

            ClampVideoTranslation();
            UpdateStreamInfoOverlayVisibility();
        }

        private static float GetVideoDistance(PointF p1, PointF p2)
        {
            var dx = p2.X - p1.X;
            var dy = p2.Y - p1.Y;

            return MathF.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Returns the Android view behind CameraView. It returns null when the handler is not a
        /// CameraViewHandler or has no platform view yet.
        /// </summary>
        private Android.Views.View? GetNativeCameraView()
        {
            var handler = CameraView.Handler as MobileClientV2.Graphics.Common.CameraViewHandler;
            return handler?.PlatformView as Android.Views.View;
        }

        /// <summary>
        /// Limits the translation so the scaled video never leaves an empty gap inside the
        /// container. At a scale of about 1, the translation is forced to zero.
        /// </summary>
        private void ClampVideoTranslation()
        {
            if (_videoCurrentScale <= 1.001)
            {
                VideoTransformLayer.TranslationX = 0;
                VideoTransformLayer.TranslationY = 0;
                return;
            }

            double containerWidth = VideoZoomContainer.Width;
            double containerHeight = VideoZoomContainer.Height;

            double videoWidth = VideoTransformLayer.Width;
            double videoHeight = VideoTransformLayer.Height;

            // Before layout the sizes are zero or negative, and the translation is left as it is.
            if (containerWidth <= 0 || containerHeight <= 0 || videoWidth <= 0 || videoHeight <= 0)
                return;

            double scaledWidth = videoWidth * _videoCurrentScale;
            double scaledHeight = videoHeight * _videoCurrentScale;

            // Half of the overflow on each axis is the allowed shift each way. Example: a video
            // 400 wide at scale 2 is 800 wide in a 400-wide container, so TranslationX is kept
            // within -200..200.
            double maxX = Math.Max(0, (scaledWidth - containerWidth) / 2);
            double maxY = Math.Max(0, (scaledHeight - containerHeight) / 2);

            VideoTransformLayer.TranslationX = Math.Clamp(
                VideoTransformLayer.TranslationX,
                -maxX,
                maxX);

            VideoTransformLayer.TranslationY = Math.Clamp(
                VideoTransformLayer.TranslationY,
                -maxY,
                maxY);
        }

        /// <summary>
        /// Returns the video to scale 1 with no offset on the MAUI layer, on CameraView and on its
        /// native Android view. It also clears any pending double tap and the gesture state, then
        /// re-evaluates which touch layer receives input.
        /// </summary>
        private void ResetVideoZoom()
        {
            _videoCurrentScale = 1;
            _videoPinchStartScale = 1;
            _videoPinchStartDistance = 0;

            // Cancelling animations first keeps a running animation from overwriting the values
            // set below.
            VideoTransformLayer.CancelAnimations();

            VideoTransformLayer.AnchorX = 0.5;
            VideoTransformLayer.AnchorY = 0.5;
            VideoTransformLayer.Scale = 1;
            VideoTransformLayer.TranslationX = 0;
            VideoTransformLayer.TranslationY = 0;

            // Важно: сбрасываем не только MAUI, но и native CameraView.
            // На Android self-pinch может трогать именно NativeCameraView, а не VideoTransformLayer.
            CameraView.CancelAnimations();
            CameraView.Scale = 1;
            CameraView.TranslationX = 0;
            CameraView.TranslationY = 0;

            var nativeCameraView = GetNativeCameraView();

            if (nativeCameraView != null)
            {
                nativeCameraView.ScaleX = 1f;
                nativeCameraView.ScaleY = 1f;
                nativeCameraView.TranslationX = 0f;
                nativeCameraView.TranslationY = 0f;
            }

            _lastVideoTapTime = DateTime.MinValue;
            _lastVideoTapPoint = new PointF();
            _videoGestureActive = false;

            ResetVideoInteraction();
            // The scale is now 1, so this turns the global touch layer off and returns input to
            // VideoTouchLayer. force applies that choice regardless of _videoGestureActive.
            UpdateVideoTouchCaptureMode(force: true);

            // The overlay comes back only if a frame has already been received. During a camera
            // switch _lastFrameTime is cleared, so the overlay stays hidden.
            if (_lastFrameTime != DateTime.MinValue)
            {
                UpdateStreamInfoOverlayVisibility();
            }
            else
            {
                _streamInfoOverlayService?.Hide();
            }
        }

        /// <summary>
        /// Clears the gesture flags without changing scale or translation. It rebases the pan and
        /// pinch start values on the current transform, so the next gesture continues from the view
        /// as it is now.
        /// </summary>
        private void ResetVideoInteraction()
        {
            _videoIsPanning = false;
            _videoIsPinching = false;
            _videoWasPinching = false;
            _videoPinchStartDistance = 0;
            _wasDragged = false;

            _videoPanStartX = VideoTransformLayer.TranslationX;
            _videoPanStartY = VideoTransformLayer.TranslationY;

            _videoPinchStartTranslationX = VideoTransformLayer.TranslationX;
            _videoPinchStartTranslationY = VideoTransformLayer.TranslationY;
            _videoPinchStartScale = _videoCurrentScale;
        }
        /// <summary>
        /// In portrait while zoomed beyond 1.01, input goes to VideoGlobalTouchLayer and
        /// VideoTouchLayer is made transparent; otherwise the reverse. During an active gesture the
        /// layers are left alone unless forced, so a touch sequence is not handed to another layer
        /// partway through.
        /// </summary>
        private void UpdateVideoTouchCaptureMode(bool force = false)
        {
            if (_videoGestureActive && !force)
                return;

            var enableGlobal =
                !_isLandscape &&
                _videoCurrentScale > 1.01;

            VideoGlobalTouchLayer.IsVisible = enableGlobal;
            VideoGlobalTouchLayer.InputTransparent = !enableGlobal;
            VideoTouchLayer.InputTransparent = enableGlobal;
        }
        /// <summary>
        /// Maps a point reported by VideoGlobalTouchLayer into VideoZoomContainer coordinates.
        /// Points from any other sender, or from a layer whose native view is missing, are returned
        /// unchanged. Window locations are in pixels while touch points are in density-independent
        /// units, so the point is scaled by the display density on the way in and back out.
        /// </summary>
        private PointF ConvertToVideoTouchPoint(object sender, PointF point)
        {
            if (sender != VideoGlobalTouchLayer)
            {
                return point;
            }

            if (VideoGlobalTouchLayer.Handler?.PlatformView is not Android.Views.View globalView)
            {
                return point;
            }

            if (VideoZoomContainer.Handler?.PlatformView is not Android.Views.View zoomView)
            {
                return point;
            }

            var globalLocation = new int[2];
            var zoomLocation = new int[2];

            globalView.GetLocationInWindow(globalLocation);
            zoomView.GetLocationInWindow(zoomLocation);

            var density = globalView.Resources?.DisplayMetrics?.Density ?? 1f;
            if (density <= 0)
            {
                density = 1f;
            }

            // Example: with density 2, the global layer at window pixel y 100, the zoom container
            // at y 300 and a touch at y 150, the absolute y is 100 + 300 = 400 pixels. That gives
            // (400 - 300) / 2 = 50 in container units.
            var absoluteX = globalLocation[0] + point.X * density;
            var absoluteY = globalLocation[1] + point.Y * density;

            return new PointF(
                (absoluteX - zoomLocation[0]) / density,
                (absoluteY - zoomLocation[1]) / density);
        }
        /// <summary>
        /// Requests sensor landscape on the Android activity, then checks the result at 200, 700
        /// and 1500 ms. Each delayed callback captures the transition version and does nothing if
        /// the page has disappeared or a newer transition has started.
        /// </summary>
        private void OnFullscreenClicked(object? sender, EventArgs e)
        {
            if (!_pageAppeared)
                return;

            var activity = MainActivity.Instance;
            if (activity == null)
                return;

            // Ends any portrait hold started by ExitCameraFullscreenToPortrait before landscape is
            // requested.
            StopPortraitOrientationHold();

            // A request already in progress is not repeated. The flag is cleared by the 700 ms
            // check once the activity is landscape, or by the 1500 ms timeout.
            if (_cameraFullscreenRequestedByButton)
                return;

            // Incrementing the version turns callbacks scheduled by any earlier request into
            // no-ops.
            var transitionVersion = Interlocked.Increment(ref _fullscreenTransitionVersion);

            try
            {
                // Cancels pending orientation work from an earlier transition; any exception from
                // Cancel or Dispose is ignored.
                _orientationCts?.Cancel();
                _orientationCts?.Dispose();
            }
            catch
            {
            }

            _orientationCts = null;

            // Если Activity уже горизонтальная — только выходим из custom-portrait.
            if (IsActivityActuallyLandscape())
            {
                // The activity is already landscape, so only the page layout needs to change. The
                // page either enters landscape mode or, if already in it, reapplies the landscape
                // video size and remeasures the containers.
                _cameraFullscreenRequestedByButton = false;
                FullscreenButton.IsEnabled = true;

                if (!_isLandscape)
                {
                    EnterLandscapeMode();
                }
                else
                {
                    ApplyLandscapeVideoSize();

                    CenterVideoBlock.InvalidateMeasure();
                    VideoHost.InvalidateMeasure();
                    VideoContainer.InvalidateMeasure();
                    RootGrid.InvalidateMeasure();
                    MainActivity.Instance?.DisableFlyoutSwipe();
                    MainActivity.Instance?.EnterFullscreen();
                }

                return;
            }

            _cameraFullscreenRequestedByButton = true;
            // The button stays disabled until the rotation is confirmed or the timeout fires, so
            // repeated taps cannot stack requests.
            FullscreenButton.IsEnabled = false;
            _overlayMenuService?.Hide();

            // Как в LiveViewPage: FullscreenButton проваливается прямо на Android Activity.
            activity.RequestedOrientation = global::Android.Content.PM.ScreenOrientation.SensorLandscape;

            // 1. Обычно; здесь только пробуем ускорить и заранее включить landscape-layout.
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(200), () =>
            {
                if (!_pageAppeared)
                    return;

                if (transitionVersion != Volatile.Read(ref _fullscreenTransitionVersion))
                    return;

                ScheduleOrientationUpdate(0);
            });

            // 2. Androidу нужно время на реальный поворот.
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(700), () =>
            {
                if (!_pageAppeared)
                    return;

                if (transitionVersion != Volatile.Read(ref _fullscreenTransitionVersion))
                    return;

                // Only an activity that has actually rotated switches the page layout. If the
                // rotation has not happened yet, the button is still re-enabled here, and the 1500
                // ms timeout clears the request flag.
                if (IsActivityActuallyLandscape())
                {
                    _cameraFullscreenRequestedByButton = false;

                    if (!_isLandscape)
                        EnterLandscapeMode();

                    MainActivity.Instance?.EnterFullscreen();
                }

                FullscreenButton.IsEnabled = true;
            });

            // Safety timeout: если Android вдруг не отдал landscape, возвращаем кнопке доступность.
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(1500), () =>
            {
                if (!_pageAppeared)
                    return;

                if (transitionVersion != Volatile.Read(ref _fullscreenTransitionVersion))
                    return;

                _cameraFullscreenRequestedByButton = false;
                FullscreenButton.IsEnabled = true;
            });
        }
        /// <summary>
        /// Leaves button-triggered fullscreen for portrait. It bumps both version counters so
        /// pending landscape and fullscreen callbacks become no-ops, disables the button, starts a
        /// portrait hold and asks the activity for sensor portrait.
        /// </summary>
        private void ExitCameraFullscreenToPortrait()
        {
            if (!_pageAppeared)
                return;

            var activity = MainActivity.Instance;
            if (activity == null)
                return;

            _cameraFullscreenRequestedByButton = false;

            try
            {
                _orientationCts?.Cancel();
                _orientationCts?.Dispose();
            }
            catch
            {
            }

            _orientationCts = null;
            
            Interlocked.Increment(ref _cameraLandscapeVersion);
            Interlocked.Increment(ref _fullscreenTransitionVersion);
            _overlayMenuService?.Hide();
            FullscreenButton.IsEnabled = false;
            BeginPortraitOrientationHold(activity);

            activity.RequestedOrientation = global::Android.Content.PM.ScreenOrientation.SensorPortrait;
        }
        /// <summary>
        /// Fetches a 1280x720 snapshot of the current camera, writes it as a JPEG file to the app
        /// cache directory and opens the system share sheet. It does nothing while the camera shows
        /// an error.
        /// </summary>
        private async void OnSnapshotClicked(object? sender, EventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_camera.ErrorMessage))
                return;

            try
            {
                SnapshotButton.IsEnabled = false;

                var client = new StreamClient(_httpClientFactory);

                var bytes = await client.GetSnapshotAsync(
                    _server,
                    _camera,
                    1280,
                    720,
                    "local");

                // A null or empty response is reported as a decode error, and no file is written.
                if (bytes == null || bytes.Length == 0)
                {
                    await DisplayAlert(
                        Localizer.GetString("Common_Error"),
                        Localizer.GetString("Common_DecodeError"),
                        Localizer.GetString("Common_Ok"));

                    return;
                }

                var fileName = $"snapshot_{_camera.Name}_{DateTime.Now:yyyyMMdd_HHmmss}.jpg";
                // Splitting on invalid file-name characters and joining the pieces removes those
                // characters, such as a slash in the camera name.
                fileName = string.Concat(fileName
                    .Split(Path.GetInvalidFileNameChars()));

                var filePath = Path.Combine(
                    FileSystem.CacheDirectory,
                    fileName);
                await File.WriteAllBytesAsync(filePath, bytes);

                await Share.Default.RequestAsync(new ShareFileRequest
                {
                    Title = Localizer.GetString("Common_SaveFrame"),
                    File = new ShareFile(filePath)
                });
            }
            catch (Exception ex)
            {
                await DisplayAlert(
                    Localizer.GetString("Common_Error"),
                    Localizer.GetString("Common_SaveFrameError") + ": " + ex.Message,
                    Localizer.GetString("Common_Ok"));
            }
            finally
            {
                // The button is re-enabled only if the camera has no error, so a camera that
                // failed in the meantime keeps it off.
                SnapshotButton.IsEnabled =
                    string.IsNullOrWhiteSpace(_camera.ErrorMessage);
            }
        }
        private async void OnArchiveClicked(object? sender, EventArgs e)
        {
            await Navigation.PushAsync(
                new ArchivePage(_server, _camera, _httpClientFactory));
        }
        /// <summary>
        /// WaitAsync(0) returns false at once when another navigation holds the gate, so repeated
        /// taps are dropped rather than queued.
        /// </summary>
        private async void OnEventsClicked(object? sender, EventArgs e)
        {
            if (!await _cameraNavigationGate.WaitAsync(0))
                return;

            var pageWasPushed = false;

            try
            {
                // The camera surface is prepared before navigating. If the push fails, the surface
                // is restored. Once the page has been pushed, a later failure such as in
                // OpenForCameraAsync only shows the error.
                await PrepareCameraSurfaceForNavigationAsync();

                var page = Application.Current!.Handler!.MauiContext!.Services.GetRequiredService<EventsPage>();

                await Navigation.PushAsync(page);
                pageWasPushed = true;

                if (page.BindingContext is EventsViewModel viewModel)
                {
                    await viewModel.OpenForCameraAsync(_server, _camera);
                }
            }
            catch (Exception ex)
            {
                if (!pageWasPushed && _pageAppeared)
                {
                    await RestoreCameraSurfaceAfterNavigationAsync();
                }

                await DisplayAlert(
                    Localizer.GetString("Common_Error"),
                    ex.Message,
                    Localizer.GetString("Common_Ok"));
            }
            finally
            {
                // Released on every path, failures included, so Events can be opened again.
                _cameraNavigationGate.Release();
            }
        }
        /// <summary>
        /// Shows the PTZ panel in place of the bottom bar and the video buttons bar;
        /// OnClosePTZClicked reverses this. Cameras without CanUsePTZ ignore the tap.
        /// </summary>
        private void OnPTZClicked(object? sender, EventArgs e)
        {
            if (!_camera.CanUsePTZ)
                return;

            PTZPanel.IsVisible = true;
            BottomBar.IsVisible = false;
            VideoButtonsBar.IsVisible = false;
        }

        /// <summary>
        /// Sends one PTZ command for the current server and camera. Optional arguments are passed
        /// through as given.
        /// </summary>
        private async Task SendPtzAsync(
            PtzAction action,
            int? presetNum = null,
            int? speed = null,
            int? angle = null)
        {
            await _httpApiService.PtzControlAsync(
                _server,
                _camera.CameraID,
                action,
                presetNumber: presetNum,
                speed: speed,
                angle: angle);
        }

        /// <summary>
        /// Maps a direction to degrees counter-clockwise from right in 45-degree steps; for
        /// example, LeftUp is 135. Any other action maps to 0, the same as Right.
        /// </summary>
        private static int GetPtzAngle(PtzAction action) =>
            action switch
            {
                PtzAction.Right => 0,
                PtzAction.RightUp => 45,
                PtzAction.Up => 90,
                PtzAction.LeftUp => 135,
                PtzAction.Left => 180,
                PtzAction.LeftDown => 225,
                PtzAction.Down => 270,
                PtzAction.RightDown => 315,
                _ => 0
            };

        /// <summary>
        /// In advanced mode a press sends StartMove with PtzMoveSpeed and the direction's angle.
        /// Otherwise the direction action itself is sent.
        /// </summary>
        private async Task StartMoveAsync(PtzAction simpleAction)
        {
            if (IsAdvancedPTZ)
            {
                await SendPtzAsync(
                    PtzAction.StartMove,
                    speed: PtzMoveSpeed,
                    angle: GetPtzAngle(simpleAction));
            }
            else
            {
                await SendPtzAsync(simpleAction);
            }
        }

        /// <summary>
        /// Only advanced mode sends a stop on release. In simple mode, releasing a button sends
        /// nothing.
        /// </summary>
        private async Task StopMoveAsync()
        {
            if (IsAdvancedPTZ)
                await SendPtzAsync(PtzAction.StopMove);
        }

        private void OnClosePTZClicked(object? sender, EventArgs e)
        {
            PTZPanel.IsVisible = false;
            BottomBar.IsVisible = true;
            VideoButtonsBar.IsVisible = true;
        }

        /// <summary>
        /// Home is sent straight to the API without the advanced-mode branch used for directions.
        /// </summary>
        private async void OnPTZHomeClicked(object? sender, EventArgs e)
        {
            await _httpApiService.PtzControlAsync(
                _server,
                _camera.CameraID,
                PtzAction.Home);
        }

        /// <summary>
        /// Each direction button starts movement on press, and OnPTZMoveReleased stops it.
        /// </summary>
        private async void OnPTZUpPressed(object? sender, EventArgs e)
            => await StartMoveAsync(PtzAction.Up);

        private async void OnPTZDownPressed(object? sender, EventArgs e)
            => await StartMoveAsync(PtzAction.Down);

        private async void OnPTZLeftPressed(object? sender, EventArgs e)
            => await StartMoveAsync(PtzAction.Left);

        private async void OnPTZRightPressed(object? sender, EventArgs e)
            => await StartMoveAsync(PtzAction.Right);

        private async void OnPTZLeftUpPressed(object? sender, EventArgs e)
            => await StartMoveAsync(PtzAction.LeftUp);

        private async void OnPTZRightUpPressed(object? sender, EventArgs e)
            => await StartMoveAsync(PtzAction.RightUp);

        private async void OnPTZLeftDownPressed(object? sender, EventArgs e)
            => await StartMoveAsync(PtzAction.LeftDown);

        private async void OnPTZRightDownPressed(object? sender, EventArgs e)
            => await StartMoveAsync(PtzAction.RightDown);

        private async void OnPTZMoveReleased(object? sender, EventArgs e)
            => await StopMoveAsync();
    }
}
