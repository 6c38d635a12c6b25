// Stand-in for Android: the Android.Media types that src/ calls. The decoders accept queued access units and hand
// back one output buffer per input (rendering posts the frame's size to the surface); AudioTrack accepts writes.
using Android.Views;

namespace Android.Media
{
    public enum Encoding { Default = 1, Pcm16bit = 2, Pcm8bit = 3 }
    public enum ChannelOut { Mono = 4, Stereo = 12 }
    public enum Stream { Music = 3 }
    public enum AudioTrackMode { Static = 0, Stream = 1 }
    public enum AudioUsageKind { Media = 1 }
    public enum AudioContentType { Speech = 1, Music = 2 }
    public enum PlayState { Stopped = 1, Paused = 2, Playing = 3 }
    public enum MediaCodecListKind { RegularCodecs = 0, AllCodecs = 1 }
    [Flags] public enum MediaCodecConfigFlags { None = 0 }
    [Flags] public enum MediaCodecBufferFlags { None = 0, KeyFrame = 1, CodecConfig = 2, EndOfStream = 4 }

    public sealed class AudioAttributes : Java.Lang.Object
    {
        public sealed class Builder : Java.Lang.Object
        {
            public Builder SetUsage(AudioUsageKind usage) => this;
            public Builder SetContentType(AudioContentType contentType) => this;
            public AudioAttributes Build() => new();
        }
    }

    public sealed class AudioFormat : Java.Lang.Object
    {
        public int SampleRate { get; private set; }
        public ChannelOut ChannelMask { get; private set; }
        public Encoding Encoding { get; private set; }

        public sealed class Builder : Java.Lang.Object
        {
            private readonly AudioFormat _format = new();
            public Builder SetSampleRate(int sampleRate) { _format.SampleRate = sampleRate; return this; }
            public Builder SetChannelMask(ChannelOut channelMask) { _format.ChannelMask = channelMask; return this; }
            public Builder SetEncoding(Encoding encoding) { _format.Encoding = encoding; return this; }
            public AudioFormat Build() => _format;
        }
    }

    public sealed class AudioTrack : Java.Lang.Object
    {
        private bool _released;

        /// <summary>
        /// Only the sample rate and channel count are kept; the encoding, buffer size and mode are
        /// ignored here, while Android's AudioTrack checks them and sizes its buffer from them.
        /// </summary>
        public AudioTrack(Stream streamType, int sampleRateInHz, ChannelOut channelConfig, Encoding audioFormat, int bufferSizeInBytes, AudioTrackMode mode)
        {
            SampleRate = sampleRateInHz;
            Channels = channelConfig == ChannelOut.Stereo ? 2 : 1;
        }

        private AudioTrack(AudioFormat format)
        {
            SampleRate = format.SampleRate;
            Channels = format.ChannelMask == ChannelOut.Stereo ? 2 : 1;
        }

        // Every track that plays now, and the bytes written to each (the device's speaker).
        public static int PlayingCount => Volatile.Read(ref _playingCount);
        private static int _playingCount;

        public int SampleRate { get; }
        public int Channels { get; }
        public PlayState PlayState { get; private set; } = PlayState.Stopped;
        public long BytesWritten { get; private set; }

        /// <summary>
        /// A fixed formula gives 40 ms of audio instead of asking the device as Android does: 44100
        /// Hz stereo 16-bit gives 44100 * 2 * 2 / 25 = 7056 bytes.
        /// </summary>
        public static int GetMinBufferSize(int sampleRateInHz, ChannelOut channelConfig, Encoding audioFormat)
            => sampleRateInHz * (channelConfig == ChannelOut.Stereo ? 2 : 1) * (audioFormat == Encoding.Pcm8bit ? 1 : 2) / 25;

        public void Play()
        {
            if (_released) throw new Java.Lang.IllegalStateException("play() called on uninitialized AudioTrack.");
            if (PlayState != PlayState.Playing) Interlocked.Increment(ref _playingCount);
            PlayState = PlayState.Playing;
        }

        public void Pause()
        {
            if (PlayState == PlayState.Playing) Interlocked.Decrement(ref _playingCount);
            PlayState = PlayState.Paused;
        }

        /// <summary>
        /// Nothing is discarded here; Android's Flush drops data that has been written but not yet
        /// played.
        /// </summary>
        public void Flush() { }

        /// <summary>
        /// Returns at once with the full size and never blocks, whatever the play state; Android's
        /// streaming AudioTrack blocks until the data fits its buffer.
        /// </summary>
        public int Write(byte[] audioData, int offsetInBytes, int sizeInBytes)
        {
            if (_released) return -3;
            BytesWritten += sizeInBytes;
            return sizeInBytes;
        }

        public void Release()
        {
            if (PlayState == PlayState.Playing) Interlocked.Decrement(ref _playingCount);
            PlayState = PlayState.Stopped;
            _released = true;
        }

        public sealed class Builder : Java.Lang.Object
        {
            private AudioFormat _format = new AudioFormat.Builder().Build();
            /// <summary>
            /// The attributes, buffer size and transfer mode are all ignored here; only the format
            /// reaches the track.
            /// </summary>
            public Builder SetAudioAttributes(AudioAttributes attributes) => this;
            public Builder SetAudioFormat(AudioFormat format) { _format = format; return this; }
            public Builder SetBufferSizeInBytes(int bufferSizeInBytes) => this;
            public Builder SetTransferMode(AudioTrackMode mode) => this;
            public AudioTrack Build() => new(_format);
        }
    }

    public sealed class MediaFormat : Java.Lang.Object
    {
        private readonly Dictionary<string, object> _values = new();

        public static MediaFormat CreateVideoFormat(string mime, int width, int height)
        {
            var format = new MediaFormat();
            format._values["mime"] = mime;
            format._values["width"] = width;
            format._values["height"] = height;
            return format;
        }

        public string Mime => (string)_values["mime"];
        public void SetInteger(string name, int value) => _values[name] = value;
        public int GetInteger(string name) => (int)_values[name];
        public bool ContainsKey(string name) => _values.ContainsKey(name);
        public void SetByteBuffer(string name, Java.Nio.ByteBuffer? bytes) { if (bytes != null) _values[name] = bytes; }
        public override string ToString() => "{" + string.Join(", ", _values.Select(kv => $"{kv.Key}={kv.Value}")) + "}";
    }

    public sealed class MediaCodecInfo : Java.Lang.Object
    {
        private readonly string _mime;

        internal MediaCodecInfo(string name, string mime)
        {
            Name = name;
            _mime = mime;
        }

        public string Name { get; }
        public bool IsEncoder => false;
        public string[] GetSupportedTypes() => new[] { _mime };
        public CodecCapabilities GetCapabilitiesForType(string type) => new(type == _mime);

        public sealed class CodecCapabilities : Java.Lang.Object
        {
            private readonly bool _supported;
            internal CodecCapabilities(bool supported) => _supported = supported;
            public bool IsFormatSupported(MediaFormat format) => _supported;
        }
    }

    public sealed class MediaCodecList : Java.Lang.Object
    {
        private static readonly MediaCodecInfo[] Infos =
        {
            new("c2.device.avc.decoder", "video/avc"),
            new("c2.device.hevc.decoder", "video/hevc"),
        };

        public MediaCodecList(MediaCodecListKind kind) { }
        public static int CodecCount => Infos.Length;
        public static MediaCodecInfo GetCodecInfoAt(int index) => Infos[index];
        public MediaCodecInfo[] GetCodecInfos() => (MediaCodecInfo[])Infos.Clone();
    }

    public sealed class MediaCodec : Java.Lang.Object
    {
        public const int InfoTryAgainLater = -1;
        public const int InfoOutputFormatChanged = -2;
        public const int InfoOutputBuffersChanged = -3;
        private const int BufferCount = 4;

        private readonly object _sync = new();
        private readonly Java.Nio.ByteBuffer[] _inputBuffers = new Java.Nio.ByteBuffer[BufferCount];
        private readonly Queue<int> _freeInputs = new();
        private readonly Queue<(int Index, int Size, long PresentationTimeUs, MediaCodecBufferFlags Flags)> _outputs = new();
        private MediaFormat? _format;
        private Surface? _surface;
        private bool _started;
        private bool _formatReported;

        private MediaCodec(string name) => Name = name;

        public string Name { get; }
        public MediaFormat? OutputFormat => _format;

        public static MediaCodec CreateByCodecName(string name)
        {
            if (!MediaCodecList.GetCodecInfoAt(0).Name.Equals(name) && !MediaCodecList.GetCodecInfoAt(1).Name.Equals(name))
                throw new Java.Lang.IllegalArgumentException($"Unknown codec {name}");
            return new MediaCodec(name);
        }

        public void Configure(MediaFormat format, Surface? surface, Java.Lang.Object? crypto, MediaCodecConfigFlags flags)
        {
            _format = format;
            _surface = surface;
        }

        public void Start()
        {
            if (_format == null) throw new Java.Lang.IllegalStateException("start() before configure()");
            lock (_sync)
            {
                _started = true;
                // Without max-input-size, each of the four input buffers holds 1 << 20 = 1048576
                // bytes; a real codec picks its own input buffer size.
                int size = _format.ContainsKey("max-input-size") ? _format.GetInteger("max-input-size") : 1 << 20;
                for (int i = 0; i < BufferCount; i++)
                {
                    _inputBuffers[i] = Java.Nio.ByteBuffer.Wrap(new byte[size]);
                    _freeInputs.Enqueue(i);
                }
            }
        }

        public int DequeueInputBuffer(long timeoutUs)
        {
            lock (_sync)
            {
                EnsureStarted();
                return _freeInputs.Count > 0 ? _freeInputs.Dequeue() : InfoTryAgainLater;
            }
        }

        public Java.Nio.ByteBuffer? GetInputBuffer(int index)
        {
            lock (_sync)
            {
                EnsureStarted();
                return _inputBuffers[index].Clear();
            }
        }

        public void QueueInputBuffer(int index, int offset, int size, long presentationTimeUs, MediaCodecBufferFlags flags)
        {
            lock (_sync)
            {
                EnsureStarted();
                // The input's own index comes back as the output index, and only
                // ReleaseOutputBuffer puts that slot back among the free inputs; on Android, input
                // and output buffers are numbered separately and inputs return as the codec
                // consumes them.
                _outputs.Enqueue((index, size, presentationTimeUs, flags));
            }
        }

        /// <summary>
        /// The timeout is ignored, and this never waits; the format change is reported once, before
        /// the first output.
        /// </summary>
        public int DequeueOutputBuffer(BufferInfo info, long timeoutUs)
        {
            lock (_sync)
            {
                EnsureStarted();
                if (!_formatReported && _outputs.Count > 0)
                {
                    _formatReported = true;
                    return InfoOutputFormatChanged;
                }
                if (_outputs.Count == 0)
                    return InfoTryAgainLater;
                var output = _outputs.Dequeue();
                info.Size = output.Size;
                info.PresentationTimeUs = output.PresentationTimeUs;
                info.Flags = output.Flags;
                return output.Index;
            }
        }

        public void ReleaseOutputBuffer(int index, bool render)
        {
            lock (_sync)
            {
                EnsureStarted();
                _freeInputs.Enqueue(index);
            }
            if (render && _format != null)
                _surface?.OnFrameRendered(_format.GetInteger("width"), _format.GetInteger("height"));
        }

        public void Stop()
        {
            lock (_sync)
            {
                _started = false;
                _freeInputs.Clear();
                _outputs.Clear();
            }
        }

        /// <summary>
        /// Release only stops the codec here, so it can be started again; Android's released codec
        /// rejects every later call.
        /// </summary>
        public void Release() => Stop();

        private void EnsureStarted()
        {
            if (!_started) throw new Java.Lang.IllegalStateException("codec is not executing");
        }

        public sealed class BufferInfo : Java.Lang.Object
        {
            public int Size { get; set; }
            public long PresentationTimeUs { get; set; }
            public MediaCodecBufferFlags Flags { get; set; }
        }

        public sealed class CodecException : Java.Lang.IllegalStateException
        {
            public CodecException(string message) : base(message) { }
            public string DiagnosticInfo => Message;
            /// <summary>
            /// The error code is always 0, and the error is never recoverable or transient in this
            /// stub.
            /// </summary>
            public int ErrorCode => 0;
            public bool IsRecoverable => false;
            public bool IsTransient => false;
        }
    }
}
