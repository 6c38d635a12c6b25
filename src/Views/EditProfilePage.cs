using MobileClientV2.Models;
using MobileClientV2.Services;

namespace MobileClientV2.Views;

/// <summary>
/// The profile page for an existing local profile: its name and cameras come pre-filled, and the
/// name check leaves the profile itself out.
/// </summary>
public class EditProfilePage : AddProfilePage
{
    public EditProfilePage(ConfigurationService configService, Profile profile)
        : base(configService, profile)
    {
    }
}
