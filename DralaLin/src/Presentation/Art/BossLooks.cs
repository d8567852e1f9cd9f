namespace DralaLin.Presentation.Art;

/// <summary>The sheet a boss is drawn from under a mix of switches — one
/// priority order, so a caller never re-derives it. The first switch below that
/// is off and changes the sheet wins; a switch off that leaves the sheet as it is
/// falls through to the next.</summary>
public static class BossLooks
{
    /// <summary>
    /// The order below is the priority. A result carries one switch's mark only and never stacks,
    /// and on may be asked about the same switch more than once.
    /// </summary>
    public static string Shown(string sheet, Func<string, bool> on)
    {
        // Each of these five returns as soon as its switch is off and it changes the sheet. With
        // every switch off, "jack/idle" passes CrewArms and GhostArm unchanged and ends as
        // "jack.v1/idle" here.
        if (!on(CrewArms.Switch)) { string sheet2 = CrewArms.Before(sheet); if (sheet2 != sheet) return sheet2; }
        if (!on(GhostArm.Switch)) { string sheet2 = GhostArm.Before(sheet); if (sheet2 != sheet) return sheet2; }
        if (!on(WeaponHolds.Switch)) { string sheet2 = WeaponHolds.Before(sheet); if (sheet2 != sheet) return sheet2; }
        if (!on(BossDetail.Switch)) { string sheet2 = BossDetail.Before(sheet); if (sheet2 != sheet) return sheet2; }
        if (!on(HeldSteady.Switch)) { string sheet2 = HeldSteady.Before(sheet); if (sheet2 != sheet) return sheet2; }
        // A build off held_steady or near_arm takes the near-arm sheet; otherwise
        // far_blade, held_stamps and steady_idles are asked in turn.
        string shown = !on(HeldSteady.Switch) || !on(NearArm.Switch)
            ? NearArm.Before(sheet)
            : on(FarBlade.Switch) ? sheet
            : FarBlade.Before(sheet);
        // Held stamps, then steady idles, are asked only while every earlier step has left the
        // sheet unchanged.
        if (shown == sheet && !on(HeldStamps.Switch)) shown = HeldStamps.Before(sheet);
        if (shown == sheet && !on(SteadyIdles.Switch)) shown = SteadyIdles.Before(sheet);
        return shown;
    }
}
