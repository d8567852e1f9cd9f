/*
 * Describes the cosmetic catalog. ShopItem records an item and derives whether it is a trophy,
 * earned or retired from its optional fields. ShopBundle groups piece ids under a set, and ShopSet
 * names a set with a kind, an accent and optional text. ShopSlot holds the slot name constants,
 * the browse order, legacy and original slot lists, a lookup of current slots, and display labels.
 */
namespace DralaLin.Core;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One cosmetic item.
/// </summary>
public sealed record ShopItem(string Id, string Slot, string Name, string Description, int Rank,
                              string? Boss = null, int Target = 0, string Set = "",
                              string? Achievement = null, bool Hidden = false, string? Successor = null,
                              bool Default = false)
{
    /// <summary>
    /// True when a Boss is given, whatever Target holds.
    /// </summary>
    public bool Trophy => Boss != null;
    /// <summary>
    /// True only when an Achievement id is set.
    /// </summary>
    public bool Earned => this.Achievement != null;
    /// <summary>
    /// Any item with a Successor counts as retired.
    /// </summary>
    public bool Retired => Successor != null;
}

/// <summary>
/// One shop row group.
/// </summary>
public sealed record ShopBundle(string Id, string Set, string Name, IReadOnlyList<string> Pieces)
{
}

public sealed record ShopSet(string Id, string Name, string Kind, string Accent, string? Text);

/// <summary>
/// Cosmetic slots. `All` is the public browse order.
/// Legacy slots are not known as current slots.
/// </summary>
public static class ShopSlot
{
    /// <summary>
    /// These entries are const strings, so they are already set when this static array is built.
    /// </summary>
    public static readonly string[] All = { Aura, Garb, Crest, Familiar, Twirl, Finisher, Title, Nameplate };
    /// <summary>
    /// Trail and burst are left out of All, so IsKnown returns false for them even though Label
    /// still names them.
    /// </summary>
    public static readonly string[] Legacy = { Trail, Burst };
    public const string Aura = "aura", Garb = "garb", Crest = "crest", Familiar = "familiar";
    public const string Finisher = "finisher", Title = "title", Nameplate = "nameplate";
    public const string Twirl = "twirl", Trail = "trail", Burst = "burst";
    public static readonly string[] Original = { Aura, Garb, Crest, Familiar };

    /// <summary>
    /// Built from All, so IsKnown covers exactly the browse-order slots.
    /// </summary>
    private static readonly HashSet<string> Current = new(All);

    /// <summary>
    /// Null returns false and is never looked up.
    /// </summary>
    public static bool IsKnown(string? slot) => slot != null && Current.Contains(slot);

    /// <summary>
    /// Any slot without a case, legacy or unknown, returns its own id unchanged.
    /// </summary>
    public static string Label(string slot) => slot switch
    {
        Aura => "Aura",
        Garb => "Garb",
        Crest => "Crest",
        Familiar => "Familiar",
        Twirl => "Twirl",
        Trail => "Trail",
        Burst => "Graze burst",
        Finisher => "Ward finisher",
        Title => "Title",
        Nameplate => "Nameplate",
        _ => slot,
    };

    // Clarifies the slots that change more than a single cosmetic.
    public static string Includes(string slot) => slot switch
    {
        Aura => "Aura, graze burst and sounds",
        Garb => "Garb and trail",
        Twirl => "Close-dodge move",
        _ => Label(slot),
    };
}
