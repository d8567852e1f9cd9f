namespace DralaLin.Core;

/// <summary>
/// An Art: the player holds one for the run and spends its meter on it.
/// Hush clears the shots close around; Recall puts you back where you stood moments ago;
/// Crescendo strikes the ward for a share of the chain, which is kept;
/// Feint leaves a likeness of you that draws the boss's aimed fire.
/// </summary>
/// <param name="Id">The lookup id ("hush", "recall", "crescendo", "feint").</param>
/// <param name="Name">Head-up display wording.</param>
/// <param name="Summary">The selection card line.</param>
public sealed record Art(string Id, string Name, string Summary)
{
    /// <summary>The Hush Art - shots close around go quiet.</summary>
    public static readonly Art Hush = new(
        "hush", "Hush", "Shots close around you go quiet at once.");

    /// <summary>The Recall Art - back to where you stood moments ago.</summary>
    public static readonly Art Recall = new(
        "recall", "Recall", "Takes you back to where you stood moments ago.");

    /// <summary>The Crescendo Art - half the chain's worth strikes the ward.</summary>
    public static readonly Art Crescendo = new(
        "crescendo", "Crescendo", "Half your chain's worth strikes the ward, and the chain is kept.");

    /// <summary>The Feint Art - a likeness of you draws the aimed fire.</summary>
    public static readonly Art Feint = new(
        "feint", "Feint", "A likeness of you draws the boss's aimed fire.");

    /// <summary>The fixed four.</summary>
    public static readonly IReadOnlyList<Art> All = [Hush, Recall, Crescendo, Feint];

    /// <summary>The Art filed under the id, or null.</summary>
    public static Art? Named(string id) => All.FirstOrDefault(art => art.Id == id);
}

/// <summary>
/// One run's Art and meter numbers: the meter's full value, what dodges and chain links add,
/// the cap per dodge, what a hit costs, and each Art's own tuning.
/// </summary>
public sealed record ArtRules(
    Art Chosen,
    double Full,
    double PerDodge,
    double PerLink,
    double MostPerDodge,
    double HitCost,
    double HushRadius,
    double RecallSeconds,
    double CrescendoShare,
    double FeintSeconds)
{
    /// <summary>The rules for the chosen Art, every number from the tuning.</summary>
    public static ArtRules With(Art chosen, ArtTuning numbers) => new(
        chosen, numbers.MeterFull, numbers.PerDodge, numbers.PerLink, numbers.MostPerDodge, numbers.HitCost,
        numbers.HushRadius, numbers.RecallSeconds, numbers.CrescendoShare, numbers.FeintSeconds);

    /// <summary>What one dodge is worth against a standing chain - PerDodge plus PerLink per extra link, capped at MostPerDodge.</summary>
    public double Gain(int chain) => Math.Min(MostPerDodge, PerDodge + PerLink * Math.Max(0, chain - 1));
}

/// <summary>
/// One road card - an Omen that makes the road harder or a Mercy that eases it. Weight reads
/// the card's force from the tuning.
/// </summary>
/// <param name="Id">The card's id.</param>
/// <param name="Name">Card wording.</param>
/// <param name="Side">Whether the card is an Omen or a Mercy.</param>
/// <param name="Weight">The card's force, read from the tuning.</param>
/// <param name="Summary">The card's force, one line for the screen.</param>
/// <summary>An Omen makes a phase harder and pays more; a Mercy softens it and takes a share.</summary>
public enum PortentSide { Omen, Mercy }

public sealed record Portent(string Id, string Name, PortentSide Side, Func<RoadTuning, double> Weight, string Summary)
{
    /// <summary>The Regrowth card - hits mend the ward layer that's up.</summary>
    public static readonly Portent Regrowth = new(
        "regrowth", "Regrowth", PortentSide.Omen, n => n.RegrowthBonus, "Hits mend the ward layer that's up.");

    /// <summary>The Hunger card - the ward regrows while the dodge never comes.</summary>
    public static readonly Portent Hunger = new(
        "hunger", "Hunger", PortentSide.Omen, n => n.HungerBonus, "The ward regrows while you go without a close dodge.");

    /// <summary>The Narrow Weave card - the dodge band tightens.</summary>
    public static readonly Portent NarrowWeave = new(
        "narrow_weave", "Narrow Weave", PortentSide.Omen, n => n.NarrowBonus, "Only a thinner band counts as a close dodge.");

    /// <summary>The Ricochet card - shots bounce once off the edge.</summary>
    public static readonly Portent Ricochet = new(
        "ricochet", "Ricochet", PortentSide.Omen, n => n.RicochetBonus, "Shots bounce once off the arena's edge.");

    /// <summary>The Long Shadows card - afflictions last longer.</summary>
    public static readonly Portent LongShadows = new(
        "long_shadows", "Long Shadows", PortentSide.Omen, n => n.ShadowsBonus, "Afflictions last longer.");

    /// <summary>The Lingering Ground card - spent ground marks stay live longer.</summary>
    public static readonly Portent LingeringGround = new(
        "lingering_ground", "Lingering Ground", PortentSide.Omen, n => n.LingerBonus, "Spent ground marks stay live longer.");

    /// <summary>The Restless card - the boss drifts wider.</summary>
    public static readonly Portent Restless = new(
        "restless", "Restless", PortentSide.Omen, n => n.RestlessBonus, "The boss drifts wider between attacks.");

    /// <summary>The Wide Weave mercy card - a wider band counts as a close dodge.</summary>
    public static readonly Portent WideWeave = new(
        "wide_weave", "Wide Weave", PortentSide.Mercy, n => n.WideShare, "A wider band counts as a close dodge.");

    /// <summary>The Kindled Ward mercy card - the shell starts part broken.</summary>
    public static readonly Portent KindledWard = new(
        "kindled_ward", "Kindled Ward", PortentSide.Mercy, n => n.KindledShare, "Each phase's shell starts part broken.");

    /// <summary>The Steady Chain mercy card - the first hit in a phase leaves Resonance standing.</summary>
    public static readonly Portent SteadyChain = new(
        "steady_chain", "Steady Chain", PortentSide.Mercy, n => n.SteadyShare, "The first hit in each phase leaves Resonance standing.");

    /// <summary>The Gentle Afflictions mercy card - afflictions run shorter.</summary>
    public static readonly Portent GentleAfflictions = new(
        "gentle_afflictions", "Gentle Afflictions", PortentSide.Mercy, n => n.GentleShare, "Afflictions run shorter.");

    /// <summary>All eleven.</summary>
    public static readonly IReadOnlyList<Portent> All = [
        Regrowth, Hunger, NarrowWeave, Ricochet, LongShadows, LingeringGround, Restless,
        WideWeave, KindledWard, SteadyChain, GentleAfflictions];

    /// <summary>The card filed under the id, or null.</summary>
    public static Portent? Named(string id) => All.FirstOrDefault(portent => portent.Id == id);
}

/// <summary>
/// One phase's cards: up to two Omens and an optional Mercy (either may be empty).
/// A Wide Weave Mercy is dropped when Narrow Weave is among the Omens. Stops are immutable once made.
/// </summary>
public sealed class RoadStop
{
    /// <summary>The Omen cap: a stop holds at most two.</summary>
    public const int MostOmens = 2;

    /// <summary>Its Omen ids in ordinal order, at most two.</summary>
    public readonly IReadOnlyList<string> Omens;

    /// <summary>Its one Mercy id, or empty.</summary>
    public readonly string Mercy;

    /// <summary>
    /// Private, so every stop comes from Of or Clear and keeps their rules.
    /// </summary>
    private RoadStop(IReadOnlyList<string> omens, string mercy) =>
        (Omens, Mercy) = (omens, mercy);

    /// <summary>The stop the named cards make: known Omen ids kept, the first two distinct taken, ordinal order for stable keys; a Wide Weave Mercy is dropped against Narrow Weave; with nothing laid it is <see cref="Clear"/>.</summary>
    public static RoadStop Of(IEnumerable<string> omens, string mercy = "")
    {
        // Unknown ids and Mercy ids are dropped. The first two distinct Omens are kept in input
        // order and only then sorted, so which two survive depends on the input order, while the
        // key does not. For example, ricochet, hunger, regrowth keeps "hunger,ricochet".
        var taken = omens
            .Where(id => Portent.Named(id)?.Side == PortentSide.Omen)
            .Distinct(StringComparer.Ordinal)
            .Take(MostOmens)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToArray();
        // An unknown id or an Omen id given as Mercy becomes empty. Wide Weave is checked against
        // the capped Omens only, so a Narrow Weave cut as a third Omen does not drop it.
        var laidMercy = Portent.Named(mercy)?.Side == PortentSide.Mercy &&
                        (mercy != Portent.WideWeave.Id || !taken.Contains(Portent.NarrowWeave.Id))
            ? mercy
            : "";
        // Every empty stop shares the one Clear instance.
        return taken.Length == 0 && laidMercy == ""
            ? Clear
            : new RoadStop(taken, laidMercy);
    }

    /// <summary>Whether the stop carries the named card, Mercy or Omen.</summary>
    public bool Has(Portent portent) => Mercy == portent.Id || Omens.Contains(portent.Id);

    /// <summary>Whether the stop has no cards.</summary>
    public bool IsClear => Omens.Count == 0 && Mercy == "";

    /// <summary>Its Omens then its Mercy, a clear stop none.</summary>
    public IEnumerable<string> Picks => Mercy == "" ? Omens : Omens.Append(Mercy);

    /// <summary>Stable comma-joined Omen key, plus /mercy when set.</summary>
    public string Key => string.Join(',', Omens) + (Mercy == "" ? "" : "/" + Mercy);

    /// <summary>Reads back a <see cref="Key"/>, dropping unknown ids and extra Omens.</summary>
    public static RoadStop Parse(string key)
    {
        // Only the first slash splits, so any further slash stays in the Mercy part, which then
        // matches no id and is dropped. An empty key reads as Clear.
        var sides = key.Split('/', 2);
        // Trimming lets spaces around ids in a hand-written key still match.
        return Of(sides[0].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            sides.Length > 1 ? sides[1].Trim() : "");
    }

    /// <summary>Empty: no Omens and no Mercy.</summary>
    public static readonly RoadStop Clear = new(Array.Empty<string>(), "");
}

/// <summary>
/// The laid road in phase order - stop k is the stop for phase k. Trailing clear stops are
/// dropped, so absent and past the end read as clear; the key is the stop keys in order,
/// joined with semicolons.
/// </summary>
public sealed class OmenRoad(IEnumerable<RoadStop> laid)
{
    /// <summary>
    /// Trimming at construction means roads that differ only in trailing clear stops share a Key
    /// and IsEmpty.
    /// </summary>
    private readonly RoadStop[] stops = Trimmed(laid);

    /// <summary>Its stops in phase order, trailing clears dropped.</summary>
    public IReadOnlyList<RoadStop> Stops => stops;

    /// <summary>Whether no stop is laid.</summary>
    public bool IsEmpty => stops.Length == 0;

    /// <summary>Phase k's stop, clear outside the laid range.</summary>
    public RoadStop At(int phase) => phase >= 0 && phase < stops.Length ? stops[phase] : RoadStop.Clear;

    /// <summary>The stop keys in order, joined with semicolons.</summary>
    public string Key => string.Join(';', stops.Select(stop => stop.Key));

    /// <summary>Reads back a <see cref="Key"/>, up to <paramref name="phases"/> stops.</summary>
    public static OmenRoad Parse(string key, int phases = int.MaxValue) =>
        string.IsNullOrWhiteSpace(key)
            ? Empty
            : new OmenRoad(key.Split(';').Take(phases).Select(RoadStop.Parse));

    /// <summary>The road with a stop laid at the phase, extending with clears if need be.</summary>
    public OmenRoad With(int phase, RoadStop stop) => new(
        Enumerable.Range(0, Math.Max(stops.Length, phase + 1))
            .Select(k => k == phase ? stop : At(k)));

    private static RoadStop[] Trimmed(IEnumerable<RoadStop> laid)
    {
        // Copying enumerates laid once and leaves the caller's collection untouched.
        var list = laid.ToList();
        // Only trailing clears go, because an inner clear must hold its place so that stop k stays
        // phase k. The road clear, hunger keys as ";hunger".
        while (list.Count > 0 && list[^1].IsClear)
        {
            list.RemoveAt(list.Count - 1);
        }
        return list.ToArray();
    }

    /// <summary>The road with no stops.</summary>
    public static readonly OmenRoad Empty = new([]);
}
