using System.Text.Json.Nodes;
using DralaLin.Services.Preferences;

namespace DralaLin.Services.Online;

/// <summary>
/// Progress shared between a player's machines: the settings that make the game feel the same
/// wherever it is played, not the display or the saved resume state. <c>Extra</c> carries fields
/// written by a newer build so an older one cannot erase them on the next upload.
/// </summary>
public sealed record CloudProgress(bool TutorialSeen, bool Cursed,
    IReadOnlyDictionary<string, string> Loadout, string LoadoutChanged,
    JsonObject? Settings = null, JsonObject? Extra = null)
{
    /// <summary>The field names this build understands.</summary>
    private static readonly HashSet<string> Known = ["tutorial_seen", "cursed", "loadout_changed", "loadout", "settings"];

    public const int Format = 1;

    /// <summary>
    /// An empty stamp sorts below any non-empty one, so a stamped loadout always wins a merge
    /// against this.
    /// </summary>
    public static readonly CloudProgress Empty = new(false, false, new Dictionary<string, string>(), "");

    public JsonObject ToJson()
    {
        var json = new JsonObject
        {
            ["tutorial_seen"] = TutorialSeen,
            ["cursed"] = Cursed,
            ["loadout_changed"] = LoadoutChanged,
            ["loadout"] = new JsonObject(Loadout.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => KeyValuePair.Create(p.Key, (JsonNode?)p.Value))),
        };
        if (Settings is not null)
            json["settings"] = PortableSettings.Canonical(Settings);
        // Ordinal, not culture-sensitive: the same blob must hash the same on every machine.
        foreach (var (key, value) in (Extra ?? new JsonObject()).OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // A known name in Extra is skipped so it cannot overwrite the field written above.
            if (!Known.Contains(key))
                json[key] = PortableSettings.Canonical(value);
        }
        return json;
    }

    public static CloudProgress FromJson(JsonObject? json)
    {
        if (json is null) return Empty;
        var loadout = new Dictionary<string, string>();
        // Slots whose value is not a non-empty string are dropped rather than kept as blanks.
        if (json["loadout"] is JsonObject slots)
            foreach (var (slot, node) in slots)
                if (node is JsonValue value && value.TryGetValue<string>(out var file) && file.Length > 0)
                    loadout[slot] = file;
        // Deliberately a copy. The blob this was parsed from is what a later merge falls back
        // to as "the two machines' common ancestor", and an unknown field one side changed must
        // not be rewritable through that shared object.
        var extra = new JsonObject(json.Where(p => !Known.Contains(p.Key))
            .Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())));
        // A missing or non-string stamp reads as "", which loses to any stamped loadout in Merge.
        return new CloudProgress(
            Flag(json, "tutorial_seen"), Flag(json, "cursed"), loadout,
            json["loadout_changed"] is JsonValue changed && changed.TryGetValue<string>(out var stamp) ? stamp : "",
            PortableSettings.Canonical(json["settings"]) as JsonObject,
            extra.Count > 0 ? extra : null);
    }

    /// <summary>
    /// Only a JSON true counts; a missing key, null, or the string "true" reads as false.
    /// </summary>
    private static bool Flag(JsonObject json, string key) =>
        json[key] is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;

    /// <summary>
    /// One blob for both machines. Loadout is last-writer-wins on its stamp because two
    /// different kits at once cannot both exist; the flags union, so a player who reached a NG+
    /// on one machine is not locked below it by changing the item on another.
    /// </summary>
    public static CloudProgress Merge(CloudProgress mine, CloudProgress theirs, CloudProgress before = null!)
    {
        // Stamps compare as text, not as times, so "9" beats "10". A tie keeps mine.
        var picked = string.CompareOrdinal(theirs.LoadoutChanged, mine.LoadoutChanged) > 0 ? theirs : mine;
        // Unknown fields are not merged per key: theirs replace mine whole whenever theirs has
        // any.
        return new CloudProgress(
            mine.TutorialSeen || theirs.TutorialSeen,
            mine.Cursed || theirs.Cursed,
            picked.Loadout, picked.LoadoutChanged,
            MergeSettings(mine.Settings, theirs.Settings, before?.Settings),
            theirs.Extra ?? mine.Extra);
    }

    /// <summary>
    /// Key by key. Taking one machine's settings wholesale lost decisions the player made on the
    /// other, and a key absent from the winner reverted to its default through
    /// <c>Settings.Apply</c> while the merged set still said it had been chosen.
    /// </summary>
    private static JsonObject? MergeSettings(JsonObject? mine, JsonObject? theirs, JsonObject? before)
    {
        // When one side has no settings, the other is taken whole, cloned like every merged value.
        if (mine is null) return theirs?.DeepClone().AsObject();
        if (theirs is null) return mine.DeepClone().AsObject();
        var merged = new JsonObject();
        foreach (var key in mine.Select(p => p.Key).Union(theirs.Select(p => p.Key)).Order(StringComparer.Ordinal))
        {
            JsonNode? value;
            // A key present on only one side is kept, so a merge never removes a setting.
            if (!theirs.ContainsKey(key)) value = mine[key];
            else if (!mine.ContainsKey(key)) value = theirs[key];
            else if (PortableSettings.Same(mine[key], before?[key])) value = theirs[key];
            else if (PortableSettings.Same(theirs[key], before?[key])) value = mine[key];
            // Both machines changed it. Keep the other one's rather than inventing a value;
            // for settings that is a far better answer than for progress.
            else value = theirs[key];
            // A node that already has a parent cannot be added to another object, so each value is
            // cloned out of its source.
            merged[key] = value?.DeepClone();
        }
        return merged;
    }

    /// <summary>
    /// This holds only because ToJson orders every key ordinally; insertion order would otherwise
    /// make equal progress compare unequal.
    /// </summary>
    public bool SameAs(CloudProgress other) => ToJson().ToJsonString() == other.ToJson().ToJsonString();
}
