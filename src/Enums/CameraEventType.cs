/*
 * Camera and host event kinds with explicit numeric values.
 */
namespace MobileClientV2.Enums
{
    public enum CameraEventType
    {
        /// <summary>
        /// The numbers are set explicitly, so reordering members does not change them.
        /// </summary>
        Motion                          = 0,
        CameraConnectionLost            = 1,
        CameraConnectionRestored        = 2,

        /// <summary>
        /// The value 3 is not assigned.
        /// </summary>
        LPR                             = 4,
        Sabotage                        = 5,
        Smoke                           = 6,
        Face                            = 7,
        Human                           = 8,
        Package                         = 9,
        DiskProblem                     = 10,
        Fire                            = 11,

        Transport                       = 12,
        TrackEvent                      = 13,
        WNR                             = 14,
        Queue                           = 15,
        SprutSessionStart               = 16,
        SprutSessionStop                = 17,
        OrionPro                        = 18,
        Sigur                           = 19,
        FaceRecognition                 = 20,
        LoudSound                       = 21,
        VAD                             = 22,
        RdcRfid                         = 23,
        Fight                           = 24,
        Inactivity                      = 25,

        External                        = 26,
        CameraInputPort                 = 27,
        POS                             = 28,
        UserAction                      = 29,
        Gate                            = 30,

        /// <summary>
        /// The value 31 is not assigned.
        /// </summary>
        HostConnectionLost              = 32,
        HostConnectionRestored          = 33,
        PPEEvent                        = 34,
        NNEvent                         = 35,
        PPEDangerAreaEvent              = 36,
        PPEStaffControlEvent            = 37,
        PPEWeaponEvent                  = 38,
        CameraConnectionCannotRestore   = 39,
        PPEFireSmokeEvent               = 40,
        BarCodeEvent                    = 41,

        /// <summary>
        /// The value 42 is not assigned.
        /// </summary>
        PPEPackageEvent                 = 43,
        NNFireSmokeEvent                = 44,
        PPEPhoneEvent                   = 45,
        PPEPeopleActionEvent            = 46,
        Firesec                         = 47,
        RelayDeviceInputPort            = 48
    }
}
