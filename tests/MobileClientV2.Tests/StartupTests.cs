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
        var data = Directory.CreateTempSubdirectory().FullName;
        var phone = Phone.Start(data);
        try
        {
            Assert.IsType<ServersPage>(phone.CurrentPage);
            Assert.StartsWith($"= [{Localizer.GetString("ServersViewModel_Title")}]", phone.Run("screen"));
            using var db = new SQLiteConnection(Path.Combine(data, "files", "Configuration.db"));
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
            var pages = new (string Title, Type Page)[]
            {
                ("CamerasViewModel_AllCamerasTitle", typeof(CamerasPage)), ("LayoutsViewModel_Title", typeof(LayoutsPage)),
                ("EventsViewModel_Title", typeof(EventsPage)), ("UserActionsViewModel_Title", typeof(UserActionsPage)),
                ("SettingsViewModel_Title", typeof(SettingsPage)), ("AboutViewModel_Title", typeof(AboutPage)),
                ("ServersViewModel_Title", typeof(ServersPage))
            };
            foreach (var (title, page) in pages)
            {
                phone.Run("menu " + Localizer.GetString(title));
                Assert.IsType(page, phone.CurrentPage);
                Assert.StartsWith("flyout:", phone.Run("menu"));
                Assert.StartsWith("= [", phone.Run("back"));
                Assert.IsType(page, phone.CurrentPage);
            }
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
        var phone = Phone.Start(Directory.CreateTempSubdirectory().FullName);
        MainActivity.AppPaused += paused;
        MainActivity.AppResumed += resumed;
        App.AppSleep += sleep;
        App.AppResume += resume;
        try
        {
            phone.Run("pause");
            phone.Run("resume");
            Assert.Equal(["paused", "sleep", "resume", "resumed"], heard);
        }
        finally
        {
            MainActivity.AppPaused -= paused;
            MainActivity.AppResumed -= resumed;
            App.AppSleep -= sleep;
            App.AppResume -= resume;
            phone.Stop();
        }
    }

    // The old app's database at /data/data/<package>/app_flutter/TestDB14.db: its server (password without
    // whitespace), camera, local profile with its camera and settings are carried over; shared profiles are not.
    [Fact]
    public void OldDatabaseIsCarriedOverWithPasswordWhitespaceStripped()
    {
        var package = "test.migration." + Guid.NewGuid().ToString("N");
        var oldFolder = Directory.CreateDirectory($"/data/data/{package}/app_flutter").FullName;
        var cameraId = Guid.NewGuid();
        var clientId = Guid.NewGuid();
        using (var old = new SQLiteConnection(Path.Combine(oldFolder, "TestDB14.db")))
        {
            old.CreateTable<ServerOld>();
            old.CreateTable<CameraOld>();
            old.CreateTable<ProfileOld>();
            old.CreateTable<CameraProfileOld>();
            old.CreateTable<SettingsOld>();
            old.Insert(new ServerOld { Name = "Office", IP = "127.0.0.1", Port = 9, Login = "admin", Password = " sec ret\t\n" });
            old.Insert(new CameraOld { CameraID = cameraId, Name = "Gate", IsVideoEnabled = 1, ServerId = 1, CanMove = 1 });
            old.Insert(new ProfileOld { ID = 1, Name = " Entrance ", ExternalID = "" });
            old.Insert(new ProfileOld { ID = 2, Name = "Shared", IsShared = 1 });
            old.Insert(new CameraProfileOld { ID = 1, ProfileID = 1, CameraID = 1 });
            old.Insert(new CameraProfileOld { ID = 2, ProfileID = 2, CameraID = 1 });
            old.Insert(new SettingsOld { ClientID = clientId.ToString(), LoadSharedProfiles = 1 });
        }
        var data = Directory.CreateTempSubdirectory().FullName;
        var phone = Phone.Start(data, package: package);
        try
        {
            Assert.IsType<CamerasPage>(phone.CurrentPage);
            using var db = new SQLiteConnection(Path.Combine(data, "files", "Configuration.db"));
            var server = Assert.Single(db.Table<Server>().ToList());
            Assert.Equal(("Office", "127.0.0.1", 9, "admin", "secret"), (server.Name, server.IP, server.Port, server.Username, server.Password));
            var camera = Assert.Single(db.Table<Camera>().ToList());
            Assert.Equal((cameraId, "Gate", server.ID, false, true), (camera.CameraID, camera.Name, camera.ServerID, camera.IsDisabled, camera.IsPtzMoveEnabled));
            var profile = Assert.Single(db.Table<Profile>().ToList());
            Assert.Equal("Entrance", profile.Name);
            var link = Assert.Single(db.Table<ProfileCamera>().ToList());
            Assert.Equal((profile.ID, camera.ID, server.ID), (link.ProfileID, link.CameraID, link.ServerID));
            var settings = Assert.Single(db.Table<Settings>().ToList());
            Assert.Equal((clientId, true), (settings.ClientID, settings.IsSharedViewProfilesNeedToLoad));
        }
        finally
        {
            phone.Stop();
            Directory.Delete($"/data/data/{package}", true);
        }
    }
}
