using System;
using System.Collections.Generic;
using System.Linq;

namespace DralaLin.Core;

/// <summary>
/// When a pattern fires. Each phase plays the beats that cover it.
/// </summary>
public sealed class Cadence
{
    public abstract class Beat
    {
        /// <summary>Lowest phase that sees this beat. Zero for them all.</summary>
        private int lowest;
        /// <summary>Highest phase that does.</summary>
        private int highest = int.MaxValue;

        internal abstract void Play(Simulation run, double dt);

        internal bool Covers(int phase) => lowest <= phase && phase <= highest;

        /// <summary>Only in one phase.</summary>
        public Beat In(int phase) { lowest = highest = phase; return this; }
        /// <summary>Only from this phase on.</summary>
        public Beat From(int phase) { lowest = phase; highest = int.MaxValue; return this; }
    }

    private sealed class PrimeBeat(string clock, double seconds) : Beat
    {
        /// <summary>
        /// TryAdd does nothing once the clock exists, so playing every frame seeds a fresh clock
        /// once.
        /// </summary>
        internal override void Play(Simulation run, double dt) => run.Timers.TryAdd(clock, seconds);
    }

    private sealed class WorkBeat(Action<Simulation, double> work) : Beat
    {
        internal override void Play(Simulation run, double dt) => work(run, dt);
    }

    /// <summary>
    /// A clock and the pattern it keeps. The clock keeps running whether or not the pattern is
    /// declined, so a declined beat comes round every period but is skipped rather than fired.
    /// </summary>
    public sealed class Repeating : Beat
    {
        private readonly string clock;
        private readonly Func<Simulation, double> period;
        private readonly Action<Simulation> act;
        /// <summary>
        /// Only one gate: a later While or After replaces an earlier one. After is strict, so at
        /// exactly phaseSeconds the gate stays shut.
        /// </summary>
        private Func<Simulation, bool>? gate;
        private Func<Simulation, bool>? veto;
        private double? opening;

        internal Repeating(string clock, Func<Simulation, double> period, Action<Simulation> act)
        {
            this.clock = clock;
            this.period = period ?? throw new ArgumentNullException(nameof(period));
            this.act = act ?? throw new ArgumentNullException(nameof(act));
        }

        /// <summary>Nothing happens unless this holds.</summary>
        public Repeating While(Func<Simulation, bool> open) { gate = open; return this; }
        /// <summary>Only once a fixed time has been spent in the current phase.</summary>
        public Repeating After(double phaseSeconds) => While(run => run.PhaseTime > phaseSeconds);
        /// <summary>Play the first beat at a moment other than straight away.</summary>
        public Repeating StartAt(double seconds) { opening = seconds; return this; }
        /// <summary>A beat that comes round can be declined rather than played. Checked when the
        /// beat comes round, not when it is first turned.</summary>
        public Repeating SkipIf(Func<Simulation, bool> blocked) { veto = blocked; return this; }

        internal override void Play(Simulation run, double dt)
        {
            // A closed gate returns before Due, so Due is never called for this clock while the
            // gate stays shut.
            if (gate is not null && !gate(run)) return;
            // TryAdd seeds the clock only if it is absent, so the opening counts from the first
            // frame the gate is open.
            if (opening is { } seconds) run.Timers.TryAdd(clock, seconds);
            if (!run.Due(clock, period(run), dt)) return;
            // Declined, not skipped: the due beat stays spent.
            if (veto is not null && veto(run)) return;
            act(run);
            // Reported only when the pattern actually ran, not when the veto declined it.
            run.NotifyPatternFired(clock);
        }
    }

    public static Beat Prime(string clock, double seconds) => new PrimeBeat(clock, seconds);

    /// <summary>One pattern that keeps turning at a rate.</summary>
    public static Repeating Repeat(string clock, double period, Action<Simulation> act)
        => new(clock, _ => period, act);

    /// <summary>One whose rate is read from the simulation each frame.</summary>
    public static Repeating Repeat(string clock, Func<Simulation, double> period, Action<Simulation> act)
        => new(clock, period, act);

    /// <summary>Work done every frame in each phase it covers.</summary>
    public static Beat Always(Action<Simulation, double> work) => new WorkBeat(work);

    private readonly Beat[] beats;
    private readonly Dictionary<int, Beat[]> perPhase = new();

    public Cadence(params Beat[] beats) => this.beats = beats;

    public void Run(Simulation run, double dt)
    {
        var phase = run.PhaseIndex;
        Beat[] mine;
        // One roster script plays every fight of its boss, and fights may run side by side (a
        // replay check beside the game), so the cache is filled under its lock.
        lock (perPhase)
            if (!perPhase.TryGetValue(phase, out mine))
            {
                // Filtered once per phase and cached, so In or From calls made after a phase first
                // runs never reach it.
                mine = beats.Where(beat => beat.Covers(phase)).ToArray();
                perPhase[phase] = mine;
            }

        // Beats play in constructor order, so a Prime listed before a Repeat seeds its clock
        // before Due reads it that frame.
        for (var i = 0; i < mine.Length; i++)
            mine[i].Play(run, dt);
    }
}
