using System;
using System.Collections.Generic;
using System.Linq;
using DralaLin.Core;

namespace DralaLin.Services.Preferences;

/// <summary>
/// Re-establishes every legal relationship a save can hold: each number
/// inside its range, each id present in the catalog, each choice spelled
/// exactly. A saved file is taken on trust no further than this.
/// </summary>
internal static class SettingsNormalizer
{
    /// <summary>
    /// Each entry pairs a getter and setter with bounds and a default, so one loop below can handle
    /// every plain number.
    /// </summary>
    private readonly record struct Range(
        Func<Settings, double> Read, Action<Settings, double> Write,
        double Minimum, double Maximum, double Default);

    private static readonly Range[] Ranges =
    [
        new(s => s.MenuZoom, (s, x) => s.MenuZoom = x, 0.45, 1.35, 0.85),
        new(s => s.MenuPanX, (s, x) => s.MenuPanX = x, -1800.0, 1800.0, 0.0),
        new(s => s.MenuPanY, (s, x) => s.MenuPanY = x, -1200.0, 1200.0, 0.0),
        new(s => s.RotationSpeed, (s, x) => s.RotationSpeed = x, 0.3, 3.6, 1.8),
        new(s => s.Zoom, (s, x) => s.Zoom = x, 0.45, 1.35, 0.85),
        new(s => s.OverviewZoom, (s, x) => s.OverviewZoom = x, 0.2, 1.35, 0.3215286269525787),
        new(s => s.MusicVolume, (s, x) => s.MusicVolume = x, 0.0, 1.0, 0.45),
        new(s => s.EffectsVolume, (s, x) => s.EffectsVolume = x, 0.0, 1.0, 0.5),
        new(s => s.AmbienceVolume, (s, x) => s.AmbienceVolume = x, 0.0, 1.0, 0.3),
    ];

    /// <summary>Clamps the in-session copy only.</summary>
    public static Settings Apply(Settings value, Core.Catalog catalog)
    {
        foreach (var (read, write, minimum, maximum, @default) in Ranges)
        {
            var number = read(value);
            // Math.Clamp passes NaN through, so non-finite values take the default instead. For
            // example, MenuZoom 2.0 becomes 1.35, while NaN becomes 0.85.
            write(value, double.IsFinite(number)
                ? Math.Clamp(number, minimum, maximum)
                : @default);
        }
        value.Health = Math.Clamp(value.Health, 100, 3000);
        value.Defense = Math.Clamp(value.Defense, 0, 150);
        value.Speed = Math.Clamp(value.Speed, 0, 100);
        value.Vitality = Math.Clamp(value.Vitality, 0, 100);
        bool Known(string id) => id is not null && catalog.Encounters.ContainsKey(id);

        // This must run before Phase and Roads, which index catalog.Encounters by this id.
        if (!Known(value.Encounter)) value.Encounter = "pirate";
        // Back ""/"cove" = follow the opponent's world.
        if (!Known(value.MenuBackground) && value.MenuBackground != "cove") value.MenuBackground = "";
        if (!Known(value.MenuSoundtrack) && value.MenuSoundtrack is not ("" or "original" or "silent"))
            value.MenuSoundtrack = "";
        // The upper bound is the encounter's last phase index. This relies on the encounter having
        // at least one phase, because otherwise the bounds invert and Math.Clamp throws.
        value.Phase = Math.Clamp(value.Phase, 0, catalog.Encounters[value.Encounter].Phases.Length - 1);
        value.Mode = RunModes.Key(RunModes.Parse(value.Mode));
        // "balanced" and "performance" are accepted as other spellings. Anything else, including
        // null, becomes "full".
        value.Graphics = value.Graphics switch
        {
            "light" or "balanced" => "light",
            "lightest" or "performance" => "lightest",
            _ => "full",
        };
        Readability.Settle(value);
        // Only values listed in Settings.FrameLimits survive; any other value becomes 60.
        if (Array.IndexOf(Settings.FrameLimits, value.FrameLimit) < 0) value.FrameLimit = 60;
        // A tempo outside the four steps would scale animation into nothing.
        if (value.Tempo is not (0.5 or 0.75 or 1.0 or 1.25)) value.Tempo = 1.0;
        // Cards and arts are checked against the catalog, exactly like every other chooser field.
        value.Roads = value.Roads?
            .Where(pair => Known(pair.Key))
            .Select(pair => (pair.Key, Road: OmenRoad.Parse(pair.Value, catalog.Encounters[pair.Key].Phases.Length).Key))
            .Where(pair => pair.Road.Length > 0)
            .ToDictionary(pair => pair.Key, pair => pair.Road) ?? [];
        // An unknown or null Art falls back to Art.Hush. RoadArt and PracticeArt fall back to ""
        // instead.
        value.Art = Art.Named(value.Art ?? "")?.Id ?? Art.Hush.Id;
        value.RoadArt = Art.Named(value.RoadArt ?? "")?.Id ?? "";
        // A drawn hand must still hold ID numbers we've heard of, in the board's order, with
        // the number of redraws the rules allow.
        value.RoadHand = value.RoadHand is null ? null : [.. RoadDeck.InBoardOrder(value.RoadHand.Where(id => id is not null))];
        value.RoadRedeals = Math.Clamp(value.RoadRedeals, 0, 5);
        value.PracticeArt = Art.Named(value.PracticeArt ?? "")?.Id ?? "";
        // Shown on-screen, so display form, not identity form.
        value.Player = ProfileIdentity.DisplayName(value.Player);
        // Profiles are organized by lowercase name; an empty directory is older data.
        value.PlayerPreferences ??= new();
        // The roster is deduplicated by identity key, and the first spelling seen is kept. The
        // current Player is appended last, so it always appears unless it is blank.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var roster = new List<string>();
        foreach (var entry in (value.LocalPlayers ?? [])
            .Append(value.Player))
        {
            if (string.IsNullOrWhiteSpace(entry)) continue;
            var name = ProfileIdentity.DisplayName(entry);
            if (seen.Add(ProfileIdentity.Key(name))) roster.Add(name);
        }
        value.LocalPlayers = roster;
        value.Keys = ControlBindings.Repair(value.Keys);
        NormalizeAudio(value);
        NormalizeHud(value);
        return value;
    }

    private static void NormalizeAudio(Settings settings)
    {
        // The map is rebuilt from AudioMix.Types. Unknown ids are dropped, missing ones get a new
        // SoundLevel, and a non-finite volume becomes 1.
        var soundTypes = new Dictionary<string, SoundLevel>();
        foreach (var (id, _) in AudioMix.Types)
        {
            var level = settings.SoundTypes?.GetValueOrDefault(id) ?? new SoundLevel();
            level.Volume = double.IsFinite(level.Volume) ? Math.Clamp(level.Volume, 0, 1) : 1;
            soundTypes.Add(id, level);
        }
        settings.SoundTypes = soundTypes;
    }

    private static void NormalizeHud(Settings settings)
    {
        var positions = new Dictionary<string, HudPosition>();
        var styles = new Dictionary<string, HudStyle>();
        foreach (var id in HudLayout.Elements)
        {
            var position = settings.HudPositions?.GetValueOrDefault(id);
            // Positions for unknown elements, and positions with non-finite coordinates, are
            // dropped rather than defaulted. The rest are clamped to 0..1.
            if (position is not null && double.IsFinite(position.X) && double.IsFinite(position.Y))
                positions[id] = new HudPosition(
                    Math.Clamp(position.X, 0, 1),
                    Math.Clamp(position.Y, 0, 1));
            var style = settings.HudStyles?.GetValueOrDefault(id);
            if (style is not null) styles[id] = HudLayout.Validate(id, style);
        }
        settings.HudPositions = positions;
        settings.HudStyles = styles;
    }
}
