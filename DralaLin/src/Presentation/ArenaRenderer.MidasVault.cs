/*
 * Draws the vault arena's upright scenery, its backdrop swaps and Midas's own boss visuals, plus
 * deck life on the skyship, pointers for royal decrees and the gilding of Midas at his death. Most
 * features are gated on `anim.On` flags, which are read every time they are used. When the vault
 * is upright, props, braziers and servants are merged into one list keyed by screen Y, so nearer
 * pieces overdraw farther ones. When the camera is turned, pieces that overlap the central court
 * are faded. The death visuals are driven off the death clock through `Gilded`, which sets the
 * gold rows drawn, the sparkle and the coin throws.
 */
using System.Diagnostics.CodeAnalysis;
using DralaLin.Core;
using DralaLin.Presentation.Art;
using DralaLin.Presentation.Visuals;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace DralaLin.Presentation;

/// <summary>
/// Draws a fight.
/// </summary>
public sealed partial class ArenaRenderer
{
    /// <summary>
    /// Builds the fixed layout of upright props. Only columns get a banner index, counted up from 0
    /// so each column shows a different banner. Every other prop gets -1, which makes
    /// `DrawStanding` skip the banner.
    /// </summary>
    private static Standing[] StandingInTheVault()
    {
        var standing = new List<Standing>();
        int banner = 0;
        // Columns down both walls, each carrying its own banner.
        foreach (int y in new[] { -600, -300, 0, 300, 600 })
            foreach (int side in Sides)
                standing.Add(new Standing("vault/stand/column", new Vec(side * 740, y), banner++, false));
        // The third tuple value picks the courtier's pose sprite.
        foreach (var (x, y, pose) in new[] { (-650, -150, 0), (650, -160, 1), (-650, 150, 2), (650, 160, 0) })
            standing.Add(new Standing("vault/stand/courtier/" + pose, new Vec(x, y), -1, false));
        foreach (var (x, y) in new[] { (-660, -722), (300, -726), (-300, 772), (660, 768) })
            standing.Add(new Standing("vault/stand/chest", new Vec(x, y), -1, false));
        foreach (var (x, y) in new[] { (-200, -728), (560, -724), (100, 776), (-620, 776) })
            standing.Add(new Standing("vault/stand/bars", new Vec(x, y), -1, false));
        int goblet = 0;
        // `goblet++ % 2` alternates the two goblet sprites in list order: the first, third, fifth
        // and seventh use variant 0.
        foreach (var (x, y) in new[] { (-420, -724), (120, -730), (440, -726), (-460, 776), (380, 770), (-670, -450), (670, 450) })
            standing.Add(new Standing($"vault/stand/goblet/{goblet++ % 2}", new Vec(x, y), -1, false));
        return standing.ToArray();
    }

    private bool VaultLife => anim.On("arena_life_vault");

    /// <summary>
    /// Only the hall sprite is remapped. For example, upright with braziers gives
    /// "set/vault/hall_bare_braziers", and lying without braziers gives "set/vault/hall". Any other
    /// sprite passes through unchanged.
    /// </summary>
    private string VaultLayer(string sprite)
    {
        return sprite == "set/vault/hall"
            ? (UprightVault ? "set/vault/hall_bare" : "set/vault/hall") + (VaultBraziers ? "_braziers" : "")
            : sprite;
    }
    /// <summary>
    /// Banners are hidden in the upright view, where `DrawStanding` draws a banner on each column
    /// instead. Firelight is hidden whenever braziers are off.
    /// </summary>
    private bool VaultLayerHidden(BackdropLayer layer)
    {
        return UprightVault && layer.Sprite == "set/vault/banners"
               || !VaultBraziers && layer.Sprite == "set/vault/firelight";
    }

    private bool SquareTiles => anim.On("midas_tiles_v2");
    /// <summary>
    /// Key table indexed [variety][frame], with 3 varieties and `ChevronsPerRing` frames each,
    /// named "gold2/{variety}/{frame}".
    /// </summary>
    private static string[][] SquareKeys()
    {
        string[][] keys = new string[3][];
        for (var time = 0; time < keys.Length; time++)
        {
            keys[time] = new string[ChevronsPerRing];
            for (var spin = 0; spin < keys[time].Length; spin++) keys[time][spin] = $"gold2/{time}/{spin}";
        }

        return keys;
    }
    private void DrawSquareTile(GoldTile gilded)
    {
        // Snaps the tile to an 80-unit grid so its variety depends on its cell. For example,
        // column 1 and row 2 give 7+22 = 29, and 29 mod 3 = 2.
        double column = Math.Round(gilded.Pos.X / 80), row = Math.Round(gilded.Pos.Y / 80);
        int variety = (int)Measures.Mod(7 * column + 11 * row, 3);
        // Before activation, frames 0–7 ramp in over the delay (Age = Delay/2 gives frame 4). Once
        // active, frames 8–13 loop at 8 per second, offset by 2 per variety. For example, 0.5 s
        // past activation with variety 1 gives (4+2) % 6 = 0, which is frame 8.
        int frame = gilded.Active
            ? 8 + (int)((gilded.Age - gilded.Delay) * 8 + variety * 2) % 6
            : Math.Clamp((int)(8 * gilded.Age / gilded.Delay), 0, 7);
        string? screen = SquareTileKeys[variety][frame];
        canvas.Image(screen, World(gilded.Pos), (float)Zoom, (float)Rotation);
    }

    private bool UprightVault => anim.On("vault_upright");

    private void DrawVaultStanding(Simulation s)
    {
        // In the lying view nothing is depth-sorted: the lying braziers are drawn first, then the
        // servants.
        if (!UprightVault) { DrawBraziersLying(); DrawVaultLife(s); return; }
        /* The whole vault in one depth order — pillars, props, braziers and servants. */
        SortStanding();
        // Sorts by screen Y and breaks ties by index, so pieces on the same row keep a fixed order
        // from frame to frame.
        standingOrder.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
        foreach ((_, int i) in standingOrder)
        {
            // The index encodes the kind of piece. Indices from 0 to `VaultStanding.Length`-1 are
            // props, higher ones are braziers, and negative ones are servants, where -1-i gives
            // the servant slot.
            if (i >= VaultStanding.Length) { DrawStanding(VaultBraziersAt[i - VaultStanding.Length]); continue; }
            if (i >= 0) { DrawStanding(VaultStanding[i]); continue; }
            // Servants use a fixed 30×60 extent for the court test and fade to 0.3 over it.
            DrawServant(s, -1 - i, OverTheCourt(Servants[-1 - i].Feet, 30, 60) ? 0.3f : 1f);
        }
    }

    private void SortStanding()
    {
        standingOrder.Clear();
        int index = 0;
        // `index` keeps counting past the props, so the first brazier gets `VaultStanding.Length`.
        foreach (Standing standing in VaultStanding) standingOrder.Add((World(standing.Foot).Y, index++));
        if (VaultBraziers)
            foreach (Standing brazier in VaultBraziersAt) standingOrder.Add((World(brazier.Foot).Y, index++));
        if (!VaultLife) return;
        // Servants count down from -1 so they never collide with prop or brazier indices.
        index = -1;
        foreach (Servant servant in Servants) standingOrder.Add((World(servant.Feet).Y, index--));
    }

    private void DrawStanding(Standing thing)
    {
        // Fire pieces are drawn from a copy that carries the brazier's current frame sprite.
        if (thing.Fire) thing = thing with { Sprite = BrazierFrame(thing) };
        SpriteArt art = canvas.Texture(thing.Sprite);
        float scale = (float)(3 * Zoom);
        // The extent is in world units (art drawn at 3×), without zoom, because `OverTheCourt`
        // applies `Zoom` itself.
        float width = art.Width * 3f, height = art.Height * 3f;
        bool smothered = OverTheCourt(thing.Foot, width, height);
        Color ink = Canvas.WithOpacity(Color.White, smothered ? 0.3f : 1f);
        Vector2 foot = World(thing.Foot);
        StandUp(thing.Sprite, foot, scale, ink);
        if (thing.Banner < 0) return;
        // Banners cycle through 4 sprites at 3.2 steps per second only when scenery moves. Adding
        // the column's banner index staggers them; for example, banner 5 at step 2 shows (2+5) % 4
        // = 3.
        int edge2 = Budget.MovingScenery ? (int)Measures.Mod(Math.Floor(Time * 3.2), 4) : 0;
        // The banner hangs `BannerDrop` above the foot, scaled with zoom, and shares the column's
        // scale and fade.
        StandUp($"vault/stand/banner/{(edge2 + thing.Banner) % 4}",
                foot - new Vector2(0, (float)(BannerDrop * Zoom)), scale, ink);
    }

    /// <summary>One of the vault's upright pieces drawn tall, its foot on the spot it stands on.</summary>
    private void StandUp(string sprite, Vector2 foot, float scale, Color ink)
    {
        SpriteArt art = canvas.Texture(sprite);
        // The anchor is the bottom centre of the art, with half-pixel offsets, so the sprite
        // stands on its foot point.
        var anchor = new Vector2(art.Width / 2 + 0.5f, art.Height - 0.5f);
        if (scale >= 1)
            InPixels(() => canvas.Image(sprite, foot, scale, 0f, ink, anchor));
        else
            canvas.Image(sprite, foot, scale, 0f, ink, anchor);
    }

    /// <summary>Whether a sprite of this size, with its foot at <paramref name="foot"/>, overlaps the
    /// court when the camera has turned — sampled at nine points over the sprite's extent.</summary>
    private bool OverTheCourt(Vec foot, double width, double height)
    {
        // With no rotation nothing is ever treated as covering the court.
        if (Rotation == 0) return false;
        Vector2 top = World(foot);
        float hw = (float)(width * Zoom / 2), h = (float)(height * Zoom);
        ReadOnlySpan<int> grid = stackalloc[] { 0, 1, 2, 3, 4, 5, 6, 7, 8 };
        foreach (int cell in grid)
        {
            // `cell % 3 - 1` gives -1, 0 or 1 half-widths across, and `cell / 3` gives 0, half or
            // full height above the foot. For example, cell 5 samples (hw, -h/2).
            Vector2 p = top + new Vector2(hw * (cell % 3 - 1), -h * (cell / 3) / 2f);
            Vec w = Unworld(p);
            // Maps the sample back to the world and counts it as on the court if it falls within
            // the square of half-side 592 centred on the origin.
            if (Math.Max(Math.Abs(w.X), Math.Abs(w.Y)) < 592) return true;
        }
        return false;
    }

    private bool JackSweeps(Simulation fight, ActorPose pose)
    {
        // Needs the flag, the pirate look and at least three sweep frames.
        if (!anim.On("jack_sweep") || pose.Look != "pirate" || canvas.FrameCount("pirate/sweep") < 3)
            return false;
        // While `bossFire` is below `BeardDamping` the current fire kind decides. Otherwise,
        // pending warnings on the boss body are weighed by how close they are to landing.
        if (bossFire < BeardDamping) return bossFireKind == "cannon";
        double cannon = 0, nettle = 0;
        foreach (WarningVolley warning in fight.Warnings.Where(warning => OnBossBody(warning, fight)))
        {
            double gathered = Gathered(warning.Delay - warning.Age, 0.55);
            if (warning.Kind == "cannon") cannon = Math.Max(cannon, gathered); else nettle = Math.Max(nettle, gathered);
        }
        // A sweep needs some cannon build-up, and ties with nettle go to the cannon.
        return cannon > 0 && cannon >= nettle;
    }
    private bool JackCuts(ActorPose pose)
    {
        return anim.On("jack_cut") && pose.Look == "pirate" && canvas.FrameCount("pirate/cut") >= 3;
    }
    private void PirateShadow(ActorPose pose)
    {
        // The shadow is 40×13 at zoom 1, and its alpha follows the pose's alpha times 0.42.
        Vector2 shade = new Vector2(40,13) * (float)Zoom;
        canvas.Ellipse(World(pose.Pos), shade.X, shade.Y,
                    new Color(20, 16, 40, (int)(255 * .42f * pose.Alpha)));
    }
    private bool SkyshipLife => anim.On("arena_life_skyship");
    private void DrawSkyshipLife(Simulation s)
    {
        if (!SkyshipLife) return;
        bool moving = Budget.MovingScenery;
        for (int i = 0; i < Posts.Length; i++)
        {
            var (sheet, facing, pos, where, step) = Posts[i];
            string key = canvas.Join(sheet, facing);
            // Frame 0 when scenery is still or the sheet has one frame. Otherwise each post steps
            // at its own rate, offset by i×1.7 so the posts don't move in unison.
            int passersFrames = canvas.FrameCount(key), frame = !moving || passersFrames <= 1 ? 0 :
                (int)Measures.Mod(Math.Floor(Time * step * AmbientScale + i * 1.7), passersFrames);
            DrawHand(key, frame, pos, where);
        }
        foreach (var walk in Gangways) DrawGangwayHand(walk, moving);
    }
    private static Color DeckShade => Canvas.WithOpacity(new(30,DashLength,10), 0.35f);
    /// <summary>One walker on the ground: a shadow under the feet, then the sprite.</summary>
    private void DrawHand(string sheet, int frame, Vec feet, string facing,
                          Color? tinted = null, float size = 1, float opacity = 1)
    {
        Vector2 shade = new Vector2(12, 4) * (float)Zoom * size;
        Vector2 at = World(feet);
        // Multiplying the colour scales every channel, alpha included, by the opacity.
        canvas.Ellipse(at, shade.X, shade.Y, opacity == 1 ? DeckShade : DeckShade * opacity);
        Sprite(sheet, frame, feet, new Vec(0,1), 0, opacity,
               size == 1 ? null : new Vector2(size), tinted, facing);
    }

    private void DrawGangwayHand(Gangway walk, bool moving)
    {
        double length = Math.Abs(walk.To - walk.From);
        // One cycle is walking the length plus a pause, and the full period is twice that: out
        // from `From` to `To`, then back.
        double loop = length / walk.Speed + GangwayPause;
        // With still scenery the walker stands at `From`, facing inward.
        if (!moving) { DrawHand(canvas.Join(walk.Who, "walk"), 0, new Vec(walk.X, walk.From), walk.X < 0 ? "right" : "left"); return; }
        double into = Measures.Mod(Time * AmbientScale + walk.Start, 2 * loop);
        bool returning = into >= loop;
        double along = returning ? into - loop : into;
        // For example, with From 0, To 100, Speed 50 and `into` = 1 on the way out, `walked` is 50
        // and y = 50. `returning` false against To > From true gives "down".
        double walked = Math.Min(along, length / walk.Speed) * walk.Speed;
        bool paused = along > length / walk.Speed;
        double y = returning ? walk.To - walked * Math.Sign(walk.To - walk.From)
                             : walk.From + walked * Math.Sign(walk.To - walk.From);
        // While paused, the walker faces right when x < 0 and left otherwise. While walking, the
        // facing flips between legs depending on the direction of travel.
        string facing = paused ? (walk.X < 0 ? "right" : "left") : (returning == walk.To > walk.From ? "up" : "down");
        // The walk frame advances every 9 units covered and cycles through 4 frames.
        int frame = paused ? 0 : (int)Measures.Mod(Math.Floor(walked / 9), 4);
        DrawHand(canvas.Join(walk.Who, "walk"), frame, new Vec(walk.X, y), facing);
    }
    private void DrawCloudShadows()
    {
        if (!SkyshipLife) return;
        Color ink = Canvas.WithOpacity(Color.White, 0.3f);
        float size = (float)(4 * Zoom);
        for (int p = 0; p < 7; p++)
        {
            // Seven shadows with fixed seeds in a 6000-unit square, drifted by `seaShift`.
            Vec seed = new Vec(Scatter.Fraction(p, 431), Scatter.Fraction(p, 432)) * 6000 + seaShift;
            // Wraps each shadow into a 6000-unit tile centred on the camera so the shadows repeat
            // endlessly. For example, an offset of 7000 wraps to 1000 and is placed 2000 left of
            // the camera.
            Vec at = Camera + new Vec(Measures.Mod(seed.X - Camera.X, 6000) - 3000,
                                      Measures.Mod(seed.Y - Camera.Y, 6000) - 3000);
            canvas.Image("sky/cloudshade/" + (p % 3), World(at), size, (float)Rotation, ink);
        }
    }
    private static Color DeckBrass => new(85,77,58);
    private static Color DeckIron => new(40,48,55);
    private static Color RailWood => new(25,22,27);
    private static Color PlankTone(int row)
    {
        // Plank rows cycle through three close tones.
        return row % 3 == 0 ? new(26, 29, 34) : row % 3 == 1 ? new(22, 26, 30) : new(24, 26, 31);
    }

    /// <summary>Fills the rectangle of a deck panel and outlines it.</summary>
    private void DeckPanel(Vec centre, double halfWidth, double halfHeight, Color fill, Color outline)
    {
        // The fill is drawn as a line along the centre, as thick as the panel is tall, and the
        // outline is drawn as a polygon through the four corners.
        Vector2 Corner(int x, int y) => World(centre + new Vec(x * halfWidth, y * halfHeight));
        // Panels with no width or height draw nothing.
        if (halfWidth <= 0 || halfHeight <= 0) return;
        Vec along = new(halfWidth, 0);
        Line(centre - along, centre + along, fill, 2 * halfHeight * Zoom);
        canvas.Polygon([Corner(-1, -1), Corner(1, -1), Corner(1, 1), Corner(-1, 1)], outline, (float)Math.Max(1, 2 * Zoom));
    }

    /// <summary>Points at a royal decree, pinned inside the screen when it lies off it.</summary>
    private void DrawShadePointer(Simulation s, RoyalDecree decree)
    {
        // The pointer sits along the decree's angle, at least 220 out, and farther if the player
        // or the decree's radius reaches farther.
        double across = Math.Max(220, Math.Max(s.Player.Distance(decree.Pos), decree.Radius));
        Vec way = Vec.Direction(decree.Angle);
        // The direction is rotated by the camera so it matches the screen.
        var (spot, along) = PinnedPointer(World(decree.Pos + way * across),
                                          way.Rotate(Rotation));
        Vector2 tip = spot + along * 6;
        Vector2 out_p = spot - along * 8;                               // backward
        Vector2 side = new(-along.Y, along.X);                          // across
        // An arrowhead with its tip 6 ahead, wings 8 behind and 8 to each side, and a notch 4
        // behind the spot.
        canvas.FillPolygon([tip, out_p + side * 8, spot - along * 4, out_p - side * 8],
                        ShadeBlue);
        Callout("SHADE", spot + new Vector2(0, 22), 14, ShadeBlue, true, true);
    }

    /// <summary>Keeps the pointer inside the screen: off-screen, it is slid along its ray toward the
    /// screen centre rather than dropped.</summary>
    private (Vector2 Where, Vector2 Along) PinnedPointer(Vector2 spot, Vec way)
    {
        // The safe rectangle leaves 45 px at the sides, 100 at the top and 75 at the bottom.
        var edge = new Rectangle(45, 100, (int)ViewWidth - 90, (int)ViewHeight - 175);
        if (edge.Contains(spot)) return (spot, new Vector2((float)way.X, (float)way.Y));
        Vector2 delta = spot - ViewCenter;
        // Scales the offset from the centre until it meets an inner frame, using the tighter axis.
        // For example, on a 1280×720 view an offset of (1000, 0) gives min(570/1000, 255/1) =
        // 0.57, which places the pointer 570 px out. The arrow then points outward from the
        // centre.
        float frame = Math.Min((ViewWidth / 2 - 70) / Math.Max(1, Math.Abs(delta.X)),
                               (ViewHeight / 2 - 105) / Math.Max(1, Math.Abs(delta.Y)));
        return (ViewCenter + delta * frame, Vector2.Normalize(delta));
    }
    private void MidasFire(Vec at)
    {
        RingOut(at, 80, TentacleRise, Canvas.Gold);
        Vec spot = at + new Vec(0, -60);
        // Six star sprays fan out from just above the spot.
        foreach (Vec axis in Compass(6, BeardDamping))
            Throw(Bit.Star, new Color(0xff, 0xe2, 0x78), spot, axis * 90, JonesSprays, height: 50);
    }

    /// <summary>A gilded wave on each decree's own announcement — not every frame it's on screen.</summary>
    private void RingRolledWaves(Simulation fight)
    {
        foreach (RoyalDecree decree in fight.RoyalDecrees)
        {
            // Only decrees whose delay has elapsed are offered to `decreeRolled`.
            bool rolled = decree.Age >= decree.Delay;
            if (rolled && decreeRolled.Observe(decree))
                RingOut(decree.Pos, RimTurn, 0.5, Canvas.Gold, 2);
        }
        // Once more than 8 are tracked, entries for decrees no longer in the fight are dropped.
        if (decreeRolled.Count > 8)
            decreeRolled.Retain(fight.RoyalDecrees.Contains);
    }

    private void MidasShadow(ActorPose pose)
    {
        Vector2 shade = new Vector2(54, 17) * (float)Zoom;
        canvas.Ellipse(World(pose.Pos), shade.X, shade.Y,
                    Canvas.WithOpacity(new Color(60, 40, 60), pose.Alpha * .4f));
    }

    /// <summary>Midas's own motion: the eyes, the squash and the sceptre.</summary>
    private void MidasActorMotion(Simulation s, ActorPose p)
    {
        bool dying = p.Death < 0; // not yet felled — the King's eyes are only lit while he's fighting
        bool casting = p.State == "attack" || p.State == "slam";
        RoyalDecree decree = MidasDecree(s);
        // While he is up, his squash is held, and casting keeps his glow on.
        if (dying) { p.KeepSquash(0.35); if (casting) p.GlowAlways = true; }
        bool lit = dying && (casting || decree is not null);
        // `midasEyesLit` holds the previous frame's state, so the sound plays only on the change
        // from unlit to lit.
        if (lit && !midasEyesLit) AudioEvent("midas-eyes", p.Pos); // once per lighting
        midasEyesLit = lit;
        // The sceptre is driven only while he is standing and a decree exists.
        if (p.Death >= 0 || decree is null) return;
        SlamSceptre(p, decree);
    }
    /// <summary>Raises the sceptre one step at a time through the decree's wind-up — three frames.</summary>
    private void SlamSceptre(ActorPose p, RoyalDecree decree)
    {
        p.State = "slam";
        // Frame 0 covers the first half of the delay, frame 1 the second half, and frame 2 comes
        // once it fires. For example, Delay 2 and Age 1.2 give frame 1.
        p.Frame = decree.Age < decree.Delay * .5 ? 0 : decree.Age < decree.Delay ? 1 : 2;
        p.StaffGlow = true;
        p.GlowAlways = true;
        // A horizontal shake of up to 3 units for the first 0.25 s after the decree fires.
        if (decree.Age >= decree.Delay && decree.Age < decree.Delay + .25)
            p.Pos += new Vec(Math.Sin(fxTime * 91) * 3, 0); // one shiver on the fire itself
    }

    /// <summary>How much of him has turned to gold, off the death clock.</summary>
    private static double Gilded(double death)
    {
        // Gives 0 up to 0.15 on the death clock, 1 from `GoldWhole` on, and a smooth ramp between.
        return Measures.Smoothstep(.15, GoldWhole, death);
    }

    private static void MidasFrozen(ActorPose pose)
    {
        pose.Sx = pose.Sy = 1; pose.Tint = Color.White; pose.Alpha = 1;
    }
    /// <summary>Where the statue was lifted to, so the melt stays on one spot.</summary>
    private void MidasStill(ActorPose pose)
    {
        // The first call captures the lift, and every later call pins the pose to it.
        statueLift = statueLift ?? pose.Lift;
        pose.Lift = statueLift.Value;
        pose.Frame = 0;
        // The staff keeps glowing until `Gilded` reaches `JonesSprays`.
        pose.StaffGlow = Gilded(pose.Death) < JonesSprays;
    }

    private void MidasGold(ActorPose pose)
    {
        string? statue = canvas.FrameKey("midas/statue", 0, BodyView("midas/statue", pose.Facing));
        // Without the weapons flag, the pre-weapon statue art is used when it exists.
        if (!anim.On("boss_weapons_v2"))
        {
            string? before = canvas.FrameKey(WeaponHolds.Before("midas/statue"), 0, BodyView("midas/statue", pose.Facing));
            if (canvas.Has(before)) statue = before;
        }

        // Draws nothing if no statue art is found.
        if (canvas.Has(statue)) DrawGoldRows(statue, pose);
    }
    /// <summary>His body the way the player sees it: the statue laid along the rows it has crossed,
    /// from the bottom up, with a bright edge where the gold is still spreading.</summary>
    private void DrawGoldRows(string statue, ActorPose pose)
    {
        Vector2 origin = canvas.Feet(statue);
        Vector2 feet = World(pose.Pos) + new Vector2(0, (float)(pose.Lift * Zoom));
        double gilded = Gilded(pose.Death);
        // Rows from `from` down to the feet are gold. For example, with origin.Y 100 and gilded
        // 0.25, `from` is 75, so rows 75–100 are drawn.
        int from = (int)Math.Round(origin.Y * (1 - gilded));
        canvas.ImageRows(statue, feet, (float)Zoom, from, (int)origin.Y + 1, Color.White, origin);
        // While he is only partly gold, a two-row additive band marks the spreading edge.
        if (gilded is > 0 and < 1)
            Additive(() => canvas.ImageRows(statue, feet, (float)Zoom, from, from + 2,
                                         Color.White * .9f, origin));
    }

    /// <summary>A short flash just after he is wholly gold, fading out.</summary>
    private static double MidasGleam(double death)
    {
        // The flash starts at 0.55 and fades linearly over 0.25 past `GoldWhole`; for example,
        // 0.125 past gives 0.275. It is cut off at 2.15.
        return death > GoldWhole && death < 2.15 ? .55 * (1 - (death - GoldWhole) / 0.25) : 0;
    }

    private void MidasTurnsToGold(Simulation fight, DeathClock clock)
    {
        Vec at = fight.BossPresentationPosition;
        if (clock.Reaches(.05)) RingOut(at, 60, TentacleRise, Canvas.Gold, 2);
        double gilded = Gilded(clock.Now);
        // Coins are thrown only while he is partly gold, with a chance that scales with the clock
        // step. They are thrown from higher up as the gold rises.
        if (gilded > 0 && gilded < 1 && Chance(clock.Step * 9))
            Throw(Bit.Coin, new Color(255, 236, 160), at + new Vec(36 * fx.NextDouble() - 18, 0), default, TentacleRise,
                  height: 4 + 120 * gilded, rise: 0);
        // When he is wholly gold, a wide ring and five star rays go out.
        if (clock.Reaches(GoldWhole))
        {
            RingOut(at, RimTurn, JonesSprays, new Color(255, 220, 120), 2);
            foreach (Vec ray in Compass(5, .9))
                Throw(Bit.Star, new Color(255, 244, 200), at + ray * 20, ray * 16, WardenSinks,
                      height: 60 + ShotsReach * fx.NextDouble(), rise: -10);
        }
        // After 2.3 on the clock, white coins keep dropping.
        if (clock.Now > 2.3 && Chance(clock.Step * FinaleLead))
            Throw(Bit.Coin, Color.White, at + new Vec(40 * fx.NextDouble() - 20, 0), default, FloatBreath,
                  height: 20 + 100 * fx.NextDouble(), rise: 0);
    }

    private void DrawVaultLife(Simulation s)
    {
        if (!VaultLife) return;
        for (int k = 0; k < Servants.Length; k++)
            DrawServant(s, k);
    }

    /// <summary>One servant at his post, fading into his gold look once his phase arrives.</summary>
    private void DrawServant(Simulation s, int k, float opacity = 1)
    {
        bool driftMotion = Budget.MovingScenery;
        var (set, gender, pos, facing, step, turnsOn, arrivesAt) = Servants[k];
        // 0 before the servant's phase and 1 after it. Within the phase it ramps over 1.6 s from
        // `arrivesAt`; for example, arrivesAt 4 and PhaseTime 4.8 give 0.5.
        double into = s.PhaseIndex > turnsOn ? 1
                    : s.PhaseIndex < turnsOn ? 0
                    : Math.Clamp((s.PhaseTime - arrivesAt) / 1.6, 0d, 1d);
        int walk = 0;
        string key;
        // The gold look has four steps, ceil(into×4) clamped to 1–4, so 0.5 shows step 2. Still
        // scenery jumps straight to step 4.
        if (into > 0) key = canvas.Join("servant/" + set, gender + "gold" + (driftMotion ? Math.Clamp((int)Math.Ceiling(into * 4), 1, 4) : 4));
        else { key = canvas.Join("servant/" + set, gender); int frames = canvas.FrameCount(key);
               // Only servants that are not gold animate, offset by k×1.7 so they don't move in
               // unison.
               if (driftMotion && frames > 1) walk = (int)Measures.Mod(Math.Floor(Time * step * AmbientScale + k * 1.7), frames); }
        // Servants are drawn at double size, tinted by `VaultDim`, with the caller's fade.
        DrawHand(key, walk, pos, facing, tinted: VaultDim, size: 2, opacity: opacity);
    }
}
