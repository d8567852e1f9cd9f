namespace DralaLin.Core;

/// <summary>
/// Gameplay tuning for post-run reward settlement: the first-clear bonus and the multiplier range.
/// </summary>
public sealed class RewardTuning
{
    /// <summary>
    /// The bonus moves in steps of 500, so the default 25000 is 50 steps from zero. The base
    /// multiplier may go to 0, while the maximum starts at 1.
    /// </summary>
    internal static readonly DialSheet<RewardTuning> Sheet = new DialSheet<RewardTuning>()
        .Whole("First clear bonus",
            0, 100000, 500, static s => ref s.FirstClearBonus)
        .Real("Base multiplier",
            0, 5, 0.05, static s => ref s.BaseMultiplier)
        .Real("Max multiplier",
            1, 20, 0.5, static s => ref s.MaxMultiplier);

    public int FirstClearBonus = 25000;
    public double BaseMultiplier = 1;
    public double MaxMultiplier = 4;
}
