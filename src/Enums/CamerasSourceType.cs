/*
 * Kinds of camera source, separating local profiles from shared ones.
 */
namespace MobileClientV2.Enums
{
    public enum CamerasSourceType
    {
        AllCameras,
        Server,
        LocalProfile,
        SharedProfile
    }
}
