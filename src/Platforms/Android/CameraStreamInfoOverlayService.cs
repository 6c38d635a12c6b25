/*
 * Shows a small text label that does not take touches, white on a translucent dark rounded
 * background, near the top-right corner of an anchor view. Show creates the popup at the window's
 * top-left, and Update changes the text or the warning colour. Reposition then moves and resizes
 * the popup to follow the anchor. The last text, colour flag, position and size are cached, so
 * calls that change nothing skip the work. Show and Hide reset the position cache to int.MinValue,
 * so the next reposition is always applied. All view work runs on the UI thread.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using MobileClientV2.Interfaces;
using MobileClientV2.Models;
using View = Android.Views.View;
using Color = Android.Graphics.Color;

namespace MobileClientV2.Platforms.Android
{
    public class CameraStreamInfoOverlayService : ICameraStreamInfoOverlayService
    {
        /// <summary>
        /// Sentinel for "no position applied yet", which makes the first comparison in Reposition
        /// fail.
        /// </summary>
        private int _lastX = int.MinValue;
        private int _lastY = int.MinValue;
        private int _lastWidth = int.MinValue;
        private int _lastHeight = int.MinValue;

        private PopupWindow _popup;
        private TextView _textView;
        /// <summary>
        /// Set by UpdatePosition and kept across Hide, so a later Show places the label against the
        /// same anchor.
        /// </summary>
        private View _anchorView;

        private string _lastText;
        private bool _lastWarning;

        public void Show()
        {
            var activity = MainActivity.Instance;

            if (activity?.Window?.DecorView == null)
                return;

            activity.RunOnUiThread(() =>
            {
                // The label is already shown, so nothing is rebuilt. Text arrives separately
                // through Update.
                if (_popup != null)
                    return;

                _textView = new TextView(activity)
                {
                    Text = string.Empty,
                    TextSize = 12
                };

                _textView.SetTextColor(Color.White);

                // Padding and corner radius are raw pixels, not scaled by density.
                _textView.SetPadding(
                    18,
                    8,
                    18,
                    8
                );

                var background = new GradientDrawable();

                // Black at alpha 150 of 255, so the video behind the label stays partly visible.
                background.SetColor(
                    Color.Argb(
                        150,
                        0,
                        0,
                        0
                    )
                );

                background.SetCornerRadius(16);

                _textView.Background = background;

                _popup = new PopupWindow(
                    _textView,
                    ViewGroup.LayoutParams.WrapContent,
                    ViewGroup.LayoutParams.WrapContent,
                    false
                );

                _popup.OutsideTouchable = false;
                _popup.Focusable = false;
                _popup.Touchable = false;
                _popup.ClippingEnabled = false;

                _popup.Elevation = 30;

                _popup.SetBackgroundDrawable(
                    new ColorDrawable(
                        Color.Transparent
                    )
                );

                // Placed at the window origin first. Reposition below moves it next to the anchor
                // once an anchor with a size is known.
                _popup.ShowAtLocation(
                    activity.Window.DecorView,
                    GravityFlags.Left | GravityFlags.Top,
                    0,
                    0
                );

                _lastText = null;
                _lastWarning = false;

                _lastX = int.MinValue;
                _lastY = int.MinValue;
                _lastWidth = int.MinValue;
                _lastHeight = int.MinValue;

                Reposition();
            });
        }

        /// <summary>
        /// Show, Update and the colour change each run on the UI thread in the order they are
        /// called, so the popup exists before the text is set. The status colour then replaces the
        /// colour Update chose, without touching the warning cache.
        /// </summary>
        public void Show(View? anchorView, CameraStreamInfo info)
        {
            Show();
            Update(info.ToString(), false);
            MainActivity.Instance?.RunOnUiThread(() => _textView?.SetTextColor(Color.ParseColor(info.StatusColorHex)));

            if (anchorView != null)
                UpdatePosition(anchorView);
        }

        public void Update(string text, bool warning)
        {
            MainActivity.Instance?.RunOnUiThread(() =>
            {
                if (_popup == null || _textView == null)
                    return;

                // Compared with the cached values, so repeated identical updates cause no text
                // change or reposition.
                bool textChanged = _lastText != text;
                bool warningChanged = _lastWarning != warning;

                if (!textChanged && !warningChanged)
                    return;

                if (textChanged)
                {
                    _textView.Text = text;
                    _lastText = text;
                }

                if (warningChanged)
                {
                    // Warning text turns light red, and otherwise it returns to white.
                    _textView.SetTextColor(
                        warning
                            ? Color.Rgb(255, 90, 90)
                            : Color.White
                    );

                    _lastWarning = warning;
                }

                // Repositioning is posted to run after the current UI-thread work, since the
                // label's size can change with the new text.
                _textView.Post(() => Reposition());
            });
        }

        public void UpdatePosition(View anchorView)
        {
            MainActivity.Instance?.RunOnUiThread(() =>
            {
                // The anchor is stored even while the popup is hidden, so it takes effect when the
                // label is next shown.
                _anchorView = anchorView;
                Reposition();
            });
        }

        public void Hide()
        {
            MainActivity.Instance?.RunOnUiThread(() =>
            {
                if (_popup == null)
                    return;

                try
                {
                    _popup.Dismiss();
                }
                catch
                {
                }

                // References and the text and position caches are dropped, but _anchorView and
                // _lastWarning are kept. Show resets the warning flag.
                _popup = null;
                _textView = null;

                _lastText = null;

                _lastX = int.MinValue;
                _lastY = int.MinValue;
                _lastWidth = int.MinValue;
                _lastHeight = int.MinValue;
            });
        }

        private void Reposition()
        {
            // Needs a popup and an anchor that has been laid out with a non-zero size.
            if (_popup == null || _textView == null || _anchorView == null)
                return;

            if (_anchorView.Width <= 0 || _anchorView.Height <= 0)
                return;

            int[] pos = new int[2];

            _anchorView.GetLocationInWindow(pos);

            // Measured with unspecified constraints to get the label's natural size, which the
            // popup then takes as its own.
            _textView.Measure(
                View.MeasureSpec.MakeMeasureSpec(
                    0,
                    MeasureSpecMode.Unspecified
                ),
                View.MeasureSpec.MakeMeasureSpec(
                    0,
                    MeasureSpecMode.Unspecified
                )
            );

            int width = _textView.MeasuredWidth;
            int height = _textView.MeasuredHeight;

            int rightMargin = 12;

            // The label's right edge sits 12 px inside the anchor's right edge, and its top sits
            // 12 px below the anchor's top. For example, an anchor at x 0, y 100 and 1080 wide
            // with a label 300 wide gives x 768, y 112.
            int newX =
                pos[0] +
                _anchorView.Width -
                width -
                rightMargin;

            int newY = pos[1] + 12;

            // The placement is the same as the last one applied, so the popup update is skipped.
            if (_lastX == newX &&
                _lastY == newY &&
                _lastWidth == width &&
                _lastHeight == height)
                return;

            _lastX = newX;
            _lastY = newY;
            _lastWidth = width;
            _lastHeight = height;

            _popup.Width = width;
            _popup.Height = height;

            _popup.Update(
                newX,
                newY,
                width,
                height
            );
        }
    }
}
