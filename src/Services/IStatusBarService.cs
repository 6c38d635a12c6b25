namespace MobileClientV2.Services;

/// <summary>
/// Drives the on-screen colour of the system status bar.
/// </summary>
public interface IStatusBarService
{
    /// <summary>
    /// Set the system status-bar background to the given colour.
    /// </summary>
    void SetStatusBarColor(Microsoft.Maui.Graphics.Color color);
}
