namespace MobileClientV2.Models.CSPE;

/// <summary>
/// Opens a camera's live video and audio and takes its snapshot.
/// </summary>
public class StreamClient
{
    private readonly ServerHttpClientFactory _clientFactory;

    public StreamClient(ServerHttpClientFactory clientFactory)
    {
        _clientFactory = clientFactory;
    }

    /// <summary>
    /// The format ("mjpeg", "h264" or "h265") comes from the response headers before the body
    /// is read. Settings.IsMjpegForced asks the server for MJPEG. Only live video exists on the
    /// wire, so startTimeUnixSeconds is not sent.
    /// </summary>
    public async Task<(Stream stream, string format)> GetStreamWithFormatAsync(Server server, Camera camera,
        int preferredFps = 25, long startTimeUnixSeconds = 0, CancellationToken cancellationToken = default)
    {
        var settings = await _clientFactory.GetSettingsAsync();
        var response = await _clientFactory.SendAsync(server, HttpMethod.Get,
            $"api/v1/cameras/{camera.CameraID}/live?fps={preferredFps}" + (settings.IsMjpegForced ? "&format=mjpeg" : ""),
            stream: true, token: cancellationToken);
        response.EnsureSuccessStatusCode();

        var format = response.Headers.GetValues("X-Stream-Format").First().ToLowerInvariant();
        return (await response.Content.ReadAsStreamAsync(cancellationToken), format);
    }

    public async Task<Stream> GetAudioStreamAsync(Server server, Camera camera, string codec, CancellationToken cancellationToken)
    {
        var response = await _clientFactory.SendAsync(server, HttpMethod.Get,
            $"api/v1/cameras/{camera.CameraID}/audio?codec={Uri.EscapeDataString(codec)}", stream: true, token: cancellationToken);
        response.EnsureSuccessStatusCode();
        return new MultipartAudioPayloadStream(await response.Content.ReadAsStreamAsync(cancellationToken));
    }

    /// <summary>
    /// Null when the server has no picture. The source argument has no counterpart on the wire.
    /// </summary>
    public async Task<byte[]?> GetSnapshotAsync(Server server, Camera camera, int width, int height, string source)
    {
        using var response = await _clientFactory.SendAsync(server, HttpMethod.Get,
            $"api/v1/cameras/{camera.CameraID}/snapshot?width={width}&height={height}");
        return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync() : null;
    }
}
