/*
 * Draws the arena HUD. Each widget key is sent to a drawer that reads the running simulation and
 * that widget's HudStyle flags. The score widget reuses a cached score and recomputes it only when
 * its inputs change. DrawFullArenaHud turns off canvas type scaling and lays every widget out into
 * hudRects, then copies them to lastHudRects for the next frame's hover test. It then layers the
 * overlays: ready card, results, pause and notice. In edit mode it draws the HUD editor and an
 * inspector panel under a scaled matrix instead, and maps the panel's buttons back to screen space
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace DralaLin;

public sealed partial class ArenaGame : Game
{
    /// <summary>
    /// Sums chain bonuses and counts completed results, then packs them with the other run counters
    /// into a ScoreInputs value. When that value equals the one the cached score was built from,
    /// the cache is returned and RunStore.ScoreForRun is not called again.
    /// </summary>
    private Dictionary<string, int> RunScore()
    {
        var results = sim.Results;
        var chain = 0;
        var completed = 0;
        for (var i = 0; i < results.Count; i++)
        {
            chain += results[i].ChainBonus;
            completed += results[i].Completed ? 1 : 0;
        }
        // The snapshot holds the simulation object itself alongside its counters and the tutorial
        // and challenge flags.
        var inputs = new ScoreInputs(sim, sim.Hits, sim.Grazes, sim.Elapsed, sim.Complete,
            results.Count, sim.WardBreaks, chain, completed, runTutorial, runChallenge);
        // The null check makes the first call always compute, even if scoredFrom happens to match.
        if (lastScore != null && inputs == scoredFrom) return lastScore;
        scoredFrom = inputs;
        return lastScore = RunStore.ScoreForRun(sim, runChallenge, runTutorial);
    }

    private string KeyHints => PadHints
        ? controlsText.Show($"{PadFightHints}")
        : controlsText.Show($"{MoveKeys} move   {bindings["rotate_left"]}/{bindings["rotate_right"]} rotate   {bindings["camera"]} camera   Wheel zoom   {bindings["hitbox"]} hitbox   {bindings["healthbar"]} HP bar   Esc / {bindings["pause"]} pause");

    /// <summary>
    /// Keys with no case draw nothing. The ink colour comes from the widget's own style.
    /// </summary>
    private void DrawWidgetContents(string key, Rectangle r, HudStyle look)
    {
        var ink = HudColor(look.Color);
        switch (key)
        {
            case "score": DrawScoreWidget(r, look, ink); break;
            case "minimap": DrawMinimap(r, look); break;
            case "health": DrawHealthWidget(r, look, ink); break;
            case "encounter": DrawEncounterWidget(r, look, ink); break;
            case "total": DrawTotalWidget(r, ink); break;
            case "phase": DrawPhaseWidget(r, look, ink); break;
            case "hint":
                // In the tutorial the coach's hint is passed through renderer.Spoken; otherwise
                // the current phase's hint is shown.
                Text(canvas.Fit(runTutorial ? renderer.Spoken(coach.Hint) : sim.Phase.Hint, r.Width - TileSize, CapSize), RosterGap, 7, CapSize, ink);
                break;
            case "controls": Text(canvas.Fit(KeyHints, r.Width - TileSize, CapSize), RosterGap, 4, CapSize, ink); break;
            case "buttons": DrawPauseWidget(r, ink); break;
            case "sigil": DrawArtSocket(r, ink, false); break;
        }
    }

    /// <summary>
    /// Each section is drawn only when the style shows its field. The points line reads the "total"
    /// entry of the cached score dictionary.
    /// </summary>
    private void DrawScoreWidget(Rectangle r, HudStyle look, Color ink)
    {
        if (look.Shows("chain"))
            Text(chainText.Show($"RESONANCE {sim.DodgeChain} / {sim.DodgeMultiplier}x"), CapSize, RosterGap, TileSize, ink, true);
        if (look.Shows("points"))
        {
            var total = RunScore()["total"];
            AuraText(canvas.Fit(pointsText.Show($"{total:N0} {RunAuraUnit}"), r.Width - 34, TileSize), 26, 38, TileSize, false);
        }
        if (look.Shows("details"))
            Text(detailsText.Show($"{sim.Elapsed:0.0}s / {sim.Hits} hits / {sim.Grazes} dodges"), CapSize, 65, CapSize, Canvas.Muted);
    }

    private void DrawHealthWidget(Rectangle r, HudStyle look, Color ink)
    {
        // Hp is rounded up, so a sliver of health never reads as zero. With MaxHp 100 and Hp 29.5
        // it shows "30 / 100 HP" in red, because 29.5 is below 30.
        if (look.Shows("value"))
            Text(healthText.Show($"{Math.Ceiling(sim.Hp):0} / {sim.MaxHp:0} HP"), CapSize, RosterGap, TileSize, HealthLow(sim) ? Canvas.Red : ink, true);
        if (look.Shows("bar")) Meter(new Rectangle(CapSize, 39, r.Width - 24, 7), sim.Hp / sim.MaxHp, ink);
        if (look.Shows("debuffs") && sim.Status.Count > 0)
            Text(StatusText(" / "), CapSize, RosterTileHeight, CapSize, Canvas.Red);
    }

    /// <summary>
    /// Low means strictly under 30 percent of maximum health.
    /// </summary>
    private static bool HealthLow(Simulation run) => run.Hp < run.MaxHp * 0.3;

    /// <summary>
    /// Draws the full track in the line colour, then a fill whose width is the share clamped to
    /// 0..1 and truncated. A 200 px track at share 0.456 gets a 91 px fill.
    /// </summary>
    private void Meter(Rectangle track, double share, Color fill)
    {
        canvas.Rect(track, Canvas.LineColor);
        canvas.Rect(new Rectangle(track.X, track.Y, (int)(track.Width * Math.Clamp(share, 0, 1)), track.Height), fill);
    }

    private void DrawEncounterWidget(Rectangle r, HudStyle look, Color ink)
    {
        var width = r.Width - 24;
        if (look.Shows("name")) Text(canvas.Fit(RunTitle, width, 18), CapSize, CapSize, 18, ink, true);
        if (look.Shows("mode"))
        {
            // The UNRANKED tag is added only when invalid is non-empty and the run is not a
            // tutorial.
            var mode = invalid == "" || runTutorial ? "" : " / UNRANKED";
            Text(ModeWithOmens(modeText.Show($"{RunModeLabel}{RunMultiplierTag}{mode}"), width), CapSize, HandArrows, CapSize, Canvas.Muted);
        }
        if (look.Shows("player"))
            Text(canvas.Fit(state == "menu" ? settings.Player : runPlayer, width, CapSize), CapSize, 62, CapSize, Canvas.Muted);
    }

    private void DrawTotalWidget(Rectangle r, Color ink)
    {
        Text("AURA, ALL RUNS", CapSize, 7, CapSize, Canvas.Muted);
        AuraText(canvas.Fit(totalText.Show($"{progress.TotalPoints:N0}"), r.Width - 34, TileSize), 26, 24, TileSize, false);
    }

    private void DrawPauseWidget(Rectangle r, Color ink)
    {
        canvas.Border(r, ink, 1);
        Text(pauseText.Show($"PAUSE / {bindings["pause"]}"), r.Center.X, r.Center.Y, 14, ink, false, true);
    }

    private void DrawPhaseWidget(Rectangle r, HudStyle look, Color ink)
    {
        var width = r.Width - TileSize;
        if (look.Shows("name")) Text(canvas.Fit(PhaseWidgetTitle(), width, 16), RosterGap, 5, 16, ink, true);
        // Hiding the bar also skips the ward marks, because they are drawn on the same track.
        if (!look.Shows("bar")) return;
        var track = new Rectangle(RosterGap, 33, width, 4);
        // The tutorial fills the bar from coach.Lamp. Otherwise the fill is the fraction of the
        // current phase that has elapsed.
        Meter(track, runTutorial ? coach.Lamp : sim.PhaseTime / sim.PhaseLength, ink);
        if (!runTutorial) WardMarks(track);
    }

    /// <summary>
    /// The phase index is shown one-based, and remaining time is clamped at zero so overtime never
    /// prints a negative.
    /// </summary>
    private string PhaseWidgetTitle() => runTutorial
        ? $"{coach.Number}/{coach.Titles.Count} {coach.Title}"
        : phaseText.Show($"{sim.PhaseIndex + 1}/{sim.Encounter.Phases.Length} {sim.Phase.Name} / {Math.Max(0, sim.PhaseRemaining):0.0}s");

    private void DrawFullArenaHud()
    {
        // The previous type-scale setting is restored in finally, even if widget drawing throws.
        var typeScale = canvas.OnTypeScale;
        canvas.OnTypeScale = false;
        try { DrawFullArenaWidgets(); }
        finally { canvas.OnTypeScale = typeScale; }
    }

    private void DrawFullArenaWidgets()
    {
        // hudRects is refilled by Widget this frame. Hover is resolved against last frame's
        // rectangles because this frame's are not laid out yet.
        hudRects.Clear();
        buttonsInteractive = true;
        var overPanel = hudInspector && hudPanel.Contains(mouse);
        // No hover is reported outside edit mode, or while the pointer is over the open inspector
        // panel.
        hudHovered = !hudEditing || overPanel ? "" : TopmostAt(lastHudRects, mouse) ?? "";
        foreach (var key in HudWidgets) Widget(key);
        var playing = state == "playing";
        // The pause button widget exists only while playing or editing.
        if (playing || hudEditing) Widget("buttons");
        lastHudRects.Clear();
        foreach (var (key, r) in hudRects) lastHudRects[key] = r;
        DrawArtHud();
        // The pause click target is registered only if the buttons widget was laid out this frame,
        // and only while playing on the setup page outside edit mode.
        if (playing && page == "setup" && !hudEditing && hudRects.TryGetValue("buttons", out var buttonsAt))
            Clickable(buttonsAt, () => Pause("Paused challenge — not ranked."), true, "ui-pause");
        DrawTutorialButtons();
        // Edit mode returns here, so no ready card, result, pause or notice overlay covers the
        // editor.
        if (hudEditing) { DrawHudEditor(); return; }
        var live = page == "setup";
        // The ready card appears during the countdown only once any transformation has finished.
        if (playing && !runTutorial && sim.Countdown > 0 && sim.TransformationRemaining <= 0) DrawReadyCard();
        if (live && state == "result" && ResultReady) DrawResultsOver();
        if (live && state == "paused") DrawPaused();
        DrawPageOver(0);
        if (notice != "") DrawNoticeStrip();
    }

    /// <summary>
    /// Clears click targets registered so far this frame, so nothing under the results overlay
    /// stays clickable.
    /// </summary>
    private void DrawResultsOver() { buttons.Clear(); DrawResult(); }

    private void DrawNoticeStrip()
    {
        canvas.Rect(NoticeStrip, NoticeFill);
        Text(canvas.Fit(notice, 1218, CapSize), 26, 88, CapSize, Canvas.Gold);
    }

    private void DrawReadyCard()
    {
        canvas.Rect(new Rectangle(385, 310, 510, RosterTileWidth), Canvas.WithOpacity(Canvas.Bg, 0.75f));
        Text(sim.Phase.Name, 640, 335, 24, Canvas.Gold, true, true);
        Text(readyText.Show($"READY / {Math.Ceiling(sim.Countdown)}"), 640, 375, 18, Canvas.TextColor, true, true);
    }

    private void DrawHudEditor()
    {
        // Snap guide lines are drawn only while a widget is being dragged and a snap coordinate is
        // set.
        if (hudDragging != "")
        {
            var area = HudArea;
            if (hudSnapX is int x) canvas.Rect(new Rectangle(x, area.Top, 1, area.Height), Canvas.WithOpacity(Canvas.Sea, 0.8f));
            if (hudSnapY is int y) canvas.Rect(new Rectangle(area.Left, y, area.Width, 1), Canvas.WithOpacity(Canvas.Sea, 0.8f));
        }
        canvas.Rect(new Rectangle(360, 18, 650, 94), Canvas.WithOpacity(Canvas.Bg, 0.86f));
        Text(HudBoxes ? "EDIT HUD / EDGES RESIZE, SHIFT + CORNER KEEPS SHAPE"
            : HudDragV2 ? "EDIT HUD / DRAG TO MOVE, DRAG A CORNER TO RESIZE"
            : "EDIT HUD / DRAG AN ELEMENT TO MOVE IT", 382, 30, 14, Canvas.Gold, true);
        Button(hudInspector ? "HIDE CONTROLS" : "SHOW CONTROLS", new Rectangle(380, RosterTileHeight, 200, 30),
            () => hudInspector = !hudInspector, size: CapSize);
        // Armed means the reset button was pressed less than three seconds ago.
        var armed = uiTime - hudResetArmed < 3;
        Button(armed ? "CONFIRM RESET" : "RESET ALL", new Rectangle(594, RosterTileHeight, 160, 30), PressResetAll,
            armed, size: CapSize);
        var hint = HudDragV2
            ? "Click to choose, drag to move: it lines up with its neighbours (Alt places it freely)."
            : "Drag an element, or click one to customize it. Edits save as you go.";
        Text(armed ? "Press again to restore every element's default place and style." : hint,
            382, 90, CapSize, armed ? Canvas.Gold : NoteInk);
        Button("DONE / ESC", new Rectangle(768, RosterTileHeight, 220, 30), FinishHudEdit, false, true, size: CapSize);
        if (!hudInspector) return;
        ClampHudPanel();
        canvas.Rect(hudPanel, Canvas.WithOpacity(Canvas.Panel, 0.98f));
        canvas.Border(hudPanel, panelDrag != "" ? Canvas.TextColor : hudPanel.Contains(mouse) ? Canvas.Gold : Canvas.LineColor, 2);
        // The inspector is laid out at a fixed design size: 302 wide and 654 tall with box
        // controls, 572 without. The smaller ratio keeps its aspect. A 151 by 327 panel with box
        // controls gives a scale of 0.5.
        var inspectorScale = Math.Min(hudPanel.Width / 302f, hudPanel.Height / (HudBoxes ? 654f : 572f));
        // Design point (28, 120) lands on the panel's top-left corner after scaling.
        var panelMatrix = Matrix.CreateTranslation(-28, -120, 0) * Matrix.CreateScale(inspectorScale)
            * Matrix.CreateTranslation(hudPanel.X, hudPanel.Y, 0);
        canvas.End();
        canvas.Begin(panelMatrix * uiMatrix);
        var panelMouse = mouse;
        // The mouse is moved into design coordinates so the inspector's hit tests match its
        // unscaled layout. It is restored right after.
        mouse = Vector2.Transform(mouse, Matrix.Invert(panelMatrix));
        // Remembering the count limits the remapping below to buttons the inspector added.
        var before = buttons.Count;
        DrawHudInspector();
        mouse = panelMouse;
        canvas.End();
        canvas.Begin(uiMatrix);
        // Each inspector button rectangle is taken back to UI space through panelMatrix. With
        // scale 0.5 and the panel at (900, 200), rect (46, 165, 30, 34) becomes (909, 222, 15,
        // 17).
        for (var i = before; i < buttons.Count; i++)
        {
            var (r, action, label) = buttons[i];
            var p = Vector2.Transform(new Vector2(r.X, r.Y), panelMatrix);
            buttons[i] = (new Rectangle((int)p.X, (int)p.Y, (int)(r.Width * inspectorScale), (int)(r.Height * inspectorScale)), action, label);
        }
        var grip = panelDrag == "resize" ? Canvas.TextColor : Canvas.Gold;
        // Three diagonal strokes mark the resize grip, drawn in the text colour while a resize
        // drag is active.
        for (var i = 0; i < 3; i++)
            canvas.Line(new Vector2(hudPanel.Right - 6 - i * 5, hudPanel.Bottom - 5), new Vector2(hudPanel.Right - 5, hudPanel.Bottom - 6 - i * 5), grip, 2);
    }

    /// <summary>
    /// The first press arms the reset, and a second press within three seconds performs it. Setting
    /// the armed time to -10 puts it well in the past, so the next press only arms again.
    /// </summary>
    private void PressResetAll()
    {
        if (uiTime - hudResetArmed < 3)
        {
            ResetHud();
            hudResetArmed = -10;
        }
        else hudResetArmed = uiTime;
    }

    private void DrawHudInspector()
    {
        Text("CUSTOMIZE / DRAG PANEL", 46, 136, 14, Canvas.Gold, true);
        Button("<", new Rectangle(46, 165, 30, 34), () => StepHudSelection(-1), size: 14);
        Text(hudSelected == "" ? "CHOOSE ELEMENT" : HudLayout.Label(hudSelected), 180, 177, 14, Canvas.TextColor, true, true);
        if (hudSelected != "")
        {
            // The status line reads HIDDEN before DEFAULT or CUSTOMIZED, so a hidden element shows
            // HIDDEN even if it is otherwise at default.
            var shown = Style(hudSelected).Visible;
            var standard = HudIsDefault(hudSelected);
            Text(!shown ? "HIDDEN" : standard ? "DEFAULT" : "CUSTOMIZED", 180, 195, CapSize,
                !shown ? Canvas.Muted : standard ? NoteInk : Canvas.Gold, true, true);
        }
        Button(">", new Rectangle(280, 165, 30, 34), () => StepHudSelection(1), size: 14);
        if (hudSelected == "")
        {
            canvas.Wrap("Click a UI element to select and edit it.", new Vector2(46, 248), 264, TileSize, Canvas.TextColor, true, 3);
            canvas.Wrap("Drag an element to move it, or a corner of the chosen one to resize it. Use the arrows above to select hidden elements. Drag this panel by its title, or resize it from the gold corner.",
                new Vector2(46, 357), 264, 14, NoteInk, false, 3);
            return;
        }
        var style = Style(hudSelected);
        Switch("SHOWN ON HUD", style.Visible, new Rectangle(46, 212, 264, 34),
            () => SetStyle(hudSelected, style with { Visible = !style.Visible }), CapSize, true);
        // With box controls, the rows below SIZE move down 82 px to make room for the two 41 px
        // width and height rows.
        var widths = HudBoxes ? 82 : 0;
        StyleStepper("SIZE", 261, style.Scale, v => style with { Scale = v });
        if (HudBoxes)
        {
            BoxStepper("WIDTH", 302, true);
            BoxStepper("HEIGHT", 343, false);
        }
        StyleStepper("OPACITY", 302 + widths, style.Opacity, v => style with { Opacity = v });
        StyleStepper("BACKGROUND", 343 + widths, style.Background, v => style with { Background = v });
        StyleStepper("BORDER", 384 + widths, style.Border, v => style with { Border = v });
        DrawColorSwatches(style, widths);
        // One switch per info field, 36 px apart, starting below the colour swatches.
        var y = 495 + widths;
        foreach (var field in HudLayout.Info(hudSelected))
        {
            Switch(InfoLabel(field), style.Shows(field), new Rectangle(46, y, 264, 30),
                () => ToggleHudInfo(style, field), CapSize, true);
            y += 36;
        }
        var standardElement = HudIsDefault(hudSelected);
        // Resetting drops the element's saved position and restores its default style. The button
        // is disabled when the element is already at default.
        Button(standardElement ? "ALREADY AT DEFAULT" : "RESET THIS ELEMENT", new Rectangle(46, 616 + widths, 264, 34), () =>
        {
            settings.HudPositions.Remove(hudSelected);
            SetStyle(hudSelected, HudLayout.Default(hudSelected));
        }, enabled: !standardElement, size: CapSize);
        canvas.Wrap(HudBoxes
            ? "Width / height: Tab or pad to - / +, Enter or A. Alt skips snapping."
            : "Hidden elements stay in this list. Esc always opens Pause, even with every element hidden.",
            new Vector2(46, 658 + widths), 264, CapSize, NoteInk, false, 3);
    }

    /// <summary>
    /// Steps through HudLayout.Elements with wraparound. Stepping back from no selection picks the
    /// last element. Stepping forward from no selection gets IndexOf -1, so (-1 + 1) % n picks the
    /// first. With 10 elements, stepping back from index 0 gives (0 + 9) % 10 = 9.
    /// </summary>
    private void StepHudSelection(int direction)
    {
        var ids = HudLayout.Elements;
        var at = direction < 0
            ? hudSelected == "" ? ids.Length - 1 : (Array.IndexOf(ids, hudSelected) + ids.Length - 1) % ids.Length
            : (Array.IndexOf(ids, hudSelected) + 1) % ids.Length;
        hudSelected = ids[at];
    }

    /// <summary>
    /// Shows the value as a whole percentage. Each button applies the change function to the value
    /// plus or minus 0.1, which is ten percentage points.
    /// </summary>
    private void StyleStepper(string label, int y, double value, Func<double, HudStyle> change)
    {
        Text(label, 46, y + 8, CapSize, NoteInk, true);
        Text($"{value:P0}", 160, y + 7, 14, Canvas.Gold, true);
        Button("-", new Rectangle(222, y, 38, 30), () => SetStyle(hudSelected, change(value - 0.1)), size: 14);
        Button("+", new Rectangle(272, y, 38, 30), () => SetStyle(hudSelected, change(value + 0.1)), size: 14);
    }
}
