/*
 * Handles the shop screen: keys, hold-to-buy purchases and drawing. ShopKey sends each key to view
 * and group stepping, browsing, ShopAct or ShopBundleKey. A purchase that passes CannotPay starts
 * a hold through StartHold, which stores the target, currency and held key in shared fields. Each
 * call to UpdateShopHold then either cancels on release or, once the tuned hold time has passed,
 * completes the sale through the signed-in account's callback-based Buy/BuyBundle or the local
 * store. Spent records the amount for the fading deduction that DrawShop draws, and shopBuying
 * stops new sales and try-ons once an account purchase has been sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;
using DralaLin.Services.Online;

namespace DralaLin;

public sealed partial class ArenaGame : Game
{
    /// <summary>Step through the groups of this view, one arrow press at a time.</summary>
    private void StepShopGroup(int delta)
    {
        var groups = ShopGroups(shopTab);
        // FindIndex gives -1 when shopGroup is not in this view, so the step counts from -1: a
        // step of +1 lands on the first group, and a step of -1 with 4 groups lands on index 2.
        int i = groups.ToList().FindIndex(g => g.Id == shopGroup);
        // The double modulo keeps the index non-negative, since C# % keeps the sign of the
        // dividend. With 4 groups, i = 0 and delta = -1 gives ((-1 % 4) + 4) % 4 = 3, which wraps
        // to the last group.
        SelectShopGroup(groups[((i + delta) % groups.Count + groups.Count) % groups.Count].Id, true);
    }

    /// <summary>Cycle through the shop's views.</summary>
    private void StepShopTab(int delta)
    {
        int i = Array.FindIndex(ShopTabs, t => t.Id == shopTab);
        // This uses the same wrap as StepShopGroup. With 3 tabs, stepping +1 from index 2 gives (3
        // % 3 + 3) % 3 = 0, back to the first view.
        SelectShopTab(ShopTabs[((i + delta) % ShopTabs.Length + ShopTabs.Length) % ShopTabs.Length].Id, true);
    }

    /// <summary>
    /// Returns true when the shop used the key and false otherwise. The fitting-room keys are tried
    /// first, and G is only used while GlimmerStore is on.
    /// </summary>
    private bool ShopKey(Keys key)
    {
        if (FittingKey(key))
        {
            return true;
        }
        switch (key)
        {
            case Keys.F:
                // Filters apply only in the "slots" view. Anywhere else, F shows a hint and plays
                // the locked cue instead of changing anything.
                if (shopTab == "slots")
                {
                    StepShopFilter();
                }
                else
                {
                    shopNote = "Filters are in the BROWSE view (Q/E).";
                    UiNew("shop-locked", "ui-back");
                }
                return true;
            case Keys.Q:
            case Keys.PageUp:
                StepShopTab(-1);
                return true;
            case Keys.E:
            case Keys.PageDown:
                StepShopTab(1);
                return true;
            case Keys.Up:
            case Keys.Down:
                StepShopGroup(key == Keys.Up ? -1 : 1);
                return true;
            case Keys.Left:
                ShopBrowse(-1);
                UiNew("shop-browse", "ui-click");
                return true;
            case Keys.Right:
                ShopBrowse(1);
                UiNew("shop-browse", "ui-click");
                return true;
            case Keys.Enter:
                // The empty currency lets ShopAct choose Aura or Glimmer from the item's pricing.
                // Passing Keys.Enter makes the coming hold watch the Enter key.
                ShopAct(true, "", Keys.Enter);
                return true;
            case Keys.G:
                // Holding G pays in Glimmer.
                if (GlimmerStore)
                {
                    ShopAct(true, "glimmer", Keys.G);
                    return true;
                }
                // Without a Glimmer store, G breaks out of the switch and ShopKey returns false.
                break;
            case Keys.B:
                // B buys the open set's bundle; Shift+B pays for it in Glimmer.
                ShopBundleKey(previousKeys.IsKeyDown(Keys.LeftShift) || previousKeys.IsKeyDown(Keys.RightShift));
                return true;
            case Keys.T:
                TryInArena();
                return true;
        }
        return false;
    }

    /// <summary>Wears the browsed item — or takes the whole set off, on its plain position;
    /// buys it first if it is not owned, or says what it is.</summary>
    private void ShopAct(bool keyboard, string currency = "", Keys key = Keys.None)
    {
        if (shopBuying)
        {
            return;                    // the till holds one sale at a time
        }
        // A null Browsed means the cursor rests on a slot's plain position, which has no item.
        var item = Browsed;
        if (item == null)
        {
            string slot = BrowsedSlot;
            // This does something only when the slot has something worn. Pressing on an already
            // empty plain position does nothing and plays no sound.
            if (slot != "" && outfit.Get(slot) != "")
            {
                WearItem(slot, "");            // the plain position reads NONE — wearing it must do at least that
                UiSound("shop-off");
            }
            return;
        }
        if (Owns(item.Id))
        {
            bool worn = WornIn(item.Slot) == item.Id;
            if (worn && item.Default)
            {
                return;                // a slot's default is never taken off
            }
            // For an owned item, the press toggles: a worn piece is cleared to "" and an unworn
            // one is put on.
            WearItem(item.Slot, worn ? "" : item.Id);
            UiSound(worn ? "shop-off" : "shop-wear");
        }
        else if (item.Trophy)
        {
            // The note is built from the encounter's name and the target score. N0 adds digit
            // grouping, so a target of 12500 reads as 12,500 in an English culture.
            shopNote = $"Clear {catalog.Encounters[item.Boss].Name} with {item.Target:N0}+ points to earn this.";
            UiNew("shop-locked", "ui-back");
        }
        else if (item.Earned)
        {
            OpenRewardAchievement(item);              // opens the achievement that pays it out
        }
        else
        {
            // The pricing string picks the branch: "patreon" shows a supporter note, "glimmer"
            // needs the store, and any other value is treated as Aura below.
            string price = ShopCatalog.PricingOf(item.Id);
            if (price == "patreon")
            {
                shopNote = SupporterWords.Note(SteamWords, PatreonPledge, item.Name);
                UiNew("shop-locked", "ui-back");
                return;
            }
            if (price == "glimmer" && !GlimmerStore)
            {
                // No Glimmer store here: say so rather than failing at the till.
                shopNote = item.Name + " is not for sale yet.";
                UiNew("shop-locked", "ui-back");
                return;
            }
            if (currency == "")
            {
                // The currency is chosen only when the caller gave none. G passes "glimmer"
                // explicitly, so for an Aura-only item PriceIn is negative and CannotPay answers
                // "is not sold for Glimmer."
                currency = price == "glimmer" ? "glimmer" : "aura";
            }
            string why = CannotBuy(item, currency);
            if (why != "")
            {
                shopNote = why;
                // ShortOf separates a lack of funds from a rule refusal, so each plays a different
                // cue.
                UiNew(ShortOf(why) ? "shop-denied" : "ui-error", "ui-back");
                return;
            }
            // Buying is two acts: press to choose it, hold to pay.
            StartHold(item.Id, currency, keyboard ? key : Keys.None);
        }
    }

    /// <summary>Starts a hold-to-buy of the target in the currency; the key is the one held,
    /// or none when the pointer holds the buy button.</summary>
    private void StartHold(string target, string currency, Keys key = Keys.None)
    {
        shopHoldTarget = target;
        shopHoldCurrency = currency;
        shopHoldKey = key;
        shopHolding = true;
        // The start time is stamped here, and UpdateShopHold measures progress from it. Resetting
        // shopHold to 0 starts the progress at zero.
        shopHeldAt = uiTime;
        shopHold = 0;
        // Clearing the note removes any earlier refusal or "Released early" message while the new
        // hold runs.
        shopNote = "";
    }

    private void ShopBundleKey(bool glimmer)
    {
        // Unlike ShopAct, this also refuses while a hold is already open, so a second B press
        // cannot restart the hold.
        if (shopBuying || shopHolding)
        {
            return;
        }
        if (shopTab != "sets")
        {
            shopNote = "Bundles are in the SETS view (Q/E).";
            UiNew("shop-locked", "ui-back");
            return;
        }
        // This takes the first bundle of the open set that still has an unowned piece. All(Owns)
        // is true for a bundle with no pieces, so such a bundle is skipped like a fully owned one.
        var bundle = ShopCatalog.Bundles.FirstOrDefault(b => b.Set == shopGroup
            && !b.Pieces.All(Owns));
        if (bundle == null)
        {
            // When no bundle qualifies, the note says whether the set has bundles that are all
            // owned or has no bundle at all.
            shopNote = ShopCatalog.Bundles.Any(b => b.Set == shopGroup)
                ? "You own every bundle of this set."
                : "This set has no bundle.";
            UiNew("shop-locked", "ui-back");
            return;
        }
        // Without a Glimmer store, only an Aura price above zero makes the bundle buyable.
        if (!GlimmerStore && BundlePriceIn(bundle, "aura") <= 0L)
        {
            shopNote = "This bundle is not for sale yet.";
            UiNew("shop-locked", "ui-back");
            return;
        }
        // Glimmer is chosen only when the store exists and either Shift is held or the bundle has
        // no Aura price. For example, with the store on and an Aura price of 0, plain B still pays
        // in Glimmer. With the store off, B pays in Aura.
        string currency = GlimmerStore && (glimmer || BundlePriceIn(bundle, "aura") <= 0L) ? "glimmer" : "aura";
        long cost = BundlePriceIn(bundle, currency);
        string why = CannotPay(bundle.Name, cost, currency);
        if (why != "")
        {
            shopNote = why;
            UiNew(ShortOf(why) ? "shop-denied" : "ui-error", "ui-back");
            return;
        }
        // The "bundle:" prefix sends the finished hold to BuyBundleNow. Keys.B means only B has to
        // stay down, so Shift can be let go once the hold has started.
        StartHold("bundle:" + bundle.Id, currency, Keys.B);
    }

    /// <summary>The achievement a reward is paid out by, if its catalog still holds one.</summary>
    private Achievement RewardAchievement(ShopItem item) =>
        AchievementCatalog.For(catalog).FirstOrDefault(a => a.Id == item.Achievement);

    /// <summary>The earning achievement's name shown on a reward's ticket.</summary>
    private string RewardName(ShopItem item) =>
        Sealed(item) ? "a hidden achievement" : RewardAchievement(item)?.Name ?? item.Achievement;

    /// <summary>Opens the achievements at the one that pays out a reward.</summary>
    private void OpenRewardAchievement(ShopItem item)
    {
        // Sealed rewards show a note instead of opening the achievements, so the hidden
        // achievement stays hidden.
        if (Sealed(item))
        {
            shopNote = "A hidden achievement's reward. Keep playing to find it.";
            UiNew("shop-locked", "ui-back");
            return;
        }
        // The achievements open on the "all" list before the row lookup, so AchievementRows is
        // searched in that list.
        OpenAchievements("all");
        shopFromAchievements = true;
        // If the achievement is not among the rows, FindIndex gives -1 and the selected row is
        // left as opening set it.
        int i = AchievementRows().FindIndex(a => a.Def.Id == item.Achievement);
        if (i >= 0)
        {
            achievementRow = i;
            achievementList.Reveal(i);
        }
        UiSound("ui-confirm");
    }

    /// <summary>An item's price in the named currency (negative: not on sale in it).</summary>
    private long PriceIn(ShopItem item, string currency) => currency == "glimmer"
        ? ShopCatalog.GlimmerCost(item.Id, Tunables.Current)
        : ShopCatalog.Cost(item.Id, Tunables.Current);

    /// <summary>The balance a purchase draws from: the account's Glimmer, or Aura.</summary>
    private long BalanceIn(string currency) => currency == "glimmer"
        ? account?.Glimmer ?? 0L
        : progress.Balance;

    /// <summary>Whether a refusal is about funds (drawn as red in the balance) rather than a
    /// rule: its message names the shortfall the same way for Aura and Glimmer.</summary>
    private static bool ShortOf(string why) => why.EndsWith(" more Aura.") || why.EndsWith(" more Glimmer.");

    /// <summary>The reason <paramref name="item"/> can't be bought in <paramref name="currency"/>
    /// now, or empty when it can.</summary>
    private string CannotBuy(ShopItem item, string currency) => CannotPay(item.Name, PriceIn(item, currency), currency);

    /// <summary>The reason something named <paramref name="name"/> can't be paid for at
    /// <paramref name="cost"/> in <paramref name="currency"/> now, or empty when it can.</summary>
    private string CannotPay(string name, long cost, string currency)
    {
        // A negative cost means the item is not sold in that currency. The wording depends on
        // which currency was asked for.
        if (cost < 0L)
        {
            return currency == "glimmer"
                ? name + " is not sold for Glimmer."
                : name + " is sold for Glimmer only.";
        }
        // The Glimmer checks run in order: signed in, spending paused, then a negative balance.
        // The offline wording is used only when Kinds is on and the account's kind is Offline.
        if (currency == "glimmer" && !SignedInShop)
        {
            return !Kinds || account.Kind != PlayerKind.Offline
                ? "Glimmer belongs to an account: sign in (Account) to buy with Glimmer."
                : "Glimmer belongs to an account: an offline player buys with Aura.";
        }
        if (currency == "glimmer" && account.GlimmerOnHold)
        {
            return "Glimmer spending is paused while a payment issue is reviewed.";
        }
        if (currency == "glimmer" && account.Glimmer < 0L)
        {
            return "Your Glimmer balance is below zero after a refund, so spending is blocked.";
        }
        // Example: a cost of 1200 with 900 held returns "X needs 300 more Aura.", and ShortOf
        // recognises this as a lack of funds.
        long have = BalanceIn(currency);
        if (have >= cost)
        {
            return "";
        }
        return $"{name} needs {cost - have:N0} more {(currency == "glimmer" ? "Glimmer" : "Aura")}.";
    }

    /// <summary>A bundle's price in the named currency, given the pieces already owned.</summary>
    private long BundlePriceIn(ShopBundle bundle, string currency)
    {
        // BundlePrice is given ownedItems, so both prices take account of pieces already owned;
        // the requested currency's price is returned.
        var (aura, glimmer) = ShopCatalog.BundlePrice(bundle.Id, ownedItems, Tunables.Current);
        return currency == "glimmer" ? glimmer : aura;
    }

    /// <summary>Advances an open hold-to-buy: letting go early cancels it, holding for the
    /// tuned time completes the sale.</summary>
    private void UpdateShopHold(Rectangle buyButton)
    {
        // Called once per frame with the buy button's rectangle. It does nothing unless a hold is
        // open.
        if (!shopHolding)
        {
            return;
        }
        var keys = Keyboard.GetState();
        var mouse = Mouse.GetState();
        // A key hold checks only that key. A pointer hold needs the left button down with
        // this.mouse inside buyButton, so moving off the button counts as letting go.
        bool holding = shopHoldKey != Keys.None
            ? keys.IsKeyDown(shopHoldKey)
            : mouse.LeftButton == ButtonState.Pressed && buyButton.Contains(this.mouse);
        if (!holding)
        {
            // Releases before 4% of the hold are dropped silently, so a tap that only chose the
            // item raises no cancel message. Later releases stamp shopCancelAt, which turns the
            // note red for 2 seconds in DrawShop.
            if (shopHold > 0.04)
            {
                shopNote = "Released early: nothing was bought.";
                shopCancelAt = uiTime;
                UiNew("shop-cancel", "ui-back");
            }
            shopHolding = false;
            shopHold = 0;
            return;
        }
        // The required time has a floor of 0.05 s, so a zero or negative tuning cannot divide by
        // zero. Example: with need = 0.8 and 0.4 s gone, shopHold = 0.5.
        double need = Math.Max(0.05, Tunables.Current.Shop.HoldSeconds);
        shopHold = Math.Clamp((uiTime - shopHeldAt) / need, 0, 1);
        if (shopHold < 1)
        {
            return;
        }
        // The hold is closed before buying, so the next frame cannot start the same purchase
        // again.
        shopHolding = false;
        shopHold = 0;
        string currency = shopHoldCurrency;
        if (shopHoldTarget.StartsWith("bundle:"))
        {
            // [7..] strips the seven characters of "bundle:" and leaves the bundle id.
            BuyBundleNow(shopHoldTarget[7..], currency);
            return;
        }
        var item = ShopCatalog.Find(shopHoldTarget);
        // A target that no longer resolves to a catalog item ends the hold without buying
        // anything.
        if (item == null)
        {
            return;
        }
        // The cost is read before the purchase, so Spent shows the price at the moment the hold
        // finished.
        long cost = PriceIn(item, currency);
        if (SignedInShop)
        {
            shopBuying = true;          // one sale at a time: held keys must not queue past the ledger
            shopNote = "Buying…";
            // The callback reloads progress and checks achievements on success and failure alike.
            // Only success puts the item on and records the spend.
            account.Buy(item.Id, currency, (ok, why) =>
            {
                ReloadProgress();
                CheckAccountAchievements();
                if (ok)
                {
                    WearItem(item.Slot, item.Id);
                    Spent(cost, currency);
                }
                else
                {
                    shopNote = why;
                    UiNew("ui-error", "ui-back");
                }
            });
            return;
        }
        // The local purchase is given only the item id. The currency is used only for the cost
        // that Spent shows.
        var result = BuyItem(item.Id);
        if (result.Ok)
        {
            WearItem(item.Slot, item.Id);
            Spent(cost, currency);
        }
        else
        {
            shopNote = result.Message;
            UiNew("ui-error", "ui-back");
        }
    }

    private void Spent(long cost, string currency)
    {
        // These three fields drive the fading "-N" that DrawShop shows for 1.4 seconds after
        // uiTime reaches shopSpentAt.
        shopSpent = cost;
        shopSpentCurrency = currency;
        shopSpentAt = uiTime;
        if (currency == "glimmer")
        {
            // Glimmer's own ring so it can't be mistaken for a lost Aura cue.
            UiNew("shop-buy-glimmer", "shop-buy");
        }
        else
        {
            UiSound("shop-buy");
        }
    }

    private void BuyBundleNow(string id, string currency)
    {
        var bundle = ShopCatalog.FindBundle(id);
        if (bundle == null)
        {
            return;
        }
        // The price is taken before buying because it depends on the pieces owned, which change
        // once the bundle is bought.
        long cost = BundlePriceIn(bundle, currency);
        var missing = bundle.Pieces.Where(p => !Owns(p)).ToList();
        if (SignedInShop)
        {
            shopBuying = true;
            shopNote = "Buying…";
            account.BuyBundle(id, currency, (ok, why) =>
            {
                ReloadProgress();
                CheckAccountAchievements();
                // On success the note names the bought bundle; on failure it shows the account's
                // reason.
                shopNote = ok ? bundle.Name + " bought." : why;
                if (ok)
                {
                    Spent(cost, currency);
                }
                else
                {
                    UiNew("ui-error", "ui-back");
                }
            });
            return;
        }
        // The local store buys for settings.Player. Progress is reloaded whatever the result, but
        // achievements are checked only on success.
        var result = store.BuyBundle(settings.Player, id);
        ReloadProgress();
        if (result.Ok)
        {
            CheckAccountAchievements();
            Spent(cost, currency);
        }
        else
        {
            shopNote = result.Message;
            UiNew("ui-error", "ui-back");
        }
    }

    /// <summary>Takes the look the shop is showing into the arena to try it on.</summary>
    private void TryInArena()
    {
        // A try-on is refused while a sale is pending.
        if (shopBuying)
        {
            return;
        }
        // The preview is stored in tryOnLook before BeginTryOn, so the arena shows what the shop
        // was showing.
        tryOnLook = ShopLook();
        UiSound("ui-start");
        BeginTryOn();
    }

    /// <summary>The look the shop is showing: the browse cursor's outfit, the open set's pieces
    /// in the SETS view, and the piece the cursor points at.</summary>
    private Outfit ShopLook()
    {
        // The preview starts from the worn outfit, and each With applies one slot change on top of
        // it.
        var look = outfit;
        if (shopTab == "sets")
        {
            // In the sets view, the first item per slot among ShopItems that is neither sealed nor
            // a default is laid on. Later items for the same slot are ignored.
            foreach (var piece in ShopItems.Where(i => !Sealed(i) && !i.Default).GroupBy(i => i.Slot)
                .Select(g => g.First()))
            {
                look = look.With(piece.Slot, piece.Id);
            }
        }
        var browsed = Browsed;
        if (browsed != null)
        {
            if (!Sealed(browsed))
            {
                // A browsed default shows its slot empty. A sealed browsed item leaves the slot as
                // it was, so its look stays hidden.
                look = look.With(browsed.Slot, browsed.Default ? "" : browsed.Id);
            }
        }
        else if (BrowsedSlot != "")
        {
            look = look.With(BrowsedSlot, "");          // the plain position tries NONE on
        }
        return look;
    }

    /// <summary>A small filled/outlined label; returns its width.</summary>
    private int Tag(string label, int x, int y, Color ink, bool filled)
    {
        var size = canvas.Measure(label, CapSize, true);
        // The box is the text's width plus CapSize and its height plus 4. The label sits 6 px in
        // and 2 px down.
        var box = new Rectangle(x, y, (int)size.X + CapSize, (int)size.Y + 4);
        if (filled)
        {
            // A filled tag uses solid ink with dark text. An outlined one uses a 12% tint, a
            // border and text in the ink colour.
            canvas.Rect(box, ink);
        }
        else
        {
            canvas.Rect(box, Canvas.WithOpacity(ink, 0.12f));
            canvas.Border(box, ink);
        }
        Text(label, x + 6, y + 2, CapSize, filled ? new Color(14, 10, 24) : ink, true, false);
        // The width is returned so the caller can place the next tag after this one.
        return box.Width;
    }

    /// <summary>Draws the shop screen: wallet, figure preview, navigator, grid and ticket.</summary>
    private void DrawShop()
    {
        buttonsInteractive = true;
        // shopHoldSeen is reset at the start of each frame and checked after every button is drawn
        // at the end of DrawShop.
        shopHoldSeen = false;
        canvas.Rect(new Rectangle(24, 88, 1232, 688), Canvas.WithOpacity(ShopBg, 0.97f));
        canvas.Border(new Rectangle(24, 88, 1232, 688), ShopLine);
        Text("SHOP", 52, 106, 32, ShopInk, true, false);
        canvas.Wrap("A price means it's for sale. EARN: an achievement's reward. TROPHY: won in a ranked clear."
            + (ShowPatreon ? " " + SupporterWords.Legend(SteamWords) : ""),
            new Vector2(54, 146), 520, CapSize, NoteInk, false, 3);
        DrawShopCount();

        // The wallet, in the top-right corner: Aura, and beside it Glimmer with a way to get
        // more while Glimmer is buyable.
        if (GlimmerBuyable)
        {
            SpendableAuraText($"{progress.Balance:N0}", 1030, 112, 24, true);
            Text("AURA", 1030, 140, CapSize, NoteInk, true, true);
            Text($"{account.Glimmer:N0}", 1160, 112, 24, GlimmerInk, true, true);
            Text("GLIMMER", 1160, 140, CapSize, NoteInk, true, true);
            Button("GET GLIMMER", new Rectangle(1086, 154, 148, 26),
                OpenGlimmer, size: CapSize, accent: GlimmerInk);
        }
        else
        {
            SpendableAuraText($"{progress.Balance:N0}", 1150, 112, 24, true);
            Text("AURA TO SPEND", 1150, 140, CapSize, NoteInk, true, true);
        }
        double spentFor = uiTime - shopSpentAt;
        // The deduction fades linearly over 1.4 s, so at 0.7 s its opacity is 0.5. Its x position
        // follows the currency's balance column.
        if (spentFor < 1.4)
        {
            Text($"-{shopSpent:N0}", shopSpentCurrency == "glimmer" ? 1160 : GlimmerBuyable ? 1030 : 1150, GlimmerBuyable ? 184 : 160, 14, Canvas.WithOpacity(Canvas.Red, (float)(1 - spentFor / 1.4)), true, true);
        }

        var look = ShopLook();
        var browsed = Browsed;
        bool hidden = browsed != null && Sealed(browsed);
        // Previewing is true when the shown look differs from the worn outfit, or when a sealed
        // item is browsed, even if its look was not applied.
        bool previewing = look != outfit || hidden;
        if (FittingOn)
        {
            DrawFittingRoom(previewing, hidden);
            DrawNameCard(new Rectangle(530, 546, 220, 44), settings.Player, look.Nameplate, look.Title, uiTime);
            Button("TRY IN ARENA", new Rectangle(758, 552, 98, 32), TryInArena, size: CapSize, accent: ShopInk);
        }
        else
        {

        var feet = new Vector2(640, 470);
        for (int i = 4; i >= 0; i--)   // fanned shadow, so the plinth isn't a flat disk
        {
            // The ellipses run from 94 by 18 in the lighter colour at i = 4 to 150 by 34 in the
            // darker colour at i = 0.
            canvas.Ellipse(feet + new Vector2(0, 10), 150 - i * 14, 34 - i * 4, Color.Lerp(new Color(30, 24, 52), new Color(64, 52, 104), i / 4f));
        }
        canvas.Glow(feet - new Vector2(0, 120), 180, Canvas.WithOpacity(new Color(150, 110, 255), 0.12f));
        float hop = ShopHop();
        // ShopHop lifts the figure off the plinth, and the preview zoom comes from the shop
        // tunables.
        renderer.DrawOutfitPortrait(feet - new Vector2(0, hop), (float)Tunables.Current.Shop.PreviewZoom, look, uiTime, uiMatrix);
        string state = hidden ? "HIDDEN  /  NOT SHOWN YET" : previewing ? "PREVIEW  /  NOT EQUIPPED" : "YOUR EQUIPPED LOOK";
        var stateSize = canvas.Measure(state, 14, true);
        // The badge is centred on x = 640 and padded around the measured state text.
        var badge = new Rectangle(640 - (int)stateSize.X / 2 - CapSize, 196, (int)stateSize.X + 24, (int)stateSize.Y + 8);
        canvas.Rect(badge, previewing ? Canvas.WithOpacity(PreviewInk, 0.14f) : Canvas.WithOpacity(EquippedInk, 0.14f));
        canvas.Border(badge, previewing ? PreviewInk : EquippedInk);
        Text(state, 640, badge.Center.Y, 14, previewing ? PreviewInk : EquippedInk, true, true);
        if (hidden)
        {
            Text("A hidden achievement's reward is shown once it is earned.", 640, 232, CapSize, NoteInk, false, true);
        }
        else if (previewing)
        {
            Text(shopTab == "sets" ? "The whole set is tried on. Only WEAR or a purchase changes your look."
                : "Browsing tries pieces on. Only WEAR or a purchase changes your look.", 640, 232, CapSize, NoteInk, false, true);
        }
        DrawNameCard(new Rectangle(530, 512, 220, 44), settings.Player, look.Nameplate, look.Title, uiTime);
        DrawPlaySizeInset(new Rectangle(756, 352, 112, 124), look);
        Button("TRY IN ARENA", new Rectangle(756, 482, 112, 26), TryInArena, size: CapSize, accent: ShopInk);
        }

        DrawShopNavigator();
        DrawShopGrid();
        DrawShopTicket();

        if (shopNote != "")
        {
            // The note is fitted to 600 px. It is red for 2 seconds after a cancelled hold and
            // gold otherwise.
            Text(canvas.Fit(shopNote, 600, 14), 640, 728, 14,
                uiTime - shopCancelAt < 2 ? Canvas.Red : Canvas.Gold, false, true);
        }
        string faces = GlimmerBuyable ? "   B / Shift+B bundle" : "   B bundle";
        // The extra hint matches the view: bundle keys in sets, the filter key in slots, nothing
        // elsewhere.
        string browseFilter = shopTab == "sets" ? faces : shopTab == "slots" ? "   F filter" : "";
        if (KeyCaps)
        {
            var caps = new List<Cap>
            {
                new Cap("Q E", "View", CapName("PGUP PGDN")),
                new Cap("^v", "Group", null),
                new Cap("<>", "Piece", null),
                new Cap("ENTER", GlimmerBuyable ? "Wear · hold for Aura" : "Wear · hold to buy", null),
            };
            if (GlimmerBuyable)
            {
                // The G cap is added only while Glimmer is buyable, matching the Enter label's
                // "hold for Aura".
                caps.Add(new Cap("G", "Hold for Glimmer", ""));
            }
            if (shopTab == "sets")
            {
                caps.Add(new Cap(GlimmerBuyable ? "B SHIFT+B" : "B", "Bundle", ""));
            }
            else if (shopTab == "slots")
            {
                caps.Add(new Cap("F", "Filter", ""));
            }
            caps.Add(new Cap("T", "Try in arena", ""));
            KeyRow(560, 760, false, CapSize, caps.ToArray());
        }
        else
        {
            Text((GlimmerBuyable
                ? "Q/E view   Up/Down group   Left/Right piece   Enter wear / hold Aura   G hold Glimmer"
                : "Q/E view   Up/Down group   Left/Right piece   Enter wear / hold to buy")
                + browseFilter + "   Space pause   -/+ Resonance   R turn   T try in arena",
                640, 752, CapSize, NoteInk, false, true);
        }
        Button("BACK / ESC", new Rectangle(1062, 724, 170, 36), BackPage, size: CapSize, accent: ShopInk);
        if (shopHolding && !shopHoldSeen)
        {
            shopHolding = false;         // opened holding a button: that press was the one that opened it
            shopHold = 0;
        }
    }

    private void DrawPlaySizeInset(Rectangle box, Outfit look)
    {
        canvas.Rect(box, new Color(18, 15, 30));
        canvas.Border(box, ShopLine);
        Text("IN PLAY", box.Center.X, box.Y + CapSize, CapSize, ShopInk, true, true);
        Text("actual size", box.Center.X, box.Y + 28, CapSize, NoteInk, false, true);
        // In fullscreen the arena zoom is scaled by a fixed factor, so the inset draws the figure
        // at the size the arena shows it.
        float inPlay = (float)(settings.Zoom * (settings.ArenaFullscreen ? 1.3442622950819672 : 1.0));
        renderer.DrawOutfitPortrait(new Vector2(box.Center.X + 8, box.Bottom - 18), inPlay, look, uiTime, uiMatrix);
    }

    private void DrawShopCount()
    {
        // Only items that ShopShows admits are counted, so the total follows what the shop lists.
        var shown = ShopCatalog.Active.Where(ShopShows).ToList();
        int owned = shown.Count(i => Owns(i.Id));
        int pieces = shown.Count;
        Text($"{owned} OF {pieces} PIECES OWNED", AuraPairRight, 128, 14, ShopInk, true, true);
        canvas.Rect(new Rectangle(588, 150, 400, 4), new Color(36, 29, 60));
        // The bar fills 400 px in proportion, so 30 of 120 pieces owned gives 100 px. Math.Max(1,
        // pieces) keeps an empty list from dividing by zero.
        canvas.Rect(new Rectangle(588, 150, (int)(400f * owned / Math.Max(1, pieces)), 4), ShopInk);
    }
}
