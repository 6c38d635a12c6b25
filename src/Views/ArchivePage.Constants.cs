/*
 * Defines fixed time limits, an epoch fallback date and playback speeds for the archive page, plus
 * an Android listener that forwards raw device orientation readings to a callback the page
 * supplies.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace MobileClientV2.Views;

public partial class ArchivePage : ContentPage
{
    private static readonly TimeSpan InitialArchiveOffset = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MaxArchiveExportDuration = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan MaxForwardArchiveSearchRange = TimeSpan.FromDays(365);
    /// <summary>
    /// Built without a DateTimeKind, so its Kind is Unspecified.
    /// </summary>
    private static readonly DateTime ArchiveTimelineFallbackStart = new(1970, 1, 1);
    /// <summary>
    /// Ascending from 0.5 to 64, each entry double the one before.
    /// </summary>
    private static readonly double[] SupportedArchiveSpeeds = [0.5, 1.0, 2.0, 4.0, 8.0, 16.0, 32.0, 64.0];

    private sealed class ArchivePhysicalOrientationEventListener : Android.Views.OrientationEventListener
    {
        private readonly Action<int> _orientationChanged;

        public ArchivePhysicalOrientationEventListener(Android.Content.Context context, Action<int> orientationChanged)
            : base(context)
        {
            _orientationChanged = orientationChanged;
        }

        /// <summary>
        /// Android passes degrees 0 to 359, or ORIENTATION_UNKNOWN when the device lies flat; the
        /// value is forwarded unchanged.
        /// </summary>
        public override void OnOrientationChanged(int orientation)
        {
            _orientationChanged.Invoke(orientation);
        }
    }
}
