using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace MobileClientV2.Models.CSPE;

/// <summary>
/// Archive playback sessions: open one at a time, read its stream, change its speed, close it.
/// </summary>
public class ArchiveStreamClient
{
    private readonly ServerHttpClientFactory _clientFactory;

    public ArchiveStreamClient(ServerHttpClientFactory clientFactory)
    {
        _clientFactory = clientFactory;
    }

    /// <summary>
    /// Returns the session id, or null when there is no recording at or after startUtc.
    /// startPosition has no counterpart on the wire.
    /// </summary>
    public async Task<string?> InitArchiveStreamAsync(Server server, Camera camera, DateTime startUtc,
        TimeSpan? startPosition, string scale, double speed, bool bookmarksList, string audio,
        CancellationToken cancellationToken)
    {
        using var response = await _clientFactory.SendAsync(server, HttpMethod.Post, "api/v1/archive/sessions",
            new { cameraID = camera.CameraID, start = startUtc.ToUniversalTime(), scale, speed, bookmarks = bookmarksList, audio },
            token: cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        response.EnsureSuccessStatusCode();
        var answer = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
        return answer.GetProperty("sessionId").GetString();
    }

    /// <summary>
    /// The format ("mjpeg", "h264" or "h265") is known from the headers; the multipart body is
    /// left unread for ArchiveDemuxer. Null when the session is gone.
    /// </summary>
    public async Task<(Stream stream, string format)?> GetArchiveStreamWithFormatAsync(Server server, string sessionId,
        bool preferRaw, CancellationToken cancellationToken)
    {
        var response = await _clientFactory.SendAsync(server, HttpMethod.Get,
            $"api/v1/archive/sessions/{Uri.EscapeDataString(sessionId)}/stream?raw={(preferRaw ? "true" : "false")}",
            stream: true, token: cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            response.Dispose();
            return null;
        }

        response.EnsureSuccessStatusCode();
        var format = response.Headers.GetValues("X-Stream-Format").First().ToLowerInvariant();
        return (await response.Content.ReadAsStreamAsync(cancellationToken), format);
    }

    /// <summary>
    /// Applies to the stream already open; 0 pauses it.
    /// </summary>
    public async Task<bool> UpdateArchiveStreamSpeedAsync(Server server, string sessionId, double speed,
        CancellationToken cancellationToken)
    {
        using var response = await _clientFactory.SendAsync(server, HttpMethod.Put,
            $"api/v1/archive/sessions/{Uri.EscapeDataString(sessionId)}/speed", new { speed }, token: cancellationToken);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> StopArchiveStreamAsync(Server server, string sessionId)
    {
        using var response = await _clientFactory.SendAsync(server, HttpMethod.Delete,
            $"api/v1/archive/sessions/{Uri.EscapeDataString(sessionId)}");
        return response.IsSuccessStatusCode;
    }
}
