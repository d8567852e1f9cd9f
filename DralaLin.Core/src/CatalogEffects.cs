/*
 * Holds immutable records for ward strike scaling, shatter and layer settings, and a wielder's
 * outfit of eight string slots. Outfit reads and replaces slots by name through one lookup table
 * of getter and setter pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DralaLin.Core;

public sealed record WardStrikes(double First, double PerLink, int Links)
{
    /// <summary>
    /// The chain bonus counts links after the first and is capped at Links. With First 10, PerLink
    /// 2 and Links 3, chain 1 gives 10, chain 5 gives 16, and chain 0 or below gives 10.
    /// </summary>
    public double At(int chain) => First + PerLink * Math.Clamp(chain - 1, 0, Links);
}

public sealed record WardShatter(double Stagger, double MinShare, int Points);

public sealed record WardLayers(double ShellShare, int CoreResonance, double ShellStagger, int ShellPoints);

/// <summary>
/// The slots of a wielder's identity. All optional, all empty-default.
/// </summary>
public sealed record Outfit(string Aura = "", string Garb = "", string Crest = "", string Familiar = "", string Finisher = "",
    string Title = "", string Nameplate = "", string Twirl = "")
{
    public static readonly Outfit Empty = new();

    /// <summary>
    /// Get returns "" for a name missing from Sockets, so such a name in ShopSlot.All counts as
    /// empty.
    /// </summary>
    public bool IsEmpty => ShopSlot.All.All(slot => Get(slot) == "");

    /// <summary>The equipped id in a slot, or "" for an unknown slot.</summary>
    public string Get(string slot) => slot != null && Sockets.TryGetValue(slot, out var s) ? s.Get(this) : "";

    /// <summary>This outfit with one slot's id replaced; an unknown slot is ignored.</summary>
    public Outfit With(string slot, string id) => slot != null && Sockets.TryGetValue(slot, out var s) ? s.Set(this, id) : this;

    /// <summary>
    /// Keys match case-sensitively. Each setter uses a with-expression and returns a new Outfit,
    /// leaving the caller's unchanged.
    /// </summary>
    private static readonly Dictionary<string, (Func<Outfit, string> Get, Func<Outfit, string, Outfit> Set)> Sockets = new()
    {
        ["aura"]      = (o => o.Aura,      (o, id) => o with { Aura = id }),
        ["garb"]      = (o => o.Garb,      (o, id) => o with { Garb = id }),
        ["crest"]     = (o => o.Crest,     (o, id) => o with { Crest = id }),
        ["familiar"]  = (o => o.Familiar,  (o, id) => o with { Familiar = id }),
        ["finisher"]  = (o => o.Finisher,  (o, id) => o with { Finisher = id }),
        ["title"]     = (o => o.Title,     (o, id) => o with { Title = id }),
        ["nameplate"] = (o => o.Nameplate, (o, id) => o with { Nameplate = id }),
        ["twirl"]     = (o => o.Twirl,     (o, id) => o with { Twirl = id }),
    };
}
