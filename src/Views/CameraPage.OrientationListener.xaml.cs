/*
 * Pieces of the camera page's code-behind. A nested listener forwards each raw
 * physical-orientation angle from Android to a callback given by its owner. A handler refills four
 * bottom labels with localized text. A delayed task hides the overlay menu on the main thread five
 * seconds after it starts, unless its token is cancelled first.
 */
#nullable disable
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Primitives;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using MobileClientV2.Models;
using MobileClientV2.Graphics.Common;
using MobileClientV2.Services;
using MobileClientV2.ViewModels;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.Views;
using Java.Lang;
using Encoding = System.Text.Encoding;
using Exception = System.Exception;
using Color = Microsoft.Maui.Graphics.Color;
using Size = Microsoft.Maui.Graphics.Size;
using Point = Microsoft.Maui.Graphics.Point;
using Rect = Microsoft.Maui.Graphics.Rect;
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Handlers;
using Path = Microsoft.Maui.Controls.Shapes.Path;
using String = System.String;
using Uri = System.Uri;
using Console = System.Console;
using Math = System.Math;
using Camera = MobileClientV2.Models.Camera;


namespace MobileClientV2.Views;

public partial class CameraPage : ContentPage
{
/// <summary>
/// Subclasses Android's OrientationEventListener so that sensor readings reach page code through a
/// plain delegate instead of an override in the page itself.
/// </summary>
private sealed class PhysicalOrientationEventListener : OrientationEventListener
{
    /// <summary>
    /// Set once in the constructor and invoked for every reading, with no filtering, threshold or
    /// thread switch in between.
    /// </summary>
    private readonly Action<int> _orientationChanged;

    public PhysicalOrientationEventListener(Context context, Action<int> orientationChanged)
        : base(context)
    {
        _orientationChanged = orientationChanged;
    }

    /// <summary>
    /// The angle is passed through unchanged to the callback given at construction.
    /// </summary>
    public override void OnOrientationChanged(int orientation)
    {
        _orientationChanged(orientation);
    }
}

    /// <summary>
    /// Has the (sender, EventArgs) shape so it can be attached directly to an event. It rereads all
    /// four resource keys on each call, so the labels show whatever the localizer returns at that
    /// moment.
    /// </summary>
    private void UpdateBottomLabels(object sender, EventArgs e)
    {
        SurveillanceLabel.Text = Localizer.GetString("CameraPage_BottomSurveillanceLabel");
        ArchiveLabel.Text = Localizer.GetString("CameraPage_BottomArchiveLabel");
        EventsLabel.Text = Localizer.GetString("CameraPage_BottomEventsLabel");
        PtzAdvancedLabel.Text = Localizer.GetString("CameraPage_AdvancedPTZLabel");
    }

/// <summary>
/// Waits five seconds and then hides the overlay menu. Cancelling the token during the wait stops
/// the hide, so a caller can postpone it by cancelling this call and starting a new one.
/// </summary>
private async Task HideOverlayWhenPTZStopsAsync(int cameraIndex, CancellationToken token)
{
    try
    {
        await Task.Delay(TimeSpan.FromSeconds(5), token);

        // Task.Delay throws on cancellation, so this check only covers cancellation that lands
        // between the delay ending and this line.
        if (token.IsCancellationRequested)
            return;

        // The continuation after the delay may resume off the UI thread, so the hide is posted to
        // the main thread. The null-conditional call skips it when no overlay service is set.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _overlayMenuService?.Hide();
        });
    }
    catch (TaskCanceledException)
    {
        // ignore
    }
}
}
