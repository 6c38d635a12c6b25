/*
 * Drives archive playback on one camera page. While the page is held in portrait, a sensor
 * listener waits until the device is physically upright and the layout is also portrait, then
 * frees rotation after a 300 ms settle. The fields hold playback, cache, gesture and orientation
 * state that the page's handlers share. The constructor resolves services and wires the timeline,
 * touch layers and export popup. Appearing and disappearing pair screen-awake and event
 * subscriptions, and app pause or resume stops the stream and later restores it. The camera view
 * can be rebuilt in place.
 */
using Android.Content.Res;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using MobileClientV2.Controls;
using MobileClientV2.Enums;
using MobileClientV2.Graphics.Common;
using MobileClientV2.Interfaces;
using MobileClientV2.Models;
using MobileClientV2.Models.CSPE;
using MobileClientV2.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MobileClientV2.Views
{
    public partial class ArchivePage : ContentPage
    {
        #region Portrait orientation hold
        /// <summary>
        /// Returns the activity's configured orientation. If the activity, resources or
        /// configuration is null, the chain yields null and falls to the last arm. Any other value
        /// does too, and then the page's own Width &gt; Height decides.
        /// </summary>
        private bool IsArchiveActivityActuallyLandscape() =>
           MainActivity.Instance?.Resources?.Configuration?.Orientation switch
           {
               Orientation.Landscape => true,
               Orientation.Portrait => false,
               _ => Width > Height
           };

        /// <summary>
        /// The argument is the sensor angle in degrees. Only angles within 30 degrees of upright
        /// count as portrait: 345 and 20 give true, while 40 and 180 give false.
        /// </summary>
        private static bool IsArchivePhysicalPortrait(int orientation)
        {
            // The listener reports OrientationUnknown when it has no angle. Treating it as not
            // portrait means a flat device never releases the hold.
            if (orientation == Android.Views.OrientationEventListener.OrientationUnknown)
                return false;

            return orientation <= 30 || orientation >= 330;
        }

        /// <summary>
        /// Starts waiting for the device to be held upright. The listener only records state
        /// changes; the release itself is scheduled and checked separately.
        /// </summary>
        private void BeginArchivePortraitOrientationHold(Android.App.Activity activity)
        {
            // Tearing down any earlier hold first disposes its listener and cancels its pending
            // release, so two listeners never feed the same flags.
            StopArchivePortraitOrientationHold();

            // Portrait starts as unknown, so the first upright reading counts as a transition and
            // schedules a release.
            _isWaitingForArchivePhysicalPortrait = true;
            _isArchiveDevicePhysicallyPortrait = false;

            _archivePortraitReleaseOrientationListener =
                new ArchivePhysicalOrientationEventListener(activity, orientation =>
                {
                    // Sensor callbacks arrive off the UI thread. The flags, Width and Height are
                    // read and written on the main thread only.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        // Late callbacks after the page has left, or after the hold ended, are
                        // ignored.
                        if (!_pageAppeared || !_isWaitingForArchivePhysicalPortrait)
                            return;

                        bool isPhysicPortrait = IsArchivePhysicalPortrait(orientation);

                        // Tilting away clears the upright flag and cancels any pending release, so
                        // the 300 ms wait starts over on the next upright reading.
                        if (!isPhysicPortrait)
                        {
                            _isArchiveDevicePhysicallyPortrait = false;
                            CancelArchivePortraitReleaseDelay();
                            return;
                        }

                        // Repeated upright readings while already upright do nothing. Only the
                        // change from not upright to upright tries to schedule.
                        if (_isArchiveDevicePhysicallyPortrait)
                            return;

                        _isArchiveDevicePhysicallyPortrait = true;
                        TryScheduleArchivePortraitOrientationRelease();
                    });
                });

            // Without an orientation sensor the listener is never enabled, so no callback from it
            // will end the hold.
            if (_archivePortraitReleaseOrientationListener.CanDetectOrientation())
            {
                _archivePortraitReleaseOrientationListener.Enable();
            }
        }

        /// <summary>
        /// Schedules a release only when the page is visible, the hold is active, the device is
        /// upright and the laid-out page is already portrait. For example, 400x800 passes, while
        /// 800x400 or a 0 size returns.
        /// </summary>
        private void TryScheduleArchivePortraitOrientationRelease()
        {
            if (!_pageAppeared ||
                !_isWaitingForArchivePhysicalPortrait ||
                !_isArchiveDevicePhysicallyPortrait ||
                Width <= 0 ||
                Height <= 0 ||
                Width > Height)
            {
                return;
            }

            // A non-null token source means a release is already pending, so a second one is not
            // started.
            if (_archivePortraitReleaseCts != null)
                return;

            var cts = new CancellationTokenSource();
            _archivePortraitReleaseCts = cts;

            // The task is not awaited; cancellation is caught inside it.
            _ = ReleaseArchivePortraitOrientationWhenStableAsync(cts.Token);
        }

        /// <summary>
        /// Waits 300 ms so an upright reading must last before rotation is freed. It then rechecks
        /// every condition on the main thread, because the state may have changed during the wait.
        /// </summary>
        private async Task ReleaseArchivePortraitOrientationWhenStableAsync(
            CancellationToken token)
        {
            try
            {
                // Cancelling during the delay throws OperationCanceledException, which is caught
                // below and ends the task quietly.
                await Task.Delay(300, token);

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    if (token.IsCancellationRequested ||
                        !_pageAppeared ||
                        !_isWaitingForArchivePhysicalPortrait ||
                        !_isArchiveDevicePhysicallyPortrait ||
                        Width <= 0 ||
                        Height <= 0 ||
                        Width > Height)
                    {
                        // When cancelled, CancelArchivePortraitReleaseDelay has already cleared
                        // the field, which may by then hold a newer source. Only a run that failed
                        // a condition clears it itself, so a later upright reading can schedule
                        // again.
                        if (!token.IsCancellationRequested) _archivePortraitReleaseCts = null;
                        return;
                    }

                    var activity = MainActivity.Instance;
                    if (activity is null)
                        return;

                    // The listener and flags are torn down before rotation is unlocked, so no
                    // further sensor event acts on this hold.
                    StopArchivePortraitOrientationHold();

                    // User orientation lets the device rotate freely again.
                    activity.RequestedOrientation =
                        Android.Content.PM.ScreenOrientation.User;

                    // With rotation free, the fullscreen button is enabled again. An orientation
                    // update is then scheduled 50 ms later.
                    ArchiveFullscreenButton.IsEnabled = true;
                    ScheduleArchiveOrientationUpdate(50);
                });
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// The field is cleared before cancelling. Both the delayed task's check and
        /// TryScheduleArchivePortraitOrientationRelease then see no pending release. Exceptions
        /// from Cancel or Dispose are swallowed.
        /// </summary>
        private void CancelArchivePortraitReleaseDelay()
        {
            var cts = _archivePortraitReleaseCts;
            _archivePortraitReleaseCts = null;

            if (cts == null)
                return;

            try
            {
                cts.Cancel();
                cts.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears both flags, cancels any pending release, and disables and disposes the listener.
        /// With nothing active, it only resets the flags.
        /// </summary>
        private void StopArchivePortraitOrientationHold()
        {
            _isWaitingForArchivePhysicalPortrait = false;
            _isArchiveDevicePhysicallyPortrait = false;

            CancelArchivePortraitReleaseDelay();

            if (_archivePortraitReleaseOrientationListener == null)
                return;

            try
            {
                _archivePortraitReleaseOrientationListener.Disable();
                _archivePortraitReleaseOrientationListener.Dispose();
            }
            catch
            {
            }

            // The field is nulled even if Disable or Dispose threw, so the next hold always
            // creates a fresh listener.
            _archivePortraitReleaseOrientationListener = null;
        }
        #endregion

        private readonly HttpApiService _httpApiService;
        private readonly IArchiveOverlayMenuService _archiveOverlayMenuService;
        private readonly ConfigurationService _configurationService;
        private readonly IScreenAwakeService _screenAwakeService;

        private readonly ServerHttpClientFactory _httpClientFactory;
        private readonly ArchiveStreamClient _archiveStreamClient;

        private readonly Server _server;
        private readonly Camera _camera;
        /// <summary>
        /// Each page instance gets its own owner key, so its EnterAsync and Exit calls on the
        /// screen-awake service pair up only with each other.
        /// </summary>
        private readonly string _screenAwakeOwner =
            $"{nameof(ArchivePage)}:{Guid.NewGuid():N}";
        /// <summary>
        /// Each semaphore has a count of 1, so at most one speed change and one seek hold their
        /// lock at a time.
        /// </summary>
        private readonly SemaphoreSlim _archiveSpeedLock = new(1, 1);
        private readonly SemaphoreSlim _archiveSeekLock = new(1, 1);

        private long _archiveSeekRequestVersion;
        private long _archiveSpeedRequestVersion;
        private double _desiredArchiveServerSpeed;

        private DateTime _selectedDate = DateTime.Today;
        /// <summary>
        /// MinValue means nothing is loaded yet. The date comparison in OnAppearing therefore
        /// differs on first appearance and triggers the initial load.
        /// </summary>
        private DateTime _loadedDate = DateTime.MinValue;
        private DateTime _archivePlaybackTime = DateTime.MinValue;

        private bool _isLoadingArchive;
        private bool _isChangingDate;
        private bool _isPlaying;
        private bool _isPlaybackStarting;
        private bool _startAfterSurfaceReady;
        private bool _hasArchiveForSelectedDate;
        private bool _isArchiveAudioEnabled = true;

        private CancellationTokenSource? _restoreArchiveCts;
        private int _surfaceResetVersion;
        private bool _isResettingSurface;

        private List<ArchiveSequence> _archiveSequences = [];
        private readonly object _archiveSequencesCacheLock = new();
        private readonly Dictionary<DateTime, List<ArchiveSequence>> _archiveSequencesByDate = [];
        private readonly Dictionary<DateTime, IReadOnlyCollection<DateTime>> _archiveDatesByMonth = [];
        private readonly Dictionary<DateTime, Task<IReadOnlyCollection<DateTime>>> _archiveCalendarMonthLoadTasks = [];
        private readonly Dictionary<DateTime, Task<List<ArchiveSequence>>> _archiveSequenceLoadTasks = [];
        private DateTime _lastPlaybackPrefetchDate = DateTime.MinValue;
        private CancellationTokenSource? _timelinePrefetchCts;
        private const int ArchiveTimelinePreloadRadiusDays = 1;

        private long _archiveDateChangeVersion;
        private bool _isAutomaticDateTransition;
        private long _archivePlayRequestVersion;
        private int _isSequenceTransitionInProgress;

        private string? _archiveSessionId;
        private string? _currentArchiveFormat;
        private CancellationTokenSource? _playbackCts;
        private ArchiveSequence? _currentPlaybackSequence;
        private FrameDecoder? _decoder;
        private Stream? _currentStream;
        private ArchiveDemuxer? _archiveDemuxer;
        private long _streamVersion;

        private IDispatcherTimer? _archivePlaybackTimer;
        private DateTime _playbackStartedAt;
        private DateTime _playbackBaseTime;
        private double _playbackSpeed = 1.0;
        private IDispatcherTimer? _archiveSequencesRefreshTimer;

        private bool _isRefreshingArchiveSequences;
        private bool _resumePlaybackAfterDateNavigation;

        #region Native Audio (Archive)
        private readonly object _archiveAudioLock = new();

        private Android.Media.AudioTrack? _archiveAudioTrack;
        private int _archiveAudioSampleFrequency;
        private int _archiveAudioBitsPerSample;
        private int _archiveAudioChannels;
        #endregion


        private DateTime _timelineTotalStart;
        private DateTime _timelineTotalEnd;

        #region Flyout
        private bool _pausedByFlyout;
        private bool _wasPlayingBeforeFlyout;
        private CancellationTokenSource? _flyoutRestoreCts;
        #endregion

        private Android.Views.Surface? _surface;

        /// <summary>
        /// Seek step in seconds, 10 until changed.
        /// </summary>
        private int _archiveSeekStepSeconds = 10;

        private int _archiveLandscapeVersion;
        private int _archiveFullscreenTransitionVersion;
        private CancellationTokenSource? _archiveOrientationCts;
        private Android.Views.OrientationEventListener? _archivePortraitReleaseOrientationListener;
        private CancellationTokenSource? _archivePortraitReleaseCts;
        /// <summary>
        /// Hold state used by the portrait orientation region above. Both flags are only meaningful
        /// while the listener exists.
        /// </summary>
        private bool _isWaitingForArchivePhysicalPortrait;
        private bool _isArchiveDevicePhysicallyPortrait;
        private bool _isArchiveFullscreen;
        private bool _isArchiveLandscape;
        private bool _archiveFullscreenRequestedByButton;
        private bool _pageAppeared;
        private bool _pausedByAppLifecycle;
        private bool _wasPlayingBeforeAppPause;

        #region Archive video gestures
        /// <summary>
        /// The zoom scale stays within 1 to 5. Two taps count as a double tap within 500 ms and 55
        /// units of each other. Movements beyond 18 units stop a touch from being a tap, and 2
        /// units start a pan.
        /// </summary>
        private const double MinArchiveVideoScale = 1.0;
        private const double MaxArchiveVideoScale = 5.0;

        private const double ArchiveVideoDoubleTapMs = 500.0;
        private const double ArchiveVideoDoubleTapDistance = 55.0;
        private const double ArchiveVideoTapMoveTolerance = 18.0;
        private const double ArchiveVideoPanMoveTolerance = 2.0;
        private bool _archiveVideoIsPanning;
        private bool _archiveVideoIsPinching;
        private bool _archiveVideoWasPinching;
        private bool _archiveVideoGestureActive;

        private double _archiveVideoCurrentScale = 1.0;

        private PointF _archiveVideoTouchStartPoint;
        private PointF _archiveVideoStartTouch;
        private PointF _archiveVideoLastTouch;
        private DateTime _archiveVideoTouchStartTime;

        private DateTime _archiveLastVideoTapTime = DateTime.MinValue;
        private PointF _archiveLastVideoTapPoint;

        private float _archiveVideoPinchStartDistance;
        private double _archiveVideoPinchStartScale;
        private PointF _archiveVideoPinchStartCenter;

        private double _archiveVideoPanStartX;
        private double _archiveVideoPanStartY;

        private double _archiveVideoPinchStartTranslationX;
        private double _archiveVideoPinchStartTranslationY;

        private bool _archiveOverlayWasVisibleAtGestureStart;
        #endregion

        #region Archive Date Sync
        private bool _isTimelineScrubbing;
        private bool _resumePlaybackAfterTimelineScrub;
        private DateTime _timelineScrubPreviewTime;
        private long _timelineScrubVersion;

        private Task _timelinePauseTask = Task.CompletedTask;
        #endregion

        private bool _isArchiveSpeedSheetOpen;
        private long _archiveOverlayTimelineSeekVersion;

        /// <summary>
        /// Services come from the MAUI container through Application.Current's handler. The
        /// null-forgiving operators make construction throw if the app handler or its context is
        /// not yet created.
        /// </summary>
        public ArchivePage(
            Server server,
            Camera camera,
            ServerHttpClientFactory httpClientFactory)
        {
            InitializeComponent();
            // The date picker popup asks this page for the days with archive in each month it
            // shows.
            ArchiveDateTimePickerPopup.ArchiveDatesProvider = LoadArchiveCalendarMonthAsync;

            _server = server;
            _camera = camera;
            _httpClientFactory = httpClientFactory;
            var serviceProvider = Application.Current!.Handler!.MauiContext!.Services;
            _httpApiService = serviceProvider.GetRequiredService<HttpApiService>();
            _configurationService = serviceProvider.GetRequiredService<ConfigurationService>();
            _screenAwakeService = serviceProvider.GetRequiredService<IScreenAwakeService>();

            InitializeArchiveTimelineBounds();
            SizeChanged += ArchivePage_SizeChanged;

            _archiveOverlayMenuService = Application.Current!.Handler!.MauiContext!.Services.GetRequiredService<IArchiveOverlayMenuService>();
            _archiveStreamClient = new ArchiveStreamClient(_httpClientFactory);

            // Bindings in the page resolve against the camera model.
            BindingContext = _camera;
            Title = _camera.Name;

            Timeline.ScrubStarted += OnTimelineScrubStarted;
            Timeline.CenterTimePreviewChanged += OnTimelineCenterTimePreviewChanged;
            Timeline.ScrubCompleted += OnTimelineScrubCompleted;

            CurrentArchiveTimeLabel.Text = FormatArchiveTime(Timeline.CurrentTime);
            UpdatePlaybackSpeedBadge();
            UpdateArchiveAudioButton();

            // The surface is also subscribed in OnAppearing and after the camera view is rebuilt,
            // so each current view gets a subscription.
            SubscribeArchiveSurface();

            ArchiveVideoBorder.SizeChanged += OnArchiveVideoBorderSizeChanged;
            ArchiveVideoTouchLayer.StartInteraction += OnArchiveVideoStartInteraction;
            ArchiveVideoTouchLayer.DragInteraction += OnArchiveVideoDragInteraction;
            ArchiveVideoTouchLayer.EndInteraction += OnArchiveVideoEndInteraction;
            ArchiveVideoTouchLayer.CancelInteraction += OnArchiveVideoCancelInteraction;

            // The global touch layer shares the same handlers, so gestures behave the same on
            // either layer.
            ArchiveVideoGlobalTouchLayer.StartInteraction += OnArchiveVideoStartInteraction;
            ArchiveVideoGlobalTouchLayer.DragInteraction += OnArchiveVideoDragInteraction;
            ArchiveVideoGlobalTouchLayer.EndInteraction += OnArchiveVideoEndInteraction;
            ArchiveVideoGlobalTouchLayer.CancelInteraction += OnArchiveVideoCancelInteraction;

            ArchiveExportPopup.ExportRequested += OnExportRequested;
            ArchiveExportPopup.CancelRequested += OnExportCanceled;
        }

        /// <summary>
        /// async void, so other events may run between its awaits. _pageAppeared is set before the
        /// first await and checked after it and after the date change, so work stops once
        /// OnDisappearing has run.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            var activity = MainActivity.Instance;
            // Rotation is unlocked on appearance unless the fullscreen button asked for an
            // orientation, which is kept.
            if (activity is not null && !_archiveFullscreenRequestedByButton)
            {
                activity.RequestedOrientation =
                    Android.Content.PM.ScreenOrientation.User;
            }

            _pageAppeared = true;
            await LoadArchiveSeekStepAsync();
            if (!_pageAppeared) return;

            await _screenAwakeService.EnterAsync(_screenAwakeOwner);
            // Unsubscribing before subscribing keeps exactly one handler attached when the page
            // appears several times.
            MainActivity.AppPaused -= OnAppPaused;
            MainActivity.AppPaused += OnAppPaused;

            MainActivity.AppResumed -= OnAppResumed;
            MainActivity.AppResumed += OnAppResumed;

            MainActivity.FlyoutSlideChanged -= OnFlyoutSlideChanged;
            MainActivity.FlyoutSlideChanged += OnFlyoutSlideChanged;

            if (_archiveOverlayMenuService != null)
            {
                _archiveOverlayMenuService.CommandClicked -= OnArchiveOverlayCommandClicked;
                _archiveOverlayMenuService.CommandClicked += OnArchiveOverlayCommandClicked;

                _archiveOverlayMenuService.TimelineTimeSelected -= OnArchiveOverlayTimelineTimeSelected;
                _archiveOverlayMenuService.TimelineTimeSelected += OnArchiveOverlayTimelineTimeSelected;
            }

            SubscribeArchiveSurface();
            ScheduleArchiveOrientationUpdate(100);

            // The archive is loaded only when the selected date differs from the loaded one, so
            // returning to the page does not reload the same day.
            if (_loadedDate != _selectedDate)
                await ChangeDateAsync(_selectedDate, null, ArchiveDateNavigationDirection.None, false);
            if (!_pageAppeared) return;

            ScheduleArchiveOrientationUpdate(100);
            StartArchiveSequencesRefreshTimer();
        }

        /// <summary>
        /// Undoes what OnAppearing set up: screen-awake, the orientation hold, rotation lock,
        /// pending prefetch, orientation and flyout work, overlay menu, lifecycle events and the
        /// stream.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            _screenAwakeService.Exit(_screenAwakeOwner);
            StopArchivePortraitOrientationHold();
            _archiveFullscreenRequestedByButton = false;

            // Raising the version makes any fullscreen transition still running see that it is
            // stale.
            Interlocked.Increment(ref _archiveFullscreenTransitionVersion);

            var activity = MainActivity.Instance;
            if (activity is not null)
            {
                activity.RequestedOrientation =
                    Android.Content.PM.ScreenOrientation.User;
            }
            ResetArchiveVideoZoom();

            try
            {
                // Dispose runs even after Cancel, and both are guarded, so an already disposed
                // source does not stop the teardown.
                _timelinePrefetchCts?.Cancel();
                _timelinePrefetchCts?.Dispose();
            }
            catch
            {
            }
            _timelinePrefetchCts = null;
            _lastPlaybackPrefetchDate = DateTime.MinValue;

            _archiveOrientationCts?.Cancel();
            _archiveOrientationCts?.Dispose();
            _archiveOrientationCts = null;

            // Raising the version marks any pending landscape work as stale.
            Interlocked.Increment(ref _archiveLandscapeVersion);
            StopArchiveSequencesRefreshTimer();

            try
            {
                _flyoutRestoreCts?.Cancel();
            }
            catch
            {
            }

            _flyoutRestoreCts = null;
            _archiveOverlayMenuService?.Hide();

            if (_archiveOverlayMenuService != null)
            {
                _archiveOverlayMenuService.CommandClicked -= OnArchiveOverlayCommandClicked;
                _archiveOverlayMenuService.TimelineTimeSelected -= OnArchiveOverlayTimelineTimeSelected;
            }

            MainActivity.AppPaused -= OnAppPaused;
            MainActivity.AppResumed -= OnAppResumed;
            MainActivity.FlyoutSlideChanged -= OnFlyoutSlideChanged;

            if (_archiveOverlayMenuService != null)
            {
                _archiveOverlayMenuService.CommandClicked -= OnArchiveOverlayCommandClicked;
                _archiveOverlayMenuService.TimelineTimeSelected -= OnArchiveOverlayTimelineTimeSelected;
            }

            MainActivity.Instance?.RestoreNormalMode();
            MainActivity.Instance?.EnableFlyoutSwipe();

            // With _pageAppeared false, sensor callbacks, the delayed portrait release, app pause
            // and resume handlers and OnAppearing continuations all return early.
            _pageAppeared = false;
            // Bumping the surface version makes any surface reset still in progress out of date.
            _surfaceResetVersion++;
            _isResettingSurface = false;

            try
            {
                _restoreArchiveCts?.Cancel();
            }
            catch
            {
            }
            _restoreArchiveCts = null;
            MainActivity.AppPaused -= OnAppPaused;
            MainActivity.AppResumed -= OnAppResumed;
            // Normal mode and flyout swipe are applied again 300 ms later, after the page has
            // already left.
            Dispatcher.DispatchDelayed(
                TimeSpan.FromMilliseconds(300),
                () =>
                {
                    MainActivity.Instance?.EnableFlyoutSwipe();
                    MainActivity.Instance?.RestoreNormalMode();
                });
            // Raising the scrub version and clearing scrub state keeps an unfinished timeline drag
            // from resuming playback later.
            Interlocked.Increment(ref _timelineScrubVersion);
            _isTimelineScrubbing = false;
            _resumePlaybackAfterTimelineScrub = false;
            _timelinePauseTask = Task.CompletedTask;

            StopArchiveStream(true, false);
        }

        /// <summary>
        /// On app pause it records whether playback was running, stops audio and the stream, and
        /// forces portrait. The work runs on the main thread, where the playback state lives.
        /// </summary>
        private void OnAppPaused()
        {
            if (!_pageAppeared)
                return;

            MainThread.BeginInvokeOnMainThread(() =>
            {
                _wasPlayingBeforeAppPause = _isPlaying;
                _pausedByAppLifecycle = true;

                // Cleared so a surface that becomes ready after the pause does not start playback.
                _startAfterSurfaceReady = false;

                try
                {
                    StopArchiveAudio();
                    StopArchiveStream(true, false);
                }
                catch
                {
                }

                // Portrait is forced again when the app pauses and again when it resumes.
                ForcePortraitArchiveAfterLock();
            });
        }

        /// <summary>
        /// On resume it restores normal mode and portrait, waits 250 ms, and resets the video
        /// surface. Playback is restored only if it was running when the app paused.
        /// </summary>
        private void OnAppResumed()
        {
            if (!_pageAppeared)
                return;

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                MainActivity.Instance?.RestoreNormalMode();
                MainActivity.Instance?.EnableFlyoutSwipe();

                ForcePortraitArchiveAfterLock();

                await Task.Delay(250);

                await ResetArchiveSurfaceAsync();

                // Both flags must be set. A pause while stopped, or a resume without a recorded
                // pause, leaves playback stopped.
                if (_pausedByAppLifecycle && _wasPlayingBeforeAppPause)
                {
                    try
                    {
                        await RestoreArchiveVideoAsync();
                    }
                    catch
                    {
                    }
                }

                // Flags are cleared whatever the restore did, so a later resume does not restore
                // again.
                _pausedByAppLifecycle = false;
                _wasPlayingBeforeAppPause = false;
            });
        }

        /// <summary>
        /// Replaces the camera view with a fresh one on the main thread. The old view is detached,
        /// made invisible and has its handler disconnected, then the new view is added after 80 ms.
        /// Its layout and the three containers around it are then re-measured.
        /// </summary>
        private async Task RecreateArchiveCameraViewAsync()
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    // The old view is unsubscribed first, so its surface events no longer reach
                    // the page once it is removed.
                    ArchiveCameraView.SurfaceReady -= OnArchiveSurfaceReady;
                }
                catch
                {
                }

                var oldView = ArchiveCameraView;

                ArchiveVideoTransformLayer.Children.Remove(oldView);
                oldView.IsVisible = false;
                oldView.Handler?.DisconnectHandler();

                await Task.Delay(80);

                var newView = new ArchiveCameraView
                {
                    Background = Colors.Black,
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill,
                    IsVisible = true
                };

                ArchiveCameraView = newView;

                // The page subscribes before the view joins the layout. A SurfaceReady raised once
                // the native view exists then reaches the page.
                SubscribeArchiveSurface();

                ArchiveVideoTransformLayer.Children.Add(ArchiveCameraView);

                ArchiveVideoContainer.InvalidateMeasure();
                ArchiveVideoBorder.InvalidateMeasure();
                ArchiveContentGrid.InvalidateMeasure();
                ArchiveVideoTransformLayer.InvalidateMeasure();
            });
        }
    }
}
