using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DralaLin.Core;

/// <summary>
/// The shape every achievement test reads, whichever mode the run came from —
/// an encounter's <c>last-run.json</c> or a gauntlet's <c>gauntlet-last.json</c>.
/// <para>
/// The two came from different tools at different times, and a test should not
/// care which: "did the player win" is the same question either way. One
/// accessor each is less reading and less chance of reading the wrong file.
/// </para>
/// </summary>
public sealed record RunFacts
{
    public required string Kind { get; init; }   // "encounter" | "gauntlet"
    public required string Boss { get; init; }
    public string Mode { get; init; } = "";
    public string RunId { get; init; } = "";
    public string At { get; init; } = "";
    public bool Complete { get; init; }

    public int Hits { get; init; }
    public int Grazes { get; init; }
    public int BestChain { get; init; }
    public int WardBreaks { get; init; }
    public int ShellBreaks { get; init; }

    public int PhaseCount { get; init; }

    /// <summary>
    /// One flag per phase in the report, set where the ward was broken.
    /// </summary>
    public IReadOnlyList<bool> Broken { get; init; } = Array.Empty<bool>();

    /// <summary>Per launched phase — the ward goal's input.</summary>
    public IReadOnlyList<bool> Warded { get; init; } = Array.Empty<bool>();

    public OmenRoad Road { get; init; } = OmenRoad.Empty;
    public string Art { get; init; } = "";
    public int ArtsUsed { get; init; }
    public IReadOnlySet<string> Omens { get; init; } = new HashSet<string>();
    public RunFeats? Feats { get; init; }

    /// <summary>
    /// Whether the player accepted a *trade-off*.
    ///
    /// A plain omen checkbox (a visual theme, the tuning bonus) is not a
    /// trade-off, so neither is it a mercy.
    ///
    /// Two sources: a stop on the route that carries a mercy, and a retired
    /// omen id that is matched by name.
    /// </summary>
    public bool Mercy =>
        Road.Stops.Any(stop => stop.Mercy != "") ||
        Omens.Overlaps(AchievementRules.RetiredMercies);

    /// <summary>A run with no route detour and no omens.</summary>
    public bool Standard => Road.IsEmpty && Omens.Count == 0;

    /// <summary>Read either report. Everything an achievement needs is in both.</summary>
    public static RunFacts FromReport(JsonObject report, string kind,
        IReadOnlyList<bool> warded)
    {
        // A missing or non-array phases value counts as zero phases, so Broken is empty.
        var phases = report["phases"] as JsonArray ?? new JsonArray();
        // Holds each omen id whose value reads above zero, and becomes Omens. Ordinal comparison,
        // so ids that differ only in case stay distinct.
        var broken = new HashSet<string>(StringComparer.Ordinal);
        if (report["omens"] is JsonObject omens)
            foreach (var (id, value) in omens)
                if (Int(value) > 0) broken.Add(id);

        // An empty warded list passes int.MaxValue to OmenRoad.Parse rather than zero. A phase
        // whose ward_broken is missing, null or not a bool counts as unbroken. An unknown art name
        // leaves Art empty.
        return new RunFacts
        {
            Kind = kind,
            Boss = Str(report["encounter"]),
            Mode = Str(report["mode"]),
            RunId = Str(report["run_id"]),
            At = Str(report["recorded_at"]),
            Complete = Str(report["outcome"]) == "complete",
            Hits = Int(report["hits"]),
            Grazes = Int(report["grazes"]),
            BestChain = Int(report["best_dodge_chain"]),
            WardBreaks = Int(report["ward_breaks"]),
            ShellBreaks = Int(report["shell_breaks"]),
            PhaseCount = phases.Count,
            Broken = phases.Select(p =>
                p?["ward_broken"] is JsonValue v && v.TryGetValue(out bool b) && b).ToArray(),
            Warded = warded,
            Road = OmenRoad.Parse(Str(report["combo"]),
                warded.Count > 0 ? warded.Count : int.MaxValue),
            Art = DralaLin.Core.Art.Named(Str(report["art"]))?.Id ?? "",
            ArtsUsed = Int(report["arts_used"]),
            Omens = broken,
            Feats = RunFeats.FromJson(report["feats"] as JsonObject),
        };
    }

    /// <summary>
    /// Only a JSON string counts. A number or bool here reads as "".
    /// </summary>
    internal static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    internal static int Int(JsonNode? n)
    {
        if (n is not JsonValue v) return 0;
        if (v.TryGetValue(out int i)) return i;
        // A count beyond int range saturates: 5000000000 reads as 2147483647, not a wrapped value.
        if (v.TryGetValue(out long l)) return (int)Math.Clamp(l, int.MinValue, int.MaxValue);
        // Truncates toward zero: 2.9 reads as 2 and -2.9 as -2. NaN, infinity, strings and other
        // non-numbers read as 0.
        return v.TryGetValue(out double d) && double.IsFinite(d) ? (int)d : 0;
    }

    /// <summary>
    /// A double is tried first. The int and long branches cover values that hold one of those types
    /// rather than a double. Anything else gives the fallback.
    /// </summary>
    internal static double Num(JsonNode? n, double fallback) =>
        n is JsonValue v && v.TryGetValue(out double d) ? d :
        n is JsonValue w && w.TryGetValue(out int i) ? i :
        n is JsonValue x && x.TryGetValue(out long l) ? l : fallback;

    /// <summary>
    /// Only a JSON true is true. The string "true" reads as false.
    /// </summary>
    internal static bool Flag(JsonNode? n) => n is JsonValue v && v.TryGetValue(out bool b) && b;
}

/// <summary>
/// How the run was handled: the facts the old report had and the numbers
/// could not show. See <see cref="Achievement.Hidden"/> for what they unlock.
///
/// These live in the report the game already writes rather than in a second
/// file, because a report you have to save beside the game cannot be carried
/// to the machine the achievements were won on — and these are exactly the
/// achievements that travel worst.
/// </summary>
public sealed record RunFeats
{
    /// <summary>The version written into every feats record.</summary>
    public const int Version = 2;

    public bool Debug { get; init; }
    public bool Tuned { get; init; }
    public int PeakLinks { get; init; }
    public bool WireBreak { get; init; }
    public int BestHush { get; init; }
    public bool CrescendoBreak { get; init; }
    public int RecallDodges { get; init; }
    public int CleanFeints { get; init; }
    /// <summary>
    /// This matches the fallback FromJson uses, so a report without lowest_health reads the same as
    /// a new record.
    /// </summary>
    public double LowestHealth { get; init; } = 1.0;
    public IReadOnlyDictionary<string, string> Outfit { get; init; } = new Dictionary<string, string>();
    public int Sneaky { get; init; }

    /// <summary>
    /// Version is always written as 2; FromJson never reads it back. lowest_health is rounded to
    /// four places, so 0.123456 is written as 0.1235. Outfit keys are sorted ordinally, so the same
    /// feats always serialize in the same order.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["version"] = Version,
        ["debug"] = Debug,
        ["tuned"] = Tuned,
        ["peak_links"] = PeakLinks,
        ["lowest_health"] = Math.Round(LowestHealth, 4),
        ["best_hush"] = BestHush,
        ["recall_dodges"] = RecallDodges,
        ["clean_feints"] = CleanFeints,
        ["crescendo_break"] = CrescendoBreak,
        ["wire_break"] = WireBreak,
        ["outfit"] = new JsonObject(Outfit.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => KeyValuePair.Create(p.Key, (JsonNode?)p.Value))),
        ["sneaky"] = Sneaky,
    };

    /// <summary>
    /// Null for a report that has none: every encounter run made before this
    /// existed, and every gauntlet report. Those are not punished — they
    /// simply cannot prove anything, so the achievements stay locked exactly
    /// as long as they must, which is forever for the ones played already.
    /// </summary>
    public static RunFeats? FromJson(JsonObject? json)
    {
        // Also null when feats is present but not an object.
        if (json is null) return null;
        var outfit = new Dictionary<string, string>();
        // Only known shop slots with a non-empty string value are kept. Any other entry is dropped
        // without error.
        if (json["outfit"] is JsonObject o)
            foreach (var (key, value) in o)
                if (ShopSlot.IsKnown(key) && RunFacts.Str(value) is { Length: > 0 } s)
                    outfit[key] = s;
        return new RunFeats
        {
            Debug = RunFacts.Flag(json["debug"]),
            Tuned = RunFacts.Flag(json["tuned"]),
            PeakLinks = RunFacts.Int(json["peak_links"]),
            LowestHealth = RunFacts.Num(json["lowest_health"], 1.0),
            BestHush = RunFacts.Int(json["best_hush"]),
            RecallDodges = RunFacts.Int(json["recall_dodges"]),
            CleanFeints = RunFacts.Int(json["clean_feints"]),
            CrescendoBreak = RunFacts.Flag(json["crescendo_break"]),
            WireBreak = RunFacts.Flag(json["wire_break"]),
            Outfit = outfit,
            Sneaky = RunFacts.Int(json["sneaky"]),
        };
    }
}
