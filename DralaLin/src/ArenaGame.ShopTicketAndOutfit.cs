using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;

namespace DralaLin;

public sealed partial class ArenaGame : Game
{
    void DrawShopTicket()
    {
        // Fitting mode uses a wider ticket.
        var tb = FittingOn ? new Rectangle(424, 596, 432, 124) : new Rectangle(440, 590, 400, 124);
        canvas.Rect(tb, new Color(22, 18, 38));
        canvas.Border(tb, ShopLine);
        var focus = Browsed;
        var empty = shopTab == "slots" ? "No " + ShopSlot.Label(shopGroup).ToLowerInvariant() : "Nothing here";
        var sealedItem = focus != null && Sealed(focus);
        var owned = focus == null ? "" :
            Owns(focus.Id) ? WornIn(focus.Slot) == focus.Id ? "EQUIPPED" : (focus.Default ? "FREE" : "OWNED") : PriceLabel(focus);
        // A sealed item hides its name, and names are fitted to 250 px.
        var name = canvas.Fit((sealedItem ? "???" : focus?.Name ?? empty).ToUpperInvariant(), 250, 16);
        var printed = "";
        // Only an unowned item whose label carries dollars gets here. When name and price crowd
        // the ticket, the dollars move to a line of their own below and the label keeps just the
        // glimmer count.
        if (focus != null && owned == PriceLabel(focus) && owned != PriceLabel(focus, false) &&
            canvas.Measure(name, 16).X + 12 + canvas.Measure(owned).X > tb.Width - 32)
        {
            printed = Dollars(ShopCatalog.GlimmerCost(focus.Id, Tunables.Current));
            owned = PriceLabel(focus, false);
        }
        Text(name, tb.X + 16, tb.Y + CapSize, 16, ShopInk);
        // The dollar line sits under the price, which is drawn at Y + 15.
        if (printed != "") Text(printed, tb.Right - 16 - (int)canvas.Measure(printed).X, tb.Y + 30, CapSize, GlimmerInk);
        if (focus != null) Text(owned, tb.Right - 16 - (int)canvas.Measure(owned).X, tb.Y + 15, CapSize,
            Owns(focus.Id) ? EquippedInk :
            (ShopCatalog.PricingOf(focus.Id) switch { "glimmer" => GlimmerStore ? GlimmerInk : NoteInk, "achievement" => AchievementInk, _ => Canvas.Gold }));
        var notice = focus == null
            ? (shopTab == "slots" ? "Leave this slot empty." : "")
            : sealedItem ? "The reward of a hidden achievement. It appears here once you find it."
            : ShopSlot.Label(focus.Slot) + ". " + SupporterWords.Description(focus, SteamWords);
        // A notice that wraps to exactly three lines starts higher and is not trimmed, but only
        // when no dollar line sits above it.
        var roomy = MenuFixes && printed == "" && canvas.WrapLineCount(notice, tb.Width - 32, CapSize) == 3;
        canvas.Wrap(notice, new Vector2(tb.X + 16, tb.Y + (roomy ? 32 : printed == "" ? 38 : 44)), tb.Width - 32, CapSize, NoteInk, gap: roomy ? 0 : 3);
        var action = new Rectangle(tb.X + 16, tb.Bottom - 44, tb.Width - 32, 32);
        if (focus == null)
        {
            var slot = BrowsedSlot;
            Button(slot == "" || outfit.Get(slot) == "" ? "NOTHING EQUIPPED" : "TAKE OFF", action,
                () => ShopAct(false), false, false, slot != "" && outfit.Get(slot) != "");
        }
        else if (Owns(focus.Id))
        {
            var worn = WornIn(focus.Slot) == focus.Id;
            Button(worn ? (focus.Default ? "EQUIPPED" : "EQUIPPED  /  TAKE OFF") : "WEAR", action, () => ShopAct(false),
                false, !worn, !worn || !focus.Default, 14, ShopInk);
        }
        else if (focus.Trophy)
        {
            var best = bestClears.GetValueOrDefault(focus.Boss);
            Button($"TROPHY  /  {catalog.Encounters[focus.Boss].Short.ToUpperInvariant()} BEST {best:N0} OF {focus.Target:N0}",
                action, () => ShopAct(false), false, false, true, CapSize);
        }
        else if (focus.Earned)
        {
            Button(canvas.Fit("UNLOCK " + RewardName(focus).ToUpperInvariant() + " TO EARN", action.Width - 16, CapSize),
                action, () => ShopAct(false), false, false, true, CapSize, AchievementInk);
        }
        else if (ShopCatalog.PricingOf(focus.Id) == "patreon")
        {
            Button(SupporterWords.Button(SteamWords, PatreonPledge), action, () => ShopAct(false),
                false, false, true, CapSize, PatreonInk);
        }
        else if (shopBuying && shopHoldTarget == focus.Id)
        {//* the order is on its way; nothing else should tempt a second one
            canvas.Rect(action, new Color(34, 30, 70));
            canvas.Border(action, AuraLow, 2);
            Text("BUYING…", action.Center.X, action.Center.Y, 14, AuraHigh, center: true);
        }
        else
        {
            // Aura and glimmer seals appear side by side only for dual-priced items while glimmer
            // can be bought.
            bool pair = ShopCatalog.PricingOf(focus.Id) == "aura_or_glimmer" && GlimmerBuyable;
            if (ShopCatalog.PricingOf(focus.Id) == "glimmer" && !GlimmerStore) Button("NOT FOR SALE YET", action, () => ShopAct(false), false, false, true, CapSize);
            else if (ShopCatalog.PricingOf(focus.Id) == "glimmer") HoldSeal(focus, "glimmer", action);
            else if (!pair) HoldSeal(focus, "aura", action);
            else
            {
                // Two seals with an 8 px gap between them. A 368 px action box gives two 180 px
                // halves.
                var half = (action.Width - 8) / 2;
                HoldSeal(focus, "aura", new Rectangle(action.X, action.Y, half, action.Height));
                HoldSeal(focus, "glimmer", new Rectangle(action.Right - half, action.Y, half, action.Height));
            }
        }
        var spent = uiTime - shopSpentAt;
        if (spent < 1.2)
        {
            // Full strength for the first 0.9 s, then fades out over the last 0.3 s. At spent =
            // 1.05 the opacity is 0.15 / 0.3 = 0.5.
            var fade = (float)Math.Min(1, (1.2 - spent) / 0.3);
            canvas.Rect(action, Canvas.WithOpacity(new Color(36, 90, 70), fade));
            canvas.Border(action, Canvas.WithOpacity(EquippedInk, fade), 2);
            Text("PURCHASED  /  NOW EQUIPPED", action.Center.X, action.Center.Y, 14,
                Canvas.WithOpacity(EquippedInk, fade), center: true);
        }
    }

    bool GlimmerDollars => renderer.Anim.On("glimmer_dollars");
    /// <summary>
    /// Glimmer is in hundredths of a dollar, so 250 glimmer reads "ABOUT $2.50".
    /// </summary>
    static string Dollars(long glimmer) => $"ABOUT ${glimmer / 100.0:0.00}";
    string GlimmerPrice(long glimmer) => GlimmerDollars ? $"{glimmer:N0} GLIMMER, {Dollars(glimmer)}" : $"{glimmer:N0} GLIMMER";

    string PriceLabel(ShopItem item, bool dollars = true)
    {
        string Price(long glimmer) => dollars ? GlimmerPrice(glimmer) : $"{glimmer:N0} GLIMMER";
        var aura = ShopCatalog.Cost(item.Id, Tunables.Current);
        var glimmer = ShopCatalog.GlimmerCost(item.Id, Tunables.Current);
        return ShopCatalog.PricingOf(item.Id) switch
        {
            "trophy" => "TROPHY",
            "patreon" => SupporterWords.Label(SteamWords),
            "glimmer" => GlimmerStore ? Price(glimmer) : "NOT FOR SALE YET",
            "achievement" => "ACHIEVEMENT",
            "default" => "FREE",
            _ => GlimmerStore ? $"{aura:N0} AURA  /  {Price(glimmer)}" : $"{aura:N0} AURA",
        };
    }

    void HoldSeal(ShopItem item, string currency, Rectangle box)
    {
        HoldSealFor(item.Id, currency, PriceIn(item, currency), CannotBuy(item, currency), box);
    }

    void HoldSealFor(string target, string currency, long cost, string why, Rectangle box)
    {
        // An empty reason means the item can be bought.
        var affordable = why == "";
        var track = currency == "glimmer" ? new Color(34, 120, 112) : AuraLow;
        var fill = currency == "glimmer" ? GlimmerInk : AuraHigh;
        var (hovered, focused) = ControlState(box, affordable);
        canvas.Rect(box, affordable
            ? (hovered || focused) ? new Color(64, 42, 96) : new Color(34, 30, 70)
            : Canvas.Bg);
        canvas.Border(box, affordable ? track : Canvas.LineColor, affordable ? 2 : 1);
        if (focused) FocusFrame(box, track);
        var current = shopHolding && shopHoldCurrency == currency && shopHoldTarget == target;
        if (current)
        {
            // shopHold is the held fraction. A 200 px seal at 0.4 fills 80 px, with a 2 px bar
            // marking its leading edge.
            var fill2 = (int)(box.Width * shopHold);
            canvas.Rect(new Rectangle(box.X, box.Y, fill2, box.Height), Canvas.WithOpacity(track, 0.75f));
            canvas.Rect(new Rectangle(box.X + fill2 - 2, box.Y, 2, box.Height), fill);
        }
        var refused = uiTime - shopCancelAt;
        // The refusal flash fades from full red to nothing over half a second after a cancelled
        // hold.
        if (refused < 0.5) canvas.Border(box, Canvas.WithOpacity(Canvas.Red, (float)(1 - refused / 0.5)), 2);
        var name = currency == "glimmer" ? "GLIMMER" : "AURA";
        // Split aura and glimmer seals each take half the action box, so they fall under 300 px
        // and use the short label.
        var narrow = box.Width < 300;
        // a glimmer bundle's cost is one telling of its dollar price, so the seal keeps the dollars and
        // drops the smaller number minus the word for it, whenever it fits the seal and the mode allows
        var money = currency == "glimmer" && !narrow && target.StartsWith("bundle:") && GlimmerDollars;
        var label = current ? $"KEEP HOLDING…  {shopHold * 100:0}%"
            : !affordable ? currency == "glimmer" && !SignedInShop ? "SIGN IN FOR GLIMMER" : money ? "NEEDS " + GlimmerPrice(cost) : $"NEEDS {cost:N0} {name}"
            : narrow ? $"HOLD  /  {cost:N0} {name}"
            : money ? "HOLD TO BUY  /  " + GlimmerPrice(cost)
            : $"HOLD TO BUY  /  {cost:N0} {name}";
        Text(canvas.Fit(label, box.Width - CapSize, narrow ? CapSize : 14), box.Center.X, box.Center.Y,
            narrow ? CapSize : 14, affordable ? fill : Canvas.Muted, center: true);
        // A click only starts a hold when none is running, so pressing again cannot restart one
        // already under way.
        if (affordable && buttonsInteractive) buttons.Add((box, () => { if (!shopHolding) StartHold(target, currency); }, "ui-click"));
        // The hold advances only while its seal is being drawn.
        if (current) { shopHoldSeen = true; UpdateShopHold(box); }
    }

    void OpenGlimmer()
    {
        if (!GlimmerStore) return;
        page = "glimmer";
        buttons.Clear();
        keyboardFocus = -1;
        //* come back from checkout with fresh numbers
        if (account != null) { account.LoadPacks(); if (!account.GlimmerBusy) account.StopWaitingForCheckout(); }
    }

    /// <summary>The GET GLIMMER page over the shop: the balance, then each pack the account
    /// service offers as a button that opens its checkout, and the service's word on the
    /// purchase under them.</summary>
    void DrawGlimmerPage()
    {
        canvas.Rect(GlimmerDim, Canvas.WithOpacity(Canvas.Bg, 0.8f));
        canvas.Rect(GlimmerSheet, ShopBg);
        canvas.Border(GlimmerSheet, GlimmerInk, 2);
        Text("GET GLIMMER", GlimmerSheet.X + 28, GlimmerSheet.Y + 24, 24, GlimmerInk, true);
        TextRightTo($"{account?.Glimmer ?? 0:N0} GLIMMER", GlimmerSheet.Right - 28, GlimmerSheet.Y + 30, 14, ShopInk);
        int y = GlimmerSheet.Y + 84;
        // Until the service answers, and when it offers nothing here, a line says so instead.
        string empty = account is not { PacksLoaded: true } ? "Loading the packs…"
            : !account.PacksCountryOpen ? "Glimmer is not sold in your country yet."
            : account.Packs.Count == 0 ? "No packs are offered right now. Try again later." : "";
        if (empty != "") Text(empty, GlimmerSheet.X + 28, y, 14, NoteInk);
        else foreach (var pack in account.Packs)
        {
            // One purchase at a time: the packs wait while a checkout is open.
            var chosen = pack;
            Button($"{pack.Name.ToUpperInvariant()}  /  {pack.Units:N0} GLIMMER  /  {pack.Price}",
                new Rectangle(GlimmerSheet.X + 28, y, GlimmerSheet.Width - 56, 44), () => account.BuyGlimmer(chosen),
                false, false, pack.Active && !account.GlimmerBusy, 14, GlimmerInk);
            y += 54;
        }
        if (account?.GlimmerStatus is { Length: > 0 } status)
            canvas.Wrap(status, new Vector2(GlimmerSheet.X + 28, GlimmerSheet.Bottom - 112), GlimmerSheet.Width - 56, CapSize, NoteInk);
        Button("BACK / ESC", new Rectangle(GlimmerSheet.Right - 198, GlimmerSheet.Bottom - 56, 170, 36), BackPage,
            size: CapSize, accent: ShopInk);
    }

    //* a slot's wearer, or none, reloaded whenever the Shop changes it
    void RefreshOutfit()
    {
        LoadShopState();
        // Preview mode replaces the owned set with every active item before the Patreon filter
        // runs.
        if (previewAllItems) ownedItems = EveryActiveItem();
        // Hiding Patreon items also takes them off any slot wearing them.
        if (!ShowPatreon) HidePatreonItems();
        if (renderer != null) renderer.Outfit = outfit;
    }

    //* the wallet, the owned ids and the outfit, read back from the saved record
    void LoadShopState()
    {
        var player = settings.Player;
        try
        {
            outfit = store.Outfit(player);
            ownedItems = store.Owned(player);
            bestClears = store.BestClears(player);
        }
        catch (Exception exception)
        {
            // On a read failure the shop falls back to an empty wardrobe, so it still draws.
            notice = "Could not read your Shop: " + exception.Message;
            outfit = Outfit.Empty;
            ownedItems = new HashSet<string>();
            bestClears = new Dictionary<string, int>();
        }
    }

    /// <summary>
    /// A new set on each call, so removing ids from it never touches the catalog.
    /// </summary>
    static HashSet<string> EveryActiveItem() => new(ShopCatalog.Active.Select(item => item.Id));

    void HidePatreonItems()
    {
        ownedItems.RemoveWhere(IsPatreonItem);
        foreach (var slot in ShopSlot.All)
        {
            var worn = outfit.Get(slot);
            if (worn != "" && IsPatreonItem(worn)) outfit = outfit.With(slot, "");
        }
    }

    static bool IsPatreonItem(string id) => ShopCatalog.PricingOf(id) == "patreon";

    /// <summary>
    /// Preview mode treats every item as owned.
    /// </summary>
    bool Owns(string id) => ownedItems.Contains(id) || previewAllItems;

    PurchaseResult BuyItem(string id)
    {
        var player = settings.Player;
        var result = store.Buy(player, id);
        // Progress reloads whether the purchase worked or not.
        ReloadProgress();
        if (result.Ok) CheckAccountAchievements();
        return result;
    }

    bool WearItem(string slot, string itemId)
    {
        var taking = itemId == "";
        if (!taking && !WearableIn(itemId, slot)) return false;
        // the default icon does not need saving: a slot set back to it simply wears nothing
        if (!taking && ShopCatalog.Find(itemId).Default) { itemId = ""; taking = true; }
        var player = settings.Player;
        // In preview-all mode an item the store does not list as owned is worn in memory only.
        // Nothing is saved and no achievement is checked.
        var photographing = previewAllItems && !taking && !store.Owned(player).Contains(itemId);
        var allowed = photographing || store.Equip(player, slot, itemId);
        if (!allowed) return false;
        outfit = outfit.With(slot, itemId);
        if (!photographing) CheckAccountAchievements();
        renderer.Outfit = outfit;
        // Title and nameplate also show as flair elsewhere, so they are synced after a change.
        if (slot is "title" or "nameplate") SyncFlair();
        return true;
    }

    bool WearableIn(string itemId, string slot)
    {
        var item = ShopCatalog.Find(itemId);
        return item is not null && item.Slot == slot && Owns(itemId);
    }

    void SetPreviewAllItems(bool everything)
    {
        previewAllItems = everything;
        RefreshOutfit();
    }

    // -- typing into a box ------------------------------------------
    //? off, every editable line behaves as it always has: focus, type, keep
    bool CaretOn => renderer.Anim.On("text_caret");

    //* edits name, name stage, key name and the guide's search as they stand: the row under the caret
    internal static string TypeAt(string text, ref int caret, char typed, int limit)
    {
        // The caret can be left stale by other edits, so it is pulled back inside the text first.
        caret = Math.Clamp(caret, 0, text.Length);
        if (typed == (char)8)
        {
            if (caret == 0) return text;
            caret--;
            return text.Remove(caret, 1);
        }
        // Control characters and typing into a full box change nothing and leave the caret where
        // it is.
        if (char.IsControl(typed) || text.Length >= limit) return text;
        text = text.Insert(caret, typed.ToString());
        caret++;
        return text;
    }

    //* the keys. Backspace arrives as (char)8 through WindowText and is never repeated here
    static bool IsCaretKey(Keys key) => (uint)(key - Keys.End) <= 2 || key == Keys.Right || key == Keys.Delete;

    //? a line whose keyboard reaches its text some other way must not arm the wrapper for it
    bool CaretBoxActive => CaretOn && listening == ""
        && (editingName || page == "account" && accountField != ""
            || page == "info" && guideBasics && guideSearching);

    void RepeatCaretKey(KeyboardState held, double seconds)
    {
        //* of the repeat keys held down, the last one in the list is the one repeated
        var key = CaretBoxActive ? CaretRepeatKeys.LastOrDefault(held.IsKeyDown) : Keys.None;
        //? typing a second key takes the beat over rather than waiting out the first one's count
        if (key == Keys.None || key != heldCaretKey || !previousKeys.IsKeyDown(key))
        {
            // A new key, a release or a key not held last frame restarts the wait with the longer
            // first delay.
            heldCaretKey = key;
            caretRepeatIn = CaretRepeatDelay;
            return;
        }
        // At most six repeats fire in one frame. Whatever is still owed after that is dropped and
        // the next beat is a full period away, so a long stall never floods the box.
        caretRepeatIn -= seconds;
        for (var fell = 0; caretRepeatIn <= 0 && fell < 6; fell++) //? a stall may cost the caret its key, never the frame
        {
            caretRepeatIn += CaretRepeatEvery;
            HandleKey(key); //* HandleKey does its own bookkeeping for whichever box the key reaches
        }
        if (caretRepeatIn <= 0) caretRepeatIn = CaretRepeatEvery;
    }

    static string EditKey(string text, ref int caret, Keys key)
    {
        caret = Math.Clamp(caret, 0, text.Length);
        switch (key)
        {
            // Up and any other key leave the text and caret alone.
            case Keys.Left: caret = Math.Max(0, caret - 1); break;
            case Keys.Right: caret = Math.Min(text.Length, caret + 1); break;
            case Keys.Home: caret = 0; break;
            case Keys.End: caret = text.Length; break;
            case Keys.Delete:
                if (caret < text.Length) text = text.Remove(caret, 1);
                break;
            case Keys.Up: break;
        }
        return text;
    }

    //* where the visible part of a long line starts, so the caret is always on screen
    int ScrollStart(string shown, int caret, int size, bool bold, float width)
    {
        caret = Math.Clamp(caret, 0, shown.Length);
        var start = 0;
        while (start < caret && canvas.Measure(shown[start..caret], size, bold).X > width) start++;
        return start;
    }

    //* where a click lands inside a box
    int CaretAt(string shown, float x, int size, bool bold, int start = 0)
    {
        var best = start;
        var gap = float.MaxValue;
        // The bound is inclusive, so a click past the last character puts the caret at the end.
        for (var at = start; at <= shown.Length; at++)
        {
            var distance = Math.Abs(canvas.Measure(shown[start..at], size, bold).X - x);
            if (distance < gap) { best = at; gap = distance; }
        }
        return best;
    }

    //* text with a caret in it
    void DrawCaretText(string shown, int caret, bool active, Vector2 at, int size, float width, Color ink, bool bold = false)
    {
        // The caret blinks once a second, lit for the first half.
        var lit = active && (int)(uiTime * 2) % 2 == 0;
        caret = Math.Clamp(caret, 0, shown.Length);
        // The caret sits at the end and the text plus its bar still fits, so no scrolling is
        // needed.
        if (!active || !CaretOn || (caret == shown.Length && canvas.Measure(shown + "|", size, bold).X <= width))
        {//? off, an idle box and one the text still fits all behave exactly as they always have
            var plain = shown + (lit ? "|" : "");
            canvas.Text(bold ? plain : canvas.Fit(plain, width, size), at, size, ink, bold);
            return;
        }
        // Six pixels are held back so the bar after the caret stays inside the box.
        var start = ScrollStart(shown, caret, size, bold, width - 6);
        var visible = shown[start..];
        while (visible.Length > 0 && canvas.Measure(visible, size, bold).X > width) visible = visible[..^1];
        canvas.Text(visible, at, size, ink, bold);
        // The bar is centred on the caret's x rather than starting there.
        if (lit) canvas.Text("|", new Vector2(at.X + canvas.Measure(shown[start..caret], size, bold).X - canvas.Measure("|", size, bold).X / 2, at.Y), size, ink, bold);
    }

    //? off, ctrl + V answers nothing, exactly as before, and no character is read back from the clipboard
    bool PasteOn => renderer.Anim.On("text_paste");

    //? a line whose keyboard reaches its text some other way must not arm the wrapper for it
    bool TextBoxTakesTyping => listening == ""
        && (editingName || page == "account" && accountField != ""
            || page == "info" && guideBasics && guideSearching
            || page == "achievements" && AchievementBrowseOn && achievementSearching);

    //* ctrl + V, and shift + Insert for the keyboards that have it, is one keypress for the clipboard's first line
    bool PasteKey(Keys key, KeyboardState held)
    {
        if (!PasteOn || !TextBoxTakesTyping) return false;
        var control = held.IsKeyDown(Keys.LeftControl) || held.IsKeyDown(Keys.RightControl);
        var shift = held.IsKeyDown(Keys.LeftShift) || held.IsKeyDown(Keys.RightShift);
        // Exactly one modifier pairing counts, so ctrl + shift + V and ctrl + shift + Insert paste
        // nothing.
        if (!(key == Keys.V && control && !shift || key == Keys.Insert && shift && !control)) return false;
        var text = PasteLine(readClipboard());
        // Each character goes through TypeIn on its own, as if it had been typed.
        for (var i = 0; i < text.Length; i++) TypeIn(text[i]);
        return true;
    }

    //* a line at a time, so a copied paragraph can name the right thing rather than joining them all into one run-on name
    internal static string PasteLine(string clipboard)
    {
        // Null and empty clipboards both paste nothing.
        if (string.IsNullOrEmpty(clipboard)) return "";
        // the first line a box can use, since a blank line and a source's trailing newline are not the whole clipboard
        var line = clipboard.Split(['\r', '\n', '\x85', '\u2028', '\u2029'])
            .FirstOrDefault(part => part.Any(c => !char.IsControl(c))) ?? "";
        // what a box reads back, so a line can only ever land whole or not at all
        return new string(line.Where(c => !char.IsControl(c)).ToArray());
    }

    // -- screens & runs ----------------------------------------------
    bool Transitioning => transition != "";
    bool SoftEdge => renderer.Anim.On("cover_soft_edge");

    bool BannerAfterMenus => renderer.Anim.On("entry_banner_after_menus");

    bool RetryBanner => renderer.Anim.On("retry_banner");

    bool WipePace => renderer.Anim.On("menu_wipe_pace");

    bool EvenSweep => renderer.Anim.On("cover_even_sweep");

    bool CalmTriumph => renderer.Anim.On("triumph_calm");

    //? off, menus cut from one to the next, the way they always did
    bool CoverPolish => renderer.Anim.On("transition_polish");

    void StartTransition(string kind, string label, Action swap)
    {
        keyboardFocus = -1;
        transition = kind;
        coverLabel = label;
        if (kind != "enter") coverRepeat = false; // a retargeted sweep must not keep a retry beat's long hold
        coverSwap = swap;
        coverClock = 0;
        coverSwapped = false;
        // a menu's own target is painted in full rather than drawn live, so the first frame under the sweep shows it standing still
        coverWipe = snapshotWanted = kind == "menu" && CoverPolish;
    }

    //? smoke builds never animate: tests assert on the state a transition would eventually reach
    void ChangeScreen(Action atOnce, Action viaTransition, Func<bool>? archive = null)
    {
        var verifying = smoke || capture is not null;
        //* a transition is already playing, so only the screen under it may change
        if (transition != "") return;
        // Smoke and capture runs swap at once and skip the archive step. Otherwise an archive that
        // returns false leaves the screen where it is.
        if (verifying) atOnce();
        else if (archive?.Invoke() ?? true) viaTransition();
    }

    void UpdateTransition(double dt)
    {
        if (transition == "") return;
        if (coverJustSwapped) { dt = Math.Min(dt, 1.0 / 60.0); coverJustSwapped = false; } // the first frame under the sweep holds still
        coverClock += Math.Min(dt, 0.1); //? the tail end must never fly past the point it swapped at
        var (out_t, hold) = CoverTimes;
        var dark = coverClock >= out_t;
        // The swap is copied out and the flag set before it runs, so a swap that starts another
        // transition gets a fresh, unswapped cover and still runs only once.
        if (dark && !coverSwapped) { var swap = coverSwap; coverSwapped = true; coverJustSwapped = CoverPolish; swap?.Invoke(); }
        // The cover ends once the hold has passed after the swap. A fade (0.42, 0.5) ends at a
        // clock of 0.92.
        if (coverClock - out_t >= hold) transition = "";
    }

    (double Out, double Hold) CoverTimes => transition switch
    {
        "menu" when coverWipe => WipePace ? (0.0, 0.5) : (0.0, 0.34),
        "menu" => (0.16, 0.22),
        "fade" => (0.42, 0.5),
        "triumph" => (1.5, 1.0),
        _ when RetryBanner && (coverRepeat || coverLabel == "") => (0.55, 0.65), //? opens the door with the run's own state, held for the banner to land
        _ when coverLabel == "" => (0.35, 0.55),
        _ when coverLook == "undead" => (0.95, 1.05),
        _ => (0.75, 0.9),
    };

    /// <summary>
    /// &amp;&amp; binds first: a run tutors when asked for, or on a first pirate encounter that is
    /// not being captured.
    /// </summary>
    bool Tutors(bool tutorial) =>
        tutorial || !progress.TutorialSeen && settings.Encounter == "pirate" && capture == null;

    void RequestRun(bool tutorial)
    {
        // The backup question comes first, and the run is not started this time.
        if (AsksBackupBefore(tutorial))
        {
            AskBackupNow();
            return;
        }
        ChangeScreen(() => BeginRun(tutorial, true),
            () => EnterFight(tutorial),
            archive: () => { FinishName(); return SaveRun(); });
    }

    void EnterFight(bool tutorial)
    {
        string look, label;
        if (Tutors(tutorial)) { look = "cove"; label = "LIGHTHOUSE COVE"; }
        else if (settings.Mode == "practice") { look = "practice"; label = ""; }
        else (look, label) = (settings.Encounter, catalog.Encounters[settings.Encounter].Arena.ToUpperInvariant());
        // Starting from any screen other than the menu counts as a straight retry.
        var (banner, winning) = EntryBanner(look, label, state != "menu", lastEntry);
        lastEntry = look + "/" + label;
        coverLook = look;
        coverRepeat = winning;
        StartTransition("enter", banner, () => BeginRun(tutorial, false));
        UiSound("ui-start");
    }

    //* the banner a start reveals, with whether a retry wins it
    (string Banner, bool Win) EntryBanner(string look, string label, bool straightRetry, string last)
    {
        // A start counts as a retry only when its look and label match the last entry. Coming back
        // through the menus counts only while BannerAfterMenus is off.
        var winning = look + "/" + label == last && (straightRetry || !BannerAfterMenus);
        // With the retry banner off, a retry gets an empty label, which CoverTimes then times as
        // the short unlabelled cover.
        return (winning && !RetryBanner ? "" : label, winning);
    }

    /// <summary>
    /// Both flags must be true. A missing report or flag reads as false.
    /// </summary>
    bool PersonalBest => report?["ranked"]?.GetValue<bool>() == true && report["personal_best"]?.GetValue<bool>() == true;

    void LeaveRun()
    {
        ChangeScreen(BackToMenu, CoverToMenu, archive: SaveRun);
    }

    //* a finished run or one that beat its own record earns the triumph
    void CoverToMenu()
    {
        var record = PersonalBest;
        // The triumph plays only when leaving a result screen. Every other exit fades.
        if (state == "result" && (sim.Complete || record)) StartTransition("triumph", record ? "YOUR BEST RUN YET" : ResultTitle, BackToMenu);
        else StartTransition("fade", "", BackToMenu);
    }

    static float Soft(double t)
    {
        var x = t < 0 ? 0 : t > 1 ? 1 : t;
        // Smootherstep, 6x^5 - 15x^4 + 10x^3, on t clamped to 0..1. Slope and curvature are zero
        // at both ends, and t = 0.5 gives 0.5.
        return (float)(x * x * x * (10 + x * (6 * x - 15)));
    }
}
