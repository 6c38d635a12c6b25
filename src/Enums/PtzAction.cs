/*
 * PTZ commands: home, eight directions, zoom, focus, iris, presets, and start and stop of movement
 * and zoom. Values are implicit, starting at 0.
 */
namespace MobileClientV2.Enums
{
    public enum PtzAction
    {
        Home,

        Right,
        RightUp,
        Up,
        LeftUp,
        Left,
        LeftDown,
        Down,
        RightDown,

        ZoomIn,
        ZoomOut,

        FocusIn,
        FocusOut,
        FocusAuto,

        IrisIn,
        IrisOut,
        IrisAuto,

        SetPreset,
        ClearPreset,
        CallPreset,

        StartMove,
        StopMove,

        StartZoomIn,
        StartZoomOut,
        StopZoom
    }
}
