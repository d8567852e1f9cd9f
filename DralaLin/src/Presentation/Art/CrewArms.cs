namespace DralaLin.Presentation.Art;

/// <summary>The crew sheet a build not switched on draws — the bodies from when
/// they held the cutlass at the arm's loose end, before it was put on a short
/// elbow (D48).</summary>
public static class CrewArms
{
    public const string Switch = "crew_arms_v2";

    private static readonly string[] Crews =
        ["shipmate", "shipmate2", "helmsman", "raider", "drowned", "servant"];
    private static readonly Dictionary<string, string> earlier = new();

    public static string Before(string sheet)
    {
        // Each key is worked out once, then answered from this cache.
        if (earlier.TryGetValue(sheet, out string? held)) return held;
        int slash = sheet.IndexOf('/');
        string name = slash < 0 ? sheet : sheet[..slash];
        // Names match whole, so "shipmate2" needs its own entry: "shipmate2/walk" becomes
        // "shipmate2.v1/walk", a bare "raider" becomes "raider.v1".
        return earlier[sheet] = Array.IndexOf(Crews, name) < 0 ? sheet : $"{name}.v1" + sheet[name.Length..];
    }
}
