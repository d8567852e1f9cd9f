// A stand-in for DralaLin's account and leaderboard server, not the real thing: the shop prices
// it charges, copied by hand from the game's shipped tuning (DralaLin.Core/src/TuningSheets.cs,
// ShopTuning, at CostScale 1) and its bundles (ShopCatalog.Bundles). A tunables.json that changes
// prices in the game does not change them here.
namespace DralaLin.AccountServer;

/// <summary>What the shop sells and for how much: Aura for earned coin, Glimmer for the premium
/// currency. An item in neither table (Patreon thank-yous, trophies, defaults) is not sold.</summary>
public static class ShopPrices
{
    public static readonly Dictionary<string, long> Aura = new()
    {
        ["burst_powder"] = 300000, ["garb_corsair"] = 480000, ["plate_ledger"] = 100000, ["trail_grit"] = 260000,
        ["crest_spires"] = 360000, ["plate_geode"] = 110000, ["garb_nebula"] = 520000, ["plate_starchart"] = 140000,
        ["trail_coins"] = 420000, ["crest_circlet"] = 480000, ["plate_seal"] = 160000, ["garb_coral"] = 560000,
        ["plate_driftwood"] = 120000, ["fam_skull"] = 540000, ["plate_ghostlight"] = 150000, ["fam_gull"] = 180000,
        ["crest_pumpkin"] = 120000, ["fam_bat"] = 220000, ["twirl_sink"] = 160000, ["twirl_scarf"] = 260000,
        ["twirl_flip"] = 360000, ["plate_brass"] = 40000, ["aura_prism"] = 240000, ["aura_frost"] = 380000,
        ["aura_thorn"] = 460000, ["aura_bass"] = 640000, ["garb_ashen"] = 100000, ["garb_tide"] = 220000,
        ["garb_star"] = 360000, ["garb_ember"] = 620000, ["crest_horns"] = 90000, ["crest_blossom"] = 160000,
        ["crest_fox"] = 260000, ["crest_halo"] = 420000, ["fam_moth"] = 120000, ["fam_golem"] = 260000,
        ["fam_crane"] = 380000, ["fam_wisp"] = 560000,
    };

    public static readonly Dictionary<string, long> Glimmer = new()
    {
        ["burst_powder"] = 300, ["garb_corsair"] = 500, ["fam_parrot"] = 600, ["plate_ledger"] = 100,
        ["trail_grit"] = 300, ["crest_spires"] = 400, ["aura_geode"] = 650, ["plate_geode"] = 100,
        ["garb_nebula"] = 500, ["fam_moonjelly"] = 600, ["plate_starchart"] = 200, ["trail_coins"] = 400,
        ["crest_circlet"] = 500, ["aura_midas"] = 650, ["plate_seal"] = 200, ["garb_coral"] = 600,
        ["aura_twotides"] = 650, ["plate_driftwood"] = 100, ["fam_skull"] = 500, ["garb_wraith"] = 650,
        ["plate_ghostlight"] = 200, ["fam_gull"] = 200, ["crest_pumpkin"] = 100, ["fam_bat"] = 200,
        ["twirl_sink"] = 200, ["twirl_scarf"] = 300, ["twirl_flip"] = 400, ["plate_brass"] = 100,
        ["aura_prism"] = 300, ["aura_frost"] = 400, ["aura_thorn"] = 500, ["aura_bass"] = 650,
        ["garb_ashen"] = 100, ["garb_tide"] = 200, ["garb_star"] = 400, ["garb_ember"] = 600,
        ["garb_gilded"] = 650, ["crest_horns"] = 100, ["crest_blossom"] = 200, ["crest_fox"] = 300,
        ["crest_halo"] = 400, ["fam_moth"] = 100, ["fam_golem"] = 300, ["fam_crane"] = 400, ["fam_wisp"] = 600,
    };

    /// <summary>Given by the server alone, to a Patreon member, never sold.</summary>
    public static readonly string[] Patreon = ["garb_patron", "plate_patron"];

    public static readonly Dictionary<string, string[]> Bundles = new()
    {
        ["bundle_corsair"] = ["burst_powder", "garb_corsair", "plate_ledger"],
        ["bundle_corsair_full"] = ["burst_powder", "garb_corsair", "plate_ledger", "fam_parrot"],
        ["bundle_stoneheart"] = ["trail_grit", "crest_spires", "plate_geode"],
        ["bundle_stoneheart_full"] = ["trail_grit", "crest_spires", "plate_geode", "aura_geode"],
        ["bundle_starsea"] = ["garb_nebula", "plate_starchart"],
        ["bundle_starsea_full"] = ["garb_nebula", "plate_starchart", "fam_moonjelly"],
        ["bundle_court"] = ["trail_coins", "crest_circlet", "plate_seal"],
        ["bundle_court_full"] = ["trail_coins", "crest_circlet", "plate_seal", "aura_midas"],
        ["bundle_tides"] = ["garb_coral", "plate_driftwood"],
        ["bundle_tides_full"] = ["garb_coral", "plate_driftwood", "aura_twotides"],
        ["bundle_soulfire"] = ["fam_skull", "plate_ghostlight"],
        ["bundle_soulfire_full"] = ["fam_skull", "plate_ghostlight", "garb_wraith"],
        ["bundle_hallowed"] = ["crest_pumpkin", "fam_bat"],
        ["bundle_footwork"] = ["twirl_sink", "twirl_scarf", "twirl_flip"],
    };

    public static readonly Dictionary<string, long> BundleAura = new()
    {
        ["bundle_corsair"] = 745000, ["bundle_stoneheart"] = 620000, ["bundle_starsea"] = 560000,
        ["bundle_court"] = 900000, ["bundle_tides"] = 580000, ["bundle_soulfire"] = 585000,
        ["bundle_hallowed"] = 290000, ["bundle_footwork"] = 660000,
    };

    public static readonly Dictionary<string, long> BundleGlimmer = new()
    {
        ["bundle_corsair"] = 750, ["bundle_corsair_full"] = 1250, ["bundle_stoneheart"] = 650,
        ["bundle_stoneheart_full"] = 1200, ["bundle_starsea"] = 600, ["bundle_starsea_full"] = 1100,
        ["bundle_court"] = 950, ["bundle_court_full"] = 1450, ["bundle_tides"] = 600, ["bundle_tides_full"] = 1100,
        ["bundle_soulfire"] = 600, ["bundle_soulfire_full"] = 1100, ["bundle_hallowed"] = 250, ["bundle_footwork"] = 750,
    };

    /// <summary>The Glimmer packs offered for money. Nothing here is ever charged: the stand-in's
    /// checkout always answers unpaid.</summary>
    public static readonly (string Id, string Name, long Units, long Cents)[] Packs =
    [
        ("glimmer_500", "Pouch of Glimmer", 500, 499),
        ("glimmer_1100", "Chest of Glimmer", 1100, 999),
        ("glimmer_2400", "Hoard of Glimmer", 2400, 1999),
    ];

    /// <summary>A single item's price in "aura" or "glimmer", or -1 when it is not sold that way.</summary>
    public static long Price(string item, string currency) =>
        (currency == "glimmer" ? Glimmer : Aura).TryGetValue(item, out var price) ? price : -1;

    /// <summary>What the rest of a bundle costs, as the game's ShopCatalog.BundlePrice works it out:
    /// the bundle price scaled by the share of list price still missing, rounded down to a step of
    /// 5000 Aura or 50 Glimmer, never above the missing pieces' own price. -1 when not sold so.</summary>
    public static long BundlePrice(string bundle, string currency, ICollection<string> owned)
    {
        var table = currency == "glimmer" ? BundleGlimmer : BundleAura;
        if (!Bundles.TryGetValue(bundle, out var pieces) || !table.TryGetValue(bundle, out var whole)
            || pieces.Any(p => Price(p, currency) <= 0)) return -1;
        long all = pieces.Sum(p => Price(p, currency));
        long missing = pieces.Where(p => !owned.Contains(p)).Sum(p => Price(p, currency));
        long step = currency == "glimmer" ? 50 : 5000;
        return missing == all ? whole : Math.Min(missing, whole * missing / all / step * step);
    }
}
