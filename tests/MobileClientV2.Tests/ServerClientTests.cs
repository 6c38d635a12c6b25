/*
 * Tests the app's HTTP client, its multipart audio reader and archive demuxer, and its reading of
 * export status and event search results, all without a device. LocalServer runs an HttpListener
 * on a free loopback port, records each request and answers with whatever the test's function
 * returns. TrickleStream hands a fixed body out in small reads, so the parsers are tried at every
 * split point. Config and Api are built once in the static constructor over a fresh app data
 * folder, so every test shares one settings row and client ID.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.Maui.Storage;
using MobileClientV2.Enums;
using MobileClientV2.Extensions;
using MobileClientV2.Models;
using MobileClientV2.Models.CSPE;
using MobileClientV2.Services;
using Xunit;

namespace MobileClientV2.Tests;

// The app's client code against a listener on 127.0.0.1 that answers what each test gives it.
public class ServerClientTests
{
    private static readonly ConfigurationService Config;
    private static readonly HttpApiService Api;

    static ServerClientTests()
    {
        // ConfigurationService keeps its database in FileSystem.AppDataDirectory, which the device installs.
        var folder = TestFileSystem.UseNewFolder();
        // The Settings table is created in the new folder's database before ConfigurationService
        // is built over it.
        using (var db = new SQLite.SQLiteConnection(Path.Combine(folder, "Configuration.db")))
            db.CreateTable<Settings>();
        Config = new ConfigurationService();
        // Api's clients come from a factory over the same Config, so the client ID it sends is the
        // one stored in settings.
        Api = new HttpApiService(new ServerHttpClientFactory(Config));
    }

    [Fact]
    public async Task LoginCheckTellsSuccessWrongLoginAndUnreachable()
    {
        // The header the listener accepts: "Basic " followed by the base64 of user:password in
        // UTF-8.
        var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:secret"));
        // Answers 200 with a user name only for exactly that header; any other header gets 401.
        using var listener = new LocalServer(request =>
            request.Authorization == basic ? (200, "application/json", "{\"userName\":\"admin\"}"u8.ToArray()) : (401, "text/plain", []));

        var ok = await Api.CheckAuthorizationAsync(listener.Server("admin", "secret"));
        var wrong = await Api.CheckAuthorizationAsync(listener.Server("admin", "wrong"));
        // A port that FreePort took and released has no listener, so the check must report
        // unreachable rather than throw.
        var down = await Api.CheckAuthorizationAsync(new Server { IP = "127.0.0.1", Port = FreePort(), Protocol = "" });

        Assert.True(ok.IsSuccess);
        Assert.Equal("/api/v1/auth", listener.Requests[0].Path);
        // The client sends its ID in the X-Client-ID header, which LocalServer records as
        // ClientId.
        Assert.Equal((await Config.GetSettingsAsync()).ClientID.ToString(), listener.Requests[0].ClientId);
        // A 401 is a failed login rather than an unreachable server, so both flags are false.
        Assert.False(wrong.IsSuccess || wrong.ServerUnreachable);
        Assert.Equal(Localizer.GetString("HttpApiService_IncorrectLogin"), wrong.ErrorMessage);
        Assert.True(down.ServerUnreachable && !down.IsSuccess);
        Assert.Equal(Localizer.GetString("HttpApiService_ServerUnavailable"), down.ErrorMessage);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(7)]
    public async Task AudioStreamGivesPcmAndFormatOfEachPart(int readSize)
    {
        // Two parts with different sample rates and channel counts. Part adds each Content-Length,
        // and the last line closes the body.
        var body = Part("audio", "audio/L16", [1, 2, 3, 4], "X-Sample-Frequency: 8000\r\nX-Bits-Per-Sample: 16\r\nX-Channels: 1\r\n")
            + Part("audio", "audio/L16", [5, 6, 7, 8, 9, 10], "X-Sample-Frequency: 48000\r\nX-Bits-Per-Sample: 16\r\nX-Channels: 2\r\n")
            + "--audio--\r\n";
        // Read sizes of 1 and 7 split headers, boundaries and payloads at different places.
        using var audio = new MultipartAudioPayloadStream(new TrickleStream(Encoding.Latin1.GetBytes(body), readSize));
        var buffer = new byte[16];

        // The first read must already know the first part's format, taken from that part's
        // headers.
        var first = await audio.ReadAsync(buffer);
        Assert.Equal((8000, 1, 16), (audio.SampleFrequency, audio.NumberOfChannels, audio.BitsPerSample));
        var pcm = buffer[..first].ToList();
        int read;
        while ((read = await audio.ReadAsync(buffer)) > 0)
            pcm.AddRange(buffer[..read]);

        // All reads together give only the payload bytes of both parts, in order, with nothing
        // from boundaries or headers between them.
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, pcm);
        Assert.Equal((48000, 2), (audio.SampleFrequency, audio.NumberOfChannels));
    }

    [Theory]
    [InlineData(1)]
    [InlineData(5)]
    [InlineData(4096)]
    public async Task DemuxerSplitsVideoAudioAndStateAcrossReads(int readSize)
    {
        // The first video part has no Content-Length and holds bytes that look like the start of a boundary.
        var body = "--archive\r\nContent-Type: image/jpeg\r\nX-Timestamp: 2026-12-14T10:00:00Z\r\n\r\n\xFF\xD8\r\n--archiv\xFF\xD9\r\n"
            + Part("archive", "audio/L16", [1, 0, 2, 0], "X-Sample-Frequency: 16000\r\nX-Bits-Per-Sample: 16\r\nX-Channels: 1\r\n")
            + Part("archive", "application/json", "{\"speed\":1,\"time\":\"2026-12-14T10:00:00Z\"}"u8.ToArray())
            + Part("archive", "video/h264", [0, 0, 0, 1, 0x65, 0x88])
            + "--archive--\r\n";
        // Audio frames and state texts arrive through the demuxer's events, while video comes out
        // as one stream.
        var audio = new List<ArchiveMultipartFrame>();
        var states = new List<string>();
        using var demuxer = new ArchiveDemuxer(new TrickleStream(Encoding.Latin1.GetBytes(body), readSize));
        demuxer.PcmFrameReady += audio.Add;
        demuxer.StateReceived += states.Add;
        demuxer.Start(CancellationToken.None);

        var video = new MemoryStream();
        // Returns once the demuxer ends the video stream at the closing boundary.
        await demuxer.VideoStream.CopyToAsync(video);

        // The JPEG payload ends just before the CRLF that precedes the next boundary, so the
        // partial "--archiv" inside it is kept as data. The H264 payload follows directly, because
        // both video parts go to one stream.
        Assert.Equal(Encoding.Latin1.GetBytes("\xFF\xD8\r\n--archiv\xFF\xD9").Concat(new byte[] { 0, 0, 0, 1, 0x65, 0x88 }), video.ToArray());
        var pcm = Assert.Single(audio);
        Assert.Equal((16000, 16, 1), (pcm.SampleFrequency, pcm.BitsPerSample, pcm.NumberOfChannels));
        Assert.Equal(new byte[] { 1, 0, 2, 0 }, pcm.Payload);
        // The JSON part is raised once, as its unchanged text.
        Assert.Equal("{\"speed\":1,\"time\":\"2026-12-14T10:00:00Z\"}", Assert.Single(states));
    }

    [Fact]
    public async Task ExportStatusIsParsedAndFailuresGiveNull()
    {
        using var listener = new LocalServer(request => request.Path switch
        {
            "/api/v1/archive/exports/a" => (200, "application/json", "{\"status\":\"exporting\",\"percent\":40,\"error\":\"\"}"u8.ToArray()),
            "/api/v1/archive/exports/b" => (200, "application/json", "{\"status\":\"ERROR\",\"percent\":10,\"error\":\"disk full\"}"u8.ToArray()),
            _ => (404, "text/plain", [])
        });
        var server = listener.Server("admin", "secret");

        // Status a is exporting at 40. Status b is an error with its message, and its status in
        // capitals still counts as an error.
        var exporting = await Api.GetArchiveExportStatusAsync(server, "a");
        var failed = await Api.GetArchiveExportStatusAsync(server, "b");

        Assert.True(exporting!.IsExporting);
        Assert.Equal((40, ""), (exporting.Percent, exporting.Error));
        Assert.True(failed!.IsError);
        Assert.Equal((10, "disk full"), (failed.Percent, failed.Error));
        // A 404 and a server that cannot be reached both give null rather than an exception.
        Assert.Null(await Api.GetArchiveExportStatusAsync(server, "gone"));
        Assert.Null(await Api.GetArchiveExportStatusAsync(new Server { IP = "127.0.0.1", Port = FreePort() }, "a"));
    }

    [Fact]
    public async Task EventSearchSendsUtcRangeAndReadsEveryField()
    {
        const string xml = """
            <Events>
              <Event id="ev-1" type="human" typeDescription="Person" level="Warning" time="2026-12-14T10:00:05Z" cameraId="c1" cameraName="Gate" frameAttached="true">
                <ShortDescription>Short</ShortDescription><LongDescription>Long text</LongDescription><CsvDescription>a;b</CsvDescription>
                <Rect x="12.5" y="25" width="50" height="37.5"/>
              </Event>
              <Event id="ev-2" type="NoSuchType" typeDescription="" level="Info" time="2026-12-14T10:01:00Z" cameraId="c2" cameraName="Yard" frameAttached="false"/>
            </Events>
            """;
        using var listener = new LocalServer(_ => (200, "application/xml", Encoding.UTF8.GetBytes(xml)));
        var server = listener.Server("admin", "secret");
        // This ID is copied into every event's ServerID.
        server.ID = 7;
        var cameras = new List<Guid> { Guid.NewGuid(), Guid.NewGuid() };
        // A local time, so the query must carry its UTC conversion.
        var from = new DateTime(2026, 12, 14, 9, 0, 0, DateTimeKind.Local);

        var events = await Api.SearchEventsAsync(server, cameras, from, from.AddHours(2), loadSourceAsFile: true, CancellationToken.None);
        // A second search with no cameras checks that the cameras parameter is left out.
        await Api.SearchEventsAsync(server, [], from, from.AddHours(2), loadSourceAsFile: true, CancellationToken.None);

        string Utc(DateTime time) => time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
        // The range is sent as UTC in yyyy-MM-ddTHH:mm:ssZ form, with the camera IDs joined by
        // commas in the order given.
        Assert.Equal($"/api/v1/events?from={Utc(from)}&to={Utc(from.AddHours(2))}&cameras={cameras[0]},{cameras[1]}", listener.Requests[0].PathAndQuery);
        Assert.DoesNotContain("cameras", listener.Requests[1].PathAndQuery);

        var first = events[0];
        Assert.Equal((7, "ev-1", CameraEventType.Human, "Person", "Warning"), (first.ServerID, first.ID, first.Type, first.TypeDescription, first.Level));
        // The event's UTC time comes back converted to local time with Kind Local.
        Assert.Equal(new DateTime(2026, 12, 14, 10, 0, 5, DateTimeKind.Utc).ToLocalTime(), first.Time);
        Assert.Equal(DateTimeKind.Local, first.Time.Kind);
        Assert.Equal(("c1", "Gate", true), (first.CameraId, first.CameraName, first.IsFrameAttached));
        Assert.Equal(("Short", "Long text", "a;b"), (first.ShortDescription, first.LongDescription, first.CsvDescription));
        Assert.Equal((12.5, 25.0, 50.0, 37.5), (first.Rect.X, first.Rect.Y, first.Rect.Width, first.Rect.Height));
        Assert.Null(first.FrameSource);

        var second = events[1];
        // An unknown type becomes External, and its empty typeDescription is replaced by
        // External's user string.
        Assert.Equal((CameraEventType.External, false), (second.Type, second.IsFrameAttached));
        Assert.Equal(CameraEventType.External.ToUserString(), second.TypeDescription);
        // An event with no Rect element gets a null Rect.
        Assert.Null(second.Rect);
    }

    /// <summary>
    /// One part: boundary line, headers, Content-Length, a blank line, the payload and CRLF. Latin1
    /// maps each byte 0–255 to one character, so encoding the body back with Latin1 restores the
    /// payload bytes.
    /// </summary>
    private static string Part(string boundary, string type, byte[] payload, string headers = "") =>
        $"--{boundary}\r\nContent-Type: {type}\r\n{headers}Content-Length: {payload.Length}\r\n\r\n{Encoding.Latin1.GetString(payload)}\r\n";

    private static int FreePort()
    {
        // Port 0 lets the OS choose a free port, which is read and then released so a listener can
        // bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // Hands out its bytes at most readSize at a time, as a network body does.
    private sealed class TrickleStream(byte[] data, int readSize) : MemoryStream(data)
    {
        /// <summary>
        /// No read, sync or async, returns more than readSize bytes, so parsers see the body in
        /// pieces.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, readSize));
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default) =>
            base.ReadAsync(buffer[..Math.Min(buffer.Length, readSize)], token);
    }

    private sealed record SeenRequest(string Path, string PathAndQuery, string? ClientId, string? Authorization);

    private sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly int _port = FreePort();

        public LocalServer(Func<SeenRequest, (int status, string type, byte[] body)> answer)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            _listener.Start();
            // Each request is recorded before the answer function runs, so tests can inspect even
            // requests that were refused.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    var request = new SeenRequest(context.Request.Url!.AbsolutePath, context.Request.Url.PathAndQuery,
                        context.Request.Headers["X-Client-ID"], context.Request.Headers["Authorization"]);
                    Requests.Add(request);
                    var (status, type, body) = answer(request);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = type;
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Requests in the order received; tests read it after their awaited calls have returned.
        /// </summary>
        public List<SeenRequest> Requests { get; } = new();

        /// <summary>
        /// A Server entry for this listener over http, with the given user name and password.
        /// </summary>
        public Server Server(string user, string password) =>
            new() { IP = "127.0.0.1", Port = _port, Protocol = "http", Username = user, Password = password };

        /// <summary>
        /// Closing the listener stops the loop that answers requests.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
