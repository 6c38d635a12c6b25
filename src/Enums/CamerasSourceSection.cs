/*
 * Sections for choosing a camera source: all cameras, servers or profiles.
 */
namespace MobileClientV2.Enums
{
    public enum CamerasSourceSection
    {
        AllCameras,
        Servers,
        Profiles
    }
}
