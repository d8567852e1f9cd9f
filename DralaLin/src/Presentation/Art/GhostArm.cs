namespace DralaLin.Presentation.Art;

/// <summary>The ghost's sheet for a build not switched on — from before its
/// weapon's grip was moved onto its wrist.</summary>
public static class GhostArm
{
    public const string Switch = "ghost_arm_v2";

    public static string Before(string sheet)
    {
        // Only keys under "ghost/" change. A bare "ghost" stays as it is, while cutting at index 5
        // keeps the slash: "ghost/idle" becomes "ghost.v1/idle".
        if (!sheet.StartsWith("ghost/", StringComparison.Ordinal)) return sheet;
        return "ghost.v1" + sheet[5..];
    }
}
