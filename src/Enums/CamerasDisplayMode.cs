/*
 * Camera layout modes. Each value equals its column count, from 1 to 3.
 */
namespace MobileClientV2.Enums
{
    public enum CamerasDisplayMode
    {
        FlatOneColumn = 1,
        FlatTwoColumns = 2,
        FlatThreeColumns = 3,
    }
}
