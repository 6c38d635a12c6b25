/*
 * Describes which set of cameras a page shows: all cameras, one server, or a local or shared
 * profile, together with a display title. The three factory methods build each kind, set Type,
 * copy the server or profile in, and fall back to the localized all-cameras title when the name is
 * blank.
 */
using MobileClientV2.Enums;

namespace MobileClientV2.Models;

public sealed class CamerasPageSource
{
    public CamerasSourceType Type { get; init; }
    public string Title { get; init; } = string.Empty;
    public Server? Server { get; init; }
    public Profile? Profile { get; init; }
    public bool IsRootEntry { get; init; }

    public static CamerasPageSource AllCameras(bool isRootEntry = false)
        => new()
        {
            Type = CamerasSourceType.AllCameras,
            Title = Localizer.GetString("CamerasViewModel_AllCamerasTitle"),
            IsRootEntry = isRootEntry
        };

    public static CamerasPageSource FromServer(Server server)
    {
        // A null argument throws ArgumentNullException. A blank or whitespace name uses the
        // all-cameras title instead of an empty heading.
        ArgumentNullException.ThrowIfNull(server);

        return new CamerasPageSource
        {
            Type = CamerasSourceType.Server,
            Title = string.IsNullOrWhiteSpace(server.Name) ? Localizer.GetString("CamerasViewModel_AllCamerasTitle") : server.Name,
            Server = server,
            IsRootEntry = false
        };
    }

    public static CamerasPageSource FromProfile(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        return new CamerasPageSource
        {
            Type = profile.IsCommon ? CamerasSourceType.SharedProfile : CamerasSourceType.LocalProfile,
            Title = string.IsNullOrWhiteSpace(profile.Name) ? Localizer.GetString("CamerasViewModel_AllCamerasTitle") : profile.Name,
            Profile = profile,
            IsRootEntry = false
        };
    }
}
