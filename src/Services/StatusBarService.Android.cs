/*
 * Sets the Android status and navigation bar color, and picks dark or light bar icons to contrast
 * with it. The last color set is kept in static fields under a lock, so
 * ReapplyLastAndroidAppearance can apply it again without a caller passing it. The work is posted
 * to the activity's UI thread and is skipped while AndroidUiModeService reports fullscreen.
 */
using Android.Graphics;
using Android.OS;
using Android.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Platform;
using MobileClientV2.Platforms.Android;
using Color = Microsoft.Maui.Graphics.Color;
using View = Android.Views.View;
using Window = Android.Views.Window;

namespace MobileClientV2.Services
{
    public class StatusBarService : IStatusBarService
    {
        private static readonly object AndroidSync = new();
        private static Color? _lastAndroidColor;
        private static bool _hasAndroidColor;

        public void SetStatusBarColor(Color color)
        {
            lock (AndroidSync)
            {
                _lastAndroidColor = color;
                // The flag and the color are written together under the lock, so a reapply never
                // sees one without the other.
                _hasAndroidColor = true;
            }

            ApplyAndroidAppearance(color);
        }

        internal static void ReapplyLastAndroidAppearance()
        {
            Color? color;
            lock (AndroidSync)
            {
                if (!_hasAndroidColor || _lastAndroidColor == null)
                {
                    return;
                }

                color = _lastAndroidColor;
            }

            ApplyAndroidAppearance(color);
        }

        private static void ApplyAndroidAppearance(Color color)
        {
            var activity = MainActivity.Instance;
            var window = activity?.Window;
            // Without a current activity or window nothing is applied, but the color stays stored
            // for a later reapply.
            if (activity == null || window == null)
            {
                return;
            }

            if (AndroidUiModeService.IsFullscreen) return;

            activity.RunOnUiThread(() =>
            {
                // Checked again on the UI thread because fullscreen may have been entered between
                // posting and running.
                if (AndroidUiModeService.IsFullscreen)
                {
                    return;
                }

                var decorView = window.DecorView;
                if (decorView == null) return;
                var androidColor = color.ToPlatform();
                var isDarkText = IsColorBright(color);

                // Drawing system bar backgrounds is needed for the bar colors to take effect, and
                // clearing translucent status keeps the status bar from being drawn translucent
                // over the set color.
                window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                window.SetStatusBarColor(androidColor);
                window.SetNavigationBarColor(androidColor);

                // API 30 and later set icon appearance through the insets controller; older
                // versions use SystemUiVisibility flags.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.R)
                {
                    ApplyModernIconAppearance(window, isDarkText);
                }
                else
                {
                    ApplyLegacyIconAppearance(decorView, isDarkText);
                }
            });
        }

        private static void ApplyModernIconAppearance(Window window, bool isDarkText)
        {
            var controller = window.InsetsController;
            if (controller == null) return;

            const int appearanceLightStatusBars = 1 << 3;
            const int appearanceLightNavigationBars = 1 << 4;

            // The second argument is a mask, so each call changes only its own light-bars bit and
            // leaves the other appearance bits as they are.
            controller.SetSystemBarsAppearance(
                isDarkText ? appearanceLightStatusBars : 0,
                appearanceLightStatusBars);
            controller.SetSystemBarsAppearance(
                isDarkText ? appearanceLightNavigationBars : 0,
                appearanceLightNavigationBars);
        }

        private static void ApplyLegacyIconAppearance(View decorView, bool isDarkText)
        {
            var visibility = decorView.SystemUiVisibility;

            if (isDarkText)
            {
                visibility |= SystemUiFlags.LightStatusBar;
            }
            else
            {
                visibility &= ~SystemUiFlags.LightStatusBar;
            }

#pragma warning disable CA1416
            // The light navigation bar flag exists only from API 26, so older versions change only
            // the status bar icons.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                if (isDarkText)
                {
                    visibility |= SystemUiFlags.LightNavigationBar;
                }
                else
                {
                    visibility &= ~SystemUiFlags.LightNavigationBar;
                }
            }
#pragma warning restore CA1416

            decorView.SystemUiVisibility = visibility;
        }

        private static bool IsColorBright(Color color)
        {
            // Weighted sum of the 0 to 1 channels: pure red gives 0.299 and keeps light icons,
            // while yellow gives 0.886 and switches to dark icons.
            var brightness = 0.299 * color.Red
                             + 0.587 * color.Green
                             + 0.114 * color.Blue;
            return brightness > 0.5;
        }
    }
}
