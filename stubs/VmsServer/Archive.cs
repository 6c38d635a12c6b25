// Stands in for a VMS (video management) server, which can't be had here: archive playback sessions and clip
// exports, both cut from the recordings of the camera's schedule with the sample media.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

class ArchiveSession(Cam cam, DateTime pos, double speed, bool audio)
{
    public readonly Cam Cam = cam;
    public readonly bool Audio = audio && cam.IsAudioEnabled;
    public readonly CancellationTokenSource Closed = new();
    public DateTime Pos = pos;
    public double Speed = speed;
    public TaskCompletionSource Changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void SetSpeed(double speed)
    {
        Speed = speed;
        Interlocked.Exchange(ref Changed, new(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult();
    }
}

record Export(DateTime Created, byte[] File, string Format);

static class Archive
{
    public const double ExportSeconds = 4;
    public static readonly ConcurrentDictionary<string, ArchiveSession> Sessions = new();
    public static readonly ConcurrentDictionary<string, Export> Exports = new();

    public static string Format(Cam c) => c.BaseSourceFormat.ToLowerInvariant();

    /// <summary>Moves back to the access unit that starts its GOP (an IDR/IRAP with parameter sets).</summary>
    static long KeyAtOrBefore(Au[] aus, long i)
    {
        while (!aus[i % aus.Length].Key)
            i--;
        return i;
    }

    static long KeyAtOrAfter(Au[] aus, long i)
    {
        while (!aus[i % aus.Length].Key)
            i++;
        return i;
    }

    /// <summary>
    /// The session's parts: a state part whenever the speed changes; then at each step the frame at the position
    /// (one JPEG or one access unit, from a key unit after a jump) and, at x1, its PCM. At speed 0 one frame and
    /// then nothing until the speed changes; faster than 25 parts/s it skips frames (H.26x: key units only).
    /// </summary>
    public static async Task Stream(HttpContext ctx, ArchiveSession s)
    {
        var fmt = Format(s.Cam);
        var aus = fmt == "mjpeg" ? null : Media.Video[fmt];
        ctx.Response.ContentType = "multipart/mixed; boundary=archive";
        ctx.Response.Headers["X-Stream-Format"] = fmt;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, s.Closed.Token);
        var ct = cts.Token;
        var body = ctx.Response.Body;
        var gop = aus == null ? 1 : Array.FindIndex(aus, 1, a => a.Key) is var g and > 0 ? g : aus.Length;
        var sw = Stopwatch.StartNew();
        double due = 0, sent = double.NaN;
        var needKey = true;
        try
        {
            while (true)
            {
                var changed = s.Changed.Task;
                var speed = s.Speed;
                if (Vms.RecordingAtOrAfter(s.Cam, s.Pos) is not { } q)
                {
                    // Past the end of the recordings: wait for more to be recorded.
                    await Task.WhenAny(Task.Delay(200, ct), changed);
                    due = sw.Elapsed.TotalMilliseconds;
                    continue;
                }
                if (s.Pos < q.Start)
                    (s.Pos, needKey) = (q.Start, true);
                if (speed != sent)
                {
                    await Media.Part(body, "archive", "application/json", JsonSerializer.SerializeToUtf8Bytes(new { speed, time = Vms.Iso(s.Pos) }), ct);
                    (sent, due) = (speed, sw.Elapsed.TotalMilliseconds);
                }
                var k = speed <= 0 ? 1 : Math.Max(1, (int)Math.Ceiling(speed * Vms.Data.MediaFps / 25));
                if (aus != null && k > 1)
                    k = (k + gop - 1) / gop * gop;
                var i = Media.Index(q.Start, s.Pos);
                if (aus != null && needKey)
                    i = KeyAtOrBefore(aus, i);
                else if (aus != null && k > 1)
                    i = KeyAtOrAfter(aus, i);
                var time = q.Start.AddMilliseconds(i * Media.FrameMs);
                if (time >= q.End)
                {
                    s.Pos = time;
                    continue;
                }
                var stamp = "X-Timestamp: " + time.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
                if (aus == null)
                    await Media.Part(body, "archive", "image/jpeg", Media.JpegAt(i), ct, stamp);
                else
                    await Media.Part(body, "archive", "video/" + fmt, aus[i % aus.Length].Bytes, ct, stamp);
                needKey = false;
                if (s.Audio && speed == 1)
                {
                    var n = (int)(Media.FrameMs * Media.SampleRate / 1000);
                    await Media.Part(body, "archive", "audio/L16", Media.Pcm(i * n, n), ct, [.. Media.AudioHeaders, stamp]);
                }
                s.Pos = time.AddMilliseconds(k * Media.FrameMs);
                if (speed <= 0)
                {
                    await changed.WaitAsync(ct);
                    continue;
                }
                due += k * Media.FrameMs / speed;
                var wait = due - sw.Elapsed.TotalMilliseconds;
                if (wait > 0)
                    await Task.WhenAny(Task.Delay(TimeSpan.FromMilliseconds(wait), ct), changed);
                ct.ThrowIfCancellationRequested();
            }
        }
        catch (Exception e) when (e is OperationCanceledException or IOException) { }
    }

    /// <summary>The recorded stream bytes of [start, end): JPEGs or access units (from a key unit) of each recording in it.</summary>
    public static byte[] Clip(Cam c, DateTime start, DateTime end)
    {
        var fmt = Format(c);
        using var ms = new MemoryStream();
        foreach (var q in Vms.Recordings(c).Where(q => q.Start < end && q.End > start))
        {
            var from = Media.Index(q.Start, start > q.Start ? start : q.Start);
            var to = Media.Index(q.Start, end < q.End ? end : q.End);
            if (fmt != "mjpeg")
                from = KeyAtOrBefore(Media.Video[fmt], from);
            for (var i = from; i < to; i++)
                ms.Write(fmt == "mjpeg" ? Media.JpegAt(i) : Media.Video[fmt][i % Media.Video[fmt].Length].Bytes);
        }
        return ms.ToArray();
    }

    public static object Status(Export e)
    {
        var percent = (int)Math.Min(100, (DateTime.UtcNow - e.Created).TotalSeconds / ExportSeconds * 100);
        return new { status = percent < 100 ? "Exporting" : "Success", percent, error = "" };
    }
}
