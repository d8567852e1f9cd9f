/*
 * Turns an archived run report into a one-line Aura payout summary, reads display toggles from
 * renderer.Anim, and maps starter plate ids to their colors. The payout text and plate colors are
 * static and depend only on their inputs.
 */
using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Graphics;

using Microsoft.Xna.Framework.Input;


using DralaLin.Presentation;

using DralaLin.Services;






using System.Text.Json;

using System.Text.Json.Nodes;



namespace DralaLin;



public sealed partial class ArenaGame : Game

{

    /// <summary>
    /// Chooses one of three phrasings. With points_multiplier it shows the multiplier and
    /// first-clear bonus. Without it, a missing points_awarded gives a fixed notice, and otherwise
    /// the unranked_reason text is shown, falling back to a default.
    /// </summary>
    private static string ArchivePayout(JsonObject report)
    {
        // A missing first_clear_bonus prints as 0. N0 adds group separators, so 1500 shows as
        // "+1,500" in an English culture.
        string line = RunPresentation.Number (report, "points_multiplier") is { } multiplier
            ? $"Award {Times(multiplier)}, first-clear bonus +{RunPresentation.Number (report, "first_clear_bonus") ?? 0:N0}"
            : report["points_awarded"] == null ? "Award breakdown not recorded" : ReportText (report, "unranked_reason", "No Aura award");
        // The balance is appended to whichever phrasing was chosen, but only when aura_after is
        // present.
        if (RunPresentation.Number(report, "aura_after") is { } balance) line += $", balance {balance:N0}";
        return line;
    }
    /// <summary>
    /// These toggles are looked up on every access rather than cached.
    /// </summary>
    private bool FewerWords => renderer.Anim.On("menu_fewer_words");
    private bool MenuFixes => renderer.Anim.On("menu_fixes");
    /// <summary>
    /// With menu_fixes off the footer always shows; with it on, the footer shows only on the setup
    /// page.
    /// </summary>
    private bool FooterShown => !MenuFixes || page == "setup";
    private bool NewcomerWords => renderer.Anim.On("newcomer_words");
    private bool PlatesV2 => renderer.Anim.On("plates_v2");
    // Each starter plate's backing color, its drawn-pattern color, and its statement color.
    private static (Color Field, Color Pattern, Color Statement) PlateLook(string plate) => plate switch
    {
        "plate_brass" => (new Color(92, 70, 34), new Color(200, 160, 84), new Color(255, 236, 190)),
        "plate_legend" => (new Color(70, 56, 18), new Color(255, 214, 90), new Color(255, 240, 190)),
        "plate_mercy" => (new Color(84, 34, 54), new Color(232, 120, 150), new Color(255, 220, 230)),
        "plate_patron" => (new Color(96, 30, 48), new Color(255, 141, 152), new Color(255, 226, 230)),
        "plate_ledger" => (new Color(92, 58, 32), new Color(196, 150, 74), new Color(255, 232, 196)),
        "plate_geode" => (new Color(52, 50, 58), new Color(90, 230, 200), new Color(220, 255, 246)),
        "plate_starchart" => (new Color(16, 22, 58), new Color(150, 160, 255), new Color(236, 238, 255)),
        "plate_seal" => (new Color(22, 20, 26), new Color(232, 192, 90), new Color(255, 240, 206)),
        "plate_driftwood" => (new Color(110, 98, 84), new Color(186, 172, 150), new Color(255, 250, 238)),
        "plate_ghostlight" => (new Color(30, 26, 34), new Color(170, 120, 255), new Color(232, 220, 255)),
        _ => (new Color(26, 21, 44), new Color(74, 60, 112), Presentation.Canvas.TextColor),
    };
}
