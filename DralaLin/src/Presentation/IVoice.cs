using System;
using Microsoft.Xna.Framework.Audio;

namespace DralaLin.Presentation;

/// <summary>
/// One sound that can be played, paused, stopped and resumed, with its volume, pan, pitch and the cut
/// of its highs.
/// </summary>
public interface IVoice : IDisposable
{
    /// <summary>
    /// Reports MonoGame's SoundState: playing, paused or stopped.
    /// </summary>
    SoundState State { get; }
    bool IsLooped { get; set; }
    float Volume { get; set; }
    float Pan { get; set; }
    float Pitch { get; set; }

    void Play();
    void Pause();
    void Stop();
    void Resume();

    /// <summary>
    /// The cut of this voice's highs.
    /// </summary>
    void Lowpass(float highs);
}

/// <summary>
/// A voice on the sound device: MonoGame's SoundEffectInstance, with the cut of its highs.
/// </summary>
public sealed class DeviceVoice(SoundEffectInstance instance) : IVoice
{
    /// <summary>
    /// MonoGame keeps its OpenAL low-pass filter (and its FilterMode) internal, so it is reached by name. Highs 1 clears
    /// the filter; below 1 it is the gain left on the highs (MonoGame takes it as a frequency out of
    /// 20000 Hz).
    /// </summary>
    static readonly System.Reflection.MethodInfo? SetFilter = typeof(SoundEffectInstance).GetMethod("PlatformSetFilter",
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    static readonly object? LowPass = SetFilter is null ? null : Enum.Parse(SetFilter.GetParameters()[0].ParameterType, "LowPass");
    static readonly System.Reflection.MethodInfo? ClearFilter = typeof(SoundEffectInstance).GetMethod("PlatformClearFilter",
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    float highs = 1;

    public SoundState State => instance.State;
    public bool IsLooped { get => instance.IsLooped; set => instance.IsLooped = value; }
    public float Volume { get => instance.Volume; set => instance.Volume = value; }
    public float Pan { get => instance.Pan; set => instance.Pan = value; }
    public float Pitch { get => instance.Pitch; set => instance.Pitch = value; }

    public void Play() => instance.Play();
    public void Pause() => instance.Pause();
    public void Stop() => instance.Stop();
    public void Resume() => instance.Resume();

    /// <summary>
    /// Music calls this every frame, so the filter is only touched when the cut changes.
    /// </summary>
    public void Lowpass(float highs)
    {
        if (highs == this.highs) return;
        this.highs = highs;
        if (highs >= 1) ClearFilter?.Invoke(instance, null);
        else SetFilter?.Invoke(instance, [LowPass, 1f, highs * 20000f]);
    }

    public void Dispose() => instance.Dispose();
}

/// <summary>
/// The sound of a capture run, written down instead of played: every note carries the run's clock,
/// which starts below 0 during the pre-roll.
/// </summary>
public sealed class AudioRecorder
{
    public double Clock { get; set; }

    /// <summary>One line on standard output, e.g. "audio 12.350 play shot-stone shots/stone-1.ogg".</summary>
    public void Note(string kind, string text) =>
        Console.WriteLine(FormattableString.Invariant($"audio {Clock:0.000} {kind} {text}"));
}

/// <summary>
/// A voice that plays nothing and tells the recorder when it starts, pauses, resumes and stops. A
/// one-shot Ogg reads as stopped once its length has passed on the recorder's clock; the length of
/// any other file is not known without decoding it, so such a one-shot stops as soon as it started.
/// </summary>
public sealed class LoggedVoice(AudioRecorder recorder, string file, string tag) : IVoice
{
    readonly double length = SoundFiles.Find(file) is { } path && SoundFiles.Compressed(path) ? SoundFiles.OggSeconds(path) : 0;
    double startedAt, pausedAt;
    SoundState state = SoundState.Stopped;

    public SoundState State => state == SoundState.Playing && !IsLooped && recorder.Clock - startedAt >= length
        ? SoundState.Stopped : state;
    public bool IsLooped { get; set; }
    public float Volume { get; set; } = 1;
    public float Pan { get; set; }
    public float Pitch { get; set; }

    public void Play()
    {
        state = SoundState.Playing;
        startedAt = recorder.Clock;
        recorder.Note("play", FormattableString.Invariant($"{tag} {file} volume {Volume:0.###} pan {Pan:0.##} pitch {Pitch:0.##}{(IsLooped ? " loop" : "")}"));
    }
    public void Pause()
    {
        if (State != SoundState.Playing) return;
        state = SoundState.Paused;
        pausedAt = recorder.Clock;
        recorder.Note("pause", tag + " " + file);
    }
    public void Stop()
    {
        if (State == SoundState.Stopped) return;
        state = SoundState.Stopped;
        recorder.Note("stop", tag + " " + file);
    }
    public void Resume()
    {
        if (state != SoundState.Paused) return;
        state = SoundState.Playing;
        // The time spent paused does not count toward the length.
        startedAt += recorder.Clock - pausedAt;
        recorder.Note("resume", tag + " " + file);
    }
    /// <summary>
    /// The cut moves a little every frame while it eases, so it is not written down.
    /// </summary>
    public void Lowpass(float highs) { }
    public void Dispose() { }
}
