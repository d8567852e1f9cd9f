using System.Text.Json;
using System.Text.Json.Nodes;

namespace DralaLin.Core;

public static class RunReplay
{
    // The ruleset handle a run was played under: its encounter's, plus the suffix its mode's rules
    // carry. An encounter without a ruleset of its own keeps standard-v3.
    public static string RulesetOf(Simulation fight) =>
        (EncounterRegistry.Find(fight.Encounter.Key)?.Ruleset ?? "standard-v3") + fight.Rules.RulesetSuffix;

    // Does a saved run still match what the game starts today: the one ranked fight, under the
    // same settings, against a boss this checker knows, under the shipped numbers, and under a
    // ruleset, road and art this checker lays the same way?
    // The fight a report covers, exactly as the game started it, or why it can't be started.
    public static (Simulation? Fight, string Refused) Start(Catalog catalog, Tunables t,
        JsonObject report)
    {
        // A missing or non-string field reads as "", so a report without an encounter is refused
        // here as an unknown boss. The boss has to be in both the catalog and the registry.
        string key = Text(report["encounter"]);
        if (!catalog.Encounters.ContainsKey(key) || EncounterRegistry.Find(key) == null)
            return (null, "unknown: no boss '" + key + "' here");
        var mode = RunModes.Parse(Text(report["mode"]));
        // The mode must be a paid one, and its text must be exactly the key the parsed mode writes
        // back. A spelling that parses but isn't that key is refused.
        if (!RunModes.Paid(mode) || Text(report["mode"]) != RunModes.Key(mode))
            return (null, "unplayable: '" + Text(report["mode"]) + "' isn't a ranked mode");
        // A ranked fight starts from its own seed at the first phase, without loop or no-death. A
        // report carrying anything else is a fight the game never ranks, and Check has to say so.
        if (Int(report["seed"]) != 27
            || Int(report["start_phase"]) != 0
            || Flag(report["loop"]) || Flag(report["no_death"]))
            return (null, "unplayable: not the ranked fight's settings");
        // A checker running altered numbers can't vouch for any run, so this is "unknown" rather
        // than a cheat.
        if (!t.PlaysAsShipped)
            return (null, "unknown: this checker's numbers aren't the shipped ones");
        int phases = catalog.Encounters[key].Phases.Length;
        var road = OmenRoad.Parse(Text(report["combo"]), phases);
        // Passing true only marks the rules as tuned when the numbers aren't shipped, and that was
        // refused just above.
        var rules = RunRules.Fresh(t, mode, true, road, Text(report["art"]));
        // What the board would play. Its ruleset is the encounter's plus the mode's suffix, so
        // the standing lines up with its own board.
        var start = new Simulation(catalog, key, rules, 27);
        string ruleset = RulesetOf(start);
        if (ruleset != Text(report["ruleset"]))
            return (null, "unknown: the run's rules are " + Text(report["ruleset"]) +
                ", this checker's " + ruleset);
        // Fresh lays a road only in road mode. A road named on any other mode leaves Combo empty
        // and ends here, and so does a road string that doesn't come back as the same key.
        if (start.Rules.Combo != Text(report["combo"]))
            return (null, "unplayable: the road isn't one the board lays");
        // The art the fight chose must be the one the report names; a fight without an art
        // matches a report that names none.
        if ((start.Arts?.Chosen.Id ?? "") != Text(report["art"]))
            return (null, "unplayable: the art isn't one the game has");
        return (start, "");
    }

    public static Verdict Check(Catalog catalog, Tunables t, JsonObject report, JsonNode inputsJson,
        Limits? limits = null)
    {
        limits ??= new Limits();
        // A newer format's inputs can't be driven faithfully by this checker, and so "no match" is the wrong answer: it's "don't know".
        if (inputsJson?["format"] is JsonValue fv && fv.TryGetValue<int>(out int fmt) && fmt > 1)
            return new Verdict("unknown",
                new[] { $"inputs of format {fmt}, newer than this checker's 1" }, 0, 0, 0, 0, 0);
        RunInputs inputs;
        // Only InvalidDataException becomes a verdict; any other exception from the parse reaches
        // the caller.
        try { inputs = RunInputs.FromJson(inputsJson, 2000000); }
        catch (InvalidDataException ex)
        { return new Verdict("unplayable", new[] { "inputs: " + ex.Message }, 0, 0, 0, 0, 0); }
        // The inputs are parsed first so that a refused run's verdict still carries their tick and
        // clock counts.
        var (fight, refused) = Start(catalog, t, report);
        if (fight == null)
        {
            // Why a run can't be played, in the same words whatever the check met first. An unknown ruleset
            // is a gap in this checker, not a cheat, so it says so. Anything else says what was off.
            int at = refused.IndexOf(':');
            string what = refused.Substring(at + 2);
            string status = refused.StartsWith("unknown", StringComparison.Ordinal) ? "unknown" : "unplayable";
            return new Verdict(status, new[] { what }, inputs.Ticks, 0, inputs.Played, inputs.Wall, inputs.Lost);
        }
        var differences = new List<string>();
        var (ticksDone, refusals) = inputs.Drive(fight);
        // A negative count means the fight never ended. Otherwise the end must land on the last
        // recorded step, index Ticks - 1, so 7200 ticks must end at 7199.
        if (ticksDone < 0)
            differences.Add($"the fight didn't end in its {inputs.Ticks} steps");
        else if (ticksDone != inputs.Ticks - 1)
            differences.Add($"the fight ended at step {ticksDone + 1} of {inputs.Ticks}");
        if (refusals > 0)
            differences.Add($"{refusals} recorded art use(s) the fight couldn't make");
        // Every other number the report carries, the same way as the score.
        Compare(Replayed(fight), report, differences);
        // Ticks are fixed steps of 1/120 s of play. The game's played counter lands within half
        // a second of ticks/120; a report that disagrees with the drive is one whose counter was forged.
        double played = inputs.Ticks * (1.0 / 120);
        // The clock and slowdown checks only run on an otherwise matching run, so a mismatch never
        // also reports them.
        if (differences.Count == 0)
        {
            // For 60 s of steps, a counter of 60.4 passes and 60.6 is a mismatch.
            if (Math.Abs(inputs.Played - played) > 0.5)
                differences.Add($"the game's clock says {inputs.Played:0.###} s for {played:0.###} s of steps");
            // Real time less what the long frames cost should stay close to the game's counted
            // play. More real time left over than the share and the slack allow is a run that
            // was slowed, and it is refused.
            else if (inputs.Wall - inputs.Lost > inputs.Played * (1 + limits.SlowShare)
                + limits.SlackSeconds)
                return new Verdict("slowed", new[] {
                    $"real time {inputs.Wall:0.###} s (less {inputs.Lost:0.###} s of long frames) " +
                    $"for {inputs.Played:0.###} s of play" }, inputs.Ticks, played,
                    inputs.Played, inputs.Wall, inputs.Lost);
        }
        return new Verdict(differences.Count == 0 ? "match" : "mismatch", differences,
            inputs.Ticks, played, inputs.Played, inputs.Wall, inputs.Lost);
    }

    // What the report should agree with: the summary the drive leaves, as the game's own saving
    // of it would, score included.
    private static JsonObject Replayed(Simulation fight)
    {
        // Serialized with the catalog's options so field names come out as the game saves them.
        // The score is added on its own with default options.
        var summary = (JsonObject)JsonSerializer.SerializeToNode(fight.Summary(), Catalog.Json)!;
        summary["score"] = JsonSerializer.SerializeToNode(fight.Score())!;
        // The encounter's name isn't compared.
        summary.Remove("encounter_name");
        return summary;
    }

    // Walks what this drive laid out against what the report claims, EVERY value, not only the score: a report that keeps the score
    // but carries other numbers is one another build played, which says nothing for this game.
    private static void Compare(JsonNode? replayed, JsonNode? reported,
        List<string> differences, string at = "")
    {
        if (replayed is JsonObject o)
        {
            if (reported is not JsonObject ro)
            { differences.Add($"{at}: missing from the report"); return; }
            // Only the replay's keys are walked. Extra keys in the report are never compared, and
            // a missing one compares as null.
            foreach (var (key, value) in o)
                Compare(value, ro[key], differences, at.Length == 0 ? key : at + "." + key);
        }
        else if (replayed is JsonArray a)
        {
            // On a length difference the elements aren't compared, so one line stands for the
            // whole array.
            if (reported is not JsonArray ra || ra.Count != a.Count)
                differences.Add($"{at}: replay has {a.Count}, report {(reported as JsonArray)?.Count.ToString() ?? "none"}");
            else for (int i = 0; i < a.Count; i++) Compare(a[i], ra[i], differences, $"{at}[{i}]");
        }
        else if (!(replayed is JsonValue rv && reported is JsonValue qv && rv.TryGetValue(out double x)
            && qv.TryGetValue(out double y) && Math.Abs(x - y) <= 1e-9 * Math.Max(1, Math.Abs(x)))
            && !JsonNode.DeepEquals(replayed, reported))
            differences.Add($"{at}: replay {replayed?.ToJsonString() ?? "null"}, report {reported?.ToJsonString() ?? "null"}");
    }

    // A report line is a string, a number or a flag, each read for what it is. A report that gets them
    // wrong shows up as a run that can't be replayed, and is refused.
    private static string Text(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue(out string? s) ? s ?? "" : "";
    /// <summary>
    /// A missing or non-numeric value reads as -1. That never equals the required seed or phase 0,
    /// so a report missing either is refused.
    /// </summary>
    private static int Int(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue(out double d) ? (int)d : -1;
    /// <summary>
    /// A missing or non-boolean flag reads as off.
    /// </summary>
    private static bool Flag(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue(out bool b) && b;

    // How far past its own counted play a run may run in real time before the checker doubts the
    // clock. The share covers ordinary slowdown: a browser in the background, a busy machine. The
    // slack forgives the first frames, where the scene is still loading and played counts nothing.
    public sealed record Limits(double SlowShare = 0.10, double SlackSeconds = 3.0);

    public sealed record Verdict(string Result, IReadOnlyList<string> Differences,
        int Ticks, double Seconds, double Played, double Wall, double Lost)
    {
        public bool Matches => Result == "match";
        /// <summary>
        /// At most 20 differences are written, and times are rounded to the millisecond.
        /// </summary>
        public JsonObject ToJson() => new()
        {
            ["result"] = Result,
            ["differences"] = new JsonArray(Differences.Take(20).Select(d => (JsonNode?)d).ToArray()),
            ["ticks"] = Ticks,
            ["seconds"] = Math.Round(Seconds, 3),
            ["played"] = Math.Round(Played, 3),
            ["wall"] = Math.Round(Wall, 3),
            ["lost"] = Math.Round(Lost, 3),
        };
    }
}
