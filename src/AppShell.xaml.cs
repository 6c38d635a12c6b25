/*
 * Builds the app's Shell: one FlyoutItem per section, added both to Shell Items and to a separate
 * collection bound to a custom flyout menu layout, with the startup item chosen from the section
 * passed in. On Android TV the events and user-actions sections are left out, and D-pad support is
 * added. Each rendered menu Border's native view is wired for key and focus events and tracked in
 * two dictionaries, item to Border and native view to item, then restyled to show focus and
 * selection. The native toolbar navigation ImageButton is found and made focusable; its select and
 * arrow keys open the flyout, pop a page, or hand focus into the current page. Menu navigation
 * goes through a semaphore so overlapping requests are dropped, and many steps are deferred with
 * Dispatcher or View.Post because the native views may not exist yet when Shell events fire.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Platform;
using MobileClientV2.Enums;
using MobileClientV2.Views;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Maui.Graphics;
using System.Threading;
using System.Threading.Tasks;
using ImageButton = Android.Widget.ImageButton;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace MobileClientV2;

public partial class AppShell : Shell
{
    /// <summary>
    /// Copied into ProductNameLabel once in the constructor; OnCultureChanged does not touch it.
    /// </summary>
    public string ProductName => "Revisor VMS";

    /// <summary>
    /// Kept as fields so OnCultureChanged can retitle them. eventsItem and userActionsItem are
    /// created even on TV, where they are never added to Items.
    /// </summary>
    private readonly FlyoutItem camerasItem;
    private readonly FlyoutItem serversItem;
    private readonly FlyoutItem layoutsItem;
    private readonly FlyoutItem userActionsItem;
    private readonly FlyoutItem eventsItem;
    private readonly FlyoutItem settingsItem;
    private readonly FlyoutItem aboutItem;
    /// <summary>
    /// Used with WaitAsync(0) in NavigateToFlyoutAsync as a non-blocking try-lock. A navigation
    /// requested while another runs returns at once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _navigationSemaphore = new(1, 1);
    /// <summary>
    /// Menu items in display order. It drives both the bound menu layout and D-pad up/down indexing
    /// in MoveTvFlyoutFocus, so it must hold the same items in the same order as Items.
    /// </summary>
    private readonly ObservableCollection<FlyoutItem> _flyoutMenuItems = new();
    /// <summary>
    /// Maps each menu item to the Border currently rendering it. Entries are added in
    /// ConfigureTvFlyoutItem and removed in DetachTvFlyoutItem when that Border unloads.
    /// </summary>
    private readonly Dictionary<FlyoutItem, Border> _tvFlyoutBorders = new();
    /// <summary>
    /// Reverse lookup for the key and focus handlers, which only receive the native Android view as
    /// sender.
    /// </summary>
    private readonly Dictionary<Android.Views.View, FlyoutItem> _tvFlyoutNativeItems = new();
    /// <summary>
    /// The only toolbar button carrying this class's handlers. When a different button is found,
    /// the handlers move to it.
    /// </summary>
    private ImageButton? _toolbarNavigationButton;
    /// <summary>
    /// Background saved before focus styling so OnToolbarNavigationFocusChanged can restore it when
    /// focus leaves.
    /// </summary>
    private Android.Graphics.Drawables.Drawable? _toolbarOriginalBackground;
    /// <summary>
    /// Item drawn with the focus outline. ApplyTvFlyoutItemVisual honors it only while the flyout
    /// is presented.
    /// </summary>
    private FlyoutItem? _tvFocusedFlyoutItem;

    public AppShell(StartupSection startupSection)
    {
        InitializeComponent();

        ProductNameLabel.Text = ProductName;
        MenuDescLabel.Text = Localizer.GetString("AppShell_MenuDesc");

        // Each section is a FlyoutItem holding one ShellContent whose DataTemplate creates the
        // page when Shell first needs it.
        camerasItem = new FlyoutItem
        {
            FlyoutIcon = "\uF03D",
            Title = Localizer.GetString("CamerasViewModel_AllCamerasTitle"),
            Items =
            {
                new ShellContent
                {
                    ContentTemplate = new DataTemplate(typeof(CamerasPage))
                }
            }
        };

        serversItem = new FlyoutItem
        {
            FlyoutIcon = "\uF233",
            Title = Localizer.GetString("ServersViewModel_Title"),
            Items =
            {
                new ShellContent
                {
                    ContentTemplate = new DataTemplate(typeof(ServersPage))
                }
            }
        };

        layoutsItem = new FlyoutItem
        {
            FlyoutIcon = "\uF0CE",
            Title = Localizer.GetString("LayoutsViewModel_Title"),
            Items =
            {
                new ShellContent
                {
                    ContentTemplate = new DataTemplate(typeof(LayoutsPage))
                }
            }
        };

        eventsItem = new FlyoutItem
        {
            FlyoutIcon = "\uF02D",
            Title = Localizer.GetString("EventsViewModel_Title"),
            Items =
            {
                new ShellContent
                {
                    ContentTemplate = new DataTemplate(typeof(EventsPage))
                }
            }
        };

        userActionsItem = new FlyoutItem
        {
            FlyoutIcon = "\uF14A",
            Title = Localizer.GetString("UserActionsViewModel_Title"),
            Items =
            {
                new ShellContent
                {
                    ContentTemplate = new DataTemplate(typeof(UserActionsPage))
                }
            }
        };

        settingsItem = new FlyoutItem
        {
            FlyoutIcon = "\uF0AD",
            Title = Localizer.GetString("SettingsViewModel_Title"),
            Items =
            {
                new ShellContent
                {
                    ContentTemplate = new DataTemplate(typeof(SettingsPage))
                }
            }
        };

        aboutItem = new FlyoutItem
        {
            FlyoutIcon = "\uF129",
            Title = Localizer.GetString("AboutViewModel_Title"),
            Items =
            {
                new ShellContent
                {
                    ContentTemplate = new DataTemplate(typeof(AboutPage))
                }
            }
        };

        // Computed once so that Items and _flyoutMenuItems get the same filtering.
        var isAndroidTv = IsAndroidTv();

        // Shell order; the _flyoutMenuItems additions below repeat it exactly.
        Items.Add(camerasItem);
        Items.Add(layoutsItem);
        Items.Add(serversItem);

        if (!isAndroidTv)
        {
            Items.Add(eventsItem);
            Items.Add(userActionsItem);
        }

        Items.Add(settingsItem);
        Items.Add(aboutItem);

        _flyoutMenuItems.Add(camerasItem);
        _flyoutMenuItems.Add(layoutsItem);
        _flyoutMenuItems.Add(serversItem);
        if (!isAndroidTv)
        {
            _flyoutMenuItems.Add(eventsItem);
            _flyoutMenuItems.Add(userActionsItem);
        }
        _flyoutMenuItems.Add(settingsItem);
        _flyoutMenuItems.Add(aboutItem);
        // The custom menu is rendered from this collection. ConfigureTvFlyoutItem expects each
        // rendered Border's BindingContext to be one of these items.
        BindableLayout.SetItemsSource(FlyoutMenuItemsLayout, _flyoutMenuItems);

        // Any startup section other than Servers lands on Cameras.
        CurrentItem = startupSection is StartupSection.Servers ? serversItem : camerasItem;

        // PropertyChanged drives TV focus when the flyout opens or closes, and Loaded and
        // Navigated rewire the toolbar button.
        Localizer.CultureChanged += OnCultureChanged;
        Loaded += OnShellLoaded;
        Navigated += OnShellNavigated;
        PropertyChanged += OnShellPropertyChanged;
    }

    /// <summary>
    /// Both Loaded and HandlerChanged configure the Border, because its native view can appear or
    /// be replaced after load; ConfigureTvFlyoutItem can safely run again on the same Border.
    /// </summary>
    private void OnTvFlyoutItemLoaded(object? sender, EventArgs e)
    {
        if (sender is Border border)
            ConfigureTvFlyoutItem(border);
    }

    private void OnTvFlyoutItemHandlerChanged(object? sender, EventArgs e)
    {
        if (sender is Border border)
            ConfigureTvFlyoutItem(border);
    }

    /// <summary>
    /// Unloading drops the Border's mappings and unhooks its native handlers.
    /// </summary>
    private void OnTvFlyoutItemUnloaded(object? sender, EventArgs e)
    {
        if (sender is Border border)
            DetachTvFlyoutItem(border);
    }

    /// <summary>
    /// Can be called repeatedly: handlers are removed before being added, so they never stack.
    /// Returns without effect off TV, when the BindingContext is not a FlyoutItem, or when the
    /// handler has no native view yet; PrepareTvFlyoutFocus calls it again later.
    /// </summary>
    private void ConfigureTvFlyoutItem(Border border)
    {
        if (!IsAndroidTv()) return;
        if (border.BindingContext is not FlyoutItem item) return;
        if (border.Handler?.PlatformView is not Android.Views.View nativeView) return;

        nativeView.KeyPress -= OnTvFlyoutItemKeyPress;
        nativeView.FocusChange -= OnTvFlyoutItemFocusChanged;
        nativeView.Focusable = true;
        nativeView.FocusableInTouchMode = true;
        nativeView.Clickable = true;
        nativeView.Enabled = true;

        if (nativeView.Id == Android.Views.View.NoId)
            nativeView.Id = Android.Views.View.GenerateViewId();

        // Blocking descendant focus keeps D-pad focus on the Border's own view, the one whose key
        // and focus handlers are attached here, not on a child inside it.
        if (nativeView is Android.Views.ViewGroup viewGroup)
            viewGroup.DescendantFocusability = Android.Views.DescendantFocusability.BlockDescendants;
        // DefaultFocusHighlightEnabled exists from API 26 (O). Turning it off leaves
        // ApplyTvFlyoutItemVisual as the only focus indicator.
        if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
            nativeView.DefaultFocusHighlightEnabled = false;

        nativeView.KeyPress += OnTvFlyoutItemKeyPress;
        nativeView.FocusChange += OnTvFlyoutItemFocusChanged;

        // A recycled Border may still be mapped under another item. That stale entry is removed so
        // only the current item points at this Border.
        foreach (var existing in _tvFlyoutBorders.Where(x => ReferenceEquals(x.Value, border)).ToArray())
            _tvFlyoutBorders.Remove(existing.Key);

        // Any other native view still mapped to this item is unhooked and removed. Only one native
        // view per item then delivers key and focus events.
        foreach (var existing in _tvFlyoutNativeItems.Where(x => ReferenceEquals(x.Value, item)).ToArray())
        {
            if (ReferenceEquals(existing.Key, nativeView))
                continue;

            existing.Key.KeyPress -= OnTvFlyoutItemKeyPress;
            existing.Key.FocusChange -= OnTvFlyoutItemFocusChanged;
            _tvFlyoutNativeItems.Remove(existing.Key);
        }

        _tvFlyoutBorders[item] = border;
        _tvFlyoutNativeItems[nativeView] = item;

        ApplyTvFlyoutItemVisual(item, border);
    }

    /// <summary>
    /// Handled starts false so unhandled keys continue to Android's own processing. Up and Down act
    /// only on the first key-down (RepeatCount 0), so holding a key moves focus one step. Select
    /// acts on key-up, and views not in the map are ignored.
    /// </summary>
    private void OnTvFlyoutItemKeyPress(object? sender, Android.Views.View.KeyEventArgs e)
    {
        e.Handled = false;
        if (sender is not Android.Views.View nativeView ||
            !_tvFlyoutNativeItems.TryGetValue(nativeView, out var item))
            return;

        if (e.Event?.Action == Android.Views.KeyEventActions.Down && e.Event.RepeatCount == 0)
        {
            switch (e.KeyCode)
            {
                case Android.Views.Keycode.DpadUp:
                    e.Handled = true;
                    MoveTvFlyoutFocus(item, -1);
                    return;
                case Android.Views.Keycode.DpadDown:
                    e.Handled = true;
                    MoveTvFlyoutFocus(item, 1);
                    return;
            }
        }

        if (e.Event?.Action != Android.Views.KeyEventActions.Up || !IsTvSelectKey(e.KeyCode))
            return;

        e.Handled = true;
        // Posted to the main thread and not awaited; the semaphore inside NavigateToFlyoutAsync
        // drops a second press that arrives mid-navigation.
        MainThread.BeginInvokeOnMainThread(() => _ = NavigateToFlyoutAsync(item));
    }

    /// <summary>
    /// The move clamps and does not wrap. With five TV items, index 0 with offset -1 stays at 0,
    /// and index 4 with offset +1 stays at 4. An item missing from the list does nothing.
    /// </summary>
    private void MoveTvFlyoutFocus(FlyoutItem currentItem, int offset)
    {
        var currentIndex = _flyoutMenuItems.IndexOf(currentItem);
        if (currentIndex < 0)
            return;

        var nextIndex = Math.Clamp(currentIndex + offset, 0, _flyoutMenuItems.Count - 1);
        var nextItem = _flyoutMenuItems[nextIndex];
        FocusTvFlyoutItem(nextItem, true);
    }

    /// <summary>
    /// Marks and restyles the item before checking for a native view, so the highlight moves even
    /// when focus cannot. Returns false when the item has no registered Border or the Border has no
    /// native view; PrepareTvFlyoutFocus treats false as a reason to retry.
    /// </summary>
    private bool FocusTvFlyoutItem(FlyoutItem item, bool scrollIntoView)
    {
        _tvFocusedFlyoutItem = item;
        RefreshTvFlyoutVisuals();

        if (!_tvFlyoutBorders.TryGetValue(item, out var border))
            return false;

        if (border.Handler?.PlatformView is not Android.Views.View nativeView)
            return false;

        // Posted to the view's message queue, so the focus request runs on a later UI pass. Its
        // result is not reflected in this method's return value.
        nativeView.Post(() =>
        {
            nativeView.RequestFocus();
            nativeView.Invalidate();
        });

        if (scrollIntoView)
        {
            // MakeVisible scrolls only as far as needed to bring the Border into view.
            Dispatcher.Dispatch(async () =>
            {
                try
                {
                    await FlyoutMenuScrollView.ScrollToAsync(border, ScrollToPosition.MakeVisible, true);
                }
                catch (Exception)
                {
                    // ignorar erros de scroll durante reciclagem de itens do Shell
                }
            });
        }

        return true;
    }

    /// <summary>
    /// Removes every item mapped to this Border and unhooks all native views mapped to those items.
    /// A Border that was never registered leaves both maps unchanged.
    /// </summary>
    private void DetachTvFlyoutItem(Border border)
    {
        foreach (var existing in _tvFlyoutBorders.Where(x => ReferenceEquals(x.Value, border)).ToArray())
        {
            var item = existing.Key;
            _tvFlyoutBorders.Remove(item);

            foreach (var nativeMapping in _tvFlyoutNativeItems.Where(x => ReferenceEquals(x.Value, item)).ToArray())
            {
                nativeMapping.Key.KeyPress -= OnTvFlyoutItemKeyPress;
                nativeMapping.Key.FocusChange -= OnTvFlyoutItemFocusChanged;
                _tvFlyoutNativeItems.Remove(nativeMapping.Key);
            }
        }
    }

    /// <summary>
    /// While the flyout is open, back only closes it and consumes the press. On TV, focus then goes
    /// to the toolbar button after 120 ms, once the flyout has had time to close.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        if (FlyoutIsPresented)
        {
            FlyoutIsPresented = false;

            if (IsAndroidTv())
            {
                Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(120), () =>
                {
                    TryFocusToolbarNavigationButton();
                });
            }

            return true;
        }

        return base.OnBackButtonPressed();
    }

    /// <summary>
    /// The target comes from the tap Parameter, or else from the TapGestureRecognizer's
    /// CommandParameter. A tap with neither is ignored.
    /// </summary>
    private async void OnFlyoutItemTapped(object? sender, TappedEventArgs e)
    {
        FlyoutItem? targetItem = null;

        if (e.Parameter is FlyoutItem parameterItem)
        {
            targetItem = parameterItem;
        }
        else if (sender is TapGestureRecognizer gesture && gesture.CommandParameter is FlyoutItem gestureItem)
        {
            targetItem = gestureItem;
        }

        if (targetItem is null)
            return;

        await NavigateToFlyoutAsync(targetItem);
    }

    /// <summary>
    /// Titles are set on the main thread because they feed bound UI. The TV-hidden items are
    /// retitled too, which keeps every field current.
    /// </summary>
    private void OnCultureChanged(object? sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            camerasItem.Title = Localizer.GetString("CamerasViewModel_AllCamerasTitle");
            serversItem.Title = Localizer.GetString("ServersViewModel_Title");
            layoutsItem.Title = Localizer.GetString("LayoutsViewModel_Title");
            eventsItem.Title = Localizer.GetString("EventsViewModel_Title");
            userActionsItem.Title = Localizer.GetString("UserActionsViewModel_Title");
            settingsItem.Title = Localizer.GetString("SettingsViewModel_Title");
            aboutItem.Title = Localizer.GetString("AboutViewModel_Title");
            MenuDescLabel.Text = Localizer.GetString("AppShell_MenuDesc");
            RefreshTvFlyoutVisuals();
        });
    }

    /// <summary>
    /// A CurrentItem change restyles on every platform, while FlyoutIsPresented matters only on TV.
    /// Opening the flyout seeds the highlight at the current item and starts the focus retries;
    /// closing clears it so no Border keeps an outline.
    /// </summary>
    private void OnShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CurrentItem))
        {
            RefreshTvFlyoutVisuals();
            return;
        }

        if (e.PropertyName != nameof(FlyoutIsPresented))
            return;

        if (!IsAndroidTv())
            return;

        if (!FlyoutIsPresented)
        {
            _tvFocusedFlyoutItem = null;
            RefreshTvFlyoutVisuals();
            return;
        }

        _tvFocusedFlyoutItem = CurrentItem as FlyoutItem;
        RefreshTvFlyoutVisuals();
        PrepareTvFlyoutFocus(0);
    }

    /// <summary>
    /// Retries every 60 ms until the target's Border exists and can take focus, and stops early if
    /// the flyout closes. That is at most 11 calls (attempt 0 through 10), about 600 ms. Each pass
    /// reconfigures the registered Borders, whose native views may have been recreated.
    /// </summary>
    private void PrepareTvFlyoutFocus(int attempt)
    {
        if (!FlyoutIsPresented)
            return;

        foreach (var item in _flyoutMenuItems)
        {
            if (_tvFlyoutBorders.TryGetValue(item, out var border))
                ConfigureTvFlyoutItem(border);
        }

        // Falls back to the first menu item when CurrentItem is not a FlyoutItem.
        var target = (CurrentItem as FlyoutItem) ?? _flyoutMenuItems.FirstOrDefault();
        if (target is not null && FocusTvFlyoutItem(target, true))
            return;

        if (attempt >= 10)
            return;

        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(60), () =>
        {
            PrepareTvFlyoutFocus(attempt + 1);
        });
    }

    /// <summary>
    /// Waits 150 ms after load so the native toolbar has a chance to contain its navigation button
    /// before the search.
    /// </summary>
    private void OnShellLoaded(object? sender, EventArgs e)
    {
        if (!IsAndroidTv())
            return;

        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(150), ConfigureToolbarNavigationButton);
    }

    /// <summary>
    /// Restyles on every platform. On TV the toolbar button is searched again at 40, 120, 260 and
    /// 450 ms, since Shell may show or swap it after navigating; repeated calls on the same button
    /// only rewire it.
    /// </summary>
    private void OnShellNavigated(object? sender, ShellNavigatedEventArgs e)
    {
        RefreshTvFlyoutVisuals();

        if (!IsAndroidTv())
            return;

        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(40), ConfigureToolbarNavigationButton);
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(120), ConfigureToolbarNavigationButton);
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(260), ConfigureToolbarNavigationButton);
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(450), ConfigureToolbarNavigationButton);
    }

    /// <summary>
    /// The zero-timeout wait returns false if another navigation holds the semaphore, and the
    /// request is dropped. Pushed pages are popped without animation so the new section opens at
    /// its root. Exceptions are swallowed, and finally always releases, so a failure never leaves
    /// navigation locked.
    /// </summary>
    private async Task NavigateToFlyoutAsync(FlyoutItem targetItem)
    {
        if (!await _navigationSemaphore.WaitAsync(0))
            return;

        try
        {
            if (Navigation.NavigationStack.Count > 1)
                await Navigation.PopToRootAsync(false);

            if (!ReferenceEquals(CurrentItem, targetItem))
                CurrentItem = targetItem;

            RefreshTvFlyoutVisuals();
            FlyoutIsPresented = false;

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                await Task.Delay(50);
                FlyoutIsPresented = false;
            }
        }
        catch (Exception)
        {
            // manter app estável em cenários de navegação concorrente
        }
        finally
        {
            _navigationSemaphore.Release();
        }
    }

    /// <summary>
    /// Focus takes precedence over selection, and selection over the normal style. With AccentBlue,
    /// a focused item gets a 16% alpha fill and an 85% alpha outline 2 units thick. A selected item
    /// gets a 7% fill and no outline, and the rest use FlyoutItemBackground or transparent. Scale
    /// is 1.0 in every branch.
    /// </summary>
    private void ApplyTvFlyoutItemVisual(FlyoutItem item, Border border)
    {
        var accentBlue = GetResourceColor("AccentBlue", Colors.DodgerBlue);
        var normalBackground = GetResourceColor("FlyoutItemBackground", Colors.Transparent);
        var isFocused = FlyoutIsPresented && ReferenceEquals(_tvFocusedFlyoutItem, item);
        var isSelected = ReferenceEquals(CurrentItem, item);

        if (isFocused)
        {
            border.BackgroundColor = WithAlpha(accentBlue, 0.16f);
            border.Stroke = new SolidColorBrush(WithAlpha(accentBlue, 0.85f));
            border.StrokeThickness = 2;
            border.Scale = 1.0;
            return;
        }

        if (isSelected)
        {
            border.BackgroundColor = WithAlpha(accentBlue, 0.07f);
            border.StrokeThickness = 0;
            border.Scale = 1.0;
            return;
        }

        border.BackgroundColor = normalBackground;
        border.StrokeThickness = 0;
        border.Scale = 1.0;
    }

    /// <summary>
    /// Only items with a registered Border are touched. Off TV no Border is ever registered, so
    /// this does nothing there.
    /// </summary>
    private void RefreshTvFlyoutVisuals()
    {
        foreach (var item in _flyoutMenuItems)
        {
            if (_tvFlyoutBorders.TryGetValue(item, out var border))
                ApplyTvFlyoutItemVisual(item, border);
        }
    }

    /// <summary>
    /// Gaining focus sets the highlighted item. Losing focus clears it only when the flyout is
    /// closed and it still points here; while the flyout is open the value stays until the next
    /// focus gain replaces it. The restyle is posted to the main thread.
    /// </summary>
    private void OnTvFlyoutItemFocusChanged(object? sender, Android.Views.View.FocusChangeEventArgs e)
    {
        if (sender is not Android.Views.View nativeView ||
            !_tvFlyoutNativeItems.TryGetValue(nativeView, out var item))
            return;

        if (e.HasFocus)
            _tvFocusedFlyoutItem = item;
        else if (!FlyoutIsPresented && ReferenceEquals(_tvFocusedFlyoutItem, item))
            _tvFocusedFlyoutItem = null;

        MainThread.BeginInvokeOnMainThread(RefreshTvFlyoutVisuals);
    }

    /// <summary>
    /// Returns false when the element has no native Android view; otherwise it returns Android's
    /// RequestFocus result.
    /// </summary>
    private static bool RequestNativeFocus(VisualElement element)
    {
        if (element.Handler?.PlatformView is not Android.Views.View nativeView)
            return false;

        return nativeView.RequestFocus();
    }

    /// <summary>
    /// Searches the main activity's decor view for the toolbar button and wires it for the D-pad.
    /// Handlers come off the previous button first, so repeated calls leave one set on one button.
    /// The background is captured only when the instance changes; capturing again on the same
    /// button could store the focus drawable set by OnToolbarNavigationFocusChanged.
    /// </summary>
    private void ConfigureToolbarNavigationButton()
    {
        if (!IsAndroidTv())
            return;

        var activity = MainActivity.Instance;
        if (activity?.Window?.DecorView is null)
            return;

        var toolbarButton = FindToolbarNavigationButton(activity.Window.DecorView);
        if (toolbarButton is null)
            return;

        var shouldCaptureOriginalBackground = !ReferenceEquals(_toolbarNavigationButton, toolbarButton);

        if (_toolbarNavigationButton is not null)
        {
            _toolbarNavigationButton.FocusChange -= OnToolbarNavigationFocusChanged;
            _toolbarNavigationButton.KeyPress -= OnToolbarNavigationKeyPress;
        }

        if (shouldCaptureOriginalBackground)
            _toolbarOriginalBackground = toolbarButton.Background;

        _toolbarNavigationButton = toolbarButton;
        toolbarButton.Focusable = true;
        toolbarButton.FocusableInTouchMode = true;
        toolbarButton.Clickable = true;
        toolbarButton.Enabled = true;
        if (toolbarButton.Id == Android.Views.View.NoId)
            toolbarButton.Id = Android.Views.View.GenerateViewId();
        if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
            toolbarButton.DefaultFocusHighlightEnabled = false;
        toolbarButton.FocusChange += OnToolbarNavigationFocusChanged;
        toolbarButton.KeyPress += OnToolbarNavigationKeyPress;
        toolbarButton.Invalidate();
    }

    /// <summary>
    /// Prefers a direct, visible ImageButton child of the toolbar. Otherwise it falls back to the
    /// first ImageButton anywhere below the toolbar, depth-first, whether visible or not.
    /// </summary>
    private static ImageButton? FindToolbarNavigationButton(Android.Views.View root)
    {
        var toolbar = FindDescendant<Toolbar>(root);
        if (toolbar is null)
            return null;

        // No modo FlyoutLayoutBehavior.Split, o Shell não exibe o hambúrguer/back usando o botão padrão
        // de App Bar vindo de NavigationIcon. Ele gera um ImageButton dentro do toolbar e só mostra esse
        // botão nativo quando o item atual não é gerenciado por flyout (ex.: CameraViewPage). Se ele
        // estiver visível, é exatamente o botão que queremos receber no D-pad.
        for (var index = 0; index < toolbar.ChildCount; index++)
        {
            var child = toolbar.GetChildAt(index);
            if (child is ImageButton imageButton && imageButton.Visibility == Android.Views.ViewStates.Visible)
                return imageButton;
        }

        return FindDescendant<ImageButton>(toolbar);
    }

    /// <summary>
    /// On focus, the button gets a rounded translucent accent fill, an accent tint and a 1.08 scale
    /// over 90 ms. On blur, it gets back the captured background, loses the tint and returns to
    /// scale 1.
    /// </summary>
    private void OnToolbarNavigationFocusChanged(object? sender, Android.Views.View.FocusChangeEventArgs e)
    {
        if (sender is not ImageButton imageButton)
            return;

        if (e.HasFocus)
        {
            var accentColor = GetResourceColor("AccentBlue", Colors.DodgerBlue);
            imageButton.Background = CreateToolbarFocusBackground(accentColor);
            imageButton.SetColorFilter(accentColor.ToPlatform());
            imageButton.Animate()?.ScaleX(1.08f).ScaleY(1.08f).SetDuration(90).Start();
        }
        else
        {
            imageButton.Background = _toolbarOriginalBackground;
            imageButton.ClearColorFilter();
            imageButton.Animate()?.ScaleX(1f).ScaleY(1f).SetDuration(90).Start();
        }

        imageButton.Invalidate();
    }

    /// <summary>
    /// The corner radius is 12 dp in pixels, so density 2.0 gives 24 px; density is 1 when display
    /// metrics are unavailable. The fill is the accent color at 18% alpha.
    /// </summary>
    private static Android.Graphics.Drawables.GradientDrawable CreateToolbarFocusBackground(Color accentColor)
    {
        var density = Android.App.Application.Context.Resources?.DisplayMetrics?.Density ?? 1f;
        var focusBackground = new Color(accentColor.Red, accentColor.Green, accentColor.Blue, 0.18f);

        var drawable = new Android.Graphics.Drawables.GradientDrawable();
        drawable.SetColor(focusBackground.ToPlatform());
        drawable.SetCornerRadius(12 * density);

        return drawable;
    }

    /// <summary>
    /// On select key-up, the button pops one page if a page is pushed and otherwise opens the
    /// flyout. Arrows act only on the first key-down. Up and Left keep focus on the button. Down
    /// and Right offer focus to the current page, checked in the order Servers, Cameras, Layouts,
    /// About, Settings; when that page's method returns false, Android's default focus search
    /// proceeds. Any other page keeps focus on the button.
    /// </summary>
    private void OnToolbarNavigationKeyPress(object? sender, Android.Views.View.KeyEventArgs e)
    {
        e.Handled = false;
        if (e.Event?.Action == Android.Views.KeyEventActions.Up && IsTvSelectKey(e.KeyCode))
        {
            e.Handled = true;
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    if (IsToolbarBackMode())
                    {
                        if (Navigation.NavigationStack.Count > 1)
                            await Navigation.PopAsync(false);
                    }
                    else
                    {
                        FlyoutIsPresented = true;
                    }
                }
                catch (Exception)
                {
                    // Ignorar erros ao interagir com o botão nativo no Android TV
                }
            });
            return;
        }

        if (e.Event?.Action != Android.Views.KeyEventActions.Down || e.Event.RepeatCount > 0)
            return;

        switch (e.KeyCode)
        {
            case Android.Views.Keycode.DpadUp:
            case Android.Views.Keycode.DpadLeft:
                e.Handled = true;
                _toolbarNavigationButton?.RequestFocus();
                break;
            case Android.Views.Keycode.DpadDown:
            case Android.Views.Keycode.DpadRight:
                if (GetCurrentServersPage() is { } serversPage)
                    e.Handled = serversPage.TryFocusFirstServerOrAdd();
                else if (GetCurrentCamerasPage() is { } camerasPage)
                    e.Handled = camerasPage.TryFocusTvHeader();
                else if (GetCurrentLayoutsPage() is { } layoutsPage)
                    e.Handled = layoutsPage.TryFocusFirstProfileOrAdd();
                else if (GetCurrentAboutPage() is { } aboutPage)
                    e.Handled = aboutPage.TryFocusFirstAboutAction();
                else if (GetCurrentSettingsPage() is { } settingsPage)
                    e.Handled = settingsPage.TryFocusFirstTvSetting();
                else
                {
                    e.Handled = true;
                    _toolbarNavigationButton?.RequestFocus();
                }
                break;
        }
    }

    private static bool IsTvSelectKey(Android.Views.Keycode keyCode)
    {
        return keyCode == Android.Views.Keycode.Enter
            || keyCode == Android.Views.Keycode.DpadCenter
            || keyCode == Android.Views.Keycode.NumpadEnter
            || keyCode == Android.Views.Keycode.ButtonA
            || keyCode == Android.Views.Keycode.Space;
    }

    /// <summary>
    /// This finder and the four below check Shell's CurrentPage first, then the top of the
    /// navigation stack.
    /// </summary>
    private ServersPage? GetCurrentServersPage()
    {
        return CurrentPage as ServersPage ?? Navigation.NavigationStack.LastOrDefault() as ServersPage;
    }

    private SettingsPage? GetCurrentSettingsPage()
    {
        if (CurrentPage is SettingsPage settingsPage)
            return settingsPage;

        return Navigation.NavigationStack.LastOrDefault() as SettingsPage;
    }

    private LayoutsPage? GetCurrentLayoutsPage()
    {
        if (CurrentPage is LayoutsPage layoutsPage)
            return layoutsPage;

        return Navigation.NavigationStack.LastOrDefault() as LayoutsPage;
    }

    private AboutPage? GetCurrentAboutPage()
    {
        if (CurrentPage is AboutPage aboutPage)
            return aboutPage;

        return Navigation.NavigationStack.LastOrDefault() as AboutPage;
    }

    private CamerasPage? GetCurrentCamerasPage()
    {
        if (CurrentPage is CamerasPage camerasPage)
            return camerasPage;

        var lastNavigationPage = Navigation.NavigationStack.LastOrDefault();
        if (lastNavigationPage is CamerasPage navigatedCamerasPage)
            return navigatedCamerasPage;

        return null;
    }

    /// <summary>
    /// Re-finds and rewires the button before requesting focus. If the immediate request fails, one
    /// more request is posted to the button's queue. The return value reflects only the immediate
    /// attempt, so focus may still arrive after false is returned.
    /// </summary>
    internal bool TryFocusToolbarNavigationButton()
    {
        if (!IsAndroidTv())
            return false;

        ConfigureToolbarNavigationButton();

        var button = _toolbarNavigationButton;
        if (button is null || button.Visibility != Android.Views.ViewStates.Visible)
            return false;

        button.Focusable = true;
        button.FocusableInTouchMode = true;
        button.Clickable = true;
        button.Enabled = true;

        var focused = button.RequestFocus();
        button.Invalidate();

        if (!focused && !button.HasFocus)
        {
            button.Post(() =>
            {
                button.Focusable = true;
                button.FocusableInTouchMode = true;
                button.Enabled = true;
                button.RequestFocus();
                button.Invalidate();
            });
        }

        return focused || button.HasFocus;
    }

    /// <summary>
    /// False off TV, before any button has been found, or when the wired button lacks focus.
    /// </summary>
    internal bool HasToolbarNavigationFocus()
    {
        return IsAndroidTv() && _toolbarNavigationButton is not null && _toolbarNavigationButton.HasFocus;
    }

    internal void RefreshToolbarNavigationButton()
    {
        if (!IsAndroidTv())
            return;

        ConfigureToolbarNavigationButton();
    }

    /// <summary>
    /// Pre-order depth-first search: the root is tested before its children, and children in index
    /// order, so the first match along the earliest branch wins.
    /// </summary>
    private static T? FindDescendant<T>(Android.Views.View root) where T : Android.Views.View
    {
        if (root is null)
            return null;

        if (root is T match)
            return match;

        if (root is not Android.Views.ViewGroup viewGroup)
            return null;

        for (var index = 0; index < viewGroup.ChildCount; index++)
        {
            var child = viewGroup.GetChildAt(index);
            var result = FindDescendant<T>(child!);
            if (result is not null)
                return result;
        }

        return null;
    }

    /// <summary>
    /// Accepts a resource stored as a Color or as a SolidColorBrush. No application, a missing key
    /// or any other type yields the fallback.
    /// </summary>
    private static Color GetResourceColor(string resourceName, Color fallback)
    {
        if (Application.Current?.Resources.TryGetValue(resourceName, out var resource) != true)
            return fallback;

        return resource switch
        {
            Color color => color,
            SolidColorBrush solidColorBrush => solidColorBrush.Color,
            _ => fallback
        };
    }

    /// <summary>
    /// Replaces alpha rather than scaling it: a color at 0.5 alpha given 0.16 ends at 0.16, not
    /// 0.08.
    /// </summary>
    private static Color WithAlpha(Color color, float alpha)
    {
        return new Color(color.Red, color.Green, color.Blue, alpha);
    }

    /// <summary>
    /// Evaluated on each call. The constructor's result alone decides which sections exist.
    /// </summary>
    private static bool IsAndroidTv()
    {
        return DeviceInfo.Current.Platform == DevicePlatform.Android && DeviceInfo.Current.Idiom == DeviceIdiom.TV;
    }

    /// <summary>
    /// The toolbar select key pops a page in this mode and opens the flyout otherwise.
    /// </summary>
    private bool IsToolbarBackMode()
    {
        return Navigation.NavigationStack.Count > 1;
    }

    /// <summary>
    /// Adds every ImageButton in the subtree, the root included, in depth-first order; null
    /// children are skipped.
    /// </summary>
    private static void CollectImageButtons(Android.Views.View root, ICollection<ImageButton> result)
    {
        if (root is ImageButton imageButton)
            result.Add(imageButton);

        if (root is not Android.Views.ViewGroup viewGroup)
            return;

        for (var index = 0; index < viewGroup.ChildCount; index++)
        {
            var child = viewGroup.GetChildAt(index);
            if (child is not null)
                CollectImageButtons(child, result);
        }
    }
}
