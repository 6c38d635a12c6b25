/*
 * Shows one camera's live video on a full page. The constructor resolves services, wires the
 * surface, touch and culture handlers, and picks the current camera's position in the camera list.
 * OnAppearing subscribes to activity events, loads the settings and then starts the stream.
 * OnDisappearing unsubscribes, cancels pending timers, resets the activity's orientation and mode,
 * and stops the stream. App pause, app resume and flyout slides stop the video and later restart
 * it through RestoreVideoAsync, which waits for a stable surface and then calls
 * StartLiveStreamAsync. A separate orientation listener keeps the screen orientation locked until
 * the device has been held upright for 300 ms.
 */
using Android.OS;
using Android.Content.PM;
using Android.Runtime;
using MobileClientV2.Graphics.Common;
using MobileClientV2.Interfaces;
using MobileClientV2.Models;
using MobileClientV2.Models.CSPE;
using MobileClientV2.Services;
using Microsoft.Maui.Dispatching;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using Android.Media;
using Debug = System.Diagnostics.Debug;
using Stream = System.IO.Stream;

namespace MobileClientV2.Views;

public partial class CameraPage : ContentPage
{
    private readonly HttpApiService _httpApiService;
    private readonly ServerHttpClientFactory _httpClientFactory;
    private readonly IScreenAwakeService _screenAwakeService;
    /// <summary>
    /// The owner key is unique to each page instance, because a new Guid in "N" format (32 hex
    /// digits, no dashes) is appended to the page name, so the EnterAsync/Exit pair of one
    /// CameraPage cannot clash with another instance.
    /// </summary>
    private readonly string _screenAwakeOwner =
        $"{nameof(CameraPage)}:{Guid.NewGuid():N}";
    private Camera _camera;
    private Server _server;

    private readonly ICameraOverlayMenuService? _overlayMenuService;
    /// <summary>
    /// The preset bounds are 1 and 255 inclusive, and the selection starts at the lower bound.
    /// </summary>
    private int _selectedPresetNumber = 1;
    private const int MinPresetNumber = 1;
    private const int MaxPresetNumber = 255;
    private const int PtzMoveSpeed = 3;
    private const int PtzZoomSpeed = 2;
    private FrameDecoder? _decoder;
    private CancellationTokenSource? _cts;
    private Stream? _currentStream;
    private Android.Views.Surface? _currentSurface;
    private bool _isPlaying = true; // Initial state is playing.
    private bool _isStarting;
    private bool _isLandscape;
    private bool _pageAppeared;
    private bool _startAfterSurfaceReady;
    private bool _pausedByFlyout;
    private bool _pausedByAppLifecycle;
    private bool _isOverlayAudioEnabled;
    private bool _isOverlayPaused;
    private bool _wasPlayingBeforeAppPause;
    private PointF _touchStartPoint;
    private DateTime _touchStartTime;
    private bool _wasDragged;
    private int _surfaceResetVersion;
    private bool _isResettingSurface;
    private CancellationTokenSource? _overlayAutoHideCts;

    private CancellationTokenSource? _flyoutRestoreCts;
    /// <summary>
    /// Reads the switch on every access, so the value always follows the toggle and is never
    /// cached.
    /// </summary>
    private bool IsAdvancedPTZ => AdvancedPTZSwitch.IsToggled;
    private CancellationTokenSource? _restoreVideoCts;
    private bool _isAudioPlaying;
    private CancellationTokenSource? _audioCts;
    private Stream? _audioStream;
    /// <summary>
    /// Has an initial and maximum count of 1, so at most one caller can hold the gate at a time.
    /// </summary>
    private readonly SemaphoreSlim _cameraNavigationGate = new(1, 1);
    private bool _isNavigatingAwayFromCamera;
    private bool _cameraSurfaceHiddenForNavigation;
    private bool _resumeStreamAfterNavigation;
    private Android.Media.AudioTrack? _audioTrack;
    /// <summary>
    /// Every call to StartLiveStreamAsync increments this counter, and a stream fetch that finishes
    /// after the counter has moved is thrown away.
    /// </summary>
    private long _streamVersion;
    /// <summary>
    /// Zoom on the video is limited to between 1x and 5x.
    /// </summary>
    private const double MinVideoScale = 1.0;
    private const double MaxVideoScale = 5.0;

    private double _videoCurrentScale = 1.0;
    private bool _videoIsPanning;
    private bool _videoIsPinching;
    private bool _videoGestureActive;
    private PointF _videoStartTouch;
    private PointF _videoLastTouch;
    private float _videoPinchStartDistance;
    private double _videoPinchStartScale;
    private double _videoPanStartX;
    private double _videoPanStartY;

    private DateTime _lastVideoTapTime = DateTime.MinValue;
    private PointF _lastVideoTapPoint;

    /// <summary>
    /// Two taps count as a double tap when they fall within 500 ms and 55 units of each other; the
    /// tap and pan tolerances set how far a finger may move before a touch stops being a tap or
    /// starts being a pan.
    /// </summary>
    private const double VideoDoubleTapMs = 500;
    private const double VideoDoubleTapDistance = 55;
    private const double VideoTapMoveTolerance = 18;
    private const double VideoPanMoveTolerance = 2.0;
    private PointF _videoPinchStartCenter;
    private double _videoPinchStartTranslationX;
    private double _videoPinchStartTranslationY;
    private int _framesInSecond;
    private DateTime _lastFrameTime = DateTime.MinValue;
    private int _hardwareFirstFrameHandled;
    private int _startAudioAfterFirstVideoFrame;
    private long _hardwareAudioStartVersion;

    private CancellationTokenSource? _streamInfoCts;
    private readonly ICameraStreamInfoOverlayService? _streamInfoOverlayService;
    private readonly ConfigurationService _configurationService;
    private bool _showStreamInfoOverlay = true;

    private readonly List<Camera> _cameraList;

    private int _currentCameraIndex;
    private bool _isSwitchingCamera;
    /// <summary>
    /// Limits for a camera-switch swipe: a distance of at least 90, a vertical-to-horizontal ratio
    /// of at most 0.65, and a duration of at most 800 ms.
    /// </summary>
    private const double CameraSwipeMinDistance = 90;
    private const double CameraSwipeMaxVerticalRatio = 0.65;
    private const double CameraSwipeMaxDurationMs = 800;

    /// <summary>
    /// The FPS figure is averaged over the last 5 samples, and the stream info text is refreshed
    /// every 2000 ms.
    /// </summary>
    private readonly Queue<int> _fpsSamples = new();
    private const int FpsSampleCount = 5;
    private const int StreamInfoUpdateMs = 2000;
    private DateTime _lastFpsUpdate = DateTime.MinValue;
    private int _currentFps;
    private int _videoWidth;
    private int _videoHeight;
    private bool _videoWasPinching;
    private CancellationTokenSource? _orientationCts;
    private int _portraitRestoreVersion;
    private bool _cameraFullscreenRequestedByButton;
    private int _cameraLandscapeVersion;
    private bool _normalShellStateCaptured;
    private bool _normalShellNavBarVisible = true;
    private bool _normalShellTabBarVisible = true;
    private bool _normalNavigationBarVisible = true;
    private int _fullscreenTransitionVersion;
    private EventHandler? _onCultureChanged;
    private Android.Views.OrientationEventListener? _portraitReleaseOrientationListener;
    private CancellationTokenSource? _portraitReleaseCts;
    private bool _isWaitingForPhysicalPortrait;
    private bool _isDevicePhysicallyPortrait;

    /// <summary>
    /// OrientationEventListener reports degrees from 0 to 359, and a reading within 30 degrees of 0
    /// counts as upright portrait: 345 gives true, 40 gives false. OrientationUnknown (-1) must be
    /// tested first, because -1 &lt;= 30 would otherwise also return true.
    /// </summary>
    private static bool IsPhysicalPortrait(int orientation)
    {
        if (orientation == Android.Views.OrientationEventListener.OrientationUnknown)
            return false;

        return orientation <= 30 || orientation >= 330;
    }

    /// <summary>
    /// Stops any earlier listener first, so only one hold is ever active. The flags start as
    /// waiting and not yet upright. The listener is enabled only when the sensor can detect
    /// orientation; if it cannot, the hold lasts until StopPortraitOrientationHold runs.
    /// </summary>
    private void BeginPortraitOrientationHold(Android.App.Activity activity)
    {
        StopPortraitOrientationHold();

        _isWaitingForPhysicalPortrait = true;
        _isDevicePhysicallyPortrait = false;

        _portraitReleaseOrientationListener = new PhysicalOrientationEventListener(
            activity,
            orientation =>
            {
                // The callback moves onto the main thread, where the page flags, Width and Height
                // are read and the timer fields are changed.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Drops callbacks that were queued after the hold ended or after the page
                    // disappeared.
                    if (!_pageAppeared || !_isWaitingForPhysicalPortrait)
                        return;

                    _isDevicePhysicallyPortrait = IsPhysicalPortrait(orientation);

                    // Tilting away cancels a pending release, so the device must stay upright for
                    // the whole 300 ms.
                    if (!_isDevicePhysicallyPortrait)
                    {
                        CancelPortraitReleaseDelay();
                        return;
                    }

                    TrySchedulePortraitOrientationRelease();
                });
            });

        if (_portraitReleaseOrientationListener.CanDetectOrientation())
        {
            _portraitReleaseOrientationListener.Enable();
        }
    }

    /// <summary>
    /// A release needs both the physical sensor and the page layout to be portrait (Width &lt;=
    /// Height). A size of zero means there is no layout yet. Every new upright reading cancels the
    /// previous timer and starts another, so the 300 ms count begins again from the latest reading.
    /// </summary>
    private void TrySchedulePortraitOrientationRelease()
    {
        if (!_pageAppeared || !_isWaitingForPhysicalPortrait || !_isDevicePhysicallyPortrait || Width <= 0 || Height <= 0)
            return;

        if (Width > Height)
            return;

        CancelPortraitReleaseDelay();

        var releaseCts = new CancellationTokenSource();
        _portraitReleaseCts = releaseCts;

        _ = ReleasePortraitOrientationWhenStableAsync(releaseCts.Token);
    }

    /// <summary>
    /// After 300 ms, every condition is checked again on the main thread, because the device or
    /// layout may have changed during the delay. On success it stops the hold, lets the activity
    /// follow the user's rotation setting, re-enables the fullscreen button and schedules an
    /// orientation update after 50 ms. Cancellation ends the method without any action.
    /// </summary>
    private async Task ReleasePortraitOrientationWhenStableAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(300, cancellationToken);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // The token can be cancelled after the delay finishes but before this queued work
                // runs.
                if (cancellationToken.IsCancellationRequested)
                    return;

                if (!_pageAppeared || !_isWaitingForPhysicalPortrait || !_isDevicePhysicallyPortrait || Width <= 0 || Height <= 0)
                    return;

                if (Width > Height)
                    return;

                if (MainActivity.Instance is not MainActivity activity)
                    return;

                StopPortraitOrientationHold();
                activity.RequestedOrientation = ScreenOrientation.User;

                FullscreenButton.IsEnabled = true;
                ScheduleOrientationUpdate(50);
            });
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Cancel throws ObjectDisposedException on a source that was already disposed, so failures are
    /// ignored here. Setting the field to null makes later calls do nothing.
    /// </summary>
    private void CancelPortraitReleaseDelay()
    {
        try
        {
            _portraitReleaseCts?.Cancel();
            _portraitReleaseCts?.Dispose();
        }
        catch
        {
        }

        _portraitReleaseCts = null;
    }

    /// <summary>
    /// The flags are cleared first so that callbacks already queued fail the check in the listener
    /// and return. Then the timer is cancelled and the listener is disabled and disposed.
    /// </summary>
    private void StopPortraitOrientationHold()
    {
        _isWaitingForPhysicalPortrait = false;
        _isDevicePhysicallyPortrait = false;

        CancelPortraitReleaseDelay();

        if (_portraitReleaseOrientationListener != null)
        {
            try
            {
                _portraitReleaseOrientationListener.Disable();
                _portraitReleaseOrientationListener.Dispose();
            }
            catch
            {
            }

            _portraitReleaseOrientationListener = null;
        }
    }
    /// <summary>
    /// The overlay menu and stream info services are optional and may be null. ConfigurationService
    /// and IScreenAwakeService are resolved with GetRequiredService, which throws if they are not
    /// registered.
    /// </summary>
    public CameraPage(
        Server server,
        Camera camera,
        HttpApiService httpApiService,
        ServerHttpClientFactory httpClientFactory,
        List<Camera>? cameraList = null,
        int currentIndex = -1)
    {
        InitializeComponent();

        _server = server;
        _camera = camera;
        _httpApiService = httpApiService;
        _httpClientFactory = httpClientFactory;
        _overlayMenuService = Application.Current?.Handler?.MauiContext?.Services
            .GetService<ICameraOverlayMenuService>();
        _streamInfoOverlayService = Application.Current?.Handler?.MauiContext?.Services
            .GetService<ICameraStreamInfoOverlayService>();

        _configurationService = Application.Current?.Handler?.MauiContext?.Services
            .GetRequiredService<ConfigurationService>();
        _screenAwakeService = Application.Current.Handler.MauiContext.Services
            .GetRequiredService<IScreenAwakeService>();

        // Without a list, the page works on a one-item list that holds only this camera. A
        // non-negative currentIndex is used as given; otherwise the camera is found by CameraID.
        // If the lookup fails it returns -1, which is clamped to 0.
        _cameraList = cameraList ?? new List<Camera> { camera };
        _currentCameraIndex = currentIndex >= 0
            ? currentIndex
            : _cameraList.FindIndex(x => x.CameraID == camera.CameraID);

        if (_currentCameraIndex < 0)
            _currentCameraIndex = 0;

        // XAML bindings on this page resolve against the camera object.
        BindingContext = _camera;
        Title = _camera.Name;

        SurveillanceLabel.Text = Localizer.GetString("CameraPage_BottomSurveillanceLabel");
        ArchiveLabel.Text = Localizer.GetString("CameraPage_BottomArchiveLabel");
        EventsLabel.Text = Localizer.GetString("CameraPage_BottomEventsLabel");
        PtzAdvancedLabel.Text = Localizer.GetString("CameraPage_AdvancedPTZLabel");

        SizeChanged += CameraPage_SizeChanged;

        CameraView.SurfaceReady += OnSurfaceReady;

        // Both touch layers share the same four handlers, so a gesture on either layer takes the
        // same path.
        VideoTouchLayer.StartInteraction += OnVideoStartInteraction;
        VideoTouchLayer.DragInteraction += OnVideoDragInteraction;
        VideoTouchLayer.EndInteraction += OnVideoEndInteraction;
        VideoTouchLayer.CancelInteraction += OnVideoCancelInteraction;

        VideoGlobalTouchLayer.StartInteraction += OnVideoStartInteraction;
        VideoGlobalTouchLayer.DragInteraction += OnVideoDragInteraction;
        VideoGlobalTouchLayer.EndInteraction += OnVideoEndInteraction;
        VideoGlobalTouchLayer.CancelInteraction += OnVideoCancelInteraction;

        // This handler is kept in a field, so OnDisappearing can detach it and OnAppearing attach it
        // again.
        Localizer.CultureChanged += _onCultureChanged = (s, e) =>
        {
            SurveillanceLabel.Text = Localizer.GetString("CameraPage_BottomSurveillanceLabel");
            ArchiveLabel.Text = Localizer.GetString("CameraPage_BottomArchiveLabel");
            EventsLabel.Text = Localizer.GetString("CameraPage_BottomEventsLabel");
            PtzAdvancedLabel.Text = Localizer.GetString("CameraPage_AdvancedPTZLabel");
        };
    }


    /// <summary>
    /// Each subscription is removed before it is added, so repeated appearances never attach a
    /// handler twice. EnterAsync is not awaited.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        _pageAppeared = true;
        _screenAwakeService.EnterAsync(_screenAwakeOwner);
        CaptureNormalShellState();

        MainActivity.FlyoutSlideChanged -= OnFlyoutSlideChanged;
        MainActivity.FlyoutSlideChanged += OnFlyoutSlideChanged;

        MainActivity.AppPaused -= OnAppPaused;
        MainActivity.AppPaused += OnAppPaused;

        MainActivity.AppResumed -= OnAppResumed;
        MainActivity.AppResumed += OnAppResumed;

        // A culture change while the page was away is applied here.
        Localizer.CultureChanged -= _onCultureChanged;
        Localizer.CultureChanged += _onCultureChanged;
        _onCultureChanged?.Invoke(this, EventArgs.Empty);

        if (_overlayMenuService != null)
        {
            _overlayMenuService.CommandClicked -= OnOverlayCommandClicked;
            _overlayMenuService.CommandClicked += OnOverlayCommandClicked;
        }

        // The rest runs after the page is set up: settings are read, then after 150 ms the
        // orientation is updated. If the surface was hidden for navigation, the restore path
        // handles it. Otherwise the stream starts after a further 250 ms, but only when playback
        // is on, there is no decoder and no start is already running.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            var settings = await _configurationService.GetSettingsAsync(false);
            _showStreamInfoOverlay = settings.ShowStreamInfoOverlay;

            await Task.Delay(150);
            ScheduleOrientationUpdate(0);

            if (_cameraSurfaceHiddenForNavigation)
            {
                await RestoreCameraSurfaceAfterNavigationAsync();
                return;
            }

            // StartLiveStreamAsync returns at once while this flag is true, and OnDisappearing
            // sets it, so it must be cleared before the start below.
            _isNavigatingAwayFromCamera = false;

            await Task.Delay(250);

            if (_isPlaying && _decoder == null && !_isStarting)
            {
                await StartLiveStreamAsync();
            }
        });
    }

    /// <summary>
    /// Timers are cancelled and version counters advanced, so any pending work that captured the
    /// old values now sees different numbers. All event handlers are detached, and the activity is
    /// set back to sensor orientation, flyout swipe and normal mode, immediately and again after
    /// 300 ms. The stream stops last and keeps its last frame.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _screenAwakeService.Exit(_screenAwakeOwner);

        _orientationCts?.Cancel();
        _orientationCts?.Dispose();
        _orientationCts = null;
        Interlocked.Increment(ref _portraitRestoreVersion);

        _surfaceResetVersion++;
        _isResettingSurface = false;

        _overlayAutoHideCts?.Cancel();
        _overlayAutoHideCts?.Dispose();
        _overlayAutoHideCts = null;
        _overlayMenuService?.Hide();
        _streamInfoOverlayService?.Hide();

        if (_overlayMenuService != null)
            _overlayMenuService.CommandClicked -= OnOverlayCommandClicked;

        // Never restart the full lifecycle here.
        // This only cancels the delayed restore.
        try { _flyoutRestoreCts?.Cancel(); } catch { }
        _flyoutRestoreCts = null;

        try { _restoreVideoCts?.Cancel(); } catch { }
        _restoreVideoCts = null;

        StopAudio();

        MainActivity.FlyoutSlideChanged -= OnFlyoutSlideChanged;
        MainActivity.AppPaused -= OnAppPaused;
        MainActivity.AppResumed -= OnAppResumed;
        Localizer.CultureChanged -= _onCultureChanged;

        _pageAppeared = false;
        _isNavigatingAwayFromCamera = true;
        StopPortraitOrientationHold();

        _cameraFullscreenRequestedByButton = false;
        Interlocked.Increment(ref _cameraLandscapeVersion);

        if (MainActivity.Instance != null)
        {
            MainActivity.Instance.RequestedOrientation = ScreenOrientation.Sensor;
            MainActivity.Instance.EnableFlyoutSwipe();
            MainActivity.Instance.RestoreNormalMode();
        }

        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(300), () =>
        {
            MainActivity.Instance?.EnableFlyoutSwipe();
            MainActivity.Instance?.RestoreNormalMode();
        });

        StopStream(clearFrame: false);
    }

    /// <summary>
    /// In landscape, Back leaves fullscreen instead of navigating, and returning true consumes the
    /// event.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        if (_isLandscape)
        {
            ExitCameraFullscreenToPortrait();
            return true;
        }

        return base.OnBackButtonPressed();
    }

    /// <summary>
    /// Records whether playback was on so that resume can restore it. Clearing
    /// _startAfterSurfaceReady stops a surface callback from starting a stream through that flag.
    /// </summary>
    private void OnAppPaused()
    {
        if (!_pageAppeared)
            return;

        // Every state/UI change must be executed on the main thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _wasPlayingBeforeAppPause = _isPlaying;
            _pausedByAppLifecycle = true;
            _startAfterSurfaceReady = false;

            try
            {
                StopAudio();

                if (_isPlaying)
                    StopStream(clearFrame: false);
            }
            catch (OperationCanceledException)
            {
            }
            ForcePortraitModeAfterLock();

            SyncOverlayState();
        });
    }

    /// <summary>
    /// After the 250 ms wait and a surface reset, video restarts only when the pause came from the
    /// app lifecycle and playback was on at that moment. Both flags are cleared in every case.
    /// </summary>
    private void OnAppResumed()
    {
        if (!_pageAppeared)
            return;

        // Keep lifecycle mutations on the main thread for the same reason as OnAppPaused().
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            MainActivity.Instance?.RestoreNormalMode();
            MainActivity.Instance?.EnableFlyoutSwipe();
            ForcePortraitModeAfterLock();

            // The Activity's first onResume() can arrive before Android has exposed
            // stable dimensions/configuration for the reopened process.
            await Task.Delay(250);

            await ResetCameraSurfaceAsync();

            // Restore previous play state if it was paused by lifecycle.
            if (_pausedByAppLifecycle && _wasPlayingBeforeAppPause)
            {
                try
                {
                    await RestoreVideoAsync();
                }
                catch (OperationCanceledException)
                {
                }
            }

            _pausedByAppLifecycle = false;
            _wasPlayingBeforeAppPause = false;

            SyncOverlayState();
        });
    }

    /// <summary>
    /// An offset above 0.01 means the flyout is opening: the stream stops, the surface is hidden
    /// and a restore is scheduled for 900 ms later. Each such event cancels the previous timer. An
    /// offset at or below 0.01 cancels the timer and restores at once. For example, 0.5 followed by
    /// 0.0 hides the video, then restores it right away.
    /// </summary>
    private void OnFlyoutSlideChanged(float offset)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (!_pageAppeared)
                return;

            if (offset > 0.01f)
            {
                _flyoutRestoreCts?.Cancel();
                _flyoutRestoreCts = new CancellationTokenSource();

                if (CameraView.IsVisible)
                {
                    _pausedByFlyout = true;
                    _startAfterSurfaceReady = false;

                    StopStream(clearFrame: false);
                    CameraView.IsVisible = false;
                }

                var token = _flyoutRestoreCts.Token;

                _ = MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    try
                    {
                        await Task.Delay(900, token);

                        if (token.IsCancellationRequested)
                            return;

                        // The restore goes ahead only if the flyout has closed and no other path
                        // has already cleared _pausedByFlyout.
                        if (!Shell.Current.FlyoutIsPresented && _pausedByFlyout)
                        {
                            _pausedByFlyout = false;

                            try
                            {
                                await RestoreVideoAsync();
                            }
                            catch (OperationCanceledException)
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                });

                return;
            }

            _flyoutRestoreCts?.Cancel();

            if (_pausedByFlyout)
            {
                _pausedByFlyout = false;

                try
                {
                    await RestoreVideoAsync();
                }
                catch (OperationCanceledException)
                {
                }
            }
        });
    }

    /// <summary>
    /// The surface is stored at once. The start waits 300 ms and needs the page visible, not
    /// leaving, playback on and no start running. It then starts only when there is no decoder or a
    /// restart was requested through _startAfterSurfaceReady.
    /// </summary>
    private void OnSurfaceReady(Android.Views.Surface surface)
    {
        _currentSurface = surface;
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Task.Delay(300);

            if (!_pageAppeared || _isNavigatingAwayFromCamera || !_isPlaying || _isStarting)
                return;

            if (_decoder == null || _startAfterSurfaceReady)
            {
                _startAfterSurfaceReady = false;
                await StartLiveStreamAsync();
            }
        });
    }


    /// <summary>
    /// A newer call cancels the earlier one. Cancellation surfaces as OperationCanceledException,
    /// which every caller shown catches. The loader is hidden whether or not the surface became
    /// ready.
    /// </summary>
    private async Task RestoreVideoAsync()
    {
        _pausedByFlyout = false;

        _restoreVideoCts?.Cancel();
        _restoreVideoCts = new CancellationTokenSource();
        var token = _restoreVideoCts.Token;

        CameraView.IsVisible = true;
        await Task.Delay(250, token);

        bool surfaceReady = await WaitForStableSurfaceAsync(token);

        if (!surfaceReady)
        {
            Loader.IsVisible = false;
            Loader.IsRunning = false;
            return;
        }

        if (_pageAppeared && _isPlaying && !_isStarting)
            await StartLiveStreamAsync();

        Loader.IsVisible = false;
        Loader.IsRunning = false;
    }

    /// <summary>
    /// _isStarting blocks starts from running at the same time. The old stream is stopped and its
    /// frame cleared before the version is advanced. Any exception other than cancellation,
    /// including NotSupportedException for an unknown format, shows the localized connection error
    /// on the camera.
    /// </summary>
    private async Task StartLiveStreamAsync()
{
    if (_isStarting ||
        !_pageAppeared ||
        _isNavigatingAwayFromCamera)
    {
        return;
    }

    _isStarting = true;
    StopStream(clearFrame: true);

    var version = Interlocked.Increment(ref _streamVersion);

    try
    {
        Loader.IsVisible = true;
        Loader.IsRunning = true;

        _cts = new CancellationTokenSource();

        var streamClient = new StreamClient(_httpClientFactory);

        var (stream, format) =
            await streamClient.GetStreamWithFormatAsync(
                _server,
                _camera,
                preferredFps: 25,
                startTimeUnixSeconds: 0,
                cancellationToken: _cts.Token);

        // If _streamVersion moved while the request was awaited, this result is stale. For
        // example, a start that took version 5 finds 6 and disposes its stream.
        if (version != Interlocked.Read(ref _streamVersion))
        {
            stream.Dispose();
            return;
        }

        _currentStream = stream;

        StartStreamInfoUpdater();

        _decoder = new FrameDecoder(stream, format);
        // Stores the decoder's reported frame size for the stream info display.
        _decoder.VideoSizeChanged += (width, height) => (_videoWidth, _videoHeight) = (width, height);

        _camera.ErrorMessage = null;

        if (format == "mjpeg")
        {
            StartMjpeg(version);
        }
        else if (format == "h264" || format == "h265")
        {
            // Removing the handler before adding it keeps FrameReady from being attached twice.
            _decoder.FrameReady -= OnHardwareFrameReady;
            _decoder.FrameReady += OnHardwareFrameReady;

            StartHardwareVideo(format, version);
        }
        else
        {
            throw new NotSupportedException(
                $"Unsupported stream format: {format}");
        }
    }
    catch (OperationCanceledException)
    {
        // Intentional cancellation
    }
    catch
    {
        _camera.ErrorMessage =
            Localizer.GetString("CameraMonitorService_ConnectionError");

        Loader.IsVisible = false;
        Loader.IsRunning = false;
    }
    finally
    {
        _isStarting = false;

        // When a decoder was created, the loader is left as it is; it is hidden here only when no
        // decoder exists.
        if (_decoder == null)
        {
            Loader.IsVisible = false;
            Loader.IsRunning = false;
        }
    }
}
}
