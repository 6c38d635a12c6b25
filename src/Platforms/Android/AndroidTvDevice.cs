/*
 * Reports whether the app runs on a TV-style Android device by asking the system package manager
 * for either leanback feature flag.
 */
using Android.Content;
using Android.Content.PM;

namespace MobileClientV2.Platforms.Android;

public static class AndroidTvDevice
{
    public static bool IsTelevision
    {
        get
        {
            Context context = global::Android.App.Application.Context;
            PackageManager packageManager = context.PackageManager;
            // Without a package manager the device is treated as not a television.
            if (packageManager == null)
                return false;

            return packageManager.HasSystemFeature(PackageManager.FeatureLeanback) ||
                   packageManager.HasSystemFeature("android.software.leanback_only");
        }
    }
}
