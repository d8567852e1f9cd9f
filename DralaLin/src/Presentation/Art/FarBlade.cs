namespace DralaLin.Presentation.Art;

/// <summary>
/// The sheets the switch answers with, for every build the switch is off in —
/// the attacks whose far blade kept its old fit (D48).</summary>
public static class FarBlade
{
    public const string Switch = "far_blade";

    private static readonly Dictionary<string, string[]> Changed = new()
    {
        ["jack"] = ["attack"],
        ["undead"] = ["attack", "charge", "rush", "summon"],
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
        // Name and pose must both be listed: "undead/charge" becomes "undead.f0/charge", while
        // "jones/attack" stays as it is.
        return earlier[sheet] = changed ? name + ".f0" + sheet[name.Length..] : sheet;
    }
}
