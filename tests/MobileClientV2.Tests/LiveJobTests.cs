using System.Text.Json;
using Android.Content.PM;
using System.Text.RegularExpressions;
using MobileClientV2.Device;
using MobileClientV2.Models;
using SQLite;

namespace MobileClientV2.Tests;

// The live camera view and PTZ as the user works them on the device, against the VMS stand-in: a camera opened from
// its tile in All cameras.
[Collection(VmsCollection.Name)]
public class LiveJobTests(RunningVms vms)
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each phone gets its own temp data folder and
    /// database.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Screen text returned by the tap that opened the camera, kept because some lines show only at
    /// that moment, such as whether the screen is kept on.
    /// </summary>
    private string _opened = "";

    // The phone with the VMS stand-in stored as its server (as the Servers page stores it), on the camera's page.
    private Phone Open(string camera)
    {
        // The database under files is written before Phone.Start, so the app reads the server on
        // its first start. The using block closes the connection before the app opens the file.
        using (var db = new SQLiteConnection(Path.Combine(Directory.CreateDirectory(Path.Combine(_data, "files")).FullName, "Configuration.db")))
        {
            db.CreateTable<Server>();
            db.Insert(vms.Server("Office"));
        }
        var phone = Phone.Start(_data);
        // Polls at most 50 times, 100 ms apart (about 5 s), until the camera's name shows in
        // quotes in All cameras, meaning the list has come from the server.
        for (var i = 0; i < 50 && !phone.Run("menu " + Localizer.GetString("CamerasViewModel_AllCamerasTitle")).Contains($"\"{camera}\""); i++)
            Thread.Sleep(100);
        _opened = phone.Run("tap " + camera);
        // An opened camera page begins with the back marker and the title in brackets, such as "<
        // [Entrance]".
        Assert.StartsWith($"< [{camera}]", _opened);
        return phone;
    }

    // The screen once it shows what is looked for (the app's transitions run on timers), or after 10 s.
    private static string Until(Phone phone, string shown) => Until(phone, s => s.Contains(shown));

    /// <summary>
    /// Reads once, then waits in 100 ms steps at most 100 times, and returns the last screen even
    /// if the condition never held, so callers assert on the result.
    /// </summary>
    private static string Until(Phone phone, Func<string, bool> shown)
    {
        var screen = phone.Run("screen");
        for (var i = 0; i < 100 && !shown(screen); i++)
            screen = phone.Run("wait 100");
        return screen;
    }

    /// <summary>
    /// The frame counter from the video line, or -1 when the screen has no video line.
    /// </summary>
    private static int Frames(string screen) => Regex.Match(screen, @"video CameraView frames (\d+)") is { Success: true } m ? int.Parse(m.Groups[1].Value) : -1;

    // Whether more frames than on the screen before come within 10 s.
    private static bool Grows(Phone phone, string before) => Frames(Until(phone, s => Frames(s) > Frames(before))) > Frames(before);

    private static void Using(Phone phone, Action<Phone> job)
    {
        try
        {
            job(phone);
        }
        finally
        {
            phone.Stop();
        }
    }

    [Fact]
    public void LiveVideoIsDrawnInItsFormatAndADisabledCameraShowsItsText() => Using(Open("Entrance"), phone =>
    {
        // Entrance is already open. Each other camera is tapped from the list that back returns
        // to, and must show its own codec in the info line.
        foreach (var (camera, codec) in new[] { ("Entrance", "MJPEG"), ("Parking", "H264"), ("Warehouse", "H265") })
        {
            if (camera != "Entrance")
                phone.Run("tap " + camera);
            var screen = Until(phone, $"320x240  |  {codec} ");
            Assert.Matches(@"video CameraView frames [1-9]\d* 320x240\n", screen);
            Assert.DoesNotContain("busy", screen);
            Assert.Contains($"320x240  |  {codec} http://127.0.0.1:{vms.Port}/api/v1/cameras/", screen);
            // Rising frame counts prove frames keep arriving, not only that one came.
            Assert.True(Grows(phone, screen));
            phone.Run("back");
        }
        // Backyard is expected to show the disabled text after half a second, with a video view
        // that has no frames and no size.
        phone.Run("tap Backyard");
        var disabled = phone.Run("wait 500");
        Assert.Contains("label \"Камера отключена\"", disabled);
        Assert.Contains("video CameraView frames 0 0x0", disabled);
    });

    [Fact]
    public void PauseStopsFramesAndResumeRestartsThem() => Using(Open("Warehouse"), phone =>
    {
        phone.Run("tap PlayPauseButton");
        var paused = phone.Run("wait 500");
        Assert.Contains("button PlayPauseButton \"\\uF04B\"", paused);
        // The counter is read twice, 300 ms apart, while paused; equal values mean nothing was
        // drawn in between.
        Assert.Equal(Frames(paused), Frames(phone.Run("wait 300")));
        phone.Run("tap PlayPauseButton");
        Assert.True(Grows(phone, paused));
        Assert.Contains("button PlayPauseButton \"\\uF04C\"", phone.Run("screen"));
    });

    [Fact]
    public void AudioStartsAfterTheFirstFrameAndTogglesOffAndOn() => Using(Open("Parking"), phone =>
    {
        // Sound starts only once the first frame has come, so this waits instead of reading the
        // screen at once.
        Assert.Contains("sound playing", Until(phone, "sound playing"));
        Assert.Contains(vms.Requests, r => r.Contains("/api/v1/cameras/05366562-4337-4ac2-b366-272205b56503/audio?codec=PCM"));
        // Switching audio off shows in the screen returned by the tap itself, with no wait.
        var off = phone.Run("tap AudioButton");
        Assert.DoesNotContain("sound playing", off);
        Assert.Contains("button AudioButton \"\\uF028\"", off);
        phone.Run("tap AudioButton");
        Assert.Contains("sound playing", Until(phone, "sound playing"));
    });

    [Fact]
    public void SnapshotIsSavedInTheCacheAndShared() => Using(Open("Entrance"), phone =>
    {
        // The file name must hold the camera name and an 8-digit and a 6-digit number. Groups[1]
        // is empty when nothing matched, which makes the next assertion fail.
        var shared = Regex.Match(phone.Run("tap SnapshotButton"), @"shared: (.*/snapshot_Entrance_\d{8}_\d{6}\.jpg)").Groups[1].Value;
        Assert.Equal(Path.Combine(_data, "outbox"), Path.GetDirectoryName(shared));
        var bytes = File.ReadAllBytes(Path.Combine(_data, "cache", Path.GetFileName(shared)));
        // These are the two bytes every JPEG starts with, and the shared copy must equal the
        // cached file byte for byte.
        Assert.Equal([0xFF, 0xD8], bytes[..2]);
        Assert.Equal(bytes, File.ReadAllBytes(shared));
    });

    [Fact]
    public void FullscreenByButtonOrRotationHidesBarsAndShowsTheOverlayOnTap() => Using(Open("Entrance"), phone =>
    {
        phone.Run("tap FullscreenButton");
        var full = Until(phone, "system bars hidden");
        Assert.Contains("status: landscape, system bars hidden, flyout swipe off", full);
        Assert.DoesNotContain("FullscreenButton", full);
        // In fullscreen the flyout cannot open, and the last line of the menu output says so.
        Assert.Equal("> the flyout is locked closed", phone.Run("menu").Split('\n')[^1]);
        // After 4.5 s with no touch, no overlay popup is showing.
        Assert.DoesNotContain("popup: [", phone.Run("wait 4500"));
        // A tap on the video shows two overlay buttons. Tapping the first swaps its glyph to the
        // one the paused PlayPauseButton shows.
        Assert.Contains("popup: [\\uF04C] [\\uF066]", phone.Run("tap VideoTouchLayer"));
        Assert.Contains("popup: [\\uF04B] [\\uF066]", phone.Run("tap \\uF04C"));
        // The second overlay button leaves fullscreen, and the page's fullscreen button comes back
        // once portrait is restored.
        phone.Run("tap \\uF066");
        Assert.DoesNotContain("landscape", Until(phone, "FullscreenButton \"\\uF065\"\n"));

        // Turned: landscape; back holds portrait until the phone is held upright, then it turns freely again.
        Until(phone, _ => MainActivity.Instance!.RequestedOrientation == ScreenOrientation.User); // the portrait hold is lifted 300 ms after the exit
        phone.Run("rotate landscape");
        Assert.Contains("status: landscape, system bars hidden", Until(phone, "status: landscape"));
        // Back leaves fullscreen and holds portrait, so the page stays upright although the phone
        // is still landscape.
        phone.Run("back");
        Assert.DoesNotContain("landscape", Until(phone, "FullscreenButton"));
        phone.Run("rotate portrait");
        Until(phone, "FullscreenButton \"\\uF065\"\n"); // enabled again once the hold ends
        // With the hold ended, turning to landscape enters fullscreen in the very screen the
        // rotate command returns.
        Assert.Contains("status: landscape", phone.Run("rotate landscape"));
    });

    [Fact]
    public void SwipeChangesCameraAndPinchZoomsPansAndResets() => Using(Open("Entrance"), phone =>
    {
        // A left swipe from x 300 to 50 moves to the next camera, Parking, and the right swipe
        // returns to Entrance.
        Assert.StartsWith("< [Parking]", phone.Run("swipe VideoTouchLayer 300 100 50 100"));
        Until(phone, s => !s.Contains("busy")); // swipes while the camera switches are refused
        Assert.StartsWith("< [Entrance]", phone.Run("swipe VideoTouchLayer 50 100 300 100"));
        Until(phone, s => !s.Contains("busy"));
        Assert.Contains("zoom 3x pan -13,18", phone.Run("pinch VideoTouchLayer 200 100 3"));
        // Once zoomed, touches go to the global layer and a swipe pans instead of changing camera.
        // This swipe moves -50, -20, so the pan goes from -13,18 to -63,-2.
        Assert.Contains("zoom 3x pan -63,-2", phone.Run("swipe VideoGlobalTouchLayer 200 100 150 80"));
        // A further pinch by 9 still reads 5x, the highest zoom the test accepts.
        Assert.Contains("zoom 5x", phone.Run("pinch VideoGlobalTouchLayer 200 100 9"));
        Assert.StartsWith("< [Entrance]", phone.Run("swipe VideoGlobalTouchLayer 300 100 50 100"));
        // A double tap clears the zoom and removes the global layer.
        var reset = phone.Run("doubletap VideoGlobalTouchLayer 200 100");
        Assert.DoesNotContain("zoom", reset);
        Assert.DoesNotContain("VideoGlobalTouchLayer", reset);
    });

    [Fact]
    public void StreamInfoFollowsTheSetting() => Using(Open("Parking"), phone =>
    {
        Assert.Matches(@"popup: ""Active  \|  FPS: \d+  \|  320x240  \|  H264 http://127\.0\.0\.1:\d+/api/v1/cameras/05366562-4337-4ac2-b366-272205b56503/live""",
            Until(phone, "320x240  |"));
        phone.Run("back");
        phone.Run("menu " + Localizer.GetString("SettingsViewModel_Title"));
        phone.Run("toggle " + Localizer.GetString("SettingsViewModel_StreamInfoOverlayLabel"));
        phone.Run("menu " + Localizer.GetString("CamerasViewModel_AllCamerasTitle"));
        phone.Run("tap Parking");
        // With stream info switched off, the reopened camera shows no popup within 1.2 s.
        Assert.DoesNotContain("popup:", phone.Run("wait 1200"));
    });

    [Fact]
    public void ScreenKeptOnAndVideoPausedUnderTheFlyoutAndInBackground() => Using(Open("Entrance"), phone =>
    {
        // The keep-on line may show in the opening tap or just after it, so both outputs are
        // searched.
        Assert.Contains("screen: kept on", _opened + phone.Run("wait 500"));
        var flyout = phone.Run("menu");
        Assert.StartsWith("flyout:", flyout);
        Assert.DoesNotContain("video CameraView", flyout);
        phone.Run("back");
        Assert.Contains("popup: \"Active", Until(phone, "popup: \"Active"));
        // Live requests are counted before going to background, so a new stream after resume can
        // be detected.
        var streams = vms.Requests.Count(r => r.Contains("/live?"));
        Assert.StartsWith("(app in background)", phone.Run("pause"));
        phone.Run("resume");
        var resumed = Until(phone, "popup: \"Active");
        Assert.True(vms.Requests.Count(r => r.Contains("/live?")) > streams);
        Assert.True(Grows(phone, resumed));

        Assert.Contains("screen: may sleep", phone.Run("back"));
        phone.Run("menu " + Localizer.GetString("SettingsViewModel_Title"));
        phone.Run("toggle " + Localizer.GetString("SettingsViewModel_KeepScreenOnLabel"));
        phone.Run("menu " + Localizer.GetString("CamerasViewModel_AllCamerasTitle"));
        // With keep-on off, neither the tap nor the next 300 ms show the screen kept on.
        Assert.DoesNotContain("screen: kept on", phone.Run("tap Entrance") + phone.Run("wait 300"));
    });

    // Runs the lines on the PTZ panel and returns the commands the VMS stand-in then applied, each with its state.
    private List<(string Action, JsonElement State)> Ptz(Phone phone, int commands, params string[] lines)
    {
        // Requests already logged are skipped, so only the commands caused by these lines are
        // counted.
        var seen = vms.Requests.Count;
        foreach (var line in lines)
            phone.Run(line);
        List<string> ptz() => vms.Requests.Skip(seen).Where(r => r.StartsWith("ptz Parking ")).ToList();
        // Waits at most 100 × 20 ms (about 2 s) for at least the expected number of commands.
        // Extra commands are returned too, so a caller's Single then fails.
        for (var i = 0; i < 100 && ptz().Count < commands; i++)
            Thread.Sleep(20);
        // Each log line reads "ptz Parking Action: state". Splitting into 2 cuts only at the first
        // ": ", so the JSON keeps its own colons.
        return ptz().Select(r => r["ptz Parking ".Length..].Split(": ", 2))
            .Select(p => (p[0], JsonDocument.Parse(p[1]).RootElement)).ToList();
    }

    private static string Place(JsonElement state) => $"{state.GetProperty("pan")} {state.GetProperty("tilt")} {state.GetProperty("zoom")}";

    [Fact]
    public void PtzMovesWhileHeldAndStopsOnRelease() => Using(Open("Parking"), phone =>
    {
        phone.Run("tap PTZButton");
        // Home gives pan 0, tilt 0 and zoom 1, the start for the positions checked later.
        Assert.Equal("0 0 1", Place(Ptz(phone, 1, "tap \\uF015").Single().State));
        var basic = Ptz(phone, 1, "press ↖", "wait 300", "release ↖").Single();
        Assert.Equal(("LeftUp", "-3.54 3.54 1"), (basic.Action, Place(basic.State)));
        // In advanced mode, holding the arrow sends StartMove and releasing it sends StopMove; the
        // state reads moving only in between.
        var advanced = Ptz(phone, 2, "toggle AdvancedPTZSwitch", "press \\uF061", "wait 500", "release \\uF061");
        Assert.Equal(["StartMove", "StopMove"], advanced.Select(c => c.Action));
        Assert.True(advanced[0].State.GetProperty("moving").GetBoolean());
        Assert.False(advanced[1].State.GetProperty("moving").GetBoolean());
        // From pan -3.54, half a second at 30 degrees a second reaches about 11.5. The upper bound
        // leaves room for a slow release.
        Assert.InRange(advanced[1].State.GetProperty("pan").GetDouble(), 10, 60); // 30 degrees a second, right
        Assert.Equal(3.54, advanced[1].State.GetProperty("tilt").GetDouble());
    });

    [Fact]
    public void PtzHomeZoomFocusAndIris() => Using(Open("Parking"), phone =>
    {
        phone.Run("tap PTZButton");
        var commands = Ptz(phone, 6, "tap \\uF015", "press \\uF00E", "release \\uF00E", "toggle AdvancedPTZSwitch",
            "press \\uF00E", "wait 500", "release \\uF00E", "tap F+", "tap I−");
        Assert.Equal(["Home", "ZoomIn", "StartZoomIn", "StopZoom", "FocusIn", "IrisOut"], commands.Select(c => c.Action));
        Assert.Equal(["0 0 1", "0 0 2"], commands.Take(2).Select(c => Place(c.State)));
        // Held about 0.5 s from zoom 2 at one step a second gives about 2.5 by StopZoom; the
        // bounds allow for timing.
        Assert.InRange(commands[3].State.GetProperty("zoom").GetDouble(), 2.3, 5); // one step a second
        double Value(int i, string name) => commands[i].State.GetProperty(name).GetDouble();
        // F+ raises focus by 5 and I− lowers iris by 5, each measured against the state of the
        // command before it.
        Assert.Equal((5, -5), (Value(4, "focus") - Value(3, "focus"), Value(5, "iris") - Value(4, "iris")));
        Assert.False(commands[5].State.GetProperty("autoFocus").GetBoolean());
    });

    [Fact]
    public void PtzPresetIsChosenThenSetCalledAndCleared() => Using(Open("Parking"), phone =>
    {
        phone.Run("tap PTZButton");
        // One − makes the label read 1, and two + taps bring it to 3, the preset the following
        // commands use.
        Assert.Contains("label PresetLabel \"1\"", phone.Run("tap −"));
        Assert.Contains("label PresetLabel \"3\"", phone.Run("tap +") + phone.Run("tap +"));
        var commands = Ptz(phone, 5, "press ↖", "release ↖", "tap \\uF0C7", "tap \\uF015", "tap \\uF144", "tap \\uF1F8");
        Assert.Equal(["LeftUp", "SetPreset", "Home", "CallPreset", "ClearPreset"], commands.Select(c => c.Action));
        Assert.Contains(3, commands[1].State.GetProperty("presets").EnumerateArray().Select(p => p.GetInt32()));
        // Calling preset 3 returns to the place LeftUp left, which SetPreset stored, so the two
        // states match.
        Assert.Equal(Place(commands[0].State), Place(commands[3].State));
        Assert.DoesNotContain(3, commands[4].State.GetProperty("presets").EnumerateArray().Select(p => p.GetInt32()));
    });
}
