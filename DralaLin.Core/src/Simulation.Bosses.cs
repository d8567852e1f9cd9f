namespace DralaLin.Core;

/// <summary>What each boss keeps in play besides shots and marks, read by the renderer, the sound and
/// the minimap. Every list is there (empty) in every fight; only its own boss fills it.</summary>
public sealed partial class Simulation
{
    // ---------------------------------------------------------------- pirate and duel guns

    /// <summary>When each gun (by its place on the rail or its mouth) last fired.</summary>
    public readonly Dictionary<Vec, double> CannonFiredAt = new();

    // ---------------------------------------------------------------- colossus

    public static readonly string[] RockTimers = ["rock_0", "rock_1", "rock_2"];
    public readonly List<Vec> Rocks = new();
    public double RockAge;
    /// <summary>Rocks take 0.8 s to materialise.</summary>
    public bool RocksSolid => Rocks.Count > 0 && RockAge >= 0.8;

    /// <summary>The four carved pillars of an encounter that lists pillar phases.</summary>
    public static readonly IReadOnlyList<Vec> PillarPositions = [new(-300, -300), new(300, -300), new(-300, 300), new(300, 300)];
    public static readonly string[] PillarTimers = ["pillar_0", "pillar_1", "pillar_2", "pillar_3"];
    public static readonly string[] PillarStyles = ["pillar_amber", "pillar_jade", "pillar_rose", "pillar_slate"];

    // ---------------------------------------------------------------- midas

    public readonly List<GoldTile> GoldTiles = new();
    public readonly List<RoyalDecree> RoyalDecrees = new();

    // ---------------------------------------------------------------- duel

    public Vec DuelJones = new(0, -4000);
    public readonly Dictionary<string, double> DuelAttacks = new() { ["jack"] = -100, ["jones"] = -100 };
    public readonly Dictionary<string, Vec> DuelHeadings = new() { ["jack"] = new(0, 1), ["jones"] = new(0, 1) };
    public readonly List<(double At, string Who, string Action)> DuelEvents = new();
    public bool DuelResolved;
    public double DuelFinaleAt = -100;
    public readonly List<TideWall> DuelTides = new();
    public readonly List<DuelBoarder> DuelBoarders = new();
    public readonly List<(Vec Mouth, double Angle)> DuelGunAngles = new();

    // ---------------------------------------------------------------- undead

    /// <summary>The three haunted portraits along the ship's back wall.</summary>
    public static Vec PortraitPosition(int index) => new(-330 + 330 * index, -505);
    public readonly List<ShelterLightning> Lightning = new();
    public readonly List<CutlassRush> Cutlass = new();
    public readonly List<GhostSailor> GhostCrew = new();
    public readonly List<BlackFire> BurningDeck = new();
    public double SummonAt = -100;

    // ---------------------------------------------------------------- creations

    public readonly List<CreationAnimationClip> CreationAnimations = new();
    public readonly List<CreationCast> CreationCasts = new();
    public readonly List<CreationDanger> CreationDangers = new();
    /// <summary>A creation's sound cue: name, where, gain.</summary>
    public event Action<string, Vec, double>? CreationSound;

    internal void PlayCreationSound(string name, Vec at, double gain) => CreationSound?.Invoke(name, at, gain);
}
