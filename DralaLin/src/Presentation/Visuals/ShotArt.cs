using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace DralaLin.Presentation.Visuals;

/// <summary>
/// Which picture a shot form wears. The forms, with their radius and frame count, and the aliases that
/// map other names onto them are read once from <c>Content/shots.json</c>. A form's frame keys are built
/// from its frame count. A name that is neither a form nor an alias falls back to <c>orb</c>.
/// </summary>
public static class ShotArt
{
    public sealed record Entry(
        double Radius,
        int Frames,
        string[] Keys,
        string[] CoreKeys);

    /// <summary>
    /// Used when the resolved name is not a form in the file, as when the file is missing and every
    /// name resolves to orb.
    /// </summary>
    static readonly Entry Fallback = new(16.5, 1, ["shot/orb/0"], ["shot/orb/0#core"]);

    private sealed record Book(
        Dictionary<string, Entry> Forms,
        Dictionary<string, string> Aliases);

    private static Book? book;

    public static string FormName(string name)
    {
        var b = Read();
        // Form names are checked before aliases, so an alias that shares a form's name is never
        // used.
        if (b.Forms.ContainsKey(name)) return name;
        // An alias's target is not checked against the forms; an unknown target makes Get return
        // Fallback.
        return b.Aliases.TryGetValue(name, out var alias) ? alias : "orb";
    }

    public static Entry Get(string name) =>
        Read().Forms.GetValueOrDefault(FormName(name), Fallback);

    private static Book Read() => book ??= Load();

    private static Book Load()
    {
        var forms = new Dictionary<string, Entry>();
        var aliases = new Dictionary<string, string>();
        var path = Path.Combine(AppContext.BaseDirectory, "Content", "shots.json");
        // A missing file gives an empty book, so every name resolves to orb and Get returns
        // Fallback.
        if (!File.Exists(path)) return new Book(forms, aliases);

        using var document = JsonDocument.Parse(File.ReadAllText(path));

        foreach (var form in document.RootElement.GetProperty("forms").EnumerateObject())
        {
            // A frame count of zero or below becomes 1, so a form always has a key. Form "coin"
            // with 3 frames gets keys "shot/coin/0" to "shot/coin/2", and cores such as
            // "shot/coin/0#core".
            var frames = Math.Max(1, form.Value.GetProperty("frames").GetInt32());
            var keys = new string[frames];
            var coreKeys = new string[frames];
            for (var i = 0; i < frames; i++)
            {
                keys[i] = $"shot/{form.Name}/{i}";
                coreKeys[i] = keys[i] + "#core";
            }
            forms[form.Name] = new Entry(form.Value.GetProperty("radius").GetDouble(), frames, keys, coreKeys);
        }

        foreach (var alias in document.RootElement.GetProperty("aliases").EnumerateObject())
            aliases[alias.Name] = alias.Value.GetString() ?? "orb";

        return new Book(forms, aliases);
    }
}
