/*
 * Brings the app's local SQLite database to its current shape at startup, with MigrateAsync doing
 * the work off the calling thread. When the new database file is missing, it copies data from the
 * legacy database found under FLUTTER_FOLDER and converts each old row type into its new model. If
 * there is no legacy file, it creates a fresh database with one default Settings row instead. In
 * every case EnsureDBSchema runs afterwards: it creates missing tables, adds columns that older
 * Settings tables lack and strips whitespace from stored server passwords. Each step opens and
 * disposes its own SQLiteConnection on the path from GetNewDBPath, so no connection is shared
 * between steps.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using SQLite;
using MobileClientV2.Enums;
using MobileClientV2.Extensions;
using MobileClientV2.Models;

namespace MobileClientV2.Services;

public class DatabaseMigrationService
{
    /// <summary>
    /// File name of the legacy database, looked for only inside the FLUTTER_FOLDER directory.
    /// </summary>
    private const string OLD_DB_NAME = "TestDB14.db";
    private const string NEW_DB_NAME = "Configuration.db";
    private const string FLUTTER_FOLDER = "app_flutter";

    public DatabaseMigrationService()
    {
    }

    /// <summary>
    /// Runs on a thread-pool thread so file and SQLite work don't block the caller. Any exception
    /// from the existence check, the copy or the schema step falls into the catch, which runs
    /// InitDB and EnsureDBSchema again. An exception thrown there reaches the awaiting caller
    /// through the returned task.
    /// </summary>
    public async Task MigrateAsync()
    {
        await Task.Run(() =>
        {
            try
            {
                // The legacy copy is tried only while Configuration.db is absent, so once the new
                // file exists the old database is never read again.
                if (!IsNewDBExists())
                {
                    // With no legacy file, InitDB builds an empty database seeded with a default
                    // Settings row.
                    if (IsOldDBExists(out var oldDBPath))
                    {
                        var newDBPath = GetNewDBPath();
                        UpdateDB(oldDBPath, newDBPath);
                    }
                    else
                    {
                        InitDB();
                    }
                }

                EnsureDBSchema();
            }
            catch
            {
                // InitDB seeds Settings only when that table is empty, so running it over a partly
                // written file keeps any rows already copied.
                InitDB();
                EnsureDBSchema();
            }
        });
    }

    /// <summary>
    /// Runs after every path through MigrateAsync, so each step here has to cope with a database
    /// that already has some or all of the tables and columns.
    /// </summary>
    private void EnsureDBSchema()
    {
        var newDBPath = GetNewDBPath();
        using var db = new SQLiteConnection(newDBPath!, true);

        db.CreateTable<Server>();
        db.CreateTable<Camera>();
        db.CreateTable<Profile>();
        db.CreateTable<ProfileCamera>();
        // Password cleanup runs after the Server table is guaranteed to exist, because it reads
        // every Server row.
        NormalizeStoredServerPasswords(db);

        // A Settings table created here comes straight from the model, so the early return skips
        // the column additions below; this return also skips the Cameras snapshotupdated check.
        if (!TableExists(db, nameof(Settings)))
        {
            db.CreateTable<Settings>();
            return;
        }

        // SQLite only allows adding a NOT NULL column when it has a non-null default, and that
        // default also fills every row that already exists.
        AddColumnIfMissing(db, nameof(Settings), "ismtlsenabled", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing(db, nameof(Settings), "mtlscertificatepath", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(db, nameof(Settings), "mtlscertificatepassword", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(db, nameof(Settings), "allowinvalidservercertificate", "INTEGER NOT NULL DEFAULT 1");
        AddColumnIfMissing(db, nameof(Settings), "loadsharedviewprofiles", "INTEGER NOT NULL DEFAULT 0");
        // This step targets the Cameras table by its literal name, and the column is nullable, so
        // existing camera rows get NULL.
        AddColumnIfMissing(db, "Cameras", "snapshotupdated", "TEXT");
        AddColumnIfMissing(db, nameof(Settings), "showstreaminfooverlay", "INTEGER NOT NULL DEFAULT 1");
        AddColumnIfMissing(db, nameof(Settings), "keepscreenon", "INTEGER NOT NULL DEFAULT 1");
        AddColumnIfMissing(db, nameof(Settings), "archiveseekstepseconds", "INTEGER NOT NULL DEFAULT 10");
        AddColumnIfMissing(db, nameof(Settings), "lastcamerassourcekey", "TEXT NOT NULL DEFAULT 'all'");
        AddColumnIfMissing(db, nameof(Settings), "lastcamerassourcesection", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing(db, nameof(Settings), "camerascolumncount", "INTEGER NOT NULL DEFAULT 2");
        AddColumnIfMissing(db, nameof(Settings), "ismultiviewlowlatencyenabled", "INTEGER NOT NULL DEFAULT 0");
    }

    private bool TableExists(SQLiteConnection db, string tableName)
    {
        // Looks the name up in sqlite_master with the name bound as a parameter; the = comparison
        // is case-sensitive, so the name must match the spelling used when the table was created.
        var count = db.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=?", tableName);
        return count > 0;
    }

    private void AddColumnIfMissing(
        SQLiteConnection db,
        string tableName,
        string columnName,
        string columnDefinition)
    {
        var columns = db.Query<TableInfo>($"PRAGMA table_info({tableName})");

        // The comparison ignores case, as SQLite identifiers do, so an existing column
        // IsMtlsEnabled counts as present for ismtlsenabled.
        if (columns.Any(column => string.Equals(column.Name, columnName, StringComparison.OrdinalIgnoreCase)))
            return;

        // Table, column and definition are spliced into the SQL text because SQLite cannot bind
        // identifiers as parameters; here they come only from the literals in EnsureDBSchema.
        db.Execute($"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnDefinition}");
    }

    /// <summary>
    /// Also creates the app data directory when it is absent, so later connections on this path
    /// have a folder to create the file in.
    /// </summary>
    private static bool IsNewDBExists()
    {
        var newDBPath = GetNewDBPath();
        var directory = Path.GetDirectoryName(newDBPath);
        if (!Directory.Exists(directory)) Directory.CreateDirectory(directory!);
        return File.Exists(newDBPath);
    }

    /// <summary>
    /// Builds the legacy path from MainActivity.Instance's package name. Any failure, including a
    /// null instance, is caught and reported as not found, and oldDBPath is then left empty.
    /// </summary>
    private static bool IsOldDBExists(out string oldDBPath)
    {
        oldDBPath = string.Empty;
        try
        {
            var context = MainActivity.Instance;
            // The package data directory is /data/data/<package name>; oldDBPath is set only once
            // FLUTTER_FOLDER exists inside it.
            var directory = $"/data/data/{context!.PackageName}";
            var flutterDir = Path.Combine(directory, FLUTTER_FOLDER);
            if (Directory.Exists(flutterDir))
            {
                oldDBPath = Path.Combine(flutterDir, OLD_DB_NAME);
                return File.Exists(oldDBPath);
            }
        }
        catch
        {
            // ignored
            return false;
        }
        return false;
    }

    /// <summary>
    /// The existence check and every connection use this one path, so the database location is
    /// defined only here.
    /// </summary>
    private static string GetNewDBPath()
    {
        return Path.Combine(FileSystem.AppDataDirectory, NEW_DB_NAME);
    }

    /// <summary>
    /// Creates all five tables and inserts a single Settings row with a fresh ClientID only when no
    /// Settings row exists yet.
    /// </summary>
    private void InitDB()
    {
        var newDBPath = GetNewDBPath();
        using var db = new SQLiteConnection(newDBPath!, true);
        db.CreateTable<Server>();
        db.CreateTable<Camera>();
        db.CreateTable<Settings>();
        db.CreateTable<Profile>();
        db.CreateTable<ProfileCamera>();
        if (!db.Table<Settings>().Any())
        {
            var setting = new Settings
            {
                IsPreviewMode = false,
                IsMjpegForced = false,
                Language = LanguageTypeEnum.System,
                ClientID = Guid.NewGuid(),
                IsDebugLogEnabled = false,
                IsMtlsEnabled = false,
                MtlsCertificatePath = string.Empty,
                MtlsCertificatePassword = string.Empty,
                AllowInvalidServerCertificate = false,
                IsSharedViewProfilesNeedToLoad = false,
                ShowStreamInfoOverlay = true,
                KeepScreenOnWhileViewing = true,
                ArchiveSeekStepSeconds = 10,
                LastCamerasSourceKey = "all",
                LastCamerasSourceSection = 0,
                CamerasColumnCount = 2,
                IsMultiViewLowLatencyEnabled = false
            };
            db.Insert(setting);
        }
    }

    /// <summary>
    /// Order matters here. Servers and cameras are copied first because MigrateProfiles reads the
    /// new Camera table to resolve each profile link. Old IDs are kept, so camera ServerID values
    /// and profile link camera IDs still match. Old integer flags go through FromDBBool, and
    /// IsDisabled is the inverse of IsVideoEnabled.
    /// </summary>
    private void UpdateDB(string oldDBPath, string newDBPath)
    {
        // Servers
        MigrateTable<ServerOld, Server>(oldDBPath, newDBPath, oldServer =>
        new Server
        {
            ID = oldServer.ID,
            IP = oldServer.IP,
            Name = oldServer.Name,
            Username = oldServer.Login,
            Password = NormalizePassword(oldServer.Password),
            Port = oldServer.Port,
            Protocol = oldServer.Protocol,
            IsAvailable = true
        });

        // Cameras
        MigrateTable<CameraOld, Camera>(oldDBPath, newDBPath, oldCamera =>
        new Camera
        {
            ID = oldCamera.ID,
            CameraID = oldCamera.CameraID,
            Name = oldCamera.Name,
            Description = string.Empty,
            ModelName = string.Empty,
            SnapshotBytes = null,
            IsDisabled = !oldCamera.IsVideoEnabled.FromDBBool(),
            IsAudioEnabled = oldCamera.IsAudioEnabled.FromDBBool(),
            IsSecondSourceEnabled = true,
            IsPtzMoveEnabled = oldCamera.CanMove.FromDBBool(),
            IsPtzZoomEnabled = oldCamera.CanZoom.FromDBBool(),
            ArchiveStart = oldCamera.ArchStart,
            ArchiveEnd = oldCamera.ArchEnd,
            ServerID = oldCamera.ServerId,
            IsAvailable = true,
            BaseSourceFormat = SourceFormatTypeEnum.Unknown,
            SecondSourceFormat = SourceFormatTypeEnum.Unknown
        });

        // Profiles
        MigrateProfiles(oldDBPath, newDBPath);

        // Settings
        MigrateTable<SettingsOld, Settings>(oldDBPath, newDBPath, oldSetting =>
        new Settings
        {
            ID = oldSetting.ID,
            ClientID = oldSetting.ClientID.FromDBGuid(),
            IsMjpegForced = oldSetting.ForceMjpegInFullScreen.FromDBBool(),
            Language = oldSetting.Language.FromDBLang(),
            IsDebugLogEnabled = false,
            IsPreviewMode = false,
            IsMtlsEnabled = false,
            MtlsCertificatePath = string.Empty,
            MtlsCertificatePassword = string.Empty,
            AllowInvalidServerCertificate = true,
            IsSharedViewProfilesNeedToLoad = oldSetting.LoadSharedProfiles.FromDBBool(),
            ShowStreamInfoOverlay = oldSetting.ShowFpsInCell.FromDBBool(),
            KeepScreenOnWhileViewing = true,
            ArchiveSeekStepSeconds = 10,
            LastCamerasSourceKey = "all",
            LastCamerasSourceSection = 0,
            CamerasColumnCount = 2
        });
    }

    /// <summary>
    /// Reads every TOld row into memory and closes the old connection before opening the new one,
    /// then converts each row with converter. An empty old table writes nothing and does not create
    /// the TNew table.
    /// </summary>
    private void MigrateTable<TOld, TNew>(string oldDBPath, string newDBPath, Func<TOld, TNew> converter)
        where TOld : new()
        where TNew : new()
    {
        List<TOld> oldItems;
        using (var dbOld = new SQLiteConnection(oldDBPath, true))
        {
            oldItems = dbOld.Table<TOld>().ToList();
        }

        if (oldItems.Count == 0) return;

        var newItems = oldItems.Select(converter).ToList();

        using var dbNew = new SQLiteConnection(newDBPath, true);
        dbNew.CreateTable<TNew>();
        // "OR REPLACE" overwrites a row whose primary key already exists instead of failing, and
        // the last argument runs the whole batch in one transaction.
        dbNew.InsertAll(newItems, "OR REPLACE", true);
    }

    /// <summary>
    /// Copies only non-shared, user-built profiles and their camera links. All old rows are loaded
    /// first and filtered in memory; profiles and links are then written in one transaction.
    /// </summary>
    private void MigrateProfiles(string oldDBPath, string newDBPath)
    {
        List<ProfileOld> allOldProfiles;
        List<CameraProfileOld> allOldProfileCameras;
        List<CameraOld> allOldCameras;
        List<ServerOld> allOldServers;

        using (var oldDb = new SQLiteConnection(oldDBPath, true))
        {
            // Without a Profile table in the old file nothing is migrated; a missing CameraProfile
            // table just yields profiles without cameras.
            if (!TableExists(oldDb, "Profile")) return;

            allOldProfiles = oldDb.Table<ProfileOld>()
                .OrderBy(x => x.ID)
                .ToList();

            allOldProfileCameras = TableExists(oldDb, "CameraProfile")
                ? oldDb.Table<CameraProfileOld>()
                    .OrderBy(x => x.ProfileID)
                    .ThenBy(x => x.PositionInProfile)
                    .ToList()
                : new List<CameraProfileOld>();

            allOldCameras = oldDb.Table<CameraOld>().ToList();
            allOldServers = oldDb.Table<ServerOld>().ToList();
        }

        // IsShared == 0 keeps only local profiles. Profiles that mirror a whole server's camera
        // list are dropped as well.
        var oldProfiles = allOldProfiles
            .Where(x => x.IsShared == 0)
            .Where(x => !IsAutomaticServerProfile(x, allOldServers, allOldCameras, allOldProfileCameras))
            .OrderBy(x => x.ID)
            .ToList();

        if (oldProfiles.Count == 0)
        {
            Console.WriteLine("[DB MIGRATION] No local profiles found.");
            return;
        }

        using var newDb = new SQLiteConnection(newDBPath, true);
        newDb.CreateTable<Profile>();
        newDb.CreateTable<ProfileCamera>();
        // Keyed by camera row ID; this table was filled by the camera step of UpdateDB, which must
        // run before this method.
        var newCameras = newDb.Table<Camera>().ToDictionary(x => x.ID);
        var migratedProfileIds = oldProfiles.Select(x => x.ID).ToHashSet();

        // Collapses duplicate profile–camera pairs to the one with the lowest position, with ties
        // broken by ID. For example, profile 1 linking camera 5 at positions 3 and 1 keeps only
        // the position-1 link. The result is sorted by profile, then by position.
        var uniqueOldLinks = allOldProfileCameras
            .Where(x => migratedProfileIds.Contains(x.ProfileID))
            .GroupBy(x => new { x.ProfileID, x.CameraID })
            .Select(group => group
                .OrderBy(x => x.PositionInProfile)
                .ThenBy(x => x.ID)
                .First())
            .OrderBy(x => x.ProfileID)
            .ThenBy(x => x.PositionInProfile)
            .ToList();

        // One timestamp is shared, so every migrated profile gets the same Created and Updated
        // value.
        var migrationDate = DateTime.Now;

        // Profiles are written before links, inside one transaction, so an exception rolls back
        // every profile and link from this run.
        newDb.RunInTransaction(() =>
        {
            foreach (var oldProfile in oldProfiles)
            {
                var profileName = oldProfile.Name?.Trim();
                if (string.IsNullOrWhiteSpace(profileName))
                {
                    // A null or blank name gets a fallback built from the old ID.
                    profileName = $"Профиль {oldProfile.ID}";
                }

                // Keeps the old ExternalID when it parses to a non-empty GUID; an unparseable
                // value or Guid.Empty gets a new GUID.
                var externalId = Guid.TryParse(oldProfile.ExternalID, out var parsedExternalId)
                    && parsedExternalId != Guid.Empty
                    ? parsedExternalId
                    : Guid.NewGuid();

                var profile = new Profile
                {
                    ID = oldProfile.ID,
                    ProfileID = externalId,
                    Name = profileName,
                    Description = string.Empty,
                    Created = migrationDate,
                    Updated = migrationDate,
                    IsCommon = false,
                    ServerID = null
                };

                newDb.InsertOrReplace(profile);

                Console.WriteLine(
                    $"[DB MIGRATION] Profile migrated: " +
                    $"oldId={oldProfile.ID}, " +
                    $"name={profileName}");
            }

            foreach (var oldLink in uniqueOldLinks)
            {
                // A link whose CameraID matches no migrated camera row is logged and skipped
                // rather than inserted.
                if (!newCameras.TryGetValue(oldLink.CameraID, out var camera))
                {
                    Console.WriteLine(
                        $"[DB MIGRATION] Profile camera skipped: " +
                        $"profileId={oldLink.ProfileID}, " +
                        $"cameraId={oldLink.CameraID}");
                    continue;
                }

                // ServerID comes from the new camera row, and a negative PositionInProfile is
                // clamped, so -2 becomes SortOrder 0. A plain Insert is enough because
                // uniqueOldLinks already removed duplicate pairs.
                var newLink = new ProfileCamera
                {
                    ProfileID = oldLink.ProfileID,
                    CameraID = camera.ID,
                    ServerID = camera.ServerID,
                    SortOrder = Math.Max(0, oldLink.PositionInProfile)
                };

                newDb.Insert(newLink);
            }
        });

        Console.WriteLine(
            $"[DB MIGRATION] Profiles migrated: {oldProfiles.Count}, " +
            $"links={uniqueOldLinks.Count}");
    }

    /// <summary>
    /// Decides whether a profile is an automatic per-server one. It matches a server by the
    /// profile's ServerName or by its own Name, trimmed and case-insensitive, and the first
    /// matching server wins.
    /// </summary>
    private static bool IsAutomaticServerProfile(
        ProfileOld profile,
        IReadOnlyCollection<ServerOld> servers,
        IReadOnlyCollection<CameraOld> cameras,
        IReadOnlyCollection<CameraProfileOld> profileCameras)
    {
        var server = servers.FirstOrDefault(oldServer =>
            (!string.IsNullOrWhiteSpace(profile.ServerName)
                && string.Equals(profile.ServerName.Trim(), oldServer.Name?.Trim(), StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(profile.Name)
                && string.Equals(profile.Name.Trim(), oldServer.Name?.Trim(), StringComparison.OrdinalIgnoreCase)));

        if (server == null)
            return false;

        var serverCameraIds = cameras
            .Where(camera => camera.ServerId == server.ID)
            .Select(camera => camera.ID)
            .ToHashSet();

        // A server with no cameras never makes a profile count as automatic.
        if (serverCameraIds.Count == 0)
            return false;

        var profileCameraIds = profileCameras
            .Where(link => link.ProfileID == profile.ID)
            .Select(link => link.CameraID)
            .ToHashSet();

        // Compares sets of camera row IDs, so order and duplicates are ignored. For example,
        // server cameras {1,2,3} and links {3,1,2} mark the profile as automatic, while links
        // {1,2} keep it. A profile with no links is never automatic.
        var isAutomaticProfile = profileCameraIds.Count > 0 && profileCameraIds.SetEquals(serverCameraIds);

        if (isAutomaticProfile)
        {
            Console.WriteLine(
                $"[DB MIGRATION] Automatic server profile skipped: " +
                $"profileId={profile.ID}, " +
                $"name={profile.Name}, " +
                $"serverId={server.ID}, " +
                $"cameras={profileCameraIds.Count}");
        }

        return isAutomaticProfile;
    }

    /// <summary>
    /// Removes every whitespace character anywhere in the string, not just at the ends, and turns
    /// null into empty; for example, "ab c\t1" becomes "abc1".
    /// </summary>
    private static string NormalizePassword(string? password)
    {
        if (string.IsNullOrEmpty(password))
        {
            return string.Empty;
        }

        // Returns the same instance when there is nothing to strip, so the caller's ordinal
        // comparison sees no change.
        if (!password.Any(char.IsWhiteSpace))
        {
            return password;
        }

        return new string(password.Where(character => !char.IsWhiteSpace(character)).ToArray());
    }

    /// <summary>
    /// Runs on every launch and rewrites only the rows whose password changes, all in one
    /// transaction; when every password is already clean, nothing is written.
    /// </summary>
    private static void NormalizeStoredServerPasswords(SQLiteConnection db)
    {
        var servers = db.Table<Server>().ToList();
        var serversToUpdate = new List<Server>();

        foreach (var server in servers)
        {
            var normalizedPassword = NormalizePassword(server.Password);
            // A null Password normalizes to an empty string and does not compare equal to it, so
            // null passwords are stored back as empty.
            if (string.Equals(server.Password, normalizedPassword, StringComparison.Ordinal))
            {
                continue;
            }

            server.Password = normalizedPassword;
            serversToUpdate.Add(server);
        }

        if (serversToUpdate.Count == 0)
        {
            return;
        }

        db.RunInTransaction(() =>
        {
            foreach (var server in serversToUpdate)
            {
                db.Update(server);
            }
        });

        Console.WriteLine($"[DB MIGRATION] Server passwords normalized: {serversToUpdate.Count}");
    }

    // ================= helpers =================

    private class TableInfo
    {
        [Column("name")]
        public string Name { get; set; } = string.Empty;
    }
}
