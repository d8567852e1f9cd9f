namespace DralaLin.Core;

/// <summary>
/// Undead Captain Jack aboard his haunted ship. His encounter is defined in code (UndeadEntry) and
/// each phase does what its hint and description there promise. The fight opens with the summon:
/// before the READY count the captain rises from human to undead. Then: ghost sailors rising in
/// pairs, rotating soul streams (six arms from the second phase), committed cutlass rushes that
/// later turn back for a returning pass, storm windows whose lightning spares only a shelter (a
/// lane, then a pocket, then a moving storm eye), the three haunted portraits' paired volleys,
/// crossfire from both rails of cannon, and soul kegs thrown where you stand that leave black
/// fire. The last phase ends in the captain's last stand: the storm spent, rushes without rest.
/// </summary>
internal sealed class UndeadScript : IAttacks, ISetting
{
    /// <summary>How long the captain takes to rise, before the READY count.</summary>
    const double Opening = 4;

    /// <summary>Where he hovers between rushes, and how fast he glides back to it.</summary>
    static readonly Drift Hover = new(210, 0.37, 60, 0.53, new Vec(0, -250));
    const double Glide = 260;

    /// <summary>Where ghost sailors rise, two by two, mirrored across the deck.</summary>
    static readonly Vec[] Berths = [new(-380, -140), new(380, -140), new(-420, 180), new(420, 180), new(-210, 410), new(210, 410)];

    /// <summary>A soul stream's length, its rate and the shots' speed.</summary>
    const double Channel = 3.2, StreamEvery = 0.16, StreamSpeed = 160;

    /// <summary>A rush runs past where you stood by this much; its return waits this long.</summary>
    const double Overrun = 200, EchoDelay = 0.6, Recover = 0.4;

    /// <summary>How long a spent strike shows "STORM FADING".</summary>
    const double StormFades = 0.8;

    /// <summary>The captain's last stand begins this far into the last phase; the storm is spent by
    /// then.</summary>
    const double LastStand = 22, LastStorm = LastStand - 4.5;

    const double CutlassDamage = 170, FireDamage = 85, FireEvery = 0.5;

    public void AddsToCatalog(Catalog catalog) => UndeadEntry.AddTo(catalog);

    readonly Cadence cadence = new(
    [
        Cadence.Repeat("soul", StreamEvery, Stream).While(run => run.Timers.ContainsKey("spiral")),
        // The waking dead
        Cadence.Repeat("summon", 6.0, Summon).StartAt(0.6).In(0),
        Cadence.Repeat("streams", 8.0, Channelling).StartAt(3.5).In(0),
        Cadence.Repeat("cutlass", 5.0, Rush).StartAt(5.0).SkipIf(Busy).In(0),
        // Storm windows
        Cadence.Repeat("summon", 5.0, Summon).StartAt(0.5).In(1),
        Cadence.Repeat("streams", 6.5, Channelling).StartAt(2.5).In(1),
        Cadence.Repeat("storm", 8.0, Storm).StartAt(1.5).In(1),
        // The watching dead
        Cadence.Repeat("portraits", 3.4, Portraits).StartAt(1.0).In(2),
        Cadence.Repeat("crossfire", 6.5, Crossfire).StartAt(3.0).In(2),
        Cadence.Repeat("cutlass", 5.5, Rush).StartAt(2.0).SkipIf(Busy).In(2),
        // Cursed cargo
        Cadence.Repeat("storm", 7.5, Storm).StartAt(1.0).In(3),
        Cadence.Repeat("soul_keg", 3.0, SoulKeg).StartAt(2.0).In(3),
        Cadence.Repeat("summon", 7.5, Summon).StartAt(4.0).In(3),
        // Eye of the storm, then the last stand
        Cadence.Repeat("storm", 4.2, Storm).StartAt(0.8).While(run => run.PhaseTime < LastStorm).In(4),
        Cadence.Repeat("soul_keg", 3.0, SoulKeg).StartAt(1.5).In(4),
        Cadence.Repeat("cutlass", 6.0, Rush).StartAt(3.0).While(run => run.PhaseTime <= LastStand).SkipIf(Busy).In(4),
        Cadence.Repeat("last_stand", 2.6, Rush).After(LastStand).SkipIf(Busy).In(4),
        Cadence.Repeat("streams", 6.0, Channelling).After(LastStand).In(4),
    ]);

    public void Attack(Simulation run, double dt) => cadence.Run(run, dt);

    /// <summary>Each phase starts on a clear deck. The fight's own start stages the rise: the READY
    /// count waits for it.</summary>
    public void Begin(Simulation run)
    {
        run.Lightning.Clear();
        run.Cutlass.Clear();
        run.GhostCrew.Clear();
        run.BurningDeck.Clear();
        if (run.Elapsed > 0 || run.Cycles > 0) return;
        run.Boss = Hover.At(0);
        if (run.PhaseIndex != 0) return;
        run.TransformationRemaining = Opening;
        run.Countdown += Opening;
    }

    /// <summary>The rise: the curse takes him from human (0) to undead (1) as the opening runs out.
    /// Until the first step he stands as the menu shows him, risen.</summary>
    public void Ready(Simulation run, double dt)
    {
        if (run.TransformationRemaining <= 0) return;
        run.TransformationRemaining = Math.Max(0, run.TransformationRemaining - dt);
        run.Transformation = 1 - run.TransformationRemaining / Opening;
    }

    public void Tend(Simulation run, double dt)
    {
        TendRushes(run, dt);
        TendStorm(run, dt);
        TendCrew(run, dt);
        TendFire(run, dt);

        if (run.Timers.TryGetValue("spiral", out double channel))
        {
            if ((channel -= dt) > 0) run.Timers["spiral"] = channel;
            else run.Timers.Remove("spiral");
        }
        foreach (var warning in run.Warnings)
            if (warning.Lane && warning.Age + dt >= warning.Delay) run.CannonFiredAt[warning.Origin] = run.Elapsed;
    }

    /// <summary>Rushes age and cut; one that wants its return queues it as it ends; he rides the
    /// blade, then glides back to his hover.</summary>
    static void TendRushes(Simulation run, double dt)
    {
        var band = run.Rules.Stop(run.PhaseIndex).Band;
        foreach (var rush in run.Cutlass.ToArray())
        {
            rush.Age += dt;
            double clearance = rush.Clearance(run.PlayerBefore, run.Player, dt);
            if (!rush.Hit && clearance <= 0)
            {
                rush.Hit = true;
                run.DamagePlayer(CutlassDamage, false, "", 0, "cutlass");
            }
            else if (clearance <= band) rush.NearMiss = true;
            bool past = rush.Age >= rush.Delay + CutlassRush.Duration;
            if (past && rush.NearMiss && !rush.Hit && !rush.Grazed)
            {
                rush.Grazed = true;
                var lane = rush.To - rush.From;
                run.AwardGraze(Measures.ClosestPoint(run.Player, rush.From, rush.To) - run.Player, lane.Normalized);
            }
            if (past && !rush.Echo && !rush.EchoQueued && Returns(run))
            {
                rush.EchoQueued = true;
                run.Cutlass.Add(new CutlassRush(rush.To, rush.From, EchoDelay, echo: true));
            }
        }
        run.Cutlass.RemoveAll(rush => rush.Age >= rush.Delay + CutlassRush.Duration + Recover);

        if (run.Cutlass.Count > 0)
        {
            var last = run.Cutlass[^1];
            run.Boss = last.Position(last.Age);
            return;
        }
        var home = Hover.At(run.Elapsed, run.Rules.Stop(run.PhaseIndex).Drift);
        var way = home - run.Boss;
        run.Boss = way.Length <= Glide * dt ? home : run.Boss + way.Normalized * Glide * dt;
    }

    /// <summary>The watching dead and the eye of the storm turn back for a second pass.</summary>
    static bool Returns(Simulation run) => run.PhaseIndex is 2 or 4;

    static bool Busy(Simulation run) => run.Cutlass.Count > 0;

    /// <summary>Strikes charge, land once on whoever is outside the shelter, then fade.</summary>
    static void TendStorm(Simulation run, double dt)
    {
        foreach (var strike in run.Lightning)
        {
            strike.Age += dt;
            if (strike.Age >= strike.Delay) strike.Fired = true;
            if (strike.Active && !strike.Hit && strike.Dangerous(run.Player))
            {
                strike.Hit = true;
                run.DamagePlayer(ShelterLightning.Damage, false, "", 0, "lightning");
            }
        }
        run.Lightning.RemoveAll(strike => strike.Age >= strike.Delay + strike.HoldDuration + StormFades);
    }

    /// <summary>Ghost sailors drift after you and shoot on their clock: one wisp while the dead
    /// wake, a fan of three once the storm comes.</summary>
    static void TendCrew(Simulation run, double dt)
    {
        foreach (var ghost in run.GhostCrew)
        {
            if (!ghost.Actor.BeginTick(dt)) continue;
            ghost.Actor.Chase(run.Player - ghost.Pos, 30, 200, dt);
            if (!ghost.Actor.Reload(dt, 2.1)) continue;
            double aim = Measures.AngleTo(ghost.Pos, run.Aim);
            int shots = run.PhaseIndex == 0 ? 1 : 3;
            for (int k = 0; k < shots; k++) run.Fire(ghost.Pos, aim + (k - (shots - 1) / 2.0) * 0.2, 175, "ghost_wisp");
            ghost.AttackAt = run.Elapsed;
        }
        run.GhostCrew.RemoveAll(ghost => ghost.Age >= GhostSailor.Lifetime);
    }

    /// <summary>A soul keg that bursts leaves black fire where it lay; the fire burns whoever stands
    /// in it.</summary>
    static void TendFire(Simulation run, double dt)
    {
        foreach (var keg in run.Hazards)
            if (keg.Kind == "soul_keg" && !keg.Fired && keg.Age + dt >= keg.Delay)
                run.BurningDeck.Add(new BlackFire(keg.Pos, 80));
        double breath = run.Timers.GetValueOrDefault("burn") - dt;
        foreach (var fire in run.BurningDeck) fire.Age += dt;
        run.BurningDeck.RemoveAll(fire => fire.Age >= BlackFire.Lifetime);
        if (breath <= 0 && run.BurningDeck.Any(fire => fire.Active && fire.Touches(run.Player)))
        {
            run.DamagePlayer(FireDamage, false, "", 0, "black_fire");
            breath = FireEvery;
        }
        run.Timers["burn"] = Math.Max(0, breath);
    }

    /// <summary>Two ghost sailors rise at a mirrored pair of berths.</summary>
    static void Summon(Simulation run)
    {
        int pair = run.Rng.Below(Berths.Length / 2);
        for (int berth = 2 * pair; berth <= 2 * pair + 1; berth++)
            run.GhostCrew.Add(new GhostSailor(Berths[berth], berth));
        run.SummonAt = run.Elapsed;
    }

    /// <summary>He opens a soul stream: arms of embers turning about him for a while.</summary>
    static void Channelling(Simulation run)
    {
        run.Timers["spiral"] = Channel;
        run.BossAttackAt = run.Elapsed;
    }

    /// <summary>One pulse of the stream: four arms while the dead wake, then six, turning faster.</summary>
    static void Stream(Simulation run)
    {
        int arms = run.PhaseIndex == 0 ? 4 : 6;
        double turned = (run.PhaseIndex == 0 ? 0.8 : 1.15) * run.PhaseTime;
        for (int arm = 0; arm < arms; arm++)
            run.Fire(run.Boss, turned + Measures.Tau * arm / arms, StreamSpeed, "soul_ember", group: "spiral");
    }

    /// <summary>A committed rush: from where he stands, through where you stand, and on past it.</summary>
    static void Rush(Simulation run)
    {
        var from = run.Boss;
        var way = run.Aim - from;
        var to = from + way.Normalized * Math.Max(300, way.Length + Overrun);
        double reach = Measures.RoomHalf - 40;
        to = new Vec(Math.Clamp(to.X, -reach, reach), Math.Clamp(to.Y, -reach, reach));
        run.Cutlass.Add(new CutlassRush(from, to));
    }

    /// <summary>A storm window: a safe lane across the deck, then a pocket, then the storm eye that
    /// moves on from the last one, tighter.</summary>
    static void Storm(Simulation run)
    {
        int row = run.Rng.Below(3);
        switch (run.PhaseIndex)
        {
            case 1:
                run.Lightning.Add(new ShelterLightning(row, 3.0, 135, hold: 1.3));
                return;
            case 3:
                run.Lightning.Add(new ShelterLightning(row, 3.0, 130, run.Rng.Uniform(-300, 300), 150, 0.8));
                return;
        }
        double x = run.Rng.Uniform(-300, 300);
        if (run.Lightning.Count > 0 && run.Lightning[^1] is { SafeX: double was } eye)
        {
            row = Math.Clamp(eye.SafeRow + run.Rng.Below(3) - 1, 0, 2);
            double step = run.Rng.Below(2) == 0 ? -220 : 220;
            x = Math.Abs(was + step) <= 340 ? was + step : was - step;
        }
        run.Lightning.Add(new ShelterLightning(row, 2.6, 110, x, 120, 0.8));
    }

    /// <summary>Two of the three portraits load a volley together, each aimed at you.</summary>
    static void Portraits(Simulation run)
    {
        int skipped = run.Rng.Below(3);
        for (int portrait = 0; portrait < 3; portrait++)
        {
            if (portrait == skipped) continue;
            var at = Simulation.PortraitPosition(portrait);
            run.Warnings.Add(new WarningVolley(at, Measures.AngleTo(at, run.Aim))
            {
                Count = 3, Spacing = 0.14, Speed = 250, Kind = "ghost_pistol", Delay = 1.1, Owner = "portrait",
            });
        }
    }

    /// <summary>Both rails of cannon fire across the deck at each other, a beat apart, each with a
    /// quiet gun of its own.</summary>
    static void Crossfire(Simulation run)
    {
        int port = run.Rng.Below(DeckGuns.PerSide);
        int starboard = (port + 2 + run.Rng.Below(4)) % DeckGuns.PerSide;
        run.Warnings.AddRange(DeckGuns.Lanes(-1, "ghost_cannon", 260, 1.2, [port]));
        run.Warnings.AddRange(DeckGuns.Lanes(1, "ghost_cannon", 260, 1.6, [starboard]));
        run.BossAttackAt = run.Elapsed;
    }

    /// <summary>A soul keg lobbed where you stand: move, and its fire blocks the way back.</summary>
    static void SoulKeg(Simulation run)
    {
        run.Hazards.Add(new Hazard(run.ClampToArena(run.Aim), 70, 1.5, "soul_keg", 130, 8, "soul_ember"));
        run.BossAttackAt = run.Elapsed;
    }
}
