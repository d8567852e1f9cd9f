using System.Text.Json.Nodes;

namespace DralaLin.Services.Online;

/// <summary>
/// Where a boss run placed on the public board, how it compared with the run before, whether it
/// is shown and whether it is ranked. Place is one based.
/// </summary>
public sealed record BoardPlace(
    string RunId, string Boss, string Mode,
    int Place, int Players, int? Previous, bool Shown, bool Ranked)
{
    /// <summary>
    /// Reads one entry of a run's place list, or null for anything that is not a usable record.
    /// </summary>
    public static BoardPlace? From(string runId, JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        string boss = Text(o["boss"]), mode = Text(o["mode"]);
        // Missing, non-numeric or non-positive values come back null, and the record is then
        // rejected.
        int? place = Whole(o["place"]), players = Whole(o["players"]);
        if (boss.Length == 0 || mode.Length == 0
            || place is not { } p || p <= 0 || players is not { } n || n <= 0)
            return null;
        // Players is raised to at least Place. A previous place under 1 becomes null. Shown and
        // ranked are true only for a JSON true.
        return new BoardPlace(runId, boss, mode, p, Math.Max(n, p),
            Whole(o["previous"]) is > 0 and var v ? v : null,
            o["shown"] is JsonValue sh && sh.TryGetValue<bool>(out bool shv) && shv,
            o["ranked"] is JsonValue sr && sr.TryGetValue<bool>(out bool srv) && srv);
    }

    private static string Text(JsonNode? node)
        => node is JsonValue v && v.TryGetValue<string>(out string s) ? s : "";

    /// <summary>
    /// Fractions are truncated, so 3.7 becomes 3. Values below 1 or above int.MaxValue give null.
    /// </summary>
    private static int? Whole(JsonNode? node)
        => node is JsonValue v && v.TryGetValue<double>(out double d) && d is >= 1 and <= int.MaxValue
            ? (int)d : null;
}
