using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Android.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Handlers;
using MobileClientV2.Enums;
using MobileClientV2.Graphics.Common;
using MobileClientV2.Graphics.H264;
using MobileClientV2.Graphics.H265;
using MobileClientV2.Models;
using MobileClientV2.Models.CSPE;
using MobileClientV2.Platforms.Android;
using MobileClientV2.Services;
using MobileClientV2.Views;

namespace MobileClientV2.Tests;

// Rules of the live view: access units and the first key picture in the H.26x decoders (rendered by the
// stand-in MediaCodec), MJPEG frames, and the PTZ commands that CameraPage's buttons send.
public class LiveTests
{
    private const string H264 =
        "6742C00DD90150878888C044000003000400000300C83C50A920 68CE3880 419A " + // SPS 322x242, PPS, P before the IDR
        "658884 6540 419A " + // IDR in two slices (first_mb 0, then 1), P
        "09F0 419A 0605 419A " + // AUD, P, SEI, P
        "6742C00DD90150878888C044000003000400000300C83C50A920 68CE3880 6588 0B 09F0"; // SPS, PPS, IDR, end of stream

    private const string H265 =
        "40010C01FFFF01600000030090 42010101600000030090000003000003003CA00A480F9C9265959A4932BC05A02000000300200000030321 " +
        "4401C172B46240 020180 " + // VPS, SPS coded 328x248, PPS, TRAIL before the IRAP
        "260180 260100 020180 " + // IDR in two segments (first flag set, then clear), TRAIL
        "460150 020180 4E0105 020180 500105 " + // AUD, TRAIL, prefix SEI, TRAIL with suffix SEI
        "40010C01FFFF01600000030090 2A0180 4801 460150"; // VPS, CRA, end of sequence

    [Theory]
    [InlineData("h264", H264, 322, 242)]
    [InlineData("h265", H265, 328, 248)]
    public async Task H26xDecodersStartAtKeyPictureAndCutAccessUnits(string format, string nals, int width, int height)
    {
        var data = nals.Split(' ').SelectMany(nal => Convert.FromHexString("00000001" + nal)).ToArray();
        var decoder = new FrameDecoder(new MemoryStream(data), format);
        var surface = new Surface();
        int frames = 0;
        var size = (0, 0);
        decoder.FrameReady += _ => frames++;
        decoder.VideoSizeChanged += (w, h) => size = (w, h);
        (decoder.GetInternalDecoder() as H264StreamDecoder)?.SetSurface(surface);
        (decoder.GetInternalDecoder() as H265StreamDecoder)?.SetSurface(surface);

        await decoder.StartDecoding();

        // Pictures: the two-slice key picture, P, AUD+P, SEI+P (SEI after a slice cuts), the key picture after new
        // parameter sets; the slice before the first key picture is dropped.
        Assert.Equal(5, frames);
        Assert.Equal((5, width, height), (surface.FramesRendered, surface.FrameWidth, surface.FrameHeight));
        Assert.Equal((width, height), size);
    }

    [Fact]
    public async Task MjpegFramesAreSplitByMarkersAndOversizedOnesDropped()
    {
        static byte[] Jpeg(int width, int height, int padding = 0) =>
            [0xFF, 0xD8, 0xFF, 0xC0, 0, 11, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 1, 1, 0x11, 0,
             .. new byte[padding], 0xFF, 0xD9];
        var first = Jpeg(320, 240);
        byte[][] chunks =
        [
            [.. "--frame\r\nContent-Type: image/jpeg\r\n\r\n"u8, .. first[..1]], // FF | D8 split between reads
            [.. first[1..], .. "\r\n--frame\r\n"u8],
            Jpeg(640, 480, 4 * 1024 * 1024), // over 4 MiB: dropped
            [0xFF, 0xD8, 0x00, 0xFF, 0xD9], // no frame header: not a picture
            Jpeg(160, 120),
        ];
        var sizes = new List<string>();
        var decoder = new FrameDecoder(new ChunkStream(chunks), "mjpeg");
        decoder.FrameReady += bitmap => sizes.Add($"{bitmap.Width}x{bitmap.Height}");

        await decoder.StartDecoding();

        Assert.Equal(["320x240", "160x120"], sizes);
    }

    [Fact]
    public async Task PtzButtonsSendBasicOrAdvancedCommandsAndStopOnRelease()
    {
        using var server = new PtzRecorder();
        var page = NewCameraPage(server.Server);
        void Call(string handler) => typeof(CameraPage).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(page, [null, EventArgs.Empty]);
        var advanced = (Switch)page.FindByName("AdvancedPTZSwitch");
        var preset = (Label)page.FindByName("PresetLabel");

        Call("OnPTZLeftUpPressed");
        await server.WaitFor(1);
        Call("OnPTZMoveReleased");
        Call("OnPTZZoomInPressed");
        await server.WaitFor(2);
        Call("OnPTZZoomReleased");
        advanced.IsToggled = true;
        Call("OnPTZLeftUpPressed");
        await server.WaitFor(3);
        Call("OnPTZMoveReleased");
        await server.WaitFor(4);
        Call("OnPTZZoomOutPressed");
        await server.WaitFor(5);
        Call("OnPTZZoomReleased");
        await server.WaitFor(6);

        Call("OnPresetDownClicked");
        Assert.Equal("1", preset.Text);
        for (int i = 0; i < 300; i++)
            Call("OnPresetUpClicked");
        Assert.Equal("255", preset.Text);
        Call("OnPTZPresetSetClicked");
        await server.WaitFor(7);

        // Basic: the direction or zoom step, nothing on release. Advanced: StartMove at speed 3 and the angle
        // counter-clockwise from right, continuous zoom at speed 2, each stopped on release.
        Assert.Equal(new[]
        {
            "LeftUp   ", "ZoomIn   ", "StartMove  3 135", "StopMove   ", "StartZoomOut  2 ", "StopZoom   ", "SetPreset 255  ",
        }, server.Commands);
    }

    private static CameraPage NewCameraPage(Server server)
    {
        var folder = TestFileSystem.UseNewFolder();
        using (var db = new SQLite.SQLiteConnection(Path.Combine(folder, "Configuration.db")))
            db.CreateTable<Settings>();
        var config = new ConfigurationService();
        var services = new ServiceCollection().AddSingleton(config)
            .AddSingleton<IScreenAwakeService>(new ScreenAwakeService(config)).BuildServiceProvider();
        var handler = new AppHandler();
        handler.SetMauiContext(new MauiContext(services));
        new Application().Handler = handler;

        var factory = new ServerHttpClientFactory(config);
        return new CameraPage(server, new Camera { CameraID = Guid.NewGuid(), Name = "Gate", IsPtzMoveEnabled = true },
            new HttpApiService(factory), factory);
    }

    private sealed class AppHandler() : ElementHandler<IApplication, object>(ElementMapper)
    {
        protected override object CreatePlatformElement() => new();
    }

    // Gives the bytes one chunk a read at most, 50 ms apart: MJPEG is decoded at 25 frames a second at most.
    private sealed class ChunkStream(byte[][] chunks) : Stream
    {
        private int _chunk, _offset;

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default)
        {
            if (_chunk == chunks.Length)
                return 0;
            if (_offset == 0)
                await Task.Delay(50, token);
            int count = Math.Min(buffer.Length, chunks[_chunk].Length - _offset);
            chunks[_chunk].AsMemory(_offset, count).CopyTo(buffer);
            if ((_offset += count) == chunks[_chunk].Length)
                (_chunk, _offset) = (_chunk + 1, 0);
            return count;
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    // Answers PTZ commands on 127.0.0.1 and keeps them as "action preset speed angle".
    private sealed class PtzRecorder : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly int _port;

        public PtzRecorder()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            _port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    var body = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.InputStream);
                    lock (Commands)
                        Commands.Add(string.Join(" ", new[] { "action", "preset", "speed", "angle" }.Select(name => body.GetProperty(name).ToString())));
                    context.Response.Close();
                }
            });
        }

        public List<string> Commands { get; } = new();

        public Server Server => new() { IP = "127.0.0.1", Port = _port, Protocol = "http", Username = "admin", Password = "admin123" };

        public async Task WaitFor(int count)
        {
            for (int i = 0; i < 200 && Commands.Count < count; i++)
                await Task.Delay(10);
            Assert.Equal(count, Commands.Count);
        }

        public void Dispose() => _listener.Close();
    }
}
