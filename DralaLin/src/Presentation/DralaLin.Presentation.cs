using System.Text.Json;
using Microsoft.Xna.Framework;

namespace DralaLin.Presentation;

public sealed record AttackShape(double Gather = 0.30, double GatherDepth = 0.045,
    double Snap = 0.05, double Settle = 0.45, double Overshoot = 0.35,
    double[]? Frames = null)
{
    public double[] Frames { get; init; } = Frames ?? [0.07, 0.23];
}

public sealed record TurnFeel(double Seconds = 0.14, double Squeeze = 0.16);

public sealed record ReactionFeel(double Cooldown = 1.4, double Taunt = 0.07,
    double Flinch = 0.06, double Push = 7.0, double Stagger = 14.0);

public sealed record IdleActionFeel(double MinGap = 3.5, double MaxGap = 8.0, double Seconds = 0.9);

public sealed record FootstepFeel(double Every = 2.0, double Size = 1.0);

public sealed record ReduceMotionFeel(double Shake = 0.25, double Flash = 0.4, double Ambient = 0.4);

public static class AnimationMotion
{
    public static double Breath(ActorRhythm r, double time, double late = 0)
    {
        double rate = r.BreathRate * (1.0 + r.LateRate * late);
        double phase = Core.Measures.Mod((time + r.Offset) * rate, 1.0);
        double inhale = r.Inhale * (1.0 - r.Hold);
        double hold = r.Hold;
        // Phase runs 0..1 per breath: rising from -1 to 1, held at 1, then falling back to -1.
        // Inhale is shrunk by Hold, so Inhale 0.4 and Hold 0.2 give a rise until 0.32, a hold
        // until 0.52 and a fall over the last 0.48. Inhale plus Hold must stay below 1.
        double value = phase < inhale ? -1.0 + 2.0 * Core.Measures.Smoothstep(phase / inhale)
            : phase < inhale + hold ? 1.0
            : 1.0 - 2.0 * Core.Measures.Smoothstep((phase - inhale - hold) / (1.0 - inhale - hold));
        return value * r.BreathDepth * (1.0 + r.LateDepth * late);
    }

    public static double Hover(ActorRhythm r, double time)
        => Math.Sin(2 * Math.PI * (time + r.Offset * 1.7) * r.HoverRate) * r.HoverAmplitude;

    public static double Release(AttackShape a, double fire)
    {
        if (fire < 0) return 0;
        if (fire < a.Snap)
        {
            double u = fire / a.Snap;
            return 1.0 - (1.0 - u) * (1.0 - u);
        }
        // At fire == Snap the swing starts at 1, which matches the end of the snap above.
        double r = (fire - a.Snap) / a.Settle;
        if (r >= 1) return 0;
        double swing = (1.0 - r) * (1.0 - r) * Math.Cos(3 * Math.PI / 2 * r);
        // Past a third of Settle the cosine goes negative, which is the overshoot. It is scaled by
        // Overshoot/0.35, so the default 0.35 leaves it as is.
        return swing < 0 ? swing * a.Overshoot / 0.35 : swing;
    }

    public static (double Lift, double Spin) Windup(AttackShape a, double windup)
    {
        if (windup <= 0) return (0, 0);
        double pull = windup < a.Gather ? Math.Sin(windup / a.Gather * Math.PI) : 0;
        return (pull, Core.Measures.Smoothstep(a.Gather * 0.6, 1.0, windup));
    }

    /// <summary>
    /// The idle frame shown at this time. Frame i holds for Idle[i % Idle.Length] seconds, stretched
    /// or shrunk by up to Jitter of itself the same way on every loop; the seed picks how, so actors
    /// with different seeds drift apart. The default rhythm (a third of a second each, no jitter)
    /// gives the plain (int)(time * 3) % count.
    /// </summary>
    public static int IdleFrame(ActorRhythm r, double time, int count, int seed)
    {
        double loop = 0;
        for (int i = 0; i < count; i++) loop += IdleHold(r, i, seed);
        double into = Core.Measures.Mod(time + r.Offset, loop);
        for (int i = 0; i < count; i++)
        {
            double hold = IdleHold(r, i, seed);
            if (into < hold) return i;
            into -= hold;
        }
        return count - 1;
    }

    static double IdleHold(ActorRhythm r, int frame, int seed)
    {
        // An integer hash of frame and seed, spread to -1..1.
        uint h = (uint)(frame * 374761393 + seed * 668265263);
        h = (h ^ (h >> 13)) * 1274126177;
        double spread = (h ^ (h >> 16)) / (double)uint.MaxValue * 2 - 1;
        return r.Idle[frame % r.Idle.Length] * (1 + r.Jitter * spread);
    }

    public static double TurnSqueeze(TurnFeel t, double since)
    {
        if (since < 0 || since >= t.Seconds) return 0;
        double u = 1.0 - since / t.Seconds;
        // Falls off quadratically, so halfway through the default 0.14 s it gives 0.25 * 0.16 =
        // 0.04.
        return u * u * t.Squeeze;
    }
}

/// <summary>
/// The dodge twirl. It can be triggered while one is still running; one
/// follow-up is queued. With the classic twirl, further presses while a
/// follow-up waits change nothing; a custom move takes the latest direction
/// and hurries instead.
/// </summary>
public sealed class DodgeReaction
{
    /// <summary>Every move that has started, whatever the queue did to it.</summary>
    public int Started { get; private set; }

    public bool Active => t >= 0;

    private bool Custom => move != "twirl_classic";

    private double Duration => Custom ? moves.Seconds(move) : feel.Duration;

    /// <summary>0..1 - -1 when idle.</summary>
    public double Progress => t < 0 ? -1 : Math.Clamp(t / Duration, 0, 1);

    /// <summary>The spin itself: 0 to 4 quarter steps, eased out.</summary>
    private double Turn => t < 0 ? 0 : 4 * (1 - (1 - Progress) * (1 - Progress));

    /// <summary>Horizontal squeeze of the classic twirl; 1 when idle or when a custom twirl is worn.</summary>
    public double Width => t < 0 || Custom ? 1 : feel.MinWidth + (1 - feel.MinWidth) * Math.Abs(Math.Cos(Turn * Math.PI));

    /// <summary>
    /// Which of the four views the figure should be showing, right now. Quarter
    /// steps: a full twirl reads as rotating, not as four looks flickering.
    /// </summary>
    public int Views => t < 0 || Custom ? 0 : (int)Math.Round(Turn) % 4;

    public string Move => move;
    public int Side => side;
    public bool Peak => peak;

    /// <summary>The height this moment carries.</summary>
    public double Lift => t < 0 ? 0 : Custom
        ? Twirls.Sample(move, Progress, side, "down", moves).Lift
        : Math.Sin(Progress * Math.PI) * feel.Lift;

    public TwirlFeel Feel => feel;
    public TwirlMoves Moves => moves;

    /// <summary>
    /// What a custom move is doing to the frame right now. Null when idle or
    /// when the classic twirl is worn, so the caller can keep its own spin untouched.
    /// </summary>
    public TwirlPose? PoseFor(string facing) => t < 0 || !Custom ? null
        : Twirls.Sample(move, Progress, side, facing, moves);
    private TwirlFeel feel = new();
    private TwirlMoves moves = new();
    /// <summary>
    /// Any negative value means idle. Active, Progress and the poses depend on this.
    /// </summary>
    private double t = -1;
    private string worn = "twirl_classic";
    /// <summary>Times of recent classic-twirl triggers, at most six.</summary>
    public readonly List<double> Ripples = new();
    private string move = "twirl_classic";
    private int side = 1;
    private bool queued, hurry;
    private int nextSide = 1, lastSide = -1;
    private double clock;
    private bool peak, nextPeak;

    public void Reset(TwirlFeel config) { feel = config; t = -1; queued = hurry = false; Ripples.Clear(); move = worn; }

    /// <summary>
    /// Sets the twirl used by the next dodge and the tuning for custom moves.
    /// </summary>
    public void Wear(string id, TwirlMoves tuning)
    {
        worn = Twirls.Worn(id);
        moves = tuning;
    }

    /// <param name="towards">A direction to lean, or 0 to alternate sides.</param>
    public void Trigger(int towards = 0, bool crown = false)
    {
        // Recorded on every press while the classic twirl is worn, even a press that changes
        // nothing. The oldest is dropped past six.
        if (worn == "twirl_classic") { Ripples.Add(clock); if (Ripples.Count > 6) Ripples.RemoveAt(0); }
        // Alternating flips lastSide even when the press is ignored. Starting from -1, the first
        // alternate leans to +1.
        int lean = towards == 0 ? (lastSide = -lastSide) : Math.Sign(towards);
        if (t < 0) { Begin(worn, lean, crown); return; }
        if (!queued) { queued = true; nextSide = lean; nextPeak = crown; return; }
        // Custom refers to the running move, not the worn one.
        if (!Custom) return;
        nextSide = lean; nextPeak |= crown; hurry = true;
    }

    private void Begin(string id, int lean, bool crown) { move = id; side = lean; peak = crown; t = 0; Started++; }

    /// <summary>Drops any queued twirl and hurries the running one to its end.</summary>
    public void Release() { queued = false; if (t >= 0) hurry = true; }

    public void Update(double dt)
    {
        clock += dt;
        // The clock keeps running while idle, so ripples age out either way.
        Ripples.RemoveAll(r => clock - r > feel.RippleSeconds);
        if (t < 0) return;
        // Hurry runs the move 2.5 times faster until it ends.
        t += dt * (hurry ? 2.5 : 1.0);
        if (t >= Duration)
        {
            hurry = false;
            // The follow-up always starts the worn twirl, so a Wear made mid-move applies here.
            // Leftover time past Duration is discarded.
            if (queued) { queued = false; Begin(worn, nextSide, nextPeak); nextPeak = false; }
            else t = -1;
        }
    }

    public IEnumerable<double> RippleAges() { foreach (double r in Ripples) yield return clock - r; }
}
