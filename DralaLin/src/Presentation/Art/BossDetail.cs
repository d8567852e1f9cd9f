namespace DralaLin.Presentation.Art;

/// <summary>The sheet a boss is drawn from without its extra decoration — Jack's
/// wooden leg and his coat's worn patches, Jones's barnacles and sea salt, the
/// void's ring of motes. The decorated sheets are what the game renders from now;
/// this keeps the undecorated ones for a build switched off.</summary>
public static class BossDetail
{
    public const string Switch = "boss_detail";

    private static readonly string[] Detailed = ["jack", "jones", "void"];
    private static readonly Dictionary<string, string> plain = new();

    public static string Before(string sheet)
    {
        // Each key is worked out once, then answered from this cache.
        if (plain.TryGetValue(sheet, out string? held)) return held;
        int slash = sheet.IndexOf('/');
        string name = slash < 0 ? sheet : sheet[..slash];
        // Only the part before the first slash is matched whole: "void/idle" becomes
        // "void.d0/idle", while "pirate/idle" and "voidling/idle" stay as they are.
        return plain[sheet] = Array.IndexOf(Detailed, name) < 0 ? sheet : $"{name}.d0" + sheet[name.Length..];
    }
}
