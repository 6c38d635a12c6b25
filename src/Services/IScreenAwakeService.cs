namespace MobileClientV2.Services;

/// <summary>
/// Keeps the OS display awake while a caller is active.
/// </summary>
public interface IScreenAwakeService
{
    /// <summary>
    /// Each caller passes its own owner key, and Exit should be called with that same key.
    /// </summary>
    Task EnterAsync(string owner);
    void Exit(string owner);
    /// <summary>
    /// Re-applies the keep-awake state.
    /// </summary>
    Task RefreshAsync();
}
