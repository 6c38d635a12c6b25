/*
 * Makes the profile list on this page navigable with a TV remote's D-pad. On Android TV it takes
 * the native views behind the page root, each profile card, each card's edit and delete buttons,
 * and the add button. It makes them focusable, hooks their KeyPress and FocusChange events, and
 * routes arrow keys between cards, buttons, the add button and the shell's toolbar. Three
 * dictionaries map native views back to their MAUI elements, so key and focus handlers can reach
 * the bound Profile. They are rebuilt as handlers, bindings and loads arrive, and cleared when the
 * page loses its handler. Select keys run view-model commands behind one shared busy flag, and
 * focus visuals are drawn by hand.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Android.OS;
using Android.Views;
using MobileClientV2.Models;
using MobileClientV2.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using View = Android.Views.View;

namespace MobileClientV2.Views;

public partial class LayoutsPage : ContentPage
{
    /// <summary>
    /// Source of the Profiles collection whose order drives up/down navigation, and of the open,
    /// add, edit, delete and load commands.
    /// </summary>
    private readonly LayoutsViewModel _viewModel;
    /// <summary>
    /// True from OnAppearing until OnDisappearing; deferred focus work checks it so a page that has
    /// left does not pull focus back.
    /// </summary>
    private bool _isPageVisible;
    /// <summary>
    /// One guard shared by all four Execute*Async methods: while any TV-triggered command is
    /// awaiting, select presses on every control are ignored.
    /// </summary>
    private bool _isTvCommandExecuting;

    // Nativt fokusmål for sidetoppen. Dette gjør at piltast opp fra sidegruppa
    // kan aktivere toolbarmenyen.
    private View? _nativePageRoot;
    /// <summary>
    /// The add button's native view as last wired; replaced on each ConfigureAddProfileButton call
    /// and null when no platform view exists yet.
    /// </summary>
    private View? _nativeAddProfileButton;

    /// <summary>
    /// Keyed by native view because Android key and focus events deliver the native view as sender.
    /// ConfigureProfileCard keeps at most one entry per native view and per Border.
    /// </summary>
    private readonly Dictionary<View, Border> _profileCardViews = new();
    /// <summary>
    /// Same mapping for edit buttons; edit and delete buttons share OnActionButtonFocusChanged but
    /// have separate key handlers.
    /// </summary>
    private readonly Dictionary<View, Button> _editButtonViews = new();
    private readonly Dictionary<View, Button> _deleteButtonViews = new();

    /// <summary>
    /// The CollectionChanged subscription made here is removed in OnHandlerChanging once the page's
    /// handler goes away.
    /// </summary>
    public LayoutsPage(LayoutsViewModel viewModel)
    {
        InitializeComponent();

        BindingContext = _viewModel = viewModel;
        _viewModel.Profiles.CollectionChanged += OnProfilesCollectionChanged;
    }

    /// <summary>
    /// async void because it overrides a lifecycle method; the TV wiring below runs only after the
    /// awaited profile load finishes.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Set before the load so OnProfilesCollectionChanged can already act on changes the load
        // makes.
        _isPageVisible = true;
        await _viewModel.LoadProfilesCommand.ExecuteAsync(null);

        if (!IsAndroidTv())
            return;

        // First pass wires whatever platform views already exist; each method returns quietly when
        // Handler or PlatformView is still null.
        ConfigurePageRoot();
        ConfigureAddProfileButton();

        // A short pause lets pending platform views be created, so the second pass can wire views
        // that the first pass missed.
        await Task.Delay(120);

        ConfigurePageRoot();
        ConfigureAddProfileButton();

        // Dette sikrer at overgang fra flyout til Layout starter i en nøytral
        // pagegroup.
        SetNeutralPageFocus();
    }

    protected override void OnDisappearing()
    {
        _isPageVisible = false;
        base.OnDisappearing();
    }

    /// <summary>
    /// Runs after adds, removes or reorders. On TV and while the page is visible, it waits 100 ms
    /// so the collection view can create or recycle item views, then makes sure focus is still
    /// somewhere sensible.
    /// </summary>
    private void OnProfilesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (!IsAndroidTv() || !_isPageVisible)
            return;

        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(100), () =>
        {
            // Nye profilkort kobles til via HandlerChanged; legg-til-knappen
            // konfigureres på nytt her.
            ConfigureAddProfileButton();

            // True when any tracked native view on this page holds focus: a card, an edit or
            // delete button, the add button or the page root.
            var hasFocus =
                _profileCardViews.Keys.Any(view => view.HasFocus)
                || _editButtonViews.Keys.Any(view => view.HasFocus)
                || _deleteButtonViews.Keys.Any(view => view.HasFocus)
                || (_nativeAddProfileButton?.HasFocus ?? false)
                || (_nativePageRoot?.HasFocus ?? false);

            // Toolbarmenyens egen native-view staar utenfor layoutsidens egen fokusstamme.
            // Uten denne sjekken vil auto-recovery flytte fokus vekk fra toolbaren.
            var nativeNavigationFocused =
                (Shell.Current as AppShell)?.HasToolbarNavigationFocus() ?? false;

            // Focus is moved only when it has been lost entirely, so a user already on a card, a
            // button or the toolbar is left alone.
            if (!hasFocus && !nativeNavigationFocused)
            {
                // Finnes ikke noen aktiv profilview, plasseres fokus i page-gruppa.
                SetNeutralPageFocus();
            }
        });
    }

    /// <summary>
    /// Re-run when PageFocusRoot gets a new platform view, because the previous native root no
    /// longer represents it.
    /// </summary>
    private void OnPageFocusRootHandlerChanged(object? sender, EventArgs e)
    {
        // Pageroot må ikke bare ha Focusable=true, men også være Enabled
        // og ta fokus før etterkommerne.
        ConfigurePageRoot();
    }

    /// <summary>
    /// Safe to call repeatedly: the old root's key handler is removed first, so repeated calls
    /// never stack handlers. It leaves _nativePageRoot null when no platform view exists yet.
    /// </summary>
    private void ConfigurePageRoot()
    {
        if (!IsAndroidTv())
            return;

        if (_nativePageRoot is not null)
        {
            _nativePageRoot.KeyPress -= OnPageRootKeyPress;
        }

        _nativePageRoot = null;

        if (PageFocusRoot.Handler?.PlatformView is not View nativeRoot)
            return;

        nativeRoot.Focusable = true;
        nativeRoot.FocusableInTouchMode = true;
        nativeRoot.Enabled = true;

        // View.NoId means the view has no id; a generated id gives it a distinct one before it is
        // used as a focus target.
        if (nativeRoot.Id == View.NoId)
        {
            nativeRoot.Id = View.GenerateViewId();
        }

        if (nativeRoot is ViewGroup rootGroup)
        {
            // BeforeDescendants gjør at pageroot alltid kommer først når fokus går opp mot sidegruppa.
            rootGroup.DescendantFocusability = global::Android.Views.DescendantFocusability.BeforeDescendants;
        }

        // DefaultFocusHighlightEnabled exists only from API 26 (Oreo), so the call is guarded by
        // SDK version.
        if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
        {
            nativeRoot.DefaultFocusHighlightEnabled = false;
        }

        // Subscribed after all properties are set, and stored only once wiring is complete.
        nativeRoot.KeyPress += OnPageRootKeyPress;

        _nativePageRoot = nativeRoot;
    }

    /// <summary>
    /// Acts only on the first key-down of a press; repeats, key-ups and other keys stay unhandled
    /// so Android processes them as usual. Up and Left go to the toolbar; Down and Right go to the
    /// first profile, or to the add button when the list is empty.
    /// </summary>
    private void OnPageRootKeyPress(object? sender, View.KeyEventArgs e)
    {
        // Reset first so every early return leaves the event to Android's default handling.
        e.Handled = false;
        if (e.Event is null || e.Event.Action != global::Android.Views.KeyEventActions.Down || e.Event.RepeatCount > 0)
            return;

        switch (e.KeyCode)
        {
            case global::Android.Views.Keycode.DpadUp:
            case global::Android.Views.Keycode.DpadLeft:
                e.Handled = true;
                (Shell.Current as AppShell)?.TryFocusToolbarNavigationButton();
                break;

            case global::Android.Views.Keycode.DpadDown:
            case global::Android.Views.Keycode.DpadRight:
                e.Handled = true;
                TryFocusFirstProfileOrAdd();
                break;
        }
    }

    /// <summary>
    /// Puts focus on the page root instead of on a card, so the first Up goes straight to the
    /// toolbar. It does nothing off TV, while the page is hidden, or while the flyout is open.
    /// </summary>
    private void SetNeutralPageFocus()
    {
        if (!IsAndroidTv() || !_isPageVisible)
            return;

        // Flyout skal ikke overstyres mens den er åpen.
        if (Shell.Current?.FlyoutIsPresented ?? false)
            return;

        // Ved første inngang til Layout skal det korteste Up være: Layout-sidegruppa
        // -> toolbarmenyen.
        ConfigurePageRoot();
        // ConfigurePageRoot just ran, so this targets the current platform view; when there is
        // none, both calls are skipped by the null-conditional.
        _nativePageRoot?.RequestFocus();
        _nativePageRoot?.Invalidate();
    }

    /// <summary>
    /// Loaded, HandlerChanged and BindingContextChanged all funnel into ConfigureProfileCard. That
    /// method is idempotent, so whichever event fires last, once both a native view and a Profile
    /// context exist, completes the wiring.
    /// </summary>
    private void OnProfileCardLoaded(object? sender, EventArgs e)
    {
        if (sender is Border card)
        {
            ConfigureProfileCard(card);
        }
    }

    private void OnProfileCardHandlerChanged(object? sender, EventArgs e)
    {
        if (sender is Border card)
        {
            ConfigureProfileCard(card);
        }
    }

    private void OnProfileCardBindingContextChanged(object? sender, EventArgs e)
    {
        if (sender is Border card)
        {
            ConfigureProfileCard(card);
        }
    }

    /// <summary>
    /// Removes the card's mapping and native handlers, so a recycled or discarded view no longer
    /// routes keys for this card.
    /// </summary>
    private void OnProfileCardUnloaded(object? sender, EventArgs e)
    {
        if (sender is Border card)
        {
            DetachProfileCard(card);
        }
    }

    /// <summary>
    /// Wires one card for D-pad use. It needs a Profile binding context and an existing platform
    /// view, otherwise it returns and waits for a later event.
    /// </summary>
    private void ConfigureProfileCard(Border card)
    {
        if (!IsAndroidTv())
            return;

        // During recycling the context can be unset or not yet a Profile; wiring is deferred until
        // one arrives.
        if (card.BindingContext is not Profile)
            return;

        if (card.Handler?.PlatformView is not View nativeCard)
            return;

        // RecyclerView kan resirkulere native-viewene. Fjern gamle mappings for
        // samme native view før den gis ny profil, ellers kan fokus og navigasjon
        // bruke feil BindingContext etter sortering eller add/delete.
        foreach (var pair in _profileCardViews
            .Where(pair => ReferenceEquals(pair.Key, nativeCard) || ReferenceEquals(pair.Value, card))
            .ToArray())
        {
            // The matches were copied with ToArray, so removing entries here does not disturb
            // enumeration of the dictionary.
            pair.Key.KeyPress -= OnProfileCardKeyPress;
            pair.Key.FocusChange -= OnProfileCardFocusChanged;
            _profileCardViews.Remove(pair.Key);
        }

        // Removing from the current view as well covers a view that carries the handlers but no
        // map entry; removing a handler that is not attached has no effect, and it stops a double
        // subscription below.
        nativeCard.KeyPress -= OnProfileCardKeyPress;
        nativeCard.FocusChange -= OnProfileCardFocusChanged;

        nativeCard.Focusable = true;
        nativeCard.FocusableInTouchMode = true;
        nativeCard.Clickable = true;
        nativeCard.Enabled = true;

        if (nativeCard.Id == View.NoId)
        {
            nativeCard.Id = View.GenerateViewId();
        }

        if (nativeCard is ViewGroup cardGroup)
        {
            // BeforeDescendants makes a focus request on the card land on the card itself rather
            // than on one of its children.
            cardGroup.DescendantFocusability = global::Android.Views.DescendantFocusability.BeforeDescendants;
        }

        if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
        {
            nativeCard.DefaultFocusHighlightEnabled = false;
        }

        nativeCard.KeyPress += OnProfileCardKeyPress;
        nativeCard.FocusChange += OnProfileCardFocusChanged;

        // After the cleanup above, this is the only entry for either the native view or the
        // Border.
        _profileCardViews[nativeCard] = card;

        // Uses the view's current focus state, so a recycled view that already holds focus shows
        // the highlight at once.
        ApplyProfileCardVisual(card, nativeCard.HasFocus);
    }

    /// <summary>
    /// Matches by Border only, because its native view may already have been handed to another
    /// card.
    /// </summary>
    private void DetachProfileCard(Border card)
    {
        foreach (var pair in _profileCardViews
            .Where(pair => ReferenceEquals(pair.Value, card))
            .ToArray())
        {
            pair.Key.KeyPress -= OnProfileCardKeyPress;
            pair.Key.FocusChange -= OnProfileCardFocusChanged;
            _profileCardViews.Remove(pair.Key);
        }
    }

    /// <summary>
    /// Looks up the Border at event time and applies the visual on the main thread; focus changes
    /// on views not in the map are ignored.
    /// </summary>
    private void OnProfileCardFocusChanged(object? sender, View.FocusChangeEventArgs e)
    {
        if (sender is not View nativeCard)
            return;

        if (!_profileCardViews.TryGetValue(nativeCard, out var card))
            return;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            ApplyProfileCardVisual(card, e.HasFocus);
        });
    }

    /// <summary>
    /// Focused cards get a 2-unit accent stroke at 0.95 alpha and an accent fill at 0.12 alpha.
    /// Unfocused cards get no stroke and the FlyoutItemBackground resource. Scale stays 1.0 in both
    /// states, unlike the buttons.
    /// </summary>
    private void ApplyProfileCardVisual(Border card, bool hasFocus)
    {
        var accent = GetResourceColor("AccentBlue", Colors.DodgerBlue);

        if (hasFocus)
        {
            card.Stroke = new SolidColorBrush(WithAlpha(accent, 0.95f));
            card.StrokeThickness = 2;
            card.Background = new SolidColorBrush(WithAlpha(accent, 0.12f));
            card.Scale = 1.0;
        }
        else
        {
            card.Stroke = new SolidColorBrush(Colors.Transparent);
            card.StrokeThickness = 0;
            card.Background = new SolidColorBrush(GetResourceColor("FlyoutItemBackground", Colors.Transparent));
            card.Scale = 1.0;
        }
    }

    /// <summary>
    /// On the first key-down: Up and Down move between profiles, Left goes to the toolbar, and
    /// Right goes to the edit button. Opening a profile happens on the select key's key-up. A
    /// select key-down matches no case here, so it returns unhandled.
    /// </summary>
    private void OnProfileCardKeyPress(object? sender, View.KeyEventArgs e)
    {
        e.Handled = false;
        if (sender is not View nativeCard)
            return;

        if (!_profileCardViews.TryGetValue(nativeCard, out var card))
            return;

        if (card.BindingContext is not Profile profile)
            return;

        if (e.Event is not null
            && e.Event.Action == global::Android.Views.KeyEventActions.Down
            && e.Event.RepeatCount == 0)
        {
            switch (e.KeyCode)
            {
                case global::Android.Views.Keycode.DpadUp:
                    e.Handled = true;
                    // Started without awaiting, so the handler returns at once and focus moves
                    // once the target card is found.
                    FocusPreviousProfileOrToolbarAsync(profile);
                    break;

                case global::Android.Views.Keycode.DpadDown:
                    e.Handled = true;
                    FocusNextProfileOrAddAsync(profile);
                    break;

                case global::Android.Views.Keycode.DpadLeft:
                    e.Handled = true;
                    (Shell.Current as AppShell)?.TryFocusToolbarNavigationButton();
                    break;

                case global::Android.Views.Keycode.DpadRight:
                    e.Handled = true;

                    // Common profiles, and profiles with no visible, enabled edit button, keep
                    // focus on the card; the event stays handled, so Android does not move focus
                    // to a neighbour.
                    if (!profile.IsCommon && TryFocusEditButton(profile))
                        return;

                    // Har ikke profilet endrebare knapper skal høyrepil bare markere kortet.
                    nativeCard.RequestFocus();
                    nativeCard.Invalidate();
                    break;
            }

            return;
        }

        // Repeated key-downs also end here: their action is Down, not Up, so they return
        // unhandled.
        if (e.Event is null
            || e.Event.Action != global::Android.Views.KeyEventActions.Up
            || !IsTvSelectKey(e.KeyCode))
        {
            return;
        }

        e.Handled = true;

        // The command is not awaited; _isTvCommandExecuting prevents a second open while the first
        // is still running.
        _ = ExecuteOpenProfileAsync(profile);
    }

    /// <summary>
    /// Edit and delete buttons share one configure and detach path; each passes its own dictionary
    /// and key handler.
    /// </summary>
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
    /// Like ConfigureProfileCard, but it needs no Profile context. It first removes any stale entry
    /// for the native view or the Button in the given dictionary, then rewires and records the
    /// pair.
    /// </summary>
    private void ConfigureActionButton(
        object? sender,
        Dictionary<View, Button> collection,
        EventHandler<View.KeyEventArgs> keyHandler)
    {
        if (!IsAndroidTv() || sender is not Button button)
            return;

        if (button.Handler?.PlatformView is not View nativeButton)
            return;

        foreach (var pair in collection
            .Where(pair => ReferenceEquals(pair.Key, nativeButton) || ReferenceEquals(pair.Value, button))
            .ToArray())
        {
            pair.Key.KeyPress -= keyHandler;
            pair.Key.FocusChange -= OnActionButtonFocusChanged;
            collection.Remove(pair.Key);
        }

        nativeButton.KeyPress -= keyHandler;
        nativeButton.FocusChange -= OnActionButtonFocusChanged;

        nativeButton.Focusable = true;
        nativeButton.FocusableInTouchMode = true;
        nativeButton.Clickable = true;
        // Mirrors the MAUI IsEnabled value at configure time; a later change shows up natively
        // only after the next configure call.
        nativeButton.Enabled = button.IsEnabled;

        if (nativeButton.Id == View.NoId)
        {
            nativeButton.Id = View.GenerateViewId();
        }

        if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
        {
            nativeButton.DefaultFocusHighlightEnabled = false;
        }

        nativeButton.KeyPress += keyHandler;
        nativeButton.FocusChange += OnActionButtonFocusChanged;

        collection[nativeButton] = button;

        // Draws the current focus state, so a view that already holds focus is highlighted
        // immediately.
        ApplyActionButtonVisual(button, nativeButton.HasFocus);
    }

    /// <summary>
    /// Removes only entries whose value is this Button, leaving the native view to whatever element
    /// now owns it.
    /// </summary>
    private void DetachActionButton(
        object? sender,
        Dictionary<View, Button> collection,
        EventHandler<View.KeyEventArgs> keyHandler)
    {
        if (sender is not Button button)
            return;

        foreach (var pair in collection
            .Where(pair => ReferenceEquals(pair.Value, button))
            .ToArray())
        {
            pair.Key.KeyPress -= keyHandler;
            pair.Key.FocusChange -= OnActionButtonFocusChanged;
            collection.Remove(pair.Key);
        }
    }

    /// <summary>
    /// The edit dictionary is checked before the delete dictionary; views found in neither are
    /// ignored.
    /// </summary>
    private void OnActionButtonFocusChanged(object? sender, View.FocusChangeEventArgs e)
    {
        if (sender is not View nativeButton)
            return;

        Button? button = null;

        if (_editButtonViews.TryGetValue(nativeButton, out var editButton))
        {
            button = editButton;
        }
        else if (_deleteButtonViews.TryGetValue(nativeButton, out var deleteButton))
        {
            button = deleteButton;
        }

        if (button is null)
            return;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            ApplyActionButtonVisual(button, e.HasFocus);
        });
    }

    /// <summary>
    /// Focused action buttons get a 2-unit accent border and scale to 1.05; unfocused ones get no
    /// border and scale 1.0.
    /// </summary>
    private void ApplyActionButtonVisual(Button button, bool hasFocus)
    {
        if (hasFocus)
        {
            button.BorderColor = GetResourceColor("AccentBlue", Colors.DodgerBlue);
            button.BorderWidth = 2;
            button.Scale = 1.05;
        }
        else
        {
            button.BorderColor = Colors.Transparent;
            button.BorderWidth = 0;
            button.Scale = 1.0;
        }
    }

    /// <summary>
    /// Left goes to the card and Right to the delete button. Both are marked handled only if the
    /// focus request worked, so Android's own navigation runs when it fails. Up and Down move
    /// between profiles as on the card.
    /// </summary>
    private void OnEditButtonKeyPress(object? sender, View.KeyEventArgs e)
    {
        e.Handled = false;
        if (sender is not View nativeButton)
            return;

        if (!_editButtonViews.TryGetValue(nativeButton, out var button))
            return;

        if (button.BindingContext is not Profile profile)
            return;

        if (e.Event is not null
            && e.Event.Action == global::Android.Views.KeyEventActions.Down
            && e.Event.RepeatCount == 0)
        {
            switch (e.KeyCode)
            {
                case global::Android.Views.Keycode.DpadLeft:
                    e.Handled = TryFocusProfile(profile);
                    break;

                case global::Android.Views.Keycode.DpadRight:
                    e.Handled = TryFocusDeleteButton(profile);
                    break;

                case global::Android.Views.Keycode.DpadUp:
                    e.Handled = true;
                    FocusPreviousProfileOrToolbarAsync(profile);
                    break;

                case global::Android.Views.Keycode.DpadDown:
                    e.Handled = true;
                    FocusNextProfileOrAddAsync(profile);
                    break;

                // A select key-down is consumed here, and the edit command runs on the matching
                // key-up below.
                default:
                    if (IsTvSelectKey(e.KeyCode))
                    {
                        e.Handled = true;
                    }
                    break;
            }

            return;
        }

        if (e.Event is not null
            && e.Event.Action == global::Android.Views.KeyEventActions.Up
            && IsTvSelectKey(e.KeyCode))
        {
            e.Handled = true;

            // ExecuteEditProfileAsync ignores common profiles and runs while no other TV command
            // is busy.
            _ = ExecuteEditProfileAsync(profile);
        }
    }

    /// <summary>
    /// Mirrors the edit-button handler. Left returns to the edit button, Right keeps focus in
    /// place, and select deletes the profile on key-up.
    /// </summary>
    private void OnDeleteButtonKeyPress(object? sender, View.KeyEventArgs e)
    {
        e.Handled = false;
        if (sender is not View nativeButton)
            return;

        if (!_deleteButtonViews.TryGetValue(nativeButton, out var button))
            return;

        if (button.BindingContext is not Profile profile)
            return;

        if (e.Event is not null
            && e.Event.Action == global::Android.Views.KeyEventActions.Down
            && e.Event.RepeatCount == 0)
        {
            switch (e.KeyCode)
            {
                case global::Android.Views.Keycode.DpadLeft:
                    // Handled only if the edit button took focus; otherwise Android's default Left
                    // navigation applies.
                    e.Handled = TryFocusEditButton(profile);
                    break;

                case global::Android.Views.Keycode.DpadRight:
                    e.Handled = true;
                    // Hoyre er allerede ytterst til hoyre. Holder fokus eksplisitt paa plass
                    // slik at Android ikke flytter fokus til naboprofilet.
                    nativeButton.RequestFocus();
                    nativeButton.Invalidate();
                    break;

                case global::Android.Views.Keycode.DpadUp:
                    e.Handled = true;
                    FocusPreviousProfileOrToolbarAsync(profile);
                    break;

                case global::Android.Views.Keycode.DpadDown:
                    e.Handled = true;
                    FocusNextProfileOrAddAsync(profile);
                    break;

                default:
                    if (IsTvSelectKey(e.KeyCode))
                    {
                        e.Handled = true;
                    }
                    break;
            }

            return;
        }

        if (e.Event is not null
            && e.Event.Action == global::Android.Views.KeyEventActions.Up
            && IsTvSelectKey(e.KeyCode))
        {
            e.Handled = true;

            _ = ExecuteDeleteProfileAsync(profile);
        }
    }

    /// <summary>
    /// Rewires the add button whenever its platform view changes.
    /// </summary>
    private void OnAddProfileButtonHandlerChanged(object? sender, EventArgs e)
    {
        ConfigureAddProfileButton();
    }

    private void OnAddProfileButtonUnloaded(object? sender, EventArgs e)
    {
        DetachAddProfileButton();
    }

    /// <summary>
    /// Same pattern as ConfigurePageRoot: it unhooks the previously stored native view, clears the
    /// field, and rewires only when AddProfileButton has a platform view. It is also called from
    /// OnAppearing, from collection changes and before every focus attempt.
    /// </summary>
    private void ConfigureAddProfileButton()
    {
        if (!IsAndroidTv())
            return;

        if (_nativeAddProfileButton is not null)
        {
            _nativeAddProfileButton.KeyPress -= OnAddProfileButtonKeyPress;
            _nativeAddProfileButton.FocusChange -= OnAddProfileButtonFocusChanged;
        }

        _nativeAddProfileButton = null;

        if (AddProfileButton.Handler?.PlatformView is not View nativeButton)
            return;

        nativeButton.Focusable = true;
        nativeButton.FocusableInTouchMode = true;
        nativeButton.Clickable = true;
        nativeButton.Enabled = AddProfileButton.IsEnabled;

        if (nativeButton.Id == View.NoId)
        {
            nativeButton.Id = View.GenerateViewId();
        }

        if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
        {
            nativeButton.DefaultFocusHighlightEnabled = false;
        }

        nativeButton.KeyPress += OnAddProfileButtonKeyPress;
        nativeButton.FocusChange += OnAddProfileButtonFocusChanged;

        _nativeAddProfileButton = nativeButton;

        ApplyAddProfileButtonVisual(nativeButton.HasFocus);
    }

    /// <summary>
    /// Unhooks and forgets the stored native add button; does nothing when none is stored.
    /// </summary>
    private void DetachAddProfileButton()
    {
        if (_nativeAddProfileButton is null)
            return;

        _nativeAddProfileButton.KeyPress -= OnAddProfileButtonKeyPress;
        _nativeAddProfileButton.FocusChange -= OnAddProfileButtonFocusChanged;

        _nativeAddProfileButton = null;
    }

    /// <summary>
    /// No dictionary lookup is needed because only one native add button is subscribed at a time.
    /// </summary>
    private void OnAddProfileButtonFocusChanged(object? sender, View.FocusChangeEventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ApplyAddProfileButtonVisual(e.HasFocus);
        });
    }

    /// <summary>
    /// Focused, the add button gets a 2-unit accent border and scales to 1.08, a larger scale than
    /// the edit and delete buttons.
    /// </summary>
    private void ApplyAddProfileButtonVisual(bool hasFocus)
    {
        if (hasFocus)
        {
            AddProfileButton.BorderColor = GetResourceColor("AccentBlue", Colors.DodgerBlue);
            AddProfileButton.BorderWidth = 2;
            AddProfileButton.Scale = 1.08;
        }
        else
        {
            AddProfileButton.BorderColor = Colors.Transparent;
            AddProfileButton.BorderWidth = 0;
            AddProfileButton.Scale = 1.0;
        }
    }

    /// <summary>
    /// Unlike the cards and the edit and delete buttons, the add command runs on the select key's
    /// key-down. The matching key-up is only consumed. Repeated key-downs are left unhandled.
    /// </summary>
    private void OnAddProfileButtonKeyPress(object? sender, View.KeyEventArgs e)
    {
        e.Handled = false;
        if (sender is not View nativeButton)
            return;

        if (e.Event is null
            || e.Event.Action != global::Android.Views.KeyEventActions.Down
            || e.Event.RepeatCount > 0)
        {
            if (e.Event is not null
                && e.Event.Action == global::Android.Views.KeyEventActions.Up
                && IsTvSelectKey(e.KeyCode))
            {
                e.Handled = true;
            }

            return;
        }

        switch (e.KeyCode)
        {
            case global::Android.Views.Keycode.DpadUp:
                e.Handled = true;

                // Up goes to the last profile; with three profiles that is index 2.
                if (_viewModel.Profiles.Count > 0)
                {
                    FocusProfileByIndexAsync(_viewModel.Profiles.Count - 1);
                }
                else
                {
                    // Ingen profiler finnes naa: samme toolbar-snarvei som et profilkort.
                    (Shell.Current as AppShell)?.TryFocusToolbarNavigationButton();
                }
                break;

            case global::Android.Views.Keycode.DpadLeft:
                e.Handled = true;
                (Shell.Current as AppShell)?.TryFocusToolbarNavigationButton();
                break;

            // The add button is the last control, so Down and Right keep focus on it.
            case global::Android.Views.Keycode.DpadDown:
            case global::Android.Views.Keycode.DpadRight:
                e.Handled = true;
                nativeButton.RequestFocus();
                nativeButton.Invalidate();
                break;

            default:
                if (IsTvSelectKey(e.KeyCode))
                {
                    e.Handled = true;
                    _ = ExecuteAddProfileAsync();
                }
                break;
        }
    }

    /// <summary>
    /// Skipped while another TV command runs or when CanExecute is false; the finally block clears
    /// the flag even if the command throws.
    /// </summary>
    private async Task ExecuteOpenProfileAsync(Profile profile)
    {
        if (_isTvCommandExecuting)
            return;

        if (!_viewModel.OpenProfileCommand.CanExecute(profile))
        {
            return;
        }

        _isTvCommandExecuting = true;

        try
        {
            await _viewModel.OpenProfileCommand.ExecuteAsync(profile);
        }
        finally
        {
            _isTvCommandExecuting = false;
        }
    }

    /// <summary>
    /// Same guard and flag handling as ExecuteOpenProfileAsync, for the add command without a
    /// parameter.
    /// </summary>
    private async Task ExecuteAddProfileAsync()
    {
        if (_isTvCommandExecuting)
            return;

        if (!_viewModel.AddProfileCommand.CanExecute(null))
        {
            return;
        }

        _isTvCommandExecuting = true;

        try
        {
            await _viewModel.AddProfileCommand.ExecuteAsync(null);
        }
        finally
        {
            _isTvCommandExecuting = false;
        }
    }

    /// <summary>
    /// Common profiles are refused here even if the command's CanExecute would allow them.
    /// </summary>
    private async Task ExecuteEditProfileAsync(Profile profile)
    {
        if (_isTvCommandExecuting || profile.IsCommon)
            return;

        if (!_viewModel.EditProfileCommand.CanExecute(profile))
        {
            return;
        }

        _isTvCommandExecuting = true;

        try
        {
            await _viewModel.EditProfileCommand.ExecuteAsync(profile);
        }
        finally
        {
            _isTvCommandExecuting = false;
        }
    }

    /// <summary>
    /// Deletes and then moves focus to a nearby profile. The index is taken before deletion, so
    /// after a 100 ms layout wait it picks the profile that slid into the freed slot, or the new
    /// last profile. It falls back to the add button when the list is empty.
    /// </summary>
    private async Task ExecuteDeleteProfileAsync(Profile profile)
    {
        if (_isTvCommandExecuting || profile.IsCommon)
            return;

        if (!_viewModel.DeleteProfileCommand.CanExecute(profile))
        {
            return;
        }

        var oldIndex = _viewModel.Profiles.IndexOf(profile);

        _isTvCommandExecuting = true;

        try
        {
            await _viewModel.DeleteProfileCommand.ExecuteAsync(profile);
        }
        finally
        {
            _isTvCommandExecuting = false;
        }

        // Vent til layouten har oppdatert seg foer vi finner ny fokus-target.
        await Task.Delay(100);

        if (!_isPageVisible)
            return;

        if (_viewModel.Profiles.Count == 0)
        {
            TryFocusAddProfileButton();
            return;
        }

        // Deleting index 4 of 5 leaves 4 profiles, and Clamp(4, 0, 3) gives 3, the new last one.
        // Deleting index 1 of 5 gives 1, the next profile. A profile not found (-1) clamps to 0.
        var targetIndex = Math.Clamp(oldIndex, 0, _viewModel.Profiles.Count - 1);

        await FocusProfileByIndexAsync(targetIndex);
    }

    /// <summary>
    /// Returns true as soon as the focus attempt on the first profile is started, before it is
    /// known to succeed; only the add-button branch reports a real result.
    /// </summary>
    internal bool TryFocusFirstProfileOrAdd()
    {
        if (!IsAndroidTv())
            return false;

        if (_viewModel.Profiles.Count == 0)
        {
            return TryFocusAddProfileButton();
        }

        _ = FocusProfileByIndexAsync(0);
        return true;
    }

    /// <summary>
    /// An index of 0, or -1 when the profile is no longer in the list, hands focus to the toolbar.
    /// </summary>
    private async Task FocusPreviousProfileOrToolbarAsync(Profile currentProfile)
    {
        var currentIndex = _viewModel.Profiles.IndexOf(currentProfile);

        if (currentIndex <= 0)
        {
            // Forste profilkort skal navigere videre direkte til den fokuserbare toolbarmenyen.
            (Shell.Current as AppShell)?.TryFocusToolbarNavigationButton();
            return;
        }

        await FocusProfileByIndexAsync(currentIndex - 1);
    }

    /// <summary>
    /// With three profiles, index 2 or a missing profile (-1) goes to the add button; indexes 0 and
    /// 1 go to the next card.
    /// </summary>
    private async Task FocusNextProfileOrAddAsync(Profile currentProfile)
    {
        var currentIndex = _viewModel.Profiles.IndexOf(currentProfile);

        if (currentIndex < 0 || currentIndex >= _viewModel.Profiles.Count - 1)
        {
            TryFocusAddProfileButton();
            return;
        }

        await FocusProfileByIndexAsync(currentIndex + 1);
    }

    /// <summary>
    /// Tries a direct focus first. If the card has no registered native view, it scrolls the
    /// profile into view and polls up to 10 times, 70 ms apart, giving about 700 ms for the
    /// configure handlers to register the realised card. Returns false for an out-of-range index or
    /// when every attempt fails.
    /// </summary>
    private async Task<bool> FocusProfileByIndexAsync(int index)
    {
        if (index < 0 || index >= _viewModel.Profiles.Count)
        {
            return false;
        }

        var profile = _viewModel.Profiles[index];

        if (TryFocusProfile(profile))
        {
            return true;
        }

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            ProfilesCollectionView.ScrollTo(profile, position: Microsoft.Maui.Controls.ScrollToPosition.MakeVisible, animate: true);
        });

        for (var attempt = 0; attempt < 10; attempt++)
        {
            await Task.Delay(70);

            // Each retry runs on the main thread because it touches native views and the card
            // dictionary.
            var focused = await MainThread.InvokeOnMainThreadAsync(() => TryFocusProfile(profile));

            if (focused)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Finds the card by reference equality of its binding context and stops at the first match. A
    /// focus request that returns false still counts as success if the view already holds focus.
    /// </summary>
    private bool TryFocusProfile(Profile profile)
    {
        foreach (var pair in _profileCardViews)
        {
            if (!ReferenceEquals(pair.Value.BindingContext, profile))
                continue;

            var success = pair.Key.RequestFocus();
            pair.Key.Invalidate();

            return success || pair.Key.HasFocus;
        }

        return false;
    }

    /// <summary>
    /// Like TryFocusProfile, but it skips buttons that are hidden or disabled, so Right from a card
    /// falls back to the card.
    /// </summary>
    private bool TryFocusEditButton(Profile profile)
    {
        foreach (var pair in _editButtonViews)
        {
            if (!ReferenceEquals(pair.Value.BindingContext, profile)
                || !pair.Value.IsVisible
                || !pair.Value.IsEnabled)
                continue;

            var success = pair.Key.RequestFocus();
            pair.Key.Invalidate();

            return success || pair.Key.HasFocus;
        }

        return false;
    }

    /// <summary>
    /// Same rules as TryFocusEditButton, applied to the delete buttons.
    /// </summary>
    private bool TryFocusDeleteButton(Profile profile)
    {
        foreach (var pair in _deleteButtonViews)
        {
            if (!ReferenceEquals(pair.Value.BindingContext, profile)
                || !pair.Value.IsVisible
                || !pair.Value.IsEnabled)
                continue;

            var success = pair.Key.RequestFocus();
            pair.Key.Invalidate();

            return success || pair.Key.HasFocus;
        }

        return false;
    }

    /// <summary>
    /// Rewires first, so focus goes to the current platform view, and re-applies focusability and
    /// the enabled state before the request.
    /// </summary>
    private bool TryFocusAddProfileButton()
    {
        ConfigureAddProfileButton();

        if (_nativeAddProfileButton is null)
            return false;

        _nativeAddProfileButton.Focusable = true;
        _nativeAddProfileButton.FocusableInTouchMode = true;
        _nativeAddProfileButton.Enabled = AddProfileButton.IsEnabled;

        var success = _nativeAddProfileButton.RequestFocus();
        _nativeAddProfileButton.Invalidate();

        return success || _nativeAddProfileButton.HasFocus;
    }

    /// <summary>
    /// Cleans up only when the handler is being removed; a handler replaced by another is left to
    /// the per-control configure methods. Every native subscription is removed before the maps are
    /// cleared, so none is left on views the page no longer tracks.
    /// </summary>
    protected override void OnHandlerChanging(HandlerChangingEventArgs args)
    {
        if (args.NewHandler is null)
        {
            _viewModel.Profiles.CollectionChanged -= OnProfilesCollectionChanged;

            if (_nativePageRoot is not null)
            {
                _nativePageRoot.KeyPress -= OnPageRootKeyPress;
            }

            DetachAddProfileButton();

            foreach (var pair in _profileCardViews.ToArray())
            {
                pair.Key.KeyPress -= OnProfileCardKeyPress;
                pair.Key.FocusChange -= OnProfileCardFocusChanged;
            }

            foreach (var pair in _editButtonViews.ToArray())
            {
                pair.Key.KeyPress -= OnEditButtonKeyPress;
                pair.Key.FocusChange -= OnActionButtonFocusChanged;
            }

            foreach (var pair in _deleteButtonViews.ToArray())
            {
                pair.Key.KeyPress -= OnDeleteButtonKeyPress;
                pair.Key.FocusChange -= OnActionButtonFocusChanged;
            }

            _profileCardViews.Clear();
            _editButtonViews.Clear();
            _deleteButtonViews.Clear();
            _nativePageRoot = null;
        }

        base.OnHandlerChanging(args);
    }

    /// <summary>
    /// TV behaviour needs both the Android platform and the TV idiom; on Android phones and tablets
    /// the TV wiring is skipped.
    /// </summary>
    private static bool IsAndroidTv()
    {
        return DeviceInfo.Current.Platform == DevicePlatform.Android
            && DeviceInfo.Current.Idiom == DeviceIdiom.TV;
    }

    /// <summary>
    /// Keys treated as select: D-pad centre, Enter, numpad Enter, gamepad A and Space.
    /// </summary>
    private static bool IsTvSelectKey(global::Android.Views.Keycode keyCode)
    {
        return keyCode == global::Android.Views.Keycode.DpadCenter
            || keyCode == global::Android.Views.Keycode.Enter
            || keyCode == global::Android.Views.Keycode.NumpadEnter
            || keyCode == global::Android.Views.Keycode.ButtonA
            || keyCode == global::Android.Views.Keycode.Space;
    }

    /// <summary>
    /// Reads only application-level resources. It accepts a Color or a SolidColorBrush's colour,
    /// and returns the fallback when there is no application, no such key or a value of another
    /// type.
    /// </summary>
    private static Color GetResourceColor(string resourceName, Color fallback)
    {
        if (Application.Current?.Resources.TryGetValue(resourceName, out var value) != true)
        {
            return fallback;
        }

        if (value is Color color)
            return color;

        if (value is SolidColorBrush brush)
            return brush.Color;

        return fallback;
    }

    /// <summary>
    /// Keeps red, green and blue and replaces the alpha; an alpha of 0.12 gives a colour at 12
    /// percent opacity.
    /// </summary>
    private static Color WithAlpha(Color color, float alpha)
    {
        return new Color(color.Red, color.Green, color.Blue, alpha);
    }
}
