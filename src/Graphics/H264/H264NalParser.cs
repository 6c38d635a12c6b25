namespace MobileClientV2.Graphics.H264
{
    /// <summary>
    /// Accumulates Annex B bytes across calls and yields complete NAL units without start codes
    /// (00 00 01 or 00 00 00 01); the last NAL is held back until the next start code arrives.
    /// </summary>
    public class H264NalParser
    {
        private byte[] _buffer = new byte[1024 * 1024];
        private int _length;

        public void Reset()
        {
            _length = 0;
        }

        public IEnumerable<byte[]> Parse(byte[] data, int length)
        {
            if (_buffer.Length < _length + length)
                Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _length + length));

            Buffer.BlockCopy(data, 0, _buffer, _length, length);
            _length += length;

            var nals = new List<byte[]>();
            int nalStart = -1;
            int keep = 0;

            for (int i = 0; i + 2 < _length; i++)
            {
                if (_buffer[i] != 0 || _buffer[i + 1] != 0 || _buffer[i + 2] != 1)
                    continue;

                // Zeros before 00 00 01 are the first byte of a four-byte code or trailing zeros.
                int codeStart = i;
                while (codeStart > nalStart && codeStart > 0 && _buffer[codeStart - 1] == 0)
                    codeStart--;

                if (nalStart >= 0 && codeStart > nalStart)
                    nals.Add(_buffer[nalStart..codeStart]);

                nalStart = i + 3;
                keep = codeStart;
                i += 2;
            }

            // The last start code and what follows move to the front and are parsed with the next data.
            _length -= keep;
            Buffer.BlockCopy(_buffer, keep, _buffer, 0, _length);
            return nals;
        }

        public static int GetNalType(byte[] nal)
        {
            if (nal == null || nal.Length < 1)
                return -1;

            // H.264 header: forbidden_zero_bit, nal_ref_idc (2 bits), nal_unit_type (5 bits)
            return nal[0] & 0x1F;
        }
    }
}
