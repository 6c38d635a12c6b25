/*
 * Drives CamerasViewModel and CamerasPage end to end against the running VMS that the xunit
 * collection shares. Each test first calls StartAsync to get a fresh configuration and API, turn
 * preview mode off and add the named servers. It then builds a view model with Root, or with a
 * server of its own. Streaming is checked by counting the MJPEG request lines the VMS has logged,
 * and asynchronous UI changes are awaited by polling with TestApp.Until. Tests stop each view
 * model's collection monitor at the end, and Dispose releases the ServerMonitorService that every
 * view model in a test shares.
 */
using System.Reflection;
using MobileClientV2.Enums;
using MobileClientV2.Models;
using MobileClientV2.Models.CSPE;
using MobileClientV2.Services;
using MobileClientV2.ViewModels;
using MobileClientV2.Views;

namespace MobileClientV2.Tests;

// Rules of the cameras grid through CamerasViewModel and CamerasPage, against the VMS stand-in.
[Collection(VmsCollection.Name)]
public class CamerasTests(RunningVms vms) : IDisposable
{
    /// <summary>
    /// Only StartAsync sets _config and _api, so a test must call it before Root or any use of
    /// them.
    /// </summary>
    private ConfigurationService _config = null!;
    private HttpApiService _api = null!;
    /// <summary>
    /// Each test instance has one monitor, and every view model the test builds is given it, so
    /// availability reported on it reaches them all.
    /// </summary>
    private readonly ServerMonitorService _monitor = new();

    /// <summary>
    /// Preview mode is turned off and saved before any server is added. The method returns element
    /// 0 of the stored list, which is the only server when one name is passed; tests with several
    /// names look servers up by name instead.
    /// </summary>
    private async Task<Server> StartAsync(params string[] serverNames)
    {
        (_config, _api) = await TestApp.StartAsync();
        var settings = await _config.GetSettingsAsync();
        settings.IsPreviewMode = false;
        await _config.UpdateSettingsAsync(settings);
        foreach (var name in serverNames)
            await _config.AddServerAsync(vms.Server(name));
        return (await _config.GetServersAsync())[0];
    }

    /// <summary>
    /// The view model gets no server of its own, so it is the root grid that restores and saves the
    /// last chosen source. Each call makes new status bar and camera monitor services but shares
    /// _monitor, _config and _api.
    /// </summary>
    private CamerasViewModel Root() => new(new StatusBarService(), _monitor, new CameraMonitorService(_api), _config, _api,
        new ServerHttpClientFactory(_config));

    /// <summary>
    /// xunit makes a new instance for every test, so the monitor is disposed after each one.
    /// </summary>
    public void Dispose() => _monitor.Dispose();

    // What Shell does when the page is shown or left.
    private static void Lifecycle(Page page, string method) =>
        typeof(Page).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes)!.Invoke(page, null);

    /// <summary>
    /// An empty query matches every MJPEG request, which lets the offline test check that no new
    /// stream was opened at all.
    /// </summary>
    private int MjpegRequests(string query) => vms.Requests.Count(line => line.Contains("/mjpeg?" + query));

    [Fact]
    public async Task RootPageSavesTheChosenSourceAndRestoresItNextTime()
    {
        var office = await StartAsync("Office");
        var vm = Root();
        await vm.LoadCamerasCommand.ExecuteAsync(null);
        // Office on the VMS exposes four cameras.
        Assert.Equal(4, vm.AllCameras.Count);
        // Profiles are made from the stored cameras.
        Assert.Equal(4, (await _config.GetCamerasAsync()).Count);

        // Choosing the one server option stores the key server:<ID> and section 1.
        await vm.SelectSourceCommand.ExecuteAsync(vm.ServerSourceOptions.Single());
        var settings = await _config.GetSettingsAsync(true);
        Assert.Equal(($"server:{office.ID}", 1), (settings.LastCamerasSourceKey, settings.LastCamerasSourceSection));

        // A second root view model restores the saved source on load: server type, the server's
        // name as title, its four cameras and the Servers section.
        var next = Root();
        await next.LoadCamerasCommand.ExecuteAsync(null);
        Assert.Equal((CamerasSourceType.Server, "Office", 4), (next.Source.Type, next.PageTitle, next.AllCameras.Count));
        Assert.True(next.ServerSourceOptions.Single().IsSelected && next.IsServersSection);

        // A page opened for one server keeps its own source and saves nothing.
        var opened = new CamerasViewModel(new StatusBarService(), _monitor, new CameraMonitorService(_api), _config, _api,
            new ServerHttpClientFactory(_config), office);
        await opened.LoadCamerasCommand.ExecuteAsync(null);
        await opened.ShowAllCamerasCommand.ExecuteAsync(null);
        // The key is still the one the root view model saved, even after the opened page switched
        // to all cameras.
        Assert.Equal($"server:{office.ID}", (await _config.GetSettingsAsync(true)).LastCamerasSourceKey);
        // Every view model started a collection monitor, so each must be stopped or polling would
        // outlive the test.
        vm.CamerasCollectionMonitorStop();
        next.CamerasCollectionMonitorStop();
        opened.CamerasCollectionMonitorStop();
    }

    [Fact]
    public async Task ColumnChoiceIsSavedAndSetsCellSizeAndStreamParameters()
    {
        await StartAsync("Office");
        var vm = Root();
        await vm.LoadCamerasCommand.ExecuteAsync(null);

        // One column is saved as 1, and a visible camera is then streamed at 10 fps and 640x360.
        await vm.SetOneColumnCommand.ExecuteAsync(null);
        Assert.Equal(1, (await _config.GetSettingsAsync(true)).CamerasColumnCount);
        vm.UpdateVisibleCameras([vm.AllCameras[0]]);
        await TestApp.Until(() => MjpegRequests("fps=10&width=640&height=360") > 0);

        await vm.SetThreeColumnsCommand.ExecuteAsync(null);
        // The expected width 360/3 - 20/3 ≈ 113.33 equals (360 - 2 × 10) / 3, two gaps of 10 taken
        // out of three cells. The height keeps 16:9, about 63.75.
        vm.UpdateCellSizes(360, 10);
        Assert.Equal((3, 360 / 3d - 20 / 3d), (vm.ColumnCount, vm.CellWidth));
        Assert.Equal(vm.CellWidth * 9 / 16, vm.CellHeight);
        // The hook is set before reconnecting so that camera 0 is shown again and requested with
        // the three-column parameters, 6 fps and 320x180.
        vm.VisibleCamerasRefreshRequested = () => vm.UpdateVisibleCameras([vm.AllCameras[0]]);
        await vm.ReconnectCameraStreamsAsync();
        await TestApp.Until(() => MjpegRequests("fps=6&width=320&height=180") > 0);
        Assert.Equal(3, (await _config.GetSettingsAsync(true)).CamerasColumnCount);
        vm.CamerasCollectionMonitorStop();
    }

    [Fact]
    public async Task SearchMatchesNameOrIdTextIgnoringCaseAndSpaces()
    {
        await StartAsync("Office");
        var vm = Root();
        await vm.LoadCamerasCommand.ExecuteAsync(null);

        // Surrounding spaces and mixed case still match Parking. Filtering lands asynchronously,
        // hence the polling.
        vm.SearchText = "  pArK ";
        await TestApp.Until(() => vm.FilteredAllCameras.Count == 1);
        Assert.Equal("Parking", vm.FilteredAllCameras[0].Name);
        // Text from a camera's ID matches too, here only Warehouse.
        vm.SearchText = "58E699B7";
        await TestApp.Until(() => vm.FilteredAllCameras.Count == 1 && vm.FilteredAllCameras[0].Name == "Warehouse");
        vm.SearchText = "nothing like it";
        // No match brings up the empty state.
        await TestApp.Until(() => vm.IsNoCamerasStateVisible);
        // Clearing the text brings back all four cameras.
        vm.SearchText = "";
        await TestApp.Until(() => vm.FilteredAllCameras.Count == 4);
        vm.CamerasCollectionMonitorStop();
    }

    [Fact]
    public async Task NextSourceIsTheFollowingServerByNameAndWraps()
    {
        // Names are added out of order and in mixed case. The expected order alpha, Bravo, Charlie
        // shows the ordering ignores case.
        await StartAsync("Charlie", "alpha", "Bravo");
        var charlie = (await _config.GetServersAsync()).Single(server => server.Name == "Charlie");
        var scrolled = 0;
        var vm = new CamerasViewModel(new StatusBarService(), _monitor, new CameraMonitorService(_api), _config, _api,
            new ServerHttpClientFactory(_config), charlie);
        vm.ScrollToHeaderRequested = () => scrolled++;
        await vm.LoadCamerasCommand.ExecuteAsync(null);

        // Opened for Charlie, last by name, the next source wraps round to alpha, shown as
        // position 1 of 3.
        Assert.Equal(("alpha", "1 / 3"), (vm.NextSourceTitle, vm.NextSourcePositionText));
        await vm.OpenNextSourceCommand.ExecuteAsync(null);
        // Opening the next source makes it the page and moves the next one on to Bravo at 2 / 3.
        // It also asks the view once to scroll to the header.
        Assert.Equal(("alpha", "Bravo", "2 / 3", 1), (vm.PageTitle, vm.NextSourceTitle, vm.NextSourcePositionText, scrolled));
        await vm.OpenNextSourceCommand.ExecuteAsync(null);
        // From Bravo the next source is Charlie again, closing the cycle.
        Assert.Equal(("Bravo", "Charlie"), (vm.PageTitle, vm.NextSourceTitle));
        // A root view model that has not loaded yet offers no next source.
        Assert.Null(Root().NextSourceOption);
        vm.CamerasCollectionMonitorStop();
    }

    [Fact]
    public async Task OfflineServerTilesShowTheErrorWithoutStreamsAndReconnectWhenBack()
    {
        var office = await StartAsync("Office");
        var vm = Root();
        // On reconnect this hook shows every filtered camera again, so streams can restart.
        vm.VisibleCamerasRefreshRequested = () => vm.UpdateVisibleCameras(vm.FilteredAllCameras.ToList());
        await vm.LoadCamerasCommand.ExecuteAsync(null);
        var entrance = vm.AllCameras.Single(camera => camera.Name == "Entrance");
        await TestApp.Until(() => entrance.SnapshotBytes != null);
        // The availability delegate is read by reflection so the test can call it as the monitor
        // would, without taking the server down.
        var report = (Action<Server, bool>)typeof(ServerMonitorService)
            .GetField(nameof(ServerMonitorService.ServerAvailabilityChanged), BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(_monitor)!;

        // The grid started the monitor that reports availability, as nothing else does before the
        // Servers page is opened.
        Assert.True(_monitor.IsStarted);
        // After Office is reported unavailable, the MJPEG count taken now must stay the same 1.5 s
        // later: no stream is opened.
        report(office, false);
        var opened = MjpegRequests("");
        await Task.Delay(1500);
        Assert.Equal(opened, MjpegRequests(""));
        var connectionError = Localizer.GetString("CameraMonitorService_ConnectionError");
        // Every enabled camera shows the localized connection error and has no snapshot; disabled
        // cameras are left out.
        Assert.All(vm.AllCameras.Where(camera => !camera.IsDisabled),
            camera => Assert.True(camera.HasError && camera.ErrorMessage == connectionError && camera.SnapshotBytes == null));

        // Reporting the server back at once puts Entrance into reconnecting with its error
        // cleared, until a snapshot arrives again.
        report(office, true);
        Assert.True(entrance.IsReconnecting && !entrance.HasError);
        await TestApp.Until(() => entrance.SnapshotBytes != null && !entrance.IsReconnecting);
        // Backyard stays disabled through the outage and the return.
        Assert.True(vm.AllCameras.Single(camera => camera.Name == "Backyard").IsDisabled);
        vm.CamerasCollectionMonitorStop();
    }

    // The availability monitor stopped while its first poll waits to try a refused server again: that start ends
    // cleanly, not on the monitor's disposed locks.
    [Fact]
    public async Task MonitorStoppedDuringItsFirstPollEndsItsStartCleanly()
    {
        // Starting and stopping a listener on port 0 leaves a loopback port that nothing listens
        // on, so connections to it are refused.
        var refused = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        refused.Start();
        refused.Stop();
        var monitor = new ServerMonitorService();
        monitor.SetServers([new Server { Name = "Gone", IP = "127.0.0.1", Port = ((System.Net.IPEndPoint)refused.LocalEndpoint).Port }]);
        // The start is not awaited yet. The 300 ms pause lets its first poll hit the refused port
        // before Dispose runs.
        var start = monitor.InitializeAsync();
        await Task.Delay(300);
        monitor.Dispose();
        // Any exception the start ended with is rethrown here and fails the test.
        await start;
    }

    [Fact]
    public async Task ProfilesSavedElsewhereReachTheSourceListsOnTheNextLoad()
    {
        await StartAsync("Office");
        var vm = Root();
        await vm.LoadCamerasCommand.ExecuteAsync(null);
        var profile = new Profile { Name = "Gate" };
        await _config.AddProfileAsync(profile);
        // The profile is saved straight to configuration with the first stored camera, bypassing
        // the view model.
        await _config.SaveProfileCamerasAsync(profile.ID, [(await _config.GetCamerasAsync())[0]]);

        // Only a new load picks the profile up, as the single local-profile option under its name.
        await vm.LoadCamerasCommand.ExecuteAsync(null);
        Assert.Equal("Gate", vm.ProfileSourceOptions.Single(option => option.IsLocalProfile).Title);
        await _config.DeleteProfileAsync(profile);
        // After deletion, the next load drops it again.
        await vm.LoadCamerasCommand.ExecuteAsync(null);
        Assert.DoesNotContain(vm.ProfileSourceOptions, option => option.IsLocalProfile);
        vm.CamerasCollectionMonitorStop();
    }

    [Fact]
    public async Task PageStreamsTheTilesOnScreenAndCountsTheirFrames()
    {
        await StartAsync("Office");
        // The page takes the root view model as its BindingContext.
        var page = new CamerasPage(Root());
        var vm = (CamerasViewModel)page.BindingContext;
        // OnAppearing starts the loading, so the test waits until all four cameras are in and
        // loading is over.
        Lifecycle(page, "OnAppearing");
        await TestApp.Until(() => vm.AllCameras.Count == 4 && !vm.IsLoading);

        // A tile is made from the grid's item template and bound by hand to the first camera so
        // its children can be read.
        var tile = (Border)page.FindByName<CollectionView>("CamerasCollectionView").ItemTemplate.CreateContent();
        tile.BindingContext = vm.AllCameras[0];
        var frameCount = ((Grid)tile.Content).Children.OfType<Label>().Single(label => label.StyleId == "FrameCount");
        // The FrameCount label gets its prefixed text once preview frames arrive.
        await TestApp.Until(() => frameCount.Text?.StartsWith("\u25B6 ") == true);
        // The tile shows the camera's own GraphicsView instance, not a copy.
        Assert.Same(vm.AllCameras[0].GraphicsView, ((Grid)tile.Content).Children.OfType<GraphicsView>().Single());

        // Leaving the page stops the previews: the count stays where it was.
        Lifecycle(page, "OnDisappearing");
        // The 300 ms pause lets any frame in flight land before the count is sampled; the count
        // must then hold for a further second.
        await Task.Delay(300);
        var shown = frameCount.Text;
        await Task.Delay(1000);
        Assert.Equal(shown, frameCount.Text);
    }
}
