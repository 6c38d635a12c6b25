namespace MobileClientV2.Utils;

/// <summary>
/// Reads the display size from an H.264 sequence parameter set (NAL with its 1-byte header, no start code).
/// </summary>
public static class H264SpsParser
{
    // Profiles whose SPS carries chroma_format_idc, bit depths and scaling matrices.
    private static readonly int[] HighProfiles = { 100, 110, 122, 244, 44, 83, 86, 118, 128, 138, 139, 134, 135 };

    /// <summary>Returns the cropped luma size, or (0, 0) when the SPS cannot be read.</summary>
    public static (int width, int height) GetWidthHeight(byte[] sps)
    {
        try
        {
            var r = new RbspBitReader(sps, 1);
            int profileIdc = r.ReadBits(8);
            r.Skip(16); // constraint flags, level_idc
            r.ReadUe(); // seq_parameter_set_id

            int chromaFormatIdc = 1;
            bool separateColourPlane = false;

            if (Array.IndexOf(HighProfiles, profileIdc) >= 0)
            {
                chromaFormatIdc = r.ReadUe();
                if (chromaFormatIdc == 3)
                    separateColourPlane = r.ReadBit() == 1;

                r.ReadUe(); // bit_depth_luma_minus8
                r.ReadUe(); // bit_depth_chroma_minus8
                r.Skip(1); // qpprime_y_zero_transform_bypass_flag

                if (r.ReadBit() == 1)
                {
                    for (int i = 0; i < (chromaFormatIdc != 3 ? 8 : 12); i++)
                    {
                        if (r.ReadBit() == 1)
                            SkipScalingList(r, i < 6 ? 16 : 64);
                    }
                }
            }

            r.ReadUe(); // log2_max_frame_num_minus4
            int picOrderCntType = r.ReadUe();

            if (picOrderCntType == 0)
            {
                r.ReadUe(); // log2_max_pic_order_cnt_lsb_minus4
            }
            else if (picOrderCntType == 1)
            {
                r.Skip(1); // delta_pic_order_always_zero_flag
                r.ReadSe(); // offset_for_non_ref_pic
                r.ReadSe(); // offset_for_top_to_bottom_field
                int cycle = r.ReadUe();
                for (int i = 0; i < cycle; i++)
                    r.ReadSe();
            }

            r.ReadUe(); // max_num_ref_frames
            r.Skip(1); // gaps_in_frame_num_value_allowed_flag
            int widthInMbs = r.ReadUe() + 1;
            int heightInMapUnits = r.ReadUe() + 1;
            int frameMbsOnly = r.ReadBit();
            if (frameMbsOnly == 0)
                r.Skip(1); // mb_adaptive_frame_field_flag
            r.Skip(1); // direct_8x8_inference_flag

            int width = widthInMbs * 16;
            int height = (2 - frameMbsOnly) * heightInMapUnits * 16;

            if (r.ReadBit() == 1)
            {
                // Crop offsets count in chroma samples; field coding doubles the vertical unit.
                int chromaArrayType = separateColourPlane ? 0 : chromaFormatIdc;
                int unitX = chromaArrayType is 1 or 2 ? 2 : 1;
                int unitY = (chromaArrayType == 1 ? 2 : 1) * (2 - frameMbsOnly);
                width -= unitX * (r.ReadUe() + r.ReadUe());
                height -= unitY * (r.ReadUe() + r.ReadUe());
            }

            return (width, height);
        }
        catch (InvalidDataException)
        {
            return (0, 0);
        }
    }

    private static void SkipScalingList(RbspBitReader r, int size)
    {
        int lastScale = 8;
        int nextScale = 8;

        for (int j = 0; j < size; j++)
        {
            if (nextScale != 0)
                nextScale = (lastScale + r.ReadSe() + 256) % 256;

            if (nextScale != 0)
                lastScale = nextScale;
        }
    }
}
