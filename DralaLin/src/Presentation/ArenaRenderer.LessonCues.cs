namespace DralaLin.Presentation;

using DralaLin.Core;
using DralaLin.Services;

using Microsoft.Xna.Framework;

using static Microsoft.Xna.Framework.Color;

/// <summary>The three objectives-first lesson writers (RM-32): they teach a rule through tiles it acts on, with short caps.</summary>
public sealed partial class ArenaRenderer {
    // Objectives-first writers (RM-32): each lesson teaches a rule through the tiles it acts on, cold crossings for cold-stop, a gold patch
    // for gold, a mist band for danger, with the player's trail kept so the behind-steps of an afflicted lesson stay in picture
    // after the player has left them.
    private double CueAge => this.Time - this.cueFrom;
    /// <summary>
    /// This is 0 when no lesson is set.
    /// </summary>
    private double CueLength => this.Lesson is { } guide ? TutorialCoach.ReadingTime(guide.Saying) : 0; // the cue's own length, out of the voice's own reading rate, so the typed lines finish before what one of them names does (RM-57)
    /// <summary>
    /// The fade holds at 1 until the last second of the window, then falls linearly. With CueLength
    /// 4, at age 3.5 + HeldHigh it is 0.5.
    /// </summary>
    private float CueFade => (float)Math.Clamp(this.CueLength + HeldHigh - this.CueAge, 0, 1); // each first glimpse's drawing stays as long as what it says
    /// <summary>
    /// An empty cueKind means the lesson has no cue, so nothing is drawn or emitted for it.
    /// </summary>
    private bool CueRunning => this.cueKind.Length > 0 && this.CueAge < this.CueLength + HeldHigh; // whether the current cue's drawing is still going, finished or not

    private double TypedAt(string words) { // when the voice has got through its first mention of these, so what that mention names begins with it
        var at = this.cueFor.IndexOf(words, StringComparison.Ordinal);

        // A phrase that is not found (IndexOf gives -1) counts as typed at once. Otherwise the
        // rate is 80 characters a second, so index 40 gives 0.5 s. The match is ordinal, so the
        // case must agree with the saying.
        return Math.Max(0, at) / 80d;
    }

    private void TickCue(Simulation s) { // the first glimpse of each lesson, an effect fitted to what it has drawn through the turns since
        var guide = this.Lesson!;

        // A new cue starts only when the saying's text changes. The same line again keeps its
        // timing.
        if (guide.Saying != this.cueFor) {
            this.cueFor = guide.Saying;
            this.cueKind = guide.SpeechCue;
            // Emission restarts at the cue's first moment, so the catch-up loop below does not
            // replay the time since the last cue.
            this.cueFrom = this.cueEmitAt = this.Time;

            if (this.cueKind.Length > 0) this.CueBurst(s, guide); // what happens once, on the lesson's first turn, the thing it names changing under the learner
        }

        this.learnerTrail.Add((s.Player, this.Time));
        // The trail keeps only the last WardenSinks seconds. A lag asked of WhereLearnerWas beyond
        // that gets the oldest spot kept.
        this.learnerTrail.RemoveAll(entry => this.Time - entry.At > WardenSinks);

        var flared = guide.SafeBand is not null && guide.Step == "gilded"; // the walkable gap being named, the one thing that is not a spot under the learner

        // This is set only on the frame the gilded band first appears, not on each frame it stays.
        if (flared && !this.laneChalked) this.laneFlareFrom = this.Time; // the moment it is taught, the brightest the chalk gets, so the eye is carried straight to the way out
        this.laneChalked = flared;

        // The trail and the lane flare above keep updating after the cue ends; only the emission
        // stops.
        if (!this.CueRunning) return;

        // This gives one emission per 0.1 s of elapsed time. A 0.35 s frame from the cue's start
        // emits four times and leaves cueEmitAt 0.4 s on.
        while (this.cueEmitAt <= this.Time) { // what the lesson keeps drawing, beats not frames, so a slow turn does not thin it out
            this.CueEmit(s, guide);
            this.cueEmitAt += 0.1;
        }
    }

    // One burst per lesson, the frost, the gold and the mist it taught being seen for the first time: the patch exploding at its own
    // spot and the player caught in it, with a clearing flecked where it lifted; the native writers each burst as they act.
    private void Spray(Vec centre, CueSpray spray, Func<int, (Color Tone, Bit Bit, double Size)> look) {
        for (var i = 0; i < spray.Count; i++) {
            // Even spreads the pieces at equal angles, so eight pieces sit 45 degrees apart.
            // Otherwise each heading is random.
            var heading = spray.Even ? Math.Tau * i / spray.Count : this.fx.NextDouble() * Math.Tau;

            // Jitter only ever adds, between 0 and Jitter radians.
            if (spray.Jitter > 0) heading += spray.Jitter * this.fx.NextDouble();

            var launch = spray.Speed;
            var lift = spray.Lift;

            if (spray.SpeedSpread > 0) launch += spray.SpeedSpread * this.fx.NextDouble(); // each of them thrown as hard and as high as the next

            if (spray.LiftSpread > 0) lift += spray.LiftSpread * this.fx.NextDouble();

            var way = Vec.Direction(heading);
            var (tone, bit, size) = look(i); // the thing it is made of, chosen before it is thrown, so what shapes its outline matches what it shines in

            // Pieces start Reach out from the centre. Inward reverses the launch so they fly back
            // towards it.
            this.Throw(bit, tone, centre + way * spray.Reach, way * (spray.Inward ? -launch : launch), spray.Life, lift, size, spray.Gravity);
        }
    }

    private void Ring(Vec at, double life, double radius, Color tone, float width)
        => this.RingOut(at, radius, life, tone, width > 2 ? 2 : 1, 0);

    /// <summary>
    /// Piece 0 and every every-th piece after it is white; the rest are SlowTone.
    /// </summary>
    private static Color Ice(int piece, int every) => piece % every == 0 ? White : SlowTone; // the cold chip's pale ticks, so what it splinters into reads as ice rather than as grate

    private void CueBurst(Simulation s, TutorialCoach lesson) { // what a lesson does the first time its cue draws, so what it names changes with the rule rather than next to it
        if (this.ReducedFlash && this.cueKind.EndsWith("-hit", StringComparison.Ordinal)) return; // the bursts on the learner are left out when flashes are kept down

        var under = s.Player;
        // With no patch, the patch effects centre on the player.
        var patch = lesson.Patch?.At ?? under;

        // Every "-clear" kind gets this green ring on top of whatever its own case adds.
        if (this.cueKind.EndsWith("-clear", StringComparison.Ordinal)) this.Ring(under, 0.5, 54, ChalkGreen, 2); // what shed what it was carrying gives that breath back

        switch (this.cueKind) {
            case "frost-patch": // the patch breaking where it fell
                this.Ring(patch, WardenSinks, TideInner, SlowTone, 3);
                this.Spray(patch, FrostShards, i => (Ice(i, 3), Bit.Shard, 4));

                break;
            case "slowed": // the chill taking hold of the learner, a turn after the patch breaks
                this.Ring(under, TentacleRise, 46, SlowTone, 3);
                this.Spray(under, ChillShards, i => (Ice(i, 2), Bit.Shard, 24));

                break;
            case "slowed-hit": // what stepping into the tide does next, out of what it moves along
            case "gilded-hit":
            case "cursed-hit":
                // The first letter picks both tone and bit, so the three case labels above must
                // keep the distinct initials s, g and c.
                var tone = AfflictionTone(this.cueKind[0] == 's' ? "slow" : this.cueKind[0] == 'g' ? "gilded" : "curse");
                var bit = this.cueKind[0] == 'g' ? Bit.Coin : Bit.Chip; // a coin that bounces the way a coin does, what the Glinting shapes into, and a mote for the rest

                this.Ring(under, 0.5, 60, tone, 4);
                this.Spray(under, SlipBits, i => (tone, bit, MoteSize));

                break;
            case "slowed-clear": // the learner broken out, the stored cold given off, carrying on in its own way
                this.Spray(under, ThawShards, i => (Ice(i, 2), Bit.Shard, 16));

                break;
            case "gold-patch": // the gold's as well, with its own way, a coin across, out of what it moves along
                this.Ring(patch, WardenSinks, 100, GildTone, 3);
                this.Spray(patch, DustCoins, i => (GildTone, Bit.Coin, 4));

                break;
            case "gilded":
                this.Spray(under, SettlingFlakes, i => (GildTone, i % 2 == 0 ? Bit.Coin : Bit.Star, 26)); // sparks and specks going the way they will land

                break;
            case "gilded-clear":
                this.Spray(under, ShedCoins, i => (GildTone, Bit.Coin, 20));

                break;
            case "mist-patch": // the ring's width carrying the circle's own outline and its gap, the lesson's shape made literal
                this.Ring(patch, HeldHigh, 100, CurseTone, 3);

                break;
            case "cursed": // what held the mist's shape shears away, a pale wisp in the curse's own tone (RM-46)
                this.Ring(under, JonesSprays, 58, CurseTone, 3);

                // Throw can return null, so the eye colour is set only on a piece it hands back.
                var shear = this.Throw(Bit.Skull, new Color(214, 190, 245), under, default, ClosingIn, 26, 34, -14);

                if (shear is not null) shear.Eyes = CurseTone;

                break;
            case "cursed-clear": // so is what shed the mist, motes going up the way they will be seen to
                this.Spray(under, LiftingMist, i => (Canvas.WithOpacity(CurseTone, 0.8f), Bit.Puff, 20 + 8 * (i % 3)));

                break;
        }
    }

    private void CueEmit(Simulation s, TutorialCoach lesson) { // each turn's lingering art for whichever lesson is up, a handful of pieces a chance, nothing the budget pass counts
        // With glows off nothing is thrown, yet TickCue still advances cueEmitAt, so no backlog
        // builds up.
        if (!this.Budget.Glows) return;

        var under = s.Player;
        var spot = under;

        if (lesson.Patch is { } p) // the tile's own, from which the spread splits off so each fleck starts that far across it
            spot = p.At + Vec.Direction(this.fx.NextDouble() * Math.Tau) * (this.fx.NextDouble() * p.Radius);

        // Only the newest and oldest kept spots are compared, so a walk that ends near where the
        // trail starts counts as standing still.
        var flowing = this.learnerTrail.Count > 1
                   && this.learnerTrail[^1].Pos.Distance(this.learnerTrail[0].Pos) > 6; // the player stepped between the cue's first frames, so the footfalls belong to their way (RM-62)
        // The beat counts tenths of a second since the cue began, matching the 0.1 s emission
        // step: age 0.37 gives beat 3.
        var beat = (int)(this.CueAge * 10);

        switch (this.cueKind) {
            case "frost-patch": // the chill shed from where it stood, sinking as it goes
                this.Throw(Bit.Chip, this.fx.Next(3) == 0 ? White : SlowTone, spot, default, FinaleLead, ShotsReach, 6, -30);

                break;
            case "slowed": // cold footfalls scattered round the learner once the voice says they move (RM-47)
                if (this.CueAge < this.TypedAt("you move")) break; // when the ground underneath them is what they are talking about
                var footfall = under + this.AnyWay() * (10 + 14 * this.fx.NextDouble());

                this.Throw(Bit.Chip, this.fx.Next(2) == 0 ? White : SlowTone, footfall, default, 1, 0, 30 + 16 * this.fx.NextDouble(), 30);

                break;
            case "gold-patch": // the gold pooling the nearer it is stood on, a pale coin or two letting go
                this.Throw(Bit.Chip, GildTone, spot, default, BackingOff, 60, 6, -40);

                break;
            case "gilded": // the current each gilded tile gives away under the player, and the coin it hands over when the tide lands (RM-78)
                var dust = under + new Vec(this.fx.NextDouble() * 20 - 10, this.fx.NextDouble() * 8 - 4);

                this.Throw(Bit.Chip, GildTone, dust, default, 0.5, 0, 18 + 26 * this.fx.NextDouble(), -10);

                // A coin needs movement, the words reached and an even beat. The dust above is
                // thrown regardless.
                if (!flowing || this.CueAge < this.TypedAt("it adds up") || beat % 2 != 0) break; // carried behind them once they move, a coin out of every other mote so none of them draws as its own
                var coin = under + new Vec(12 * this.fx.NextDouble() - 6, 0);

                this.Throw(Bit.Coin, GildTone, coin, new(30 * this.fx.NextDouble() - 15, 0), 0.9, 60, 22, Weight);

                break;
            case "mist-patch": // the breath a held cell puts out, a little more being made the longer it has been stood in
                this.Throw(Bit.Puff, Canvas.WithOpacity(CurseTone, 0.55f), spot, default, GapGuideLife, 0, 6, -24);
                if (beat % 3 != 0) break;

                var away = under - spot;
                // Within 1 unit the direction is undefined, so it falls back to (0, 1).
                var heading = away.LengthSquared > 1 ? away.Normalized : new Vec(0, 1); // towards the learner, with a heading of its own when they stand right on it
                this.Throw(Bit.Puff, Canvas.WithOpacity(CurseTone, 0.6f), spot, heading * 90, MostGrowth, 0, 8, -6); // the breath drifting from the patch towards the learner

                break;
            case "cursed": // the haze round the player every other beat, drifting up as it goes
                if (beat % 2 != 0) break;

                this.Throw(Bit.Puff, Canvas.WithOpacity(CurseTone, 0.5f), under + Vec.Direction(this.fx.NextDouble() * Math.Tau) * 16, default, 1, 0, 16 + 20 * this.fx.NextDouble(), -20);

                break;
            case "cursed-clear": // making way, flecks breaking off and drifting up
                this.Throw(Bit.Puff, Canvas.WithOpacity(CurseTone, 0.6f * this.CueFade), under + Vec.Direction(this.fx.NextDouble() * Math.Tau) * 12, default, MostGrowth, 0, 24, -40);

                break;
        }
    }

    private void DrawCueFloor(Simulation s) { // the chalked marking each lesson lays down once taught, behind the tiles
        var guide = this.Lesson!;
        var flash = this.Time - this.laneFlareFrom; // since the walkable gap was taught, the brightest the chalk gets then dying back (RM-62)

        // This sits before the CueRunning check, so the band shows for BackingOff seconds after
        // its flare even once the cue has ended.
        if (this.laneChalked && guide.SafeBand is (var first, var second) && flash < BackingOff) { // what is drawn is the gap actually walkable, so once the danger has gone above it the chalk follows it up rather than pinning the learner to a line that is no longer theirs
            // The opacity uses pulse squared: halfway through it is 0.35 × 0.25 ≈ 0.09.
            var pulse = (float)(1 - flash / BackingOff);
            // The band spans x from -520 to 520 between its two edges.
            var quad = new[] { new Vec(-520, first), new Vec(520, first), new Vec(520, second), new Vec(-520, second) };

            this.FillWorld(quad, Canvas.WithOpacity(ChalkGreen, 0.35f * pulse * pulse));
        }

        if (!this.CueRunning) return; // what the current lesson draws, and only until what it says has finished being said

        var feet = World(s.Player);
        var z = this.ZoomF;
        var fade = this.CueFade; // so the drawing fades with the words instead of holding them up

        switch (this.cueKind) {
            case "frost-patch":
            case "gold-patch":
            case "mist-patch":
                if (guide.Patch is not { } patch) break; // where the tile it is explaining stands, and the spread its size measures

                this.PatchRipples(patch.At, patch.Radius, AfflictionTone(patch.Status), fade);

                break;
            case "slowed": // the player's own way out, the spots they stood in a few beats back
                if (this.CueAge < this.TypedAt("you move")) break; // the feet left behind one beat each, so there is a way out to look at before the words reach it

                // The ghosts fade in over FloatBreath seconds from when "you move" is reached,
                // then follow the cue's fade.
                this.SlowedFeet(s, feet, z, (float)Math.Clamp((this.CueAge - this.TypedAt("you move")) / FloatBreath, 0, 1) * fade);

                break;
            case "gilded": // a warm glow over the chest and a gilded pool at the feet
                var grown = (float)Math.Clamp(this.CueAge / FloatBreath, 0, 1) * fade;
                var chest = feet - new Vector2(0, 24 * z);

                this.Additive(() => this.canvas.Glow(chest, 26 * z, Canvas.WithOpacity(GildTone, 0.32f * grown)));
                this.canvas.Ellipse(feet, 16 * z, 6 * z, Canvas.WithOpacity(GildTone, 0.28f * grown));

                break;
            case "cursed":
                this.CurseWisps(guide, feet, z, fade);

                break;
            case "cursed-clear": // the outline closing up round them as the haze lifts
                // The arc unwinds from a full circle to nothing over CueLength, never faster than
                // 0.5 s. With CueLength 4, age 1 leaves three quarters.
                var trace = Math.Clamp(1 - this.CueAge / Math.Max(0.5, this.CueLength), 0, 1); // holding its extent for the words that say it, and only then giving ground
                const double direction = -Math.PI / 2; // starting from straight up

                this.canvas.Arc(feet, 20 * z, direction, direction + Math.Tau * trace, Canvas.WithOpacity(CurseTone, 0.8f * fade), Math.Max(2, 2.5f * z));

                break;
        }
    }

    /// <summary>The ground rippling out from a tile the learner stood or will stand in, a couple of waves out of step so it reads as moving rather than as a ring pulsing in place.</summary>
    private void PatchRipples(Vec spot, double reach, Color tone, float fade) {
        foreach (var offset in new[] { 0d, 0.5 }) { // two waves half a cycle apart
            // The period is 0.9 s. The 0.5 offset keeps one wave at phase 0 while the other is at
            // 0.5.
            var phase = Measures.Mod(this.CueAge / 0.9 + offset, 1);

            // The radius grows from reach to 1.9 × reach while opacity and width shrink, with the
            // width never under 1.5.
            this.Circle(spot, reach * (1 + 0.9 * phase), Canvas.WithOpacity(tone, 0.55f * (float)(1 - phase) * fade), Math.Max(1.5, 3 * this.Zoom * (1 - phase))); // expanding and fading as it goes
        }
    }

    /// <summary>The learner's recent spots drawn as cold-tinted ghosts, fainter the longer ago they stood there, with cold flecks circling their feet.</summary>
    private void SlowedFeet(Simulation s, Vector2 feet, float z, float grown) {
        foreach (var lag in new[] { TentacleRise, BeardDamping, 0.15 }) {
            var age = this.WhereLearnerWas(lag);

            // Ghosts within 4 units of the current spot are skipped, so a player standing still
            // shows none.
            if (age.Distance(s.Player) < 4) continue; // not where they are now, which is the runner itself, standing on nothing

            // Older lags draw fainter: a lag of 0.15 gives 0.187 × grown.
            this.Sprite(this.PlayerPrefix(false), 0, age, this.PlayerHeading, 3, 0.22 * grown * (1 - lag), null, SlowTone); // behind them, tinted the cold's colour so the trail reads as the way they came (RM-48)
        }

        var outline = Canvas.WithOpacity(Color.Lerp(SlowTone, White, 0.4f), 0.85f * grown); // cold flecks circling the feet, alternating two sizes (RM-62)

        for (var fleck = 0; fleck < 6; fleck++) {
            // Six flecks sit 60 degrees apart and turn together with time.
            var way = ScreenWay(Time * FloatBreath + Math.Tau * fleck / 6);
            var spot = feet + new Vector2(18 * way.X, 7 * way.Y) * z;
            // Each fleck is a diamond of two triangles, reaching 1.6 × size up and 0.6 × size
            // down. The sizes alternate between 3 and 4.5.
            var size = (fleck % 2 == 0 ? 3f : 4.5f) * z * grown;
            var up = spot - new Vector2(0, 1.6f * size);
            var down = spot + new Vector2(0, 0.6f * size);
            var across = new Vector2(0.7f * size, 0);

            this.Triangle(up, spot + across, down, outline);
            this.Triangle(down, spot - across, up, outline);
        }
    }

    /// <summary>Curse-tone wisps circling above the player (RM-35), and once the voice names it, what the curse costs set against what it pays back.</summary>
    private void CurseWisps(TutorialCoach lesson, Vector2 feet, float z, float fade) {
        const int RimRepeat = 5;
        var grown = (float)Math.Clamp(this.CueAge / FloatBreath, 0, 1) * fade;
        var size = this.Fleck(3);

        for (var i = 0; i < RimRepeat; i++) { // a lighter ghost of each body passing round and fading, staggered off the player (RM-33)
            var way = ScreenWay(Time * GapGuideLife + (Math.Tau * i / RimRepeat));
            // The orbit is 20 wide and 8 deep, centred 22 above the feet, and each wisp bobs up to
            // 4 more on its own phase.
            var wisp = feet + new Vector2(20 * way.X, 8 * way.Y - 22 - 4 * this.Swing(3, i)) * z; // a little above the player, each bobbing on its own beat
            this.Additive(() => this.canvas.Glow(wisp, 6 * z, Canvas.WithOpacity(CurseTone, 0.6f * grown)));
            this.canvas.Rect(new((int)(wisp.X - 1.5f * z), (int)(wisp.Y - 1.5f * z), size, size), Canvas.WithOpacity(new(226, 200, 255), grown));
        }

        if (this.CueAge < this.TypedAt("A cannonball")) return; // the cost numbers mean nothing until the voice has named what they are the cost of

        // The numbers fade in over BeardDamping seconds and rise the last 8 pixels as they do.
        var beyond = (float)Math.Clamp((this.CueAge - this.TypedAt("A cannonball")) / BeardDamping, 0, 1) * fade;
        var (fee, bounty) = lesson.CurseCost;
        var cost = fee.ToString();
        var refund = bounty.ToString();
        var costSize = this.canvas.Measure(cost, ChevronsPerRing, true);
        var refundSize = this.canvas.Measure(refund, DashLength, true);
        // This centres the cost, a 26-pixel gap and the refund as one row above the feet.
        var at = feet - new Vector2((costSize.X + 26 + refundSize.X) / 2, 70 * z + 8 * (1 - beyond));

        this.NumberWithShadow(cost, at, ChevronsPerRing, Chalk, beyond); // what the mist cost, small and pale, with the arrow between the numbers painted in the curse's colour
        // The arrow's midpoint sits 13 pixels in, the middle of the 26-pixel gap.
        var mark = at + new Vector2(costSize.X + 13, 0.55f * costSize.Y);
        var curve = Canvas.WithOpacity(CurseTone, beyond);

        this.canvas.Line(mark - new Vector2(8, 0), mark + new Vector2(6, 0), curve, 2); // the arrow between the numbers, so what the orb cost is drawn the way it reads on screen
        this.canvas.FillPolygon([mark + new Vector2(9, 0), mark + new Vector2(3, -4), mark + new Vector2(3, 4)], curve);
        // The refund is lifted by 0.6 of the height difference, so the two sizes sit on roughly
        // one line.
        this.NumberWithShadow(refund, at + new Vector2(costSize.X + 26, -0.6f * (refundSize.Y - costSize.Y)), DashLength, CurseTone, beyond);
    }

    private Vec WhereLearnerWas(double lag) { // where the learner stood at least this long ago, the oldest spot kept if the trail is shorter
        // The trail is appended in time order, so the last match is the newest spot at least lag
        // old.
        var back = this.learnerTrail.FindLastIndex(entry => this.Time - entry.At >= lag);

        if (back >= 0) return this.learnerTrail[back].Pos;

        // An empty trail gives the default Vec.
        return this.learnerTrail.Count > 0 ? this.learnerTrail[0].Pos : default;
    }

    private void NumberWithShadow(string words, Vector2 at, int size, Color ink, float shown) { // a number with a dark copy a touch below it, so it reads over anything
        // The shadow goes first, 1 right and 1.5 down, so the ink copy lands on top.
        this.canvas.Text(words, at + new Vector2(1, 1.5f), size, Canvas.WithOpacity(Canvas.Bg, 0.85f * shown), true, false);
        this.canvas.Text(words, at, size, Canvas.WithOpacity(ink, shown), true, false);
    }
}
