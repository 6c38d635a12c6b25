/*
 * Builds and drives a bottom-anchored archive playback overlay: a time badge, a timeline view and
 * a row of command buttons, all created in code inside an Android PopupWindow over the main
 * activity's decor view. Show builds the views once, Update refreshes them in place, Hide fades
 * them out before dismissing, and HideImmediately tears them down at once. All view work is posted
 * to the UI thread through MainActivity.Instance and is skipped when that is null. Taps surface as
 * CommandClicked strings and timeline picks as TimelineTimeSelected, while _isHiding and
 * _popupVersion keep a running fade-out from clashing with later calls.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Views;
using Android.Widget;
using MobileClientV2.Interfaces;
using MobileClientV2.Models;
using MobileClientV2.Platforms.Android;
using System;
using System.Threading;
using Button = Android.Widget.Button;
using Color = Android.Graphics.Color;
using View = Android.Views.View;

namespace MobileClientV2.Platforms.Android;

public class ArchiveOverlayMenuService : IArchiveOverlayMenuService
{
    /// <summary>
    /// _popup doubles as the visibility flag; the other view fields point into its content so
    /// Update can change them in place without rebuilding anything.
    /// </summary>
    private PopupWindow? _popup;
    private LinearLayout? _rootLayout;
    private TextView? _timeLabel;
    private TextView? _speedButton;
    private Button? _playPauseButton;
    private Button? _audioButton;

    private ArchiveOverlayTimelineView? _timelineView;
    private double _currentSpeed = 1.0;
    /// <summary>
    /// True only while a Hide fade-out is running; during that window Show and Update do nothing
    /// and a repeated Hide returns at once.
    /// </summary>
    private bool _isHiding;
    /// <summary>
    /// Generation counter: each Hide or HideImmediately increments it, and a fade-out's end action
    /// finishes its work only if no later increment has happened.
    /// </summary>
    private int _popupVersion;

    private static readonly double[] SupportedSpeeds =
    {
        0.5,
        1.0,
        2.0,
        4.0,
        8.0,
        16.0,
        32.0,
        64.0
    };

    public event Action<string>? CommandClicked;
    public event Action<DateTime>? TimelineTimeSelected;

    /// <summary>
    /// Stays true during a fade-out, because _popup is cleared only when the fade ends.
    /// </summary>
    public bool IsVisible => _popup != null;

    /// <summary>
    /// Example: calling Toggle while a fade-out runs sees IsVisible true and calls Hide, which
    /// returns because _isHiding is set, so the call has no effect.
    /// </summary>
    public void Toggle(ArchiveOverlayMenuState state)
    {
        if (IsVisible)
            Hide();
        else
            Show(state);
    }

    /// <summary>
    /// Builds the overlay on the UI thread as a vertical stack of badge row, timeline and controls
    /// frame, then slides and fades it in over 180 ms.
    /// </summary>
    public void Show(ArchiveOverlayMenuState state)
    {
        var activity = MainActivity.Instance;
        // Without an activity or its decor view there is nothing to anchor the popup to, so the
        // call is dropped.
        if (activity == null || activity.Window?.DecorView == null)
            return;

        activity.RunOnUiThread(() =>
        {
            // A Show arriving during a fade-out is discarded, not queued; HideImmediately resets
            // this flag, so a Show after it goes through.
            if (_isHiding)
                return;

            // Repeated Show calls on an existing overlay only refresh it through Update, which
            // posts its own UI-thread work.
            if (_popup != null)
            {
                Update(state);
                return;
            }

            _rootLayout = new LinearLayout(activity)
            {
                Orientation = Orientation.Vertical
            };

            _rootLayout.SetGravity(GravityFlags.Center);
            _rootLayout.SetPadding(
                Dp(activity, 16),
                Dp(activity, 4),
                Dp(activity, 16),
                Dp(activity, 10));

            // Start transparent and 35 px lower so the animation at the end fades and slides the
            // overlay in; Hide animates back to these same values.
            _rootLayout.Alpha = 0f;
            _rootLayout.TranslationY = 35f;
            _rootLayout.Background = new ColorDrawable(Color.Transparent);

            var timelineRow = new LinearLayout(activity)
            {
                Orientation = Orientation.Horizontal
            };

            timelineRow.SetGravity(GravityFlags.Left | GravityFlags.CenterVertical);
            timelineRow.SetPadding(Dp(activity, 22), 0, Dp(activity, 22), 0);

            var timelineRowParams = new LinearLayout.LayoutParams(
                ViewGroup.LayoutParams.MatchParent,
                ViewGroup.LayoutParams.WrapContent);

            timelineRowParams.SetMargins(0, 0, 0, 0);
            timelineRow.LayoutParameters = timelineRowParams;

            // The badge starts with the state's time text; later it is rewritten by Update or by
            // timeline previews.
            _timeLabel = AddTimeBadge(activity, state.TimeText);
            timelineRow.AddView(_timeLabel);

            _timelineView = new ArchiveOverlayTimelineView(activity);
            // These subscriptions are removed in ClearOverlayReferences, so a discarded timeline
            // view no longer reaches this service.
            _timelineView.TimePreviewChanged += OnTimelineTimePreviewChanged;
            _timelineView.TimeSelected += OnTimelineTimeSelected;
            _timelineView.UpdateState(state);

            // Fixed 76 dp height, with 22 dp side margins matching the badge row's 22 dp padding
            // so badge and timeline line up.
            var timelineParams = new LinearLayout.LayoutParams(
                ViewGroup.LayoutParams.MatchParent,
                Dp(activity, 76));

            timelineParams.SetMargins(Dp(activity, 22), 0, Dp(activity, 22), 0);
            _timelineView.LayoutParameters = timelineParams;

            // A FrameLayout lets the left, center and right groups share one 64 dp row, each
            // pinned by its own gravity, so the center buttons stay centered whatever the side
            // groups' widths.
            var controlsFrame = new FrameLayout(activity)
            {
                LayoutParameters = new LinearLayout.LayoutParams(
                    ViewGroup.LayoutParams.MatchParent,
                    Dp(activity, 64))
            };

            var leftGroup = new LinearLayout(activity)
            {
                Orientation = Orientation.Horizontal
            };

            leftGroup.SetGravity(GravityFlags.CenterVertical);
            leftGroup.LayoutParameters = new FrameLayout.LayoutParams(
                ViewGroup.LayoutParams.WrapContent,
                ViewGroup.LayoutParams.MatchParent,
                GravityFlags.Left | GravityFlags.CenterVertical)
            {
                LeftMargin = Dp(activity, 22)
            };

            // The audio button exists only if audio is available when the overlay is built; Update
            // can later hide or show it but cannot create it.
            if (state.IsAudioAvailable)
            {
                _audioButton = AddButton(
                    activity,
                    leftGroup,
                    GetAudioIcon(state),
                    "audio",
                    width: 54,
                    height: 54,
                    textSize: 18,
                    leftMargin: 0,
                    rightMargin: 0);
            }

            var centerGroup = new LinearLayout(activity)
            {
                Orientation = Orientation.Horizontal
            };

            centerGroup.SetGravity(GravityFlags.Center);
            centerGroup.LayoutParameters = new FrameLayout.LayoutParams(
                ViewGroup.LayoutParams.WrapContent,
                ViewGroup.LayoutParams.MatchParent,
                GravityFlags.Center);

            // Arguments after the command are width, height, text size, left margin and right
            // margin, all but text size in dp; the 12 dp margins around playPause space the three
            // center buttons apart.
            AddButton(activity, centerGroup, "\uF04A", "back10", 54, 54, 17, 0, 12);
            _playPauseButton = AddButton(activity, centerGroup, GetPlayPauseIcon(state), "playPause", 58, 58, 23, 12, 12);
            AddButton(activity, centerGroup, "\uF04E", "forward10", 54, 54, 17, 12, 0);

            var rightGroup = new LinearLayout(activity)
            {
                Orientation = Orientation.Horizontal
            };

            rightGroup.SetGravity(GravityFlags.CenterVertical);
            var rightGroupParams = new FrameLayout.LayoutParams(
                ViewGroup.LayoutParams.WrapContent,
                ViewGroup.LayoutParams.MatchParent,
                GravityFlags.Right | GravityFlags.CenterVertical);

            // The right system inset keeps the speed and exit buttons clear of a system bar on the
            // right edge; without insets it stays 0 and only the 10 dp margin applies.
            var rightInset = 0;
            if (activity.Window?.DecorView?.RootWindowInsets != null)
                rightInset = activity.Window.DecorView.RootWindowInsets.SystemWindowInsetRight;

            rightGroupParams.RightMargin = rightInset + Dp(activity, 10);
            rightGroup.LayoutParameters = rightGroupParams;

            // The speed control is a text label rather than an icon button, so its width follows
            // the speed text.
            _speedButton = AddTextButton(
                activity,
                rightGroup,
                state.SpeedText,
                "speed",
                minWidthDp: 72,
                heightDp: 48,
                textSize: 20,
                horizontalPaddingDp: 12,
                leftMarginDp: 0,
                rightMarginDp: 6);

            AddButton(activity, rightGroup, "\uF066", "exit_fullscreen", 48, 48, 18, 4, 0);

            // In a FrameLayout later children draw above earlier ones, so where groups overlap the
            // right group is on top.
            controlsFrame.AddView(leftGroup);
            controlsFrame.AddView(centerGroup);
            controlsFrame.AddView(rightGroup);

            _rootLayout.AddView(timelineRow);
            _rootLayout.AddView(_timelineView);
            _rootLayout.AddView(controlsFrame);

            // The popup takes taps on its own buttons but is not focusable and ignores outside
            // touches, leaving key focus and other touches to the activity; clipping is off so it
            // may extend past the screen edges.
            _popup = new PopupWindow(
                _rootLayout,
                ViewGroup.LayoutParams.MatchParent,
                ViewGroup.LayoutParams.WrapContent,
                false)
            {
                OutsideTouchable = false,
                Focusable = false,
                Touchable = true,
                ClippingEnabled = false,
                Elevation = 24f
            };

            // A transparent background drawable keeps the popup window itself invisible, so only
            // its child views show.
            _popup.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));

            // Anchored bottom-center of the decor view with a 28 px upward offset; this offset is
            // in raw pixels, not passed through Dp.
            _popup.ShowAtLocation(
                activity.Window.DecorView,
                GravityFlags.Bottom | GravityFlags.Center,
                0,
                28);

            _popup.Update();

            _rootLayout.Animate()
                .Alpha(1f)
                .TranslationY(0f)
                .SetDuration(180)
                .Start();
        });
    }

    /// <summary>
    /// Refreshes the already-built views in place from state; does nothing if no overlay exists or
    /// one is fading out.
    /// </summary>
    public void Update(ArchiveOverlayMenuState state)
    {
        MainActivity.Instance?.RunOnUiThread(() =>
        {
            if (_popup == null || _isHiding)
                return;

            _timelineView?.UpdateState(state);

            // While the timeline view sets SuppressExternalTimeUpdate, the badge keeps the preview
            // time written by OnTimelineTimePreviewChanged instead of taking the state's time.
            if (_timeLabel != null && _timelineView?.SuppressExternalTimeUpdate != true)
                _timeLabel.Text = state.TimeText;

            if (_speedButton != null)
            {
                _speedButton.Text = state.SpeedText;
                // The speed text can change length, so layout is requested to resize the
                // wrap-content label around it.
                _speedButton.RequestLayout();
                _speedButton.Invalidate();
            }

            if (_playPauseButton != null)
                _playPauseButton.Text = GetPlayPauseIcon(state);

            if (_audioButton != null)
            {
                _audioButton.Visibility = state.IsAudioAvailable
                    ? ViewStates.Visible
                    : ViewStates.Gone;

                _audioButton.Text = GetAudioIcon(state);
            }
        });
    }

    /// <summary>
    /// Fades the overlay out over 160 ms and dismisses it in the animation's end action; the popup
    /// and view fields stay set, and IsVisible stays true, until then.
    /// </summary>
    public void Hide()
    {
        var activity = MainActivity.Instance;
        if (activity == null)
            return;

        activity.RunOnUiThread(() =>
        {
            if (_popup == null || _rootLayout == null || _isHiding)
                return;

            _isHiding = true;

            // The captured version ties the end action to this particular Hide; a HideImmediately
            // in between increments the counter, and the end action then returns without touching
            // anything.
            var version = Interlocked.Increment(ref _popupVersion);
            var popup = _popup;
            var root = _rootLayout;

            try
            {
                // Disabling touch first keeps buttons from firing commands while the overlay
                // fades; Update applies the flag to the window already shown.
                popup.Touchable = false;
                popup.Update();
            }
            catch
            {
                // Уже скрыт или закрывается.
            }

            try
            {
                // Cancel any running show animation so the fade-out starts from the current alpha
                // and position.
                root.Animate().Cancel();

                root.Animate()
                    .Alpha(0f)
                    .TranslationY(35f)
                    .SetDuration(160)
                    .WithEndAction(new Java.Lang.Runnable(() =>
                    {
                        if (version != Volatile.Read(ref _popupVersion))
                            return;

                        try
                        {
                            popup.Dismiss();
                        }
                        catch
                        {
                            // Уже скрыт.
                        }

                        // Fields are cleared only if they still belong to this popup; if a newer
                        // overlay has been built since, its references are left intact.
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
                // If the animation cannot be started, the popup is dismissed and cleaned up at
                // once, with the same ownership check the end action uses.
                try
                {
                    popup.Dismiss();
                }
                catch
                {
                    // Уже скрыт.
                }

                if (ReferenceEquals(_popup, popup))
                {
                    ClearOverlayReferences();
                }

                _isHiding = false;
            }
        });
    }

    /// <summary>
    /// Tears the overlay down with no animation and also ends any fade-out in progress.
    /// </summary>
    public void HideImmediately()
    {
        var activity = MainActivity.Instance;
        if (activity == null)
            return;

        activity.RunOnUiThread(() =>
        {
            // Incrementing the version makes the end action of a running Hide return early, and
            // resetting _isHiding lets the next Show build a new overlay.
            Interlocked.Increment(ref _popupVersion);

            _isHiding = false;

            var popup = _popup;
            var root = _rootLayout;

            try
            {
                root?.Animate()?.Cancel();
            }
            catch
            {
                // Анимация уже отменена.
            }

            if (popup != null)
            {
                try
                {
                    // Touch is turned off before dismissal so no tap reaches a button during
                    // teardown.
                    popup.Touchable = false;
                }
                catch
                {
                    // Уже скрыт или закрывается.
                }
            }

            // Критически важно сначала обнулить ссылки.
            // Иначе следующий Show срабатывает в рамках ещё не завершённого Hide,
            // выходит по условию `_popup != null` и работает с уже отменённым объектом.
            ClearOverlayReferences();

            try
            {
                popup?.Dismiss();
            }
            catch
            {
                // Уже скрыт.
            }
        });
    }

    /// <summary>
    /// Forwards a time picked on the timeline view to this service's subscribers.
    /// </summary>
    private void OnTimelineTimeSelected(DateTime time)
    {
        TimelineTimeSelected?.Invoke(time);
    }

    private void OnTimelineTimePreviewChanged(DateTime time)
    {
        if (_timeLabel == null)
            return;

        // Shows the timeline's preview time on the badge as day.month.year hour:minute:second, two
        // digits per field except the four-digit year, in 24-hour form.
        _timeLabel.Text = time.ToString("dd.MM.yyyy HH:mm:ss");
    }

    /// <summary>
    /// Chooses between two glyphs of the icon font loaded in AddButton: one while paused, the other
    /// while playing.
    /// </summary>
    private static string GetPlayPauseIcon(ArchiveOverlayMenuState state)
    {
        return state.IsPaused
            ? "\uF04B"
            : "\uF04C";
    }

    /// <summary>
    /// Chooses between two glyphs of the icon font: one while audio is enabled, the other while it
    /// is off.
    /// </summary>
    private static string GetAudioIcon(ArchiveOverlayMenuState state)
    {
        return state.IsAudioEnabled
            ? "\uF6A9"
            : "\uF028";
    }

    /// <summary>
    /// Builds the rounded, semi-transparent dark time badge; its padding and corner radius are raw
    /// pixel values, not Dp-scaled.
    /// </summary>
    private static TextView AddTimeBadge(Activity activity, string text)
    {
        var timeLabel = new TextView(activity)
        {
            Text = text,
            TextSize = 13f
        };

        timeLabel.SetTextColor(Color.White);
        timeLabel.Gravity = GravityFlags.Center;
        timeLabel.SetPadding(10, 5, 10, 5);
        timeLabel.SetTypeface(Typeface.DefaultBold, TypefaceStyle.Bold);

        var background = new GradientDrawable();
        background.SetColor(Color.Argb(150, 0, 0, 0));
        background.SetCornerRadius(14f);
        timeLabel.Background = background;

        var layoutParams = new LinearLayout.LayoutParams(
            ViewGroup.LayoutParams.WrapContent,
            ViewGroup.LayoutParams.WrapContent);

        timeLabel.LayoutParameters = layoutParams;

        return timeLabel;
    }

    /// <summary>
    /// Creates an icon-font button sized exactly width by height dp, appends it to parent and wires
    /// its tap to raise CommandClicked with command.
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

        // The icon strings are glyphs of this font asset, so they only render as intended with
        // this typeface.
        button.Typeface = Typeface.CreateFromAsset(activity.Assets, "fonts/Solid.otf");
        button.SetTextColor(Color.White);
        button.SetAllCaps(false);
        button.Gravity = GravityFlags.Center;
        button.SetBackgroundColor(Color.Transparent);
        // Zero padding, zero minimum sizes and no font padding let the glyph sit centered in the
        // dp box instead of inside the default button insets.
        button.SetPadding(0, 0, 0, 0);
        button.SetMinHeight(0);
        button.SetMinimumHeight(0);
        button.SetMinWidth(0);
        button.SetMinimumWidth(0);
        button.SetIncludeFontPadding(false);

        var buttonParams = new LinearLayout.LayoutParams(
            Dp(activity, width),
            Dp(activity, height));

        buttonParams.SetMargins(
            Dp(activity, leftMargin),
            0,
            Dp(activity, rightMargin),
            0);

        button.LayoutParameters = buttonParams;
        button.Clickable = true;
        button.Enabled = true;
        // Buttons react to clicks only and never take focus, matching the non-focusable popup.
        button.Focusable = false;
        button.FocusableInTouchMode = false;

        // The listener captures command, so each button raises CommandClicked with its own fixed
        // string, such as playPause or exit_fullscreen.
        button.SetOnClickListener(new OverlayClickListener(() =>
        {
            CommandClicked?.Invoke(command);
        }));

        parent.AddView(button);

        return button;
    }

    /// <summary>
    /// Creates a bold single-line text label that acts as a button: its width wraps the text but
    /// never drops below minWidthDp, and its height is fixed at heightDp.
    /// </summary>
    private TextView AddTextButton(
        Activity activity,
        LinearLayout parent,
        string text,
        string command,
        int minWidthDp = 64,
        int heightDp = 48,
        int textSize = 20,
        int horizontalPaddingDp = 10,
        int leftMarginDp = 8,
        int rightMarginDp = 8)
    {
        var button = new TextView(activity)
        {
            Text = text,
            TextSize = textSize
        };

        button.SetTextColor(Color.White);
        button.Gravity = GravityFlags.Center;
        button.SetTypeface(Typeface.DefaultBold, TypefaceStyle.Bold);
        button.SetSingleLine(true);
        // No ellipsis and no horizontal scrolling, so the whole text is shown and the label widens
        // instead of cutting it off.
        button.Ellipsize = null;
        button.SetHorizontallyScrolling(false);
        button.SetIncludeFontPadding(false);

        button.SetPadding(
            Dp(activity, horizontalPaddingDp),
            0,
            Dp(activity, horizontalPaddingDp),
            0);

        var buttonParams = new LinearLayout.LayoutParams(
            ViewGroup.LayoutParams.WrapContent,
            Dp(activity, heightDp));

        buttonParams.SetMargins(
            Dp(activity, leftMarginDp),
            0,
            Dp(activity, rightMarginDp),
            0);

        button.LayoutParameters = buttonParams;

        button.SetMinWidth(Dp(activity, minWidthDp));
        button.SetMinimumWidth(Dp(activity, minWidthDp));

        button.Clickable = true;
        button.Enabled = true;
        button.Focusable = false;
        button.FocusableInTouchMode = false;

        button.SetOnClickListener(new OverlayClickListener(() =>
        {
            CommandClicked?.Invoke(command);
        }));

        parent.AddView(button);

        return button;
    }

    /// <summary>
    /// Unsubscribes from the timeline view and nulls every view field, which makes IsVisible false;
    /// it does not dismiss the popup, so callers dismiss it themselves.
    /// </summary>
    private void ClearOverlayReferences()
    {
        if (_timelineView != null)
        {
            _timelineView.TimePreviewChanged -= OnTimelineTimePreviewChanged;
            _timelineView.TimeSelected -= OnTimelineTimeSelected;
        }

        _popup = null;
        _rootLayout = null;
        _timeLabel = null;
        _speedButton = null;
        _playPauseButton = null;
        _audioButton = null;
        _timelineView = null;
    }

    /// <summary>
    /// Converts dp to whole pixels with the display density, falling back to 1 when metrics are
    /// missing; Math.Round rounds halves to even, so at density 2.75 a value of 16 gives 44 and 22
    /// gives 60.5, rounded to 60.
    /// </summary>
    private static int Dp(Context context, float value)
    {
        var density = context.Resources?.DisplayMetrics?.Density ?? 1f;
        return (int)Math.Round(value * density);
    }

    /// <summary>
    /// Adapts a C# Action to Android's click listener interface, which must be implemented by a
    /// Java.Lang.Object subclass.
    /// </summary>
    private sealed class OverlayClickListener : Java.Lang.Object, View.IOnClickListener
    {
        private readonly Action _action;

        public OverlayClickListener(Action action)
        {
            _action = action;
        }

        public void OnClick(View? v)
        {
            _action();
        }
    }
}
