namespace DralaLin.Core;

/// <summary>
/// The Dead Man's Duel: Iron Jack (the boss) walks the port half of the deck before his guns, Davy
/// Jones the starboard half, and the player stands between them. The seas keep order at each
/// phase's start until one captain draws first (Jack in even phases, Jones in odd); from then the
/// two answer each other half a turn apart on the duel plan, every action logged for the renderer.
/// Jack has his broadside, deck battery, powder traps and final broadside; Jones his harpoons, the
/// fire that ignites the powder, tentacles and tidal walls; boarders come over both rails. The last
/// stand has no ward and ends in Jack's final broadside, which decides the duel.
/// </summary>
internal sealed class DuelScript : IAttacks
{
    static readonly Drift JackWalk = new(40, 0.5, 230, 0.31, new Vec(-330, 0));
    static readonly Drift JonesWalk = new(40, 0.43, 230, 0.27, new Vec(330, 0), cosineY: true);

    /// <summary>Jack's guns: the port rail's seven, in the deck guns' places.</summary>
    static readonly Vec[] Guns = Enumerable.Range(0, DeckGuns.PerSide).Select(gun => DeckGuns.Position(-1, gun)).ToArray();

    /// <summary>How long the seas keep order at a phase's start, and each captain's turn per phase.</summary>
    const double Standoff = 1.5;
    static readonly double[] Turn = [3.6, 3.4, 3.4, 3.6, 3.0];

    /// <summary>What each captain does on his turns, phase by phase, in order.</summary>
    static readonly string[][] JackPlan =
    [
        ["broadside"], ["broadside", "deck battery"], ["powder traps", "deck battery"],
        ["broadside", "deck battery"], ["broadside", "powder traps", "deck battery"],
    ];
    static readonly string[][] JonesPlan =
    [
        ["harpoons"], ["harpoons"], ["ignite the powder", "tentacles"],
        ["tidal wall", "harpoons"], ["tidal wall", "harpoons", "tentacles", "ignite the powder"],
    ];

    /// <summary>The final broadside is laid this long before the last stand ends, and lands after its
    /// fuse: what is left of the phase plays the ending.</summary>
    const double FinaleLead = 4.5, FinaleFuse = 1.2;

    /// <summary>A tide wall's and a tentacle's bite.</summary>
    const double TideDamage = 150, TentacleDamage = 140;

    /// <summary>Boarders chase at this pace but keep this far off, and shoot on this clock.</summary>
    const double BoarderPace = 80, BoarderKeep = 120, BoarderReload = 2.0;

    readonly Cadence cadence = new(
    [
        // Whoever draws first opens; the other's clock starts half a turn behind.
        .. Turn.Select((turn, phase) => Cadence.Prime(phase % 2 == 0 ? "jones" : "jack", turn / 2).In(phase)),
        Cadence.Repeat("jack", run => Turn[run.PhaseIndex], run => Act(run, "jack", JackPlan)).While(Dueling),
        Cadence.Repeat("jones", run => Turn[run.PhaseIndex], run => Act(run, "jones", JonesPlan)).While(Dueling),
        Cadence.Repeat("boarders", 4.0, Board).StartAt(2.0).In(1),
        Cadence.Repeat("boarders", 6.5, Board).StartAt(3.0).In(3),
        Cadence.Repeat("boarders", 7.5, Board).StartAt(4.0).While(Dueling).In(4),
        Cadence.Repeat("final", 1000, FinalBroadside).While(run => LastStand(run) && run.PhaseTime > run.PhaseLength - FinaleLead),
    ]);

    public bool Warded(int phase) => phase != JackPlan.Length - 1;

    public void Attack(Simulation run, double dt) => cadence.Run(run, dt);

    public void Begin(Simulation run)
    {
        run.DuelTides.Clear();
        run.DuelBoarders.Clear();
        run.DuelResolved = false;
        run.DuelFinaleAt = -100;
        run.DuelGunAngles.Clear();
        foreach (var gun in Guns) run.DuelGunAngles.Add((gun, 0));
        Walk(run);
    }

    static bool LastStand(Simulation run) => run.PhaseIndex == run.Encounter.Phases.Length - 1;

    /// <summary>The captains trade turns from the first draw until the final broadside is laid.</summary>
    static bool Dueling(Simulation run) => run.PhaseTime > Standoff && !run.DuelResolved
        && !(LastStand(run) && run.PhaseTime > run.PhaseLength - FinaleLead);

    /// <summary>The captains walk their halves and watch you; tides sweep; boarders chase and shoot;
    /// guns kick as their shots leave; the final broadside lands.</summary>
    public void Tend(Simulation run, double dt)
    {
        Walk(run);
        run.DuelHeadings["jack"] = (run.Player - run.Boss).Normalized;
        if (!run.DuelResolved) run.DuelHeadings["jones"] = (run.Player - run.DuelJones).Normalized;

        foreach (var warning in run.Warnings)
            if (warning.Age + dt >= warning.Delay && Array.IndexOf(Guns, warning.Origin) >= 0)
                run.CannonFiredAt[warning.Origin] = run.Elapsed;

        foreach (var tide in run.DuelTides)
        {
            tide.Front.Tick(dt);
            if (tide.Front.CanHit && tide.Crosses(run.PlayerBefore, run.Player, dt))
            {
                tide.Hit = true;
                run.DamagePlayer(TideDamage, false, "", 0, "tide");
            }
        }
        run.DuelTides.RemoveAll(tide => tide.Age > tide.Delay + 2 * Measures.RoomHalf / tide.Speed + 0.3);

        foreach (var boarder in run.DuelBoarders)
        {
            if (!boarder.Actor.BeginTick(dt)) continue;
            boarder.Actor.Chase(run.Player - boarder.Pos, BoarderPace, BoarderKeep, dt);
            if (!boarder.Actor.Reload(dt, BoarderReload)) continue;
            double aim = Measures.AngleTo(boarder.Pos, run.Aim);
            if (boarder.Kind == "raider") run.Fire(boarder.Pos, aim, 230, "musket", "bullet");
            else run.Fire(boarder.Pos, aim, 200, "brine");
            boarder.AttackAt = run.Elapsed;
        }
        run.DuelBoarders.RemoveAll(boarder => boarder.Age >= boarder.Lifetime);

        if (run.Timers.TryGetValue("broadside", out double fuse))
        {
            if ((fuse -= dt) > 0) run.Timers["broadside"] = fuse;
            else Resolve(run);
        }
    }

    static void Walk(Simulation run)
    {
        double wider = run.Rules.Stop(run.PhaseIndex).Drift;
        run.Boss = JackWalk.At(run.Elapsed, wider);
        if (!run.DuelResolved) run.DuelJones = JonesWalk.At(run.Elapsed, wider);
    }

    /// <summary>A captain's turn: the next action of his plan for this phase, logged.</summary>
    static void Act(Simulation run, string who, string[][] plan)
    {
        var mine = plan[run.PhaseIndex];
        double phaseBegan = run.Elapsed - run.PhaseTime + Simulation.Step / 2;
        int done = run.DuelEvents.Count(e => e.Who == who && e.At > phaseBegan);
        string action = mine[done % mine.Length];
        switch (action)
        {
            case "broadside": Broadside(run); break;
            case "deck battery": DeckBattery(run); break;
            case "powder traps": PowderTraps(run); break;
            case "harpoons": Harpoons(run); break;
            case "ignite the powder": IgniteThePowder(run); break;
            case "tentacles": Tentacles(run); break;
            case "tidal wall": TidalWall(run); break;
        }
        Log(run, who, action);
    }

    static void Log(Simulation run, string who, string action)
    {
        run.DuelEvents.Add((run.Elapsed, who, action));
        run.DuelAttacks[who] = run.Elapsed;
    }

    /// <summary>Every gun fires straight across, each a tight fan of three; one stays quiet.</summary>
    static void Broadside(Simulation run)
    {
        for (int k = 0; k < Guns.Length; k++) run.DuelGunAngles[k] = (Guns[k], 0);
        foreach (var lane in DeckGuns.Lanes(-1, "ironshot", 300, 1.1, [run.Rng.Below(DeckGuns.PerSide)]))
        {
            lane.Count = 3;
            lane.Spacing = 0.05;
            run.Warnings.Add(lane);
        }
    }

    /// <summary>The guns swing onto you and fire one after another, top to bottom.</summary>
    static void DeckBattery(Simulation run)
    {
        for (int k = 0; k < Guns.Length; k++)
        {
            double aim = Measures.AngleTo(Guns[k], run.Aim);
            run.DuelGunAngles[k] = (Guns[k], aim);
            run.Warnings.Add(new WarningVolley(Guns[k], aim) { Speed = 280, Kind = "cannon", Delay = 0.7 + 0.12 * k });
        }
    }

    /// <summary>Three kegs land on and beside you.</summary>
    static void PowderTraps(Simulation run)
    {
        double turn = run.Rng.Uniform(0, Measures.Tau);
        foreach (var offset in new[] { default, Vec.Direction(turn) * 125, Vec.Direction(turn + 2.3) * 125 })
            run.Hazards.Add(new Hazard(run.ClampToArena(run.Aim + offset), 65, 2.2, "keg", 130, 6, "shard"));
    }

    /// <summary>Three harpoons at you, telegraphed from Jones.</summary>
    static void Harpoons(Simulation run)
    {
        run.Warnings.Add(new WarningVolley(run.DuelJones, Measures.AngleTo(run.DuelJones, run.Aim))
        {
            Count = LastStand(run) ? 5 : 3, Spacing = 0.18, Speed = 340, Kind = "harpoon", Delay = 0.75, Owner = "jones",
        });
    }

    /// <summary>Jones's fire finds Jack's powder: every keg on deck goes off shortly, and he lobs one
    /// of his own at you that bursts into brine.</summary>
    static void IgniteThePowder(Simulation run)
    {
        foreach (var keg in run.Hazards)
            if (keg.Kind == "keg" && !keg.Fired && keg.Delay - keg.Age > 0.6) keg.Delay = keg.Age + 0.6;
        run.Hazards.Add(new Hazard(run.Aim, 60, 1.4, "keg", 120, 6, "brine"));
    }

    /// <summary>Three tentacles rise under and beside you.</summary>
    static void Tentacles(Simulation run)
    {
        var across = Vec.Direction(run.Rng.Uniform(0, Math.PI)) * 105;
        foreach (var offset in new[] { default, across, across * -1 })
            run.Hazards.Add(new Hazard(run.ClampToArena(run.Aim + offset), 48, 1.25, "tentacle", TentacleDamage));
    }

    /// <summary>A wall of sea sweeps the deck from Jones's side (in the last stand from any side),
    /// its gap somewhere along it.</summary>
    static void TidalWall(Simulation run)
    {
        int axis = 0, sign = -1;
        if (LastStand(run) && run.Rng.Below(2) == 0) (axis, sign) = (1, run.Rng.Below(2) == 0 ? -1 : 1);
        run.DuelTides.Add(new TideWall(axis, sign, run.Rng.Uniform(-380, 380)));
    }

    /// <summary>A raider over Jack's rail and a drowned sailor over Jones's.</summary>
    static void Board(Simulation run)
    {
        run.DuelBoarders.Add(new DuelBoarder(new Vec(-470, run.Rng.Uniform(-380, 380)), "raider"));
        run.DuelBoarders.Add(new DuelBoarder(new Vec(470, run.Rng.Uniform(-380, 380)), "drowned"));
    }

    /// <summary>The guns all swing onto Jones and fire: stay off their lines until it lands.</summary>
    static void FinalBroadside(Simulation run)
    {
        for (int k = 0; k < Guns.Length; k++)
        {
            double aim = Measures.AngleTo(Guns[k], run.DuelJones);
            run.DuelGunAngles[k] = (Guns[k], aim);
            run.Warnings.Add(new WarningVolley(Guns[k], aim) { Speed = 420, Kind = "ironshot", Delay = FinaleFuse });
        }
        run.Timers["broadside"] = FinaleFuse;
        Log(run, "jack", "final broadside");
    }

    /// <summary>The broadside lands on Jones: the duel is Jack's, and the sea's works go with Jones.</summary>
    static void Resolve(Simulation run)
    {
        run.Timers.Remove("broadside");
        run.DuelResolved = true;
        run.DuelFinaleAt = run.Elapsed;
        run.DuelTides.Clear();
        run.DuelBoarders.RemoveAll(boarder => boarder.Kind != "raider");
        run.Hazards.RemoveAll(hazard => hazard.Kind == "tentacle" && !hazard.Fired);
        run.Warnings.RemoveAll(warning => warning.Owner == "jones");
    }
}
