/*
 * On Android TV, makes the About page usable with a remote. The page's native root view and three
 * action cards become focusable and get key handlers, and D-pad keys move focus between the cards,
 * hand it to the shell toolbar, or run the focused card's command. Native card views are tracked
 * in a dictionary keyed by native view, so a recreated handler is rebound without duplicate
 * subscriptions, and unloading or handler teardown unsubscribes them. On other devices, appearing
 * only loads the client ID.
 */
using Android.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using System;
using System.Collections.Generic;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using MobileClientV2.ViewModels;
using System.Linq;
using System.Threading.Tasks;
using View = Android.Views.View;

namespace MobileClientV2.Views {
    /// <summary>
    /// 关于页面 | Android TV 焦点支持
    /// TV 模式下为页面根容器和三个操作卡片配置原生焦点，并处理方向键导航
    /// </summary>
    public partial class AboutPage : ContentPage {
        private readonly AboutViewModel _viewModel;
        /// <summary>
        /// Set while the page is shown; neutral focus and TryFocusFirstAboutAction do nothing when
        /// it is false.
        /// </summary>
        private bool _isPageVisible;
        /// <summary>
        /// Native view of PageFocusRoot that currently has OnPageRootKeyPress attached; null until
        /// configured and after handler teardown.
        /// </summary>
        private View? _nativePageRoot;
        /// <summary>
        /// Maps each configured native card view to its Border. A recreated handler gives a new
        /// native key, so stale pairs are removed by card as well as by view.
        /// </summary>
        private readonly Dictionary<View, Border> _tvActionCards = new();

        public AboutPage(AboutViewModel viewModel) {
            InitializeComponent();
            BindingContext = _viewModel = viewModel;
        }

        protected override async void OnAppearing() {
            base.OnAppearing();
            _isPageVisible = true;
            // The client ID is awaited before any TV focus setup runs.
            await _viewModel.LoadClientIDAsync();

            if (!IsAndroidTv()) return;

            ConfigurePageRoot();
            ConfigureAllAboutActionCards();

            // The configure methods return early while a platform view is missing, so a second
            // pass after 120 ms picks up views created since the first.
            await Task.Delay(120);
            ConfigurePageRoot();
            ConfigureAllAboutActionCards();
            SetNeutralPageFocus();
        }

        protected override void OnDisappearing() {
            _isPageVisible = false;
            base.OnDisappearing();
        }

        /// <summary>PageFocusRoot 的原生 View 首次创建时配置 TV 焦点，重新导航时复用</summary>
        private void OnPageFocusRootHandlerChanged(object? sender, EventArgs e) {
            ConfigurePageRoot();
        }

        /// <summary>配置页面根容器为可聚焦状态，使 D-pad 事件能到达页面</summary>
        private void ConfigurePageRoot() {
            if (!IsAndroidTv()) return;

            // Unsubscribing first keeps exactly one handler even though this runs from OnAppearing
            // twice, HandlerChanged and SetNeutralPageFocus.
            if (_nativePageRoot != null) {
                _nativePageRoot.KeyPress -= OnPageRootKeyPress;
            }

            // Cleared up front so the field stays null if the platform view is not a native View.
            _nativePageRoot = null;

            if (PageFocusRoot.Handler?.PlatformView is not View nativeRoot) {
                return;
            }

            nativeRoot.Focusable = true;
            nativeRoot.FocusableInTouchMode = true;
            nativeRoot.Enabled = true;

            if (nativeRoot.Id == View.NoId) {
                nativeRoot.Id = View.GenerateViewId();
            }

            if (nativeRoot is ViewGroup nativeRootGroup) {
                // BeforeDescendants lets the root itself take focus ahead of its children, so key
                // events arrive here rather than at a child.
                nativeRootGroup.DescendantFocusability = DescendantFocusability.BeforeDescendants;
            }

            // DefaultFocusHighlightEnabled only exists from API 26; turning it off drops the
            // system focus overlay.
            if (OperatingSystem.IsAndroidVersionAtLeast(26)) {
                nativeRoot.DefaultFocusHighlightEnabled = false;
            }

            nativeRoot.KeyPress += OnPageRootKeyPress;
            _nativePageRoot = nativeRoot;
        }

        /// <summary>在页面根容器上捕获方向键，将焦点引导到内容卡片</summary>
        private void OnPageRootKeyPress(object? sender, View.KeyEventArgs e) {
            // Unhandled by default, so keys other than the four directions pass on to Android.
            e.Handled = false;
            if (e.Event?.Action != KeyEventActions.Down) return;
            // Repeats from a held key are ignored, so one press moves focus once.
            if (e.Event.RepeatCount > 0) return;

            switch (e.KeyCode) {
                case Keycode.DpadUp:
                case Keycode.DpadLeft:
                    e.Handled = true;
                    (Shell.Current as AppShell)?.TryFocusToolbarNavigationButton();
                    break;
                case Keycode.DpadDown:
                case Keycode.DpadRight:
                    e.Handled = true;
                    TryFocusFirstAboutAction();
                    break;
            }
        }

        /// <summary>将焦点交给页面根容器（菜单关闭时）</summary>
        private void SetNeutralPageFocus() {
            // Skipped while the flyout is open so focus is not pulled away from the menu.
            if (!IsAndroidTv() || !_isPageVisible || (Shell.Current?.FlyoutIsPresented ?? false)) {
                return;
            }

            ConfigurePageRoot();
            _nativePageRoot?.RequestFocus();
            _nativePageRoot?.Invalidate();
        }

        /// <summary>操作卡片 Handler 创建完成后额外配置一次焦点（兜底）</summary>
        private void OnAboutActionCardHandlerChanged(object? sender, System.EventArgs e) {
            if (sender is Border card) {
                ConfigureAboutActionCard(card);
            }
        }

        private void OnAboutActionCardUnloaded(object? sender, EventArgs e) {
            if (sender is Border card) {
                DetachAboutActionCard(card);
            }
        }

        private void ConfigureAllAboutActionCards() {
            if (!IsAndroidTv()) return;

            ConfigureAboutActionCard(WebsiteCard);
            ConfigureAboutActionCard(EmailCard);
            ConfigureAboutActionCard(ClientIdCard);
        }

        /// <summary>把卡片对应的原生 View 配置为可聚焦，并保存卡片引用</summary>
        private void ConfigureAboutActionCard(Border card) {
            if (!IsAndroidTv()) return;

            if (card.Handler?.PlatformView is not View nativeCard) {
                return;
            }

            // 清掉旧实例避免 Handler 重建后重复绑定或残留无效控件  ♻️
            foreach (var stale in _tvActionCards
                .Where(pair => pair.Key == nativeCard || pair.Value == card)
                .ToArray()) {
                stale.Key.KeyPress -= OnAboutActionCardKeyPress;
                stale.Key.FocusChange -= OnAboutActionCardFocusChanged;
                _tvActionCards.Remove(stale.Key);
            }

            // Also unsubscribes the current view itself, in case it carries handlers without being
            // in the dictionary, so the += below cannot double them.
            nativeCard.KeyPress -= OnAboutActionCardKeyPress;
            nativeCard.FocusChange -= OnAboutActionCardFocusChanged;

            nativeCard.Focusable = true;
            nativeCard.FocusableInTouchMode = true;
            nativeCard.Clickable = true;
            nativeCard.Enabled = true;

            if (nativeCard.Id == View.NoId) {
                nativeCard.Id = View.GenerateViewId();
            }

            if (nativeCard is ViewGroup nativeCardGroup) {
                // BlockDescendants keeps children from taking focus, so the card's own view is the
                // focus target and receives the keys.
                nativeCardGroup.DescendantFocusability = DescendantFocusability.BlockDescendants;
            }

            if (OperatingSystem.IsAndroidVersionAtLeast(26)) {
                nativeCard.DefaultFocusHighlightEnabled = false;
            }

            nativeCard.KeyPress += OnAboutActionCardKeyPress;
            nativeCard.FocusChange += OnAboutActionCardFocusChanged;

            _tvActionCards[nativeCard] = card;
            // Applies the visual for the current focus state right away instead of waiting for the
            // next focus change.
            ApplyAboutActionCardVisual(card, nativeCard.HasFocus);
        }

        private void DetachAboutActionCard(Border card) {
            foreach (var stale in _tvActionCards
                .Where(pair => pair.Value == card)
                .ToArray()) {
                stale.Key.KeyPress -= OnAboutActionCardKeyPress;
                stale.Key.FocusChange -= OnAboutActionCardFocusChanged;
                _tvActionCards.Remove(stale.Key);
            }
        }

        /// <summary>焦点变化时更新卡片视觉状态</summary>
        private void OnAboutActionCardFocusChanged(object? sender, View.FocusChangeEventArgs e) {
            // Ignores views no longer in the dictionary, such as ones detached after the event was
            // queued.
            if (sender is not View nativeCard ||
                !_tvActionCards.TryGetValue(nativeCard, out var card)) {
                return;
            }

            MainThread.BeginInvokeOnMainThread(() => {
                ApplyAboutActionCardVisual(card, e.HasFocus);
            });
        }

        private void ApplyAboutActionCardVisual(Border card, bool hasFocus) {
            // Focused example: with the accent colour, the stroke uses it at 0.95 alpha, 2 units
            // thick, and the background uses it at 0.12 alpha. Unfocused clears the stroke and
            // restores the flyout item background. Scale stays 1 in both states.
            var accentColor = GetResourceColor("AccentBlue", Colors.DodgerBlue);

            if (hasFocus) {
                card.Stroke = new SolidColorBrush(WithAlpha(accentColor, 0.95f));
                card.StrokeThickness = 2;
                card.BackgroundColor = WithAlpha(accentColor, 0.12f);
                card.Scale = 1;
            } else {
                card.Stroke = new SolidColorBrush(Colors.Transparent);
                card.StrokeThickness = 0;
                card.BackgroundColor = GetResourceColor("FlyoutItemBackground", Colors.Transparent);
                card.Scale = 1;
            }
        }

        /// <summary>处理方向键导航和确认键触发操作</summary>
        private void OnAboutActionCardKeyPress(object? sender, View.KeyEventArgs e) {
            e.Handled = false;
            if (sender is not View nativeCard ||
                !_tvActionCards.TryGetValue(nativeCard, out var card)) {
                return;
            }

            // Only the first Down of a press acts; repeats fall through unhandled.
            if (e.Event?.Action == KeyEventActions.Down && e.Event.RepeatCount == 0) {
                switch (e.KeyCode) {
                    case Keycode.DpadUp:
                        e.Handled = true;
                        _ = FocusPreviousAboutActionAsync(card);
                        return;
                    case Keycode.DpadDown:
                        e.Handled = true;
                        _ = FocusNextAboutActionAsync(card);
                        return;
                    case Keycode.DpadLeft:
                        e.Handled = true;
                        (Shell.Current as AppShell)?.TryFocusToolbarNavigationButton();
                        return;
                    case Keycode.DpadRight:
                        e.Handled = true;
                        // Right has no target, so focus is reasserted on the same card and the key
                        // is consumed, keeping Android from moving focus elsewhere.
                        nativeCard.RequestFocus();
                        nativeCard.Invalidate();
                        return;
                }

                if (IsTvSelectKey(e.KeyCode)) {
                    e.Handled = true;
                    ExecuteAboutAction(card);
                    return;
                }
            }

            // The action already ran on Down; consuming the matching Up keeps it from reaching
            // other handlers.
            if (e.Event?.Action == KeyEventActions.Up && IsTvSelectKey(e.KeyCode)) {
                e.Handled = true;
            }
        }

        /// <summary>聚焦第一个操作卡片</summary>
        internal bool TryFocusFirstAboutAction() {
            // Returns true once a focus attempt is started, not when focus actually lands.
            if (!IsAndroidTv() || !_isPageVisible) {
                return false;
            }

            _ = FocusAboutActionAsync(WebsiteCard);
            return true;
        }

        private Border[] GetAboutActionCards() {
            return [WebsiteCard, EmailCard, ClientIdCard];
        }

        /// <summary>焦点上移：前一个操作 → 滚动到它 → 请求焦点</summary>
        private async Task FocusPreviousAboutActionAsync(Border currentCard) {
            var cards = GetAboutActionCards();
            var currentIndex = Array.IndexOf(cards, currentCard);
            // Both the first card (index 0) and a card not in the list (-1) send focus up to the
            // toolbar.
            if (currentIndex <= 0) {
                (Shell.Current as AppShell)?.TryFocusToolbarNavigationButton();
                return;
            }

            await FocusAboutActionAsync(cards[currentIndex - 1]);
        }

        /// <summary>焦点下移：后一个操作 → 滚动到它 → 请求焦点</summary>
        private async Task FocusNextAboutActionAsync(Border currentCard) {
            var cards = GetAboutActionCards();
            var currentIndex = Array.IndexOf(cards, currentCard);
            if (currentIndex < 0) return;
            // On the last card, for example ClientIdCard at index 2 of 3, Down refocuses the same
            // card instead of leaving the list.
            if (currentIndex >= cards.Length - 1) {
                TryFocusAboutActionNow(currentCard);
                return;
            }

            await FocusAboutActionAsync(cards[currentIndex + 1]);
        }

        /// <summary>配置卡片 → 滚动到可见区域 → 多次重试请求原生焦点</summary>
        private async Task<bool> FocusAboutActionAsync(Border card) {
            // Configured first so the card has a dictionary entry for TryFocusAboutActionNow to
            // find.
            ConfigureAboutActionCard(card);

            try {
                await AboutScrollView.ScrollToAsync(card, ScrollToPosition.Center, false);
            } catch {
                // 滚动失败不阻断焦点请求 ⚡
            }

            // 焦点请求可能延迟到下一帧，重试兜底
            for (var attempt = 0; attempt < 8; attempt++) {
                // Each attempt runs on the main thread. After a failure it waits 60 ms, so eight
                // failures cost about 480 ms of delay before returning false.
                var focused = await MainThread.InvokeOnMainThreadAsync(() => TryFocusAboutActionNow(card));
                if (focused) return true;

                await Task.Delay(60);
            }

            return false;
        }

        private bool TryFocusAboutActionNow(Border card) {
            ConfigureAboutActionCard(card);

            // The stale-pair cleanup in ConfigureAboutActionCard leaves at most one entry per
            // card, so the first match decides the result.
            foreach (var entry in _tvActionCards) {
                if (entry.Value != card) continue;

                entry.Key.Focusable = true;
                entry.Key.FocusableInTouchMode = true;
                entry.Key.Enabled = true;
                var focused = entry.Key.RequestFocus();
                entry.Key.Invalidate();
                // HasFocus also counts as success, covering a card that already held focus.
                return focused || entry.Key.HasFocus;
            }

            // Reached when the card has no native view yet, which lets the caller's retry loop try
            // again.
            return false;
        }

        /// <summary>执行操作卡片的命令（打开网站/邮件/复制客户端ID）</summary>
        private void ExecuteAboutAction(Border card) {
            // A card that matches none of the three leaves the command null, and nothing runs.
            System.Windows.Input.ICommand? command = null;
            if (card == WebsiteCard) {
                command = _viewModel.OpenWebsiteCommand;
            } else if (card == EmailCard) {
                command = _viewModel.OpenEmailCommand;
            } else if (card == ClientIdCard) {
                command = _viewModel.CopyClientIDCommand;
            }

            // The command runs only when CanExecute returns true; a null command counts as not
            // executable.
            if (command?.CanExecute(null) == true) {
                command.Execute(null);
            }
        }

        /// <summary>Handler 销毁时清理事件订阅和缓存</summary>
        protected override void OnHandlerChanging(HandlerChangingEventArgs args) {
            // A null new handler means the page is leaving its native view, so every native
            // subscription is dropped and both caches are reset; configuration rebuilds them
            // later.
            if (args.NewHandler == null) {
                if (_nativePageRoot != null) {
                    _nativePageRoot.KeyPress -= OnPageRootKeyPress;
                }

                foreach (var card in _tvActionCards.ToArray()) {
                    card.Key.KeyPress -= OnAboutActionCardKeyPress;
                    card.Key.FocusChange -= OnAboutActionCardFocusChanged;
                }

                _tvActionCards.Clear();
                _nativePageRoot = null;
            }

            base.OnHandlerChanging(args);
        }

        private static bool IsAndroidTv() {
            // Both the Android platform and the TV idiom are required; other Android devices get
            // no TV focus setup.
            return DeviceInfo.Current.Platform == DevicePlatform.Android &&
                DeviceInfo.Current.Idiom == DeviceIdiom.TV;
        }

        private static bool IsTvSelectKey(Keycode keyCode) {
            // Centre, Enter, numpad Enter, Space and gamepad A all count as select.
            return keyCode == Keycode.DpadCenter ||
                keyCode == Keycode.Enter ||
                keyCode == Keycode.NumpadEnter ||
                keyCode == Keycode.Space ||
                keyCode == Keycode.ButtonA;
        }

        /// <summary>从 Application.Resources 读取颜色值，支持 Color 和 SolidColorBrush 两种类型</summary>
        private static Color GetResourceColor(string resourceName, Color fallback) {
            object? resource = null;
            // Falls back when there is no application, the key is missing, or the value is neither
            // a Color nor a SolidColorBrush.
            if (Application.Current?.Resources.TryGetValue(resourceName, out resource) != true) {
                return fallback;
            }

            if (resource is Color color) {
                return color;
            }

            if (resource is SolidColorBrush solidColorBrush) {
                return solidColorBrush.Color;
            }

            return fallback;
        }

        private static Color WithAlpha(Color color, float alpha) {
            // Keeps the red, green and blue channels and replaces only alpha, so 0.12f gives a
            // faint tint of the same colour.
            return new Color(color.Red, color.Green, color.Blue, alpha);
        }
    }
}
