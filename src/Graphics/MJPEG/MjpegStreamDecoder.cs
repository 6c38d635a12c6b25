/*
 * Reads a byte stream of concatenated JPEG images and cuts out each image between its FF D8 and FF
 * D9 markers. Each image is decoded into an Android Bitmap and handed to FrameReady. Bytes are
 * scanned one at a time, and the previous byte is carried across reads, so a marker split between
 * two reads is still found. Frame bytes collect in a pooled buffer that doubles up to 4 MiB.
 * Completed frames that arrive sooner than 1/25 s after the last decoded one are dropped, not
 * queued, and both pooled buffers go back to the pool however decoding ends.
 */
using System.Buffers;
using System.Diagnostics;
using Android.Graphics;
using MobileClientV2.Interfaces;

namespace MobileClientV2.Graphics.MJPEG
{
    public sealed class MjpegStreamDecoder : IFrameDecoder
    {
        private readonly Stream _stream;

        private const int ReadBufferSize = 32 * 1024;
        private const int InitialFrameBufferSize = 256 * 1024;
        private const int MaximumFrameSize = 4 * 1024 * 1024;
        private const int MaxFps = 25;

        public event Action<Bitmap?>? FrameReady;

        public MjpegStreamDecoder(Stream stream)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        public async Task StartDecoding(Stream? stream = null, CancellationToken token = default)
        {
            // A stream passed here takes precedence over the one given to the constructor.
            var input = stream ?? _stream;
            var pool = ArrayPool<byte>.Shared;

            // ArrayPool may return arrays larger than asked, so the code below uses
            // frameBuffer.Length rather than the requested size.
            var readBuffer = pool.Rent(ReadBufferSize);
            var frameBuffer = pool.Rent(InitialFrameBufferSize);

            bool frameStarted = false;
            int frameLength = 0;

            byte previousByte = 0;

            // With a Stopwatch frequency of 10,000,000, this is 400,000 ticks, or 40 ms between
            // decoded frames.
            long minimumFrameTicks = Stopwatch.Frequency / MaxFps;
            long lastDecodedFrameTimestamp = 0;

            using var options = new BitmapFactory.Options
            {
                // RGB_565 halves bitmap memory use.
                InPreferredConfig = Bitmap.Config.Rgb565,
                InMutable = false,
                InScaled = false
            };

            try
            {
                while (!token.IsCancellationRequested)
                {
                    int bytesRead = await input.ReadAsync(readBuffer.AsMemory(0, readBuffer.Length), token);
                    // A read of zero bytes means the stream ended; any partial frame is discarded.
                    if (bytesRead == 0)
                        break;

                    for (int i = 0; i < bytesRead; i++)
                    {
                        // Checked per byte, so cancellation throws OperationCanceledException to
                        // the caller mid-chunk; the finally still returns the buffers.
                        token.ThrowIfCancellationRequested();

                        byte currentByte = readBuffer[i];

                        if (!frameStarted)
                        {
                            // JPEG start: FF D8
                            if (previousByte == 0xFF && currentByte == 0xD8)
                            {
                                frameStarted = true;
                                // The two marker bytes were seen across two iterations, so they
                                // are written back as the frame's first two bytes.
                                frameLength = 2;

                                frameBuffer[0] = 0xFF;
                                frameBuffer[1] = 0xD8;
                            }

                            previousByte = currentByte;
                            continue;
                        }

                        // Guard against malformed streams that never emit an end marker.
                        if (frameLength >= MaximumFrameSize)
                        {
                            // The oversized frame is dropped, and scanning goes back to looking
                            // for FF D8.
                            frameStarted = false;
                            frameLength = 0;
                            previousByte = currentByte;
                            continue;
                        }

                        if (frameLength == frameBuffer.Length)
                        {
                            // Growth goes 256 KiB, 512 KiB, 1 MiB, 2 MiB and at most 4 MiB,
                            // copying the bytes gathered so far and returning the old array to the
                            // pool.
                            int newSize = Math.Min(frameBuffer.Length * 2, MaximumFrameSize);
                            var largerBuffer = pool.Rent(newSize);

                            Buffer.BlockCopy(
                                frameBuffer,
                                0,
                                largerBuffer,
                                0,
                                frameLength);

                            pool.Return(frameBuffer);
                            frameBuffer = largerBuffer;
                        }

                        frameBuffer[frameLength++] = currentByte;

                        // JPEG end: FF D9
                        if (previousByte == 0xFF && currentByte == 0xD9)
                        {
                            frameStarted = false;

                            int completedFrameLength = frameLength;
                            // Resetting here lets the next frame reuse the buffer from the start;
                            // the decode below reads it synchronously before any new byte is
                            // written.
                            frameLength = 0;

                            long now = Stopwatch.GetTimestamp();

                            // A frame that comes too soon is skipped, not delayed. With a 40 ms
                            // minimum, a frame 30 ms after the last decoded one is dropped, and
                            // one at 45 ms is decoded.
                            bool canDecode =
                                lastDecodedFrameTimestamp == 0
                                || now - lastDecodedFrameTimestamp >= minimumFrameTicks;

                            if (canDecode)
                            {
                                Bitmap? bitmap = null;

                                try
                                {
                                    // Decode directly from the pooled backing array using
                                    // offset + length. No MemoryStream. No bitmap copies.
                                    bitmap = BitmapFactory.DecodeByteArray(
                                        frameBuffer,
                                        0,
                                        completedFrameLength,
                                        options);
                                }
                                catch
                                {
                                    DisposeBitmap(bitmap);
                                    bitmap = null;
                                }

                                if (bitmap != null)
                                {
                                    // Only successful decodes reset the timer, so a failed decode
                                    // does not hold back the next frame.
                                    lastDecodedFrameTimestamp = now;

                                    // Ownership transfers to the subscriber.
                                    var handler = FrameReady;

                                    if (handler != null)
                                    {
                                        // The handler runs synchronously inside this loop, so a
                                        // slow subscriber delays reading the stream.
                                        handler(bitmap);
                                    }
                                    else
                                    {
                                        // With no subscriber, the bitmap is freed at once.
                                        DisposeBitmap(bitmap);
                                    }
                                }

                                bitmap = null;
                            }
                        }

                        previousByte = currentByte;
                    }
                }
            }
            finally
            {
                pool.Return(readBuffer);
                pool.Return(frameBuffer);
            }
        }

        private static void DisposeBitmap(Bitmap? bitmap)
        {
            // Recycle frees the native pixel memory and Dispose then releases the managed wrapper;
            // each step is guarded on its own, so a failure in one still lets the other run.
            if (bitmap == null)
                return;

            try
            {
                if (!bitmap.IsRecycled)
                    bitmap.Recycle();
            }
            catch
            {
                // Some bitmaps may already be recycled/disposed.
            }

            try
            {
                bitmap.Dispose();
            }
            catch
            {
                // Java peer may already be released.
            }
        }
    }
}
