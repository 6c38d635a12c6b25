/*
 * Shows a picker overlay for choosing one string from a list and returns the choice as an
 * awaitable task. ShowAsync fills the list, picks a starting selection, makes the view visible and
 * keeps a TaskCompletionSource. CompletePopup later resolves it with the chosen string, or with
 * null for cancel. On Android TV it also hooks the native RecyclerView and button views behind the
 * MAUI controls, so D-pad keys move the selection, move focus between list and buttons, and
 * confirm or cancel. Select keys take effect only on key release after a matching key-down, using
 * a shared pressed flag and a pending action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Views;
using AndroidX.RecyclerView.Widget;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Platform;
using View = Android.Views.View;

namespace MobileClientV2.Controls
{
    public partial class CustomPickerPopup : ContentView
    {
        /// <summary>
        /// Pending result of the current showing. It is non-null only while a showing is open and
        /// is cleared before completion, so the next ShowAsync starts fresh.
        /// </summary>
        private TaskCompletionSource<string>? _tcs;
        /// <summary>
        /// List built from the items given to the latest ShowAsync; MoveTvSelection indexes into
        /// it.
        /// </summary>
        private List<string> _items = new List<string>();
        /// <summary>
        /// Selection not yet confirmed. OK and the TV select keys return it, while Cancel and Back
        /// return null instead.
        /// </summary>
        private string? _tempSelectedItem;
        /// <summary>
        /// Native list view that currently carries OnTvItemsListKeyPress, kept so that exact
        /// handler can be removed before rehooking or on detach.
        /// </summary>
        private RecyclerView? _tvItemsRecyclerView;
        /// <summary>
        /// Native button views hooked for TV keys and focus. Comparing an event sender against
        /// these references tells Cancel apart from OK.
        /// </summary>
        private View? _tvCancelButton;
        private View? _tvOkButton;
        /// <summary>
        /// Set on a select key-down and consumed by the matching key-up together with
        /// _tvSelectReleaseAction. A key-up with no armed key-down is swallowed and runs nothing.
        /// </summary>
        private bool _tvSelectKeyPressed;
        private Action? _tvSelectReleaseAction;

        public CustomPickerPopup()
        {
            InitializeComponent(); // initialize from XAML

            // Attach event handlers in code-behind
            OkButton.Clicked += OnOkButtonClicked;
            CancelButton.Clicked += OnCancelButtonClicked;
            ItemsList.SelectionChanged += OnItemsListSelectionChanged;

            // Set localized text on buttons
            CancelButton.Text = Localizer.GetString("Common_Cancel");
            OkButton.Text = Localizer.GetString("Common_Ok");

            // OnParentSet removes this handler before adding it again, so attaching to a parent
            // does not leave two subscriptions.
            Localizer.CultureChanged += Localizer_CultureChanged;
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();

            // Only a removal from the visual tree unsubscribes; being re-parented keeps the
            // native key hooks and subscribes to culture changes again.
            if (Parent is not null)
            {
                Localizer.CultureChanged -= Localizer_CultureChanged;
                Localizer.CultureChanged += Localizer_CultureChanged;
                return;
            }

            Localizer.CultureChanged -= Localizer_CultureChanged;
            DetachTvControls();
        }

        private void OnOkButtonClicked(object? sender, EventArgs e)
        {
            CompletePopup(_tempSelectedItem);
        }

        private void OnCancelButtonClicked(object? sender, EventArgs e)
        {
            CompletePopup(null);
        }

        private void OnItemsListSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Only records the pick. The popup stays open until OK, Cancel or a TV select key.
            _tempSelectedItem = e.CurrentSelection.FirstOrDefault()?.ToString();
        }

        public Task<string?> ShowAsync(string title, IEnumerable<string> items, string? selectedItem = null)
        {
            // A showing still open hands its own task back, so its awaiting caller is not dropped.
            if (_tcs != null) return _tcs.Task;

            // Clears a select key-down left over from earlier, so releasing a key pressed before
            // this showing cannot complete it.
            ResetTvSelectAction();
            // RunContinuationsAsynchronously keeps the awaiting caller's code from running inline
            // inside CompletePopup, which may be called from a click or key handler.
            _tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            TitleLabel.Text = title;
            // Enumerates the sequence once, into a list that MoveTvSelection can index.
            _items = items.ToList();
            ItemsList.ItemsSource = _items;
            _tempSelectedItem = selectedItem;

            // If a selectedItem is provided, set it as the selected item.
            if (!string.IsNullOrWhiteSpace(selectedItem) && _items.Contains(selectedItem))
            {
                ItemsList.SelectedItem = selectedItem;
            }
            else if (_items.Count > 0)
            {
                // Default to first item if none is provided or found.
                _tempSelectedItem = _items[0];
                ItemsList.SelectedItem = _items[0];
            }

            IsVisible = true; // Show the popup
            if (IsAndroidTv())
            {
                // Native setup and focus run after a 100 ms delay rather than inline.
                // InitializeTvNavigation checks IsVisible again because the popup may have closed
                // in between.
                Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(100), InitializeTvNavigation);
            }
            return _tcs.Task;
        }


        /// <summary>
        /// _tcs is cleared before the result is set, so a continuation that calls ShowAsync again
        /// opens a new showing rather than getting the finished task. With no showing open, this
        /// only hides the view.
        /// </summary>
        private void CompletePopup(string? result)
        {
            ResetTvSelectAction();
            var completion = _tcs;
            _tcs = null;

            IsVisible = false;
            completion?.TrySetResult(result);
        }

        private void Localizer_CultureChanged(object? sender, EventArgs e)
        {
            // Update translations for static labels in this popup.
            CancelButton.Text = Localizer.GetString("Common_Cancel");
            OkButton.Text = Localizer.GetString("Common_Ok");
        }

        /// <summary>
        /// Arms an action that runs on the release of a select key rather than on its press.
        /// </summary>
        private void BeginTvSelectAction(Action action)
        {
            _tvSelectKeyPressed = true;
            _tvSelectReleaseAction = action;
        }

        /// <summary>
        /// Returns true for any select-key release, which is marked handled. The armed action runs
        /// only if a key-down set it, so this method also finishes presses begun on another hooked
        /// view.
        /// </summary>
        private bool CompleteTvSelectActionOnKeyUp(View.KeyEventArgs e)
        {
            if (e.Event!.Action != KeyEventActions.Up || !IsTvSelectKey(e.KeyCode))
            {
                return false;
            }

            e.Handled = true;
            if (!_tvSelectKeyPressed)
            {
                return true;
            }

            // The action is read and cleared before it runs, so nothing it triggers can see or run
            // it a second time.
            var action = _tvSelectReleaseAction;
            _tvSelectKeyPressed = false;
            _tvSelectReleaseAction = null;
            action?.Invoke();
            return true;
        }

        private void ResetTvSelectAction()
        {
            _tvSelectKeyPressed = false;
            _tvSelectReleaseAction = null;
        }

        /// <summary>
        /// Hooks the new native view when the list's handler changes.
        /// </summary>
        private void OnTvItemsListHandlerChanged(object? sender, EventArgs e)
        {
            ConfigureTvItemsList();
        }

        /// <summary>
        /// Only unhooks here. The next ConfigureTvItemsList call hooks again.
        /// </summary>
        private void OnTvItemsListUnloaded(object? sender, EventArgs e)
        {
            DetachTvItemsList();
        }

        private void OnTvPopupButtonHandlerChanged(object? sender, EventArgs e)
        {
            ConfigureTvPopupButtons();
        }

        private void OnTvPopupButtonUnloaded(object? sender, EventArgs e)
        {
            ConfigureTvPopupButtons();
        }

        /// <summary>
        /// Focus goes to the list when it has items, otherwise to Cancel, giving the remote a
        /// starting point.
        /// </summary>
        private void InitializeTvNavigation()
        {
            if (!IsAndroidTv() || !IsVisible)
            {
                return;
            }

            ConfigureTvItemsList();
            ConfigureTvPopupButtons();
            if (_items.Count > 0)
            {
                TryFocusTvItemsList();
                return;
            }

            TryFocusTvButton(_tvCancelButton);
        }

        /// <summary>
        /// Returns early off Android TV. Otherwise it drops any earlier hook first, so only one
        /// native list carries the handler. If the platform view is not a RecyclerView, the field
        /// stays null and list key handling is off.
        /// </summary>
        private void ConfigureTvItemsList()
        {
            if (!IsAndroidTv())
            {
                return;
            }

            DetachTvItemsList();

            if (ItemsList.Handler?.PlatformView is not RecyclerView recyclerView)
            {
                return;
            }

            recyclerView.Focusable = true;
            recyclerView.FocusableInTouchMode = true;
            recyclerView.Clickable = true;
            recyclerView.Enabled = true;
            // BlockDescendants keeps focus on the RecyclerView itself rather than its rows. All
            // D-pad keys then reach OnTvItemsListKeyPress, which moves the selection in code.
            recyclerView.DescendantFocusability = DescendantFocusability.BlockDescendants;

            if (recyclerView.Id == View.NoId)
            {
                recyclerView.Id = View.GenerateViewId();
            }

            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
            {
                // Turns off the platform focus highlight, on API 26 and later only.
                recyclerView.DefaultFocusHighlightEnabled = false;
            }

            recyclerView.KeyPress += OnTvItemsListKeyPress;
            _tvItemsRecyclerView = recyclerView;
        }

        private void DetachTvItemsList()
        {
            if (_tvItemsRecyclerView is null)
            {
                return;
            }

            _tvItemsRecyclerView.KeyPress -= OnTvItemsListKeyPress;
            _tvItemsRecyclerView = null;
        }

        /// <summary>
        /// Returns early off Android TV. A button whose platform view is not an Android View stays
        /// unhooked, and its field stays null.
        /// </summary>
        private void ConfigureTvPopupButtons()
        {
            if (!IsAndroidTv())
            {
                return;
            }

            DetachTvPopupButtons();

            if (CancelButton.Handler?.PlatformView is View cancelButton)
            {
                ConfigureTvPopupButton(cancelButton);
                _tvCancelButton = cancelButton;
            }

            if (OkButton.Handler?.PlatformView is View okButton)
            {
                ConfigureTvPopupButton(okButton);
                _tvOkButton = okButton;
            }
        }

        /// <summary>
        /// Removes before adding, so configuring the same native view again still leaves exactly
        /// one handler of each kind.
        /// </summary>
        private void ConfigureTvPopupButton(View nativeButton)
        {
            nativeButton.KeyPress -= OnTvPopupButtonKeyPress;
            nativeButton.FocusChange -= OnTvPopupButtonFocusChanged;
            nativeButton.Focusable = true;
            nativeButton.FocusableInTouchMode = true;
            nativeButton.Clickable = true;
            nativeButton.Enabled = true;

            if (nativeButton.Id == View.NoId)
            {
                nativeButton.Id = View.GenerateViewId();
            }

            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
            {
                nativeButton.DefaultFocusHighlightEnabled = false;
            }

            nativeButton.KeyPress += OnTvPopupButtonKeyPress;
            nativeButton.FocusChange += OnTvPopupButtonFocusChanged;
        }

        /// <summary>
        /// After this, TryFocusTvButton gets null for both buttons and does nothing until
        /// ConfigureTvPopupButtons runs again.
        /// </summary>
        private void DetachTvPopupButtons()
        {
            if (_tvCancelButton is not null)
            {
                _tvCancelButton.KeyPress -= OnTvPopupButtonKeyPress;
                _tvCancelButton.FocusChange -= OnTvPopupButtonFocusChanged;
            }

            if (_tvOkButton is not null)
            {
                _tvOkButton.KeyPress -= OnTvPopupButtonKeyPress;
                _tvOkButton.FocusChange -= OnTvPopupButtonFocusChanged;
            }

            _tvCancelButton = null;
            _tvOkButton = null;
        }

        private void DetachTvControls()
        {
            DetachTvItemsList();
            DetachTvPopupButtons();
        }

        /// <summary>
        /// Handled starts false so unlisted keys fall through to default handling. A select-key
        /// release is checked first.
        /// </summary>
        private void OnTvItemsListKeyPress(object? sender, View.KeyEventArgs e)
        {
            e.Handled = false;
            if (CompleteTvSelectActionOnKeyUp(e))
            {
                return;
            }

            // Only the first key-down counts (RepeatCount 0), so holding Up or Down moves one row
            // per press, not per repeat.
            if (e.Event!.Action != KeyEventActions.Down || e.Event.RepeatCount > 0)
            {
                return;
            }

            switch (e.KeyCode)
            {
                case Keycode.DpadUp:
                    e.Handled = true;
                    // Navigation drops an armed select, so pressing select, then moving, then
                    // releasing does not confirm.
                    ResetTvSelectAction();
                    MoveTvSelection(-1);
                    return;
                case Keycode.DpadDown:
                    e.Handled = true;
                    ResetTvSelectAction();
                    MoveTvSelection(1);
                    return;
                case Keycode.DpadLeft:
                    e.Handled = true;
                    ResetTvSelectAction();
                    TryFocusTvButton(_tvCancelButton);
                    return;
                case Keycode.DpadRight:
                    e.Handled = true;
                    ResetTvSelectAction();
                    TryFocusTvButton(_tvOkButton);
                    return;
                case Keycode.Back:
                    e.Handled = true;
                    ResetTvSelectAction();
                    CompletePopup(null);
                    return;
            }

            if (!IsTvSelectKey(e.KeyCode))
            {
                return;
            }

            e.Handled = true;
            // Confirming the list selection waits for the key release.
            BeginTvSelectAction(() => CompletePopup(_tempSelectedItem));
        }

        private void OnTvPopupButtonKeyPress(object? sender, View.KeyEventArgs e)
        {
            e.Handled = false;
            if (sender is not View nativeButton)
            {
                return;
            }

            if (CompleteTvSelectActionOnKeyUp(e))
            {
                return;
            }

            if (e.Event!.Action != KeyEventActions.Down || e.Event.RepeatCount > 0)
            {
                return;
            }

            switch (e.KeyCode)
            {
                case Keycode.DpadLeft:
                    e.Handled = true;
                    ResetTvSelectAction();
                    TryFocusTvButton(_tvCancelButton);
                    return;
                case Keycode.DpadRight:
                    e.Handled = true;
                    ResetTvSelectAction();
                    TryFocusTvButton(_tvOkButton);
                    return;
                case Keycode.DpadUp:
                    e.Handled = true;
                    ResetTvSelectAction();
                    TryFocusTvItemsList();
                    return;
                case Keycode.DpadDown:
                    e.Handled = true;
                    ResetTvSelectAction();
                    // Down from a button has no target, so the key is consumed and focus stays on
                    // the same button.
                    nativeButton.RequestFocus();
                    nativeButton.Invalidate();
                    return;
                case Keycode.Back:
                    e.Handled = true;
                    ResetTvSelectAction();
                    CompletePopup(null);
                    return;
            }

            if (!IsTvSelectKey(e.KeyCode))
            {
                return;
            }

            e.Handled = true;
            // The sender's identity decides the result. Cancel arms a null result, and any other
            // hooked button arms the current selection.
            if (ReferenceEquals(nativeButton, _tvCancelButton))
            {
                BeginTvSelectAction(() => CompletePopup(null));
            }
            else
            {
                BeginTvSelectAction(() => CompletePopup(_tempSelectedItem));
            }
        }

        private void OnTvPopupButtonFocusChanged(object? sender, View.FocusChangeEventArgs e)
        {
            if (sender is not View nativeButton)
            {
                return;
            }

            // Maps the native sender back to its MAUI button. Views not hooked as Cancel or OK are
            // ignored.
            var button = ReferenceEquals(nativeButton, _tvCancelButton)
                ? CancelButton
                : ReferenceEquals(nativeButton, _tvOkButton)
                    ? OkButton
                    : null;

            if (button is null)
            {
                return;
            }

            // The border change is posted to the main thread. Focus shows a 2-unit border in the
            // AccentBlue resource, or DodgerBlue if that is missing, and losing focus removes it.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                button.BorderColor = e.HasFocus ? GetResourceColor("AccentBlue", Colors.DodgerBlue) : Colors.Transparent;
                button.BorderWidth = e.HasFocus ? 2 : 0;
            });
        }

        /// <summary>
        /// Example: with items ["A","B","C"] and "C" selected, offset 1 gives 3, clamped to 2, so
        /// "C" stays. A selection not in the list counts as index 0, so Up gives "A" and Down gives
        /// "B".
        /// </summary>
        private void MoveTvSelection(int offset)
        {
            if (_items.Count == 0)
            {
                return;
            }

            var currentIndex = _tempSelectedItem is null ? -1 : _items.IndexOf(_tempSelectedItem);
            if (currentIndex < 0)
            {
                currentIndex = 0;
            }

            var nextIndex = Math.Clamp(currentIndex + offset, 0, _items.Count - 1);
            var nextItem = _items[nextIndex];
            _tempSelectedItem = nextItem;
            ItemsList.SelectedItem = nextItem;
            // Scrolls without animation to keep the newly selected row centred and visible.
            ItemsList.ScrollTo(nextItem, position: ScrollToPosition.Center, animate: false);
        }

        private bool TryFocusTvItemsList()
        {
            // Reconfigures first so a replaced native view is picked up. This counts as success if
            // RequestFocus returned true or the view already has focus.
            ConfigureTvItemsList();
            if (_tvItemsRecyclerView is null)
            {
                return false;
            }

            var result = _tvItemsRecyclerView.RequestFocus();
            _tvItemsRecyclerView.Invalidate();
            return result || _tvItemsRecyclerView.HasFocus;
        }

        private static bool TryFocusTvButton(View? nativeButton)
        {
            if (nativeButton is null)
            {
                return false;
            }

            // Focusable and enabled are forced before asking for focus, and success is judged the
            // same way as for the list.
            nativeButton.Focusable = true;
            nativeButton.FocusableInTouchMode = true;
            nativeButton.Enabled = true;
            var result = nativeButton.RequestFocus();
            nativeButton.Invalidate();
            return result || nativeButton.HasFocus;
        }

        private static bool IsTvSelectKey(Keycode keyCode)
        {
            // Keys that confirm: D-pad centre, Enter, numpad Enter, gamepad A and Space.
            return keyCode is Keycode.DpadCenter or Keycode.Enter or Keycode.NumpadEnter or Keycode.ButtonA
                or Keycode.Space;
        }

        private static bool IsAndroidTv()
        {
            // Both conditions must hold. Elsewhere, the TV setup methods return early and
            // ShowAsync schedules no TV navigation.
            return DeviceInfo.Current.Platform == DevicePlatform.Android
                   && DeviceInfo.Current.Idiom == DeviceIdiom.TV;
        }

        private static Color GetResourceColor(string resourceName, Color fallback)
        {
            // Accepts a Color or a SolidColorBrush resource. A missing Application, a missing key
            // or any other value type yields the fallback.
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
    }
}
