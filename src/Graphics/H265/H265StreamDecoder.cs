/*
 * Decodes an H.265 Annex B byte stream and shows the pictures on an Android Surface through
 * MediaCodec. StartDecoding reads chunks, has H265NalParser split them into NAL units, and
 * ProcessNal groups those units into access units. The VPS, SPS and PPS are held until the first
 * slice arrives; they are then joined into csd-0 to configure a decoder, trying each candidate in
 * priority order. Every access unit is queued with a made-up 30 fps timestamp, and output is
 * drained before and after each queue step. SetSurface must be called before StartDecoding, whose
 * finally block always ends in DisposeDecoder.
 */
using Android.Graphics;
using Android.Media;
using Android.Views;
namespace MobileClientV2.Graphics.H265;
using Java.Nio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

public sealed class H265StreamDecoder : Java.Lang.Object, Interfaces.IFrameDecoder
{
    private const string HevcMimeType = "video/hevc";

    /// <summary>
    /// Wait, in microseconds, for DequeueInputBuffer; 10,000 µs is 10 ms. On timeout the queue loop
    /// drains output and asks again.
    /// </summary>
    private const int InputTimeoutUs = 10_000;

    /// <summary>
    /// Size of each ReadAsync chunk, 512 KiB; the parser receives the chunk together with its valid
    /// byte count.
    /// </summary>
    private const int ReadBufferSize = 512 * 1024;

    /// <summary>
    /// Lower and upper bounds that IsReasonableVideoSize applies to each SPS dimension.
    /// </summary>
    private const int MinimumVideoDimension = 16;

    private const int MaximumVideoDimension = 16384;

    /// <summary>
    /// Fallback size used when the SPS gives no usable coded size.
    /// </summary>
    private const int DefaultVideoWidth = 1920;

    private const int DefaultVideoHeight = 1080;

    /// <summary>
    /// Timestamps are made up rather than taken from the stream: 33,333 µs is about one frame at 30
    /// fps.
    /// </summary>
    private const long FrameDurationUs = 33_333;

    /// <summary>
    /// Prefix written before every NAL in csd-0 and in access units. Parsed NALs carry no prefix,
    /// because byte 2 sits right after the two-byte NAL header.
    /// </summary>
    private static readonly byte[] AnnexBStartCode =
    [
        0, 0, 0, 1
    ];

    private readonly Stream _stream;

    /// <summary>
    /// Guards only reads and swaps of _codec; the other fields are used without locking.
    /// </summary>
    private readonly object _codecSync = new();

    /// <summary>
    /// The started codec, or null when none is running or it was released after a failure.
    /// </summary>
    private MediaCodec? _codec;

    private Surface? _surface;

    private bool _codecConfigured;

    private bool _codecFailed;

    /// <summary>
    /// Set by DisposeDecoder and checked by every read, queue and drain loop, so a running session
    /// winds down.
    /// </summary>
    private bool _stopRequested;

    private bool _firstFrameRendered;

    private int _configuredWidth;

    private int _configuredHeight;

    /// <summary>
    /// csd-0 built once per configuration and reused by CreateMediaFormat for each candidate
    /// attempt.
    /// </summary>
    private byte[]? _configuredCsd0;

    private string? _activeDecoderName;

    /// <summary>
    /// Candidates in priority order; the index is -1 before the first attempt, because
    /// TryConfigureNextDecoder pre-increments it.
    /// </summary>
    private List<string> _decoderCandidates = [];

    private int _decoderCandidateIndex = -1;

    private readonly H265NalParser _parser = new();

    /// <summary>
    /// Bytes of the access unit being assembled, each NAL prefixed with a start code.
    /// </summary>
    private readonly MemoryStream _accessUnit = new();

    /// <summary>
    /// NAL types already logged, so each type is printed once per session.
    /// </summary>
    private readonly HashSet<int> _loggedNalTypes = [];

    /// <summary>
    /// Latest parameter sets. A new one replaces the old, but the codec receives them only through
    /// csd-0 at configuration time.
    /// </summary>
    private byte[]? _vps;

    private byte[]? _sps;

    private byte[]? _pps;

    /// <summary>
    /// While true, slices are dropped until a random-access (IRAP) slice arrives.
    /// </summary>
    private bool _waitingForRandomAccess = true;

    private bool _accessUnitHasVcl;

    /// <summary>
    /// True once any slice in the current access unit is of an IRAP type.
    /// </summary>
    private bool _accessUnitIsRandomAccess;

    private int _accessUnitNalCount;

    private long _nextPresentationTimeUs;

    /// <summary>
    /// Changed with Interlocked.Increment; the first 20 units drive verbose logging.
    /// </summary>
    private int _queuedAccessUnitCount;

    private int _outputBufferCount;

    /// <summary>
    /// Raised after each output buffer is released to the surface; the argument passed is null,
    /// because pixels go to the surface.
    /// </summary>
    public event Action<Bitmap>? FrameReady;

    /// <summary>
    /// Raised once a decoder is configured, with the coded size from the SPS or the fallback size.
    /// </summary>
    public event Action<int, int>? VideoSizeChanged;

    /// <summary>
    /// Raised for the first rendered output buffer of a session.
    /// </summary>
    public event Action? FirstFrameRendered;

    public H265StreamDecoder(Stream stream)
    {
        _stream = stream;
    }

    /// <summary>
    /// The surface must still be valid when StartDecoding begins and again when each decoder
    /// candidate is configured.
    /// </summary>
    public void SetSurface(Surface surface)
    {
        _surface = surface;
    }

    /// <summary>
    /// Throws InvalidOperationException if the surface is missing or invalid. Cancellation surfaces
    /// as OperationCanceledException from ReadAsync or the per-NAL check. A codec or configuration
    /// exception from ProcessNal also leaves the method, and the finally block still runs.
    /// </summary>
    public async Task StartDecoding(
        Stream? stream = null,
        CancellationToken token = default)
    {
        if (_surface is null || !_surface.IsValid)
        {
            throw new InvalidOperationException(
                "[H265] Surface is not valid.");
        }

        // Clears the stop and failure flags a previous DisposeDecoder left set, so the same
        // instance can decode again.
        ResetDecoderState();

        var input = stream ?? _stream;
        var readBuffer = new byte[ReadBufferSize];

        try
        {
            while (!token.IsCancellationRequested && !_stopRequested)
            {
                var read = await input.ReadAsync(
                    readBuffer,
                    0,
                    readBuffer.Length,
                    token);

                // A zero-byte read is end of stream.
                if (read <= 0)
                {
                    break;
                }

                foreach (var nal in _parser.Parse(readBuffer, read))
                {
                    token.ThrowIfCancellationRequested();

                    // This break leaves only the NAL loop; the outer while condition then ends
                    // reading.
                    if (_stopRequested)
                    {
                        break;
                    }

                    ProcessNal(nal, token);
                }
            }

            // At a normal end the last unfinished access unit is queued and ready output is
            // rendered. This is skipped after a failure or stop.
            if (!_codecFailed && !_stopRequested)
            {
                FlushAccessUnit(token);
                // Uses a zero dequeue timeout, so it returns as soon as no output is ready.
                DrainDecoder();
            }
        }
        finally
        {
            DisposeDecoder();
        }
    }

    /// <summary>
    /// Sets the stop flag first so running loops exit, then releases the codec. _codecFailed is
    /// left true, so ProcessNal ignores further NALs until ResetDecoderState runs.
    /// </summary>
    public void DisposeDecoder()
    {
        _stopRequested = true;

        ReleaseCurrentCodec();

        _codecConfigured = false;
        _codecFailed = true;
        _waitingForRandomAccess = true;

        _vps = null;
        _sps = null;
        _pps = null;
        _configuredCsd0 = null;

        _configuredWidth = 0;
        _configuredHeight = 0;

        _decoderCandidates.Clear();
        _decoderCandidateIndex = -1;
        _activeDecoderName = null;

        _parser.Reset();
        ResetAccessUnit();

        _nextPresentationTimeUs = 0;
        _queuedAccessUnitCount = 0;
        _outputBufferCount = 0;
        _accessUnitNalCount = 0;
        _firstFrameRendered = false;
        _loggedNalTypes.Clear();
    }

    /// <summary>
    /// Mirrors DisposeDecoder but clears the stop and failure flags and does not release a codec;
    /// StartDecoding calls it before reading.
    /// </summary>
    private void ResetDecoderState()
    {
        _stopRequested = false;
        _codecConfigured = false;
        _codecFailed = false;
        _waitingForRandomAccess = true;
        _firstFrameRendered = false;

        _vps = null;
        _sps = null;
        _pps = null;
        _configuredCsd0 = null;

        _configuredWidth = 0;
        _configuredHeight = 0;

        _decoderCandidates.Clear();
        _decoderCandidateIndex = -1;
        _activeDecoderName = null;

        _nextPresentationTimeUs = 0;
        _queuedAccessUnitCount = 0;
        _outputBufferCount = 0;
        _accessUnitNalCount = 0;

        _loggedNalTypes.Clear();

        _parser.Reset();
        ResetAccessUnit();
    }

    private void ProcessNal(byte[] nal, CancellationToken token)
    {
        var nalType = H265NalParser.GetNalType(nal);

        // A negative type means GetNalType could not read the header, so the NAL is skipped.
        if (nalType < 0)
        {
            return;
        }

        // HashSet.Add returns true only the first time a type is seen.
        if (_loggedNalTypes.Add(nalType))
        {
            Console.WriteLine(
                $"[H265] NAL type: {nalType}");
        }

        switch (nalType)
        {
            case H265NalType.Vps:
            {
                // A parameter set after slices ends the current picture, so that picture is queued
                // first. Before configuration no slice has been buffered.
                if (_codecConfigured && _accessUnitHasVcl)
                {
                    FlushAccessUnit(token);
                }

                _vps = nal;
                break;
            }

            case H265NalType.Sps:
            {
                if (_codecConfigured && _accessUnitHasVcl)
                {
                    FlushAccessUnit(token);
                }

                _sps = nal;
                break;
            }

            case H265NalType.Pps:
            {
                if (_codecConfigured && _accessUnitHasVcl)
                {
                    FlushAccessUnit(token);
                }

                _pps = nal;
                break;
            }

            default:
            {
                var isVcl = IsVclNal(nalType);

                // Configuration is lazy: it happens at the first slice seen once all three
                // parameter sets are stored. For example, with slice, SPS, VPS, PPS, slice, the
                // first slice is dropped and the second triggers configuration. A failure throws
                // out of StartDecoding.
                if (!_codecConfigured
                    && isVcl
                    && _vps is not null
                    && _sps is not null
                    && _pps is not null)
                {
                    ConfigureCodec(_vps, _sps, _pps);
                    // A freshly configured decoder must begin at an IRAP picture.
                    _waitingForRandomAccess = true;
                }

                // Covers missing parameter sets, a failed codec and a stop request; the NAL is
                // dropped.
                if (!_codecConfigured
                    || _codecFailed
                    || _stopRequested)
                {
                    break;
                }

                switch (nalType)
                {
                    // An access unit delimiter starts a new unit: the previous one is queued and
                    // the delimiter opens the next.
                    case H265NalType.AudAccessUnitDelimiter:
                    {
                        FlushAccessUnit(token);
                        AppendNalToAccessUnit(nal);
                        break;
                    }

                    // End-of-sequence and end-of-bitstream close the current unit and are not
                    // passed to the codec themselves.
                    case H265NalType.EosEndOfSequence:
                    case H265NalType.EobEndOfBitstream:
                    {
                        FlushAccessUnit(token);
                        break;
                    }

                    case H265NalType.SeiPrefix:
                    {
                        // A prefix SEI after slices belongs to the next picture.
                        if (_accessUnitHasVcl)
                        {
                            FlushAccessUnit(token);
                        }

                        AppendNalToAccessUnit(nal);
                        break;
                    }

                    // A suffix SEI follows its picture's slices, so it joins the current unit.
                    case H265NalType.SeiSuffix:
                    {
                        AppendNalToAccessUnit(nal);
                        break;
                    }

                    default:
                    {
                        // Any remaining non-VCL type is dropped.
                        if (!isVcl)
                        {
                            break;
                        }

                        var isFirstSliceSegment =
                            IsFirstSliceSegmentInPicture(nal);

                        // The first slice of a new picture closes the previous one.
                        if (isFirstSliceSegment && _accessUnitHasVcl)
                        {
                            FlushAccessUnit(token);
                        }

                        var isRandomAccess = IsRandomAccessNal(nalType);

                        // Non-IRAP slices are discarded while waiting. At the first slice of such
                        // a picture the buffer is cleared too, which drops a delimiter or prefix
                        // SEI gathered for it.
                        if (_waitingForRandomAccess)
                        {
                            if (!isRandomAccess)
                            {
                                if (isFirstSliceSegment)
                                {
                                    ResetAccessUnit();
                                }

                                break;
                            }

                            _waitingForRandomAccess = false;
                        }

                        AppendNalToAccessUnit(nal);

                        _accessUnitHasVcl = true;
                        // OR-ed so a unit with any IRAP slice counts as a key frame.
                        _accessUnitIsRandomAccess |= isRandomAccess;

                        break;
                    }
                }

                break;
            }
        }
    }

    /// <summary>
    /// In the H.265 numbering, VCL types are 0 through 31.
    /// </summary>
    private static bool IsVclNal(int nalType)
    {
        return nalType >= H265NalType.TrailN
               && nalType <= H265NalType.RsvVcl31;
    }

    /// <summary>
    /// IRAP types span 16 to 23: BLA, IDR, CRA and two reserved values.
    /// </summary>
    private static bool IsRandomAccessNal(int nalType)
    {
        return nalType >= H265NalType.BlaWLp
               && nalType <= H265NalType.RsvIrapVcl23;
    }

    /// <summary>
    /// Byte 2 is the first byte after the two-byte NAL header, and its top bit is
    /// first_slice_segment_in_pic_flag. NALs shorter than 3 bytes return false, so they never start
    /// a new picture.
    /// </summary>
    private static bool IsFirstSliceSegmentInPicture(byte[] nal)
    {
        return nal.Length >= 3
               && (nal[2] & 0x80) != 0;
    }

    private void ConfigureCodec(
        byte[] vps,
        byte[] sps,
        byte[] pps)
    {
        // Size and csd-0 must be set before FindDecoderCandidates, which uses the size, and before
        // TryConfigureNextDecoder, whose CreateMediaFormat needs both.
        var size = ResolveVideoSize(sps);

        _configuredWidth = size.Width;
        _configuredHeight = size.Height;
        _configuredCsd0 = BuildCsd0(vps, sps, pps);

        Console.WriteLine(
            $"[H265] Configuring stream size: " +
            $"{_configuredWidth}x{_configuredHeight}");

        _decoderCandidates = FindDecoderCandidates();
        _decoderCandidateIndex = -1;

        if (_decoderCandidates.Count == 0)
        {
            throw new NotSupportedException(
                "[H265] No HEVC decoder was found on this Android device.");
        }

        Console.WriteLine(
            "[H265] Decoder candidates: " +
            string.Join(", ", _decoderCandidates));

        // Tries candidates from the first; it throws if every one fails, so VideoSizeChanged is
        // raised only after success.
        if (!TryConfigureNextDecoder())
        {
            throw new NotSupportedException(
                $"[H265] Failed to configure all " +
                $"available HEVC decoders for " +
                $"{_configuredWidth}x{_configuredHeight}. " +
                $"Candidates: {string.Join(", ", _decoderCandidates)}");
        }

        VideoSizeChanged?.Invoke(
            _configuredWidth,
            _configuredHeight);
    }

    /// <summary>
    /// Returns the coded size; the display (cropped) size is only logged. If parsing fails or
    /// gives, for example, 0x0, the fallback 1920x1080 is returned.
    /// </summary>
    private HevcVideoSize ResolveVideoSize(byte[] sps)
    {
        if (H265SpsParser.TryGetDimensions(
                sps,
                out var codedWidth,
                out var codedHeight,
                out var displayWidth,
                out var displayHeight)
            && IsReasonableVideoSize(codedWidth, codedHeight))
        {
            Console.WriteLine(
                $"[H265] SPS size: " +
                $"coded={codedWidth}x{codedHeight}, " +
                $"display={displayWidth}x{displayHeight}");

            return new HevcVideoSize(
                codedWidth,
                codedHeight);
        }

        Console.WriteLine(
            $"[H265] Cannot resolve valid coded size " +
            $"from SPS. Using fallback " +
            $"{DefaultVideoWidth}x{DefaultVideoHeight}.");

        return new HevcVideoSize(
            DefaultVideoWidth,
            DefaultVideoHeight);
    }

    /// <summary>
    /// For example, 1920x1080 passes with ratio 1.78. 15x1080 fails the minimum, and 16384x16 fails
    /// the ratio at 1024.
    /// </summary>
    private static bool IsReasonableVideoSize(
        int width,
        int height)
    {
        if (width < MinimumVideoDimension
            || height < MinimumVideoDimension)
        {
            return false;
        }

        if (width > MaximumVideoDimension
            || height > MaximumVideoDimension)
        {
            return false;
        }

        var ratio = width / (double)height;

        return ratio >= 0.1
               && ratio <= 10.0;
    }

    /// <summary>
    /// A new format is built for every candidate attempt; csd-0 wraps the stored array.
    /// </summary>
    private MediaFormat CreateMediaFormat()
    {
        if (_configuredCsd0 is null)
        {
            throw new InvalidOperationException(
                "[H265] CSD is not initialized.");
        }

        var format = MediaFormat.CreateVideoFormat(
            HevcMimeType,
            _configuredWidth,
            _configuredHeight);

        var maxInputSize = CalculateMaxInputSize(
            _configuredWidth,
            _configuredHeight);

        // A key the platform refuses is skipped and the format is still used.
        TrySetInteger(format, "max-input-size", maxInputSize);

        format.SetByteBuffer(
            "csd-0",
            ByteBuffer.Wrap(_configuredCsd0));

        return format;
    }

    /// <summary>
    /// Allows two bytes per pixel, clamped to 4–32 MiB. For 1920x1080 that is 4,147,200, raised to
    /// 4,194,304; 3840x2160 gives 16,588,800, kept. Long arithmetic keeps 16384x16384x2 =
    /// 536,870,912 from overflowing before it is clamped to 33,554,432.
    /// </summary>
    private static int CalculateMaxInputSize(
        int width,
        int height)
    {
        var calculated = (long)width * height * 2L;

        const long minimum = 4L * 1024L * 1024L;

        const long maximum = 32L * 1024L * 1024L;

        return (int)Math.Clamp(
            calculated,
            minimum,
            maximum);
    }

    /// <summary>
    /// Keeps decoders, never encoders, whose names are not blank and do not mark them secure or
    /// tunneled, and that list video/hevc. The reported support is only logged, so even a false
    /// result keeps the decoder. Names are deduplicated case-insensitively, then sorted by priority
    /// and by name.
    /// </summary>
    private List<string> FindDecoderCandidates()
    {
        var candidates = new List<string>();

        using var codecList = new MediaCodecList(
            MediaCodecListKind.AllCodecs);

        var codecInfos =
            codecList.GetCodecInfos()
            ?? Array.Empty<MediaCodecInfo>();

        // Used only for the IsFormatSupported query and disposed when the method returns.
        using var format = MediaFormat.CreateVideoFormat(
            HevcMimeType,
            _configuredWidth,
            _configuredHeight);

        foreach (var codecInfo in codecInfos)
        {
            if (codecInfo is null || codecInfo.IsEncoder)
            {
                continue;
            }

            var name = codecInfo.Name;

            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            if (name.Contains(
                    ".secure",
                    StringComparison.OrdinalIgnoreCase)
                || name.Contains(
                    ".tunneled",
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string[] supportedTypes;

            try
            {
                supportedTypes =
                    codecInfo.GetSupportedTypes()
                    ?? Array.Empty<string>();
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    $"[H265] Cannot read supported types " +
                    $"for {name}: {ex.Message}");

                continue;
            }

            var supportsHevc = supportedTypes.Any(
                type => string.Equals(
                    type,
                    HevcMimeType,
                    StringComparison.OrdinalIgnoreCase));

            if (!supportsHevc)
            {
                continue;
            }

            try
            {
                using var capabilities =
                    codecInfo.GetCapabilitiesForType(
                        HevcMimeType);

                var reportsSupport =
                    capabilities?.IsFormatSupported(format)
                    ?? false;

                Console.WriteLine(
                    $"[H265] Decoder candidate: {name}, " +
                    $"reportedSupport={reportsSupport}, " +
                    $"size={_configuredWidth}x{_configuredHeight}");
            }
            catch (Exception ex)
            {
                // Не отбрасываем decoder только потому,
                // что capability-проверка неожиданно упала.
                Console.WriteLine(
                    $"[H265] Cannot query capabilities " +
                    $"for {name}: {ex.Message}. " +
                    $"The decoder will still be tried.");
            }

            var alreadyPresent = candidates.Any(
                existing => string.Equals(
                    existing,
                    name,
                    StringComparison.OrdinalIgnoreCase));

            if (!alreadyPresent)
            {
                candidates.Add(name);
            }
        }

        return candidates
            .OrderBy(GetDecoderPriority)
            .ThenBy(
                name => name,
                StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Lower numbers are tried first. For example, a name starting with "c2.android." gives 2, a
    /// name containing "low_latency" gives 1, and any other gives 0. The software check runs first,
    /// so a software low-latency name still gives 2.
    /// </summary>
    private static int GetDecoderPriority(string name)
    {
        if (IsSoftwareDecoderName(name))
        {
            return 2;
        }

        if (name.Contains(
                "low_latency",
                StringComparison.OrdinalIgnoreCase)
            || name.Contains(
                "low-latency",
                StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Treats the platform's own codec prefixes, ".sw." or "software" anywhere in the name as
    /// marking a software decoder.
    /// </summary>
    private static bool IsSoftwareDecoderName(
        string name)
    {
        return name.StartsWith(
                   "c2.android.",
                   StringComparison.OrdinalIgnoreCase)
               || name.StartsWith(
                   "omx.google.",
                   StringComparison.OrdinalIgnoreCase)
               || name.Contains(
                   ".sw.",
                   StringComparison.OrdinalIgnoreCase)
               || name.Contains(
                   "software",
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// If GetCodecInfos throws, falls back to enumerating by index. An entry that fails to load is
    /// skipped.
    /// </summary>
    private static MediaCodecInfo?[] GetAvailableCodecInfos()
    {
        try
        {
            using var codecList = new MediaCodecList(
                MediaCodecListKind.AllCodecs);

            return codecList.GetCodecInfos()
                   ?? Array.Empty<MediaCodecInfo>();
        }
        catch (Exception ex)
        {
            Console.WriteLine(
                "[H265] GetCodecInfos failed: " +
                ex.Message);
        }

        var count = MediaCodecList.CodecCount;

        var infos = new List<MediaCodecInfo?>();

        for (var index = 0; index < count; index++)
        {
            try
            {
                var info = MediaCodecList.GetCodecInfoAt(index);

                if (info is not null)
                {
                    infos.Add(info);
                }
            }
            catch
            {
            }
        }

        return infos.ToArray();
    }

    /// <summary>
    /// Releases any current codec before trying the next one. Each call resumes after the last
    /// candidate tried, so none is retried within one configuration. Running out sets _codecFailed.
    /// </summary>
    private bool TryConfigureNextDecoder()
    {
        ReleaseCurrentCodec();

        while (++_decoderCandidateIndex <
               _decoderCandidates.Count)
        {
            if (_stopRequested)
            {
                return false;
            }

            var decoderName =
                _decoderCandidates[
                    _decoderCandidateIndex];

            MediaCodec? codec = null;

            try
            {
                Console.WriteLine(
                    "[H265] Trying decoder: " +
                    decoderName);

                codec = MediaCodec.CreateByCodecName(decoderName);

                var format = CreateMediaFormat();

                var surface = _surface;

                if (surface is null || !surface.IsValid)
                {
                    throw new InvalidOperationException(
                        "[H265] Surface became invalid.");
                }

                codec.Configure(
                    format,
                    surface,
                    null,
                    MediaCodecConfigFlags.None);

                // The codec is published under the lock only after Start succeeds, so no other
                // method sees a half-started codec.
                codec.Start();

                lock (_codecSync)
                {
                    _codec = codec;
                }

                _activeDecoderName = decoderName;
                _codecConfigured = true;
                _codecFailed = false;
                // Each new decoder starts timestamps again from zero.
                _nextPresentationTimeUs = 0;

                Console.WriteLine(
                    $"[H265] Selected decoder: " +
                    $"{decoderName}, " +
                    $"size={_configuredWidth}x" +
                    $"{_configuredHeight}");

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    $"[H265] Decoder {decoderName} " +
                    $"configuration failed: {ex}");

                // A codec created but not started is stopped and released here, since it never
                // reached _codec.
                if (codec is not null)
                {
                    try
                    {
                        codec.Stop();
                    }
                    catch
                    {
                    }

                    try
                    {
                        codec.Release();
                    }
                    catch
                    {
                    }
                }
            }
        }

        _codecConfigured = false;
        _codecFailed = true;

        return false;
    }

    private static void TrySetInteger(
        MediaFormat format,
        string key,
        int value)
    {
        try
        {
            format.SetInteger(key, value);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Layout is start code, VPS, start code, SPS, start code, PPS. With NALs of 24, 40 and 8 bytes
    /// the result is 4+24+4+40+4+8 = 84 bytes.
    /// </summary>
    private static byte[] BuildCsd0(
        byte[] vps,
        byte[] sps,
        byte[] pps)
    {
        var result = new byte[
            AnnexBStartCode.Length
            + vps.Length
            + AnnexBStartCode.Length
            + sps.Length
            + AnnexBStartCode.Length
            + pps.Length];

        var offset = 0;

        CopyNalWithStartCode(
            result,
            ref offset,
            vps);

        CopyNalWithStartCode(
            result,
            ref offset,
            sps);

        CopyNalWithStartCode(
            result,
            ref offset,
            pps);

        return result;
    }

    /// <summary>
    /// Advances offset by 4 plus the NAL length, so the next copy lands right after it.
    /// </summary>
    private static void CopyNalWithStartCode(
        byte[] destination,
        ref int offset,
        byte[] nal)
    {
        Buffer.BlockCopy(
            AnnexBStartCode,
            0,
            destination,
            offset,
            AnnexBStartCode.Length);

        offset += AnnexBStartCode.Length;

        Buffer.BlockCopy(
            nal,
            0,
            destination,
            offset,
            nal.Length);

        offset += nal.Length;
    }

    private void AppendNalToAccessUnit(byte[] nal)
    {
        _accessUnit.Write(
            AnnexBStartCode,
            0,
            AnnexBStartCode.Length);

        _accessUnit.Write(
            nal,
            0,
            nal.Length);

        _accessUnitNalCount++;
    }

    /// <summary>
    /// A unit without a slice, such as a delimiter and SEI alone, is discarded. The bytes are
    /// copied and the buffer is reset before queuing, so an exception while queuing leaves an empty
    /// buffer.
    /// </summary>
    private void FlushAccessUnit(CancellationToken token)
    {
        if (!_accessUnitHasVcl
            || _accessUnit.Length == 0)
        {
            ResetAccessUnit();
            return;
        }

        var accessUnit = _accessUnit.ToArray();
        var isRandomAccess = _accessUnitIsRandomAccess;
        var nalCount = _accessUnitNalCount;

        ResetAccessUnit();

        // A preview of the number QueueAccessUnit will assign, used only for log throttling.
        var accessUnitNumber = _queuedAccessUnitCount + 1;

        if (accessUnitNumber <= 20 || isRandomAccess)
        {
            Console.WriteLine(
                $"[H265] Access unit ready: " +
                $"number={accessUnitNumber}, " +
                $"size={accessUnit.Length}, " +
                $"nals={nalCount}, " +
                $"key={isRandomAccess}");
        }

        QueueAccessUnit(
            accessUnit,
            isRandomAccess,
            token);
    }

    /// <summary>
    /// SetLength(0) empties the stream but keeps its allocated capacity for the next unit.
    /// </summary>
    private void ResetAccessUnit()
    {
        _accessUnit.SetLength(0);
        _accessUnit.Position = 0;

        _accessUnitHasVcl = false;
        _accessUnitIsRandomAccess = false;
        _accessUnitNalCount = 0;
    }

    /// <summary>
    /// The number and timestamp are fixed once, before any retry. Only random-access units are
    /// moved to another candidate, since a fresh decoder must start on one; any other failure
    /// throws. If stopped mid-loop the method returns without throwing.
    /// </summary>
    private void QueueAccessUnit(
        byte[] accessUnit,
        bool isRandomAccess,
        CancellationToken token)
    {
        if (_stopRequested)
        {
            return;
        }

        var accessUnitNumber =
            Interlocked.Increment(
                ref _queuedAccessUnitCount);

        var presentationTimeUs =
            GetNextPresentationTimeUs();

        while (!token.IsCancellationRequested
               && !_stopRequested)
        {
            var queued =
                TryQueueAccessUnitOnce(
                    accessUnit,
                    isRandomAccess,
                    accessUnitNumber,
                    presentationTimeUs,
                    token);

            if (queued)
            {
                return;
            }

            if (!isRandomAccess)
            {
                throw new InvalidOperationException(
                    "[H265] Decoder " +
                    _activeDecoderName +
                    " failed on a non-random-access frame.");
            }

            Console.WriteLine(
                "[H265] Decoder " +
                (_activeDecoderName ?? "unknown") +
                " failed. Trying the next HEVC decoder.");

            if (!TryConfigureNextDecoder())
            {
                throw new InvalidOperationException(
                    "[H265] All available HEVC decoders failed. Candidates: " +
                    string.Join(", ", _decoderCandidates));
            }

            // The retried unit restarts timing: one that had 66,666 is queued again at 0, and the
            // next unit gets 33,333.
            presentationTimeUs = 0;
            _nextPresentationTimeUs = FrameDurationUs;
        }

        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Drains output first to free input buffers, then waits in 10 ms steps for one. Returns false
    /// when the codec fails or disappears. The final drain's result is returned, so a failure right
    /// after queuing also counts as a failed queue.
    /// </summary>
    private bool TryQueueAccessUnitOnce(
        byte[] accessUnit,
        bool isRandomAccess,
        int accessUnitNumber,
        long presentationTimeUs,
        CancellationToken token)
    {
        while (!token.IsCancellationRequested
               && !_stopRequested)
        {
            if (!DrainDecoder())
            {
                return false;
            }

            var codec = GetCurrentCodec();

            if (codec is null)
            {
                return false;
            }

            int inputIndex;

            try
            {
                inputIndex = codec.DequeueInputBuffer(InputTimeoutUs);
            }
            catch (MediaCodec.CodecException ex)
            {
                LogCodecException(
                    "[H265] Dequeue input",
                    ex);

                MarkCodecFailed();
                return false;
            }
            catch (Java.Lang.IllegalStateException ex)
            {
                Console.WriteLine(
                    "[H265] Dequeue input illegal state: " +
                    ex.Message);

                MarkCodecFailed();
                return false;
            }

            if (inputIndex < 0)
            {
                continue;
            }

            if (accessUnitNumber <= 20 || isRandomAccess)
            {
                Console.WriteLine(
                    $"[H265] Queue AU: " +
                    $"number={accessUnitNumber}, " +
                    $"decoder={_activeDecoderName}, " +
                    $"inputIndex={inputIndex}, " +
                    $"size={accessUnit.Length}, " +
                    $"key={isRandomAccess}");
            }

            ByteBuffer? inputBuffer = null;

            try
            {
                inputBuffer = codec.GetInputBuffer(
                    inputIndex);
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    $"[H265] GetInputBuffer failed: {ex}");

                MarkCodecFailed();
                return false;
            }

            if (inputBuffer is null)
            {
                Console.WriteLine(
                    "[H265] Input buffer is null.");

                MarkCodecFailed();
                return false;
            }

            // Clear resets position and limit, so Put writes from byte 0.
            inputBuffer.Clear();

            // A unit larger than the buffer throws directly instead of trying another decoder.
            if (inputBuffer.Capacity() < accessUnit.Length)
            {
                throw new InvalidOperationException(
                    $"[H265] Access unit does not fit into " +
                    $"the input buffer. " +
                    $"Required={accessUnit.Length}, " +
                    $"capacity={inputBuffer.Capacity()}.");
            }

            inputBuffer.Put(accessUnit);

            try
            {
                codec.QueueInputBuffer(
                    inputIndex,
                    0,
                    accessUnit.Length,
                    presentationTimeUs,
                    MediaCodecBufferFlags.None);
            }
            catch (MediaCodec.CodecException ex)
            {
                LogCodecException(
                    "[H265] Queue input",
                    ex);

                MarkCodecFailed();
                return false;
            }
            catch (Java.Lang.IllegalStateException ex)
            {
                Console.WriteLine(
                    "[H265] Queue input illegal state: " +
                    ex.Message);

                MarkCodecFailed();
                return false;
            }

            if (accessUnitNumber <= 20 || isRandomAccess)
            {
                Console.WriteLine(
                    $"[H265] AU queued: " +
                    $"number={accessUnitNumber}, " +
                    $"decoder={_activeDecoderName}, " +
                    $"pts={presentationTimeUs}");
            }

            return DrainDecoder();
        }

        token.ThrowIfCancellationRequested();

        return false;
    }

    /// <summary>
    /// Renders every ready output buffer by releasing it with render set to true. Format and buffer
    /// change notices are consumed and the loop goes on. Any other negative index means nothing is
    /// ready and returns true. Returns false on stop, no codec or a codec failure.
    /// </summary>
    private bool DrainDecoder()
    {
        if (_stopRequested)
        {
            return false;
        }

        var codec = GetCurrentCodec();

        if (codec is null)
        {
            return false;
        }

        var bufferInfo = new MediaCodec.BufferInfo();

        while (!_stopRequested)
        {
            int outputIndex;

            try
            {
                outputIndex = codec.DequeueOutputBuffer(
                    bufferInfo,
                    0);
            }
            catch (MediaCodec.CodecException ex)
            {
                LogCodecException(
                    "[H265] Drain output",
                    ex);

                MarkCodecFailed();
                return false;
            }
            catch (Java.Lang.IllegalStateException ex)
            {
                Console.WriteLine(
                    $"[H265] Decoder {_activeDecoderName} " +
                    $"left executing state: {ex.Message}");

                MarkCodecFailed();
                return false;
            }

            if (outputIndex >= 0)
            {
                var outputNumber =
                    Interlocked.Increment(
                        ref _outputBufferCount);

                if (outputNumber <= 20)
                {
                    Console.WriteLine(
                        $"[H265] Output buffer: " +
                        $"number={outputNumber}, " +
                        $"decoder={_activeDecoderName}, " +
                        $"index={outputIndex}, " +
                        $"size={bufferInfo.Size}, " +
                        $"pts={bufferInfo.PresentationTimeUs}, " +
                        $"flags={bufferInfo.Flags}");
                }

                try
                {
                    codec.ReleaseOutputBuffer(
                        outputIndex,
                        true);
                }
                catch (MediaCodec.CodecException ex)
                {
                    LogCodecException(
                        "[H265] Release output",
                        ex);

                    MarkCodecFailed();
                    return false;
                }
                catch (Java.Lang.IllegalStateException ex)
                {
                    Console.WriteLine(
                        "[H265] Release output failed: " +
                        ex.Message);

                    MarkCodecFailed();
                    return false;
                }

                if (outputNumber <= 20)
                {
                    Console.WriteLine(
                        $"[H265] Output rendered: " +
                        $"number={outputNumber}");
                }

                // Exceptions from handlers are swallowed so they do not end decoding.
                try
                {
                    FrameReady?.Invoke(null);
                }
                catch
                {
                }

                if (!_firstFrameRendered)
                {
                    _firstFrameRendered = true;

                    Console.WriteLine(
                        "[H265] First frame rendered by " +
                        _activeDecoderName);

                    try
                    {
                        FirstFrameRendered?.Invoke();
                    }
                    catch
                    {
                    }
                }

                continue;
            }

            if (outputIndex == MediaCodec.InfoOutputFormatChanged)
            {
                Console.WriteLine(
                    $"[H265] Output format changed: " +
                    $"{codec.OutputFormat}");

                continue;
            }

            if (outputIndex == MediaCodec.InfoOutputBuffersChanged)
            {
                continue;
            }

            return true;
        }

        return false;
    }

    private MediaCodec? GetCurrentCodec()
    {
        lock (_codecSync)
        {
            return _codec;
        }
    }

    /// <summary>
    /// Flags are set before the release, so ProcessNal stops queuing until a decoder is configured
    /// again.
    /// </summary>
    private void MarkCodecFailed()
    {
        _codecFailed = true;
        _codecConfigured = false;
        ReleaseCurrentCodec();
    }

    /// <summary>
    /// The codec is swapped out under the lock and stopped outside it, so a second call finds null
    /// and returns. A failed Stop still lets Release run.
    /// </summary>
    private void ReleaseCurrentCodec()
    {
        MediaCodec? codec;

        lock (_codecSync)
        {
            codec = _codec;
            _codec = null;
        }

        if (codec is null)
        {
            return;
        }

        try
        {
            codec.Stop();
        }
        catch
        {
        }

        try
        {
            codec.Release();
        }
        catch
        {
        }
    }

    private static void LogCodecException(
        string operation,
        MediaCodec.CodecException ex)
    {
        Console.WriteLine(
            $"{operation} codec exception: " +
            $"diagnostic={ex.DiagnosticInfo}, " +
            $"code={ex.ErrorCode}, " +
            $"recoverable={ex.IsRecoverable}, " +
            $"transient={ex.IsTransient}");
    }

    /// <summary>
    /// Post-increment: successive calls return 0, 33,333, 66,666 and so on.
    /// </summary>
    private long GetNextPresentationTimeUs()
    {
        var value = _nextPresentationTimeUs;

        _nextPresentationTimeUs += FrameDurationUs;

        return value;
    }

    /// <summary>
    /// Width and height chosen by ResolveVideoSize.
    /// </summary>
    private readonly struct HevcVideoSize
    {
        public HevcVideoSize(
            int width,
            int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }
    }
}
