/*
 * Builds the item template for quick interval choices: each item becomes a rounded, bold button
 * that shows the item as its text, passes the item to the view model's SelectQuickIntervalCommand,
 * and reports press and release to the page's handlers.
 */
using Microsoft.Extensions.DependencyInjection;
using MobileClientV2.Controls;
using MobileClientV2.Enums;
using MobileClientV2.Models;
using MobileClientV2.Services;
using MobileClientV2.ViewModels;

namespace MobileClientV2.Views;

public partial class EventsPage : ContentPage
{
    private DataTemplate CreateQuickIntervalTemplate()
    {
        // The factory runs for each item the template renders, so every item gets its own button
        // and handler subscriptions.
        return new DataTemplate(() =>
        {
            var button = new Button
            {
                Padding = new Thickness(13, 8)
            };
            button.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceDark");
            // The button's BindingContext is the item, so the command is read from PageRoot's
            // BindingContext instead.
            button.SetBinding(Button.CommandProperty, new Binding("BindingContext.SelectQuickIntervalCommand", source: PageRoot));
            button.SetBinding(Button.CommandParameterProperty, new Binding("."));
            button.CornerRadius = 15;
            button.FontAttributes = FontAttributes.Bold;
            button.FontSize = 13;
            button.HeightRequest = 38;
            button.MinimumHeightRequest = 38;
            button.Opacity = 1;
            button.Pressed += OnIntervalButtonPressed;
            button.Released += OnIntervalButtonReleased;
            button.SetBinding(Button.TextProperty, new Binding("."));
            button.SetDynamicResource(Button.TextColorProperty, "FontSecondary");
            return button;
        });
    }
}
