/*
 * Plays the game's sound effects, conductor-driven loops, layered music and an ambience bed
 * through XNA sound instances, or through logged voices when a recorder is supplied. Each Update
 * advances the clock, pauses or resumes everything on focus change, ages and fades one-shot
 * voices, eases the duck levels, and feeds the conductor's cues and any due delayed cues into
 * Start. It then runs UpdateLoops, MusicEvents, UpdateMusic and UpdateBed in that order. Cue
 * definitions come from the catalog, or from manifest variants chosen by the config when originals
 * are not forced. The entry points that touch the device catch device-type exceptions and hand
 * them to LoseDevice, which disposes everything and turns later calls into no-ops.
 */
using Microsoft.Xna.Framework.Audio;

using DralaLin.Core;
using DralaLin.Services;

namespace DralaLin.Presentation;

public sealed class GameAudio : IDisposable
{
    /// <summary>
    /// Base cues plus music and ambience file tables; loaded once in the constructor, and
    /// ReloadConfig does not reload it.
    /// </summary>
    readonly SoundCatalog catalog;
    /// <summary>
    /// Decoded effects keyed by file name, filled by Load only when there is no recorder; voices
    /// from CreateVoice share these and Dispose releases them.
    /// </summary>
    readonly Dictionary<string, SoundEffect> effects = [];
    readonly SoundConductor conductor = new();
    /// <summary>
    /// Fixed seeds make file choice and pitch jitter repeatable; variation is a separate generator,
    /// so volume variation draws do not shift the sequence used for file and pitch picks.
    /// </summary>
    readonly Random random = new(91);
    readonly Random variation = new(17);
    /// <summary>
    /// Live one-shot voices, including music stingers and tails, which are aged, faded, ducked and
    /// removed in Update.
    /// </summary>
    readonly List<Voice> voices = [];
    /// <summary>
    /// Delayed cues with the absolute clock time at which Start should run them.
    /// </summary>
    readonly List<(AudioCue Cue, double At)> scheduled = [];
    /// <summary>
    /// Clock time of the last start per slot, used for the per-cue cooldown check in Start.
    /// </summary>
    readonly Dictionary<string, double> lastStart = [];
    VariantManifest manifest;
    AudioConfig config;
    AudioEngineConfig engine;
    /// <summary>
    /// Cache of Resolve results keyed "name@scene"; null results are cached too, and the whole
    /// cache is cleared whenever the config or originals flag changes.
    /// </summary>
    readonly Dictionary<string, SoundCue> resolved = [];
    /// <summary>
    /// Previous music sets displaced while still fading; UpdateMusic eases each to silence and
    /// disposes it.
    /// </summary>
    readonly List<Stems> retiring = [];
    readonly AudioRecorder? recorder;
    /// <summary>
    /// PCM taken from SoundFiles.TakePrefetched for the constructor only; Load consumes entries
    /// from it, and it is set to null once preloading is done.
    /// </summary>
    Dictionary<string, SoundFiles.Pcm>? prefetched;
    bool decodedAny;
    string bedKey = "", bedVariant = "";
    readonly Dictionary<string, Loop> loops = [];
    /// <summary>
    /// music is the current stem set; fading is the one it replaced, easing out in UpdateMusic.
    /// </summary>
    Stems? music, fading;
    SoundEffect? bedEffect;
    IVoice? bed;
    double bedGain;
    (IVoice Voice, SoundEffect? Effect, double Gain)? oldBed;
    Settings current = new();
    Simulation? tracked;
    bool disposed, focused = true;
    /// <summary>
    /// clock is seconds of Update time and keeps counting while unfocused. duck is the state-based
    /// master duck. impactDuck is the music and bed dip from stingers and ducking cues, and
    /// duckHold is the seconds before it starts to recover.
    /// </summary>
    double clock, duck = 1, impactDuck = 1, duckHold;
    /// <summary>
    /// Countdown to the next config change check, reset to one second each time it runs out.
    /// </summary>
    double configCheck;
    /// <summary>
    /// peak is the eased gain of the third music layer; musicEndAt is the clock time an ending or
    /// fall tail started, or -1 when none has.
    /// </summary>
    double peak, musicEndAt = -1;
    /// <summary>
    /// Music low-pass amount passed to each stem; 1 leaves the stems unfiltered, smaller values
    /// muffle them.
    /// </summary>
    double lowpass = 1;
    /// <summary>
    /// Last seen phase and cycle count, used to detect phase changes for stingers.
    /// </summary>
    int lastPhase = -1, lastCycles = -1;
    string lastState = "menu";
    bool ended;
    public string? Scene;
    public bool Dialogue;
    public string MenuScreen = "";
    public bool Available { get; private set; }
    const string Click = "ui-click";
    public List<string> MissingAssets { get; } = [];
    /// <summary>
    /// Per-variant ducking, duck hold, priority and volume jitter, keyed by the '|'-joined file
    /// list of the cue, so Start can find it from a resolved definition.
    /// </summary>
    readonly Dictionary<string, (double Duck, double Hold, int Priority, double Gain)> extras = [];

    public string? LastDeviceError { get; private set; }
    /// <summary>
    /// Empty while a new set is still decoding, because its Loops list stays empty until the decode
    /// completes.
    /// </summary>
    internal string CurrentMusicKey => music is { Loops.Count: > 0 } ? music.Key : "";
    internal int EffectVoices => voices.Count;
    /// <summary>
    /// An explicit Scene always wins; otherwise the tutorial always uses "cove", and other states
    /// use the simulation's key.
    /// </summary>
    string SceneKey(Simulation sim, string state) => Scene ?? (state == "tutorial" ? "cove" : sim.PresentationKey);

    public string ConfigSource => config.Source;
    public bool Originals => config.UseOriginals;
    bool restartMusic;
    public AudioEngineConfig Engine => engine;

    /// <summary>
    /// Exception types that count as a lost or failing audio device rather than a bug.
    /// </summary>
    static bool DeviceError(Exception e) => e is NoAudioHardwareException or InvalidOperationException
        or IOException or System.Runtime.InteropServices.ExternalException;

    /// <summary>
    /// Runs a stop, dispose or volume step and swallows device errors, so cleanup of the remaining
    /// voices can continue after the device fails.
    /// </summary>
    static void Release(Action action)
    {
        try { action(); } catch (Exception e) when (DeviceError(e)) { }
    }
    /// <summary>
    /// Records the message for LastDeviceError, then disposes everything, which also sets Available
    /// to false.
    /// </summary>
    void LoseDevice(Exception e)
    {
        LastDeviceError = e.Message;
        Dispose();
    }

    public GameAudio() : this(null) { }
    /// <summary>
    /// The order matters: categories are registered first, prefetched PCM is taken before the
    /// catalog files load, manifest-only cues are registered, active variants are preloaded, and
    /// the prefetched buffers are dropped last.
    /// </summary>
    public GameAudio(AudioRecorder? recorder)
    {
        this.recorder = recorder;
        catalog = SoundCatalog.Load();
        manifest = VariantManifest.Load();
        config = AudioConfig.Load();
        engine = config.Effective;
        try
        {
            // Registers each catalog cue's category with the shared mixer so category gains apply
            // to it.
            foreach (var (name, cue) in catalog.Cues) AudioMix.Register(name, cue.Category);
            prefetched = SoundFiles.TakePrefetched();
            Load(catalog.Cues.Values.SelectMany(cue => cue.Files));
            // Manifest cues absent from the catalog and not scene-specific (no '@') take the first
            // category any variant declares, else the aliased cue's category, else "impacts".
            foreach (var (name, entry) in manifest.Cues)
                if (!catalog.Cues.ContainsKey(name) && !name.Contains('@'))
                    AudioMix.Register(name, entry.Variants.Values.Select(v => v.Category).FirstOrDefault(c => c is not null)
                        ?? AliasCategory(entry));
            PreloadActive();
            prefetched = null;
            // When anything was decoded, a blocking, compacting full collection reclaims the
            // temporary PCM buffers.
            if (decodedAny) GC.Collect(2, GCCollectionMode.Aggressive, true, true);
            // A recorder makes the instance available even with no loaded effects, since logged
            // voices need only the files on disk.
            Available = recorder is not null || effects.Count > 0;
            recorder?.Note("config", (config.UseOriginals ? "originals " : "") + config.Source);
        }
        catch (Exception e) when (DeviceError(e)) { LoseDevice(e); }
    }
    /// <summary>
    /// Hands every catalog file and every manifest variant file to SoundFiles.Prefetch, so a later
    /// constructor can take the decoded PCM instead of decoding again.
    /// </summary>
    public static void Prefetch()
    {
        var catalog = SoundCatalog.Load();
        var manifest = VariantManifest.Load();
        SoundFiles.Prefetch(catalog.Cues.Values.SelectMany(cue => cue.Files)
            .Concat(manifest.Cues.Values.SelectMany(cue => cue.Variants.Values.SelectMany(take => take.Files))));
    }
    /// <summary>
    /// Category for a manifest-only cue with no declared category: the aliased catalog cue's
    /// category when the alias exists, else "impacts".
    /// </summary>
    string AliasCategory(CueVariants entry) =>
        entry.Alias is { Length: > 0 } a && catalog.Cues.TryGetValue(a, out var alias) ? alias.Category : "impacts";
    /// <summary>
    /// Loads a file straight from disk into a new effect that the caller owns; a file that cannot
    /// be found is recorded in MissingAssets and yields null.
    /// </summary>
    SoundEffect? ReadEffect(string file)
    {
        if (SoundFiles.Find(file) is { } path) return SoundFiles.Read(path);
        MissingAssets.Add(file);
        return null;
    }
    /// <summary>
    /// Skips files already loaded and duplicates, reuses prefetched PCM first, decodes the
    /// remaining compressed files in one batch, and reads anything else directly. Missing paths go
    /// to MissingAssets. With a recorder nothing is loaded, because logged voices only check that
    /// files exist.
    /// </summary>
    void Load(IEnumerable<string> files)
    {
        if (recorder is not null) return;
        var paths = files.Where(f => !effects.ContainsKey(f)).Distinct()
            .Select(f => (File: f, Path: SoundFiles.Find(f))).ToList();
        var decoded = new Dictionary<string, SoundFiles.Pcm>();
        foreach (var (file, _) in paths)
            if (prefetched is not null && prefetched.Remove(file, out var pcm)) decoded[file] = pcm;
        foreach (var (file, pcm) in SoundFiles.DecodeAll(paths.Where(w => w.Path is not null && SoundFiles.Compressed(w.Path) && !decoded.ContainsKey(w.File))))
            decoded[file] = pcm;
        foreach (var (file, path) in paths)
        {
            if (path is null) MissingAssets.Add(file);
            else effects[file] = decoded.TryGetValue(file, out var pcm) ? SoundFiles.Create(pcm) : SoundFiles.Read(path);
        }
        decodedAny |= decoded.Count > 0;
    }
    /// <summary>
    /// With a recorder, having a file means it exists on disk; otherwise it must already be in
    /// effects.
    /// </summary>
    bool Has(string file) => recorder is null ? effects.ContainsKey(file) : SoundFiles.Exists(file);
    /// <summary>
    /// One-shot voices reuse the cached effect; null means the file is not loaded or, with a
    /// recorder, not on disk.
    /// </summary>
    IVoice? CreateVoice(string file, string tag)
    {
        if (recorder is not null) return SoundFiles.Exists(file) ? new LoggedVoice(recorder, file, tag) : null;
        return effects.TryGetValue(file, out var effect) ? new DeviceVoice(effect.CreateInstance()) : null;
    }
    (IVoice? Voice, SoundEffect? Effect) CreateLoop(string file, string tag)
    {
        if (recorder is not null)
        {
            if (SoundFiles.Exists(file)) return (new LoggedVoice(recorder, file, tag), null);
            MissingAssets.Add(file);
            return (null, null);
        }
        var effect = ReadEffect(file);
        return effect is null ? (null, null) : (new DeviceVoice(effect.CreateInstance()), effect);
    }
    /// <summary>
    /// Frame-rate-independent exponential approach. For example, rate 3 and dt 0.1 move 1 − e^−0.3
    /// ≈ 0.259 of the gap, so 1 eased toward 0.5 becomes about 0.870.
    /// </summary>
    static double Toward(double value, double target, double rate, double dt) =>
        value + (target - value) * (1 - Math.Exp(-dt * rate));

    /// <summary>
    /// Returns the configured variant name for an id, defaulting to "original". "music-" ids known
    /// to the manifest look up config.Music without the 6-character prefix, and "ambience-" ids
    /// look up config.Ambience without the 9-character prefix. Any other id uses config.Sounds, and
    /// forcing originals overrides all of them.
    /// </summary>
    public string ActiveVariant(string id)
    {
        if (config.UseOriginals) return "original";
        if (manifest.Music.ContainsKey(id.Replace("music-", "")) && id.StartsWith("music-"))
            return config.Music.GetValueOrDefault(id[6..], "original");
        if (id.StartsWith("ambience-") && manifest.Ambience.ContainsKey(id[9..]))
            return config.Ambience.GetValueOrDefault(id[9..], "original");
        return config.Sounds.GetValueOrDefault(id, "original");
    }
    /// <summary>
    /// Changing the originals flag invalidates every resolved cue, and the new active variants are
    /// preloaded.
    /// </summary>
    public void SetOriginals(bool on) { config.UseOriginals = on; engine = config.Effective; resolved.Clear(); PreloadActive(); }
    /// <summary>
    /// Reloads config and manifest but not the catalog. Running loops are stopped only when the
    /// originals flag flipped, so UpdateLoops recreates them from the new resolution.
    /// </summary>
    public void ReloadConfig()
    {
        var was = config.UseOriginals;
        config = AudioConfig.Load();
        manifest = VariantManifest.Load();
        engine = config.Effective;
        resolved.Clear();
        PreloadActive();
        recorder?.Note("config", (config.UseOriginals ? "originals " : "") + config.Source);
        if (was != config.UseOriginals) StopLoops();
    }
    /// <summary>
    /// Loads the files of the currently chosen variant of every manifest cue, so the first play of
    /// a variant does not load from disk.
    /// </summary>
    void PreloadActive()
    {
        if (config.UseOriginals) return;
        try { Load(manifest.Cues.SelectMany(cue => cue.Value.Variants.TryGetValue(ActiveVariant(cue.Key), out var c) ? c.Files : [])); }
        catch (Exception e) when (DeviceError(e)) { LoseDevice(e); }
    }

    /// <summary>
    /// Resolution order: the scene-specific variant, then the plain variant (both skipped when
    /// originals are forced), then the catalog original, then the catalog cue the manifest entry
    /// aliases. For example, "hit" in scene "cove" first tries the manifest entry "hit@cove".
    /// </summary>
    SoundCue? Resolve(string name, string scene)
    {
        var key = name + "@" + scene;
        if (resolved.TryGetValue(key, out var cached)) return cached;
        SoundCue? cue = null;
        if (!config.UseOriginals) cue = FromVariant(name + "@" + scene) ?? FromVariant(name);
        if (cue is null && catalog.Cues.TryGetValue(name, out var def)) cue = MixOriginal(name, def);
        if (cue is null && manifest.Cues.TryGetValue(name, out var entry)
            && entry.Alias is { Length: > 0 } alias && catalog.Cues.TryGetValue(alias, out var aliased))
            cue = MixOriginal(alias, aliased);
        resolved[key] = cue;
        return cue;
    }
    /// <summary>
    /// Only in the "targets" mix, and only when the manifest entry's MixGain is not 1, does this
    /// return a copy with scaled gain. For example, a catalog gain of 0.8 with MixGain 0.5 plays at
    /// 0.4.
    /// </summary>
    SoundCue MixOriginal(string name, SoundCue def)
    {
        if (engine.Mix != "targets" || !manifest.Cues.TryGetValue(name, out var entry)
            || Math.Abs(entry.MixGain - 1) < 1e-6) return def;
        return new SoundCue
        {
            Files = def.Files,
            Category = def.Category,
            Gain = def.Gain * entry.MixGain,
            Jitter = def.Jitter,
            Cooldown = def.Cooldown,
            Max = def.Max
        };
    }
    /// <summary>
    /// Returns null when the id has no entry, the chosen variant is absent or has no files, or any
    /// of its files is missing; a missing file is recorded as "id/choice".
    /// </summary>
    SoundCue? FromVariant(string id)
    {
        var entry = manifest.Cues.GetValueOrDefault(id);
        if (entry is null) return null;
        var choice = ActiveVariant(id);
        if (!entry.Variants.TryGetValue(choice, out var variant) || variant.Files.Length == 0) return null;
        if (!variant.Files.All(SoundFiles.Exists)) { MissingAssets.Add(id + "/" + choice); return null; }
        // Defaults come from the base cue, else from the cue the entry aliases.
        var baseName = id.Contains('@') ? id[..id.IndexOf('@')] : id;
        var def = catalog.Cues.GetValueOrDefault(baseName)
            ?? (entry.Alias is { Length: > 0 } a ? catalog.Cues.GetValueOrDefault(a) : null);
        var cue = new SoundCue
        {
            Files = variant.Files,
            Category = variant.Category ?? def?.Category ?? "impacts",
            Gain = (engine.Mix == "targets" ? variant.MixGain ?? variant.Gain : variant.Gain) ?? def?.Gain ?? 1,
            Jitter = variant.Jitter ?? def?.Jitter ?? 0.03,
            Cooldown = variant.Cooldown ?? def?.Cooldown ?? 0.04,
            Max = variant.Max ?? def?.Max ?? 3
        };
        // Stores this variant's ducking and jitter settings for Start, with defaults of no duck, a
        // 0.6-second hold, priority 0 and no volume jitter.
        extras[string.Join("|", cue.Files)] = (variant.Duck ?? 0, variant.DuckSeconds ?? 0.6,
            variant.Priority ?? 0, variant.VolumeJitter ?? 0);
        return cue;
    }

    bool Silent => !Available;

    /// <summary>
    /// Stores the mix so Start's category gain uses these settings, then plays at full cue gain
    /// with priority 3.
    /// </summary>
    public void PlayUi(Settings mix, string name = Click)
    {
        if (Silent) return;
        try
        {
            current = mix;
            Start(new AudioCue(name, 1, 3), false);
        }
        catch (Exception e) when (DeviceError(e)) { LoseDevice(e); }
    }

    /// <summary>
    /// With new sounds enabled the new cue plays; otherwise the original fallback plays, if one was
    /// given.
    /// </summary>
    public void PlayNew(Settings settings, string cue, string original = "")
    {
        if (!Available) return;
        if (engine.NewSounds) PlayUi(settings, cue);
        else if (original != "") PlayUi(settings, original);
    }

    public void PlayTutorialIntro(Settings settings) => PlayUi(settings, "mentor-greeting");

    string tutorialCue = "";
    /// <summary>
    /// Repeating the current cue does nothing, and an empty cue resets the state so the same cue
    /// can play again later.
    /// </summary>
    public void TutorialCue(Settings settings, string cue)
    {
        if (cue == tutorialCue) return;
        tutorialCue = cue;
        if (cue != "" && engine.NewSounds) PlayUi(settings, "wren-" + cue);
    }
    /// <summary>
    /// Sets recorderOffset so the recorder clock, computed in Update as clock minus offset, reads
    /// −preRoll now and reaches 0 after the pre-roll.
    /// </summary>
    public void Prime(Simulation sim, double preRoll)
    {
        conductor.Prime(sim);
        recorderOffset = clock + preRoll;
        if (recorder is not null) recorder.Clock = -preRoll;
    }
    public void Track(Simulation run) => conductor.Track(run);
    double recorderOffset;
    bool notedSettings;

    public bool NewSoundsOn => engine.NewSounds && !config.UseOriginals;
    public bool HasCue(string name) =>
        catalog.Cues.ContainsKey(name) || NewSoundsOn && manifest.Cues.ContainsKey(name);

    public void PreviewCue(Settings settings, string name, double gain, double pitch)
    {
        if (!Available || !focused) return;
        try
        {
            current = settings;
            Start(new AudioCue(name, gain, 3, 0, pitch), false);
        }
        catch (Exception e) when (DeviceError(e)) { LoseDevice(e); }
    }

    public string AuraVoice { get => conductor.AuraVoice; set => conductor.AuraVoice = value ?? ""; }
    public void Listen(Simulation demo) { }
    public void PersonalBest(Simulation sim) => conductor.PersonalBest();
    public void ArtRefused() => conductor.Refused();
    /// <summary>
    /// Delay in seconds before a familiar's call plays, applied through the scheduled list.
    /// </summary>
    const double FamiliarAnswer = 0.12;
    /// <summary>
    /// Visual-driven cues need new sounds enabled and focus. With familiar calls enabled, a
    /// familiar call also needs aura sounds on and is delayed by FamiliarAnswer.
    /// </summary>
    public void Visual(string name, double pan = 0)
    {
        if (!Available || !engine.NewSounds || !focused) return;
        var cue = new AudioCue(name, 1, 1, pan);
        if (engine.FamiliarCalls && IsFamiliarCall(name))
        {
            if (!current.AuraSounds) return;
            cue = cue with { Delay = FamiliarAnswer };
        }
        try { Start(cue, false); }
        catch (Exception e) when (DeviceError(e)) { LoseDevice(e); }
    }
    static bool IsFamiliarCall(string name) => name.StartsWith("cosmetic-fam-", StringComparison.Ordinal);
    public bool FamiliarCallsOn => engine.FamiliarCalls && NewSoundsOn;

    /// <summary>
    /// On losing focus, UI voices are kept, other voices are retired and non-UI scheduled cues are
    /// dropped, and every playing music stem, bed and loop is paused; Update resumes them when
    /// focus returns.
    /// </summary>
    public void Suspend()
    {
        if (!Available) return;
        try
        {
            focused = false;
            StopVoices(keepUi: true);
            foreach (var s in new[] { music, fading }.Concat(retiring))
                if (s is not null) foreach (var loop in s.Loops)
                    if (loop.State == SoundState.Playing) loop.Pause();
            if (bed?.State == SoundState.Playing) bed.Pause();
            foreach (var loop in loops.Values)
                if (loop.Voice.State == SoundState.Playing) loop.Voice.Pause();
        }
        catch (Exception e) when (DeviceError(e)) { LoseDevice(e); }
    }
    /// <summary>
    /// Active per-cue effect ducks as scale, priority of the ducking cue and seconds of hold left;
    /// at most 16 are kept.
    /// </summary>
    readonly List<(double Scale, int Priority, double Left)> effectDucks = [];
    /// <summary>
    /// Scene used to resolve cues, refreshed at each focused Update.
    /// </summary>
    string playScene = "";

    /// <summary>
    /// Plays one cue after the gating, cooldown, voice-limit and gain checks, then records the
    /// voice and applies any ducking the cue causes. Callers catch device errors around it; a
    /// failure while starting disposes the new voice before rethrowing.
    /// </summary>
    void Start(AudioCue cue, bool ignoreCooldown = false)
    {
        var options = Available && focused && cue.Gain > 0;
        if (!options || Vaulted(cue.Name)) return;
        // The delay is cleared on the stored copy, so the cue plays directly when its time comes.
        if (cue.Delay > 0) { scheduled.Add((cue with { Delay = 0 }, clock + cue.Delay)); return; }
        var scene = playScene;
        var def = Resolve(cue.Name, scene);
        if (def is null || def.Files.Length == 0) return;
        // Cues sharing a slot share the cooldown and the voice cap.
        var slot = cue.Slot is { Length: > 0 } s ? s : cue.Name;
        // Within the cooldown, a repeat is dropped. For example, with a cooldown of 0.04, a second
        // start 0.03 seconds after the last is ignored.
        if (!ignoreCooldown && lastStart.TryGetValue(slot, out var last) && clock - last < def.Cooldown) return;
        var extra = extras.GetValueOrDefault(string.Join("|", def.Files));
        // The variant's own priority replaces the cue's only in the "priority" steal mode and only
        // when it is positive.
        var priority = extra.Priority is > 0 and int p && engine.Steal == "priority" ? p : cue.Priority;
        var priority_order = engine.Steal == "priority";
        // In priority order, voices already fading out no longer count.
        var live = priority_order ? voices.Where(v => v.Fade < 0).ToList() : voices;
        // The cap is at least one voice per slot; at the cap, the oldest voice in the slot (the
        // one with the greatest Age) is retired to make room.
        if (live.Count(v => v.Cue == slot) >= Math.Max(1, def.Max))
        {
            var oldest = live.Where(v => v.Cue == slot).MaxBy(v => v.Age);
            Retire(oldest!);
        }
        // Recomputed because the retire above may have started a fade, which removes that voice
        // from the live count.
        if (priority_order) live = voices.Where(v => v.Fade < 0).ToList();
        if (live.Count >= engine.MaxVoices)
        {
            var victim = priority_order
                ? live.OrderBy(v => v.Priority).ThenBy(v => v.Gain).First()
                : live.MinBy(v => v.Gain)!;
            // In priority mode, a new cue is refused when even the weakest live voice outranks it;
            // on equal priority the old voice is replaced.
            if (priority_order && victim.Priority > priority) return;
            Retire(victim);
        }

        var file = def.Files[random.Next(def.Files.Length)];
        // A file not loaded yet is loaded on demand; if it still is not available, the cue is
        // dropped.
        if (!Has(file)) { Load([file]); if (!Has(file)) return; }
        var category = AudioMix.CategoryGain(current, def.Category) * def.Gain * cue.Gain;
        // UI and victory cues are not ducked.
        var gain = category * (def.Category is "ui" or "victories" ? 1 : duck);
        // Uniform random variation of up to ±extra.Gain dB. For example, 2 dB gives a factor
        // between about 0.794 and 1.259.
        if (engine.Variation && extra.Gain > 0)
            gain *= Math.Pow(10, (variation.NextDouble() * 2 - 1) * extra.Gain / 20);
        if (engine.WornCarry && IsCloseDodgeNote(cue.Name)) gain *= BusyLift();
        // Near-silent starts are skipped instead of taking a voice slot.
        if (gain <= 0.001) return;
        var effect = CreateVoice(file, slot);
        if (effect is null) return;
        try
        {
            var jitter = random.NextDouble() * 2 - 1;
            var pitch = cue.Pitch + jitter * def.Jitter;
            // Pitch is the cue's pitch plus a random offset of up to ±def.Jitter, clamped to the
            // instance's −1 to 1 range.
            effect.Pitch = (float)Math.Clamp(pitch, -1, 1);
            effect.Pan = (float)Math.Clamp(cue.Pan, -1, 1);
            effect.Volume = (float)Math.Clamp(gain * EffectDuck(priority, def.Category), 0, 1);
            effect.Play();
        }
        catch { Release(effect.Dispose); throw; }
        voices.Add(new() { Instance = effect, Cue = slot, Category = def.Category, Gain = gain, Priority = priority });
        lastStart[slot] = clock;
        // Shot, impact and event starts are timestamped to measure how busy the mix is.
        if (def.Category is "shots" or "impacts" or "events")
            bossStarts.Enqueue(clock);
        // A warning dips shots to RoomDip for RoomSeconds and caps the bed duck at 0.5.
        if (def.Category == "warnings" && engine.WarningRoom && engine.Ducking)
        {
            shotRoom = RoomDip;
            shotRoomHold = RoomSeconds;
        }
        if (engine.Ducking && def.Category == "warnings")
            bedDuck = Math.Min(bedDuck, 0.5);
        // A negative duck in dB dips the music and bed by the full amount and adds an effect duck
        // at half the dB. For example, −6 dB gives impactDuck ≈ 0.501 and an effect scale ≈ 0.708.
        if (engine.Ducking && extra.Duck < 0)
        {
            impactDuck = Math.Min(impactDuck, Math.Pow(10, extra.Duck / 20));
            duckHold = Math.Max(duckHold, extra.Hold);
            if (effectDucks.Count < 16)
                effectDucks.Add((Math.Pow(10, extra.Duck / 40), priority, extra.Hold));
        }
    }
    /// <summary>
    /// Notes that the busy lift boosts when worn-carry mode is on.
    /// </summary>
    static bool IsCloseDodgeNote(string name) =>
        name == "resonance" || name.StartsWith("cosmetic-voice-", StringComparison.Ordinal)
        || name.StartsWith("cosmetic-rise-", StringComparison.Ordinal);
    /// <summary>
    /// Start times of shot, impact and event cues; BusyCount drops the ones older than BusyWindow
    /// seconds.
    /// </summary>
    readonly Queue<double> bossStarts = [];
    const double BusyWindow = 0.5, BusyFree = 1.5;
    int BusyCount()
    {
        while (bossStarts.Count > 0 && clock - bossStarts.Peek() > BusyWindow) bossStarts.Dequeue();
        return bossStarts.Count;
    }
    const double BusyStepDb = 1.25, BusyLiftMaxDb = 2.50;
    const double BusyMusicStepDb = 1.00, BusyMusicMaxDb = 2.50;
    const double BusyShotStepDb = 0.75, BusyShotMaxDb = 2.00;
    double busyMusic = 1, busyShots = 1;
    /// <summary>
    /// Gain factor for shots right after a warning, and how long it holds before easing back.
    /// </summary>
    const double RoomDip = 0.708, RoomSeconds = 0.5;
    double shotRoom = 1, shotRoomHold, bedDuck = 1;

    /// <summary>
    /// Boosts by BusyStepDb for each recent start beyond BusyFree, capped at BusyLiftMaxDb. For
    /// example, 3 starts give 1.25 × 1.5 = 1.875 dB, a factor of ≈ 1.241, while 0 or 1 starts give
    /// 1.
    /// </summary>
    double BusyLift() => Math.Pow(10, Math.Clamp(BusyStepDb * (BusyCount() - BusyFree), 0, BusyLiftMaxDb) / 20);
    /// <summary>
    /// Outside "playing" the count is treated as 0, so both cuts ease back to 1. For example, 4
    /// recent starts target a 2.5 dB music cut (≈ 0.750) and a 1.875 dB shot cut (≈ 0.806),
    /// approached at rate 1.2.
    /// </summary>
    void UpdateBusyMix(string state, double dt)
    {
        var count = BusyCount();
        if (state != "playing") count = 0;
        var musicDb = engine.BusyMusic ? Math.Clamp(BusyMusicStepDb * (count - BusyFree), 0, BusyMusicMaxDb) : 0;
        var shotDb = engine.WarningRoom ? Math.Clamp(BusyShotStepDb * (count - BusyFree), 0, BusyShotMaxDb) : 0;
        busyMusic = Toward(busyMusic, Math.Pow(10, -musicDb / 20), 1.2, dt);
        busyShots = Toward(busyShots, Math.Pow(10, -shotDb / 20), 1.2, dt);
    }

    static readonly HashSet<string> FirstFamiliars = ["cosmetic-fam-parrot", "cosmetic-fam-gull", "cosmetic-fam-skull"];
    /// <summary>
    /// Twirl cues are blocked when twirl sounds are off. Familiar calls are blocked when familiar
    /// calls are off, except for the three first familiars.
    /// </summary>
    bool Vaulted(string name) =>
        !engine.TwirlSounds && name.StartsWith("twirl-", StringComparison.Ordinal)
        || !engine.FamiliarCalls && IsFamiliarCall(name) && !FirstFamiliars.Contains(name);
    public bool TwirlSoundsOn => engine.TwirlSounds && NewSoundsOn;
    /// <summary>
    /// Walks backwards so RemoveAt is safe. Each entry keeps its scale until its hold runs out,
    /// then eases toward 1 at rate 6 and is dropped above 0.99.
    /// </summary>
    void RecoverEffectDucks(double dt)
    {
        for (var i = effectDucks.Count - 1; i >= 0; i--)
        {
            var (scale, priority, left) = effectDucks[i];
            var a = left - dt;
            scale = a <= 0 ? Toward(scale, 1, 6, dt) : scale;
            if (scale > 0.99) effectDucks.RemoveAt(i);
            else effectDucks[i] = (scale, priority, a);
        }
    }
    /// <summary>
    /// Only ducks from cues with a higher priority than this one apply, and they multiply. For
    /// example, two 0.708 ducks give 0.501. Shots also take the room dip and the busy cut, and the
    /// result never falls below 0.32.
    /// </summary>
    double EffectDuck(int priority, string category)
    {
        if (!engine.Ducking || category is "ui" or "victories") return 1;
        var d = 1.0;
        foreach (var (scale, other, _) in effectDucks)
            if (priority < other) d *= scale;
        if (category == "shots") d *= shotRoom * busyShots;
        return Math.Max(d, 0.32);
    }
    // A stopped voice fades out over StopFadeMs instead of being cut. 0 = off.
    void Retire(Voice v)
    {
        // Retire only marks the fade; Update lowers the volume linearly from FadeFrom to 0 over
        // FadeTotal and then calls Stop.
        if (engine.StopFadeMs <= 0) { Stop(v); return; }
        if (v.Fade >= 0) return; // already going; its tail stays, never restarted
        v.FadeTotal = v.Fade = engine.StopFadeMs / 1000.0;
        v.FadeFrom = v.Instance.Volume; // ease out from where it stands, not from full
    }
    /// <summary>
    /// Stop and dispose go through Release, so the voice leaves the list even if the device fails.
    /// </summary>
    void Stop(Voice v)
    {
        Release(v.Instance.Stop);
        Release(v.Instance.Dispose);
        voices.Remove(v);
    }
    /// <summary>
    /// With keepUi, only UI voices survive and only scheduled cues whose catalog category is "ui"
    /// stay queued; cues not in the catalog are dropped as well.
    /// </summary>
    void StopVoices(bool keepUi)
    {
        foreach (var v in voices.ToArray())
            if (!keepUi || v.Category != "ui") Retire(v);
        scheduled.RemoveAll(s => !keepUi || catalog.Cues.GetValueOrDefault(s.Cue.Name)?.Category != "ui");
    }

    /// <summary>
    /// The per-frame driver. Everything after the focus check runs only while focused, and the
    /// sub-updates at the end run in a fixed order.
    /// </summary>
    public void Update(Simulation sim, Settings settings, string state, double dt, bool isFocused,
        double rotation = 0, FinaleAudioState? finale = null, Simulation? menuMusic = null)
    {
        if (Silent) return;
        try
        {
            current = settings;
            // Negative dt becomes 0 and long frames are capped, so a 1-second hitch counts as 0.25
            // and no fade or duck jumps.
            dt = Math.Min(Math.Max(dt, 0), 0.25);
            clock += dt;
            if (recorder is not null)
            {
                recorder.Clock = clock - recorderOffset;
                if (!notedSettings)
                {
                    notedSettings = true;
                    recorder.Note("settings", $"music {settings.MusicEnabled} {settings.MusicVolume} effects {settings.EffectsEnabled} {settings.EffectsVolume} ambience {settings.AmbienceEnabled} {settings.AmbienceVolume}");
                }
            }
            // Polls the config file once a second; a change reloads it and forces UpdateMusic to
            // rebuild the stems even if the key is unchanged.
            if ((configCheck -= dt) <= 0)
            {
                configCheck = 1;
                if (config.Changed()) { ReloadConfig(); restartMusic = true; }
            }
            if (focused != isFocused)
            {
                focused = isFocused;
                if (focused)
                {
                    // Regaining focus resumes only what Suspend paused, leaving stopped sounds
                    // alone.
                    foreach (var s in new[] { music, fading }.Concat(retiring))
                        if (s is not null) foreach (var loop in s.Loops)
                            if (loop.State == SoundState.Paused) loop.Resume();
                    if (bed?.State == SoundState.Paused) bed.Resume();
                    foreach (var loop in loops.Values)
                        if (loop.Voice.State == SoundState.Paused) loop.Voice.Resume();
                }
            }
            if (!focused) return;

            // A new simulation drops the old run's voices and resets the phase tracking and ending
            // state, so no stinger fires for the switch.
            if (!ReferenceEquals(tracked, sim))
            {
                tracked = sim; StopVoices(keepUi: true);
                lastPhase = sim.PhaseIndex; lastCycles = sim.Cycles; ended = false; musicEndAt = -1;
            }
            if (state != lastState)
            {
                // Entering paused, menu or tutorial retires every gameplay voice once, at the
                // transition.
                if (state is "paused" or "menu" or "tutorial") StopVoices(keepUi: true);
                lastState = state;
            }
            // Iterates a copy because Stop removes voices. Fading voices step their linear fade,
            // and others have their ducked volume reapplied only when it moved by more than 0.002.
            // Any instance that has stopped on its own is removed.
            foreach (var v in voices.ToArray())
            {
                v.Age += dt;
                if (v.Fade >= 0)
                {
                    v.Fade -= dt;
                    if (v.Fade <= 0) { Stop(v); continue; }
                    Release(() => v.Instance.Volume = (float)(v.FadeFrom * v.Fade / v.FadeTotal));
                }
                else if (engine.Ducking)
                {
                    var w = (float)Math.Clamp(v.Gain * EffectDuck(v.Priority, v.Category), 0, 1);
                    if (Math.Abs(v.Instance.Volume - w) > 0.002f) Release(() => v.Instance.Volume = w);
                }
                if (v.Instance.State == SoundState.Stopped) Stop(v);
            }
            // State duck targets: 0.35 on a death result, 0.55 on another result, 0.50 while
            // paused, and 1 otherwise, approached at rate 3.
            var target = state == "result" ? sim.Dead ? 0.35 : 0.55
                : state == "paused" ? 0.50 : 1.0;
            duck = Toward(duck, target, 3, dt);
            // impactDuck starts recovering only after its hold runs out.
            if ((duckHold -= dt) <= 0) impactDuck = Toward(impactDuck, 1, 4, dt);
            RecoverEffectDucks(dt);
            if ((shotRoomHold -= dt) <= 0) shotRoom = Toward(shotRoom, 1, 6, dt);
            UpdateBusyMix(state, dt);

            playScene = SceneKey(sim, state);
            conductor.NewSounds = engine.NewSounds;
            conductor.SeparateStreams = engine.StreamVoices;
            conductor.PirateSabres = engine.PirateSabres;
            // Conductor settings are copied each frame before stepping, so config changes reach it
            // at once.
            foreach (var cue in conductor.Step(sim, state, settings.CloseCallSounds, rotation, playScene))
                // A placeholder cue the catalog doesn't name yet never
                // becomes a raw-name voice; only a declared cue plays.
                if (catalog.Cues.ContainsKey(cue.Name) || engine.NewSounds && manifest.Cues.ContainsKey(cue.Name)) Start(cue, false);
            // Runs backwards so RemoveAt is safe; a cue that has come due starts immediately, with
            // its delay already cleared.
            for (var i = scheduled.Count - 1; i >= 0; i--)
                if (clock >= scheduled[i].At) { var (cue, _) = scheduled[i]; scheduled.RemoveAt(i); Start(cue, false); }
            // Loops, music events, music and bed follow the effect updates so they see this
            // frame's duck values.
            UpdateLoops(settings, state, dt);
            MusicEvents(sim, settings, state);
            UpdateMusic(menuMusic ?? sim, settings, state, dt, menuMusic is not null);
            UpdateBed(sim, settings, state, dt);
        }
        catch (Exception e) when (DeviceError(e)) { LoseDevice(e); }
    }

    /// <summary>
    /// The conductor's loop levels apply only with new sounds in playing or tutorial; otherwise the
    /// wanted set is empty, so every loop eases to 0 and is removed. New loops use the resolved
    /// cue's first file and start silent.
    /// </summary>
    void UpdateLoops(Settings settings, string state, double dt)
    {
        var wanted = engine.NewSounds && state is "playing" or "tutorial"
            ? conductor.Loops : new Dictionary<string, double>();
        foreach (var (name, level) in wanted)
        {
            if (loops.ContainsKey(name) || level <= 0.001) continue;
            var runCue = Resolve(name, playScene);
            if (runCue is null || runCue.Files.Length == 0) continue;
            var (voice, effect) = CreateLoop(runCue.Files[0], name);
            if (voice is null) continue;
            voice.IsLooped = true;
            voice.Volume = 0;
            voice.Play();
            loops[name] = new() { Voice = voice, Effect = effect, Category = runCue.Category, Base = runCue.Gain };
        }
        foreach (var (name, loop) in loops.ToArray())
        {
            // The target is level × cue gain × category gain × duck, approached at rate 4; a loop
            // is freed once its target is 0 and its gain is below 0.002.
            loop.Target = wanted.GetValueOrDefault(name) * loop.Base
                * AudioMix.CategoryGain(settings, loop.Category) * duck;
            loop.Gain = Toward(loop.Gain, loop.Target, 4, dt);
            loop.Voice.Volume = (float)Math.Clamp(loop.Gain, 0, 1);
            if (conductor.LoopPitch.TryGetValue(name, out var pitch))
                loop.Voice.Pitch = (float)Math.Clamp(pitch, -1, 1);
            if (loop.Target <= 0 && loop.Gain < 0.002)
            { Release(loop.Voice.Stop); Release(loop.Voice.Dispose); loop.Effect?.Dispose(); loops.Remove(name); }
        }
    }
    /// <summary>
    /// Stops and frees every loop at once, without fading.
    /// </summary>
    void StopLoops()
    {
        foreach (var loop in loops.Values)
        { Release(loop.Voice.Stop); Release(loop.Voice.Dispose); loop.Effect?.Dispose(); }
        loops.Clear();
    }

    /// <summary>
    /// Handles the one-off musical moments: a stinger on each phase or cycle change during play,
    /// and one ending or fall tail per run.
    /// </summary>
    void MusicEvents(Simulation sim, Settings settings, string state)
    {
        var variant = music?.Def;
        if (state == "playing" && (sim.PhaseIndex != lastPhase || sim.Cycles != lastCycles))
        {
            // No stinger fires while lastPhase is below 0. A stinger dips the music and bed to
            // half and holds that for 1.4 seconds.
            if (lastPhase >= 0 && engine.Stingers && variant?.Stinger is { } sting)
            {
                MusicShot(sting, settings);
                if (engine.Ducking) { impactDuck = Math.Min(impactDuck, 0.5); duckHold = 1.4; }
            }
            lastPhase = sim.PhaseIndex; lastCycles = sim.Cycles;
        }
        if (!ended && (sim.Complete || sim.Dead) && state is "playing" or "result")
        {
            ended = true;
            // Completion plays the variant's ending and death plays its fall; musicEndAt then
            // fades the main music out over 1.2 seconds.
            if (engine.Endings && variant is not null && (sim.Complete ? variant.Ending : variant.Fall) is { } tail)
            {
                MusicShot(tail, settings);
                musicEndAt = clock;
            }
        }
        // Returning to the menu or tutorial re-arms the ending for the next run.
        if (state is "menu" or "tutorial") { ended = false; musicEndAt = -1; }
    }
    /// <summary>
    /// Plays a music file once at the music volume, wrapped so stopping it also frees its own
    /// effect. As a "victories" voice it escapes effect ducking, and its priority of 5 makes it a
    /// late steal victim.
    /// </summary>
    void MusicShot(string file, Settings settings)
    {
        var master = settings.MusicEnabled ? settings.MusicVolume : 0;
        if (master <= 0.001) return;
        var (voice, effect) = CreateLoop(file, "music-shot");
        if (voice is null) return;
        var gain = Math.Clamp(master * MusicGain(music), 0, 1);
        voice.Volume = (float)gain;
        voice.Play();
        voices.Add(new() { Instance = new OwnedVoice(voice, effect), Cue = "music-shot", Category = "victories", Gain = gain, Priority = 5 });
    }

    /// <summary>
    /// Picks the music scene, swaps in a new stem set when the scene, variant or restart flag
    /// changes, finishes any async decode, and mixes the current, fading and retiring sets.
    /// </summary>
    void UpdateMusic(Simulation sim, Settings settings, string state, double dt, bool menu)
    {
        // In menus, "silent" gives no music, "original" the theme, an empty choice the
        // simulation's key, and anything else is used as the key. In play, the original soundtrack
        // forces the theme.
        var scene = menu ? settings.MenuSoundtrack switch { "silent" => "", "original" => "theme", "" => sim.PresentationKey, var choice => choice }
            : settings.OriginalSoundtrack ? "theme" : SceneKey(sim, state);
        // Menu screens may have their own music when a variant for them is chosen.
        if (menu && engine.MenuMusic && settings.MenuSoundtrack == "")
        {
            // Shop and title or players screens use their own music only when that key's chosen
            // variant is not "original".
            var pick = MenuScreen == "shop" ? "shop"
                : MenuScreen is "title" or "players" ? "menu" : "";
            if (pick != "" && manifest.Music.ContainsKey(pick) && ActiveVariant("music-" + pick) != "original")
                scene = pick;
        }
        // A scene with neither catalog music nor a chosen non-original variant falls back to the
        // theme if the catalog has one, else to silence.
        var heard = catalog.Music.ContainsKey(scene)
            || (!config.UseOriginals && manifest.Music.ContainsKey(scene) && ActiveVariant("music-" + scene) != "original");
        if (!heard) scene = scene == "" ? "" : catalog.Music.ContainsKey("theme") ? "theme" : "";
        var mode = scene is "" ? "" : ActiveVariant("music-" + scene);
        if (scene != (music?.Key ?? "") || mode != (music?.Variant ?? "") || restartMusic)
        {
            restartMusic = false;
            // An older fading set moves to retiring when fades are on, so three sets can be
            // audible during a quick double change.
            if (fading is { })
            {
                if (engine.StopFadeMs > 0) retiring.Add(fading);
                else fading.Dispose();
            }
            fading = music;
            music = null;
            if (scene != "")
            {
                var next = new Stems { Key = scene, Variant = mode };
                // A variant is used only when its mode is not "original", the manifest has it, and
                // every stem exists; otherwise the catalog stems play.
                var take = mode != "original" && manifest.Music.TryGetValue(scene, out var family)
                    && family.Variants.TryGetValue(mode, out var v) && v.Stems.All(SoundFiles.Exists) ? v : null;
                next.Def = take;
                // The peak layer is appended as the third stem only when music layers are enabled.
                var stems = (take?.Stems ?? catalog.Music.GetValueOrDefault(scene) ?? [])
                    .Concat(take?.Peak is not null && engine.MusicLayers ? new[] { take.Peak } : Array.Empty<string>()).ToArray();
                var packed = stems.Select(SoundFiles.Find).ToArray();
                // The async path is taken only without a recorder and when every stem resolves to
                // a compressed file.
                if (recorder is null && packed.Length > 0 && packed.All(p => p is not null && SoundFiles.Compressed(p)))
                {
                    // Disk work stays off the simulation thread; creating the
                    // XNA handles waits until Update, which owns the device.
                    next.Decoding = Task.Run(() => packed.AsParallel().AsOrdered()
                        .Select(p => SoundFiles.Decode(p!)).ToArray());
                    music = next;
                }
                else
                {
                    try
                    {
                        foreach (var file in stems)
                        {
                            var (voice, effect) = CreateLoop(file, "music-" + scene);
                            if (voice is null) continue;
                            if (effect is not null) next.Effects.Add(effect);
                            voice.IsLooped = true; voice.Volume = 0;
                            next.Loops.Add(voice);
                        }
                        // Gains runs parallel to Loops, one eased gain per stem, starting at 0.
                        next.Gains = new double[next.Loops.Count];
                        foreach (var voice in next.Loops) voice.Play();
                        music = next;
                    }
                    catch (IOException)
                    {
                        next.Dispose();
                        MissingAssets.Add(scene + " music");
                    }
                }
            }
        }
        // Voices are built here on the update thread once decoding finishes; a faulted or
        // cancelled decode discards the set and records it as missing.
        if (music?.Decoding is { IsCompleted: true } done)
        {
            music.Decoding = null;
            if (done.IsCompletedSuccessfully)
            {
                foreach (var pcm in done.Result)
                {
                    var effect = SoundFiles.Create(pcm);
                    music.Effects.Add(effect);
                    var voice = new DeviceVoice(effect.CreateInstance()) { IsLooped = true, Volume = 0 };
                    music.Loops.Add(voice);
                }
                music.Gains = new double[music.Loops.Count];
                foreach (var voice in music.Loops) voice.Play();
            }
            else
            {
                music.Dispose(); MissingAssets.Add(music.Key + " music");
                music = null;
            }
        }
        var master = settings.MusicEnabled ? settings.MusicVolume : 0;
        if (music is not null)
        {
            // Progress through the encounter is in 0–1. For example, phase index 1 with 0.5
            // progress out of 3 phases gives 0.5, so the second layer targets 0.25 + 0.75 × 0.5 =
            // 0.625. Any other state targets 0.15, menus target 0, and a stagger forces 1.
            var depth = menu ? 0 : Math.Clamp((sim.PhaseIndex + sim.PhaseProgress) /
                Math.Max(1, sim.Encounter.Phases.Length), 0, 1);
            var budget = menu ? 0 : state == "playing" ? 0.25 + 0.75 * depth : 0.15;
            if (sim.Staggered) budget = 1;
            var gain = MusicGain(music);
            // The first stem gets the calm lift only in menus with the "targets" mix; otherwise it
            // targets 1.
            var lift = menu && engine.Mix == "targets" ? CalmLift(music) : 1;
            var stems = new double[] { lift, budget };
            if (music.Loops.Count > 2 && engine.MusicLayers)
            {
                // The peak layer rises with the dodge chain and in the final phase.
                var final = Math.Clamp((sim.DodgeChain - SoundConductor.CrownLink) / 16.0, 0, 1);
                var reached = !menu && state == "playing"
                    && sim.PhaseIndex == sim.Encounter.Phases.Length - 1 ? 0.55 : 0;
                var target = state == "playing" ? Math.Max(final, reached) : 0;
                peak = Toward(peak, target, target > peak ? 1.5 : 0.6, dt);
                stems = [lift, budget, peak];
            }
            if (engine.LowHealth && !menu && state == "playing")
            {
                // Low health muffles the music and pulls back the second layer.
                var danger = sim.MaxHp > 0 ? sim.Hp / sim.MaxHp : 1;
                // Below 35% health, want grows linearly to 1 at zero. For example, danger 0.1
                // gives want ≈ 0.714, a low-pass target of ≈ 0.393 and a second-layer scale of ≈
                // 0.643.
                var want = Math.Clamp((0.35 - danger) / 0.35, 0, 1);
                lowpass = Toward(lowpass, 1 - 0.85 * want, 3, dt);
                if (want > 0)
                {
                    stems[1] *= 1 - 0.5 * want;
                }
            }
            else lowpass = Toward(lowpass, 1, 3, dt);
            // The music duck multiplies impactDuck, a 0.70 dip for tutorial dialogue, the busy
            // cut, up to 90% silence for tension, and the ending fade.
            var duckMix = 1.0;
            if (engine.Ducking) duckMix *= impactDuck * (Dialogue && state == "tutorial" ? 0.70 : 1);
            duckMix *= busyMusic;
            if (engine.TensionSilence && conductor.Tension > 0) duckMix *= 1 - 0.9 * conductor.Tension;
            if (musicEndAt >= 0) duckMix *= Math.Clamp(1 - (clock - musicEndAt) / 1.2, 0, 1);
            Mix(music, stems, master * duck * gain * duckMix, dt);
            foreach (var voice in music.Loops) voice.Lowpass((float)lowpass);
        }
        // Displaced sets have all targets at 0 and are freed below 0.002; a set with no loops,
        // such as one still decoding, is freed at once.
        if (fading is not null)
        {
            Mix(fading, new double[fading.Loops.Count], master, dt);
            if (fading.Gains.All(g => g < 0.002)) { fading.Dispose(); fading = null; }
        }
        foreach (var old in retiring.ToArray())
        {
            Mix(old, new double[old.Loops.Count], master, dt);
            if (old.Gains.All(g => g < 0.002)) { old.Dispose(); retiring.Remove(old); }
        }
    }
    /// <summary>
    /// Variant music uses its MixGain in the "targets" mix and its Gain otherwise. Catalog music
    /// uses the family's MixGain in "targets" when the manifest has the key, else 1.
    /// </summary>
    double MusicGain(Stems? s) => s?.Def is { } d ? (engine.Mix == "targets" ? d.MixGain : d.Gain)
        : s is null || !engine.Mix.Equals("targets", StringComparison.Ordinal)
          || !manifest.Music.TryGetValue(s.Key, out var family) ? 1 : family.MixGain;
    double CalmLift(Stems s) => s.Def is { } d ? d.CalmLift : manifest.Music.TryGetValue(s.Key, out var family) ? family.CalmLift : 1;
    /// <summary>
    /// Stems beyond the targets array head to 0; each gain eases at rate 2.5, and the volume is
    /// gain × master clamped to 0–1.
    /// </summary>
    static void Mix(Stems s, double[] targets, double master, double dt)
    {
        for (var i = 0; i < s.Loops.Count; i++)
        {
            var target = i < targets.Length ? targets[i] : 0;
            s.Gains[i] = Toward(s.Gains[i], target, 2.5, dt);
            s.Loops[i].Volume = (float)Math.Clamp(s.Gains[i] * master, 0, 1);
        }
    }
    /// <summary>
    /// Keeps one looping ambience voice per scene and variant, fading the previous one out and
    /// easing the current one toward its state level.
    /// </summary>
    void UpdateBed(Simulation sim, Settings settings, string state, double dt)
    {
        var scene = SceneKey(sim, state);
        var want = ActiveVariant("ambience-" + scene);
        // A variant is used only when it is not "original", the manifest has it, and its file
        // exists; otherwise the catalog's ambience file for the scene is used.
        var variant = want != "original" && manifest.Ambience.TryGetValue(scene, out var take)
            && take.Variants.TryGetValue(want, out var v) && SoundFiles.Exists(v.File) ? v : null;
        if (scene != bedKey || want != bedVariant)
        {
            bedKey = scene; bedVariant = want; bedGain = 0;
            if (bed is not null)
            {
                if (engine.StopFadeMs > 0 && oldBed is null) oldBed = (bed, bedEffect, bed.Volume);
                else { Release(bed.Stop); Release(bed.Dispose); bedEffect?.Dispose(); }
                bed = null; bedEffect = null;
            }
            var file = variant?.File ?? catalog.Ambience.GetValueOrDefault(scene);
            if (file is not null && SoundFiles.Exists(file))
            {
                var (loaded, effect) = CreateLoop(file, "ambience-" + scene);
                bedEffect = effect; bed = loaded;
                if (bed is not null) { bed.IsLooped = true; bed.Volume = 0; bed.Play(); }
            }
        }
        if (oldBed is var (oldVoice, oldEffect, oldGain))
        {
            // Exponential decay at rate 3 leaves about 5% after one second; the voice is freed
            // below 0.002.
            oldVoice.Volume = (float)(oldGain *= Math.Exp(-dt * 3));
            oldBed = (oldVoice, oldEffect, oldGain);
            if (oldGain < 0.002) { Release(oldVoice.Stop); Release(oldVoice.Dispose); oldEffect?.Dispose(); oldBed = null; }
        }
        if (bed is null) return;
        // The bed's base gain comes from the variant, or from the manifest's MixGain in the
        // "targets" mix, times the ambience category gain.
        var master = (variant is null
            ? engine.Mix == "targets" && manifest.Ambience.TryGetValue(scene, out var ambience) ? ambience.MixGain : 1
            : engine.Mix == "targets" ? variant.MixGain : variant.Gain) * AudioMix.CategoryGain(settings, "ambience");
        // Bed levels: 0.40 paused, full in playing or tutorial, 0.45 in menu, 0.60 otherwise.
        var stateGain = state is "paused" ? 0.40 : state is "playing" or "tutorial" ? 1.0 : state == "menu" ? 0.45 : 0.60;
        var wanted = master * stateGain;
        bedGain = Toward(bedGain, wanted, 2, dt);
        // The bed eases back after a warning dipped it.
        var bedMix = 1.0;
        if (engine.Ducking)
        {
            bedDuck = Toward(bedDuck, 1, 2.5, dt);
            // The bed takes the square root of impactDuck, so a 0.25 music duck dips the bed only
            // to 0.5.
            bedMix = bedDuck * Math.Sqrt(impactDuck);
        }
        bed.Volume = (float)Math.Clamp(bedGain * bedMix, 0, 1);
    }

    /// <summary>
    /// Repeated calls do nothing. Available is cleared first so later calls go silent, and all
    /// voices stop immediately without fades.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        Available = false;
        disposed = true;
        foreach (var v in voices.ToArray()) Stop(v);
        StopLoops();
        music?.Dispose(); fading?.Dispose(); music = fading = null;
        foreach (var old in retiring) old.Dispose();
        retiring.Clear();
        if (bed is not null) { Release(bed.Stop); Release(bed.Dispose); bed = null; }
        if (oldBed is var (oldVoice, oldEffect, _)) { Release(oldVoice.Stop); Release(oldVoice.Dispose); oldEffect?.Dispose(); oldBed = null; }
        bedEffect?.Dispose();
        foreach (var effect in effects.Values) Release(effect.Dispose);
        effects.Clear();
    }

    /// <summary>
    /// One playing one-shot voice. Gain is its pre-duck volume, which Update reapplies through
    /// EffectDuck, and Age picks the oldest voice in a slot for replacement.
    /// </summary>
    sealed class Voice
    {
        public IVoice Instance = null!;
        public double Gain, Age;
        public int Priority;
        public double FadeTotal, FadeFrom;
        public string Cue = "", Category = "";
        // Remaining fade-out time; -1 while the voice plays normally.
        public double Fade = -1;
    }

    /// <summary>
    /// One music key and variant. Loops, Gains and Effects belong together, and Decoding holds PCM
    /// that is still decoding until UpdateMusic builds the voices. Dispose frees voices before the
    /// effects they came from.
    /// </summary>
    sealed class Stems : IDisposable
    {
        public Task<SoundFiles.Pcm[]>? Decoding;
        public void Dispose()
        {
            foreach (var voice in Loops) Release(voice.Dispose);
            Loops.Clear();
            foreach (var effect in Effects) Release(effect.Dispose);
            Effects.Clear();
        }
        public string Key = "", Variant = "";
        public readonly List<SoundEffect> Effects = [];
        public readonly List<IVoice> Loops = [];
        public double[] Gains = [];
        public MusicVariant? Def;
        public double Fade = 1;
    }
    /// <summary>
    /// One conductor-driven loop. Base is the resolved cue gain, Target the frame's wanted volume,
    /// and Gain the eased current volume; Effect is owned and freed with the voice.
    /// </summary>
    sealed class Loop
    {
        public double Gain, Target;
        public string Category = "";
        public double Base = 1;
        public IVoice Voice = null!;
        public SoundEffect? Effect;
    }

    // A voice that also disposes the sound effect it was created from.
    sealed class OwnedVoice(IVoice inner, SoundEffect? effect) : IVoice
    {
        public float Volume { get => inner.Volume; set => inner.Volume = value; }
        public float Pitch { get => inner.Pitch; set => inner.Pitch = value; }
        public float Pan { get => inner.Pan; set => inner.Pan = value; }
        public bool IsLooped { get => inner.IsLooped; set => inner.IsLooped = value; }
        public SoundState State => inner.State;
        public void Play() => inner.Play();
        public void Stop() => inner.Stop();
        public void Pause() => inner.Pause();
        public void Resume() => inner.Resume();
        public void Lowpass(float highs) => inner.Lowpass(highs);
        /// <summary>
        /// The inner instance is freed before the effect it was created from.
        /// </summary>
        public void Dispose()
        {
            inner.Dispose();
            effect?.Dispose();
        }
    }
}
