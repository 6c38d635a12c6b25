/*
 * Shows a modal page listing the server's cameras with the given ones pre-ticked, and completes
 * the task returned by ShowAsync with the ticked cameras on OK or null on Cancel or Back.
 * ShowAsync creates the completion source and starts loading; CloseAsync completes it once and
 * then pops the page.
 */
using MobileClientV2.Models;
using MobileClientV2.Services;

namespace MobileClientV2.Controls;

/// <summary>
/// Modal list of the server's cameras with the given ones ticked. OK gives the ticked cameras,
/// Cancel or Back null; either way the page pops itself.
/// </summary>
public partial class CameraSelectPopup : ContentPage
{
    private readonly Server _server;
    private readonly HttpApiService _apiService;
    private readonly HashSet<Guid> _selectedIds;
    private TaskCompletionSource<IEnumerable<Camera>?>? _tcs;
    private List<CameraSelectionGroup> _groups = new();

    public CameraSelectPopup(Server server, HttpApiService apiService, List<Camera> alreadySelected)
    {
        InitializeComponent();
        _server = server;
        _apiService = apiService;
        _selectedIds = alreadySelected.Select(x => x.CameraID).ToHashSet();

        Title = TitleLabel.Text = Localizer.GetString("CameraSelectPopup_PageTitle");
        CancelButton.Text = Localizer.GetString("Common_Cancel");
        OkButton.Text = Localizer.GetString("Common_Ok");
        CancelButton.Clicked += async (_, _) => await CloseAsync(null);
        OkButton.Clicked += async (_, _) =>
            await CloseAsync(_groups.SelectMany(x => x).Where(x => x.IsSelected).Select(x => x.Camera).ToList());
    }

    /// <summary>
    /// OK stays disabled until the cameras are loaded, so an early OK cannot drop the selection.
    /// </summary>
    public Task<IEnumerable<Camera>?> ShowAsync()
    {
        // A second call while the page is still open returns the same pending task and does not
        // load again.
        if (_tcs != null) return _tcs.Task;

        // The caller's continuation does not run inline inside TrySetResult, which is before the
        // page is popped.
        _tcs = new TaskCompletionSource<IEnumerable<Camera>?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = LoadCamerasAsync();
        return _tcs.Task;
    }

    private async Task LoadCamerasAsync()
    {
        var (_, cameras) = await _apiService.TryGetCamerasAsync(_server);
        // All cameras go into one group named after the server, each ticked when its CameraID was
        // passed in.
        _groups = new List<CameraSelectionGroup>
        {
            new(_server.Name, cameras.Select(x => new CameraSelectionItem { Camera = x, IsSelected = _selectedIds.Contains(x.CameraID) }))
        };
        CamerasList.ItemsSource = _groups;
        OkButton.IsEnabled = true;
    }

    protected override bool OnBackButtonPressed()
    {
        _ = CloseAsync(null);
        return true;
    }

    private async Task CloseAsync(IEnumerable<Camera>? result)
    {
        // Taking and clearing the field first lets only the first close set a result, for example
        // when Back is pressed after OK.
        var tcs = _tcs;
        if (tcs == null) return;
        _tcs = null;
        tcs.TrySetResult(result);

        // The page pops only when it is the top modal, so a modal above it is left alone.
        if (Navigation.ModalStack.Count > 0 && ReferenceEquals(Navigation.ModalStack[^1], this))
            await Navigation.PopModalAsync();
    }
}
