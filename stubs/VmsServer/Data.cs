// Stands in for a VMS (video management) server, which can't be had here: its data folder (users, cameras,
// views, user actions, recording schedules) and what follows from it (recordings, events).
using System.Globalization;
using System.Text.Json;

record User(string Name, string Password);
record Schedule(int Days, string[] Ranges, int[] SkipDaysAgo);
record EventDef(string Type, string Title, string Level, int EveryMinutes, string Text, bool Frame, bool Box);
record Cam(Guid CameraID, string Name, string Description, string ModelName, bool IsDisabled, bool IsAudioEnabled,
    bool IsSecondSourceEnabled, bool IsPtzMoveEnabled, bool IsPtzZoomEnabled, string BaseSourceFormat,
    string SecondSourceFormat, Guid DiskID, Schedule? Schedule, EventDef[]? Events);
record View(Guid Id, string Name, Guid[] CameraIDs);
record ActionDef(string Id, string Name, string Description, bool IsDisabled);
record VmsData(int MediaFps, User[] Users, Cam[] Cameras, View[] Views, ActionDef[] Actions);

/// <summary>A recording, in UTC; an unfinished one ends now.</summary>
record Seq(DateTime Start, DateTime End, bool Finished);

record Ev(string Id, Cam Cam, DateTime Time, string Type, string Title, string Level, string Text, bool Frame, int[] Rect);

static class Vms
{
    public static VmsData Data = null!;

    public static void Load(string dir) =>
        Data = JsonSerializer.Deserialize<VmsData>(File.ReadAllText(Path.Combine(dir, "vms.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip })!;

    public static Cam? Find(Guid id) => Data.Cameras.FirstOrDefault(c => c.CameraID == id);

    public static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    public static DateTime? ParseTime(string? s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    public static DateTime Utc(DateTime t) => t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);

    /// <summary>Recordings from the schedule, worked out in local time up to now; touching ranges merge (also across midnight).</summary>
    public static List<Seq> Recordings(Cam c)
    {
        var list = new List<(DateTime A, DateTime B)>();
        if (c.Schedule is not { } s)
            return new();
        var now = DateTime.Now;
        static TimeSpan T(string hm) => TimeSpan.FromMinutes(int.Parse(hm[..2]) * 60 + int.Parse(hm[3..]));
        for (var d = s.Days; d >= 0; d--)
        {
            if (s.SkipDaysAgo.Contains(d))
                continue;
            var day = DateTime.Today.AddDays(-d);
            foreach (var r in s.Ranges)
            {
                var a = day + T(r[..5]);
                var b = day + T(r[6..]);
                if (b > now)
                    b = now;
                if (b <= a)
                    continue;
                if (list.Count > 0 && list[^1].B == a)
                    list[^1] = (list[^1].A, b);
                else
                    list.Add((a, b));
            }
        }
        return list.Select(q => new Seq(q.A.ToUniversalTime(), q.B.ToUniversalTime(), q.B < now)).ToList();
    }

    /// <summary>The recording holding t, or else the next one after it.</summary>
    public static Seq? RecordingAtOrAfter(Cam c, DateTime t) => Recordings(c).FirstOrDefault(q => q.End > t);

    public static Seq? RecordingAt(Cam c, DateTime t) => RecordingAtOrAfter(c, t) is { } q && q.Start <= t ? q : null;

    /// <summary>
    /// Events: each camera's event kinds repeat every N minutes inside its recordings; the end of a
    /// finished recording is a lost connection and the start of a later one a restored connection.
    /// </summary>
    static IEnumerable<Ev> Events(Cam c)
    {
        var seqs = Recordings(c);
        for (var i = 0; i < seqs.Count; i++)
        {
            var q = seqs[i];
            if (i > 0)
                yield return Make(c, q.Start, "restored", "CameraConnectionRestored", "Connection restored", "Info", "The camera sends video again", true, false);
            if (q.Finished)
                yield return Make(c, q.End, "lost", "CameraConnectionLost", "Connection lost", "Alarm", "The camera stopped sending video", false, false);
            var defs = c.Events ?? [];
            for (var k = 0; k < defs.Length; k++)
                for (var t = q.Start.AddMinutes(defs[k].EveryMinutes); t < q.End; t = t.AddMinutes(defs[k].EveryMinutes))
                    yield return Make(c, t, k.ToString(), defs[k].Type, defs[k].Title, defs[k].Level, defs[k].Text, defs[k].Frame, defs[k].Box);
        }

        static Ev Make(Cam c, DateTime t, string code, string type, string title, string level, string text, bool frame, bool box)
        {
            var unix = new DateTimeOffset(t).ToUnixTimeSeconds();
            var n = (int)(unix / 60 % 1000);
            int[] rect = box ? [n * 7 % 70, n * 13 % 60, 15 + n % 4 * 5, 20 + n % 3 * 5] : [0, 0, 0, 0];
            return new Ev($"{c.CameraID:N}-{unix}-{code}", c, t, type, title, level, text, frame, rect);
        }
    }

    public static IEnumerable<Ev> EventsIn(Cam c, DateTime from, DateTime to) => Events(c).Where(e => e.Time >= from && e.Time <= to);

    /// <summary>The event with this id, found again from its camera and time.</summary>
    public static Ev? FindEvent(string id)
    {
        var p = id.Split('-');
        if (p.Length != 3 || !Guid.TryParseExact(p[0], "N", out var g) || Find(g) is not { } c || !long.TryParse(p[1], out var unix))
            return null;
        var t = DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
        return EventsIn(c, t, t).FirstOrDefault(e => e.Id == id);
    }
}
