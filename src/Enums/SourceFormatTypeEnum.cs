/*
 * Stream source formats, with Unknown as the default zero value.
 */
namespace MobileClientV2.Enums
{
    public enum SourceFormatTypeEnum
    {
        Unknown,
        MJPEG,
        H264,
        H265
    }
}
