/*
 * Copies the NAL body after headerLength into a list while dropping emulation prevention bytes,
 * then reads it through a cursor counted in bits. For example, 00 00 03 01 becomes 00 00 01. The
 * zero count resets after a dropped byte, so 00 00 03 00 00 03 loses both 03 bytes.
 */
namespace MobileClientV2.Utils;

/// <summary>
/// Reads bits, most significant first, and Exp-Golomb codes from a NAL payload after its header,
/// with emulation prevention bytes (00 00 03) removed. Reading past the end throws InvalidDataException.
/// </summary>
internal sealed class RbspBitReader
{
    private readonly List<byte> _rbsp = new();
    private int _bit;

    public RbspBitReader(byte[] nal, int headerLength)
    {
        int zeros = 0;

        for (int i = headerLength; i < nal.Length; i++)
        {
            if (zeros >= 2 && nal[i] == 3)
            {
                zeros = 0;
                continue;
            }

            zeros = nal[i] == 0 ? zeros + 1 : 0;
            _rbsp.Add(nal[i]);
        }
    }

    public int ReadBit()
    {
        if (_bit >= _rbsp.Count * 8)
            throw new InvalidDataException("RBSP ended early");

        int bit = (_rbsp[_bit >> 3] >> (7 - (_bit & 7))) & 1;
        _bit++;
        return bit;
    }

    public int ReadBits(int count)
    {
        int value = 0;

        while (count-- > 0)
            value = (value << 1) | ReadBit();

        return value;
    }

    public void Skip(int count)
    {
        // Not bounds-checked; skipping past the end makes the next ReadBit throw.
        _bit += count;
    }

    public int ReadUe()
    {
        int zeros = 0;

        while (ReadBit() == 0)
        {
            if (++zeros > 30)
                throw new InvalidDataException("Exp-Golomb code too long");
        }

        // Example: the bits 00111 give zeros = 2 and a suffix of 3, so (4 - 1) + 3 = 6; a lone 1
        // bit gives 0.
        return (1 << zeros) - 1 + ReadBits(zeros);
    }

    public int ReadSe()
    {
        int code = ReadUe();
        // Maps codes 1, 2, 3 and 4 to 1, -1, 2 and -2, and 0 to 0.
        return (code & 1) != 0 ? (code + 1) / 2 : -(code / 2);
    }
}
