/*
 * Keeps the Android screen awake while at least one named owner is active and the user setting for
 * keeping the screen on while viewing is enabled. A lock guards both the owner set and the last
 * loaded setting. EnterAsync adds an owner and reloads the setting, while Exit removes an owner
 * and uses the cached setting. Both then apply the result to the window's keep-screen-on flag on
 * the UI thread.
 */
using Android.App;
using Android.Views;
using MobileClientV2.Services;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MobileClientV2.Platforms.Android
{
    public sealed class ScreenAwakeService : IScreenAwakeService
    {
        private readonly ConfigurationService _configurationService;
        private readonly object _syncRoot = new();
        /// <summary>
        /// Ordinal set, so entering twice with the same owner counts once and a single Exit
        /// releases it.
        /// </summary>
        private readonly HashSet<string> _activeOwners = new(System.StringComparer.Ordinal);

        private bool _isSettingEnabled;

        public ScreenAwakeService(ConfigurationService configurationService)
        {
            _configurationService = configurationService;
        }

        public async Task EnterAsync(string owner)
        {
            // EnterAsync and Exit both ignore null or blank owners.
            if (string.IsNullOrWhiteSpace(owner))
                return;

            lock (_syncRoot)
            {
                _activeOwners.Add(owner);
            }

            await RefreshAsync();
        }

        public void Exit(string owner)
        {
            if (string.IsNullOrWhiteSpace(owner))
                return;

            bool shouldKeepScreenOn;

            lock (_syncRoot)
            {
                _activeOwners.Remove(owner);
                // Uses the setting cached by the last refresh instead of reloading it.
                shouldKeepScreenOn = _isSettingEnabled && _activeOwners.Count > 0;
            }

            ApplyKeepScreenOn(shouldKeepScreenOn);
        }

        public async Task RefreshAsync()
        {
            bool isEnabled;

            try
            {
                var settings = await _configurationService.GetSettingsAsync(forceReload: false);
                // Only an explicit true enables keeping the screen on. A null settings object or a
                // load error turns it off.
                isEnabled = settings?.KeepScreenOnWhileViewing == true;
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine($"[SCREEN AWAKE] Settings loading error: {ex}");
                isEnabled = false;
            }

            bool shouldKeepScreenOn;
            lock (_syncRoot)
            {
                _isSettingEnabled = isEnabled;
                // The decision is taken under the lock, and the window flag is changed afterwards
                // on the UI thread.
                shouldKeepScreenOn = _isSettingEnabled && _activeOwners.Count > 0;
            }

            ApplyKeepScreenOn(shouldKeepScreenOn);
        }

        private static void ApplyKeepScreenOn(bool enabled)
        {
            var activity = MainActivity.Instance;
            var window = activity?.Window;
            if (activity == null || window == null)
                return;

            activity.RunOnUiThread(() =>
            {
                try
                {
                    // Adding or clearing the flag that is already in that state leaves the window
                    // unchanged, so repeated calls are harmless.
                    if (enabled)
                    {
                        window.AddFlags(WindowManagerFlags.KeepScreenOn);
                    }
                    else
                    {
                        window.ClearFlags(WindowManagerFlags.KeepScreenOn);
                    }
                }
                catch (System.Exception ex)
                {
                    System.Console.WriteLine($"[SCREEN AWAKE] Window flag error: {ex}");
                }
            });
        }
    }
}
