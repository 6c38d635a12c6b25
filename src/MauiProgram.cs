/*
 * Builds the MauiApp with the App class, the Community Toolkit, font aliases, custom handlers for
 * the camera views and all dependency-injection registrations. Before the builder is configured,
 * it appends Android TV focus mappings to the Button and ImageButton handlers. A static flag keeps
 * a repeated call from appending them again. Singleton registrations share one instance for the
 * app's lifetime, while transient ones give a new instance on each resolution.
 */
using Microsoft.Extensions.Logging;

using MobileClientV2.Services;
using MobileClientV2.Interfaces;
using MobileClientV2.ViewModels;
using MobileClientV2.Views;
using MobileClientV2.Graphics.Common;
using MobileClientV2.Models.CSPE;
using CommunityToolkit.Maui;

using System.Net.Http.Headers;
using MobileClientV2.Platforms.Android;
using Android.Graphics.Drawables;
using Android.Content.Res;
using Android.Widget;
using Java.Lang.Reflect;
using AndroidX.AppCompat.Widget;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Graphics;

namespace MobileClientV2;

public static class MauiProgram
{
    /// <summary>
    /// Process-wide flag, set on the first call so the static handler mappers are extended only
    /// once.
    /// </summary>
    private static bool _androidTvFocusConfigured;

    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();

        // Runs before Build, so the mappings exist before any button handler is created.
        ConfigureAndroidTvFocus();

        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .ConfigureFonts(fonts =>
            {
                // The second argument is the alias that FontFamily values refer to.
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("Brands.otf", "FABrands");
                fonts.AddFont("Regular.otf", "FARegular");
                fonts.AddFont("Solid.otf", "FASolid");
            })
            .ConfigureMauiHandlers(handlers =>
            {
                // Camera and archive camera views are drawn by these custom handlers instead of a
                // default handler.
                handlers.AddHandler(typeof(CameraView), typeof(CameraViewHandler));
                handlers.AddHandler(typeof(ArchiveCameraView), typeof(ArchiveCameraViewHandler));
            });

        // --- Сервисы ---
        builder.Services.AddSingleton<DatabaseMigrationService>();
        // Singletons are created once and shared by every consumer.
        builder.Services.AddSingleton<IStatusBarService, StatusBarService>();
        builder.Services.AddSingleton<ConfigurationService>();
        builder.Services.AddSingleton<ServerHttpClientFactory>();
        // Every service that injects HttpClient gets this one instance, so changes to its default
        // headers or timeout affect all of them.
        builder.Services.AddSingleton<HttpClient>();
        builder.Services.AddSingleton<HttpApiService>();
        builder.Services.AddSingleton<ServerMonitorService>();
        builder.Services.AddSingleton<ICameraOverlayMenuService, CameraOverlayMenuService>();
        builder.Services.AddSingleton<IArchiveOverlayMenuService, ArchiveOverlayMenuService>();
        builder.Services.AddSingleton<ICameraStreamInfoOverlayService, CameraStreamInfoOverlayService>();
        builder.Services.AddSingleton<IScreenAwakeService, ScreenAwakeService>();
        // Transient: each consumer gets its own monitor with separate state.
        builder.Services.AddTransient<CameraMonitorService>();

        // --- ViewModels ---
        builder.Services.AddSingleton<LoadingViewModel>();
        // Transient view models are created anew each time they are resolved.
        builder.Services.AddTransient<ServersViewModel>();  
        builder.Services.AddTransient<CamerasViewModel>();
        builder.Services.AddSingleton<LayoutsViewModel>();
        builder.Services.AddSingleton<EventsViewModel>();
        builder.Services.AddSingleton<UserActionsViewModel>();
        builder.Services.AddSingleton<SettingsViewModel>();
        builder.Services.AddSingleton<AboutViewModel>();
        

        // Страницы
        builder.Services.AddSingleton<LoadingPage>();
        builder.Services.AddTransient<ServersPage>();
        builder.Services.AddTransient<CamerasPage>();
        builder.Services.AddSingleton<LayoutsPage>();
        builder.Services.AddSingleton<EventsPage>();
        builder.Services.AddSingleton<UserActionsPage>();
        builder.Services.AddSingleton<SettingsPage>();
        builder.Services.AddSingleton<AboutPage>();
        builder.Services.AddTransient<CameraPage>();
        builder.Services.AddTransient<AddProfilePage>();

        // After Build the service collection is fixed, so all registrations must come before this
        // call.
        return builder.Build();
    }

    static void ConfigureAndroidTvFocus()
    {
        // A second CreateMauiApp call would otherwise append the same mapping again, and it would
        // run twice per button.
        if (_androidTvFocusConfigured) return;
        _androidTvFocusConfigured = true;
        Microsoft.Maui.Handlers.ButtonHandler.Mapper.AppendToMapping("AndroidTvFocus", (handler, view) =>
        {
            // Checked on each mapping, so on non-TV devices buttons are untouched; on TV, making
            // buttons focusable even in touch mode lets the remote's D-pad move focus onto them.
            if (!AndroidTvDevice.IsTelevision) return;
            ((Android.Views.View)handler.PlatformView).Focusable = true;
            ((Android.Views.View)handler.PlatformView).FocusableInTouchMode = true;
        });

        // The same focus rule applied to image buttons.
        Microsoft.Maui.Handlers.ImageButtonHandler.Mapper.AppendToMapping("AndroidTvFocus", (handler, view) =>
        {
            if (!AndroidTvDevice.IsTelevision) return;
            ((Android.Views.View)handler.PlatformView).Focusable = true;
            ((Android.Views.View)handler.PlatformView).FocusableInTouchMode = true;
        });
    }
}
