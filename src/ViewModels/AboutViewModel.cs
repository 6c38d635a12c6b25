/*
 * Backs an About page with localized labels, the app version, contact values and a client ID, plus
 * commands to open the website, start an email, copy the ID and recolor the status bar. The
 * constructor applies the status bar color from app resources and subscribes to culture changes,
 * so the titles are re-read from the localizer. The client ID starts empty and is filled only once
 * LoadClientIDAsync is awaited; until then the copy command does nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MobileClientV2.Services;
using System.Reflection;

namespace MobileClientV2.ViewModels;

public partial class AboutViewModel : ObservableObject
{
    private readonly IStatusBarService _statusBarService;
    private readonly ConfigurationService _configurationService;
    private readonly ServerMonitorService _monitorService;

    // Page Title
    [ObservableProperty] private string pageTitle = Localizer.GetString("AboutViewModel_Title");

    // Titles for UI Elements
    [ObservableProperty] private string aboutAppInfoTitle = Localizer.GetString("AboutViewModel_AboutApplicationInfo");
    [ObservableProperty] private string androidClientTitle = $"{Localizer.GetString("AboutViewModel_AndoidClientTitle")} Mivolor VMS";
    [ObservableProperty] private string versionTitle = Localizer.GetString("AboutViewModel_VersionTitle");
    [ObservableProperty] private string websiteTitle = Localizer.GetString("AboutViewModel_WebsiteTitle");
    [ObservableProperty] private string emailTitle = Localizer.GetString("AboutViewModel_EmailTitle");
    [ObservableProperty] private string clientIDTitle = Localizer.GetString("AboutViewModel_ClientIDTitle");
    [ObservableProperty] private string copyClientIDHint = Localizer.GetString("AboutViewModel_CopyClientIDHint");

    public string VersionValue
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v is not null ? $"{v.Major}.{v.Minor}.{v.Build}" : "N/A";
        }
    }

    public string WebsiteValue => "https://dalnetia.example";
    public string EmailValue => "support@dalnetia.example";
    private string _clientIDValue = string.Empty;
    /// <summary>
    /// Only LoadClientIDAsync sets this, and SetProperty raises a change notification only when the
    /// value actually differs.
    /// </summary>
    public string ClientIDValue { get => _clientIDValue; private set => SetProperty(ref _clientIDValue, value); }
    /// <summary>
    /// The year is computed on each read rather than cached.
    /// </summary>
    public string CopyrightText => $"© {DateTime.Now.Year} DalneTia";

    [ObservableProperty] Color statusBarColor;

    public AboutViewModel(IStatusBarService statusBarService, ConfigurationService configService, ServerMonitorService monitorService)
    {
        _statusBarService = statusBarService;
        _configurationService = configService;
        _monitorService = monitorService;

        // This is a direct cast, so it throws if the resource key is missing or does not hold a
        // Color.
        StatusBarColor = (Color)Application.Current.Resources["PrimaryStatusBar"];
        _statusBarService.SetStatusBarColor(StatusBarColor);

        // Assigning through the generated properties makes each one raise PropertyChanged, so
        // bound labels refresh without reloading the page.
        Localizer.CultureChanged += (s, e) =>
        {
            // Update the titles
            PageTitle = Localizer.GetString("AboutViewModel_Title");
            AndroidClientTitle = $"{Localizer.GetString("AboutViewModel_AndoidClientTitle")} Mivolor VMS";
            VersionTitle = Localizer.GetString("AboutViewModel_VersionTitle");
            WebsiteTitle = Localizer.GetString("AboutViewModel_WebsiteTitle");
            EmailTitle = Localizer.GetString("AboutViewModel_EmailTitle");
            ClientIDTitle = Localizer.GetString("AboutViewModel_ClientIDTitle");
            AboutAppInfoTitle = Localizer.GetString("AboutViewModel_AboutApplicationInfo");
            CopyClientIDHint = Localizer.GetString("AboutViewModel_CopyClientIDHint");
        };
    }

    public async Task LoadClientIDAsync()
    {
        // Callers must await this before copying, because ClientIDValue stays empty until it
        // completes.
        ClientIDValue = await _configurationService.GetClientIDAsync();
    }

    [RelayCommand]
    async Task OpenWebsiteAsync()
    {
        if (string.IsNullOrWhiteSpace(WebsiteValue)) return;
        // Any exception from the launcher is swallowed, so the command ends quietly.
        try
        {
            await Launcher.Default.OpenAsync(WebsiteValue);
        }
        catch { }
    }

    [RelayCommand]
    async Task OpenEmailAsync()
    {
        if (string.IsNullOrWhiteSpace(EmailValue)) return;
        try
        {
            // The mailto scheme hands the address to the device's mail handler rather than a
            // browser.
            var mailto = $"mailto:{EmailValue}";
            await Launcher.Default.OpenAsync(mailto);
        }
        catch { }
    }

    [RelayCommand]
    void SwitchStatusBarColor()
    {
        // This replaces the resource color, and passing it to the service keeps the bar in sync
        // with the property.
        StatusBarColor = Colors.Red;
        _statusBarService.SetStatusBarColor(StatusBarColor);
    }

    [RelayCommand]
    async Task CopyClientIDAsync()
    {
        // This skips both the clipboard write and the toast while the ID is still unloaded.
        if (string.IsNullOrWhiteSpace(ClientIDValue)) return;
        await Clipboard.Default.SetTextAsync(ClientIDValue);
        // The third argument is the toast text size.
        var toast = CommunityToolkit.Maui.Alerts.Toast.Make(
            Localizer.GetString("AboutViewModel_ClientIDCopied"),
            CommunityToolkit.Maui.Core.ToastDuration.Short,
            14);
        await toast.Show();
    }
}
