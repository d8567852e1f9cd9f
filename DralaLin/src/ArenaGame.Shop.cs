using System;
using System.Collections.Generic;
using System.Linq;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;
using Microsoft.Xna.Framework;

namespace DralaLin;

/// <summary>The shop's browsing: tabs, groups, filters, the browse position, and who may buy.</summary>
public sealed partial class ArenaGame
{
	private RunRules RunRulesFor(bool lesson, bool challenge)
	{
        // A lesson or a creation is a fixed fight: it plays by its own recorded rules, not the player's road or art.
        bool techne = lesson || catalog.Creations.ContainsKey(settings.Encounter);
        if (techne)
            return RunRules.Legacy;

        if (!challenge)
            return RunRules.Fresh(Tunables.Current, RunMode.Practice, markTuned: true, null, settings.PracticeArt);

        RunMode mode = RunModes.Parse(settings.Mode);
        // The stored road is read against this encounter's phase count.
        OmenRoad road = OmenRoad.Parse(settings.Roads.GetValueOrDefault(settings.Encounter), catalog.Encounters[settings.Encounter].Phases.Length);
        // Only road mode takes the road's assist, which is empty when arts are off; every other
        // mode takes the general art.
        return RunRules.Fresh(Tunables.Current, mode, markTuned: true, road, mode == RunMode.Road ? RoadAssist : settings.Art);
    }

    /// <summary>Whether a shop card is under the shop's own filter.</summary>
    private bool PassesFilter(ShopItem i) => shopFilter switch
	{
		"sale"    => !Owns(i.Id) && (ShopCatalog.PricingOf(i.Id) == "aura_or_glimmer"
		                         || (GlimmerStore && ShopCatalog.PricingOf(i.Id) == "glimmer")),
		"earn"    => i.Earned || i.Trophy,
		"owned"   => Owns(i.Id),
		_         => true,
	};

    /// <summary>Pick a browse filter, with the same focus bookkeeping a tab or group pick gets.</summary>
    private void SelectShopFilter(string filter)
	{
		shopFilter = filter;
		// Reselecting the same group seeds a position under the new filter's key, since slot keys
		// include the filter; its sound is muted, leaving the single click below.
		SelectShopGroup(shopGroup, false);
		shopNote = "";
		UiSound("ui-click");
	}

    /// <summary>Step to the next browse filter, wrapping round.</summary>
    private void StepShopFilter()
	{
		// An unknown filter gives -1 here, so stepping lands on the first filter. With four
		// filters, the last steps to index 0.
		int at = Array.FindIndex(ShopFilters, f => f.Id == shopFilter);
		SelectShopFilter(ShopFilters[(at + 1) % ShopFilters.Length].Id);
	}

    /// <summary>Whether the shelf carries Patreon pieces: the account says so, and without one every
    /// build but the Steam edition does.</summary>
    private bool ShowPatreon => account?.ShowPatreonItems ?? !DralaLin.Services.Online.BuildPlatform.Steam;

	/// <summary>Whether the shop has a signed-in account behind it.</summary>
	private bool SignedInShop => account?.SignedIn ?? false;

	/// <summary>The shop sells while signed out: kinds are on, the store allows signed-out shopping,
	/// and the player is backed up or signed out.</summary>
	private bool BuysUntilSignIn => Kinds && !SignedInShop && store.SignedOutShopping &&
	                                (account?.Kind is PlayerKind.BackedUp or PlayerKind.SignedOut);

	/// <summary>The Glimmer-priced boutique is present in this distribution.</summary>
	private bool GlimmerStore => !renderer.Anim.On("glimmer_hidden");

	/// <summary>Glimmer sales and their buy button: the boutique is present and the player is signed in.</summary>
	private bool GlimmerBuyable => GlimmerStore && SignedInShop;

	/// <summary>The Patreon pledge in dollars: $10 with the patreon_tiers flag, else $5.</summary>
	private string PatreonPledge => $"${(renderer.Anim.On("patreon_tiers") ? 10 : 5)}";

	/// <summary>Whether this build is the Steam edition.</summary>
	private static bool SteamWords => DralaLin.Services.Online.BuildPlatform.Steam;

    /// <summary>A slot's cards. With the shop_price_order flag they go by price group (Aura, Glimmer,
    /// earned, supporter), then by price low to high with defaults first, then by rank and id.</summary>
    private IReadOnlyList<ShopItem> SlotItems(string slot)
	{
		IReadOnlyList<ShopItem> items = ShopCatalog.InSlot(slot, ShowPatreon);
		// Without the flag the catalog's own order stands.
		if (!renderer.Anim.On("shop_price_order")) return items;
		// Defaults sort with key 0, so they lead the Aura group. Earned and supporter cards all
		// tie at 0, so rank decides. Ordinal id comparison settles remaining ties the same way in
		// every culture.
		IReadOnlyList<ShopItem> ordered = items
            .OrderBy(ShopPriceGroup)
			.ThenBy(i => i.Default ? 0L
				: ShopPriceGroup(i) == 1 ? PriceIn(i, "aura")
				: ShopPriceGroup(i) == 2 ? PriceIn(i, "glimmer")
				: 0L)
			.ThenBy(i => i.Rank)
			.ThenBy(i => i.Id, StringComparer.Ordinal)
			.ToList();
		return ordered;
	}

    /// <summary>
    /// Defaults count as Aura whatever their pricing. Earned and trophy are checked before Patreon,
    /// and any other pricing, including aura_or_glimmer, falls into group 1.
    /// </summary>
    private static int ShopPriceGroup(ShopItem piece) => piece.Default ? 1
		: piece.Earned || piece.Trophy ? 3
		: ShopCatalog.PricingOf(piece.Id) == "patreon" ? 4
		: ShopCatalog.PricingOf(piece.Id) == "glimmer" ? 2
		: 1;

	private string ShopPriceHeading(int group) => group switch
	{
		1 => "AURA / LOW TO HIGH",
		2 => GlimmerStore ? "GLIMMER ONLY / LOW TO HIGH" : "NOT FOR SALE YET",
		3 => "EARN THROUGH PLAY",
		_ => "SUPPORTER REWARDS",
	};

    /// <summary>Whether a card shows at all: Patreon pieces only where the shelf carries them.</summary>
    private bool ShopShows(ShopItem i) => ShowPatreon || ShopCatalog.PricingOf(i.Id) != "patreon";

    /// <summary>A hidden card the player does not own.</summary>
    private bool Sealed(ShopItem i) => i.Hidden && !Owns(i.Id);

    /// <summary>The shop's groups for a tab: slots by label, sets by name, and featured as a single rail.</summary>
    private IReadOnlyList<(string Id, string Name)> ShopGroups(string tab) => tab switch
	{
		"slots" => ShopSlot.All.Select(s => (s, ShopSlot.Label(s))).ToList(),
		"sets"  => ShopCatalog.Sets.Select(s => (s.Id, s.Name)).ToList(),
		_       => [("featured", ShopCatalog.FeaturedName(Tunables.Current, ShopDate))],
	};

	private IReadOnlyList<ShopItem> GroupItems(string tab, string group)
	{
		// The browse filter shapes only the slots tab.
		IReadOnlyList<ShopItem> items = tab switch
		{
			"slots" => SlotItems(group).Where(PassesFilter).ToList(),
			"sets"  => ShopCatalog.InSet(group)
                .Where(ShopShows)
                .OrderBy(i => Array.IndexOf(ShopSlot.All, i.Slot))
                .ThenBy(i => i.Rank)
                .ToList(),
            // Featured ids that no longer name a piece drop out.
            _ => ShopCatalog.Featured(Tunables.Current, ShopDate).Select(ShopCatalog.Find).OfType<ShopItem>()
                .Where(ShopShows)
                .ToList(),
		};
		return items;
	}

	/// <summary>
	/// Rebuilt, and resorted under the price-order flag, on every read.
	/// </summary>
	private IReadOnlyList<ShopItem> ShopItems => GroupItems(shopTab, shopGroup);

	/// <summary>
	/// The override pins which featured rail shows; otherwise local time decides.
	/// </summary>
	private DateTime ShopDate => shopDateOverride ?? DateTime.Now;

    /// <summary>The key the browse position is remembered under: slots keep their own place per filter.</summary>
    private string GroupKey => shopTab + "/" + shopGroup + (shopTab == "slots" ? "/" + shopFilter : "");

	/// <summary>A slot without a default piece shows a NONE card under the all and owned filters.</summary>
	private bool ShopHasNone => shopTab == "slots" && shopFilter is "all" or "owned" && ShopCatalog.DefaultFor(shopGroup) == "";

	/// <summary>The piece currently worn in a slot.</summary>
	private string WornIn(string slot) => ShopCatalog.Worn(outfit, slot);

	/// <summary>Where the browse position stands: 0..count-1 over the cards, and -1 on the NONE card.</summary>
	private int ShopPosition => shopIndex.GetValueOrDefault(GroupKey, ShopHasNone ? -1 : 0);

    /// <summary>The card under the cursor, or null on a slot's NONE card or an empty rail.</summary>
    private ShopItem? Browsed
	{
		get
		{
			IReadOnlyList<ShopItem> items = ShopItems;
			int at = ShopPosition;
			// A stale position beyond a shrunken list yields null rather than throwing.
			return at < 0 || at >= items.Count ? null : items[at];
		}
	}

	/// <summary>The slot the browsed card belongs to, else the slot being browsed on the slots tab.</summary>
	private string BrowsedSlot => Browsed?.Slot ?? (shopTab == "slots" ? shopGroup : "");

	private void OpenShop()
	{
		FinishName();
		ReloadProgress();
		page = "shop"; shopHold = 0; shopHolding = false; shopNote = "";
		// Positions are forgotten on every open, so each group reseeds at the piece being worn.
		shopIndex.Clear();
        // The filter is reset before the tab is selected, so seeding happens under the "all" key.
        shopFilter = "all";
		SelectShopTab("featured", sound: false);
		keyboardFocus = -1; buttons.Clear();
		ResetFitting();
	}

	/// <summary>Move to a mode tab, seeding its group at its worn/first card the first time it is seen.</summary>
	private void SelectShopTab(string tab, bool sound = true)
	{
		shopTab = tab;
		IReadOnlyList<(string Id, string Name)> groups = ShopGroups(tab);
		// The current group is kept when the new tab has it. groups[0] needs at least one group;
		// featured always has one.
		if (!groups.Any(g => g.Id == shopGroup)) shopGroup = groups[0].Id;
		SelectShopGroup(shopGroup, sound: false);
		if (sound) UiSound("ui-click");
	}

	/// <summary>Move to a group, seeding its position at its worn card the first time it is seen.</summary>
	private void SelectShopGroup(string group, bool sound = true)
	{
		shopGroup = group;
		shopHold = 0; shopHolding = false; shopNote = "";
        // A slot whose worn piece is not listed seeds its NONE card if it has one, else the first card.
        if (!shopIndex.ContainsKey(GroupKey))
		{
			// ShopItems already reads the new group here, because shopGroup was assigned above.
			// Sets and featured always seed at their first card.
			int worn = shopTab == "slots"
				? ShopItems.ToList().FindIndex(i => i.Id == WornIn(group))
				: 0;
			shopIndex[GroupKey] = worn < 0 && !ShopHasNone ? 0 : worn;
		}
		if (sound) UiSound("ui-focus");
	}

    /// <summary>Point the shop at a specific card: its tab, group and filter, and the card itself.
    /// When the card is not listed, the slot's NONE card stands in if it has one, else the first card.</summary>
    private void ShowInShop(string tab, string group, string item = "", string filter = "all")
	{
		shopTab = tab; shopGroup = group; shopFilter = filter;
        int found = ShopItems.ToList().FindIndex(x => x.Id == item);
		// A missing card leaves -1, the NONE card, only where the slot has one.
		shopIndex[GroupKey] = found >= 0 || ShopHasNone ? found : 0;
		shopHold = 0; shopHolding = false; shopNote = "";
	}

    /// <summary>The browse position wraps through the group's cards, and through its NONE card where the slot has one.</summary>
    private void ShopBrowse(int delta)
	{
		int count = ShopItems.Count;
		// An empty group does not move, even when it has a NONE card.
		if (count == 0) return;
		int offset = ShopHasNone ? 1 : 0;
		int at = ShopPosition + offset;
		// C# % keeps the dividend's sign, so the modulus is added back before a second %. With 5
		// cards and a NONE card, moving back from NONE gives ((-1 % 6) + 6) % 6 = 5, which is card
		// 4, the last.
		at = ((at + delta) % (count + offset) + count + offset) % (count + offset);
		shopIndex[GroupKey] = at - offset;
		shopHold = 0; shopHolding = false; shopNote = "";
		shopBrowsedAt = uiTime;
	}
}
