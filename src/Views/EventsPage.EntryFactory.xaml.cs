/*
 * Two helpers that pair the given text with true and return identical results.
 */
using MobileClientV2.ViewModels;

namespace MobileClientV2.Views
{
    public partial class EventsPage : ContentPage
    {
        private sealed partial class EntryFactory
        {
            private static (string, bool) CreateEntry(string text) => (text, true);

            private static (string, bool) CreateEntryAlt(string text) => (text, true);
        }
    }
}
