// Stands in for a VMS (video management) server, which can't be had here: the sample media of its data folder
// (JPEG frames, H.264/H.265 Annex-B samples split into access units, a generated PCM tone) and multipart writing.
using System.Diagnostics;
using System.Text;

record Au(byte[] Bytes, bool Key);

static class Media
{
    public const int SampleRate = 8000;
    public static byte[][] Jpegs = [];
    public static Dictionary<string, Au[]> Video = new();
    public static double FrameMs => 1000.0 / Vms.Data.MediaFps;

    public static void Load(string dir)
    {
        var m = Path.Combine(dir, "media");
        Jpegs = Directory.GetFiles(m, "*.jpg").Order().Select(File.ReadAllBytes).ToArray();
        Video["h264"] = Split(File.ReadAllBytes(Path.Combine(m, "sample.h264")), false);
        Video["h265"] = Split(File.ReadAllBytes(Path.Combine(m, "sample.h265")), true);
    }

    /// <summary>
    /// Access units by NAL start codes: a new one begins at an access unit delimiter, or after a slice at a
    /// parameter set / prefix SEI or at a slice that starts a picture.
    /// </summary>
    static Au[] Split(byte[] d, bool hevc)
    {
        var units = new List<Au>();
        int auStart = 0;
        bool prevVcl = false, key = false;
        for (var i = 0; i + 3 < d.Length; i++)
        {
            if (d[i] != 0 || d[i + 1] != 0 || d[i + 2] != 1)
                continue;
            var sc = i > 0 && d[i - 1] == 0 ? i - 1 : i;
            var n = i + 3;
            var type = hevc ? (d[n] >> 1) & 63 : d[n] & 31;
            var vcl = hevc ? type < 32 : type is >= 1 and <= 5;
            var firstSlice = vcl && (d[n + (hevc ? 2 : 1)] & 0x80) != 0;
            var aud = type == (hevc ? 35 : 9);
            var prefix = hevc ? type is 32 or 33 or 34 or 39 : type is 6 or 7 or 8;
            if (sc > auStart && (aud || prevVcl && (vcl ? firstSlice : prefix)))
            {
                units.Add(new Au(d[auStart..sc], key));
                (auStart, key) = (sc, false);
            }
            key |= hevc ? type is >= 16 and <= 23 : type == 5;
            prevVcl = vcl;
            i = n;
        }
        units.Add(new Au(d[auStart..], key));
        return units.ToArray();
    }

    /// <summary>16-bit little-endian mono sine tone (440 Hz) from an absolute sample index, so it is seamless.</summary>
    public static byte[] Pcm(long first, int count)
    {
        var b = new byte[count * 2];
        for (var i = 0; i < count; i++)
            BitConverter.TryWriteBytes(b.AsSpan(i * 2), (short)(6000 * Math.Sin(2 * Math.PI * 440 * (first + i) / SampleRate)));
        return b;
    }

    /// <summary>Frame index inside a recording (or since 1970 for live); the sample loops.</summary>
    public static long Index(DateTime start, DateTime t) => (long)((t - start).TotalMilliseconds / FrameMs);

    public static byte[] JpegAt(long index) => Jpegs[index % Jpegs.Length];

    public static async Task Part(Stream s, string boundary, string type, byte[] body, CancellationToken ct, params string[] headers)
    {
        var head = $"--{boundary}\r\nContent-Type: {type}\r\n{string.Concat(headers.Select(h => h + "\r\n"))}Content-Length: {body.Length}\r\n\r\n";
        await s.WriteAsync(Encoding.ASCII.GetBytes(head), ct);
        await s.WriteAsync(body, ct);
        await s.WriteAsync("\r\n"u8.ToArray(), ct);
        await s.FlushAsync(ct);
    }

    public static string[] AudioHeaders => [$"X-Sample-Frequency: {SampleRate}", "X-Bits-Per-Sample: 16", "X-Channels: 1"];

    /// <summary>Sends whatever next(i) gives for i = 0, 1, 2… every ms milliseconds (no drift) until the client leaves.</summary>
    public static async Task Paced(HttpContext ctx, double ms, Func<long, Task> next)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            for (long i = 0; ; i++)
            {
                await next(i);
                var wait = (i + 1) * ms - sw.Elapsed.TotalMilliseconds;
                if (wait > 0)
                    await Task.Delay(TimeSpan.FromMilliseconds(wait), ctx.RequestAborted);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or IOException) { }
    }

    public static Task Mjpeg(HttpContext ctx, int fps)
    {
        ctx.Response.ContentType = "multipart/x-mixed-replace; boundary=frame";
        var first = Index(DateTime.UnixEpoch, DateTime.UtcNow);
        return Paced(ctx, 1000.0 / fps, i => Part(ctx.Response.Body, "frame", "image/jpeg", JpegAt(first + i), ctx.RequestAborted));
    }

    /// <summary>Raw Annex-B access units from the sample's start (an IDR/IRAP with its parameter sets), looped.</summary>
    public static Task Elementary(HttpContext ctx, string format, int fps)
    {
        ctx.Response.ContentType = "video/" + format;
        var aus = Video[format];
        return Paced(ctx, 1000.0 / fps, async i =>
        {
            await ctx.Response.Body.WriteAsync(aus[i % aus.Length].Bytes, ctx.RequestAborted);
            await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
        });
    }

    /// <summary>Live audio: one part of PCM every 100 ms.</summary>
    public static Task Audio(HttpContext ctx)
    {
        ctx.Response.ContentType = "multipart/mixed; boundary=audio";
        const int n = SampleRate / 10;
        return Paced(ctx, 100, i => Part(ctx.Response.Body, "audio", "audio/L16", Pcm(i * n, n), ctx.RequestAborted, AudioHeaders));
    }
}
