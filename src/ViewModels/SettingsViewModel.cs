/*
 * Backs a settings page: it loads stored settings into bindable properties, writes each change
 * back through the configuration service and relabels everything when the app culture changes. The
 * constructor starts InitializeAsync without awaiting it, and _isInitializing stays set while that
 * method copies stored values into properties, so the generated change handlers skip saving during
 * the load. After that, each property change handler starts a fire-and-forget save that reads the
 * current settings object, changes one field and writes it back. The archive seek step and
 * multi-preview mode are bound as localized display strings and mapped back to stored values by
 * list position or by string comparison.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MobileClientV2.Enums;
using MobileClientV2.Models;
using MobileClientV2.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MobileClientV2.ViewModels
{
    public partial class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Services injected through the constructor; the class keeps no other state besides its
        /// own properties and flags.
        /// </summary>
        private readonly IStatusBarService _statusBarService;
        private readonly ServerMonitorService _monitorService;
        private readonly ConfigurationService _configurationService;
        private readonly IScreenAwakeService _screenAwakeService;

        /// <summary>
        /// These are the only stored seek steps, in seconds. A position in this array matches the
        /// position of its label in ArchiveSeekStepOptions, and NormalizeArchiveSeekStep maps any
        /// value not listed here to 10.
        /// </summary>
        private static readonly int[] ArchiveSeekStepValues = [10, 20, 30, 40, 50, 60];

        [ObservableProperty]
        private Color statusBarColor;

        [ObservableProperty]
        private bool isMultiViewLowLatencyEnabled;

        /// <summary>
        /// The display names are fixed and not localized. They must match the strings used in both
        /// switch expressions in InitializeAsync and ChangeLanguageAsync, or a choice falls back to
        /// Russian.
        /// </summary>
        public ObservableCollection<string> Languages { get; } = new()
        {
            "Русский",
            "English",
            "Español",
            "Türkçe"
        };

        /// <summary>
        /// Holds the two preview-mode labels in the current culture. SaveMultiPreviewModeAsync
        /// decides the mode by comparing the selection with the first label, so
        /// UpdateMultiPreviewModes rebuilds this list after a culture change.
        /// </summary>
        public ObservableCollection<string> MultiPreviewModes { get; } = new()
        {
            Localizer.GetString("SettingsViewModel_PreviewMode"),
            Localizer.GetString("SettingsViewModel_MjpegMode")
        };

        /// <summary>
        /// Falls back to a localized placeholder when no path is set. This property has no backing
        /// field, so code that changes the path or the culture raises its change notification
        /// explicitly.
        /// </summary>
        public string MtlsCertificateFileName =>
            string.IsNullOrWhiteSpace(MtlsCertificatePath)
                ? Localizer.GetString("SettingsViewModel_CertificateNotSelectedLabel")
                : Path.GetFileName(MtlsCertificatePath);

        public bool IsMtlsControlsEnabled => IsMtlsEnabled;

        /// <summary>
        /// Dims the certificate controls to 45% opacity while mTLS is off. OnIsMtlsEnabledChanged
        /// raises notifications for this property and IsMtlsControlsEnabled.
        /// </summary>
        public double MtlsControlsOpacity => IsMtlsEnabled ? 1.0 : 0.45;

        /// <summary>
        /// Labels built by UpdateArchiveSeekStepOptions, one per entry of ArchiveSeekStepValues and
        /// in the same order.
        /// </summary>
        public ObservableCollection<string> ArchiveSeekStepOptions { get; } = [];

        /// <summary>
        /// Holds the last applied seek step in seconds. OnSelectedArchiveSeekStepChanged compares
        /// against it to skip saving an unchanged value, and a culture change rebuilds the labels
        /// around it.
        /// </summary>
        private int _archiveSeekStepSeconds = 10;

        /// <summary>
        /// Set while the options list is rebuilt, so the selection changes caused by the rebuild
        /// are not taken as user choices.
        /// </summary>
        private bool _isUpdatingArchiveSeekStepOptions;

        [ObservableProperty]
        private string pageTitle = Localizer.GetString("SettingsViewModel_Title");

        [ObservableProperty]
        private string applicationParameters = Localizer.GetString("SettingsViewModel_ApplicationParameters");

        [ObservableProperty]
        private string languageLabel = Localizer.GetString("SettingsViewModel_SelectLanguage");

        [ObservableProperty]
        private string multiVideoModeLabel = Localizer.GetString("SettingsViewModel_SelectMultiVideoMode");

        [ObservableProperty]
        private string multiViewLabel = Localizer.GetString("SettingsViewModel_MultiView");

        [ObservableProperty]
        private string decodingLabel = Localizer.GetString("SettingsViewModel_Decoding");

        [ObservableProperty]
        private string loadSharedProfilesLabel = Localizer.GetString("SettingsViewModel_LoadSharedProfilesLabel");

        [ObservableProperty]
        private string loadSharedProfilesDescription = Localizer.GetString("SettingsViewModel_LoadSharedProfilesDescription");

        [ObservableProperty]
        private string clientCertificateLabel = Localizer.GetString("SettingsViewModel_ClientCertificateLabel");

        [ObservableProperty]
        private string useClientCertificateLabel = Localizer.GetString("SettingsViewModel_UseClientCertificate");

        [ObservableProperty]
        private string pfxPasswordLabel = Localizer.GetString("SettingsViewModel_PfxPassword");

        [ObservableProperty]
        private string rebootRequiredLabel = Localizer.GetString("SettingsViewModel_RebootRequired");

        [ObservableProperty]
        private string rebootRequiredDescriptionLabel = Localizer.GetString("SettingsViewModel_RebootRequiredDescription");

        [ObservableProperty]
        private string streamInfoOverlayLabel = Localizer.GetString("SettingsViewModel_StreamInfoOverlayLabel");

        [ObservableProperty]
        private string streamInfoOverlayDescription = Localizer.GetString("SettingsViewModel_StreamInfoOverlayDescription");

        [ObservableProperty]
        private string keepScreenOnLabel = Localizer.GetString("SettingsViewModel_KeepScreenOnLabel");

        [ObservableProperty]
        private string keepScreenOnDescription = Localizer.GetString("SettingsViewModel_KeepScreenOnDescription");

        [ObservableProperty]
        private string archiveSeekStepLabel = Localizer.GetString("SettingsViewModel_ArchiveSeekStepLabel");

        [ObservableProperty]
        private string archiveSeekStepDescription = Localizer.GetString("SettingsViewModel_ArchiveSeekStepDescription");

        [ObservableProperty]
        private string multiViewLowLatencyLabel = Localizer.GetString("SettingsViewModel_MultiViewLowLatencyLabel");

        [ObservableProperty]
        private string multiViewLowLatencyDescription = Localizer.GetString("SettingsViewModel_MultiViewLowLatencyDescription");

        /// <summary>
        /// Starts empty because the options list is empty until InitializeAsync fills it.
        /// </summary>
        [ObservableProperty]
        private string selectedArchiveSeekStep = string.Empty;

        [ObservableProperty]
        private string selectedLanguage;

        [ObservableProperty]
        private string selectedMultiPreviewMode;

        [ObservableProperty]
        private bool isMtlsEnabled;

        [ObservableProperty]
        private string mtlsCertificatePath = string.Empty;

        [ObservableProperty]
        private string mtlsCertificatePassword = string.Empty;

        [ObservableProperty]
        private bool isSharedViewProfilesNeedToLoad;

        [ObservableProperty]
        private bool showStreamInfoOverlay = true;

        [ObservableProperty]
        private bool keepScreenOnWhileViewing;

        /// <summary>
        /// _isInitializing suppresses saving in every change handler during InitializeAsync; this
        /// field is not read anywhere in the class.
        /// </summary>
        private bool _isInitializingLanguage;

        private bool _isInitializing;

        /// <summary>
        /// The constructor applies the primary status bar color, subscribes to culture changes and
        /// then starts InitializeAsync without awaiting it, so properties keep their defaults until
        /// the stored settings arrive.
        /// </summary>
        public SettingsViewModel(IStatusBarService statusBarService, ServerMonitorService monitorService, ConfigurationService configurationService, IScreenAwakeService screenAwakeService)
        {
            _statusBarService = statusBarService;
            _monitorService = monitorService;
            _configurationService = configurationService;
            _screenAwakeService = screenAwakeService;

            // The resource must exist and hold a Color, otherwise the cast or the lookup throws
            // here.
            StatusBarColor = (Color)Application.Current.Resources["PrimaryStatusBar"];
            _statusBarService.SetStatusBarColor(StatusBarColor);

            // Reassigning each label raises its change notification, so bound text switches
            // language without rebuilding the page.
            Localizer.CultureChanged += (s, e) =>
            {
                PageTitle = Localizer.GetString("SettingsViewModel_Title");
                ApplicationParameters = Localizer.GetString("SettingsViewModel_ApplicationParameters");
                LanguageLabel = Localizer.GetString("SettingsViewModel_SelectLanguage");
                MultiVideoModeLabel = Localizer.GetString("SettingsViewModel_SelectMultiVideoMode");
                MultiViewLabel = Localizer.GetString("SettingsViewModel_MultiView");
                DecodingLabel = Localizer.GetString("SettingsViewModel_Decoding");
                ClientCertificateLabel = Localizer.GetString("SettingsViewModel_ClientCertificateLabel");
                UseClientCertificateLabel = Localizer.GetString("SettingsViewModel_UseClientCertificate");
                PfxPasswordLabel = Localizer.GetString("SettingsViewModel_PfxPassword");
                RebootRequiredLabel = Localizer.GetString("SettingsViewModel_RebootRequired");
                RebootRequiredDescriptionLabel = Localizer.GetString("SettingsViewModel_RebootRequiredDescription");
                LoadSharedProfilesLabel = Localizer.GetString("SettingsViewModel_LoadSharedProfilesLabel");
                LoadSharedProfilesDescription = Localizer.GetString("SettingsViewModel_LoadSharedProfilesDescription");
                StreamInfoOverlayLabel = Localizer.GetString("SettingsViewModel_StreamInfoOverlayLabel");
                StreamInfoOverlayDescription = Localizer.GetString("SettingsViewModel_StreamInfoOverlayDescription");
                KeepScreenOnLabel = Localizer.GetString("SettingsViewModel_KeepScreenOnLabel");
                KeepScreenOnDescription = Localizer.GetString("SettingsViewModel_KeepScreenOnDescription");
                ArchiveSeekStepLabel = Localizer.GetString("SettingsViewModel_ArchiveSeekStepLabel");
                ArchiveSeekStepDescription = Localizer.GetString("SettingsViewModel_ArchiveSeekStepDescription");
                MultiViewLowLatencyLabel = Localizer.GetString("SettingsViewModel_MultiViewLowLatencyLabel");
                MultiViewLowLatencyDescription = Localizer.GetString("SettingsViewModel_MultiViewLowLatencyDescription");
                // Rebuilds the seek-step labels in the new culture and reselects the stored step,
                // since the old label strings no longer match.
                UpdateArchiveSeekStepOptions(_archiveSeekStepSeconds);
                OnPropertyChanged(nameof(MtlsCertificateFileName));
                // Runs last, after the labels are updated; it rebuilds the preview-mode list on
                // the main thread.
                UpdateMultiPreviewModes();
            };

            // Инициализация состояния из сохранённых настроек
            _ = InitializeAsync();
        }

        /// <summary>
        /// Copies stored settings into the bindable properties. The finally block clears the flag
        /// even if loading throws, so later changes are saved again.
        /// </summary>
        private async Task InitializeAsync()
        {
            // Must be set before the first await so that every assignment below skips its save
            // handler.
            _isInitializing = true;
            try
            {
                var settings = await _configurationService.GetSettingsAsync(false);

                // None, System and any unknown value all show as "Русский", so the picker always
                // has an entry from Languages selected.
                SelectedLanguage = settings.Language switch
                {
                    LanguageTypeEnum.Russian => "Русский",
                    LanguageTypeEnum.None => "Русский",
                    LanguageTypeEnum.System => "Русский",
                    LanguageTypeEnum.English => "English",
                    LanguageTypeEnum.Spanish => "Español",
                    LanguageTypeEnum.Turkish => "Türkçe",
                    _ => "Русский"
                };

                // The label comes from the current culture, so it matches an entry in
                // MultiPreviewModes built under that same culture.
                SelectedMultiPreviewMode = settings.IsPreviewMode
                    ? Localizer.GetString("SettingsViewModel_PreviewMode")
                    : Localizer.GetString("SettingsViewModel_MjpegMode");

                IsMtlsEnabled = settings.IsMtlsEnabled;
                // Null stored values become empty strings, which MtlsCertificateFileName treats as
                // "not selected".
                MtlsCertificatePath = settings.MtlsCertificatePath ?? string.Empty;
                MtlsCertificatePassword = settings.MtlsCertificatePassword ?? string.Empty;

                IsSharedViewProfilesNeedToLoad = settings.IsSharedViewProfilesNeedToLoad;
                ShowStreamInfoOverlay = settings.ShowStreamInfoOverlay;
                KeepScreenOnWhileViewing = settings.KeepScreenOnWhileViewing;
                IsMultiViewLowLatencyEnabled = settings.IsMultiViewLowLatencyEnabled;
                // A stored value of 25, for example, is not in the list and becomes 10, which then
                // selects the label at position 0.
                _archiveSeekStepSeconds = NormalizeArchiveSeekStep(settings.ArchiveSeekStepSeconds);
                UpdateArchiveSeekStepOptions(_archiveSeekStepSeconds);

                // Raised by hand because MtlsCertificateFileName is computed from the path.
                OnPropertyChanged(nameof(MtlsCertificateFileName));
            }
            finally
            {
                _isInitializing = false;
            }
        }

        /// <summary>
        /// Exposed as SwitchStatusBarColorCommand; it sets the color to red and applies it through
        /// the status bar service.
        /// </summary>
        [RelayCommand]
        private void SwitchStatusBarColor()
        {
            StatusBarColor = Colors.Red;
            _statusBarService.SetStatusBarColor(StatusBarColor);
        }

        /// <summary>
        /// Each save method below reads the current settings, changes one field and writes the
        /// whole object back. Two overlapping saves can therefore each write a copy that lacks the
        /// other's change, depending on what GetSettingsAsync returns.
        /// </summary>
        private async Task SaveMultiViewLowLatencySettingAsync(bool value)
        {
            var settings = await _configurationService.GetSettingsAsync(false);
            settings.IsMultiViewLowLatencyEnabled = value;
            await _configurationService.UpdateSettingsAsync(settings);
        }

        /// <summary>
        /// Normalizes again before storing, so only listed step values are ever written.
        /// </summary>
        private async Task SaveArchiveSeekStepAsync(int seconds)
        {
            var settings = await _configurationService.GetSettingsAsync(false);
            settings.ArchiveSeekStepSeconds = NormalizeArchiveSeekStep(seconds);
            await _configurationService.UpdateSettingsAsync(settings);
        }

        /// <summary>
        /// Clears and refills the labels, then selects the label of the given step. Unknown values
        /// fall back to 10 seconds at position 0.
        /// </summary>
        private void UpdateArchiveSeekStepOptions(int selectedSeconds)
        {
            selectedSeconds = NormalizeArchiveSeekStep(selectedSeconds);

            // While this flag is set, OnSelectedArchiveSeekStepChanged ignores every intermediate
            // selection, including the empty value that can appear after Clear.
            _isUpdatingArchiveSeekStepOptions = true;
            try
            {
                ArchiveSeekStepOptions.Clear();

                foreach (int seconds in ArchiveSeekStepValues)
                {
                    ArchiveSeekStepOptions.Add(FormatArchiveSeekStep(seconds));
                }

                int selectedIndex = Array.IndexOf(ArchiveSeekStepValues, selectedSeconds);
                if (selectedIndex < 0)
                {
                    selectedIndex = 0;
                }

                // The selected label is the list element itself, so IndexOf in the change handler
                // finds it at the same position.
                SelectedArchiveSeekStep = ArchiveSeekStepOptions[selectedIndex];
            }
            finally
            {
                _isUpdatingArchiveSeekStepOptions = false;
            }
        }

        /// <summary>
        /// Formats with the app's own culture from Localizer, not the thread culture, using a
        /// format string read from resources that takes the number of seconds.
        /// </summary>
        private static string FormatArchiveSeekStep(int seconds)
        {
            string format = Localizer.GetString("SettingsViewModel_ArchiveSeekStepValue");
            return string.Format(Localizer.GetCultureInfo(), format, seconds);
        }

        private static int NormalizeArchiveSeekStep(int seconds)
        {
            return ArchiveSeekStepValues.Contains(seconds) ? seconds : 10;
        }

        private async Task SaveStreamInfoOverlaySettingsAsync(bool value)
        {
            var settings = await _configurationService.GetSettingsAsync(false);
            settings.ShowStreamInfoOverlay = value;
            await _configurationService.UpdateSettingsAsync(settings);
        }

        /// <summary>
        /// Returns without writing if no settings object is available. The screen-awake service is
        /// refreshed only after the new value is stored.
        /// </summary>
        private async Task SaveKeepScreenOnSettingsAsync(bool value)
        {
            var settings = await _configurationService.GetSettingsAsync(false);
            if (settings == null) return;
            settings.KeepScreenOnWhileViewing = value;
            await _configurationService.UpdateSettingsAsync(settings);

            await _screenAwakeService.RefreshAsync();
        }

        private async Task SaveSharedViewProfilesSettingsAsync(bool value)
        {
            var settings = await _configurationService.GetSettingsAsync(false);
            settings.IsSharedViewProfilesNeedToLoad = value;
            await _configurationService.UpdateSettingsAsync(settings);
        }

        /// <summary>
        /// Unknown display strings map to Russian. The culture is applied before settings are read,
        /// so the UI language changes even when nothing is saved.
        /// </summary>
        private async Task ChangeLanguageAsync(string value)
        {
            var lang = value switch
            {
                "Русский" => LanguageTypeEnum.Russian,
                "English" => LanguageTypeEnum.English,
                "Español" => LanguageTypeEnum.Spanish,
                "Türkçe" => LanguageTypeEnum.Turkish,
                _ => LanguageTypeEnum.Russian,
            };

            Localizer.SetCulture(lang);

            var settings = await _configurationService.GetSettingsAsync(false);
            if (settings == null) return;
            settings.Language = lang;
            await _configurationService.UpdateSettingsAsync(settings);
        }

        /// <summary>
        /// The mode is chosen by comparing against the preview label in the current culture; any
        /// other string, including null, stores MJPEG mode.
        /// </summary>
        private async Task SaveMultiPreviewModeAsync(string value)
        {
            bool isPreviewMode = value == Localizer.GetString("SettingsViewModel_PreviewMode");
            
            var settings = await _configurationService.GetSettingsAsync(false);
            if (settings == null) return;
            
            settings.IsPreviewMode = isPreviewMode;
            await _configurationService.UpdateSettingsAsync(settings);
        }

        /// <summary>
        /// Posts the rebuild to the main thread because the bound collection is changed here. The
        /// selection is re-read from stored settings and defaults to preview mode when there are
        /// none.
        /// </summary>
        private void UpdateMultiPreviewModes()
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                MultiPreviewModes.Clear();
                string previewMode = Localizer.GetString("SettingsViewModel_PreviewMode");
                string mjpegMode = Localizer.GetString("SettingsViewModel_MjpegMode");
                MultiPreviewModes.Add(previewMode);
                MultiPreviewModes.Add(mjpegMode);

                var settings = await _configurationService.GetSettingsAsync(false);
                // _isInitializing is normally false at this point, so this assignment also reaches
                // OnSelectedMultiPreviewModeChanged and writes the same mode back.
                SelectedMultiPreviewMode = (settings?.IsPreviewMode ?? true) ? previewMode : mjpegMode;
            });
        }

        /// <summary>
        /// Writes all three mTLS fields together, so a change to any one of them stores the current
        /// values of the other two as well.
        /// </summary>
        private async Task SaveMtlsSettingsAsync()
        {
            var settings = await _configurationService.GetSettingsAsync(false);
            if (settings == null) return;

            settings.IsMtlsEnabled = IsMtlsEnabled;
            settings.MtlsCertificatePath = MtlsCertificatePath;
            settings.MtlsCertificatePassword = MtlsCertificatePassword ?? string.Empty;
            await _configurationService.UpdateSettingsAsync(settings);
        }

        /// <summary>
        /// Imports a PFX file through CertificateStorageService. An empty or whitespace result
        /// leaves the current path and settings unchanged.
        /// </summary>
        public async Task SelectMtlsCertificateAsync()
        {
            var importedPath = await CertificateStorageService.ImportPfxCertificateAsync();
            if (string.IsNullOrWhiteSpace(importedPath))
            {
                return;
            }

            MtlsCertificatePath = importedPath;
            // Assigning the path has no save handler of its own, so the method saves explicitly
            // after raising the file name notification.
            OnPropertyChanged(nameof(MtlsCertificateFileName));
            await SaveMtlsSettingsAsync();
        }

        partial void OnIsMultiViewLowLatencyEnabledChanged(bool value)
        {
            if (_isInitializing) return;
            _ = SaveMultiViewLowLatencySettingAsync(value);
        }

        /// <summary>
        /// Maps a chosen label back to seconds by its position. Empty values, unknown labels and
        /// selections made during a rebuild are ignored; choosing the third label, for example,
        /// stores 30 seconds.
        /// </summary>
        partial void OnSelectedArchiveSeekStepChanged(string value)
        {
            if (_isInitializing || _isUpdatingArchiveSeekStepOptions || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            var selectedIndex = ArchiveSeekStepOptions.IndexOf(value);
            if (selectedIndex < 0 || selectedIndex >= ArchiveSeekStepValues.Length)
            {
                return;
            }

            int selectedSeconds = ArchiveSeekStepValues[selectedIndex];
            // Prevents a save when the same step is selected again.
            if (_archiveSeekStepSeconds == selectedSeconds)
            {
                return;
            }

            _archiveSeekStepSeconds = selectedSeconds;
            _ = SaveArchiveSeekStepAsync(selectedSeconds);
        }

        /// <summary>
        /// During loading the selection only shows the stored language; after loading each change
        /// applies the culture and stores it.
        /// </summary>
        partial void OnSelectedLanguageChanged(string value)
        {
            if (_isInitializing) return;
            _ = ChangeLanguageAsync(value);
        }

        partial void OnSelectedMultiPreviewModeChanged(string value)
        {
            if (_isInitializing) return;
            _ = SaveMultiPreviewModeAsync(value);
        }

        /// <summary>
        /// The derived notifications are raised before the guard, so the controls' enabled state
        /// and opacity follow the loaded value as well.
        /// </summary>
        partial void OnIsMtlsEnabledChanged(bool value)
        {
            OnPropertyChanged(nameof(IsMtlsControlsEnabled));
            OnPropertyChanged(nameof(MtlsControlsOpacity));

            if (_isInitializing) return;
            _ = SaveMtlsSettingsAsync();
        }

        /// <summary>
        /// Every edit of the password saves all mTLS settings.
        /// </summary>
        partial void OnMtlsCertificatePasswordChanged(string value)
        {
            if (_isInitializing) return;
            _ = SaveMtlsSettingsAsync();
        }

        /// <summary>
        /// Saves the shared view profiles flag whenever the user toggles it after loading finishes.
        /// </summary>
        partial void OnIsSharedViewProfilesNeedToLoadChanged(bool value)
        {
            if (_isInitializing) return;
            _ = SaveSharedViewProfilesSettingsAsync(value);
        }

        /// <summary>
        /// Saves whether the stream info overlay is shown, ignoring the assignment made while
        /// loading.
        /// </summary>
        partial void OnShowStreamInfoOverlayChanged(bool value)
        {
            if (_isInitializing) return;
            _ = SaveStreamInfoOverlaySettingsAsync(value);
        }

        /// <summary>
        /// Stores the keep-screen-on choice, which then refreshes the screen-awake service.
        /// </summary>
        partial void OnKeepScreenOnWhileViewingChanged(bool value)
        {
            if (_isInitializing) return;
            _ = SaveKeepScreenOnSettingsAsync(value);
        }
    }
}
