namespace DralaLin.Presentation.Art;

/// <summary>
/// The sheets a build not switched on answers with, so its own ledgers match
/// it (D48) — the sweeps from before the near-arm pass, whose near arm rides
/// its shoulder between frames.</summary>
public static class NearArm
{
    public const string Switch = "near_arm";

    private static readonly Dictionary<string, string[]> Changed = new()
    {
        ["pirate"] = ["attack", "sweep", "cut"],
        ["jack"] = ["attack"],
        ["jones"] = ["attack"],
        ["undead"] = ["attack", "lantern", "charge", "rush", "summon"],
        ["midas"] = ["slam"],
    };
    private static readonly Dictionary<string, string> earlier = new();

    public static string Before(string sheet)
    {
        // Each key is worked out once, then answered from this cache.
        if (earlier.TryGetValue(sheet, out string? held)) return held;
        int slash = sheet.IndexOf('/');
        string name = slash < 0 ? sheet : sheet[..slash];
        string pose = slash < 0 ? "" : sheet[(slash + 1)..];
        bool changed = Changed.TryGetValue(name, out string[]? ours) && Array.IndexOf(ours, pose) >= 0;
        // Name and pose must both be listed: "undead/rush" becomes "undead.n0/rush", while
        // "jack/idle" and a bare "undead" stay as they are.
        return earlier[sheet] = changed ? name + ".n0" + sheet[name.Length..] : sheet;
    }
}
