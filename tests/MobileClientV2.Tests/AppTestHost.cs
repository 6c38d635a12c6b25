/*
 * Starts the VmsServer project as a child dotnet process on a free loopback port with its own copy
 * of the data, and sets up the MAUI static state (main thread, dispatcher, Application, app data,
 * database) that app code expects before a page or view model is built. RunningVms is a collection
 * fixture, so xunit builds it once for all classes in the collection and disposes it, killing the
 * process tree, after they finish. TestApp.StartAsync must run before WithServices, because
 * WithServices puts a handler on the Application that StartAsync creates. Until polls for
 * asynchronous app work to finish.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using MobileClientV2.Models;
using MobileClientV2.Models.CSPE;
using MobileClientV2.Services;

namespace MobileClientV2.Tests;

/// <summary>
/// Classes marked with this collection name share one RunningVms, and xunit runs them one after
/// another rather than in parallel.
/// </summary>
[CollectionDefinition(Name)]
public class VmsCollection : ICollectionFixture<RunningVms>
{
    public const string Name = "VMS stand-in";
}

// The VMS server stand-in (stubs/VmsServer) on a free 127.0.0.1 port, started once for the classes of
// its collection. Its data is the committed folder plus one view that copies the whole server "Office".
public sealed class RunningVms : IDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Server copies this value into Protocol, so the app talks the protocol the process was
    /// started with.
    /// </summary>
    private readonly string _scheme;

    public RunningVms() : this("http")
    {
    }

    // scheme "https" serves TLS; more are the stand-in's further options (e.g. --require-client-cert).
    internal RunningVms(string scheme, params string[] more)
    {
        _scheme = scheme;
        var root = AppContext.BaseDirectory;
        // Walks up from the test output folder to the first ancestor that holds stubs/VmsServer.
        while (!Directory.Exists(Path.Combine(root, "stubs", "VmsServer")))
            root = Path.GetDirectoryName(root)!;
        var source = Path.Combine(root, "stubs", "VmsServer", "data");
        // Each fixture works on a fresh temp copy, so the server's log and data changes stay out
        // of the committed folder and out of other fixtures.
        var data = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(data, "media"));
        foreach (var file in Directory.GetFiles(Path.Combine(source, "media")))
            File.Copy(file, Path.Combine(data, "media", Path.GetFileName(file)));
        var json = File.ReadAllText(Path.Combine(source, "vms.json"));
        // Collects every cameraID in vms.json, e.g. ids a and b become the text "a", "b", ready to
        // drop into a JSON array.
        var allCameras = string.Join(", ", System.Text.RegularExpressions.Regex
            .Matches(json, "\"cameraID\": \"([0-9a-f-]+)\"").Select(m => $"\"{m.Groups[1].Value}\""));
        // Plain text replacement puts the Office view first in the views array, so vms.json must
        // contain exactly "views": [ with one space.
        File.WriteAllText(Path.Combine(data, "vms.json"), json.Replace("\"views\": [",
            $"\"views\": [ {{ \"id\": \"{Guid.NewGuid()}\", \"name\": \"Office\", \"cameraIDs\": [ {allCameras} ] }},"));

        // Binding port 0 lets the OS pick a free port, and the listener is stopped at once so the
        // server process can bind that number itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        ActionLog = Path.Combine(data, "useractions.log");

        // Completed by the output handler on the startup line, so the constructor does not return
        // before the server listens.
        var started = new TaskCompletionSource();
        _process = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", ["run", "--project", Path.Combine(root, "stubs", "VmsServer"), "--",
                "--urls", $"{scheme}://127.0.0.1:{Port}", "--data", data, "--log", ActionLog, .. more])
            { RedirectStandardOutput = true }
        };
        // Runs on a thread-pool thread for each stdout line, which is why Requests is a concurrent
        // queue; e.Data is null when the stream ends.
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null)
                return;
            Requests.Enqueue(e.Data);
            if (e.Data.StartsWith("VMS stand-in on"))
                started.TrySetResult();
        };
        _process.Start();
        _process.BeginOutputReadLine();
        // The wait is long because dotnet run builds the project before it starts it.
        if (!started.Task.Wait(TimeSpan.FromMinutes(3)))
            throw new TimeoutException("The VMS stand-in did not start.");
    }

    public int Port { get; }

    public string ActionLog { get; }

    // Every line the stand-in printed: one per request it was sent.
    public ConcurrentQueue<string> Requests { get; } = new();

    /// <summary>
    /// Returns a new Server model on every call, with this fixture's port and scheme, already
    /// marked available.
    /// </summary>
    public Server Server(string name) => new()
    {
        Name = name, IP = "127.0.0.1", Port = Port, Protocol = _scheme, Username = "admin", Password = "admin123", IsAvailable = true
    };

    /// <summary>
    /// The whole tree is killed because dotnet run hosts the server in a child process.
    /// </summary>
    public void Dispose() => _process.Kill(entireProcessTree: true);
}

// What the device gives the app before a page or view model runs: a main thread and dispatcher (the test's own), an
// Application with the colours App.xaml brings, app data in a new folder with the migrated database.
static class TestApp
{
    public static async Task<(ConfigurationService Config, HttpApiService Api)> StartAsync()
    {
        // MainThread's hook is not public, so it is reached by reflection; the two delegates
        // report every thread as the main thread and run main-thread work inline.
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [(Func<bool>)(() => true), (Action<Action>)(action => action())]);
        // Every Dispatcher lookup now gets the inline dispatcher below.
        DispatcherProvider.SetCurrent(InlineDispatcher.Provider);
        // ??= keeps an Application that an earlier test made, so resources set on it carry over
        // between tests.
        Application.Current ??= new Application();
        Application.Current.Resources["PrimaryStatusBar"] = Colors.Black;
        // Each call gets a new app-data folder, and migrations build the schema there before
        // ConfigurationService reads it.
        TestFileSystem.UseNewFolder();
        await new DatabaseMigrationService().MigrateAsync();
        var config = new ConfigurationService();
        return (config, new HttpApiService(new ServerHttpClientFactory(config)));
    }

    // Runs create while the application has a handler whose MauiContext gives these services, as
    // view models that look services up there need.
    public static T WithServices<T>(ConfigurationService config, HttpApiService api, Func<T> create)
    {
        // CameraMonitorService is transient, so each lookup during create gets a new instance,
        // while ServerMonitorService is shared.
        var services = new ServiceCollection()
            .AddSingleton(config).AddSingleton(api).AddSingleton(new ServerHttpClientFactory(config))
            .AddSingleton<ServerMonitorService>().AddTransient<CameraMonitorService>()
            .BuildServiceProvider();
        var handler = new AppHandler();
        handler.SetMauiContext(new MauiContext(services));
        // The handler lives only for the create call, and finally removes it even if create
        // throws, so view models must look up their services during construction.
        Application.Current!.Handler = handler;
        try
        {
            return create();
        }
        finally
        {
            Application.Current.Handler = null;
        }
    }

    /// <summary>
    /// Polls every 50 ms and throws on the 200th failed check, about 10 s; a condition that is true
    /// on the fifth check returns after four delays, roughly 200 ms.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; !condition(); i++)
        {
            if (i == 200)
                throw new TimeoutException("The condition did not come true in 10 s.");
            await Task.Delay(50);
        }
    }

    private sealed class InlineDispatcher : IDispatcher, IDispatcherProvider
    {
        public static readonly InlineDispatcher Provider = new();
        /// <summary>
        /// With IsDispatchRequired false and Dispatch running at once, every dispatched UI update
        /// runs synchronously on the caller's thread.
        /// </summary>
        public bool IsDispatchRequired => false;
        public IDispatcher GetForCurrentThread() => this;
        public bool Dispatch(Action action)
        {
            action();
            return true;
        }
        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            // Delayed work runs on a thread-pool continuation, not on the caller's thread, and the
            // returned true does not wait for it.
            _ = Task.Delay(delay).ContinueWith(_ => action());
            return true;
        }
        /// <summary>
        /// Code that asks this dispatcher for a timer gets NotSupportedException.
        /// </summary>
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
    }

    /// <summary>
    /// Has no property mappings and a bare object as its platform element; its only job is to carry
    /// the MauiContext.
    /// </summary>
    private sealed class AppHandler() : ElementHandler<IApplication, object>(new PropertyMapper<IApplication, AppHandler>())
    {
        protected override object CreatePlatformElement() => new();
    }
}
