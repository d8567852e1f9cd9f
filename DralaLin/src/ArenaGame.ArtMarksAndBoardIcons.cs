/*
 * Draws the arena's small icon layer: the Aura socket with its charge meter, each Aura's vector
 * mark, the shimmering spendable-Aura amount, the leaderboard's headers and rows, the Boss Select
 * roster, the boss achievement button and the Road menu seal. DrawArtMark is shared by the socket,
 * the board's road cells and the Aura tags, and ArtColor supplies the matching ink. Several parts
 * switch on renderer.Anim flags and fall back to plainer drawing when a flag is off.
 * Settings.ReduceMotion and ReducedFlash damp the shake, hue drift and light sweeps. Everything
 * reads uiTime, so these methods are meant to be called every frame while drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Globalization;
using Microsoft.Xna.Framework.Media;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;
using DralaLin.Services.Online;

namespace DralaLin;

public sealed partial class ArenaGame : Game
{
    /// <summary>
    /// Draws a seal holding the current Aura's mark, its name, a ten-cell charge strip and then
    /// either the key hint (when full) or a percentage. Flexible mode lays the strip across the
    /// middle of the row instead of under the name.
    /// </summary>
    void DrawArtSocket(Rectangle r, Color color, bool flexible = false)
    {
        var dress = sim.Arts;
        // Falls back from the simulation's chosen Aura to the one named in settings, then to Hush,
        // so there is always a mark to draw even when the run has no Aura dress.
        var art = dress?.Chosen ?? Art.Named(settings.Art) ?? Art.Hush;
        var mark = ArtColor(art.Id);
        // Decays linearly from 1 to 0 over 0.35 s after a refused use; 0.1 s after, flash = 1 -
        // 0.1/0.35 ≈ 0.71. The clamp holds it at 1 if uiTime is still before artRefusedAt.
        var flash = Math.Clamp(1 - (uiTime - artRefusedAt) / 0.35, 0, 1);
        if (settings.ReduceMotion) flash *= renderer.Anim.ReduceMotion.Shake;
        // The rejection is felt as well as read: a little shake the player can
        // turn down.
        var shake = (int)Math.Round(Math.Sin(uiTime * 70) * 3 * flash);
        // Only the seal takes the shake offset; the name and strip stay still.
        var seal = new Rectangle(r.X + 6 + shake, r.Y + 4, 34, r.Height - 8);
        canvas.Rect(seal, new Color(18, 14, 30));
        // Full needs a live Aura dress as well as the meter flag, so the settings fallback never
        // shows as ready.
        var full = dress is not null && sim.ArtFull;
        canvas.Border(seal, full ? mark : Canvas.WithOpacity(mark, 0.5f), full ? 2 : 1);
        DrawArtMark(canvas, art.Id, new Vector2(seal.Center.X, seal.Center.Y), 12, full ? mark : Canvas.WithOpacity(mark, 0.6f));

        var textX = r.X + 48;
        var textWidth = r.Right - textX - 6;
        Text(canvas.Fit(art.Name.ToUpperInvariant(), textWidth, 14), textX, r.Y + 4, 14, mark, true);
        // Math.Max guards against a zero Full value; with no dress the fraction is simply 0.
        var fraction = dress is null ? 0 : Math.Clamp(sim.ArtMeter / Math.Max(1e-9, dress.Full), 0, 1);
        // The epsilon keeps float error from dropping a cell: 0.3 × 10 may come out as 2.999…,
        // which still floors to 3. A fraction of 0.47 gives 4 lit cells.
        var segments = (int)Math.Floor(fraction * 10 + 1e-9);
        // When full, the lit cells pulse between 0.5 and 1.0 opacity at 1.5 Hz.
        var glow = full ? (float)(0.75 + 0.25 * Math.Sin(uiTime * Math.PI * 2 * 1.5)) : 1f;
        // Integer division: a text width of 200 gives (200 - 90) / 10 = 11 px per cell, and never
        // less than 7.
        var stride = flexible ? Math.Max(7, (textWidth - 90) / 10) : 7;  // ten cells spread across the free width
        var stripTop = flexible ? r.Y + r.Height / 2 - 4 : r.Y + 26;
        for (var i = 0; i < 10; i++)
        {
            var b = new Rectangle(textX + i * stride, stripTop, stride - 1, 8);
            canvas.Rect(b, i < segments ? Canvas.WithOpacity(mark, glow) : Canvas.LineColor);
            // Only the first unlit cell shows the remainder, growing down from the cell's top:
            // 0.47 gives segments 4 and height round(8 × 0.7) = 6. At 100% no index reaches 10, so
            // nothing partial is drawn.
            if (i == segments && !full)
            {
                var partial = b; partial.Height = (int)Math.Round(8 * (fraction * 10 - segments));
                canvas.Rect(partial, Canvas.WithOpacity(mark, 0.5f));
            }
        }
        if (full)
        {
            // The key and the action inside one quiet language, never a lit
            // button saying "press me".
            if (flexible) Text(canvas.Fit(ArtKeyText() + " / USE", textWidth - stride * 10 - 4, 12), textX + stride * 10 + 4, stripTop - 3, 12, color);
            else
            {
                // Keycap returns the right edge it drew to, so USE follows the key 6 px later.
                var end = Keycap(ArtKeyText(), textX + 74, r.Y + 22, color);
                Text("USE", end + 6, r.Y + 23, 12, color);
            }
        }
        else Text($"{fraction * 100:0}%", textX + stride * 10 + 4, stripTop - 3, 12, Canvas.Muted);
    }

    /// One Aura's hand-drawn mark.
    public static void DrawArtMark(Canvas canvas, string id, Vector2 at, float size, Color ink)
    {
        // Unknown ids fall through to the default four-round mark instead of drawing nothing.
        switch (id)
        {
            case "hush":                                // near thought: small dot, two rings
                canvas.Circle(at, size * 0.25f, ink, 0);
                foreach (var ring in new[] { 0.6f, 0.95f })
                {
                    // Angles are radians; each ring is two ±45° arcs facing right and left,
                    // leaving gaps at top and bottom.
                    canvas.Arc(at, size * ring, -Math.PI / 4, Math.PI / 4, ink, 1.5f);
                    canvas.Arc(at, size * ring, 3 * Math.PI / 4, 5 * Math.PI / 4, ink, 1.5f);
                }
                break;
            case "recall":                              // turn back: arc ending in an arrowhead
                // The arc spans 1.6π, leaving an opening; the arrowhead sits at its start angle,
                // -0.15π.
                canvas.Arc(at, size * 0.7f, -Math.PI * 0.15, Math.PI * 1.45, ink, 2);
                // Same radius and start angle as the arc, so both arrowhead strokes leave the
                // arc's open end.
                var head = at + new Vector2((float)Math.Cos(-Math.PI * 0.15), (float)Math.Sin(-Math.PI * 0.15)) * size * 0.7f;
                canvas.Line(head, head + new Vector2(-size * 0.45f, -size * 0.1f), ink, 2);
                canvas.Line(head, head + new Vector2(size * 0.05f, size * 0.45f), ink, 2);
                break;
            case "crescendo":                           // three rising chevrons
                foreach (var row in Enumerable.Range(0, 3))
                {
                    // Row 0 rests at 0.55 × size below the centre and each row rises 0.45 × size;
                    // the half-widths grow 0.45, 0.6, 0.75 × size toward the top.
                    var below = at.Y + size * (0.55f - row * 0.45f);
                    var reach = size * (0.45f + row * 0.15f);
                    var crest = new Vector2(at.X, below - size * 0.35f);
                    canvas.Line(new Vector2(at.X - reach, below), crest, ink, 2);
                    canvas.Line(crest, new Vector2(at.X + reach, below), ink, 2);
                }
                break;
            default:                                    // two filled and two open rounds
                // The two left shapes are filled ellipses; the two right ones are stroked circles
                // of width 1.5.
                canvas.Ellipse(at + new Vector2(-size * 0.35f, -size * 0.35f), size * 0.25f, size * 0.25f, ink);
                canvas.Ellipse(at + new Vector2(-size * 0.35f, size * 0.25f), size * 0.32f, size * 0.42f, ink);
                canvas.Circle(at + new Vector2(size * 0.4f, -size * 0.35f), size * 0.25f, ink, 1.5f);
                canvas.Circle(at + new Vector2(size * 0.4f, size * 0.25f), size * 0.38f, ink, 1.5f);
                break;
        }
    }

    /// A slow hue travels along the string so neighbours always differ.
    /// Position is the glyph's index, clock seconds.
    Color SpendableAuraColor(double position, double clock)
    {
        // Deliberately muted: a narrow swing around a bright middle, never a
        // raw rainbow.
        const double swing = 0.23;
        // Hue moves 0.11 of a cycle per glyph and 0.12 per second, so neighbouring glyphs and
        // successive frames both shift a little.
        var h = position * 0.11 + clock * 0.12;
        // Red, green and blue sit a third of a cycle apart, each between 0.49 and 0.95. At h = 0:
        // red 0.72, green ≈ 0.92, blue ≈ 0.52.
        double c(int k) => 0.72 + swing * Math.Sin((h + k / 3.0) * Math.PI * 2);
        return new Color((float)c(0), (float)c(1), (float)c(2));
    }

    /// A spendable-Aura amount: a four-pointed spark ahead of it, each glyph in
    /// its own hue, and a light sweep passing through unless flashes are reduced.
    void SpendableAuraText(string value, int x, int y, int size = 20, bool center = false)
    {
        var dims = canvas.Measure(value, size);
        var left = center ? x - dims.X / 2 : x;
        var top = center ? y - dims.Y / 2 : y;
        // With flashes reduced the clock freezes at 0, so glyphs keep their separate hues but stop
        // cycling.
        var time = settings.ReducedFlash ? 0 : uiTime;
        // The sweep crosses from 50 px before the text to 50 px past it every 4 s; 100 px of text
        // at t = 2 s puts it at 50. Reduced flash parks it at -100, out of reach of every glyph.
        var sweep = settings.ReducedFlash ? -100f : (float)(time % 4 / 4 * (dims.X + 100) - 50);
        // The spark sits 16 px left of the text, vertically centred on it.
        var around = new Vector2(left - 16, top + dims.Y / 2);
        // Position -1 gives the spark the hue one step before the first glyph.
        var glow = SpendableAuraColor(-1, time);
        // Peaks at 1 when the sweep stands on the spark (sweep = -16) and fades to 0 within 22 px.
        var sweeping = settings.ReducedFlash ? 0f : Math.Max(0f, 1 - Math.Abs(sweep + 16) / 22);
        canvas.Glow(around, 17, Canvas.WithOpacity(glow, 0.2f + sweeping * 0.18f));
        // An eight-point star: four long points (8 px up and down, 7 px sideways) with short 2 px
        // notches between them.
        canvas.FillPolygon(new[] { around + new Vector2(0, -8), around + new Vector2(2, -2), around + new Vector2(7, 0), around + new Vector2(2, 2), around + new Vector2(0, 8), around + new Vector2(-2, 2), around + new Vector2(-7, 0), around + new Vector2(-2, -2) }, Color.Lerp(glow, Color.White, sweeping));
        var step = 0f;
        for (var i = 0; i < value.Length; i++)
        {
            var glyph = value[i].ToString();
            var advance = canvas.Measure(glyph, size).X;
            // A glyph whitens fully when the sweep crosses its centre and not at all once the
            // sweep is 25 px away.
            var gain = settings.ReducedFlash ? 0 : Math.Max(0f, 1 - Math.Abs(step + advance / 2 - sweep) / 25);
            canvas.Text(glyph, new Vector2(left + step, top), size, Color.Lerp(SpendableAuraColor(i, time), Color.White, gain));
            step += advance;
        }
        // Cross rays flare on the spark only while the sweep is passing it.
        if (sweeping > 0)
        {
            canvas.Line(around - new Vector2(10, 0), around + new Vector2(10, 0), Canvas.WithOpacity(Color.White, sweeping));
            canvas.Line(around - new Vector2(0, 11), around + new Vector2(0, 11), Canvas.WithOpacity(Color.White, sweeping));
        }
    }

    bool BoardRowIcons => renderer.Anim.On("board_row_icons");

    /// <summary>
    /// Only the top three places have a medal; any other place returns null.
    /// </summary>
    static string MedalOf(int place) => place switch { 1 => "gold", 2 => "silver", 3 => "bronze", _ => null };

    void DrawRankMedal(int place, Vector2 at)
    {
        var medal = MedalOf(place);
        // The ribbon is drawn only when its image exists, so a missing asset leaves the cell
        // empty.
        if (medal is not null && canvas.Has("medal/ribbon/" + medal))
            canvas.Image("medal/ribbon/" + medal, at, 0.5f);
    }

    /// The result cell: a clear or hitless plate for a win, the phase reached
    /// for a defeat.
    void DrawResultCell(string boss, bool completed, int hits, int? reached, int x, int middle)
    {
        if (completed)
        {
            // Plate images are looked up per boss id; a win with no hits uses the flawless plate.
            var plate = hits == 0 ? $"achievement/flawless_{boss}" : $"achievement/clear_{boss}";
            if (canvas.Has(plate)) canvas.Image(plate, new Vector2(x + 12, middle), 0.375f);
            Text(hits == 0 ? "HITLESS" : "CLEAR", x + 30, middle - 9, 16, hits == 0 ? Canvas.Gold : Canvas.Green, true);
            return;
        }
        // An unknown boss counts as 0 phases, which hides the phase line.
        var total = catalog.Encounters.TryGetValue(boss, out var encounter) ? encounter.Phases.Length : 0;
        // When reached is null, 0 or negative, DEFEATED alone sits centred (middle - 9) instead of
        // rising to make room for a second line.
        var beaten = reached is > 0 && total > 0;
        Text("DEFEATED", x, middle - (beaten ? 17 : 9), 16, Canvas.Red, true);
        // The reached phase is capped at the total: reached 5 on a three-phase boss reads "IN
        // PHASE 3 OF 3".
        if (beaten) Text($"IN PHASE {Math.Min(reached.Value, total)} OF {total}", x, middle + 4, 12, Canvas.Muted, true);
    }

    /// The road that was played, card by card, with the Aura worn riding
    /// before the cards.
    void DrawRoadMarks(string combo, string art, int x, int middle, int room)
    {
        var at = x;
        var limit = x + room;
        // A known Aura goes first and pushes the cards 20 px right; an unknown name draws nothing
        // and keeps the start.
        if (Art.Named(art) is { } dress)
        {
            DrawArtMark(canvas, dress.Id, new Vector2(at + 7, middle), 6.5f, ArtColor(dress.Id));
            at += 20;
        }
        var road = OmenRoad.Parse(combo, int.MaxValue);
        // An empty combo string reads as the standard road; a non-empty one that parses to no
        // stops is labelled as older rules.
        if (road.IsEmpty)
        {
            Text(combo.Length == 0 ? "STANDARD ROAD" : "OLDER RULES", at, middle - 7, 12, Canvas.Muted, true);
            return;
        }
        foreach (var stop in road.Stops)
        {
            // Each mark needs 16 px; once the next would cross the limit an ellipsis is drawn and
            // drawing stops, at stop level or card level.
            if (at + 16 > limit) { Text("…", at, middle - 8, 12, Canvas.Muted, true); return; }
            // A clear stop is a faint dot and takes only 12 px.
            if (stop.IsClear)
            {
                canvas.Circle(new Vector2(at + 3, middle), 1.5f, Canvas.WithOpacity(Canvas.Muted, 0.6f), 0);
                at += 12;
                continue;
            }
            // Cards follow Portent.All order, 17 px each, inked by side, with 6 px between stops.
            foreach (var portent in Portent.All.Where(stop.Has))
            {
                if (at + 16 > limit) { Text("…", at, middle - 8, 12, Canvas.Muted, true); return; }
                DrawCardMark(canvas, FaceOf(portent, Tunables.Current.Road), new Vector2(at + 7, middle), 6.5f,
                    portent.Side == PortentSide.Mercy ? MercyInk : OmenInk);
                at += 17;
            }
            at += 6;
        }
    }

    /// An Aura's mark with its name after it, both in the Aura's own colour.
    /// Unknown Auras draw nothing.
    void DrawArtTag(string art, int x, int middle, int room)
    {
        // The name gets room - 20 because the mark and its gap take the first 20 px.
        if (Art.Named(art) is not { } dress) return;
        var ink = ArtColor(dress.Id);
        DrawArtMark(canvas, dress.Id, new Vector2(x + 7, middle), 6.5f, ink);
        Text(canvas.Fit(dress.Name.ToUpperInvariant(), room - 20, 12), x + 20, middle - 7, 12, ink, true);
    }

    /// The local day a board entry was set, with the year only when it is not
    /// this one; empty when the stamp does not parse.
    static string BoardDay(string at)
    {
        // Stamps without an offset are read as UTC before conversion to local time.
        if (!DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var stamp)) return "";
        var local = stamp.ToLocalTime();
        // Day number and abbreviated month name, uppercased; the year is added only when it
        // differs from the current local year.
        return local.ToString(local.Year == DateTime.Now.Year ? "d MMM" : "d MMM yyyy", CultureInfo.InvariantCulture).ToUpperInvariant();
    }

    /// <summary>
    /// Header x positions line up with the columns drawn by DrawOnlineRowIcons.
    /// </summary>
    void DrawOnlineHeadersIcons()
    {
        Text("RANK", 138, 286, 12, NoteInk, true);
        Text("CHALLENGER", 224, 286, 12, NoteInk, true);
        Text(boardMode == RunMode.Road ? "ROAD SCORE" : "SCORE", 578, 286, 12, NoteInk, true);
        Text("RESULT", 746, 286, 12, NoteInk, true);
        Text("HITS", 900, 286, 12, NoteInk, true);
        Text("DODGES", 962, 286, 12, NoteInk, true);
        Text("TIME", 1050, 286, 12, NoteInk, true);
    }

    /// <summary>
    /// Draws one 42 px leaderboard row; own marks the player's entry with a green tint, border and
    /// YOU tag.
    /// </summary>
    void DrawOnlineRowIcons(OnlineRow row, int y, bool own)
    {
        var rect = new Rectangle(124, y, 1032, 42);
        var mark = y + 21;
        canvas.Rect(rect, own ? new Color(26, 38, 40) : Canvas.Bg);
        canvas.Border(rect, own ? Canvas.Green : Canvas.LineColor);
        // Two-digit rank, in gold for first place.
        Text(canvas.Fit($"{row.Rank:00}", 44, 18), 142, y + 10, 18, row.Rank == 1 ? Canvas.Gold : NoteInk, true);
        DrawRankMedal(row.Rank, new Vector2(196, mark));
        // The name column ends where DrawNameTag's returned width ends, plus 10 px, and later tags
        // start there.
        var column = 224 + DrawNameTag(row.Name, 224, y + 10, 18, row.Nameplate, 280) + 10;
        if (own) { Text("YOU", column, y + 14, 12, Canvas.Green, true); column += (int)canvas.Measure("YOU", 12).X + 10; }
        // An earned title is shown only when it is found in the shop catalog and more than 24 px
        // remain before 548, ahead of the score column at 578.
        if (ShopCatalog.Find(row.Title) is { } earnedTitle && 548 - column > 24)
            Text(canvas.Fit(earnedTitle.Name.ToUpperInvariant(), 548 - column, 12), column, y + 14, 12, AchievementInk, true);
        // && binds tighter than ||: Road mode always, or Arts mode with a known Aura. Those rows
        // lift the score to y + 2 to make room for the marks drawn at y + 32.
        var blindGambit = boardMode == RunMode.Road || boardMode == RunMode.Arts && Art.Named(row.Art) is not null;
        AuraText(canvas.Fit($"{row.Score:N0}", 150, 20), 578, y + (blindGambit ? 2 : 9), 20, false);
        if (boardMode == RunMode.Road) DrawRoadMarks(row.Combo, row.Art, 566, y + 32, 170);
        else if (boardMode == RunMode.Arts) DrawArtTag(row.Art, 566, y + 32, 170);
        DrawResultCell(boardBoss, row.Completed, row.Hits, row.Reached, 746, mark);
        Text($"{row.Hits:N0}", 900, y + 12, 16, NoteInk);
        // Rows without a dodge count show a dash.
        Text(row.Dodges is { } got ? $"{got:N0}" : "—", 962, y + 12, 16, NoteInk);
        var day = BoardDay(row.At);
        // When a date exists, the time moves up 8 px and the date goes beneath it.
        Text($"{row.Seconds:N1}s", 1050, y + (day == "" ? 12 : 4), 16, NoteInk);
        if (day != "") Text(day, 1050, y + 24, 12, Canvas.Muted, true);
    }

    bool BossRosterOn => renderer.Anim.On("boss_roster");

    /// The Boss Select roster's tiles in one centred row.
    static Rectangle RosterTile(int i, int count)
    {
        // Centres count tiles and the gaps between them on RosterMiddle; tile i steps one tile
        // width plus one gap from that left edge.
        var left = RosterMiddle - (count * RosterTileWidth + (count - 1) * RosterGap) / 2;
        return new Rectangle(left + i * (RosterTileWidth + RosterGap), RosterTop, RosterTileWidth, RosterTileHeight);
    }

    /// Every boss in catalog order; the selected tile lifts a few pixels with
    /// a glow under it.
    void DrawBossRoster(HashSet<string> clears)
    {
        // Tiles follow the order of the encounter dictionary's keys.
        var ids = catalog.Encounters.Keys.ToArray();
        // Under reduced flash the selected tile is lifted at once; otherwise Soft is applied to
        // the elapsed fraction of 0.3 s since the menu appeared.
        var settle = settings.ReducedFlash ? 1f : Soft((uiTime - menuArrived) / 0.3);
        for (var i = 0; i < ids.Length; i++)
        {
            var id = ids[i];
            var selected = id == settings.Encounter;
            var unlocked = BossUnlocked(id);
            var box = RosterTile(i, ids.Length);
            // The selected tile rises by up to 5 px as settle reaches 1.
            if (selected) box.Y -= (int)MathF.Round(5 * settle);
            // Only unlocked, unselected tiles ask for hover and focus; the others never show as
            // hovered or focused.
            var (tileHovered, tileFocused) = unlocked && !selected ? ControlState(box) : (false, false);
            canvas.Rect(box, Canvas.WithOpacity(tileHovered || tileFocused ? HoverFill : Canvas.Panel, 0.94f));
            if (selected) canvas.Glow(new Vector2(box.Center.X, box.Center.Y), 58, Canvas.WithOpacity(MenuAccent, 0.18f * settle));
            canvas.Border(box, selected ? MenuAccent : tileHovered ? Color.Lerp(Canvas.LineColor, Canvas.TextColor, 0.55f) : Canvas.LineColor, selected ? 2 : 1);
            if (tileFocused) FocusFrame(box, Canvas.Gold);
            PressFlash(box);
            // Portrait opacity: 0.16 when locked, 1 when selected, hovered or focused, and 0.72
            // otherwise.
            DrawBossPortrait(id, new Vector2(box.Center.X, box.Center.Y), 58, !unlocked ? 0.16f : selected || tileHovered || tileFocused ? 1f : 0.72f);
            if (clears.Contains(id)) RosterTick(new Vector2(box.Right - 15, box.Y + 10));
            if (!unlocked) RosterLock(new Vector2(box.Center.X, box.Center.Y - 4));
            var pick = id;
            // Locked and already selected tiles take no clicks; the handler captures this tile's
            // id through pick.
            if (unlocked && !selected) Clickable(box, () => GoToBoss(pick));
        }
    }

    void GoToBoss(string boss)
    {
        // Moves by index within the unlocked list only: with [a, b, c] unlocked and a current,
        // clicking c gives CycleBoss(2).
        var unlocked = catalog.Encounters.Keys.Where(BossUnlocked).ToArray();
        var delta = Array.IndexOf(unlocked, boss) - Array.IndexOf(unlocked, settings.Encounter);
        // A boss missing from the unlocked list, or the current one, gives no move.
        if (delta != 0 && Array.IndexOf(unlocked, boss) >= 0) CycleBoss(delta);
    }

    /// A cleared boss gets a green check mark; a locked one a lock glyph.
    void RosterTick(Vector2 at)
    {
        // Two strokes form the check, a short one down-right and a longer one up-right.
        canvas.Line(at + new Vector2(-6, 0), at + new Vector2(-2, 4), Canvas.Green, 2);
        canvas.Line(at + new Vector2(-2, 4), at + new Vector2(6, -5), Canvas.Green, 2);
    }

    void RosterLock(Vector2 at)
    {
        // A 14 × 11 body hangs from the anchor; two 6 px posts and a top bar form the shackle
        // above it.
        canvas.Rect(new Rectangle((int)at.X - 7, (int)at.Y, 14, 11), Canvas.Muted);
        canvas.Line(at + new Vector2(-4, 0), at + new Vector2(-4, -6), Canvas.Muted, 2);
        canvas.Line(at + new Vector2(4, 0), at + new Vector2(4, -6), Canvas.Muted, 2);
        canvas.Line(at + new Vector2(-5, -6), at + new Vector2(5, -6), Canvas.Muted, 2);
    }

    /// A centred text button with a drawn mark at its left.
    void MarkedButton(string label, Rectangle box, System.Action action, System.Action<Vector2> mark, Color ink, bool active = false)
    {
        // Width - 54 leaves room for the mark slot and padding around the caption.
        var caption = canvas.Fit(label, box.Width - 54, 12);
        // An empty label makes Button draw only the plate and its hit area; the mark and caption
        // go over it.
        Button("", box, action, active, false, true, 12, ink);   // bare plate + seam
        // Caption and its 34 px mark slot are centred as one group: a 100 px caption on a box
        // centred at 244 starts at 177, the mark at 189 and the text at 211.
        var lead = canvas.Measure(caption, 12).X + 34;
        var left = box.Center.X - lead / 2f;
        mark(new Vector2(left + 12, box.Center.Y));
        Text(caption, (int)(left + 34), box.Center.Y - 7, 12, active ? Canvas.Green : Canvas.TextColor, true);
    }

    /// Gold when every achievement is earned, silver past half, bronze below
    /// that; no mark when none is earned or there is none to earn.
    static string BossMedal(int earned, int total) => total <= 0 || earned <= 0 ? "" : earned >= total ? "gold" : earned * 2 > total ? "silver" : "bronze";

    /// The door from a boss to its achievements. With progress medals on, the
    /// earned medal leads the caption and the count shows on hover or focus.
    void BossAchievementButton(string boss, int earned, int total)
    {
        var box = new Rectangle(126, 562, 236, 34);
        bool active;
        // With progress medals off, the plain button always shows the count and lights up only
        // when every achievement is earned.
        if (!renderer.Anim.On("boss_progress_medals"))
        {
            Button($"ACHIEVEMENTS  {earned} / {total}", box, () => OpenAchievements("Bosses", boss), earned == total, false, true, 12, AchievementInk);
            return;
        }
        // Hover and focus decide whether the caption shows the count.
        var (hovered, focused) = ControlState(box);
        active = hovered || focused;
        // 3/3 gives gold, 2/3 silver (4 > 3), 1/2 bronze (2 is not over 2), and 0 earned gives no
        // mark.
        var medal = BossMedal(earned, total);
        var caption = active ? $"ACHIEVEMENTS  {earned}/{total}" : "ACHIEVEMENTS";
        // Without a medal the button has no mark slot, so the caption uses the full width.
        if (medal.Length == 0)
            Button(caption, box, () => OpenAchievements("Bosses", boss), false, false, true, 12, AchievementInk);
        else MarkedButton(caption, box, () => OpenAchievements("Bosses", boss), at => canvas.Image("medal/" + medalDirection + "/" + medal, at, 0.5f), AchievementInk);
    }

    /// The Road menu's omen seal, drawn only while its icon is on.
    void RoadMenuMark(Vector2 at, float radius = 11)
    {
        // The seal appears only while the road_menu_icon animation flag is on.
        if (renderer.Anim.On("road_menu_icon")) DralaLin.Presentation.OmenSeal.Draw(canvas, at, radius, 1);
    }

    void DrawRoadMenu()
    {
        // pageGuideHeld is true only while DrawRoadBoard runs; it is cleared before this method
        // draws the page guide last, over the board and the seal.
        pageGuideHeld = true;
        DrawRoadBoard();
        pageGuideHeld = false;
        RoadMenuMark(new Vector2(284, 158), 10);
        DrawPageGuide();
    }
}
