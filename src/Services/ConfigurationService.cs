/*
 * Keeps the app's configuration in a local SQLite database: servers, cameras, profiles, the
 * ProfileCamera links between profiles and cameras, and a single settings row. Settings pass
 * through an in-memory cache guarded by a semaphore, so callers share one Settings object, which
 * GetSettingsAsync clamps into fixed ranges on each call. Camera sync and link cleanup run inside
 * transactions under a second semaphore, and deleting a server, profile or camera also removes its
 * ProfileCamera rows in the same transaction. Cameras are matched by their Guid CameraID plus
 * ServerID, while links point at the local integer ID. Deleting a profile or saving its camera
 * list raises ProfilesChanged once the transaction has finished.
 */
using MobileClientV2.Models;
using SQLite;

namespace MobileClientV2.Services;
public class ConfigurationService
{
    private const string NEW_DB_NAME = "Configuration.db";
    private readonly string _dbPath;
    private readonly SQLiteAsyncConnection _db;
    /// <summary>
    /// Holds the object last returned by GetSettingsAsync or passed to UpdateSettingsAsync. Callers
    /// get this same instance, so a change a caller makes to it shows up in the cache before
    /// anything is saved.
    /// </summary>
    private Settings? _cachedSettings;

    public event EventHandler? ProfilesChanged;
    /// <summary>
    /// Serializes settings loads and saves so the cache and the stored row are not changed by two
    /// callers at once.
    /// </summary>
    private readonly SemaphoreSlim _settingsLock = new(1, 1);
    /// <summary>
    /// Lets only one of SyncServerCamerasAsync and CleanupProfileCameraLinksAsync run at a time.
    /// </summary>
    private readonly SemaphoreSlim _cameraSyncLock = new(1, 1);

    public ConfigurationService()
    {
        _dbPath = Path.Combine(FileSystem.AppDataDirectory, NEW_DB_NAME);
        // With storeDateTimeAsTicks, sqlite-net stores DateTime values as tick counts.
        _db = new SQLiteAsyncConnection(_dbPath, storeDateTimeAsTicks: true);
    }

    public async Task<string> GetClientIDAsync()
    {
        // Reads straight from the table and ignores the cache. If there is no settings row yet, it
        // returns an empty string and does not create one.
        Settings? settings = await _db.Table<Settings>().FirstOrDefaultAsync();
        return settings?.ClientID.ToString() ?? string.Empty;
    }

    public async Task<List<Server>> GetServersAsync()
    {
        return await _db.Table<Server>().ToListAsync();
    }

    public async Task<Server?> GetServerAsync(int id)
    {
        // Loads every server and filters in memory.
        var servers = await GetServersAsync();
        return servers.FirstOrDefault(s => s.ID == id);
    }

    public async Task AddServerAsync(Server server)
    {
        await _db.InsertAsync(server);
    }

    public async Task UpdateServerAsync(Server server)
    {
        await _db.UpdateAsync(server);
    }

    public async Task DeleteServerAsync(Server server)
    {
        // Deletes in a fixed order: first the links to this server's cameras, then the cameras,
        // then the server. This way no link is left pointing at a deleted camera. If any delete
        // fails, the whole transaction is undone.
        await _db.RunInTransactionAsync(connection =>
        {
            var serverCameras = connection.Table<Camera>()
                .Where(x => x.ServerID == server.ID)
                .ToList();

            var serverCameraIds = serverCameras
                .Select(x => x.ID)
                .ToHashSet();

            var profileLinks = connection.Table<ProfileCamera>()
                .Where(x => serverCameraIds.Contains(x.CameraID))
                .ToList();

            foreach (var profileLink in profileLinks)
            {
                connection.Delete(profileLink);
            }

            foreach (var serverCamera in serverCameras)
            {
                connection.Delete(serverCamera);
            }

            connection.Delete(server);
        });
        
    }
    
    public async Task<bool> ServerExistsAsync(
        string name,
        string ip,
        int port,
        int? excludeId = null)
    {
        var servers = await GetServersAsync();

        return servers.Any(s =>
            (!excludeId.HasValue || s.ID != excludeId.Value) &&
            (
                string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase) ||
                (string.Equals(s.IP, ip, StringComparison.OrdinalIgnoreCase) && s.Port == port)
            ));
    }

    public async Task<Settings> GetSettingsAsync(bool forceReload = false)
    {
        await _settingsLock.WaitAsync();

        try
        {
            // A cached hit skips the database. It is normalized again because callers may have
            // changed the shared instance since the last call.
            if (!forceReload && _cachedSettings is not null)
            {
                NormalizeSettings(_cachedSettings);
                return _cachedSettings;
            }

            var settings = await _db.Table<Settings>().FirstOrDefaultAsync();

            // On the first run there is no row yet. Defaults are inserted so later calls find a
            // stored row.
            if (settings is null)
            {
                settings = new Settings
                {
                    ArchiveSeekStepSeconds = 10,
                    LastCamerasSourceKey = "all",
                    LastCamerasSourceSection = 0,
                    CamerasColumnCount = 2,
                    IsMultiViewLowLatencyEnabled = false
                };

                await _db.InsertAsync(settings);
            }

            NormalizeSettings(settings);

            _cachedSettings = settings;
            return settings;
        }
        finally
        {
            _settingsLock.Release();
        }
    }

    private static void NormalizeSettings(Settings settings)
    {
        // Pulls out-of-range values back into range, e.g. a seek step of 5 becomes 10 and 90
        // becomes 60. A blank source key falls back to "all".
        settings.ArchiveSeekStepSeconds = Math.Clamp(settings.ArchiveSeekStepSeconds, 10, 60);

        if (string.IsNullOrWhiteSpace(settings.LastCamerasSourceKey))
        {
            settings.LastCamerasSourceKey = "all";
        }

        settings.LastCamerasSourceSection = Math.Clamp(settings.LastCamerasSourceSection, 0, 2);
        settings.CamerasColumnCount = Math.Clamp(settings.CamerasColumnCount, 1, 3);
    }

    public async Task UpdateSettingsAsync(Settings settings)
    {
        await _settingsLock.WaitAsync();
        try
        {
            Console.WriteLine($"SAVE SETTINGS START: ID={settings.ID}, Language={settings.Language}, Preview={settings.IsPreviewMode}");

            // An ID of zero or less is taken to mean the row has never been stored, so it is
            // inserted rather than updated.
            if (settings.ID <= 0)
            {
                await _db.InsertAsync(settings);
            }
            else
            {
                var rows = await _db.UpdateAsync(settings);
                Console.WriteLine($"SAVE SETTINGS ROWS: {rows}");
                // If the update changed no rows (no row with that ID exists), the row is written
                // with insert-or-replace so the save is not lost.
                if (rows == 0) await _db.InsertOrReplaceAsync(settings);
            }

            // The cache now points at the caller's object, even if it is a different instance from
            // the one cached before.
            _cachedSettings = settings;
            Console.WriteLine("SAVE SETTINGS FINISHED");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"SAVE SETTINGS ERROR: {ex}");
            // The error is logged and rethrown. Because of the finally block, the lock is still
            // released.
            throw;
        }
        finally
        {
            _settingsLock.Release();
        }
    }

    /// <summary>
    /// Takes no lock and does no loading. Returns null until GetSettingsAsync or
    /// UpdateSettingsAsync has run at least once.
    /// </summary>
    public Settings? GetCachedSettings()
    {
        return _cachedSettings;
    }
    
    public async Task UpdateCamerasColumnCountAsync(int columnCount)
    {
        // Clamps before comparing, e.g. 5 becomes 3. A request that clamps to the current value
        // writes nothing. The lock is released between the read and the save.
        var normalizedColumnCount = Math.Clamp(columnCount, 1, 3);

        var settings = await GetSettingsAsync();

        if (settings.CamerasColumnCount == normalizedColumnCount)
        {
            return;
        }

        settings.CamerasColumnCount = normalizedColumnCount;

        await UpdateSettingsAsync(settings);
    }
    
    public async Task UpdateCamerasSourceSelectionAsync(string sourceKey, int sourceSection)
    {
        // A blank key becomes "all" and any other key is trimmed. The key comparison below is
        // ordinal, so a change of letter case alone still counts as a change.
        var normalizedSourceKey = string.IsNullOrWhiteSpace(sourceKey)
            ? "all"
            : sourceKey.Trim();

        var normalizedSourceSection = Math.Clamp(sourceSection, 0, 2);

        var settings = await GetSettingsAsync();

        if (string.Equals(settings.LastCamerasSourceKey, normalizedSourceKey, StringComparison.Ordinal) &&
            settings.LastCamerasSourceSection == normalizedSourceSection)
        {
            return;
        }

        settings.LastCamerasSourceKey = normalizedSourceKey;
        settings.LastCamerasSourceSection = normalizedSourceSection;

        await UpdateSettingsAsync(settings);
    }

    // PROFILES

    public async Task<List<Profile>> GetProfilesAsync()
    {
        // Returned ordered by name.
        return await _db.Table<Profile>()
            .OrderBy(x => x.Name)
            .ToListAsync();
    }

    public async Task AddProfileAsync(Profile profile)
    {
        // Both stamps use local time and are set before the insert.
        profile.Created = DateTime.Now;
        profile.Updated = DateTime.Now;

        await _db.InsertAsync(profile);
    }

    public async Task UpdateProfileAsync(Profile profile)
    {
        profile.Updated = DateTime.Now;
        await _db.UpdateAsync(profile);
    }

    public async Task DeleteProfileAsync(Profile profile)
    {
        // Links are deleted before the profile in one transaction. The event is raised only after
        // the transaction completes.
        await _db.RunInTransactionAsync(connection =>
        {
            var profileCameras = connection.Table<ProfileCamera>()
                .Where(x => x.ProfileID == profile.ID)
                .ToList();

            foreach (var profileCamera in profileCameras)
            {
                connection.Delete(profileCamera);
            }

            connection.Delete(profile);
        });

        NotifyProfilesChanged();
    }

    public async Task<bool> ProfileExistsAsync(string name, int? excludeId = null)
    {
        var profiles = await GetProfilesAsync();

        // Names are compared ignoring case. excludeId leaves out the profile being edited.
        return profiles.Any(x =>
            (!excludeId.HasValue || x.ID != excludeId.Value) &&
            string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    // PROFILE CAMERAS

    public async Task<List<Camera>> GetProfileCamerasAsync(int profileId)
    {
        // Links are read in SortOrder and joined in memory against all cameras. A link whose
        // camera no longer exists is dropped, so the result can be shorter than the link list.
        // Example: links to cameras 4, 9, 2 with camera 9 gone return cameras 4 and 2, in that
        // order.
        var profileCameras = await _db.Table<ProfileCamera>()
            .Where(x => x.ProfileID == profileId)
            .OrderBy(x => x.SortOrder)
            .ToListAsync();

        var allCameras = await _db.Table<Camera>().ToListAsync();

        var camerasById = allCameras.ToDictionary(x => x.ID);

        return profileCameras
            .Select(profileCamera =>
                camerasById.TryGetValue(profileCamera.CameraID, out var camera)
                    ? camera
                    : null)
            .Where(camera => camera is not null)
            .Cast<Camera>()
            .ToList();
    }

    public async Task SaveProfileCamerasAsync(
        int profileId,
        List<Camera> cameras)
    {
        // Replaces the profile's whole link list. Old links are deleted, then one link is inserted
        // per list entry with SortOrder equal to its index. An empty list clears the profile, and
        // a camera listed twice gets two links.
        await _db.RunInTransactionAsync(connection =>
        {
            var oldItems = connection.Table<ProfileCamera>()
                .Where(x => x.ProfileID == profileId)
                .ToList();

            foreach (var oldItem in oldItems)
            {
                connection.Delete(oldItem);
            }

            for (var i = 0; i < cameras.Count; i++)
            {
                connection.Insert(new ProfileCamera
                {
                    ProfileID = profileId,
                    CameraID = cameras[i].ID,
                    ServerID = cameras[i].ServerID,
                    SortOrder = i
                });
            }
        });

        NotifyProfilesChanged();
    }

    public async Task<int> GetProfileCameraCountAsync(int profileId)
    {
        var profileCameras = await _db.Table<ProfileCamera>()
            .Where(x => x.ProfileID == profileId)
            .ToListAsync();

        // Returns early so the camera table is not loaded for a profile with no links.
        if (profileCameras.Count == 0)
            return 0;

        var existingCameras = await _db.Table<Camera>().ToListAsync();

        var existingCameraIds = existingCameras
            .Select(x => x.ID)
            .ToHashSet();

        // Counts each link whose camera exists, so two links to one camera count as 2.
        // GetProfileCameraCountsAsync counts distinct cameras instead.
        return profileCameras.Count(x => existingCameraIds.Contains(x.CameraID));
    }
    
    // CAMERAS
    
    public async Task<List<Camera>> GetCamerasAsync()
    {
        return await _db.Table<Camera>().ToListAsync();
    }

    public async Task AddCameraAsync(Camera camera)
    {
        await _db.InsertAsync(camera);
    }

    public async Task InsertOrReplaceCameraAsync(Camera camera)
    {
        // Cameras without a Guid are never stored by this method.
        if (camera.CameraID == Guid.Empty)
        {
            Console.WriteLine("[CAMERA SYNC] Camera with empty Guid skipped.");
            return;
        }
        
        await _db.RunInTransactionAsync(connection =>
        {
            // Looks first for the same Guid on the same server. If that fails, it falls back to
            // the Guid alone, but only when exactly one row has it. When several rows share the
            // Guid, the camera is inserted as new.
            var existing = connection.Table<Camera>()
                .FirstOrDefault(x => x.CameraID == camera.CameraID && x.ServerID == camera.ServerID);

            if (existing is null)
            {
                // If no exact match found, try matching by guid only (to handle potential ServerID mapping mismatches)
                var candidates = connection.Table<Camera>()
                    .Where(x => x.CameraID == camera.CameraID).ToList();
                if (candidates.Count == 1)
                {
                    existing = candidates[0];
                }
            }

            if (existing is null)
            {
                // Resets ID so the inserted row does not carry over an ID from the caller's
                // object.
                camera.ID = 0;
                connection.Insert(camera);
                return;
            }

            var oldServerId = existing.ServerID;

            // Reuses the stored key and keeps the stored snapshot, so incoming data never
            // overwrites a saved snapshot.
            camera.ID = existing.ID;
            camera.SnapshotBytes = existing.SnapshotBytes;
            camera.SnapshotUpdated = existing.SnapshotUpdated;

            connection.Update(camera);

            // When a matched camera has moved to another server, its links get the new ServerID so
            // they stay consistent with the camera row.
            if (oldServerId != camera.ServerID)
            {
                var links = connection.Table<ProfileCamera>()
                    .Where(x => x.CameraID == existing.ID)
                    .ToList();

                foreach (var link in links)
                {
                    link.ServerID = camera.ServerID;
                    connection.Update(link);
                }
            }
        });
    }

    public async Task UpdateCameraAsync(Camera camera)
    {
        await _db.UpdateAsync(camera);
    }
    
    public async Task DeleteMissingServerCamerasAsync(
        int serverId,
        List<Guid> actualCameraIds)
    {
        // Empty Guids are left out of the keep set, so a local camera with an empty CameraID is
        // always deleted. An empty list deletes every camera of the server, together with its
        // links.
        var actualCameraIdSet = actualCameraIds
            .Where(x => x != Guid.Empty)
            .ToHashSet();

        await _db.RunInTransactionAsync(connection =>
        {
            var localCameras = connection.Table<Camera>()
                .Where(x => x.ServerID == serverId)
                .ToList();

            var camerasToDelete = localCameras
                .Where(x => !actualCameraIdSet.Contains(x.CameraID))
                .ToList();

            foreach (var camera in camerasToDelete)
            {
                var profileLinks = connection.Table<ProfileCamera>()
                    .Where(x => x.CameraID == camera.ID)
                    .ToList();

                foreach (var link in profileLinks)
                {
                    connection.Delete(link);
                }

                connection.Delete(camera);
            }
        });
    }
    
    public async Task SyncServerCamerasAsync(
        Server server,
        List<Camera> serverCameras,
        bool isCompleteCameraList = false)
    {
        ArgumentNullException.ThrowIfNull(server);
        ArgumentNullException.ThrowIfNull(serverCameras);

        // Drops cameras without a Guid and keeps the last entry for each Guid. Example: two
        // entries with the same Guid, named "A" and then "B", leave only "B".
        var uniqueCameras = serverCameras
            .Where(x => x.CameraID != Guid.Empty)
            .GroupBy(x => x.CameraID)
            .Select(group => group.Last())
            .ToList();
        
        await _cameraSyncLock.WaitAsync();

        try
        {
            await _db.RunInTransactionAsync(connection =>
            {
                // Loaded once per sync. The list is kept current by adding inserted cameras and
                // copying updated fields onto matched rows, so later lookups in the loop see what
                // this pass has already written.
                var existingCameras = connection.Table<Camera>().ToList();

                foreach (var incomingCamera in uniqueCameras)
                {
                    // Changes the caller's objects: each kept camera is assigned to this server
                    // and marked available.
                    incomingCamera.ServerID = server.ID;
                    incomingCamera.IsAvailable = true;
                
                    var existing = existingCameras.FirstOrDefault(x =>
                        x.CameraID == incomingCamera.CameraID &&
                        x.ServerID == server.ID);

                    if (existing is null)
                    {
                        // If no exact match found, try matching by guid only (to handle potential ServerID mapping mismatches)
                        var candidates = existingCameras.Where(x => x.CameraID == incomingCamera.CameraID).ToList();
                        if (candidates.Count == 1)
                        {
                            existing = candidates[0];
                        }
                    }
                
                    if (existing is null)
                    {
                        incomingCamera.ID = 0;
                        connection.Insert(incomingCamera);
                        existingCameras.Add(incomingCamera);
                        continue;
                    }

                    var oldServerId = existing.ServerID;

                    incomingCamera.ID = existing.ID;
                    incomingCamera.SnapshotBytes = existing.SnapshotBytes;
                    incomingCamera.SnapshotUpdated = existing.SnapshotUpdated;

                    connection.Update(incomingCamera);
                    
                    existing.ServerID = incomingCamera.ServerID;
                    existing.Name = incomingCamera.Name;
                    existing.IsDisabled = incomingCamera.IsDisabled;
                    existing.IsAvailable = incomingCamera.IsAvailable;
                    
                    if (oldServerId != incomingCamera.ServerID)
                    {
                        var links = connection.Table<ProfileCamera>()
                            .Where(x => x.CameraID == existing.ID)
                            .ToList();

                        foreach (var link in links)
                        {
                            link.ServerID = incomingCamera.ServerID;
                            connection.Update(link);
                        }
                    }
                }

                // A partial list only adds and updates cameras. Deletion happens only when the
                // caller says the list is complete.
                if (!isCompleteCameraList)
                    return;
                
                // Delete removed cameras
                var actualCameraIds = uniqueCameras
                    .Select(x => x.CameraID)
                    .ToHashSet();

                var localCamerasForServer = connection.Table<Camera>()
                    .Where(x => x.ServerID == server.ID)
                    .ToList();

                var camerasToDelete = localCamerasForServer
                    .Where(x => !actualCameraIds.Contains(x.CameraID))
                    .ToList();

                foreach (var camera in camerasToDelete)
                {
                    // A camera's links are deleted before the camera itself.
                    var profileLinks = connection.Table<ProfileCamera>()
                        .Where(x => x.CameraID == camera.ID)
                        .ToList();

                    foreach (var link in profileLinks)
                    {
                        connection.Delete(link);
                    }

                    connection.Delete(camera);

                    Console.WriteLine(
                        $"[CAMERA SYNC] Camera removed: " +
                        $"serverId={server.ID}, " +
                        $"localId={camera.ID}, " +
                        $"cameraId={camera.CameraID}, " +
                        $"profileLinks={profileLinks.Count}");
                }
            });
        }
        finally
        {
            _cameraSyncLock.Release();
        }
    }

    public async Task UpdateCameraSnapshotAsync(
        int cameraId,
        byte[] snapshot,
        DateTime snapshotUpdated)
    {
        await _db.RunInTransactionAsync(connection =>
        {
            // A camera that no longer exists is silently skipped.
            var camera = connection.Find<Camera>(cameraId);
            if (camera is null)
                return;

            camera.SnapshotBytes = snapshot;
            camera.SnapshotUpdated = snapshotUpdated;

            connection.Update(camera);
        });
    }

    /// <summary>
    /// Удаляет ссылки профиля на камеры, которых больше нет в таблице Cameras.
    /// </summary>
    public async Task CleanupProfileCameraLinksAsync()
    {
        await _cameraSyncLock.WaitAsync();

        try
        {
            // Runs in two passes in one transaction. First it deletes links whose camera or
            // profile is missing, then it removes duplicate links among the ones that remain.
            await _db.RunInTransactionAsync(connection =>
            {
                var existingCameraIds = connection.Table<Camera>()
                    .Select(x => x.ID)
                    .ToHashSet();

                var existingProfileIds = connection.Table<Profile>()
                    .Select(x => x.ID)
                    .ToHashSet();
                
                var profileCameras = connection.Table<ProfileCamera>().ToList();
                
                // Удаляем битые связи
                foreach (var profileCamera in profileCameras)
                {
                    if (existingCameraIds.Contains(profileCamera.CameraID)
                        && existingProfileIds.Contains(profileCamera.ProfileID))
                    {
                        continue;
                    }
                    
                    connection.Delete(profileCamera);
                }
                
                // Удаляем дубли прямо в той же транзакции
                var validProfileCameras = connection.Table<ProfileCamera>()
                    .OrderBy(x => x.ProfileID)
                    .ThenBy(x => x.SortOrder)
                    .ToList();

                // A duplicate is a second link with the same profile and camera. The link with the
                // lowest SortOrder is kept, with ID breaking ties. Example: links with SortOrder 3
                // and 1 keep the one with 1.
                var duplicateGroups = validProfileCameras
                    .GroupBy(x => new { x.ProfileID, x.CameraID })
                    .Where(group => group.Count() > 1)
                    .ToList();

                foreach (var group in duplicateGroups)
                {
                    foreach (var duplicate in group
                                 .OrderBy(x => x.SortOrder)
                                 .ThenBy(x => x.ID)
                                 .Skip(1))
                    {
                        connection.Delete(duplicate);
                    }
                }
            });
        }
        finally
        {
            _cameraSyncLock.Release();
        }
    }

    public async Task<Dictionary<int, int>> GetProfileCameraCountsAsync()
    {
        var profileLinks = await _db.Table<ProfileCamera>().ToListAsync();
        var cameras = await _db.Table<Camera>().ToListAsync();

        var existingCameraIds = cameras
            .Select(x => x.ID)
            .ToHashSet();

        // Maps each profile ID to its number of distinct existing cameras. A profile with no valid
        // links has no entry, so callers must treat a missing key as zero.
        return profileLinks
            .Where(x => existingCameraIds.Contains(x.CameraID))
            .GroupBy(x => x.ProfileID)
            .ToDictionary(
                group => group.Key,
                group => group
                    .Select(x => x.CameraID)
                    .Distinct()
                    .Count());
    }

    private void NotifyProfilesChanged()
    {
        // Handlers run synchronously on the calling thread, after the write has completed.
        ProfilesChanged?.Invoke(this, EventArgs.Empty);
    }
}
