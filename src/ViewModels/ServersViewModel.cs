/*
 * View model for the server list page. It loads stored servers from ConfigurationService, sorts
 * them by name, shows them in an observable collection and passes that collection to the server
 * monitor. Adding and editing open modal pages, and each page's ShowAsync task supplies the
 * result. A non-null result is saved through the configuration service, and then the whole list is
 * reloaded. Deleting asks the user to confirm, deletes the server through the configuration
 * service and removes it from the local list without a reload.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Graphics;
using MobileClientV2.Models;
using MobileClientV2.Services;
using MobileClientV2.Views;
using Application = Microsoft.Maui.Controls.Application;
using Command = Microsoft.Maui.Controls.Command;

namespace MobileClientV2.ViewModels;

public partial class ServersViewModel : ObservableObject
{
    private readonly IStatusBarService _statusBarService;
    private readonly ConfigurationService _configService;
    private readonly HttpApiService _apiService;
    private readonly ServerMonitorService _serverMonitorService;
    private readonly CameraMonitorService _cameraMonitorService;

    /// <summary>
    /// Цвет статус-бара
    /// </summary>
    [ObservableProperty] private Color statusBarColor;

    /// <summary>
    /// Заголовок страницы
    /// </summary>
    [ObservableProperty]
    private string pageTitle = Localizer.GetString("ServersViewModel_Title");

    /// <summary>
    /// Состояние загрузки
    /// </summary>
    [ObservableProperty] private bool isLoading;

    /// <summary>
    /// Список серверов
    /// </summary>
    public ObservableCollection<Server> Servers { get; } = [];

    /// <summary>
    /// Команда загрузки серверов
    /// </summary>
    public System.Windows.Input.ICommand LoadServersCommand { get; }

    /// <summary>
    /// Команда добавления сервера
    /// </summary>
    public IAsyncRelayCommand AddServerCommand { get; }

    /// <summary>
    /// Команда редактирования сервера
    /// </summary>
    public IRelayCommand<Server> EditServerCommand { get; }

    /// <summary>
    /// Команда удаления сервера
    /// </summary>
    public System.Windows.Input.ICommand DeleteServerCommand { get; }

    /// <summary>
    /// Команда открытия сервера
    /// </summary>
    public IRelayCommand<Server> OpenServerCommand { get; }
    private readonly Models.CSPE.ServerHttpClientFactory _httpClientFactory;

    public ServersViewModel(IStatusBarService statusBarService, ConfigurationService configService,
        HttpApiService apiService, ServerMonitorService serverMonitorService, CameraMonitorService cameraMonitorService, Models.CSPE.ServerHttpClientFactory httpClientFactory)
    {
        _statusBarService = statusBarService;
        _configService = configService;
        _apiService = apiService;
        _serverMonitorService = serverMonitorService;
        _cameraMonitorService = cameraMonitorService;
        _httpClientFactory = httpClientFactory;

        // Needs Application.Current to exist and its resources to hold a Color under
        // PrimaryStatusBar. The value is stored in the bound property and also applied to the
        // status bar at once.
        StatusBarColor = (Color)Application.Current!.Resources["PrimaryStatusBar"];
        _statusBarService.SetStatusBarColor(StatusBarColor);

        // The title is read again on every culture change, so it follows the current language.
        Localizer.CultureChanged += (s, e) =>
        {
            PageTitle = Localizer.GetString("ServersViewModel_Title");
        };

        // Load and delete use MAUI Command with async lambdas, so executing them returns before
        // the work ends. Add, edit and open use the toolkit's async relay commands, which run the
        // returned task.
        LoadServersCommand = new Command(async () => await LoadServersAsync());
        AddServerCommand = new AsyncRelayCommand(OpenAddServerPageAsync);
        EditServerCommand = new AsyncRelayCommand<Server>(EditServerAsync);
        DeleteServerCommand = new Command<Server>(async server => await DeleteServerAsync(server));
        OpenServerCommand = new AsyncRelayCommand<Server>(OpenServerAsync);


        // Запускаем загрузку при создании
        LoadServersAsync();
    }

    /// <summary>
    /// The constructor also calls this method without awaiting it. IsLoading is reset in finally
    /// even if loading or monitor setup throws, and the exception still reaches the caller.
    /// </summary>
    public async Task LoadServersAsync()
    {
        try
        {
            IsLoading = true;
            var items = await _configService.GetServersAsync();
            // The list is cleared after the await, so a load that overlaps another does not add
            // the servers twice.
            Servers.Clear();
            // The sort ignores case, so "beta" and "Alpha" are listed as Alpha, beta.
            var sortedItems = items.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase);
            foreach (var s in sortedItems)
                Servers.Add(s);

            // The monitor is given the list and initialized again after every reload, including
            // the reloads after add and edit.
            _serverMonitorService.SetServers(Servers);
            await _serverMonitorService.InitializeAsync();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// A null server is ignored. Errors from saving or from the reload are shown as an alert on the
    /// first window's page instead of being thrown.
    /// </summary>
    public async Task AddServerAsync(Server server)
    {
        if (server == null)
            return;

        try
        {
            await _configService.AddServerAsync(server);

            await LoadServersAsync();
        }
        catch (Exception ex)
        {
            var currentPage = Application.Current!.Windows[0].Page;
            await currentPage!.DisplayAlert(Localizer.GetString("Common_Error"),
                $"{Localizer.GetString("ServersViewModel_CannotSaveServer")} {ex.Message}", Localizer.GetString("Common_Ok"));
        }
    }

    private async Task OpenAddServerPageAsync()
    {
        var page = new AddServerPage(_configService, _apiService);
        // The result task is taken before the modal is pushed and awaited after the push. A null
        // result means there is nothing to add.
        var resultTask = page.ShowAsync();
        await Shell.Current.Navigation.PushModalAsync(page);
        var server = await resultTask;

        if (server != null)
        {
            await AddServerAsync(server);
        }
    }

    private async Task OpenServerAsync(Server server)
    {
        if (server == null)
            return;

        // The cameras page gets the same service instances and client factory that this view model
        // holds.
        var page = new CamerasPage(server, _statusBarService, _serverMonitorService, _cameraMonitorService, _configService, _apiService, _httpClientFactory);
        await Shell.Current.Navigation.PushAsync(page);
    }

    private async Task EditServerAsync(Server server)
    {
        if (server == null)
            return;

        // This follows the same ShowAsync-then-push pattern as adding. Errors from
        // UpdateServerAsync are not caught here and go to the command.
        var page = new EditServerPage(_configService, _apiService, server);
        var resultTask = page.ShowAsync();
        await Shell.Current.Navigation.PushModalAsync(page);
        var updatedServer = await resultTask;

        if (updatedServer is null) return;

        await _configService.UpdateServerAsync(updatedServer);
        await LoadServersAsync();
    }

    private async Task DeleteServerAsync(Server server)
    {
        if (server == null)
            return;

        // If there is no current page, nothing is deleted and no prompt is shown.
        var currentPage = Application.Current?.Windows[0].Page;
        if (currentPage == null)
            return;

        var confirm =
            await currentPage.DisplayAlert(Localizer.GetString("Common_Warning"), $"{Localizer.GetString("ServersViewModel_DeleteConfirm")} {server.Name}?", Localizer.GetString("Common_Yes"), Localizer.GetString("Common_No"));
        if (!confirm) return;

        try
        {
            // The item is removed locally only after the stored delete succeeds, so a failure
            // leaves the list unchanged.
            await _configService.DeleteServerAsync(server);
            Servers.Remove(server);
        }
        catch (Exception ex)
        {
            // The localized text is used as a format template, and the exception message fills its
            // first placeholder.
            await currentPage.DisplayAlert(Localizer.GetString("Common_Error"), string.Format(Localizer.GetString("ServersViewModel_CannotDeleteServer"), ex.Message), Localizer.GetString("Common_Ok"));
        }
    }
}
