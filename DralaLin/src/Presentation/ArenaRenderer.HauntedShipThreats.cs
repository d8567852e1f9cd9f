using DralaLin.Core;
using Color = Microsoft.Xna.Framework.Color;

namespace DralaLin.Presentation;

public sealed partial class ArenaRenderer
{
    void DrawShipThreats(Simulation fight)
    {
        // The storm goes first, so fires and cutlass lanes draw over its wash.
        DrawStorm(fight);

        // the war cultists' ground: burning powder and their swept cutlass lane
        DrawPowderFires(fight.BurningDeck);
        DrawCutlassLanes(fight.Cutlass);
    }

    void DrawPowderFires(List<BlackFire> fires)
    {
        foreach (var fire in fires) BurningPowder(fire);
    }

    void DrawCutlassLanes(List<CutlassRush> rushes)
    {
        foreach (var rush in rushes) CutlassLane(rush);
    }

    // ---- the war cultists' hand-work ------------------------------------
    void BurningPowder(BlackFire fire)
    {
        // fades over its last half-second
        float fade = (float)Math.Min(1, (2.9 - fire.Age) / 0.5);
        Circle(fire.Pos, fire.Radius, Canvas.WithOpacity(new Color(55, 22, 63), .85f * fade));
        Circle(fire.Pos, fire.Radius, Canvas.WithOpacity(SoulViolet, fade), 2);

        // flames licking up
        var licked = Canvas.WithOpacity(SoulViolet, .7f * fade);
        for (int node = 0; node < 9; node++)
        {
            // Steps of 2.4 radians keep the nine flames from lining up. Their distance runs from
            // .25 to .67 of the radius.
            var at = fire.Pos + Vec.Direction(node * 2.4) * (fire.Radius * (.25 + .07 * (node % 7)));
            // Each flame sways sideways by up to 3 and has a length between 4 and 12, out of phase
            // with its neighbours.
            var rise = new Vec(Math.Sin(Time * 5 + node) * 3, -8 - 4 * Math.Sin(Time * 4 + node));
            Line(at, at + rise, licked, 2);
        }
    }

    static float CutlassLaneFade(CutlassRush rush)
    {
        // the colour holds through the windup, and only then dies back
        if (rush.Age >= rush.Delay)
            return (float)Math.Clamp(1 - (rush.Age - rush.Delay - .55) / FloatBreath, 0, 1);
        return 1;
    }

    void CutlassLane(CutlassRush rush)
    {
        var along = rush.To - rush.From;
        var axis = along.Normalized;
        // The ±27 offset puts the edges on the borders of the 54-wide band.
        var across = new Vec(-axis.Y, axis.X) * 27;
        float fade = CutlassLaneFade(rush);

        // the telegraph: a band of amber ground with edges and chevrons marching down it. The
        // `Bg`-coloured shadow stroke under each edge is the same anti-wash move as the shelter's
        // mint edges — a lane can cross a band, so its own edges carry their own borders.
        Line(rush.From, rush.To, Canvas.WithOpacity(CutlassAmber, (rush.Active ? .27f : .12f) * fade), 54 * Zoom);
        LaneEdge(rush.From - across, rush.To - across, fade);
        LaneEdge(rush.From + across, rush.To + across, fade);

        // first chevron a little way down the lane rather than at the origin
        for (double spur = ShotsReach; spur < along.Length; spur += 85)
            DrawChevron(rush.From + axis * spur, axis, across * TentacleRise);

        Circle(rush.From, 39, CutlassAmber, 2);
        // The arc begins at -π/2 and sweeps toward a full turn as Age nears Delay. It is drawn
        // only during the windup.
        if (rush.Delay > rush.Age)
        {
            double start = -Math.PI / 2;
            canvas.Arc(World(rush.From), (float)(43 * Zoom), start, start + 2 * Math.PI * rush.Age / rush.Delay, CutlassAmber, 3);
        }
    }

    void LaneEdge(Vec from, Vec to, float fade)
    {
        // The wider Bg stroke underneath keeps the amber edge readable over another coloured band.
        Line(from, to, Canvas.WithOpacity(Canvas.Bg, fade), 4);
        Line(from, to, Canvas.WithOpacity(CutlassAmber, fade), 2);
    }

    void DrawChevron(Vec tip, Vec along, Vec spread)
    {
        var back = tip - along * 13;
        Line(back + spread, tip, CutlassAmber, 2);
        Line(back - spread, tip, CutlassAmber, 2);
    }

    // ---- the ship's own hazards -----------------------------------------
    // Which wall, if any, runs along a footprint's flank.
    static ShelterSide SideOfShelter(ShelterLightning strike, DeckArea zone)
    {
        // Exact comparisons hold because ChargedZones builds each zone from this same strike's
        // fields. The zone ending at SafeMin maps to Below, and the one starting at SafeMax to
        // Above.
        if (zone.Bottom == strike.SafeMin && zone.Top < strike.SafeMin) return ShelterSide.Below;
        if (zone.Top == strike.SafeMax && zone.Bottom > strike.SafeMax) return ShelterSide.Above;
        if (strike.SafeX.HasValue && zone.Right == strike.SafeLeft) return ShelterSide.Right;
        if (strike.SafeX.HasValue && zone.Left == strike.SafeRight) return ShelterSide.Left;
        return ShelterSide.None;
    }

    // `into` must hold four areas.
    static int ChargedZones(ShelterLightning strike, Span<DeckArea> into)
    {
        // Zones 0 and 1 are full-width bands on either side of the safe strip. Zones 2 and 3, the
        // flanks, exist only when SafeX is set.
        into[0] = new DeckArea(-520, 520, -520, strike.SafeMin);
        into[1] = new DeckArea(-520, 520, strike.SafeMax, 520);
        if (!strike.SafeX.HasValue) return 2;

        into[2] = new DeckArea(-520, strike.SafeLeft, strike.SafeMin, strike.SafeMax);
        into[3] = new DeckArea(strike.SafeRight, 520, strike.SafeMin, strike.SafeMax);
        return 4;
    }

    float ChargedTint(ShelterLightning strike, float charge)
    {
        // An active strike uses a fixed tint, lower under ReducedFlash. During the windup the tint
        // rises from .07 to .17 with charge.
        if (strike.Active) return ReducedFlash ? .18f : .29f;
        return .07f + .1f * charge;
    }

    void DrawStorm(Simulation fight)
    {
        if (ShelterLights)
        {
            DrawLitStorm(fight);
            return;
        }

        // Allocating once outside the loop keeps stack use flat however many strikes there are.
        Span<DeckArea> zones = stackalloc DeckArea[4];
        Span<Vec> shelter = stackalloc Vec[4];             // reused for each warning's gap lines
        foreach (var strike in fight.Lightning)
        {
            int span = ChargedZones(strike, zones);
            var wash = Canvas.WithOpacity(StormBlue, ChargedTint(strike, (float)StrikeCharge(strike)));
            var bar = Canvas.WithOpacity(StormBlue, .7f);

            for (int piece = 0; piece < span; piece++)
            {
                var zone = zones[piece];
                DeckPanel(zone.Middle, zone.Width / 2, zone.Height / 2, wash, bar);
                // Only the two full-width bands get hatching.
                if (piece < 2) HatchBand(zone);
            }

            bool fired = strike.Delay <= strike.Age;
            for (int piece = 0; fired && piece < span; piece++)
                DrawStrike(strike, zones[piece], piece);

            // The mint shelter goes last, so it sits above every wash, hatch and bolt of this
            // strike.
            ShelterCorners(strike, shelter);
            SafeGap(shelter, 1);
            DrawMintShelter(strike, shelter);
        }
    }

    static void ShelterCorners(ShelterLightning strike, Span<Vec> into)
    {
        double left = strike.SafeLeft;
        double right = strike.SafeRight;
        into[0] = new Vec(left, strike.SafeMin);
        into[1] = new Vec(right, strike.SafeMin);
        into[2] = new Vec(right, strike.SafeMax);
        into[3] = new Vec(left, strike.SafeMax);
    }

    // diagonal hatching across a charged band
    void HatchBand(DeckArea band)
    {
        var line = Canvas.WithOpacity(StormBlue, .35f);
        // Hatch strokes reach at most 60 below the band's top and stay 8 inside its far edge. A
        // 50-tall band ends at Bottom - 8.
        double bottom = Math.Min(band.Bottom - 8, band.Top + 60);
        for (double at = -490; at < 500; at += 100)
            Line(new Vec(at, band.Top + 8), new Vec(at + 35, bottom), line, 1);
    }

    void DrawMintShelter(ShelterLightning strike, ReadOnlySpan<Vec> corners)
    {
        bool oneWay = strike.SafeX.HasValue;
        DeckPanel(strike.ShelterCenter, (strike.SafeRight - strike.SafeLeft) / 2, strike.HalfSafe,
                  Canvas.WithOpacity(ShelterMint, .2f), ShelterMint);
        // The long edges are always drawn; the side edges only when the shelter is boxed in by
        // SafeX.
        MintEdge(corners[0], corners[1]);
        MintEdge(corners[3], corners[2]);
        if (oneWay)
        {
            MintEdge(corners[0], corners[3]);
            MintEdge(corners[1], corners[2]);
        }

        // a shield every 90 units in a boxed shelter, every 220 along an open band
        double pitch = oneWay ? 90.0 : 220;
        // Shields start AimAbove in from the left end and stop 25 short of the right end.
        for (double along = strike.SafeLeft + AimAbove; along < strike.SafeRight - 25; along += pitch)
            ShelterShield(new Vec(along, strike.SafeY));
    }

    void MintEdge(Vec end, Vec otherEnd)
    {
        Line(end, otherEnd, Canvas.Bg, 6);
        Line(end, otherEnd, ShelterMint, 3);
    }

    void ShelterShield(Vec at)
    {
        // a heater shield for the safe ground, with a check mark inside it
        canvas.Polygon([World(at + new Vec(-12, -12)), World(at + new Vec(12, -12)), World(at + new Vec(10, 6)), World(at + new Vec(0, 15)), World(at + new Vec(-10, 6))], Canvas.WithOpacity(ShelterMint, .65f), 2);

        // kinked, not straight: the corner is what separates a tick from a bare line on the floor
        var mark = at + new Vec(-1, 5);
        Line(at + new Vec(-5, 0), mark, ShelterMint, 2);
        Line(mark, at + new Vec(7, -5), ShelterMint, 2);
    }

    void DrawStrike(ShelterLightning strike, DeckArea zone, int seed)
    {
        // The column is inset 13 on every side, so anything under 26 would have no area left.
        if (zone.Width < 26 || zone.Height < 26) return;

        var column = new DeckArea(zone.Left + 13, zone.Right - 13,
                                  zone.Top + 13, zone.Bottom - 13);
        // Life holds at 1 while Active, then fades over BurstFrom starting HoldDuration after
        // Delay.
        float life = strike.Active
            ? 1
            : (float)Math.Clamp(1 - (strike.Age - strike.Delay - strike.HoldDuration) / BurstFrom, 0, 1);
        if (life <= 0) return;

        var side = SideOfShelter(strike, zone);
        // The zigzag changes 9 times a second. ReducedFlash holds it still.
        double flicker = ReducedFlash ? 0 : Math.Floor((strike.Age - strike.Delay) * 9);

        // one bolt per 170 units of strip height, and at least one
        int columns = Math.Max(1, (int)(column.Height / 170));
        // the bolt along the shelter's wall stays full-strength; -1 keeps every bolt full-strength
        int guyed = side switch
        {
            ShelterSide.Above => 0,
            ShelterSide.Below => columns - 1,
            _ => -1,
        };
        // Bolts in the side zones of a boxed shelter are drawn at .75.
        float brightened = side is ShelterSide.Left or ShelterSide.Right ? .75f : 1;
        for (int piece = 0; piece < columns; piece++)
            DrawBolt(column, piece, columns, seed, flicker, life, guyed < 0 || piece == guyed ? brightened : .45f);
    }

    // hash noise in [-1, 1) for a bolt's zigzag
    static double BoltNoise(double at, int seed)
        => Measures.Mod(Math.Sin(at * 127.1 + seed * 311.7) * 43758.5453, 1) * 2 - 1;
}
