/*
 * Plays one mechanic, chosen by Kind, as a scripted loop on a small Simulation, and starts over
 * each time Duration is reached. The constructor fixes the run rules once. Reset builds a fresh
 * world from catalog and rules and sets the start for that kind. Update turns real elapsed time
 * into fixed 1/120 s steps, and Seek rebuilds the world and replays steps up to a chosen time.
 * Each Step adds the scripted bullets, hazards, art use and movement, sets Cue, advances the world
 * one tick and raises Stepped. The fields tick, beat, accumulator and spent hold script state that
 * Reset clears.
 */
using System;
using DralaLin.Core;

namespace DralaLin.Services;

/// <summary>What the Mechanics guide shows: one mechanic against a bullet stream, on the real
/// simulation, looping. Play mechanics do what the live game does exactly; every
/// <see cref="Simulation"/> change reaches this unedited.</summary>
public sealed class MechanicExample
{
    /// <summary>
    /// Kept so every Reset can build a new Simulation, and so Stream can look up the "cannon"
    /// shot's hit radius.
    /// </summary>
    readonly Catalog catalog;
    /// <summary>
    /// Built once in the constructor and reused by every Reset, so each loop runs under the same
    /// rules.
    /// </summary>
    readonly RunRules rules;
    /// <summary>
    /// tick counts steps since the last Reset. beat counts scripted events already fired: bullets
    /// sent by Stream, or a one-off event (the curse hit, the hush ring, the recall charge, the
    /// feint volley) that is guarded by beat == 0.
    /// </summary>
    int tick, beat;
    /// <summary>
    /// Real seconds not yet used up as steps; after Update it stays below one step.
    /// </summary>
    double accumulator;
    /// <summary>
    /// Set once UseArt reports success, so SpendWhen stops trying the art after it has worked.
    /// </summary>
    bool spent;

    public string Kind { get; }
    /// <summary>The little world the example runs in.</summary>
    public Simulation? World { get; private set; }
    /// <summary>
    /// Derived from tick rather than summed, so it cannot drift: tick 60 gives 0.5 s.
    /// </summary>
    public double Time { get; private set; }
    /// <summary>
    /// Step loops back at this length: 11 s for "chain", 7 s for every other kind.
    /// </summary>
    public double Duration => Kind == "chain" ? 11 : 7;
    /// <summary>
    /// Seconds between bullets sent by Stream.
    /// </summary>
    double Beat => Kind is "ward" or "crescendo" ? 0.50 : 0.90;
    /// <summary>The aura the moment just earned showed, with when, for the toast.</summary>
    public int LastAura { get; private set; }
    /// <summary>
    /// -100 stands for "no award yet"; the close-call handler sets it to Time, so a toast can
    /// measure how long ago the award came.
    /// </summary>
    public double AwardAt { get; private set; } = -100;
    public string Cue { get; private set; } = "";

    /// <summary>Every stepped tick, after the simulation has moved.</summary>
    public event Action<Simulation, double>? Stepped;

    /// <summary>The stock meter shows art mechanics; Arts mode brings a named art of any
    /// kind, so the example hands it that art.</summary>
    static bool ShowsArt(string kind) => kind == "meter"
        || Art.Named(kind) is not null;

    /// <summary>
    /// Reset runs at the end, so World is never null once construction is done.
    /// </summary>
    public MechanicExample(Catalog catalog, string kind)
    {
        this.catalog = catalog;
        Kind = kind;
        // For a kind that names an art, that art's id. For "meter" with no art of that name,
        // Art.Named returns null and Hush's id is used instead. Every other kind gets an empty id.
        rules = RunRules.Fresh(Tunables.Current, RunMode.Arts, false, null,
            ShowsArt(kind) ? Art.Named(kind)?.Id ?? Art.Hush.Id : "");
        Reset();
    }

    /// <summary>Starting again at the top, and becomes the example's world.</summary>
    public void Reset()
    {
        // Countdown 0 starts play at once. The boss sits far off, 4000 units up, unless the
        // "shotgun" setup moves it.
        World = new Simulation(catalog, "pirate", rules, 27, 0) { Countdown = 0, Player = new Vec(0, 0), Boss = new Vec(0, -4000) };
        // Hooked on each new world. The award is 25 × the dodge multiplier at that moment, so a
        // multiplier of 3 gives 75.
        World.CloseCallAwarded += (CloseCall _) => { LastAura = 25 * World.DodgeMultiplier; AwardAt = Time; };
        tick = beat = 0;
        Time = accumulator = 0;
        LastAura = 0;
        AwardAt = -100;
        Cue = "Watch the example";
        spent = false;
        // Each kind's starting state. The checks are independent, and a kind that matches none
        // keeps the plain world.
        if (Kind == "healing") World.Hp = 350;
        if (Kind == "ward") World.HangWard(70, false);
        if (Kind == "crescendo") World.HangWard(70, true);
        if (Kind == "meter") World.ArtMeter = World.Arts.Full * 0.7;
        // A full meter lets the first SpendWhen succeed.
        if (Kind is "hush" or "recall" or "crescendo" or "feint")
            World.ArtMeter = World.Arts.Full;
        if (Kind == "recall") World.Player = new Vec(-170, 0);
        // Stored under the kind's own name, which is the key the slow/gilded branch in Step checks
        // with ContainsKey.
        if (Kind is "slow" or "gilded") { World.Player = new Vec(-220, 0); World.Status[Kind] = 4; }
        if (Kind == "curse") World.Status["curse"] = 6;
        if (Kind == "shotgun")
        {
            World.Player = new Vec(0, 48);
            World.Boss = new Vec(-250, 0);
            World.Warnings.Add(new WarningVolley(World.Boss, 0) { Count = 3, Spacing = 0.32, Speed = 180, Delay = 2, Lane = true });
        }
        if (Kind == "explosive")
            World.Hazards.Add(new Hazard(new Vec(-70, 0), 75, 2.5, "keg", 90, 8, "cannon"));
    }

    public void Update(double seconds)
    {
        // The clamp ignores negative time and caps one call at 0.1 s, which is about 12 steps. The
        // 1e-12 margin keeps rounding error from dropping a step that is due.
        accumulator += Math.Clamp(seconds, 0, 0.1);
        while (accumulator + 1e-12 >= 1.0 / 120)
        {
            accumulator -= 1.0 / 120;
            Step();
        }
    }

    /// <summary>Re-runs from the start to where it was: a simulation can't rewind.</summary>
    public void Seek(double seconds)
    {
        Reset();
        // The clamp keeps the replay under Duration, so Step never wraps during a seek. For
        // example, 2.5 s gives floor(2.5 × 120) = 300 steps. The accumulator is left at zero.
        var steps = (int)Math.Floor(Math.Clamp(seconds, 0, Duration - 1.0 / 120) / (1.0 / 120));
        for (int i = 0; i < steps; i++) Step();
    }

    void Stream(int target)
    {
        // Sends at most one bullet per call, once Time reaches 0.5 + beat × Beat, until beat
        // reaches target. With Beat 0.90 the bullets come at 0.5 s, 1.4 s, 2.3 s and so on.
        if (beat >= target || Time < 0.5 + beat * Beat) return;
        // Offset 7 past the hit radius from the player's Y, so a shot moving right at 240 passes
        // just clear of the hitbox, as a close dodge.
        var y = World!.Player.Y + Simulation.HitRadius(catalog.Shots["cannon"]) + 7;
        World.Bullets.Add(new Bullet(new Vec(-160, y), new Vec(240, 0), "cannon"));
        beat++;
    }

    void SpendWhen(bool now) { if (!spent && now) spent = World!.UseArt(); }

    void Step()
    {
        // Half a step of tolerance absorbs float error at the end of the loop. The accumulator is
        // carried over because Reset zeroes it, and Update's loop still owes those steps.
        if (Time >= Duration - 1.0 / 240) { var carry = accumulator; Reset(); accumulator = carry; }
        tick++;
        Time = tick * (1.0 / 120);
        // Zero means no movement unless a branch below sets a direction.
        var wish = new Vec();
        if (Kind is "hitbox" or "chain" or "ward" or "meter")
        {
            // Bullets per loop: 1 for hitbox, 9 for ward, 7 for meter, 6 for chain.
            Stream(Kind == "hitbox" ? 1 : Kind == "ward" ? 9 : Kind == "meter" ? 7 : 6);
            Cue = World!.DodgeChain > 0 ? $"Resonance {World.DodgeChain} / {World.DodgeMultiplier}x points"
                : "Let the shot pass close to your feet";
            // Grazes have happened but the chain has dropped back to zero, so the chain has
            // lapsed.
            if (Kind == "chain" && World!.Grazes > 0 && World.DodgeChain == 0)
                Cue = "Resonance faded";
            // Checked in order: a broken ward, then a shell still holding, then a bare core whose
            // chain is below CoreResonance, and otherwise the core's remaining value.
            if (Kind == "ward")
                Cue = World.WardBroken ? "The core shatters" : World.ShellHolds
                    ? World.Grazes > 0 ? $"Shell {World.Shell:0} / {World.ShellMax:0}" : "Close dodges strike the boss's ward"
                    : World.DodgeChain < Tunables.Current.Ward.CoreResonance ? "The bare core needs Resonance"
                    : $"Core {World.Ward:0} left";
            if (Kind == "meter")
                Cue = World!.ArtFull ? "The meter is full: the art is ready"
                    : $"Close dodges fill the art meter: {World.ArtMeter / World.Arts.Full:P0}";
        }
        else if (Kind == "explosive")
        {
            // Moves right between 0.3 s and 1.05 s to get out of the keg's circle.
            if (Time is > 0.3 and < 1.05) wish = new Vec(1, 0);
            Cue = Time < 2.5 ? "Leave the filling circle" : "Keep clear of the fragments";
        }
        else if (Kind == "shotgun")
            Cue = Time < 2.0 ? "Dashed lines show the incoming spread" : "Hold the gap between shots";
        else if (Kind is "slow" or "gilded")
        {
            // Walks right from x = -220 until x reaches 230, so the status slowdown shows while it
            // lasts.
            if (World!.Player.X < 230) wish = new Vec(1, 0);
            Cue = World.Status.ContainsKey(Kind) ? "Movement while the effect is active" : "Effect expired / normal speed";
        }
        else if (Kind == "curse")
        {
            // One hit of 100, fired at 1 s; the cue then shows the damage the world reports.
            if (beat == 0 && Time >= 1) { World!.DamagePlayer(100); beat++; }
            Cue = Time < 1 ? "The next hit deals extra damage" : $"100 damage - 30 defense, then x1.25 = {World!.LastDamage} HP";
        }
        else if (Kind == "hush")
        {
            if (beat == 0 && Time >= 0.3)
            {
                // Ten shots spaced Tau/10 apart on a circle of radius 170, each moving inward at
                // 120. Hush fires at 1.35 s, when they are about 170 − 1.05 × 120 = 44 from the
                // centre.
                for (int i = 0; i < 10; i++)
                {
                    var direction = Vec.Direction(i * Math.Tau / 10);
                    World!.Bullets.Add(new Bullet(direction * 170, direction * -120, "cannon"));
                }
                beat++;
            }
            SpendWhen(Time >= 1.35);
            Cue = spent ? $"Hush: {World!.ShotsHushed} shots quieted" : "Shots close in";
        }
        else if (Kind == "recall")
        {
            if (Time < 1.5) wish = new Vec(1, 0);
            if (beat == 0 && Time >= 1.5)
            {
                // The charge is placed on the player at 1.5 s, after the walk; Recall is spent at
                // 1.9 s.
                World!.Hazards.Add(new Hazard(World.Player, 75, 1.3, "keg", 90, 0, "cannon"));
                beat++;
            }
            SpendWhen(Time >= 1.9);
            Cue = spent ? "Recall: back where you stood"
                : Time < 1.5 ? "The footprints show where Recall would land" : "A charge lands at your feet";
        }
        else if (Kind == "crescendo")
        {
            Stream(6);
            // The art is spent only once the world reports CrescendoStrike above zero.
            SpendWhen(World!.CrescendoStrike > 0);
            Cue = World.WardBroken ? "Crescendo breaks the core"
                : World.DodgeChain < Tunables.Current.Ward.CoreResonance ? "Build Resonance for the bare core" : "Crescendo strikes";
        }
        else if (Kind == "feint")
        {
            SpendWhen(Time >= 0.6);
            // After the feint is spent, the player steps up until 1.6 s, leaving the likeness
            // behind.
            if (spent && Time < 1.6) wish = new Vec(0, 1);
            if (beat == 0 && Time >= 1.2)
            {
                var at = new Vec(-260, 0);
                // Fired from (-260, 0) toward World.Aim, so the shots follow the aim point instead
                // of the player's new spot.
                World!.Warnings.Add(new WarningVolley(at, Measures.AngleTo(at, World.Aim)) { Count = 3, Spacing = 0.20, Speed = 220, Delay = 1 });
                beat++;
            }
            Cue = !spent ? "Spend Feint where you stand"
                : World!.FeintTime > 0 ? "Aimed attacks aim at your likeness" : "The likeness fades";
        }
        else if (Kind == "healing") Cue = "HP regenerates over time";
        World!.Update(1.0 / 120, wish, true);
        // Raised after the world has moved, with the same fixed step length.
        Stepped?.Invoke(World, 1.0 / 120);
    }
}
