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
private sealed class PhysicalOrientationEventListener : OrientationEventListener
{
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

private async Task StartStreamsForCameraAsync(Camera? camera)
{
    if (camera == null) return;

    // Looks up this camera's entry in the repository by CameraID; that entry is what the stream
    // URI is built from.
    var lq = Program.GetRepository(_config).Cameras?.FirstOrDefault(x => x.CameraID == camera.CameraID);

    await StartMjpegDecodingAsync(
        streamUrl: GetStreamUri(lq),
        tokenFlow: ComputeAccessToken(_config, MacAddress),
        overlayLabel: null!,
        decoder: _mjpegDecoder);

    // The HQ tab colours follow EnableHighQ: yellow with black text when on, grey otherwise. The
    // length check skips this when the tab buttons are absent or too few.
    if (_tabBtns != null && _tabBtns.Length > Tab_HQ)
    {
        _tabBtns[Tab_HQ].TextColor = Color.FromArgb(EnableHighQ ? "#000000" : "#808080");
        _tabBtns[Tab_HQ].BackgroundColor = Color.FromArgb(EnableHighQ ? "#E6E648" : "#404040");
    }
}

    private void UpdateBottomLabels(object sender, EventArgs e)
    {
        SurveillanceLabel.Text = Localizer.GetString("CameraPage_BottomSurveillanceLabel");
        ArchiveLabel.Text = Localizer.GetString("CameraPage_BottomArchiveLabel");
        EventsLabel.Text = Localizer.GetString("CameraPage_BottomEventsLabel");
        PtzAdvancedLabel.Text = Localizer.GetString("CameraPage_AdvancedPTZLabel");
    }

    private async Task StartMjpegDecodingAsync(
    string streamUrl,
    Task<string> tokenFlow,
    string overlayLabel,
    FrameDecoder? decoder)
    {
        var format = decoder?.Format.ToString() ?? "UNKNOWN";
        Console.WriteLine($"=== STARTING {format.ToUpperInvariant()} DECODING ===");
        if (string.IsNullOrWhiteSpace(streamUrl) || decoder == null)
        {
            Console.WriteLine("=== INVALID PARAMS, ABORTING ===");
            return;
        }

        string token;
        try
        {
            // If obtaining the token fails, decoding does not start and the previous stream is
            // left running.
            token = await tokenFlow;
            Console.WriteLine($"Got token, length: {token?.Length ?? 0}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error getting token: {ex.Message}");
            return;
        }

        var newVersion = Interlocked.Increment(ref _streamVersion);
        var version = Interlocked.Read(ref _streamVersion);

        // The new source is swapped in before the old one is cancelled, so the older decode sees
        // cancellation while _decoderCts already belongs to this start.
        var previousCts = Interlocked.Exchange(ref _decoderCts, new CancellationTokenSource());
        try { previousCts?.Cancel(); } catch { }

        await Task.Run(async () =>
        {
            try
            {
                if (_mjpegDecoder != null)
                {
                    // Polls every 50 ms until the previous decode on this decoder reports it has
                    // stopped, so two decode loops never run on it at once. If IsDecoding never
                    // clears, this await never completes.
                    while (_mjpegDecoder.IsDecoding)
                        await Task.Delay(50);
                }
            }
            catch { }
        });

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            Loader.IsVisible = true;
            Loader.IsRunning = true;
        });

        if (decoder == null)
        {
            Console.WriteLine("Decoder not created, aborting");
            return;
        }

        // Read after the swap above so this start decodes under its own token.
        var cts = _decoderCts;

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            // Resets any zoom or pan left from the previous stream before frames start drawing.
            _camera.ScaleX = 1f;
            _camera.ScaleY = 1f;
            _camera.TranslationX = 0f;
            _camera.TranslationY = 0f;
            _camera.IsVisible = true;
            _mainCanvas.InvalidateSurface();
        });

        decoder.OverlayLabel = overlayLabel;
        // Caching is turned off for the live stream on every start.
        decoder.UseCache = false;

        _ = Task.Run(async () =>
        {
            try
            {
                Console.WriteLine($"[{format.ToUpperInvariant()}] decoding start");
                // Runs without being awaited, so this method returns once decoding has started;
                // the loader is hidden in finally whether decoding ends normally, by cancellation
                // or by error.
                await decoder!.StartDecoding(null, cts.Token);
                Console.WriteLine($"[{format.ToUpperInvariant()}] decoding finished");
            }
            catch (OperationCanceledException)
            {
            }
            catch (IllegalArgumentException ex)
            {
                Console.WriteLine($"[{format.ToUpperInvariant()}] " +
                                $"decoder released/invalid surface: {ex}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[{format.ToUpperInvariant()}] " +
                                $"decoding error: {ex}");
            }
            finally
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // A decode task from an older start can still finish after a newer start;
                    // comparing against the version captured here lets only the latest stream hide
                    // the loader, so a stale task cannot hide it while a newer stream is still
                    // loading.
                    if (version != Interlocked.Read(ref _streamVersion))
                        return;

                    Loader.IsVisible = false;
                    Loader.IsRunning = false;
                });
            }
        });
    }

private async Task HideAireOverlayWhenPTZStopsAsync(int cameraIndex, CancellationToken token)
{
    try
    {
        await Task.Delay(TimeSpan.FromSeconds(5), token);

        // Task.Delay throws on cancellation, so this check only covers cancellation that lands
        // between the delay ending and this line.
        if (token.IsCancellationRequested)
            return;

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

    private async Task StartStreamInfoOverlayLoopAsync()
    {
        var token = _streamInfoTokenSource.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                var now = DateTime.Now;
                var delta = now - _lastFpsUpdate;

                if (delta.TotalMilliseconds >= 2000)
                {
                    var frames = Interlocked.Exchange(ref _framesInSecond, 0);
                    // Frames are counted over a 2000 ms window, so the count is halved: 30 frames
                    // in the window give 15 fps.
                    var instantFps = frames * 1000.0 / 2000.0;

                    _fpsSamples.Enqueue((int)Math.Round(instantFps));
                    // Keeps the last five samples, so the shown rate is a moving average over
                    // about ten seconds; samples 10, 12, 14, 16, 18 show 14.
                    if (_fpsSamples.Count > 5)
                        _fpsSamples.Dequeue();

                    _currentFps = (int)Math.Round(_fpsSamples.Average());
                    _lastFpsUpdate = now;
                }

                // No frame has been received yet, so there is no time or gap to show; the overlay
                // stays hidden and the loop checks again in 250 ms.
                if (_lastFrameTime == DateTime.MinValue)
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        _streamInfoOverlayService?.Hide();
                    });

                    await Task.Delay(250, token);
                    continue;
                }

                var diff = DateTime.Now - _lastFrameTime;
                // More than three seconds without a frame switches the text to the no-frames
                // warning with the gap in whole seconds, e.g. "5s".
                var isWarning = diff.TotalSeconds > 3;

                var text = isWarning
                    ? $"FPS: {_currentFps}  |  {Localizer.GetString("CameraPage_NoFramesValue")} {diff.TotalSeconds:0}s"
                    : $"FPS: {_currentFps}  |  {_lastFrameTime:HH:mm:ss}";

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // The loop thread may have moved on by the time this runs, so page state and
                    // cancellation are checked again on the main thread before showing anything.
                    if (!_pageAppeared || token.IsCancellationRequested)
                    {
                        _streamInfoOverlayService?.Hide();
                        return;
                    }

                    if (!ShouldShowStreamInfoOverlay())
                    {
                        _streamInfoOverlayService?.Hide();
                        return;
                    }

                    _streamInfoOverlayService?.Update(
                        text,
                        isWarning);

                    _streamInfoOverlayService?.Show();
                    UpdateStreamInfoOverlayPosition();
                });

                await Task.Delay(250, token);
            }
        }
        catch (TaskCanceledException)
        {
        }
        catch (OperationCanceledException)
        {
        }
    }
}
