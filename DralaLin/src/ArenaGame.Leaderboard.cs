/*
 * Draws the controls modal, where each action's key binding can be captured or reset, and the
 * local leaderboard screen, and holds the handlers that move the board between bosses, modes,
 * views, rulesets and pages. Each handler changes the shared board fields (boardBoss, boardMode,
 * boardRuleset, listPage, expandedRun, keyboardFocus), then usually calls RefreshBoard.
 * DrawLeaderboard reads boardRows every frame, three rows per page, and registers each row as a
 * clickable area in buttons. Expanding a row adds DrawBoardDetails below it, which finds the row's
 * report in archiveRows by its run_id and lists per-phase stats. A cached backdrop simulation and
 * the pad-related menu properties close the file.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Text.Json.Nodes;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;

namespace DralaLin;

/// <summary>MonoGame shell around the deterministic simulation.</summary>
public sealed partial class ArenaGame : Game
{
    /// <summary>
    /// Lays out a row of key caps, each followed by its word, starting at x when fromLeft and
    /// otherwise centred on x using the width estimated in total; items whose cap name comes out
    /// empty are dropped before anything is measured.
    /// </summary>
    private void KeyRow(int x, int y, bool fromLeft, int size, params Cap[] items)
    {
        // With PadHints on, an item's Pad label replaces the keyboard cap name, but only when the
        // item has one.
        var parts = items.Select(item => (name: PadHints && item.Pad != null ? item.Pad : CapName(item.Key), word: item.Word))
            .Where(item => item.name != "").ToArray();
        // Math.Max keeps the between-item spacing at zero for an empty or single-item row rather
        // than negative.
        float total = parts.Sum(item => CapWidth(item.name) + 6 + canvas.Measure(item.word, size).X) + CapHeight * Math.Max(0, parts.Length - 1);
        float cursor = fromLeft ? x : x - total / 2;
        foreach (var (name, word) in parts)
        {
            KeyCap(name, (int)cursor, y, Canvas.TextColor);
            cursor += CapWidth(name) + 6;
            // The word is raised by half its measured height, so it sits vertically centred on y
            // beside the cap.
            canvas.Text(word, new Vector2((int)cursor, y - (int)(canvas.Measure(word, size).Y / 2)), size, NoteInk);
            cursor += canvas.Measure(word, size).X + 22;
        }
    }

    private void DrawKeyModal()
    {
        canvas.Rect(ControlsCard, MenuFixes ? Canvas.WithOpacity(Canvas.Panel, 0.98f) : Canvas.WithOpacity(Canvas.Bg, 0.82f));
        canvas.Border(ControlsCard, Canvas.LineColor);
        buttonsInteractive = true;
        Text("CONTROLS", 355, 130, 24, Canvas.Gold, true);
        // Pad labels are shown only when the build supports controllers and the player has turned
        // the controller setting on.
        bool pad = ControllerSupport && settings.Controller;
        if (ControllerSupport)
            Switch("CONTROLLER", settings.Controller, ControllerSwitch, ThenSave(() => settings.Controller = !settings.Controller));
        Text(!ControllerSupport ? "Choose an action, then press a key."
           : pad ? "Choose an action, then press a key. Pad buttons are fixed."
           : "Choose an action, then press a key. The pad works in menus only.", 355, 168, 14, NoteInk);
        // Row height is capped at 32 and shrinks so all labels fit in 390 pixels, e.g. 15 labels
        // give 390 / 15 = 26, while 10 labels give 39, capped to 32; Math.Max avoids dividing by
        // zero when there are no labels.
        int rowGap = System.Math.Min(32, 390 / System.Math.Max(1, Settings.Labels.Count));
        int rowY = 195;
        foreach (var (action, name) in Settings.Labels)
        {
            // Passing rowGap - 4 as the row height leaves a 4-pixel gap between buttons.
            KeyRow(action, name, rowY, rowGap - 4, pad);
            rowY += rowGap;
        }
        if (FewerWords)
            Text(PadHints ? "The right stick turns the camera too. " + PadName(Buttons.Back) + " restarts after asking."
                          : "Duplicate keys swap. Enter, Esc, Tab and F11 are reserved; Esc cancels.", 355, 605, 14, NoteInk);
        else if (PadHints)
        {
            Text("D-pad selects; A chooses an action, then press a key; B goes back.", 355, 595, 14, NoteInk);
            Text("The right stick turns the camera too. " + PadName(Buttons.Back) + " restarts after asking.", 355, 616, 14, NoteInk);
        }
        else
        {
            Text("Tab / arrows select; Enter confirms; Esc goes back. Duplicate keys swap.", 355, 595, 14, NoteInk);
            Text("Reserved: Enter, Esc, Tab, F11. Esc cancels key capture.", 355, 616, 14, NoteInk);
        }
        Button("RESET DEFAULTS", new(355, 645, 266, 40), ResetKeys);
        Button("BACK", new(645, 645, 276, 40), BackPage, primary: true);
    }

    /// <summary>
    /// listening holds the action currently being captured; clicking the cap button sets it, which
    /// turns the label gold and the button text to "PRESS A KEY".
    /// </summary>
    private void KeyRow(string action, string name, int y, int tall, bool pad)
    {
        bool listening0 = listening == action;
        Text(name, 355, y + tall / 2 - 8, 16, listening0 ? Canvas.Gold : Canvas.TextColor);
        if (pad)
        {
            string fixedButton = PadLabel(action);
            // The fixed pad button label is right-aligned so it ends at x = 715, just left of the
            // key button at 729.
            Text(fixedButton, 715 - (int)canvas.Measure(fixedButton, CapSize, true).X, y + tall / 2 - 7, CapSize, Canvas.Gold, true);
        }
        // bindings is indexed directly, so every action in Settings.Labels needs an entry there.
        string cap = listening0 ? "PRESS A KEY" : KeyLabel(bindings[action]);
        Button(cap, new(729, y, 192, tall), () => listening = action, listening0, size: CapSize);
    }

    private void ResetKeys()
    {
        // Any pending key capture is cancelled first, so a key pressed afterwards is not bound
        // over the restored defaults.
        listening = "";
        settings.Keys = Settings.Defaults();
        // bindings is rebuilt from the new settings.Keys so the live lookup matches what gets
        // saved.
        bindings = settings.Bindings();
        SaveSettings();
    }

    private void CycleBoardBoss(int step)
    {
        // The undead encounter is offered only once progress.Cursed is set.
        var keys = catalog.Encounters.Keys.Where(k => k != "undead" || progress.Cursed).ToArray();
        int i = Array.IndexOf(keys, boardBoss);
        // Adding keys.Length keeps the index non-negative when stepping back from 0, e.g. 4 keys,
        // i = 0, step -1 gives 3; if the current boss is not in the list (i = -1), a step forward
        // lands on 0.
        boardBoss = keys[(i + step + keys.Length) % keys.Length];
        // The ruleset depends on the boss as well as the mode, so it is recomputed for the new
        // boss.
        boardRuleset = RunStore.BoardRuleset(boardBoss, boardMode);
        listPage = 0; onlinePage = 0;
        expandedRun = "";
        RefreshBoard();
        keyboardFocus = -1;
        UiNew("board-open", "ui-boss");
    }

    /// <summary>Switch the board to another mode. The visible ruleset is
    ///  mode-specific; switching mode must not carry a stale key from the previous mode.</summary>
    private void ShowBoardMode(RunMode mode)
    {
        // Clicking the already-selected mode returns early and keeps the current page and expanded
        // row.
        if (boardMode == mode) return;
        boardMode = mode;
        boardRuleset = RunStore.BoardRuleset(boardBoss, mode);
        listPage = 0;
        onlinePage = 0;
        expandedRun = "";
        keyboardFocus = -1;
        // Registered hit areas are dropped, as in ToggleBoardRow, so the previous mode's layout
        // cannot take a click.
        buttons.Clear();
        RefreshBoard();
    }

    private void DrawBoardModes()
    {
        // Mode buttons run left to right from x = 420 with an 8-pixel gap; Arts gets a 100-pixel
        // button, the others 140.
        int modeX = 420;
        foreach (RunMode modeName in RunModes.Boards)
        {
            int width = modeName == RunMode.Arts ? 100 : 140;
            // Road uses the marked button with its icon only while the "road_menu_icon" animation
            // is on; the selected look always follows boardMode.
            if (modeName == RunMode.Road && renderer.Anim.On("road_menu_icon"))
                MarkedButton(ModeName(modeName), new(modeX, 108, width, 30), () => ShowBoardMode(modeName),
                    at => RoadMenuMark(at, 9), ModeInk(modeName), boardMode == modeName);
            else
                Button(ModeName(modeName), new(modeX, 108, width, 30), () => ShowBoardMode(modeName), boardMode == modeName, accent: ModeInk(modeName));
            modeX += width + 8;
        }
    }

    /// <summary>
    /// An empty result tells DrawLeaderboard there is no tag line, and the score is then placed
    /// lower in the row.
    /// </summary>
    private string BoardTag(string combo, string art) => boardMode switch
    {
        RunMode.Road => (Art.Named(art) is Art chosen ? chosen.Name.ToUpperInvariant() + " ASSIST · " : "") + RoadBrief(combo),
        RunMode.Arts => Art.Named(art)?.Name.ToUpperInvariant() ?? "",
        _ => ""
    };

    /// <summary>
    /// Shows "CURRENT RULES" only when the selected ruleset equals the one the current boss and
    /// mode map to; any other value is named.
    /// </summary>
    private string RulesetLabel => boardRuleset == RunStore.BoardRuleset(boardBoss, boardMode)
        ? "CURRENT RULES" : "EARLIER RULES  " + boardRuleset;
    private void ChangeBoardPage(int step)
    {
        if (boardTab == "online")
            ChangeOnlinePage(step);
        else
        {
            // The last page index is (count - 1) / 3, e.g. 7 rows give 2 (pages 0 to 2); with no
            // rows, (-1) / 3 truncates to 0.
            listPage = Math.Clamp(listPage + step, 0, Math.Max(0, (boardRows.Count - 1) / 3));
            expandedRun = "";
            keyboardFocus = -1;
        }
    }

    /// <summary>
    /// Only the local page is reset here; onlinePage keeps its value.
    /// </summary>
    private void BoardView(string view)
    {
        boardView = view;
        listPage = 0;
        expandedRun = "";
        RefreshBoard();
        keyboardFocus = -1;
    }

    private void ToggleBoardRow(string id)
    {
        // Clicking the open row collapses it, and clicking another row moves the expansion there,
        // so at most one row is expanded.
        expandedRun = expandedRun == id ? "" : id;
        keyboardFocus = -1;
        // Selection state must not reveal the old layout for a frame before re-layout.
        buttons.Clear();
    }

    private static double? ReportNumber(JsonNode node, string key)
        => RunPresentation.Number(node, key);
    /// <summary>
    /// A missing value is shown as an em dash instead of a number.
    /// </summary>
    private static string ReportValue(JsonNode node, string key, string format = "N0")
        => ReportNumber(node, key)?.ToString(format) ?? "—";
    /// <summary>
    /// Falls back when node is null, is not an object, or the key holds something other than a
    /// string.
    /// </summary>
    private static string ReportText(JsonNode node, string key, string fallback = "")
        => node is JsonObject obj && obj[key] is JsonValue value && value.TryGetValue<string>(out string text) ? text : fallback;

    private void DrawLeaderboard()
    {
        canvas.Rect(BoardCard, Canvas.WithOpacity(Canvas.Panel, 0.99f));
        canvas.Border(BoardCard, Canvas.Gold);
        buttonsInteractive = true;

        DrawBoardTabs();
        DrawBoardModes();

        DrawBossPortrait(boardBoss, new(169f, 180f), 88f);
        Text(canvas.Fit(catalog.Encounters[boardBoss].Name, 690f, 32), 234, 161, 32, Canvas.TextColor, true);
        Button("<", new(944, 174, 44, 36), () => CycleBoardBoss(-1), size: 14);
        Button(">", new(1000, 174, 44, 36), () => CycleBoardBoss(1), size: 14);
        Button("BACK / ESC", new(1028, 118, 128, 36), BackPage);

        // The online tab draws its own board and returns, so none of the local ruleset, view, row
        // or paging controls below are drawn.
        if (boardTab == "online") { DrawOnlineBoard(); return; }

        Text("Saved on this computer only. Select a run to see its phases.", 236, 205, 14, NoteInk);
        Button("BEST PER PLAYER", new(124, 237, 194, 36), () => BoardView("best"), boardView == "best");
        Button("MY RUNS", new(330, 237, 162, 36), () => BoardView("history"), boardView == "history");
        Text("RULESET", 838, 247, CapSize, Canvas.Muted);
        Button(canvas.Fit(RulesetLabel, 214f, CapSize), new(918, 237, 238, 36), () =>
        {
            // Steps to the next known ruleset and wraps after the last; a ruleset missing from
            // versions gives IndexOf -1, so it moves to the first. With no versions the ruleset
            // stays, but the page is still reset.
            if (versions.Count > 0) boardRuleset = versions[(versions.IndexOf(boardRuleset) + 1) % versions.Count];
            listPage = 0;
            expandedRun = "";
            RefreshBoard();
        });
        Text("RANK", 138, 286, CapSize, NoteInk, true);
        Text("CHALLENGER", 224, 286, CapSize, NoteInk, true);
        Text(boardMode == RunMode.Road ? "ROAD SCORE" : "SCORE", 670, 286, CapSize, NoteInk, true);
        Text("RESULT", 938, 286, CapSize, NoteInk, true);
        BoardShown();
        int rowY = 308;
        int shownIndex = 0;
        // Three rows per page, e.g. listPage 2 shows rows 6 to 8.
        foreach (var row in boardRows.Skip(listPage * 3).Take(3))
        {
            // The opacity is saved and scaled per row so rows can fade in by their position; it is
            // restored before the hit area is added.
            float rowOpacity = canvas.Opacity;
            canvas.Opacity *= BoardRowIn(shownIndex);
            var rowArea = new Rectangle(124, rowY, 1032, 50);
            bool expanded = expandedRun == row.Id;
            // The row counts as the player's own when its PlayerKey equals the key derived from
            // the current player name.
            bool own = row.PlayerKey == Settings.NameKey(settings.Player);
            var (rowHover, rowFocus) = ControlState(rowArea, true);
            // Fill priority: expanded, then hover or focus, then own row, then the plain
            // background.
            canvas.Rect(rowArea, expanded ? new(40, 66, 60) : rowHover || rowFocus ? HoverFill : own ? new Color(26, 38, 40) : Canvas.Bg);
            canvas.Border(rowArea, expanded ? Canvas.Sea : rowHover ? Color.Lerp(Canvas.LineColor, Canvas.TextColor, .55f) : Canvas.LineColor,
                expanded ? 2 : 1);
            if (expanded) canvas.Rect(new(rowArea.X, rowArea.Y, 4, rowArea.Height), Canvas.Sea);
            if (rowFocus) FocusFrame(rowArea, Canvas.Gold);
            Text(canvas.Fit(row.Rank.ToString("00"), 66f, 18), 142, rowY + 14, 18, row.Rank == 1 ? Canvas.Gold : NoteInk, true);
            if (BoardRowIcons)
                DrawRankMedal(row.Rank, new(196f, rowY + 25));
            var flair = boardFlair.GetValueOrDefault(row.Player) ?? Outfit.Empty;
            DrawNameTag(row.Player, 224, rowY + 6, 18, flair.Nameplate, 410);
            string note = boardView == "history"
                ? (row.Id == boardRows.OrderByDescending(r => r.Created).ThenByDescending(r => r.Id).FirstOrDefault()?.Id ? "MOST RECENT / " : "") + LocalDate(row.Created)
                : own ? "YOU" : "LOCAL PLAYER";
            Text(note, 224, rowY + 30, CapSize, own ? Canvas.Green : NoteInk);
            var noteCrown = ShopCatalog.Find(flair.Title);
            // The title starts 8 pixels after the measured end of the note text.
            if (noteCrown != null) Text(canvas.Fit(noteCrown.Name.ToUpperInvariant(), 300f, CapSize), 232 + (int)canvas.Measure(note, CapSize).X, rowY + 30, CapSize, AchievementInk, true);
            string tag = BoardTag(row.Combo, row.Art);
            // Without a tag line the score drops to the CapSize offset; with one it sits at +4,
            // leaving room for the tag at +31.
            AuraText(canvas.Fit(row.Score.ToString("N0"), 240f, 20), 670, rowY + (tag == "" ? CapSize : 4), 20);
            if (BoardRowIcons && boardMode == RunMode.Road)
                DrawRoadMarks(row.Combo, row.Art, 658, rowY + 37, 250);
            else if (BoardRowIcons && boardMode == RunMode.Arts)
                DrawArtTag(row.Art, 658, rowY + 37, 250);
            else if (tag != "")
                Text(canvas.Fit(tag, 250f, CapSize), 670, rowY + 31, CapSize,
                    boardMode == RunMode.Arts ? ArtColor(row.Art) : OmenInk, true);
            if (BoardRowIcons) DrawResultCell(boardBoss, row.Completed, row.Hits, null, 938, rowY + 25);
            else Text(row.Completed ? "CLEAR" : "DEFEATED", 938, rowY + 15, 16,
                row.Completed ? Canvas.Green : Canvas.Red, true);
            canvas.Line(new(1119, rowY + 25), new(1129, rowY + 25), expanded ? Canvas.Sea : Canvas.Gold, 2);
            // The horizontal stroke is always drawn; adding this vertical one on collapsed rows
            // turns it into a plus.
            if (!expanded) canvas.Line(new(1124, rowY + 20), new(1124, rowY + 30), Canvas.Gold, 2);  // Expand cue.
            canvas.Opacity = rowOpacity;
            // The id is copied to a local so each row's lambda toggles its own run.
            string rowId = row.Id;
            buttons.Add((rowArea, () => ToggleBoardRow(rowId), "ui-click"));
            shownIndex++;
            rowY += 50;
            // An expanded row pushes later rows down by the 226-pixel detail panel; each row
            // otherwise takes 50 pixels plus an 8-pixel gap.
            if (expanded) { DrawBoardDetails(row, rowY); rowY += 226; }
            rowY += 8;
        }
        if (boardRows.Count == 0)
        {
            Text("THE FIRST MARK COULD BE YOURS", 640, 410, 20, Canvas.Gold, true, true);
            canvas.Wrap(boardView == "best"
                ? "Finish a " + BoardName(boardMode) + " run without pausing to appear here. Practice and paused attempts are kept in Past Runs."
                : "No ranked attempts for this player and ruleset yet. Your other attempts are in Past Runs.",
                new(340f, 455f), 600f, 16, NoteInk, false, 3f);
        }
        // Rounds up to whole pages with a minimum of one, e.g. 7 rows give 9 / 3 = 3 pages and 0
        // rows give 1, matching the clamp in ChangeBoardPage.
        int pageCount = Math.Max(1, (boardRows.Count + 3 - 1) / 3);
        Text($"{boardRows.Count} {(boardView == "best" ? "challenger" : "attempt")}{(boardRows.Count == 1 ? "" : "s")}  /  Page {listPage + 1} of {pageCount}",
            126, 713, 14, NoteInk);
        Button("<", new(1048, 705, 44, 32), () => ChangeBoardPage(-1), enabled: listPage > 0, size: 14);
        Button(">", new(1112, 705, 44, 32), () => ChangeBoardPage(1), enabled: listPage + 1 < pageCount, size: 14);
        Button("PAST RUNS & REPORTS", new(124, 750, 264, 32), OpenArchive);
        Button("OPEN EXPORT FOLDER", new(400, 750, 232, 32), OpenExports);
        if (KeyCaps) KeyRow(672, 766, true, new Cap("<>", "Boss", null), new Cap("PGUP PGDN", "Pages", null));
        else Text("Left / Right: boss   /   PgUp / PgDn: pages", 672, 760, 14, NoteInk);
    }

    private void DrawBoardDetails(BoardRow row, int y)
    {
        // report stays null when no archived row carries this run's id.
        var report = archiveRows.FirstOrDefault(item => ReportText(item, "run_id", "") == row.Id);
        canvas.Rect(new(124, y, 1032, 226), new(17, 29, 32));
        canvas.Rect(new(124, y, 3, 226), Canvas.Sea);
        Text(canvas.Fit($"TOTAL CLOSE DODGES  {row.Grazes:N0}     TOTAL HITS  {row.Hits:N0}     TIME  {row.Seconds:N1}s",
            950f, 14), 150, y + CapSize, 14, Canvas.TextColor, true);
        Text(canvas.Fit($"BEST CHAIN  {ReportValue(report, "best_dodge_chain")}     DAMAGE TAKEN  {ReportValue(report, "damage")}     LONGEST HITLESS STREAK  {ReportValue(report, "best_streak", format: "N1")}s",
            950f, CapSize), 150, y + 36, CapSize, NoteInk);
        var phases = RunPresentation.Phases(catalog.Encounters[boardBoss], report);
        Text("PHASE", 150, y + 58, CapSize, Canvas.Gold, true);
        Text("TIME", 650, y + 58, CapSize, NoteInk, true);
        Text("HITS", 780, y + 58, CapSize, NoteInk, true);
        Text("CLOSE DODGES", 880, y + 58, CapSize, NoteInk, true);
        Text("STATUS", 1030, y + 58, CapSize, NoteInk, true);
        foreach (var phase in phases)
        {
            // Phase rows are 20 pixels apart, placed by phase.Index from 78 pixels below the panel
            // top.
            int rowY = y + 78 + phase.Index * 20;
            var ink = phase.Status == "UNREACHED" ? Canvas.Muted : Canvas.TextColor;
            // Even-indexed phases get a faint stripe for readability.
            if (phase.Index % 2 == 0) canvas.Rect(new(144, rowY - 2, 1000, 20), Canvas.WithOpacity(Color.White, 0.025f));
            Text(canvas.Fit($"{phase.Index + 1:00}  {phase.Name}", 470f, 14), 150, rowY, 14, ink);
            Text(phase.Seconds is double seconds ? seconds.ToString("N1") + "s" : "—", 650, rowY, 14, NoteInk);
            Text(canvas.Fit(phase.Hits?.ToString("N0") ?? "—", 84f, 14), 780, rowY, 14, NoteInk);
            Text(canvas.Fit(phase.Grazes?.ToString("N0") ?? "—", 140f, 14), 880, rowY, 14, NoteInk);
            Text(phase.Status, 1030, rowY, CapSize, phase.Status == "CLEAR" ? Canvas.Sea : Canvas.Muted, true);
        }
        // "TIED SCORE" is added when another row in boardRows has the same score.
        Text(canvas.Fit(LocalDate(row.Created) + (boardRows.Count(r => r.Score == row.Score) > 1 ? " / TIED SCORE" : ""), 445f, CapSize), 150, y + 201, CapSize, NoteInk);
        // Export is enabled only for runs whose id is in reportIds.
        Button(reportIds.Contains(row.Id) ? "EXPORT JSON" : "NO REPORT", new(1002, y + 194, 130, 26), () => Export(row.Id), enabled: reportIds.Contains(row.Id));
    }

    /// <summary>The encounter the menu backdrop shows.</summary>
    private string MenuSceneryKey => settings.MenuBackground != "" ? settings.MenuBackground : settings.Encounter;

    /// <summary>A quiet arena for the menu and board backdrops.</summary>
    private Simulation MenuScene
    {
        get
        {
            // The "cove" key is shown with the "pirate" encounter.
            string key = MenuSceneryKey == "cove" ? "pirate" : MenuSceneryKey;
            // A new simulation is built only when none exists or the key changed; the fixed seed
            // 27 makes each rebuild start the same way.
            if (menuScene?.Encounter.Key != key)
                menuScene = new Simulation(catalog, key, seed: 27);
            return menuScene;
        }
    }

    private Buttons[] MenuButtonsNow => ControllerOn ? MenuPadButtons : PadMenuButtons;

    /// <summary>
    /// True on the main menu, while editing the HUD, or on the achievement pad page; on paused or
    /// result screens only when ControllerOn is set.
    /// </summary>
    private bool MenuPadActive => state == "menu" || hudEditing || AchievementPadPage || (ControllerOn && state is "paused" or "result");
}
