// Stands in for a VMS (video management) server, which can't be had here: the PTZ state of each PTZ camera,
// changed by the commands it is sent (continuous moves and zooms advance with the time they run).

record PtzCommand(string Action, int? Preset, int? Speed, int? Angle);

class Ptz
{
    static readonly string[] Directions = ["Right", "RightUp", "Up", "LeftUp", "Left", "LeftDown", "Down", "RightDown"];
    static readonly string[] ZoomActions = ["ZoomIn", "ZoomOut", "StartZoomIn", "StartZoomOut", "StopZoom"];
    static readonly string[] MoveActions = [.. Directions, "Home", "StartMove", "StopMove"];
    double pan, tilt, zoom = 1, focus = 50, iris = 50, moveSpeed, moveAngle, zoomRate;
    bool autoFocus = true, autoIris = true;
    DateTime since = DateTime.UtcNow;
    readonly SortedDictionary<int, (double Pan, double Tilt, double Zoom)> presets = new();

    /// <summary>Degrees per second for each step of the move speed; zoom steps per second for each step of the zoom speed.</summary>
    const double DegreesPerSpeed = 10, ZoomPerSpeed = 0.5, Step = 5;

    /// <summary>Applies the command; an error text when the camera can't do it.</summary>
    public string? Apply(Cam c, PtzCommand cmd)
    {
        lock (this)
        {
            Settle();
            if (!c.IsPtzMoveEnabled && !c.IsPtzZoomEnabled)
                return "the camera has no PTZ";
            if (MoveActions.Contains(cmd.Action) && !c.IsPtzMoveEnabled || ZoomActions.Contains(cmd.Action) && !c.IsPtzZoomEnabled)
                return $"the camera can't {cmd.Action}";
            if (cmd.Action.EndsWith("Preset") && cmd.Preset is not (>= 1 and <= 255))
                return "preset must be 1-255";
            var dir = Array.IndexOf(Directions, cmd.Action);
            switch (cmd.Action)
            {
                case var _ when dir >= 0: Move(dir * 45, Step); break;
                case "Home": (pan, tilt, zoom, moveSpeed, zoomRate) = (0, 0, 1, 0, 0); break;
                case "StartMove": (moveSpeed, moveAngle) = (Math.Clamp(cmd.Speed ?? 3, 1, 10), cmd.Angle ?? 0); break;
                case "StopMove": moveSpeed = 0; break;
                case "ZoomIn": zoom = Math.Min(20, zoom + 1); break;
                case "ZoomOut": zoom = Math.Max(1, zoom - 1); break;
                case "StartZoomIn": zoomRate = Math.Clamp(cmd.Speed ?? 1, 1, 10) * ZoomPerSpeed; break;
                case "StartZoomOut": zoomRate = -Math.Clamp(cmd.Speed ?? 1, 1, 10) * ZoomPerSpeed; break;
                case "StopZoom": zoomRate = 0; break;
                case "FocusIn": (focus, autoFocus) = (Math.Min(100, focus + Step), false); break;
                case "FocusOut": (focus, autoFocus) = (Math.Max(0, focus - Step), false); break;
                case "FocusAuto": autoFocus = true; break;
                case "IrisIn": (iris, autoIris) = (Math.Min(100, iris + Step), false); break;
                case "IrisOut": (iris, autoIris) = (Math.Max(0, iris - Step), false); break;
                case "IrisAuto": autoIris = true; break;
                case "SetPreset": presets[cmd.Preset!.Value] = (pan, tilt, zoom); break;
                case "ClearPreset": presets.Remove(cmd.Preset!.Value); break;
                case "CallPreset":
                    if (!presets.TryGetValue(cmd.Preset!.Value, out var p))
                        return $"preset {cmd.Preset} is not set";
                    (pan, tilt, zoom, moveSpeed, zoomRate) = (p.Pan, p.Tilt, p.Zoom, 0, 0);
                    break;
                default: return $"unknown action {cmd.Action}";
            }
            return null;
        }
    }

    public object State()
    {
        lock (this)
        {
            Settle();
            return new
            {
                pan = Math.Round(pan, 2), tilt = Math.Round(tilt, 2), zoom = Math.Round(zoom, 2), focus, iris, autoFocus, autoIris,
                moving = moveSpeed > 0 || zoomRate != 0, presets = presets.Keys
            };
        }
    }

    /// <summary>Moves by the time a continuous move or zoom has run since the last look.</summary>
    void Settle()
    {
        var now = DateTime.UtcNow;
        var dt = (now - since).TotalSeconds;
        since = now;
        if (moveSpeed > 0)
            Move(moveAngle, moveSpeed * DegreesPerSpeed * dt);
        zoom = Math.Clamp(zoom + zoomRate * dt, 1, 20);
    }

    /// <summary>Angle in degrees counter-clockwise from right: pan wraps at ±180, tilt stops at ±90.</summary>
    void Move(double angle, double degrees)
    {
        var a = angle * Math.PI / 180;
        pan = (pan + Math.Cos(a) * degrees + 540) % 360 - 180;
        tilt = Math.Clamp(tilt + Math.Sin(a) * degrees, -90, 90);
    }
}
