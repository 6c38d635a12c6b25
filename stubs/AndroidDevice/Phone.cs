// Stands in for the Android device (phone, or TV with --tv): it starts the app as Android does (the application class
// and launcher activity its manifest names, here found by their [Application] and [Activity(MainLauncher = true)]
// attributes: MainApplication and MainActivity; then the App's window) with the app's real classes, runs its main
// thread, and takes the user's touches, keys and system events as text commands; each command answers with the
// screen (see Screen.cs).
using System.Reflection;
using System.Xml.Linq;
using Android.Content.PM;
using Android.Views;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Platform;
using Window = Microsoft.Maui.Controls.Window;

namespace MobileClientV2.Device;

public sealed partial class Phone
{
    private readonly List<string> _notes = new();
    private readonly List<Dialog> _dialogs = new();
    private readonly HashSet<SurfaceView> _attached = new();
    private readonly Dictionary<ItemsView, double> _scrollOffsets = new();
    private readonly Essentials _essentials;
    private readonly MainDispatcher _dispatcher;
    internal static readonly Assembly AppAssembly = typeof(MobileClientV2.Services.DatabaseMigrationService).Assembly;
    private MauiApplication _application = null!;
    private Android.App.Activity _activity = null!;
    private IMauiContext _windowContext = null!;
    private bool _paused, _heldPortrait;
    private AndroidX.DrawerLayout.Widget.DrawerLayout? _drawer;

    private Phone(string dataDir, bool tv, string? package)
    {
        Looper = new MainLooper(e => Note($"crash: {e}"));
        _dispatcher = new MainDispatcher(Looper);
        Animations = new AnimationManager(new MainTicker(Looper));
        _essentials = new Essentials(this, dataDir, tv);
        Package = package;
        IsTv = tv;
    }

    internal MainLooper Looper { get; }
    internal IAnimationManager Animations { get; }
    public string? Package { get; }
    public bool IsTv { get; }
    public Window Window { get; private set; } = null!;
    public Application App => (Application)_application.Application;

    // Starts the app on a phone (or TV) whose app data lives under dataDir; returns when its first screen settled:
    // the page it launched with (a splash while it loads) replaced, or after 30 s.
    public static Phone Start(string dataDir, bool tv = false, string? package = null)
    {
        var phone = new Phone(dataDir, tv, package);
        phone.Looper.Invoke(phone.Launch);
        var launched = phone.Looper.Invoke(() => phone.Window.Page);
        var started = Environment.TickCount64;
        do phone.Settle();
        while (phone.Looper.Invoke(() => phone.Window.Page) == launched && Environment.TickCount64 - started < 30000);
        return phone;
    }

    private bool Launch()
    {
        DispatcherProvider.SetCurrent(_dispatcher);
        _essentials.Install();
        Toast.Shown += OnToast;

        // The application process: its context, resources and system features.
        _application = (MauiApplication)Activator.CreateInstance(AppClass<Android.App.ApplicationAttribute>(_ => true), IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer)!;
        SetUpContext(_application);
        Android.App.Application.Context = _application;
        using (var colors = typeof(Phone).Assembly.GetManifestResourceStream("colors.xml")!)
            foreach (var color in XDocument.Load(colors).Root!.Elements("color"))
                if (typeof(_Microsoft.Android.Resource.Designer.ResourceConstant.Color).GetField((string)color.Attribute("name")!) is { } id)
                    Android.Content.Res.Resources.Colors[(int)id.GetValue(null)!] = ParseColor(color.Value);
        _application.OnCreate();
        var services = _application.Services;
        _application.Application.Handler = new PlatformHandler<IApplication>(_application, new MauiContext(new PlatformServices(services, this)));

        // The launcher activity, then the window the app creates for it.
        _activity = (Android.App.Activity)Activator.CreateInstance(AppClass<Android.App.ActivityAttribute>(a => a.MainLauncher))!;
        SetUpContext(_activity);
        _activity.PerformCreate(null);
        _heldPortrait = !IsTv;
        _activity.OrientationRequested += () => Looper.Post(Orient);
        _windowContext = new MauiContext(new PlatformServices(services.CreateScope().ServiceProvider, this));
        Window = (Window)_application.Application.CreateWindow(new ActivationState(_windowContext));
        Window.Handler = new PlatformHandler<IWindow>(_activity, _windowContext);
        Window.DescendantAdded += (_, e) => AttachPage(e.Element);
        if (IsTv)
            StartTv();
        Window.PropertyChanged += (_, e) => AttachDrawer(e.PropertyName);
        AttachPage(Window.Page!);
        _activity.PerformPostCreate(null);
        ((IWindow)Window).Created();
        Resume(false);
        return true;
    }

    // A shell's flyout is a drawer layout in the activity's view tree, which slides open and closed with it.
    private void AttachDrawer(string? property)
    {
        if (property != nameof(Window.Page) || Window.Page is not Shell shell || _drawer != null)
            return;
        _drawer = new AndroidX.DrawerLayout.Widget.DrawerLayout(_activity);
        _activity.Window.DecorView.AddView(_drawer);
        shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Shell.FlyoutIsPresented))
                foreach (var offset in shell.FlyoutIsPresented ? new[] { 0.5f, 1f } : [0f])
                    _drawer.Slide(_drawer, offset);
        };
    }

    private static Type AppClass<T>(Func<T, bool> which) where T : Attribute =>
        AppAssembly.GetTypes().Single(t => t.GetCustomAttribute<T>() is { } a && which(a));

    private void SetUpContext(Android.Content.Context context)
    {
        if (Package != null)
            context.PackageName = Package;
        if (!IsTv)
            return;
        context.PackageManager.SystemFeatures.Add(PackageManager.FeatureLeanback);
        context.Resources.Configuration.Orientation = Android.Content.Res.Orientation.Landscape;
    }

    private static int ParseColor(string hex)
    {
        var argb = Convert.ToUInt32(hex.Trim().TrimStart('#'), 16);
        return (int)(hex.Trim().Length <= 7 ? argb | 0xFF000000 : argb);
    }

    // Runs one command line (see Execute; a line that answers an open text input is that text) and returns the
    // screen after it.
    public string Run(string line)
    {
        line = line.Trim();
        var verb = line.Split(' ')[0].ToLowerInvariant();
        var input = Looper.Invoke(() => _dialogs.LastOrDefault(d => d.Buttons.Length == 0));
        string? message = null;
        if (input != null)
            Looper.Invoke(() => Close(input, line));
        else if (verb == "quit")
        {
            Stop();
            return "stopped";
        }
        else if (verb == "wait")
            Thread.Sleep(int.TryParse(line[4..].Trim(), out var ms) ? ms : 1000);
        else if (_paused && verb is not ("" or "screen" or "resume"))
            message = "the app is in the background: resume first";
        else
            message = Looper.Invoke(() => Execute(line));
        Settle();
        return Looper.Invoke(() => Render(message));
    }

    // Waits until the app has done what the last input set off (or 5 s), and lets its own custom views appear.
    private void Settle()
    {
        for (var round = 0; round < 5; round++)
        {
            var started = Environment.TickCount64;
            do Thread.Sleep(20);
            while (Looper.Busy(150) && Environment.TickCount64 - started < 5000);
            if (!Looper.Invoke(AttachCustomViews))
                return;
        }
    }

    // The renderer's part: the shell section shows its content page (created on first show), and the views whose
    // handlers the app registered itself get their handler when on screen, their SurfaceView attached or detached as
    // it comes on or goes off screen.
    private bool AttachCustomViews()
    {
        var changed = false;
        if (Window.Page is Shell { CurrentItem.CurrentItem.CurrentItem: IShellContentController content } && content.Page == null)
        {
            content.GetOrCreateContent();
            changed = true;
        }
        // The window lays its current page out over the whole screen.
        if (CurrentPage is { } page && page.Bounds != ScreenBounds)
        {
            page.Layout(ScreenBounds);
            changed = true;
        }
        var onScreen = new HashSet<SurfaceView>();
        var visible = VisibleElements().ToList();
        foreach (var element in visible)
        {
            if (element.Handler == null && _windowContext.Handlers.GetHandlerType(element.GetType())?.Assembly == AppAssembly)
            {
                element.ToHandler(_windowContext);
                changed = true;
            }
            if (element.Handler?.PlatformView is SurfaceView view && !_paused)
            {
                onScreen.Add(view);
                changed |= LayOut((VisualElement)element);
            }
        }
        foreach (var view in _attached.Except(onScreen).ToList())
        {
            view.OnDetachedFromWindow();
            _attached.Remove(view);
            changed = true;
        }
        foreach (var view in onScreen.Except(_attached))
        {
            // Laid out 16:9 across the display's width (nothing measures views here), then its surface is created.
            var width = (int)_essentials.MainDisplayInfo.Width;
            if (view.Width == 0)
                view.Layout(0, 0, width, width * 9 / 16);
            view.OnAttachedToWindow();
            _attached.Add(view);
            changed = true;
        }
        return (IsTv && DropFocusOffScreen(visible)) | changed;
    }

    // A custom view and its holders up to the nearest one the app gave a size (else 16:9 across the display) are
    // laid out filling that size (nothing else measures views here). The page's own layout passes, which measure these
    // views as empty, are undone each time; only a size not given before counts as a change.
    private readonly Dictionary<VisualElement, Size> _laidOut = [];

    private bool LayOut(VisualElement view)
    {
        var chain = new List<VisualElement>();
        for (var v = view; v is not (null or Page); v = v.Parent as VisualElement)
        {
            chain.Add(v);
            if (v.WidthRequest >= 0 && v.HeightRequest >= 0)
                break;
        }
        var width = ScreenBounds.Width;
        var size = chain[^1] is { WidthRequest: >= 0, HeightRequest: >= 0 } top ? new Size(top.WidthRequest, top.HeightRequest) : new Size(width, width * 9 / 16);
        var changed = chain.Any(v => v.Bounds.Size != size) && !(_laidOut.TryGetValue(view, out var given) && given == size);
        _laidOut[view] = size;
        foreach (var v in chain)
            v.Layout(new Rect(Point.Zero, size));
        return changed;
    }

    private void AttachPage(Element element)
    {
        if (element is Page { Handler: null } page)
            page.Handler = new PageHandler(_windowContext, _activity);
        // The app's own views get their handler as they join the window, shown or not, as the renderer gives them.
        else if (element.Handler == null && _windowContext.Handlers.GetHandlerType(element.GetType())?.Assembly == AppAssembly)
            element.ToHandler(_windowContext);
    }

    private string? Execute(string line)
    {
        var space = line.IndexOf(' ');
        var verb = (space < 0 ? line : line[..space]).ToLowerInvariant();
        var arg = space < 0 ? "" : line[(space + 1)..].Trim();
        switch (verb)
        {
            case "" or "screen":
                return null;
            case "tap":
                return Tap(arg);
            case "press" or "release":
                if (Find(arg, e => e is IButton) is not IButton button)
                    return NotFound(arg);
                if (verb == "press") button.Pressed(); else button.Released();
                return null;
            case "type":
                return Type(arg);
            case "toggle":
                switch (Find(arg, e => e is Switch or CheckBox))
                {
                    case Switch s: s.IsToggled = !s.IsToggled; return null;
                    case CheckBox c: c.IsChecked = !c.IsChecked; return null;
                    default: return NotFound(arg);
                }
            case "answer":
                return _dialogs.LastOrDefault() is { } dialog && dialog.Buttons.FirstOrDefault(b => b.Trim() == arg) is { } pick ? Close(dialog, pick) : NotFound(arg);
            case "back":
                return Back();
            case "menu":
                return Menu(arg);
            case "swipe" or "pinch" or "doubletap":
                return Touch(verb, arg);
            case "scroll":
                return Scroll(arg);
            case "key":
                return Key(arg);
            case "rotate":
                return Rotate(arg);
            case "pause":
                return Pause();
            case "resume":
                return _paused ? Resume(true) : "already in foreground";
            default:
                return $"unknown command '{verb}'; commands: screen, tap, press, release, type, toggle, answer, back, menu, " +
                    "swipe, pinch, doubletap, scroll, key, rotate, pause, resume, wait, quit";
        }
    }

    private static string NotFound(string what) => $"nothing on screen matches '{what}'";

    private string? Type(string arg)
    {
        // The target is the longest leading part of the argument that names an input field.
        var words = arg.Split(' ');
        for (var n = words.Length; n > 0; n--)
            if (Find(string.Join(' ', words[..n]), e => e is InputView) is InputView input)
            {
                input.Text = string.Join(' ', words[n..]);
                return null;
            }
        return NotFound(arg);
    }

    // Android back: closes a dialog or a popup window first, then asks the page (OnBackButtonPressed) and MAUI's
    // navigation; when nothing takes it, the activity goes to the background.
    private string? Back()
    {
        if (_dialogs.LastOrDefault() is { } dialog)
            return Close(dialog, null);
        if (Android.Widget.PopupWindow.Showing.LastOrDefault(p => p.Focusable) is { } popup)
        {
            popup.Dismiss();
            return null;
        }
        if (!((IWindow)Window).BackButtonClicked())
            return Pause();
        return null;
    }

    private string? Menu(string title)
    {
        if (Window.Page is not Shell shell)
            return "no flyout menu on this page";
        if (_drawer?.DrawerLockMode == AndroidX.DrawerLayout.Widget.DrawerLayout.LockModeLockedClosed && CurrentPage is { } page && !Shell.GetNavBarIsVisible(page))
            return "the flyout is locked closed";
        shell.FlyoutIsPresented = true;
        if (title.Length == 0)
            return null;
        if (shell.FlyoutContent is Element || shell.FlyoutContentTemplate != null)
            return Tap(title);
        var item = shell.Items.FirstOrDefault(i => i.FlyoutItemIsVisible && i.Title == title);
        if (item == null)
            return NotFound(title);
        shell.CurrentItem = item;
        shell.FlyoutIsPresented = false;
        return null;
    }

    // Gestures on a GraphicsView through its touch interface: swipe <name> x1 y1 x2 y2; pinch <name> x y scale;
    // doubletap <name> x y.
    private string? Touch(string verb, string arg)
    {
        var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var numbers = parts.Skip(1).Select(p => float.TryParse(p, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : float.NaN).ToArray();
        if (parts.Length == 0 || Find(parts[0], e => e is IGraphicsView) is not IGraphicsView view)
            return NotFound(parts.FirstOrDefault() ?? "");
        if (numbers.Any(float.IsNaN) || numbers.Length != (verb == "doubletap" ? 2 : verb == "pinch" ? 3 : 4))
            return $"usage: {verb} <name> " + (verb == "doubletap" ? "x y" : verb == "pinch" ? "x y scale" : "x1 y1 x2 y2");
        // Nothing measures views here: one not laid out yet spans the screen's width at its requested height (else 16:9).
        if (view is VisualElement { Width: <= 0 } touched)
            touched.Layout(new Rect(0, 0, ScreenBounds.Width, touched.HeightRequest > 0 ? touched.HeightRequest : ScreenBounds.Width * 9 / 16));
        if (verb == "doubletap")
        {
            var p = new PointF(numbers[0], numbers[1]);
            view.StartInteraction([p]);
            view.EndInteraction([p], true);
            view.StartInteraction([p]);
            view.EndInteraction([p], true);
            return null;
        }
        // Swipe: one finger from the first point to the second; pinch: two fingers 100 apart about the point,
        // ending scale times as far apart.
        PointF[] At(float t) => verb == "swipe"
            ? [new PointF(numbers[0] + (numbers[2] - numbers[0]) * t, numbers[1] + (numbers[3] - numbers[1]) * t)]
            : [new PointF(numbers[0] - 50 * (1 + (numbers[2] - 1) * t), numbers[1]), new PointF(numbers[0] + 50 * (1 + (numbers[2] - 1) * t), numbers[1])];
        view.StartInteraction(At(0));
        for (var step = 1; step <= 5; step++)
            view.DragInteraction(At(step / 5f));
        view.EndInteraction(At(1), true);
        return null;
    }

    // A finger moves a list to its top or its end (scroll <name> top|end).
    private string? Scroll(string arg)
    {
        var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || parts[1] is not ("top" or "end"))
            return "usage: scroll <name> top|end";
        if (Find(parts[0], e => e is ItemsView) is not ItemsView list)
            return NotFound(parts[0]);
        ScrollList(list, parts[1] == "top" ? 0 : int.MaxValue);
        return null;
    }

    // The list view's scroll listener, for a list of rows 100 high with 8 on screen: when the list moved, the first
    // and last rows seen, offset and delta, and near the end that few items remain. The app's ScrollTo moves it too.
    private void ScrollList(ItemsView list, int first)
    {
        var count = list.ItemsSource?.Cast<object>().Count() ?? 0;
        first = Math.Max(0, Math.Min(first, count - 8));
        var last = Math.Min(count, first + 8) - 1;
        var delta = first * 100.0 - _scrollOffsets.GetValueOrDefault(list);
        _scrollOffsets[list] = first * 100.0;
        if (delta == 0)
            return;
        list.SendScrolled(new ItemsViewScrolledEventArgs
        {
            FirstVisibleItemIndex = first, CenterItemIndex = (first + last) / 2, LastVisibleItemIndex = last,
            VerticalOffset = first * 100.0, VerticalDelta = delta
        });
        if (list.RemainingItemsThreshold >= 0 && count - 1 - last <= list.RemainingItemsThreshold)
            list.SendRemainingItemsThresholdReached();
    }

    // A remote or keyboard key: down then up to the focused native view; Back that no view takes goes to the activity.
    private string? Key(string arg)
    {
        if (!Enum.TryParse<Keycode>(arg, true, out var code))
            return $"unknown key '{arg}'; keys: {string.Join(", ", Enum.GetNames<Keycode>())}";
        // An open dialog's or focusable popup's window has the keys: Back closes it.
        if (_dialogs.Count > 0 || Android.Widget.PopupWindow.Showing.Any(p => p.Focusable))
            return code == Keycode.Back ? Back() : null;
        var handled = false;
        foreach (var action in new[] { KeyEventActions.Down, KeyEventActions.Up })
            handled |= Android.Views.View.FocusedView?.DispatchKeyEvent(new KeyEvent(action, code)) == true;
        return !handled && code == Keycode.Back ? Back() : null;
    }

    // The user turns the device: the sensor reports its angle, and the screen follows unless the activity asked
    // for a fixed orientation.
    private string? Rotate(string arg)
    {
        if (arg is not ("landscape" or "portrait"))
            return "usage: rotate landscape|portrait";
        _heldPortrait = arg == "portrait";
        Orient();
        OrientationEventListener.Report(_heldPortrait ? 0 : 270);
        return null;
    }

    // The screen's orientation (a TV's never turns): the one the activity asks for, else the way the device is held.
    private void Orient()
    {
        var portrait = _activity.RequestedOrientation switch
        {
            ScreenOrientation.Landscape or ScreenOrientation.SensorLandscape => false,
            ScreenOrientation.Portrait or ScreenOrientation.SensorPortrait => true,
            _ => _heldPortrait
        };
        if (IsTv || portrait == (_essentials.MainDisplayInfo.Orientation == Microsoft.Maui.Devices.DisplayOrientation.Portrait))
            return;
        var orientation = portrait ? Android.Content.Res.Orientation.Portrait : Android.Content.Res.Orientation.Landscape;
        _application.Resources.Configuration.Orientation = orientation;
        _activity.Resources.Configuration.Orientation = orientation;
        _essentials.SetDisplay(portrait);
        ((IWindow)Window).FrameChanged(ScreenBounds);
        AttachCustomViews();
    }

    private Rect ScreenBounds => new(0, 0, _essentials.MainDisplayInfo.Width / _essentials.MainDisplayInfo.Density, _essentials.MainDisplayInfo.Height / _essentials.MainDisplayInfo.Density);

    // The user leaves the app (home): the activity pauses and stops, the window deactivates and stops (App.OnSleep),
    // and surfaces are destroyed.
    private string Pause()
    {
        _activity.OnWindowFocusChanged(false);
        _activity.PerformPause();
        ((IWindow)Window).Deactivated();
        ((IWindow)Window).Stopped();
        _paused = true;
        AttachCustomViews();
        return "app in background";
    }

    // The user comes back (the first start too): the window resumes (App.OnResume) and activates, the activity
    // resumes and gets the focus.
    private string? Resume(bool restart)
    {
        if (restart)
            ((IWindow)Window).Resumed();
        _paused = false;
        _activity.PerformResume();
        ((IWindow)Window).Activated();
        _activity.OnWindowFocusChanged(true);
        return null;
    }

    // Closes the app: background, then the window is destroyed and the main thread ends.
    public void Stop()
    {
        if (!Looper.IsCurrent)
        {
            Looper.Invoke(() => { Stop(); return 0; });
            return;
        }
        if (!_paused)
            Pause();
        ((IWindow)Window).Destroying();
        Toast.Shown -= OnToast;
        foreach (var popup in Android.Widget.PopupWindow.Showing)
            popup.Dismiss();
        Looper.Quit();
    }

    internal void Note(string text)
    {
        lock (_notes)
            _notes.Add(text);
    }

    private void OnToast(IToast toast) => Note($"toast: {toast.Text}");

    // A dialog the user answers: an alert or action sheet (buttons), or a text input such as the file picker's path.
    internal Task<string?> ShowDialog(string? title, string? message, string?[] buttons)
    {
        var dialog = new Dialog(title, message, buttons.Where(b => !string.IsNullOrEmpty(b)).ToArray()!, new(TaskCreationOptions.RunContinuationsAsynchronously));
        Looper.Post(() => _dialogs.Add(dialog));
        return dialog.Result.Task;
    }

    private string? Close(Dialog dialog, string? answer)
    {
        _dialogs.Remove(dialog);
        dialog.Result.SetResult(answer);
        return null;
    }

    private sealed record Dialog(string? Title, string? Message, string[] Buttons, TaskCompletionSource<string?> Result);
}
