/*
 * Builds the settings screen and, on Android TV, hides most sections and adds its own D-pad focus
 * handling for two cards: the language picker and the shared profiles toggle. On TV, the native
 * views behind the page root and each card are taken from their handlers, made focusable and
 * hooked to key and focus events. Configured cards are tracked in a dictionary so handlers can be
 * detached when a view is rebuilt, unloaded or the page handler goes away. Up and Left lead to the
 * shell toolbar, Down and Right move into or between the cards, and select keys run the card's
 * action. Delayed focus retries check the page-visible flag so they stop once the page is left.
 */
using Android.Views;
using MobileClientV2.ViewModels;
using View = Android.Views.View;

namespace MobileClientV2.Views;

public partial class SettingsPage : ContentPage
{
    private readonly SettingsViewModel _vm;
    /// <summary>
    /// Set in OnAppearing and cleared in OnDisappearing; the focus retry loops and
    /// TryFocusFirstTvSetting check it so delayed work does nothing after the page is left.
    /// </summary>
    private bool _isPageVisible;
    /// <summary>
    /// Native view of PageFocusRoot that currently holds the OnPageRootKeyPress subscription; it is
    /// replaced on each ConfigurePageRoot call and cleared when the page handler is removed.
    /// </summary>
    private View? _nativePageRoot;

    /// <summary>
    /// Keyed by the native view because Android key and focus events pass that view as sender; the
    /// value is the Border used for visuals and actions.
    /// </summary>
    private readonly Dictionary<View, Border> _tvSettingCards = new();

    public SettingsPage(SettingsViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = _vm = viewModel;
        // Run here so section visibility is already right before the first appearance; OnAppearing
        // repeats it.
        ApplyPlatformLayout();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _isPageVisible = true;
        ApplyPlatformLayout();

        if (!IsAndroidTv())
            return;

        ConfigurePageRoot();
        ConfigureAllTvSettingCards();

        // A second pass runs after 120 ms because the configure methods return early for views
        // that have no platform view yet; only then is focus parked on the neutral page root.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(120), () =>
        {
            ConfigurePageRoot();
            ConfigureAllTvSettingCards();
            SetNeutralPageFocus();
        });
    }

    protected override void OnDisappearing()
    {
        _isPageVisible = false;
        base.OnDisappearing();
    }

    private void ApplyPlatformLayout()
    {
        var isTv = IsAndroidTv();

        // Language and shared profiles stay visible everywhere; they are the only sections backed
        // by TV cards, while the rest are hidden on TV.
        LanguageSection.IsVisible = true;
        SharedProfilesSection.IsVisible = true;

        MultiPreviewSection.IsVisible = !isTv;
        StreamInfoSection.IsVisible = !isTv;
        KeepScreenOnSection.IsVisible = !isTv;
        ArchiveSeekStepSection.IsVisible = !isTv;
        MtlsSection.IsVisible = !isTv;
        RebootWarningSection.IsVisible = !isTv;
        MultiViewLowLatencySection.IsVisible = !isTv;
    }

    // ── Language Picker (cross-platform) ───────────────────────────

    private async void OnLanguageButtonTapped(object sender, EventArgs e)
    {
        await OpenLanguagePickerAsync();
    }

    private async Task OpenLanguagePickerAsync()
    {
        var selected = await LanguagePopup.ShowAsync(
            Localizer.GetString("CustomPickerPopup_SelectLanguage"),
            _vm.Languages,
            _vm.SelectedLanguage);

        // A null or empty result leaves the current language unchanged.
        if (!string.IsNullOrEmpty(selected))
            _vm.SelectedLanguage = selected;

        // Fire-and-forget: the picker has closed, so focus is put back on the language card, but
        // only on TV while this page is showing.
        if (IsAndroidTv() && _isPageVisible)
            _ = RestoreLanguageCardFocusAsync();
    }

    private async Task RestoreLanguageCardFocusAsync()
    {
        // The flyout is closed first because SetNeutralPageFocus, the fallback below, does nothing
        // while it is open.
        if (Shell.Current != null)
            Shell.Current.FlyoutIsPresented = false;

        // Each pass calls FocusTvSettingCardAsync, which retries 8 times itself with 60 ms gaps. A
        // failing pass therefore takes about 8 × 60 + 80 = 560 ms plus the scroll, roughly 4.5 s
        // in total before the neutral fallback.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            if (!_isPageVisible)
                return;

            var focused = await FocusTvSettingCardAsync(LanguagePickerCard);
            if (focused)
                return;

            await Task.Delay(80);
        }

        SetNeutralPageFocus();
    }

    // ── MultiView Preview Mode Picker (cross-platform) ──────────────

    private async void OnPreviewModeButtonTapped(object sender, EventArgs e)
    {
        var selected = await MultiPreviewModePopup.ShowAsync(
            Localizer.GetString("CustomPickerPopup_SelectMultiPreviewMode"),
            _vm.MultiPreviewModes,
            _vm.SelectedMultiPreviewMode);

        if (!string.IsNullOrEmpty(selected))
            _vm.SelectedMultiPreviewMode = selected;
    }

    // ── mTLS Certificate File Picker (cross-platform) ──────────────

    private async void OnSelectMtlsCertificateTapped(object sender, TappedEventArgs e)
    {
        try
        {
            // Only InvalidOperationException is shown to the user as an alert with its message;
            // other exception types are not caught here.
            await _vm.SelectMtlsCertificateAsync();
        }
        catch (InvalidOperationException ex)
        {
            await DisplayAlert(Localizer.GetString("Common_Error"), ex.Message, Localizer.GetString("Common_Ok"));
        }
    }

    private async void OnArchiveSeekStepButtonTapped(object sender, EventArgs e)
    {
        var selected = await ArchiveSeekStepPopup.ShowAsync(
            _vm.ArchiveSeekStepLabel,
            _vm.ArchiveSeekStepOptions,
            _vm.SelectedArchiveSeekStep);

        // Unlike the other pickers, a whitespace-only result is also ignored.
        if (!string.IsNullOrWhiteSpace(selected))
            _vm.SelectedArchiveSeekStep = selected;
    }

    // ── Android TV focus ──────────────

    private void OnPageFocusRootHandlerChanged(object? sender, EventArgs e)
    {
        // A recreated handler means a new native view, so the key handler has to be moved onto it.
        ConfigurePageRoot();
    }

    private void ConfigurePageRoot()
    {
        if (!IsAndroidTv())
            return;

        // Unsubscribing from the previous root first means repeated calls never leave two
        // subscriptions or a handler on a stale view.
        if (_nativePageRoot is not null)
            _nativePageRoot.KeyPress -= OnPageRootKeyPress;

        _nativePageRoot = null;

        if (PageFocusRoot.Handler?.PlatformView is not View nativeRoot)
            return;

        // FocusableInTouchMode lets RequestFocus succeed even when the device is in touch mode.
        nativeRoot.Focusable = true;
        nativeRoot.FocusableInTouchMode = true;
        nativeRoot.Enabled = true;

        if (nativeRoot.Id == global::Android.Views.View.NoId)
            nativeRoot.Id = global::Android.Views.View.GenerateViewId();

        // BeforeDescendants lets the root take focus itself ahead of its children, so it can serve
        // as a neutral resting place.
        if (nativeRoot is ViewGroup rootGroup)
            rootGroup.DescendantFocusability = DescendantFocusability.BeforeDescendants;

        // The system focus highlight exists only from API 26; it is turned off so the page draws
        // its own focus look.
        if (OperatingSystem.IsAndroidVersionAtLeast(26))
            nativeRoot.DefaultFocusHighlightEnabled = false;

        nativeRoot.KeyPress += OnPageRootKeyPress;
        _nativePageRoot = nativeRoot;
    }

    private void OnPageRootKeyPress(object? sender, View.KeyEventArgs e)
    {
        // Keys stay unhandled unless matched below, and auto-repeat events are ignored so holding
        // a direction moves only once.
        e.Handled = false;
        if (e.Event!.Action != KeyEventActions.Down || e.Event.RepeatCount > 0)
            return;

        switch (e.KeyCode)
        {
            case Keycode.DpadUp:
            case Keycode.DpadLeft:
                e.Handled = true;
                (Shell.Current as AppShell)?.TryFocusToolbarNavigationButton();
                return;

            case Keycode.DpadDown:
            case Keycode.DpadRight:
                e.Handled = true;
                TryFocusFirstTvSetting();
                return;
        }
    }

    private void SetNeutralPageFocus()
    {
        // On TV with the flyout open, focus is left where it is so the open flyout keeps it.
        if (IsAndroidTv() && _isPageVisible && Shell.Current?.FlyoutIsPresented == true)
            return;

        ConfigurePageRoot();
        // ConfigurePageRoot can leave the root null when PageFocusRoot has no platform view yet;
        // nothing is focused then.
        _nativePageRoot?.RequestFocus();
        _nativePageRoot?.Invalidate();
    }

    private void OnTvSettingCardHandlerChanged(object? sender, EventArgs e)
    {
        if (sender is Border card)
            ConfigureTvSettingCard(card);
    }

    private void OnTvSettingCardUnloaded(object? sender, EventArgs e)
    {
        if (sender is Border card)
            DetachTvSettingCard(card);
    }

    private void ConfigureAllTvSettingCards()
    {
        if (!IsAndroidTv())
            return;

        ConfigureTvSettingCard(LanguagePickerCard);
        ConfigureTvSettingCard(SharedProfilesToggleCard);

        // Shared Views Load Switch "clickable" ve "focusable" olmasın — kapsayan kart olmalı.
        SharedProfilesSwitch.InputTransparent = true;
        // The native half only applies once the switch has a handler, which is one reason this
        // method is called again in the delayed pass.
        var switchNative = SharedProfilesSwitch.Handler?.PlatformView as View;
        if (switchNative != null)
        {
            switchNative.Focusable = false;
            switchNative.FocusableInTouchMode = false;
            switchNative.Clickable = false;
        }
    }

    private void ConfigureTvSettingCard(Border card)
    {
        if (!IsAndroidTv())
            return;

        // Only the two known cards are accepted; any other Border raising the handler event is
        // ignored.
        if (card != LanguagePickerCard && card != SharedProfilesToggleCard)
            return;

        if (card.Handler?.PlatformView is not View nativeCard)
            return;

        // Removes entries matching either the native view or the Border. After a handler rebuild,
        // the same Border maps to a new native view, and the old view must be unsubscribed.
        // ToArray avoids changing the dictionary while enumerating it.
        foreach (var pair in _tvSettingCards
                     .Where(pair => pair.Key == nativeCard || pair.Value == card)
                     .ToArray())
        {
            pair.Key.KeyPress -= OnTvSettingCardKeyPress;
            pair.Key.FocusChange -= OnTvSettingCardFocusChanged;
            _tvSettingCards.Remove(pair.Key);
        }

        // Removing a handler that is not attached has no effect, so these lines keep at most one
        // subscription per event.
        nativeCard.KeyPress -= OnTvSettingCardKeyPress;
        nativeCard.FocusChange -= OnTvSettingCardFocusChanged;

        nativeCard.Focusable = true;
        nativeCard.FocusableInTouchMode = true;
        nativeCard.Clickable = true;
        nativeCard.Enabled = true;

        if (nativeCard.Id == global::Android.Views.View.NoId)
            nativeCard.Id = global::Android.Views.View.GenerateViewId();

        if (nativeCard is ViewGroup cardGroup)
            cardGroup.DescendantFocusability = DescendantFocusability.BlockDescendants;

        if (OperatingSystem.IsAndroidVersionAtLeast(26))
            nativeCard.DefaultFocusHighlightEnabled = false;

        nativeCard.KeyPress += OnTvSettingCardKeyPress;
        nativeCard.FocusChange += OnTvSettingCardFocusChanged;

        _tvSettingCards[nativeCard] = card;
        // Visuals are synced to the view's current focus state, since it may already be focused
        // when reconfigured.
        ApplyTvSettingCardVisual(card, nativeCard.HasFocus);
    }

    private void DetachTvSettingCard(Border card)
    {
        // On unload, every native view mapped to this Border is unsubscribed and forgotten.
        foreach (var pair in _tvSettingCards
                     .Where(pair => pair.Value == card)
                     .ToArray())
        {
            pair.Key.KeyPress -= OnTvSettingCardKeyPress;
            pair.Key.FocusChange -= OnTvSettingCardFocusChanged;
            _tvSettingCards.Remove(pair.Key);
        }
    }

    private void OnTvSettingCardFocusChanged(object? sender, View.FocusChangeEventArgs e)
    {
        // Events from views that are no longer tracked are ignored.
        if (sender is not View nativeCard || !_tvSettingCards.TryGetValue(nativeCard, out var card))
            return;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            ApplyTvSettingCardVisual(card, e.HasFocus);
        });
    }

    private void ApplyTvSettingCardVisual(Border card, bool hasFocus)
    {
        // Focused cards get a 2-unit accent stroke and the accent at 12% opacity as background.
        // Unfocused cards get a transparent stroke over the SurfaceDark resource. Missing
        // resources fall back to DodgerBlue and transparent.
        var accentColor = GetResourceColor("AccentBlue", Colors.DodgerBlue);

        if (hasFocus)
        {
            card.Stroke = new SolidColorBrush(accentColor);
            card.StrokeThickness = 2d;
            card.BackgroundColor = WithAlpha(accentColor, 0.12f);
            card.Scale = 1d;
        }
        else
        {
            card.Stroke = new SolidColorBrush(Colors.Transparent);
            card.StrokeThickness = 1d;
            card.BackgroundColor = GetResourceColor("SurfaceDark", Colors.Transparent);
            card.Scale = 1d;
        }
    }

    private void OnTvSettingCardKeyPress(object? sender, View.KeyEventArgs e)
    {
        e.Handled = false;
        if (sender is not View nativeCard || !_tvSettingCards.TryGetValue(nativeCard, out var card))
            return;

        // Only the first Down event of a key press acts; repeats fall through unhandled.
        if (e.Event!.Action == KeyEventActions.Down && e.Event.RepeatCount == 0)
        {
            switch (e.KeyCode)
            {
                case Keycode.DpadUp:
                    e.Handled = true;
                    _ = FocusPreviousTvSettingAsync(card);
                    return;

                case Keycode.DpadDown:
                    e.Handled = true;
                    _ = FocusNextTvSettingAsync(card);
                    return;

                case Keycode.DpadLeft:
                    e.Handled = true;
                    (Shell.Current as AppShell)?.TryFocusToolbarNavigationButton();
                    return;

                case Keycode.DpadRight:
                    // Sağ tuşa basınca toolbar'a girmesin, kart seçiliyken kalsın.
                    e.Handled = true;
                    nativeCard.RequestFocus();
                    nativeCard.Invalidate();
                    return;

                default:
                    // Select keys run the card's action instead of relying on the native click.
                    if (IsTvSelectKey(e.KeyCode))
                    {
                        e.Handled = true;
                        ExecuteTvSettingAction(card);
                        return;
                    }

                    break;
            }
        }

        // The release of a select key is consumed as well, matching the press handled above.
        if (e.Event.Action == KeyEventActions.Up && IsTvSelectKey(e.KeyCode))
            e.Handled = true;
    }

    private void ExecuteTvSettingAction(Border card)
    {
        if (card == LanguagePickerCard)
        {
            _ = OpenLanguagePickerAsync();
        }
        else if (card == SharedProfilesToggleCard)
        {
            // The view model value is flipped and the switch is set from it explicitly, because
            // the switch itself takes no input on TV.
            _vm.IsSharedViewProfilesNeedToLoad = !_vm.IsSharedViewProfilesNeedToLoad;
            SharedProfilesSwitch.IsToggled = _vm.IsSharedViewProfilesNeedToLoad;

            // Toggle sonrası focus korunsun.
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(50), () =>
            {
                _ = FocusTvSettingCardAsync(SharedProfilesToggleCard);
            });
        }
    }

    /// <summary>
    /// Called from the page root's Down and Right keys. Returns false off TV or when the page is
    /// hidden; true only means a focus attempt was started, not that it succeeded.
    /// </summary>
    internal bool TryFocusFirstTvSetting()
    {
        if (!IsAndroidTv() || !_isPageVisible)
            return false;

        _ = FocusTvSettingCardAsync(LanguagePickerCard);
        return true;
    }

    /// <summary>
    /// Array order defines Up and Down navigation between the cards.
    /// </summary>
    private Border[] GetTvSettingCards()
    {
        return new[]
        {
            LanguagePickerCard,
            SharedProfilesToggleCard
        };
    }

    private async Task FocusPreviousTvSettingAsync(Border currentCard)
    {
        var cards = GetTvSettingCards();
        var currentIndex = Array.IndexOf(cards, currentCard);

        // IndexOf gives -1 for an unknown card, so the first or an unknown card goes to the
        // toolbar. For example, Up on the shared profiles card (index 1) focuses the language card
        // (index 0), and Up again leaves for the toolbar.
        if (currentIndex <= 0)
        {
            (Shell.Current as AppShell)?.TryFocusToolbarNavigationButton();
            return;
        }

        await FocusTvSettingCardAsync(cards[currentIndex - 1]);
    }

    private async Task FocusNextTvSettingAsync(Border currentCard)
    {
        var cards = GetTvSettingCards();
        var currentIndex = Array.IndexOf(cards, currentCard);

        // An unknown card ignores Down. The last card refocuses itself, so Down on the shared
        // profiles card (index 1 of 2) stays put, while Down on the language card moves to index
        // 1.
        if (currentIndex < 0)
            return;

        if (currentIndex >= cards.Length - 1)
        {
            TryFocusTvSettingCardNow(currentCard);
            return;
        }

        await FocusTvSettingCardAsync(cards[currentIndex + 1]);
    }

    private async Task<bool> FocusTvSettingCardAsync(Border card)
    {
        // The card is reconfigured first in case its native view was replaced since the last pass.
        ConfigureTvSettingCard(card);

        try
        {
            // Scrolls to centre without animation; any exception is swallowed so focus is still
            // attempted when scrolling fails.
            await SettingsScrollView.ScrollToAsync(
                card,
                ScrollToPosition.Center,
                false);
        }
        catch
        {
        }

        // Up to 8 attempts 60 ms apart, each run on the main thread. Returns false if none succeed
        // and leaves the fallback to the caller.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            var focused = await MainThread.InvokeOnMainThreadAsync(() =>
                TryFocusTvSettingCardNow(card));

            if (focused)
                return true;

            await Task.Delay(60);
        }

        return false;
    }

    private bool TryFocusTvSettingCardNow(Border card)
    {
        // ConfigureTvSettingCard removes older entries for this Border, so the loop acts on at
        // most one mapping. It returns false when the card has no native view.
        ConfigureTvSettingCard(card);

        foreach (var pair in _tvSettingCards)
        {
            if (pair.Value != card)
                continue;

            pair.Key.Focusable = true;
            pair.Key.FocusableInTouchMode = true;
            pair.Key.Enabled = true;

            var requested = pair.Key.RequestFocus();
            pair.Key.Invalidate();

            // A refused request still counts as success when the view already has focus.
            return requested || pair.Key.HasFocus;
        }

        return false;
    }

    protected override void OnHandlerChanging(HandlerChangingEventArgs args)
    {
        // A null new handler means the native page is going away, so every native subscription is
        // dropped and the tracking state is cleared.
        if (args.NewHandler is null)
        {
            if (_nativePageRoot is not null)
                _nativePageRoot.KeyPress -= OnPageRootKeyPress;

            foreach (var pair in _tvSettingCards.ToArray())
            {
                pair.Key.KeyPress -= OnTvSettingCardKeyPress;
                pair.Key.FocusChange -= OnTvSettingCardFocusChanged;
            }

            _tvSettingCards.Clear();
            _nativePageRoot = null;
        }

        base.OnHandlerChanging(args);
    }

    private static bool IsAndroidTv()
    {
        // A TV is an Android device reporting the TV idiom; all other platforms skip the TV focus
        // code.
        return DeviceInfo.Current.Platform == DevicePlatform.Android &&
               DeviceInfo.Current.Idiom == DeviceIdiom.TV;
    }

    private static bool IsTvSelectKey(Keycode keyCode)
    {
        // Keys that count as select on a remote or gamepad: D-pad centre, Enter, numpad Enter,
        // gamepad A and Space.
        return keyCode == Keycode.DpadCenter ||
               keyCode == Keycode.Enter ||
               keyCode == Keycode.NumpadEnter ||
               keyCode == Keycode.ButtonA ||
               keyCode == Keycode.Space;
    }

    private static Color GetResourceColor(string resourceName, Color fallback)
    {
        // Falls back when there is no application, the key is missing, or the value is neither a
        // Color nor a SolidColorBrush.
        if (Application.Current?.Resources.TryGetValue(resourceName, out var value) != true)
            return fallback;

        if (value is Color color)
            return color;

        if (value is SolidColorBrush brush)
            return brush.Color;

        return fallback;
    }

    private static Color WithAlpha(Color color, float alpha)
    {
        // Keeps the colour's red, green and blue and replaces its alpha; for example, 0.12 gives
        // the faint focused-card background.
        return new Color(color.Red, color.Green, color.Blue, alpha);
    }
}
