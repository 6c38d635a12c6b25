/*
 * Plain int constants that compare directly with the type read from a NAL header; the gaps between
 * them are types left unnamed here.
 */
namespace MobileClientV2.Graphics.H265;

/// <summary>HEVC nal_unit_type values (ITU-T H.265 table 7-1) the decoder routes on.</summary>
public static class H265NalType
{
    public const int TrailN = 0;
    public const int BlaWLp = 16;
    public const int RsvIrapVcl23 = 23;
    public const int RsvVcl31 = 31;
    public const int Vps = 32;
    public const int Sps = 33;
    public const int Pps = 34;
    public const int AudAccessUnitDelimiter = 35;
    public const int EosEndOfSequence = 36;
    public const int EobEndOfBitstream = 37;
    public const int SeiPrefix = 39;
    public const int SeiSuffix = 40;
}
