/*
 * Decodes an H.264 Annex-B byte stream onto a Surface with MediaCodec. StartDecoding reads chunks,
 * the parser yields NAL units, and ProcessNal keeps SPS/PPS, configures a codec at the first slice
 * once both exist and groups NALs into access units that FlushAccessUnit passes to
 * QueueAccessUnit. Each access unit gets a timestamp in 33333 us steps, and output is drained
 * after each queue attempt and rendered to the surface. When a decoder fails, the next candidate
 * in priority order takes over and decoding resumes at an IDR. SetSurface must precede
 * StartDecoding; state is reset on start and released when it ends.
 */
using Android.Media;

using MobileClientV2.Interfaces;
using MobileClientV2.Utils;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Console = System.Console;
using Stream = System.IO.Stream;
using Surface = Android.Views.Surface;

namespace MobileClientV2.Graphics.H264
{
    /// <summary>
    /// Поточный AVC/H.264 декодер:
    /// reads an Annex-B byte stream, splits it into NAL units and assembles access units.
    /// This decoder: NAL → access unit ordering → MediaCodec → Surface
    /// </summary>
    public sealed class H264StreamDecoder : Java.Lang.Object, IFrameDecoder
    {
        /// <summary>
        /// MIME type used both to filter decoder candidates and to build the format each codec is
        /// configured with.
        /// </summary>
        private const string AvcMimeType = "video/avc";
        /// <summary>
        /// Wait per input-buffer attempt: 10 ms, after which output is drained and the wait repeats
        /// for the same access unit.
        /// </summary>
        private const int InputTimeoutUs = 10_000;
        /// <summary>
        /// Each ReadAsync call fills at most 512 KiB; the parser receives only the bytes actually
        /// read.
        /// </summary>
        private const int ReadBufferSize = 512 * 1024;

        /// <summary>
        /// Used as a pair whenever the constructor's fallback fails IsReasonableVideoSize.
        /// </summary>
        private const int DefaultWidth = 1920;
        private const int DefaultHeight = 1080;
        /// <summary>
        /// Inclusive bounds checked by IsReasonableVideoSize on each dimension.
        /// </summary>
        private const int MinimumDimension = 16;
        private const int MaximumDimension = 8192;

        // 30 fps in microseconds — ~33333 us per frame
        private const long FrameDurationUs = 33_333;

        /// <summary>
        /// Default input for StartDecoding when no stream is passed; this class reads it but does
        /// not dispose it.
        /// </summary>
        private readonly Stream _stream;
        /// <summary>
        /// Validated copies of the constructor fallback, used by ResolveVideoSize when the SPS size
        /// is rejected.
        /// </summary>
        private readonly int _fallbackWidth;
        private readonly int _fallbackHeight;

        // Guards access to the current codec instance
        private readonly object _codecSync = new();

        /// <summary>
        /// Current codec, written and read under _codecSync; null before configuration and after
        /// any release.
        /// </summary>
        private MediaCodec? _codec;
        /// <summary>
        /// Render target for every decoder; its validity is checked again each time a candidate is
        /// configured.
        /// </summary>
        private Surface? _surface;

        /// <summary>
        /// True only while a started codec exists; ProcessNal drops every non-parameter-set NAL
        /// while it is false.
        /// </summary>
        private bool _codecConfigured;
        /// <summary>
        /// Set by MarkCodecFailed, by exhausting candidates and by DisposeDecoder; cleared when
        /// StartDecoding resets state or another candidate starts.
        /// </summary>
        private bool _codecFailed;      // Codec failed — stop input/queue
        /// <summary>
        /// Makes the read loop, the queue and drain loops and the candidate search exit; only
        /// ResetDecoderState clears it.
        /// </summary>
        private bool _stopRequested;
        // Skip until first IDR after codec configuration / reconfiguration
        private bool _waitingForIdr = true;
        /// <summary>
        /// Ensures FirstFrameRendered fires once per decoding run.
        /// </summary>
        private bool _firstFrameRendered;

        // Last received SPS/PPS
        private byte[]? _sps;
        /// <summary>
        /// Kept as received; a start code is added only to the copies stored as csd-0 and csd-1.
        /// </summary>
        private byte[]? _pps;

        // csd-0/csd-1 and size used to configure the codec
        private byte[]? _configuredCsd0;
        /// <summary>
        /// The configured size comes from the SPS or the fallback and sizes the codec format, the
        /// support query and the max input size.
        /// </summary>
        private byte[]? _configuredCsd1;
        private int _configuredWidth;
        private int _configuredHeight;

        // Available decoders, ordered by priority, and the one currently in use
        private List<string> _decoderCandidates = new();
        /// <summary>
        /// -1 so the first pre-increment in TryConfigureNextDecoder selects entry 0.
        /// </summary>
        private int _decoderCandidateIndex = -1;
        /// <summary>
        /// Used only in log messages.
        /// </summary>
        private string? _activeDecoderName;

        private readonly H264NalParser _parser = new();
        /// <summary>
        /// Each NAL is written with a 4-byte start code; the buffer is emptied whenever a unit is
        /// flushed or discarded.
        /// </summary>
        private readonly MemoryStream _accessUnit = new();

        // Access unit state — VCL presence, IDR flag, NAL count, PTS generation and counters
        private bool _accessUnitHasVcl;
        private bool _accessUnitIsIdr;
        private int _accessUnitNalCount;
        /// <summary>
        /// Timestamp for the next queued access unit; advanced by FrameDurationUs on each use and
        /// reset when a new codec starts.
        /// </summary>
        private long _nextPresentationTimeUs;
        /// <summary>
        /// Access units numbered up to 20, and every IDR unit, get detailed queue logs.
        /// </summary>
        private int _queuedAccessUnitCount;
        /// <summary>
        /// Only the first 20 output buffers are logged; counting continues beyond that.
        /// </summary>
        private int _outputBufferCount;

        // NAL types already logged once
        private readonly HashSet<int> _loggedNalTypes = new();

        // Annex-B start code
        private static readonly byte[] AnnexBStartCode = { 0, 0, 0, 1 };

        /// <summary>
        /// Raised with null after each rendered output buffer, because pixels go to the surface
        /// rather than to a bitmap.
        /// </summary>
        public event Action<Android.Graphics.Bitmap?>? FrameReady;
        /// <summary>
        /// Raised after a codec has started, with the size used to configure it.
        /// </summary>
        public event Action<int, int>? VideoSizeChanged;
        /// <summary>
        /// Raised once per run, after the first output buffer is released for rendering.
        /// </summary>
        public event Action? FirstFrameRendered;

        /// <summary>
        /// The fallback is replaced as a pair when it fails the size check, so one bad dimension
        /// replaces both.
        /// </summary>
        public H264StreamDecoder(
            Stream stream,
            int fallbackWidth = DefaultWidth,
            int fallbackHeight = DefaultHeight)
        {
            _stream = stream;

            bool fallbackIsReasonable =
                IsReasonableVideoSize(fallbackWidth, fallbackHeight);

            // Example: a fallback of 0x720 fails the 16-pixel minimum and yields 1920x1080.
            _fallbackWidth = fallbackIsReasonable ? fallbackWidth : DefaultWidth;
            _fallbackHeight = fallbackIsReasonable ? fallbackHeight : DefaultHeight;
        }

        /// <summary>
        /// Must be called with a valid surface before StartDecoding; the field is read again on
        /// each decoder configuration.
        /// </summary>
        public void SetSurface(Surface surface)
        {
            _surface = surface;
        }

        /// <summary>
        /// Runs until end of stream, cancellation, a thrown error or DisposeDecoder.
        /// </summary>
        public async Task StartDecoding(Stream? stream = null, CancellationToken token = default)
        {
            // Checked first because every candidate decoder is configured against this surface.
            if (_surface is null || !_surface.IsValid)
                throw new InvalidOperationException("[H264] Surface is not valid.");

            // Clears the stop and failed flags left by an earlier run, so the same instance can
            // decode again.
            ResetDecoderState();

            // A passed stream overrides the constructor stream for this run only.
            var input = stream ?? _stream;
            var readBuffer = new byte[ReadBufferSize];

            try
            {
                // A stop set by DisposeDecoder while a read is pending takes effect once that read
                // returns.
                while (!token.IsCancellationRequested && !_stopRequested)
                {
                    int read = await input.ReadAsync(
                        readBuffer,
                        0,
                        readBuffer.Length,
                        token);

                    // >0 = data; 0 = EOF
                    if (read <= 0)
                        break;

                    // NAL units are handled as soon as a chunk yields them, so codec configuration
                    // and queueing happen inside the read loop.
                    foreach (byte[] nal in _parser.Parse(readBuffer, read))
                    {
                        // Cancellation throws out of the loop; the finally block still releases
                        // the codec.
                        token.ThrowIfCancellationRequested();

                        if (_stopRequested)
                            break;

                        ProcessNal(nal, token);
                    }
                }

                // The last access unit has no following boundary, so it is flushed here and ready
                // output drained; skipped after a stop or failure.
                if (!_stopRequested && !_codecFailed)
                {
                    FlushAccessUnit(token);
                    // Only output that is already ready is drained; no end-of-stream input is
                    // queued to the codec.
                    DrainDecoder();
                }
            }
            finally
            {
                // Runs on normal end, cancellation and exceptions, leaving the decoder stopped and
                // flagged failed until the next StartDecoding.
                DisposeDecoder();
            }
        }

        /// <summary>
        /// Setting the stop flag first makes a running StartDecoding leave its read, queue and
        /// drain loops.
        /// </summary>
        public void DisposeDecoder()
        {
            _stopRequested = true;
            ReleaseCurrentCodec();

            _codecConfigured = false;
            // With the stop flag, this makes ProcessNal drop any NAL still arriving before a
            // restart.
            _codecFailed = true;

            _waitingForIdr = true;
            _sps = null;
            _pps = null;
            _configuredCsd0 = null;
            _configuredCsd1 = null;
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
            _firstFrameRendered = false;

            _loggedNalTypes.Clear();
        }

        /// <summary>
        /// Unlike DisposeDecoder, this clears the stop and failed flags so NALs of the new run are
        /// accepted.
        /// </summary>
        private void ResetDecoderState()
        {
            ReleaseCurrentCodec();

            _stopRequested = false;
            _codecConfigured = false;
            _codecFailed = false;

            _waitingForIdr = true;
            _firstFrameRendered = false;

            _sps = null;
            _pps = null;
            _configuredCsd0 = null;
            _configuredCsd1 = null;
            _configuredWidth = 0;
            _configuredHeight = 0;

            _decoderCandidates.Clear();
            _decoderCandidateIndex = -1;
            _activeDecoderName = null;

            _nextPresentationTimeUs = 0;
            _queuedAccessUnitCount = 0;
            _outputBufferCount = 0;

            _loggedNalTypes.Clear();

            _parser.Reset();
            ResetAccessUnit();
        }

        /// <summary>
        /// Routes one NAL unit:
        /// SPS (7) / PPS (8) → stored; a pending access unit is flushed first.
        /// The codec is configured on the first VCL NAL once SPS and PPS are known.
        /// AUD (9) starts a new access unit, end of sequence/stream (10/11) flushes it,
        /// SEI (6) and filler (12) are appended; VCL (1-5) slices are collected until the next picture starts.
        /// </summary>
        private void ProcessNal(byte[] nal, CancellationToken token)
        {
            // A negative type is dropped without logging.
            int type = H264NalParser.GetNalType(nal);

            if (type < 0)
                return;

            // We log the first NAL of each type once — confirms the stream reaches the codec
            if (_loggedNalTypes.Add(type))
                Console.WriteLine($"[H264] NAL type: {type}");

            switch (type)
            {
                case 7:   // NAL type 7 — SPS
                    // Flush old access unit — codec reconfiguration possible
                    if (_codecConfigured && _accessUnitHasVcl)
                        FlushAccessUnit(token);

                    // Stored for the next ConfigureCodec call, which happens only while no codec
                    // is configured.
                    _sps = nal;
                    return;

                case 8:     // NAL type 8 — PPS
                    // Flush old access unit before the parameter set changes
                    if (_codecConfigured && _accessUnitHasVcl)
                        FlushAccessUnit(token);

                    _pps = nal;
                    return;
            }

            // VCL = NAL type 1-5 being a slice (actual image data)
            bool isVclNal = IsVclNal(type);

            // We configure codec when first VCL arrives while SPS/PPS both exist
            if (!_codecConfigured && isVclNal && _sps is not null && _pps is not null)
                ConfigureCodec(_sps, _pps);

            // Codec not yet configured (waiting for SPS/PPS) or already failed → drop NAL
            if (!_codecConfigured || _codecFailed || _stopRequested)
                return;


            // Both types end the current access unit; an AUD is then kept as the first NAL of the
            // next one.
            switch (type)
            {
                case 9: // NAL type 9 — AUD: explicit boundary for AU
                    // Flushing before appending makes the AUD open the new access unit instead of
                    // closing the old one.
                    FlushAccessUnit(token);
                    AppendNalToAccessUnit(nal);
                    return;

                case 10:           // NAL type 10 — end of sequence
                case 11:           // NAL type 11 — end of stream
                    // The end marker itself is not forwarded to the codec.
                    FlushAccessUnit(token);
                    return;
            }

            switch (type)
            {
                case 6: // NAL type 6 — SEI: after a slice it starts a new AU
                    // Before any slice the SEI joins the pending access unit; after a slice it
                    // opens a new one, since SEI precedes the slices of its own picture.
                    if (_accessUnitHasVcl)
                        FlushAccessUnit(token);

                    AppendNalToAccessUnit(nal);
                    return;
                case 12: // NAL type 12 — filler data
                    // Filler stays in whichever access unit is open and never triggers a flush.
                    AppendNalToAccessUnit(nal);
                    return;
            }

            // Remaining types, such as 0 or 13 and above, are dropped.
            if (!isVclNal)
                return;

            // first_mb_in_slice == 0 = new picture: first slice of new AU
            // Needed for streams without AUD (type 9)
            bool firstSliceOfPicture =
                IsFirstSliceOfPicture(nal);

            // Flush before this slice to avoid merging to another frame
            if (firstSliceOfPicture && _accessUnitHasVcl)
                FlushAccessUnit(token);


            // Only type 5 ends the IDR wait, and the flag also decides whether a failed access
            // unit is retried on another decoder.
            bool isIdr =
                type == 5; // NAL type 5 — IDR: codec can start decoding

            // Decoding can only start at an IDR; everything before it is dropped
            if (_waitingForIdr)
            {
                // Example: after configuration the sequence P, P, IDR queues nothing until the IDR
                // slice arrives.
                if (!isIdr)
                {
                    // Drop the partial AU when a new picture starts
                    if (firstSliceOfPicture)
                        ResetAccessUnit();
                    return;
                }

                _waitingForIdr = false;
            }

            AppendNalToAccessUnit(nal);

            _accessUnitHasVcl = true;
            // OR keeps the flag set once any slice of the picture is an IDR.
            _accessUnitIsIdr |= isIdr;
        }

        /// <summary>
        /// Types 1 to 5 are coded slices and slice data partitions.
        /// </summary>
        private static bool IsVclNal(int nalType)
        {
            return nalType is >= 1 and <= 5;
        }

        /// <summary>
        /// Checks if this VCL NAL is the first slice of a new picture by reading first_mb_in_slice of the slice header.
        /// first_mb_in_slice == 0 → first slice of new picture → start new AU.
        /// Without an AUD (NAL type 9) this is the only way to tell a new picture from subsequent slices.
        /// </summary>
        private static bool IsFirstSliceOfPicture(byte[] nal)
        {
            // +1 - we skip the first byte (NAL header), we run the Exp-Golomb reader over the slice header
            try
            {
                // Needs the header byte plus at least one payload byte to read first_mb_in_slice.
                if (nal == null || nal.Length < 2)
                {
                    return false;
                }

                // Emulation prevention bytes are removed so the Exp-Golomb bits line up with the
                // real slice header.
                byte[] sliceData =
                    RemoveEmulationPreventionBytes(nal, 1);

                if (sliceData.Length == 0)
                    return false;

                H264SliceBitReader reader =
                    new(sliceData);

                // first_mb_in_slice is the first Exp-Golomb field; a leading 1 bit decodes to 0.
                // Example: payload byte 0x88 (1000 1000) gives 0, so a new picture.
                return reader.ReadUnsignedExpGolomb() == 0;
            }
            catch (Exception ex)
            {
                // Fallback: treat as first slice
                Console.WriteLine(
                    "[H264] Slice header parsing failed: " + ex.Message);

                // Treating an unreadable header as a new picture flushes the pending frame rather
                // than merging slices into it.
                return true;
            }
        }

        /// <summary>
        /// Converts NAL payload to RBSP: a 0x03 following two 0x00 bytes is an emulation prevention byte
        /// and is removed.
        /// </summary>
        private static byte[] RemoveEmulationPreventionBytes(
            byte[] source,
            int startIndex)
        {
            // No bytes after the header yield an empty array, which IsFirstSliceOfPicture reports
            // as not a first slice.
            if (startIndex >= source.Length)
                return Array.Empty<byte>();

            List<byte> result =
                new(source.Length - startIndex);

            // Counts consecutive zero bytes already kept in the output.
            int zeroCount = 0;

            for (int i = startIndex; i < source.Length; i++)
            {
                byte value = source[i];

                // RBSP emulation prevention:
                // 00 00 03 00 / 01 / 02 / 03
                // 03 — prevention byte for 00 00 00/01/02/03.
                // If 03 is followed by 04-FF, it's real data — keep it.
                if (zeroCount >= 2 &&
                    value == 3 &&
                    i + 1 < source.Length &&
                    source[i + 1] <= 3)
                {
                    // Dropping the 03 resets the zero count: 00 00 03 01 becomes 00 00 01, and 00
                    // 00 03 00 00 03 01 loses both 03 bytes. A 03 as the last byte is kept, since
                    // no following byte can be tested.
                    zeroCount = 0;
                    continue;
                }

                result.Add(value);

                zeroCount = value == 0
                    ? zeroCount + 1
                    : 0;
            }

            return result.ToArray();
        }

        /// <summary>
        /// Resolves the video size from SPS, stores SPS/PPS with start codes as csd-0/csd-1,
        /// collects decoder candidates and starts the first one that can be configured.
        /// </summary>
        private void ConfigureCodec(byte[] sps, byte[] pps)
        {
            // Size is resolved first because the candidate search's test format and the codec
            // format both use it.
            ResolveVideoSize(
                sps,
                out _configuredWidth,
                out _configuredHeight);

            // csd buffers get a 4-byte start code, either added or widened from a 3-byte one.
            _configuredCsd0 = EnsureStartCode(sps);
            _configuredCsd1 = EnsureStartCode(pps);

            Console.WriteLine(
                $"[H264] Configuring stream size: " +
                $"{_configuredWidth}x{_configuredHeight}");

            // Rebuilt on every configuration with the index reset, so the highest-priority
            // candidate is tried first again.
            _decoderCandidates = FindDecoderCandidates();
            _decoderCandidateIndex = -1;

            if (_decoderCandidates.Count == 0)
            {
                // Exceptions here propagate out of ProcessNal and StartDecoding; the finally block
                // still releases state.
                throw new NotSupportedException(
                    "[H264] No AVC decoder was found on this Android device.");
            }

            Console.WriteLine(
                "[H264] Decoder candidates: " +
                string.Join(", ", _decoderCandidates));

            if (!TryConfigureNextDecoder())
            {
                throw new NotSupportedException(
                    $"[H264] Failed to configure all " +
                    $"available AVC decoders for " +
                    $"{_configuredWidth}x{_configuredHeight}. " +
                    $"Candidates: {string.Join(", ", _decoderCandidates)}");
            }

            // Raised only after a codec has started, with the size its format used.
            VideoSizeChanged?.Invoke(
                _configuredWidth,
                _configuredHeight);
        }

        /// <summary>
        /// Uses the SPS size if it passes IsReasonableVideoSize, otherwise the validated fallback.
        /// </summary>
        private void ResolveVideoSize(
            byte[] sps,
            out int width,
            out int height)
        {
            (int spsWidth, int spsHeight) =
                H264SpsParser.GetWidthHeight(sps);

            if (IsReasonableVideoSize(spsWidth, spsHeight))
            {
                width = spsWidth;
                height = spsHeight;

                Console.WriteLine(
                    $"[H264] SPS size selected: " +
                    $"{width}x{height}");
            }
            else
            {
                width = _fallbackWidth;
                height = _fallbackHeight;

                Console.WriteLine(
                    $"[H264] Invalid SPS size " +
                    $"{spsWidth}x{spsHeight}; " +
                    $"using fallback {width}x{height}");
            }
        }

        private static bool IsReasonableVideoSize(
            int width,
            int height)
        {
            // Example: 1920x1080 passes (ratio about 1.78); 8200x1080 fails the maximum; 2000x16
            // fails the ratio limit at 125:1.
            if (width < MinimumDimension ||
                height < MinimumDimension)
            {
                return false;
            }

            if (width > MaximumDimension ||
                height > MaximumDimension)
            {
                return false;
            }

            // Height is at least 16 here, so the division never divides by zero.
            double aspectRatio =
                (double)width / height;

            return aspectRatio is >= 0.1 and <= 10.0;
        }

        private MediaFormat CreateMediaFormat()
        {
            // ConfigureCodec must set both csd buffers before a format can be built.
            if (_configuredCsd0 is null ||
                _configuredCsd1 is null)
            {
                throw new InvalidOperationException(
                    "[H264] CSD is not initialized.");
            }

            MediaFormat format = MediaFormat.CreateVideoFormat(
                AvcMimeType,
                _configuredWidth,
                _configuredHeight);

            // A failure to set this key is ignored and the format is built without it.
            TrySetInteger(
                format,
                "max-input-size",
                CalculateMaxInputSize(
                    _configuredWidth,
                    _configuredHeight));

            // Annex-B SPS and PPS go in as csd-0 and csd-1, so the codec receives parameter sets
            // before any access unit.
            format.SetByteBuffer(
                "csd-0",
                Java.Nio.ByteBuffer.Wrap(_configuredCsd0));

            format.SetByteBuffer(
                "csd-1",
                Java.Nio.ByteBuffer.Wrap(_configuredCsd1));

            return format;
        }

        /// <summary>
        /// One byte per pixel, clamped to 4 MiB..32 MiB. Example: 1920x1080 = 2,073,600 rises to
        /// 4,194,304; 8192x8192 = 67,108,864 falls to 33,554,432.
        /// </summary>
        private static int CalculateMaxInputSize(
            int width,
            int height)
        {
            long estimated =
                (long)width * height;

            return (int)Math.Clamp(
                estimated,
                4_194_304L,
                33_554_432L);
        }

        /// <summary>
        /// Keeps non-encoder AVC decoders whose names lack .secure and .tunneled, drops
        /// case-insensitive duplicates, then orders by GetDecoderPriority and name.
        /// </summary>
        private List<string> FindDecoderCandidates()
        {
            List<string> orderedNames = new();

            MediaCodecInfo[] codecInfos;

            using (var codecList = new MediaCodecList(
                MediaCodecListKind.AllCodecs))
            {
                // A null list becomes empty, which leads ConfigureCodec to throw for lack of
                // candidates.
                codecInfos =
                    codecList.GetCodecInfos()
                    ?? Array.Empty<MediaCodecInfo>();
            }

            // Test format with the configured size, used only for the logged support query.
            using (MediaFormat testFormat =
                MediaFormat.CreateVideoFormat(
                    AvcMimeType,
                    _configuredWidth,
                    _configuredHeight))
            {
                foreach (MediaCodecInfo info in codecInfos)
                {
                    if (info is null || info.IsEncoder)
                    {
                        continue;
                    }

                    string? name = info.Name;

                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    if (name.Contains(
                        ".secure",
                        StringComparison.OrdinalIgnoreCase) ||
                        name.Contains(
                        ".tunneled",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string[] supportedTypes;

                    try
                    {
                        supportedTypes =
                            info.GetSupportedTypes()
                            ?? Array.Empty<string>();
                    }
                    catch (Exception ex)
                    {
                        // A decoder whose types cannot be read is skipped rather than ending the
                        // search.
                        Console.WriteLine(
                            $"[H264] Cannot get supported types " +
                            $"for {name}: {ex.Message}");

                        continue;
                    }

                    bool supportsAvc =
                        supportedTypes.Any(type =>
                            string.Equals(
                                type,
                                AvcMimeType,
                                StringComparison.OrdinalIgnoreCase));

                    if (!supportsAvc)
                    {
                        continue;
                    }

                    // The support answer is only logged: a decoder that reports no support, or
                    // whose query throws, is still added and tried.
                    try
                    {
                        using MediaCodecInfo.CodecCapabilities? capabilities =
                            info.GetCapabilitiesForType(AvcMimeType);

                        bool supportsFormat =
                                capabilities?.IsFormatSupported(testFormat)
                            ?? false;

                        Console.WriteLine(
                            $"[H264] Decoder candidate: {name}, " +
                            $"reportedSupport={supportsFormat}, " +
                            $"size={_configuredWidth}x{_configuredHeight}");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(
                            $"[H264] Cannot query capabilities " +
                            $"for {name}: {ex.Message}. " +
                            $"Decoder will still be tried.");
                    }

                    // Case-insensitive duplicate check; the first spelling seen is kept.
                    bool alreadyAdded =
                        orderedNames.Any(existing =>
                            string.Equals(
                                existing,
                                name,
                                StringComparison.OrdinalIgnoreCase));

                    if (!alreadyAdded)
                        orderedNames.Add(name);
                }

                // Sort is by priority group, then by name ignoring case: a plain name (0) comes
                // before one containing low_latency (1), which comes before one starting with
                // c2.android. (2).
                return orderedNames
                    .OrderBy(GetDecoderPriority)
                    .ThenBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        private static int GetDecoderPriority(string name)
        {
            // Lower value is tried first:
            // regular (hardware) decoders, then low-latency ones,
            // software decoders last.

            if (IsSoftwareDecoderName(name))
                return 2;

            // The software check runs first, so a software name containing low-latency still gets
            // 2.
            if (name.Contains(
                "low_latency",
                StringComparison.OrdinalIgnoreCase) ||
                name.Contains(
                "low-latency",
                StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Matching is by name only; codec capability flags are not consulted.
        /// </summary>
        private static bool IsSoftwareDecoderName(string name)
        {
            return name.StartsWith(
                "c2.android.",
                StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith(
                "OMX.google.",
                StringComparison.OrdinalIgnoreCase) ||
                name.Contains(
                ".sw.",
                StringComparison.OrdinalIgnoreCase) ||
                name.Contains(
                "software",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Releases the current codec, then walks candidates until one is created, configured on
        /// the surface and started; on exhaustion it marks the codec failed and returns false.
        /// </summary>
        private bool TryConfigureNextDecoder()
        {
            ReleaseCurrentCodec();

            // Pre-increment continues after the last tried index, so a failed decoder is not
            // retried until ConfigureCodec rebuilds the list.
            while (++_decoderCandidateIndex <
                   _decoderCandidates.Count)
            {
                // A stop ends the search without marking the codec failed.
                if (_stopRequested)
                    return false;

                string decoderName =
                    _decoderCandidates[
                        _decoderCandidateIndex];

                MediaCodec? codec = null;

                try
                {
                    Console.WriteLine(
                        $"[H264] Trying decoder: {decoderName}, " +
                        $"size={_configuredWidth}x{_configuredHeight}");

                    codec =
                        MediaCodec.CreateByCodecName(
                            decoderName);

                    using MediaFormat format =
                        CreateMediaFormat();

                    // A missing or invalid surface throws inside the try, so it counts as this
                    // candidate's failure and the loop moves on.
                    Surface surface =
                        _surface
                        ?? throw new InvalidOperationException(
                            "[H264] Surface became invalid.");

                    if (!surface.IsValid)
                    {
                        throw new InvalidOperationException(
                            "[H264] Surface became invalid.");
                    }

                    codec.Configure(
                        format,
                        surface,
                        null,
                        0);

                    codec.Start();

                    // The codec is published only after Start succeeds, so GetCurrentCodec never
                    // returns a half-configured instance.
                    lock (_codecSync)
                    {
                        _codec = codec;
                    }

                    _activeDecoderName = decoderName;
                    _codecConfigured = true;
                    _codecFailed = false;
                    // Timestamps restart at 0 for each new codec.
                    _nextPresentationTimeUs = 0;

                    Console.WriteLine(
                        $"[H264] Selected decoder: {decoderName}, " +
                        $"size={_configuredWidth}x{_configuredHeight}");

                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(
                        $"[H264] Decoder {decoderName} " +
                        $"configuration failed: " +
                        $"{ex.GetType().Name}: {ex.Message}");

                    // Cleanup of a failed candidate ignores its own errors so the next candidate
                    // is still tried.
                    try
                    {
                        codec?.Stop();
                    }
                    catch
                    {
                    }

                    try
                    {
                        codec?.Release();
                    }
                    catch
                    {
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
        /// Example: 00 00 01 N.. becomes 00 00 00 01 N..; a bare N.. gets 00 00 00 01 prepended; an
        /// existing 4-byte prefix returns the same array.
        /// </summary>
        private static byte[] EnsureStartCode(byte[] nal)
        {
            if (nal.Length >= 4 &&
                nal[0] == 0 &&
                nal[1] == 0 &&
                nal[2] == 0 &&
                nal[3] == 1)
            {
                return nal;
            }

            if (nal.Length >= 3 &&
                nal[0] == 0 &&
                nal[1] == 0 &&
                nal[2] == 1)
            {
                byte[] converted =
                    new byte[nal.Length + 1];

                converted[0] = 0;
                converted[1] = 0;
                converted[2] = 0;
                converted[3] = 1;

                // Copies everything after the 3-byte prefix, so the length is Length - 3.
                Buffer.BlockCopy(
                    nal,
                    3,
                    converted,
                    4,
                    nal.Length - 3);

                return converted;
            }

            byte[] withStartCode =
                new byte[
                    AnnexBStartCode.Length +
                    nal.Length];

            Buffer.BlockCopy(
                AnnexBStartCode,
                0,
                withStartCode,
                0,
                AnnexBStartCode.Length);

            Buffer.BlockCopy(
                nal,
                0,
                withStartCode,
                AnnexBStartCode.Length,
                nal.Length);

            return withStartCode;
        }

        // Appends the NAL with an Annex-B start code to the access unit buffer
        private void AppendNalToAccessUnit(byte[] nal)
        {
            // Every NAL gets its own 4-byte start code, so the buffer holds an Annex-B access
            // unit.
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
        /// Sends a completed access unit to the codec — only if VCL exists, otherwise discards.
        /// The access unit state is reset before queueing.
        /// </summary>
        private void FlushAccessUnit(CancellationToken token)
        {
            // Units without a slice, such as a lone AUD or SEI, are dropped and consume no number
            // or timestamp.
            if (!_accessUnitHasVcl || _accessUnit.Length == 0)
            {
                ResetAccessUnit();
                return;
            }

            // Bytes and flags are copied out and the buffer reset before queueing, so an exception
            // in QueueAccessUnit leaves no old data behind.
            byte[] accessUnit =
                _accessUnit.ToArray();
            bool isIdr = _accessUnitIsIdr;
            int nalCount = _accessUnitNalCount;

            ResetAccessUnit();

            // Preview of the number QueueAccessUnit will assign; used only for logging.
            int accessUnitNumber =
                _queuedAccessUnitCount + 1;

            if (accessUnitNumber <= 20 || isIdr)
            {
                Console.WriteLine(
                    $"[H264] Access unit ready: " +
                    $"number={accessUnitNumber}, " +
                    $"size={accessUnit.Length}, " +
                    $"nals={nalCount}, " +
                    $"key={isIdr}");
            }

            QueueAccessUnit(
                accessUnit,
                isIdr,
                token);
        }

        private void ResetAccessUnit()
        {
            // Length and Position are both reset so the next write starts at offset 0.
            _accessUnit.SetLength(0);
            _accessUnit.Position = 0;

            _accessUnitHasVcl = false;
            _accessUnitIsIdr = false;
            _accessUnitNalCount = 0;
        }

        /// <summary>
        /// Queues the access unit into the current decoder. If the decoder fails,
        /// the next candidate is configured: an IDR is retried with it,
        /// otherwise decoding waits for the next IDR.
        /// </summary>
        private void QueueAccessUnit(
            byte[] accessUnit,
            bool isIdr,
            CancellationToken token)
        {
            // A stop discards the unit without consuming a number or timestamp.
            if (_stopRequested)
                return;

            // Number and timestamp are taken once, so retries of the same unit reuse them.
            int accessUnitNumber = Interlocked.Increment(
                ref _queuedAccessUnitCount);

            long presentationTimeUs =
                GetNextPresentationTimeUs();

            while (
                !token.IsCancellationRequested &&
                !_stopRequested)
            {
                bool success =
                    TryQueueAccessUnitOnce(
                        accessUnit,
                        isIdr,
                        accessUnitNumber,
                        presentationTimeUs,
                        token);

                if (success)
                    return;

                Console.WriteLine(
                    "[H264] Decoder " +
                    (_activeDecoderName ?? "unknown") +
                    " failed.");

                // Running out of candidates is final: the exception leaves StartDecoding through
                // ProcessNal.
                if (!TryConfigureNextDecoder())
                {
                    throw new InvalidOperationException(
                        "[H264] All available AVC decoders failed. " +
                        "Candidates: " +
                        string.Join(
                            ", ",
                            _decoderCandidates));
                }

                // After a switch the retried IDR uses 0 and the following unit 33333, matching the
                // new codec's timeline.
                presentationTimeUs = 0;
                _nextPresentationTimeUs =
                    FrameDurationUs;

                // A non-IDR unit cannot start a fresh decoder, so it is dropped and input waits
                // for the next IDR.
                if (!isIdr)
                {
                    _waitingForIdr = true;
                    ResetAccessUnit();

                    Console.WriteLine(
                        "[H264] Waiting for the next IDR " +
                        "after decoder switch.");

                    return;
                }

                Console.WriteLine(
                    "[H264] Retrying IDR with decoder " +
                    _activeDecoderName + ".");
            }

            // Reached only on stop or cancellation; cancellation throws, a stop returns quietly.
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Loops until an input buffer is free, draining output before each try; returns false on
        /// any codec error so the caller can switch decoders, and true once queued and drained.
        /// </summary>
        private bool TryQueueAccessUnitOnce(
            byte[] accessUnit,
            bool isIdr,
            int accessUnitNumber,
            long presentationTimeUs,
            CancellationToken token)
        {
            while (
                !token.IsCancellationRequested &&
                !_stopRequested)
            {
                // Draining first frees output buffers before asking for input; false here means a
                // stop, no codec or a codec error.
                if (!DrainDecoder())
                    return false;

                MediaCodec? codec =
                    GetCurrentCodec();

                if (codec is null)
                    return false;

                int inputIndex;

                try
                {
                    inputIndex =
                        codec.DequeueInputBuffer(
                            InputTimeoutUs);
                }
                catch (MediaCodec.CodecException ex)
                {
                    LogCodecException(
                        "[H264] Dequeue input",
                        ex);

                    // Dequeue errors release the codec and return false, so QueueAccessUnit moves
                    // to the next candidate.
                    MarkCodecFailed();
                    return false;
                }
                catch (Java.Lang.IllegalStateException ex)
                {
                    Console.WriteLine(
                        "[H264] Dequeue input illegal state: " +
                        ex.Message);

                    MarkCodecFailed();
                    return false;
                }

                if (inputIndex < 0)
                {
                    // No input buffer available yet: drain output and retry the same AU.
                    continue;
                }

                if (accessUnitNumber <= 20 || isIdr)
                {
                    Console.WriteLine(
                        $"[H264] Queue AU: " +
                        $"number={accessUnitNumber}, " +
                        $"decoder={_activeDecoderName}, " +
                        $"inputIndex={inputIndex}, " +
                        $"size={accessUnit.Length}, " +
                        $"nals-ready, " +
                        $"key={isIdr}");
                }

                Java.Nio.ByteBuffer? buffer;

                try
                {
                    buffer =
                        codec.GetInputBuffer(
                            inputIndex);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(
                        "[H264] GetInputBuffer failed: "
                        + ex.Message);

                    MarkCodecFailed();
                    return false;
                }

                if (buffer is null)
                {
                    Console.WriteLine(
                        "[H264] Input buffer is null.");

                    MarkCodecFailed();
                    return false;
                }

                // Clear resets position and limit so Put writes from offset 0.
                buffer.Clear();

                // Overflow is not a decoder failure: this exception leaves through QueueAccessUnit
                // without trying another candidate.
                if (buffer.Capacity() < accessUnit.Length)
                {
                    throw new InvalidOperationException(
                        $"[H264] Access unit does not fit " +
                        $"into input buffer. " +
                        $"Required={accessUnit.Length}, " +
                        $"capacity={buffer.Capacity()}.");
                }

                buffer.Put(accessUnit);

                try
                {
                    // Flags are 0 even for IDR units; the key flag only drives logging and retry
                    // decisions.
                    codec.QueueInputBuffer(
                        inputIndex,
                        0,
                        accessUnit.Length,
                        presentationTimeUs,
                        0);
                }
                catch (MediaCodec.CodecException ex)
                {
                    LogCodecException(
                        "[H264] Queue input",
                        ex);

                    MarkCodecFailed();
                    return false;
                }
                catch (Java.Lang.IllegalStateException ex)
                {
                    Console.WriteLine(
                        "[H264] Queue input illegal state: " +
                        ex.Message);

                    MarkCodecFailed();
                    return false;
                }

                if (accessUnitNumber <= 20 || isIdr)
                {
                    Console.WriteLine(
                        $"[H264] AU queued: " +
                        $"number={accessUnitNumber}, " +
                        $"decoder={_activeDecoderName}, " +
                        $"pts={presentationTimeUs}");
                }

                // Output is drained right after queueing so frames render without waiting for the
                // next unit.
                return DrainDecoder();
            }

            token.ThrowIfCancellationRequested();
            return false;
        }

        /// <summary>
        /// Pulls every ready output buffer without waiting and renders each to the surface; returns
        /// true when nothing more is ready, false on stop, no codec or error.
        /// </summary>
        private bool DrainDecoder()
        {
            if (_stopRequested)
                return false;

            MediaCodec? codec =
                GetCurrentCodec();

            if (codec is null)
                return false;

            var info = new MediaCodec.BufferInfo();

            while (!_stopRequested)
            {
                int outputIndex;

                try
                {
                    // Timeout 0 makes this a poll, so draining never blocks input.
                    outputIndex =
                        codec.DequeueOutputBuffer(info, 0);
                }
                catch (MediaCodec.CodecException ex)
                {
                    LogCodecException(
                        "[H264] Drain output",
                        ex);

                    MarkCodecFailed();
                    return false;
                }
                catch (Java.Lang.IllegalStateException ex)
                {
                    Console.WriteLine(
                        $"[H264] Decoder {_activeDecoderName} " +
                        $"left executing state: {ex.Message}");

                    MarkCodecFailed();
                    return false;
                }

                switch (outputIndex)
                {
                    case >= 0:
                        int outputBufferNumber =
                            Interlocked.Increment(
                                ref _outputBufferCount);

                        if (outputBufferNumber <= 20)
                        {
                            Console.WriteLine(
                                $"[H264] Output buffer: " +
                                $"number={outputBufferNumber}, " +
                                $"decoder={_activeDecoderName}, " +
                                $"index={outputIndex}, " +
                                $"size={info.Size}, " +
                                $"pts={info.PresentationTimeUs}, " +
                                $"flags={info.Flags}");
                        }

                        try
                        {
                            // true renders the buffer to the configured surface as it is released.
                            codec.ReleaseOutputBuffer(
                                outputIndex,
                                true);
                        }
                        catch (MediaCodec.CodecException ex)
                        {
                            LogCodecException(
                                "[H264] Release output",
                                ex);

                            MarkCodecFailed();
                            return false;
                        }
                        catch (Java.Lang.IllegalStateException ex)
                        {
                            Console.WriteLine(
                                "[H264] Release output failed: " +
                                ex.Message);

                            MarkCodecFailed();
                            return false;
                        }

                        if (outputBufferNumber <= 20)
                        {
                            Console.WriteLine(
                                $"[H264] Output rendered: " +
                                $"number={outputBufferNumber}");
                        }

                        try
                        {
                            // Subscriber exceptions are swallowed so a handler cannot stop
                            // decoding.
                            FrameReady?.Invoke(null);
                        }
                        catch
                        {
                        }

                        if (!_firstFrameRendered)
                        {
                            _firstFrameRendered = true;

                            Console.WriteLine(
                                "[H264] First frame rendered by " +
                                _activeDecoderName);

                            try
                            {
                                FirstFrameRendered?.Invoke();
                            }
                            catch
                            {
                            }
                        }

                        break;

                    // A format change is only logged and the loop goes on to the next buffer.
                    case MediaCodec.InfoOutputFormatChanged:
                        Console.WriteLine(
                            $"[H264] Output format changed: " +
                            $"{codec.OutputFormat}");

                        break;

                    // Any other negative index, such as try-again-later or output-buffers-changed,
                    // ends the drain with success.
                    default:
                        return true;
                }
            }

            // Reached only when a stop is requested mid-drain.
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
        /// QueueAccessUnit calls TryConfigureNextDecoder right after this, which sets both flags
        /// back on success.
        /// </summary>
        private void MarkCodecFailed()
        {
            _codecFailed = true;
            _codecConfigured = false;

            ReleaseCurrentCodec();
        }

        /// <summary>
        /// The field is cleared under the lock before Stop and Release, so GetCurrentCodec returns
        /// null from then on; errors from either call are ignored.
        /// </summary>
        private void ReleaseCurrentCodec()
        {
            MediaCodec? oldCodec;

            lock (_codecSync)
            {
                oldCodec = _codec;
                _codec = null;
            }

            if (oldCodec is null)
                return;

            try
            {
                oldCodec.Stop();
            }
            catch
            {
            }

            try
            {
                oldCodec.Release();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Recoverable and transient flags are reported but not acted on.
        /// </summary>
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
        /// Returns the current value and advances by 33333 us: 0, 33333, 66666, and so on.
        /// </summary>
        private long GetNextPresentationTimeUs()
        {
            long currentTimestampUs =
                _nextPresentationTimeUs;

            _nextPresentationTimeUs += FrameDurationUs;

            return currentTimestampUs;
        }

        /// <summary>
        /// MSB-first bit reader over RBSP bytes, used only to read first_mb_in_slice.
        /// </summary>
        private sealed class H264SliceBitReader
        {
            private readonly byte[] _data;
            private int _bitPosition;

            public H264SliceBitReader(byte[] data)
            {
                _data = data;
            }

            public bool ReadBit()
            {
                return ReadBits(1) != 0;
            }

            /// <summary>
            /// Reads up to 32 bits MSB-first from the slice header.
            /// </summary>
            public uint ReadBits(int count)
            {
                // 32 bits is the most a uint can hold.
                if (count < 0 || count > 32)
                    throw new ArgumentOutOfRangeException(nameof(count));

                uint value = 0;

                for (int i = 0; i < count; i++)
                {
                    // Reading past the data throws; IsFirstSliceOfPicture catches it and treats
                    // the slice as a new picture.
                    if (_bitPosition >= _data.Length * 8)
                    {
                        throw new EndOfStreamException(
                            "Unexpected end of H.264 slice header.");
                    }

                    int byteIndex = _bitPosition / 8;
                    // Bits are taken from the top of each byte: position 0 is bit 7 of byte 0.
                    int bitIndex = 7 - (_bitPosition % 8);

                    int bit =
                        (_data[byteIndex] >> bitIndex) & 1;

                    value = (value << 1) | (uint)bit;

                    _bitPosition++;
                }

                return value;
            }

            /// <summary>
            /// Example: bits 00111 give 2 leading zeros and suffix 11 = 3, so (4 - 1) + 3 = 6; a
            /// single 1 bit gives 0.
            /// </summary>
            public uint ReadUnsignedExpGolomb()
            {
                int leadingZeroBits = 0;

                // Unsigned Exp-Golomb: count leading zero bits up to the first 1
                while (!ReadBit())
                {
                    leadingZeroBits++;

                    // More than 31 leading zeros would not fit the uint result, so such input
                    // throws.
                    if (leadingZeroBits > 31)
                    {
                        throw new InvalidDataException(
                            "Invalid H.264 Exp-Golomb value.");
                    }
                }

                if (leadingZeroBits == 0)
                    return 0;

                uint suffix = ReadBits(leadingZeroBits);

                return
                    ((1u << leadingZeroBits) - 1u) +
                    suffix;
            }
        }
    }
}
