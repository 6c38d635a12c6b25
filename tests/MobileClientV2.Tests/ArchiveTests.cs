/*
 * Exercises ArchivePage's private logic directly by reflection (Call, Get, Set), without a running
 * app. Each test starts a FakeVms HttpListener that serves recordings and export jobs, builds a
 * page with NewPage, calls its loading, seeking, playback and export methods, and checks its
 * fields and the requests the fake logged. The static constructor prepares one database, service
 * provider and Application for the class. NewPage makes that Application current only while the
 * page is built, and clears the recorded alerts and shares. Alerts arrive through a keyed
 * DisplayAlert delegate and shares through ShareRecorder, both into static lists the tests assert
 * on.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using MobileClientV2.Controls;
using MobileClientV2.Graphics.Common;
using MobileClientV2.Interfaces;
using MobileClientV2.Models;
using MobileClientV2.Models.CSPE;
using MobileClientV2.Platforms.Android;
using MobileClientV2.Services;
using MobileClientV2.Views;

namespace MobileClientV2.Tests;

// ArchivePage's rules run through its own code against a VMS fake on 127.0.0.1; the page sits in a window whose
// alerts and shares the tests record, with the main thread run inline.
public class ArchiveTests
{
    private static readonly IServiceProvider Services;
    private static readonly ServerHttpClientFactory Factory;
    private static readonly Application App;
    private static readonly List<string> Alerts = new();
    private static readonly List<string> Shared = new();
    /// <summary>
    /// The one camera every page shows; its name starts the export and frame file names.
    /// </summary>
    private static readonly Camera Gate = new() { CameraID = Guid.NewGuid(), Name = "Gate" };
    /// <summary>
    /// Five days back: a whole past day, so results don't depend on the current hour.
    /// </summary>
    private static readonly DateTime Day = DateTime.Today.AddDays(-5);

    static ArchiveTests()
    {
        // Only the Settings table is created, instead of running migrations, before
        // ConfigurationService reads it.
        var folder = TestFileSystem.UseNewFolder();
        using (var db = new SQLite.SQLiteConnection(Path.Combine(folder, "Configuration.db")))
            db.CreateTable<Settings>();
        var config = new ConfigurationService();
        Factory = new ServerHttpClientFactory(config);
        Services = new ServiceCollection()
            .AddSingleton(config)
            .AddSingleton(new HttpApiService(Factory))
            .AddSingleton<IScreenAwakeService>(new ScreenAwakeService(config))
            .AddSingleton<IArchiveOverlayMenuService, ArchiveOverlayMenuService>()
            .AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert", (_, _) =>
                (_, alert) => { lock (Alerts) Alerts.Add(alert.Message); return Task.FromResult(false); })
            .BuildServiceProvider();
        // Application.Current is this class's app only while a page is made, so other classes keep theirs.
        var current = Application.Current;
        // The TestHandler gives App a MauiContext over Services.
        App = new Application { Handler = new TestHandler<Application>() };
        Application.Current = current;
    }

    [Fact]
    public async Task SequencesAreLoadedOncePerMonthAndDayWithoutDuplicates()
    {
        // The 10th of last month, so all three recordings, one of them crossing midnight, fall in
        // one past month.
        var day = DateTime.Today.AddMonths(-1);
        day = new DateTime(day.Year, day.Month, 10);
        using var vms = new FakeVms((day.AddHours(10), day.AddHours(11)), (day.AddHours(23.5), day.AddHours(24.5)),
            (day.AddHours(32), day.AddHours(33)));
        var page = NewPage(vms);
        var month = new DateTime(day.Year, day.Month, 1);

        // Two concurrent month loads, the second asked with the 4th, must both return the 10th and
        // the 11th; the 11th counts because of the recording that crosses midnight.
        var loads = await Task.WhenAll(Call<Task<IReadOnlyCollection<DateTime>>>(page, "LoadArchiveCalendarMonthAsync", month, CancellationToken.None),
            Call<Task<IReadOnlyCollection<DateTime>>>(page, "LoadArchiveCalendarMonthAsync", month.AddDays(3), CancellationToken.None));
        // The 11th gets the recording begun at 23:30 on the 10th and the one at 08:00.
        var nextDay = await Call<Task<List<ArchiveSequence>>>(page, "EnsureArchiveDayLoadedAsync", day.AddDays(1), false);

        Assert.Equal(new[] { day, day.AddDays(1) }, loads[0]);
        Assert.Equal(loads[0], loads[1]);
        Assert.Equal(new[] { day.AddHours(23.5), day.AddHours(32) }, nextDay.Select(s => s.RecordStart));
        // Three distinct cached recordings from a single sequences GET: the concurrent month loads
        // share one request, and the day load is served from the cache.
        Assert.Equal(3, Call<List<ArchiveSequence>>(page, "GetCachedArchiveSequencesSnapshot").Count);
        Assert.Single(vms.Seen("GET", "/sequences"));

        // The calendar marks the month's days from the cache; a forced day reload asks again and updates the month.
        var popup = Get<ArchiveDateTimePickerPopup>(page, "ArchiveDateTimePickerPopup");
        // Not awaited yet: the task completes when OK is pressed below.
        var shown = popup.ShowForArchiveAsync(day.AddHours(10.5));
        await Until(() => DayButton(popup, 11).FontAttributes == FontAttributes.Bold);
        // The 12th has no recording, so it is not bold.
        Assert.Equal(FontAttributes.None, DayButton(popup, 12).FontAttributes);
        vms.Recordings.Add((day.AddHours(36), day.AddHours(37)));
        // true forces a reload, so a second GET brings the new recording at 36 h, 12:00 on the
        // 11th, into the cache as its fourth entry.
        await Call<Task<List<ArchiveSequence>>>(page, "EnsureArchiveDayLoadedAsync", day.AddDays(1), true);
        Assert.Equal(2, vms.Seen("GET", "/sequences").Count);
        Assert.Equal(4, Call<List<ArchiveSequence>>(page, "GetCachedArchiveSequencesSnapshot").Count);
        DayButton(popup, 11).SendClicked();
        popup.FindByName<CustomDateTimePicker>("DateTimePicker").GetVisualTreeDescendants().OfType<Entry>().Single().Text = "08:15";
        popup.FindByName<Button>("OkButton").SendClicked();
        // The 11th at 08:15 is 32.25 h after the 10th's midnight.
        Assert.Equal(day.AddHours(32.25), await shown);
    }

    [Fact]
    public async Task OpeningAndSeekingSnapToRecordings()
    {
        // Recordings 10:00–11:00 and 11:20–12:00 leave a 20-minute gap.
        using var vms = new FakeVms((Day.AddHours(10), Day.AddHours(11)), (Day.AddHours(11) + TimeSpan.FromMinutes(20), Day.AddHours(12)));
        var page = NewPage(vms);

        // A past day opens 5 s before the end of its last recording; a chosen time in a gap goes to the nearest edge.
        await Call<Task>(page, "ChangeDateAsync", Day, null, Enums.ArchiveDateNavigationDirection.None, false);
        // With no time given, playback starts at 11:59:55, 5 s before the last end.
        Assert.Equal(Day.AddHours(12).AddSeconds(-5), PlaybackTime(page));
        // 11:02 lies in the gap, 2 minutes after 11:00 and 18 before 11:20, so it snaps to 11:00.
        await Call<Task>(page, "ChangeDateAsync", Day, Day.AddHours(11).AddMinutes(2), Enums.ArchiveDateNavigationDirection.None, false);
        Assert.Equal(Day.AddHours(11), PlaybackTime(page));

        await Call<Task>(page, "SeekArchiveAsync", -30);
        Assert.Equal(Day.AddHours(11).AddSeconds(-30), PlaybackTime(page));
        // From 10:59:30, +60 s gives 11:00:30, in the gap and nearer 11:00; from there, +660 s
        // gives 11:11, nearer 11:20.
        await Call<Task>(page, "SeekArchiveAsync", 60);
        Assert.Equal(Day.AddHours(11), PlaybackTime(page));
        await Call<Task>(page, "SeekArchiveAsync", 660);
        Assert.Equal(Day.AddHours(11).AddMinutes(20), PlaybackTime(page));
        Assert.Equal(FormatTime(Day.AddHours(11).AddMinutes(20)), Get<Label>(page, "CurrentArchiveTimeLabel").Text);
        // The last session opened starts at the new time in UTC.
        Assert.Contains(Wire(Day.AddHours(11).AddMinutes(20)), vms.Seen("POST", "/archive/sessions").Last());
    }

    [Fact]
    public async Task PlaybackGoesOnAtTheNextRecordingAcrossGapsAndDays()
    {
        // The next recording starts 56 h after Day's midnight, at 08:00 two days later.
        using var vms = new FakeVms((Day.AddHours(10), Day.AddHours(11)), (Day.AddHours(56), Day.AddHours(57)));
        var page = NewPage(vms);
        await Call<Task>(page, "ChangeDateAsync", Day, Day.AddHours(11).AddMinutes(2), Enums.ArchiveDateNavigationDirection.None, false);

        // A time in the gap snaps to the recording's end; played from there, the clock goes on at the next recording,
        // two days later.
        Play(page, Day.AddHours(11), 1, TimeSpan.FromSeconds(1));
        Call<object>(page, "OnArchivePlaybackTimerTick", null, EventArgs.Empty);

        await Until(() => PlaybackTime(page) == Day.AddHours(56));
        await Until(() => vms.Seen("POST", "/archive/sessions").Any(body => body.Contains(Wire(Day.AddHours(56)))));
    }

    [Fact]
    public async Task LocalClockRunsAtEachSpeed()
    {
        using var vms = new FakeVms((Day.AddHours(10), Day.AddHours(20)));
        var page = NewPage(vms);
        await Call<Task>(page, "ChangeDateAsync", Day, Day.AddHours(10), Enums.ArchiveDateNavigationDirection.None, false);
        foreach (var speed in new[] { 0.5, 1, 2, 4, 8, 16, 32, 64 })
        {
            // Each speed is faked as started 10 s ago from 10:00, so a tick gives 10:00 plus 10 ×
            // speed seconds (x8 gives 10:01:20); the range allows for time passing during the
            // tick, scaled by speed.
            Play(page, Day.AddHours(10), speed, TimeSpan.FromSeconds(10));
            Call<object>(page, "OnArchivePlaybackTimerTick", null, EventArgs.Empty);

            var expected = Day.AddHours(10).AddSeconds(10 * speed);
            Assert.InRange(PlaybackTime(page), expected, expected.AddSeconds(speed));
            Assert.Equal(FormatTime(PlaybackTime(page)), Get<Label>(page, "CurrentArchiveTimeLabel").Text);
            // The label and the timeline must follow the same field value.
            Assert.Equal(PlaybackTime(page), Get<ArchiveTimelineView>(page, "Timeline").CurrentTime);
        }
    }

    [Fact]
    public void CameraViewGetsTheSurfaceAndItsFramesAreDrawn()
    {
        var view = new ArchiveCameraView();
        Android.Views.Surface? surface = null;
        view.SurfaceReady += ready => surface = ready;
        var handler = new ArchiveCameraViewHandler();
        handler.SetMauiContext(new MauiContext(Services));
        view.Handler = handler;
        // The surface is reported only once the platform view is attached to a window, not when
        // the handler is set.
        Assert.Null(surface);

        handler.PlatformView.OnAttachedToWindow();
        view.UpdateFrame(Android.Graphics.BitmapFactory.DecodeByteArray([0xFF, 0xD8, 0xFF, 0xC0, 0, 17, 8, 1, 104, 2, 128, 3], 0, 12)!);
        view.SetFillMode(true);
        handler.RedrawLastFrame();
        // The test expects three rendered frames at 640 by 360 after a frame, fill mode and a
        // redraw.
        Assert.Equal((3, 640, 360), (surface!.FramesRendered, surface.FrameWidth, surface.FrameHeight));
        view.ClearFrame();
        // After ClearFrame, a redraw must not add a rendered frame.
        handler.RedrawLastFrame();
        Assert.Equal(3, surface.FramesRendered);
    }

    [Fact]
    public async Task ExportIsRefusedForMjpegLongIntervalsAndIntervalsWithoutRecordings()
    {
        using var vms = new FakeVms((Day.AddHours(10), Day.AddHours(11)));
        var page = NewPage(vms);
        var popup = Get<ArchiveExportPopup>(page, "ArchiveExportPopup");

        // Three refusals in order: MJPEG before the popup shows, a 10.5-minute duration set by
        // reflection, and 12:00, after the only recording, which the fake answers with 400.
        await StartExport(page, "mjpeg", Day.AddHours(10));
        Assert.False(popup.IsVisible);
        await StartExport(page, "h264", Day.AddHours(10));
        typeof(ArchiveExportPopup).GetProperty("Duration")!.SetValue(popup, TimeSpan.FromMinutes(10.5));
        popup.FindByName<Button>("ExportOkLabel").SendClicked();
        await StartExport(page, "h265", Day.AddHours(12));
        popup.FindByName<Button>("ExportOkLabel").SendClicked();

        await Until(() => Alerts.Count == 3);
        Assert.Equal(new[] { "Common_ArchiveExportLimited", "Common_ArchiveMaxIntervalError", "Common_ArchiveExportStartError" },
            Alerts.Select(Key));
        // Only the 12:00 attempt reached the server; the page refused the other two itself.
        Assert.Single(vms.Seen("POST", "/archive/exports"));
    }

    [Fact]
    public async Task ExportAndFrameAreSavedUnderTheirNamesAndShared()
    {
        // With SUCCESS, the first status poll already reports the job as done.
        using var vms = new FakeVms((Day.AddHours(10), Day.AddHours(11))) { ExportStatus = "SUCCESS" };
        var page = NewPage(vms);
        var start = Day.AddHours(10).AddSeconds(5);

        await StartExport(page, "h264", start);
        var popup = Get<ArchiveExportPopup>(page, "ArchiveExportPopup");
        popup.FindByName<Button>("ExportDuration10minLabel").SendClicked();
        popup.FindByName<Button>("ExportOkLabel").SendClicked();
        // Allows 10 s to poll the export and download the file.
        await Until(() => Shared.Count == 1, 10000);
        await Call<Task>(page, "SaveCurrentArchiveFrameAsync");

        var stamp = start.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // A start of 10:00:05 plus 10 minutes gives Gate_<date>_100005_101005.mp4, and the frame
        // at that time gives Gate_<date>_100005.jpg.
        Assert.Equal(new[] { $"Gate_{stamp}_100005_101005.mp4", $"Gate_{stamp}_100005.jpg" }, Shared.Select(Path.GetFileName));
        Assert.Equal(vms.Clip, File.ReadAllBytes(Shared[0]));
        // Key turns the localized label back into key text before it is compared.
        Assert.Equal("Common_ArchiveExport... 100%", Key(Get<Label>(page, "ArchiveNoDataLabel").Text));
        Assert.Contains(Wire(start.AddMinutes(10)), vms.Seen("POST", "/archive/exports").Single());
        Assert.Empty(Alerts);
    }

    [Fact]
    public async Task ExportStatusIsReadInAnyCase()
    {
        using var vms = new FakeVms();
        var api = Services.GetRequiredService<HttpApiService>();
        // Each status, in any letter case, must set exactly one flag, except Paused, which sets
        // none.
        foreach (var (status, flags) in new[] { ("success", "S"), ("ERROR", "E"), ("Canceled", "C"), ("exPorting", "X"), ("Paused", "") })
        {
            vms.ExportStatus = status;
            var answer = await api.GetArchiveExportStatusAsync(vms.Server, "e1");
            Assert.Equal(flags, (answer!.IsSuccess ? "S" : "") + (answer.IsError ? "E" : "") + (answer.IsCanceled ? "C" : "") + (answer.IsExporting ? "X" : ""));
            Assert.Equal((100, ""), (answer.Percent, answer.Error));
        }
    }

    private static async Task StartExport(ArchivePage page, string format, DateTime time)
    {
        // Sets the format and position directly, in place of opening a stream.
        Set(page, "_currentArchiveFormat", format);
        Set(page, "_archivePlaybackTime", time);
        await Call<Task>(page, "ExportArchiveAsync");
    }

    private static void Play(ArchivePage page, DateTime from, double speed, TimeSpan ago)
    {
        // Per the speed test, the tick computes the clock as base time plus the time since start
        // multiplied by speed.
        Set(page, "_isPlaying", true);
        Set(page, "_playbackBaseTime", from);
        Set(page, "_playbackSpeed", speed);
        Set(page, "_playbackStartedAt", DateTime.Now - ago);
    }

    private static ArchivePage NewPage(FakeVms vms)
    {
        // The page is built while App is current, and the previous Application is restored
        // afterwards, so other classes keep theirs.
        var current = Application.Current;
        Application.Current = App;
        // Internal hooks make every thread count as the main thread and record shares.
        Internal(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => true), (Action<Action>)(action => action()));
        Internal(typeof(Share), "SetDefault", new ShareRecorder());
        lock (Alerts) Alerts.Clear();
        Shared.Clear();
        var page = new ArchivePage(vms.Server, Gate, Factory);
        Application.Current = current;
        // A handled Window and a PageHandler give the page its window and services; _pageAppeared
        // is set without running any Appearing code.
        new Window(page).Handler = new TestHandler<Window>();
        page.Handler = new PageHandler();
        Set(page, "_pageAppeared", true);
        return page;
    }

    /// <summary>
    /// Only visible buttons match, since the picker may also hold hidden day buttons.
    /// </summary>
    private static Button DayButton(ArchiveDateTimePickerPopup popup, int day) =>
        popup.FindByName<CustomDateTimePicker>("DateTimePicker").GetVisualTreeDescendants().OfType<Button>()
            .First(button => button.IsVisible && button.Text == day.ToString());

    // Resource texts are in the neutral culture; alerts and labels are matched back to their keys.
    private static string Key(string text) =>
        new[] { "Common_ArchiveExportLimited", "Common_ArchiveMaxIntervalError", "Common_ArchiveExportStartError", "Common_ArchiveExport" }
            .Aggregate(text, (result, key) => result.Replace(Localizer.GetString(key), key));

    private static DateTime PlaybackTime(ArchivePage page) => Get<DateTime>(page, "_archivePlaybackTime");
    private static string FormatTime(DateTime time) => time.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
    /// <summary>
    /// The page's wire format: UTC with no offset suffix.
    /// </summary>
    private static string Wire(DateTime local) => local.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Polls every 20 ms and fails with an assertion after timeoutMs, 5 s by default.
    /// </summary>
    private static async Task Until(Func<bool> condition, int timeoutMs = 5000)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < timeoutMs, "timed out");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Finds an ArchivePage method by name and parameter count, so two overloads with the same
    /// count make Single throw; async methods return their Task for the caller to await.
    /// </summary>
    private static T Call<T>(object target, string name, params object?[] args) =>
        (T)typeof(ArchivePage).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
            .Single(method => method.Name == name && method.GetParameters().Length == args.Length).Invoke(target, args)!;

    private static T Get<T>(object target, string field) =>
        (T)typeof(ArchivePage).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    private static void Set(object target, string field, object value) =>
        typeof(ArchivePage).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(target, value);

    private static void Internal(Type type, string method, params object[] args) =>
        type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    private sealed class TestHandler<T> : ElementHandler<T, object> where T : class, IElement
    {
        /// <summary>
        /// Each handler carries a MauiContext over Services, where the page resolves its services
        /// and the alert delegate.
        /// </summary>
        public TestHandler() : base(new PropertyMapper<T, TestHandler<T>>()) => SetMauiContext(new MauiContext(ArchiveTests.Services));
        protected override object CreatePlatformElement() => new();
    }

    private sealed class PageHandler : ViewHandler<ContentPage, object>
    {
        public PageHandler() : base(new PropertyMapper<ContentPage, PageHandler>()) => SetMauiContext(new MauiContext(ArchiveTests.Services));
        protected override object CreatePlatformView() => new();
    }

    private sealed class ShareRecorder : IShare
    {
        public Task RequestAsync(ShareTextRequest request) => Task.CompletedTask;
        public Task RequestAsync(ShareMultipleFilesRequest request) => Task.CompletedTask;
        public Task RequestAsync(ShareFileRequest request)
        {
            Shared.Add(request.File!.FullPath);
            return Task.CompletedTask;
        }
    }

    // Recordings (local times), archive sessions that find nothing to stream, snapshots and one export job.
    private sealed class FakeVms : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Method, path, and body plus query of each request; locked because the listener loop
        /// writes it while tests read it.
        /// </summary>
        private readonly List<(string Method, string Path, string Detail)> _seen = new();

        public FakeVms(params (DateTime Start, DateTime End)[] recordings)
        {
            Recordings = recordings.ToList();
            // The OS picks a free port, which is released for HttpListener to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Server = new Server { IP = "127.0.0.1", Port = ((IPEndPoint)probe.LocalEndpoint).Port, Protocol = "http", Username = "admin", Password = "admin123" };
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{Server.Port}/");
            _listener.Start();
            // Serves one request at a time in a background loop until Close ends the listener.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    var request = context.Request;
                    var body = await new StreamReader(request.InputStream).ReadToEndAsync();
                    lock (_seen) _seen.Add((request.HttpMethod, request.Url!.AbsolutePath, body + request.Url.Query));
                    var (status, answer) = Answer(request, body);
                    context.Response.StatusCode = status;
                    await context.Response.OutputStream.WriteAsync(answer);
                    context.Response.Close();
                }
            });
        }

        public List<(DateTime Start, DateTime End)> Recordings { get; }
        public string ExportStatus { get; set; } = "Exporting";
        public byte[] Clip { get; } = Encoding.ASCII.GetBytes("clip");
        public Server Server { get; }

        public List<string> Seen(string method, string pathEnd)
        {
            lock (_seen)
                return _seen.Where(r => r.Method == method && r.Path.EndsWith(pathEnd)).Select(r => r.Detail).ToList();
        }

        private (int, byte[]) Answer(HttpListenerRequest request, string body)
        {
            var path = request.Url!.AbsolutePath;
            var query = request.QueryString;
            // Recordings that overlap the from–to window, returned as UTC times.
            if (path.EndsWith("/sequences"))
                return Json(Within(Utc(query["from"]!), Utc(query["to"]!)).Select(r => new
                {
                    recordStart = r.Start.ToUniversalTime(), recordEnd = r.End.ToUniversalTime(), diskID = Guid.Empty, reason = "", isFinished = true
                }));
            if (path.EndsWith("/archive/snapshot"))
                return Within(Utc(query["time"]!), Utc(query["time"]!).AddTicks(1)).Any() ? (200, [0xFF, 0xD8, 0xFF, 0xD9]) : (404, []);
            if (path.EndsWith("/archive/exports") && request.HttpMethod == "POST")
            {
                var interval = JsonDocument.Parse(body).RootElement;
                // An export is accepted only when its interval overlaps a recording.
                return Within(interval.GetProperty("start").GetDateTime(), interval.GetProperty("end").GetDateTime()).Any()
                    ? Json(new { exportId = "e1" }) : (400, []);
            }
            if (path.EndsWith("/exports/e1"))
                return Json(new { status = ExportStatus, percent = 100, error = "" });
            if (path.EndsWith("/exports/e1/file"))
                return (200, Clip);
            // DELETE succeeds; any other unmatched request, including session POSTs, gets 404.
            return (request.HttpMethod == "DELETE" ? 200 : 404, []);
        }

        /// <summary>
        /// The ends are open: a recording from 10:00 to 11:00 does not overlap a window from 11:00
        /// to 11:30.
        /// </summary>
        private IEnumerable<(DateTime Start, DateTime End)> Within(DateTime fromUtc, DateTime toUtc) =>
            Recordings.Where(r => r.End.ToUniversalTime() > fromUtc && r.Start.ToUniversalTime() < toUtc);

        /// <summary>
        /// Query times are read as UTC whether or not they end in Z.
        /// </summary>
        private static DateTime Utc(string text) =>
            DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

        private static (int, byte[]) Json(object value) => (200, JsonSerializer.SerializeToUtf8Bytes(value));

        public void Dispose() => _listener.Close();
    }
}
