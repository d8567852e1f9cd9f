namespace DralaLin.Presentation.Art;

/// <summary>
/// A sheet built under a switch wears the switch's mark after the sheet's own
/// name — `{boss}.v1/…`, `{boss}.d0/…`, `{boss}.h0/…`. A build pinned to these
/// switches draws what the game drew before they were made switchable (D48).</summary>
public static class OldLooks
{
    /// <summary>
    /// These repeat the Switch constants of each class as literals, so a renamed constant has to be
    /// renamed here too.
    /// </summary>
    public static readonly string[] Switches =
        ["boss_weapons_v2", "crew_arms_v2", "ghost_arm_v2", "boss_detail", "held_steady", "near_arm", "far_blade", "held_stamps", "steady_idles"];

    /// <summary>
    /// Nine switches share seven marks, because the weapon-hold, crew-arm and ghost-arm sheets all
    /// use ".v1".
    /// </summary>
    private static readonly string[] Suffixes = [".v1", ".d0", ".h0", ".n0", ".f0", ".s0", ".i0"];

    /// <summary>Whether a sheet key is one of the older sheets a switch answers with.</summary>
    public static bool Holds(string key)
    {
        int slash = key.IndexOf('/');
        ReadOnlySpan<char> name = slash < 0 ? key.AsSpan() : key.AsSpan(0, slash);
        // Only the part before the first slash is tested: "colossus.p3.i0/walk" holds,
        // "colossus.p3/walk" does not.
        foreach (string suffix in Suffixes)
            if (name.EndsWith(suffix, StringComparison.Ordinal)) return true;
        return false;
    }
}
