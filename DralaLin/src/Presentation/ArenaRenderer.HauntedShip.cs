using DralaLin.Core;
using Color = Microsoft.Xna.Framework.Color;

namespace DralaLin.Presentation;

/// <summary>
/// Drawing the haunted ship – deck, rails, cannons, and the three portraits.
/// Each portrait wears its own face instead of a shared blank silhouette.
/// </summary>
public sealed partial class ArenaRenderer
{
    /// <summary>
    /// Later calls paint over earlier ones, so the floor goes first and the portraits last, on top
    /// of the deck and rails.
    /// </summary>
    void DrawHauntedShip(Simulation fight)
    {
        float curse = (float)fight.Transformation;
        DrawDeckPlanks(curse);
        DrawCompassRose();
        DrawHatch();
        DrawShipSide(fight, -1);
        DrawShipSide(fight, +1);
        foreach (int index in new[] { 0, 1, 2 }) DrawHauntedPortrait(fight, index);
    }

    // ---- the floor ------------------------------------------------------
    void DrawDeckPlanks(float curse)
    {
        // tint from the torch colour toward a sickly spiritual teal as it curses
        DeckPanel(default(Vec), 520, 520, Color.Lerp(new Color(38, 30, 24), new Color(20, 24, 29), curse), DeckBrass);

        // ring counts plank rows; it picks the grain tone and shifts the butt joints.
        int ring = 0;
        for (double y = -500; y < TideOuter; y += ShotsReach, ring++)
        {
            Line(new Vec(-518, y), new Vec(518, y), PlankTone(ring), 38 * Zoom);       // dark grain
            Line(new Vec(-518, y + 19), new Vec(518, y + 19), new Color(14, 18, 22), Math.Max(1, Zoom)); // plank seam

            // butt joints stagger from ring to ring so the boards interlock
            for (int joint = 0; joint < 4; joint++)
            {
                // Each ring shifts its joints by 0, 63 or 126. Ring 0 puts joints at -470, -180,
                // 110 and 400, and ring 2 at -344, -54, 236 and 526.
                double x = -470 + joint * 290 + (ring % 3) * 63;
                // A shifted fourth joint such as 526 would land past the 520 deck edge, so it is
                // dropped.
                if (x > 500) continue;

                DrawPlankJoint(x, y);
            }
        }

        // outer oak braces around the courtyard
        DeckPanel(default(Vec), 422, 442, Color.Transparent, new Color(46, 44, 40));
        DeckPanel(default(Vec), 411, 431, Color.Transparent, new Color(29, 34, 37));
    }

    void DrawPlankJoint(double x, double y)
    {
        // The seam spans y ± 18, the height of the 38-wide plank stroke centred on y.
        Line(new Vec(x, y - 18), new Vec(x, y + 18), new Color(15, 20, 24), Math.Max(1, Zoom));

        Color nail = new(48, 48, 46);
        Circle(new Vec(x + 5, y - 12), 1.7, nail);
        Circle(new Vec(x + 5, y + 12), 1.7, nail);

        // a trailed scratch suggests claw marks from anyone run off this deck
        Line(new Vec(x + 12, y - 6), new Vec(Math.Min(x + 112, 515), y - 6),
             new Color(28, 31, 35), Math.Max(JonesSprays, Zoom));
    }

    // ---- the painted nautical star --------------------------------------
    void DrawCompassRose()
    {
        // only the inner rings are drawn
        Circle(default(Vec), 152, new Color(31, 38, 42), 2 * Zoom);
        Circle(default(Vec), 141, new Color(34, 41, 43), Zoom);

        // sixteen points: four cardinals, four diagonals, eight thin rune-like spokes
        for (int point = 0; point < 16; point++)
        {
            // Sixteen directions, 22.5 degrees apart.
            Vec axis = Vec.Direction(point * Math.PI / 8);
            Vec across = axis.Rotate(Math.PI / 2);
            // Points 0, 4, 8 and 12 are cardinals at 125. Other even points are diagonals at 85,
            // and odd points are spokes at 55.
            double length = point % 4 == 0 ? 125 : point % 2 == 0 ? 85 : 55;
            Vec split = axis * 30.0;
            Color tone = point % 2 == 0 ? new Color(34, 41, 43) : new Color(28, 35, 38);

            // A kite: the tip, two shoulders 13 either side at radius 30, and the centre.
            FillWorld([axis * length, split + across * 13, default(Vec), split - across * 13], tone);
        }

        Circle(default(Vec), 20, new Color(31, 41, 43), 2 * Zoom);
    }

    // ---- the central hatch ----------------------------------------------
    void DrawHatch()
    {
        var at = new Vec(0, 385);
        DeckPanel(at, 90, 43, new Color(17, 20, 24), DeckBrass);
        for (int beam = -4; beam <= 4; beam++)
        {
            // Nine beams from -4 to 4 times DashLength, spanning 345 to 425, which is the hatch's
            // 385 ± 40.
            Line(new Vec(beam * DashLength, 345), new Vec(beam * DashLength, 425), DeckIron, 3 * Zoom);
        }

        for (int bar = -1; bar <= 1; bar++)
        {
            // Three bars at y 362, 385 and 408, kept inside the hatch's 90 half-width.
            Line(new Vec(-87, 385 + bar * 23), new Vec(87, 385 + bar * 23), DeckIron, 3 * Zoom);
        }
    }

    // ---- a painted broadside: one rail, its cannons, its storm window ----
    void DrawShipSide(Simulation s, int side)
    {
        // the rail
        DeckPanel(new Vec(side * 533, 0), 13, 535, RailWood, DeckBrass);
        // Each call draws one vertical and one horizontal rail, so the two calls with side -1 and
        // +1 cover all four edges.
        DeckPanel(new Vec(0, side * 533), 520, 13, RailWood, DeckBrass);

        // cut gunports, all dark so the loaded cannons remain the visual point
        for (int port = 0; port < 9; port++)
        {
            // Nine ports from -480 to 480, 120 apart.
            Vec hole = new(side * 535, -480 + port * 120);
            DeckPanel(hole, 17, 7, new Color(34, 33, 35), DeckBrass);
            Circle(hole, 2.5, new Color(111, 98, 67), 0);
        }

        // Windows sit at ±541, outside the rail. Their rows come from ShelterLightning.RowY, so
        // each window lines up with a strike row.
        double window = side * 541;
        for (int row = 0; row < 3; row++)
            DrawStormWindow(s, new Vec(window, ShelterLightning.RowY(row)), row);

        DrawRailCannons(s, side, ShipGuns ? "gun/cursed" : "gun");

        // slack coils of rope in the middle of the hold, and a mooring ring at each flank corner
        DrawRopeCoil(new Vec(side * 485, -210), side);
        DrawRopeCoil(new Vec(side * 485, 210), side);
        DrawMooringRing(new Vec(side * 410, -480));
        DrawMooringRing(new Vec(side * 410, 480));
    }

    void DrawRopeCoil(Vec at, int side)
    {
        Color rope = new(54, 50, 43);
        Circle(at, 17, rope, 3 * Zoom);
        Circle(at, 10, new Color(43, 43, 40), 2 * Zoom);
        // The tail runs toward -side, which is inward from either rail.
        Line(at + new Vec(0, 15), at + new Vec(-side * 15, 30), rope, 3 * Zoom);
    }

    void DrawMooringRing(Vec at)
    {
        Circle(at, 20, Canvas.WithOpacity(Canvas.Sea, .035f), 0);
        Circle(at, 12, Canvas.WithOpacity(Canvas.Sea, .07f), 0);
        DeckPanel(at, 6, 12, new Color(38, 49, 50), DeckBrass);
        Circle(at, 4, new Color(159, 209, 185), 0);
    }

    // ---- storm windows and belowdecks light rings -------------------------
    static ShelterLightning? LatestStrike(Simulation s)
        => s.Lightning.Count is > 0 ? s.Lightning[^1] : null;

    /// <summary>
    /// Fraction of the windup elapsed, clamped to 0..1. Age 0.6 with Delay 1.2 gives 0.5.
    /// </summary>
    static double StrikeCharge(ShelterLightning strike)
        => Math.Clamp(strike.Age / strike.Delay, 0, 1);

    // The window that has no safe side is the one being hammered. A window is
    // lit unless its row is the latest strike's safe row, and every window is
    // lit when the shelter is boxed in along `x`.
    void DrawStormWindow(Simulation s, Vec window, int row)
    {
        var struck = LatestStrike(s);
        // With no strike, every window is unlit and no charge bar is drawn.
        bool lit = struck is not null && (struck.SafeRow != row || struck.SafeX.HasValue);
        DrawWindowFrame(window, lit);
        if (struck is not null) DrawWindowCharge(window, struck, lit);
    }

    // Oak frame, mullions and the glass rings.
    void DrawWindowFrame(Vec window, bool lit)
    {
        Color oak = new(90, 85, 69);
        DeckPanel(window, 27, 81, new Color(12, 16, 22), new Color(38, 47, 56));
        DeckPanel(window, 23, 76, new Color(39, 36, 36), oak);
        // The properties live on the fill, so the glow reads through the glass.
        DeckPanel(window, 18, 68, lit ? new Color(53, 92, 133) : new Color(18, 33, 46), lit ? StormBlue : oak);
        Color ring = lit ? new Color(90, 144, 183) : new Color(30, 50, 62);
        Color ringDim = lit ? new Color(79, 128, 164) : new Color(26, 43, 55);
        for (int where = -1; where <= 1; where++)
        {
            Vec ringAt = window + new Vec(0, where * 43.0);
            Line(ringAt + new Vec(-15, -16), ringAt + new Vec(12, -1), ring, 2 * Zoom);
            Line(ringAt + new Vec(-13, 1), ringAt + new Vec(14, 15), ringDim, 2 * Zoom);
        }

        Line(window - new Vec(0, 68), window + new Vec(0, 68), oak, 3 * Zoom);
        Line(window + new Vec(-18, -23), window + new Vec(18, -23), oak, 3 * Zoom);
        Line(window + new Vec(-18, 23), window + new Vec(18, 23), oak, 3 * Zoom);
    }

    // Nodes and the charge bar, which climbs the window as the strike charges.
    void DrawWindowCharge(Vec window, ShelterLightning strike, bool lit)
    {
        // Hammered windows use storm blue; the safe row's window shows mint.
        Color bar = lit ? StormBlue : ShelterMint;
        Circle(window + new Vec(0, -78), 4, bar);
        Circle(window + new Vec(0, 78), 4, bar);
        double charge = StrikeCharge(strike);
        if (lit)
        {
            // ReducedFlash halves the glow's opacity.
            float reach = ReducedFlash ? .5f : 1;
            // The glow radius grows from 20 to 42 as charge goes from 0 to 1.
            canvas.Glow(World(window), (float)((20 + charge * 22) * Zoom),
                     Canvas.WithOpacity(StormBlue, (float)(.05 + BurstFrom * charge) * reach));
            // Sparks appear only during the windup, before the strike fires.
            if (!strike.Fired) DrawWindowSparks(window, charge);
        }

        // Charge 0 puts barTop at 66, a zero-length bar. Charge 1 puts it at -66, so the bar spans
        // all 132 units of glass.
        double barTop = 66 - 132 * charge;
        Line(window + new Vec(-24, 66), window + new Vec(-24, barTop), bar, 3 * Zoom);
    }

    void DrawWindowSparks(Vec window, double charge)
    {
        var mote = Canvas.WithOpacity(StormBlue, (float)(BurstFrom + JonesSprays * charge));
        // Follow port/starboard so spray falls inward toward the hull centre.
        double inward = window.X < 0 ? 13 : -13;
        // Spread shrinks from 64 to 22, drawing the sparks toward the window's middle as charge
        // builds.
        double spread = 64 - 42.0 * charge;
        foreach (int end in Sides)
        {
            // Each entry of Sides places a spark above or below the window by its sign.
            Vec spark = window + new Vec(0, end * spread);
            Line(spark, spark + new Vec(inward, -end * 10), mote, 2 * Zoom);
        }
    }

    // ---- the portrait isn't just the frame: each wears a face. A bluff
    // officer, a galleon at sea, a night-watch master — readable at the
    // portrait's frame size.

    void DrawHauntedPortrait(Simulation s, int index)
    {
        // PortraitFiring matches warnings by exact equality with this position.
        Vec at = Simulation.PortraitPosition(index);
        bool firing = PortraitFiring(s, at);

        // the cursed sash goes violet as the volleys come, the trim stays gold.
        var sash = firing ? SoulViolet : new Color(154, 121, 72);

        // broad drop-shadow single layer, so a blank frame still reads as a face
        var shadow = new Color(15, 20, 28);
        // The shadow is offset by (3, 5) and is 3 units larger than the frame, so it shows below
        // and to the right.
        DeckPanel(at + new Vec(3, 5), 54, 45, shadow, shadow);

        // a dark oak frame, the bay window they're locked in
        DeckPanel(at, 51, 43, new Color(70, 49, 42), sash);
        DeckPanel(at, 45, 37, new Color(39, 37, 48), new Color(105, 89, 66));

        // the sky through that window
        Color sky = index == 1 ? new Color(25, 42, 49) : new Color(42, 36, 51);
        DeckPanel(at, 39, 31, sky, new Color(170, 140, 93));

        // corner bolts keeping the portrait lashed to the wall
        for (int bolt = 0; bolt < 4; bolt++)
        {
            // Bolts 0 and 1 sit at the top corners and bolts 2 and 3 at the bottom; even-numbered
            // bolts go on the left.
            Circle(at + new Vec(bolt % 2 == 0 ? -48 : 48, bolt < 2 ? -40 : 40), 3, sash);
        }

        // Index 0 is the master officer, index 1 the galleon, and any other index the second
        // officer.
        if (index == 1) PaintGalleon(at);
        else PaintOfficer(at, index, sash);

        // their eyes: bright when they're about to spit a volley
        double eye = firing ? 3 : 2;
        var orb = firing ? SoulViolet : new Color(34, 45, 46);
        Circle(at + new Vec(-5, -8), eye, orb);
        Circle(at + new Vec(+5, -8), eye, orb);

        // a wicked halo while the volley loads
        if (firing)
        {
            Circle(at, 62, Canvas.WithOpacity(SoulViolet, .08f));
            Circle(at, 55, SoulViolet, 2);
        }

        var crossbar = new Color(22, 27, 34);
        var mizzen = at + new Vec(18, -7);
        Line(at + new Vec(25, -29), mizzen, crossbar, Zoom);
        Line(mizzen, at + new Vec(25, 12), crossbar, Zoom);
    }

    // the portrait's wicked sash goes violet while ITS volley is loading
    static bool PortraitFiring(Simulation s, Vec portrait)
    {
        // Both Owner and Origin must match exactly. A warning from another owner at the same spot
        // does not light the portrait.
        foreach (var w in s.Warnings)
            if (w.Owner == "portrait" && w.Origin == portrait) return true;
        return false;
    }

    // ---- the painted colours ----------------------------------------------
    // one shared flat-colour blob: every face is a few of these plus small bits
    void Daub(Vec middle, Color paint, params double[] corners)
    {
        // corners is a flat list of x,y pairs relative to middle. Eight numbers give four
        // vertices, and an odd trailing value is ignored.
        var world = new Vec[corners.Length / 2];
        for (int vertex = 0; vertex < world.Length; vertex++)
            world[vertex] = middle + new Vec(corners[2 * vertex], corners[2 * vertex + 1]);

        FillWorld(world, paint);
    }

    // a galleon's quarter-view: the hull, a mast and two square sails,
    // with a flag circle beside it
    void PaintGalleon(Vec at)
    {
        // mizzen-top battle flag
        Circle(at + new Vec(20, -17), 8, new Color(144, 157, 154));
        Circle(at + new Vec(23, -20), 7, new Color(25, 42, 49));

        // hull, mast, and the two square sails
        Daub(at, new Color(104, 87, 69), -29, 11, 28, 11, 17, 23, -17, 23);
        Line(at + new Vec(0, -23), at + new Vec(0, 15), new Color(155, 134, 94), 2 * Zoom);
        Daub(at, new Color(129, 139, 130), -3, -21, -3, 6, -25, 6);   // foresail
        Daub(at, new Color(83, 111, 119), +4, -16, +4, 7, 24, 7);     // mainsail
    }

    // one of two officers facing the reader: frockcoat, face, stiff collar and lapels
    void PaintOfficer(Vec at, int index, Color collar)
    {
        bool master = index == 0;
        // frockcoat
        Daub(at, master ? new Color(63, 91, 96) : new Color(93, 66, 101), -27, 27, -16, 5, 15, 5, 27, 27);
        // face
        Circle(at + new Vec(0, -7), 12, master ? new Color(167, 171, 141) : new Color(134, 159, 146));
        // stiff collar + swallowtail lapels
        Line(at + new Vec(-19, -18), at + new Vec(19, -18), new Color(24, 31, 41), 8 * Zoom);
        Daub(at, new Color(26, 33, 43), -15, -18, -9, -28, 12, -25, 17, -18);

        // sash lines in the frame's colour
        Line(at + new Vec(-18, 12), at + new Vec(-3, 25), collar, 3 * Zoom);
        Line(at + new Vec(18, 12), at + new Vec(3, 25), collar, 3 * Zoom);
    }
}
