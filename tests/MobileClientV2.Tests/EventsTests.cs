/*
 * Drives EventsViewModel, the camera and event-type popups and EventsPage against a real HTTP
 * server that VmsStandIn starts, so searches, paging and frame loading all go over loopback. Each
 * test first points MainThread and the dispatcher at the test thread, migrates a database in a new
 * folder, registers the server and builds the view model over HttpApiService. Expected results
 * come from calling SearchEventsAsync directly with the bounds the view model chose, then
 * comparing event IDs in order. WaitUntil polls for effects that land asynchronously, such as
 * frames arriving or popups opening.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using MobileClientV2.Controls;
using MobileClientV2.Enums;
using MobileClientV2.Extensions;
using MobileClientV2.Graphics.Common;
using MobileClientV2.Models;
using MobileClientV2.Models.CSPE;
using MobileClientV2.Services;
using MobileClientV2.ViewModels;
using MobileClientV2.Views;

namespace MobileClientV2.Tests;

// Event search rules through EventsViewModel and the selection pages, against the VMS stand-in.
public class EventsTests : IClassFixture<VmsStandIn>
{
    /// <summary>
    /// xUnit creates a new instance for every test, so these fields are rebuilt each time; only the
    /// VmsStandIn fixture is shared across the class.
    /// </summary>
    private readonly ConfigurationService _config;
    private readonly HttpApiService _api;
    private readonly Server _server;
    private readonly EventsViewModel _vm;

    /// <summary>
    /// vms is the class fixture: its server process starts once, and every test reuses its Port.
    /// </summary>
    public EventsTests(VmsStandIn vms)
    {
        // What the device installs: a main thread (the test's own) and the colours App.xaml brings.
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [(Func<bool>)(() => true), (Action<Action>)(action => action())]);
        // InlineDispatcher runs dispatched work at once on the calling thread, so view-model
        // updates have landed by the next assertion.
        DispatcherProvider.SetCurrent(new InlineDispatcher());
        // ??= keeps an Application left by an earlier test in the same process instead of
        // replacing it.
        Application.Current ??= new Application();
        Application.Current.Resources["PrimaryStatusBar"] = Colors.Black;

        // A fresh folder per test means the migrated database holds no servers or settings from
        // earlier tests.
        TestFileSystem.UseNewFolder();
        new DatabaseMigrationService().MigrateAsync().GetAwaiter().GetResult();
        _config = new ConfigurationService();
        // The same Server object is later passed straight to the API, so the expected results
        // query the same endpoint as the view model.
        _server = new Server { Name = "Office", IP = "127.0.0.1", Port = vms.Port, Protocol = "http", Username = "admin", Password = "admin123" };
        _config.AddServerAsync(_server).GetAwaiter().GetResult();
        _api = new HttpApiService(new ServerHttpClientFactory(_config));
        _vm = new EventsViewModel(new StatusBarService(), _api, new ServerMonitorService(), _config);
    }

    [Fact]
    public void QuickIntervalsGiveTheirBoundsAndCloseTheList()
    {
        // now is read before picking so relative bounds can be checked within a window; for
        // example, the 2-hour end must fall within 5 seconds after it.
        var now = DateTime.Now;
        Assert.Equal(12, _vm.IntervalOptions.Count);
        (DateTime, DateTime) Pick(string key)
        {
            // The list is reopened before every pick because each pick must close it, which the
            // next asserts check.
            _vm.IsIntervalListVisible = true;
            _vm.SelectQuickIntervalCommand.Execute(Localizer.GetString(key));
            Assert.Equal(Localizer.GetString(key), _vm.SelectedIntervalText);
            Assert.False(_vm.IsIntervalListVisible);
            return (_vm.SelectedDateTimeFrom, _vm.SelectedDateTimeTo);
        }

        var (from, to) = Pick("EventsViewModel_Interval2hours");
        Assert.Equal(TimeSpan.FromHours(2), to - from);
        Assert.InRange(to, now, now.AddSeconds(5));
        // Today runs from midnight to one second before the next midnight, that is 00:00:00 to
        // 23:59:59 of the same day.
        Assert.Equal((now.Date, now.Date.AddDays(1).AddSeconds(-1)), Pick("EventsViewModel_IntervalToday"));
        Assert.Equal((now.Date.AddDays(-1), now.Date.AddSeconds(-1)), Pick("EventsViewModel_IntervalYesterday"));
        (from, to) = Pick("EventsViewModel_IntervalThisWeek");
        // This week starts on a Monday, spans seven days less one second and must contain now.
        Assert.Equal((DayOfWeek.Monday, from.AddDays(7).AddSeconds(-1)), (from.DayOfWeek, to));
        Assert.InRange(now, from, to);
        var month = new DateTime(now.Year, now.Month, 1);
        Assert.Equal((month, month.AddMonths(1).AddSeconds(-1)), Pick("EventsViewModel_IntervalThisMonth"));

        // Clearing must leave no interval marked as selected, whatever was picked last.
        _vm.ClearQuickIntervalSelection();
        Assert.False(_vm.HasSelectedInterval);
    }

    [Fact]
    public async Task SearchShowsPagesOf50AndFetchesFramesOnlyForEventsWithOne()
    {
        // A whole-day window gives the server more than 100 events, enough for at least three
        // pages.
        _vm.SelectQuickIntervalCommand.Execute(Localizer.GetString("EventsViewModel_IntervalDay"));
        await _vm.EnsureServersLoadedAsync();
        await _vm.LoadEventsCommand.ExecuteAsync(null);
        // The unfiltered search with the view model's own bounds serves as the reference list.
        var all = await _api.SearchEventsAsync(_server, [], _vm.SelectedDateTimeFrom, _vm.SelectedDateTimeTo, true, CancellationToken.None);

        Assert.True(all.Count > 100);
        // The first page must be exactly the first 50 events, in the server's order.
        Assert.Equal(all.Take(50).Select(x => x.ID), _vm.Events.Select(x => x.ID));
        Assert.False(_vm.IsFiltersVisible || _vm.IsHeaderExpanded);

        // At most 20 frames a page, and only for events that have one.
        var framed = _vm.Events.Where(x => x.IsFrameAttached).Take(20).ToList();
        // After the 20 frames arrive, the extra wait gives any further fetches time to show before
        // the test checks that none were made.
        await WaitUntil(() => framed.All(x => x.HasFrameSource));
        await Task.Delay(300);
        // Unframed events must be present; otherwise the Null check below would prove nothing
        // about skipping them.
        Assert.Contains(_vm.Events, x => !x.IsFrameAttached);
        Assert.All(_vm.Events.Except(framed), x => Assert.Null(x.FrameSource));

        // Each load-more adds 50 until a last, shorter page; with 130 events the count goes 50,
        // 100, 130.
        while (_vm.Events.Count < all.Count)
        {
            var shown = _vm.Events.Count;
            await _vm.LoadMoreEventsCommand.ExecuteAsync(null);
            Assert.Equal(Math.Min(shown + 50, all.Count), _vm.Events.Count);
        }
        // One more call once everything is shown must add nothing and keep the order.
        await _vm.LoadMoreEventsCommand.ExecuteAsync(null);
        Assert.Equal(all.Select(x => x.ID), _vm.Events.Select(x => x.ID));
    }

    [Fact]
    public async Task TypeFilterKeepsOnlyTheChosenTypesAndCameraPageSearchesItsCamera()
    {
        _vm.SelectQuickIntervalCommand.Execute(Localizer.GetString("EventsViewModel_IntervalDay"));
        await _vm.EnsureServersLoadedAsync();
        // Only Type is filled in; the filter is keyed on the type alone.
        _vm.SelectedEventTypes.Add(new Event { Type = CameraEventType.LPR });
        _vm.SelectedEventTypes.Add(new Event { Type = CameraEventType.CameraConnectionLost });
        _vm.IsEventTypeSelectionEnabled = true;
        await _vm.LoadEventsCommand.ExecuteAsync(null);
        var all = await _api.SearchEventsAsync(_server, [], _vm.SelectedDateTimeFrom, _vm.SelectedDateTimeTo, true, CancellationToken.None);

        // Motion events exist unfiltered, so a non-empty filtered list shows they were removed
        // rather than never present.
        Assert.Contains(all, x => x.Type == CameraEventType.Motion);
        Assert.NotEmpty(_vm.Events);
        Assert.Equal(all.Where(x => x.Type is CameraEventType.LPR or CameraEventType.CameraConnectionLost).Take(50).Select(x => x.ID),
            _vm.Events.Select(x => x.ID));
        Assert.Equal(Localizer.GetString("Common_SelectedEvents") + ": 2", _vm.SelectedEventTypesCountText);

        var camera = (await _api.GetCamerasAsync(_server)).First(x => x.Name == "Entrance");
        // The type filter is switched off before the camera search, so that result is checked on
        // the camera alone.
        _vm.IsEventTypeSelectionEnabled = false;
        await _vm.OpenForCameraAsync(_server, camera);

        Assert.Equal(camera.CameraID, Assert.Single(_vm.SelectedCameras).CameraID);
        // Opening for a camera sets a one-hour window; the tolerance allows for clock reads in
        // between.
        Assert.InRange((_vm.SelectedDateTimeTo - _vm.SelectedDateTimeFrom).TotalMinutes, 59.99, 60.01);
        Assert.All(_vm.Events, x => Assert.Equal(camera.CameraID.ToString(), x.CameraId));
    }

    [Fact]
    public async Task SelectionPagesStartFromTheGivenChoiceAndGiveTheNewOne()
    {
        var cameras = await _api.GetCamerasAsync(_server);
        // The popup starts with the second camera chosen; toggling the first one adds it, and the
        // result lists both in list order.
        var cameraPage = new CameraSelectPopup(_server, _api, [cameras[1]]);
        var chosenCameras = cameraPage.ShowAsync();
        var list = cameraPage.FindByName<CollectionView>("CamerasList");
        // ItemsSource is filled asynchronously from the API, so the test waits for it before
        // reading groups.
        await WaitUntil(() => list.ItemsSource != null);
        var group = Assert.Single((IEnumerable<CameraSelectionGroup>)list.ItemsSource);
        Assert.Equal(_server.Name, group.ServerName);
        Assert.Equal([cameras[1].CameraID], group.Where(x => x.IsSelected).Select(x => x.Camera.CameraID));
        group[0].ToggleCommand.Execute(null);
        cameraPage.FindByName<Button>("OkButton").SendClicked();
        Assert.Equal([cameras[0].CameraID, cameras[1].CameraID], (await chosenCameras)!.Select(x => x.CameraID));

        var typesPage = new EventSelectPopup([new Event { Type = CameraEventType.Smoke }]);
        var chosenTypes = typesPage.ShowAsync();
        var types = typesPage.FindByName<CollectionView>("EventTypesList");
        var items = (List<Event>)types.ItemsSource;
        // Every CameraEventType is offered, in enum order, with Smoke preselected from the given
        // choice.
        Assert.Equal(Enum.GetValues<CameraEventType>(), items.Select(x => x.Type));
        Assert.Equal(CameraEventType.Fire.ToUserString(), items.First(x => x.Type == CameraEventType.Fire).TypeDescription);
        Assert.Equal(CameraEventType.Smoke, ((Event)Assert.Single(types.SelectedItems)).Type);
        // Adding to SelectedItems stands in for a user tap on Human.
        types.SelectedItems.Add(items.First(x => x.Type == CameraEventType.Human));
        typesPage.FindByName<Button>("OkButton").SendClicked();
        Assert.Equal([CameraEventType.Smoke, CameraEventType.Human], (await chosenTypes)!.Select(x => x.Type));

        var cancelled = new EventSelectPopup([]);
        var none = cancelled.ShowAsync();
        // Cancel returns null, not an empty list.
        cancelled.FindByName<Button>("CancelButton").SendClicked();
        Assert.Null(await none);
    }

    [Fact]
    public async Task PageKeepsFromBeforeToPicksServerAndIntervalAndOpensFramedEvents()
    {
        var page = new EventsPage(_vm);
        // Invokes a private page handler by reflection, with the page as sender, as a tap would.
        void Tap(string handler, object args) =>
            typeof(EventsPage).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(page, [page, args]);
        async Task PickTime(string handler, string popupName, DateTime value, Func<bool> done)
        {
            Tap(handler, new TappedEventArgs(null));
            var popup = page.FindByName<ArchiveDateTimePickerPopup>(popupName);
            var picker = popup.FindByName("DateTimePicker");
            // SelectedDateTime is set by reflection because the picker is found by name only, not
            // as a known type.
            picker.GetType().GetProperty("SelectedDateTime")!.SetValue(picker, value);
            popup.FindByName<Button>("OkButton").SendClicked();
            await WaitUntil(done);
        }

        var intervals = page.FindByName<HorizontalStackLayout>("IntervalOptionsLayout").Children.Cast<Button>().ToList();
        intervals.First(x => x.Text == Localizer.GetString("EventsViewModel_Interval1hour")).SendClicked();
        Assert.Equal(Localizer.GetString("EventsViewModel_Interval1hour"), _vm.SelectedIntervalText);
        // later is tomorrow at 10:00, which lies past the one-hour interval's end.
        var later = DateTime.Today.AddDays(1).AddHours(10);
        await PickTime("OnDateTimeFromButtonTapped", "DateTimeFromPopup", later, () => _vm.SelectedDateTimeFrom == later);
        // Moving From past To pushes To to From plus 10 minutes and drops the quick interval.
        Assert.Equal((later.AddMinutes(10), false), (_vm.SelectedDateTimeTo, _vm.HasSelectedInterval));
        var earlier = later.AddDays(-2);
        await PickTime("OnDateTimeToButtonTapped", "DateTimeToPopup", earlier, () => _vm.SelectedDateTimeTo == earlier);
        // Moving To before From pulls From back to To minus 10 minutes.
        Assert.Equal(earlier.AddMinutes(-10), _vm.SelectedDateTimeFrom);

        // Back closes the open server list first; a tap on a server picks it.
        var servers = page.FindByName<ServerSelectPopup>("ServerSelectPopup");
        // Taps, then reports visibility; WaitUntil repeats it until the list shows.
        bool OpenServers() { Tap("OnServerTapped", new TappedEventArgs(null)); return servers.IsVisible; }
        await WaitUntil(OpenServers);
        Assert.True(page.SendBackButtonPressed());
        Assert.False(servers.IsVisible);
        // The second server only needs a name to be listed and picked.
        await _config.AddServerAsync(new Server { Name = "Other", IP = "127.0.0.1", Port = 1 });
        await WaitUntil(OpenServers);
        // Setting SelectedItem is how the pick is made.
        servers.FindByName<CollectionView>("ServersList").SelectedItem = _vm.Servers.Single(x => x.Name == "Other");
        await WaitUntil(() => _vm.SelectedServer?.Name == "Other");
        Assert.False(servers.IsVisible);

        // Only an event with a frame opens the details, with its detection box in percent.
        var details = page.FindByName<EventDetailsPopup>("EventDetailsPopup");
        // An event flagged IsFrameAttached but with no loaded FrameSource does not open the
        // details.
        Tap("OnEventFrameTapped", new TappedEventArgs(new Event { IsFrameAttached = true }));
        Assert.False(details.IsVisible);
        var framed = new Event { FrameSource = ImageSource.FromFile("frame.jpg"), Rect = new() { X = 10, Y = 20, Width = 50, Height = 40 } };
        Tap("OnEventFrameTapped", new TappedEventArgs(framed));
        Assert.True(details.IsVisible);
        var frameView = details.GetVisualTreeDescendants().OfType<EventFrameView>().Single();
        Assert.Same(framed.FrameSource, frameView.ImageSource);
        var box = frameView.GetVisualTreeDescendants().OfType<Border>().Single();
        // The box is the Rect as fractions: X 10 becomes 0.1 and Width 50 becomes 0.5.
        Assert.Equal(new Rect(0.1, 0.2, 0.5, 0.4), AbsoluteLayout.GetLayoutBounds(box));
    }

    /// <summary>
    /// Polls up to 200 times at 50 ms, about 10 seconds, then asserts once more so a timeout fails
    /// the test.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }
}

// The test thread as the UI thread: work is run where it is asked for.
sealed class InlineDispatcher : IDispatcherProvider, IDispatcher
{
    public IDispatcher GetForCurrentThread() => this;
    public bool IsDispatchRequired => false;
    public bool Dispatch(Action action) { action(); return true; }
    /// <summary>
    /// Unlike Dispatch, the delayed action runs on a thread-pool continuation, not on the caller's
    /// thread.
    /// </summary>
    public bool DispatchDelayed(TimeSpan delay, Action action) { Task.Delay(delay).ContinueWith(_ => action()); return true; }
    /// <summary>
    /// Creating a timer always throws, so any code that needs one fails under this dispatcher.
    /// </summary>
    public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
}

// The VMS stand-in (stubs/VmsServer) on a free 127.0.0.1 port while the test class runs.
public sealed class VmsStandIn : IDisposable
{
    private readonly Process _process;

    public VmsStandIn()
    {
        // Binding to port 0 lets the OS pick a free port, and stopping the listener releases it
        // for the server.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        // Walks up from the output folder until a folder holding stubs/VmsServer is found.
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "VmsServer")))
            root = Path.GetDirectoryName(root)!;
        // dotnet run builds and starts the project; arguments after -- go to the app, here the URL
        // it listens on.
        _process = Process.Start("dotnet", ["run", "--project", Path.Combine(root, "stubs", "VmsServer"), "--", "--urls", $"http://127.0.0.1:{Port}"]);

        using var client = new HttpClient();
        // Any HTTP response, even an error status, means the server is up. After 600 failed tries
        // about 200 ms apart (roughly two minutes), the filter no longer matches and the exception
        // escapes.
        for (var i = 0; ; i++)
        {
            try
            {
                client.GetAsync($"http://127.0.0.1:{Port}/api/v1/auth").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException) when (i < 600)
            {
                Thread.Sleep(200);
            }
        }
    }

    public int Port { get; }

    /// <summary>
    /// The whole tree is killed so the app launched under dotnet run stops too.
    /// </summary>
    public void Dispose() => _process.Kill(entireProcessTree: true);
}
