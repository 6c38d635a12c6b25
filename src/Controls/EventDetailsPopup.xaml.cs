/*
 * Displays an event by binding it and revealing the view; a close tap hides it and clears the
 * binding, while background taps are deliberately ignored.
 */
using System;
using Microsoft.Maui.Controls;
using MobileClientV2.Models;

namespace MobileClientV2.Controls;

public partial class EventDetailsPopup : ContentView
{
    public EventDetailsPopup()
    {
        InitializeComponent();
    }

    public void Show(Event eventItem)
    {
        // Bound before revealing, so the view appears already holding this event.
        BindingContext = eventItem;
        IsVisible = true;
    }

    private void OnCloseTapped(object sender, EventArgs e)
    {
        IsVisible = false;
        BindingContext = null;
    }

    private void OnBackgroundTapped(object sender, EventArgs e)
    {
        // Swallow taps to avoid closing accidentally behind the panel.
    }
}
