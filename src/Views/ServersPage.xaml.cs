/*
 * Adds Android TV remote (D-pad) navigation to a list of server cards, each with edit and delete
 * buttons, plus an Add Server button. As each MAUI element gets its native Android view, the page
 * makes that view focusable, gives it an id and hooks a KeyPress handler. Dictionaries map each
 * native view back to its MAUI element so a key handler can read the bound Server. Up and Down
 * move between cards in the order of the view model's Servers list, Left and Right move along one
 * row, and a select key runs the matching view-model command. The setup methods return early
 * unless the device is Android TV, so no native handlers are attached on other devices.
 */
using MobileClientV2.Models;
using MobileClientV2.ViewModels;

namespace MobileClientV2.Views;

public partial class ServersPage : ContentPage
{
    /// <summary>
    /// Supplies the Servers list, whose order sets Up/Down movement, and the Open, Edit, Delete and
    /// Add commands run on select.
    /// </summary>
    private readonly ServersViewModel _viewModel;
    /// <summary>
    /// Kept so the KeyPress handler can be removed from this exact native view before the root is
    /// hooked again.
    /// </summary>
    private Android.Views.View? _nativePageRoot;
    private Android.Views.View? _nativeAddServerButton;
    /// <summary>
    /// Keyed by native view because Android key handlers receive the native view as sender. Each
    /// registration adds a view only once (ContainsKey guard), and entries are removed on the
    /// element's Unloaded event.
    /// </summary>
    private readonly Dictionary<Android.Views.View, Border> _serverCardViews = [];
    private readonly Dictionary<Android.Views.View, Button> _editButtonViews = [];
    private readonly Dictionary<Android.Views.View, Button> _deleteButtonViews = [];

    public ServersPage(ServersViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        _viewModel = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        if (!IsAndroidTv())
        {
            return;
        }

        // Configuration runs once as soon as the dispatcher allows and again 200 ms later, so
        // native views created after the first pass are still hooked. Running it twice is harmless
        // because each configure method unhooks its previous view first. Only the delayed pass
        // moves focus to the page root.
        Dispatcher.Dispatch(() =>
        {
            ConfigurePageRoot();
            ConfigureAddServerButton();
        });
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(200), () =>
        {
            ConfigurePageRoot();
            ConfigureAddServerButton();
            SetNeutralPageFocus();
        });
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }

    private void OnPageFocusRootHandlerChanged(object? sender, EventArgs e)
    {
        ConfigurePageRoot();
    }

    private void SetNeutralPageFocus()
    {
        // While the shell flyout is open, focus is left where it is.
        if (!IsAndroidTv() || Shell.Current?.FlyoutIsPresented == true)
        {
            return;
        }

        _nativePageRoot?.RequestFocus();
    }

    private void ConfigurePageRoot()
    {
        if (!IsAndroidTv())
        {
            return;
        }

        // Unhooking before the reference is dropped means repeated calls (OnAppearing,
        // HandlerChanged) never leave a native view subscribed twice or a stale view still hooked.
        if (_nativePageRoot is not null)
        {
            _nativePageRoot.KeyPress -= OnPageRootKeyPress;
        }

        _nativePageRoot = null;
        if (PageFocusRoot.Handler?.PlatformView is not Android.Views.View nativeRoot)
        {
            return;
        }

        // FocusableInTouchMode is true here, unlike on the cards, so RequestFocus on the root can
        // succeed in touch mode too. BeforeDescendants lets the root take focus ahead of its
        // children.
        nativeRoot.Focusable = true;
        nativeRoot.FocusableInTouchMode = true;
        nativeRoot.Enabled = true;
        // An id is generated only when the view has none, so an existing id is kept.
        if (nativeRoot.Id == Android.Views.View.NoId)
        {
            nativeRoot.Id = Android.Views.View.GenerateViewId();
        }

        if (nativeRoot is Android.Views.ViewGroup nativeGroup)
        {
            nativeGroup.DescendantFocusability = Android.Views.DescendantFocusability.BeforeDescendants;
        }

        nativeRoot.KeyPress += OnPageRootKeyPress;
        _nativePageRoot = nativeRoot;
    }

    private void OnPageRootKeyPress(object? sender, Android.Views.View.KeyEventArgs e)
    {
        // Android hands the event in marked handled; a key not acted on below is given back, so Back
        // and Android's default focus search still get it.
        e.Handled = false;
        // Only the first down event of a press acts. Key-up and auto-repeat events return with
        // Handled still false.
        if (e.Event?.Action != Android.Views.KeyEventActions.Down || e.Event.RepeatCount > 0)
        {
            return;
        }

        switch (e.KeyCode)
        {
            case Android.Views.Keycode.DpadUp:
            case Android.Views.Keycode.DpadLeft:
                // Handled only when the shell is an AppShell and it reports that a toolbar button
                // took focus; otherwise Android's own focus search runs.
                e.Handled = (Shell.Current as AppShell)?.TryFocusToolbarNavigationButton() == true;
                break;
            case Android.Views.Keycode.DpadDown:
            case Android.Views.Keycode.DpadRight:
                // On an empty list this targets the Add button; otherwise it starts the move to
                // the first card and reports the key as handled.
                e.Handled = TryFocusFirstServerOrAdd();
                break;
        }
    }

    private void OnServerCardHandlerChanged(object? sender, EventArgs e)
    {
        if (!IsAndroidTv())
        {
            return;
        }

        var card = sender as Border;
        // Skips an element with no native view yet, and skips a native view already registered so
        // it is never subscribed twice. If the element moves to a new native view, the old entry
        // stays until Unloaded.
        if (card?.Handler?.PlatformView is not Android.Views.View nativeView || _serverCardViews.ContainsKey(nativeView))
        {
            return;
        }

        nativeView.Focusable = true;
        // With FocusableInTouchMode false, a touch on the card clicks it rather than first taking
        // focus.
        nativeView.FocusableInTouchMode = false;
        nativeView.Clickable = true;
        nativeView.Enabled = true;
        if (nativeView.Id == Android.Views.View.NoId)
        {
            nativeView.Id = Android.Views.View.GenerateViewId();
        }

        if (nativeView is Android.Views.ViewGroup nativeGroup)
        {
            nativeGroup.DescendantFocusability = Android.Views.DescendantFocusability.BeforeDescendants;
        }

#pragma warning disable CA1416
        if (OperatingSystem.IsAndroidVersionAtLeast(26))
        {
            nativeView.DefaultFocusHighlightEnabled = false;
        }
#pragma warning restore CA1416

        nativeView.KeyPress += OnServerCardKeyPress;
        _serverCardViews[nativeView] = card;
    }

    private void OnServerCardUnloaded(object? sender, EventArgs e)
    {
        if (sender is not Border card)
        {
            return;
        }

        // ToArray takes a snapshot because removing from a dictionary while enumerating it throws.
        // Matching by reference on the Border removes every native view ever registered for this
        // card.
        foreach (var item in _serverCardViews.Where(x => ReferenceEquals(x.Value, card)).ToArray())
        {
            item.Key.KeyPress -= OnServerCardKeyPress;
            _serverCardViews.Remove(item.Key);
        }
    }

    private static bool IsSelectKey(Android.Views.Keycode keyCode)
    {
        return keyCode is Android.Views.Keycode.DpadCenter
            or Android.Views.Keycode.Enter
            or Android.Views.Keycode.NumpadEnter
            or Android.Views.Keycode.ButtonA
            or Android.Views.Keycode.Space;
    }

    /// <summary>
    /// The Server comes from the card's BindingContext. A view that is not registered, or not bound
    /// to a Server, returns with the key unhandled.
    /// </summary>
    private void OnServerCardKeyPress(object? sender, Android.Views.View.KeyEventArgs e)
    {
        e.Handled = false;
        if (sender is not Android.Views.View nativeView
            || !_serverCardViews.TryGetValue(nativeView, out var card)
            || card.BindingContext is not Server server)
        {
            return;
        }

        // Up and Down are always consumed and start a focus move whose Task is discarded. Right is
        // consumed only if the same server's edit button takes focus. Left is not handled, so
        // Android's default search gets it.
        if (e.Event?.Action == Android.Views.KeyEventActions.Down && e.Event.RepeatCount == 0)
        {
            switch (e.KeyCode)
            {
                case Android.Views.Keycode.DpadUp:
                    e.Handled = true;
                    _ = FocusPreviousServerOrToolbarAsync(server);
                    return;
                case Android.Views.Keycode.DpadDown:
                    e.Handled = true;
                    _ = FocusNextServerOrAddAsync(server);
                    return;
                case Android.Views.Keycode.DpadRight:
                    e.Handled = TryFocusEditButton(server);
                    return;
            }
        }

        // A select key acts on its up event; its down event is returned unhandled.
        if (e.Event?.Action != Android.Views.KeyEventActions.Up || !IsSelectKey(e.KeyCode))
        {
            return;
        }

        // The command is queued on the main thread and runs after this handler returns, and only
        // if CanExecute allows it for this server.
        e.Handled = true;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (_viewModel.OpenServerCommand.CanExecute(server))
            {
                _viewModel.OpenServerCommand.Execute(server);
            }
        });
    }

    private void OnServerCardFocused(object? sender, FocusEventArgs e)
    {
        if (!IsAndroidTv() || sender is not Border card)
        {
            return;
        }

        // The accent comes from the app resource AccentBlue, with DodgerBlue if it is missing. The
        // stroke uses it at 0.85 alpha and the fill at 0.10 alpha.
        var accent = GetResourceColor("AccentBlue", Colors.DodgerBlue);
        card.Stroke = new SolidColorBrush(WithAlpha(accent, 0.85f));
        card.StrokeThickness = 2;
        card.Background = new SolidColorBrush(WithAlpha(accent, 0.10f));
        card.Scale = 1;
    }

    private void OnServerCardUnfocused(object? sender, FocusEventArgs e)
    {
        if (!IsAndroidTv() || sender is not Border card)
        {
            return;
        }

        card.StrokeThickness = 0;
        // Restores the FlyoutItemBackground color, or transparent when that resource is missing.
        card.Background = new SolidColorBrush(GetResourceColor("FlyoutItemBackground", Colors.Transparent));
        card.Scale = 1;
    }

    private void OnEditButtonHandlerChanged(object? sender, EventArgs e)
    {
        ConfigureActionButton(sender, _editButtonViews, OnEditButtonKeyPress);
    }

    private void OnDeleteButtonHandlerChanged(object? sender, EventArgs e)
    {
        ConfigureActionButton(sender, _deleteButtonViews, OnDeleteButtonKeyPress);
    }

    private void OnEditButtonUnloaded(object? sender, EventArgs e)
    {
        DetachActionButton(sender, _editButtonViews, OnEditButtonKeyPress);
    }

    private void OnDeleteButtonUnloaded(object? sender, EventArgs e)
    {
        DetachActionButton(sender, _deleteButtonViews, OnDeleteButtonKeyPress);
    }

    /// <summary>
    /// Shared by the edit and delete buttons; only the dictionary and key handler differ. Enabled
    /// copies the button's IsEnabled once, when it is registered.
    /// </summary>
    private void ConfigureActionButton(
        object? sender,
        Dictionary<Android.Views.View, Button> collection,
        EventHandler<Android.Views.View.KeyEventArgs> keyHandler)
    {
        if (!IsAndroidTv() || sender is not Button button || button.Handler?.PlatformView is not Android.Views.View nativeView || collection.ContainsKey(nativeView))
        {
            return;
        }

        nativeView.Focusable = true;
        nativeView.FocusableInTouchMode = false;
        nativeView.Clickable = true;
        nativeView.Enabled = button.IsEnabled;
        if (nativeView.Id == Android.Views.View.NoId)
        {
            nativeView.Id = Android.Views.View.GenerateViewId();
        }

#pragma warning disable CA1416
        if (OperatingSystem.IsAndroidVersionAtLeast(26))
        {
            nativeView.DefaultFocusHighlightEnabled = false;
        }
#pragma warning restore CA1416
        nativeView.KeyPress += keyHandler;
        collection[nativeView] = button;
    }

    /// <summary>
    /// Has no Android TV check; off TV the dictionaries stay empty, so nothing matches.
    /// </summary>
    private static void DetachActionButton(
        object? sender,
        Dictionary<Android.Views.View, Button> collection,
        EventHandler<Android.Views.View.KeyEventArgs> keyHandler)
    {
        if (sender is not Button button)
        {
            return;
        }

        foreach (var item in collection.Where(x => ReferenceEquals(x.Value, button)).ToArray())
        {
            item.Key.KeyPress -= keyHandler;
            collection.Remove(item.Key);
        }
    }

    private void OnEditButtonKeyPress(object? sender, Android.Views.View.KeyEventArgs e)
    {
        e.Handled = false;
        if (sender is not Android.Views.View nativeView
            || !_editButtonViews.TryGetValue(nativeView, out var button)
            || button.BindingContext is not Server server)
        {
            return;
        }

        // The select check comes before the down-only filter because it acts on key-up.
        if (e.Event?.Action == Android.Views.KeyEventActions.Up && IsSelectKey(e.KeyCode))
        {
            e.Handled = true;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_viewModel.EditServerCommand.CanExecute(server))
                {
                    _viewModel.EditServerCommand.Execute(server);
                }
            });
            return;
        }

        if (e.Event?.Action != Android.Views.KeyEventActions.Down || e.Event.RepeatCount > 0)
        {
            return;
        }

        // Left returns to the card and Right moves to the delete button. Up and Down leave the row
        // and move to the previous or next server.
        switch (e.KeyCode)
        {
            case Android.Views.Keycode.DpadLeft:
                e.Handled = TryFocusServer(server);
                break;
            case Android.Views.Keycode.DpadRight:
                e.Handled = TryFocusDeleteButton(server);
                break;
            case Android.Views.Keycode.DpadUp:
                e.Handled = true;
                _ = FocusPreviousServerOrToolbarAsync(server);
                break;
            case Android.Views.Keycode.DpadDown:
                e.Handled = true;
                _ = FocusNextServerOrAddAsync(server);
                break;
        }
    }

    private void OnDeleteButtonKeyPress(object? sender, Android.Views.View.KeyEventArgs e)
    {
        e.Handled = false;
        if (sender is not Android.Views.View nativeView
            || !_deleteButtonViews.TryGetValue(nativeView, out var button)
            || button.BindingContext is not Server server)
        {
            return;
        }

        if (e.Event?.Action == Android.Views.KeyEventActions.Up && IsSelectKey(e.KeyCode))
        {
            e.Handled = true;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_viewModel.DeleteServerCommand.CanExecute(server))
                {
                    _viewModel.DeleteServerCommand.Execute(server);
                }
            });
            return;
        }

        if (e.Event?.Action != Android.Views.KeyEventActions.Down || e.Event.RepeatCount > 0)
        {
            return;
        }

        // Delete is the last button in the row, so Right is not handled and Android's default
        // focus search gets it.
        switch (e.KeyCode)
        {
            case Android.Views.Keycode.DpadLeft:
                e.Handled = TryFocusEditButton(server);
                break;
            case Android.Views.Keycode.DpadUp:
                e.Handled = true;
                _ = FocusPreviousServerOrToolbarAsync(server);
                break;
            case Android.Views.Keycode.DpadDown:
                e.Handled = true;
                _ = FocusNextServerOrAddAsync(server);
                break;
        }
    }

    private void OnTvButtonFocused(object? sender, FocusEventArgs e)
    {
        if (!IsAndroidTv() || sender is not Button button)
        {
            return;
        }

        // Marks focus on ordinary TV buttons with a 2-unit accent border and a 4% enlargement;
        // OnTvButtonUnfocused undoes both.
        button.BorderColor = GetResourceColor("AccentBlue", Colors.DodgerBlue);
        button.BorderWidth = 2;
        button.Scale = 1.04;
    }

    private void OnTvButtonUnfocused(object? sender, FocusEventArgs e)
    {
        if (!IsAndroidTv() || sender is not Button button)
        {
            return;
        }

        button.BorderWidth = 0;
        button.Scale = 1;
    }

    private void OnAddServerButtonHandlerChanged(object? sender, EventArgs e)
    {
        ConfigureAddServerButton();
    }

    /// <summary>
    /// Uses the same unhook-then-rehook pattern as ConfigurePageRoot, so calling it often is
    /// harmless.
    /// </summary>
    private void ConfigureAddServerButton()
    {
        if (!IsAndroidTv())
        {
            return;
        }

        if (_nativeAddServerButton is not null)
        {
            _nativeAddServerButton.KeyPress -= OnAddServerButtonKeyPress;
        }

        _nativeAddServerButton = null;
        if (AddServerButton.Handler?.PlatformView is not Android.Views.View nativeButton)
        {
            return;
        }

        nativeButton.Focusable = true;
        nativeButton.FocusableInTouchMode = true;
        nativeButton.Clickable = true;
        nativeButton.Enabled = AddServerButton.IsEnabled;
        if (nativeButton.Id == Android.Views.View.NoId)
        {
            nativeButton.Id = Android.Views.View.GenerateViewId();
        }

#pragma warning disable CA1416
        if (OperatingSystem.IsAndroidVersionAtLeast(26))
        {
            nativeButton.DefaultFocusHighlightEnabled = false;
        }
#pragma warning restore CA1416

        nativeButton.KeyPress += OnAddServerButtonKeyPress;
        _nativeAddServerButton = nativeButton;
    }

    private void OnAddServerButtonKeyPress(object? sender, Android.Views.View.KeyEventArgs e)
    {
        e.Handled = false;
        if (e.Event?.Action == Android.Views.KeyEventActions.Up && IsTvSelectKey(e.KeyCode))
        {
            e.Handled = true;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_viewModel.AddServerCommand.CanExecute(null))
                {
                    _viewModel.AddServerCommand.Execute(null);
                }
            });
            return;
        }

        if (e.Event?.Action != Android.Views.KeyEventActions.Down || e.Event.RepeatCount > 0)
        {
            return;
        }

        switch (e.KeyCode)
        {
            case Android.Views.Keycode.DpadUp:
                e.Handled = true;
                // Up from Add goes to the last server, e.g. with 3 servers to index 2. With no
                // servers it goes to the toolbar. The key counts as handled either way.
                if (_viewModel.Servers.Count > 0)
                {
                    _ = FocusServerByIndexAsync(_viewModel.Servers.Count - 1);
                }
                else
                {
                    (Shell.Current as AppShell)?.TryFocusToolbarNavigationButton();
                }
                break;
            case Android.Views.Keycode.DpadLeft:
                e.Handled = (Shell.Current as AppShell)?.TryFocusToolbarNavigationButton() == true;
                break;
            case Android.Views.Keycode.DpadDown:
            case Android.Views.Keycode.DpadRight:
                e.Handled = true;
                // Down and Right keep focus on the Add button and are consumed, so focus does not
                // leave the bottom of the page.
                _nativeAddServerButton?.RequestFocus();
                break;
        }
    }

    /// <summary>
    /// Accepts the same set of keys as IsSelectKey.
    /// </summary>
    private static bool IsTvSelectKey(Android.Views.Keycode keyCode)
    {
        return keyCode is Android.Views.Keycode.DpadCenter
            or Android.Views.Keycode.Enter
            or Android.Views.Keycode.NumpadEnter
            or Android.Views.Keycode.ButtonA
            or Android.Views.Keycode.Space;
    }

    /// <summary>
    /// Callable from other classes. It refreshes the native hook, then posts the focus request to
    /// the view's message queue so it runs after pending work. The request is dropped if the page
    /// is no longer visible. Returns true once the request is posted, not when focus has actually
    /// moved.
    /// </summary>
    internal bool TryFocusAddServerButton()
    {
        if (!IsAndroidTv())
        {
            return false;
        }

        ConfigureAddServerButton();
        if (_nativeAddServerButton is not { } nativeButton)
        {
            return false;
        }

        nativeButton.Focusable = true;
        nativeButton.FocusableInTouchMode = true;
        nativeButton.Clickable = true;
        nativeButton.Enabled = AddServerButton.IsEnabled;
        nativeButton.Post(() =>
        {
            if (!IsVisible)
            {
                return;
            }

            nativeButton.RequestFocus();
            nativeButton.Invalidate();
        });

        return true;
    }

    private void OnAddServerButtonFocused(object? sender, FocusEventArgs e)
    {
        if (!IsAndroidTv() || sender is not Button button)
        {
            return;
        }

        button.BorderWidth = 2;
        button.Scale = 1.08;
    }

    private void OnAddServerButtonUnfocused(object? sender, FocusEventArgs e)
    {
        if (!IsAndroidTv() || sender is not Button button)
        {
            return;
        }

        button.BorderWidth = 0;
        button.Scale = 1;
    }

    /// <summary>
    /// For a non-empty list this returns true before the move to the first card has finished, and
    /// the move's own result is discarded.
    /// </summary>
    internal bool TryFocusFirstServerOrAdd()
    {
        if (!IsAndroidTv())
        {
            return false;
        }

        if (_viewModel.Servers.Count == 0)
        {
            return TryFocusAddServerButton();
        }

        _ = FocusServerByIndexAsync(0);
        return true;
    }

    private async Task FocusPreviousServerOrToolbarAsync(Server currentServer)
    {
        // IndexOf gives -1 for a server no longer in the list; both -1 and 0 send focus to the
        // toolbar.
        var currentIndex = _viewModel.Servers.IndexOf(currentServer);
        if (currentIndex <= 0)
        {
            (Shell.Current as AppShell)?.TryFocusToolbarNavigationButton();
            return;
        }

        await FocusServerByIndexAsync(currentIndex - 1);
    }

    private async Task FocusNextServerOrAddAsync(Server currentServer)
    {
        var currentIndex = _viewModel.Servers.IndexOf(currentServer);
        // A missing server or the last one sends focus to Add. For example, with 3 servers index 2
        // meets 2 >= 2.
        if (currentIndex < 0 || currentIndex >= _viewModel.Servers.Count - 1)
        {
            TryFocusAddServerButton();
            return;
        }

        await FocusServerByIndexAsync(currentIndex + 1);
    }

    /// <summary>
    /// Tries a registered card first. If none takes focus, it scrolls the list to the server and
    /// retries up to 8 times 70 ms apart (about 560 ms), each on the main thread, so a card created
    /// by the scroll can register through HandlerChanged. Returns false for an out-of-range index
    /// or when every try fails.
    /// </summary>
    private async Task<bool> FocusServerByIndexAsync(int index)
    {
        if (index < 0 || index >= _viewModel.Servers.Count)
        {
            return false;
        }

        var server = _viewModel.Servers[index];
        if (TryFocusServer(server))
        {
            return true;
        }

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            ServersCollectionView.ScrollTo(server, position: ScrollToPosition.MakeVisible);
        });

        for (var attempt = 0; attempt < 8; attempt++)
        {
            await Task.Delay(70);
            var focused = await MainThread.InvokeOnMainThreadAsync(() => TryFocusServer(server));
            if (focused)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Scans the registrations for the first card whose BindingContext is this exact Server object
    /// and returns its RequestFocus result. Returns false when no card for it is registered.
    /// </summary>
    private bool TryFocusServer(Server server)
    {
        foreach (var item in _serverCardViews)
        {
            if (!ReferenceEquals(item.Value.BindingContext, server))
            {
                continue;
            }

            return item.Key.RequestFocus();
        }

        return false;
    }

    /// <summary>
    /// Uses the same scan as TryFocusServer, over edit buttons.
    /// </summary>
    private bool TryFocusEditButton(Server server)
    {
        foreach (var item in _editButtonViews)
        {
            if (!ReferenceEquals(item.Value.BindingContext, server))
            {
                continue;
            }

            return item.Key.RequestFocus();
        }

        return false;
    }

    /// <summary>
    /// Uses the same scan as TryFocusServer, over delete buttons.
    /// </summary>
    private bool TryFocusDeleteButton(Server server)
    {
        foreach (var item in _deleteButtonViews)
        {
            if (!ReferenceEquals(item.Value.BindingContext, server))
            {
                continue;
            }

            return item.Key.RequestFocus();
        }

        return false;
    }

    /// <summary>
    /// Reads only application-level resources. A Color is used as is, and a SolidColorBrush gives
    /// its Color. A missing key or any other type gives the fallback.
    /// </summary>
    private static Color GetResourceColor(string resourceName, Color fallback)
    {
        if (Application.Current?.Resources.TryGetValue(resourceName, out var value) != true)
        {
            return fallback;
        }

        return value switch
        {
            Color color => color,
            SolidColorBrush brush => brush.Color,
            _ => fallback
        };
    }

    /// <summary>
    /// True only on Android devices whose idiom is TV; phones and tablets get no native setup.
    /// </summary>
    private static bool IsAndroidTv()
    {
        return DeviceInfo.Current.Platform == DevicePlatform.Android
            && DeviceInfo.Current.Idiom == DeviceIdiom.TV;
    }

    /// <summary>
    /// Keeps the red, green and blue channels and replaces alpha with the given value, from 0
    /// (clear) to 1 (opaque).
    /// </summary>
    private static Color WithAlpha(Color color, float alpha)
    {
        return new Color(color.Red, color.Green, color.Blue, alpha);
    }
}
