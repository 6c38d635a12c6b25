/*
 * Keeps a bindable list of view profiles: profiles stored on the device come first, followed by
 * shared profiles fetched from each configured server. LoadProfilesAsync reloads the local list
 * under a lock and then starts a background refresh without awaiting it. That refresh fetches
 * cameras from all servers in parallel, syncs them into local storage, reloads local profiles, and
 * then either rebuilds or removes the shared profiles depending on settings. Shared profiles are
 * marked IsCommon, so reloads can keep, replace or drop them as one group, and the edit and delete
 * commands ignore them. Changes made from background work are pushed to the main thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using MobileClientV2.Models;
using MobileClientV2.Models.CSPE;
using MobileClientV2.Services;
using MobileClientV2.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MobileClientV2.ViewModels
{
    public partial class LayoutsViewModel : ObservableObject
    {
        private readonly IStatusBarService _statusBarService;
        private readonly ConfigurationService _configurationService;

        /// <summary>
        /// Resolved from the MAUI service provider in the constructor rather than injected; it
        /// serves the camera and shared-profile requests and is handed on to the cameras page.
        /// </summary>
        private readonly HttpApiService _apiService;

        [ObservableProperty]
        public partial string PageTitle { get; set; } = Localizer.GetString("LayoutsViewModel_Title");

        /// <summary>
        /// Local profiles come first and IsCommon (shared) profiles after them; background code
        /// changes this collection only through the main thread because the view binds to it.
        /// </summary>
        public ObservableCollection<Profile> Profiles { get; } = new ObservableCollection<Profile>();

        [ObservableProperty]
        public partial string NoProfilesLabel { get; set; } = Localizer.GetString("LayoutsViewModel_NoProfilesLabel");

        [ObservableProperty]
        public partial string CreateFirstLabel { get; set; } = Localizer.GetString("LayoutsViewModel_CreateFirstLabel");

        /// <summary>
        /// While true, the load, add, edit, delete and open commands return immediately without
        /// doing anything.
        /// </summary>
        [ObservableProperty]
        public partial bool IsBusy { get; set; }

        /// <summary>
        /// Recomputed after every change to Profiles so the view can show the empty-state labels.
        /// </summary>
        [ObservableProperty]
        public partial bool IsEmpty { get; set; }

        /// <summary>
        /// Serializes local reloads, since the command, the remote refresh and the ProfilesChanged
        /// event can each start one.
        /// </summary>
        private readonly SemaphoreSlim _localProfilesLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Allows only one remote refresh at a time; a second caller does not wait but skips its
        /// refresh.
        /// </summary>
        private readonly SemaphoreSlim _remoteRefreshLock = new SemaphoreSlim(1, 1);

        public LayoutsViewModel(
            IStatusBarService statusBarService,
            ConfigurationService configurationService)
        {
            _statusBarService = statusBarService;
            _configurationService = configurationService;

            _apiService = Application.Current!
            .Handler.MauiContext!
            .Services.GetRequiredService<HttpApiService>();
            
            // Any profile change reported by the configuration service triggers a local reload, so
            // add and edit pages need not pass results back.
            _configurationService.ProfilesChanged += OnProfilesChanged;

            StatusBarColor = (Color)Application.Current.Resources["PrimaryStatusBar"];
            _statusBarService.SetStatusBarColor(StatusBarColor);

            // Re-reads all three labels when the culture changes, so bound text follows a language
            // switch without rebuilding the page.
            Localizer.CultureChanged += (_, _) =>
            {
                PageTitle = Localizer.GetString("LayoutsViewModel_Title");
                NoProfilesLabel = Localizer.GetString("LayoutsViewModel_NoProfilesLabel");
                CreateFirstLabel = Localizer.GetString("LayoutsViewModel_CreateFirstLabel");
            };
        }

        [ObservableProperty]
        public partial Color StatusBarColor { get; set; }

        [RelayCommand]
        public async Task LoadProfilesAsync()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                await ReloadLocalProfilesAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PROFILES] Local loading failed: {ex}");
            }
            finally
            {
                // IsBusy is cleared before the remote refresh starts, so commands respond again
                // while servers are still being queried.
                IsBusy = false;
            }

            // Intentionally without await (UI/refresh separation).
            _ = RefreshRemoteDataAsync();
        }

        [RelayCommand]
        private async Task AddProfileAsync()
        {
            if (IsBusy)
                return;

            await Application.Current!.Windows[0].Page!.Navigation.PushModalAsync(
                new AddProfilePage(_configurationService));
        }

        [RelayCommand]
        private async Task EditProfileAsync(Profile profile)
        {
            if (profile == null || IsBusy)
                return;

            // Shared profiles belong to a server and cannot be edited here; the delete command
            // skips them for the same reason.
            if (profile.IsCommon)
                return;

            await Application.Current!.Windows[0].Page!.Navigation.PushModalAsync(
                new EditProfilePage(_configurationService, profile));
        }

        [RelayCommand]
        private async Task DeleteProfileAsync(Profile profile)
        {
            if (profile == null || IsBusy)
                return;

            if (profile.IsCommon)
                return;

            var confirm = await Application.Current!.Windows[0].Page!.DisplayAlert(
                Localizer.GetString("LayoutsViewModel_DeleteProfileCaption"),
                Localizer.GetString("LayoutsViewModel_DeleteProfileText") + " \"" + profile.Name + "\"?",
                Localizer.GetString("Common_Delete"),
                Localizer.GetString("Common_Cancel"));

            if (!confirm)
                return;

            IsBusy = true;

            try
            {
                // The profile is removed from storage before it leaves the list, so if the delete
                // throws, the list still shows the profile and finally still clears IsBusy.
                await _configurationService.DeleteProfileAsync(profile);
                Profiles.Remove(profile);

                IsEmpty = Profiles.Count == 0;
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task OpenProfileAsync(Profile profile)
        {
            if (profile == null || IsBusy)
                return;

            // Navigation always goes through the first window's page; every other service the
            // cameras page needs is resolved from the MAUI container at the moment of navigation.
            var page = Application.Current!.Windows[0].Page!;

            await page.Navigation.PushAsync(new CamerasPage(
                profile,
                _statusBarService,
                Application.Current!
                .Handler.MauiContext!
                .Services.GetRequiredService<ServerMonitorService>(),
                Application.Current!
                .Handler.MauiContext!
                .Services.GetRequiredService<CameraMonitorService>(),
                _configurationService,
                _apiService,
                Application.Current!
                .Handler.MauiContext!
                .Services.GetRequiredService<ServerHttpClientFactory>()));
        }

        /// <summary>
        /// Queries every server in parallel, turns each server's shared profiles into IsCommon
        /// Profile entries, and then swaps them into the list as one block.
        /// </summary>
        private async Task RefreshSharedProfilesAsync(IReadOnlyCollection<Server> servers)
        {
            var localCameras = await _configurationService.GetCamerasAsync();

            var loadTasks = servers.Select(async server =>
            {
                try
                {
                    var sharedProfiles = await _apiService.GetSharedViewProfilesAsync(server);

                    // A shared profile counts only cameras that already have local copies for this
                    // server, matched by CameraID.
                    var serverCameraIds = localCameras
                        .Where(camera => camera.ServerID == server.ID)
                        .Select(camera => camera.CameraID)
                        .ToHashSet();

                    var result = new List<Profile>();

                    foreach (var serverProfile in sharedProfiles)
                    {
                        var sharedCameraIds = serverProfile.CameraIDs.ToHashSet();

                        // Fallback for old JSON profiles named exactly like the server:
                        // if this Shared profile contains the same cameras as the server
                        // fixed view, it is a server shortcut and should not be shown.
                        var isAutomaticServerProfile =
                            string.Equals(
                                serverProfile.Name?.Trim(),
                                server.Name?.Trim(),
                                StringComparison.OrdinalIgnoreCase)
                            && serverCameraIds.Count > 0
                            && sharedCameraIds.SetEquals(serverCameraIds);

                        // An example of a skipped profile: server "Main" with local cameras {1,2}
                        // and a shared profile " main " holding {2,1}. The name matches after
                        // trimming and ignoring case, and the camera sets are equal.
                        if (isAutomaticServerProfile)
                            continue;

                        // An example of the count: local cameras {1,2,3} and profile cameras
                        // {2,3,9} give 2, because camera 9 has no local copy.
                        var cameraCount = serverCameraIds.Count(cameraId =>
                            sharedCameraIds.Contains(cameraId));

                        // No local camera copies — Shared profile has no playable cameras
                        if (cameraCount == 0)
                            continue;

                        // ID is 0 and ProfileID holds the server-side ID, so these entries have no
                        // local database row.
                        result.Add(
                            new Profile
                            {
                                ID = 0,
                                ProfileID = serverProfile.ID,
                                Name = serverProfile.Name,
                                Description = string.Empty,

                                IsCommon = true,
                                ServerID = server.ID,

                                CameraCount = cameraCount,
                                CameraIDs = serverProfile.CameraIDs
                            });
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(
                        $"[PROFILES] Shared profiles failed. " +
                        $"ServerId={server.ID}: {ex.Message}");

                    // A failing server contributes no profiles and does not stop the others, but
                    // its earlier shared profiles are still dropped in the replacement below.
                    return new List<Profile>();
                }
            });

            var results = await Task.WhenAll(loadTasks);

            // Profiles from all servers are merged and sorted by name into one list.
            var loadedProfiles = results
                .SelectMany(x => x)
                .OrderBy(x => x.Name)
                .ToList();

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // All existing shared entries are replaced, while local entries keep their
                // positions.
                var currentSharedProfiles = Profiles
                    .Where(x => x.IsCommon)
                    .ToList();

                foreach (var profile in currentSharedProfiles)
                    Profiles.Remove(profile);

                foreach (var profile in loadedProfiles)
                    Profiles.Add(profile);

                IsEmpty = Profiles.Count == 0;
            });
        }

        /// <summary>
        /// Used when settings turn shared profiles off; only the IsCommon entries are removed.
        /// </summary>
        private async Task RemoveSharedProfilesAsync()
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                var sharedProfiles = Profiles
                    .Where(x => x.IsCommon)
                    .ToList();

                foreach (var profile in sharedProfiles)
                    Profiles.Remove(profile);

                IsEmpty = Profiles.Count == 0;
            });
        }

        /// <summary>
        /// Unlike the refresh path, this method processes servers one after another, and an
        /// exception from a server is swallowed so the next server is still synced.
        /// </summary>
        private async Task SyncServerCamerasAsync()
        {
            var servers = await _configurationService.GetServersAsync();
            foreach (var server in servers)
            {
                try
                {
                    var serverCameras = await _apiService.GetCamerasAsync(server);
                    await _configurationService.SyncServerCamerasAsync(server, serverCameras, true);
                }
                catch (Exception)
                {
                    // Continue syncing other servers; UI will still load profiles with local/fallback data.
                }
            }
        }

        private async Task ReloadLocalProfilesAsync()
        {
            // Waits rather than skipping, so a reload requested during another reload still runs
            // after it finishes.
            await _localProfilesLock.WaitAsync();

            try
            {
                var localProfiles = await _configurationService.GetProfilesAsync();
                var cameraCounts = await _configurationService.GetProfileCameraCountsAsync();

                // The shared entries are captured before Clear so that a local reload keeps them;
                // only the remote refresh replaces them.
                var currentSharedProfiles = await MainThread.InvokeOnMainThreadAsync(() =>
                    Profiles.Where(x => x.IsCommon).ToList());

                foreach (var profile in localProfiles)
                {
                    // A profile missing from the counts dictionary has no linked cameras and gets
                    // 0.
                    profile.CameraCount = cameraCounts.TryGetValue(profile.ID, out var count)
                        ? count
                        : 0;
                }

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    Profiles.Clear();

                    foreach (var profile in localProfiles)
                        Profiles.Add(profile);

                    foreach (var profile in currentSharedProfiles)
                        Profiles.Add(profile);

                    IsEmpty = Profiles.Count == 0;
                });
            }
            finally
            {
                _localProfilesLock.Release();
            }
        }
        
        private async Task RefreshRemoteDataAsync()
        {
            // A zero timeout makes this a try-acquire, so an overlapping LoadProfilesAsync call
            // returns at once instead of queuing another refresh.
            if (!await _remoteRefreshLock.WaitAsync(0))
                return;

            try
            {
                var servers = await _configurationService.GetServersAsync();

                // With no servers configured, nothing is synced and any shared entries already in
                // the list stay.
                if (servers.Count > 0)
                {
                    // Parallelize per-server camera fetch.
                    var loadingTasks = servers.Select(async server =>
                    {
                        // TryGetCamerasAsync reports failure through the tuple, so one unreachable
                        // server does not fault Task.WhenAll.
                        var (success, cameras) = await _apiService.TryGetCamerasAsync(server);
                        return new { Server = server, IsSuccess = success, Cameras = cameras };
                    });

                    // Fetches run in parallel, but the syncs into storage run one at a time in
                    // server order.
                    foreach (var result in await Task.WhenAll(loadingTasks))
                    {
                        if (!result.IsSuccess)
                        {
                            Console.WriteLine(
                                $"[PROFILES] Camera sync skipped. " +
                                $"ServerId={result.Server.ID}");

                            continue;
                        }

                        // isCompleteCameraList drops local cameras the server no longer reports, which
                        // can lower profile camera counts.
                        await _configurationService.SyncServerCamerasAsync(
                            result.Server,
                            result.Cameras,
                            isCompleteCameraList: true);
                    }

                    // Link cleanup and the local reload come after every sync, so camera counts
                    // reflect cameras that were dropped.
                    await _configurationService.CleanupProfileCameraLinksAsync();
                    await ReloadLocalProfilesAsync();

                    var settings = await _configurationService.GetSettingsAsync(forceReload: false);

                    // The setting is read after the local reload, so local profiles are shown even
                    // while shared ones are still loading.
                    if (settings.IsSharedViewProfilesNeedToLoad)
                    {
                        await RefreshSharedProfilesAsync(servers);
                    }
                    else
                    {
                        await RemoveSharedProfilesAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PROFILES] Background refresh failed: {ex}");
            }
            finally
            {
                _remoteRefreshLock.Release();
            }
        }
        
        private void OnProfilesChanged(object? sender, EventArgs e)
        {
            // The reload is started on the main thread and not awaited; the local lock queues it
            // behind any reload already running.
            _ = MainThread.InvokeOnMainThreadAsync(ReloadLocalProfilesAsync);
        }
    }
}
