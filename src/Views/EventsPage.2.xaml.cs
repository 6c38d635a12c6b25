using MobileClientV2.Models;
using MobileClientV2.ViewModels;
using CommunityToolkit.Maui.Core.Primitives;

namespace MobileClientV2.Views;

public partial class EventsPage : ContentPage
{
    /// <summary>
    /// Takes its view model from App.ServiceProvider when one is registered, otherwise builds a
    /// fresh EventsViewModel so the page still works.
    /// </summary>
    public EventsPage()
    {
        InitializeComponent();
        
        // Set BindingContext to ViewModel for proper data binding (MVVM pattern)
        BindingContext = (App.ServiceProvider?.GetService(typeof(EventsViewModel)) as EventsViewModel) ?? new EventsViewModel();
    }

    /// <summary>
    /// Null whenever BindingContext has been replaced with something other than an EventsViewModel.
    /// </summary>
    public EventsViewModel? ViewModel => BindingContext as EventsViewModel;
}
