using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using DralaLin.Core;

namespace DralaLin.Services;

/// <summary>One unsynced run: its id, the owning account, the run report and how many
/// upload attempts it has had.</summary>
public sealed record QueuedRun(string RunId, string AccountId, JsonObject Report, int Attempts);

// One achievement's measured movement this run: progress before and after,
// and the target value.
public sealed record CounterMove(string Id, long Before, long After, long Target);

/// <summary>Achievement progress and unlocks this run.</summary>
public sealed record AchievementGains(IReadOnlyList<string> Unlocked, IReadOnlyList<CounterMove> Moved)
{
    /// <summary>Write unlocked ids and progress moves onto a run report.</summary>
    public void WriteTo(JsonObject report)
    {
        // Both arrays are always written, even when empty, and replace any earlier values under
        // these keys.
        report["achievements"]        = new JsonArray(Unlocked.Select(id => (JsonNode)id).ToArray());
        report["achievement_progress"] = new JsonArray(Moved.Select(m => (JsonNode)new JsonObject
        {
            // Example entry: {"id":"x","before":3,"after":5,"target":10}.
            ["id"]     = m.Id,
            ["before"] = m.Before,
            ["after"]  = m.After,
            ["target"] = m.Target,
        }).ToArray());
    }

    // Read back the two arrays WriteTo writes.
    public static AchievementGains FromReport(JsonObject report)
    {
        // A null report, or a missing or non-array field, reads as an empty list.
        var u = (report?["achievements"] as JsonArray) ?? [];
        var m = (report?["achievement_progress"] as JsonArray) ?? [];
        // Non-string or empty unlock ids are dropped, as are progress entries without an id.
        // Missing numbers read as 0.
        return new AchievementGains(
            u.Select(n => n is JsonValue v && v.TryGetValue(out string? s) ? s : "")
             .Where(id => id.Length > 0).ToList(),
            m.OfType<JsonObject>()
             .Select(o => new CounterMove(o["id"]?.GetValue<string>() ?? "",
                 o["before"]?.GetValue<long>() ?? 0, o["after"]?.GetValue<long>() ?? 0,
                 o["target"]?.GetValue<long>() ?? 0))
             .Where(m => m.Id.Length > 0).ToList());
    }

    /// <summary>
    /// False for None or any report without either array.
    /// </summary>
    public bool Any => Unlocked.Count > 0 || Moved.Count > 0;

    public static readonly AchievementGains None = new([], []);
}

// One achievement as the UI sees it: its definition joined with the account's
// (or the device's) progress for it.
public sealed record AchievementState(Achievement Def, bool Unlocked, string UnlockedAt, string RunId, long Progress);
