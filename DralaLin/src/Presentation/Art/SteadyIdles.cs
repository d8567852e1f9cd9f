namespace DralaLin.Presentation.Art;

/// <summary>
/// The sheets from before the idles were steadied, for a build not switched
/// on: the pirate's and Midas's idle, and every pose of the void and of each
/// of the Colossus's looks (D48).</summary>
public static class SteadyIdles
{
    public const string Switch = "steady_idles";

    /// <summary>
    /// An empty pose list means every pose of that name, including the bare name.
    /// </summary>
    private static readonly Dictionary<string, string[]> Changed = new()
    {
        ["pirate"] = ["idle"],
        ["midas"] = ["idle"],
        ["void"] = [], ["colossus.p0"] = [], ["colossus.p1"] = [], ["colossus.p2"] = [],
        ["colossus.p3"] = [], ["colossus.p4"] = [], ["colossus.p5"] = [], ["colossus.p6"] = [],
    };
    private static readonly Dictionary<string, string> earlier = new();

    public static string Before(string sheet)
    {
        if (earlier.TryGetValue(sheet, out string? held)) return held;
        int slash = sheet.IndexOf('/');
        string name = slash < 0 ? sheet : sheet[..slash];
        string pose = slash < 0 ? "" : sheet[(slash + 1)..];
        // "colossus.p3/walk" becomes "colossus.p3.i0/walk", and a bare "void" becomes "void.i0".
        // For "pirate", only "idle" changes.
        bool changed = Changed.TryGetValue(name, out string[]? ours) && (ours.Length == 0 || Array.IndexOf(ours, pose) >= 0);
        return earlier[sheet] = changed ? name + ".i0" + sheet[name.Length..] : sheet;
    }
}
