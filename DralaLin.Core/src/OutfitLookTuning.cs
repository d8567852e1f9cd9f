namespace DralaLin.Core;

/// <summary>
/// Presentation tuning for the outfit shown on the avatar and next to them: shadow, sizes,
/// aura and the familiar's motion.
/// </summary>
public sealed class OutfitLookTuning
{
    /// <summary>
    /// The dials follow this order; every one here is fractional except the aura's Resonance count.
    /// </summary>
    internal static readonly DialSheet<OutfitLookTuning> Sheet = new DialSheet<OutfitLookTuning>()
        .Real("Shadow opacity",
            0, 1, 0.05, static s => ref s.ShadowAlpha)
        .Real("Tiny size",
            0.3, 1, 0.05, static s => ref s.TinySize)
        .Whole("Aura full at Resonance",
            1, 32, 1, static s => ref s.AuraFullChain)
        .Real("Aura rise rate",
            0.5, 40, 0.5, static s => ref s.AuraRise)
        .Real("Aura fade (s)",
            0, 3, 0.05, static s => ref s.AuraFade)
        .Real("Wearer height",
            0, 60, 1, static s => ref s.BodyHeight)
        .Real("Familiar trail",
            0, 200, 2, static s => ref s.FamiliarTrail)
        .Real("Familiar side",
            0, 120, 2, static s => ref s.FamiliarSide)
        .Real("Familiar follow rate",
            0.5, 20, 0.5, static s => ref s.FamiliarFollow)
        .Real("Familiar hover",
            0, 60, 1, static s => ref s.FamiliarHover);

    public double ShadowAlpha = 0.4;
    public double TinySize = 0.55;

    /// <summary>
    /// The dial runs from 1 to 32, so the aura cannot be set to be fully grown at zero.
    /// </summary>
    public int AuraFullChain = 5;    // Resonance at which the aura is fully grown
    public double AuraRise = 8;
    public double AuraFade = 0.5;    // seconds

    public double BodyHeight = 18;

    public double FamiliarTrail = 34;
    public double FamiliarSide = 18;
    public double FamiliarFollow = 4.5;
    public double FamiliarHover = 16;
}
