/*
 * Gathers one mode's settings for a run into a single immutable object, built by Fresh from the
 * run's Tunables, with Laid choosing the mode from a road and art first. SuffixFor, Family, Holds
 * and Ramps build the ruleset suffix that Fresh stores. BoardSuffix rebuilds that same suffix from
 * Tunables and mode alone, using the same ward, holds and ramp tests as Fresh. Legacy is a shared
 * instance built from the constructor's defaults.
 */
namespace DralaLin.Core;

// What a mode asks of a run, bundled: its ward, the road and art it lays, the gap between chained
// strikes, the holds and ramp, and the report's ruleset suffix. Every number comes from the
// Tunables a run carries.
public sealed class RunRules
{
    public readonly RunMode Mode;
    public readonly WardRule? Ward;
    public readonly string Combo;
    public readonly double ChainGap;
    public readonly string RulesetSuffix;
    /// <summary>
    /// Set only when the caller asked for marking and the Tunables are not the shipped numbers.
    /// </summary>
    public readonly bool Tuned;
    public readonly RoadRules? Road;
    public readonly ArtRules? Arts;
    public readonly bool HoldPaths;
    public readonly bool HoldRushes;
    public readonly RampRule? Ramp;

    public RunRules(RunMode mode = RunMode.Legacy, WardRule? ward = null, string combo = "",
        double chainGap = 3.0, string rulesetSuffix = "", bool tuned = false, RoadRules? road = null,
        ArtRules? arts = null, bool holdPaths = false, bool holdRushes = false, RampRule? ramp = null)
    {
        Mode = mode;
        Ward = ward;
        Combo = combo;
        ChainGap = chainGap;
        RulesetSuffix = rulesetSuffix;
        Tuned = tuned;
        Road = road;
        Arts = arts;
        HoldPaths = holdPaths;
        HoldRushes = holdRushes;
        Ramp = ramp;
    }

    /// <summary>
    /// A run without road rules plays every phase under StopRules.Plain.
    /// </summary>
    public StopRules Stop(int phase) => Road?.At(phase) ?? StopRules.Plain;

    // Whether any stop on the road names what a warded phase will accept as peace.
    public bool Mercy => Road != null && Road.Road.Stops.Any(stop => stop.Mercy != "");

    /// <summary>
    /// Only a Road run with a chosen art counts as assisted.
    /// </summary>
    public bool Assisted => Mode == RunMode.Road && Arts != null;

    public static RunRules Fresh(Tunables t, RunMode mode = RunMode.Challenge, bool markTuned = false,
        OmenRoad? road = null, string art = "")
    {
        // Any mode that RunModes.Paid rejects throws here, except Practice.
        if (!RunModes.Paid(mode) && mode != RunMode.Practice)
            throw new ArgumentException("Legacy runs play RunRules.Legacy.", nameof(mode));
        var w = t.Ward;
        // Every mode except Challenge is warded, and Challenge is warded only when InChallenge is
        // nonzero; a warded fight's toughness is always 1.0.
        bool warded = mode != RunMode.Challenge || w.InChallenge != 0;
        var layers = new WardLayers(w.ShellShare, w.CoreResonance, w.ShellStaggerSeconds, w.ShellPoints);
        var ward = warded
            ? new WardRule(w.Density, 1.0, new WardStrikes(w.StrikeBase, w.StrikeStep, w.StrikeStepCap),
                new WardShatter(w.StaggerSeconds, w.MinShare, w.BreakPoints), layers)
            : null;
        // Only Road mode lays the given road, so every other mode's Combo is the empty road's key.
        var laid = mode == RunMode.Road ? road ?? OmenRoad.Empty : OmenRoad.Empty;
        // An Arts run falls back to Hush on an unknown name, while Practice and Road keep no art
        // on one.
        Art? chosen = mode switch
        {
            RunMode.Arts => Art.Named(art) ?? Art.Hush,
            RunMode.Practice or RunMode.Road => Art.Named(art),
            _ => null,
        };
        // The assist share applies only when a Road run also has an art; otherwise it is 0.
        double assist = mode == RunMode.Road && chosen != null ? t.Road.AssistShare : 0;
        var roadRules = new RoadRules(laid, t.Road, t.Rewards, assist);
        bool ramped = Ramps(t, mode);
        return new RunRules(mode, ward, laid.Key, t.Chain.BaseGap,
            SuffixFor(mode, warded, Holds(w), ramped), markTuned && !t.PlaysAsShipped, roadRules,
            chosen == null ? null : ArtRules.With(chosen, t.Arts), w.HoldPaths != 0, w.HoldRushes != 0,
            ramped ? new RampRule(t.Ramp.Weight) : null);
    }

    // The mode a road and art lay: a road makes a road run, a known art an arts run, else a challenge.
    public static RunRules Laid(Tunables t, OmenRoad? road, string art, bool markTuned = false)
    {
        // A non-empty road outranks any art, so a road plus a known art makes a Road run.
        var mode = road != null && !road.IsEmpty ? RunMode.Road
            : Art.Named(art) != null ? RunMode.Arts
            : RunMode.Challenge;
        return Fresh(t, mode, markTuned, road, art);
    }

    /// <summary>
    /// For example, holds with a ramp give "-c5", holds alone "-c4", and no holds "-c3" whatever
    /// the ramp.
    /// </summary>
    public static string Family(bool holds = true, bool ramped = false) =>
        holds ? (ramped ? "-c5" : "-c4") : "-c3";

    public static bool Holds(WardTuning w) => w.HoldPaths != 0 && w.HoldRushes != 0;

    /// <summary>
    /// Needs the mode in this list, Ramp.On nonzero and both holds on, so Legacy never ramps.
    /// </summary>
    public static bool Ramps(Tunables t, RunMode mode) =>
        mode is RunMode.Challenge or RunMode.Practice or RunMode.Road or RunMode.Arts
        && t.Ramp.On != 0 && Holds(t.Ward);

    /// <summary>
    /// An unwarded Challenge gives, for example, "-c4-noward", and an Arts run gives "-c4-" plus
    /// that mode's key.
    /// </summary>
    public static string SuffixFor(RunMode mode, bool warded = true, bool holds = true, bool ramped = false) =>
        mode switch
        {
            RunMode.Challenge => Family(holds, ramped) + (warded ? "" : "-noward"),
            RunMode.Legacy => "",
            _ => Family(holds, ramped) + "-" + RunModes.Key(mode),
        };

    public static string BoardSuffix(Tunables t, RunMode mode) =>
        SuffixFor(mode, mode != RunMode.Challenge || t.Ward.InChallenge != 0, Holds(t.Ward), Ramps(t, mode));

    public static bool OfMode(string ruleset, RunMode mode) =>
        ruleset.EndsWith("-" + RunModes.Key(mode), StringComparison.Ordinal);

    /// <summary>
    /// Hands back the stats it was given, unchanged.
    /// </summary>
    public Stats ApplyStats(Stats stats) => stats;

    public static readonly RunRules Legacy = new RunRules(RunMode.Legacy);
}
