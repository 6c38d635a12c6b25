/*
 * Switches the archive page between a portrait layout, with a 16:9 video box above the control
 * panel, and a landscape fullscreen layout where the video fills the page and an overlay menu
 * replaces the panel. Size changes are debounced by ScheduleArchiveOrientationUpdate and reach
 * ApplyCurrentArchiveOrientation. That method enters or exits landscape mode whenever Width >
 * Height no longer matches _isArchiveLandscape. The fullscreen button and Back only request an
 * Android orientation; the layout follows when the size changes. Version counters are bumped on
 * each transition, so delayed callbacks from an older one return without acting.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using MobileClientV2.ViewModels;
using MobileClientV2.Models;
using CommunityToolkit.Mvvm.Input;
using MobileClientV2.Interfaces;
using MobileClientV2.Services;

using Android.App;
using Android.Content;
using Android.Content.PM;


namespace MobileClientV2.Views;

public partial class ArchivePage : ContentPage
{
    /// <summary>
    /// Portrait only: fits the largest 16:9 box into the border's measured size. It returns early
    /// before the first layout, while the border still has no size.
    /// </summary>
    private void UpdateArchiveVideoSize()
    {
        if (_isArchiveLandscape)
            return;

        double availableWidth =
            ArchiveVideoBorder.Width;
        double availableHeight =
            ArchiveVideoBorder.Height;

        if (availableWidth <= 0
            || availableHeight <= 0)
        {
            return;
        }

        const double aspectRatio = 16.0 / 9.0;

        double width = availableWidth;
        double height = width / aspectRatio;

        // Example: a 390×600 border gives 390×219.4. A 800×300 border first gives a height of 450,
        // which is too tall, so the result is 533.3×300.
        if (height > availableHeight)
        {
            height = availableHeight;
            width = height * aspectRatio;
        }

        ArchiveVideoContainer.WidthRequest = width;
        ArchiveVideoContainer.HeightRequest = height;

        ArchiveVideoTransformLayer.WidthRequest =
            width;
        ArchiveVideoTransformLayer.HeightRequest =
            height;

        // Container, transform layer and camera view get the same size, so the transform layer and
        // the picture cover exactly the clipped container.
        ArchiveCameraView.WidthRequest = width;
        ArchiveCameraView.HeightRequest = height;

        ArchiveVideoContainer.HorizontalOptions =
            LayoutOptions.Center;

        ArchiveVideoContainer.VerticalOptions =
            LayoutOptions.Center;

        ArchiveCameraView.HorizontalOptions =
            LayoutOptions.Fill;

        ArchiveCameraView.VerticalOptions =
            LayoutOptions.Fill;

        ArchiveVideoTransformLayer
            .InvalidateMeasure();

        ArchiveVideoContainer
            .InvalidateMeasure();

        ArchiveCameraView
            .InvalidateMeasure();
    }

    private void UpdatePlaybackSpeedBadge()
    {
        // The text is formatted on the calling thread; only the label write and the overlay update
        // are marshalled to the main thread. The overlay is updated only in landscape, where it
        // replaces the panel.
        var speedText =
            $"x{FormatArchiveSpeed(_playbackSpeed)}";

        MainThread.BeginInvokeOnMainThread(() =>
        {
            CurrentArchiveSpeedLabel.Text =
                speedText;

            if (_isArchiveLandscape)
            {
                _archiveOverlayMenuService?.Update(
                    GetArchiveOverlayState());
            }
        });
    }

    private void UpdateArchiveAudioButton()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Hidden entirely when the camera has no audio; otherwise the icon switches and the
            // button dims to 65% while audio is off.
            ArchiveAudioButton.IsVisible =
                _camera.IsAudioEnabled;

            ArchiveAudioIconLabel.Text =
                _isArchiveAudioEnabled
                    ? "\uF6A9"
                    : "\uF028";

            ArchiveAudioButton.Opacity =
                _isArchiveAudioEnabled
                    ? 1.0
                    : 0.65;
        });
    }

    private bool CanExportArchiveVideo()
    {
        // Export is offered only for these two formats, compared case-sensitively.
        return _currentArchiveFormat == "h264"
            || _currentArchiveFormat == "h265";
    }

    private void SetPlayButtonEnabled(
        bool isEnabled)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            PlayPauseButton.IsEnabled =
                isEnabled;

            // A disabled play button is also dimmed to 55% opacity.
            PlayPauseButton.Opacity =
                isEnabled
                    ? 1.0
                    : 0.55;
        });
    }

    private void OnArchiveFullscreenClicked(
        object? sender,
        EventArgs e)
    {
        // Ignored until the page has appeared and the activity instance exists.
        if (!_pageAppeared)
            return;

        var mainActivity =
            MainActivity.Instance;

        if (mainActivity is null)
            return;

        StopArchivePortraitOrientationHold();

        // A button-driven rotation is already pending; its timed callbacks clear this flag and
        // re-enable the button.
        if (_archiveFullscreenRequestedByButton)
            return;

        // Any delayed callback from an earlier press now sees a different version and returns.
        var transitionVersion =
            Interlocked.Increment(
                ref _archiveFullscreenTransitionVersion);

        try
        {
            // Drops any debounced orientation update so it cannot run while this transition
            // starts; exceptions from cancelling or disposing the source are ignored.
            _archiveOrientationCts?.Cancel();
            _archiveOrientationCts?.Dispose();
        }
        catch
        {
        }

        _archiveOrientationCts = null;

        // The activity is already landscape, so no rotation is requested and the mode is entered
        // or refreshed at once.
        if (IsArchiveActivityActuallyLandscape())
        {
            // The flag is cleared and the button enabled here because this path schedules no timed
            // callbacks, and the version bump above has cancelled the old ones.
            _archiveFullscreenRequestedByButton = false;
            ArchiveFullscreenButton.IsEnabled = true;

            // A user can rotate the device
            // manually while the button
            // transition is still pending.
            // In that case the orientation
            // watcher may already have moved
            // the page to landscape. Pressing
            // fullscreen must still finish that
            // mode instead of returning early.
            if (!_isArchiveLandscape)
            {
                EnterArchiveLandscapeMode();
            }
            else
            {
                // Recalculate already-open
                // landscape fullscreen.
                ApplyArchiveLandscapeVideoSize();

                // Invalidating each level, from the content grid down to the camera view, forces a
                // new measure with the cleared size requests.
                ArchiveContentGrid
                    .InvalidateMeasure();

                ArchiveVideoBorder
                    .InvalidateMeasure();

                ArchiveVideoContainer
                    .InvalidateMeasure();

                ArchiveCameraView
                    .InvalidateMeasure();

                MainActivity.Instance
                    ?.DisableFlyoutSwipe();

                MainActivity.Instance
                    ?.EnterFullscreen();

                // Uses the same overlay rule as the first delayed pass of
                // EnterArchiveLandscapeMode.
                if (!_archiveVideoGestureActive
                    && _archiveVideoCurrentScale <= 1.01)
                {
                    _archiveOverlayMenuService?.Show(
                        GetArchiveOverlayState());
                }
            }
        }
        else
        {
            // Marks the press as pending and disables the button, so repeated taps do nothing
            // until a timed callback clears the flag.
            _archiveFullscreenRequestedByButton = true;
            ArchiveFullscreenButton.IsEnabled = false;

            // SensorLandscape lets the sensor pick either landscape direction. The layout does not
            // change here; it changes once the resulting size change reaches
            // ApplyCurrentArchiveOrientation.
            mainActivity.RequestedOrientation =
                ScreenOrientation.SensorLandscape;

            Dispatcher.DispatchDelayed(
                TimeSpan.FromMilliseconds(200),
                () =>
                {
                    if (!_pageAppeared
                        || transitionVersion
                        != Volatile.Read(
                            ref _archiveFullscreenTransitionVersion))
                    {
                        return;
                    }

                    // After 200 ms, runs the orientation check with no debounce delay.
                    ScheduleArchiveOrientationUpdate(0);
                });

            Dispatcher.DispatchDelayed(
                TimeSpan.FromMilliseconds(700),
                () =>
                {
                    if (!_pageAppeared
                        || transitionVersion
                        != Volatile.Read(
                            ref _archiveFullscreenTransitionVersion))
                    {
                        return;
                    }

                    // At 700 ms, finishes landscape mode if the activity has turned, and
                    // re-enables the button either way.
                    if (IsArchiveActivityActuallyLandscape())
                    {
                        _archiveFullscreenRequestedByButton = false;

                        if (!_isArchiveLandscape)
                        {
                            EnterArchiveLandscapeMode();
                        }

                        MainActivity.Instance
                            ?.EnterFullscreen();
                    }

                    ArchiveFullscreenButton.IsEnabled = true;
                });

            Dispatcher.DispatchDelayed(
                TimeSpan.FromMilliseconds(1500),
                () =>
                {
                    if (!_pageAppeared
                        || transitionVersion
                        != Volatile.Read(
                            ref _archiveFullscreenTransitionVersion))
                    {
                        return;
                    }

                    // At 1500 ms, clears the pending flag even if the device never rotated, so the
                    // button works again.
                    _archiveFullscreenRequestedByButton = false;
                    ArchiveFullscreenButton.IsEnabled = true;
                });
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // Back closes the innermost layer first: the date picker, then the export popup, then
        // fullscreen. Only when none of them is open does the page handle Back normally; returning
        // true consumes the press.
        if (ArchiveDateTimePickerPopup
            .TryCloseFromBackButton())
        {
            return true;
        }

        if (ArchiveExportPopup.IsVisible)
        {
            ArchiveExportPopup.Close();
            return true;
        }

        if (_isArchiveLandscape)
        {
            ExitArchiveFullscreenToPortrait();
            return true;
        }

        return base.OnBackButtonPressed();
    }

    private void ExitArchiveFullscreenToPortrait()
    {
        if (!_pageAppeared)
            return;

        var mainActivity =
            MainActivity.Instance;

        if (mainActivity is null)
            return;

        // Cancel already pending transition
        // callbacks (e.g. the standing 1500ms
        // safety timer from an in-progress
        // fullscreen-entry sequence) so they
        // cannot flip _archiveFullscreenRequestedByButton
        // or re-enable the fullscreen button
        // when the user exits fullscreen via
        // back-button while such a sequence
        // is still pending.
        Interlocked.Increment(
            ref _archiveFullscreenTransitionVersion);

        _archiveFullscreenRequestedByButton = false;

        try
        {
            _archiveOrientationCts?.Cancel();
            _archiveOrientationCts?.Dispose();
        }
        catch
        {
        }

        _archiveOrientationCts = null;

        // Also invalidates the delayed passes of EnterArchiveLandscapeMode, so none of them
        // reapplies landscape sizing or shows the overlay during the rotation.
        Interlocked.Increment(
            ref _archiveLandscapeVersion);

        _archiveOverlayMenuService?.HideImmediately();

        // Re-enabled by ExitArchiveLandscapeMode once the size change turns the layout back to
        // portrait.
        ArchiveFullscreenButton.IsEnabled = false;

        // The portrait hold starts before the orientation request. OnArchiveFullscreenClicked
        // stops it, and SizeChanged tries to schedule its release.
        BeginArchivePortraitOrientationHold(
            mainActivity);

        // As with entering, the layout switch is left to SizeChanged and
        // ApplyCurrentArchiveOrientation.
        mainActivity.RequestedOrientation =
            ScreenOrientation.SensorPortrait;
    }

    private void OnArchiveOverlayCommandClicked(
        string command)
    {
        // Each overlay command runs on the main thread as one awaited action. Afterwards the
        // overlay is refreshed so it shows the new play, speed or audio state; an unknown command
        // only refreshes it.
        MainThread.BeginInvokeOnMainThread(
            async () =>
            {
                switch (command)
                {
                    case "back10":
                        await SeekArchiveAsync(
                            -_archiveSeekStepSeconds);
                        break;

                    case "playPause":

                        // A playback that is still starting counts as playing, so the toggle
                        // pauses it.
                        if (_isPlaying ||
                            _isPlaybackStarting)
                        {
                            await PauseArchivePlaybackAsync();
                        }
                        else
                        {
                            await PlayArchivePlaybackAsync();
                        }
                        break;

                    case "forward10":
                        await SeekArchiveAsync(
                            _archiveSeekStepSeconds);
                        break;

                    case "audio":

                        // Reuses the button handler, so the overlay and the button toggle audio
                        // the same way.
                        OnArchiveAudioClicked(
                            this,
                            EventArgs.Empty);
                        break;

                    case "speed":

                        await ToggleArchiveSpeedAsync();
                        break;

                    case "exit_fullscreen":

                        ExitArchiveFullscreenToPortrait();
                        // Returns rather than breaks: the overlay has just been hidden, so it is
                        // not updated.
                        return;
                }

                if (_isArchiveLandscape)
                {
                    _archiveOverlayMenuService?.Update(
                        GetArchiveOverlayState());
                }
            });
    }

    /// <summary>
    /// An async void event handler, so it catches its own exceptions. Each call takes a new seek
    /// version, and after every await it stops if a later selection superseded it, the page
    /// disappeared or landscape was left. The flow: show the target, pause, load the timeline
    /// window, snap to the nearest cached sequence, clamp to the current time, start the stream
    /// there, then resume if playback was running.
    /// </summary>
    private async void OnArchiveOverlayTimelineTimeSelected(
        DateTime time)
    {
        // Ignored outside landscape and while a date change or archive load is in progress.
        if (!_isArchiveLandscape ||
            _isChangingDate ||
            _isLoadingArchive)
        {
            return;
        }

        // Capture play-state BEFORE pausing.
        bool resumePlayback =
            _isPlaying || _isPlaybackStarting;

        var seekVersion = Interlocked.Increment(
            ref _archiveOverlayTimelineSeekVersion);

        try
        {
            SetArchivePlaybackTime(
                time,
                updateTimeline: true);

            await PauseArchivePlaybackAsync();

            if (seekVersion
                != Interlocked.Read(
                    ref _archiveOverlayTimelineSeekVersion)
                || !_pageAppeared
                || !_isArchiveLandscape)
            {
                return;
            }

            // Load timeline window around target.
            await EnsureArchiveTimelineWindowLoadedAsync(
                time,
                forceCenterDayRefresh: false);

            if (seekVersion
                != Interlocked.Read(
                    ref _archiveOverlayTimelineSeekVersion)
                || !_pageAppeared
                || !_isArchiveLandscape)
            {
                return;
            }

            // Fills the timeline from cached sequences without updating its range.
            ApplyCachedArchiveSequences(
                time,
                updateTimelineRange: false);

            // Snap to the recording segment closest to
            // the target.
            var nearbySequences =
                GetCachedSequencesAround(time);

            // No recording lies near the target, so the time stays as chosen and the no-data view
            // is shown instead of a stream.
            if (nearbySequences.Count == 0)
            {
                SetArchivePlaybackTime(
                    time,
                    updateTimeline: true);

                ShowNoArchiveData();

                _archiveOverlayMenuService
                    ?.Update(GetArchiveOverlayState());

                return;
            }

            var snappedTime =
                SnapToArchiveSequence(
                    time,
                    nearbySequences);

            // Never start playback beyond current
            // wall-clock time.
            if (snappedTime > DateTime.Now)
            {
                snappedTime = DateTime.Now;
            }

            SetArchivePlaybackTime(
                snappedTime,
                updateTimeline: true);

            if (seekVersion
                != Interlocked.Read(
                    ref _archiveOverlayTimelineSeekVersion)
                || !_pageAppeared
                || !_isArchiveLandscape)
            {
                return;
            }

            await StartArchiveStreamAtTimeAsync(
                snappedTime,
                preservePlaybackState: false);

            if (seekVersion
                != Interlocked.Read(
                    ref _archiveOverlayTimelineSeekVersion)
                || !_pageAppeared
                || !_isArchiveLandscape)
            {
                return;
            }

            // Resumes only if playback was running before the seek and a session id exists after
            // the stream start.
            if (resumePlayback &&
                !string.IsNullOrWhiteSpace(
                    _archiveSessionId))
            {
                // Covers both fresh-start-after-pause and
                // already-running-during-scroll cases.
                await PlayArchivePlaybackAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // Ignore superseded timeline seek.
        }
        catch (Exception ex)
        {
            // Any other failure is logged and shown as no data; the page stays in landscape.
            Console.WriteLine(
                $"[ARCHIVE OVERLAY TIMELINE] Seek error: {ex}");

            ShowNoArchiveData();
        }
        finally
        {
            // Only the latest seek refreshes the overlay, so a superseded one cannot overwrite
            // newer state.
            if (seekVersion
                == Interlocked.Read(
                    ref _archiveOverlayTimelineSeekVersion)
                && _isArchiveLandscape)
            {
                _archiveOverlayMenuService?.Update(
                    GetArchiveOverlayState());
            }
        }
    }

    private async Task ToggleArchiveSpeedAsync()
    {
        // Example: 0.5 becomes 1, 8 becomes 16 and 64 becomes 0.5. Values are compared exactly, so
        // any speed outside the list, such as 3, also restarts at 0.5.
        var nextSpeed = _playbackSpeed switch
        {
            0.5 => 1.0,
            1.0 => 2.0,
            2.0 => 4.0,
            4.0 => 8.0,
            8.0 => 16.0,
            16.0 => 32.0,
            32.0 => 64.0,
            _ => 0.5
        };

        await SetArchiveSpeedAsync(nextSpeed);
    }

    private ArchiveOverlayMenuState GetArchiveOverlayState()
    {
        // Falls back to the timeline's time while no playback time is set, that is, while it holds
        // the default DateTime.
        var currentTime =
            _archivePlaybackTime == default
                ? Timeline.CurrentTime
                : _archivePlaybackTime;

        // Called before the totals are read, so any widening it makes shows up in the returned
        // state.
        EnsureTimelineBoundsInclude(currentTime);

        // IsPaused follows _isPlaying alone, so a playback that is still starting reports as
        // paused here.
        return new ArchiveOverlayMenuState
        {
            IsPaused = !_isPlaying,
            IsAudioAvailable = _camera.IsAudioEnabled,
            IsAudioEnabled = _isArchiveAudioEnabled,

            TimeText =
                FormatArchiveTime(currentTime),

            SpeedText =
                $"x{FormatArchiveSpeed(_playbackSpeed)}",

            TotalStart = _timelineTotalStart,
            TotalEnd = _timelineTotalEnd,

            VisibleStart =
                Timeline.VisibleStart,

            VisibleEnd =
                Timeline.VisibleEnd,

            CurrentTime = currentTime,

            Sequences = _archiveSequences
        };
    }

    private void ArchivePage_SizeChanged(
        object? sender,
        EventArgs e)
    {
        // Ignored before the page appears and while it has no size.
        if (!_pageAppeared
            || Width <= 0
            || Height <= 0)
        {
            return;
        }

        TryScheduleArchivePortraitOrientationRelease();
        // Every size change restarts a 120 ms wait, so a burst of changes during a rotation yields
        // one orientation update.
        ScheduleArchiveOrientationUpdate(120);
    }

    private void ScheduleArchiveOrientationUpdate(
        int delayMilliseconds = 120)
    {
        // Cancelling the old source stops its pending delay; the new token belongs to this request
        // only.
        _archiveOrientationCts?.Cancel();
        _archiveOrientationCts?.Dispose();

        var cts =
            new CancellationTokenSource();

        _archiveOrientationCts = cts;

        // Fire-and-forget: cancellation surfaces as OperationCanceledException inside the task and
        // is swallowed there.
        _ = ApplyArchiveOrientationAfterDelayAsync(
            delayMilliseconds,
            cts.Token);
    }

    private async Task ApplyArchiveOrientationAfterDelayAsync(
        int delayMilliseconds,
        CancellationToken token)
    {
        try
        {
            if (delayMilliseconds > 0)
            {
                await Task.Delay(
                    delayMilliseconds,
                    token);
            }

            await MainThread.InvokeOnMainThreadAsync(
                () =>
                {
                    // The token is checked again on the main thread, because cancellation can
                    // arrive after the delay ends but before this callback runs.
                    if (token.IsCancellationRequested
                        || !_pageAppeared
                        || Width <= 0
                        || Height <= 0)
                    {
                        return;
                    }

                    ApplyCurrentArchiveOrientation();
                });
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void ApplyCurrentArchiveOrientation()
    {
        if (!_pageAppeared
            || Width <= 0
            || Height <= 0)
        {
            return;
        }

        // A square page counts as portrait.
        var isPageLandscape =
            Width > Height;

        if (isPageLandscape == _isArchiveLandscape)
        {
            // Activity size can settle before
            // ArchiveVideoBorder receives its
            // final measured landscape size.
            // Recalculate the video surface
            // whenever orientation is stable.
            if (isPageLandscape)
            {
                ApplyArchiveLandscapeVideoSize();

                ArchiveContentGrid.InvalidateMeasure();
                ArchiveVideoBorder.InvalidateMeasure();

                ArchiveVideoContainer.InvalidateMeasure();
                ArchiveCameraView.InvalidateMeasure();

                RedrawArchiveLastFrame();

                MainActivity.Instance?.EnterFullscreen();
            }
            else
            {
                ApplyArchivePortraitVideoSize();
            }

            return;
        }

        if (isPageLandscape)
        {
            EnterArchiveLandscapeMode();
        }
        else
        {
            ExitArchiveLandscapeMode();
        }
    }

    private void EnterArchiveLandscapeMode()
    {
        // Taken first, so all three delayed passes below belong to this entry; any later enter or
        // exit bumps the version and they return.
        var landscapeVersion =
            Interlocked.Increment(
                ref _archiveLandscapeVersion);

        // Enabled here too, so entering by rotation ends a disabled state left by an earlier
        // button press.
        ArchiveFullscreenButton.IsEnabled = true;

        // Already in landscape: just refresh
        // the video size and fullscreen mode.
        if (_isArchiveLandscape)
        {
            ApplyArchiveLandscapeVideoSize();

            MainActivity.Instance
                ?.EnterFullscreen();

            return;
        }

        // Reset any zoom/pan state before entering
        // fullscreen — otherwise the zoomed video
        // overflows the new fullscreen frame.
        ResetArchiveVideoZoom();

        _isArchiveLandscape = true;

        UpdateArchiveVideoTouchCaptureMode(
            true);

        // Fill mode is switched on for landscape and off again in ExitArchiveLandscapeMode.
        ArchiveCameraView.SetFillMode(true);

        Shell.SetNavBarIsVisible(
            this,
            false);

        NavigationPage.SetHasNavigationBar(
            this,
            false);

        ArchiveControlPanel.IsVisible =
            false;

        // The border takes row 0, spans all three rows and has no margin; with the control panel
        // hidden, it gets the whole grid.
        Grid.SetRow(
            ArchiveVideoBorder,
            0);

        Grid.SetRowSpan(
            ArchiveVideoBorder,
            3);

        ArchiveVideoBorder.Margin =
            new Thickness(0);

        ArchiveVideoBorder.Padding =
            new Thickness(0);

        ApplyArchiveLandscapeVideoSize();

        ArchiveContentGrid.InvalidateMeasure();
        ArchiveVideoBorder.InvalidateMeasure();

        ArchiveVideoContainer.InvalidateMeasure();
        ArchiveCameraView.InvalidateMeasure();

        MainActivity.Instance?.DisableFlyoutSwipe();

        MainActivity.Instance?.EnterFullscreen();

        // Three passes at 80, 220 and 450 ms repeat the sizing and fullscreen calls to pick up a
        // landscape size that settles after this call. Each pass returns if this entry was
        // superseded, the page disappeared, landscape was left or the page is no longer wider than
        // tall.
        Dispatcher.DispatchDelayed(
            TimeSpan.FromMilliseconds(80),
            () =>
            {
                if (landscapeVersion
                    != Volatile.Read(
                        ref _archiveLandscapeVersion)
                    || !_pageAppeared
                    || !_isArchiveLandscape
                    || Width <= Height)
                {
                    return;
                }

                // Show the overlay menu now in
                // landscape. Skip if a zoom/pan
                // gesture is already active — the
                // gesture owns overlay visibility.
                if (!_archiveVideoGestureActive
                    && _archiveVideoCurrentScale <= 1.01)
                {
                    _archiveOverlayMenuService?.Show(
                        GetArchiveOverlayState());
                }

                MainActivity.Instance
                    ?.EnterFullscreen();
            });

        Dispatcher.DispatchDelayed(
            TimeSpan.FromMilliseconds(220),
            () =>
            {
                if (landscapeVersion
                    != Volatile.Read(
                        ref _archiveLandscapeVersion)
                    || !_pageAppeared
                    || !_isArchiveLandscape
                    || Width <= Height)
                {
                    return;
                }

                ApplyArchiveLandscapeVideoSize();

                ArchiveContentGrid
                    .InvalidateMeasure();

                ArchiveVideoBorder
                    .InvalidateMeasure();

                ArchiveVideoContainer
                    .InvalidateMeasure();

                ArchiveCameraView
                    .InvalidateMeasure();

                RedrawArchiveLastFrame();

                // Refresh the overlay after the
                // size recalculation.
                _archiveOverlayMenuService?.Update(
                    GetArchiveOverlayState());

                MainActivity.Instance
                    ?.EnterFullscreen();
            });

        Dispatcher.DispatchDelayed(
            TimeSpan.FromMilliseconds(450),
            () =>
            {
                if (landscapeVersion
                    != Volatile.Read(
                        ref _archiveLandscapeVersion)
                    || !_pageAppeared
                    || !_isArchiveLandscape
                    || Width <= Height)
                {
                    return;
                }

                ApplyArchiveLandscapeVideoSize();

                ArchiveContentGrid
                    .InvalidateMeasure();

                ArchiveVideoBorder
                    .InvalidateMeasure();

                ArchiveVideoContainer
                    .InvalidateMeasure();

                ArchiveCameraView
                    .InvalidateMeasure();

                RedrawArchiveLastFrame();

                _archiveOverlayMenuService?.Update(
                    GetArchiveOverlayState());

                MainActivity.Instance
                    ?.EnterFullscreen();
            });
    }

    private void ExitArchiveLandscapeMode()
    {
        // Clears the button request and enables fullscreen in either mode, since a back-button
        // exit ends here once the rotation lands.
        _archiveFullscreenRequestedByButton =
            false;

        ArchiveFullscreenButton.IsEnabled =
            true;

        // Bumping the version drops the pending landscape passes of EnterArchiveLandscapeMode.
        Interlocked.Increment(
            ref _archiveLandscapeVersion);

        // Already portrait: only the portrait video size is refreshed.
        if (!_isArchiveLandscape)
        {
            ApplyArchivePortraitVideoSize();
            return;
        }

        // Reset zoom/pan before leaving
        // landscape so a leftover transform
        // does not carry over into portrait.
        ResetArchiveVideoZoom();

        // Uses Hide here, while the back-button path has already called HideImmediately before
        // rotating.
        _archiveOverlayMenuService?.Hide();

        _isArchiveLandscape = false;

        UpdateArchiveVideoTouchCaptureMode(
            true);

        Shell.SetNavBarIsVisible(this, true);
        NavigationPage.SetHasNavigationBar(
            this,
            true);

        ArchiveControlPanel.IsVisible = true;

        Grid.SetRow(ArchiveVideoBorder, 0);
        Grid.SetRowSpan(ArchiveVideoBorder, 1);

        // Setting -1 clears the explicit size requests, so the border, container and camera view
        // measure from the layout again before ApplyArchivePortraitVideoSize runs.
        ArchiveVideoBorder.WidthRequest = -1;
        ArchiveVideoBorder.HeightRequest = -1;

        ArchiveVideoContainer.WidthRequest = -1;
        ArchiveVideoContainer.HeightRequest = -1;

        ArchiveCameraView.WidthRequest = -1;
        ArchiveCameraView.HeightRequest = -1;

        // Restores the margin and corner radius set in InitializeComponent, which
        // ApplyArchiveLandscapeVideoSize had zeroed.
        ArchiveVideoBorder.Margin =
            new Thickness(
                12,
                16,
                12,
                0);

        ArchiveVideoBorder.Padding =
            new Thickness(0);

        ArchiveVideoBorder.StrokeShape =
            new Microsoft.Maui.Controls.Shapes
                .RoundRectangle
            {
                CornerRadius = 18
            };

        ArchiveCameraView.SetFillMode(false);

        ApplyArchivePortraitVideoSize();

        ArchiveContentGrid.InvalidateMeasure();
        ArchiveVideoBorder.InvalidateMeasure();

        ArchiveVideoContainer.InvalidateMeasure();
        ArchiveCameraView.InvalidateMeasure();

        MainActivity.Instance?.EnableFlyoutSwipe();

        MainActivity.Instance?.RestoreNormalMode();

        // After 250 ms, reapplies portrait sizing once more if the page is still portrait, to
        // catch a size that settles late.
        Dispatcher.DispatchDelayed(
            TimeSpan.FromMilliseconds(250),
            () =>
            {
                if (!_pageAppeared
                    || _isArchiveLandscape
                    || Width <= 0
                    || Height <= 0)
                {
                    return;
                }

                // A square page counts as portrait here, matching ApplyCurrentArchiveOrientation.
                var isPortrait = Width <= Height;

                if (!isPortrait)
                {
                    return;
                }

                ApplyArchivePortraitVideoSize();

                ArchiveContentGrid
                    .InvalidateMeasure();

                ArchiveVideoBorder
                    .InvalidateMeasure();

                ArchiveVideoContainer
                    .InvalidateMeasure();

                ArchiveCameraView
                    .InvalidateMeasure();

                RedrawArchiveLastFrame();
            });
    }

    /// <summary>
    /// Clears explicit sizes, such as those UpdateArchiveVideoSize sets, by resetting every request
    /// to -1 and every alignment to Fill. The whole video chain then stretches over the space the
    /// content grid gives it. It also removes the border's margin, padding and rounded corners so
    /// the video reaches the screen edges. Called on entry, on each delayed pass, and whenever a
    /// stable landscape layout is checked again.
    /// </summary>
    private void ApplyArchiveLandscapeVideoSize()
    {
        ArchiveVideoBorder.WidthRequest =
            -1;

        ArchiveVideoBorder.HeightRequest =
            -1;

        ArchiveVideoContainer.WidthRequest =
            -1;

        ArchiveVideoContainer.HeightRequest =
            -1;

        ArchiveVideoTransformLayer.WidthRequest =
            -1;

        ArchiveVideoTransformLayer.HeightRequest =
            -1;

        ArchiveCameraView.WidthRequest =
            -1;

        ArchiveCameraView.HeightRequest =
            -1;

        ArchiveVideoTransformLayer.HorizontalOptions =
            LayoutOptions.Fill;

        ArchiveVideoTransformLayer.VerticalOptions =
            LayoutOptions.Fill;

        ArchiveContentGrid.HorizontalOptions =
            LayoutOptions.Fill;

        ArchiveContentGrid.VerticalOptions =
            LayoutOptions.Fill;

        ArchiveVideoBorder.HorizontalOptions =
            LayoutOptions.Fill;

        ArchiveVideoBorder.VerticalOptions =
            LayoutOptions.Fill;

        ArchiveVideoContainer.HorizontalOptions =
            LayoutOptions.Fill;

        ArchiveVideoContainer.VerticalOptions =
            LayoutOptions.Fill;

        ArchiveCameraView.HorizontalOptions =
            LayoutOptions.Fill;

        ArchiveCameraView.VerticalOptions =
            LayoutOptions.Fill;

        ArchiveVideoBorder.Margin =
            new Thickness(0);

        ArchiveVideoBorder.Padding =
            new Thickness(0);

        ArchiveVideoBorder.StrokeShape =
            new Microsoft.Maui.Controls.Shapes
                .RoundRectangle
            {
                CornerRadius = 0
            };
    }
}
