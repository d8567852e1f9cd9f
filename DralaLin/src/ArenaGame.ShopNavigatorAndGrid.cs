/*
 * Draws the shop's two panels: a navigator of tabs and group rows, and a grid of item tiles with a
 * detail area beneath it. Hit areas are registered into buttons in the same pass that draws them,
 * so layout and clicks always agree. The grid reads the current tab, group, filter and browse
 * position, and on slot pages puts a take-off tile first when ShopHasNone holds. Tile banners come
 * from TileBadge, with prices shortened by ShortAura. The space under the grid shows either
 * DrawSetView on the sets tab, or a note about the set the browsed piece belongs to.
 */
using DralaLin.Core;
using DralaLin.Presentation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace DralaLin;

public sealed partial class ArenaGame : Game
{
    private void DrawShopNavigator()
    {
        var c = canvas!;
        var r = ShopNav;
        c.Rect(r, new Color(20, 16, 34));
        c.Border(r, ShopLine);
        // Tabs share the panel width less 26 pixels, each followed by a 3-pixel gap; a 326-wide
        // panel with 4 tabs gives 75-pixel tabs.
        int tabW = (r.Width - 26) / ShopTabs.Length, tabX = r.X + RosterGap;
        foreach (var (id, label) in ShopTabs)
        {
            var tab = id;
            Button(label, new Rectangle(tabX, r.Y + RosterGap, tabW, 28),
                () => SelectShopTab(tab), shopTab == tab, false, true, CapSize, ShopInk);
            tabX += tabW + 3;
        }
        var groups = ShopGroups(shopTab);
        // Group rows are at most 36 high and otherwise split the height below the 48-pixel tab
        // strip; with 300 height and 10 groups each row is 24. Math.Max keeps the division defined
        // when there are no groups.
        int rowH = Math.Min(36, (r.Height - 60) / Math.Max(1, groups.Count)), gy = r.Y + 48;
        foreach (var (key, label) in groups)
        {
            var g = key;
            var row = new Rectangle(r.X + RosterGap, gy, r.Width - 20, rowH - 4);
            gy += rowH;
            var (hot, held) = ControlState(row);
            // The selected group's shading takes priority over hover or press.
            c.Rect(row, g == shopGroup ? new Color(44, 36, 76) : hot || held ? new Color(32, 26, 56) : new Color(24, 20, 40));
            c.Border(row, g == shopGroup ? ShopInk : ShopLine, g == shopGroup ? 2 : 1);
            if (held) FocusFrame(row, ShopInk);
            // Only the sets tab looks a group up as a set, which adds a 4-pixel accent stripe at
            // the row's left edge.
            var set = shopTab == "sets" ? ShopCatalog.FindSet(g) : null;
            if (set is not null) c.Rect(new Rectangle(row.X, row.Y, 4, row.Height), ArenaRenderer.HexColor(set.Accent));
            // The label is centred vertically by its measured height, and the note on the right
            // reuses the same cy.
            int cy = row.Center.Y - (int)(c.Measure(label, CapSize, true).Y / 2f);
            string lab = c.Fit(label.ToUpperInvariant(), 180, CapSize);
            Text(lab, row.X + CapSize, cy, CapSize, g == shopGroup ? Canvas.TextColor : ShopInk, true);
            string note;
            Color noteInk = NoteInk;
            // Slot rows name what is worn there; other rows count owned pieces, turning green only
            // when all are owned and the group is not empty, so 0 / 0 stays plain.
            if (shopTab == "slots")
            {
                string worn = WornIn(g);
                note = worn == "" ? "empty" : ShopCatalog.Find(worn).Name;
                if (worn != "") noteInk = EquippedInk;
            }
            else
            {
                var items = GroupItems(shopTab, g);
                int owned = items.Count(i => Owns(i.Id));
                note = $"{owned} / {items.Count}";
                if (owned == items.Count && items.Count > 0) noteInk = EquippedInk;
            }
            note = c.Fit(note, r.Width - 230, CapSize);
            Text(note, row.Right - RosterGap - (int)c.Measure(note, CapSize).X, cy, CapSize, noteInk);
            // The whole row is clickable and selects that group.
            buttons.Add((row, () => SelectShopGroup(g), "ui-click"));
        }
        if (shopTab == "featured")
        {
            // The featured text starts just under the first group row.
            var at = new Vector2(r.X + 14, r.Y + 48 + rowH + 8);
            c.Wrap("A few pieces picked for the season. The list changes from month to month; prices never do.",
                at, r.Width - 28, CapSize, NoteInk);
            Text("MORE TO SEE", r.X + 14, (int)at.Y + 48, CapSize, ShopInk, true);
            c.Wrap("BROWSE has every piece by slot, with a filter for what's for sale and what's earned. SETS has whole looks and their bundles, which cost less than their pieces.",
                at + new Vector2(0, 66), r.Width - 28, CapSize, NoteInk);
            Button("BROWSE  >", new Rectangle(r.X + 14, (int)at.Y + 140, ModeTabWidth, 28),
                () => SelectShopTab("slots"), false, false, true, CapSize, ShopInk);
            Button("SETS  >", new Rectangle(r.X + 172, (int)at.Y + 140, ModeTabWidth, 28),
                () => SelectShopTab("sets"), false, false, true, CapSize, ShopInk);
        }
    }

    private void DrawShopGrid()
    {
        var c = canvas!;
        var r = ShopGrid;
        c.Rect(r, new Color(20, 16, 34));
        c.Border(r, ShopLine);
        var items = ShopItems;
        // Title is the name of the selected group in the current tab, or empty when that name is
        // null.
        string title = ShopGroups(shopTab).FirstOrDefault(g => g.Id == shopGroup).Name ?? "";
        Text(c.Fit(title.ToUpperInvariant(), 220, 14), r.X + 14, r.Y + CapSize, 14, ShopInk, true);
        string line = $"{items.Count(i => Owns(i.Id))} OF {items.Count} OWNED";
        Text(line, r.Right - 14 - (int)c.Measure(line, CapSize, true).X, r.Y + 14, CapSize, NoteInk, true);
        int yy = r.Y + 44;
        if (shopTab == "slots")
        {
            // Only slot pages get filter buttons, which push the grid down by 24.
            int fw = (r.Width - 36) / ShopFilters.Length, ffx = r.X + CapSize;
            foreach (var (fid, flabel) in ShopFilters)
            {
                var filter = fid;
                Button(flabel, new Rectangle(ffx, yy - 6, fw, CapHeight),
                    () => SelectShopFilter(filter), shopFilter == filter, false, true, CapSize, ShopInk);
                ffx += fw + 4;
            }
            yy += 24;
        }
        int extra = ShopHasNone ? 1 : 0;            // TAKE OFF is the first tile of the slot page

        // per counts tiles including the take-off tile; above 20 the grid uses 6 columns. With 18
        // items plus take-off, per is 19, so 5 columns, and each tile is its cell less 8 pixels of
        // gap.
        int per = items.Count + extra;
        int cols = per > 20 ? 6 : 5;
        int cell = (r.Width - 24) / cols, tile = cell - 8;
        int at = ShopPosition;
        string worn = WornIn(BrowsedSlot);

        if (per == 0)
            c.Wrap(shopFilter switch
                {
                    "sale" => "Nothing left to buy here: you own every piece for sale in this slot.",
                    "earn" => "No piece in this slot is earned by a challenge.",
                    "owned" => "You don't own a piece for this slot yet.",
                    _ => "Nothing here.",
                },
                new Vector2(r.X + 14, yy + 8), r.Width - 28, CapSize, NoteInk);
        // Price grouping applies only on slot pages while the "shop_price_order" animation is on;
        // grouped rows are packed tighter, at tile + 3.
        bool byPrice = shopTab == "slots" && renderer!.Anim.On("shop_price_order");
        int rowH = byPrice ? tile + 3 : cell;
        int group = -1, groupFill = 0, ry = yy;
        for (int i = 0; i < per; i++)
        {
            // which is the index into items, -1 for the take-off tile, so a browse position of -1
            // steps onto that tile.
            int which = i - extra;
            var it = which >= 0 ? items[which] : null;
            bool stepped = at == which;
            // A heading is drawn each time a tile's price kind differs from the previous tile's.
            // Before it, ry moves past the previous group's rows by ceiling division: 7 tiles in 5
            // columns take 2 rows. Groups after the first get 4 extra pixels.
            int kind = it is null ? 1 : ShopPriceGroup(it);
            if (byPrice && kind != group)
            {
                ry += (groupFill + cols - 1) / cols * rowH;
                if (group >= 0) ry += 4;
                Text(ShopPriceHeading(kind), r.X + 14, ry, CapSize, NoteInk, true);
                ry += CapHeight;
                groupFill = 0;
                group = kind;
            }
            // Grouped tiles are placed by their position within their group; otherwise by their
            // overall index.
            int k = byPrice ? groupFill : i;
            var cutout = new Rectangle(r.X + CapSize + (k % cols) * cell + 4, ry + k / cols * rowH, tile, tile);
            groupFill++;
            bool owns = it is null || Owns(it.Id);
            // The take-off tile counts as worn when the browsed slot has nothing worn.
            bool isWorn = it is not null ? WornIn(it.Slot) == it.Id : worn == "";
            var (hot, held) = ControlState(cutout);
            // The stepped-on tile is drawn 3 pixels higher, but its hit area stays at cutout.
            var cell2 = stepped ? new Rectangle(cutout.X, cutout.Y - 3, cutout.Width, cutout.Height) : cutout;
            c.Rect(cell2, stepped ? new Color(62, 50, 104)
                : hot || held ? new Color(40, 32, 66) : new Color(26, 21, 44));
            c.Border(cell2, isWorn ? EquippedInk : stepped ? Canvas.TextColor
                : hot ? Color.Lerp(ShopLine, ShopInk, 0.6f) : ShopLine, (stepped || isWorn) ? 2 : 1);
            if (held) FocusFrame(cell2, ShopInk);
            // The icon area leaves out the 14-pixel banner strip; unowned item icons are drawn at
            // 0.6.
            var icon = new Rectangle(cell2.X, cell2.Y, cell2.Width, cell2.Height - 14);
            if (it is null)
                c.Line(new Vector2(icon.X + 14, icon.Bottom - 8), new Vector2(icon.Right - 14, icon.Y + 10), Canvas.Muted, 2);
            else if (Sealed(it))
                Text("?", icon.Center.X, icon.Center.Y, 24, NoteInk, true, true);
            else if (it.Slot is "title" or "nameplate")
                DrawFlairIcon(it, icon, false);
            else
                renderer!.DrawItemIcon(it.Id, new Vector2(icon.Center.X, icon.Center.Y + 2),
                    owns ? 1f : 0.6f, uiTime, uiMatrix);
            var (label, ink) = TileBadge(it, isWorn, owns);
            var banner = new Rectangle(cell2.X + 1, cell2.Bottom - 14, cell2.Width - 2, 13);
            c.Rect(banner, Canvas.WithOpacity(Color.Lerp(ink, Color.Black, 0.78f), 0.95f));
            string fit = c.Fit(label, banner.Width - 4, CapSize);
            // With MenuFixes, a label that Fit shortened but whose full measured width still fits
            // the banner is drawn whole, with the flag passed as false to match how it was
            // measured.
            bool wraps = MenuFixes && fit != label && c.Measure(label, CapSize).X <= banner.Width;
            Text(wraps ? label : fit, banner.Center.X, banner.Center.Y, CapSize, ink,
                !wraps, true);
            // Key and index are copied so the handler writes the position for the page that drew
            // it. A click also clears the hold state and note, and records the browse time.
            string key = GroupKey;
            int index = which;
            buttons.Add((cutout, () => { shopIndex[key] = index; shopHold = 0; shopHolding = false; shopNote = ""; shopBrowsedAt = uiTime; }, "ui-click"));
        }
        Button("<", new Rectangle(r.Right - RosterTileWidth, r.Bottom - 36, 32, 28), () => ShopBrowse(-1), false, false, true, CapSize);
        Button(">", new Rectangle(r.Right - 46, r.Bottom - 36, 32, 28), () => ShopBrowse(+1), false, false, true, CapSize);
        // The grid's bottom edge: in grouped layout, the last group's rows after ry; otherwise
        // ceiling(per / cols) rows of cell height, so 19 tiles in 5 columns take 4 rows.
        int yyy = byPrice
            ? ry + (groupFill + cols - 1) / cols * rowH
            : yy + (per + cols - 1) / cols * cell;
        var detailArea = new Rectangle(r.X + CapSize, yyy + 6, r.Width - 24, 0);
        // The detail area ends 44 pixels above the panel bottom, clear of the arrow buttons; it
        // can be small or negative when the grid fills the panel.
        detailArea.Height = r.Bottom - 44 - detailArea.Y;
        if (shopTab == "sets" && ShopCatalog.FindSet(shopGroup) is { } set)
            DrawSetView(set, detailArea);
        else if (Browsed is { Set.Length: > 0 } browsed && ShopCatalog.FindSet(browsed.Set) is { Kind: not "loose" } inSet
            && detailArea.Height >= 50)
        {
            var parts = ShopCatalog.InSet(inSet.Id).Where(ShopShows).ToList();
            Text(c.Fit($"Part of the {inSet.Name} set: {parts.Count(p => Owns(p.Id))} of {parts.Count} owned.",
                detailArea.Width, CapSize), detailArea.X, detailArea.Y + 4, CapSize, NoteInk);
            string setId = inSet.Id, piece = browsed.Id;
            Button("VIEW THE SET", new Rectangle(detailArea.X, detailArea.Y + 24, ModeTabWidth, 26),
                () => { shopTab = "sets"; shopGroup = setId;
                        // GroupKey is read after shopTab and shopGroup change, so the position is
                        // stored for the set's page; a piece not found gives -1, clamped to the
                        // first tile.
                        shopIndex[GroupKey] = Math.Max(0, ShopItems.ToList().FindIndex(x => x.Id == piece));
                        UiSound("ui-click"); }, false, false, true, CapSize, ShopInk);
        }
    }

    /// What a tile says on its banner strip, and the ink it says it in. The catalog names the
    /// purpose ("patreon") and what it's worth ("aura", "glimmer"); what showing that means is
    /// decided here, where the price's name is known.
    private (string Text, Color Ink) TileBadge(ShopItem? it, bool worn, bool owned)
    {
        // The take-off tile reads EMPTY while nothing is worn. Checks run in order, so hidden
        // beats worn, worn beats free, free beats owned, and only unowned pieces show a price.
        if (it is null) return (worn ? "EMPTY" : "TAKE OFF", worn ? EquippedInk : NoteInk);
        if (Sealed(it)) return ("HIDDEN", NoteInk);
        if (worn) return ("WORN", EquippedInk);
        if (it.Default) return ("FREE", Color.Lerp(EquippedInk, NoteInk, 0.35f));
        if (owned) return ("OWNED", Color.Lerp(EquippedInk, NoteInk, 0.35f));
        return ShopCatalog.PricingOf(it.Id) switch
        {
            "achievement" => ("EARN", AchievementInk),
            "trophy" => ("TROPHY", Canvas.Gold),
            "patreon" => (SupporterWords.Badge(SteamWords), PatreonInk),
            "glimmer" => GlimmerStore ? ($"{ShopCatalog.GlimmerCost(it.Id, Tunables.Current):N0} G", GlimmerInk) : ("SOON", NoteInk),
            _ => (ShortAura(ShopCatalog.Cost(it.Id, Tunables.Current)), Canvas.Gold),
        };
    }

    /// <summary>
    /// 999 gives "999", 1500 gives "1.5K", 2340000 gives "2.34M"; 999999 gives "1000K", because
    /// 999.999 rounds to 1000 under "0.#".
    /// </summary>
    private static string ShortAura(long n) =>
        n < 1_000_000 ? (n < 1000 ? $"{n}" : $"{n / 1000.0:0.#}K") : $"{n / 1_000_000.0:0.##}M";

    // Five points, inner radius 0.45 of the outer.
    private void Star(Vector2 c, float r, Color ink)
    {
        // Ten vertices alternate outer and inner radius, 36 degrees apart, the first at -π/2,
        // which points up with screen y downward.
        var pts = new Vector2[10];
        for (int i = 0; i < pts.Length; i++)
        {
            float d = i % 2 == 0 ? r : r * 0.45f;
            double a = i * Math.PI / 5 - Math.PI / 2;
            pts[i] = c + d * new Vector2((float)Math.Cos(a), (float)Math.Sin(a));
        }
        canvas!.FillPolygon(pts, ink);
    }

    private void DrawSetView(ShopSet set, Rectangle r)
    {
        var c = canvas!;
        var parts = ShopCatalog.InSet(set.Id).Where(ShopShows).ToList();
        int owned = parts.Count(p => Owns(p.Id));
        int y = r.Y;
        c.Wrap(set.Text, new Vector2(r.X, y), r.Width, CapSize, NoteInk);
        y += 34;
        // Only outfit and collection sets get a status line.
        string status = set.Kind switch
        {
            "outfit" => owned == parts.Count ? "Complete: worn whole, its flourish plays on each peak link."
                : $"{owned} of {parts.Count} owned. Worn whole, it adds a flourish.",
            "collection" => $"{owned} of {parts.Count} collected.",
            _ => "",
        };
        if (status != "")
        {
            Text(c.Fit(status, r.Width, CapSize), r.X, y, CapSize,
                owned == parts.Count ? EquippedInk : ShopInk);
            y += 24;
        }
        foreach (var bundle in ShopCatalog.Bundles.Where(b => b.Set == set.Id))
        {
            // Bundles stop being listed once the next one would pass the area's bottom.
            if (y + RosterTileHeight > r.Bottom) break;
            bool allOwned = bundle.Pieces.All(Owns);
            // Sums the glimmer cost of each unowned piece, clamping negatives to 0. Unowned pieces
            // at 300 and 500 with a 600 glimmer bundle show SAVE 200 G.
            long aura = bundle.Pieces.Where(p => !Owns(p)).Sum(
                p => Math.Max(0L, ShopCatalog.GlimmerCost(p, Tunables.Current)));
            string name = $"{bundle.Name.ToUpperInvariant()}  ({bundle.Pieces.Count} pieces)";
            Text(c.Fit(name, r.Width - 100, CapSize), r.X, y, CapSize, ShopInk, true);
            if (allOwned)
            {
                Text("OWNED", r.Right - (int)c.Measure("OWNED", CapSize, true).X, y, CapSize, EquippedInk, true);
                y += 26;
            }
            else
            {
                long priceAura = BundlePriceIn(bundle, "aura"), priceGlimmer = BundlePriceIn(bundle, "glimmer");
                if (GlimmerStore && priceGlimmer > 0 && aura > priceGlimmer)
                {
                    string save = $"SAVE {aura - priceGlimmer:N0} G";
                    Text(save, r.Right - (int)c.Measure(save, CapSize, true).X, y, CapSize, GlimmerInk, true);
                }
                y += 20;
                var pr = new Rectangle(r.X, y, r.Width, 30);
                // While a purchase of this bundle is running, its bar shows BUYING instead of
                // seals.
                if (shopBuying && shopHoldTarget == $"bundle:{bundle.Id}")
                {
                    c.Rect(pr, new Color(40, 30, 70)); c.Border(pr, AuraLow, 2);
                    Text("BUYING…", pr.Center.X, pr.Center.Y, 14, AuraHigh, true, true);
                }
                else if (priceAura > 0 && priceGlimmer > 0 && GlimmerBuyable)
                {
                    // With both prices set and glimmer buyable, two seals split the bar, with an
                    // 8-pixel gap between them.
                    int half = (pr.Width - 8) / 2;
                    HoldSealFor($"bundle:{bundle.Id}", "aura", priceAura,
                        CannotPay(bundle.Name, priceAura, "aura"), new Rectangle(pr.X, pr.Y, half, pr.Height));
                    HoldSealFor($"bundle:{bundle.Id}", "glimmer", priceGlimmer,
                        CannotPay(bundle.Name, priceGlimmer, "glimmer"), new Rectangle(pr.Right - half, pr.Y, half, pr.Height));
                }
                else if (priceAura > 0)
                    HoldSealFor($"bundle:{bundle.Id}", "aura", priceAura, CannotPay(bundle.Name, priceAura, "aura"), pr);
                else if (!GlimmerStore)
                {
                    c.Rect(pr, Canvas.Bg); c.Border(pr, Canvas.LineColor);
                    Text("NOT FOR SALE YET", pr.Center.X, pr.Center.Y, CapSize, Canvas.Muted, true, true);
                }
                else
                    HoldSealFor($"bundle:{bundle.Id}", "glimmer", priceGlimmer, CannotPay(bundle.Name, priceGlimmer, "glimmer"), pr);
                // The 30-pixel bar plus 8 pixels of spacing.
                y += 38;
            }
        }
    }
}
