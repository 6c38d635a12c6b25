/*
 * Sections the app can open at startup.
 */
namespace MobileClientV2.Enums
{
    public enum StartupSection
    {
        Cameras,
        Servers
    }
}
