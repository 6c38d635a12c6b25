using System.Collections.ObjectModel;
using MobileClientV2.Models;
using MobileClientV2.Services;

namespace MobileClientV2.Views;

/// <summary>
/// Modal page for a local profile: its name and the cameras it shows, grouped by server. It saves
/// the profile and its camera links itself and closes itself; ShowAsync gives the saved profile,
/// or null when cancelled.
/// </summary>
public partial class AddProfilePage : ContentPage
{
    private readonly ConfigurationService _configService;

    /// <summary>
    /// The profile being edited; null when a new one is made.
    /// </summary>
    private readonly Profile? _profile;

    private readonly Task _camerasLoaded;
    private TaskCompletionSource<Profile?>? _taskCompletionSource;
    private bool _isClosing;

    public ObservableCollection<CameraSelectionGroup> CameraGroups { get; } = new();

    public AddProfilePage(ConfigurationService configService)
        : this(configService, null)
    {
    }

    protected AddProfilePage(ConfigurationService configService, Profile? profile)
    {
        InitializeComponent();

        _configService = configService;
        _profile = profile;

        var titleKey = profile is null ? "AddProfilePage_NewProfileLabel" : "AddProfilePage_EditProfileLabel";
        Title = Localizer.GetString(titleKey);
        ProfileTitleLabel.Text = Localizer.GetString(titleKey);
        ProfileParametersLabel.Text = Localizer.GetString("AddProfilePage_ProfileParametersLabel");
        NameLabel.Text = Localizer.GetString("AddProfilePage_NameLabel");
        NameEntry.Placeholder = Localizer.GetString("AddProfilePage_NameEntry");
        NameEntry.Text = profile?.Name;
        NameErrorLabel.Text = Localizer.GetString("AddProfilePage_NotUniqueLayout");
        CamerasLabel.Text = Localizer.GetString("AddProfilePage_CamerasLabel");
        CamerasHintLabel.Text = Localizer.GetString("AddProfilePage_SelectCameras");
        CancelButton.Text = Localizer.GetString("Common_Cancel");
        SaveButton.Text = Localizer.GetString("Common_Save");

        CamerasCollectionView.ItemsSource = CameraGroups;
        _camerasLoaded = LoadCamerasAsync();
    }

    public Task<Profile?> ShowAsync()
    {
        _taskCompletionSource ??= new TaskCompletionSource<Profile?>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        return _taskCompletionSource.Task;
    }

    protected override bool OnBackButtonPressed()
    {
        _ = ClosePageAsync(null);
        return true;
    }

    /// <summary>
    /// Lists the locally known cameras by server; an edited profile starts with its own cameras
    /// ticked. Profile links use the local Camera.ID, so only stored cameras can be chosen.
    /// </summary>
    private async Task LoadCamerasAsync()
    {
        var servers = await _configService.GetServersAsync();
        var cameras = await _configService.GetCamerasAsync();
        var selectedIds = _profile is null
            ? new HashSet<int>()
            : (await _configService.GetProfileCamerasAsync(_profile.ID)).Select(camera => camera.ID).ToHashSet();

        foreach (var server in servers.OrderBy(server => server.Name, StringComparer.OrdinalIgnoreCase))
        {
            var items = cameras
                .Where(camera => camera.ServerID == server.ID)
                .Select(camera => new CameraSelectionItem { Camera = camera, IsSelected = selectedIds.Contains(camera.ID) })
                .ToList();

            if (items.Count > 0)
                CameraGroups.Add(new CameraSelectionGroup(server.Name, items));
        }
    }

    private void OnNameTextChanged(object? sender, TextChangedEventArgs e)
    {
        NameErrorLabel.IsVisible = false;
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        SaveButton.IsEnabled = false;

        try
        {
            await SaveAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PROFILES] Saving profile failed: {ex}");
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// An empty name and a name another local profile already has are refused with the page's
    /// message. The ticked cameras are linked in the order the list shows them.
    /// </summary>
    private async Task SaveAsync()
    {
        var name = NameEntry.Text?.Trim() ?? string.Empty;

        if (name.Length == 0 || await _configService.ProfileExistsAsync(name, _profile?.ID))
        {
            NameErrorLabel.IsVisible = true;
            return;
        }

        await _camerasLoaded;

        var profile = _profile ?? new Profile();
        profile.Name = name;

        // Adding fills the ID the camera links need.
        if (_profile is null)
            await _configService.AddProfileAsync(profile);
        else
            await _configService.UpdateProfileAsync(profile);

        var cameras = CameraGroups
            .SelectMany(group => group)
            .Where(item => item.IsSelected)
            .Select(item => item.Camera)
            .ToList();

        profile.CameraCount = cameras.Count;
        // Raises ProfilesChanged, which the Layouts list reloads on.
        await _configService.SaveProfileCamerasAsync(profile.ID, cameras);

        await ClosePageAsync(profile);
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        await ClosePageAsync(null);
    }

    /// <summary>
    /// Completes ShowAsync and pops this page when it is the top modal; a second call while the
    /// pop runs is dropped.
    /// </summary>
    private async Task ClosePageAsync(Profile? result)
    {
        if (_isClosing)
            return;

        _isClosing = true;

        var completionSource = _taskCompletionSource;
        _taskCompletionSource = null;
        completionSource?.TrySetResult(result);

        try
        {
            if (Navigation.ModalStack.Count > 0 &&
                ReferenceEquals(Navigation.ModalStack[^1], this))
            {
                await Navigation.PopModalAsync();
            }
        }
        finally
        {
            _isClosing = false;
        }
    }
}
