// Stands in for the Android device: what the phone's platform gives the app. The main (UI) thread with its
// dispatcher and animation ticker, the Essentials implementations (files, device, display, share, launcher,
// clipboard, file picker), the platform services that MAUI finds in the handlers' MauiContext (alerts, animations),
// and the handlers that tie the application and its window to the phone's application and activity.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Maui.Animations;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;

namespace MobileClientV2.Device;

// The main thread: runs posted work one item at a time, as Android's main looper does.
sealed class MainLooper : SynchronizationContext
{
    private readonly BlockingCollection<(Action Work, bool Counts)> _queue = new();
    private readonly Thread _thread;
    private long _lastWork = Environment.TickCount64;
    private int _running, _operations, _shortDelays;

    public MainLooper(Action<Exception> crashed)
    {
        _thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var (work, counts) in _queue.GetConsumingEnumerable())
            {
                _running = 1;
                try { work(); }
                catch (Exception e) { crashed(e); }
                if (counts)
                    _lastWork = Environment.TickCount64;
                _running = 0;
            }
        }) { IsBackground = true, Name = "main" };
        _thread.Start();
    }

    public bool IsCurrent => Thread.CurrentThread == _thread;
    public bool TickerRunning { get; set; }

    // Whether the app is still at work: queued or running work, work done in the last quietMs, async void
    // handlers not finished (given longer), short delayed work pending, or an animation running.
    public bool Busy(int quietMs)
    {
        var idle = Environment.TickCount64 - _lastWork;
        return _running == 1 || _queue.Count > 0 || idle < quietMs || (_operations > 0 && idle < quietMs * 4)
            || _shortDelays > 0 || TickerRunning;
    }

    // Work posted after the main thread ended is dropped, as on a closed app.
    public void Post(Action work) => Post(work, true);

    // Work the app's own background loops hand over (frames, bindings of what they change) is not what an input
    // set off: it keeps the app busy while queued or running, but starts no quiet time.
    public void Dispatch(Action work) => Post(work, IsCurrent);

    private void Post(Action work, bool counts)
    {
        try { _queue.Add((work, counts)); }
        catch (InvalidOperationException) { }
    }

    public void PostDelayed(TimeSpan delay, Action work)
    {
        var isShort = delay <= TimeSpan.FromMilliseconds(500);
        if (isShort)
            Interlocked.Increment(ref _shortDelays);
        Task.Delay(delay).ContinueWith(_ =>
        {
            Post(work);
            if (isShort)
                Interlocked.Decrement(ref _shortDelays);
        });
    }

    // Runs func on the main thread and waits for it; what it throws is a crash, reported like the app's own.
    public T Invoke<T>(Func<T> func)
    {
        if (IsCurrent)
            return func();
        if (_queue.IsAddingCompleted)
            return default!;
        var done = new TaskCompletionSource<T>();
        Post(() =>
        {
            try { done.SetResult(func()); }
            catch (Exception e)
            {
                done.SetResult(default!);
                throw;
            }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public void Quit() => _queue.CompleteAdding();

    public override void Post(SendOrPostCallback d, object? state) => Post(() => d(state));
    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => { d(state); return 0; });
    public override SynchronizationContext CreateCopy() => this;
    public override void OperationStarted() => Interlocked.Increment(ref _operations);
    public override void OperationCompleted() => Interlocked.Decrement(ref _operations);
}

sealed class MainDispatcher : IDispatcher, IDispatcherProvider
{
    private readonly MainLooper _looper;

    public MainDispatcher(MainLooper looper) => _looper = looper;

    public bool IsDispatchRequired => !_looper.IsCurrent;
    public bool Dispatch(Action action) { _looper.Dispatch(action); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action) { _looper.PostDelayed(delay, action); return true; }
    public IDispatcherTimer CreateTimer() => new MainTimer(_looper);
    // Only the main thread has a looper, as on Android.
    public IDispatcher? GetForCurrentThread() => _looper.IsCurrent ? this : null;

    private sealed class MainTimer : IDispatcherTimer
    {
        private readonly MainLooper _looper;
        private Timer? _timer;

        public MainTimer(MainLooper looper) => _looper = looper;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            if (_timer != null)
                return;
            var interval = Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1);
            _timer = new Timer(_ => _looper.Post(OnTick), null, interval, IsRepeating ? interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void OnTick()
        {
            if (_timer == null)
                return;
            if (!IsRepeating)
                Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}

// Animation frames come on the main thread, as Android's choreographer gives them.
sealed class MainTicker : ITicker
{
    private readonly MainLooper _looper;
    private Timer? _timer;

    public MainTicker(MainLooper looper) => _looper = looper;

    public bool IsRunning => _timer != null;
    public bool SystemEnabled => true;
    public int MaxFps { get; set; } = 60;
    public Action? Fire { get; set; }

    public void Start()
    {
        _looper.TickerRunning = true;
        _timer ??= new Timer(_ => _looper.Post(() => Fire?.Invoke()), null, 0, 1000 / MaxFps);
    }

    public void Stop()
    {
        _looper.TickerRunning = false;
        _timer?.Dispose();
        _timer = null;
    }
}

// The services a handler's MauiContext gives: the app's own, plus what the platform adds (its alert dialogs and its
// animation manager).
sealed class PlatformServices : IServiceProvider, IKeyedServiceProvider
{
    private readonly IServiceProvider _app;
    private readonly Phone _phone;

    public PlatformServices(IServiceProvider app, Phone phone)
    {
        _app = app;
        _phone = phone;
    }

    public object? GetService(Type serviceType) =>
        serviceType == typeof(IAnimationManager) ? _phone.Animations : _app.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
    {
        "Microsoft.Maui.Controls.DisplayAlert" when serviceType == typeof(Func<Page, AlertArguments, Task<bool>>) =>
            new Func<Page, AlertArguments, Task<bool>>((_, a) => _phone.ShowDialog(a.Title, a.Message, [a.Accept, a.Cancel]).ContinueWith(t => t.Result == a.Accept && a.Accept != null)),
        "Microsoft.Maui.Controls.DisplayActionSheet" when serviceType == typeof(Func<Page, ActionSheetArguments, Task<string?>>) =>
            new Func<Page, ActionSheetArguments, Task<string?>>((_, a) => _phone.ShowDialog(a.Title, null, [.. a.Buttons, a.Destruction, a.Cancel])),
        _ => (_app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey)
    };

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service for type '{serviceType}' with key '{serviceKey}'.");
}

// Ties an application or window to the phone's application or activity object; nothing is drawn.
sealed class PlatformHandler<T> : ElementHandler<T, object> where T : class, IElement
{
    private readonly object _platform;

    public PlatformHandler(object platform, IMauiContext context) : base(ElementMapper)
    {
        _platform = platform;
        SetMauiContext(context);
    }

    protected override object CreatePlatformElement() => _platform;
}

// The native view behind a page, as Android's page renderers make it (a view group); nothing is drawn. A page gets
// it when it is added to the window: MAUI shows its alerts only for pages that have a handler.
sealed class PageHandler : ViewHandler<IView, Android.Views.View>
{
    private readonly Android.Content.Context _activity;

    public PageHandler(IMauiContext context, Android.Content.Context activity) : base(new PropertyMapper<IView, IViewHandler>())
    {
        _activity = activity;
        SetMauiContext(context);
    }

    protected override Android.Views.View CreatePlatformView() => new Android.Views.ViewGroup(_activity);
}

// The phone's Essentials: app folders under the data directory, an Android phone or TV, its display, and the share
// sheet, browser, clipboard and file picker, which the device's user sees on the console.
sealed class Essentials : IFileSystem, IDeviceInfo, IDeviceDisplay, IShare, ILauncher, IClipboard, IFilePicker
{
    private readonly Phone _phone;
    private readonly string _outbox;
    private string? _clipboard;

    public Essentials(Phone phone, string dataDir, bool tv)
    {
        _phone = phone;
        AppDataDirectory = Directory.CreateDirectory(Path.Combine(dataDir, "files")).FullName;
        CacheDirectory = Directory.CreateDirectory(Path.Combine(dataDir, "cache")).FullName;
        _outbox = Path.Combine(dataDir, "outbox");
        Idiom = tv ? DeviceIdiom.TV : DeviceIdiom.Phone;
        Model = tv ? "Android TV" : "Android phone";
        SetDisplay(portrait: !tv);
    }

    // Makes these the Essentials' current implementations (their setters are internal).
    public void Install()
    {
        Set(typeof(MainThread), "SetCustomImplementation", new Func<bool>(() => _phone.Looper.IsCurrent), new Action<Action>(_phone.Looper.Dispatch));
        Set(typeof(FileSystem), "SetCurrent", this);
        Set(typeof(DeviceInfo), "SetCurrent", this);
        Set(typeof(DeviceDisplay), "SetCurrent", this);
        Set(typeof(Share), "SetDefault", this);
        Set(typeof(Launcher), "SetDefault", this);
        Set(typeof(Clipboard), "SetDefault", this);
        Set(typeof(FilePicker), "SetDefault", this);
    }

    private static void Set(Type type, string method, params object[] args) =>
        type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    public string CacheDirectory { get; }
    public string AppDataDirectory { get; }
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));

    public string Model { get; }
    public string Manufacturer => "Android";
    public string Name => Model;
    public string VersionString => "14";
    public Version Version => new(14, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom { get; }
    public DeviceType DeviceType => DeviceType.Physical;

    public bool KeepScreenOn { get; set; }
    public DisplayInfo MainDisplayInfo { get; private set; }
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged;

    // A 1080x2400 screen at 2.625 density (TV: 1920x1080 at 2).
    public void SetDisplay(bool portrait)
    {
        var (small, large, density) = Idiom == DeviceIdiom.TV ? (1080, 1920, 2.0) : (1080, 2400, 2.625);
        MainDisplayInfo = portrait
            ? new DisplayInfo(small, large, density, DisplayOrientation.Portrait, DisplayRotation.Rotation0, 60)
            : new DisplayInfo(large, small, density, DisplayOrientation.Landscape, DisplayRotation.Rotation90, 60);
        MainDisplayInfoChanged?.Invoke(this, new DisplayInfoChangedEventArgs(MainDisplayInfo));
    }

    public Task RequestAsync(ShareTextRequest request)
    {
        _phone.Note($"shared text: {request.Text ?? request.Uri}");
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareFileRequest request) => ShareFiles([request.File]);
    public Task RequestAsync(ShareMultipleFilesRequest request) => ShareFiles(request.Files);

    private Task ShareFiles(IEnumerable<ShareFile> files)
    {
        Directory.CreateDirectory(_outbox);
        foreach (var file in files)
        {
            var path = Path.Combine(_outbox, file.FileName);
            File.Copy(file.FullPath, path, true);
            _phone.Note($"shared: {path}");
        }
        return Task.CompletedTask;
    }

    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) => Opened(uri.OriginalString);
    public Task<bool> OpenAsync(OpenFileRequest request) => Opened(request.File.FullPath);
    public Task<bool> TryOpenAsync(Uri uri) => Opened(uri.OriginalString);

    private Task<bool> Opened(string what)
    {
        _phone.Note($"opened: {what}");
        return Task.FromResult(true);
    }

    public bool HasText => !string.IsNullOrEmpty(_clipboard);
    public event EventHandler<EventArgs>? ClipboardContentChanged;
    public Task<string?> GetTextAsync() => Task.FromResult(_clipboard);

    public Task SetTextAsync(string? text)
    {
        _clipboard = text;
        _phone.Note($"clipboard: {text}");
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public async Task<FileResult?> PickAsync(PickOptions? options = null) =>
        (await PickMultipleAsync(options)).FirstOrDefault();

    // The user types the path(s) on the next input line (';' between several; empty to cancel).
    public async Task<IEnumerable<FileResult>> PickMultipleAsync(PickOptions? options = null)
    {
        var line = await _phone.ShowDialog(options?.PickerTitle ?? "file picker", "type a path", []);
        return (line ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(File.Exists).Select(p => new FileResult(Path.GetFullPath(p))).ToList();
    }
}
