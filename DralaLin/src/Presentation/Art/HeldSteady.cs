namespace DralaLin.Presentation.Art;

/// <summary>
/// The sheets from before the held poses were steadied, for a build not
/// switched on — the poses whose frames each took a stretch of the sweep
/// after them.</summary>
public static class HeldSteady
{
    public const string Switch = "held_steady";

    private static readonly Dictionary<string, string[]> Changed = new()
    {
        ["pirate"] = ["attack"],
        ["jack"] = ["idle", "attack"],
        ["jones"] = ["attack"],
        ["undead"] = ["attack", "charge", "summon"],
        ["midas"] = ["slam"],
    };
    private static readonly Dictionary<string, string> earlier = new();

    public static string Before(string sheet)
    {
        // Each key is worked out once, then answered from this cache.
        if (earlier.TryGetValue(sheet, out string? held)) return held;
        int slash = sheet.IndexOf('/');
        string name = slash < 0 ? sheet : sheet[..slash];
        // The pose is everything after the first slash, and a bare name has the empty pose, which
        // no list holds.
        string pose = slash < 0 ? "" : sheet[(slash + 1)..];
        bool changed = Changed.TryGetValue(name, out string[]? ours) && Array.IndexOf(ours, pose) >= 0;
        // Name and pose must both be listed: "jack/idle" becomes "jack.h0/idle", while
        // "pirate/idle" and a bare "jack" stay as they are.
        return earlier[sheet] = changed ? name + ".h0" + sheet[name.Length..] : sheet;
    }
}
