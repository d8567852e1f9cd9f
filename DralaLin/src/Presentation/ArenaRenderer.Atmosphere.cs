namespace DralaLin.Presentation;

using Core;
using Microsoft.Xna.Framework;
using Presentation.Art;
using Presentation.Visuals;

public sealed partial class ArenaRenderer
{
    private void DrawShotForm(string form, int frame, Vector2 at, float scale, float angle,
        Color color, bool core = false)
    {
        var entry = ShotArt.Get(form);
        // C# remainder keeps the sign of the dividend, so the second modulo wraps negative frames
        // too: with 4 frames, -1 becomes 3.
        frame = ((frame % entry.Frames) + entry.Frames) % entry.Frames;
        canvas.Image(entry.Keys[frame], at, scale, angle, color);
        if (core)
        {
            // The core is white, scaled by the shot's alpha so it fades with the shot.
            canvas.Image(entry.CoreKeys[frame], at, scale, angle,
                Color.White * (color.A / 255f));
        }
    }

    private Vector2 Heading(Bullet b)
    {
        // Below a speed of 0.001 the velocity can't be normalized, so the shot falls back to
        // facing +X.
        if (b.Velocity.LengthSquared < 1e-6)
        {
            return Vector2.UnitX;
        }

        // Turned by the view rotation, so the heading is on screen and not in the world.
        var ahead = b.Velocity.Normalized.Rotate(Rotation);
        return new Vector2((float)ahead.X, (float)ahead.Y);
    }

    private static float ShotTurn(Bullet b, ShotForm form, Vector2 ahead) =>
        form switch
        {
            ShotForm.Shard => (float)(b.Age * 5 + b.Serial * 0.7),
            ShotForm.Dart => MathF.Atan2(ahead.Y, ahead.X),
            _ => 0f,
        };

    private static string SkyTile(SkyKind sky) => sky switch
    {
        SkyKind.Dusk => "sky/dusk",
        SkyKind.Day => "sky/day",
        _ => "sky/storm",
    };

    private static string ShipPainting(SkyKind sky) => sky switch
    {
        SkyKind.Dusk => "ship/dusk",
        SkyKind.Day => "ship/day",
        _ => "ship/ghost",
    };

    private static string WingSet(SkyKind sky) => sky switch
    {
        SkyKind.Dusk => "dusk",
        SkyKind.Day => "day",
        _ => "ghost",
    };

    private static Color LiftLight(SkyKind sky) => sky switch
    {
        SkyKind.Dusk => new Color(168, 192, 255),
        SkyKind.Storm => SoulFlame,
        _ => new Color(138, 240, 240),
    };

    private void DrawSky(Simulation s, SkyKind sky)
    {
        // The sky scrolls with the camera at a slower rate and drifts on its own clock.
        // Where the scenery is held still, the clouds and gulls stand still as well.
        var moving = Budget.MovingScenery ? AmbientScale : 0;
        // The storm drifts at 70 units a second and the others at 42. With moving at 0 the drift
        // stops.
        var flow = Time * (sky == SkyKind.Storm ? 70 : 42) * moving;
        var below = Camera * 0.45;
        // Wrapped into one 768 tile, the same size that is passed to DrawTiles. seaShift below
        // keeps the unwrapped value.
        var shift = new Vec(
            Measures.Mod(below.X + (Math.Sin(Time * 0.13) * 30 * moving), 768),
            Measures.Mod(below.Y + flow, 768));
        seaShift = new Vec(below.X + (Math.Sin(Time * 0.13) * 30 * moving), below.Y + flow);

        var lit = sky == SkyKind.Day ? new Color(214, 220, 232) : Color.White;
        DrawTiles(SkyTile(sky), 768, shift, Nightfall(s, lit, 0.5f));

        // The aurora hangs over the dusk sky only, and holds still under menus.
        if (sky == SkyKind.Dusk && Budget.MovingScenery)
        {
            Additive(() => DrawAurora(AuroraByNight(s)));
        }

        DrawCloudPuffs(sky, flow, below, Nightfall(s, Color.White, 0.5f));
        ShowOf<IArena>(s).Sky(this, s);

        // Day gulls need moving scenery. Storm wraiths always draw. The dusk helpers do their own
        // checks.
        switch (sky)
        {
            case SkyKind.Storm:
                DrawWraiths(s);
                break;
            case SkyKind.Day when Budget.MovingScenery:
                DrawSkyGulls();
                break;
            case SkyKind.Dusk:
                DrawDuelHorizon(s);
                DrawRivalShip(s);
                break;
        }

        DrawShipBody(s, sky, below);
        DrawPropellers(s, sky);
    }

    private void DrawShipBody(Simulation s, SkyKind sky, Vec below)
    {
        var key = ShipPainting(sky);
        var scale = (float)(ShipWidth / canvas.Texture(key).Width * Zoom);
        // The ship casts a shadow: wings and hull drawn first, offset and darkened, the
        // offset moving with the sky beneath; then the lit wings and hull over it.
        var castShift = new Vec(90, 140) + (below * 0.15);
        var castOn = Canvas.WithOpacity(new Color(8, 6, 20),
            sky == SkyKind.Day ? 0.28f : 0.4f);
        // The shadow must be drawn first so the lit wings and hull cover it.
        DrawWings(sky, castShift, castOn, asShadow: true);
        canvas.Image(key, World(ShipCentre + castShift), scale, (float)Rotation, castOn);

        DrawWings(sky, default(Vec), Nightfall(s, Color.White, 0.56f), asShadow: false);
        canvas.Image(key, World(ShipCentre), scale, (float)Rotation, Nightfall(s, Color.White, 0.56f));
    }

    private void DrawPropellers(Simulation s, SkyKind sky)
    {
        var storm = sky == SkyKind.Storm;
        var key = storm ? "prop/1" : "prop/0";
        var scale = (float)(150.0 / canvas.Texture(key).Width * Zoom);
        var tint = Nightfall(s, Color.White, 0.56f);
        foreach (var hub in PropellerHubs)
        {
            // Storm propellers swing back and forth unevenly. The others spin at 19 radians a
            // second, in a direction set by the hub's side. A hub at X = 0 gets sign 0 and stays
            // still.
            var angle = storm
                ? Time * 3 + (Math.Sin(Time * 1.7 + hub.X) * 1.4)
                : Time * 19 * Math.Sign(hub.X);
            canvas.Image(key, World(hub), scale, (float)(angle + Rotation),
                storm ? Color.White : tint * 0.75f);
            if (!storm)
            {
                // A fainter copy half a radian further round gives the blades a blurred look.
                canvas.Image(key, World(hub), scale,
                    (float)(angle + 0.5 + Rotation), tint * 0.35f);
            }
        }
    }

    private void DrawWings(SkyKind sky, Vec shift, Color tint, bool asShadow)
    {
        var set = WingSet(sky);
        var period = sky == SkyKind.Storm ? 2.3 : sky == SkyKind.Dusk ? 1.9 : 1.6;
        foreach (var side in Sides)
        {
            var starboard = side >= 0 ? 1 : 0;
            var wingKey = "wing/" + set + (side < 0 ? "/port" : "/starboard");
            // A wing set without a texture for this side is skipped.
            if (!canvas.Has(wingKey))
            {
                continue;
            }
            var phase = Time * Math.Tau / period;
            if (sky == SkyKind.Storm)
            {
                // The storm wings beat out of step, with a slow flutter riding on top.
                phase += starboard * 1.3 + (Math.Sin((Time * 0.9) + starboard) * 0.6);
            }
            var wave = Math.Cos(phase);
            // The wing narrows as it bows.
            var span = 0.8 + (0.2 * wave);
            if (sky == SkyKind.Storm)
            {
                // The storm twitch narrows the wing by at most 0.06, and only while its sine is
                // positive.
                span -= 0.06 * Math.Max(0, Math.Sin((Time * 5.3) + (starboard * 2)));
            }
            // The bank swings 0.05 radians either way about a 0.02 tilt, mirrored by side.
            var bank = side * ((0.05 * Math.Sin(phase)) + 0.02);
            // The shadow keeps its flat tint. A lit wing shades from grey at wave 1 to white at
            // wave -1.
            var tile = asShadow ? tint : Multiply(
                Color.Lerp(new Color(200, 196, 210), Color.White, (float)((0.5 - (0.5 * wave)))), tint);
            canvas.Image(wingKey,
                World(new Vec(side * 600, -40) + shift),
                (float)(2 * Zoom), (float)(Rotation + bank),
                tile, new Vector2(side < 0 ? 300 : 20, 255), new Vector2((float)span, 1));
        }
    }

    /// <summary>
    /// The sky's cloud layer: puffs scattered over the sky, drifting with it and with the
    /// camera at their own rate. The storm set is dark, the dusk set warm.
    /// </summary>
    private void DrawCloudPuffs(SkyKind sky, double flow, Vec below, Color shade)
    {
        // The first layer to be shed when the drawing budget runs short.
        var puffs = Budget.Shed(16);
        var dusk = sky == SkyKind.Dusk;
        var night = sky == SkyKind.Storm;
        var tint = Multiply(
            night ? new Color(38, 32, 52) : dusk ? new Color(255, 190, 170) : Color.White, shade);
        var opacity = sky == SkyKind.Day ? 0.32 : 0.45;
        for (var i = 0; i < puffs; i++)
        {
            var drown = Scatter.Fraction(i, 301);
            var rise = Scatter.Fraction(i, 302);
            var grow = Scatter.Fraction(i, 303);
            // X spreads over -1800 to 1800. Y wraps over the same span, moving 1.6 times the sky
            // flow: rise 0.5 and flow 1000 give Mod(3400, 3600) - 1800 = 1600.
            var spot = new Vec((drown - 0.5) * 3600, Measures.Mod((rise * 3600) + (flow * 1.6), 3600) - 1800);
            spot += below * 0.5; // half the sea's rate, so the cloud layer parallaxes
            // The scale runs from 2.7 to 6 times the zoom.
            var scale = (float)((0.9 + (grow * 1.1)) * 3 * Zoom);
            canvas.Image("cloud/" + (i % 3), World(spot), scale, (float)Rotation,
                Canvas.WithOpacity(tint, (float)(opacity + (0.25 * Scatter.Fraction(i, 304)))));
        }
    }

    /// <summary>The aurora over the dusk sky: drifting green and violet curtains.</summary>
    private void DrawAurora(double bright)
    {
        for (var band = 0; band < 3; band++)
        {
            var colour = band == 1 ? new Color(120, 255, 200) : new Color(150, 120, 255);
            for (var n = 0; n < 64; n++)
            {
                var x = -1900 + (n * 60.0);
                // The bands sit at y = -200, 320 and 840, each waving 160 units either way.
                var y = -200 + (band * 520) + (Math.Sin((x * 0.002) + (Time * 0.4) + band) * 160);
                // Opacity runs from 0.04 to 0.16, times bright.
                var a = (float)((0.1 + (0.06 * Math.Sin((x * 0.01) + (Time * 1.3) + (band * 2)))) * bright);
                canvas.Glow(World(new Vec(x, y)), (float)(120 * Zoom), Canvas.WithOpacity(colour, a));
            }
        }
    }

    /// <summary>
    /// The rival's galleon, drifting slowly across the far sky. In a duel it fires
    /// broadsides, faster as the duel heats up.
    /// </summary>
    private void DrawRivalShip(Simulation s)
    {
        var galleon = canvas.Texture("sky/galleon");
        // The galleon crosses from -2100 to 2100 every 300 seconds, so its X runs from 240 to
        // 2760.
        var crossing = Measures.Mod(Time * 14, 4200) - 2100;
        var spot = new Vec(crossing * 0.6 + 1500, -900 + Math.Sin(Time * 0.3) * 20);
        canvas.Image("sky/galleon", World(spot), (float)(3.2 * Zoom),
            (float)Rotation, Color.White * 0.8f);

        if (s.Encounter.Key != "duel" || !Budget.MovingScenery)
        {
            return;
        }

        var until = 3.4 - (1.9 * DuelHeat(s));
        // The ship fires once every 3.4 seconds at heat 0 and every 1.5 at heat 1. Only the first
        // 0.7 seconds of each interval draw anything.
        var since = Measures.Mod(Time, until);
        if (since > 0.7)
        {
            return;
        }

        Additive(() => RivalBroadside(spot, galleon.Width, galleon.Height, since));
    }

    private void RivalBroadside(Vec hull, int width, int height, double since)
    {
        foreach (var cannon in new[] { -2, -1, 0, 1, 2 })
        {
            // The ports fire in turn, from one end of the hull to the other.
            var lag = since - ((cannon + 2) * 0.09);
            if (lag < 0 || lag > 0.3)
            {
                continue;
            }
            // The flash fades from 1 to 0 over the port's 0.3 seconds.
            var fade = (float)((0.3 - lag) / 0.3);
            var gun = World(hull + new Vec(cannon * width * 0.512, height * 0.384));
            var smoke = gun;
            smoke.Y += (float)(30 * Zoom);
            canvas.Glow(gun, (float)(26 * Zoom) * (1 + fade),
                Canvas.WithOpacity(RivalFlash, 0.8f * fade));
            canvas.Glow(smoke, (float)(90 * Zoom), Canvas.WithOpacity(RivalWash, 0.18f * fade));
        }
    }

    /// <summary>
    /// Distant gulls wheeling over the day sky on elliptical loops, flapping for part of
    /// each beat and casting a faint shadow below.
    /// </summary>
    private void DrawSkyGulls()
    {
        for (var gull = 0; gull < 7; gull++)
        {
            var direction = gull % 2 == 0 ? 1.0 : -1.0;
            var angle = (Time * (0.12 + (0.02 * (gull % 3))) * direction) + (gull * 0.9);
            var rx = 1350 + (gull * 60);
            var ry = 1500 - (gull * 40);
            var spot = new Vec(Math.Cos(angle) * rx,
                Math.Sin(angle) * ry + (Math.Sin(Time * 0.5 + gull) * 80));
            // This is the ellipse's tangent, flipped by direction so it points the way the gull
            // flies.
            var ahead = new Vec(-Math.Sin(angle) * rx, Math.Cos(angle) * ry) * direction;
            var heading = ahead.Rotate(Rotation).Normalized;
            var along = new Vector2((float)heading.X, (float)heading.Y);
            var sideways = new Vector2(-along.Y, along.X);

            var wing = (float)(16 * Zoom);
            // A gull flaps only in the first 45% of each cycle of about 0.77 seconds, with two
            // full beats, and glides for the rest.
            var flap = (Measures.Mod((Time * 1.3) + (gull * 0.37), 1) is var cycle
                && cycle < 0.45)
                ? (float)(5 * Zoom) * (float)Math.Sin(cycle / 0.45 * Math.Tau * 2)
                : 0f;
            var p = World(spot);
            var tip = World(spot + new Vec(70, 90));
            var shadow = Canvas.WithOpacity(new Color(20, 30, 60), 0.25f);
            canvas.Line(tip - (sideways * wing) - (along * 4), tip, shadow, 2);
            canvas.Line(tip, tip + (sideways * wing) - (along * 4), shadow, 2);
            // The stroke is never thinner than 1 pixel.
            var thick = (float)Math.Max(1, 2 * Zoom);
            canvas.Line(p - (sideways * wing) - (along * (4 + flap)), p, new Color(250, 250, 246), thick);
            canvas.Line(p, p + (sideways * wing) - (along * (4 + flap)), new Color(250, 250, 246), thick);
            canvas.Rect(new Rectangle((int)p.X - 1, (int)p.Y - 1, 2, 2), new Color(60, 60, 70));
        }
    }

    /// <summary>The duel's heat (0..1), so its sky can warm as the players' own phases climb.</summary>
    private static double DuelHeat(Simulation s)
    {
        if (s.Encounter.Key != "duel")
        {
            return 0.3;
        }

        var total = s.PhaseIndex + s.PhaseProgress;
        // Example: phase 1, progress 0.5, three phases gives 0.5. The Max keeps an encounter with
        // no phases from dividing by zero.
        return Math.Clamp(total / Math.Max(s.Encounter.Phases.Length, 1), 0, 1);
    }

    /// <summary>
    /// The duel's far sky: distant lightning now and then, more often as the duel heats
    /// up, and in the final phase a low red underglow over the whole view.
    /// </summary>
    private void DrawDuelHorizon(Simulation s)
    {
        if (s.Encounter.Key != "duel" || !Budget.MovingScenery)
        {
            return;
        }

        var heat = DuelHeat(s);
        // A slot is 4.2 seconds long at heat 0 and 1.8 at heat 1. A slot flashes with a chance of
        // 0.35 to 0.85, and only during its first 16%.
        var cadence = Time / (4.2 - (2.4 * heat));
        var flash = (int)cadence;
        var inFlash = cadence - flash;
        if (Scatter.Fraction(flash, 91) < 0.35 + (0.5 * heat) && inFlash < 0.16)
        {
            var bright = (float)(1 - (inFlash / 0.16)) * (ReducedFlash ? 0.4f : 1);
            var where = new Vec((Scatter.Fraction(flash, 92) - 0.5) * 3600,
                (Scatter.Fraction(flash, 93) - 0.5) * 2600) + (Camera * 0.3);
            Additive(() => DrawFarBolt(where, flash, bright));
        }

        // The red underglow is drawn only in the last phase.
        if (s.PhaseIndex + 1 < s.Encounter.Phases.Length)
        {
            return;
        }

        // Opacity swings between 0.1 and 0.15.
        var ember = 0.125f + (0.025f * (float)Math.Sin(Time * 1.6));
        Additive(() => canvas.Rect(WholeView, Canvas.WithOpacity(new Color(120, 30, 20), ember)));
    }

    private void DrawFarBolt(Vec where, int flash, float bright)
    {
        canvas.Glow(World(where), (float)(700 * Zoom), Canvas.WithOpacity(new Color(190, 160, 255), 0.22f * bright));
        var top = World(where);
        for (var n = 6; n > 0; n--)
        {
            // The seed runs over flash*7 to flash*7+5, so the bolt's six jogs belong to its flash
            // and don't change during it. Each segment drops 70 units and jogs up to 30 units
            // either way.
            var bottom = top + new Vector2(
                (float)((Scatter.Fraction((flash * 7) + 6 - n, 94) - 0.5) * 60 * Zoom),
                (float)(70 * Zoom));
            canvas.Line(top, bottom, Canvas.WithOpacity(new Color(235, 225, 255), 0.7f * bright),
                (float)Math.Max(1, 2 * Zoom));
            top = bottom;
        }
    }

    /// <summary>
    /// The storm's parallax layer: wraiths circling the sky on their own elliptical paths,
    /// each turned along its way, then the storm's lightning over them.
    /// </summary>
    private void DrawWraiths(Simulation s)
    {
        foreach (var (radiusX, radiusY, speed, offset) in WraithPaths)
        {
            var angle = (Time * speed) + offset;
            var spot = new Vec(Math.Cos(angle) * radiusX, Math.Sin(angle) * radiusY);
            // Multiplying by the sign of speed flips the tangent, so a wraith circling backwards
            // still faces the way it travels.
            var ahead = new Vec(-Math.Sin(angle) * radiusX, Math.Cos(angle) * radiusY) * (double)Math.Sign(speed);
            var turn = (float)(Math.Atan2(ahead.Y, ahead.X) + Rotation);
            var key = "wraith/" + ((int)((Time * 3) + (offset * 2)) % 4);
            canvas.Image(key, World(spot), (float)(2.6 * Zoom), turn,
                Canvas.WithOpacity(Color.White, 0.75f));
            if (canvas.Has(key + "#glow"))
            {
                Additive(() => canvas.Image(key + "#glow", World(spot), (float)(2.6 * Zoom), turn,
                    Color.White * 0.7f));
            }
        }

        StormFlash(s);
    }

    /// <summary>Lightning over the storm: a violet wash across the whole view, unless flashes are reduced.</summary>
    private void StormFlash(Simulation s)
    {
        if (ReducedFlash)
        {
            return;
        }

        var live = StrikeLight(s);
        if (live > 0)
        {
            canvas.Rect(WholeView,
                Canvas.WithOpacity(new Color(170, 130, 255), 0.18f * live));
        }
    }

    /// <summary>The storm light's brightness (0..1) right now: the simulation's own strikes, or on a menu its own idle flashes.</summary>
    private float StrikeLight(Simulation s)
    {
        var bright = 0f;
        foreach (var strike in s.Lightning)
        {
            // A strike counts only after its delay and lights for 0.12 seconds, fading linearly
            // from full.
            var since = strike.Age - strike.Delay;
            if (since >= 0 && since < 0.12)
            {
                bright = Math.Max(bright, 1 - (float)(since / 0.12));
            }
        }

        // On a menu the storm keeps flashing on its own clock.
        if (drawingMenuScenery)
        {
            const double Cycle = 3.3;
            var due = Time / Cycle;
            var strikeAt = (int)due;
            // The menu strike replaces the simulation's brightness rather than taking the larger
            // of the two.
            if (Scatter.Fraction(strikeAt, 77) > 0.45 && due - strikeAt < 0.12)
            {
                bright = (float)(1 - ((due - strikeAt) / 0.12));
            }
        }

        return bright;
    }

    private static Color Multiply(Color a, Color b)
    {
        // Multiplying by white leaves a unchanged, so it is returned as it is. Only b's colour is
        // used, never its alpha.
        if (b == Color.White)
        {
            return a;
        }

        // The channels are integers: 200 * 128 / 255 gives 100.
        return new Color(a.R * b.R / 255, a.G * b.G / 255, a.B * b.B / 255, a.A);
    }

    private void DrawSkyshipDressing(Simulation s, SkyKind sky)
    {
        GlowCrystals(sky);
        ShowOf<IArena>(s).Guns(this, s);
    }

    /// <summary>
    /// Light over the ship's lift crystals, drawn additively and swelling on a slow beat.
    /// </summary>
    private void GlowCrystals(SkyKind sky)
    {
        if (!Budget.Glows)
        {
            return;
        }

        var light = Canvas.WithOpacity(LiftLight(sky), 0.5f);
        Additive(() =>
        {
            for (var i = 0; i < LiftCrystals.Length; i++)
            {
                var swell = Math.Sin((Time * 2.2) + LiftCrystals[i].Y);
                canvas.Glow(World(LiftCrystals[i]), (float)((67.5 + (22.5 * swell)) * Zoom), light);
            }
        });
    }

    /// <summary>
    /// A deck cannon at the muzzle point, pointing along the aim: carriage, recoiling
    /// barrel, then a muzzle flash and a fading puff of smoke after it fires.
    /// </summary>
    private void DrawCannon(Vec muzzle, Vec aim, double sinceFired, string look = "gun")
    {
        Vec Along(double along) => muzzle + aim * along;
        var scale = (float)Zoom;
        var angle = (float)(Math.Atan2(aim.Y, aim.X) + Rotation);
        // The recoil rises to 8 units at 0.16 seconds and returns to 0 at 0.32.
        var recoil = sinceFired is >= 0 and < 0.32
            ? 8 * Math.Sin(Math.PI * sinceFired / 0.32)
            : 0d;

        // Shadow first, then carriage and barrel; the flash right after firing, then smoke.
        canvas.Ellipse(World(Along(-22) + new Vec(2, 4)),
            25 * scale, 21 * scale, Canvas.WithOpacity(Color.Black, 0.3f));
        canvas.Image(look + "/carriage", World(Along(-21)), scale, angle);
        canvas.Image(look + "/barrel", World(Along(-19 - recoil)), scale, angle);
        if (sinceFired is >= 0 and < 0.07)
        {
            canvas.Image(look + "/flash", World(Along(9)), scale, angle);
        }
        else if (sinceFired is >= 0.07 and < 0.28)
        {
            canvas.Circle(World(Along(10 + (sinceFired * 22))),
                (float)((4 + (sinceFired * 10)) * Zoom),
                Canvas.Muted * (float)(0.2 * (1 - (sinceFired / 0.28))), 0);
        }
    }

    private static double SinceCannonFired(Simulation s, Vec gun) =>
        s.CannonFiredAt.TryGetValue(gun, out var when) ? s.Elapsed - when : 100;

    private void DrawRailCannons(Simulation s, int side, string look = "gun")
    {
        // Side -1 aims along +X and side 1 along -X.
        var aim = new Vec(-side, 0); // out over that side
        for (var i = 0; i < 7; i++)
        {
            var gun = DeckGuns.Position(side, i);
            DrawCannon(gun, aim, SinceCannonFired(s, gun), look);
        }
    }

    /// <summary>Every rail gun on both sides of the ship.</summary>
    private void DrawJackGuns(Simulation s)
    {
        DrawRailCannons(s, -1);
        DrawRailCannons(s, 1);
    }

    private Rectangle WholeView =>
        new(0, 0, (int)Math.Ceiling(ViewWidth), (int)Math.Ceiling(ViewHeight));

    private Vec Unworld(Vector2 screen)
    {
        // The floor keeps a zero zoom from dividing by zero.
        var zoom = Math.Max(Zoom, 1e-6);
        var offset = new Vec((screen.X - ViewCenter.X) / zoom, (screen.Y - ViewCenter.Y) / zoom);
        return Camera + offset.Rotate(-Rotation);
    }

    /// <summary>
    /// All four corners are needed because a rotated view's bounding box can't be found from two of
    /// them.
    /// </summary>
    private (Vec Min, Vec Max) VisibleWorld()
    {
        var topLeft = Unworld(new Vector2(0, 0));
        var topRight = Unworld(new Vector2(ViewWidth, 0));
        var bottomLeft = Unworld(new Vector2(0, ViewHeight));
        var bottomRight = Unworld(new Vector2(ViewWidth, ViewHeight));
        var minX = Math.Min(Math.Min(topLeft.X, topRight.X), Math.Min(bottomLeft.X, bottomRight.X));
        var maxX = Math.Max(Math.Max(topLeft.X, topRight.X), Math.Max(bottomLeft.X, bottomRight.X));
        var minY = Math.Min(Math.Min(topLeft.Y, topRight.Y), Math.Min(bottomLeft.Y, bottomRight.Y));
        var maxY = Math.Max(Math.Max(topLeft.Y, topRight.Y), Math.Max(bottomLeft.Y, bottomRight.Y));
        return (new Vec(minX, minY), new Vec(maxX, maxY));
    }

    private void FillWorld(ReadOnlySpan<Vec> corners, Color color)
    {
        // Up to 128 points go on the stack. Larger polygons use the heap so the stack stays
        // bounded.
        Span<Vector2> points = corners.Length > 128
            ? new Vector2[corners.Length]
            : stackalloc Vector2[corners.Length];
        var n = 0;
        foreach (var corner in corners)
        {
            points[n++] = World(corner);
        }

        canvas.FillPolygon(points, color);
    }

    private static Vec[] CirclePoints(Vec centre, double radius, int count = 48)
    {
        var points = new Vec[count];
        CirclePoints(points, centre, radius);
        return points;
    }

    private static void CirclePoints(Span<Vec> into, Vec centre, double radius)
    {
        for (var i = 0; i < into.Length; i++)
        {
            // Points are evenly spaced. An empty span stays empty.
            into[i] = centre + (Vec.Direction(Math.Tau * i / into.Length) * radius);
        }
    }

    private void Additive(Action draw) => canvas.Within(drawTransform, true, false, draw);

    private void InPixels(Action draw) => canvas.Within(drawTransform, false, true, draw);
}
