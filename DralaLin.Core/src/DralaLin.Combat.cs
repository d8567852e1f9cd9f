/*
 * Defines mutable data holders for projectiles, delayed area hazards, telegraphed volleys and
 * per-phase tallies. Fields are public and set directly by callers. Code derives values only in
 * the constructor defaults and in Hazard's burst styling.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace DralaLin.Core;

public sealed class Bullet(Vec pos, Vec velocity, string kind = "marble", double turnRate = 0)
{
    static int made;
    /// <summary>
    /// Each new Bullet takes the next value of a process-wide counter through an atomic increment,
    /// so serials start at 1 and stay distinct even when bullets are built on several threads.
    /// </summary>
    public readonly int Serial = Interlocked.Increment(ref made);
    public Vec Pos = pos, Velocity = velocity;
    public string Kind = kind;
    public string Style = "";
    public double Age, Life = 7, TurnRate = turnRate;
    public double ReturnAfter;
    public bool Returned, NearMiss, Grazed, Bounced;
}

public sealed class Hazard
{
    public Vec Pos;
    public string Kind;
    public double Radius, Delay, Damage, Age;
    public bool Fired, Lingered;
    public int BurstCount;
    public string BurstKind;
    public double BurstTurn;
    public string BurstStyle;
    public Hazard(Vec at, double reach, double fuse = 1.15, string type = "slam", double hurt = 180, int shards = 0, string shardKind = "marble")
    {
        Pos = at; Radius = reach; Delay = fuse; Kind = type; Damage = hurt;
        BurstCount = shards; BurstKind = shardKind;
        // Only the "bloom" type gets a nonzero burst turn; the burst style is "spark" for bloom,
        // "shrapnel" for keg and soul_keg, and empty for every other type, including the default
        // "slam".
        BurstTurn = type == "bloom" ? 0.25 : 0;
        BurstStyle = type is "bloom" ? "spark" : type is "keg" or "soul_keg" ? "shrapnel" : "";
    }
}

public sealed class WarningVolley(Vec origin, double angle)
{
    public Vec Origin = origin;
    public double Angle = angle;
    public int Count = 1;
    public double Spacing, Speed = 170, Delay = 1.0, Age;
    public string Kind = "cannon", Owner = "", Style = "";
    public bool Lane;
}

public sealed class PhaseResult(string name)
{
    public string Name { get; set; } = name;
    public double Seconds { get; set; }
    public int Hits { get; set; }
    public double Damage { get; set; }
    public int Grazes { get; set; }
    public bool Completed { get; set; }
    public int ChainBonus { get; set; }
    /// <summary>
    /// These three properties are left out of serialized JSON while they hold 0 or false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double WardDamage { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool WardBroken { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ShellBroken { get; set; }
}
