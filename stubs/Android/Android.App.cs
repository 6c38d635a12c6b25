// Stand-in for Android: the Android.App, Android.Content, Android.OS types that src/ calls. The device program
// (stubs/AndroidDevice) sets the application context, the package name and the TV feature.
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.Views;
using Microsoft.Maui.ApplicationModel;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool Exported { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;
        public string[] Actions { get; }
        public string[]? Categories { get; set; }
    }

    public class Application : Context
    {
        // The process's application context.
        public static Context Context { get; set; } = new Context();
    }

    public class Activity : Context
    {
        private Window? _window;

        public Window Window => _window ??= new Window(this);
        private ScreenOrientation _requestedOrientation = ScreenOrientation.Unspecified;

        // The system turns the screen to the orientation asked for (the device program plays the system).
        public ScreenOrientation RequestedOrientation
        {
            get => _requestedOrientation;
            set { _requestedOrientation = value; OrientationRequested?.Invoke(); }
        }

        public event Action? OrientationRequested;

        public void RunOnUiThread(Action action) => MainThread.BeginInvokeOnMainThread(action);

        protected virtual void OnCreate(Android.OS.Bundle? savedInstanceState) { }
        protected virtual void OnPostCreate(Android.OS.Bundle? savedInstanceState) { }
        protected virtual void OnPause() { }
        protected virtual void OnResume() { }
        public virtual void OnWindowFocusChanged(bool hasFocus) { }

        // What the system calls to take the activity through its lifecycle (the device program plays the system).
        public void PerformCreate(Android.OS.Bundle? savedInstanceState) => OnCreate(savedInstanceState);
        public void PerformPostCreate(Android.OS.Bundle? savedInstanceState) => OnPostCreate(savedInstanceState);
        public void PerformResume() => OnResume();
        public void PerformPause() => OnPause();
    }
}

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public Resources Resources { get; } = new Resources();
        public AssetManager Assets { get; } = new AssetManager();
        public PackageManager PackageManager { get; } = new PackageManager();
        public string PackageName { get; set; } = "com.companyname.mobileclientv2";
        public Resources.Theme Theme { get; } = new Resources.Theme();
        /// <summary>
        /// Every id gives a new empty Drawable here, unlike Android, whose Context.getDrawable
        /// throws Resources.NotFoundException for an id that is not a resource.
        /// </summary>
        public Drawable? GetDrawable(int id) => new Drawable();
    }

    public static class Intent
    {
        public const string ActionMain = "android.intent.action.MAIN";
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 128, ScreenLayout = 256, UiMode = 512, ScreenSize = 1024, SmallestScreenSize = 2048, Density = 4096
    }

    public enum ScreenOrientation
    {
        Unspecified = -1, Landscape = 0, Portrait = 1, User = 2, Sensor = 4, SensorLandscape = 6, SensorPortrait = 7
    }

    public sealed class PackageManager : Java.Lang.Object
    {
        public const string FeatureLeanback = "android.software.leanback";
        // The system features the device has (the device program adds leanback for a TV).
        public HashSet<string> SystemFeatures { get; } = new();
        public bool HasSystemFeature(string name) => SystemFeatures.Contains(name);
    }
}

namespace Android.Content.Res
{
    public enum Orientation { Undefined = 0, Portrait = 1, Landscape = 2 }

    public sealed class Resources : Java.Lang.Object
    {
        // Colour resources by id (the app's colors.xml, loaded by the device program).
        public static Dictionary<int, int> Colors { get; } = new();
        public Configuration Configuration { get; } = new Configuration();
        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();

        public Android.Graphics.Color GetColor(int id, Theme? theme) =>
            Colors.TryGetValue(id, out var argb) ? new Android.Graphics.Color(argb) : throw new NotFoundException($"Resource ID #0x{id:x}");

        public sealed class Theme : Java.Lang.Object { }

        public sealed class NotFoundException : Java.Lang.Throwable
        {
            public NotFoundException(string message) : base(message) { }
        }
    }

    public sealed class Configuration : Java.Lang.Object
    {
        public Orientation Orientation { get; set; } = Orientation.Portrait;
    }

    public sealed class DisplayMetrics : Java.Lang.Object
    {
        /// <summary>
        /// Both values are fixed defaults here until set, whereas Android fills them from the
        /// device's screen.
        /// </summary>
        public float Density { get; set; } = 2.625f;
        public float ScaledDensity { get; set; } = 2.625f;
    }

    public sealed class AssetManager : Java.Lang.Object { }

    public sealed class ColorStateList : Java.Lang.Object
    {
        private ColorStateList(Android.Graphics.Color color) => DefaultColor = color;
        public Android.Graphics.Color DefaultColor { get; }
        public static ColorStateList ValueOf(Android.Graphics.Color color) => new(color);
    }
}

namespace Android.OS
{
    public sealed class Bundle : Java.Lang.Object { }

    public enum BuildVersionCodes { O = 26, P = 28, Q = 29, R = 30, S = 31, Tiramisu = 33 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always reports API level 34 here, whereas Android reports the running device's
            /// level, so any check of SdkInt against one of the codes above finds it at or past
            /// that code.
            /// </summary>
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)34;
        }
    }
}
