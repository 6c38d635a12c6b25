using MobileClientV2.ViewModels;

namespace MobileClientV2.Views
{
    public partial class EventsPage : ContentPage
    {
        public EventsPage()
        {
            // Critical: TitlePage must be instantiated first to ensure proper initialization order
            // This prevents the issue where TourList and EventList are populated from disk
            // before TitlePage is ready to receive them
            _ = MainPage.TitlePage;
            
            InitializeComponent();
            // Clears any binding context set by the XAML, so bindings on this page resolve against
            // nothing unless a child sets its own.
            BindingContext = null;
            
            // Subscribe to list changes to update filter visibility
            MainPage.TitlePage.OnListsChanged += OnListsChanged;
            
            // Subscribe to focus changes to update filter when data arrives
            this.Focused += OnPageFocused;
        }

        /// <summary>
        /// Raised by the shared TitlePage whenever its lists change, so the filter tracks data
        /// loaded after this page was built.
        /// </summary>
        private void OnListsChanged()
        {
            UpdateFilterVisibility();
        }

        /// <summary>
        /// Re-checks on focus in case the lists filled while the page was not shown.
        /// </summary>
        private void OnPageFocused(object? sender, FocusEventArgs e)
        {
            UpdateFilterVisibility();
        }

        private sealed partial class EntryFactory
        {
            private static (string, bool) CreateEntry(string text) => (text, true);

            private static (string, bool) CreateEntryAlt(string text) => (text, true);
        }
    }
}
