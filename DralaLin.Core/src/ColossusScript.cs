namespace DralaLin.Core;

/// <summary>
/// The Boulder Behemoth, planted in its quarry. Three rocks orbit it (the third gold); they take
/// 0.8 s to materialise and then each throws a three-shot volley at the aim whenever its clock runs
/// out, the renderer painting the lines in the clock's last half second. In the phases it heaves
/// (1, 5 and 6) its fists rise as the fault clock runs out, then a crack runs out from its feet
/// through where the player stands: the first seam slams, the rest crack after it one by one. It
/// also throws gravel fans and slow magma from its own body, each painted before it flies.
/// </summary>
internal sealed class ColossusScript : IAttacks
{
    /// <summary>The rocks' orbit about the Behemoth: radius and turn rate.</summary>
    const double Orbit = 150, Spin = 0.7;

    /// <summary>A rock's volley: three shots this far apart at this speed.</summary>
    const double RockSpread = 0.2, RockSpeed = 150;

    /// <summary>The phase the rocks sit out.</summary>
    const int Rockless = 5;

    /// <summary>A crack's seams: the first this far out from the Behemoth, each next one a step
    /// further until the wall, each with its reach; the first blows after the fuse and each next
    /// one a beat after the one before.</summary>
    const double FaultStart = 90, FaultStep = 85, FaultReach = 50, FaultFuse = 1.0, FaultBeat = 0.09, FaultDamage = 170;

    /// <summary>A gravel fan: stones, the angle between them, speed and warning.</summary>
    const int Stones = 9;
    const double StoneSpacing = 0.11, StoneSpeed = 230, GravelWait = 0.85;

    /// <summary>A magma throw: slow, wide blobs far apart.</summary>
    const int Blobs = 3;
    const double BlobSpacing = 0.45, BlobSpeed = 115, MagmaWait = 1.1;

    readonly Cadence beats = new(
        // The rocks, every phase they are raised in: quick while they are the whole fight.
        Rock(0, 2.4).In(0), Rock(1, 2.4).In(0), Rock(2, 2.4).In(0),
        Rock(0, 3.4).From(1), Rock(1, 3.4).From(1), Rock(2, 3.4).From(1),
        // Fault lines: one crack through you; shattered ground: three at once; the fall: one, often.
        Cadence.Repeat("fault", 5.0, run => Faults(run, [0])).StartAt(1.0).In(1),
        Cadence.Repeat("fault", 5.5, run => Faults(run, [-0.6, 0, 0.6])).StartAt(1.0).In(5),
        Cadence.Repeat("fault", 4.2, run => Faults(run, [0])).StartAt(1.0).In(6),
        // Thrown stone.
        Cadence.Repeat("gravel", 2.0, Gravel).StartAt(1.0).In(2),
        Cadence.Repeat("magma", 2.0, Magma).StartAt(1.0).In(3),
        Cadence.Repeat("gravel", 2.8, Gravel).StartAt(1.0).In(4),
        Cadence.Repeat("magma", 3.0, Magma).StartAt(2.4).In(4),
        Cadence.Repeat("gravel", 2.6, Gravel).StartAt(3.2).In(5),
        Cadence.Repeat("gravel", 3.2, Gravel).StartAt(2.6).In(6),
        Cadence.Repeat("magma", 3.4, Magma).StartAt(4.0).In(6));

    public void Attack(Simulation run, double dt) => beats.Run(run, dt);

    /// <summary>Raises the three rocks afresh, except in the phase they sit out.</summary>
    public void Begin(Simulation run)
    {
        run.Rocks.Clear();
        run.RockAge = 0;
        if (run.PhaseIndex == Rockless) return;
        for (int k = 0; k < Simulation.RockTimers.Length; k++) run.Rocks.Add(RockAt(run, k));
    }

    /// <summary>The rocks age and turn about the Behemoth.</summary>
    public void Tend(Simulation run, double dt)
    {
        run.RockAge += dt;
        for (int k = 0; k < run.Rocks.Count; k++) run.Rocks[k] = RockAt(run, k);
    }

    static Vec RockAt(Simulation run, int k) =>
        run.Boss + Vec.Direction(run.PhaseTime * Spin + Measures.Tau * k / Simulation.RockTimers.Length) * Orbit;

    /// <summary>Rock k's clock, open only once the rocks are solid; the three fire in turn.</summary>
    static Cadence.Repeating Rock(int k, double period) =>
        Cadence.Repeat(Simulation.RockTimers[k], period, run => RockVolley(run, k))
            .While(run => run.RocksSolid).StartAt(0.8 * (k + 1));

    /// <summary>Three shots from rock k at the aim: marble, gold from the third.</summary>
    static void RockVolley(Simulation run, int k)
    {
        var rock = run.Rocks[k];
        double aim = Measures.AngleTo(rock, run.Aim);
        for (int i = -1; i <= 1; i++) run.Fire(rock, aim + i * RockSpread, RockSpeed, k == 2 ? "gold" : "marble");
    }

    /// <summary>Cracks from the Behemoth's feet, one through the aim and one at each further turn
    /// from it, seam after seam to the wall.</summary>
    static void Faults(Simulation run, double[] turns)
    {
        double aim = Measures.AngleTo(run.Boss, run.Aim);
        foreach (double turn in turns)
        {
            var way = Vec.Direction(aim + turn);
            for (int i = 0; ; i++)
            {
                var at = run.Boss + way * (FaultStart + i * FaultStep);
                if (run.ClampToArena(at) != at) break;
                run.Hazards.Add(new Hazard(at, FaultReach, FaultFuse + i * FaultBeat, "fault", FaultDamage));
            }
        }
        run.BossAttackAt = run.Elapsed;
    }

    /// <summary>A fan of gravel thrown at the aim.</summary>
    static void Gravel(Simulation run) => Throw(run, new WarningVolley(run.Boss, Measures.AngleTo(run.Boss, run.Aim))
    {
        Kind = "shard", Style = "gravel", Count = Stones, Spacing = StoneSpacing, Speed = StoneSpeed, Delay = GravelWait,
    });

    /// <summary>Slow, wide magma thrown about the aim.</summary>
    static void Magma(Simulation run) => Throw(run, new WarningVolley(run.Boss, Measures.AngleTo(run.Boss, run.Aim))
    {
        Kind = "magma", Style = "magma", Count = Blobs, Spacing = BlobSpacing, Speed = BlobSpeed, Delay = MagmaWait,
    });

    static void Throw(Simulation run, WarningVolley volley)
    {
        run.Warnings.Add(volley);
        run.BossAttackAt = run.Elapsed;
    }
}
