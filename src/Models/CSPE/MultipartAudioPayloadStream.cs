/*
 * Wraps a MultipartReader over the source and exposes only the payload bytes of its parts, joined
 * into one read-only, forward-only stream. One part's payload is buffered at a time; reads drain
 * it, and the next part is fetched only once it is used up. Length, Position, seeking and writing
 * all throw NotSupportedException.
 */
namespace MobileClientV2.Models.CSPE;

/// <summary>
/// Reads a multipart audio body and yields only the PCM payload of its parts. The format
/// properties describe the last part read, so they are known after the first read.
/// </summary>
public class MultipartAudioPayloadStream : Stream
{
    private readonly Stream _source;
    private readonly MultipartReader _reader;
    private byte[] _payload = [];
    private int _offset;

    public MultipartAudioPayloadStream(Stream source)
    {
        _source = source;
        _reader = new MultipartReader(source);
    }

    public int SampleFrequency { get; private set; }
    public int NumberOfChannels { get; private set; }
    public int BitsPerSample { get; private set; }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // A loop rather than an if, so a part with an empty payload is skipped instead of
        // returning 0, which callers would take as end of stream.
        while (_offset == _payload.Length)
        {
            var frame = await _reader.ReadPartAsync(cancellationToken);
            // A missing part or payload ends the stream; the format properties keep the values of
            // the last part read.
            if (frame?.Payload is null)
                return 0;

            _payload = frame.Payload;
            _offset = 0;
            SampleFrequency = frame.SampleFrequency;
            NumberOfChannels = frame.NumberOfChannels;
            BitsPerSample = frame.BitsPerSample;
        }

        // Example: a 1000-byte payload read with a 600-byte buffer returns 600, then 400, and only
        // the third read fetches the next part.
        var count = Math.Min(buffer.Length, _payload.Length - _offset);
        _payload.AsMemory(_offset, count).CopyTo(buffer);
        _offset += count;
        return count;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _source.Dispose();
        base.Dispose(disposing);
    }
}
