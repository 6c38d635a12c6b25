/*
 * Gives EventsPage's private nested PageState class a public parameterless constructor that does
 * nothing.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.VisualBasic;

namespace MobileClientV2.Views;

public partial class EventsPage : ContentPage
{
    private sealed partial class PageState {
        public PageState() {
        }
    }
}
