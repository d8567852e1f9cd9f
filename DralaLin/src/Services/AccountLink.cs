using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using DralaLin.Core;
using DralaLin.Services.Online;

namespace DralaLin.Services;

/// <summary>The session for one signed-in account: the server's summary frame plus the
/// synced save state, read everywhere from one place.</summary>
public sealed record AccountLink(
    string                 AccountId,
    JsonObject             Summary,     // server projection: aura, glimmer, entitlements, display name
    long                   SaveRevision,
    CloudProgress          SyncedProgress,
    bool                   Migrated,
    string                 SyncedAt)
{
    // Typed reads over Summary. Cloud aura is long and can exceed int range.
    public long    Aura        => Summary["aura"]?.GetValue<long>() ?? 0;
    /// <summary>
    /// A missing glimmer entry reads as 0.
    /// </summary>
    public long    Glimmer     => Summary["glimmer"]?.GetValue<long>() ?? 0;
    /// <summary>
    /// Unlike Aura and Glimmer, a missing entry or one that does not read as a long gives null
    /// rather than 0, so "no lifetime figure" stays distinct from zero.
    /// </summary>
    public long?   Lifetime    => (Summary["lifetime_aura"] as JsonValue)?.TryGetValue<long>(out var v) == true ? v : null;
    /// <summary>
    /// A missing display name reads as an empty string.
    /// </summary>
    public string  DisplayName => Summary["display_name"]?.GetValue<string>() ?? "";

    /// <summary>Entitlement item ids in the summary; entries without an id are skipped.</summary>
    public HashSet<string> Items =>
        [.. ((Summary["entitlements"] as JsonArray) ?? [])
            .Select(e => (e?["item"]?.GetValue<string>() ?? ""))
            .Where(id => id.Length > 0)];
}
