/*
 * Translates between CameraEventType members and text. ToUserString gives a localized label for
 * display, looking up a resource key built from "CameraEventTypeExtension_" and the member name.
 * FromEventType goes the other way: it parses a name into a member and falls back to External for
 * anything it can't match. The two methods share no state.
 */
using MobileClientV2.Enums;
using System;

namespace MobileClientV2.Extensions;
public static class CameraEventTypeExtension
{
    /// <summary>
    /// Each listed member has its own resource key, so a new enum member needs both a new arm here
    /// and a matching string in the resources. Members without an arm, and numeric values with no
    /// defined member, fall through to the discard arm and print eventType.ToString(). That is the
    /// bare member name, or digits for a value such as (CameraEventType)999.
    /// </summary>
    public static string ToUserString(this CameraEventType eventType) => eventType switch
    {
        CameraEventType.Motion => Localizer.GetString("CameraEventTypeExtension_Motion"),
        CameraEventType.CameraConnectionLost => Localizer.GetString("CameraEventTypeExtension_CameraConnectionLost"),
        CameraEventType.CameraConnectionRestored => Localizer.GetString("CameraEventTypeExtension_CameraConnectionRestored"),
        CameraEventType.LPR => Localizer.GetString("CameraEventTypeExtension_LPR"),
        CameraEventType.Sabotage => Localizer.GetString("CameraEventTypeExtension_Sabotage"),
        CameraEventType.Smoke => Localizer.GetString("CameraEventTypeExtension_Smoke"),
        CameraEventType.Face => Localizer.GetString("CameraEventTypeExtension_Face"),
        CameraEventType.Human => Localizer.GetString("CameraEventTypeExtension_Human"),
        CameraEventType.Package => Localizer.GetString("CameraEventTypeExtension_Package"),
        CameraEventType.DiskProblem => Localizer.GetString("CameraEventTypeExtension_DiskProblem"),
        CameraEventType.Fire => Localizer.GetString("CameraEventTypeExtension_Fire"),
        CameraEventType.Transport => Localizer.GetString("CameraEventTypeExtension_Transport"),
        CameraEventType.TrackEvent => Localizer.GetString("CameraEventTypeExtension_TrackEvent"),
        CameraEventType.WNR => Localizer.GetString("CameraEventTypeExtension_WNR"),
        CameraEventType.Queue => Localizer.GetString("CameraEventTypeExtension_Queue"),
        CameraEventType.SprutSessionStart => Localizer.GetString("CameraEventTypeExtension_SprutSessionStart"),
        CameraEventType.SprutSessionStop => Localizer.GetString("CameraEventTypeExtension_SprutSessionStop"),
        CameraEventType.OrionPro => Localizer.GetString("CameraEventTypeExtension_OrionPro"),
        CameraEventType.Sigur => Localizer.GetString("CameraEventTypeExtension_Sigur"),
        CameraEventType.FaceRecognition => Localizer.GetString("CameraEventTypeExtension_FaceRecognition"),
        CameraEventType.LoudSound => Localizer.GetString("CameraEventTypeExtension_LoudSound"),
        CameraEventType.VAD => Localizer.GetString("CameraEventTypeExtension_VAD"),
        CameraEventType.RdcRfid => Localizer.GetString("CameraEventTypeExtension_RdcRfid"),
        CameraEventType.Fight => Localizer.GetString("CameraEventTypeExtension_Fight"),
        CameraEventType.Inactivity => Localizer.GetString("CameraEventTypeExtension_Inactivity"),
        CameraEventType.External => Localizer.GetString("CameraEventTypeExtension_External"),
        CameraEventType.CameraInputPort => Localizer.GetString("CameraEventTypeExtension_CameraInputPort"),
        CameraEventType.POS => Localizer.GetString("CameraEventTypeExtension_POS"),
        CameraEventType.UserAction => Localizer.GetString("CameraEventTypeExtension_UserAction"),
        CameraEventType.Gate => Localizer.GetString("CameraEventTypeExtension_Gate"),
        CameraEventType.HostConnectionLost => Localizer.GetString("CameraEventTypeExtension_HostConnectionLost"),
        CameraEventType.HostConnectionRestored => Localizer.GetString("CameraEventTypeExtension_HostConnectionRestored"),
        CameraEventType.PPEEvent => Localizer.GetString("CameraEventTypeExtension_PPEEvent"),
        CameraEventType.NNEvent => Localizer.GetString("CameraEventTypeExtension_NNEvent"),
        CameraEventType.PPEDangerAreaEvent => Localizer.GetString("CameraEventTypeExtension_PPEDangerAreaEvent"),
        CameraEventType.PPEStaffControlEvent => Localizer.GetString("CameraEventTypeExtension_PPEStaffControlEvent"),
        CameraEventType.PPEWeaponEvent => Localizer.GetString("CameraEventTypeExtension_PPEWeaponEvent"),
        CameraEventType.CameraConnectionCannotRestore => Localizer.GetString("CameraEventTypeExtension_CameraConnectionCannotRestore"),
        CameraEventType.PPEFireSmokeEvent => Localizer.GetString("CameraEventTypeExtension_PPEFireSmokeEvent"),
        CameraEventType.BarCodeEvent => Localizer.GetString("CameraEventTypeExtension_BarCodeEvent"),
        CameraEventType.PPEPackageEvent => Localizer.GetString("CameraEventTypeExtension_PPEPackageEvent"),
        CameraEventType.NNFireSmokeEvent => Localizer.GetString("CameraEventTypeExtension_NNFireSmokeEvent"),
        CameraEventType.PPEPhoneEvent => Localizer.GetString("CameraEventTypeExtension_PPEPhoneEvent"),
        CameraEventType.PPEPeopleActionEvent => Localizer.GetString("CameraEventTypeExtension_PPEPeopleActionEvent"),
        CameraEventType.Firesec => Localizer.GetString("CameraEventTypeExtension_Firesec"),
        CameraEventType.RelayDeviceInputPort => Localizer.GetString("CameraEventTypeExtension_RelayDeviceInputPort"),
        _ => eventType.ToString()
    };

    /// <summary>
    /// The two methods are not inverses. A localized label from ToUserString won't parse back here;
    /// only the raw member name round-trips. This method never throws and never returns an
    /// undefined value, so callers can switch on its result directly.
    /// </summary>
    public static CameraEventType FromEventType(string eventType)
    {
        // Null, empty or whitespace-only input maps to External without attempting a parse.
        if(String.IsNullOrWhiteSpace(eventType))
            return CameraEventType.External;

        // Matching ignores case, so "motion" and "MOTION" both give Motion. Enum.TryParse also
        // accepts numeric text, so a string like "3" is kept only when a member is defined for it.
        if(Enum.TryParse<CameraEventType>(eventType, true, out var result) && Enum.IsDefined(result))
            return result;

        // Unknown names such as "Smoking", and numbers with no matching member, also end up as
        // External. External therefore also stands for unrecognized input.
        return CameraEventType.External;
    }
}
