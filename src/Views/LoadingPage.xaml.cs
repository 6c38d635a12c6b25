/*
 * Shows a startup screen that fades in and then starts the app-data load once per page instance;
 * the view model gets the migration service, the finish callback and the status bar service, so
 * the page only triggers loading.
 */
using MobileClientV2.Enums;
using MobileClientV2.Services;
using MobileClientV2.ViewModels;

namespace MobileClientV2.Views;

public partial class LoadingPage : ContentPage
{
    private readonly Action<StartupSection> _onFinished;
    private readonly DatabaseMigrationService _migrationService;
    /// <summary>
    /// Set before the load is awaited, so a later OnAppearing does not start loading again.
    /// </summary>
    private bool _isLoadingStarted = false;

    public LoadingPage(Action<StartupSection> onFinished, 
                      DatabaseMigrationService migrationService,
                      IStatusBarService statusBarService)
    {
        InitializeComponent();
        
        _onFinished = onFinished;
        _migrationService = migrationService;

        BindingContext = new LoadingViewModel(_migrationService, _onFinished, statusBarService);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Reset to transparent so every appearance fades in over 500 ms.
        Opacity = 0;
        await this.FadeTo(1, 500);

        if (!_isLoadingStarted)
        {
            _isLoadingStarted = true;
            
            // The cast holds only while BindingContext stays the LoadingViewModel set in the
            // constructor.
            var vm = (LoadingViewModel)BindingContext;
            await vm.LoadAppDataAsync();
        }
    }
}
