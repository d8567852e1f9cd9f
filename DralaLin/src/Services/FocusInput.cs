using Microsoft.Xna.Framework.Input;

namespace DralaLin.Services;

/// <summary>
/// Window activation is not delivered as a game input. This keeps one gesture
/// after the operating system has focused the window from becoming a shot or a
/// confirmation that the player never perceived.
/// </summary>
public sealed class FocusInput
{
    private bool armed;

    public void Reset() => armed = false;

    public bool Accept(bool active, KeyboardState keys, MouseState mouse)
    {
        // Losing focus disarms, so every refocus needs another frame with everything released.
        if (!active)
        {
            Reset();
            return false;
        }

        if (armed)
        {
            return true;
        }

        // Arms only on a frame with no key and no left, right or middle button held. The gesture
        // that focused the window is ignored until it is fully let go.
        if (keys.GetPressedKeys().Length == 0 &&
            mouse.LeftButton == ButtonState.Released &&
            mouse.RightButton == ButtonState.Released &&
            mouse.MiddleButton == ButtonState.Released)
        {
            armed = true;
        }

        return false;
    }
}
