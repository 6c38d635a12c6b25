using MobileClientV2.Utils;

namespace MobileClientV2.Graphics.H265;

/// <summary>
/// Reads the picture size from an HEVC sequence parameter set (NAL with its 2-byte header, no start code).
/// </summary>
public static class H265SpsParser
{
    /// <summary>
    /// Coded size is pic_width/height_in_luma_samples; display size is that less the conformance window.
    /// </summary>
    public static bool TryGetDimensions(
        byte[] sps,
        out int codedWidth,
        out int codedHeight,
        out int displayWidth,
        out int displayHeight)
    {
        codedWidth = codedHeight = displayWidth = displayHeight = 0;

        try
        {
            var r = new RbspBitReader(sps, 2);
            r.Skip(4); // sps_video_parameter_set_id
            int maxSubLayersMinus1 = r.ReadBits(3);
            r.Skip(1); // sps_temporal_id_nesting_flag

            // profile_tier_level: general profile (88 bits) and level (8 bits), then per sub-layer flags
            // padded to 8 entries, then each present sub-layer profile and level.
            r.Skip(96);
            var subLayerFlags = new int[maxSubLayersMinus1];
            for (int i = 0; i < maxSubLayersMinus1; i++)
                subLayerFlags[i] = r.ReadBits(2);
            if (maxSubLayersMinus1 > 0)
                r.Skip(2 * (8 - maxSubLayersMinus1));
            foreach (int flags in subLayerFlags)
                r.Skip(((flags & 2) != 0 ? 88 : 0) + ((flags & 1) != 0 ? 8 : 0));

            r.ReadUe(); // sps_seq_parameter_set_id
            int chromaFormatIdc = r.ReadUe();
            if (chromaFormatIdc == 3 && r.ReadBit() == 1)
                chromaFormatIdc = 0; // separate colour planes are cropped like monochrome

            codedWidth = r.ReadUe();
            codedHeight = r.ReadUe();
            displayWidth = codedWidth;
            displayHeight = codedHeight;

            if (r.ReadBit() == 1)
            {
                // Window offsets count in chroma samples (SubWidthC / SubHeightC).
                int unitX = chromaFormatIdc is 1 or 2 ? 2 : 1;
                int unitY = chromaFormatIdc == 1 ? 2 : 1;
                displayWidth -= unitX * (r.ReadUe() + r.ReadUe());
                displayHeight -= unitY * (r.ReadUe() + r.ReadUe());
            }

            return codedWidth > 0 && codedHeight > 0 && displayWidth > 0 && displayHeight > 0;
        }
        catch (InvalidDataException)
        {
            codedWidth = codedHeight = displayWidth = displayHeight = 0;
            return false;
        }
    }
}
