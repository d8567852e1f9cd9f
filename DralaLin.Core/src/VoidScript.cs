namespace DralaLin.Core;

/// <summary>
/// The Cosmic Jellyfish, drifting between the stars. It sends out rings of stars with one gap in
/// each, opens rifts where the player stands and plants blooms that burst into sparks curling as
/// they fly. In the phases with a pull the core turns its tide (<see cref="Simulation.GravityStrength"/>)
/// every 6 s; the script only keeps the Jellyfish drifting and starts what it throws.
/// </summary>
internal sealed class VoidScript : IAttacks
{
    /// <summary>A ring: slots around the full turn, how many neighbouring slots are left out to make
    /// its gap, and its speed.</summary>
    const int RingSlots = 32, RingGap = 4;
    const double RingSpeed = 150;

    /// <summary>A rift at the player's feet: reach, fuse, damage.</summary>
    const double RiftReach = 58, RiftFuse = 1.0, RiftDamage = 150;

    /// <summary>A bloom: reach, fuse, blast damage and its sparks. The first lands on the aim, any
    /// others somewhere within the given ring about it.</summary>
    const double BloomReach = 46, BloomFuse = 1.4, BloomDamage = 130, BloomNear = 90, BloomFar = 210;
    const int BloomSparks = 10;

    /// <summary>Its drift above the middle, and how fast it swims back to it.</summary>
    static readonly Drift Sway = new(170, 0.31, 70, 0.47, new Vec(0, -210));
    const double Pace = 120;

    readonly Cadence beats = new(
        // Starfall, then rings through the tide and the rifts.
        Cadence.Repeat("ring", 1.8, Ring).StartAt(0.6).In(0),
        Cadence.Repeat("ring", 2.2, Ring).StartAt(0.8).In(1),
        Cadence.Repeat("ring", 2.8, Ring).StartAt(1.6).In(2),
        Cadence.Repeat("rift_player", 1.6, Rift).StartAt(0.8).In(2),
        // Bloom: blooms in pairs, rifts now and then, on the tide.
        Cadence.Repeat("bloom", 2.6, run => Blooms(run, 2)).StartAt(0.8).In(3),
        Cadence.Repeat("rift_player", 2.6, Rift).StartAt(2.1).In(3),
        // Supernova: all of it.
        Cadence.Repeat("ring", 2.4, Ring).StartAt(0.6).In(4),
        Cadence.Repeat("rift_player", 2.2, Rift).StartAt(1.4).In(4),
        Cadence.Repeat("bloom", 3.4, run => Blooms(run, 1)).StartAt(2.2).In(4));

    public void Attack(Simulation run, double dt) => beats.Run(run, dt);

    /// <summary>The Jellyfish swims toward its drift, wider under the Restless omen.</summary>
    public void Tend(Simulation run, double dt)
    {
        var gap = Sway.At(run.PhaseTime, run.Rules.Stop(run.PhaseIndex).Drift) - run.Boss;
        run.Boss += gap.Length > Pace * dt ? gap.Normalized * (Pace * dt) : gap;
    }

    /// <summary>A ring of stars from the Jellyfish with one gap at a random turn: every slot but the
    /// gap's, all in the same step from the same point, so the renderer finds the gap.</summary>
    static void Ring(Simulation run)
    {
        double turn = run.Rng.Uniform(0, Measures.Tau);
        for (int i = RingGap; i < RingSlots; i++)
            run.Fire(run.Boss, turn + Measures.Tau * i / RingSlots, RingSpeed, "star");
        run.BossAttackAt = run.Elapsed;
    }

    /// <summary>A rift opening under the aim.</summary>
    static void Rift(Simulation run)
    {
        run.Hazards.Add(new Hazard(run.ClampToArena(run.Aim), RiftReach, RiftFuse, "rift", RiftDamage));
        run.BossAttackAt = run.Elapsed;
    }

    /// <summary>Blooms, the first on the aim and the rest near it; each bursts into sparks that turn
    /// as they fly (the core gives "bloom" shards their turn and the "spark" style).</summary>
    static void Blooms(Simulation run, int count)
    {
        for (int i = 0; i < count; i++)
        {
            var at = i == 0 ? run.Aim
                : run.Aim + Vec.Direction(run.Rng.Uniform(0, Measures.Tau)) * run.Rng.Uniform(BloomNear, BloomFar);
            run.Hazards.Add(new Hazard(run.ClampToArena(at), BloomReach, BloomFuse, "bloom", BloomDamage, BloomSparks, "star"));
        }
        run.BossAttackAt = run.Elapsed;
    }
}
