namespace DralaLin.Core;

/// <summary>
/// A boss's attacks, the one thing the roster hands the fight. The fight calls it on every live
/// step; the script keeps its patterns on the fight's clocks (see <see cref="Cadence"/>).
/// </summary>
internal interface IAttacks
{
    /// <summary>Starts this step's new attacks. Not called while the boss is staggered or its core
    /// lies shattered.</summary>
    void Attack(Simulation run, double dt);

    /// <summary>Moves what the boss keeps in play (its pieces, walls, crews and the boss itself) on
    /// every live step.</summary>
    void Tend(Simulation run, double dt) { }

    /// <summary>A phase begins, the first included: lay out what it keeps.</summary>
    void Begin(Simulation run) { }

    /// <summary>The READY count runs before the phase goes live: play what is staged in it (an
    /// opening the script lengthened the count for).</summary>
    void Ready(Simulation run, double dt) { }

    /// <summary>Whether this phase carries an Aura Ward when the rules raise one.</summary>
    bool Warded(int phase) => true;
}

/// <summary>
/// One fight: the player, the boss and its phases, every shot and mark in play, the Resonance chain,
/// the Aura Ward and the art, stepped at a fixed 1/120 s. Everything it does follows from its
/// construction and the movement it is given, so a replay of the same inputs plays the same fight.
/// </summary>
public sealed partial class Simulation
{
    public const double Step = 1.0 / 120;

    /// <summary>The READY count before each phase goes live.</summary>
    public const double ReadySeconds = 2;

    /// <summary>How long a spent ground mark stays listed, so it can fade.</summary>
    const double SpentSeconds = 0.6;

    /// <summary>The hit flash and the half-rate regeneration after a hit.</summary>
    const double FlashSeconds = 0.18, WoundSeconds = 3;

    internal readonly PythonRandom Rng;
    readonly IAttacks script;
    readonly TouchGate contact = new(1.0);
    readonly List<(double At, Vec Pos)> trail = new();
    double streakFrom, hungerClock, lastHitAt = -100;
    bool steadied;

    public Simulation(Catalog catalog, string key, RunRules? rules = null, int seed = 27, int startPhase = 0,
        Stats? stats = null, bool noDeath = false, bool loop = false)
    {
        Catalog = catalog;
        Encounter = catalog.Encounters[key];
        Creation = catalog.Creations.GetValueOrDefault(key);
        var entry = EncounterRegistry.Get(Creation?.Theme ?? key);
        script = Creation is null ? entry.Script : new CreationScript(Creation);
        PresentationKey = entry.PresentationKey;
        Rules = rules ?? RunRules.Legacy;
        Seed = seed;
        Rng = new PythonRandom(seed);
        Stats = stats ?? new Stats();
        MaxHp = Hp = Stats.Health;
        NoDeath = noDeath;
        Loop = loop;
        Arts = Rules.Arts;
        Player = entry.PlayerStart;
        ArenaRadius = entry.ArenaRadius;
        StartPhase = Math.Clamp(startPhase, 0, Encounter.Phases.Length - 1);
        BeginPhase(StartPhase);
    }

    // ---------------------------------------------------------------- what the fight is

    public Catalog Catalog { get; }
    public Encounter Encounter { get; }
    public CreationProject? Creation { get; }
    public string PresentationKey { get; }
    public RunRules Rules { get; }
    public Stats Stats { get; }
    public int Seed { get; }
    public int StartPhase { get; }
    public bool Loop { get; }
    public bool NoDeath { get; }
    public double? ArenaRadius { get; }

    /// <summary>The official boss registrations, in registry order.</summary>
    internal static EncounterRegistration[] Roster() =>
    [
        new(new PirateScript(), "pirate", "standard-v3", true),
        new(new ColossusScript(), "colossus", "standard-v3", true),
        new(new VoidScript(), "void", "standard-v3", true),
        new(new MidasScript(), "midas", "standard-v3", true),
        new(new DuelScript(), "duel", "standard-v3", true),
        new(new UndeadScript(), "undead", "standard-v3", true, "UndeadEntry"),
    ];

    // ---------------------------------------------------------------- clocks and phases

    public double Elapsed { get; private set; }
    public double Countdown;
    public int Cycles { get; private set; }
    public bool TrainingUsed { get; private set; }
    public readonly Dictionary<string, double> Timers = new();

    public Phase Phase { get; private set; }
    public int PhaseIndex { get; private set; }
    public double PhaseTime;
    public double PhaseLength => PhaseLengthOf(PhaseIndex);
    public double PhaseEndsAt { get; private set; }
    public double PhaseProgress => Math.Clamp(PhaseTime / PhaseLength, 0, 1);
    public double PhaseRemaining => PhaseEndsAt - PhaseTime;
    public double PhaseLengthOf(int phase) => Encounter.Phases[phase].Duration;

    public readonly List<PhaseResult> Results = new();
    public bool Complete;
    public bool Dead;

    /// <summary>A pattern's clock ran (<see cref="NotifyPatternFired"/>).</summary>
    public event Action<string>? PatternFired;

    /// <summary>
    /// Runs a clock down and reports when it comes due, reloading it by the period (the overshoot
    /// carried, one fire per call). A clock never seeded comes due at once. The challenge ramp
    /// quickens every clock by the phase's weight.
    /// </summary>
    internal bool Due(string clock, double period, double dt)
    {
        double left = Timers.GetValueOrDefault(clock) - dt * (Rules.Ramp?.At(PresentationKey, PhaseIndex) ?? 1);
        bool due = left <= 0;
        Timers[clock] = due ? left + period : left;
        return due;
    }

    internal void NotifyPatternFired(string clock) => PatternFired?.Invoke(clock);

    void BeginPhase(int index)
    {
        PhaseIndex = index;
        Phase = Encounter.Phases[index];
        PhaseTime = 0;
        PhaseEndsAt = PhaseLength;
        Countdown = ReadySeconds;
        Timers.Clear();
        Bullets.Clear();
        Hazards.Clear();
        Warnings.Clear();
        steadied = false;
        hungerClock = 0;
        Results.Add(new PhaseResult(Phase.Name));
        RaiseWard();
        script.Begin(this);
    }

    void EndPhase()
    {
        Results[^1].Completed = true;
        if (DodgeChain > 0) ResetChain("phase");
        if (Loop)
        {
            Cycles++;
            BeginPhase(StartPhase);
        }
        else if (PhaseIndex + 1 < Encounter.Phases.Length) BeginPhase(PhaseIndex + 1);
        else Complete = true;
    }

    /// <summary>
    /// One fixed step. The movement wish is already turned into the world and at most 1 long.
    /// A training step (the lantern walk, the guide's examples, the fitting room) plays only what its
    /// teacher puts in play: the boss starts nothing and phases don't run out.
    /// </summary>
    public void Update(double dt, Vec movement, bool training)
    {
        if (Dead || Complete) return;
        TrainingUsed |= training;
        if (Countdown > 0)
        {
            Countdown = Math.Max(0, Countdown - dt);
            Walk(movement, dt);
            if (!training) script.Ready(this, dt);
            return;
        }
        Elapsed += dt;
        PhaseTime += dt;
        Results[^1].Seconds += dt;
        FeintTime = Math.Max(0, FeintTime - dt);
        Flash = Math.Max(0, Flash - dt);
        foreach (var affliction in Status.Keys.ToArray())
            if ((Status[affliction] -= dt) <= 0) Status.Remove(affliction);
        Walk(movement, dt);
        trail.Add((Elapsed, Player));
        if (trail.Count > 1 && trail[0].At < Elapsed - (Arts?.RecallSeconds ?? 0) - 1) trail.RemoveAt(0);
        Hp = Math.Min(MaxHp, Hp + Stats.Regeneration * dt * (Elapsed - lastHitAt < WoundSeconds ? 0.5 : 1));
        Stagger = Math.Max(0, Stagger - dt);
        if (!training)
        {
            script.Tend(this, dt);
            if (!Staggered && !WardBroken) script.Attack(this, dt);
        }
        StepWarnings(dt);
        StepBullets(dt);
        StepHazards(dt);
        contact.Tick(dt);
        if (contact.TryHit(Player.Distance(Boss) <= Encounter.ContactRadius + Measures.PlayerRadius))
            DamagePlayer(Encounter.ContactDamage);
        if (DodgeChain > 0 && Elapsed - LastGrazeTime > Rules.ChainGap) ResetChain("gap");
        Hunger(dt);
        if (!Dead && !training && PhaseTime >= PhaseEndsAt) EndPhase();
    }

    // ---------------------------------------------------------------- the player

    public Vec Player;
    /// <summary>Where the player stood before this step's move, for swept hits.</summary>
    internal Vec PlayerBefore;
    public double Hp;
    public double MaxHp { get; private set; }
    public double Flash;
    public readonly Dictionary<string, double> Status = new();

    /// <summary>The void's tide: inward above zero, outward below, turning every 6 s of a pulling
    /// phase. A creation's negative pull pushes outward throughout.</summary>
    public double GravityStrength => Phase.Pull > 0 && Math.Floor(PhaseTime / 6) % 2 == 1 ? -Phase.Pull : Phase.Pull;

    /// <summary>Where aimed attacks aim: the Feint likeness while it stands, else the player.</summary>
    public Vec Aim => FeintTime > 0 ? FeintAt : Player;

    void Walk(Vec movement, double dt)
    {
        PlayerBefore = Player;
        // Slowed wins over Gilded when both apply.
        double pace = Status.ContainsKey("slow") ? 0.55 : Status.ContainsKey("gilded") ? 0.8 : 1;
        var step = movement * Stats.MoveSpeed * pace;
        if (Countdown <= 0) step -= Player.Normalized * GravityStrength;
        Player = ClampToArena(Player + step * dt);
    }

    public Vec ClampToArena(Vec at)
    {
        double reach = (ArenaRadius ?? Measures.RoomHalf) - Measures.PlayerRadius;
        if (ArenaRadius is null) return new Vec(Math.Clamp(at.X, -reach, reach), Math.Clamp(at.Y, -reach, reach));
        return at.Length > reach ? at.Normalized * reach : at;
    }

    bool Outside(Vec at, double margin) => ArenaRadius is { } r ? at.Length > r + margin
        : Math.Abs(at.X) > Measures.RoomHalf + margin || Math.Abs(at.Y) > Measures.RoomHalf + margin;

    public static double HitRadius(Shot shot) => shot.Radius + Measures.PlayerRadius;
    public static double GrazeRadius(Shot shot) => HitRadius(shot) + StopRules.StandardBand;

    /// <summary>A kind the catalog doesn't list plays as a plain 100-damage shot of radius 6.</summary>
    internal Shot ShotOf(string kind) => Catalog.Shots.GetValueOrDefault(kind) ?? Plain;
    static readonly Shot Plain = new([255, 255, 255], 100, 6, false, "", 0);

    // ---------------------------------------------------------------- the boss

    public Vec Boss = new(0, -260);
    public Vec BossPresentationPosition => (script as IShownAt) is { } shown
        ? (Countdown > 0 || TransformationRemaining > 0 ? shown.ShownAtOpening(this) : null) ?? shown.ShownAt(this) ?? Boss
        : Boss;
    public double BossAttackAt = -100;
    public double Transformation = 1;
    public double TransformationRemaining;

    // ---------------------------------------------------------------- what is in play

    public readonly List<Bullet> Bullets = new();
    public readonly List<Hazard> Hazards = new();
    public readonly List<WarningVolley> Warnings = new();

    /// <summary>A boss shot is released.</summary>
    public event Action<AttackSound>? ShotFired;
    public event Action<Rebound>? ShotRebounded;

    /// <summary>Puts a boss shot in play and voices it.</summary>
    internal Bullet Fire(Vec from, double angle, double speed, string kind, string style = "", double turn = 0, string group = "")
    {
        var shot = new Bullet(from, Vec.Direction(angle) * speed, kind, turn) { Style = style };
        Bullets.Add(shot);
        ShotFired?.Invoke(new AttackSound(kind, from, style, group));
        return shot;
    }

    /// <summary>Count shots spread evenly around a full turn, the first at the angle.</summary>
    internal void Ring(Vec from, int count, double angle, double speed, string kind, string style = "")
    {
        for (int i = 0; i < count; i++) Fire(from, angle + Measures.Tau * i / count, speed, kind, style);
    }

    void StepWarnings(double dt)
    {
        foreach (var warning in Warnings.ToArray())
        {
            warning.Age += dt;
            if (warning.Age < warning.Delay) continue;
            Warnings.Remove(warning);
            for (int i = 0; i < warning.Count; i++)
                Fire(warning.Origin, warning.Angle + (i - (warning.Count - 1) / 2.0) * warning.Spacing,
                    warning.Speed, warning.Kind, warning.Style);
        }
    }

    void StepBullets(double dt)
    {
        var stop = Rules.Stop(PhaseIndex);
        foreach (var shot in Bullets.ToArray())
        {
            shot.Age += dt;
            if (shot.TurnRate != 0) shot.Velocity = shot.Velocity.Rotate(shot.TurnRate * dt);
            if (shot.ReturnAfter > 0 && !shot.Returned && shot.Age >= shot.ReturnAfter)
            {
                shot.Velocity *= -1;
                shot.Returned = true;
            }
            shot.Pos += shot.Velocity * dt;
            if (stop.Ricochet && !shot.Bounced && Outside(shot.Pos, 0)) Rebound(shot);
            if (shot.Age >= shot.Life || Outside(shot.Pos, 160))
            {
                Bullets.Remove(shot);
                continue;
            }
            var kind = ShotOf(shot.Kind);
            var offset = shot.Pos - Player;
            double distance = offset.Length;
            if (distance <= HitRadius(kind))
            {
                Bullets.Remove(shot);
                DamagePlayer(kind.Damage, kind.Piercing, kind.Status, kind.Duration, shot.Kind, shot.Style);
                if (Dead) return;
                continue;
            }
            if (shot.Grazed) continue;
            // The band counts once the shot is past: inside it and already moving away.
            if (distance <= HitRadius(kind) + stop.Band) shot.NearMiss = true;
            if (shot.NearMiss && offset.Dot(shot.Velocity) > 0)
            {
                shot.Grazed = true;
                AwardGraze(offset, shot.Velocity.Normalized);
            }
        }
    }

    /// <summary>The Ricochet omen: a shot leaving the arena turns back in, once.</summary>
    void Rebound(Bullet shot)
    {
        if (ArenaRadius is { } r)
        {
            var normal = shot.Pos.Normalized;
            shot.Velocity -= normal * (2 * shot.Velocity.Dot(normal));
            shot.Pos = normal * r;
        }
        else
        {
            double half = Measures.RoomHalf;
            if (Math.Abs(shot.Pos.X) > half) shot.Velocity = shot.Velocity with { X = -shot.Velocity.X };
            if (Math.Abs(shot.Pos.Y) > half) shot.Velocity = shot.Velocity with { Y = -shot.Velocity.Y };
            shot.Pos = new Vec(Math.Clamp(shot.Pos.X, -half, half), Math.Clamp(shot.Pos.Y, -half, half));
        }
        shot.Bounced = true;
        ShotRebounded?.Invoke(new Rebound(shot, shot.Pos));
    }

    void StepHazards(double dt)
    {
        double linger = Rules.Stop(PhaseIndex).Linger;
        foreach (var hazard in Hazards.ToArray())
        {
            hazard.Age += dt;
            bool inside = Player.Distance(hazard.Pos) <= hazard.Radius + Measures.PlayerRadius;
            if (!hazard.Fired && hazard.Age >= hazard.Delay)
            {
                hazard.Fired = true;
                // Half a step off the axes, where the blast circle's ticks point.
                for (int i = 0; i < hazard.BurstCount; i++)
                    Fire(hazard.Pos, Measures.Tau * (i + 0.5) / hazard.BurstCount, 170, hazard.BurstKind, hazard.BurstStyle, hazard.BurstTurn);
                if (inside) DamagePlayer(hazard.Damage, false, "", 0, hazard.Kind);
            }
            // Lingering Ground keeps a spent mark live for a while: it bites once more.
            else if (hazard.Fired && !hazard.Lingered && hazard.Age - hazard.Delay <= linger && inside)
            {
                hazard.Lingered = true;
                DamagePlayer(hazard.Damage, false, "", 0, hazard.Kind);
            }
            if (hazard.Fired && hazard.Age - hazard.Delay > Math.Max(SpentSeconds, linger)) Hazards.Remove(hazard);
            if (Dead) return;
        }
    }

    // ---------------------------------------------------------------- hits

    public int Hits { get; private set; }
    public double Damage { get; private set; }
    public int LastDamage { get; private set; }
    public int NearDeaths { get; private set; }
    public double BestStreak => Math.Max(bestStreak, Elapsed - streakFrom);
    double bestStreak;

    public event Action<PlayerHit>? PlayerHurt;

    /// <summary>
    /// One hit: defense softens it unless it pierces, a curse adds a quarter after defense, and a
    /// shot's affliction starts (or restarts) for its seconds times the stop's affliction scale.
    /// The hit breaks Resonance (Steady Chain spares the first in a phase), costs art meter and lets
    /// Regrowth mend the ward.
    /// </summary>
    public void DamagePlayer(double damage, bool piercing = false, string status = "", double duration = 0,
        string source = "contact", string style = "")
    {
        if (Dead) return;
        var stop = Rules.Stop(PhaseIndex);
        double dealt = piercing ? damage : Math.Max(0, damage - Stats.Defense);
        if (Status.ContainsKey("curse")) dealt *= 1.25;
        LastDamage = (int)Math.Round(dealt);
        Hp -= dealt;
        Damage += dealt;
        Hits++;
        Results[^1].Hits++;
        Results[^1].Damage += dealt;
        Flash = FlashSeconds;
        lastHitAt = Elapsed;
        bestStreak = BestStreak;
        streakFrom = Elapsed;
        if (status != "") Status[status] = Math.Max(Status.GetValueOrDefault(status), duration * stop.Afflictions);
        if (stop.SteadyChain && !steadied) steadied = true;
        else if (DodgeChain > 0) ResetChain("hit");
        if (Arts != null) ArtMeter = Math.Max(0, ArtMeter - Arts.HitCost);
        if (stop.Mend > 0) Mend(stop.Mend);
        bool lethal = Hp <= 0;
        if (lethal && NoDeath)
        {
            NearDeaths++;
            Hp = 1;
        }
        else if (lethal)
        {
            Hp = 0;
            Dead = true;
        }
        PlayerHurt?.Invoke(new PlayerHit(dealt, lethal, damage, source, style));
    }

    // ---------------------------------------------------------------- close dodges and Resonance

    public int Grazes { get; private set; }
    public int DodgeChain;
    public int BestChain { get; private set; }
    public double LastGrazeTime = -100;
    public int DodgeMultiplier => Math.Clamp(DodgeChain, 1, 5);

    public event Action<CloseCall>? CloseCallAwarded;
    public event Action<ChainBreak>? ChainBroken;

    /// <summary>
    /// One close dodge: chained to the last when it came within the Resonance window, paid 25 times
    /// the chain's multiplier (the part over 25 is the phase's chain bonus), filling the art meter
    /// and striking the ward.
    /// </summary>
    public void AwardGraze(Vec offset, Vec direction)
    {
        DodgeChain = DodgeChain > 0 && Elapsed - LastGrazeTime <= Rules.ChainGap ? DodgeChain + 1 : 1;
        BestChain = Math.Max(BestChain, DodgeChain);
        LastGrazeTime = Elapsed;
        hungerClock = 0;
        Grazes++;
        Results[^1].Grazes++;
        Results[^1].ChainBonus += 25 * (DodgeMultiplier - 1);
        if (Arts != null) ArtMeter = Math.Min(Arts.Full, ArtMeter + Arts.Gain(DodgeChain));
        Strike(Rules.Ward?.Strikes.At(DodgeChain) ?? 0);
        CloseCallAwarded?.Invoke(new CloseCall(DodgeChain, offset, direction));
    }

    public void ResetChain(string reason)
    {
        int length = DodgeChain;
        DodgeChain = 0;
        ChainBroken?.Invoke(new ChainBreak(reason, length));
    }

    // ---------------------------------------------------------------- score and report

    /// <summary>The run score by part, as the guide states it: survival, close dodges, the chain's
    /// extra, phases cleared with their shell and core points, the clear and hitless bonuses, and
    /// hits.</summary>
    public Dictionary<string, int> Score()
    {
        var score = new Dictionary<string, int>
        {
            ["survival"] = (int)(Elapsed * 100 + .000001),
            ["grazes"] = Grazes * 25,
            ["chain"] = Results.Sum(r => r.ChainBonus),
            ["phases"] = Results.Sum(r => (r.Completed ? 1000 : 0) + WardPoints(r)),
            ["clear"] = Complete ? 5000 : 0,
            ["hitless"] = Hitless ? 5000 : 0,
            ["hits"] = -Hits * 250,
        };
        score["total"] = Math.Max(0, score.Values.Sum());
        return score;
    }

    bool Hitless => Complete && Hits == 0 && StartPhase == 0 && !Loop
        && Results.Count == Encounter.Phases.Length && Results.All(r => r.Completed);

    int WardPoints(PhaseResult r) =>
        (r.ShellBroken ? Rules.Ward?.Layers?.ShellPoints ?? 0 : 0) + (r.WardBroken ? Rules.Ward?.Shatter.Points ?? 0 : 0);

    /// <summary>The phase a result row belongs to.</summary>
    int PhaseOf(int row) => Loop ? StartPhase : StartPhase + row;

    /// <summary>Each phase pays its own points at its own factor, the clear and hitless bonuses at
    /// the average.</summary>
    public double AuraMultiplier => Rules.Road?.Multiplier(
        Results.Select((r, i) => (PhaseOf(i), (double)(int)(r.Seconds * 100 + .000001) + 25 * r.Grazes + r.ChainBonus
            + (r.Completed ? 1000 : 0) + WardPoints(r) - 250 * r.Hits)).ToList(),
        (Complete ? 5000 : 0) + (Hitless ? 5000 : 0), Complete) ?? 1;

    /// <summary>The run as the report keeps it.</summary>
    public object Summary() => new
    {
        Encounter = Encounter.Key,
        EncounterName = Encounter.Name,
        Outcome = Complete ? "complete" : Dead ? "defeated" : "ended",
        Seconds = Elapsed,
        Hits,
        Grazes,
        Damage,
        BestDodgeChain = BestChain,
        BestStreak,
        WardBreaks = Results.Count(r => r.WardBroken),
        ShellBreaks = Results.Count(r => r.ShellBroken),
        ArtsUsed,
        Art = Arts?.Chosen.Id ?? "",
        Combo = Rules.Combo,
        Seed,
        StartPhase,
        Loop,
        NoDeath,
        Phases = Results,
    };
}
