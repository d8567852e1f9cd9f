/*
 * Snaps the left stick to one of eight 45 degree cells with hysteresis and adds the d-pad to give
 * grid moves. Shoulders and the right stick give a turn of -1, 0 or 1. The held cell is the only
 * state, and Reset clears it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
namespace DralaLin.Services;

/// <summary>
/// Arcade d-pad that snaps the stick into eight 45 degree cells. A held
/// direction is kept until the stick leaves its cell by a margin.
/// </summary>
public sealed class PadSteering {
    public const float MoveDeadZone = 0.4f;
    public const float TurnDeadZone = 0.5f;
    public const double Hold = 0.1;
    private const double Eighth = Math.PI / 4;
    private int held = -1;

    public int Direction(Vector2 stick) {
        if (stick.LengthSquared() < MoveDeadZone * MoveDeadZone) return held = -1;
        // Y is negated so angles grow toward screen-down, which makes cell 2 map to (0, 1) in
        // Axes.
        double angle = Math.Atan2(-stick.Y, stick.X);
        // A held cell survives until the stick is more than 22.5 degrees plus Hold radians from
        // its centre, so the direction does not flicker on a cell border.
        if (held >= 0 && Math.Abs(Turned(angle, held * Eighth)) <= Math.PI / 8 + Hold)
            return held;
        // For example, angle -π/2 rounds to -2, and the double modulo turns that into cell 6, or
        // (0, -1).
        return held = ((int)Math.Round(angle / Eighth) % 8 + 8) % 8;
    }

    public (int X, int Y) Move(GamePadState pad) {
        var (x, y) = Axes(Direction(pad.ThumbSticks.Left));
        x += Pressed(pad, Buttons.DPadRight) - Pressed(pad, Buttons.DPadLeft);
        y += Pressed(pad, Buttons.DPadDown) - Pressed(pad, Buttons.DPadUp);
        // Stick and d-pad add per axis. The same direction from both still clamps to 1, and
        // opposite ones cancel to 0.
        return (Math.Clamp(x, -1, 1), Math.Clamp(y, -1, 1));
    }

    public static int Turn(GamePadState pad) {
        float x = pad.ThumbSticks.Right.X;
        int stick = x <= -.5f ? 1 : x >= .5f ? -1 : 0;
        return Math.Clamp(Pressed(pad, Buttons.LeftShoulder) - Pressed(pad, Buttons.RightShoulder)
            + stick, -1, 1);
    }

    public static readonly (string Input, Buttons Button)[] FightButtons = [
        ("pause", Buttons.Start), ("restart", Buttons.Back), ("reset_view", Buttons.X),
        ("camera", Buttons.Y), ("hitbox", Buttons.LeftStick),
        ("healthbar", Buttons.RightStick), ("sigil", Buttons.A)];

    public static (int X, int Y) Axes(int eighth) => eighth switch
    {
        0 => (1, 0), 1 => (1, 1), 2 => (0, 1), 3 => (-1, 1),
        4 => (-1, 0), 5 => (-1, -1), 6 => (0, -1), 7 => (1, -1), _ => (0, 0),
    };
    public void Reset() => held = -1;
    private static int Pressed(GamePadState pad, Buttons button)
        => pad.IsButtonDown(button) ? 1 : 0;
    private static double Turned(double angle, double centre) {
        // Wraps into -π..π so a held centre of 7π/4 lands near negative angles such as -π/4.
        double d = (angle - centre) % (2 * Math.PI);
        if (d > Math.PI) d -= 2 * Math.PI;
        if (d < -Math.PI) d += 2 * Math.PI;
        return d;
    }
}
