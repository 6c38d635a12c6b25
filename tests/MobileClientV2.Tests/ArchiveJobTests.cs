/*
 * Drives the app on a Phone, started in a temp folder, with text commands such as tap, type, swipe
 * and wait. It runs against the shared VmsServer process and checks the archive player by matching
 * the screen text each command returns. ArchivePhone is a class fixture whose Get starts one phone
 * per class, adds the server and opens the named camera's archive once. On every later call it
 * closes leftover dialogs and resets the speed, so tests don't depend on their order. The static
 * helpers T, Field, Time and Frames parse screens and reach private page state, and the MJPEG
 * class reuses them.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Maui.Devices;
using MobileClientV2.Controls;
using MobileClientV2.Device;
using MobileClientV2.Models;
using MobileClientV2.Views;

namespace MobileClientV2.Tests;

// One phone for a test class, on a camera's archive: the server added on the Servers page, the camera opened from
// its grid tile, then its Archive tab. Each test starts from whatever an earlier one left open, closed again.
public sealed class ArchivePhone : IDisposable
{
    /// <summary>
    /// Null until the first Get; after that the same phone serves every test of the class.
    /// </summary>
    private Phone? _phone;

    public Phone Get(RunningVms vms, string camera, params string[] before)
    {
        if (_phone == null)
        {
            _phone = Phone.Start(Directory.CreateTempSubdirectory().FullName);
            // Fills the add-server form one field at a time; this runs only once per phone.
            foreach (var line in new[] { "tap AddServerButton", "type NameEntry Office", $"type IPEntry 127.0.0.1:{vms.Port}",
                "type UsernameEntry admin", "type PasswordEntry admin123", "tap AddButton" })
                _phone.Run(line);
            // Waits up to 25 × 200 ms = 5 s for the modal add-server page to close.
            for (var i = 0; i < 25 && _phone.Window.Navigation.ModalStack.Count > 0; i++)
                _phone.Run("wait 200");
            // Extra commands, such as the Settings steps of ArchiveJobTests, run before the camera
            // is opened, so the archive finds those settings already in place when it first opens.
            foreach (var line in before)
                _phone.Run(line);
            // The grid shows its tiles once the server answered.
            OnPhone.Until(_phone, "menu " + Localizer.GetString("CamerasViewModel_AllCamerasTitle"), s => OnPhone.Tiles(s).Contains(camera));
            _phone.Run("tap " + camera);
            _phone.Run("tap ArchiveLabel");
        }
        // On every call, first or later, the app is resumed and its screen read, so leftovers from
        // the previous test can be seen.
        var screen = _phone.Run("resume");
        // Up to three backs close a dialog, input, popup or flyout, the export popup
        // (ExportOkLabel) or the calendar (_timeEntry); Multiline lets ^ match at the start of any
        // screen line.
        for (var i = 0; i < 3 && Regex.IsMatch(screen, "^(dialog|input|popup:|flyout:)|ExportOkLabel|_timeEntry", RegexOptions.Multiline); i++)
            screen = _phone.Run("back");
        // Earlier tests leave the speed at x4 or x2, so it is set back to x1 here.
        if (!screen.Contains("label CurrentArchiveSpeedLabel \"x1\""))
        {
            _phone.Run("tap CurrentArchiveSpeedLabel");
            _phone.Run("answer x1");
        }
        // This is the precondition every test relies on: the archive page is on top.
        Assert.IsType<ArchivePage>(_phone.CurrentPage);
        return _phone;
    }

    public void Dispose() => _phone?.Stop();
}

// The archive player as the user works it on the device against the VMS stand-in (recordings from its schedule, in
// local time; Parking records 06:00-12:00 and 12:10-22:00 each day, Entrance is the MJPEG camera).
[Collection(VmsCollection.Name)]
public class ArchiveJobTests(RunningVms vms, ArchivePhone device) : IClassFixture<ArchivePhone>
{
    /// <summary>
    /// Screen lines of PlayPauseButton in its two states, told apart only by their glyph text; the
    /// MJPEG class uses them too.
    /// </summary>
    internal const string Paused = "button PlayPauseButton \"\\uF04B\"", Playing = "button PlayPauseButton \"\\uF04C\"";
    /// <summary>
    /// A past day has its whole schedule recorded, whatever hour the tests run.
    /// </summary>
    private static readonly DateTime Yesterday = DateTime.Today.AddDays(-1);
    /// <summary>
    /// Field initializer, run before each test. The Settings commands tap the 10 s and then the 30
    /// s step, and the 30 s step stays in effect for the seek tests.
    /// </summary>
    private readonly Phone Phone = device.Get(vms, "Parking", "menu " + T("SettingsViewModel_Title"), Step(10), Step(30), "tap OkButton");
    private ArchivePage Page => (ArchivePage)Phone.CurrentPage!;

    internal static string T(string key) => Localizer.GetString(key);

    private static string Step(int seconds) => "tap " + string.Format(T("SettingsViewModel_ArchiveSeekStepValue"), seconds);

    /// <summary>
    /// Looks the field up on the owner's runtime type only, so a private field declared in a base
    /// class is not found and the ! makes that throw.
    /// </summary>
    internal static TValue Field<TValue>(object owner, string name) =>
        (TValue)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    /// <summary>
    /// Takes the first time found on either the page label or the fullscreen overlay line; a screen
    /// with neither leaves the group empty and ParseExact throws.
    /// </summary>
    internal static DateTime Time(string screen) => DateTime.ParseExact(
        Regex.Match(screen, "(?:CurrentArchiveTimeLabel |popup: )\"([^\"]+)\"").Groups[1].Value, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Throws when the screen has no video line, for example while the calendar covers the player.
    /// </summary>
    internal static int Frames(string screen) => int.Parse(Regex.Match(screen, @"video ArchiveCameraView frames (\d+)").Groups[1].Value);

    // Through the calendar popup: pages back to the month, picks the day, types the time, OK; playback stops there,
    // its stream open again.
    private string JumpTo(DateTime time)
    {
        // Reads the time shown now, so the month difference can be counted from it.
        var shown = Time(Phone.Run("screen"));
        Phone.Run("tap CurrentArchiveTimeLabel");
        // Months to page back: shown in March with a target in January of the same year gives 0 ×
        // 12 + 3 − 1 = 2 taps, and a later target month gives no taps.
        for (var months = (shown.Year - time.Year) * 12 + shown.Month - time.Month; months > 0; months--)
            Phone.Run("tap ‹");
        // The day is tapped only when the date differs; for the same date the popup keeps the day
        // it shows.
        if (shown.Date != time.Date)
            Phone.Run("tap " + time.Day);
        Phone.Run("type _timeEntry " + time.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        // The [1-9] after "frames " requires a nonzero count, so JumpTo returns only once frames
        // flow again at the new time.
        return OnPhone.Until(Phone, "tap OkButton", s => Regex.IsMatch(s, "video ArchiveCameraView frames [1-9]"));
    }

    [Fact]
    public void PlayMovesTheClockAndGoesOnAtTheNextDaysRecordingPauseStopsIt()
    {
        // Two seconds before 22:00 the day before yesterday, the end of that day's last recording,
        // so playback must cross the night gap to yesterday 06:00.
        JumpTo(Yesterday.AddDays(-1).AddHours(22).AddSeconds(-2));
        OnPhone.Until(Phone, "tap PlayPauseButton", s => s.Contains(Playing));
        var screen = OnPhone.Until(Phone, "wait 200", s => Time(s) >= Yesterday.AddHours(6));
        // Allows 3 s past 06:00 for the 200 ms polling and the running clock.
        Assert.InRange(Time(screen), Yesterday.AddHours(6), Yesterday.AddHours(6).AddSeconds(3));
        Assert.Contains(Playing, screen);
        var paused = Phone.Run("tap PlayPauseButton");
        Assert.Contains(Paused, paused);
        // While paused, the time shown must not move over a full second.
        Assert.Equal(Time(paused), Time(Phone.Run("wait 1000")));
    }

    [Fact]
    public void StepsBackAndForwardBySettingsStepSnappingToRecordings() // 30 s, set in Settings before the archive opened
    {
        // From 06:00:10, back 30 s would be 05:59:40, before the recording, so it snaps to
        // 06:00:00; forward 30 s from there gives 06:00:30.
        JumpTo(Yesterday.AddHours(6).AddSeconds(10));
        Assert.Equal(Yesterday.AddHours(6), Time(Phone.Run("tap \\uF04A")));
        Assert.Equal(Yesterday.AddHours(6).AddSeconds(30), Time(Phone.Run("tap \\uF04E")));
    }

    [Fact]
    public void ScrubbingTheTimelineMovesPlaybackThereAndPlaysOnPinchZooms()
    {
        JumpTo(Yesterday.AddHours(16));
        OnPhone.Until(Phone, "tap PlayPauseButton", s => s.Contains(Playing));
        // Dragging the timeline from x 200 to x 300 must land between 10:00 and 15:00 with
        // playback still running.
        var screen = OnPhone.Until(Phone, "swipe Timeline 200 40 300 40", s => s.Contains(Playing));
        Assert.InRange(Time(screen), Yesterday.AddHours(10), Yesterday.AddHours(15));
        OnPhone.Until(Phone, "wait 200", s => Time(s) > Time(screen));
        var timeline = Field<ArchiveTimelineView>(Page, "Timeline");
        var span = timeline.VisibleEnd - timeline.VisibleStart;
        Phone.Run("pinch Timeline 200 40 2");
        // Pinching by a factor of 2 is expected to halve the visible span, and 0.4 to 0.6 allows
        // for rounding.
        Assert.InRange((timeline.VisibleEnd - timeline.VisibleStart) / span, 0.4, 0.6);
    }

    [Fact]
    public void CalendarMarksDaysWithRecordingsAndCancelRestoresPlayback()
    {
        JumpTo(Yesterday.AddHours(10));
        OnPhone.Until(Phone, "tap PlayPauseButton", s => s.Contains(Playing));
        var before = Time(Phone.Run("wait 300"));
        // Opening the calendar stops the stream, so the video line leaves the screen.
        Assert.DoesNotContain("video ArchiveCameraView", Phone.Run("tap CurrentArchiveTimeLabel"));
        var picker = Field<Element>(Field<Element>(Page, "ArchiveDateTimePickerPopup"), "DateTimePicker");
        // Marked days are the visible day buttons drawn in bold; hidden buttons are ignored.
        var marked = Field<Button[]>(picker, "_dayButtons").Where(b => b.IsVisible && b.FontAttributes == FontAttributes.Bold).Select(b => int.Parse(b.Text));
        // Expected marks are the days from today−4 to today that fall in the current month and
        // whose 06:00 has passed. For example, at 05:00 on the 3rd this gives the 1st and 2nd.
        var recorded = Enumerable.Range(-4, 5).Select(d => DateTime.Today.AddDays(d)).Where(d => d.Month == DateTime.Today.Month && d.AddHours(6) < DateTime.Now);
        Assert.Equal(recorded.Select(d => d.Day), marked);
        var screen = OnPhone.Until(Phone, "tap CancelButton", s => s.Contains(Playing));
        // Cancel must resume within a second of where playback stood before the calendar opened.
        Assert.InRange(Time(screen), before, before.AddSeconds(1));
        Assert.Contains(Playing, screen);
        Assert.Contains("video ArchiveCameraView", screen);
    }

    [Fact]
    public void SpeedSheetSetsTheSpeedTheClockRunsAt()
    {
        JumpTo(Yesterday.AddHours(10));
        // The speed sheet lists eight speeds and puts the check by the current one.
        Assert.Contains($"dialog \"{T("ArchivePage_SpeedLabel")}: x1\" [     x0.5] [✓  x1] [     x2] [     x4] [     x8] [     x16] [     x32] [     x64]",
            Phone.Run("tap CurrentArchiveSpeedLabel"));
        Assert.Contains("label CurrentArchiveSpeedLabel \"x4\"", Phone.Run("answer x4"));
        OnPhone.Until(Phone, "tap PlayPauseButton", s => s.Contains(Playing));
        // At x4 the clock must reach 10:00:03.
        OnPhone.Until(Phone, "wait 200", s => Time(s) >= Yesterday.AddHours(10).AddSeconds(3));
        // Pausing here leaves a stopped player for the next test; Get then sets the speed back to
        // x1.
        Phone.Run("tap PlayPauseButton");
    }

    [Fact]
    public void AudioPlaysAtX1UntilMuted()
    {
        // Bytes written to the page's audio track so far, or 0 before the track exists.
        long Written() => Field<Android.Media.AudioTrack?>(Page, "_archiveAudioTrack")?.BytesWritten ?? 0;
        JumpTo(Yesterday.AddHours(10));
        OnPhone.Until(Phone, "tap PlayPauseButton", s => s.Contains(Playing));
        OnPhone.Until(Phone, "wait 200", _ => Written() > 0);
        var written = Written();
        Assert.Contains("label ArchiveAudioIconLabel \"\\uF028\"", Phone.Run("tap ArchiveAudioIconLabel"));
        // Read again after the mute tap, so bytes queued before it don't count against the
        // half-second check.
        written = Written();
        Phone.Run("wait 500");
        Assert.Equal(written, Written());
        Assert.Contains("label ArchiveAudioIconLabel \"\\uF6A9\"", Phone.Run("tap ArchiveAudioIconLabel"));
        OnPhone.Until(Phone, "wait 200", _ => Written() > written);
    }

    [Fact]
    public void FullscreenShowsTheOverlayInLandscapeAndItsControlsWork()
    {
        var at = Yesterday.AddHours(10);
        JumpTo(at);
        var screen = Phone.Run("tap ArchiveFullscreenButton");
        Assert.Equal(DisplayOrientation.Landscape, DeviceDisplay.MainDisplayInfo.Orientation);
        // In fullscreen the page's time label is hidden, and an overlay shows the time, five glyph
        // buttons and the speed text.
        Assert.Contains($"popup: \"{at:dd.MM.yyyy HH:mm:ss}\" [\\uF6A9] [\\uF04A] [\\uF04B] [\\uF04E] \"x1\" [\\uF066]", screen);
        Assert.DoesNotContain("CurrentArchiveTimeLabel", screen);
        // The 30 s step from Settings also applies in the overlay: 10:00:00 becomes 09:59:30.
        Assert.Equal(at.AddSeconds(-30), Time(Phone.Run("tap \\uF04A")));
        OnPhone.Until(Phone, "tap \\uF04B", s => s.Contains("[\\uF04C]"));
        // Tapping the speed text moves it from x1 to x2, and the portrait label still shows x2
        // after fullscreen is left.
        Assert.Contains("\"x2\"", Phone.Run("tap x1"));
        OnPhone.Until(Phone, "wait 200", s => Time(s) > at.AddSeconds(-30));
        Phone.Run("tap \\uF04C");
        screen = Phone.Run("tap \\uF066");
        Assert.Equal(DisplayOrientation.Portrait, DeviceDisplay.MainDisplayInfo.Orientation);
        Assert.DoesNotContain("popup:", screen);
        Assert.Contains("label CurrentArchiveSpeedLabel \"x2\"", screen);
    }

    [Fact]
    public void LeavingTheAppOrOpeningTheFlyoutStopsPlaybackComingBackRestoresIt()
    {
        JumpTo(Yesterday.AddHours(10));
        OnPhone.Until(Phone, "tap PlayPauseButton", s => s.Contains(Playing));
        // Counts the session DELETE lines in the server's output; sending the app to the
        // background must add at least one.
        var stops = vms.Requests.Count(r => r.Contains("DELETE /api/v1/archive/sessions/"));
        Phone.Run("pause");
        Assert.True(vms.Requests.Count(r => r.Contains("DELETE /api/v1/archive/sessions/")) > stops);
        OnPhone.Until(Phone, "resume", s => s.Contains(Playing));
        OnPhone.Until(Phone, "wait 200", s => Regex.IsMatch(s, "video ArchiveCameraView frames [1-9]"));

        // Opening the flyout pauses and drops the video; closing it with back must resume within 2
        // s of the paused time.
        var screen = Phone.Run("menu");
        Assert.Contains(Paused, screen);
        Assert.DoesNotContain("video ArchiveCameraView", screen);
        var time = Time(screen);
        screen = OnPhone.Until(Phone, "back", s => s.Contains(Playing));
        Assert.InRange(Time(screen), time, time.AddSeconds(2));
        OnPhone.Until(Phone, "wait 200", s => Regex.IsMatch(s, "video ArchiveCameraView frames [1-9]"));
    }

    // The flyout let go and pulled open again within the 250 ms before playback comes back.
    [Fact]
    public void FlyoutClosedAndOpenedAgainAtOnceKeepsPlaybackStoppedUntilItClosesForGood()
    {
        JumpTo(Yesterday.AddHours(10));
        Phone.Run("menu");
        var shell = (Shell)Phone.Window.Page!;
        // Both property changes run in one dispatched action, with no delay between them; the 600
        // ms wait is longer than the 250 ms before playback would come back.
        Page.Dispatcher.DispatchAsync(() => { shell.FlyoutIsPresented = false; shell.FlyoutIsPresented = true; }).Wait();
        Assert.DoesNotContain("video ArchiveCameraView", Phone.Run("wait 600"));
        OnPhone.Until(Phone, "back", s => Regex.IsMatch(s, "video ArchiveCameraView frames [1-9]"));
    }

    // Leaving fullscreen locks the screen upright until the phone is held so; a layout still wider than tall when the
    // release looks again only puts it off to the next portrait layout.
    [Fact]
    public void LeavingFullscreenUnlocksTheScreenOnceUprightAfterALateWideLayout()
    {
        JumpTo(Yesterday.AddHours(10));
        Phone.Run("tap ArchiveFullscreenButton");
        // Report feeds the orientation listener an angle: 270 while fullscreen is left, 0
        // afterwards.
        Android.Views.OrientationEventListener.Report(270); // the phone still sideways as fullscreen is left
        Phone.Run("tap \\uF066");
        Android.Views.OrientationEventListener.Report(0); // then upright
        // A layout 800 wide and 400 tall, still wider than tall when the release check runs, may
        // only postpone the unlock.
        Page.Dispatcher.DispatchAsync(() => Page.Layout(new Rect(0, 0, 800, 400))).Wait();
        Thread.Sleep(500);
        Phone.Run("screen"); // laid out upright again
        // The fullscreen button's text ending its line shows the lock has been released.
        OnPhone.Until(Phone, "wait 200", s => s.Contains("button ArchiveFullscreenButton \"\\uF065\"\n")); // released
        Phone.Run("rotate landscape");
        Assert.Equal(DisplayOrientation.Landscape, DeviceDisplay.MainDisplayInfo.Orientation);
        // Once the lock is released, landscape turns the display, and portrait brings back the
        // time label that fullscreen hides.
        OnPhone.Until(Phone, "rotate portrait", s => s.Contains("CurrentArchiveTimeLabel"));
    }

    // The archive opened and left at once, before it read its settings: nothing it sets up for its time on screen stays.
    [Fact]
    public void ArchiveLeftWhileItStillLoadsKeepsNoRefreshTimer()
    {
        // Goes back to the camera page so the tap below builds a new ArchivePage.
        Phone.Run("back");
        ArchivePage? left = null;
        // Only the first ArchivePage that appears is sent Disappearing, through its own
        // dispatcher, so it leaves before its settings load.
        EventHandler<Page> leave = (_, page) =>
        {
            if (page is ArchivePage archive && left == null)
                (left = archive).Dispatcher.Dispatch(archive.SendDisappearing);
        };
        Phone.App.PageAppearing += leave;
        Phone.Run("tap ArchiveLabel");
        Phone.App.PageAppearing -= leave;
        Phone.Run("wait 1000");
        // A second after leaving, the left page must hold no refresh timer.
        Assert.Null(Field<IDispatcherTimer?>(left!, "_archiveSequencesRefreshTimer"));
        // Opens the archive once more so the tests that follow find a working page.
        Phone.Run("back");
        Phone.Run("tap ArchiveLabel");
        JumpTo(Yesterday.AddHours(10)); // the current time has no recording at night
    }

    [Fact]
    public void CurrentFrameIsSavedAndShared()
    {
        var at = Yesterday.AddHours(10);
        JumpTo(at);
        // The actions sheet, opened by its glyph button, offers the frame and export actions.
        Assert.Contains($"dialog \"{T("ArchivePage_ActionsTitle")}\" [{T("ArchivePage_SaveCurrentFrame")}] [{T("ArchivePage_ExportVideo")}]", Phone.Run("tap \\uF141"));
        var shared = Regex.Match(OnPhone.Until(Phone, "answer " + T("ArchivePage_SaveCurrentFrame"), s => s.Contains("shared: ")), "shared: (.+)").Groups[1].Value.Trim();
        // The frame's name is the camera name plus the local time, e.g. yesterday 10:00:00 gives
        // Parking_<yyyyMMdd>_100000.jpg.
        Assert.Equal($"Parking_{at:yyyyMMdd_HHmmss}.jpg", Path.GetFileName(shared));
        // The saved copy is read from the cache folder beside the shared file's parent folder.
        var saved = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(shared))!, "cache", Path.GetFileName(shared)));
        Assert.Equal([0xFF, 0xD8], saved[..2]);
        // The snapshot request carries the time in UTC and a 1920 by 1080 size.
        Assert.Contains(vms.Requests, r => r.Contains($"/archive/snapshot?time={at.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}&width=1920&height=1080"));
    }

    [Fact]
    public void ClipIsExportedWithProgressSharedAndPlaybackComesBackPausedEmptyIntervalIsRefused()
    {
        string Export()
        {
            // Opening export from the actions sheet must stop the stream; the helper then picks 30
            // s and returns the screen after OK.
            Phone.Run("tap \\uF141");
            Assert.DoesNotContain("video ArchiveCameraView", Phone.Run("answer " + T("ArchivePage_ExportVideo")));
            Phone.Run("tap ExportDuration30secLabel");
            return Phone.Run("tap ExportOkLabel");
        }

        // 12:00-12:10 is a gap: a time in it snaps to 12:00, and the 30 s from there hold no recording.
        JumpTo(Yesterday.AddHours(12).AddMinutes(3));
        // The server refuses the empty interval, and the page shows the start error in an alert
        // titled with the archive label.
        Assert.Contains($"dialog \"{T("CameraPage_BottomArchiveLabel")}\" \"{T("Common_ArchiveExportStartError")}\"", Export());
        Phone.Run("answer " + T("Common_Ok"));

        var at = Yesterday.AddHours(10);
        JumpTo(at);
        var screen = Export();
        var progress = new List<string>();
        // Polls every 500 ms, up to 20 times (about 10 s), keeping each progress label text until
        // a shared line appears.
        for (var i = 0; i < 20 && !screen.Contains("shared: "); i++, screen = Phone.Run("wait 500"))
            progress.Add(Regex.Match(screen, "label ArchiveNoDataLabel \"(.*)\"").Groups[1].Value);
        // At least one sample must show 1 to 99 percent, proving progress was shown between start
        // and finish.
        Assert.Contains(progress, p => Regex.IsMatch(p, $"^{Regex.Escape(T("Common_ArchiveExport"))}\\.\\.\\. [1-9]\\d?%$"));
        var shared = Regex.Match(screen, "shared: (.+)").Groups[1].Value.Trim();
        // The clip's name holds the start date and time, then the end time, e.g. 10:00:00 plus 30
        // s gives Parking_<yyyyMMdd>_100000_100030.mp4.
        Assert.Equal($"Parking_{at:yyyyMMdd_HHmmss}_{at.AddSeconds(30):HHmmss}.mp4", Path.GetFileName(shared));
        Assert.True(new FileInfo(shared).Length > 1000);
        Assert.Contains(Paused, screen);
        OnPhone.Until(Phone, "wait 200", s => Regex.IsMatch(s, "video ArchiveCameraView frames [1-9]"));
    }
}

// The MJPEG camera's archive: open, refresh, and export refused.
[Collection(VmsCollection.Name)]
public class ArchiveMjpegJobTests(RunningVms vms, ArchivePhone device) : IClassFixture<ArchivePhone>
{
    /// <summary>
    /// No extra commands, so this phone keeps the settings it starts with.
    /// </summary>
    private readonly Phone Phone = device.Get(vms, "Entrance");

    [Fact]
    public void OpenShowsTodaysRecordingsAndAPausedFrameBeforeTheirEnd()
    {
        var screen = Phone.Run("screen");
        // Entrance frames are 320 by 240, and at least one is drawn while paused.
        Assert.Matches(@"video ArchiveCameraView frames [1-9]\d* 320x240\n", screen);
        Assert.Contains(ArchiveJobTests.Paused, screen);
        // Reads the sequences the timeline holds through two private fields.
        var shown = ArchiveJobTests.Field<List<ArchiveSequence>>(ArchiveJobTests.Field<ArchiveTimelineView>(Phone.CurrentPage!, "Timeline"), "_sequences");
        var last = shown.Max(s => s.RecordEnd);
        Assert.Contains(shown, s => s.RecordEnd > DateTime.Today);
        Assert.True(last <= DateTime.Now);
        // Opening places playback within the 15 s before the last recording's end.
        Assert.InRange(ArchiveJobTests.Time(screen), last.AddSeconds(-15), last);
    }

    [Fact]
    public void RecordingsAreAskedAgainOnTheRefreshTimer()
    {
        var page = Phone.CurrentPage!;
        // Today's sequence query as the page sends it: local midnight to the next midnight, both
        // in UTC.
        var day = $"/archive/sequences?from={DateTime.Today.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}&to={DateTime.Today.AddDays(1).ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}";
        var asked = vms.Requests.Count(r => r.Contains(day));
        var end = ArchiveJobTests.Field<List<ArchiveSequence>>(page, "_archiveSequences").Max(s => s.RecordEnd);
        // The page's 30 s timer, run at a shorter interval.
        var timer = ArchiveJobTests.Field<IDispatcherTimer>(page, "_archiveSequencesRefreshTimer");
        Assert.Equal(TimeSpan.FromSeconds(30), timer.Interval);
        // The timer is stopped and restarted around the interval change, and the 30 s value is put
        // back at the end for the class's other tests.
        timer.Stop();
        timer.Interval = TimeSpan.FromMilliseconds(300);
        timer.Start();
        OnPhone.Until(Phone, "wait 200", _ => vms.Requests.Count(r => r.Contains(day)) > asked);
        // A refresh must never move the last known end backwards.
        Assert.True(ArchiveJobTests.Field<List<ArchiveSequence>>(page, "_archiveSequences").Max(s => s.RecordEnd) >= end);
        timer.Stop();
        timer.Interval = TimeSpan.FromSeconds(30);
        timer.Start();
    }

    [Fact]
    public void ExportGetsTheExportLimitedAlert()
    {
        // Export of the MJPEG stream is refused with the limited-export alert.
        Phone.Run("tap \\uF141");
        Assert.Contains($"dialog \"{ArchiveJobTests.T("CameraPage_BottomArchiveLabel")}\" \"{ArchiveJobTests.T("Common_ArchiveExportLimited")}\"",
            Phone.Run("answer " + ArchiveJobTests.T("ArchivePage_ExportVideo")));
    }
}
