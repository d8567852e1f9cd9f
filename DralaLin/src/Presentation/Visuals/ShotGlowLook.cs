/*
 * Three ways to draw a shot's glow; Normal, being 0, is the default.
 */
namespace DralaLin.Presentation.Visuals;

public enum ShotGlowLook
{
    Normal = 0,
    Strong = 1,
    None = 2,
}
