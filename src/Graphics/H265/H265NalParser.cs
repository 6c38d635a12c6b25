/*
 * Splits a stream of H.265 data, fed in chunks of any size, into NAL unit payloads without their
 * start codes. Parse appends each chunk to an internal buffer and finds the start codes. It
 * returns each unit that lies between two start codes, then keeps the bytes from the last start
 * code onward, because that unit may still be incomplete. GetNalType reads the unit type from a
 * returned payload, and Reset drops any buffered tail while keeping the allocated buffer.
 */
namespace MobileClientV2.Graphics.H265
{
    public class H265NalParser
    {
        private byte[] _buffer = new byte[1024 * 1024];
        private int _length = 0;

        public void Reset()
        {
            _length = 0;
        }

        public IEnumerable<byte[]> Parse(byte[] data, int length)
        {
            EnsureCapacity(_length + length);
            Buffer.BlockCopy(data, 0, _buffer, _length, length);
            _length += length;

            var starts = new List<int>();
            var nals = new List<byte[]>();

            // Find NAL start codes: 0x00 0x00 0x01 or 0x00 0x00 0x00 0x01
            for (int i = 0; i < _length - 3; i++)
            {
                if (_buffer[i] == 0 && _buffer[i + 1] == 0)
                {
                    if (_buffer[i + 2] == 1)
                    {
                        starts.Add(i);
                        // Skips past the matched code so its bytes are not matched again; the
                        // loop's own increment then lands on the first payload byte.
                        i += 2;
                    }
                    else if (i + 3 < _length && _buffer[i + 2] == 0 && _buffer[i + 3] == 1)
                    {
                        starts.Add(i);
                        i += 3;
                    }
                }
            }

            // With fewer than two start codes, no unit is known to be complete, so everything
            // stays buffered until later data brings the next start code.
            if (starts.Count < 2)
                return nals;

            for (int i = 0; i < starts.Count - 1; i++)
            {
                int start = starts[i];
                int next = starts[i + 1];
                // A 4-byte code has 0x00 at start+2, so that single byte tells the two forms
                // apart.
                int codeLength = _buffer[start + 2] == 1 ? 3 : 4;

                int nalStart = start + codeLength;
                int nalLength = next - nalStart;

                // Two start codes back to back give a zero-length payload, which is skipped.
                if (nalLength <= 0)
                    continue;

                byte[] nal = new byte[nalLength];
                Buffer.BlockCopy(_buffer, nalStart, nal, 0, nalLength);

                nals.Add(nal);
            }

            // For 00 00 01 AA BB 00 00 01 CC, the starts are 0 and 5, so AA BB is returned and the
            // four bytes from offset 5 move to the front as the next call's prefix; bytes before
            // the first start code are dropped here.
            int lastStart = starts.Last();
            int remaining = _length - lastStart;

            if (remaining > 0)
                Buffer.BlockCopy(_buffer, lastStart, _buffer, 0, remaining);

            _length = remaining;
            return nals;
        }

        public static int GetNalType(byte[] nal)
        {
            // The header is two bytes, so shorter input returns -1. The type is bits 1 to 6 of the
            // first byte, so 0x40 gives (0x40 >> 1) & 0x3F = 32.
            if (nal == null || nal.Length < 2)
                return -1;

            // H.265 header:
            // [0] = forbidden_zero_bit + nal_unit_type + layer_id bits
            return (nal[0] >> 1) & 0x3F;
        }

        private void EnsureCapacity(int required)
        {
            if (_buffer.Length >= required)
                return;

            int newSize = _buffer.Length;

            // Grows by doubling from the current size, so needing 3 MiB from 1 MiB grows to 4 MiB;
            // only the bytes up to _length are copied over.
            while (newSize < required)
                newSize *= 2;

            var newBuffer = new byte[newSize];
            Buffer.BlockCopy(_buffer, 0, newBuffer, 0, _length);
            _buffer = newBuffer;
        }
    }
}
