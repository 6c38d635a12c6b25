// Stand-in for the CommunityToolkit.Maui members that src/ calls (NuGet does not serve that package here). A shown
// toast raises Toast.Shown, which the device program prints on its screen.
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration { Short, Long }

    public interface IToast
    {
        string Text { get; }
        ToastDuration Duration { get; }
        Task Show(CancellationToken token = default);
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    public sealed class Toast : IToast
    {
        private Toast(string text, ToastDuration duration)
        {
            Text = text;
            Duration = duration;
        }

        public static event Action<IToast>? Shown;

        public string Text { get; }
        public ToastDuration Duration { get; }

        public static IToast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14) => new Toast(message, duration);

        public Task Show(CancellationToken token = default)
        {
            Shown?.Invoke(this);
            return Task.CompletedTask;
        }
    }
}
