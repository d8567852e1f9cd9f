/*
 * Holds the adjustable colours, timings, sizes and volumes for how the Aura Ward looks and sounds,
 * and a static sheet that lists each of these fields with a label, lowest value, highest value and
 * step, reaching the field on a given instance by reference.
 */
namespace DralaLin.Core;

/// <summary>
/// Presentation tuning for the Aura Ward: its ring and motes, the shatter, and the strike and
/// shatter sounds. Colours are 0-255 RGB arrays in JSON.
/// </summary>
public sealed class WardLookTuning
{
    /// <summary>
    /// Each entry pairs a label and a range (lowest, highest, step) with a lambda that returns a
    /// ref to one field, so the sheet can read and write that field on the instance it is handed
    /// rather than on a copy.
    /// </summary>
    internal static readonly DialSheet<WardLookTuning> Sheet = new DialSheet<WardLookTuning>()
        .Colour("Ward tint", 0, 255, 5, static s => ref s.Color)
        .Colour("Shatter tint", 0, 255, 5, static s => ref s.ShatterColor)
        .Real("Strike flash (s)", 0.05, 1, 0.05, static s => ref s.FlashSeconds)
        .Real("Motes (s)", 0.1, 3, 0.05, static s => ref s.MoteSeconds)
        .Real("Mote arc (rad)", 0, 3, 0.05, static s => ref s.MoteArc)
        .Real("Mote size", 1, 12, 0.5, static s => ref s.MoteSize)
        .Whole("Shards", 0, 64, 1, static s => ref s.Shards)
        .Real("Shard speed", 20, 600, 10, static s => ref s.ShardSpeed)
        .Real("Ring size (x contact radius)", 0.5, 4, 0.05, static s => ref s.RingScale)
        .Real("Ring padding", 0, 80, 1, static s => ref s.RingPadding)
        .Whole("Ring facets", 3, 48, 1, static s => ref s.Facets)
        .Real("Ring turn (rad/s)", 0, 3, 0.05, static s => ref s.Spin)
        .Real("Ring opacity", 0, 1, 0.05, static s => ref s.RingAlpha)
        .Real("Shatter text (s)", 0.2, 4, 0.1, static s => ref s.ShatterTextSeconds)
        .Real("Strike volume", 0, 1, 0.05, static s => ref s.StrikeGain)
        .Real("Strike pitch step", 0, 0.2, 0.01, static s => ref s.StrikePitchStep)
        .Real("Strike pitch most", 0, 1, 0.05, static s => ref s.StrikePitchMax)
        .Real("Shatter volume", 0, 1, 0.05, static s => ref s.ShatterGain);

    /// <summary>
    /// Three entries in red, green, blue order, each 0 to 255, matching the 0-255 range that its
    /// sheet entry gives.
    /// </summary>
    public int[] Color = [255, 214, 120];
    public int[] ShatterColor = [255, 244, 200];
    public double FlashSeconds = 0.18;
    public double MoteSeconds = 0.6;
    public double MoteArc = 0.8;
    public double MoteSize = 3;
    /// <summary>
    /// Zero is inside its sheet range of 0 to 64.
    /// </summary>
    public int Shards = 18;
    public double ShardSpeed = 220;
    public double RingScale = 1.4;
    public double RingPadding = 14;
    /// <summary>
    /// The sheet allows 3 to 48 facets; 12 is the shipped value.
    /// </summary>
    public int Facets = 12;
    public double Spin = 0.4;
    public double RingAlpha = 0.55;
    public double ShatterTextSeconds = 1.4;
    public double StrikeGain = 0.45;
    public double StrikePitchStep = 0.04;
    public double StrikePitchMax = 0.4;
    public double ShatterGain = 0.8;
}
