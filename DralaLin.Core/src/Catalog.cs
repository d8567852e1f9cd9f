/*
 * Holds the JSON-loaded content models for encounters, shots and creation mechanics, plus a player
 * stat record. Catalog.Load and CreationRegistry.Load each read a JSON file from the given path,
 * or from a default under the app's Content folder, and deserialize it. A loaded catalog goes
 * through EncounterRegistry.CompleteCatalog before it is returned. Stats keeps its four values
 * inside fixed limits whenever they are shifted.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DralaLin.Core;

public sealed record CreationField(string Label, double Min, double Max, double Default, string Unit, bool Integer = false);

public sealed record CreationMechanic(
    string Name, string Family, string Description,
    Dictionary<string, CreationField> Parameters);

public sealed class CreationRegistry
{
    public static CreationRegistry Load(string? path = null)
    {
        var file = path ?? Path.Combine(AppContext.BaseDirectory, "Content", "creation", "registry.json");
        return JsonSerializer.Deserialize<CreationRegistry>(File.ReadAllText(file), CreationProject.Json)!;
    }

    public int Version { get; set; } = 1;
    public Dictionary<string, CreationMechanic> Mechanics { get; set; } = new();
    public string[] Themes { get; set; } = [];
    public string[] Movements { get; set; } = [];
    public string[] Shapes { get; set; } = [];
    public string[] Sounds { get; set; } = [];
}

public record Stats(int Health = 800, int Defense = 30, int Speed = 50, int Vitality = 40)
{
    public static readonly (int Min, int Max) HealthLimits = (100, 3000);
    public static readonly (int Min, int Max) DefenseLimits = (0, 150);
    public static readonly (int Min, int Max) SpeedLimits = (0, 100);
    public static readonly (int Min, int Max) VitalityLimits = (0, 100);

    /// <summary>
    /// At the default Speed 50 this is (4 + 3.7335) × 40 ≈ 309.3 units per second, ranging from 160
    /// at Speed 0 to about 458.7 at Speed 100.
    /// </summary>
    [JsonIgnore] public double MoveSpeed => (4.0 + 0.07467 * Speed) * 40.0; // world units / second
    /// <summary>
    /// At the default Vitality 40 this is 1 + 9.6 = 10.6 health per second.
    /// </summary>
    [JsonIgnore] public double Regeneration => 1.0 + 0.24 * Vitality;       // health / second

    /// <summary>
    /// Builds a new record by adding each delta and clamping the sum, so Health 2900 shifted by 200
    /// becomes 3000, not 3100.
    /// </summary>
    public Stats Shifted(int health, int defense, int speed, int vitality) => this with
    {
        Health = Within(HealthLimits, Health + health),
        Defense = Within(DefenseLimits, Defense + defense),
        Speed = Within(SpeedLimits, Speed + speed),
        Vitality = Within(VitalityLimits, Vitality + vitality)
    };

    private static int Within((int Min, int Max) limits, int value) => Math.Clamp(value, limits.Min, limits.Max);
}

public record Phase(string Name, double Duration, string Hint, string Description, double Pull);

public record Encounter(
    string Key, string Name, string Short, string[] Title, string Tagline,
    Phase[] Phases, int[] PillarPhases, string Difficulty, string Arena, int ContactDamage, int ContactRadius);

public sealed class Catalog
{
    /// <summary>
    /// Snake-case naming maps ContactDamage to "contact_damage" and PillarPhases to "pillar_phases"
    /// in the JSON.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true
    };

    public static Catalog Load(string? path = null)
    {
        var file = path ?? Path.Combine(AppContext.BaseDirectory, "Content", "catalog.json");
        var catalog = JsonSerializer.Deserialize<Catalog>(File.ReadAllText(file), Json)!;
        // Every catalog from Load passes through this call before callers receive it.
        EncounterRegistry.CompleteCatalog(catalog);
        return catalog;
    }

    /// <summary>
    /// JsonInclude is needed because these are public fields, which System.Text.Json skips by
    /// default.
    /// </summary>
    [JsonInclude] public Dictionary<string, Encounter> Encounters = new();
    [JsonInclude] public Dictionary<string, Shot> Shots = new();
    /// <summary>
    /// Never read from or written to the catalog JSON.
    /// </summary>
    [JsonIgnore] public Dictionary<string, CreationProject> Creations { get; set; } = new();
}
