/*
 * Hosts the app's single window, which first shows a loading page built from services resolved out
 * of the platform container. Once loading reports a chosen start section, the window's page is
 * swapped for the shell. Sleep and resume are relayed through static events, so other code can
 * react without holding the App instance.
 */
using MobileClientV2.Enums;
using MobileClientV2.Services;
using MobileClientV2.Views;

namespace MobileClientV2;

public partial class App : Application
{
    private Window? mainWindow;

    public static event Action? AppSleep;
    public static event Action? AppResume;

    public App()
    {
        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var dbMigrationService = IPlatformApplication.Current!.Services.GetRequiredService<DatabaseMigrationService>();
        var statusBarService = IPlatformApplication.Current!.Services.GetRequiredService<IStatusBarService>();

        // The loading page receives OnLoadingFinished as its callback. Keeping the window in a
        // field lets that callback replace its page later.
        mainWindow = new Window(new LoadingPage(OnLoadingFinished, dbMigrationService, statusBarService));

        return mainWindow;
    }

    /// <summary>
    /// Called when LoadingPage finished startup and user selected target start page.
    /// Replace the loading window content with the App Shell.
    /// </summary>
    private void OnLoadingFinished(StartupSection startupSection)
    {
        // Guards against the callback arriving before CreateWindow has stored a window.
        if (mainWindow is null)
            return;

        mainWindow.Page = new AppShell(startupSection);
    }

    protected override void OnSleep()
    {
        base.OnSleep();
        AppSleep?.Invoke();
    }

    protected override void OnResume()
    {
        base.OnResume();
        AppResume?.Invoke();
    }

    /// <summary>
    /// Ensures database migration is applied, then loads settings and sets culture.
    /// </summary>
    private async Task InitializeCultureAsync()
    {
        var dbMigrationService = IPlatformApplication.Current!.Services.GetRequiredService<DatabaseMigrationService>();
        await dbMigrationService.MigrateAsync();

        var configService = IPlatformApplication.Current!.Services.GetRequiredService<ConfigurationService>();
        var settings = await configService.GetSettingsAsync(false);
        // When no settings are returned, Russian is used before the culture is applied.
        var language = settings?.Language ?? MobileClientV2.Enums.LanguageTypeEnum.Russian;
        Localizer.SetCulture(language);
    }
}
