/*
 * Decides whether a simulated run may be ranked. It returns the first failing rule's message, or
 * an empty reason when every check passes. Cheap setup checks come first. Then it compares each
 * recorded phase against the encounter's planned phases and durations. Finally it requires the
 * phase seconds to add up to the run's elapsed time.
 */
using DralaLin.Core;

namespace DralaLin.Services.Storage;

internal static class RunEligibility
{
    public const string EmptyRoadReason = "Nothing on the Omen road — not ranked.";

    /// <summary>
    /// A non-empty invalid is a reason supplied by the caller and is returned unchanged, but only
    /// after the custom, tutorial and practice checks.
    /// </summary>
    public static string Evaluate(Simulation run, bool challenge, double tempo, string invalid,
        bool tutorial)
    {
        if (run.Creation is not null) return "Custom encounter — not ranked.";
        if (tutorial || run.TrainingUsed) return "Tutorial run — not ranked.";
        if (!challenge) return "Practice run — not ranked.";
        if (invalid.Length > 0) return invalid;
        // Tempo must be exactly 1, and the run's stats must equal the rules applied to the fixed
        // base stats.
        if (tempo != 1 || run.Stats != run.Rules.ApplyStats(new Stats(800, 30, 50, 40))) return "Nonstandard stats or speed.";
        // The combo must match the selected road's key, or be empty when no road is set.
        if (run.Rules.Combo != (run.Rules.Road?.Road.Key ?? "")) return "Invalid Omen road.";
        if (run.Rules.Mode == RunMode.Road && run.Rules.Combo.Length == 0) return EmptyRoadReason;
        if (run.Seed != 27 || run.StartPhase != 0 || run.Loop || run.NoDeath) return "Nonstandard challenge settings.";
        if (run.Cycles != 0 || run.NearDeaths > 1) return "Nonstandard run progression.";
        if (!run.Complete && !run.Dead) return "Unfinished challenge — not ranked.";
        if (run.Elapsed <= 0) return "No active play recorded.";
        int phases = run.Encounter.Phases.Length;
        // Results must cover phases up to and including the current index, and never more phases
        // than the encounter has.
        if (run.Results.Count > phases || run.Results.Count != run.PhaseIndex + 1)
            return "Invalid phase progression.";
        for (int i = 0; i < run.Results.Count; i++)
        {
            PhaseResult phase = run.Results[i];
            double plannedLength = run.PhaseLengthOf(i);
            // Every phase before the current one must be marked completed; the current one only if
            // the run completed.
            bool completed = run.Complete || i < run.PhaseIndex;
            // A phase may overrun its planned length by at most one sixtieth of a second.
            if (phase.Name != run.Encounter.Phases[i].Name || phase.Completed != completed ||
                phase.Seconds > plannedLength + 1.0 / 60)
                return "Invalid phase progression.";
            // A broken ward lowers the minimum. For example, a planned 60 seconds with MinShare
            // 0.5 allows 30 seconds, minus a 1/120 second tolerance. Without a ward rule the full
            // length applies.
            double minimum = phase.WardBroken
                ? plannedLength * (run.Rules.Ward?.Shatter.MinShare ?? 1)
                : plannedLength;
            if (completed && phase.Seconds < minimum - 1.0 / 120)
                return "Invalid phase duration.";
            if (phase.WardDamage < 0 || (phase.WardBroken && run.Rules.Ward is null))
                return "Invalid ward record.";
        }
        if (run.Complete && run.Results.Count != phases) return "Incomplete encounter.";
        double total = 0;
        foreach (PhaseResult phase in run.Results) total += phase.Seconds;
        // The summed phase seconds must be within 0.001 of Elapsed.
        return Math.Abs(total - run.Elapsed) > 0.001 ? "Invalid run duration." : "";
    }
}
