using DralaLin.Core;
using Microsoft.Xna.Framework;

namespace DralaLin.Presentation;

/// Draws one simulation. Never changes it.
public sealed partial class ArenaRenderer
{
    /// A dark soft ellipse under a body.
    private void RoundShadow(Vec at, float alpha, float size)
    {
        var d = new Vector2(46, 16) * (float)Zoom * size;
        canvas.Ellipse(World(at), d.X, d.Y, new Color(8, 10, 12, (int)(140.25f * alpha)));
    }

    /// Whiten a figure: a crisp boss is recoloured through its own sprite, anything else is drawn
    /// again additively on top of itself.
    private void Whiten(string sheet, int frame, Vec at, Vec look, double lift, double strength,
        Vector2? squash = null, Color? tint = null, string facing = null, double tilt = 0, bool boss = false)
    {
        if (boss && CrispBosses && CrispSquash(squash))
        {
            Sprite(sheet, frame, at, look, lift, strength, squash, tint, facing, default, tilt,
                false, false, null, true, true);
        }
        else Additive(() => Sprite(sheet, frame, at, look, lift, strength, squash, tint, facing, tilt: tilt));
    }

    private bool Chance(double odds) => fx.NextDouble() < odds;

    /// The show registered for this fight, or the common one.
    private static T ShowOf<T>(Simulation fight) where T : class
        => showByKey.GetValueOrDefault(fight.PresentationKey) as T ?? (T)(object)Common;

    private void ResetEncounterFx()
    {
        wardenSlamAt = -100;
        decreeRolled.Clear();
        statueLift = null;
    }

    private void OnPatternFired(string timer)
    {
        if (Signatures.Contains(timer)) firedNow.Add(timer);
    }

    private void ForgetBoss(Simulation fight)
    {
        looks.Clear();
        pieces.Clear();
        pixelRings.Clear();
        finale = cinema = -1;
        finaleSkipped = false;
        bossHurt = 0;
        // Starts the fire clock long past, as if no attack had just gone off.
        bossFire = 10;
        bossFireKind = "";
        hurtPush = default;
        // Starting from the fight's current values keeps the first frame from reading as an attack
        // or a phase change.
        lastAttackAt = fight.BossAttackAt;
        phaseSeen = (fight.PhaseIndex, fight.Cycles);
        timersSeen.Clear();
        firedNow.Clear();
        bodyWarnings.Item1.Clear();
        shotsInAir.Clear();
        lastBossShotKind = "";
        ForgetBody();
        ForgetRingGaps();
        burstMarks.Clear();
        warningsSeen.Clear();
        warningGhosts.Clear();
        ResetEncounterFx();
    }

    /// Keeps the boss's effects up with the fight: hurt and fire clocks, the finale, a new phase,
    /// and whatever attack just went off.
    private void FollowBoss(Simulation fight, double dt, bool live)
    {
        fxTime += dt;
        MovePieces(dt);
        bossFire += dt;
        // Counts down by dt but never below zero.
        bossHurt -= Math.Min(bossHurt, dt);
        // Exponential decay at rate 5 per second: after 0.2 s about 37% of the push is left.
        hurtPush *= Math.Exp(-5 * dt);
        // A win runs before the finale check. While the finale plays, nothing else is followed.
        if (WonOutright(fight)) RunWin(fight, dt);
        if (finale >= 0)
        {
            RunDeath(fight, dt);
            return;
        }
        if (cinema >= 0 || !live) return;
        var show = ShowOf<IEffects>(fight);
        BurstFiredMarks(fight);
        FindRingGaps(fight);
        NoteBossShot(fight);
        show.Watch(this, fight, dt);
        var phase = (fight.PhaseIndex, fight.Cycles);
        // PhaseIndex and Cycles are compared together, so repeating a phase on a new cycle still
        // staggers. Timers are forgotten so their first new reading is not taken as a jump.
        if (phase != phaseSeen)
        {
            phaseSeen = phase;
            bodyWarnings.Item1.Clear();
            timersSeen.Clear();
            Stagger(fight);
        }
        LookForAttack(fight, show);
        KeepShotsInAir(fight);
    }

    /// Which attack went off this frame: a fault first, then the last signature that fired, then a
    /// timer jump or a warning spent on her body, and a plain cast for shows that mark quiet attacks.
    private void LookForAttack(Simulation fight, IEffects effects)
    {
        string timer = TimerJumped(fight);
        string body = BodyWarningSpent(fight);
        string kind = body ?? timer;
        bool attacked = fight.BossAttackAt != lastAttackAt;
        lastAttackAt = fight.BossAttackAt;
        if (kind != null) firedNow.Add(kind);
        else if (attacked && effects.ShowsQuietAttacks && !Channels.Any(fight.Timers.ContainsKey)) kind = "cast";
        // A fault wins outright. Otherwise the pick is the fired signature that comes last in
        // Signatures' own order, not in firing order, and only then the timer or body kind.
        string fired = firedNow.Contains("fault") ? "fault" : Signatures.LastOrDefault(firedNow.Contains) ?? kind;
        firedNow.Clear();
        if (fired == null) return;
        bossFire = 0;
        bossFireKind = fired;
        effects.Attacked(this, fight, fired, fight.BossPresentationPosition);
    }

    private string TimerJumped(Simulation fight)
    {
        string jumped = null;
        foreach (var timer in Signatures)
        {
            if (fight.Timers.TryGetValue(timer, out var now))
            {
                // The first reading of a timer only records it. A rise of more than 1e-6 is a
                // jump, and if several jump, the last one in Signatures wins.
                if (timersSeen.TryGetValue(timer, out var seen) && now > seen + 1e-6) jumped = timer;
                timersSeen[timer] = now;
            }
        }
        return jumped;
    }

    /// The kind of a warning on her body that went away once it was due.
    private string BodyWarningSpent(Simulation fight)
    {
        // The two sets are swapped at the end, so this frame's "now" becomes next frame's
        // "before", and the old set is cleared and reused.
        var (before, now) = bodyWarnings;
        now.Clear();
        now.UnionWith(fight.Warnings.Where(warning => OnBossBody(warning, fight)));
        string spent = null;
        foreach (var gone in before.Where(warning => !now.Contains(warning)))
        {
            // A warning that vanished within 0.1 s of its delay counts as spent. One removed
            // earlier is treated as cancelled and ignored.
            if (gone.Age + 0.1 >= gone.Delay) spent = gone.Kind;
        }
        bodyWarnings = (now, before);
        return spent;
    }

    private static bool OnBossBody(WarningVolley warning, Simulation fight)
        => warning.Owner.Length == 0 && !warning.Lane && warning.Origin.Distance(fight.Boss) < 30;

    private void AttackDust(Vec at, Color accent)
    {
        RingOut(at, 44, 0.32, accent, 1, 0);
        foreach (var way in Compass(4, FloatBreath))
        {
            Throw(Bit.Puff, new Color(196, 188, 170), at + way * 14, way * 36, TentacleRise, 0, 0, 0);
        }
    }

    /// `count` directions evenly around the circle, starting at `turn`.
    private static IEnumerable<Vec> Compass(int count, double turn = 0)
    {
        for (int k = 0; k < count; k++) yield return Vec.Direction(turn + Math.Tau * k / count);
    }

    /// A new phase: she recoils from you, rings go out and pieces scatter, and the shots in the air pop.
    private void Stagger(Simulation fight)
    {
        var show = ShowOf<IEffects>(fight);
        bossHurt = MostGrowth;
        var spot = show.StaggerSpot(this, fight);
        var away = spot - fight.Player;
        // If the stagger spot sits on the player, the push falls back to straight up.
        hurtPush = (away.LengthSquared > 1 ? away.Normalized : new Vec(0, -1)) * 26;
        var (main, trim) = show.Pieces(this, fight);
        RingOut(spot, 80, 0.38, Color.White, 2, 0);
        RingOut(spot, 150, 0.62, main, 1, EyeLeft);
        BurstOf(show.StaggerBit, spot, main, trim, ChevronsPerRing);
        foreach (var way in Compass(4, fx.NextDouble()))
        {
            Throw(Bit.Star, trim, spot + way * 26, way * 12, 0.55, 0, 50 + 25 * fx.NextDouble(), -20);
        }
        foreach (var way in Compass(5, fx.NextDouble()))
        {
            Throw(Bit.Puff, new Color(200, 192, 176), spot + way * 18, way * 44, 0.5, 0, 0, 0);
        }
        show.Staggered(this, fight, spot);
        PopShots();
    }

    private void BurstOf(Bit kind, Vec at, Color main, Color trim, int count)
    {
        bool floats = kind is Bit.Star;
        for (int k = 1; k <= count; k++)
        {
            var way = Vec.Direction(fx.NextDouble() * Math.Tau);
            double speed = 80 + 80 * fx.NextDouble();
            double spin = floats ? 0 : 150 + 70 * fx.NextDouble();
            Throw(kind, k % 3 == 0 ? trim : main, at + way * 16, way * speed,
                0.9 + FloatBreath * fx.NextDouble(), spin, 50, floats ? -50 : Weight);
        }
    }

    private void PopShots()
    {
        foreach (var shot in shotsInAir)
        {
            Throw(Bit.Bubble, shot.Ink, shot.At, default, 0.35, 0, 0, 0);
        }
        shotsInAir.Clear();
    }

    private void KeepShotsInAir(Simulation fight)
    {
        shotsInAir.Clear();
        // At most 160 shots are kept to pop on a stagger.
        foreach (var shot in fight.Bullets.Take(160))
        {
            shotsInAir.Add(new ShotSeen(shot.Pos, LookOf(fight, shot.Kind).Color));
        }
    }

    /// The kind of the youngest shot that left her body this instant.
    private void NoteBossShot(Simulation fight)
    {
        double youngest = 0.06;
        foreach (var shot in fight.Bullets)
        {
            // Only shots younger than 0.06 s count. The reach grows by the distance each shot has
            // flown since launch. If none qualifies, the last kind is kept.
            if (shot.Age < youngest && shot.Pos.Distance(fight.Boss) < ShotsReach + shot.Velocity.Length * shot.Age)
            {
                youngest = shot.Age;
                lastBossShotKind = shot.Kind;
            }
        }
    }

    /// Marks a safe area in green: a dashed outline, filled too when the setting asks for it.
    private void SafeGap(ReadOnlySpan<Vec> area, float strength = 1f)
    {
        if (SafeSpace == default || area.Length < 3) return;
        if (SafeSpace == SafeSpaceLook.Fill)
        {
            FillWorld(area, Canvas.WithOpacity(Canvas.Green, 0.16f * strength));
        }
        var edge = Canvas.WithOpacity(Canvas.Green, 0.7f * strength);
        for (int k = 0; k < area.Length; k++)
        {
            // The index wraps so the last corner joins the first and the outline closes.
            DashedEdge(area[k], area[(k + 1) % area.Length], edge);
        }
    }

    private void DashedEdge(Vec from, Vec to, Color color)
    {
        double length = from.Distance(to);
        if (length < 1) return;
        var way = (to - from) / length;
        // Dashes are 14 long every 24, leaving 10-unit gaps. The last one is cut at the end of the
        // edge.
        for (double d = 0; d < length; d += 24)
        {
            Line(from + way * d, from + way * Math.Min(length, d + 14), color, 2);
        }
    }

    private void Callout(string words, Vector2 at, int size, Color bright, bool bold = false, bool center = true)
    {
        if (ShowCallouts && CalloutsInArena) Lettered(words, at, size, bright, bold, center);
    }

    private void EdgeCallout(string words, Vector2 at, int size, Color bright, bool bold = false, bool center = true)
    {
        if (ShowCallouts) Lettered(words, at, size, bright, bold, center);
    }

    private void Headline(string words, Vector2 at, int size, Color bright)
        => Lettered(words, at, size, bright, true, true);

    /// Text with a dark outline, thicker on large sizes.
    private void Lettered(string words, Vector2 at, int size, Color bright, bool bold, bool center)
    {
        if (words.Length == 0) return;
        // Scaling the whole colour makes the outline fade along with the text's alpha.
        var shade = new Color(6, 8, 12) * (bright.A / 255f);
        float step = size >= 20 ? 2 : 1;
        foreach (var offset in OutlineSteps)
        {
            canvas.Text(words, at + offset * step, size, shade, bold, center);
        }
        canvas.Text(words, at, size, bright, bold, center);
    }

    private void ForgetRingGaps()
    {
        ringGaps.Clear();
        shotsSeen.Clear();
    }

    /// Groups the new shots into volleys and looks for the way out of each full ring.
    private void FindRingGaps(Simulation fight)
    {
        if (!ShowOf<IArena>(fight).GapGuides)
        {
            ForgetRingGaps();
            return;
        }
        freshShots.Clear();
        freshShots.AddRange(fight.Bullets.Where(shotsSeen.Observe));
        shotsSeen.Retain(fight.Bullets);
        freshShots.Sort((a, b) => a.Serial.CompareTo(b.Serial));
        int start = 0;
        // The loop runs one step past the end so the last group is closed too. Groups are runs of
        // neighbours in serial order, and only runs of 10 or more count as a ring.
        for (int k = 1; k <= freshShots.Count; k++)
        {
            if (k >= freshShots.Count || !SameVolley(freshShots[k - 1], freshShots[k]))
            {
                if (k - start >= 10) FindGap(freshShots.GetRange(start, k - start));
                start = k;
            }
        }
        // A guide goes once it outlives GapGuideLife, or once either shot at its edges is no
        // longer tracked.
        ringGaps.RemoveAll(gap => fxTime - gap.Seen > GapGuideLife
            || !shotsSeen.Contains(gap.Left) || !shotsSeen.Contains(gap.Right));
    }

    /// <summary>
    /// Assumes straight travel at constant velocity since launch.
    /// </summary>
    private static Vec Launch(Bullet shot) => shot.Pos - shot.Velocity * shot.Age;

    /// <summary>
    /// Shots belong to one volley if they share a kind, their ages differ by under 4 ms and they
    /// trace back to launch points within 6 units.
    /// </summary>
    private static bool SameVolley(Bullet a, Bullet b)
        => a.Kind == b.Kind && Math.Abs(a.Age - b.Age) < 0.004 && Launch(a).Distance(Launch(b)) < 6;

    /// A ring with one opening clearly wider than the rest, and less than half the circle.
    private void FindGap(List<Bullet> ring)
    {
        ring.Sort((a, b) => Math.Atan2(a.Velocity.Y, a.Velocity.X).CompareTo(Math.Atan2(b.Velocity.Y, b.Velocity.X)));
        headings.Clear();
        foreach (var shot in ring)
        {
            headings.Add(Math.Atan2(shot.Velocity.Y, shot.Velocity.X));
        }
        int count = ring.Count;
        int widest = 0;
        var spans = new double[count];
        for (int k = 0; k < count; k++)
        {
            // The last span wraps past the first heading plus a full turn, so the spans always add
            // up to Tau.
            double next = k + 1 < count ? headings[k + 1] : headings[0] + Math.Tau;
            spans[k] = next - headings[k];
            if (spans[k] > spans[widest]) widest = k;
        }
        double gap = spans[widest];
        Array.Sort(spans);
        // After sorting, the middle span is the usual spacing, and the second largest is the
        // runner-up, because the largest is the gap itself. The caller passes at least 10 shots,
        // so count - 2 is always a valid index.
        double usual = spans[count / 2];
        double runnerUp = spans[count - 2];
        // A ring earns a guide only if its widest opening is at least 2.5 times the median
        // spacing, no other opening is over 1.5 times it, and the opening is under half the
        // circle. For example, 12 evenly spaced shots with two missing leave 10 shots: the median
        // spacing is about 0.52 rad and the gap about 1.57 rad, three times as wide, so it passes.
        if (gap < usual * 2.5 || runnerUp > usual * 1.5 || gap >= Math.PI) return;
        ringGaps.Add(new RingGap(ring[widest], ring[(widest + 1) % count], Launch(ring[widest]), fxTime));
    }

    private void DrawRingGaps()
    {
        foreach (var gap in ringGaps)
        {
            double age = fxTime - gap.Seen;
            // Fully opaque until the last second of GapGuideLife, then fades linearly to zero.
            float fade = (float)Math.Clamp(GapGuideLife - age, 0, 1);
            var left = gap.Left.Pos - gap.Origin;
            var right = gap.Right.Pos - gap.Origin;
            double reach = (left.Length + right.Length) / 2;
            var green = Canvas.WithOpacity(Canvas.Green, fade);
            ReadOnlySpan<Vec> sides = [left.Normalized, right.Normalized];
            foreach (var side in sides)
            {
                Line(gap.Origin + side * Math.Max(20, reach - 30), gap.Origin + side * (reach + 90), green, 2);
            }
            var middle = (left.Normalized + right.Normalized).Normalized;
            GapArrow(World(gap.Origin + middle * (reach + ShotsReach)), middle, green);
        }
    }

    private void GapArrow(Vector2 tip, Vec way, Color green)
    {
        var turned = way.Rotate(Rotation);
        var ahead = new Vector2((float)turned.X, (float)turned.Y);
        var side = new Vector2(-ahead.Y, ahead.X) * 10f;
        var point = tip + ahead * 3f;
        var back = tip - ahead * 12f;
        canvas.Line(back - side, point, green, 3f);
        canvas.Line(point, back + side, green, 3f);
        Callout("GAP", tip + Vector2.UnitY * 23f, ChevronsPerRing, green, true);
    }
}

/// The cosmetic layer: the trail you leave, the burst on a graze, and the flourish and the finisher
/// when your outfit is complete. It reads the fight and never changes it.
public sealed partial class ArenaRenderer
{
    private static CosmeticLookTuning CosmeticLook => Core.Tunables.Current.Cosmetics;

    private double CosmeticShare => Budget.EffectShare * (ReduceMotion ? CosmeticLook.ReduceMotionShare : 1);

    /// <summary>
    /// Never fewer than one piece: 20 at a share of 0.3 gives 6.
    /// </summary>
    private int Pieces(int full) => Math.Max(1, (int)Math.Round(full * CosmeticShare));

    private float Sway => ReduceMotion ? 0.5f : 1f;

    private float FlashCap => ReducedFlash ? 0.4f : 1f;

    /// The cosmetics' fade, dimmed for a while after a hit.
    private float CosmeticDim => (float)(cosmeticFade * (1 - CosmeticLook.HitDim
        * Math.Clamp(1 - (Time - cosmeticHitAt) / Math.Max(0.05, CosmeticLook.HitDimSeconds), 0, 1)));

    /// The outfit set the equipped look completes, or empty; recomputed only when the equipped
    /// outfit changes.
    private string FullSet
    {
        get
        {
            if (!Equals(setLook, Outfit))
            {
                setLook = Outfit;
                setDone = CompleteSet(Outfit);
            }
            return setDone;
        }
    }

    /// The first outfit set whose every item the look wears, or empty.
    public static string CompleteSet(Outfit look) => ShopCatalog.Sets
        .Where(s => s.Kind == "outfit")
        .FirstOrDefault(s => ShopCatalog.InSet(s.Id) is { Count: > 0 } kit
            && kit.All(i => look.Get(i.Slot) == i.Id))?.Id ?? "";

    /// <summary>
    /// Expects "#rrggbb". Any other length gives white, and non-hex digits make Convert throw.
    /// </summary>
    public static Color HexColor(string hex) => hex.Length == 7
        ? new Color(Convert.ToInt32(hex[1..3], 16), Convert.ToInt32(hex[3..5], 16),
            Convert.ToInt32(hex[5..7], 16)) : Color.White;

    private static Color SetAccent(string set)
    {
        var s = ShopCatalog.FindSet(set);
        return s is null ? Color.White : HexColor(s.Accent);
    }

    /// The sound cue for a cosmetic: burst_blades is cosmetic-burst-blades.
    private static string CueOf(string id) => "cosmetic-" + id.Replace('_', '-');

    /// What an outfit's trail is made of, decided by its garment.
    public static string TrailOf(Outfit look) => TrailOf(look.Garb);

    public static string TrailOf(string garb) => garb switch
    {
        "garb_corsair" => "trail_skywake",
        "garb_nebula" => "trail_stardust",
        "garb_wraith" => "trail_soulfire",
        "garb_shroud" => "trail_omen",
        "trail_coins" or "trail_chalk" or "trail_storm" or "trail_grit" => garb,
        "garb_tiny" => "look_tinysteps",
        "garb_tide" => "look_foam",
        "garb_star" => "look_constellation",
        "garb_ember" => "look_embers",
        "garb_ashen" => "look_ash",
        "garb_gilded" => "look_goldleaf",
        "garb_patron" => "look_petals",
        "garb_coral" => "look_brine",
        _ => ""
    };

    /// The burst a graze pops into, chosen by the outfit's aura.
    public static string BurstOf(Outfit look) => BurstOf(look.Aura);

    /// With the newer auras any aura is its own burst, and two tides still bursts into blades.
    private string GrazeBurstOf(string aura)
        => AuraV2 && aura != "" ? (aura == "aura_twotides" ? "burst_blades" : aura) : BurstOf(aura);

    public static string BurstOf(string aura) => aura switch
    {
        "aura_twotides" => "burst_blades",
        "burst_bulwark" or "burst_powder" or "burst_stasis" or "burst_mend" or "burst_echo"
            or "burst_blink" or "burst_chord" => aura,
        _ => ""
    };

    private void ResetCosmetics(Simulation s)
    {
        trailMarks.Clear();
        grazePops.Clear();
        finisherFx = null;
        // Starting at the player keeps the first step from counting as a jump across the arena.
        trailLast = s.Player;
        trailWalked = trailOdometer = 0;
        // -100 puts every timed effect long in the past, so none plays at the start.
        cosmeticHitAt = flourishAt = omenFlareAt = artPulseAt = lastPopAt = -100;
        cosmeticFade = 1;
    }

    /// A graze: the burst when bursts are on and the last one is far enough back (a crown always
    /// bursts); on a crown, the flourish when the outfit is whole and the familiar's call.
    private void CosmeticGraze(CloseCall e)
    {
        if (tracked is null) return;
        bool crown = SoundConductor.IsCrown(e.Chain);
        if (GrazeBurstOf(Outfit.Aura) != "" && BurstOn
            && (crown || Time - lastPopAt >= Core.Tunables.Current.Cosmetics.BurstGap))
        {
            lastPopAt = Time;
            // The offset is halved and capped at 14: an offset of 40 lands 14 out, and one of 10
            // lands 5 out.
            var m = Math.Min(e.Offset.Length * 0.5, 14); // where it happened, not the middle of her
            var at = tracked.Player + (e.Offset.Length > 1e-6
                ? e.Offset / e.Offset.Length * m
                : new Vec(e.Chain % 2 == 0 ? 11 : -11, -5));
            grazePops.Add(new GrazePop
            {
                Id = GrazeBurstOf(Outfit.Aura), At = at, Player = tracked.Player,
                Dir = e.Direction.LengthSquared > 0 ? e.Direction.Normalized : new Vec(1, 0),
                Born = Time, Chain = e.Chain, Peak = crown
            });
            if (crown && BurstOf(Outfit) != "" && !AuraVoiceOn) AudioEvent(CueOf(BurstOf(Outfit)), at);
        }
        if (!crown) return;
        if (FullSet != "")
        {
            flourishAt = Time;
            AudioEvent("cosmetic-flourish", tracked.Player);
        }
        // The familiar's call on a crown.
        if (Outfit.Familiar != "") AudioEvent(CueOf(Outfit.Familiar), familiarPos);
    }

    /// A hit: the cosmetics dim and recover.
    private void CosmeticHurt() => cosmeticHitAt = Time;

    /// The ward broke: the omens flare and the outfit's finisher plays.
    private void CosmeticWardBreak(Simulation s)
    {
        if (FullSet == "omens") omenFlareAt = Time;
        if (Outfit.Finisher == "") return;
        finisherFx = (Outfit.Finisher, WardCentre(s), WardRadius(s), Time);
        AudioEvent(CueOf(Outfit.Finisher), WardCentre(s));
    }

    private void AnimateCosmetics(Simulation s)
    {
        var look = Core.Tunables.Current.Cosmetics;
        cosmeticFade = 1;
        if (TrailOf(Outfit) != "" && Moving)
        {
            var step = (s.Player - trailLast).Length;
            trailWalked += step;
            trailOdometer += step;
            if (trailWalked >= look.TrailSpacing)
            {
                // The counter resets to zero rather than carrying the overshoot, while the
                // odometer keeps the full distance.
                trailWalked = 0;
                trailMarks.Add(new TrailMark { At = s.Player, Born = Time, Walked = trailOdometer,
                    Heat = (float)auraHeat, Seed = trailSeed++ });
            }
        }
        trailLast = s.Player;
        // V2 retires marks by their fade; legacy by age and a length cap.
        if (TrailV2)
        {
            trailMarks.RemoveAll(m => TrailFade(m) >= 1);
            while (trailMarks.Count > 160) trailMarks.RemoveAt(0);
        }
        else
        {
            // For example, a length of 300 at spacing 20 allows 15 marks times the share, never
            // fewer than 2.
            int cap = Math.Max(2, (int)(look.TrailLength / Math.Max(1, look.TrailSpacing)
                * Math.Max(JonesSprays, Budget.EffectShare)));
            trailMarks.RemoveAll(m => Time - m.Born > look.TrailSeconds);
            while (trailMarks.Count > cap) trailMarks.RemoveAt(0);
        }
        // Pops are kept for 1.5 times their burst time.
        grazePops.RemoveAll(b => Time - b.Born > look.BurstSeconds * 1.5);
        if (finisherFx is { } f && Time - f.Item4 > FinisherLife) finisherFx = null;
    }

    /// Fades the cosmetics out.
    private void FadeCosmetics(double dt)
    {
        // Fades from full to nothing in a third of a second.
        cosmeticFade = Math.Max(0, cosmeticFade - dt * 3);
    }
}
