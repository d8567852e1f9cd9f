using DralaLin.Core;

namespace DralaLin.Presentation;

/// <summary>
/// Turns the fight's happenings into one-shot sounds, played once each. Listens to the
/// simulation's events and keeps its own record of what has already been voiced.
/// </summary>
public sealed class SoundConductor
{
    private Simulation? tracked;
    private int lastRocks;
    private int phase;
    private int cycles;
    private bool begun;
    private bool ended;
    private bool refused;
    private bool best;
    private Vec lastBoss;
    private (Action<Simulation> Attach, Action<Simulation> Detach)[]? listeners;

    // Events collected since the last step.
    private readonly List<AudioCue> cues = new();
    private readonly List<AttackSound> shots = new();
    private readonly List<PlayerHit> hits = new();
    private readonly List<int> dodges = new();
    private readonly List<ChainBreak> breaks = new();
    private readonly List<WardStrike> strikes = new();
    private readonly List<WardBreak> shatters = new();
    private readonly List<(string Name, Vec At, double Gain)> authored = new();
    private readonly Dictionary<string, double> cooldown = new();
    private readonly HashSet<WarningVolley> seenWarnings = new();
    private readonly HashSet<Hazard> firedHazards = new();
    private readonly HashSet<ShelterLightning> struck = new();
    /// <summary>The age at which each charging lightning strike last clicked.</summary>
    private readonly Dictionary<ShelterLightning, double> charged = new();
    private readonly HashSet<CutlassRush> rushes = new();
    private readonly HashSet<GhostSailor> ghosts = new();
    private readonly HashSet<RoyalDecree> decrees = new();
    private readonly HashSet<TideWall> tides = new();
    private readonly HashSet<BlackFire> fires = new();
    private readonly HashSet<DuelBoarder> boarders = new();
    /// <summary>When each shot key began sounding and when it was last heard.</summary>
    private readonly Dictionary<string, (double Since, double Last)> streams = new();
    /// <summary>Picks the timing, gain, pitch and pan of the ambient accents.</summary>
    private readonly Random accents = new(7);
    private double nextAccent = 4;
    /// <summary>The player's cosmetic aura voice; empty when there is none.</summary>
    public string AuraVoice = "";
    /// <summary>Voices that should hold for as long as something is happening rather than
    /// fire once. Replaced wholesale each tick: a voice left out fades, one added starts.</summary>
    public readonly Dictionary<string, double> Loops = new();
    /// <summary>Where in its range a looping voice sits, 0 to 1.</summary>
    public readonly Dictionary<string, double> LoopPitch = new();
    private double lastFaultFire = -10, faultTimer = 9, faultGroupAt = -10;

    private static readonly double[] Ladder = { 0, 2, 4, 7, 9, 12, 14, 16 };

    public SoundConductor()
    {
    }

    /// <summary>True once the fight has ended and its closing cues have been given.</summary>
    public bool Ending => ended;

    public void Prime(Simulation sim)
    {
        Track(sim);
        // A fight already past its countdown is marked as begun, so fight-begin does not play.
        begun = sim.Countdown <= 0;
    }

    public string PirateSabres = "off";
    private double lastTurnIn = 9;

    /// <summary>The crown link of the resonance ladder: every full way around it.</summary>
    public static bool IsCrown(int chain) => chain > 0 && chain % Ladder.Length == 0;

    /// <summary>The chain length at which the ladder crowns.</summary>
    public static int CrownLink => Ladder.Length;

    /// <summary>
    /// Chain 1 maps to 0 and gives -0.25. Chain 8 gives 16/12 - 0.25 ≈ 1.08, and chain 9 wraps back
    /// to -0.25. Chains of 0 or less also give -0.25.
    /// </summary>
    public static double LadderPitch(int chain)
        => chain > 0 ? Ladder[(chain - 1) % Ladder.Length] / 12.0 - 0.25 : -0.25;

    /// <summary>The voice family of an aura or burst cosmetic; empty for anything else.</summary>
    public static string VoiceOf(string aura)
    {
        if (aura.StartsWith("aura_"))
            return aura.Substring(5);
        if (aura.StartsWith("burst_"))
            return aura.Substring(6);
        return "";
    }

    private (Action<Simulation> Attach, Action<Simulation> Detach)[] Listeners => listeners ??= new (Action<Simulation>, Action<Simulation>)[]
    {
        (run => run.ShotFired += OnShot, run => run.ShotFired -= OnShot),
        (run => run.PlayerHurt += OnHit, run => run.PlayerHurt -= OnHit),
        (run => run.CloseCallAwarded += OnDodge, run => run.CloseCallAwarded -= OnDodge),
        (run => run.ChainBroken += OnBreak, run => run.ChainBroken -= OnBreak),
        (run => run.WardStruck += OnStrike, run => run.WardStruck -= OnStrike),
        (run => run.WardShattered += OnShatter, run => run.WardShattered -= OnShatter),
        (run => run.CreationSound += OnAuthored, run => run.CreationSound -= OnAuthored),
    };

    /// <summary>Follows a new simulation, dropping the old one's handlers and everything
    /// remembered about it.</summary>
    public void Track(Simulation sim)
    {
        // Step calls Track every step, so returning early here for the same simulation is what
        // keeps the remembered state alive between steps.
        if (ReferenceEquals(tracked, sim))
            return;
        // The old simulation's handlers come off before the new ones go on, so its late events
        // cannot land in these lists.
        if (tracked is { } previous)
            foreach (var (_, detach) in Listeners)
                detach(previous);
        tracked = sim;
        foreach (var (attach, _) in Listeners)
            attach(sim);
        shots.Clear();
        hits.Clear();
        dodges.Clear();
        breaks.Clear();
        strikes.Clear();
        shatters.Clear();
        authored.Clear();
        cooldown.Clear();
        seenWarnings.Clear();
        firedHazards.Clear();
        struck.Clear();
        charged.Clear();
        rushes.Clear();
        ghosts.Clear();
        decrees.Clear();
        tides.Clear();
        fires.Clear();
        boarders.Clear();
        streams.Clear();
        nextAccent = 4;
        // The baselines come from the new simulation, so rocks, phase and boss position it already
        // has do not sound as changes on the first step.
        lastRocks = sim.Rocks.Count;
        phase = sim.PhaseIndex;
        cycles = sim.Cycles;
        begun = ended = refused = best = false;
        Loops.Clear();
        LoopPitch.Clear();
        Tension = 0;
        lastFaultFire = faultGroupAt = -10;
        faultTimer = 9;
        lastBoss = sim.Boss;
        lastStep = sim.Elapsed;
        bossSpeed = 0;
    }

    private static void Forget<T>(HashSet<T> voiced, IEnumerable<T> live)
        => voiced.RemoveWhere(item => !live.Contains(item));

    private void OnShot(AttackSound e)
    {
        // At most 64 shots are kept per step, and extra ones are dropped.
        if (shots.Count < 64)
            shots.Add(e);
    }

    private void OnAuthored(string name, Vec at, double gain)
    {
        // At most 16 authored sounds are kept per step.
        if (authored.Count < 16)
            authored.Add((name, at, gain));
    }

    private void OnHit(PlayerHit e) => hits.Add(e);
    private void OnDodge(CloseCall e) => dodges.Add(e.Chain);
    private void OnBreak(ChainBreak e) => breaks.Add(e);
    private void OnStrike(WardStrike e) => strikes.Add(e);
    private void OnShatter(WardBreak e) => shatters.Add(e);

    /// <summary>
    /// Turns what is on screen and what has just happened into cues: new shots, new
    /// warnings, health falling and the restart. Called every step.
    /// </summary>
    public List<AudioCue> Step(Simulation sim, string state, bool closeCallSounds, double rotation, string? scene = null)
    {
        Track(sim);
        cues.Clear();
        if (state is "playing" or "tutorial")
        {
            if (!begun && sim.Countdown <= 0)
            {
                begun = true;
                cues.Add(new AudioCue("fight-begin", 0.8, 3, 0, 0, 0));
            }
            if (sim.PhaseIndex != phase || sim.Cycles != cycles)
            {
                (phase, cycles) = (sim.PhaseIndex, sim.Cycles);
                cues.Add(new AudioCue("phase-turn", 1.0, 4, 0, 0, 0));
            }
            // Plain families sort before streamed keys, because false orders before true.
            foreach (var group in shots.GroupBy(x => ShotKey(x, scene ?? sim.PresentationKey)).OrderBy(g => g.Key.EndsWith(StreamMark, StringComparison.Ordinal)))
            {
                // A key not heard before starts its run now. Its last-heard time lies far back, so
                // the run also restarts after any silence longer than 0.33 s.
                var (since, last) = streams.GetValueOrDefault(group.Key, (sim.Elapsed, -100));
                if (sim.Elapsed - last > 0.33)
                    since = sim.Elapsed;
                streams[group.Key] = (since, sim.Elapsed);
                // A sound that keeps going is spaced out and quieter, so it cannot turn into
                // a machine-gun loop.
                bool sustained = sim.Elapsed - since > 0.50;
                if (!Ready("shot-" + group.Key, sustained ? 0.20 : 0.07, sim.Elapsed))
                    continue;
                var shot = group.First();
                // For example, three shots give 0.55 + 0.24 = 0.79, and six or more reach the cap
                // of 1.0. A sustained run then scales that by 0.55, so 0.79 becomes about 0.43.
                var voice = Math.Min(1.0, 0.55 + 0.08 * group.Count()) * (sustained ? 0.55 : 1.0);
                bool streamed = group.Key.EndsWith(StreamMark, StringComparison.Ordinal);
                string sound = "shot-" + (streamed ? group.Key[..^StreamMark.Length] : group.Key);
                // A sustained run swaps its pitch between -0.04 and 0.03 every 0.2 s. A streamed
                // key plays its family's sound but also passes the full key.
                cues.Add(new AudioCue(sound, voice, 2, Pan(sim, shot.Position, rotation), sustained ? sim.Elapsed * 5 % 2 < 1 ? -0.04 : 0.03 : 0, 0, streamed ? "shot-" + group.Key : ""));
            }
            EncounterCues(sim, rotation);
            Accent(sim, scene ?? sim.PresentationKey);
            foreach (var (name, at, gain) in authored)
                if (Ready(name, 0.05, sim.Elapsed))
                    cues.Add(new AudioCue(name, Math.Clamp(gain, 0, 1.5), 2, Pan(sim, at, rotation), 0, 0));
            foreach (var volley in sim.Warnings)
                if (seenWarnings.Add(volley) && !volley.Lane && Ready("tell", 0.22, sim.Elapsed))
                    cues.Add(new AudioCue("tell", 0.55, 2, Pan(sim, volley.Origin, rotation), volley.Owner == "jones" ? -0.2 : 0, 0));
            Forget(seenWarnings, sim.Warnings);
            foreach (var hazard in sim.Hazards)
                if (hazard.Fired && firedHazards.Add(hazard))
                {
                    // Colossus faults in the newer set skip the shared blast cooldown.
                    if (NewSounds && hazard.Kind == "fault" && (scene ?? sim.PresentationKey) == "colossus")
                        FaultFired(sim, hazard, rotation);
                    else if (Ready("blast", 0.07, sim.Elapsed))
                        cues.Add(new AudioCue("blast", 0.8, 3, Pan(sim, hazard.Pos, rotation), 0, 0));
                }
            Forget(firedHazards, sim.Hazards);
            // A cosmetic aura voice, when there is one, replaces the resonance ladder's sounds
            // and adds its own rise just before the crown.
            string key = NewSounds && AuraVoice != "" ? AuraVoice : "";
            // Dodges are still cleared at the end of the step when these sounds are off.
            if (closeCallSounds)
                foreach (var chain in dodges)
                {
                    if (IsCrown(chain))
                        cues.Add(new AudioCue(key != "" ? "cosmetic-peak-" + key : "resonance-crown", 0.8, 3, 0, 0, 0));
                    // This fires on chains 7, 15 and so on, one link before each crown.
                    if (key != "" && chain % Ladder.Length == Ladder.Length - 1)
                        cues.Add(new AudioCue("cosmetic-rise-" + key, 0.7, 3, 0, 0, 0));
                    if (Ready("resonance", 0.05, sim.Elapsed))
                    {
                        // For example, chain 3 gives degree 2, a ladder step of 4, pitch ≈ 0.083
                        // and gain 0.65.
                        int degree = (chain - 1) % Ladder.Length;
                        cues.Add(new AudioCue(
                            key != "" ? "cosmetic-voice-" + key : "resonance",
                            0.55 + 0.05 * degree, 3, 0, Ladder[degree] / 12.0 - 0.25, 0));
                    }
                }
            foreach (var chainBreak in breaks)
                if (chainBreak.Reason == "gap" && chainBreak.Length >= 4)
                    cues.Add(new AudioCue("resonance-fade", 0.5, 2, 0, 0, 0));
            var look = Tunables.Current.WardLook;
            foreach (var strike in strikes)
                if (Ready("ward-tick", 0.04, sim.Elapsed))
                    cues.Add(new AudioCue("ward-tick", look.StrikeGain, 2, 0, Math.Min(look.StrikePitchMax, (strike.Chain - 1) * look.StrikePitchStep), 0));
            // Shatters have no cooldown, so each one is voiced.
            foreach (var _ in shatters)
                cues.Add(new AudioCue("ward-shatter", look.ShatterGain, 5, 0, 0, 0));
            if (refused)
                cues.Add(new AudioCue("sigil-empty", 0.5, 2, 0, 0, 0));
            if (NewSounds)
                NewCues(sim, rotation, scene ?? sim.PresentationKey);
        }
        else if (NewSounds)
        {
            // Nothing should carry over the gap between a fight ending and the next one.
            Loops.Clear();
            Tension = 0;
        }
        // Hits are voiced in every state, not only during play.
        foreach (var hit in hits)
            cues.Add(new AudioCue(hit.Lethal ? "fall" : hit.Incoming >= 140 ? "hurt-heavy" : "hurt", 1.0, 5, 0, 0, 0));
        // The ending latches once. A death closes the fight without its own cue here, because the
        // fatal hit already played "fall".
        if (!ended)
        {
            if (sim.Complete || sim.Dead)
            {
                ended = true;
                if (sim.Complete && !sim.TrainingUsed)
                    cues.Add(new AudioCue("boss-defeat", 1.0, 5, 0, 0, 0));
                if (sim.Complete && !sim.TrainingUsed)
                    cues.Add(new AudioCue("victory", 1.0, 5, 0, 0, 0.3));
            }
        }
        if (best)
            cues.Add(new AudioCue("best", 0.9, 5, 0, 0, 1.2));
        // Events are cleared in every state, so anything that arrives outside play is dropped
        // rather than held.
        shots.Clear();
        hits.Clear();
        dodges.Clear();
        breaks.Clear();
        strikes.Clear();
        shatters.Clear();
        authored.Clear();
        best = refused = false;
        return cues;
    }

    public void PersonalBest() => best = true;
    public void Refused() => refused = true;

    private void EncounterCues(Simulation sim, double rotation)
    {
        foreach (var bolt in sim.Lightning)
        {
            if (bolt.Age < bolt.Delay)
            {
                // The clicks quicken as the strike charges.
                double charge = Math.Clamp(bolt.Age / Math.Max(0.1, bolt.Delay), 0, 1);
                // The click gap shrinks from 0.55 s at the start to 0.12 s at full charge. At half
                // charge it is about 0.44 s.
                double interval = 0.55 - 0.43 * charge * charge;
                // A bolt clicks as soon as it is first seen.
                if (!charged.TryGetValue(bolt, out var lastClick) || bolt.Age - lastClick >= interval)
                {
                    charged[bolt] = bolt.Age;
                    cues.Add(new AudioCue("storm-charge", 0.35 + 0.65 * charge, 3, 0, charge * 0.5 - 0.1, 0));
                }
            }
            else if (struck.Add(bolt))
                cues.Add(new AudioCue("thunder", 1.0, 5, 0, 0, 0));
        }
        Forget(struck, sim.Lightning);
        // The keys are copied first, because the dictionary cannot change while it is being
        // enumerated.
        foreach (var gone in charged.Keys.Where(k => !sim.Lightning.Contains(k)).ToList())
            charged.Remove(gone);

        foreach (var rush in sim.Cutlass)
            if (rush.Age >= rush.Delay && rushes.Add(rush))
                cues.Add(new AudioCue("cutlass-rush", 0.8, 3, Pan(sim, rush.From, rotation), 0, 0));
        Forget(rushes, sim.Cutlass);

        foreach (var ghost in sim.GhostCrew)
            if (ghosts.Add(ghost) && Ready("ghost-rise", 0.3, sim.Elapsed))
                cues.Add(new AudioCue("ghost-rise", 0.6, 2, Pan(sim, ghost.Pos, rotation), 0, 0));
        Forget(ghosts, sim.GhostCrew);

        foreach (var decree in sim.RoyalDecrees)
            if (decree.Age >= decree.Delay && decrees.Add(decree))
                cues.Add(new AudioCue("decree", 0.9, 4, Pan(sim, decree.Pos, rotation), 0, 0));
        Forget(decrees, sim.RoyalDecrees);

        foreach (var tide in sim.DuelTides)
            if (tide.Age >= tide.Delay && tides.Add(tide) && Ready("tide-surge", 0.2, sim.Elapsed))
                cues.Add(new AudioCue("tide-surge", 0.8, 3, 0, 0, 0));
        Forget(tides, sim.DuelTides);

        foreach (var fire in sim.BurningDeck)
            if (fire.Active && fires.Add(fire) && Ready("fire-catch", 0.15, sim.Elapsed))
                cues.Add(new AudioCue("fire-catch", 0.6, 2, Pan(sim, fire.Pos, rotation), 0, 0));
        Forget(fires, sim.BurningDeck);

        foreach (var boarder in sim.DuelBoarders)
            if (boarders.Add(boarder) && Ready("boarder-land", 0.2, sim.Elapsed))
                cues.Add(new AudioCue("boarder-land", 0.6, 2, Pan(sim, boarder.Pos, rotation), 0, 0));
        Forget(boarders, sim.DuelBoarders);

        // Only a growing rock count slams. The count is still updated when the cooldown swallows
        // the sound.
        if (sim.Rocks.Count > lastRocks && Ready("rock-slam", 0.25, sim.Elapsed))
            cues.Add(new AudioCue("rock-slam", 0.8, 3, 0, 0, 0));
        lastRocks = sim.Rocks.Count;
    }

    /// <summary>An occasional ambient sound for the scene, at a random gap, gain, pitch and pan.</summary>
    private void Accent(Simulation sim, string scene)
    {
        if (sim.Elapsed < nextAccent)
            return;
        // After the first accent at 4 s, accents come 6 to 13 s apart. Track resets the time but
        // not the seeded generator, so its sequence carries on.
        nextAccent = sim.Elapsed + 6 + accents.NextDouble() * 7;
        double gain = 0.7 + accents.NextDouble() * 0.3;
        double pitch = accents.NextDouble() * 0.1 - 0.05;
        // The pan spans -0.6 to 0.6.
        cues.Add(new AudioCue("amb-" + scene, gain, 1, accents.NextDouble() * 1.2 - 0.6, pitch, 0, ""));
    }

    /// <summary>
    /// The classic sound family for a shot kind.
    /// </summary>
    public static string Family(string kind) => kind switch
    {
        "marble" or "boulder" or "shard" or "fault" or "gold" or "slam" => "stone",
        "cannon" or "musket" or "pistol" or "ironshot" or "keg" => "iron",
        "coin" or "royal_coin" or "midas_touch" => "gild",
        "harpoon" or "brine" or "tentacle" => "tide",
        "fire" => "ember",
        "lightning" => "spark",
        _ => kind.StartsWith("ghost") || kind.StartsWith("soul") ? "spirit" : "astral"
    };

    /// <summary>The newer sound family: some scenes voice a shot by its style, the rest
    /// fall back to the classic family.</summary>
    public static string NewFamily(AttackSound shot, string scene) => (scene, shot.Style) switch
    {
        ("duel", "sword") => "blade",
        ("duel", "bullet") => "pistol",
        ("colossus", "gravel") => "gravel",
        ("colossus", "magma") => "magma",
        _ => Family(shot.Kind)
    };

    /// <summary>The pirate scene's unstyled shots voiced as sabres, as far as the
    /// PirateSabres setting allows; null where it does not apply.</summary>
    private string? JackBlade(AttackSound shot, string scene)
    {
        // Only unstyled shots in the pirate scene, with the setting at "all" or "arc", are
        // affected.
        if (PirateSabres is not ("all" or "arc") || scene != "pirate" || shot.Style != "")
            return null;
        if (shot.Kind == "pistol")
            return PirateSabres == "all" ? "sabre" : null;
        // Cannon shots at exactly X = ±480 keep their usual family.
        return shot.Kind == "cannon" && Math.Abs(shot.Position.X) != 480 ? "sabre-arc" : null;
    }

    private string ShotKey(AttackSound shot, string scene)
    {
        // The sabre override applies only in the newer set.
        string family = NewSounds ? JackBlade(shot, scene) ?? NewFamily(shot, scene) : Family(shot.Kind);
        bool fan = SeparateStreams && shot.Group == "spiral";
        // A spiral fan gets its own stream when streams are kept separate.
        return fan ? family + StreamMark : family;
    }

    private const string StreamMark = "~stream";

    /// <summary>
    /// The time is recorded only when the call passes, so a refused call does not push the window
    /// back. Every kind of cue shares this one table, so an authored name equal to a built-in key
    /// also shares its cooldown.
    /// </summary>
    private bool Ready(string key, double gap, double now)
    {
        if (cooldown.TryGetValue(key, out var last) && now - last < gap)
            return false;
        cooldown[key] = now;
        return true;
    }

    /// <summary>Left and right by where the sound comes from against the player.</summary>
    private static double Pan(Simulation s, Vec at, double rotation)
        => Math.Clamp((at - s.Player).Rotate(rotation).X / 600, -0.75, 0.75);

    /// <summary>A fault going off in the colossus scene: the first of a group slams, the
    /// rest crack, each a little lower.</summary>
    private void FaultFired(Simulation sim, Hazard h, double rotation)
    {
        // A fault more than 0.5 s after the previous one starts a new group. The starting value of
        // -10 makes the first fault a group start.
        bool first = sim.Elapsed - lastFaultFire > 0.5;
        lastFaultFire = sim.Elapsed;
        if (first)
        {
            cues.Add(new AudioCue("colossus-slam", 1.0, 5, Pan(sim, sim.Boss, rotation) * 0.5, 0, 0));
            return;
        }
        // The pitch falls 0.04 for each fired fault, including this one, and bottoms out at -0.16.
        double pitch = -0.04 * Math.Min(4, sim.Hazards.Count(x => x.Kind == "fault" && x.Fired));
        cues.Add(new AudioCue("colossus-fissure", 1.0, 4, Pan(sim, h.Pos, rotation), pitch, 0));
    }

    /// <summary>
    /// Selects the newer sound set, with looping voices and tension.
    /// </summary>
    public bool NewSounds;
    /// <summary>
    /// Gives spiral fans their own stream rather than blending them into their family.
    /// </summary>
    public bool SeparateStreams;
    /// <summary>How close a telegraphed moment is, 0 to 1.</summary>
    public double Tension;

    /// <summary>
    /// When the boss's speed was last measured, and that speed.
    /// </summary>
    private double lastStep, bossSpeed;

    private void NewCues(Simulation sim, double rotation, string scene)
    {
        Loops.Clear();
        LoopPitch.Clear();
        Tension = 0;
        bool live = !sim.Complete && !sim.Dead && sim.Countdown <= 0;
        double step = sim.Elapsed - lastStep;
        if (step > 0)
        {
            // The speed is in units per second, and the 0.001 floor guards a zero step.
            bossSpeed = sim.Boss.Distance(lastBoss) / Math.Max(0.001, step);
            lastBoss = sim.Boss;
            lastStep = sim.Elapsed;
        }
        // A frame with no time passed keeps the last speed while the fight runs.
        else if (!live)
            bossSpeed = 0;
        double speed = bossSpeed;
        if (sim.DodgeChain > 0)
            Loops["aura-hum"] = Math.Clamp(sim.DodgeChain / 24.0, 0, 1);

        switch (scene)
        {
            case "colossus":
                if (sim.Rocks.Count > 0)
                    Loops["colossus-orbit"] = (sim.RocksSolid ? 0.7 : 0.35) + 0.1 * sim.Rocks.Count;

                // Warn once as the fault timer enters its last second.
                double timer = sim.Timers.GetValueOrDefault("fault", 9);
                // This catches the timer crossing into its last second. It is true only when the
                // previous value was outside that range, and a missing timer reads as 9.
                bool settling = timer > 0 && timer < 1.0 && (faultTimer <= 0 || faultTimer >= 1.0);
                if (settling && sim.PhaseIndex is 1 or 5 or 6 && live) cues.Add(new("colossus-heave", 1.0, 4, 0, 0, 0));
                faultTimer = timer;
                var pending = sim.Hazards.Where(x => x.Kind == "fault" && !x.Fired).ToList();
                if (pending.Count > 0 && sim.Elapsed - faultGroupAt > 1.5)
                {
                    faultGroupAt = sim.Elapsed;
                    // The drop is set to start 0.42 s before the soonest pending fault. A lead of
                    // 1.0 gives 0.58, and any lead under 0.42 gives 0.
                    double lead = pending.Min(x => x.Delay - x.Age);
                    // Timed so the drop lands with the first pending fault.
                    cues.Add(new("colossus-drop", 1.0, 3, 0, 0, Math.Max(0, lead - 0.42)));
                }
                // For example, a timer at 0.3 gives a tension of 0.7.
                if (timer > 0 && timer < 1.0 && (sim.PhaseIndex is 1 or 5 or 6))
                    Tension = Math.Max(Tension, 1 - timer);
                break;

            case "undead":
                // Silent once the fight is over.
                if (!live && sim.Countdown <= 0) break;
                Loops["undead-lantern"] = 0.8;
                // The tail reaches its top of 1.0 at a boss speed of 195 or more.
                Loops["undead-tail"] = 0.25 + Math.Clamp(speed / 260, 0, 0.75);
                break;

            case "void":
                // A gravity strength of 60 or more, either way, gives 0.8.
                if (!sim.Complete) Loops["void-tide"] = 0.5 + 0.3 * Math.Clamp(Math.Abs(sim.GravityStrength) / 60, 0, 1);
                if (sim.Phase.Pull != 0 && live)
                {
                    // This is the time left until the next 6-second mark of the phase.
                    double returning = 6 - sim.PhaseTime % 6;
                    if (returning < 1.2 && lastTurnIn >= 1.2)
                        cues.Add(new AudioCue("void-tide-turn", 1.0, 2, 0, 0, Math.Max(0, returning - 1.2)));
                    // This is updated only while the pull runs and the fight is live.
                    lastTurnIn = returning;
                }
                break;
        }

        // With the ward broken, tension rises over the last second of the phase.
        double turning = sim.PhaseEndsAt - sim.PhaseTime;
        if (sim.WardBroken && turning > 0 && turning < 1.0)
            Tension = Math.Max(Tension, 1 - turning);
    }
}
