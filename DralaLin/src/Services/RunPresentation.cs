/*
 * Builds end-of-run views: a score breakdown from a finished Simulation, and per-phase rows from a
 * saved JSON report. Number is the shared reader that turns any JSON numeric into a finite double
 * or null. Clamp bounds each computed score before it becomes a long.
 */
using DralaLin.Core;
using System.Text.Json.Nodes;
namespace DralaLin.Services;

public sealed record PurchaseResult(bool Ok, long Balance, string Message);

public static class RunPresentation {
    public static Dictionary<string, long> PracticePoints(Simulation s) {
        var points = new Dictionary<string, long> {
            ["survival"] = Clamp(s.Elapsed * 100 + .000001),
            ["grazes"] = Clamp(s.Grazes * 25),
            ["chain"] = Clamp(s.Results.Sum(r => r.ChainBonus)),
            ["phases"] = Clamp(s.Results.Count(r => r.Completed) * 1000),
            ["clear"] = s.Complete ? 5000 : 0,
            ["hitless"] = s.Complete && s.Hits == 0 && s.StartPhase == 0 && !s.Loop
                && s.Results.Count == s.Encounter.Phases.Length
                && s.Results.All(r => r.Completed) ? 5000 : 0,
            ["hits"] = Clamp(-s.Hits * 250.0)
        };
        // The total is floored at 0, so a hits penalty such as 3 × -250 = -750 cannot push a short
        // run below zero.
        points["total"] = Math.Max(0, points.Values.Sum());
        return points;
    }

    public static double? Number(JsonNode? node, string key) {
        if (node is not JsonObject obj || obj[key] is not JsonValue v) return null;
        double value;
        // double is tried first, then long, int and decimal. Infinities and NaN come back as null.
        if (v.TryGetValue(out double d)) value = d;
        else if (v.TryGetValue(out long l)) value = l;
        else if (v.TryGetValue(out int i)) value = i;
        else if (v.TryGetValue(out decimal m)) value = (double)m;
        else return null;
        return double.IsFinite(value) ? value : null;
    }

    public static RunPhaseView[] Phases(Encounter e, JsonObject? report) {
        var recorded = report?["phases"] as JsonArray;
        // start_phase is clamped into the phase range, so a bad or missing value falls back to a
        // valid index.
        int start = (int)Math.Clamp(Number(report, "start_phase") ?? 0, 0, e.Phases.Length - 1);
        return e.Phases.Select((phase, index) => {
            // Rows with a known phase name match by name. Unnamed or unknown rows match by
            // position offset by start, so with start_phase 2 the first such row belongs to phase
            // 2.
            var rows = recorded?.OfType<JsonObject>().Where((r, n) =>
                r["name"] is not JsonValue v || !v.TryGetValue(out string? name)
                    || !e.Phases.Any(p => p.Name == name) ? n + start == index
                    : name == phase.Name).ToArray() ?? [];
            bool clear = rows.Any(r => r["completed"] is JsonValue v && v.TryGetValue(out bool ok) && ok);
            string status = recorded is null ? "NOT RECORDED" :
                rows.Length == 0 ? "UNREACHED" : clear ? "CLEAR" : "PARTIAL";
            // Null unless every row has a finite number for the key. When the report has phases
            // but none match this phase, the view shows 0 instead.
            double? Sum(string key) => rows.Length == 0
                || !rows.All(r => Number(r, key) is not null) ? null
                : rows.Sum(r => Number(r, key)!.Value);
            return new RunPhaseView(index, phase.Name,
                recorded is not null && rows.Length == 0 ? 0 : Sum("seconds"),
                recorded is not null && rows.Length == 0 ? 0 : Sum("hits"),
                recorded is not null && rows.Length == 0 ? 0 : Sum("grazes"), status);
        }).ToArray();
    }
    internal static long Clamp(double v) => (long)Math.Clamp(
        double.IsFinite(v) ? v : 0, -1e15, 1e15);
}
public sealed record RunPhaseView(int Index, string Name, double? Seconds,
    double? Hits, double? Grazes, string Status);
