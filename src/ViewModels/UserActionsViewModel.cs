/*
 * View model for a page that lists user actions gathered from every available configured server
 * and lets the user run one of them. LoadUserActionsAsync queries the available servers
 * concurrently, drops disabled actions and fills UserActions; ExecuteUserActionAsync looks up the
 * action's server by id, runs the action and shows a success or error alert. IsLoading and IsBusy
 * each block re-entry of their own operation. The constructor also sets the status bar color from
 * app resources and keeps the page title in step with culture changes.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using MobileClientV2.Models;
using MobileClientV2.Services;

namespace MobileClientV2.ViewModels;

public partial class UserActionsViewModel : ObservableObject
{
    private readonly IStatusBarService _statusBarService;
    private readonly ConfigurationService _configService;
    private readonly HttpApiService _apiService;
    private readonly ServerMonitorService _monitorService;

    public ObservableCollection<UserAction> UserActions { get; } = new();

    [ObservableProperty]
    Color statusBarColor;

    [ObservableProperty]
    private string pageTitle = Localizer.GetString("UserActionsViewModel_Title");

    /// <summary>
    /// Starts the first load without awaiting it, so the constructor returns while the list is
    /// still filling.
    /// </summary>
    public UserActionsViewModel(
        IStatusBarService statusBarService,
        ConfigurationService configService,
        HttpApiService apiService,
        ServerMonitorService monitorService)
    {
        _statusBarService = statusBarService;
        _configService = configService;
        _apiService = apiService;
        _monitorService = monitorService;

        // Requires a PrimaryStatusBar entry in the application resources; the cast fails if it is
        // missing or not a Color.
        StatusBarColor = (Color)Application.Current.Resources["PrimaryStatusBar"];
        _statusBarService.SetStatusBarColor(StatusBarColor);

        // The title is re-read from Localizer on every culture change, so bindings pick up the new
        // language.
        Localizer.CultureChanged += (_, __) => { PageTitle = Localizer.GetString("UserActionsViewModel_Title"); };
        LoadUserActionsCommand = new Command(async () => await LoadUserActionsAsync());
        LaunchUserActionCommand = new AsyncRelayCommand<UserAction>(ExecuteUserActionAsync);

        _ = LoadUserActionsAsync();
    }

    [RelayCommand]
    private void SwitchStatusBarColor()
    {
        StatusBarColor = Colors.Red;
        _statusBarService.SetStatusBarColor(StatusBarColor);
    }

    public ICommand LoadUserActionsCommand { get; }

    public IRelayCommand<UserAction> LaunchUserActionCommand { get; }

    [ObservableProperty]
    bool isLoading = false;

    [ObservableProperty]
    bool isBusy = false;

    public async Task LoadUserActionsAsync()
    {
        // A second call while one is running returns at once rather than waiting for the first.
        if (IsLoading)
            return;

        try
        {
            IsLoading = true;

            // The list is cleared before fetching, so it stays empty when no servers are
            // configured or every request fails.
            UserActions.Clear();

            var servers = await _configService.GetServersAsync();
            if (servers == null || servers.Count == 0)
                return;

            var availableServers = servers
                .Where(x => x != null && x.IsAvailable)
                .ToList();

            // One request per available server runs concurrently; a failing server yields an empty
            // list, so its error does not cancel the others.
            var tasks = availableServers.Select(async server =>
            {
                try
                {
                    var actions = await _apiService.GetUserActionsAsync(server);
                    return actions?
                        .Where(x => !x.IsDisabled)
                        .ToList() ?? new List<UserAction>();
                }
                catch
                {
                    return new List<UserAction>();
                }
            });

            var results = await Task.WhenAll(tasks);

            // Actions are added in the order of availableServers, because Task.WhenAll keeps input
            // order rather than completion order.
            foreach (var actions in results)
            {
                foreach (var action in actions)
                    UserActions.Add(action);
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task ExecuteUserActionAsync(UserAction action)
    {
        // Null actions and taps while another action is running are ignored.
        if (action == null || IsBusy)
            return;

        try
        {
            IsBusy = true;

            var server = await _configService.GetServerAsync(action.ServerID);
            // An unknown server id ends the call silently, with no alert.
            if (server == null)
                return;

            var ok = await _apiService.ExecuteUserActionAsync(server, action);
            if (!ok)
            {
                await Shell.Current.DisplayAlert(Localizer.GetString("Common_Error"), Localizer.GetString("UserActionsViewModel_NotCompleted"), Localizer.GetString("Common_Ok"));
                return;
            }

            await Shell.Current.DisplayAlert(Localizer.GetString("Common_Success"), Localizer.GetString("UserActionsViewModel_Completed"), Localizer.GetString("Common_Ok"));
        }
        finally
        {
            IsBusy = false;
        }
    }
}
