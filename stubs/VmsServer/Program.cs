// Stands in for a VMS (video management) server, which can't be had here: it speaks the app's wire format
// (shared PROTOCOL.md) on 127.0.0.1 and answers from its data folder and from what it is sent.
// dotnet run --project stubs/VmsServer -- --urls http://127.0.0.1:11012 [--data <folder>] [--require-client-cert] [--log <file>]
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Server.Kestrel.Https;

string urls = "http://127.0.0.1:11012", log = Path.Combine(Path.GetTempPath(), "vmsserver", "useractions.log");
var dataDir = typeof(Vms).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "DataDir").Value!;
var requireCert = false;
var rest = new List<string>();
for (var i = 0; i < args.Length; i++)
    switch (args[i])
    {
        case "--urls": urls = args[++i]; break;
        case "--data": dataDir = args[++i]; break;
        case "--log": log = args[++i]; break;
        case "--require-client-cert": requireCert = true; break;
        default: rest.Add(args[i]); break;
    }
if (urls.Split(';').Any(u => new Uri(u).Host != "127.0.0.1"))
{
    Console.Error.WriteLine("Only 127.0.0.1 may be bound: " + urls);
    return 2;
}
Vms.Load(dataDir);
Media.Load(dataDir);
Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(log))!);

var builder = WebApplication.CreateBuilder(rest.ToArray());
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls(urls.Split(';'));
if (urls.Contains("https://"))
{
    // A self-signed certificate made at each start.
    using var rsa = RSA.Create(2048);
    var req = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    san.AddIpAddress(IPAddress.Loopback);
    san.AddDnsName("localhost");
    req.CertificateExtensions.Add(san.Build());
    using var made = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    var cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    Console.WriteLine($"TLS certificate {cert.Thumbprint}{(requireCert ? ", client certificate required" : "")}");
    builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h =>
    {
        h.ServerCertificate = cert;
        if (requireCert)
        {
            h.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
            h.AllowAnyClientCertificate();
        }
    }));
}
var app = builder.Build();
var ptz = new ConcurrentDictionary<Guid, Ptz>();
var logLock = new object();

// Each request line goes to the console; every /api request needs Basic auth of a user of the data folder.
app.Use(async (ctx, next) =>
{
    var h = ctx.Request.Headers.Authorization.ToString();
    var buf = new byte[h.Length];
    var login = h.StartsWith("Basic ") && Convert.TryFromBase64String(h[6..], buf, out var n) ? Encoding.UTF8.GetString(buf, 0, n) : null;
    var user = Vms.Data.Users.FirstOrDefault(u => login == $"{u.Name}:{u.Password}");
    Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} user={user?.Name ?? "-"} client={ctx.Request.Headers["X-Client-ID"]}");
    if (ctx.Request.Path.StartsWithSegments("/api") && user == null)
    {
        ctx.Response.StatusCode = 401;
        ctx.Response.Headers.WWWAuthenticate = "Basic realm=\"VMS\"";
        return;
    }
    ctx.Items["user"] = user?.Name;
    await next();
});

var api = app.MapGroup("/api/v1");
IResult? Refuse(Cam? c) => c == null ? Results.NotFound() : c.IsDisabled ? Results.Problem("camera is disabled", statusCode: 503) : null;
int Fps(int? fps) => Math.Clamp(fps ?? Vms.Data.MediaFps, 1, 30);

api.MapGet("/auth", (HttpContext ctx) => Results.Json(new { userName = ctx.Items["user"] }));

api.MapGet("/cameras", () => Vms.Data.Cameras.Select(c =>
{
    var r = Vms.Recordings(c);
    return new
    {
        c.CameraID, c.Name, c.Description, c.ModelName, c.IsDisabled, c.IsAudioEnabled, c.IsSecondSourceEnabled,
        c.IsPtzMoveEnabled, c.IsPtzZoomEnabled, isAvailable = !c.IsDisabled, c.BaseSourceFormat, c.SecondSourceFormat,
        archiveStart = r.Count > 0 ? Vms.Iso(r[0].Start) : "", archiveEnd = r.Count > 0 ? Vms.Iso(r[^1].End) : ""
    };
}));

api.MapGet("/views", () => Vms.Data.Views);

// Live: the frame of the moment; the sample JPEGs are the only size there is.
api.MapGet("/cameras/{id:guid}/snapshot", (Guid id) => Refuse(Vms.Find(id))
    ?? Results.Bytes(Media.JpegAt(Media.Index(DateTime.UnixEpoch, DateTime.UtcNow)), "image/jpeg"));

api.MapGet("/cameras/{id:guid}/mjpeg", async (HttpContext ctx, Guid id, int? fps) =>
{
    if (Refuse(Vms.Find(id)) is { } refused)
        return refused;
    await Media.Mjpeg(ctx, Fps(fps));
    return Results.Empty;
});

api.MapGet("/cameras/{id:guid}/live", async (HttpContext ctx, Guid id, int? fps, string? format) =>
{
    var c = Vms.Find(id);
    if (Refuse(c) is { } refused)
        return refused;
    var fmt = format?.ToLowerInvariant() == "mjpeg" ? "mjpeg" : Archive.Format(c!);
    ctx.Response.Headers["X-Stream-Format"] = fmt;
    await (fmt == "mjpeg" ? Media.Mjpeg(ctx, Fps(fps)) : Media.Elementary(ctx, fmt, Fps(fps)));
    return Results.Empty;
});

api.MapGet("/cameras/{id:guid}/audio", async (HttpContext ctx, Guid id, string? codec) =>
{
    var c = Vms.Find(id);
    if (Refuse(c) is { } refused)
        return refused;
    if (!c!.IsAudioEnabled || !string.Equals(codec ?? "PCM", "PCM", StringComparison.OrdinalIgnoreCase))
        return Results.BadRequest("no such audio");
    await Media.Audio(ctx);
    return Results.Empty;
});

api.MapPost("/cameras/{id:guid}/ptz", (Guid id, PtzCommand cmd) =>
{
    if (Vms.Find(id) is not { } c)
        return Results.NotFound();
    var p = ptz.GetOrAdd(id, _ => new Ptz());
    if (p.Apply(c, cmd) is { } error)
        return Results.BadRequest(error);
    var state = p.State();
    Console.WriteLine($"ptz {c.Name} {cmd.Action}: {System.Text.Json.JsonSerializer.Serialize(state, System.Text.Json.JsonSerializerOptions.Web)}");
    return Results.Json(state);
});

api.MapGet("/useractions", () => Vms.Data.Actions);

api.MapPost("/useractions/{id}/execute", (HttpContext ctx, string id) =>
{
    if (Vms.Data.Actions.FirstOrDefault(a => a.Id == id) is not { } a)
        return Results.NotFound();
    if (a.IsDisabled)
        return Results.Conflict("action is disabled");
    var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} user action '{a.Id}' ({a.Name}) run by {ctx.Items["user"]}";
    lock (logLock)
        File.AppendAllText(log, line + Environment.NewLine);
    Console.WriteLine(line + " -> " + log);
    return Results.Json(new { success = true });
});

// Newest first: the app lists events in the order they come.
api.MapGet("/events", (string? from, string? to, string? cameras) =>
{
    var f = Vms.ParseTime(from) ?? DateTime.MinValue;
    var t = Vms.ParseTime(to) ?? DateTime.MaxValue;
    var ids = cameras?.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => Guid.TryParse(s, out var g) ? g : Guid.Empty).ToList();
    var xml = new XElement("Events", Vms.Data.Cameras.Where(c => ids == null || ids.Contains(c.CameraID))
        .SelectMany(c => Vms.EventsIn(c, f, t)).OrderByDescending(e => e.Time).Select(e => new XElement("Event",
            new XAttribute("id", e.Id), new XAttribute("type", e.Type), new XAttribute("typeDescription", e.Title),
            new XAttribute("level", e.Level), new XAttribute("time", Vms.Iso(e.Time)), new XAttribute("cameraId", e.Cam.CameraID),
            new XAttribute("cameraName", e.Cam.Name), new XAttribute("frameAttached", e.Frame ? "true" : "false"),
            new XElement("ShortDescription", e.Text),
            new XElement("LongDescription", $"{e.Title} on camera {e.Cam.Name} ({e.Cam.Description}) at {e.Time.ToLocalTime():yyyy-MM-dd HH:mm:ss}: {e.Text}"),
            new XElement("CsvDescription", $"{Vms.Iso(e.Time)};{e.Cam.Name};{e.Type};{e.Level};{e.Text}"),
            new XElement("Rect", new XAttribute("x", e.Rect[0]), new XAttribute("y", e.Rect[1]),
                new XAttribute("width", e.Rect[2]), new XAttribute("height", e.Rect[3])))));
    return Results.Text(xml.ToString(), "application/xml");
});

api.MapGet("/events/{id}/frame", (string id) => Vms.FindEvent(id) is { Frame: true } e && Vms.RecordingAt(e.Cam, e.Time) is { } q
    ? Results.Bytes(Media.JpegAt(Media.Index(q.Start, e.Time)), "image/jpeg") : Results.NotFound());

api.MapGet("/cameras/{id:guid}/archive/sequences", (Guid id, string? from, string? to) =>
{
    if (Vms.Find(id) is not { } c)
        return Results.NotFound();
    var f = Vms.ParseTime(from) ?? DateTime.MinValue;
    var t = Vms.ParseTime(to) ?? DateTime.MaxValue;
    return Results.Json(Vms.Recordings(c).Where(q => q.Start < t && q.End > f).Select(q => new
    {
        recordStart = Vms.Iso(q.Start), recordEnd = Vms.Iso(q.End), diskID = c.DiskID, reason = "Schedule", isFinished = q.Finished
    }));
});

api.MapGet("/cameras/{id:guid}/archive/snapshot", (Guid id, string? time) =>
    Vms.Find(id) is { } c && Vms.ParseTime(time) is { } t && Vms.RecordingAt(c, t) is { } q
        ? Results.Bytes(Media.JpegAt(Media.Index(q.Start, t)), "image/jpeg") : Results.NotFound());

api.MapPost("/archive/sessions", (OpenSession o) =>
{
    if (Vms.Find(o.CameraID) is not { } c || Vms.RecordingAtOrAfter(c, Vms.Utc(o.Start)) == null)
        return Results.NotFound();
    var sid = Guid.NewGuid().ToString("N");
    Archive.Sessions[sid] = new ArchiveSession(c, Vms.Utc(o.Start), o.Speed, string.Equals(o.Audio, "PCM", StringComparison.OrdinalIgnoreCase));
    return Results.Json(new { sessionId = sid });
});

api.MapGet("/archive/sessions/{sid}/stream", async (HttpContext ctx, string sid) =>
{
    if (!Archive.Sessions.TryGetValue(sid, out var s))
        return Results.NotFound();
    await Archive.Stream(ctx, s);
    return Results.Empty;
});

api.MapPut("/archive/sessions/{sid}/speed", (string sid, SpeedCommand cmd) =>
{
    if (!Archive.Sessions.TryGetValue(sid, out var s))
        return Results.NotFound();
    s.SetSpeed(cmd.Speed);
    return Results.Ok();
});

api.MapDelete("/archive/sessions/{sid}", (string sid) =>
{
    if (Archive.Sessions.TryRemove(sid, out var s))
        s.Closed.Cancel();
    return Results.Ok();
});

api.MapPost("/archive/exports", (ExportRequest r) =>
{
    if (Vms.Find(r.CameraID) is not { } c)
        return Results.NotFound();
    var file = Archive.Clip(c, Vms.Utc(r.Start), Vms.Utc(r.End));
    if (file.Length == 0)
        return Results.BadRequest("no recording in the interval");
    var eid = Guid.NewGuid().ToString("N");
    Archive.Exports[eid] = new Export(DateTime.UtcNow, file, Archive.Format(c));
    return Results.Json(new { exportId = eid });
});

api.MapGet("/archive/exports/{eid}", (string eid) =>
    Archive.Exports.TryGetValue(eid, out var e) ? Results.Json(Archive.Status(e)) : Results.NotFound());

api.MapGet("/archive/exports/{eid}/file", (string eid) =>
    !Archive.Exports.TryGetValue(eid, out var e) ? Results.NotFound()
    : (DateTime.UtcNow - e.Created).TotalSeconds < Archive.ExportSeconds ? Results.Conflict("export still running")
    : Results.Bytes(e.File, e.Format == "mjpeg" ? "image/jpeg" : "video/" + e.Format));

// Said once it listens: the tests wait for this line before their first request.
app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"VMS stand-in on {urls}, data {Path.GetFullPath(dataDir)}, user action log {Path.GetFullPath(log)}"));
app.Run();
return 0;

record OpenSession(Guid CameraID, DateTime Start, string? Scale, double Speed, bool Bookmarks, string? Audio);
record SpeedCommand(double Speed);
record ExportRequest(Guid CameraID, DateTime Start, DateTime End);
