/*
 * Checks how the app starts: a fresh data folder, flyout navigation with Back, pause and resume
 * events, and carrying over an old database. Each test starts a Phone on its own temporary data
 * folder and always calls Stop in a finally block. Run sends one text command and returns the
 * resulting screen as text. The tests then check CurrentPage, that text, or the Configuration.db
 * the app wrote under the data folder's "files" subfolder. The Localizer culture is static, so a
 * test that changes it saves it first and restores it afterwards.
 */
using MobileClientV2.Device;
using MobileClientV2.Models;
using MobileClientV2.Views;
using SQLite;
using Xunit;

namespace MobileClientV2.Tests;

// The start of the app on the device stand-in: start-up, flyout navigation, background and resume, and the old
// app's database carried over.
public class StartupTests
{
    [Fact]
    public void FreshStartEndsOnServersWithSettingsRow()
    {
        // A new empty folder holds no earlier Configuration.db, so the app must create one from
        // nothing.
        var data = Directory.CreateTempSubdirectory().FullName;
        var phone = Phone.Start(data);
        try
        {
            // The app starts on the Servers page because it has no servers. Compare the
            // old-database test, where migrated servers make it start on the Cameras page.
            Assert.IsType<ServersPage>(phone.CurrentPage);
            // A root page's screen text begins with "= [" and its localized title. Pushed pages
            // begin with "< [" instead, as the TV tests show.
            Assert.StartsWith($"= [{Localizer.GetString("ServersViewModel_Title")}]", phone.Run("screen"));
            using var db = new SQLiteConnection(Path.Combine(data, "files", "Configuration.db"));
            // Single fails on zero rows or several, so start-up must write exactly one Settings
            // row.
            Assert.Single(db.Table<Settings>().ToList());
        }
        finally
        {
            phone.Stop();
        }
    }

    [Fact]
    public void FlyoutOpensEachPageAndBackClosesItThenLeavesTheApp()
    {
        var phone = Phone.Start(Directory.CreateTempSubdirectory().FullName);
        try
        {
            // Servers comes last so the loop ends on the same page the app started on, which the
            // check after resume relies on.
            var pages = new (string Title, Type Page)[]
            {
                ("CamerasViewModel_AllCamerasTitle", typeof(CamerasPage)), ("LayoutsViewModel_Title", typeof(LayoutsPage)),
                ("EventsViewModel_Title", typeof(EventsPage)), ("UserActionsViewModel_Title", typeof(UserActionsPage)),
                ("SettingsViewModel_Title", typeof(SettingsPage)), ("AboutViewModel_Title", typeof(AboutPage)),
                ("ServersViewModel_Title", typeof(ServersPage))
            };
            foreach (var (title, page) in pages)
            {
                // "menu" followed by a title opens that flyout entry. "menu" on its own opens the
                // flyout without choosing an entry.
                phone.Run("menu " + Localizer.GetString(title));
                Assert.IsType(page, phone.CurrentPage);
                Assert.StartsWith("flyout:", phone.Run("menu"));
                // While the flyout is open, Back only closes it and redraws the page. The next
                // assert shows the page is left unchanged.
                Assert.StartsWith("= [", phone.Run("back"));
                Assert.IsType(page, phone.CurrentPage);
            }
            // On a root page with the flyout closed, Back sends the app to the background instead
            // of going to another page.
            Assert.StartsWith("(app in background)", phone.Run("back"));
            phone.Run("resume");
            Assert.IsType<ServersPage>(phone.CurrentPage);
        }
        finally
        {
            phone.Stop();
        }
    }

    [Fact]
    public void PauseAndResumeReachTheActivityAndAppListeners()
    {
        var heard = new List<string>();
        Action paused = () => heard.Add("paused"), resumed = () => heard.Add("resumed");
        Action sleep = () => heard.Add("sleep"), resume = () => heard.Add("resume");
        // The handlers are added only after Start, so events raised during start-up never reach
        // the list and only pause and resume are counted.
        var phone = Phone.Start(Directory.CreateTempSubdirectory().FullName);
        MainActivity.AppPaused += paused;
        MainActivity.AppResumed += resumed;
        App.AppSleep += sleep;
        App.AppResume += resume;
        try
        {
            phone.Run("pause");
            phone.Run("resume");
            // The expected order nests the events: the activity pauses before the app sleeps, and
            // the app resumes before the activity reports resumed.
            Assert.Equal(["paused", "sleep", "resume", "resumed"], heard);
        }
        finally
        {
            // These events are static and outlive this Phone. Removing the handlers keeps other
            // tests from adding to this list.
            MainActivity.AppPaused -= paused;
            MainActivity.AppResumed -= resumed;
            App.AppSleep -= sleep;
            App.AppResume -= resume;
            phone.Stop();
        }
    }

    // The old app's database at /data/data/<package>/app_flutter/TestDB14.db, whose ids have gaps: its servers
    // (passwords without whitespace), cameras under their servers, local profile with its cameras in the old order and
    // settings with the language are carried over under their old ids; shared profiles are not.
    [Fact]
    public void OldDatabaseIsCarriedOverWithItsIdsLinksAndLanguage()
    {
        // A unique package name gives every run its own folder under /data/data. The finally block
        // deletes that folder.
        var package = "test.migration." + Guid.NewGuid().ToString("N");
        var oldFolder = Directory.CreateDirectory($"/data/data/{package}/app_flutter").FullName;
        var cameraId = Guid.NewGuid();
        var clientId = Guid.NewGuid();
        // The migration switches the static Localizer to the old app's language. The current
        // culture is saved here so the finally block can restore it.
        var culture = Localizer.GetCultureInfo().Name;
        // The using block closes this connection before the app opens the same file.
        using (var old = new SQLiteConnection(Path.Combine(oldFolder, "TestDB14.db")))
        {
            old.CreateTable<ServerOld>();
            old.CreateTable<CameraOld>();
            old.CreateTable<ProfileOld>();
            old.CreateTable<CameraProfileOld>();
            old.CreateTable<SettingsOld>();
            old.InsertOrReplace(new ServerOld { ID = 2, Name = "Office", IP = "127.0.0.1", Port = 9, Login = "admin", Password = " sec ret\t\n" });
            old.InsertOrReplace(new ServerOld { ID = 4, Name = "Depot", IP = "127.0.0.2", Port = 9, Login = "admin", Password = "x" });
            old.InsertOrReplace(new CameraOld { ID = 3, CameraID = cameraId, Name = "Gate", IsVideoEnabled = 1, ServerId = 4, CanMove = 1 });
            old.InsertOrReplace(new CameraOld { ID = 5, CameraID = Guid.NewGuid(), Name = "Yard", ServerId = 4 });
            old.InsertOrReplace(new CameraOld { ID = 6, CameraID = Guid.NewGuid(), Name = "Hall", ServerId = 2 });
            // The padded name must come back trimmed as "Entrance".
            old.Insert(new ProfileOld { ID = 2, Name = " Entrance ", ExternalID = "" });
            old.Insert(new ProfileOld { ID = 3, Name = "Shared", IsShared = 1 });
            // PositionInProfile sets the new SortOrder. Camera 5 (position 0) must come before
            // camera 3 (position 1), even though its id is higher.
            old.Insert(new CameraProfileOld { ID = 1, ProfileID = 2, CameraID = 5, PositionInProfile = 0 });
            old.Insert(new CameraProfileOld { ID = 2, ProfileID = 2, CameraID = 3, PositionInProfile = 1 });
            old.Insert(new CameraProfileOld { ID = 3, ProfileID = 3, CameraID = 6 });
            // The ClientID string must come back as the same Guid. LoadSharedProfiles 1 must
            // become IsSharedViewProfilesNeedToLoad true, and "ru" must become Russian.
            old.Insert(new SettingsOld { ClientID = clientId.ToString(), LoadSharedProfiles = 1, Language = "ru" });
        }
        var data = Directory.CreateTempSubdirectory().FullName;
        var phone = Phone.Start(data, package: package);
        try
        {
            // Migrated servers make the app start on the Cameras page rather than the Servers
            // page.
            Assert.IsType<CamerasPage>(phone.CurrentPage);
            using var db = new SQLiteConnection(Path.Combine(data, "files", "Configuration.db"));
            var servers = db.Table<Server>().OrderBy(s => s.ID).ToList();
            Assert.Equal([(2, "Office", "127.0.0.1", 9, "admin", "secret"), (4, "Depot", "127.0.0.2", 9, "admin", "x")],
                servers.Select(s => (s.ID, s.Name, s.IP, s.Port, s.Username, s.Password)));
            var cameras = db.Table<Camera>().OrderBy(c => c.ID).ToList();
            Assert.Equal([(3, 4), (5, 4), (6, 2)], cameras.Select(c => (c.ID, c.ServerID)));
            Assert.Equal((cameraId, "Gate", false, true), (cameras[0].CameraID, cameras[0].Name, cameras[0].IsDisabled, cameras[0].IsPtzMoveEnabled));
            var profile = Assert.Single(db.Table<Profile>().ToList());
            Assert.Equal((2, "Entrance"), (profile.ID, profile.Name));
            var links = db.Table<ProfileCamera>().OrderBy(l => l.SortOrder).ToList();
            // Each link also gets a ServerID from its camera's server. Cameras 5 and 3 both belong
            // to server 4.
            Assert.Equal([(2, 5, 4), (2, 3, 4)], links.Select(l => (l.ProfileID, l.CameraID, l.ServerID)));
            var settings = Assert.Single(db.Table<Settings>().ToList());
            Assert.Equal((clientId, true, Enums.LanguageTypeEnum.Russian), (settings.ClientID, settings.IsSharedViewProfilesNeedToLoad, settings.Language));
            Assert.Equal("ru", Localizer.GetCultureInfo().TwoLetterISOLanguageName);
        }
        finally
        {
            phone.Stop();
            Localizer.SetCulture(culture);
            Directory.Delete($"/data/data/{package}", true);
        }
    }
}
