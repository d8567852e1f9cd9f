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
