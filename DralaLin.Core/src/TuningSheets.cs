/*
 * Holds two tuning sheets: the omen road's modifier numbers and the shop's prices, spotlights and
 * preview feel. Each class pairs plain public fields with a static Sheet that registers fields by
 * ref with a label, range and step, so the editor and the mending pass in Tunables.Validate read
 * and write the very fields the game reads. Tunables.Shelves marks the road sheet as shaping play
 * and the shop sheet as not, so only road changes alter GameplayFingerprint. Shop prices are
 * looked up by id: coin prices are scaled by CostScale and rounded, Glimmer prices are not, and an
 * unknown id gives -1.
 */
namespace DralaLin.Core;

/// <summary>
/// The omen road's turnable numbers. The game reaches them through
/// <see cref="Tunables.Current"/>, and the editor through their sheet.
/// </summary>
public sealed class RoadTuning
{
    /// <summary>
    /// Every field here sits on a shelf marked plays: true, so changing any of them makes
    /// PlaysAsShipped false. Bonus fields range 0 to 2 on the sheet, in steps of 0.05.
    /// </summary>
    public double RegrowthBonus = 0.3;
    public double RegrowthMend = 0.1;
    public double HungerBonus = 0.3;
    /// <summary>
    /// Measured in seconds, per its dial label, with a range of 0 to 10 in quarter-second steps.
    /// </summary>
    public double HungerWait = 1.5;
    /// <summary>
    /// The dial caps this at 0.2 per second in steps of 0.005.
    /// </summary>
    public double HungerRate = 0.03;
    public double NarrowBonus = 0.45;
    /// <summary>
    /// The sheet keeps this band within 0 to 14 and WideBand within 14 to 40, so the two ranges
    /// meet only at 14.
    /// </summary>
    public double NarrowBand = 11;
    public double WideShare = 0.4;
    public double WideBand = 20;
    public double RicochetBonus = 0.3;
    public double ShadowsBonus = 0.2;
    /// <summary>
    /// The sheet never lets this go below 1 (range 1 to 4), while GentleScale is held to 0 to 1.
    /// </summary>
    public double ShadowsScale = 1.5;
    public double GentleShare = 0.15;
    public double GentleScale = 0.5;
    public double LingerBonus = 0.15;
    public double LingerSeconds = 1;
    public double RestlessBonus = 0.2;
    /// <summary>
    /// Ranges 1 to 3 on the sheet, like ShadowsScale never below 1.
    /// </summary>
    public double RestlessScale = 1.33;
    /// <summary>
    /// Share fields here range 0 to 1; KindledHead, labelled as the broken part of the shell, uses
    /// the same range.
    /// </summary>
    public double KindledShare = 0.25;
    public double KindledHead = 0.5;
    public double SteadyShare = 0.25;
    public double AssistShare = 0.25;

    /// <summary>Omen road: each dial with its range and step.</summary>
    internal static readonly DialSheet<RoadTuning> Sheet = new DialSheet<RoadTuning>()
        .Real("Regrowth bonus", 0, 2, 0.05, static s => ref s.RegrowthBonus)
        .Real("Regrowth mend per hit", 0, 1, 0.01, static s => ref s.RegrowthMend)
        .Real("Hunger bonus", 0, 2, 0.05, static s => ref s.HungerBonus)
        .Real("Hunger wait (s)", 0, 10, 0.25, static s => ref s.HungerWait)
        .Real("Hunger regrowth per s", 0, 0.2, 0.005, static s => ref s.HungerRate)
        .Real("Narrow Weave bonus", 0, 2, 0.05, static s => ref s.NarrowBonus)
        .Real("Narrow band", 0, 14, 0.5, static s => ref s.NarrowBand)
        .Real("Wide Weave share", 0, 1, 0.05, static s => ref s.WideShare)
        .Real("Wide band", 14, 40, 0.5, static s => ref s.WideBand)
        .Real("Ricochet bonus", 0, 2, 0.05, static s => ref s.RicochetBonus)
        .Real("Long Shadows bonus", 0, 2, 0.05, static s => ref s.ShadowsBonus)
        .Real("Long Shadows length", 1, 4, 0.05, static s => ref s.ShadowsScale)
        .Real("Gentle Afflictions share", 0, 1, 0.05, static s => ref s.GentleShare)
        .Real("Gentle length", 0, 1, 0.05, static s => ref s.GentleScale)
        .Real("Lingering Ground bonus", 0, 2, 0.05, static s => ref s.LingerBonus)
        .Real("Linger (s)", 0, 5, 0.1, static s => ref s.LingerSeconds)
        .Real("Restless bonus", 0, 2, 0.05, static s => ref s.RestlessBonus)
        .Real("Restless drift", 1, 3, 0.05, static s => ref s.RestlessScale)
        .Real("Kindled Ward share", 0, 1, 0.05, static s => ref s.KindledShare)
        .Real("Kindled shell broken", 0, 1, 0.05, static s => ref s.KindledHead)
        .Real("Steady Chain share", 0, 1, 0.05, static s => ref s.SteadyShare)
        .Real("Art assist share", 0, 1, 0.05, static s => ref s.AssistShare);
}

/// <summary>The shop's own numbers: the sale list, the prices, and the screen's feel.</summary>
public sealed class ShopTuning
{
    /// <summary>
    /// Multiplies coin prices from Costs and BundleCosts only; for example plate_geode at 110000
    /// with a scale of 1.5 costs 165000. The dial keeps it between 0.05 and 10.
    /// </summary>
    public double CostScale = 1;
    /// <summary>
    /// Coin prices keyed by item id, read through CostOf. The editor exposes them as a table of 0
    /// to 1000000 in steps of 100.
    /// </summary>
    public Dictionary<string, int> Costs = new() {
        ["burst_powder"] = 300000,
        ["garb_corsair"] = 480000,
        ["plate_ledger"] = 100000,
        ["trail_grit"] = 260000,
        ["crest_spires"] = 360000,
        ["plate_geode"] = 110000,
        ["garb_nebula"] = 520000,
        ["plate_starchart"] = 140000,
        ["trail_coins"] = 420000,
        ["crest_circlet"] = 480000,
        ["plate_seal"] = 160000,
        ["garb_coral"] = 560000,
        ["plate_driftwood"] = 120000,
        ["fam_skull"] = 540000,
        ["plate_ghostlight"] = 150000,
        ["fam_gull"] = 180000,
        ["crest_pumpkin"] = 120000,
        ["fam_bat"] = 220000,
        ["twirl_sink"] = 160000,
        ["twirl_scarf"] = 260000,
        ["twirl_flip"] = 360000,
        ["plate_brass"] = 40000,
        ["aura_prism"] = 240000,
        ["aura_frost"] = 380000,
        ["aura_thorn"] = 460000,
        ["aura_bass"] = 640000,
        ["garb_ashen"] = 100000,
        ["garb_tide"] = 220000,
        ["garb_star"] = 360000,
        ["garb_ember"] = 620000,
        ["crest_horns"] = 90000,
        ["crest_blossom"] = 160000,
        ["crest_fox"] = 260000,
        ["crest_halo"] = 420000,
        ["fam_moth"] = 120000,
        ["fam_golem"] = 260000,
        ["fam_crane"] = 380000,
        ["fam_wisp"] = 560000,
    };
    /// <summary>
    /// Holds ids missing from Costs, such as fam_parrot and aura_geode, which are exactly the ids
    /// Pricing marks as glimmer; CostOf gives -1 for those.
    /// </summary>
    public Dictionary<string, int> GlimmerCosts = new() {
        ["burst_powder"] = 300,
        ["garb_corsair"] = 500,
        ["fam_parrot"] = 600,
        ["plate_ledger"] = 100,
        ["trail_grit"] = 300,
        ["crest_spires"] = 400,
        ["aura_geode"] = 650,
        ["plate_geode"] = 100,
        ["garb_nebula"] = 500,
        ["fam_moonjelly"] = 600,
        ["plate_starchart"] = 200,
        ["trail_coins"] = 400,
        ["crest_circlet"] = 500,
        ["aura_midas"] = 650,
        ["plate_seal"] = 200,
        ["garb_coral"] = 600,
        ["aura_twotides"] = 650,
        ["plate_driftwood"] = 100,
        ["fam_skull"] = 500,
        ["garb_wraith"] = 650,
        ["plate_ghostlight"] = 200,
        ["fam_gull"] = 200,
        ["crest_pumpkin"] = 100,
        ["fam_bat"] = 200,
        ["twirl_sink"] = 200,
        ["twirl_scarf"] = 300,
        ["twirl_flip"] = 400,
        ["plate_brass"] = 100,
        ["aura_prism"] = 300,
        ["aura_frost"] = 400,
        ["aura_thorn"] = 500,
        ["aura_bass"] = 650,
        ["garb_ashen"] = 100,
        ["garb_tide"] = 200,
        ["garb_star"] = 400,
        ["garb_ember"] = 600,
        ["garb_gilded"] = 650,
        ["crest_horns"] = 100,
        ["crest_blossom"] = 200,
        ["crest_fox"] = 300,
        ["crest_halo"] = 400,
        ["fam_moth"] = 100,
        ["fam_golem"] = 300,
        ["fam_crane"] = 400,
        ["fam_wisp"] = 600,
    };
    /// <summary>
    /// Maps an id to a currency word. It has no sheet entry, so the editor does not show it, though
    /// it still travels in the tuning document. The two entries not marked glimmer appear in
    /// neither price table, so both lookups give -1 for them.
    /// </summary>
    public Dictionary<string, string> Pricing = new() {
        ["garb_patron"] = "patreon",
        ["fam_parrot"] = "glimmer",
        ["aura_geode"] = "glimmer",
        ["fam_moonjelly"] = "glimmer",
        ["aura_midas"] = "glimmer",
        ["aura_twotides"] = "glimmer",
        ["garb_wraith"] = "glimmer",
        ["plate_patron"] = "patreon",
        ["garb_gilded"] = "glimmer",
    };
    /// <summary>
    /// Spotlight lists keyed by string, here "default" and "10", each holding eight item ids. Like
    /// Pricing, it has no dial.
    /// </summary>
    public Dictionary<string, List<string>> Featured = new() {
        ["default"] = ["aura_midas", "garb_corsair", "aura_bass", "fam_parrot", "crest_circlet", "aura_twotides", "garb_wraith", "plate_starchart"],
        ["10"] = ["crest_pumpkin", "fam_bat", "garb_wraith", "fam_skull", "plate_ghostlight", "aura_midas", "garb_corsair", "aura_bass"],
    };
    /// <summary>
    /// The spotlights' display names. Keys mirror those of <see cref="Featured"/>.
    /// </summary>
    public Dictionary<string, string> FeaturedNames = new() {
        ["default"] = "New this season",
        ["10"] = "Hallowed Eve",
    };
    /// <summary>
    /// Read through BundleCostOf and scaled like item coin prices. The "_full" bundle ids exist
    /// only in BundleGlimmer, so their coin lookup gives -1.
    /// </summary>
    public Dictionary<string, int> BundleCosts = new() {
        ["bundle_corsair"] = 745000,
        ["bundle_stoneheart"] = 620000,
        ["bundle_starsea"] = 560000,
        ["bundle_court"] = 900000,
        ["bundle_tides"] = 580000,
        ["bundle_soulfire"] = 585000,
        ["bundle_hallowed"] = 290000,
        ["bundle_footwork"] = 660000,
    };
    /// <summary>
    /// Every bundle's Glimmer price. Unlike coin prices, these are not multiplied by
    /// <see cref="CostScale"/>.
    /// </summary>
    public Dictionary<string, int> BundleGlimmer = new() {
        ["bundle_corsair"] = 750,
        ["bundle_corsair_full"] = 1250,
        ["bundle_stoneheart"] = 650,
        ["bundle_stoneheart_full"] = 1200,
        ["bundle_starsea"] = 600,
        ["bundle_starsea_full"] = 1100,
        ["bundle_court"] = 950,
        ["bundle_court_full"] = 1450,
        ["bundle_tides"] = 600,
        ["bundle_tides_full"] = 1100,
        ["bundle_soulfire"] = 600,
        ["bundle_soulfire_full"] = 1100,
        ["bundle_hallowed"] = 250,
        ["bundle_footwork"] = 750,
    };
    /// <summary>
    /// The dial keeps the hold between 0.1 and 3 seconds.
    /// </summary>
    public double HoldSeconds = 0.8;
    public double PreviewZoom = 3.5;
    public double PreviewTurnSeconds = 3;
    public double PreviewWalkRate = 7;
    /// <summary>
    /// The only whole-number dial on this sheet, limited to 1 through 20.
    /// </summary>
    public int PreviewResonance = 8;

    /// <summary>
    /// Scaled by CostScale, whereas GlimmerOf passes no scale and returns the stored number
    /// unchanged.
    /// </summary>
    public long CostOf(string item) => Price(Costs, item, CostScale);
    public long GlimmerOf(string item) => Price(GlimmerCosts, item);

    /// <summary>A bundle's coin price, the same way <see cref="CostOf"/> reads a catalog item's.</summary>
    public long BundleCostOf(string bundle) => Price(BundleCosts, bundle, CostScale);

    /// <summary>A bundle's Glimmer price, the same way <see cref="GlimmerOf"/> reads a catalog item's.</summary>
    public long BundleGlimmerOf(string bundle) => Price(BundleGlimmer, bundle);

    /// <summary>
    /// Returns long so a scaled price has room; Math.Round with its default midpoint rule rounds
    /// halves to even, so 125 at scale 0.5 gives 62.5 and then 62.
    /// </summary>
    private static long Price(Dictionary<string, int> table, string id, double? scale = null)
    {
        if (!table.TryGetValue(id, out var set))
        {
            // -1 lies outside every table's range of 0 upward, so callers can tell an unlisted id
            // from a free one.
            return -1;
        }
        // With no scale the stored int is widened as is; with one, the product is rounded before
        // the cast so that 0.1 scale on 110000 yields 11000 rather than a truncated value.
        return scale is { } s ? (long)Math.Round(set * s) : set;
    }

    /// <summary>
    /// The shop's dials: the cost scale, the price tables, the hold to buy, and the
    /// mannequin preview.
    /// </summary>
    internal static readonly DialSheet<ShopTuning> Sheet = new DialSheet<ShopTuning>()
        .Real("Cost scale", 0.05, 10, 0.05, static s => ref s.CostScale)
        .Table(0, 1000000, 100, static s => ref s.Costs)
        .Table(0, 100000, 10, static s => ref s.GlimmerCosts)
        .Table(0, 5000000, 5000, static s => ref s.BundleCosts)
        .Table(0, 100000, 50, static s => ref s.BundleGlimmer)
        .Real("Hold to buy (s)", 0.1, 3, 0.05, static s => ref s.HoldSeconds)
        .Real("Mannequin zoom", 1, 6, 0.25, static s => ref s.PreviewZoom)
        .Real("Mannequin turn (s)", 0, 10, 0.1, static s => ref s.PreviewTurnSeconds)
        .Real("Mannequin walk rate", 0, 20, 0.5, static s => ref s.PreviewWalkRate)
        .Whole("Mannequin Resonance", 1, 20, 1, static s => ref s.PreviewResonance);
}
