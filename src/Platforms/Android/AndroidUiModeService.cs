/*
 * Switches the Android app window between fullscreen, with the system bars hidden, and normal
 * mode, with the bars shown. Two shared static fields drive it: _mode records the requested mode,
 * and _version grows on every transition. Each queued UI-thread action captures the version it was
 * queued with, and the Apply methods check both the mode and the version before touching the
 * window. A delayed action from an earlier request therefore does nothing once a later call has
 * changed the mode. Callers may be on any thread, and all window work is passed to the UI thread.
 */
using AndroidX.Core.View;
using MobileClientV2.Services;
using System;
using System.Threading;
using UiColor = Microsoft.Maui.Graphics.Color;

namespace MobileClientV2.Platforms.Android
{
    public static class AndroidUiModeService
    {
        private const int NormalMode = 0;
        private const int FullscreenMode = 1;

        private static int _mode = NormalMode;
        /// <summary>
        /// Transition counter. For example, EnterFullscreen makes it 1 and RestoreNormalMode makes
        /// it 2, so fullscreen callbacks still pending with 1 do nothing.
        /// </summary>
        private static int _version;

        public static bool IsFullscreen =>
            Volatile.Read(ref _mode) == FullscreenMode;

        public static void EnterFullscreen()
        {
            var activity = MainActivity.Instance;
            var window = activity?.Window;

            if (activity == null || window == null)
                return;

            Interlocked.Exchange(ref _mode, FullscreenMode);
            int version = Interlocked.Increment(ref _version);

            activity.RunOnUiThread(() =>
            {
                ApplyFullscreen(window, version);

                // Fullscreen is applied now and again after 100 ms and 350 ms. Each retry checks
                // its captured version, so it is skipped if the mode changed in between.
                window.DecorView.PostDelayed(
                    () => ApplyFullscreen(window, version),
                    100
                );

                window.DecorView.PostDelayed(
                    () => ApplyFullscreen(window, version),
                    350
                );
            });
        }

        public static void RestoreNormalMode()
        {
            var activity = MainActivity.Instance;
            var window = activity?.Window;

            if (activity == null || window == null)
                return;

            // Exchange returns the previous mode. If it was already normal, the call returns
            // without bumping the version or touching the window.
            int oldMode = Interlocked.Exchange(ref _mode, NormalMode);

            if (oldMode == NormalMode)
                return;

            int version = Interlocked.Increment(ref _version);

            activity.RunOnUiThread(() =>
            {
                ApplyNormalMode(window, version);
            });
        }

        /// <summary>
        /// Re-applies fullscreen mode after a window focus change
        /// while fullscreen is active.
        /// </summary>
        public static void OnWindowFocusChanged()
        {
            if (!IsFullscreen)
                return;

            var activity = MainActivity.Instance;
            var window = activity?.Window;

            if (activity == null || window == null)
                return;

            // Reads the version without incrementing it, so this reapply belongs to the current
            // fullscreen request and is cancelled by the next transition like the other pending
            // calls.
            int version = Volatile.Read(ref _version);

            activity.RunOnUiThread(() =>
            {
                ApplyFullscreen(window, version);
            });
        }

        private static void ApplyFullscreen(global::Android.Views.Window window, int version)
        {
            if (!IsCurrentFullscreen(version))
                return;

            var decor = window.DecorView;
            if (decor == null)
                return;

            var controller = WindowCompat.GetInsetsController(window, decor);

            // With this behavior, a swipe from the screen edge shows the bars for a while, and
            // then they hide again.
            controller.SystemBarsBehavior =
                WindowInsetsControllerCompat.BehaviorShowTransientBarsBySwipe;

            controller.Hide(
                WindowInsetsCompat.Type.SystemBars()
            );
        }

        private static void ApplyNormalMode(global::Android.Views.Window window, int version)
        {
            if (!IsCurrentNormal(version))
                return;

            var decor = window.DecorView;
            if (decor == null)
                return;

            var controller = WindowCompat.GetInsetsController(window, decor);

            controller.SystemBarsBehavior =
                WindowInsetsControllerCompat.BehaviorDefault;

            controller.Show(
                WindowInsetsCompat.Type.SystemBars()
            );

            // Status bar appearance is reapplied on a later UI-thread pass after the bars are
            // shown, and only if no other transition has happened in the meantime.
            decor.Post(() =>
            {
                if (!IsCurrentNormal(version))
                {
                    return;
                }

                StatusBarService.ReapplyLastAndroidAppearance();
            });
        }

        /// <summary>
        /// True only when fullscreen is requested and no transition has happened since the caller's
        /// version was taken.
        /// </summary>
        private static bool IsCurrentFullscreen(int version)
        {
            return IsFullscreen &&
                   version == Volatile.Read(ref _version);
        }

        private static bool IsCurrentNormal(int version)
        {
            return !IsFullscreen &&
                   version == Volatile.Read(ref _version);
        }
    }
}
