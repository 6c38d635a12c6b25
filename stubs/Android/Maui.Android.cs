// Stand-in for MAUI's Android-only types (MauiApplication, MauiAppCompatActivity, ToPlatform) and for the resource
// designer that the Android build generates from src/Platforms/Android/Resources.
namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership) { }

        protected abstract MauiApp CreateMauiApp();

        public IServiceProvider Services { get; private set; } = null!;
        public IApplication Application { get; private set; } = null!;

        // Builds the MauiApp and makes this the current platform application, as Android's MAUI layer does on start.
        public virtual void OnCreate()
        {
            IPlatformApplication.Current = this;
            var mauiApp = CreateMauiApp();
            Services = mauiApp.Services;
            Application = Services.GetRequiredService<IApplication>();
        }
    }

    public class MauiAppCompatActivity : Android.App.Activity
    {
    }
}

namespace Microsoft.Maui.Platform
{
    public static class ColorExtensions
    {
        public static Android.Graphics.Color ToPlatform(this Microsoft.Maui.Graphics.Color color)
        {
            color.ToRgba(out byte r, out byte g, out byte b, out byte a);
            return new Android.Graphics.Color(r, g, b, a);
        }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    public class ResourceConstant
    {
        public static class Color
        {
            public const int color_primary = 0x7f050000;
        }
    }
}
