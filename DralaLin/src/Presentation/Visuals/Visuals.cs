using System.Text.Json;
using DralaLin.Core;
using Microsoft.Xna.Framework;

namespace DralaLin.Presentation.Visuals;

/// One layer of a stage's backdrop: a plate or a tiled sheet, placed, scaled, drifting and tinted.
public sealed record BackdropLayer(string Sprite, bool Tile, double Size, Vec At, double Depth, Vec Drift,
                                   bool AboveFloor, Color Tint, int Frames, double Fps);

/// <summary>
/// The backdrop a stage is dressed with, as <c>stages.json</c> describes it.
/// </summary>
public sealed record Backdrop(string Key, Color Ground, SkyKind? Sky, Color SkyShade,
                              string Floor, double FloorSize, Color FloorTint, BackdropLayer[] Layers)
{
    private static Dictionary<string, Backdrop>? sets;

    /// <summary>What <paramref name="key"/>'s backdrop is — the authored one, or one with nothing in it.</summary>
    public static Backdrop For(string key)
    {
        // The list is read once, on first use. If the file is absent, the table is empty and every
        // stage gets the bare backdrop.
        sets ??= Load();
        return sets.TryGetValue(key, out var bind) ? bind : Bare(key);
    }

    /// <summary>
    /// The backdrop for <paramref name="key"/> when <c>stages.json</c> does not name it — the floor plate
    /// named after the key and no layers. There is no sky.
    /// </summary>
    private static Backdrop Bare(string key) => new(
        key, new Color(0x0B, 0x10, 0x15), null, Color.White,
        "floor/" + key, 1104, Color.White, Array.Empty<BackdropLayer>());

    private static Dictionary<string, Backdrop> Load()
    {
        // Stage keys match case-sensitively, unlike sky names.
        var sets = new Dictionary<string, Backdrop>(StringComparer.Ordinal);
        var file = Path.Combine(AppContext.BaseDirectory, "Content", "stages.json");
        if (File.Exists(file))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            foreach (var property in doc.RootElement.EnumerateObject())
                sets[property.Name] = Read(property.Name, property.Value);
        }
        return sets;
    }

    private static Backdrop Read(string key, JsonElement e)
    {
        // An unknown sky name throws here rather than falling back to no sky.
        var sky = e.TryGetProperty("sky", out var name)
            ? Enum.Parse<SkyKind>(name.GetString()!, ignoreCase: true)
            : (SkyKind?)null;
        var floor = e.TryGetProperty("floor", out var plate) ? plate.GetString() : null;
        var layers = e.TryGetProperty("layers", out var made)
            ? made.EnumerateArray().Select(ReadLayer).ToArray()
            : Array.Empty<BackdropLayer>();
        // These defaults match the bare backdrop's ground colour, sky shade and floor size.
        return new Backdrop(key, Hex(e, "ground", "#0b1015"), sky, Hex(e, "sky_shade", "#ffffff"), floor!,
            Number(e, "floor_size", 1104), Hex(e, "floor_tint", "#ffffff"), layers);
    }

    private static BackdropLayer ReadLayer(JsonElement e)
    {
        bool tiled = e.TryGetProperty("tile", out var tile);
        // "tile" wins over "plate", and a layer with neither throws.
        var sheet = (tiled ? tile : e.GetProperty("plate")).GetString()!;
        return new BackdropLayer(sheet, tiled,
            Number(e, "size", 512), Pair(e, "at"), Number(e, "depth", 1), Pair(e, "drift"),
            e.TryGetProperty("above", out var above) && above.GetBoolean(),
            Hex(e, "tint", "#ffffff"), (int)Number(e, "frames", 1), Number(e, "fps", 0));
    }

    private static double Number(JsonElement e, string name, double otherwise)
        => e.TryGetProperty(name, out var v) ? v.GetDouble() : otherwise;

    private static Vec Pair(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) ? new Vec(v[0].GetDouble(), v[1].GetDouble()) : default;

    private static Color Hex(JsonElement e, string name, string otherwise)
    {
        var text = (e.TryGetProperty(name, out var v) ? v.GetString() : null) ?? otherwise;
        uint rgb = Convert.ToUInt32(text.TrimStart('#'), 16);
        // For "#0b1015", rgb is 0x0B1015, which splits into red 0x0B, green 0x10 and blue 0x15.
        // The alpha is always opaque, and a missing key falls back to the given default.
        return new Color((int)(rgb >> 16 & 0xFF), (int)(rgb >> 8 & 0xFF), (int)(rgb & 0xFF));
    }
}

/// <summary>What a kind of ground mark is tinted, and for kegs the sheet it falls back on.</summary>
public readonly record struct MarkTint(Color Tint, string? Keg = null);

/// One mark kind's tint or, for the keg, the family behind the sheet it falls back on — so the stores read apart.
public static class MarkTints
{
    static readonly Color Amber = new(218, 149, 72);
    static readonly Color SoulViolet = new(211, 160, 255);

    public static MarkTint For(string kind) => kind switch
    {
        "rift" => new(new Color(150, 100, 220)),
        "bloom" => new(new Color(99, 214, 225)),
        "tentacle" => new(Canvas.Sea),
        "soul_keg" => new(SoulViolet, "keg/soul"),
        "keg" => new(Amber, "keg/powder"),
        _ => new(Amber),
    };
}
