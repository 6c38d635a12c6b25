/*
 * Gives the page typed access to its binding context as an events view model.
 */
using MobileClientV2.Models;
using MobileClientV2.ViewModels;

namespace MobileClientV2.Views;

public partial class EventsPage : ContentPage
{
    /// <summary>
    /// Null when the context is unset or another type.
    /// </summary>
    public EventsViewModel? ViewModel => BindingContext as EventsViewModel;
}
