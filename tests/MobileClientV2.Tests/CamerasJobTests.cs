using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using MobileClientV2.Device;
using MobileClientV2.Models;
using MobileClientV2.ViewModels;
using MobileClientV2.Views;
using SQLite;

namespace MobileClientV2.Tests;

// The cameras grid's jobs on the device stand-in, against the VMS stand-in and, where a server goes offline, one of
// the test's own.
[Collection(VmsCollection.Name)]
public class CamerasJobTests(RunningVms vms)
{
    private static readonly string ConnectionError = Localizer.GetString("CameraMonitorService_ConnectionError");

    private int Requests(string part) => vms.Requests.Count(line => line.Contains(part));

    [Fact]
    public void GridShowsEachCameraWithItsStateAndFramesFromStreamsOrSnapshots()
    {
        var streams = Requests("/mjpeg?fps=8&width=480&height=270");
        var phone = OnPhone.Start(out _, ("Office", vms.Port));
        try
        {
            var screen = OnPhone.Until(phone, OnPhone.Menu("CamerasViewModel_AllCamerasTitle"),
                s => new[] { "Entrance", "Parking", "Warehouse" }.All(camera => OnPhone.Frames(s, camera) > 1));
            Assert.Equal($"\"{Localizer.GetString("ServerDetailViewModel_CameraIsDisabled")}\" ", OnPhone.Tile(screen, "Backyard"));
            // One stream for each enabled camera, sized for the two columns of a fresh start.
            Assert.Equal(streams + 3, Requests("/mjpeg?fps=8&width=480&height=270"));

            // Preview mode (Settings): snapshots instead of streams.
            OnPhone.Settings(phone);
            phone.Run("tap " + Localizer.GetString("SettingsViewModel_MjpegMode"));
            phone.Run("tap " + Localizer.GetString("SettingsViewModel_PreviewMode"));
            phone.Run("tap OkButton");
            var snapshots = Requests("/snapshot");
            var frames = OnPhone.Frames(phone.Run(OnPhone.Menu("CamerasViewModel_AllCamerasTitle")), "Entrance");
            // The streams stopped when the grid was left: new frames are snapshots, pass after pass.
            streams = Requests("/mjpeg?");
            OnPhone.Until(phone, "screen", s => OnPhone.Frames(s, "Entrance") > frames);
            Assert.True(Requests("/snapshot") > snapshots);
            Assert.Equal(streams, Requests("/mjpeg?"));
        }
        finally
        {
            phone.Stop();
        }
    }

    [Fact]
    public void ChosenSourceIsShownAndRestoredAfterARestart()
    {
        var phone = OnPhone.Start(out var data, ("Office", vms.Port));
        try
        {
            OnPhone.Settings(phone);
            phone.Run("toggle SharedProfilesSwitch");
            OnPhone.Until(phone, OnPhone.Menu("CamerasViewModel_AllCamerasTitle"), s => OnPhone.Tiles(s).Count == 4);
            phone.Run("tap " + Localizer.GetString("ServersViewModel_Title"));
            OnPhone.Until(phone, "tap Office", s => s.StartsWith("= [Office]") && OnPhone.Tiles(s).Count == 4);
            phone.Run("tap " + Localizer.GetString("CamerasViewModel_ProfilesSectionTitle"));
            OnPhone.Until(phone, "tap Outdoor", s => s.StartsWith("= [Outdoor]") && OnPhone.Tiles(s).Count == 3);
            phone.Stop();

            phone = Phone.Start(data);
            var screen = OnPhone.Until(phone, "screen", s => OnPhone.Frames(s, "Parking") > 0);
            Assert.StartsWith("= [Outdoor]", screen);
            Assert.Equal(["Entrance", "Parking", "Backyard"], OnPhone.Tiles(screen));
        }
        finally
        {
            phone.Stop();
        }
    }

    [Fact]
    public void ColumnsSearchAddingFromTheGridAndNextSource()
    {
        using var branch = new OwnVms();
        var phone = OnPhone.Start(out _, ("Office", vms.Port));
        try
        {
            OnPhone.Until(phone, OnPhone.Menu("CamerasViewModel_AllCamerasTitle"), s => OnPhone.Tiles(s).Count == 4);
            // One column: streams opened from then on are larger.
            var large = Requests("/mjpeg?fps=10&width=640&height=360");
            phone.Run("tap 1");
            phone.Run(OnPhone.Menu("LayoutsViewModel_Title"));
            OnPhone.Until(phone, OnPhone.Menu("CamerasViewModel_AllCamerasTitle"), _ => Requests("/mjpeg?fps=10&width=640&height=360") == large + 3);

            Assert.Equal(["Parking"], OnPhone.Tiles(OnPhone.Until(phone, "type SearchEntry pArK", s => OnPhone.Tiles(s).Count == 1)));
            OnPhone.Until(phone, "type SearchEntry", s => OnPhone.Tiles(s).Count == 4);

            // A server added from the grid becomes its source; the next one is Office.
            phone.Run("tap " + Localizer.GetString("ServersViewModel_Title"));
            phone.Run("tap \\uF067");
            foreach (var line in new[] { "NameEntry Branch", $"IPEntry 127.0.0.1:{branch.Port}", "UsernameEntry admin", "PasswordEntry admin123" })
                phone.Run("type " + line);
            var screen = OnPhone.Until(phone, "tap AddButton", s => s.StartsWith("= [Branch]") && OnPhone.Tiles(s).Count == 4);
            Assert.Equal(["B Entrance", "B Parking", "B Warehouse", "B Backyard"], OnPhone.Tiles(screen));
            Assert.StartsWith("= [Office]", OnPhone.Until(phone, "tap " + Localizer.GetString("CamerasViewModel_NextServer"),
                s => OnPhone.Tiles(s).Contains("Entrance")));

            // So does a profile added from the grid.
            phone.Run("tap " + Localizer.GetString("CamerasViewModel_ProfilesSectionTitle"));
            OnPhone.Until(phone, "tap \\uF067", s => s.Contains("checkbox"));
            phone.Run("type NameEntry Gate");
            phone.Run("tap Parking");
            Assert.StartsWith("= [Gate]", OnPhone.Until(phone, "tap SaveButton", s => OnPhone.Tiles(s) is ["Parking"]));
        }
        finally
        {
            phone.Stop();
        }
    }

    // The availability monitor, started by the grid, also watches a server added from the grid: stopped, it is lost.
    [Fact]
    public void ServerAddedFromTheGridIsWatchedByTheMonitor()
    {
        using var branch = new OwnVms();
        var phone = OnPhone.Start(out _, ("Office", vms.Port));
        try
        {
            OnPhone.Until(phone, OnPhone.Menu("CamerasViewModel_AllCamerasTitle"), s => OnPhone.Tiles(s).Count == 4);
            phone.Run("tap " + Localizer.GetString("ServersViewModel_Title"));
            phone.Run("tap \\uF067");
            foreach (var line in new[] { "NameEntry Branch", $"IPEntry 127.0.0.1:{branch.Port}", "UsernameEntry admin", "PasswordEntry admin123" })
                phone.Run("type " + line);
            OnPhone.Until(phone, "tap AddButton", s => s.StartsWith("= [Branch]"));
            branch.Stop();
            OnPhone.Until(phone, "wait 10000", s => s.Contains($"toast: Branch: {Localizer.GetString("Common_ConnectionLost")}"));
        }
        finally
        {
            phone.Stop();
        }
    }

    [Fact]
    public void TileOpensItsCameraAndBackRestartsTheGrid()
    {
        var phone = OnPhone.Start(out _, ("Office", vms.Port));
        try
        {
            OnPhone.Until(phone, OnPhone.Menu("CamerasViewModel_AllCamerasTitle"), s => OnPhone.Frames(s, "Entrance") > 0);
            var screen = OnPhone.Until(phone, "tap Entrance", s => s.Contains("video CameraView frames"));
            Assert.StartsWith("< [Entrance]", screen);
            Assert.IsType<CameraPage>(phone.CurrentPage);
            var frames = OnPhone.Frames(phone.Run("back"), "Entrance");
            OnPhone.Until(phone, "screen", s => OnPhone.Frames(s, "Entrance") > frames);
        }
        finally
        {
            phone.Stop();
        }
    }

    // A server offline when the grid opens: its stored cameras show the connection error and no frames while the
    // other server's stream; when it is back they stream too. (Going offline while shown: CamerasTests.)
    [Fact]
    public void OfflineServerTilesShowTheErrorAndStreamWhenItIsBack()
    {
        using var branch = new OwnVms();
        var phone = OnPhone.Start(out var data, ("Office", vms.Port), ("Branch", branch.Port));
        try
        {
            OnPhone.Until(phone, OnPhone.Menu("CamerasViewModel_AllCamerasTitle"), s => OnPhone.Frames(s, "B Entrance") > 0);
            phone.Stop();
            branch.Stop();

            phone = Phone.Start(data);
            var screen = OnPhone.Until(phone, "screen", s => OnPhone.Frames(s, "Warehouse") > 1 && OnPhone.Tile(s, "B Warehouse").Contains(ConnectionError));
            Assert.Equal(8, OnPhone.Tiles(screen).Count);
            Assert.All(["B Entrance", "B Parking", "B Warehouse"], camera => Assert.Equal($"\"{ConnectionError}\" ", OnPhone.Tile(screen, camera)));
            branch.Start();
            OnPhone.Until(phone, "screen", s => OnPhone.Frames(s, "B Parking") > 0 && !s.Contains(ConnectionError));
        }
        finally
        {
            phone.Stop();
        }
    }

    [Fact]
    public void BackgroundStopsTheStreamsAndResumeRestartsThem()
    {
        var phone = OnPhone.Start(out _, ("Office", vms.Port));
        try
        {
            OnPhone.Until(phone, OnPhone.Menu("CamerasViewModel_AllCamerasTitle"), s => OnPhone.Frames(s, "Entrance") > 0);
            var cameras = ((CamerasViewModel)phone.CurrentPage!.BindingContext).AllCameras;
            var streams = Requests("/mjpeg?");
            phone.Run("pause");
            Thread.Sleep(500);
            // Blanked on the way out, and no frame comes while in the background.
            Assert.All(cameras, camera => Assert.Null(camera.SnapshotBytes));
            phone.Run("resume");
            OnPhone.Until(phone, "screen", _ => cameras.Count(camera => camera.SnapshotBytes != null) == 3);
            Assert.Equal(streams + 3, Requests("/mjpeg?"));
        }
        finally
        {
            phone.Stop();
        }
    }
}

// What a user does on the device stand-in, for the job tests.
static class OnPhone
{
    // A phone installed fresh whose app data then got these servers (user admin), as if added on the Servers page:
    // started again, it opens on the grid.
    public static Phone Start(out string data, params (string Name, int Port)[] servers)
    {
        data = Directory.CreateTempSubdirectory().FullName;
        Phone.Start(data).Stop();
        using (var db = new SQLiteConnection(Path.Combine(data, "files", "Configuration.db")))
            foreach (var (name, port) in servers)
                db.Insert(new Server { Name = name, IP = "127.0.0.1", Port = port, Protocol = "http", Username = "admin", Password = "admin123", IsAvailable = true });
        return Phone.Start(data);
    }

    public static string Menu(string titleKey) => "menu " + Localizer.GetString(titleKey);

    // Opens Settings once its page shows the stored settings (a switch turned before is not saved).
    public static void Settings(Phone phone) => Until(phone, Menu("SettingsViewModel_Title"),
        screen => screen.Contains($"\"{Localizer.GetString("SettingsViewModel_MjpegMode")}\"") || screen.Contains($"\"{Localizer.GetString("SettingsViewModel_PreviewMode")}\""));


    // Runs the line, then looks at the screen until it shows what is wanted (20 s at most).
    public static string Until(Phone phone, string line, Func<string, bool> wanted)
    {
        var screen = phone.Run(line);
        for (var i = 0; !wanted(screen); i++)
        {
            if (i == 100)
                throw new TimeoutException("The screen did not come to show what was wanted:\n" + screen);
            screen = phone.Run("wait 200");
        }
        return screen;
    }

    private static MatchCollection TileLines(string screen) =>
        Regex.Matches(screen, "^ *item \\d+: graphics (.*?)\"([^\"]*)\"$", RegexOptions.Multiline);

    // The cameras of the grid's tiles, in order.
    public static List<string> Tiles(string screen) => TileLines(screen).Select(m => m.Groups[2].Value).ToList();

    // A tile's texts before its camera's name: its state text and frame count.
    public static string Tile(string screen, string camera) =>
        TileLines(screen).FirstOrDefault(m => m.Groups[2].Value == camera)?.Groups[1].Value ?? "";

    // The count of frames a tile has drawn ("▶ n"); 0 before its first.
    public static int Frames(string screen, string camera) =>
        Regex.Match(Tile(screen, camera), "\"\u25B6 (\\d+)\"") is { Success: true } m ? int.Parse(m.Groups[1].Value) : 0;
}

// A VMS stand-in of a test's own on a free port, which the test stops and starts again (a server going offline and
// coming back), its data changed if need be. Its cameras have IDs of their own and names starting with "B ".
sealed class OwnVms : IDisposable
{
    private readonly string _root, _data = Directory.CreateTempSubdirectory().FullName;
    private Process? _process;

    public OwnVms()
    {
        _root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(_root, "stubs", "VmsServer")))
            _root = Path.GetDirectoryName(_root)!;
        var source = Path.Combine(_root, "stubs", "VmsServer", "data");
        Directory.CreateDirectory(Path.Combine(_data, "media"));
        foreach (var file in Directory.GetFiles(Path.Combine(source, "media")))
            File.Copy(file, Path.Combine(_data, "media", Path.GetFileName(file)));
        var json = File.ReadAllText(Path.Combine(source, "vms.json"));
        foreach (Match id in Regex.Matches(json, "\"cameraID\": \"([0-9a-f-]+)\""))
            json = json.Replace(id.Groups[1].Value, Guid.NewGuid().ToString());
        File.WriteAllText(Json, Regex.Replace(json, "\"name\": \"(Entrance|Parking|Warehouse|Backyard)\"", "\"name\": \"B $1\""));
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Start();
    }

    public int Port { get; }

    public string Json => Path.Combine(_data, "vms.json");

    public string ActionLog => Path.Combine(_data, "useractions.log");

    public void Start()
    {
        var started = new TaskCompletionSource();
        _process = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", ["run", "--no-build", "--project", Path.Combine(_root, "stubs", "VmsServer"), "--",
                "--urls", $"http://127.0.0.1:{Port}", "--data", _data, "--log", ActionLog]) { RedirectStandardOutput = true }
        };
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.StartsWith("VMS stand-in on") == true)
                started.TrySetResult();
        };
        _process.Start();
        _process.BeginOutputReadLine();
        if (!started.Task.Wait(TimeSpan.FromMinutes(1)))
            throw new TimeoutException("The VMS stand-in did not start.");
    }

    public void Stop()
    {
        _process?.Kill(entireProcessTree: true);
        _process?.WaitForExit();
        _process = null;
    }

    public void Dispose() => Stop();
}
