/*
 * Holds every persisted player setting with its default value, and passes loading, validation,
 * saving and profile switching to separate store and normalizer services. Key bindings are kept as
 * key names and parsed into `Keys` only when `Bindings` is called. Combat stats are kept as four
 * plain numbers and grouped into a `Stats` value on demand. Camera zoom changes go through
 * `ZoomCamera`, which keeps a separate clamped zoom for each camera layout.
 */
using System.Collections.Generic;
using System.Linq;
using DralaLin.Core;
using DralaLin.Services.Preferences;
using Microsoft.Xna.Framework.Input;

namespace DralaLin.Services;

public sealed class Settings {
  public const int CurrentSaveVersion = 1;
  public int SaveVersion { get; set; }
  public int Health { get; set; } = 800; public int Defense { get; set; } = 30; public int Speed { get; set; } = 50; public int Vitality { get; set; } = 40;
  /// <summary>
  /// `Stats` is built new from the four stat properties on every read. The attribute keeps it out
  /// of `System.Text.Json` output, so only those four numbers are stored.
  /// </summary>
  [System.Text.Json.Serialization.JsonIgnore]
  public Stats Stats => new(Health, Defense, Speed, Vitality);
  public double Tempo { get; set; } = 1.0; public string Encounter { get; set; } = "pirate"; public string Mode { get; set; } = "challenge"; public int Phase { get; set; }
  public bool Loop { get; set; }
  public bool NoDeath { get; set; }
  public Dictionary<string, string> Roads { get; set; } = [];
  public bool SeenRoadGuide { get; set; }
  public bool SeenArtsGuide { get; set; }
  public string Art { get; set; } = "hush";
  public string RoadArt { get; set; } = string.Empty;
  public string PracticeArt { get; set; } = "";
  public string Player { get; set; } = "Player";
  public List<string> LocalPlayers { get; set; } = [];
  public Dictionary<string, System.Text.Json.JsonElement> PlayerPreferences { get; set; } = [];
  public List<string>? RoadHand { get; set; }
  public int RoadRedeals { get; set; }
  public string MenuBackground { get; set; } = "";
  public string MenuSoundtrack { get; set; } = "";
  public double MenuZoom { get; set; } = 0.85; public double MenuPanX { get; set; } public double MenuPanY { get; set; }
  /// <summary>
  /// These are the frame-limit choices; the default `FrameLimit` of 60 is one of them.
  /// </summary>
  public static readonly int[] FrameLimits = [30, 60, 120, 144, 165, 240, 0];
  public int FrameLimit { get; set; } = 60;
  public bool VSync { get; set; }                // off by default
  public bool Follow { get; set; } = true; public double Zoom { get; set; } = 0.85; public double RotationSpeed { get; set; } = 1.8; public const double DefaultOverviewZoom = 0.32152862695257867; public double OverviewZoom { get; set; } = DefaultOverviewZoom; // both camera layouts keep separate persisted zoom levels
  public bool ArenaFullscreen { get; set; } = true;
  public bool Fullscreen { get; set; } = true;
  public bool BossText { get; set; } public bool Hitbox { get; set; } = true; public bool ReducedFlash { get; set; }
  public bool PlayerHealthBar { get; set; } = true;
  public bool ReduceMotion { get; set; }
  public bool SafeZoneHighlight { get; set; }
  public string ShotContrast { get; set; } = "normal"; public string ShotGlow { get; set; } = "normal";
  /// <summary>
  /// With no initializer, both strings start as null on a new instance until a value is set.
  /// </summary>
  public string AttackNames { get; set; } public string SafeSpace { get; set; }
  public bool PixelHeadings { get; set; } public bool DodgeAnimation { get; set; } = true; public bool Controller { get; set; } = true;
  public string Graphics { get; set; } = "full";
  public bool DecorativeParticles { get; set; } = true;
  public bool SceneryDetail { get; set; } = true;
  public bool NativeArenaResolution { get; set; }
  public Dictionary<string, HudPosition> HudPositions { get; set; } = [];
  public Dictionary<string, HudStyle> HudStyles { get; set; } = [];
  /// <summary>
  /// `Defaults()` runs once per new instance, so every `Settings` starts from the control bindings'
  /// default map.
  /// </summary>
  public Dictionary<string, string> Keys { get; set; } = Defaults();
  public bool AuraSounds { get; set; } = true; public bool GrazeBursts { get; set; } = true; public bool GarbTrails { get; set; } = true;
  public bool MusicEnabled { get; set; } = true; public double MusicVolume { get; set; } = 0.45;
  public bool EffectsEnabled { get; set; } = true; public double EffectsVolume { get; set; } = 0.50;
  public bool AmbienceEnabled { get; set; } = true; public double AmbienceVolume { get; set; } = 0.30;
  /// <summary>
  /// The per-sound-type levels start from the audio mix defaults, filled in once per instance like
  /// `Keys`.
  /// </summary>
  public Dictionary<string, SoundLevel> SoundTypes { get; set; } = AudioMix.Defaults();
  public bool OriginalSoundtrack { get; set; }
  public bool CloseCallSounds { get; set; } = true;
  public static readonly Dictionary<string, string> Labels = ControlBindings.Labels();
  public static Dictionary<string, string> Defaults() => ControlBindings.Defaults();
  public static Keys ParseKey(string name) => ControlBindings.Parse(name);
  /// <summary>
  /// Builds a new map on each call, keeping every action name from `Keys` and turning its stored
  /// key name into `Keys` through `ParseKey`.
  /// </summary>
  public Dictionary<string, Keys> Bindings() => Keys.ToDictionary(entry => entry.Key, entry => ParseKey(entry.Value));

  public static string CleanName(string value) => ProfileIdentity.DisplayName(value);
  public static string NameKey(string name) => ProfileIdentity.Key(name);

  public static Settings Load(string directory, Catalog catalog) => SettingsStore.Load(directory, catalog);
  /// <summary>
  /// Static, so it works on whichever `Settings` instance is passed in and returns the normalizer's
  /// result.
  /// </summary>
  public static Settings Validate(Settings settings, Catalog catalog) => SettingsNormalizer.Apply(settings, catalog);

  public void Save(string directory) => SettingsStore.Save(directory, this);
  /// <summary>
  /// Returns the `Settings` the store gives back for the named profile, so callers should use that
  /// return value.
  /// </summary>
  public Settings SelectProfile(string directory, Catalog catalog, string name) => SettingsStore.Select(directory, this, catalog, name);
  public static void AtomicJson(string path, string contents) => AtomicTextFile.Write(path, contents, null);

  /// <summary>
  /// Each wheel step changes zoom by 0.05, and only the active layout's zoom moves. For example, in
  /// follow mode at 1.30, two steps give 1.40, which is clamped to 1.35. In overview mode at the
  /// default of about 0.3215, minus three steps gives about 0.1715, which is clamped to 0.20.
  /// </summary>
  public void ZoomCamera(double wheelSteps) {
    double delta = wheelSteps * 0.05;
    if (Follow) Zoom = System.Math.Clamp(Zoom + delta, 0.45, 1.35);
    else OverviewZoom = System.Math.Clamp(OverviewZoom + delta, 0.20, 1.35);
  }
}
