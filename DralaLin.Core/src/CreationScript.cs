namespace DralaLin.Core;

/// <summary>
/// A custom encounter's attacks, assembled from its project. Each phase moves the theme's boss as its
/// movement says. Each enabled attack track fires its mechanic from its origin between Start and End,
/// every Interval or once: "Projectiles" are a fan of shots of the attack's
/// <see cref="CreationProject.ShotKey"/>; "Beams" charge as a <see cref="CreationCast"/> and then burn
/// as beam dangers along its rays; "Areas" are a <see cref="CreationDanger"/> of the mechanic's own
/// shape, harmless until its warning runs out. Sequence cues play their sound or animation on their
/// own clock, or on their anchor attack's trigger, release or end. A parameter the attack leaves
/// unset takes its mechanic's default from <c>Content/creation/registry.json</c>.
/// </summary>
internal sealed class CreationScript(CreationProject project) : IAttacks
{
    /// <summary>Where a stationary boss stands, and the middle of its sway.</summary>
    static readonly Vec Home = new(0, -260);

    /// <summary>An "orbit" origin goes once round the arena's centre in this many seconds.</summary>
    const double OrbitSeconds = 8;

    /// <summary>A "random" origin lies within this share of the arena's reach.</summary>
    const double RandomReach = 0.8;

    /// <summary>A danger bites a player who stays in it once a second.</summary>
    const double HitGap = 1;

    static readonly Lazy<CreationRegistry> Registry = new(() => CreationRegistry.Load());

    /// <summary>When each attack track and each unanchored cue next comes due, in phase time.</summary>
    readonly Dictionary<object, double> next = new();
    /// <summary>Anchored cues waiting out their delay, with where their event happened.</summary>
    readonly List<(double When, CreationSequenceCue Cue, Vec At)> pending = new();
    /// <summary>Once-only anchored cues already played this phase.</summary>
    readonly HashSet<CreationSequenceCue> played = new();
    /// <summary>A beam's rays after its first: they burn but leave the voicing to the first.</summary>
    readonly HashSet<CreationDanger> echoes = new();
    int casts;

    CreationPhase Phase(Simulation run) => project.Phases[run.PhaseIndex];

    public void Begin(Simulation run)
    {
        next.Clear();
        pending.Clear();
        played.Clear();
        echoes.Clear();
        run.CreationCasts.Clear();
        run.CreationDangers.Clear();
        run.CreationAnimations.Clear();
        Move(run);
    }

    public void Attack(Simulation run, double dt)
    {
        foreach (var attack in Phase(run).Attacks)
            if (attack.Enabled && Due(attack, attack.Start, attack.End, attack.Interval, attack.Once, run.PhaseTime))
                Launch(run, attack);
    }

    public void Tend(Simulation run, double dt)
    {
        Move(run);
        foreach (var cast in run.CreationCasts.ToArray())
        {
            if ((cast.Remaining -= dt) > 0) continue;
            run.CreationCasts.Remove(cast);
            for (int i = 0; i < cast.Rays.Count; i++)
            {
                var ray = cast.Rays[i];
                var beam = Danger(cast.Attack, "beam", ray.Origin, ray.Angle, 0);
                run.CreationDangers.Add(beam);
                if (i > 0) echoes.Add(beam);
            }
        }
        foreach (var danger in run.CreationDangers.ToArray())
        {
            danger.Age += dt;
            danger.HitCooldown = Math.Max(0, danger.HitCooldown - dt);
            if (danger.Shape == "wave")
            {
                danger.Radius = danger.Width + danger.Speed * Math.Max(0, danger.Age);
                danger.Inner = danger.Radius - danger.Width;
            }
            bool lead = !echoes.Contains(danger);
            if (!danger.Released && danger.Age >= 0)
            {
                danger.Released = true;
                if (lead) Happen(run, danger.Attack, "release", danger.Center);
            }
            if (danger.Age >= danger.Duration)
            {
                run.CreationDangers.Remove(danger);
                echoes.Remove(danger);
                if (lead) Happen(run, danger.Attack, "end", danger.Center);
            }
            else if (danger.Released && danger.HitCooldown <= 0 && danger.Contains(run.Player, Measures.PlayerRadius))
            {
                var attack = danger.Attack;
                danger.HitCooldown = HitGap;
                run.DamagePlayer(attack.Damage, attack.Piercing, attack.Status, attack.StatusDuration, project.ShotKey(attack.Id));
                if (run.Dead) return;
            }
        }
        foreach (var cue in Phase(run).Cues)
            if (cue.Enabled && cue.AnchorAttack == "" && Due(cue, cue.Start, cue.End, cue.Interval, cue.Once, run.PhaseTime))
                Play(run, cue, run.Boss);
        foreach (var due in pending.Where(p => p.When <= run.PhaseTime).ToList())
        {
            pending.Remove(due);
            Play(run, due.Cue, due.At);
        }
        run.CreationAnimations.RemoveAll(clip => run.PhaseTime - clip.Start > clip.Cue.Duration);
    }

    /// <summary>
    /// Stationary keeps the boss home; orbit takes it round the arena's centre at MoveRadius, from
    /// the top; sway swings it MoveRadius either side of home. MoveSpeed is in radians a second.
    /// </summary>
    void Move(Simulation run)
    {
        var phase = Phase(run);
        double turn = run.PhaseTime * phase.MoveSpeed;
        run.Boss = phase.Movement switch
        {
            "orbit" => Vec.Direction(turn - Math.PI / 2) * phase.MoveRadius,
            "sway" => Home + new Vec(Math.Sin(turn) * phase.MoveRadius, 0),
            _ => Home,
        };
    }

    /// <summary>
    /// Whether a track comes due now: first at its start, then every interval up to its end (a once
    /// track only at its start). Times missed while the boss could not attack are skipped.
    /// </summary>
    bool Due(object track, double start, double end, double interval, bool once, double now)
    {
        double at = next.GetValueOrDefault(track, start);
        if (at > now || at > end) return false;
        do at += once ? double.PositiveInfinity : interval;
        while (at <= now);
        next[track] = at;
        return true;
    }

    /// <summary>One firing of an attack: its trigger, then its shots, its charging cast or its
    /// warned danger, aimed from its origin at the player (from the boss when it starts on the
    /// player).</summary>
    void Launch(Simulation run, CreationAttack attack)
    {
        var from = Origin(run, attack);
        double aim = from.Distance(run.Aim) > 1 ? Measures.AngleTo(from, run.Aim) : Measures.AngleTo(run.Boss, run.Aim);
        Happen(run, attack, "trigger", from);
        switch (Registry.Value.Mechanics[attack.Mechanic].Family)
        {
            case "Projectiles":
                foreach (double angle in Spread(aim, attack))
                    run.Fire(from, angle, Number(attack, "speed"), project.ShotKey(attack.Id), "", Radians(Number(attack, "turn")));
                Happen(run, attack, "release", from);
                break;
            case "Beams":
                var cast = new CreationCast(attack, from, aim, Number(attack, "charge"), casts++);
                // A ray's Start is its reach, as the renderer draws it; its End, the beam's width.
                foreach (double angle in Spread(aim, attack))
                    cast.Rays.Add((from, angle, Number(attack, "length"), Number(attack, "width")));
                run.CreationCasts.Add(cast);
                break;
            default:
                // The renderer draws a box square to the arena, so a box keeps angle 0.
                run.CreationDangers.Add(Danger(attack, attack.Mechanic, from, attack.Mechanic == "box" ? 0 : aim,
                    Number(attack, "warning")));
                break;
        }
    }

    /// <summary>Where a firing starts: the boss, the player, a fixed point, a random spot the fight's
    /// generator draws, or a point going round the arena's centre at OrbitRadius.</summary>
    Vec Origin(Simulation run, CreationAttack attack)
    {
        switch (attack.Origin)
        {
            case "player": return run.Player;
            case "fixed": return new Vec(attack.X, attack.Y);
            case "orbit": return Vec.Direction(Measures.Tau * run.PhaseTime / OrbitSeconds - Math.PI / 2) * attack.OrbitRadius;
            case "random":
                // Evenly over a disc, so it lies inside a round arena as well as the square room.
                double reach = (run.ArenaRadius ?? Measures.RoomHalf) * RandomReach * Math.Sqrt(run.Rng.Random());
                return Vec.Direction(Measures.Tau * run.Rng.Random()) * reach;
            default: return run.Boss;
        }
    }

    /// <summary>Count angles about the aim, Spread apart end to end; a full turn spaces them evenly
    /// round it.</summary>
    IEnumerable<double> Spread(double aim, CreationAttack attack)
    {
        int count = (int)Number(attack, "count");
        double spread = Number(attack, "spread");
        double step = Radians(count < 2 ? 0 : spread >= 360 ? spread / count : spread / (count - 1));
        for (int i = 0; i < count; i++) yield return aim + (i - (count - 1) / 2.0) * step;
    }

    CreationDanger Danger(CreationAttack attack, string shape, Vec at, double angle, double warning) =>
        new(attack, shape, at, angle, warning, Number(attack, "duration"))
        {
            Radius = Number(attack, "radius"),
            Inner = Number(attack, "inner"),
            Width = Number(attack, "width"),
            Length = Number(attack, "length"),
            Spread = Radians(Number(attack, "spread")),
            Speed = Number(attack, "speed"),
        };

    /// <summary>
    /// An attack's trigger, release or end: its warning, release or stop sound, and the cues anchored
    /// to that moment, each after its Start delay while that falls by its End.
    /// </summary>
    void Happen(Simulation run, CreationAttack attack, string moment, Vec at)
    {
        string sound = moment switch { "trigger" => attack.WarningSound, "release" => attack.ReleaseSound, _ => attack.StopSound };
        if (sound != "") run.PlayCreationSound(sound, at, attack.SoundGain);
        double when = run.PhaseTime;
        foreach (var cue in Phase(run).Cues)
            if (cue.Enabled && cue.AnchorAttack == attack.Id && cue.AnchorEvent == moment
                && when + cue.Start <= cue.End && (!cue.Once || played.Add(cue)))
                pending.Add((when + cue.Start, cue, at));
    }

    /// <summary>A cue goes off at its origin: the boss, the player, its fixed point or where its
    /// event happened.</summary>
    static void Play(Simulation run, CreationSequenceCue cue, Vec at)
    {
        var origin = cue.Origin switch
        {
            "boss" => run.Boss,
            "player" => run.Player,
            "fixed" => new Vec(cue.X, cue.Y),
            _ => at,
        };
        if (cue.Kind == "sound") run.PlayCreationSound(cue.Sound, origin, cue.Gain);
        else run.CreationAnimations.Add(new CreationAnimationClip(cue, run.PhaseTime, origin));
    }

    /// <summary>The attack's own value, else its mechanic's default; 0 for one it doesn't have.</summary>
    static double Number(CreationAttack attack, string name) =>
        attack.Parameters.TryGetValue(name, out double value) ? value
        : Registry.Value.Mechanics[attack.Mechanic].Parameters.TryGetValue(name, out var field) ? field.Default : 0;

    static double Radians(double degrees) => degrees * Math.PI / 180;
}
