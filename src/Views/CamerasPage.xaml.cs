using System.Collections.Specialized;
using MobileClientV2.Graphics.MJPEG;
using MobileClientV2.Models;
using MobileClientV2.Models.CSPE;
using MobileClientV2.Services;
using MobileClientV2.ViewModels;

namespace MobileClientV2.Views;

public partial class CamerasPage : ContentPage
{
    private readonly CamerasViewModel _viewModel;

    /// <summary>
    /// Range of tiles the grid last reported as visible; -1 until it has scrolled.
    /// </summary>
    private int _firstVisibleIndex;
    private int _lastVisibleIndex = -1;

    /// <summary>
    /// Decoder each tile listens to, so a recycled tile stops redrawing its previous camera.
    /// </summary>
    private readonly Dictionary<Grid, (MjpegDecoder Decoder, Action Redraw)> _tileDecoders = new();

    /// <summary>
    /// The Cameras flyout item, built by DI: the root entry that saves and restores the chosen
    /// source. It is the only constructor DI can satisfy.
    /// </summary>
    public CamerasPage(CamerasViewModel viewModel)
    {
        InitializeComponent();

        BindingContext = _viewModel = viewModel;
        _viewModel.VisibleCamerasRefreshRequested += RefreshVisibleCameras;
        _viewModel.ScrollToHeaderRequested += ScrollToHeader;
        // A new source clears the list, so the old scroll range no longer applies.
        _viewModel.FilteredAllCameras.CollectionChanged += (_, e) =>
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
                ResetVisibleRange();
        };
    }

    public CamerasPage(Server server, IStatusBarService statusBarService, ServerMonitorService monitorService,
        CameraMonitorService cameraMonitorService, ConfigurationService configService, HttpApiService apiService,
        ServerHttpClientFactory httpClientFactory)
        : this(new CamerasViewModel(statusBarService, monitorService, cameraMonitorService, configService,
            apiService, httpClientFactory, server))
    {
    }

    public CamerasPage(Profile profile, IStatusBarService statusBarService, ServerMonitorService monitorService,
        CameraMonitorService cameraMonitorService, ConfigurationService configService, HttpApiService apiService,
        ServerHttpClientFactory httpClientFactory)
        : this(new CamerasViewModel(statusBarService, monitorService, cameraMonitorService, configService,
            apiService, httpClientFactory, profile))
    {
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Removing before adding keeps one subscription when the page appears again.
        MainActivity.AppPaused -= OnAppPaused;
        MainActivity.AppPaused += OnAppPaused;
        MainActivity.AppResumed -= OnAppResumed;
        MainActivity.AppResumed += OnAppResumed;

        // The first pass loads the source; after the player it only restarts the previews. A
        // single server or shared profile that cannot be reached fails the load, which leaves the
        // grid empty.
        try
        {
            await _viewModel.LoadCamerasCommand.ExecuteAsync(null);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CAMERAS] Loading failed: {ex.Message}");
        }
    }

    protected override void OnDisappearing()
    {
        MainActivity.AppPaused -= OnAppPaused;
        MainActivity.AppResumed -= OnAppResumed;

        _viewModel.CamerasCollectionMonitorStop();

        base.OnDisappearing();
    }

    private void OnAppPaused()
    {
        _viewModel.PrepareForBackground();
    }

    private async void OnAppResumed()
    {
        try
        {
            await _viewModel.ReconnectCameraStreamsAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CAMERAS] Reconnect after resume failed: {ex.Message}");
        }
    }

    private void OnCamerasCollectionViewSizeChanged(object? sender, EventArgs e)
    {
        _viewModel.UpdateCellSizes(CamerasCollectionView.Width, 10d);
        RefreshVisibleCameras();
    }

    private void OnCamerasScrolled(object? sender, ItemsViewScrolledEventArgs e)
    {
        // Scrolling within the same rows changes nothing, so streams are not touched.
        if (e.FirstVisibleItemIndex == _firstVisibleIndex && e.LastVisibleItemIndex == _lastVisibleIndex)
            return;

        _firstVisibleIndex = Math.Max(0, e.FirstVisibleItemIndex);
        _lastVisibleIndex = e.LastVisibleItemIndex;
        RefreshVisibleCameras();
    }

    /// <summary>
    /// Tells the view model which cameras are on screen, so only those stream.
    /// </summary>
    private void RefreshVisibleCameras()
    {
        var cameras = _viewModel.FilteredAllCameras;

        // Before the grid has scrolled, the rows that fit its height count as visible; without a
        // measured height every camera does.
        var rowHeight = _viewModel.CellHeight + 10d;
        var lastIndex = _lastVisibleIndex >= 0 ? _lastVisibleIndex
            : CamerasCollectionView.Height > 0 && _viewModel.CellHeight > 0
                ? (int)Math.Ceiling(CamerasCollectionView.Height / rowHeight) * _viewModel.ColumnCount - 1
                : cameras.Count - 1;

        _viewModel.UpdateVisibleCameras(cameras
            .Skip(_firstVisibleIndex)
            .Take(lastIndex - _firstVisibleIndex + 1)
            .ToList());
    }

    private void ResetVisibleRange()
    {
        _firstVisibleIndex = 0;
        _lastVisibleIndex = -1;
    }

    private void ScrollToHeader()
    {
        ResetVisibleRange();

        if (_viewModel.FilteredAllCameras.Count > 0)
            CamerasCollectionView.ScrollTo(0, position: ScrollToPosition.Start, animate: false);
    }

    /// <summary>
    /// Each tile draws its camera's frames through the camera's MjpegDecoder and counts the frames
    /// the decoder asked to draw.
    /// </summary>
    private void OnCameraTileBindingContextChanged(object? sender, EventArgs e)
    {
        if (sender is not Grid tile)
            return;

        if (_tileDecoders.Remove(tile, out var previous))
            previous.Decoder.InvalidateRequested -= previous.Redraw;

        if (tile.BindingContext is not Camera camera)
            return;

        var frameView = tile.Children.OfType<GraphicsView>().First();
        var frameCount = tile.Children.OfType<Label>().First(label => label.StyleId == "FrameCount");
        var frames = 0;

        frameCount.Text = string.Empty;
        camera.GraphicsView = frameView;

        Action redraw = () =>
        {
            frameView.Invalidate();
            // A cleared frame redraws an empty tile and is not counted.
            if (camera.SnapshotBytes is { Length: > 0 })
                frameCount.Text = $"\u25B6 {++frames}";
        };

        camera.MjpegDecoder.InvalidateRequested += redraw;
        _tileDecoders[tile] = (camera.MjpegDecoder, redraw);
    }

    /// <summary>
    /// Android TV: puts the focus on the first section tab so the D-pad can move from the toolbar
    /// into the page.
    /// </summary>
    internal bool TryFocusTvHeader()
    {
        if (!IsAndroidTv())
            return false;

        if (AllCamerasTabButton.Handler?.PlatformView is not Android.Views.View nativeButton)
            return false;

        nativeButton.Focusable = true;
        nativeButton.FocusableInTouchMode = true;

        return nativeButton.RequestFocus();
    }

    private static bool IsAndroidTv()
    {
        return DeviceInfo.Current.Platform == DevicePlatform.Android
            && DeviceInfo.Current.Idiom == DeviceIdiom.TV;
    }
}
