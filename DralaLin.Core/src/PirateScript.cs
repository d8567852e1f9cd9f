namespace DralaLin.Core;

/// <summary>
/// Captain Jack on his skyship's deck. He paints a dashed line and fires his pistol along it, sweeps
/// cannon fire out of his own stance and fires spread volleys; he lobs fused kegs where the player
/// stands; and the deck's two rails of guns fire broadsides straight across, one gun always quiet.
/// He holds still while a line of his is painted, so the line stays true, and strolls between.
/// </summary>
internal sealed class PirateScript : IAttacks, ISetting
{
    /// <summary>The rail guns' reload, which is the broadside's period.</summary>
    const double GunCooldown = 6.5;

    /// <summary>A broadside's warning and its balls' speed. Each gun fires four balls abreast, this
    /// far apart, which closes its lane from edge to edge and meets the next gun's; the end guns'
    /// lanes run on out to the wall. Only the quiet gun's lane lets you through.</summary>
    const double BroadsideWait = 1.6, BroadsideSpeed = 260, BallGap = 30;
    const int BallsAbreast = 4;

    /// <summary>The pistol: how long its line is painted and how fast the shot flies.</summary>
    const double PistolWait = 0.8, PistolSpeed = 330;

    /// <summary>The spread volley: pellets, the angle between them, speed and warning.</summary>
    const int Pellets = 5;
    const double PelletSpacing = 0.13, PelletSpeed = 240, SpreadWait = 1.0;

    /// <summary>The cannon sweep: balls fired one after another across an arc through the aim, the
    /// first after the first wait and each next one a beat later.</summary>
    const int SweepBalls = 9;
    const double SweepStep = 0.24, SweepSpeed = 220, SweepWait = 1.1, SweepBeat = 0.07;

    /// <summary>A keg's blast reach, fuse and blast damage; it throws six shards of shrapnel, and in
    /// the last phase a second keg lands this far from the first.</summary>
    const double KegReach = 64, KegFuse = 1.5, KegDamage = 140, KegSpread = 150;
    const int KegShards = 6;

    /// <summary>His stroll about the quarterdeck, and how fast he walks back to it after standing to
    /// aim.</summary>
    static readonly Drift Stroll = new(190, 0.37, 50, 0.53, new Vec(0, -260));
    const double Pace = 140;

    /// <summary>The fourteen guns on the rails.</summary>
    static readonly Vec[] RailGuns = [.. from rail in new[] { -1, 1 } from gun in Enumerable.Range(0, DeckGuns.PerSide) select DeckGuns.Position(rail, gun)];

    public (string Id, double Cooldown)? Guns => ("gun", GunCooldown);

    readonly Cadence beats = new(
        // Boarding party: the pistol alone.
        Cadence.Repeat("aim", 1.15, Pistol).StartAt(0.8).In(0),
        // Broadsides: one rail at a time, the pistol between.
        Cadence.Repeat("broadside", GunCooldown, OneRail).StartAt(1.2).In(1),
        Cadence.Repeat("aim", 1.8, Pistol).StartAt(2.0).In(1),
        // Powder kegs: kegs at your feet, spread volleys, a broadside now and then.
        Cadence.Repeat("keg", 2.4, run => Kegs(run, 1)).StartAt(0.8).In(2),
        Cadence.Repeat("spread", 3.2, Spread).StartAt(2.0).In(2),
        Cadence.Repeat("broadside", GunCooldown, OneRail).StartAt(4.0).In(2),
        // All hands: his cannon sweeps, kegs in pairs, spreads, and both rails at once.
        Cadence.Repeat("sweep", 5.0, Sweep).StartAt(1.2).In(3),
        Cadence.Repeat("keg", 3.0, run => Kegs(run, 2)).StartAt(3.0).In(3),
        Cadence.Repeat("spread", 3.7, Spread).StartAt(4.4).In(3),
        Cadence.Repeat("broadside", GunCooldown, run => Broadside(run, [-1, 1])).StartAt(5.6).In(3));

    public void Attack(Simulation run, double dt) => beats.Run(run, dt);

    /// <summary>Notes each rail gun whose lane goes off this step (the core fires it just after), and
    /// walks Jack unless he is standing to aim.</summary>
    public void Tend(Simulation run, double dt)
    {
        foreach (var lane in run.Warnings)
            if (lane.Lane && lane.Age + dt >= lane.Delay)
                run.CannonFiredAt[RailGuns.MinBy(gun => gun.Distance(lane.Origin))] = run.Elapsed;
        if (run.Warnings.Exists(warning => !warning.Lane && warning.Origin == run.Boss)) return;
        var gap = Stroll.At(run.PhaseTime, run.Rules.Stop(run.PhaseIndex).Drift) - run.Boss;
        run.Boss += gap.Length > Pace * dt ? gap.Normalized * (Pace * dt) : gap;
    }

    /// <summary>A volley painted on Jack himself: it fires from where he stands.</summary>
    static void FromJack(Simulation run, WarningVolley volley)
    {
        run.Warnings.Add(volley);
        run.BossAttackAt = run.Elapsed;
    }

    static double AimAngle(Simulation run) => Measures.AngleTo(run.Boss, run.Aim);

    /// <summary>One pistol shot along a dashed line drawn at the aim; the line stays put.</summary>
    static void Pistol(Simulation run) => FromJack(run, new WarningVolley(run.Boss, AimAngle(run))
    {
        Kind = "pistol", Speed = PistolSpeed, Delay = PistolWait,
    });

    /// <summary>A shotgun spread centred on the aim, every pellet's path dashed.</summary>
    static void Spread(Simulation run) => FromJack(run, new WarningVolley(run.Boss, AimAngle(run))
    {
        Kind = "musket", Count = Pellets, Spacing = PelletSpacing, Speed = PelletSpeed, Delay = SpreadWait,
    });

    /// <summary>Cannon fire swept across an arc through the aim, from one side or the other, each
    /// ball's path dashed from the start.</summary>
    static void Sweep(Simulation run)
    {
        double side = run.Rng.Below(2) == 0 ? 1 : -1, aim = AimAngle(run);
        for (int i = 0; i < SweepBalls; i++)
            FromJack(run, new WarningVolley(run.Boss, aim + side * (i - (SweepBalls - 1) / 2.0) * SweepStep)
            {
                Kind = "cannon", Speed = SweepSpeed, Delay = SweepWait + i * SweepBeat,
            });
    }

    /// <summary>Fused kegs lobbed where the player stands (the second, if any, a little off), each
    /// throwing shrapnel when it blows.</summary>
    static void Kegs(Simulation run, int count)
    {
        for (int i = 0; i < count; i++)
        {
            var at = i == 0 ? run.Aim : run.Aim + Vec.Direction(run.Rng.Uniform(0, Measures.Tau)) * KegSpread;
            run.Hazards.Add(new Hazard(run.ClampToArena(at), KegReach, KegFuse, "keg", KegDamage, KegShards, "cannon"));
        }
        run.BossAttackAt = run.Elapsed;
    }

    /// <summary>A broadside from one rail, either.</summary>
    static void OneRail(Simulation run) => Broadside(run, run.Rng.Below(2) == 0 ? [-1] : [1]);

    /// <summary>Every gun on the given rails but one fires straight across; the same gun stays quiet
    /// on each rail, so its lane is the one way through.</summary>
    static void Broadside(Simulation run, int[] rails)
    {
        int quiet = run.Rng.Below(DeckGuns.PerSide);
        foreach (int rail in rails)
        {
            var lanes = DeckGuns.Lanes(rail, "cannon", BroadsideSpeed, BroadsideWait, [quiet]).ToList();
            for (int i = 0; i < lanes.Count; i++)
                foreach (double across in Abreast(i < quiet ? i : i + 1))
                    run.Warnings.Add(new WarningVolley(lanes[i].Origin + new Vec(0, across), lanes[i].Angle)
                    {
                        Kind = lanes[i].Kind, Speed = lanes[i].Speed, Delay = lanes[i].Delay, Lane = true,
                    });
        }
    }

    /// <summary>Where across its lane each of a gun's balls flies: abreast about the gun, and for the
    /// two end guns on outward until one flies along the wall.</summary>
    static IEnumerable<double> Abreast(int gun)
    {
        double edge = (BallsAbreast - 1) / 2.0 * BallGap;
        for (int i = 0; i < BallsAbreast; i++) yield return i * BallGap - edge;
        if (gun != 0 && gun != DeckGuns.PerSide - 1) yield break;
        int outward = gun == 0 ? -1 : 1;
        double wall = Measures.RoomHalf - Math.Abs(DeckGuns.Position(1, gun).Y);
        for (double across = edge + BallGap; across < wall + BallGap; across += BallGap) yield return outward * across;
    }
}
