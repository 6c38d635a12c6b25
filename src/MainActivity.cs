/*
 * Hosts the MAUI app on Android as the launcher activity, for both phone and TV launchers. It
 * paints the window and system bars in the theme's primary colour and raises static events on
 * pause, resume and drawer movement. Fullscreen changes are passed on to AndroidUiModeService. For
 * the Flyout, it walks the view tree to find the first DrawerLayout, caches it and attaches one
 * listener that reports the slide offset. That lookup runs 1 s after OnPostCreate and again on
 * each swipe lock or unlock until it succeeds.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using AndroidX.DrawerLayout.Widget;
using Java.Lang;
using View = Android.Views.View;

namespace MobileClientV2;

/// <summary>
/// Because these configuration changes are listed, Android keeps this activity alive on rotation,
/// resize, density or UI-mode changes instead of recreating it, so OnCreate does not run again for
/// them; the leanback category lists the app in the Android TV launcher.
/// </summary>
[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, Exported = true,
    ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation |
                         ConfigChanges.UiMode | ConfigChanges.ScreenLayout |
                         ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
[IntentFilter(new[] { Android.Content.Intent.ActionMain }, Categories = new[] { "android.intent.category.LEANBACK_LAUNCHER" })]
public class MainActivity : MauiAppCompatActivity
{
    // Assigned in OnCreate and null before that; being static, it lets code without a Context
    // reach the running activity.
    public static MainActivity Instance { get; private set; }
    // Carries DrawerLayout's slide offset, from 0 when closed to 1 when fully open, and an
    // explicit 0 when the drawer closes.
    public static event Action<float> FlyoutSlideChanged;
    // Null until a DrawerLayout is found; once set, AttachDrawerListener returns early, so the
    // listener is attached only once.
    private DrawerLayout? _drawerLayout;

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        // Must run first, because MAUI prepares the window and theme that the following lines
        // read.
        base.OnCreate(savedInstanceState);

        Instance = this;

        var primaryColor = Resources.GetColor(Resource.Color.color_primary, Theme);
        // The colour is the theme primary colour, used for the window background
        // and system bars.
        var windowColor = new Android.Graphics.Color((int)primaryColor);
        Window.SetBackgroundDrawable(new Android.Graphics.Drawables.ColorDrawable(windowColor));
        Window.SetStatusBarColor(windowColor);
        Window.SetNavigationBarColor(windowColor);

        // AdjustResize shrinks the window when the soft keyboard opens, so inputs near the bottom
        // stay visible above it.
        Window?.SetSoftInputMode(SoftInput.AdjustResize);
        
    }

    public override void OnWindowFocusChanged(bool hasFocus)
    {
        base.OnWindowFocusChanged(hasFocus);
        // Only gaining focus is passed on, for example after a dialog closes or the app returns to
        // the foreground; losing focus is ignored.
        if (hasFocus)
            Platforms.Android.AndroidUiModeService.OnWindowFocusChanged();
    }

    public void EnterFullscreen()
    {
        Platforms.Android.AndroidUiModeService.EnterFullscreen();
    }

    public void RestoreNormalMode()
    {
        Platforms.Android.AndroidUiModeService.RestoreNormalMode();
    }
    // Same effect as RestoreNormalMode; both leave fullscreen through the service.
    public void ExitFullscreen() => Platforms.Android.AndroidUiModeService.RestoreNormalMode();

    // These are static events, so subscribers stay referenced until they unsubscribe.
    public static event Action AppPaused;
    public static event Action AppResumed;

    protected override void OnPause()
    {
        base.OnPause();
        AppPaused?.Invoke();
    }

    protected override void OnResume()
    {
        base.OnResume();
        AppResumed?.Invoke();
    }

    protected override void OnPostCreate(Bundle? savedInstanceState)
    {
        base.OnPostCreate(savedInstanceState);

        // The DrawerLayout behind the Flyout may not exist yet at this point, so the search is
        // queued 1000 ms later on the decor view. If it still finds nothing, the field stays null
        // and the swipe methods retry.
        Window?.DecorView?.PostDelayed(() =>
        {
            AttachDrawerListener();
        }, 1000);
    }

    // Отключить swipe-to-open у Flyout
    public void DisableFlyoutSwipe()
    {
        // Views must be changed on the UI thread, and callers may be on any thread.
        RunOnUiThread(() =>
        {
            AttachDrawerListener();
            // LockedClosed closes the drawer and blocks opening it by swipe; if no DrawerLayout
            // has been found yet, nothing happens.
            _drawerLayout?.SetDrawerLockMode(DrawerLayout.LockModeLockedClosed);
        });
    }

    // Включить swipe-to-open у Flyout
    public void EnableFlyoutSwipe()
    {
        RunOnUiThread(() =>
        {
            AttachDrawerListener();
            _drawerLayout?.SetDrawerLockMode(DrawerLayout.LockModeUnlocked);
        });
    }

    private void AttachDrawerListener()
    {
        // Without this guard, every swipe toggle would add another listener and FlyoutSlideChanged
        // would fire once per listener.
        if (_drawerLayout != null)
            return;

        var root = Window?.DecorView?.RootView as ViewGroup;
        if (root == null)
            return;

        _drawerLayout = FindDrawerLayout(root);
        if (_drawerLayout != null)
        {
            _drawerLayout.AddDrawerListener(new DrawerListener());
        }

    }

    // Deriving from Java.Lang.Object is what lets a .NET class implement a Java interface and be
    // passed to Android.
    private sealed class DrawerListener : Java.Lang.Object, DrawerLayout.IDrawerListener
    {
        public void OnDrawerSlide(View drawerView, float slideOffset)
        {
            FlyoutSlideChanged?.Invoke(slideOffset);
        }

        public void OnDrawerOpened(View drawerView)
        {
        }

        public void OnDrawerClosed(View drawerView)
        {
            // Sends 0 on close so subscribers reset even if the last slide callback stopped
            // slightly above 0.
            FlyoutSlideChanged?.Invoke(0f);
        }

        public void OnDrawerStateChanged(int newState)
        {
        }
    }

    // Depth-first search in child order that checks the parent itself first and returns the first
    // match, or null if none. For example, with FrameLayout > LinearLayout > DrawerLayout, it
    // recurses into LinearLayout and returns its DrawerLayout child.
    private DrawerLayout? FindDrawerLayout(ViewGroup parent)
    {
        if (parent is DrawerLayout drawerLayout)
            return drawerLayout;

        for (int i = 0; i < parent.ChildCount; i++)
        {
            var child = parent.GetChildAt(i);
            if (child is ViewGroup group)
            {
                var result = FindDrawerLayout(group);
                if (result != null)
                    return result;
            }
        }

        return null;
    }
}
