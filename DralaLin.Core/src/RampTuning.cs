namespace DralaLin.Core;

/// <summary>
/// Gameplay tuning for the boss phase ramp and the boss-challenge switch. Phase keys are
/// `&lt;bossId&gt;_&lt;1-based phase&gt;` strings, each with its own weight.
/// </summary>
public sealed class RampTuning
{
    /// <summary>
    /// Every key in Weight becomes a dial of its own, such as `weight.pirate_1`, captioned with its
    /// key. They all share the 0.25 to 2.5 range.
    /// </summary>
    internal static readonly DialSheet<RampTuning> Sheet = new DialSheet<RampTuning>()
        .Whole("Challenge ramps (1 yes, 0 no)",
            0, 1, 1, static s => ref s.On)
        .Table(0.25, 2.5, 0.01, static s => ref s.Weight);

    /// <summary>1 turns the challenge ramps on, 0 leaves them off.</summary>
    public int On;

    /// <summary>The wire name of <paramref name="phase"/> (0-based) on <paramref name="boss"/>: <c>colossus_3</c>.</summary>
    public static string Key(string boss, int phase) => $"{boss}_{phase + 1}";

    /// <summary>
    /// Keys follow Key: phase 0 of pirate is `pirate_1`. When mending, keys found only in the
    /// shipped table are added to the live one.
    /// </summary>
    public Dictionary<string, double> Weight = new()
    {
        ["pirate_1"] = 0.85, ["pirate_2"] = 0.97, ["pirate_3"] = 1.08, ["pirate_4"] = 1.20,
        ["colossus_1"] = 0.42, ["colossus_2"] = 0.45, ["colossus_3"] = 0.48, ["colossus_4"] = 0.51, ["colossus_5"] = 0.54, ["colossus_6"] = 0.57, ["colossus_7"] = 0.60,
        ["void_1"] = 0.59, ["void_2"] = 0.66, ["void_3"] = 0.72, ["void_4"] = 0.78, ["void_5"] = 0.84,
        ["midas_1"] = 0.98, ["midas_2"] = 1.08, ["midas_3"] = 1.18, ["midas_4"] = 1.28, ["midas_5"] = 1.38,
        ["duel_1"] = 1.32, ["duel_2"] = 1.45, ["duel_3"] = 1.59, ["duel_4"] = 1.72, ["duel_5"] = 1.86,
        ["undead_1"] = 0.55, ["undead_2"] = 0.61, ["undead_3"] = 0.67, ["undead_4"] = 0.72, ["undead_5"] = 0.78
    };
}
