using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework.Audio;
using NVorbis;

namespace DralaLin.Presentation;

/// <summary>Finds a catalogued audio file whichever format it is in, and
/// turns it into a sound the game can play.
///
/// MonoGame's `SoundEffect.FromStream` takes only WAV, so an Ogg Vorbis file has
/// to be decoded first and handed over as raw PCM. The files stay Ogg on disk,
/// and the conversion happens once, when the game asks for a sound.</summary>
public static class SoundFiles
{
    /// <summary>Every sound the game can ask for, when the build carries them
    /// in one pack.</summary>
    private static readonly Lazy<SoundPack?> pack = new(() => SoundPack.Open(SoundCatalog.PathOf(SoundPack.File)));
    /// <summary>
    /// The first read opens the pack, only once; the Lazy default lets a single thread run the open
    /// even when several ask at the same time.
    /// </summary>
    public static bool Packed => pack.Value != null;

    /// <summary>The name a file goes under inside the pack — its path from the
    /// Sounds folder, the way the manifest writes it.</summary>
    private static string PackName(string path) => Path.GetRelativePath(SoundCatalog.Root, path).Replace('\\', '/');

    /// <summary>True when a file is to be had at this path, loose or in the pack.</summary>
    private static bool There(string path) => File.Exists(path) || (pack.Value?.Has(PackName(path)) ?? false);

    /// <summary>The file a sound is heard from, whichever of WAV or Ogg this build
    /// keeps it in; null when it has neither.</summary>
    public static string? Find(string file)
    {
        string path = SoundCatalog.PathOf(file);
        // The path as catalogued is tried first, so a WAV that is there wins over an Ogg of the
        // same name.
        if (There(path)) return path;
        // Only a .wav request falls back to Ogg: "hit.wav" may resolve to "hit.ogg", while a
        // missing "hit.ogg" gives null.
        if (!path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) return null;
        string ogg = Path.ChangeExtension(path, ".ogg");
        return There(ogg) ? ogg : null;
    }

    /// <summary>Whether a catalogued file is to be had at all — so the API can say so
    /// without the caller knowing the format it has on disk.</summary>
    public static bool Exists(string file) => Find(file) != null;

    /// <summary>
    /// Decided by the extension alone, in any case: "x.OGG" counts.
    /// </summary>
    public static bool Compressed(string path) => path.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase);

    /// <summary>A file's bytes, from wherever the build put them — the pack, or the
    /// folder the game was unpacked into.</summary>
    public static Stream Open(string path)
    {
        // A loose file wins over a packed one of the same name. With no pack, a missing file
        // throws from File.OpenRead.
        if (!File.Exists(path) && pack.Value is { } p) return p.Read(PackName(path));
        return File.OpenRead(path);
    }

    /// <summary>A decoded sound, kept as the bytes it plays from — without MonoGame,
    /// so it comes into being just as well on the worker thread that decoded it as
    /// on the game thread the `SoundEffect` is finally built on.</summary>
    public sealed record Pcm(byte[] Data, int Rate, int Channels);

    /// <summary>Decodes an Ogg file, whole, to 16-bit PCM.</summary>
    public static Pcm Decode(string path)
    {
        using VorbisReader ogg = new(Open(path), closeOnDispose: true);
        int channels = ogg.Channels;
        // Room for every sample at 16 bits: one second of 44100 Hz stereo is 44100 × 2 × 2 =
        // 176400 bytes. The checked cast throws rather than wrapping past int.MaxValue.
        byte[] bytes = new byte[checked((int)(ogg.TotalSamples * channels * 2))];
        // Samples go straight into the byte array through this view, in the machine's byte order.
        Span<short> pcm = MemoryMarshal.Cast<byte, short>(bytes.AsSpan());
        // ReadSamples counts interleaved floats, so this holds 4096 frames of every channel.
        float[] buffer = new float[4096 * channels];

        int written = 0, read;
        // Samples beyond what TotalSamples promised are dropped. Full-scale 1.0 gives 32768, which
        // is clamped to 32767.
        while ((read = ogg.ReadSamples(buffer, 0, buffer.Length)) > 0)
            for (int i = 0; i < read && written < pcm.Length; i++)
                pcm[written++] = (short)Math.Clamp(MathF.Round(buffer[i] * 32768f), short.MinValue, short.MaxValue);

        // Trimmed when the stream ends short of TotalSamples, so no silence trails the sound.
        if (written * 2 < bytes.Length) Array.Resize(ref bytes, written * 2);
        return new Pcm(bytes, ogg.SampleRate, channels);
    }

    /// <summary>Decodes every file, several at a time — Ogg decoding is CPU work a
    /// single core would make the game wait on (D53). The bytes come back in one
    /// dictionary, so whatever carries them to the game's thread is this class's
    /// business, not the caller's.</summary>
    public static Dictionary<string, Pcm> DecodeAll(IEnumerable<(string Name, string Path)> files, int workers = -1)
    {
        // Workers write here at once. A name given twice keeps whichever decode finished last.
        ConcurrentDictionary<string, Pcm> done = new();
        // NoBuffering hands each worker one file at a time, so a long file holds up no batch
        // behind it. A workers value of -1 leaves the count unlimited.
        Parallel.ForEach(Partitioner.Create(files, EnumerablePartitionerOptions.NoBuffering),
            new ParallelOptions { MaxDegreeOfParallelism = workers }, file =>
        {
            // A file that fails to decode is left out of the result without stopping the others.
            // Only running out of memory propagates.
            try { done[file.Name] = Decode(file.Path); }
            catch (Exception e) when (e is not OutOfMemoryException) { }
        });
        return new(done);
    }

    /// <summary>The decoding started ahead of the game's need, while it runs.</summary>
    private static Task<Dictionary<string, Pcm>>? prefetch;

    /// <summary>Begins decoding the compressed ones among these files on a worker,
    /// so that the game's first reach for them finds the job done (D51, D53). Only
    /// the compressed — a WAV is copied in a moment, it is the Ogg that costs.</summary>
    public static void Prefetch(IEnumerable<string> files)
    {
        // Duplicates are dropped so nothing is decoded twice. WAVs and files found in neither
        // format are skipped.
        List<(string Name, string Path)> compressed = files.Distinct()
            .Select(f => (f, Find(f)))
            .Where(f => f.Item2 != null && Compressed(f.Item2!))
            .Select(f => (f.f, f.Item2!)).ToList();
        // With nothing to decode, no task starts and TakePrefetched returns empty.
        if (compressed.Count > 0) prefetch = Task.Run(() => DecodeAll(compressed, workers: 2));
    }

    /// <summary>The sounds Prefetch decoded, waiting on the game's thread completes
    /// the work — the wait is there only while the last of them is still coming (D51, D53).</summary>
    public static Dictionary<string, Pcm> TakePrefetched()
    {
        Task<Dictionary<string, Pcm>>? job = prefetch;
        // Cleared before the wait, so a second take gets an empty dictionary, not the same sounds
        // again.
        prefetch = null;
        // Result blocks until decoding ends and rethrows a failure wrapped in an
        // AggregateException.
        return job?.Result ?? new Dictionary<string, Pcm>();
    }

    /// <summary>A ready PCM, made a sound — `SoundEffect` is MonoGame and must be made
    /// on the thread that owns its graphics device; the decoding is the part that
    /// belongs on a worker.</summary>
    public static SoundEffect Create(Pcm pcm) =>
        new(pcm.Data, pcm.Rate, pcm.Channels == 2 ? AudioChannels.Stereo : AudioChannels.Mono);

    /// <summary>Builds a `SoundEffect` from any catalogued audio file, opening whichever
    /// format it is held in.</summary>
    public static SoundEffect Read(string path)
    {
        // An Ogg is decoded here, on the calling thread. Prefetch exists to spare this wait.
        if (Compressed(path)) return Create(Decode(path));
        using Stream stream = Open(path);
        return SoundEffect.FromStream(stream);
    }

    /// <summary>How long an Ogg plays, in seconds — read from the file's header
    /// data rather than by decoding it (D51).</summary>
    public static double OggSeconds(string path)
    {
        using VorbisReader ogg = new(Open(path), closeOnDispose: true);
        return ogg.TotalTime.TotalSeconds;
    }
}
