/*
 * Shows a control bar at the bottom of the screen over the live camera view as an Android
 * PopupWindow, with audio, pause/play and fullscreen buttons. A tap on a button raises
 * CommandClicked with that button's command word. Show builds the views once, and later calls only
 * refresh the icons through Update. Hide fades the bar out and dismisses it when the animation
 * ends, while HideImmediately dismisses it at once. The popup and its views live in fields that
 * only UI-thread code sets, and they are cleared together. _isHiding blocks Show and Update during
 * a fade, and _popupVersion lets a later immediate hide cancel a fade's end action.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Lang;
using MobileClientV2.Interfaces;
using MobileClientV2.Models;
using Views = Android.Views;
using Button = Android.Widget.Button;
using View = Android.Views.View;
using System;

namespace MobileClientV2.Platforms.Android
{
    public class CameraOverlayMenuService : ICameraOverlayMenuService
    {
        public event Action<string> CommandClicked;

        private PopupWindow _popup;
        private LinearLayout _rootLayout;

        private Button _audioButton;
        private Button _pauseButton;
        private Button _fullscreenButton;

        /// <summary>
        /// True from the start of a fade-out in Hide until its end action runs or HideImmediately
        /// resets it. Show and Update ignore calls while it is set.
        /// </summary>
        private bool _isHiding;
        /// <summary>
        /// Incremented by each Hide and HideImmediately. A fade-out end action dismisses the popup
        /// only if the counter still equals the value it captured.
        /// </summary>
        private int _popupVersion;

        /// <summary>
        /// Still true during a fade-out, because the fields are cleared only when the popup is
        /// dismissed. Toggle then calls Hide, which ignores the request while _isHiding is set.
        /// </summary>
        public bool IsVisible => _popup != null;

        public void Toggle(CameraOverlayMenuState state)
        {
            if (IsVisible)
                Hide();
            else
                Show(state);
        }

        public void Show(CameraOverlayMenuState state)
        {
            var activity = MainActivity.Instance;

            if (activity?.Window?.DecorView == null)
                return;

            activity.RunOnUiThread(() =>
            {
                // A fade-out is in progress, so the request is dropped instead of building a
                // second bar over the one being dismissed.
                if (_isHiding)
                    return;

                // The bar is already shown, so only its icons are refreshed and the layout is
                // never built twice.
                if (_popup != null)
                {
                    Update(state);
                    return;
                }

                _rootLayout = new LinearLayout(activity)
                {
                    Orientation = global::Android.Widget.Orientation.Vertical
                };

                _rootLayout.SetGravity(global::Android.Views.GravityFlags.Center);
                _rootLayout.SetPadding(
                    Dp(activity, 16),
                    Dp(activity, 4),
                    Dp(activity, 16),
                    Dp(activity, 10));

                // The bar starts transparent and 35 px lower. The animation at the end of Show
                // brings it to full opacity and its resting position.
                _rootLayout.Alpha = 0f;
                _rootLayout.TranslationY = 35f;
                _rootLayout.Background = new ColorDrawable(global::Android.Graphics.Color.Transparent);

                // A 64 dp frame that places three button groups by gravity: left, centre and
                // right.
                var bottomBarLayout = new FrameLayout(activity);

                var bottomBarParams = new LinearLayout.LayoutParams(
                    LinearLayout.LayoutParams.MatchParent,
                    Dp(activity, 64));

                bottomBarLayout.LayoutParameters = bottomBarParams;

                var leftButtonsLayout = new LinearLayout(activity)
                {
                    Orientation = global::Android.Widget.Orientation.Horizontal
                };

                leftButtonsLayout.SetGravity(global::Android.Views.GravityFlags.CenterVertical);

                var leftParams = new FrameLayout.LayoutParams(
                    global::Android.Views.ViewGroup.LayoutParams.WrapContent,
                    global::Android.Views.ViewGroup.LayoutParams.MatchParent,
                    global::Android.Views.GravityFlags.Left | global::Android.Views.GravityFlags.CenterVertical)
                {
                    LeftMargin = Dp(activity, 22)
                };

                leftButtonsLayout.LayoutParameters = leftParams;

                // The audio button is created only if audio was available when the bar was built.
                // Update can hide or show it later but never creates it.
                if (state.IsAudioAvailable)
                {
                    _audioButton = AddButton(
                        activity,
                        leftButtonsLayout,
                        GetAudioIcon(state),
                        "audio",
                        width: 54,
                        height: 54,
                        textSize: 18,
                        leftMargin: 0,
                        rightMargin: 0);
                }

                var centerButtonsLayout = new LinearLayout(activity)
                {
                    Orientation = global::Android.Widget.Orientation.Horizontal
                };

                centerButtonsLayout.SetGravity(global::Android.Views.GravityFlags.Center);

                var centerParams = new FrameLayout.LayoutParams(
                    global::Android.Views.ViewGroup.LayoutParams.WrapContent,
                    global::Android.Views.ViewGroup.LayoutParams.MatchParent,
                    global::Android.Views.GravityFlags.Center);

                centerButtonsLayout.LayoutParameters = centerParams;

                _pauseButton = AddButton(
                    activity,
                    centerButtonsLayout,
                    GetPauseIcon(state),
                    "pause",
                    width: 58,
                    height: 58,
                    textSize: 23,
                    leftMargin: 0,
                    rightMargin: 0);

                var rightButtonsLayout = new LinearLayout(activity)
                {
                    Orientation = global::Android.Widget.Orientation.Horizontal
                };

                rightButtonsLayout.SetGravity(global::Android.Views.GravityFlags.CenterVertical);

                var rightParams = new FrameLayout.LayoutParams(
                    global::Android.Views.ViewGroup.LayoutParams.WrapContent,
                    global::Android.Views.ViewGroup.LayoutParams.MatchParent,
                    global::Android.Views.GravityFlags.Right | global::Android.Views.GravityFlags.CenterVertical);

                // The right margin is the window's right system inset plus 10 dp. For example, an
                // inset of 0 at density 2.0 gives 20 px, which keeps the button inside the area
                // the inset leaves free.
                int systemRightInset = 0;
                var insets = activity.Window?.DecorView?.RootWindowInsets;
                if (insets != null)
                {
                    systemRightInset = insets.SystemWindowInsetRight;
                }
                rightParams.RightMargin = systemRightInset + Dp(activity, 10);

                rightButtonsLayout.LayoutParameters = rightParams;

                _fullscreenButton = AddButton(
                    activity,
                    rightButtonsLayout,
                    "\uF066",
                    "exitFullscreen",
                    width: 54,
                    height: 54,
                    textSize: 18,
                    leftMargin: 0,
                    rightMargin: 0);

                bottomBarLayout.AddView(leftButtonsLayout);
                bottomBarLayout.AddView(centerButtonsLayout);
                bottomBarLayout.AddView(rightButtonsLayout);

                _rootLayout.AddView(bottomBarLayout);

                // The popup is full width, with its height wrapping the bar. It is not focusable,
                // so focus stays with the activity window, while Touchable lets the buttons
                // receive taps.
                _popup = new PopupWindow(
                    _rootLayout,
                    global::Android.Views.ViewGroup.LayoutParams.MatchParent,
                    global::Android.Views.ViewGroup.LayoutParams.WrapContent,
                    false);

                _popup.OutsideTouchable = false;
                _popup.Focusable = false;
                _popup.Touchable = true;
                _popup.ClippingEnabled = false;
                _popup.Elevation = Dp(activity, 24);
                _popup.SetBackgroundDrawable(new ColorDrawable(global::Android.Graphics.Color.Transparent));

                // Anchored to the decor view at bottom centre and lifted by 28. This offset is in
                // pixels because it is not passed through Dp.
                _popup.ShowAtLocation(
                    activity.Window.DecorView,
                    global::Android.Views.GravityFlags.Bottom | global::Android.Views.GravityFlags.CenterHorizontal,
                    0,
                    28);

                _popup.Update();

                _rootLayout.BringToFront();
                _rootLayout.RequestLayout();
                _rootLayout.Invalidate();

                // Fades in and slides up over 180 ms, starting from the values set above.
                _rootLayout.Animate()
                    .Alpha(1f)
                    .TranslationY(0f)
                    .SetDuration(180)
                    .Start();
            });
        }

        public void Update(CameraOverlayMenuState state)
        {
            MainActivity.Instance?.RunOnUiThread(() =>
            {
                // Nothing to refresh when the bar is gone or fading out.
                if (_popup == null || _isHiding)
                    return;

                // Only icon text and visibility change. The views and their positions stay as Show
                // built them.
                if (_audioButton != null)
                {
                    _audioButton.Visibility = state.IsAudioAvailable
                        ? ViewStates.Visible
                        : ViewStates.Gone;

                    _audioButton.Text = GetAudioIcon(state);

                    // Layout and redraw are requested so the new glyph is measured and painted.
                    _audioButton.RequestLayout();
                    _audioButton.Invalidate();
                }

                if (_pauseButton != null)
                {
                    _pauseButton.Text = GetPauseIcon(state);
                    _pauseButton.RequestLayout();
                    _pauseButton.Invalidate();
                }
            });
        }

        public void Hide()
        {
            var activity = MainActivity.Instance;

            if (activity == null)
                return;

            activity.RunOnUiThread(() =>
            {
                // Ignored when nothing is shown or a fade-out is already running, so repeated Hide
                // calls start only one animation.
                if (_popup == null || _rootLayout == null || _isHiding)
                    return;

                _isHiding = true;

                // Version for this fade. Only HideImmediately can change the counter while the
                // fade runs, because Hide returns early while _isHiding is set.
                int version = System.Threading.Interlocked.Increment(ref _popupVersion);

                // Local copies let the end action dismiss this popup even after the fields are
                // cleared.
                var popup = _popup;
                var root = _rootLayout;

                try
                {
                    // Touches are turned off first, so the buttons cannot be tapped while the bar
                    // fades. Errors here are ignored so that the fade still starts.
                    popup.Touchable = false;
                    popup.Update();
                }
                catch
                {
                }

                try
                {
                    // Cancels a fade-in that is still running, so the fade-out starts from the
                    // current alpha and offset.
                    root.Animate().Cancel();

                    root.Animate()
                        .Alpha(0f)
                        .TranslationY(35f)
                        .SetDuration(160)
                        .WithEndAction(new Runnable(() =>
                        {
                            // A HideImmediately since this fade began has already dismissed the
                            // popup and reset _isHiding, so nothing is left to do.
                            if (version != System.Threading.Volatile.Read(ref _popupVersion))
                                return;

                            try
                            {
                                popup.Dismiss();
                            }
                            catch
                            {
                            }

                            // Fields are cleared only while they still refer to the popup this
                            // fade dismissed.
                            if (ReferenceEquals(_popup, popup))
                            {
                                ClearOverlayReferences();
                            }

                            _isHiding = false;
                        }))
                        .Start();
                }
                catch
                {
                    // If the animation cannot be set up, the popup is dismissed at once with the
                    // same cleanup the end action would do.
                    try
                    {
                        popup.Dismiss();
                    }
                    catch
                    {
                    }

                    if (ReferenceEquals(_popup, popup))
                    {
                        ClearOverlayReferences();
                    }

                    _isHiding = false;
                }
            });
        }

        public void HideImmediately()
        {
            var activity = MainActivity.Instance;

            if (activity == null)
                return;

            activity.RunOnUiThread(() =>
            {
                // Bumping the version makes any pending fade-out end action return early, and
                // resetting _isHiding lets Show build a new bar straight away.
                System.Threading.Interlocked.Increment(ref _popupVersion);
                _isHiding = false;

                var popup = _popup;
                var root = _rootLayout;

                try
                {
                    root?.Animate()?.Cancel();
                }
                catch
                {
                }

                if (popup != null)
                {
                    try
                    {
                        popup.Touchable = false;
                    }
                    catch
                    {
                    }
                }

                // Fields are cleared before Dismiss, so even if Dismiss throws, IsVisible is false
                // and a later Show builds a new bar.
                ClearOverlayReferences();

                try
                {
                    popup?.Dismiss();
                }
                catch
                {
                }
            });
        }

        private static string GetAudioIcon(CameraOverlayMenuState state)
        {
            return state.IsAudioEnabled
                ? "\uF028" // fa-volume-high
                : "\uF6A9"; // fa-volume-xmark
        }

        private static string GetPauseIcon(CameraOverlayMenuState state)
        {
            return state.IsPaused
                ? "\uF04B" // fa-play
                : "\uF04C"; // fa-pause
        }

        /// <summary>
        /// Creates one icon button sized in dp, adds it to parent and makes its tap raise
        /// CommandClicked with command. All three callers pass explicit sizes and zero margins.
        /// </summary>
        private Button AddButton(
            Activity activity,
            LinearLayout parent,
            string icon,
            string command,
            int width = 56,
            int height = 58,
            int textSize = 20,
            int leftMargin = 8,
            int rightMargin = 8)
        {
            var button = new Button(activity)
            {
                Text = icon,
                TextSize = textSize
            };

            // The icon text is drawn with a font loaded from the app's assets, once for each
            // button.
            button.Typeface = Typeface.CreateFromAsset(activity.Assets, "fonts/Solid.otf");

            button.SetTextColor(global::Android.Graphics.Color.White);
            button.SetAllCaps(false);
            button.Gravity = global::Android.Views.GravityFlags.Center;

            // IMPORTANT: remove default Android button visuals.
            button.SetBackgroundColor(global::Android.Graphics.Color.Transparent);

            // Padding and minimum sizes are zeroed so that the dp width and height set below alone
            // decide the button's size and the glyph stays centred.
            button.SetPadding(0, 0, 0, 0);
            button.SetMinHeight(0);
            button.SetMinimumHeight(0);
            button.SetMinWidth(0);
            button.SetMinimumWidth(0);
            button.SetIncludeFontPadding(false);

            var layoutParams = new LinearLayout.LayoutParams(
                Dp(activity, width),
                Dp(activity, height));

            layoutParams.SetMargins(
                Dp(activity, leftMargin),
                0,
                Dp(activity, rightMargin),
                0);

            button.LayoutParameters = layoutParams;

            button.Clickable = true;
            button.Enabled = true;
            // The buttons cannot take focus, so a tap does not move focus away from the current
            // view.
            button.Focusable = false;
            button.FocusableInTouchMode = false;

            // The command word is captured for each button, so subscribers receive "audio",
            // "pause" or "exitFullscreen".
            button.SetOnClickListener(new OverlayClickListener(() =>
            {
                CommandClicked?.Invoke(command);
            }));

            parent.AddView(button);

            return button;
        }

        /// <summary>
        /// Drops every view reference together, which makes IsVisible false.
        /// </summary>
        private void ClearOverlayReferences()
        {
            _popup = null;
            _rootLayout = null;
            _audioButton = null;
            _pauseButton = null;
            _fullscreenButton = null;
        }

        /// <summary>
        /// Converts dp to pixels by multiplying by the display density and rounding. For example,
        /// 16 dp at density 2.75 gives 44 px. Without display metrics, a density of 1 is used, so
        /// dp equal pixels.
        /// </summary>
        private static int Dp(Context context, float value)
        {
            var density = context.Resources?.DisplayMetrics?.Density
                ?? 1;

            return (int)System.MathF.Round(value * density);
        }

        /// <summary>
        /// Adapts a managed delegate to Android's click listener interface. Deriving from
        /// Java.Lang.Object lets the runtime pass it to Java code.
        /// </summary>
        private sealed class OverlayClickListener : Java.Lang.Object, View.IOnClickListener
        {
            private readonly System.Action _action;

            public OverlayClickListener(System.Action action)
            {
                _action = action;
            }

            public void OnClick(View view)
            {
                _action();
            }
        }
    }
}
