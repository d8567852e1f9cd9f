using System.Collections.Immutable;

namespace DralaLin.Core;

/// <summary>
/// Which runs an achievement's <see cref="Achievement.Runs"/> mask admits: tutorial and practice
/// always; challenge only where the challenge also counts as a standard run (it's debug-free and
/// untuned); standard only when standard. Mercies never count an achievement when it refuses
/// mercies.
/// </summary>
public static class AchievementRules {
    /// <summary>Roster and mode keys, mirroring the TS Run.kind ("tutorial"/"practice"/"challenge").</summary>
    public const string Tutorial = "tutorial", Practice = "practice", Challenge = "challenge";

    public static readonly IReadOnlySet<string> RetiredMercies = new HashSet<string>(StringComparer.Ordinal) { "fortitude", "patience", "providence" };

    /// <summary>Mere eligibility for the achievement: the run kind is wanted by the mask (a
    /// challenge counts as a standard run where it earns rewards) and, when the achievement refuses
    /// mercies, no mercy was spent. The kind-specific gate (used by Scoring.earnsReward) calls this
    /// first; unlocking additionally requires completing <see cref="Earns"/>.</summary>
    public static bool Counts(Achievement a, RunFacts f) {
        // The mercy refusal is checked before the kind switch, so a spent mercy voids the
        // achievement whatever its run mask admits.
        if (a.NoMercies && f.Mercy) return false;
        // An unrecognised run kind never counts.
        return f.Kind switch {
            Tutorial => a.Runs.HasFlag(AchievementRuns.Tutorial),
            Practice => a.Runs.HasFlag(AchievementRuns.Practice),
            Challenge => a.Runs.HasFlag(AchievementRuns.Challenge)
                         || (a.Runs.HasFlag(AchievementRuns.Standard) && f.Standard),
            _ => false,
        };
    }

    /// <summary>The rules/achievements.ts Achievement.earned predicate over the run-facts lens
    /// (tour tasks and the feint tour are excluded at the data layer). Counted runs must also be
    /// unassisted of the debug sandbox and the Arena Session rule-tuning controls.</summary>
    public static bool Earns(Achievement a, RunFacts f) {
        // Earns repeats the Counts gate so it cannot be bypassed. Debug or tuned feats void every
        // rule. Null Feats passes this check, but the feat-based rules below then fail.
        if (!Counts(a, f) || f.Feats?.Debug == true || f.Feats?.Tuned == true) return false;
        RunFeats? feats = f.Feats;
        // An achievement with no boss accepts a completed run against any boss.
        bool victory = f.Complete && (a.Boss == null || f.Boss == a.Boss);
        switch (a.Rule) {
            case "tutorial_finish": return f.Complete;
            case "tutorial_hitless": return f.Complete && f.Hits == 0;
            case "shell_break": return f.ShellBreaks > 0;
            case "ward_break": return f.WardBreaks > 0;
            case "art_spent": return f.ArtsUsed > 0;
            case "clear":
            case "nomercy": return victory;
            case "flawless": return victory && f.Hits == 0;
            // Shatter needs no completion, only that every warded phase of the named boss was
            // broken.
            case "shatter": return f.Boss == a.Boss && AllWardsBroken(f);
            case "road_long": {
                return f.Complete && EveryPhase(f, stop => stop.Omens.Count > 0);
            }
            case "chain": return f.BestChain >= a.Threshold;
            case "peak_links": return feats?.PeakLinks is { } p && p >= a.Threshold;
            case "near_death":
                // The 1e-9 slack keeps floating-point rounding from missing the threshold. With a
                // threshold of 0.25, a lowest health of 0.2500000001 still qualifies.
                return f.Complete && feats != null && feats.LowestHealth <= a.Threshold + 1e-9;
            case "hush_crowd": return feats?.BestHush is { } h && h >= a.Threshold;
            // With null Feats the lifted comparison is false, so no dodges means no unlock.
            case "recall_dodge": return feats?.RecallDodges > 0;
            case "crescendo_break": return feats?.CrescendoBreak == true;
            case "feint_clean": return feats?.CleanFeints > 0;
            case "arts_run": return f.ArtsUsed >= a.Threshold;
            // Sneaky needs Arts mode, an art equipped, and that art never used.
            case "sneaky": return f.Complete && f.Mode == RunModes.Key(RunMode.Arts) && f.Art != "" && f.ArtsUsed == 0;
            case "unassisted": return f.Complete && f.Art != "" && f.ArtsUsed == 0;
            case "dressed":
                return f.Complete && feats != null
                       && ShopCatalog.All.Any(i => i.Trophy && i.Boss == f.Boss && feats.Outfit.GetValueOrDefault(i.Slot) == i.Id);
            case "wire": return feats?.WireBreak == true;
            case "love": return f.Complete && EveryPhase(f, stop => stop.Mercy != "" && stop.Omens.Count == 0);
            case "heavy": return f.Complete && EveryPhase(f, stop => stop.Omens.Count == 2);
            default: return false;
        }
    }

    /// <summary>
    /// Phases are counted from Warded, not from the road. An empty Warded list yields false rather
    /// than a vacuous true.
    /// </summary>
    static bool EveryPhase(RunFacts f, Func<RoadStop, bool> test) =>
        f.Warded.Count > 0 && Enumerable.Range(0, f.Warded.Count).All(phase => test(f.Road.At(phase)));

    public static bool AllWardsBroken(RunFacts f) {
        var phases = f.PhaseCount;
        // All three lengths must agree, so facts with mismatched phase data never earn Shatter.
        if (phases == 0 || f.Broken.Count != phases || f.Warded.Count != phases) return false;
        var warded = Enumerable.Range(0, phases).Where(phase => f.Warded[phase]).ToList();
        // A boss with no warded phases fails here instead of passing trivially.
        return warded.Count > 0 && warded.All(phase => f.Broken[phase]);
    }

    /// <summary>The tasks this run's ledger additively earns (rules/achievements.ts runGains; sparse,
    /// sum-semantics keys), yielded in a fixed order: the dodge/ward-break/clear/road/arts entries.
    /// Only debug-free, untuned challenge runs earn any.</summary>
    public static IEnumerable<(string Key, long Delta, bool PerRun)> Gains(RunFacts f) {
        // Only challenge runs add to the ledger, and debug or tuned runs add nothing.
        if (f.Kind != Challenge || f.Feats?.Debug == true || f.Feats?.Tuned == true) yield break;
        if (f.Grazes > 0) yield return ("dodges", f.Grazes, false);
        if (f.WardBreaks > 0) yield return ("ward_breaks", f.WardBreaks, false);
        if (f.Complete) yield return ("clears", 1, false);
        // Each omen is counted once per run, in ordinal order, so the yield order is fixed. Runs
        // that spent a mercy earn no road keys.
        if (f.Complete && !f.Mercy)
            foreach (var omen in f.Road.Stops.SelectMany(s => s.Omens).Distinct()
                                 .Order(StringComparer.Ordinal))
                yield return (AchievementCatalog.RoadKey(omen), 1, true);
        if (f.Art != "" && f.ArtsUsed > 0) yield return (AchievementCatalog.ArtKey(f.Art), 1, true);
    }

    /// <summary>Which ward phases a boss's authored sheets leave VERIFIED when built free and
    /// unchanged, with no shop gear and the default sim EnemySpeed — rules/achievements.ts
    /// Achievement.wardedPhases driven by the bossWarded witness: Shatter counts only the boss's own
    /// warded phases, so a statistic behind a second screen never dilutes the task's own 100%. Cached
    /// per boss (the loaded catalog outlives engine swaps); empty when the boss's index slug carries
    /// no witness.</summary>
    static readonly Dictionary<string, bool[]> wardedCache = new();

    public static IReadOnlyList<bool> WardedPhases(Catalog catalog, string boss) {
        // The cache is static and shared, so access is serialised. The simulations run inside the
        // lock too, so concurrent callers wait even when they ask about different bosses.
        lock (wardedCache) {
            if (!wardedCache.TryGetValue(boss, out var cached)) {
                // An unknown boss gets an empty result that is not cached, so later calls look it
                // up again.
                if (EncounterRegistry.Find(boss) == null
                    || !catalog.Encounters.TryGetValue(boss, out var encounter))
                    return Array.Empty<bool>();
                // The cache key is only the boss, so these rules and the simulation arguments
                // below must stay fixed for cached results to stay consistent.
                var rules = RunRules.Fresh(Tunables.Shipped, RunMode.Arts, false);
                cached = new bool[encounter.Phases.Length];
                for (var phase = 0; phase < cached.Length; phase++)
                    cached[phase] = new Simulation(catalog, boss, rules, 27, phase).WardOn;
                wardedCache[boss] = cached;
            }
            return cached;
        }
    }
}

interface ISetting {
    Vec PlayerStart => new(0, 300);
    double? RoundArena => null;
    (string Id, double Cooldown)? Guns => null;

    void AddsToCatalog(Catalog catalog) { }
}

interface IShownAt {
    Vec? ShownAt(Simulation run) => null;
    Vec? ShownAtOpening(Simulation run) => null;
}

/// <summary>Sandbox-facing presentation and authored setting facts delivered
/// by the module's one catalog-aware attack API. The upload boundary is the
/// explicit <see cref="SupportsUpload"/> flag.</summary>
public sealed class EncounterRegistration {
    static readonly ISetting Usual = new UsualSetting();
    internal IAttacks Script { get; }
    /// <summary>
    /// A script that implements ISetting supplies its own setting. Otherwise the shared default
    /// instance answers with the interface defaults.
    /// </summary>
    internal ISetting Setting => Script as ISetting ?? Usual;

    /// <summary>The stable identity association key. It is deliberately
    /// presentation-neutral: this boundary feeds authored route/cosmetic
    /// metadata and persisted saves rather than any rendered copy or
    /// local setting.</summary>
    public string Id { get; }

    /// <summary>The stable presentation association key. The browser's LandCanon supplies the
    /// authored Land identity and ordinary copy from this key.</summary>
    public string PresentationKey => Id;

    /// <summary>The canon-derived rule version mixed into seeded simulations and Arena Lasting
    /// verification; no custom rules or authored witnesses live in the C# boss dispatch tables.</summary>
    public string Ruleset { get; }

    /// <summary>Whether leaderboard upload is admitted. Plain enemy registration defaults this off until
    /// the caller names the endorsed upload path.</summary>
    public bool SupportsUpload { get; }

    /// <summary>The catalog source this registration populates; the product catalog is assets/catalog.json.</summary>
    public string DefinitionSource { get; }
    public Vec PlayerStart => Setting.PlayerStart;
    public double? ArenaRadius => Setting.RoundArena;
    public (string Id, double Cooldown)? Cannons => Setting.Guns;

    internal EncounterRegistration(IAttacks script, string id, string ruleset, bool upload,
        string source = "assets/catalog.json") {
        Script = script; Id = id; Ruleset = ruleset; SupportsUpload = upload; DefinitionSource = source;
    }

    sealed class UsualSetting : ISetting { }
}
