using MobileClientV2.Graphics.H264;
using MobileClientV2.Graphics.H265;
using MobileClientV2.Utils;
using Xunit;

namespace MobileClientV2.Tests;

// SPS NALs below are cut from Annex-B samples made with Debian's ffmpeg (libx264 / libx265); the "crafted" ones
// are such SPSs with scaling lists, pic_order_cnt_type 1 or sub-layer profile/level added, checked with trace_headers.
public class BitstreamParserTests
{
    private static readonly byte[] Stream =
        Convert.FromHexString("AA000000016742000001688B00000001654C4D00000301000001" + "09F0");

    [Theory]
    [InlineData("h264", 1)]
    [InlineData("h264", 4096)]
    [InlineData("h265", 1)]
    [InlineData("h265", 4096)]
    public void SplitsAnnexBAcrossReadsAndHoldsLastNal(string codec, int readSize)
    {
        var h264 = new H264NalParser();
        var h265 = new H265NalParser();
        var nals = new List<string>();

        for (int i = 0; i < Stream.Length; i += readSize)
        {
            byte[] chunk = Stream[i..Math.Min(i + readSize, Stream.Length)];
            nals.AddRange((codec == "h264" ? h264.Parse(chunk, chunk.Length) : h265.Parse(chunk, chunk.Length))
                .Select(Convert.ToHexString));
        }

        // Bytes before the first start code are dropped, 3- and 4-byte codes split, 00 00 03 stays in the NAL.
        Assert.Equal(new[] { "6742", "688B", "654C4D00000301" }, nals);

        h264.Reset();
        h265.Reset();
        byte[] next = Convert.FromHexString("000001091000000102");
        var after = codec == "h264" ? h264.Parse(next, next.Length) : h265.Parse(next, next.Length);
        Assert.Equal("0910", Convert.ToHexString(after.Single()));
    }

    [Theory]
    [InlineData("h264")]
    [InlineData("h265")]
    public void NalsAreTakenFromEachReadWhenItIsParsed(string codec)
    {
        var h264 = new H264NalParser();
        var h265 = new H265NalParser();
        IEnumerable<byte[]> Parse(byte[] data) => codec == "h264" ? h264.Parse(data, data.Length) : h265.Parse(data, data.Length);

        // One read buffer, refilled before the NALs of the earlier read are looked at.
        var buffer = Stream[..14];
        var first = Parse(buffer);
        Stream.AsSpan(14).CopyTo(buffer);
        var second = Parse(buffer);
        Assert.Equal(new[] { "6742", "688B", "654C4D00000301" }, first.Concat(second).Select(Convert.ToHexString));

        // Taking only the first NAL of a read does not give the same NALs again with the next read.
        h264.Reset();
        h265.Reset();
        Assert.Equal("6742", Convert.ToHexString(Parse(Stream[..16]).First()));
        Assert.Equal("654C4D00000301", Convert.ToHexString(Parse(Stream[16..]).Single()));
    }

    [Fact]
    public void ReadsNalTypes()
    {
        Assert.Equal(5, H264NalParser.GetNalType(new byte[] { 0x65 }));
        Assert.Equal(-1, H264NalParser.GetNalType(Array.Empty<byte>()));
        Assert.Equal(H265NalType.Sps, H265NalParser.GetNalType(new byte[] { 0x42, 0x01 }));
    }

    [Theory]
    [InlineData("67640028ACD940780227E5C044000003000400000300C83C60C658", 1920, 1080)] // High, coded 1088
    [InlineData("6742C00DD90150878888C044000003000400000300C83C50A920", 322, 242)] // Baseline 4:2:0
    [InlineData("677A0015BCD941510F1111808800000300080000030190F8A14CB0", 322, 242)] // 4:2:2 interlaced
    [InlineData("67F4000D919B282A10F1F1F808800000030080000019078A14CB", 322, 242)] // 4:4:4, crop unit 1
    [InlineData("6764000DADA649858E594424C90887FFFFFFFFFFFFFFFD42A666505421D1D9B011000003000100000300320F142996", 322, 242)] // crafted
    [InlineData("6764000DAC", 0, 0)] // truncated
    public void H264SpsGivesCroppedSize(string sps, int width, int height)
    {
        Assert.Equal((width, height), H264SpsParser.GetWidthHeight(Convert.FromHexString(sps)));
    }

    [Theory]
    [InlineData("42010101600000030090000003000003003CA00A480F9C9265959A4932BC05A02000000300200000030321", "328x248 322x242")]
    [InlineData("4201010408000003009D0800000300003CB00A480F9C93B65959A4932BC05A020000030002000003003210", "328x248 322x242")] // 4:2:2
    [InlineData("4201010408000003009FC800000300003CC029203E73CF96566924CAF016C080000003008000000C84", "328x248 322x242")] // 4:0:0
    [InlineData("42010201600000030090000003000003003CC00001600000030090000003000003005AA00A480F9A6D659598ACD24995E02D010000030001000003001908", "328x248 322x242")] // crafted sub-layer
    [InlineData("420101016000000300900000030000030078A003C08010E596566924CAF0168080000003008000000C84", "1920x1080 1920x1080")]
    [InlineData("42010101600000030090", "failed")]
    public void H265SpsGivesCodedAndConformanceWindowSize(string sps, string expected)
    {
        bool ok = H265SpsParser.TryGetDimensions(Convert.FromHexString(sps), out int cw, out int ch, out int dw, out int dh);
        Assert.Equal(expected, ok ? $"{cw}x{ch} {dw}x{dh}" : "failed");
    }
}
