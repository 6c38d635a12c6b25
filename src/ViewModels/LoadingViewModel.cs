/*
 * Drives the startup screen: it runs database migrations, settles the UI language, and chooses the
 * first section to show. Once LoadAppDataAsync finishes, it reports that choice through the
 * callback it was given. It also shows a localized status text and keeps a culture-change handler
 * attached only until startup finishes.
 */
using Microsoft.Extensions.DependencyInjection;
using MobileClientV2.Enums;
using MobileClientV2.Services;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MobileClientV2.ViewModels
{
    public class LoadingViewModel : INotifyPropertyChanged
    {
        private string _statusText = string.Empty;
        private readonly DatabaseMigrationService _migrationService;
        private readonly Action<StartupSection> _onFinished;
        private readonly IStatusBarService _statusBarService;
        /// <summary>
        /// Kept in a field so the same delegate can be unsubscribed when loading finishes.
        /// </summary>
        private readonly EventHandler _cultureChanged;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string StatusText
        {
            get => _statusText;
            set
            {
                // PropertyChanged is raised only when the text actually changes.
                if (_statusText != value)
                {
                    _statusText = value;
                    OnPropertyChanged();
                }
            }
        }

        public string CopyrightText => $"© {DateTime.Now.Year} Example Software";

        public LoadingViewModel(
            DatabaseMigrationService migrationService,
            Action<StartupSection> onFinished,
            IStatusBarService statusBarService)
        {
            _migrationService = migrationService;
            _onFinished = onFinished;
            _statusBarService = statusBarService;

            var color = (Color)Application.Current!.Resources["PrimaryStatusBar"];
            _statusBarService.SetStatusBarColor(color);

            Localizer.CultureChanged += _cultureChanged = (_, _) =>
            {
                StatusText = Localizer.GetString("LoadingViewModel_Loading");
            };
        }

        public async Task LoadAppDataAsync()
        {
            await _migrationService.MigrateAsync();
            // The culture is set before the first GetString call, so the status texts appear in
            // the stored or resolved language.
            await InitializeCultureAsync();

            StatusText = Localizer.GetString("LoadingViewModel_UpdatingDatabase");

            var configService = IPlatformApplication.Current!
                .Services.GetRequiredService<ConfigurationService>();

            var servers = await configService.GetServersAsync();

            // An example: one or more saved servers opens Cameras, while zero servers or a null
            // list opens Servers.
            var startupSection = servers != null && servers.Count > 0
                ? StartupSection.Cameras
                : StartupSection.Servers;

            StatusText = Localizer.GetString("LoadingViewModel_Finished");
            // The handler is detached before control passes on, so a later language switch does
            // not update this screen.
            Localizer.CultureChanged -= _cultureChanged;

            _onFinished(startupSection);
        }

        private async Task InitializeCultureAsync()
        {
            var configService = IPlatformApplication.Current!
                .Services.GetRequiredService<ConfigurationService>();

            var settings = await configService.GetSettingsAsync(forceReload: false);

            var lang = settings.Language;
            // System and None both resolve to a supported system language. The resolved value is
            // saved, so later starts read a concrete language and skip this step.
            if (lang == LanguageTypeEnum.System || lang == LanguageTypeEnum.None)
            {
                lang = Localizer.GetSupportedSystemLanguage();
            }

            if (settings.Language != lang)
            {
                settings.Language = lang;
                await configService.UpdateSettingsAsync(settings);
            }

            Localizer.SetCulture(lang);
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
