namespace DralaLin.Presentation.Art;

/// <summary>
/// The boss sheets a build not switched on answers with, so its bodies keep
/// the grip marks stamped over them — the original bodies (D48).</summary>
public static class HeldStamps
{
    public const string Switch = "held_stamps";

    private static readonly string[] Stamped = ["pirate", "jack", "jones", "undead"];
    private static readonly Dictionary<string, string> earlier = new();

    public static string Before(string sheet)
    {
        // Each key is worked out once, then answered from this cache.
        if (earlier.TryGetValue(sheet, out string? held)) return held;
        int slash = sheet.IndexOf('/');
        string name = slash < 0 ? sheet : sheet[..slash];
        // Any pose of a listed boss changes: "jones/idle" becomes "jones.s0/idle". Midas is not
        // listed, so his sheets stay as they are.
        return earlier[sheet] = Array.IndexOf(Stamped, name) < 0 ? sheet : name + ".s0" + sheet[name.Length..];
    }
}
