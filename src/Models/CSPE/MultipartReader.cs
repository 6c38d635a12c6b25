using System.Text;

namespace MobileClientV2.Models.CSPE;

/// <summary>
/// Reads the parts of a multipart body as they arrive. The boundary is taken from the first
/// "--" line, so callers need not know it. A part with Content-Length is read by its length,
/// any other up to the next boundary.
/// </summary>
internal sealed class MultipartReader
{
    private readonly Stream _source;
    private byte[] _buffer = new byte[64 * 1024];
    private int _start;
    private int _end;
    private string? _boundaryLine;
    private byte[] _delimiter = [];

    public MultipartReader(Stream source)
    {
        _source = source;
    }

    /// <summary>
    /// Returns null at the end of the body or at the closing boundary.
    /// </summary>
    public async Task<ArchiveMultipartFrame?> ReadPartAsync(CancellationToken token)
    {
        string? line;
        // Skips the line break after the previous body up to the next boundary line.
        while ((line = await ReadLineAsync(token)) is not null)
        {
            if (_boundaryLine is null && line.StartsWith("--"))
            {
                _boundaryLine = line;
                _delimiter = Encoding.ASCII.GetBytes("\r\n" + line);
            }

            if (line == _boundaryLine + "--")
                return null;
            if (line == _boundaryLine)
                break;
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (!string.IsNullOrEmpty(line = await ReadLineAsync(token)))
        {
            var colon = line.IndexOf(':');
            if (colon > 0)
                headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }

        if (line is null)
            return null;

        var payload = headers.TryGetValue("Content-Length", out var length) && int.TryParse(length, out var count)
            ? await ReadBytesAsync(count, token)
            : await ReadToDelimiterAsync(token);

        if (payload is null)
            return null;

        return new ArchiveMultipartFrame
        {
            ContentType = headers.GetValueOrDefault("Content-Type", string.Empty),
            Payload = payload,
            SampleFrequency = GetInt(headers, "X-Sample-Frequency"),
            BitsPerSample = GetInt(headers, "X-Bits-Per-Sample"),
            NumberOfChannels = GetInt(headers, "X-Channels")
        };
    }

    private static int GetInt(Dictionary<string, string> headers, string name) =>
        headers.TryGetValue(name, out var value) && int.TryParse(value, out var number) ? number : 0;

    private async Task<string?> ReadLineAsync(CancellationToken token)
    {
        int index;
        while ((index = Array.IndexOf(_buffer, (byte)'\n', _start, _end - _start)) < 0)
        {
            if (!await FillAsync(token))
                return null;
        }

        var line = Encoding.ASCII.GetString(_buffer, _start, index - _start).TrimEnd('\r');
        _start = index + 1;
        return line;
    }

    private async Task<byte[]?> ReadBytesAsync(int count, CancellationToken token)
    {
        var payload = new byte[count];
        var buffered = Math.Min(count, _end - _start);
        Buffer.BlockCopy(_buffer, _start, payload, 0, buffered);
        _start += buffered;

        var rest = count - buffered;
        if (rest > 0 && await _source.ReadAtLeastAsync(payload.AsMemory(buffered), rest, false, token) < rest)
            return null;

        return payload;
    }

    private async Task<byte[]?> ReadToDelimiterAsync(CancellationToken token)
    {
        using var payload = new MemoryStream();
        while (true)
        {
            var index = _buffer.AsSpan(_start, _end - _start).IndexOf(_delimiter);
            if (index >= 0)
            {
                payload.Write(_buffer, _start, index);
                // The boundary line stays in the buffer for the next part.
                _start += index + 2;
                return payload.ToArray();
            }

            // The tail may hold the start of a boundary, so it waits for more bytes.
            var keep = Math.Min(_end - _start, _delimiter.Length - 1);
            payload.Write(_buffer, _start, _end - _start - keep);
            _start = _end - keep;

            if (!await FillAsync(token))
                return null;
        }
    }

    private async Task<bool> FillAsync(CancellationToken token)
    {
        if (_start > 0)
        {
            Buffer.BlockCopy(_buffer, _start, _buffer, 0, _end - _start);
            _end -= _start;
            _start = 0;
        }

        if (_end == _buffer.Length)
            Array.Resize(ref _buffer, _buffer.Length * 2);

        var read = await _source.ReadAsync(_buffer.AsMemory(_end), token);
        _end += read;
        return read > 0;
    }
}
