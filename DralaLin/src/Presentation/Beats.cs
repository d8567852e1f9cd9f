using DralaLin.Core;

namespace DralaLin.Presentation;

/// <summary>
/// Timing cues for the gravity tide, all derived from the simulation's phase time and gravity.
/// </summary>
public static class Beats
{
    private const double FlipEvery = 6;

    /// <summary>
    /// C#'s % keeps the dividend's sign, so phase time 13.5 gives 1.5, and a negative phase time
    /// gives a negative value.
    /// </summary>
    private static double SinceFlip(Simulation s) => s.PhaseTime % FlipEvery;

    /// <summary>The last second before the tide flips.</summary>
    public static bool TideTurning(Simulation s) => SinceFlip(s) > FlipEvery - 1;

    /// <summary>The last second before a flip and the first moments after one.</summary>
    public static bool TideSurging(Simulation s) => TideTurning(s) || SinceFlip(s) < 0.6;

    /// <summary>The tide's direction, already reversed while it is turning.</summary>
    public static int TideDirection(Simulation s)
    {
        // Zero gravity gives 0, which stays 0 even when negated.
        int d = Math.Sign(s.GravityStrength);
        return TideTurning(s) ? -d : d;
    }
}
