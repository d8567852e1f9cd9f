/*
 * Draws the in-run side HUD, the minimap, the pause and confirm dialogs, and the paged list of
 * saved run reports. DrawHud stacks the vitals, a chapter or phase card, the score lines and the
 * run-kind line, then calls DrawMinimap. DrawMinimap converts world positions through one
 * MinimapProjection and paints its layers in a fixed order, so later markers cover earlier ones.
 * Segments that can leave the map box are cut to it by ClipToBox first. Dialogs clear the shared
 * button list before adding their own buttons, and the archive view pages through archiveRows four
 * at a time using listPage.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using DralaLin.Core;
using DralaLin.Services;
using DralaLin.Presentation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace DralaLin;
public sealed partial class ArenaGame : Game
{
    private void DrawHud()
    {
        DrawVitals();
        // Tutorial runs show the coach's chapter card instead of the boss phase card; both go
        // through PanelCard, so they share one layout.
        if (runTutorial) DrawChapterPanel(); else DrawPhasePanel();
        Text($"{sim.Damage:N0} damage  /  best clean {sim.BestStreak:0.0}s", 966, 444, CapSize, Canvas.Muted);
        Text($"{sim.Hits} hits   /   {sim.Grazes} close dodges", 966, 464, 14);
        Text($"RESONANCE {sim.DodgeChain}  /  {sim.DodgeMultiplier}×", 966, 487, TileSize, Canvas.Gold, true, false);
        Text(RunKindLine, 966, 515, CapSize, Canvas.Gold);
        DrawMinimap(new Rectangle(1020, 535, 162, 162));
        var cameraLabel = settings.Follow ? "CAMERA: FOLLOW" : "CAMERA: OVERVIEW";
        Button(cameraLabel, new Rectangle(964, 705, 272, 29), () => settings.Follow = !settings.Follow,
            size: CapSize);
        // The pause button appears only while the state is "playing", and pausing from it passes a
        // note that the challenge is no longer ranked.
        if (state == "playing")
            Button("PAUSE / ESC", new Rectangle(964, 745, 272, 30), () => Pause("Paused challenge — not ranked."),
                size: CapSize);
        // Priority of the footer note: trying on a look beats the tutorial, which beats the
        // current phase description.
        var note = TryingOn
            ? "Trying on a look: nothing is saved. Esc, then BACK TO SHOP, returns to the fitting room."
            : runTutorial
                ? "Keeper Wren's lantern walk: she talks, you do. Nothing here is ranked."
                : sim.Phase.Description;
        Text(note, 41, 728, CapSize, TryingOn ? PreviewInk : Canvas.Muted);
    }
    private static Color LostHealth => new(176, 128, 92);
    private static Color CriticalPink => new(255, 176, 178);
    private void DrawVitals()
    {
        Text("VITALS", 966, 132, 14, Canvas.Gold, true, false);
        // HP is rounded up, so a living player at 0.3 HP reads 1 rather than 0.
        var hp = Math.Ceiling(sim.Hp);
        var critical = HealthLow(sim);
        Text($"{hp:0} / {sim.MaxHp:0} HP", 966, 164, 24, critical ? Canvas.Red : Canvas.TextColor);
        var share = sim.Hp / sim.MaxHp;
        // The larger of current HP and renderer.HpDisplay sets the trailing band. For example,
        // with MaxHp 100, Hp 60 and HpDisplay 75, the band is 268×0.75 = 201 px and the green bar
        // is 160 px, leaving 41 px of LostHealth showing the recent loss.
        var reduced = Math.Max(sim.Hp, renderer.HpDisplay) / sim.MaxHp;
        void BarTo(double s, Color ink) =>
            canvas.Rect(new Rectangle(966, 208, (int)(268 * s), CapSize), ink);
        // Bars are painted back to front: the full-width background, then the lost-health band,
        // then the current share on top.
        BarTo(1d, Canvas.Bg);
        BarTo(reduced, LostHealth);
        // When health is low, sin(uiTime×8) swings the blend between red and pink, one full pulse
        // about every 0.785 s.
        BarTo(share, critical
            ? Color.Lerp(Canvas.Red, CriticalPink, (float)(0.5 + 0.5 * Math.Sin(uiTime * 8)))
            : Canvas.Green);
        var s2 = sim.Stats;
        Text($"DEF {s2.Defense}   SPD {s2.Speed}   VIT {s2.Vitality}", 966, 230, 14, Canvas.Muted);
        // The status line is drawn only while at least one status is present.
        if (sim.Status.Count > 0) Text(StatusText("  "), 966, 259, CapSize, Canvas.Red);
    }
    /// <summary>
    /// Fixed card layout for the right-hand panel; the hint wraps at 267 px with 3 px extra line
    /// spacing.
    /// </summary>
    private void PanelCard(string count, string name, string hint, string status, Color statusInk)
    {
        Text(count, 966, 295, CapSize, Canvas.Gold);
        Text(name, 966, 318, TileSize, Canvas.TextColor);
        canvas.Wrap(hint, new Vector2(966, 355), 267f, 14, Canvas.Muted, false, 3f);
        Text(status, 966, 421, 14, statusInk);
    }
    private void DrawChapterPanel() =>
        PanelCard($"CHAPTER {coach.Number} / {coach.Titles.Count}", coach.Title, renderer.Spoken(coach.Hint),
            $"LIGHTHOUSE LAMP {coach.Lamp * 100:0}%", Canvas.Green);
    private void DrawPhasePanel() =>
        PanelCard($"PHASE {sim.PhaseIndex + 1} / {sim.Encounter.Phases.Length}", sim.Phase.Name, sim.Phase.Hint,
            $"{Math.Max(0, sim.PhaseRemaining):0.0}s remaining{WardNote}", Canvas.Green);
    /// <summary>
    /// Empty when no ward is on; a broken ward shows SHATTERED in place of its percentage.
    /// </summary>
    private string WardNote => sim.WardOn ? sim.WardBroken ? "  /  WARD SHATTERED" : $"  /  WARD {sim.WardShare * 100:0}%" : "";
    private string RunKindLine
    {
        get
        {
            // Checked in order: trying on, tutorial, challenge, then practice as the fallback.
            if (TryingOn) return "TRYING ON / NOTHING SAVED";
            if (runTutorial) return "TUTORIAL / UNRANKED";
            if (runChallenge)
            {
                // A non-empty invalid value overrides the mode and marks the run paused and
                // unranked. An Omen Road run with an empty Combo reads NOTHING LAID. If sim.Arts
                // is null, the ?. gives null and the line becomes just "ARTS / ".
                var line = invalid != "" ? "UNRANKED / PAUSED" :
                    sim.Rules.Mode == RunMode.Road ? sim.Rules.Combo == "" ? "OMEN ROAD / NOTHING LAID" : RunOmenLine :
                    sim.Rules.Mode == RunMode.Arts ? "ARTS / " + sim.Arts?.Chosen.Name.ToUpperInvariant() :
                    "STANDARD CHALLENGE";
                return line;
            }
            // Tempo prints with up to two decimals, so 1.25 gives "1.25x PRACTICE" and 1 gives "1x
            // PRACTICE". The no-death and loop flags are appended after it.
            return $"{runTempo:0.##}x PRACTICE" + (sim.NoDeath ? " / NO DEATH" : "") + (sim.Loop ? " / LOOP" : "");
        }
    }

    /// <summary>
    /// Parametric clipping of the segment a + t·d, t in [0,1], against the box inset by one pixel
    /// on each side. It returns false when no part lies inside; otherwise enter and leave bound the
    /// visible t range.
    /// </summary>
    private static bool ClipToBox(Vector2 a, Vector2 d, Rectangle box, out float enter, out float leave)
    {
        float lo = 0, hi = 1;
        bool ok(float p, float q)
        {
            // p == 0 means the segment is parallel to this edge, so it survives only if its start
            // is already on the inner side (q >= 0).
            if (p == 0) return q >= 0;
            var t = q / p;
            // Negative p marks an entering edge and can only raise lo; positive p marks a leaving
            // edge and can only lower hi. Crossing the other bound rejects the segment. Example: x
            // from 0 to 100 against Left 10, Right 60 gives lo = 11/100 and hi = 59/100.
            if (p < 0) { if (t > hi) return false; if (t > lo) lo = t; }
            else { if (t < lo) return false; if (t < hi) hi = t; }
            return true;
        }
        // && stops at the first rejecting edge, so enter and leave may hold partial values then;
        // the false return tells callers to ignore them.
        var contains = ok(-d.X, a.X - box.Left - 1) && ok(d.X, box.Right - 1 - a.X)
            && ok(-d.Y, a.Y - box.Top - 1) && ok(d.Y, box.Bottom - 1 - a.Y);
        enter = lo; leave = hi; return contains;
    }
    private void MapLine(Rectangle box, Vector2 a, Vector2 b, Color color)
    {
        var d = b - a;
        if (!ClipToBox(a, d, box, out var t, out var u)) return;
        // Only the clipped part of the segment is drawn.
        canvas.Line(a + d * t, a + d * u, color, width: 1f);
    }
    private void DrawMinimap(Rectangle box, HudStyle? look = null)
    {
        var stylable = look is null; // the player's own markers always draw
        // A styled look skips the background fill and colors the border from its own style.
        if (stylable) canvas.Rect(box, Canvas.Bg);
        canvas.Border(box, stylable ? Canvas.LineColor : HudColor(look!.Color), 1);
        // Fits the arena diameter plus a 60-unit margin into the box width, assuming radius 522
        // when none is set. Example: 162 / (522×2 + 60) ≈ 0.147 px per world unit.
        var scale = box.Width / (float)((sim.ArenaRadius ?? 522) * 2 + 60);
        var map = new MinimapProjection(box, scale);
        if (sim.ArenaRadius is { } r)
            canvas.Circle(map[default(Vec)], (float)(r * scale), new Color(255, 96, 140) * 0.55f, width: 1f);
        // Storms go first so every other layer paints over their fills.
        foreach (var storm in sim.Lightning) MapStorm(map, storm);
        // Without a style, the camera frame and bullets always show; with a style, each shows only
        // if the style lists it.
        bool cameraHud = stylable || look!.Shows("camera"), bulletsHud = stylable || look!.Shows("bullets");
        if (cameraHud) MapCameraView(box, map);
        if (bulletsHud) MapShots(box, map);
        MapHazards(box, map);
        MapPeople(map);
        MapPlayer(map);
        Text("N", box.Center.X, box.Y + 9, CapSize, Canvas.Muted, center: true);
    }

    private void MapStorm(MinimapProjection map, ShelterLightning storm)
    {
        // The storm fill covers the ±520 world-unit square, brighter while the storm is active.
        var bounds = map[new Vec(-520, -520)];
        var farCorner = map[new Vec(520, 520)];
        canvas.Rect(new Rectangle((int)bounds.X, (int)bounds.Y,
            (int)(farCorner.X - bounds.X), (int)(farCorner.Y - bounds.Y)),
            storm.Active ? new Color(48, 82, 113) : new Color(30, 48, 67));
        var gap = map[new Vec(storm.SafeLeft, storm.SafeMin)];
        var gapFar = map[new Vec(storm.SafeRight, storm.SafeMax)];
        // Height is held to at least 2 px so a very thin safe lane stays visible.
        var safe = new Rectangle((int)gap.X, (int)gap.Y, (int)(gapFar.X - gap.X),
            Math.Max(2, (int)(gapFar.Y - gap.Y)));
        canvas.Rect(safe, new Color(HandArrows, 101, 79));
        canvas.Border(safe, new Color(129, 255, 199), 2);
        var shelter = map[storm.ShelterCenter];
        Text("SAFE", (int)shelter.X, (int)shelter.Y, CapSize,
            new Color(191, 255, 222), center: true);
    }

    private void MapCameraView(Rectangle box, MinimapProjection map)
    {
        double halfW = renderer.ViewWidth / 2d, halfH = renderer.ViewHeight / 2d;
        for (var i = 0; i < cameraCorners.Length; i++)
        {
            // Corners run (-,-), (+,-), (+,+), (-,+), so neighbouring indices share an edge and (i
            // + 1) % 4 closes the frame.
            var corner = new Vec(i is 0 or 3 ? -halfW : halfW, i < 2 ? -halfH : halfH);
            // A screen-space offset is turned back by the view rotation and divided by zoom to
            // give a world offset from the camera.
            var world = renderer.Camera + corner.Rotate(-rotation) / renderer.Zoom;
            cameraCorners[i] = map[world];
        }
        var frame = new Color(58, 88, 86);
        for (var i = 0; i < cameraCorners.Length; i++)
            MapLine(box, cameraCorners[i], cameraCorners[(i + 1) % 4], frame);
    }
    private void MapShots(Rectangle box, MinimapProjection map)
    {
        var live = new Color(91, 84, 96);
        foreach (var b in sim.Bullets)
        {
            var p = map[b.Pos];
            // Bullets whose mapped point falls outside the box are skipped.
            if (box.Contains(p)) canvas.Circle(p, 1f, live, 0f);
        }
    }
    private void MapHazards(Rectangle r, MinimapProjection map)
    {
        // The pirate encounter adds 14 gun markers: 7 rows on each of the two sides.
        if (sim.Encounter.Key == "pirate")
            foreach (var sign in new[] { -1, 1 })
                for (var row = 0; row < 7; row++)
                    canvas.Circle(map[DeckGuns.Position(sign, row)], 2f, Canvas.Gold * 0.6f, 0f);
        foreach (var tile in sim.GoldTiles)
            canvas.Circle(map[tile.Pos], 3f, tile.Active ? Canvas.Gold : Canvas.Muted, 0f);
        foreach (var h in sim.Hazards)
            canvas.Circle(map[h.Pos], (float)(h.Radius * map.Scale), Canvas.Red);
        foreach (var fire in sim.BurningDeck)
        {
            var mr = (float)(fire.Radius * map.Scale);
            canvas.Circle(map[fire.Pos], mr, new Color(89, 46, 103), width: 0);
            canvas.Circle(map[fire.Pos], mr, new Color(221, 171, 255));
        }
        foreach (var p in sim.Rocks) canvas.Circle(map[p], 3f, Canvas.Gold, 0f);
        // Each decree is a 350-unit line along its angle, drawn with canvas.Line directly, while
        // cutlass segments below go through MapLine's clipping.
        foreach (var d in sim.RoyalDecrees)
            canvas.Line(map[d.Pos], map[d.Pos + Vec.Direction(d.Angle) * 350], Canvas.Green);
        foreach (var tide in sim.DuelTides)
            MapTide(map, tide);
        foreach (var c in sim.Cutlass)
            MapLine(r, map[c.From], map[c.To], new Color(255, 199, 116));
        // Only warnings owned by "portrait" get a marker.
        foreach (var w in sim.Warnings)
            if (w.Owner == "portrait") canvas.Circle(map[w.Origin], 3f, new Color(221, 171, 255), 0f);
        foreach (var g in sim.GhostCrew)
            canvas.Circle(map[g.Pos], 2f, new Color(132, 210, 242), 0f);
    }

    private void MapTide(MinimapProjection map, TideWall tide)
    {
        // Axis 0 fixes x at Position and runs v along y; any other axis fixes y. Example: Gap 100
        // and HalfGap 40 give segments from -520 to 60 and from 140 to 520, leaving the opening
        // between them.
        Vec Along(double v) => tide.Axis == 0 ? new Vec(tide.Position, v) : new Vec(v, tide.Position);
        canvas.Line(map[Along(-520)], map[Along(tide.Gap - tide.HalfGap)], Canvas.Sea, 2f);
        canvas.Line(map[Along(tide.Gap + tide.HalfGap)], map[Along(520)], Canvas.Sea, 2f);
    }
    private void MapPeople(MinimapProjection map)
    {
        // The boss marker shows on the menu or in any non-tutorial run. The tutorial shows the
        // gun, Wren and, if set, the current goal instead.
        if (state == "menu" || !runTutorial)
        {
            canvas.Circle(map[sim.BossPresentationPosition], 4f, Canvas.Gold, 0f);
        }
        else
        {
            canvas.Circle(map[TutorialCoach.GunAt], 3f, Canvas.Gold * 0.8f, 0f);
            canvas.Circle(map[coach.Wren], 4f, Canvas.Sea, 0f);
            if (coach.Goal is { } g) canvas.Circle(map[g], 3f, Canvas.Green, width: 1f);
        }
        // Jones is marked only in the duel and only until the duel is resolved.
        if (sim.Encounter.Key == "duel" && !sim.DuelResolved)
            canvas.Circle(map[sim.DuelJones], 4f, Canvas.Sea, 0f);
        foreach (var boarder in sim.DuelBoarders)
            canvas.Circle(map[boarder.Pos], 2f, Canvas.Sea, 0f);
    }
    private void MapPlayer(MinimapProjection map)
    {
        // The player is drawn last so it sits above every other marker: a 5 px backing disc and a
        // 3 px dot, white in the undead encounter.
        var pp = map[sim.Player];
        canvas.Circle(pp, 5f, Canvas.Bg, 0f);
        canvas.Circle(pp, 3f, sim.Encounter.Key == "undead" ? Color.White : Canvas.Green, 0f);
        // The fractional part of uiTime×0.9 repeats about every 1.11 s; the ring grows from 4 to
        // 12 px while fading to clear.
        var pinging = (uiTime * 0.9) % 1;
        canvas.Circle(pp, (float)(4 + 8 * pinging), Canvas.Green * (float)(1 - pinging), 1f);
    }
    /// <summary>
    /// Clearing buttons drops whatever the screen underneath registered, so it must run before the
    /// dialog adds its own buttons.
    /// </summary>
    private void DialogCard(Rectangle card)
    {
        buttonsInteractive = true;
        buttons.Clear();
        canvas.Rect(card, Canvas.WithOpacity(Canvas.Bg, 0.82f));
        canvas.Border(card, Canvas.LineColor, 1);
    }
    private void DrawPaused() => Eased("paused", null, DrawPausePanel);

    private void DrawPausePanel()
    {
        // Adds 50 px to the card height, and moves the hint row down by the same amount, when
        // tuning is offered.
        var compact = OffersTuning ? 50 : 0;
        DialogCard(new Rectangle(295, 260, 690, 272 + compact));
        Text("PAUSED", 640, 304, 32, Canvas.TextColor, center: true);
        var note = TryingOn ? "Trying on a look. Nothing from this fight is saved."
            : runChallenge ? (FewerWords ? "This attempt is unranked." : "This attempt is unranked. Resume to keep practicing.")
            : FewerWords ? "" : "Take your time. The arena is paused.";
        Text(note, 640, 350, 14, NoteInk, center: true);
        Button("RESUME", new Rectangle(320, 398, 200, 48), Resume, false, true, size: 14, cap: "ESC");
        Button("OPTIONS", new Rectangle(540, 398, 200, 48), OpenOptions, size: 14);
        Button(TryingOn ? "BACK TO SHOP" : "HOME", new Rectangle(760, 398, 200, 48), LeaveRun, size: TryingOn ? 14 : 16);
        if (KeyCaps)
        {
            // Rebound means the pause action is bound to a key other than Escape. That key's label
            // goes on the cap; otherwise the cap label is empty. With no rebinding and no pad
            // hints, no key row is drawn.
            var rebound = bindings.TryGetValue("pause", out var pause) && pause != Keys.Escape;
            if (rebound || PadHints)
                KeyRow(640, 490 + compact, false,
                    new Cap(rebound ? KeyLabel(pause).ToUpperInvariant() : "",
                        "Resume", PadName(Buttons.Start)));
        }
        else if (PadHints)
            Text(PadPauseHint, 640, 482 + compact, 14, NoteInk, center: true);
        else Text($"Esc / {bindings["pause"]} resume  |  Tab selects, Enter confirms",
            640, 482 + compact, 14, NoteInk, center: true);
    }
    private void DrawConfirm()
    {
        // The "quit" page gets quit wording and actions; any other page is treated as a restart.
        var quitting = page == "quit";
        DialogCard(new Rectangle(315, 275, 650, 235));
        Text(quitting ? "Quit DralaLin?" : "Restart this run?", 640, 314, 24, Canvas.Gold, center: true);
        Text(quitting
            ? "Your settings and finished runs are saved."
            : "The current attempt will end. Your saved scores stay safe.",
            640, 367, 14, NoteInk, center: true);
        Button("CANCEL / ESC", new Rectangle(345, 427, 270, 46), CancelConfirm, false, true, size: 14);
        Button(quitting ? "QUIT" : "RESTART / ENTER", new Rectangle(665, 427, 270, 46), Confirm, size: 14);
    }
    /// <summary>
    /// Cancel returns to options from the quit dialog and to setup from the restart dialog.
    /// </summary>
    private void CancelConfirm() { page = page == "quit" ? "options" : "setup"; buttons.Clear(); }
    private void Confirm()
    {
        if (page != "quit") { RestartRun(); return; }
        // The game exits only when SaveRun reports success; otherwise the dialog stays open.
        if (SaveRun()) Exit();
    }
    /// <summary>
    /// An unfinished run reads YOU DIED or RUN ENDED. A finished run reads tutorial, undead or
    /// generic clear text.
    /// </summary>
    private string ResultTitle => !sim.Complete ? sim.Dead ? "YOU DIED" : "RUN ENDED"
        : runTutorial ? "TUTORIAL COMPLETE" : sim.Encounter.Key == "undead" ? "CURSE CONQUERED" : "ENCOUNTER CLEARED";
    private static string LocalDate(string value) =>
        DateTimeOffset.TryParse(value, out var when) ? when.ToLocalTime().ToString("MM/dd/yy HH:mm") : "";
    private void Pager(int count, int size, int y)
    {
        // Ceiling division with at least one page: 9 rows of 4 give (9+3)/4 = 3 pages, and 0 rows
        // still give 1.
        var maxPage = Math.Max(1, (count + size - 1) / size);
        Text($"Page {listPage + 1} / {maxPage}", 656, y + 8, CapSize, Canvas.Muted);
        // The arrows are inactive at either end, which keeps listPage between 0 and maxPage − 1.
        Button("<", new Rectangle(789, y, 39, 31), () => listPage--, active: listPage > 0, size: 14);
        Button(">", new Rectangle(839, y, 39, 31), () => listPage++, active: listPage < maxPage - 1, size: 14);
    }
    private void DrawPastRuns()
    {
        canvas.Rect(new Rectangle(40, 166, 866, 544), new Color(18, 26, 31));
        buttonsInteractive = true;
        Text("PAST RUNS", 65, 185, 24, Canvas.Gold, true, false);
        Text("Every attempt saved on this computer, newest first. Ranked places are on the Leaderboard.",
            65, 226, 14, NoteInk);
        Button("BACK", new Rectangle(787, 184, 94, 35), BackPage, size: CapSize);
        foreach (var (text, x) in ArchiveHeads) Text(text, x, 258, CapSize, NoteInk, true, false);
        // The empty message shows in place of rows, but the pager and export button below still
        // draw.
        if (archiveRows.Count == 0)
        {
            Text("NO RUNS SAVED YET", 473, 380, TileSize, Canvas.Gold, center: true);
            Text("Play any run and its report appears here.", 473, 414, 16, NoteInk, center: true);
        }
        var row = 0;
        // Skips the earlier pages and passes slot 0–3 so each row knows its vertical position.
        foreach (var report in archiveRows.Skip(listPage * 4).Take(4)) DrawArchiveRow(report, row++);
        Pager(archiveRows.Count, 4, 614);
        Button("OPEN EXPORT FOLDER", new Rectangle(65, 614, 220, 31), OpenExports, size: CapSize);
        canvas.Wrap(FewerWords
            ? "Uninterrupted Challenge, Omen Road and Arts runs go on their boards, the Omen Road by road score. A first clear pays its bonus once per boss. Practice and paused runs pay no Aura."
            : "Standard, uninterrupted Challenge, Omen Road and Arts runs each enter their mode's Leaderboard: the Omen Road by road score. The first-clear Aura requires a clear, once per boss. Practice and paused runs pay no Aura. Full details are in each JSON report.",
            new Vector2(65, 660), 810f, CapSize, NoteInk, false, 3f);
    }
    private void DrawArchiveRow(JsonObject report, int row)
    {
        // Rows sit 80 px apart from y = 280, so the fourth slot starts at 520, above the pager at
        // 614.
        var y = 280 + row * 80;
        var encounter = ReportText(report, "encounter", "unknown");
        var id = ReportText(report, "run_id", "");
        // A report with no "ranked" field counts as unranked.
        var ranked = report["ranked"]?.GetValue<bool>() ?? false;
        // Odd slots get a faint stripe so neighbouring rows are easier to tell apart.
        if (row % 2 == 1)
            canvas.Rect(new Rectangle(55, y - 6, 836, 76), Canvas.WithOpacity(Color.White, 0.025f));
        // The encounter key is looked up in the catalog for a display name; unknown keys are shown
        // as they are.
        Text(canvas.Fit(catalog.Encounters.GetValueOrDefault(encounter)?.Name ?? encounter, 255f, 16),
            65, y, 16, Canvas.TextColor);
        Text(canvas.Fit(ReportText(report, "player", "") + "  /  " + LocalDate(ReportText(report, "recorded_at", "")), 255f, CapSize),
            65, y + CapHeight, CapSize, NoteInk);
        Text($"{ReportNumber(report["score"], "total") ?? 0:N0}", 335, y, 16, Canvas.TextColor);
        // Aura appears only when the report records points_awarded.
        Text(RunPresentation.Number(report, "points_awarded") is { } aura ? $"+{aura:N0} Aura" : "Award not recorded",
            335, y + CapHeight, CapSize, Canvas.Sea);
        // Only "complete" and "defeated" get their own label and color; any other outcome shows as
        // ENDED.
        var (outcomeName, outcomeInk) = ReportText(report, "outcome", "unknown") switch
        {
            "complete" => ("CLEAR", Canvas.Green), "defeated" => ("DEFEATED", Canvas.Red), _ => ("ENDED", Canvas.TextColor),
        };
        Text(outcomeName, 565, y, 16, outcomeInk);
        var mode = ReportText(report, "mode", "unknown").ToUpperInvariant();
        Text(canvas.Fit(mode + "  /  " + (ranked ? "LEADERBOARD" : "UNRANKED"), 170f, CapSize), 565, y + CapHeight, CapSize,
            ranked ? Canvas.Green : NoteInk);
        var combo = ReportText(report, "combo", "");
        var briefLine = RoadBrief(combo);
        Text(canvas.Fit(briefLine + "   /   " + ArchivePayout(report), 740f, CapSize), 65, y + 44, CapSize,
            Canvas.Muted);
        // The JSON button is active only for a 32-character run id.
        Button("JSON", new Rectangle(803, y, 78, 28), () => Export(id), size: CapSize, active: id.Length == 32);
        canvas.Line(new Vector2(65, y + 66), new Vector2(881, y + 66), Canvas.LineColor, 1f);
    }
}
