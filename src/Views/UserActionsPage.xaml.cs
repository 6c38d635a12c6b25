using MobileClientV2.ViewModels;

namespace MobileClientV2.Views;

public partial class UserActionsPage : ContentPage
{
    private readonly UserActionsViewModel _viewModel;

    public UserActionsPage(UserActionsViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
    }

    /// <summary>
    /// The page is kept between visits, so the list is fetched again each time it is shown; a
    /// load already running is not repeated.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        _viewModel.LoadUserActionsCommand.Execute(null);
    }
}
