namespace DralaLin.Core;

/// <summary>
/// Every item the shop offers, the sets and bundles it comes in, and how each one is priced:
/// <list type="bullet">
///   <item><description>aura: worn while building Resonance.</description></item>
///   <item><description>garb: outfits, each with its own trail behind her steps.</description></item>
///   <item><description>crest: headwear.</description></item>
///   <item><description>familiar: a small creature that follows at her heels.</description></item>
///   <item><description>finisher: what plays when the ward shatters.</description></item>
///   <item><description>nameplate: her nameplate.</description></item>
///   <item><description>title: flair under her name.</description></item>
///   <item><description>twirl: the move she makes on a close dodge; the classic twirl is free and everyone has it.</description></item>
/// </list>
/// Prices come from the tuning (<c>Shop</c>): Gilt through <c>CostOf</c>, Glimmer through <c>GlimmerOf</c>.
/// </summary>
public static class ShopCatalog
{
    /// <summary>
    /// Bought with either currency: Gilt or Glimmer.
    /// </summary>
    public const string AuraOrGlimmer = "aura_or_glimmer";

    /// <summary>
    /// Bought with Glimmer alone.
    /// </summary>
    public const string GlimmerOnly = "glimmer";

    /// <summary>
    /// A thank-you piece for Patreon supporters, not bought with either currency and hidden wherever
    /// Patreon pieces aren't shown.
    /// </summary>
    public const string Patreon = "patreon";

    /// <summary>
    /// The Patreon minimum amount, in cents.
    /// </summary>
    public const int PatreonMinCents = 1000;

    /// <summary>
    /// The previous Patreon minimum amount, in cents.
    /// </summary>
    public const int PatreonMinCentsBefore = 500;

    /// <summary>
    /// Won as a trophy; not bought.
    /// </summary>
    public const string TrophyPricing = "trophy";

    /// <summary>
    /// Given by an achievement; not bought.
    /// </summary>
    public const string AchievementPricing = "achievement";

    /// <summary>
    /// No longer offered.
    /// </summary>
    public const string RetiredPricing = "retired";

    /// <summary>
    /// Owned by everyone from the start; not bought.
    /// </summary>
    public const string DefaultPricing = "default";

    /// <summary>
    /// Items made here belong to set "" and have no achievement, successor or default flag.
    /// trophyOf and toBeat are set only through this helper; the other helpers pass null and 0.
    /// </summary>
    private static ShopItem Item(string id, int rank, string slot, string name, string text, string trophyOf = null, int toBeat = 0)
        => new(id, slot, name, text, rank, trophyOf, toBeat, "", null, false, null, false);

    /// <summary>
    /// Shop item on shelf <paramref name="slot"/> belonging to set <paramref name="set"/>.
    /// </summary>
    /// <param name="successor">What an owner of this item has once it is retired.</param>
    private static ShopItem InSet(string id, int rank, string set, string slot, string name, string text, string successor = null)
        => new(id, slot, name, text, rank, null, 0, set, null, false, successor, false);

    /// <summary>
    /// A set item given by achievement <paramref name="achievement"/>.
    /// </summary>
    /// <param name="hidden">Locked and secret in the catalogue until earned.</param>
    /// <param name="successor">What an owner of this item has once it is retired.</param>
    private static ShopItem Reward(string id, int rank, string set, string achievement, string slot, string name, string text, bool hidden = false, string successor = null)
        => new(id, slot, name, text, rank, null, 0, set, achievement, hidden, successor, false);

    /// <summary>
    /// An item everyone owns from the start (see <see cref="Defaults"/>).
    /// </summary>
    private static ShopItem Free(string id, int rank, string set, string slot, string name, string text)
        => new(id, slot, name, text, rank, null, 0, set, null, false, null, true);

    /// <summary>
    /// The item an id finally stands for: its successor, followed on, or itself;
    /// capped at eight hops, so a cycle could never hold things up.
    /// </summary>
    public static string Resolve(string id)
    {
        // i < 8 is tested first, so after eight hops the id is returned as it stands, even partway
        // along a chain. An id the catalogue doesn't know, or one with no successor, comes back
        // unchanged. "trail_skywake" takes one hop to "garb_corsair". Successor is followed
        // whether or not the item is retired. A null id throws from TryGetValue.
        for (var i = 0; i < 8 && ById.TryGetValue(id, out var shopItem) && shopItem.Successor is { } next; i++)
        {
            id = next;
        }
        return id;
    }

    /// <summary>
    /// Whoever still has a retired item has the one that replaced it too.
    /// </summary>
    public static HashSet<string> WithSuccessors(IEnumerable<string> owned)
    {
        // ToHashSet drops duplicates. Every owned id, retired ones included, stays in the result.
        var all = owned.ToHashSet();
        // Adding to a HashSet while enumerating it throws, so the loop walks a copy. Successors
        // added here are not visited again.
        foreach (var id in all.ToList())
        {
            // Only retired items pull in a successor; an active item with one is left alone.
            if (ById.TryGetValue(id, out var shopItem) && shopItem.Retired)
            {
                // Only the id Resolve ends on is added, not the items in between. Owning
                // "trail_stardust" adds "garb_nebula".
                all.Add(Resolve(id));
            }
        }
        return all;
    }

    /// <summary>
    /// The set with the given id, or null.
    /// </summary>
    public static ShopSet FindSet(string id) => Sets.FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// The bundle with the given id, or null.
    /// </summary>
    public static ShopBundle FindBundle(string id) => Bundles.FirstOrDefault(b => b.Id == id);

    /// <summary>
    /// The active items in set <paramref name="set"/>, in catalogue order.
    /// </summary>
    public static IReadOnlyList<ShopItem> InSet(string set)
        => Active.Where(i => i.Set == set).ToList();

    /// <summary>
    /// The active items given for <paramref name="achievement"/>.
    /// </summary>
    public static IEnumerable<ShopItem> RewardsOf(string achievement)
        => Active.Where(i => i.Achievement == achievement);

    /// <summary>
    /// Finds a shop item by id (active or not, shelf or not).
    /// </summary>
    public static ShopItem Find(string id) => ById.TryGetValue(id, out var shopItem) ? shopItem : null;

    /// <summary>
    /// This month's featured items, from <c>shop.featured</c>. Falls back to <c>"default"</c> when there's no key for the month.
    /// Unknown and retired items are skipped.
    /// </summary>
    public static IReadOnlyList<string> Featured(Tunables t, DateTime now)
    {
        // Month keys are "1" to "12", not zero-padded. A month's key wins even if its list is
        // empty. The "default" key is read through DefaultPricing, whose text is the same. With
        // neither key present, nothing is featured.
        var month = t.Shop.Featured.TryGetValue(now.Month.ToString(), out var m)
            ? m : t.Shop.Featured.GetValueOrDefault(DefaultPricing) ?? [];
        // Distinct keeps the first of each repeated id, so the tuning's order holds.
        return month.Where(id => ById.TryGetValue(id, out var i) && !i.Retired).Distinct().ToList();
    }

    /// <summary>
    /// This month's featured strip caption, <c>shop.featured_names</c>.
    /// </summary>
    public static string FeaturedName(Tunables t, DateTime now)
        => t.Shop.FeaturedNames.TryGetValue(now.Month.ToString(), out var name)
            ? name
            : t.Shop.FeaturedNames.GetValueOrDefault(DefaultPricing)
              ?? "Featured";

    /// <summary>
    /// The active items of slot <paramref name="slot"/> in shelf order, or an empty list if there are none.
    /// </summary>
    public static IReadOnlyList<ShopItem> InSlot(string slot)
        => Shelves.TryGetValue(slot, out var list) ? list : [];

    /// <summary>
    /// <see cref="InSlot(string)"/>, minus the Patreon pieces unless they're being shown.
    /// </summary>
    /// <param name="showPatreon">Whether Patreon pieces are shown.</param>
    public static IReadOnlyList<ShopItem> InSlot(string slot, bool showPatreon)
        => InSlot(slot).Where(i => showPatreon || PricingOf(i.Id) != Patreon).ToList();

    /// <summary>
    /// Whether a catalogue item is shown: always outside Steam; on a Steam build, Patreon pieces only when Steam shows them.
    /// </summary>
    public static bool Visible(string id, bool steamBuild, bool steamShowsPatreon)
        => !steamBuild || steamShowsPatreon || PricingOf(id) != Patreon;

    /// <summary>
    /// The item worn by default in a slot that always has one, or an empty string.
    /// </summary>
    public static string DefaultFor(string slot) => slot switch
    {
        "twirl" => "twirl_classic",
        _ => "",
    };

    /// <summary>
    /// What <paramref name="outfit"/> wears in <paramref name="slot"/>: its pick, or the slot's default.
    /// <paramref name="slot"/> is not checked.
    /// </summary>
    public static string Worn(Outfit outfit, string slot)
    {
        // A null or empty pick both mean nothing has been chosen.
        var pick = outfit.Get(slot);
        // For every slot but twirl this gives "".
        return string.IsNullOrEmpty(pick) ? DefaultFor(slot) : pick;
    }

    /// <summary>
    /// How <paramref name="id"/> is priced and where it shows. Retired, default, trophy and achievement items are priced
    /// by what they are; anything else as <c>Shop.Pricing</c> in the tuning says, or <see cref="AuraOrGlimmer"/>.
    /// </summary>
    public static string PricingOf(string id, Tunables t = null)
    {
        // The checks run in this order, so a retired item reports retired whatever else it is. The
        // tuning can never override a default, trophy or achievement item. An id the catalogue
        // doesn't know leaves item null, which the ?. checks below allow for, and it falls through
        // to the tuning.
        if (ById.TryGetValue(id, out var item) && item.Retired)
        {
            return RetiredPricing;
        }

        if (item?.Default == true)
        {
            return DefaultPricing;
        }

        if (item?.Trophy == true)
        {
            return TrophyPricing;
        }

        if (item?.Earned == true)
        {
            return AchievementPricing;
        }

        // Anything the tuning doesn't name is sold for either currency. A null t reads the current
        // tuning.
        return (t ?? Tunables.Current).Shop.Pricing.GetValueOrDefault(id, AuraOrGlimmer);
    }

    /// <summary>
    /// What a shop item costs in Gilt, or -1 when it's not bought with Gilt at all.
    /// </summary>
    public static long Cost(string item, Tunables tuning)
    {
        // Only items sold for either currency have a Gilt price. Glimmer-only, Patreon, retired,
        // default, trophy and achievement items all give -1, as do unknown ids.
        if (!SoldAs(item, tuning, AuraOrGlimmer))
        {
            return -1;
        }

        // The tuning's price is returned as it is, so 0 can come back here; BundlePrice's > 0 test
        // is what keeps such a piece out of a bundle price.
        return tuning.Shop.CostOf(item);
    }

    /// <summary>
    /// What a shop item costs in Glimmer, or -1 when it isn't bought with Glimmer at all.
    /// </summary>
    public static long GlimmerCost(string id, Tunables t)
    {
        // Items priced for either currency and Glimmer-only items can both be bought with Glimmer.
        if (!SoldAs(id, t, AuraOrGlimmer, GlimmerOnly))
        {
            return -1;
        }
        return t.Shop.GlimmerOf(id);
    }

    /// <summary>
    /// ContainsKey comes first, so an id missing from the catalogue is never sold, even if the
    /// tuning gives it a pricing.
    /// </summary>
    private static bool SoldAs(string id, Tunables t, params string[] pricings)
        => ById.ContainsKey(id) && pricings.Contains(PricingOf(id, t));

    /// <summary>
    /// What buying the rest of bundle <paramref name="bundleId"/> costs in each currency,
    /// or (-1, -1) when there's no such bundle or nothing left in it to buy.
    /// </summary>
    /// <remarks>
    /// A currency stays -1 when the bundle has no price in it or any of its pieces isn't sold in it.
    /// When <paramref name="owned"/> already holds some of the bundle's pieces, each price is scaled by the share of the
    /// pieces' list price still missing, rounded down to a step of 5000 Gilt or 50 Glimmer, and never more than the
    /// missing pieces cost on their own. With nothing owned in it yet, the bundle's whole price is returned.
    /// </remarks>
    public static (long Gilt, long Glimmer) BundlePrice(string bundleId, ICollection<string> owned, Tunables t)
    {
        var bundle = FindBundle(bundleId);
        // A bundle with no pieces counts as fully owned, since All is true on an empty list, and
        // also gets (-1, -1).
        if (bundle is null || bundle.Pieces.All(owned.Contains))
        {
            return (-1L, -1L);
        }

        // Kept in the bundle's order; only its sums are used.
        var missing = bundle.Pieces.Where(p => !owned.Contains(p)).ToList();
        // -1 means the bundle can't be bought in that currency. It stays -1 unless the checks
        // below pass.
        var gilt = -1L;
        var glimmer = -1L;

        var giltTotal = t.Shop.BundleCostOf(bundle.Id);
        // Every piece must have a positive Gilt price, owned ones too, because their list prices
        // make up the whole that the share is taken of. A single piece not sold in Gilt leaves the
        // bundle with no Gilt price at all. Cost's -1 and a price of 0 both fail this check.
        if (giltTotal > 0 && bundle.Pieces.All(p => Cost(p, t) > 0))
        {
            gilt = Scale(giltTotal, bundle.Pieces.Sum(p => Cost(p, t)), missing.Sum(p => Cost(p, t)), step: 5000);
        }

        var glimmerTotal = t.Shop.BundleGlimmerOf(bundle.Id);
        // Glimmer-only pieces pass here as well, so a bundle can have a Glimmer price and no Gilt
        // price.
        if (glimmerTotal > 0 && bundle.Pieces.All(p => GlimmerCost(p, t) > 0))
        {
            // This scales the same way as Gilt but in steps of 50. A whole of 600, with a list
            // price of 800 for all pieces and 300 for the missing ones, gives 225, which rounds
            // down to 200.
            glimmer = Scale(glimmerTotal, bundle.Pieces.Sum(p => GlimmerCost(p, t)), missing.Sum(p => GlimmerCost(p, t)), step: 50);
        }

        return (gilt, glimmer);
    }

    /// <summary>
    /// <paramref name="whole"/> scaled by what's actually left to pay for, rounded down to <paramref name="step"/>,
    /// but no more than what <paramref name="listMissing"/> costs on its own.
    /// </summary>
    /// <remarks>
    /// <paramref name="whole"/> is returned unchanged when everything is still missing.
    /// </remarks>
    private static long Scale(long whole, long listAll, long listMissing, long step)
    {
        // Multiplying before dividing keeps the share. 30000 * 15000 / 40000 is 11250, where 30000
        // / 40000 alone would already be 0. Worked through: a whole of 30000, with a list price of
        // 40000 for all pieces and 15000 for the missing ones, gives 11250. That rounds down to
        // 10000, which is under the 15000 cap, so the price is 10000. A share below one step
        // rounds to 0. listAll is never 0 here, since every piece has a positive price and at
        // least one is missing.
        return listMissing == listAll ? whole : Math.Min(listMissing, whole * listMissing / listAll / step * step);
    }

    /// <summary>
    /// Every item, in catalogue order.
    /// </summary>
    public static readonly IReadOnlyList<ShopItem> All =
    [
        // Auras: worn while building Resonance.
        Item("aura_golden", 1, "aura", "Golden Glow", "A soft yellow glow that swells with Resonance. Close dodges spark gold glints.", trophyOf: "colossus", toBeat: 32000),
        Item("aura_void", 2, "aura", "Void Particles", "Soft violet motes orbit you inside a faint purple glow as Resonance builds. Close dodges pinch a mote into a tiny rift.", trophyOf: "void", toBeat: 25000),
        Item("aura_flame", 3, "aura", "Golden Flame", "Licking flames that turn from orange to gold and shed embers. Close dodges flare a tongue of fire.", trophyOf: "midas", toBeat: 27000),
        Item("aura_thorn", 4, "aura", "Crystal Bloom", "Teal crystal shards break through granite at your feet, grown in the Behemoth's hollow. Close dodges splinter crystal."),
        Item("aura_prism", 5, "aura", "Prism Halo", "A ring of split light; each link adds a colour, and a second ring turns against it when you're hot. Close dodges fan out a spectrum."),
        Item("aura_frost", 6, "aura", "Frostbreath", "Snowflakes of every kind spiral up through a cold mist and shatter on a break. Close dodges snap a frost star."),
        Item("aura_bass", 7, "aura", "Bass Drop", "Equalizer bars kick to a heavy beat. Every close dodge builds the riser; at the peak link, the drop lands."),
        // Garb: the costume, with its trail.
        Item("garb_tiny", 1, "garb", "Tiny", "Half-size you. Same feet hitbox. Tiny footprints patter along behind you.", trophyOf: "pirate", toBeat: 18000),
        Item("garb_tide", 2, "garb", "Tidewarden", "Teal scale armour with a shell pauldron, as worn on Captain Jack's deck. Sea foam scallops behind every step."),
        Item("garb_star", 3, "garb", "Starweaver", "A midnight cloak stitched with moving stars, woven at the edge of the rift. You leave a constellation behind you."),
        Item("garb_ember", 4, "garb", "Ember Knight", "Blackened plate with cracks of living fire, forged in Midas's braziers. Your footprints smoulder, then cool."),
        Item("garb_ashen", 5, "garb", "Ashen Pilgrim", "A hooded grey robe and a rope belt, like the drowned crew's. Ash drifts from your hem."),
        Item("garb_gilded", 6, "garb", "Gilded Regalia", "Ivory robes trimmed with gold leaf and a scarf of spun light. Gold leaf flutters down behind you."),
        Item("garb_patron", 7, "garb", "Patron's Mantle", "A rose-red mantle for the Aurists who keep the arena's lights burning, shedding rose petals as you go. A thank-you to Patreon supporters."),
        // Crests: headwear.
        Item("crest_horns", 1, "crest", "Ram Horns", "Curled horns of old bone, dug out of the Behemoth's hollow."),
        Item("crest_halo", 2, "crest", "Saint's Halo", "A floating ring that brightens on every dodge, gilded by the king's touch."),
        Item("crest_tricorn", 3, "crest", "Pirate Hat", "A little hat for a true captain.", trophyOf: "duel", toBeat: 28000),
        Item("crest_fox", 4, "crest", "Fox Mask", "A lacquered fox mask worn to one side, for a duellist who keeps their face."),
        Item("crest_blossom", 5, "crest", "Blossom Wreath", "A wreath whose petals drift as you run, thrown to the victor at dusk."),
        // Familiars: a small creature that follows at her heels.
        Item("fam_crane", 1, "familiar", "Paper Crane", "A folded crane that glides and banks, folded from Captain Jack's charts."),
        Item("fam_golem", 2, "familiar", "Pebble Golem", "A stubby stone friend that hops after you: a chip off the Behemoth."),
        Item("fam_moth", 3, "familiar", "Lantern Moth", "A moth with a glowing belly that circles close, drawn out of the rift's light."),
        Item("fam_ghost", 4, "familiar", "Ghost Crewmate", "A tiny ghost sailor follows you.", trophyOf: "undead", toBeat: 30000),
        Item("fam_wisp", 5, "familiar", "Will-o'-Wisp", "A flickering flame that darts ahead and back, a ghost-fire from the ghost ship."),
        // Boss sets: each boss's finisher reward and its shop pieces.
        Reward("finisher_broadside", 1, "corsair", "shatter_pirate", "finisher", "Broadside", "A row of cannon flashes rings the ward, and powder smoke rolls off the deck."),
        InSet("trail_skywake", 8, "corsair", "garb", "Skywake", "Cloud wisps curl off your heels, the wake of a ship that sails on sky.", "garb_corsair"),
        InSet("burst_powder", 8, "corsair", "aura", "Powder Keg", "A ring of black powder smoulders at your feet, fuse sparks racing round it. Close dodges flash powder; the peak link fires a broadside."),
        InSet("garb_corsair", 9, "corsair", "garb", "Cloud Captain", "A navy greatcoat with brass buttons and a red sash. Cloud wisps curl off your heels like a skyship's wake."),
        InSet("fam_parrot", 6, "corsair", "familiar", "Skyray", "A sky-ray pup that glides in the skyship's wake and loops the loop at every peak link."),
        InSet("plate_ledger", 1, "corsair", "nameplate", "Captain's Ledger", "An oak plank bound in brass, the ship's tally burned into it."),
        Reward("finisher_faultline", 2, "stoneheart", "shatter_colossus", "finisher", "Fault Line", "Cracks race out from the broken ward, and teal light breaks through them."),
        InSet("trail_grit", 10, "stoneheart", "garb", "Rockfall Mantle", "A granite mantle veined with teal crystal. Pebbles skitter and dust puffs behind every step."),
        InSet("crest_spires", 6, "stoneheart", "crest", "Crystal Spires", "Three teal crystals grown through the hood, humming with the hollow's light."),
        InSet("aura_geode", 9, "stoneheart", "aura", "Geode Heart", "A cracked stone shell at your feet opens, link by link, into a ring of living crystal. Close dodges chip out crystal; the peak link rings it like a bell."),
        InSet("plate_geode", 2, "stoneheart", "nameplate", "Geode Slab", "A split geode: granite outside, teal crystal within."),
        Reward("finisher_supernova", 3, "starsea", "shatter_void", "finisher", "Supernova", "The ward collapses to a point and blooms into a small star."),
        InSet("trail_stardust", 11, "starsea", "garb", "Stardust", "Rift motes drift up from your steps, cool when calm and warm when you're hot.", "garb_nebula"),
        InSet("garb_nebula", 12, "starsea", "garb", "Nebula Glass", "A cloak of swirling nebula glass with a drifting star. Rift motes rise from your steps, cool when calm and warm when you're hot."),
        InSet("fam_moonjelly", 7, "starsea", "familiar", "Rift Seahorse", "A star-speckled seahorse from the rift that bobs along after you, fanning its coral fin."),
        InSet("plate_starchart", 3, "starsea", "nameplate", "Star Chart", "Midnight vellum inked with the rift's constellations."),
        Reward("finisher_decree", 4, "court", "shatter_midas", "finisher", "Royal Decree", "A golden seal stamps the broken ward, and the court's coins scatter."),
        InSet("trail_coins", 13, "court", "garb", "Courtier's Robe", "Crimson court robes over plum, trimmed in gold. Coins drop from your pockets and spin out behind you."),
        InSet("crest_circlet", 7, "court", "crest", "Sun Circlet", "A gold circlet with a sunburst, worn by the court's chosen."),
        InSet("aura_midas", 10, "court", "aura", "Midas Touch", "Where you stand turns to gold. Close dodges splash gilt; the peak link floods the floor with light."),
        InSet("plate_seal", 4, "court", "nameplate", "Royal Seal", "Black marble seamed in gold, stamped with the Sun King's wax seal."),
        Reward("finisher_mast", 5, "tides", "shatter_duel", "finisher", "Splintered Mast", "The ward cracks like a mainmast in a storm and its splinters fly."),
        InSet("burst_blades", 11, "tides", "aura", "Crossed Blades", "Two sabers cross where the shot went by: steel and coral.", successor: "aura_twotides"),
        InSet("garb_coral", 14, "tides", "garb", "Coralborn", "A drowned captain's cloak crusted with coral and kelp. Brine footprints fizz behind you."),
        InSet("aura_twotides", 12, "tides", "aura", "Two Tides", "Iron Jack's steel and Davy Jones's coral circle you, one each way. Close dodges cross two sabers; the peak link crashes the tides together."),
        InSet("plate_driftwood", 5, "tides", "nameplate", "Driftwood", "A sea-worn plank with a rope lashing and a barnacle or two."),
        Reward("finisher_soulfire", 6, "soulfire", "shatter_undead", "finisher", "Spirits Rise", "The ward burns violet and its shards rise like souls set free."),
        InSet("trail_soulfire", 15, "soulfire", "garb", "Ghostfire Steps", "Violet footprints that flicker out behind you.", "garb_wraith"),
        InSet("fam_skull", 8, "soulfire", "familiar", "Bosun's Skull", "A floating skull with lantern eyes, still calling the crew to quarters."),
        InSet("garb_wraith", 16, "soulfire", "garb", "Wraith Captain", "A tattered spectral greatcoat, its hem burning with ghost-fire. Violet footprints flicker out behind you."),
        InSet("plate_ghostlight", 6, "soulfire", "nameplate", "Ghostlight", "Rotted ship's timber lit from within by ghost-fire."),
        Reward("title_lamplighter", 1, "lantern", "tutorial_lamp", "title", "Lamplighter", "Lit the lighthouse lamp at the end of Keeper Wren's lantern walk."),
        Reward("trail_chalk", 17, "lantern", "tutorial_unscathed", "garb", "Keeper's Oilskin", "A lamp-yellow oilskin for the cove's weather. Chalk marks glow behind you, like the lights on the lantern walk."),
        InSet("fam_gull", 9, "lantern", "familiar", "Cove Gull", "One of the cove's gulls has taken a liking to you."),
        Reward("aura_lighthouse", 13, "lantern", "aura_3", "aura", "Lighthouse", "A lamp's beam sweeps round you, one turn per breath. Close dodges glint like a lens; at the peak link the lamp blazes."),
        Reward("burst_mend", 14, "sigils", "recall_dodge", "aura", "Mending Cross", "A soft green light knits round you and crosses drift up through it. Close dodges bloom green crosses."),
        Reward("burst_blink", 15, "sigils", "feint_decoy", "aura", "Afterimage", "Lavender echoes of you trail a step behind. Close dodges leave an afterimage that slides away and breaks into light."),
        Reward("burst_stasis", 16, "sigils", "hush_crowd", "aura", "Frost Hex", "A hexagon of frost spreads under your feet. Close dodges snap a frost hex in the air."),
        Reward("burst_echo", 17, "sigils", "crescendo_core", "aura", "Echo Ring", "Rings pulse out from your feet, each answered a beat later. Close dodges ring twice."),
        Reward("burst_bulwark", 18, "sigils", "arts_run", "aura", "Stonechip", "Small stones circle low round your feet. Close dodges knock chips flying."),
        Reward("crest_sigils", 8, "sigils", "arts_each", "crest", "Four-Art Circlet", "Four art gems ring your hood, and flare when you spend an art."),
        Reward("trail_omen", 18, "omens", "road_each", "garb", "Omen Ink", "On a phase with Omens, omen letters fade behind you in ink.", false, "garb_shroud"),
        Reward("crest_omens", 9, "omens", "road_long", "crest", "Crown of Seven", "Seven omen sparks circle your hood, one lit for each Omen on your road."),
        Reward("garb_shroud", 19, "omens", "road_each", "garb", "Mistwalker", "A fog-grey cloak whose hem dissolves into mist. On a phase with Omens, omen runes fade behind you in ink."),
        Reward("plate_mercy", 7, "omens", "secret_love", "nameplate", "For the Love of It", "A rose nameplate with a small laurel, for clearing a boss with only Mercies on the road, for the joy of it.", hidden: true),
        Reward("title_crowned", 2, "crown", "resonance_1", "title", "Crowned", "Reached the peak link and heard its crown chord."),
        Reward("burst_chord", 19, "crown", "resonance_3", "aura", "Crown Chord", "Every close dodge rings a note in a ring round your feet; the peak link crowns the chord in gold."),
        Reward("trail_storm", 20, "crown", "dodges_3", "garb", "Storm Dancer", "A storm-blue cloak that crackles at the seams. A thread of lightning follows your feet."),
        Reward("finisher_thousand", 7, "crown", "wardbreaks_3", "finisher", "A Thousand Shards", "The ward bursts into a storm of prismatic shards."),
        Reward("plate_legend", 8, "crown", "clears_3", "nameplate", "Legend of the Arena", "A gold laurel nameplate for a legend of the arena."),
        Reward("aura_untouchable", 20, "crown", "flawless_all", "aura", "Untouchable", "An energy shield no blow has ever broken. Close dodges ripple across it; the peak link lights every cell; a hit cracks it for a moment."),
        InSet("crest_pumpkin", 10, "hallowed", "crest", "Jack-o'-Lantern", "A carved pumpkin with a candle grin. Captain Jack doesn't find it funny."),
        InSet("fam_bat", 10, "hallowed", "familiar", "Belfry Bat", "A small bat that flits about your hood and settles beside you, wings folded, when you stop."),
        // Flair: pieces that belong to no set.
        InSet("plate_brass", 9, "flair", "nameplate", "Brass Plate", "A riveted brass plate, engraved round the edge and polished to a shine."),
        Reward("title_sneaky", 3, "flair", "secret_sneaky", "title", "Sneaky", "Cleared a whole boss in an Arts run without using the art.", hidden: true),
        Reward("title_altarfree", 4, "flair", "secret_unassisted", "title", "Art? What Art?", "Cleared a boss without spending the art once.", hidden: true),
        Reward("title_dapper", 5, "flair", "secret_dressed", "title", "Dressed for It", "Cleared a boss wearing the trophy won from it.", hidden: true),
        Reward("finisher_wire", 8, "flair", "secret_wire", "finisher", "Last Second", "A clock hand sweeps the ward and stops a hair before twelve.", hidden: true),
        InSet("plate_patron", 10, "flair", "nameplate", "Patron's Banner", "A rose banner for the Aurists who keep the arena's lights burning. A thank-you to Patreon supporters."),
        // Twirls: the move played on every close dodge.
        Free("twirl_classic", 1, "footwork", "twirl", "Twirl", "The original: one quick turn on the spot through every side of you, with a lilac ripple at your feet. Everyone has it."),
        Reward("twirl_grab", 6, "crown", "resonance_2", "twirl", "Ground Grab", "Drop low away from the shot, one hand gripping the floor and your scarf streaming, as a swirl sweeps round you. The pose on the title screen.", false, null),
        Reward("twirl_wheel", 2, "footwork", "dodges_1", "twirl", "Cartwheel", "Tip over sideways away from the shot, hands then feet, and come back up where you started. A chalk handprint fades where you land.", false, null),
        InSet("twirl_sink", 3, "footwork", "twirl", "Shadow Step", "Duck down into your own shadow, never deeper than your eyes, and pop back up with a drip of ink."),
        InSet("twirl_scarf", 4, "footwork", "twirl", "Scarf Whirl", "Stay planted and whip your scarf out and round once, a ribbon in your garb's own colours."),
        InSet("twirl_flip", 5, "footwork", "twirl", "Backflip", "Spring up and turn over backwards, then land in a ring of dust."),
    ];

    /// <summary>
    /// Every item that isn't retired, in catalogue order.
    /// </summary>
    public static readonly IReadOnlyList<ShopItem> Active = All.Where(i => !i.Retired).ToList();

    /// <summary>
    /// In catalogue order.
    /// </summary>
    public static readonly IReadOnlyList<ShopSet> Sets =
    [
        new("corsair", "Skyship", "outfit", "#d8322a", "Captain Jack's skyship: cloud wakes, black powder and brass."),
        new("stoneheart", "Stoneheart", "outfit", "#3fd0c0", "The Behemoth's geode hollow: granite, dust and teal crystal."),
        new("starsea", "Starsea", "outfit", "#b48cff", "The Cosmic Jellyfish's rift: nebula glass, tidal motes and the red giant's light."),
        new("court", "Gilded Court", "outfit", "#f0cc60", "King Midas's throne hall: gold, plum marble and decrees."),
        new("tides", "Two Tides", "outfit", "#6fe0ff", "Iron Jack's steel against Davy Jones's coral."),
        new("soulfire", "Ghost Ship", "outfit", "#ddabff", "Undead Captain Jack's ghost ship: storm blue and ghostly violet fire."),
        new("lantern", "Keeper Wren's Lantern", "outfit", "#ffd678", "Keeper Wren's cove: chalk lights, gulls and the lighthouse lamp."),
        new("sigils", "Arts", "collection", "#c79bff", "Auras won with the Resonance arts, and the circlet that holds all four."),
        new("omens", "Omens", "outfit", "#ff5a4a", "For those who carry the Omens into the fight."),
        new("crown", "Crown", "collection", "#ffd678", "Resonance and mastery: the arena's most prestigious pieces, earned and never sold."),
        new("hallowed", "Hallowed Eve", "outfit", "#e87a2a", "A little October mischief."),
        new("footwork", "Footwork", "collection", "#e8a64e", "Close-dodge moves: the twirl you wear plays on every close dodge."),
        new("flair", "Flair", "loose", "#c8b8f0", "Titles, nameplates and a finisher that belong to no set."),
    ];

    /// <summary>
    /// In catalogue order.
    /// </summary>
    public static readonly IReadOnlyList<ShopBundle> Bundles =
    [
        new("bundle_corsair", "corsair", "Skyship", ["burst_powder", "garb_corsair", "plate_ledger"]),
        new("bundle_corsair_full", "corsair", "Skyship complete", ["burst_powder", "garb_corsair", "plate_ledger", "fam_parrot"]),
        new("bundle_stoneheart", "stoneheart", "Stoneheart", ["trail_grit", "crest_spires", "plate_geode"]),
        new("bundle_stoneheart_full", "stoneheart", "Stoneheart complete", ["trail_grit", "crest_spires", "plate_geode", "aura_geode"]),
        new("bundle_starsea", "starsea", "Starsea", ["garb_nebula", "plate_starchart"]),
        new("bundle_starsea_full", "starsea", "Starsea complete", ["garb_nebula", "plate_starchart", "fam_moonjelly"]),
        new("bundle_court", "court", "Gilded Court", ["trail_coins", "crest_circlet", "plate_seal"]),
        new("bundle_court_full", "court", "Gilded Court complete", ["trail_coins", "crest_circlet", "plate_seal", "aura_midas"]),
        new("bundle_tides", "tides", "Two Tides", ["garb_coral", "plate_driftwood"]),
        new("bundle_tides_full", "tides", "Two Tides complete", ["garb_coral", "plate_driftwood", "aura_twotides"]),
        new("bundle_soulfire", "soulfire", "Ghost Ship", ["fam_skull", "plate_ghostlight"]),
        new("bundle_soulfire_full", "soulfire", "Ghost Ship complete", ["fam_skull", "plate_ghostlight", "garb_wraith"]),
        new("bundle_hallowed", "hallowed", "Hallowed Eve", ["crest_pumpkin", "fam_bat"]),
        new("bundle_footwork", "footwork", "Footwork", ["twirl_sink", "twirl_scarf", "twirl_flip"]),
    ];

    /// <summary>
    /// Built from All, retired items included, so Find, Resolve and PricingOf still know retired
    /// ids. It must stay below All, because static fields are set in the order written and All
    /// would still be null above it. Two items with the same id make ToDictionary throw, and then
    /// the whole class fails to load on first use.
    /// </summary>
    private static readonly Dictionary<string, ShopItem> ById = All.ToDictionary(item => item.Id);

    /// <summary>
    /// The active items of each slot, by rank.
    /// </summary>
    private static readonly Dictionary<string, List<ShopItem>> Shelves = Active
        .GroupBy(item => item.Slot)
        .ToDictionary(group => group.Key, group => group.OrderBy(item => item.Rank).ToList());

    /// <summary>
    /// The ids of the items everyone owns from the start.
    /// </summary>
    public static readonly IReadOnlyList<string> Defaults = All
        .Where(i => i.Default)
        .Select(i => i.Id)
        .ToList();
}
