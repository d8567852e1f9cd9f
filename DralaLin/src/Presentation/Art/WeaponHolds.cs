namespace DralaLin.Presentation.Art;

/// <summary>
/// The boss sheets from before the bosses' weapon holds were redrawn, for a
/// build switched off — the file's name says how it drew (D48).</summary>
public static class WeaponHolds
{
    public const string Switch = "boss_weapons_v2";

    private static readonly string[] Fixed = ["pirate", "jack", "jones", "undead", "midas"];
    private static readonly Dictionary<string, string> earlier = new();

    public static string Before(string sheet)
    {
        // Each key is worked out once, then answered from this cache.
        if (earlier.TryGetValue(sheet, out string? held)) return held;
        int slash = sheet.IndexOf('/');
        string name = slash < 0 ? sheet : sheet[..slash];
        // Only the name before the first slash is matched: "jack/attack" becomes "jack.v1/attack",
        // a bare "jack" becomes "jack.v1", and any other sheet comes back unchanged.
        return earlier[sheet] = Array.IndexOf(Fixed, name) < 0 ? sheet : $"{name}.v1" + sheet[name.Length..];
    }
}
