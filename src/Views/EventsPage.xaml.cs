/*
 * Code-behind for a MAUI events page that turns taps, scrolls and view-model changes into calls on
 * an EventsViewModel and into a floating back-to-filters button. Popups are guarded by two
 * semaphores taken with a zero timeout, so a tap made while a guarded popup is still pending is
 * dropped rather than queued. Scroll handling, collection changes and header expand or collapse
 * all write one set of scroll fields, and UpdateBackToFiltersButtonAsync reads them to fade the
 * button in or out. _ignoreCollectionScroll stops scroll events raised by programmatic ScrollTo
 * calls from changing that state. View-model subscriptions made in the constructor are re-made or
 * removed in OnHandlerChanging.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using MobileClientV2.ViewModels;
using MobileClientV2.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using MobileClientV2.Controls;
using Microsoft.Maui;

namespace MobileClientV2.Views;

public partial class EventsPage : ContentPage
{
    private readonly EventsViewModel _vm;
    /// <summary>
    /// Set while OnAppearing awaits the server reload, so a second appearance during that await
    /// skips its own reload.
    /// </summary>
    private bool _isAppearing;

    /// <summary>
    /// Shared by the server popup and both date-time popups, so only one of these three can be open
    /// at once.
    /// </summary>
    private readonly SemaphoreSlim _inlinePopupGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Shared by the camera and event-type selections, independently of the inline popup gate.
    /// </summary>
    private readonly SemaphoreSlim _selectionPopupGate = new SemaphoreSlim(1, 1);
    private double _eventsVerticalOffset;
    private bool _isCollectionAwayFromTop;
    private bool _ignoreCollectionScroll;
    /// <summary>
    /// -1 means the list is empty; 0 means it is at its first item.
    /// </summary>
    private int _firstVisibleEventIndex = -1;
    private bool _isBackToFiltersVisible;
    /// <summary>
    /// Bumped on every button update that changes state; an animation that finishes after a newer
    /// update sees a different value and leaves the final state to the newer call.
    /// </summary>
    private int _backToFiltersAnimationVersion;

    public EventsPage(EventsViewModel viewModel)
    {
        InitializeComponent();
        BindableLayout.SetItemTemplate(IntervalOptionsLayout, CreateQuickIntervalTemplate());
        _vm = viewModel;
        BindingContext = _vm;

        _vm.PropertyChanged += OnViewModelPropertyChanged;
        _vm.Events.CollectionChanged += OnEventsCollectionChanged;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (_isAppearing) return;
        _isAppearing = true;

        try
        {
            // Servers are always reloaded on appearing; the finally clears the guard even when
            // loading throws.
            await _vm.EnsureServersLoadedAsync(forceReload: true);
        }
        finally
        {
            _isAppearing = false;
        }
    }

    private async void OnServerTapped(object sender, TappedEventArgs e)
    {
        // Пытаемся занять семафор без ожидания. Если уже занят — просто игнорим тап.
        if (!await _inlinePopupGate.WaitAsync(0)) return;
        try
        {
            // Reloads before showing the popup so the list is current; a null result means the
            // popup was dismissed and the selection is kept.
            await _vm.EnsureServersLoadedAsync(forceReload: true);

            if (_vm.Servers.Count > 0)
            {
                var selected = await ServerSelectPopup.ShowAsync(_vm.Servers);
                if (selected != null)
                {
                    _vm.SelectedServer = selected;
                }
            }
        }
        finally
        {
            _inlinePopupGate.Release();
        }
    }

    private async void OnCameraFilterTapped(object sender, TappedEventArgs e)
    {
        if (!await _selectionPopupGate.WaitAsync(0)) return;
        try
        {
            // Uses the cached server list, and the camera picker opens only once a server is
            // selected.
            await _vm.EnsureServersLoadedAsync(forceReload: false);

            if (_vm.SelectedServer != null)
            {
                await _vm.ShowCameraSelectionAsync();
            }
        }
        finally
        {
            _selectionPopupGate.Release();
        }
    }

    private async void OnEventTypesFilterTapped(object sender, TappedEventArgs e)
    {
        if (!await _selectionPopupGate.WaitAsync(0)) return;
        try
        {
            await _vm.ShowEventTypesSelectionAsync();
        }
        finally
        {
            _selectionPopupGate.Release();
        }
    }

    // --- ОБРАБОТЧИКИ ПИКЕРА ДАТЫ И ВРЕМЕНИ ---
    private async void OnDateTimeFromButtonTapped(object sender, TappedEventArgs e)
    {
        if (!await _inlinePopupGate.WaitAsync(0)) return;
        try
        {
            var selected = await DateTimeFromPopup.ShowAsync(Localizer.GetString("Common_SelectDateTime"), _vm.SelectedDateTimeFrom);
            if (selected.HasValue)
            {
                // A manual date clears any quick-interval choice. If From passes To, To is moved
                // to From plus 10 minutes: From 14:00 with To 13:30 gives To 14:10.
                _vm.ClearQuickIntervalSelection();
                _vm.SelectedDateTimeFrom = selected.Value;
                if (_vm.SelectedDateTimeFrom > _vm.SelectedDateTimeTo)
                {
                    _vm.SelectedDateTimeTo = _vm.SelectedDateTimeFrom.AddMinutes(10);
                }
            }
        }
        finally { _inlinePopupGate.Release(); }
    }

    private async void OnDateTimeToButtonTapped(object sender, TappedEventArgs e)
    {
        if (!await _inlinePopupGate.WaitAsync(0)) return;
        try
        {
            var selected = await DateTimeToPopup.ShowAsync(Localizer.GetString("Common_SelectDateTime"), _vm.SelectedDateTimeTo);
            if (selected.HasValue)
            {
                _vm.ClearQuickIntervalSelection();
                // Mirror of the From handler: To 09:00 with From 09:20 moves From to 08:50.
                _vm.SelectedDateTimeTo = selected.Value;
                if (_vm.SelectedDateTimeTo < _vm.SelectedDateTimeFrom)
                {
                    _vm.SelectedDateTimeFrom = _vm.SelectedDateTimeTo.AddMinutes(-10);
                }
            }
        }
        finally { _inlinePopupGate.Release(); }
    }

    private void OnToggleFiltersTapped(object sender, EventArgs e)
    {
        _vm.IsFiltersVisible = !_vm.IsFiltersVisible;
    }

    private void OnEventFrameTapped(object sender, TappedEventArgs e)
    {
        // Details open only for a tapped Event whose frame source exists; any other tap is
        // ignored.
        if (e.Parameter is not Event ev) return;
        if (!ev.HasFrameSource) return;

        EventDetailsPopup.Show(ev);
    }

    // --- ОБРАБОТЧИКИ ТАП-ЖЕСТОВ ДЛЯ ИНТЕРВАЛОВ ---

    private async void OnIntervalButtonPressed(object sender, EventArgs e)
    {
        if (sender is not Button button) return;

        // Немедленное нажатие: затемнить + лёгкое уменьшение
        button.Opacity = 0.55;
        // Paired with OnIntervalButtonReleased, which restores scale and the 0.55 opacity set
        // here.
        await button.ScaleTo(0.96, 60, Easing.CubicOut);
    }

    private async void OnIntervalButtonReleased(object sender, EventArgs e)
    {
        if (sender is not Button button) return;

        try
        {
            // Плавное возвращение к базовому значению
            await button.ScaleTo(1.0, 90, Easing.CubicOut);
        }
        finally
        {
            // Физическая страховка масштаба
            button.Scale = 1.0;
            button.Opacity = 1.0;
        }
    }

    private async void OnEventsCollectionScrolled(object sender, ItemsViewScrolledEventArgs e)
    {
        // Программный ScrollTo сам генерирует scroll-события — их игнорируем
        if (_ignoreCollectionScroll) return;

        // Negative offsets from overscroll bounce are clamped to 0.
        _eventsVerticalOffset = Math.Max(0, e.VerticalOffset);
        _firstVisibleEventIndex = e.FirstVisibleItemIndex;

        if (_vm.Events.Count == 0)
        {
            ResetCollectionScrollState();
            await UpdateBackToFiltersButtonAsync();
            return;
        }

        // The list counts as back at the top when the first visible index is 0 or less and either
        // the user scrolls upward (delta below -0.5) or the offset is at most 30.
        var isScrollingUp = e.VerticalDelta < -0.5;
        var hasReturnedToTop = _firstVisibleEventIndex <= 0 && isScrollingUp;
        hasReturnedToTop |= _firstVisibleEventIndex <= 0 && _eventsVerticalOffset <= 30;

        if (hasReturnedToTop)
        {
            ResetCollectionScrollState();
        }
        else
        {
            // Away from top needs index above 0 or offset above 220, so at index 0 an offset
            // between 30 and 220 while scrolling down changes nothing. Example: offset 250 sets it
            // true, offset 25 resets it.
            _isCollectionAwayFromTop = _firstVisibleEventIndex > 0 || _eventsVerticalOffset > 220;
        }

        await UpdateBackToFiltersButtonAsync();
    }

    private void ResetCollectionScrollState()
    {
        _eventsVerticalOffset = 0;
        _firstVisibleEventIndex = _vm.Events.Count > 0 ? 0 : -1;
        _isCollectionAwayFromTop = false;
    }

    private async void OnBackToFiltersClicked(object sender, EventArgs e)
    {
        // IsEnabled doubles as a re-entrancy guard while this scroll runs.
        if (!BackToFiltersButton.IsEnabled) return;

        BackToFiltersButton.IsEnabled = false;
        _ignoreCollectionScroll = true;

        try
        {
            if (_vm.IsHeaderCollapsed)
            {
                // The header is expanded first and given 80 ms to lay out before the scroll
                // starts.
                _vm.IsHeaderExpanded = true;
                await Task.Delay(80);
            }

            if (_vm.Events.Count > 0)
            {
                EventsCollection.ScrollTo(0, position: ScrollToPosition.Start, animate: true);
                // Waits roughly for the animated scroll; its scroll events are ignored meanwhile.
                await Task.Delay(250);
            }

            ResetCollectionScrollState();
        }
        finally
        {
            _ignoreCollectionScroll = false;
            BackToFiltersButton.IsEnabled = true;
        }

        // Runs after the flag is cleared so the reset state hides the button.
        await UpdateBackToFiltersButtonAsync();
    }

    private void OnBackToFiltersPressed(object sender, EventArgs e)
    {
        if (sender is Button button)
        {
            button.Opacity = 0.65;
        }
    }

    private void OnBackToFiltersReleased(object sender, EventArgs e)
    {
        if (sender is Button button)
        {
            button.Opacity = 1;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(EventsViewModel.IsHeaderExpanded) && e.PropertyName != nameof(EventsViewModel.IsHeaderCollapsed))
        {
            return;
        }

        // Captured before the 80 ms delay. If the list was at the top, it is pinned back to item 0
        // without animation after the header change; if it was scrolled away, its position is left
        // alone.
        var wasAwayFromTop = _isCollectionAwayFromTop;
        _ignoreCollectionScroll = true;

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                await Task.Delay(80);

                if (!wasAwayFromTop)
                {
                    if (_vm.Events.Count > 0)
                    {
                        EventsCollection.ScrollTo(0, position: ScrollToPosition.Start, animate: false);
                    }

                    _eventsVerticalOffset = 0;
                    _firstVisibleEventIndex = _vm.Events.Count > 0 ? 0 : -1;
                    _isCollectionAwayFromTop = false;
                }
            }
            finally
            {
                // A back-to-filters scroll still running (its button disabled) clears the flag itself.
                _ignoreCollectionScroll = !BackToFiltersButton.IsEnabled;
            }

            await UpdateBackToFiltersButtonAsync();
        });
    }

    private void OnEventsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // A Reset or an emptied list starts scroll tracking from scratch.
            if (_vm.Events.Count == 0 || e.Action == NotifyCollectionChangedAction.Reset)
            {
                ResetCollectionScrollState();
                await UpdateBackToFiltersButtonAsync();
                return;
            }

            // At the top, new items keep tracking at index 0; a scrolled-away state is kept
            // unchanged.
            if (!_isCollectionAwayFromTop)
            {
                _eventsVerticalOffset = 0;
                _firstVisibleEventIndex = 0;
            }

            await UpdateBackToFiltersButtonAsync();
        });
    }

    private async Task UpdateBackToFiltersButtonAsync()
    {
        var shouldShow = _vm.Events.Count > 0 && _isCollectionAwayFromTop;

        // Returns only when the wanted state and the real visibility already agree, so a button
        // left visible by an interrupted animation is still corrected.
        if (shouldShow == _isBackToFiltersVisible && BackToFiltersButton.IsVisible == shouldShow)
        {
            return;
        }

        _isBackToFiltersVisible = shouldShow;
        var animationVersion = ++_backToFiltersAnimationVersion;

        // Stops any running fade or scale before the new one starts.
        BackToFiltersButton.CancelAnimations();

        if (shouldShow)
        {
            BackToFiltersButton.IsVisible = true;
            BackToFiltersButton.InputTransparent = false;

            // A fully hidden button starts from opacity 0 and scale 0.82 so it pops in; a partly
            // visible one animates from its current values.
            if (BackToFiltersButton.Opacity < 0.01)
            {
                BackToFiltersButton.Opacity = 0;
                BackToFiltersButton.Scale = 0.82;
            }

            await Task.WhenAll(
                BackToFiltersButton.FadeTo(1, 120, Easing.CubicOut),
                BackToFiltersButton.ScaleTo(1, 140, Easing.CubicOut));

            // A newer update started during the animation and owns the final state.
            if (animationVersion != _backToFiltersAnimationVersion)
            {
                return;
            }

            BackToFiltersButton.Opacity = 1;
            BackToFiltersButton.Scale = 1;
            BackToFiltersButton.IsVisible = true;
            BackToFiltersButton.InputTransparent = false;
        }
        else
        {
            // Taps are blocked at once so a fading button cannot be pressed.
            BackToFiltersButton.InputTransparent = true;

            // Already hidden: only the end values are set, with no animation.
            if (!BackToFiltersButton.IsVisible)
            {
                BackToFiltersButton.Opacity = 0;
                BackToFiltersButton.Scale = 0.82;
                return;
            }

            await Task.WhenAll(
                BackToFiltersButton.FadeTo(0, 100, Easing.CubicIn),
                BackToFiltersButton.ScaleTo(0.82, 100, Easing.CubicIn));

            // Also stops if the button was asked to show again while fading out.
            if (animationVersion != _backToFiltersAnimationVersion || _isBackToFiltersVisible)
            {
                return;
            }

            BackToFiltersButton.IsVisible = false;
            BackToFiltersButton.Opacity = 0;
            BackToFiltersButton.Scale = 0.82;
        }
    }

    protected override void OnHandlerChanging(HandlerChangingEventArgs args)
    {
        // A null new handler means the page is leaving its native view, so the view-model handlers
        // are detached.
        if (args.NewHandler is null)
        {
            _vm.PropertyChanged -= OnViewModelPropertyChanged;
            _vm.Events.CollectionChanged -= OnEventsCollectionChanged;
        }
        else
        {
            // The singleton page gets a new handler when shown again; -= first keeps one subscription.
            _vm.PropertyChanged -= OnViewModelPropertyChanged;
            _vm.PropertyChanged += OnViewModelPropertyChanged;
            _vm.Events.CollectionChanged -= OnEventsCollectionChanged;
            _vm.Events.CollectionChanged += OnEventsCollectionChanged;
        }
        base.OnHandlerChanging(args);
    }
    protected override bool OnBackButtonPressed()
    {
        // Back closes the first open popup among these three in this order; TryClose returning
        // true consumes the back press, otherwise default handling runs.
        if (DateTimeFromPopup.TryClose()) return true;
        if (DateTimeToPopup.TryClose()) return true;
        if (ServerSelectPopup.TryClose()) return true;

        return base.OnBackButtonPressed();
    }
}
