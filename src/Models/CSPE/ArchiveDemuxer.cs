using System.IO.Pipelines;
using System.Text;

namespace MobileClientV2.Models.CSPE;

/// <summary>
/// Splits an archive stream into its video bytes (VideoStream, for FrameDecoder), PCM audio
/// frames and state texts. The body is read in the background from Start on; VideoStream ends
/// when the body ends, fails or the demuxer is stopped.
/// </summary>
public sealed class ArchiveDemuxer : IDisposable
{
    private readonly MultipartReader _reader;
    private readonly Pipe _video = new();
    private CancellationTokenSource? _cts;

    public ArchiveDemuxer(Stream source)
    {
        _reader = new MultipartReader(source);
        VideoStream = _video.Reader.AsStream();
    }

    public event Action<ArchiveMultipartFrame>? PcmFrameReady;

    public event Action<string>? StateReceived;

    public Stream VideoStream { get; }

    public void Start(CancellationToken token)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        var demuxToken = _cts.Token;
        _ = Task.Run(() => RunAsync(demuxToken));
    }

    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            while (await _reader.ReadPartAsync(token) is { Payload: not null } frame)
            {
                if (frame.ContentType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))
                    PcmFrameReady?.Invoke(frame);
                else if (frame.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                    StateReceived?.Invoke(Encoding.UTF8.GetString(frame.Payload));
                else
                    await _video.Writer.WriteAsync(frame.Payload, token);
            }
        }
        finally
        {
            await _video.Writer.CompleteAsync();
        }
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
    }
}
