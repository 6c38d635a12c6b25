namespace MobileClientV2.Models;

/// <summary>
/// Command strings the archive player overlay uses to report
/// which control button the user tapped.
/// </summary>
public static class ArchiveOverlayCommands
{
    /// <summary>Seek back 10 seconds.</summary>
    public const string Back10 = "back10";

    /// <summary>Toggle play/pause.</summary>
    public const string PlayPause = "playPause";

    /// <summary>Seek forward 10 seconds.</summary>
    public const string Forward10 = "forward10";

    /// <summary>Open the audio-track picker.</summary>
    public const string Audio = "audio";

    /// <summary>Open the speed picker.</summary>
    public const string Speed = "speed";

    /// <summary>Exit fullscreen.</summary>
    public const string ExitFullscreen = "exit_fullscreen";
}
