/*
 * Holds the presentation numbers for the player's active layer, each field starting at its
 * default, along with a static sheet that hangs one dial per field with a caption and range. The
 * dials take their names from the snake-cased field names, such as shell_color or knot_spin. Each
 * colour field becomes three whole-number dials, one per component.
 */
namespace DralaLin.Core;

/// <summary>
/// Presentation tuning for the player's active layer: the look, and each beat's feel once fired.
/// Colours are 0-255 RGB arrays in JSON; seconds are beat durations in seconds.
/// </summary>
public sealed class LayerLookTuning
{
    /// <summary>
    /// The order of the entries is the order the dials are laid out in. Shell tint, for example,
    /// yields shell_color.0, .1 and .2, captioned "Shell tint R", "G" and "B", each ranging from 0
    /// to 255 in notches of 5.
    /// </summary>
    internal static readonly DialSheet<LayerLookTuning> Sheet = new DialSheet<LayerLookTuning>()
        .Colour("Shell tint",
            0, 255, 5, static s => ref s.ShellColor)
        .Whole("Shell plates",
            4, 24, 1, static s => ref s.Plates)
        .Real("Gap between plates (rad)",
            0, 0.3, 0.01, static s => ref s.PlateGap)
        .Real("Shell size (x contact radius)",
            0.5, 4, 0.05, static s => ref s.ShellScale)
        .Real("Shell padding",
            0, 80, 1, static s => ref s.ShellPadding)
        .Colour("Core tint",
            0, 255, 5, static s => ref s.CoreColor)
        .Real("Knot size",
            4, 30, 0.5, static s => ref s.KnotSize)
        .Real("Knot turn (rad/s)",
            0, 3, 0.05, static s => ref s.KnotSpin)
        .Colour("Glance tint",
            0, 255, 5, static s => ref s.GlanceColor)
        .Colour("Mend tint",
            0, 255, 5, static s => ref s.MendColor)
        .Real("Plates fall (s)",
            0.1, 3, 0.05, static s => ref s.FallSeconds)
        .Real("Labels (s)",
            0.2, 4, 0.1, static s => ref s.LabelSeconds)
        .Colour("Hush tint",
            0, 255, 5, static s => ref s.HushColor)
        .Colour("Recall tint",
            0, 255, 5, static s => ref s.RecallColor)
        .Colour("Crescendo tint",
            0, 255, 5, static s => ref s.CrescendoColor)
        .Colour("Feint tint",
            0, 255, 5, static s => ref s.FeintColor)
        .Real("Likeness opacity",
            0.1, 0.9, 0.05, static s => ref s.LikenessOpacity)
        .Real("Hush ring (s)",
            0.05, 1, 0.05, static s => ref s.HushSeconds)
        .Real("Quieted shots fade (s)",
            0.05, 1, 0.05, static s => ref s.QuietSeconds)
        .Real("Ricochet spark (s)",
            0.05, 1, 0.05, static s => ref s.SparkSeconds);

    /// <summary>
    /// Colour dials capture the array this field holds when they are laid out and write into it, so
    /// a new array assigned here later is not seen by dials already hung.
    /// </summary>
    public int[] ShellColor = [150, 222, 255];
    /// <summary>
    /// This is a whole dial from 4 to 24, and a written 12.6 is rounded to 13.
    /// </summary>
    public int Plates = 12;
    public double PlateGap = 0.07;   // radians between plates
    public double ShellScale = 1.6;  // x contact radius
    public double ShellPadding = 14;

    public int[] CoreColor = [255, 190, 96];
    public double KnotSize = 11;
    public double KnotSpin = 0.6;    // radians per second

    public int[] GlanceColor = [176, 174, 196];
    public int[] MendColor = [140, 236, 168];

    public double FallSeconds = 0.75;  // how long plates take to fall away
    public double LabelSeconds = 1.4;  // how long labels linger

    public int[] HushColor = [208, 182, 255];
    public int[] RecallColor = [120, 222, 208];
    public int[] CrescendoColor = [255, 226, 140];
    public int[] FeintColor = [150, 202, 255];
    /// <summary>
    /// The dial keeps this between 0.1 and 0.9, in steps of 0.05.
    /// </summary>
    public double LikenessOpacity = 0.45;
    public double HushSeconds = 0.25;
    public double QuietSeconds = 0.15;     // how fast a quieted shot fades
    public double SparkSeconds = 0.25;
}
