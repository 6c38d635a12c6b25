/*
 * Sends the server's short requests through ServerHttpClientFactory.SendAsync and turns the
 * answers into models, mostly by way of the private helpers at the end: GetJsonAsync throws on a
 * failed status, GetBytesAsync and PostForStringAsync give null, and OrNullAsync also turns
 * transport failures and timeouts into null. Times leave through ToWire as UTC, and event times
 * and archive sequence times are turned back to local before callers see them. Lists fetched for a
 * server get that server's local ID written into each item, so later requests can find their
 * server again.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Xml.Linq;
using MobileClientV2.Enums;
using MobileClientV2.Extensions;
using MobileClientV2.Models;
using MobileClientV2.Models.CSPE;

namespace MobileClientV2.Services;

/// <summary>
/// IsSuccess is set only on a success status; ServerUnreachable is set only when the request itself
/// threw, so a server that answered with an error leaves both false and only fills ErrorMessage.
/// </summary>
public class AuthorizationCheckResult
{
    public bool IsSuccess { get; init; }
    public bool ServerUnreachable { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
}

/// <summary>
/// The server's requests that answer at once (see PROTOCOL.md). Callers pass and get local times;
/// the wire carries UTC.
/// </summary>
public class HttpApiService
{
    /// <summary>
    /// The factory caches one HttpClient per address, login and TLS settings, so these calls share
    /// connections instead of opening new ones.
    /// </summary>
    private readonly ServerHttpClientFactory _clientFactory;

    public HttpApiService(ServerHttpClientFactory clientFactory)
    {
        _clientFactory = clientFactory;
    }

    /// <summary>
    /// Never throws: a server that cannot be reached (or does not answer in time) is reported
    /// through ServerUnreachable.
    /// </summary>
    public async Task<AuthorizationCheckResult> CheckAuthorizationAsync(Server server)
    {
        try
        {
            // Uses the non-stream client with its 15 second timeout; a timeout surfaces as
            // TaskCanceledException, which the catch below reports as unreachable.
            using var response = await _clientFactory.SendAsync(server, HttpMethod.Get, "api/v1/auth");
            if (response.IsSuccessStatusCode)
                return new AuthorizationCheckResult { IsSuccess = true };

            // A 401 means the login was wrong; any other failed status is reported as a connection
            // error, because the server did answer.
            return new AuthorizationCheckResult
            {
                ErrorMessage = Localizer.GetString(response.StatusCode == HttpStatusCode.Unauthorized
                    ? "HttpApiService_IncorrectLogin"
                    : "HttpApiService_ConnectionError")
            };
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return new AuthorizationCheckResult
            {
                ServerUnreachable = true,
                ErrorMessage = Localizer.GetString("HttpApiService_ServerUnavailable")
            };
        }
    }

    public Task<List<Camera>> GetCamerasAsync(Server server) =>
        GetJsonAsync<List<Camera>>(server, "api/v1/cameras");

    /// <summary>
    /// Catches every exception, JSON errors included, so the flag is what tells a failed request
    /// from a server that truly has no cameras.
    /// </summary>
    public async Task<(bool, List<Camera>)> TryGetCamerasAsync(Server server)
    {
        try
        {
            return (true, await GetCamerasAsync(server));
        }
        catch (Exception)
        {
            return (false, new List<Camera>());
        }
    }

    public async Task<List<ServerViewProfile>> GetSharedViewProfilesAsync(Server server)
    {
        var profiles = await GetJsonAsync<List<ServerViewProfile>>(server, "api/v1/views");
        // Overwrites whatever ServerID the JSON held with the ID of the server that was asked.
        profiles.ForEach(profile => profile.ServerID = server.ID);
        return profiles;
    }

    /// <summary>
    /// Null when the server has no picture; an unreachable server throws.
    /// </summary>
    public Task<byte[]?> GetCameraSnapshotBytesAsync(Server server, Guid cameraId) =>
        GetBytesAsync(server, $"api/v1/cameras/{cameraId}/snapshot");

    /// <summary>
    /// Yields one complete JPEG per element until the stream ends or the token is cancelled.
    /// preferAccelerated has no counterpart on the wire.
    /// </summary>
    public async IAsyncEnumerable<byte[]> GetCameraMjpegStreamAsync(Server server, Guid cameraId,
        [EnumeratorCancellation] CancellationToken token, int fps, int width, int height, bool preferAccelerated)
    {
        // stream: true gives the client with no timeout and returns once the headers arrive; the
        // response stays open until the enumeration ends or the consumer disposes it.
        using var response = await _clientFactory.SendAsync(server, HttpMethod.Get,
            $"api/v1/cameras/{cameraId}/mjpeg?fps={fps}&width={width}&height={height}", stream: true, token: token);
        response.EnsureSuccessStatusCode();

        await using var body = await response.Content.ReadAsStreamAsync(token);
        var reader = new MultipartReader(body);
        // The loop stops at the first part that is null, has no payload or has an empty payload,
        // so an empty part ends the stream as the end of the body does.
        while (await reader.ReadPartAsync(token) is { Payload: { Length: > 0 } jpeg })
            yield return jpeg;
    }

    /// <summary>
    /// Every returned action carries the server's ID and name.
    /// </summary>
    public async Task<List<UserAction>> GetUserActionsAsync(Server server)
    {
        var actions = await GetJsonAsync<List<UserAction>>(server, "api/v1/useractions");
        foreach (var action in actions)
        {
            action.ServerID = server.ID;
            action.ServerName = server.Name;
        }

        return actions;
    }

    /// <summary>
    /// False when the server refuses the action or cannot be reached.
    /// </summary>
    public async Task<bool> ExecuteUserActionAsync(Server server, UserAction action)
    {
        try
        {
            using var response = await _clientFactory.SendAsync(server, HttpMethod.Post,
                $"api/v1/useractions/{Uri.EscapeDataString(action.Id)}/execute");
            // Both a success status and a JSON body whose boolean "success" is true are needed for
            // true.
            return response.IsSuccessStatusCode &&
                (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean();
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns whether the server took the command; the callers are event handlers, so a
    /// failure is not thrown.
    /// </summary>
    public async Task<bool> PtzControlAsync(Server server, Guid cameraId, PtzAction action,
        int? presetNumber = null, int? speed = null, int? angle = null)
    {
        try
        {
            // The anonymous object goes through JsonOptions, so the names are camelCase, action is
            // sent as its enum name, and parameters left null are sent as null.
            using var response = await _clientFactory.SendAsync(server, HttpMethod.Post, $"api/v1/cameras/{cameraId}/ptz",
                new { action, preset = presetNumber, speed, angle });
            return response.IsSuccessStatusCode;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// An empty cameraIds list searches all cameras. Frames are always fetched apart through
    /// GetEventSnapshotBytesAsync, which is what loadSourceAsFile asks for.
    /// </summary>
    public async Task<List<Event>> SearchEventsAsync(Server server, List<Guid> cameraIds, DateTime from, DateTime to,
        bool loadSourceAsFile, CancellationToken cancellationToken)
    {
        // Both bounds go through ToWire, so a local 10:00 at UTC+2 is sent as 08:00 with the Z
        // suffix.
        var path = $"api/v1/events?from={ToWire(from)}&to={ToWire(to)}";
        if (cameraIds.Count > 0)
            path += "&cameras=" + string.Join(",", cameraIds);

        XDocument xml;
        try
        {
            using var response = await _clientFactory.SendAsync(server, HttpMethod.Get, path, token: cancellationToken);
            response.EnsureSuccessStatusCode();
            // Parsing stays inside the try, but only HttpRequestException is caught there: a
            // failed status from EnsureSuccessStatusCode gives an empty list, while malformed XML
            // and cancellation propagate.
            xml = XDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        }
        catch (HttpRequestException)
        {
            // The caller catches cancellation only: an unreachable or refusing server finds no events.
            return new List<Event>();
        }
        // Each Event child of the root becomes one Event; missing string attributes become empty,
        // while the time attribute and, when a Rect element is present, its four attributes must
        // exist or the casts throw.
        return xml.Root!.Elements("Event").Select(element =>
        {
            var type = CameraEventTypeExtension.FromEventType((string?)element.Attribute("type") ?? string.Empty);
            var typeDescription = (string?)element.Attribute("typeDescription");
            var rect = element.Element("Rect");
            // A missing or empty typeDescription falls back to the type's user string; an Event
            // without a Rect element gets a null Rect.
            return new Event
            {
                ServerID = server.ID,
                ID = (string?)element.Attribute("id") ?? string.Empty,
                Type = type,
                TypeDescription = string.IsNullOrEmpty(typeDescription) ? type.ToUserString() : typeDescription,
                Level = (string?)element.Attribute("level") ?? string.Empty,
                Time = ((DateTime)element.Attribute("time")!).ToLocalTime(),
                CameraId = (string?)element.Attribute("cameraId") ?? string.Empty,
                CameraName = (string?)element.Attribute("cameraName") ?? string.Empty,
                IsFrameAttached = (bool?)element.Attribute("frameAttached") ?? false,
                ShortDescription = (string?)element.Element("ShortDescription") ?? string.Empty,
                LongDescription = (string?)element.Element("LongDescription") ?? string.Empty,
                CsvDescription = (string?)element.Element("CsvDescription") ?? string.Empty,
                Rect = rect is null ? null! : new Models.Xml.Rect
                {
                    X = (double)rect.Attribute("x")!,
                    Y = (double)rect.Attribute("y")!,
                    Width = (double)rect.Attribute("width")!,
                    Height = (double)rect.Attribute("height")!
                }
            };
        }).ToList();
    }

    /// <summary>
    /// Null when the event has no frame.
    /// </summary>
    public Task<byte[]?> GetEventSnapshotBytesAsync(Server server, Event ev, CancellationToken token) =>
        GetBytesAsync(server, $"api/v1/events/{Uri.EscapeDataString(ev.ID)}/frame", token);

    /// <summary>
    /// The recordings of one local day.
    /// </summary>
    public async Task<List<ArchiveSequence>?> GetArchiveSequencesAsync(Server server, Guid cameraId, DateTime day) =>
        await GetArchiveSequencesRangeAsync(server, cameraId, day.Date, day.Date.AddDays(1));

    /// <summary>
    /// Start and end are sent as UTC through ToWire; GetArchiveSequencesAsync passes local midnight
    /// to the next local midnight.
    /// </summary>
    public async Task<List<ArchiveSequence>> GetArchiveSequencesRangeAsync(Server server, Guid cameraId,
        DateTime start, DateTime end)
    {
        var sequences = await GetJsonAsync<List<ArchiveSequence>>(server,
            $"api/v1/cameras/{cameraId}/archive/sequences?from={ToWire(start)}&to={ToWire(end)}");
        foreach (var sequence in sequences)
        {
            // The sequence times are converted to local time here, before callers see them.
            sequence.RecordStart = sequence.RecordStart.ToLocalTime();
            sequence.RecordEnd = sequence.RecordEnd.ToLocalTime();
        }

        return sequences;
    }

    /// <summary>
    /// The recorded frame at the given time (local when isLocalTime, else UTC); null outside any
    /// recording or when the server cannot be reached.
    /// </summary>
    public Task<byte[]?> ExportArchiveSnapshotBytesAsync(Server server, Guid cameraId, DateTime time, int width,
        int height, bool isLocalTime) =>
        OrNullAsync(GetBytesAsync(server,
            $"api/v1/cameras/{cameraId}/archive/snapshot?time={ToWire(isLocalTime ? time : DateTime.SpecifyKind(time, DateTimeKind.Utc))}&width={width}&height={height}"));

    /// <summary>
    /// Returns the export id; null when the interval holds no recording or the server cannot be
    /// reached.
    /// </summary>
    public Task<string?> StartArchiveExportAsync(Server server, Guid cameraId, DateTime start, DateTime end) =>
        OrNullAsync(PostForStringAsync(server, "api/v1/archive/exports",
            new { cameraID = cameraId, start = start.ToUniversalTime(), end = end.ToUniversalTime() }, "exportId"));

    /// <summary>
    /// Null when the status cannot be had.
    /// </summary>
    public Task<ArchiveExportStatus?> GetArchiveExportStatusAsync(Server server, string sessionId) =>
        OrNullAsync(GetJsonAsync<ArchiveExportStatus?>(server, $"api/v1/archive/exports/{Uri.EscapeDataString(sessionId)}"));

    /// <summary>
    /// Buffers the whole export file in memory under the 15 second request timeout; a failed
    /// status, an unreachable server or a timeout gives null.
    /// </summary>
    public Task<byte[]?> DownloadArchiveExportAsync(Server server, string sessionId) =>
        OrNullAsync(GetBytesAsync(server, $"api/v1/archive/exports/{Uri.EscapeDataString(sessionId)}/file"));

    /// <summary>
    /// ToUniversalTime treats an Unspecified kind as local, which is why
    /// ExportArchiveSnapshotBytesAsync marks non-local times as Utc first; a Utc time passes
    /// unchanged.
    /// </summary>
    private static string ToWire(DateTime time) =>
        time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses the shared JsonOptions, so property names match case-insensitively and enums are read
    /// from their names.
    /// </summary>
    private async Task<T> GetJsonAsync<T>(Server server, string path)
    {
        using var response = await _clientFactory.SendAsync(server, HttpMethod.Get, path);
        // A failed status throws HttpRequestException here, before the body is read.
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>(ServerHttpClientFactory.JsonOptions))!;
    }

    private async Task<byte[]?> GetBytesAsync(Server server, string path, CancellationToken token = default)
    {
        using var response = await _clientFactory.SendAsync(server, HttpMethod.Get, path, token: token);
        // A failed status gives null, but transport failures and timeouts still throw; callers
        // that want null for those wrap this in OrNullAsync.
        return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync(token) : null;
    }

    private async Task<string?> PostForStringAsync(Server server, string path, object body, string property)
    {
        using var response = await _clientFactory.SendAsync(server, HttpMethod.Post, path, body);
        // Reads the named string property from a JSON object answer; a failed status gives null.
        return response.IsSuccessStatusCode
            ? (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty(property).GetString()
            : null;
    }

    /// <summary>
    /// The request task is already running when it is passed in; awaiting it inside the try is what
    /// lets its HttpRequestException or TaskCanceledException, timeouts included, become null,
    /// while other exceptions propagate.
    /// </summary>
    private static async Task<T?> OrNullAsync<T>(Task<T?> request) where T : class
    {
        try
        {
            return await request;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }
}
