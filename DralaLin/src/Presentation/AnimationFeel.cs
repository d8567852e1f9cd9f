using System.Linq;
using System.Text.Json;
using DralaLin.Services;
using Microsoft.Xna.Framework;
namespace DralaLin.Presentation;
/// <summary>§3.5: animation feel tuning read from Content/animation.json, with per-change switches and per-actor rhythm.</summary>
public sealed record AnimationFeel(bool AllOriginal = false,
    System.Collections.Generic.Dictionary<string, bool>? Changes = null,
    System.Collections.Generic.Dictionary<string, ActorRhythm>? Rhythm = null,
    AttackShape? Attack = null,
    TurnFeel? Turn = null,
    ReactionFeel? Reactions = null,
    IdleActionFeel? IdleActions = null,
    FootstepFeel? Footsteps = null,
    ReduceMotionFeel? ReduceMotion = null)
{
    /// <summary>Every change key Content/animation.json can switch.</summary>
    public static readonly string[] Names = { "boss_idle_rhythm", "boss_breath", "breath_by_phase", "boss_hover", "attack_shape", "turn_squash", "walk_blend", "player_idle", "player_blink", "desync", "idle_actions", "boss_reactions", "sigil_reactions", "footsteps", "beats", "wren_reactions", "audio_sync", "ui_motion" };
    /// <summary>Per-change switches set at runtime; they beat the change's own key in the file.</summary>
    public static readonly System.Collections.Generic.Dictionary<string, bool> Overrides = new();
    /// <summary>JSON options for the file, tolerant of trailing commas and comments so a hand-edit still loads.</summary>
    static readonly JsonSerializerOptions Json = new() { AllowTrailingCommas = true, PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, ReadCommentHandling = JsonCommentHandling.Skip };
    /// <summary>Cached snapshot of the file per §3.5.</summary>
    static readonly ContentSnapshot<AnimationFeel> snapshot = new(FileName(), Read);
    /// <summary>Force-original (a dev hook): no change applies, whatever the file says.</summary>
    public static bool ForceOriginal;
    /// <summary>
    /// These re-declare the constructor parameters so a section that is missing or null in the file
    /// becomes its default. The properties are never null after construction.
    /// </summary>
    public bool AllOriginal { get; init; } = AllOriginal;
    public System.Collections.Generic.Dictionary<string, bool> Changes { get; init; } = Changes ?? new();
    public System.Collections.Generic.Dictionary<string, ActorRhythm> Rhythm { get; init; } = Rhythm ?? new();
    public AttackShape Attack { get; init; } = Attack ?? new AttackShape();
    public TurnFeel Turn { get; init; } = Turn ?? new TurnFeel();
    public ReactionFeel Reactions { get; init; } = Reactions ?? new ReactionFeel();
    public IdleActionFeel IdleActions { get; init; } = IdleActions ?? new IdleActionFeel();
    public FootstepFeel Footsteps { get; init; } = Footsteps ?? new FootstepFeel();
    public ReduceMotionFeel ReduceMotion { get; init; } = ReduceMotion ?? new ReduceMotionFeel();
    /// <summary>Whether every change is off, by the dev hook or by the file.</summary>
    public bool AllOff => ForceOriginal || AllOriginal;
    /// <summary>Whether this change applies: nothing does while every change is off; otherwise the runtime Overrides beat the change's own key per §3.5.</summary>
    public bool On(string change)
    {
        // This check comes first, so neither an override nor the file can turn a change on while
        // everything is off.
        if (AllOff)
        {
            return false;
        }
        // A change missing from both Overrides and the file is off, because GetValueOrDefault
        // gives false for bool.
        return Overrides.TryGetValue(change, out var forced) ? forced : Changes.GetValueOrDefault(change);
    }
    public ActorRhythm RhythmOf(string key) => Rhythm.GetValueOrDefault(key) ?? ActorRhythm.Default;
    static string FileName() => System.IO.Path.Join(System.AppContext.BaseDirectory, "Content", "animation.json");
    public static AnimationFeel Current() => snapshot.Get();
    public static string Source => FileName();
    /// <summary>Loads the file, falling back to all-original, and clamps every actor's rhythm.</summary>
    static AnimationFeel Read()
    {
        // If the fallback is used, AllOriginal is true, so On returns false for every change.
        var feel = ContentSnapshot<AnimationFeel>.ReadOrDefault(FileName(), Json, () => new AnimationFeel(AllOriginal: true));
        var rhythm = new System.Collections.Generic.Dictionary<string, ActorRhythm>();
        foreach (var (key, value) in feel.Rhythm)
        {
            // A null entry in the file's map becomes the default rhythm, and every entry is
            // clamped once here rather than on each read.
            rhythm[key] = (value ?? ActorRhythm.Default).Checked();
        }
        return feel with { Rhythm = rhythm };
    }
}
/// <summary>One actor's rhythm; Checked clamps every value but the offset to a safe range.</summary>
public sealed record ActorRhythm(double[]? Idle = null,
    double Jitter = 0d,
    double BreathRate = 0.36605636911135925d,
    double BreathDepth = 1d,
    double Inhale = 0.5,
    double Hold = 0d,
    double HoverRate = 0.2705634032562221d,
    double HoverAmplitude = 3d,
    double Offset = 0d,
    double LateRate = 0d,
    double LateDepth = 0d)
{
    /// <summary>Default idle loop: four beats of a third of a second each.</summary>
    static readonly double[] FourThirds = { 1d / 3d, 1d / 3d, 1d / 3d, 1d / 3d };
    public static readonly ActorRhythm Default = new();
    public double[] Idle { get; init; } = Idle ?? FourThirds;
    public ActorRhythm Checked()
    {
        // One bad beat (zero, negative, NaN, infinite) or an empty list throws out the whole list
        // for the default four beats. For example, {0.2, -1} becomes four thirds.
        var valid = Idle.Length != 0 && Idle.All(hold => double.IsFinite(hold) && hold > 0d);
        // Valid beats are then clamped to 0.03..5 seconds: {0.01, 0.5, 9} becomes {0.03, 0.5, 5}.
        // ToArray gives a new array, so the shared default is never handed out by Checked.
        var idle = (valid ? Idle : FourThirds).Select(hold => System.Math.Clamp(hold, 0.03, 5d)).ToArray();
        // Offset is left unclamped, so any value from the file passes through.
        return this with
        {
            Idle = idle,
            Jitter = System.Math.Clamp(Jitter, 0, 0.8),
            BreathRate = System.Math.Clamp(BreathRate, 0.05, 3),
            BreathDepth = System.Math.Clamp(BreathDepth, 0, 4),
            Inhale = System.Math.Clamp(Inhale, 0.1, 0.9),
            Hold = System.Math.Clamp(Hold, 0, 0.4),
            HoverRate = System.Math.Clamp(HoverRate, 0.02, 2),
            HoverAmplitude = System.Math.Clamp(HoverAmplitude, 0, 12),
            LateRate = System.Math.Clamp(LateRate, 0, 1.5),
            LateDepth = System.Math.Clamp(LateDepth, 0, 1.5)
        };
    }
}
