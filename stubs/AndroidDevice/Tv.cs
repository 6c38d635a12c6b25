// Stands in for the Android TV's native views (with --tv only): the MAUI elements whose native view the app's TV
// code reaches (flyout rows and cards as borders, page focus roots as layouts, scroll views, buttons, lists as RecyclerViews) get
// a plain Android view through a handler as they join the window, inside their nearest parent's view as the MAUI
// tree is; the view's focus is the element's focus, its visibility and enabled state follow the element's. The
// shell's toolbar with its navigation button sits in the activity's window.
using Android.Views;
using AndroidX.RecyclerView.Widget;
using Microsoft.Maui.Handlers;

namespace MobileClientV2.Device;

public sealed partial class Phone
{
    private Android.Widget.ImageButton? _toolbarButton;

    private void StartTv()
    {
        var toolbar = new AndroidX.AppCompat.Widget.Toolbar(_activity);
        toolbar.AddView(_toolbarButton = new Android.Widget.ImageButton(_activity));
        _activity.Window.DecorView.AddView(toolbar);
        Window.DescendantAdded += (_, e) => NativeView(e.Element);
        Window.DescendantRemoved += (_, e) =>
        {
            if (e.Element.Handler?.PlatformView is Android.Views.View { Parent: ViewGroup parent } view)
                parent.RemoveView(view);
        };
    }

    // A focused view that left the screen (its page covered or left, itself hidden) loses the focus, as a detached
    // or hidden Android view does; the toolbar's button keeps it while the shell shows.
    private bool DropFocusOffScreen(List<Element> visible)
    {
        var focused = Android.Views.View.FocusedView;
        if (focused == null || focused == _toolbarButton && Window.Page is Shell && Window.Navigation.ModalStack.Count == 0 ||
            visible.Any(e => e.Handler?.PlatformView == focused))
            return false;
        focused.ClearFocus();
        return true;
    }

    // The native view the element shows in: its own, else its nearest parent's.
    private Android.Views.View? NativeView(Element? element)
    {
        for (; element != null; element = element.Parent)
            if (AttachTvView(element) is { } view)
                return view;
        return null;
    }

    private Android.Views.View? AttachTvView(Element element)
    {
        if (element.Handler != null || element is not VisualElement visual)
            return element.Handler?.PlatformView as Android.Views.View;
        Android.Views.View? view = element switch
        {
            Button => new Android.Widget.Button(_activity),
            CollectionView => new RecyclerView(_activity),
            Border or Layout or ScrollView => new ViewGroup(_activity),
            _ => null
        };
        if (view == null)
            return null;
        (NativeView(element.Parent) as ViewGroup)?.AddView(view);
        void Map(string? property)
        {
            if (property is null or nameof(VisualElement.IsVisible))
                view.Visibility = visual.IsVisible ? ViewStates.Visible : ViewStates.Gone;
            if (property is null or nameof(VisualElement.IsEnabled))
                view.Enabled = visual.IsEnabled;
        }
        Map(null);
        visual.PropertyChanged += (_, e) => Map(e.PropertyName);
        view.FocusChange += (_, e) => ((IView)visual).IsFocused = e.HasFocus;
        IElementHandler handler = element is Button ? new TvButtonHandler(view) : new TvViewHandler(view);
        handler.SetMauiContext(_windowContext);
        visual.Handler = (IViewHandler)handler;
        return view;
    }

    // A button's handler is MAUI's own with a native button, so the mappings the app adds to it run.
    private sealed class TvButtonHandler(Android.Views.View view) : ButtonHandler
    {
        protected override object CreatePlatformView() => view;
    }

    // A scroll view scrolls at once to where it is asked and says it is done.
    private sealed class TvViewHandler(Android.Views.View view) : ViewHandler<IView, Android.Views.View>(new PropertyMapper<IView, IViewHandler>(), Commands)
    {
        private static readonly CommandMapper<IView, IViewHandler> Commands = new()
        {
            [nameof(IScrollView.RequestScrollTo)] = (_, scroll, request) =>
            {
                if (scroll is not IScrollView scrollView || request is not ScrollToRequest to)
                    return;
                (scrollView.HorizontalOffset, scrollView.VerticalOffset) = (to.HorizontalOffset, to.VerticalOffset);
                scrollView.ScrollFinished();
            }
        };

        protected override Android.Views.View CreatePlatformView() => view;
    }
}
