using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using DralaLin.Core;

namespace DralaLin.Services.Preferences;

internal static class SettingsStore
{
    /// <summary>
    /// Whether a player with no saved settings takes this device's controls and visuals rather
    /// than a fresh built-in computer. A per-profile setting can't answer a question that
    /// precedes every profile, so it lives on the device. On by default: a second person
    /// starting on screen they can actually see is the common case.
    /// </summary>
    public static bool NewPlayersTakeComputerSettings { get; set; } = true;
    private const string Filename = "trainer_settings.json";

    /// <summary>
    /// A settings file written by an older build is not rejected. A damaged current file is
    /// recovered from the most recent readable backup before falling back to defaults.
    /// </summary>
    public static Settings Load(string directory, Core.Catalog catalog)
    {
        var path = Path.Join(directory, Filename);
        // Read returns null on a missing, unreadable or malformed file. The backup is tried next,
        // then defaults.
        var document = Read(path) ?? Read(path + ".bak") ?? new Settings();
        Upgrade(document);
        var directoryOfProfiles = document.PlayerPreferences ?? new();
        var identity = ProfileIdentity.DisplayName(document.Player);
        // The player's own profile wins if there is one. A file saved by before profiles
        // existed falls back to its ordinary settings once, instead of every newly named
        // player inheriting them.
        var settings = ReadProfile(directoryOfProfiles, identity) ?? document;
        settings.Player = identity;
        settings.PlayerPreferences = directoryOfProfiles;
        settings.LocalPlayers = document.LocalPlayers ?? [];
        settings.SaveVersion = document.SaveVersion;
        return SettingsNormalizer.Apply(settings, catalog);
    }

    public static void Save(string directory, Settings settings)
    {
        settings.Player = ProfileIdentity.DisplayName(settings.Player);
        // This is set before the snapshot so that the stored profile also carries version 1.
        settings.SaveVersion = 1;
        // Per-player settings live in the directory, keyed by name, never on the
        // opponents who happen to be standing here beside you.
        settings.PlayerPreferences ??= new();
        var own = JsonSerializer.SerializeToNode(settings, Core.Catalog.Json)!.AsObject();
        // Stripping these fields stops each profile from nesting the whole directory and the
        // device's roster inside itself.
        own.Remove("player_preferences");
        own.Remove("local_players");
        settings.PlayerPreferences[ProfileIdentity.Key(settings.Player)] =
            JsonSerializer.SerializeToElement(own, Core.Catalog.Json);
        var path = Path.Join(directory, Filename);
        // The backup path is the same one Load falls back to.
        AtomicTextFile.Write(path, JsonSerializer.Serialize(settings, Core.Catalog.Json), path + ".bak");
    }

    private static Settings? Read(string path)
    {
        try
        {
            // A missing file raises FileNotFoundException, an IOException, so it also yields null.
            // Other exception types propagate.
            using var stream = File.OpenRead(path);
            return JsonSerializer.Deserialize<Settings>(stream, Core.Catalog.Json);
        }
        catch (Exception exception) when (exception is
            IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static void Upgrade(Settings document)
    {
        // There are no historical settings migrations yet. Existing unstructured input
        // is therefore mapped onto version 1 and accepted.
        if (document.SaveVersion < 1)
            document.SaveVersion = 1;
    }

    // --------------------------------------------------------------------- profiles

    /// <summary>
    /// Store this player's settings and load another's on one device.
    /// Every preference machine has always been respected <b>except</b> the one you were
    /// actually using: signing in at 5 am meant suffering through someone else's bright
    /// player until they switched again. The old settings are written first, under their
    /// own name, so no one loses what they had.
    /// </summary>
    public static Settings Select(string directory, Settings current, Core.Catalog catalog, string name)
    {
        // Saving first puts the outgoing player's changes under their own key before the switch.
        // Selecting the same name therefore reloads exactly what was just saved.
        Save(directory, current);
        var player = ProfileIdentity.DisplayName(name);
        var settings = ReadProfile(current.PlayerPreferences, player)
            // A player with nothing saved takes this device's controls and visuals, because a
            // second person starting on a screen that is too small to read is worse than their
            // reaching for the advanced settings.
            ?? (NewPlayersTakeComputerSettings ? PortableSettings.NewOn(current) : new Settings());
        settings.Player = player;
        settings.PlayerPreferences = current.PlayerPreferences;
        // Every local player available at the menu, regardless of sign-in.
        // Cloud accounts are remembered separately.
        settings.LocalPlayers = (current.LocalPlayers ?? [])
            .Append(player).DistinctBy(ProfileIdentity.Key).ToList();
        SettingsNormalizer.Apply(settings, catalog);
        // Nobody is walked through what they already know.
        settings.Mode = "challenge";
        // Saving again makes the selected player the file's Player, so the next Load opens on
        // them.
        Save(directory, settings);
        return settings;
    }

    /// <summary>A player's saved settings without changing them, or null if they have none.</summary>
    public static Settings? Profile(Settings current, string player)
        => ReadProfile(current.PlayerPreferences, ProfileIdentity.DisplayName(player));

    /// <summary>Set one player's saved settings without making them "this device's player".</summary>
    public static void PutProfile(Settings current, string player, Settings profile)
    {
        // This changes the passed profile and only the in-memory directory; nothing reaches disk
        // until Save. PlayerPreferences must already be non-null, as Load and Save leave it.
        profile.Player = ProfileIdentity.DisplayName(player);
        var node = JsonSerializer.SerializeToNode(profile, Core.Catalog.Json)!.AsObject();
        node.Remove("player_preferences");
        node.Remove("local_players");
        current.PlayerPreferences[ProfileIdentity.Key(player)] = JsonSerializer.SerializeToElement(node, Core.Catalog.Json);
    }

    private static Settings? ReadProfile(Dictionary<string, JsonElement> index, string player)
    {
        // A malformed entry counts as no profile, so callers fall back to defaults instead of
        // failing.
        if (!index.TryGetValue(ProfileIdentity.Key(player), out var element)) return null;
        try
        { return JsonSerializer.Deserialize<Settings>(element, Core.Catalog.Json); }
        catch (JsonException) { return null; }
    }
}
