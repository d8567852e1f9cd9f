/*
 * Immediate-mode drawing for the arena's menus and windowed play view. Each frame, the draw
 * methods paint controls onto the canvas, and Clickable adds their hit areas to buttons only while
 * buttonsInteractive is set. ControlState treats a control as keyboard-focused when keyboardFocus
 * equals the number of areas registered so far, so a control's focus index is its registration
 * order within the frame. DrawWindowed assembles the header, HUD, overlays and timeline, and
 * DrawPage chooses a page by its string name. Press feedback compares pressedRect and pressedAt
 * against uiTime.
 */
using DralaLin.Core;
using DralaLin.Presentation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text.Json;
using System.Runtime.CompilerServices;

namespace DralaLin;
#pragma warning disable CA1310

public sealed partial class ArenaGame
{
    private void DrawSceneryControls()
    {
        canvas.Rect(new Rectangle(300, 96, 680, 88), Canvas.WithOpacity(Canvas.Panel, .92f));
        Text("MAKE THE ARENA YOUR OWN", 640, 118, 24, Canvas.TextColor, true, true);
        Text("Drag to pan / Arrow keys to move / Mouse wheel to zoom", 640, CardWidth, 14, NoteInk, center: true);
        canvas.Rect(new Rectangle(260, 530, 760, 246), Canvas.WithOpacity(Canvas.Panel, .96f));
        canvas.Border(new Rectangle(260, 530, 760, 246), MenuAccent);
        // This must be set before the buttons below, because ControlState and Clickable ignore
        // every control while it is false.
        buttonsInteractive = true;
        Button("<", new Rectangle(284, 550, 44, 38), () =>
        {
            CycleMenuBackground(-1);
        });
        Button(">", new Rectangle(952, 550, 44, 38), () =>
        {
            CycleMenuBackground(1);
        });
        // An empty value follows the boss and "cove" is a named special case; any other value is
        // used as a key into catalog.Encounters for its short name.
        Text($"SCENERY / {(settings.MenuBackground == "" ? "CURRENT SELECTED BOSS" : settings.MenuBackground == "cove" ? "LIGHTHOUSE COVE" : catalog.Encounters[settings.MenuBackground].Short.ToUpperInvariant())}", 640, 562, 16, Canvas.TextColor, true, true);
        Text(settings.MenuBackground == "" ? "Follows your boss selection on every menu" : "Fixed scenery / independent of the selected boss", 640, 587, 14, NoteInk, center: true);
        Button("<", new Rectangle(284, 610, 44, 38), () =>
        {
            CycleMenuSoundtrack(-1);
        });
        Button(">", new Rectangle(952, 610, 44, 38), () =>
        {
            CycleMenuSoundtrack(1);
        });
        Text($"MUSIC / {MenuSoundtrackLabel}", 640, 622, 16, Canvas.Gold, true, true);
        Text(settings.MenuSoundtrack == "" ? "Follows your selected boss / boss score" : "Fixed soundtrack / independent of scenery and boss", 640, 647, 14, NoteInk, center: true);
        Button("-", new Rectangle(284, 678, 44, 36), () => ZoomMenu(-1), enabled: settings.MenuZoom > CaretRepeatDelay);
        // Zoom is shown relative to 0.85, the value RESTORE FRAMING sets: a MenuZoom of 1.02 gives
        // 1.02 / .85 = 1.2, which P0 formats as about 120%.
        Text($"ZOOM {settings.MenuZoom / .85:P0}", 408, 696, 14, Canvas.Gold, true, true);
        Button("+", new Rectangle(488, 678, 44, 36), () => ZoomMenu(1), enabled: settings.MenuZoom < 1.35);
        Button("RESTORE FRAMING", new Rectangle(550, 678, 210, 36), () =>
        {
            // The pan offsets go back to zero and zoom to .85, the level the label reads as 100%,
            // and the result is persisted at once.
            settings.MenuPanX = settings.MenuPanY = 0;
            settings.MenuZoom = .85;
            SaveSettings();
        }, size: CapSize);
        var action = new Rectangle(778, 678, 218, 36);
        Button("BACK / ESC", action, BackPage, primary: true, size: CapSize);
        Text(FewerWords ? "Auto-saved per player" : "Your pan is an offset from each scenery's authored view / Auto-saved per player", 640, 747, 14, color: NoteInk, center: true);
    }

    private void DrawGameLogo()
    {
        var center = new Vector2(640, 216);
        canvas.Glow(center, 158, Canvas.WithOpacity(Canvas.Gold, .12f));
        Vector2[] hull = [new(-70, -56), new(-18, -82), new(50, -62), new(80, -6), new(55, 59), new(-10, 80), new(-72, 45)];
        for (int i = 0; i < hull.Length; i++)
        {
            // Skipping i == 3 leaves the edge from (80,-6) to (55,59) undrawn, so the outline has
            // a gap.
            if (i != 3) canvas.Line(center + hull[i], center + hull[(i + 1) % hull.Length], Canvas.Gold, 5);
        }
        canvas.Line(center + new Vector2(-42, 38), center + new Vector2(20, -40), Canvas.TextColor, 9);
        canvas.Line(center + new Vector2(-18, 42), center + new Vector2(44, -36), Canvas.TextColor, 9);
        canvas.FillPolygon([center + new Vector2(48, 16), center + new Vector2(62, 30), center + new Vector2(48, 44), center + new Vector2(34, 30)], Canvas.Sea);
        for (int i = 0; i < 3; i++) canvas.Circle(center + new Vector2(-102 - i * 19, -20 + i * 7), 4, Canvas.WithOpacity(Canvas.Gold, 1 - i * .22f));
        // The logo text is scaled by 1.55, then moved to (640,345), then placed in UI space, so
        // text drawn at Vector2.Zero ends up centred there.
        var logo = Matrix.CreateScale(1.55f) * Matrix.CreateTranslation(640, 345, 0) * uiMatrix;
        // The batch has to end and restart for the new transform to apply to the title.
        canvas.End();
        canvas.Begin(logo);
        canvas.Text("DRALALIN", Vector2.Zero, 44, Canvas.TextColor, true, true);
        canvas.End();
        // Restarting with uiMatrix puts later Text calls back in normal UI coordinates.
        canvas.Begin(uiMatrix);
        Text("B U L L E T   H E L L", 640, 401, 14, Canvas.Gold, true, true);
    }

    private void Text(string value, int x, int y, int size = 16, Color? color = null, bool bold = false, bool center = false)
    {
        canvas.Text(value, new Vector2(x, y), size, color, bold, center);
    }

    private void Pressed(Rectangle rect)
    {
        pressedRect = rect;
        pressedAt = uiTime;
    }

    private (bool Hover, bool Focused) ControlState(Rectangle rect, bool enabled = true)
    {
        if (!buttonsInteractive || !enabled) return (false, false);
        // buttons.Count is the index this control gets if Clickable adds it. Disabled controls
        // never register, so they take no focus slot.
        bool focused = keyboardFocus == buttons.Count;
        // Hover needs the window active, or smoke set. It is cleared on the focused control so
        // that control does not show both states.
        bool hover = (IsActive || smoke) && rect.Contains(mouse) && !focused;
        return (hover, focused);
    }

    // A focused control shows its focus as brackets, not as another coat of paint drawn over itself.
    private void FocusFrame(Rectangle r, Color ink)
    {
        canvas.Border(r, ink, 2);
        // Each arm is a third of the shorter side, clamped to 6–14 px. A 44×38 button gets 12, and
        // a 20 px tall row gets 6.
        int arm = Math.Clamp(Math.Min(r.Width, r.Height) / 3, 6, 14);
        // The right and bottom anchors sit only 3 px out. The 2 px bars drawn from them reach 5 px
        // past the edge, which matches the 5 px gap on the left and top.
        int left = r.Left - 5, top = r.Top - 5, right = r.Right + 3, bottom = r.Bottom + 3;
        CornerBracket(left, top, true, true, arm, ink);
        CornerBracket(right, top, false, true, arm, ink);
        CornerBracket(left, bottom, true, false, arm, ink);
        CornerBracket(right, bottom, false, false, arm, ink);
    }

    private void CornerBracket(int x, int y, bool armsRight, bool armsDown, int arm, Color ink)
    {
        // Arms pointing left or up start at x - arm + 2, so they end flush with the 2 px vertical
        // bar drawn at x.
        canvas.Rect(new Rectangle(armsRight ? x : x - arm + 2, y, arm, 2), ink);
        canvas.Rect(new Rectangle(x, armsDown ? y : y - arm + 2, 2, arm), ink);
    }

    private void Clickable(Rectangle area, Action act, bool enabled = true, string sound = "ui-click")
    {
        // Returning before Add keeps buttons.Count in step with the index ControlState used for
        // focus.
        if (!enabled || !buttonsInteractive) return;
        buttons.Add((area, act, sound));
    }

    private void PressFlash(Rectangle rect)
    {
        double age = uiTime - pressedAt;
        // The flash lasts 0.16 s and fades linearly from 0.22 opacity, so at age 0.08 it is 0.11.
        // A negative age draws nothing.
        if (rect != pressedRect || age is < 0 or >= .16) return;
        canvas.Rect(rect, Canvas.WithOpacity(Color.White, (float)(.22 * (1 - age / .16))));
    }

    // One fill for both cursor and keyboard, so a focused control reads identically to a hovered one.
    private static Color ControlFill(bool active, bool lit) =>
        active ? ActiveFill : lit ? HoverFill : Canvas.Panel;

    private static Color ControlEdge(bool enabled, bool active, bool hover) =>
        !enabled ? DisabledEdge : active ? Canvas.Green : hover ? Color.Lerp(Canvas.LineColor, Canvas.TextColor, .55f) : Canvas.LineColor;

    private void Button(string label, Rectangle rect, Action action, bool active = false,
        bool primary = false, bool enabled = true, int size = 14, Color? accent = null, string? cap = null)
    {
        label = PadWords(label);
        var (hover, focused) = ControlState(rect, enabled);
        // Primary buttons are filled with the accent colour (gold by default), lightened 16%
        // toward white on hover or focus. Other buttons use the shared control fill.
        Color color = accent ?? Canvas.Gold, fill = primary ?
            hover || focused ? Color.Lerp(color, Color.White, .16f) : color : ControlFill(active, hover || focused);
        canvas.Rect(rect, enabled ? fill : DisabledFill);
        if (!primary) canvas.Border(rect, ControlEdge(enabled, active, hover));
        // Only an enabled, active, non-primary button gets the 4 px green stripe on its left edge.
        if (active && !primary && enabled) canvas.Rect(new(rect.X, rect.Y, 4, rect.Height), Canvas.Green);
        if (focused) FocusFrame(rect, color);
        PressFlash(rect);
        Color textColor = !enabled ? DisabledText : primary ? Canvas.Bg :
            active ? Canvas.Green : Canvas.TextColor;
        // The chip in the label stands where its keycap stands everywhere else; glyph tokens ride
        // inside their sentence
        if (KeyCaps && KeyTail(label) is var split && (split ?? (cap == null ? default((string, string)?) : (label, cap))) is (var stem, var key) &&
            CapName(key) is { Length: > 0 } glyph)
        {
            CapLabel(stem, glyph, rect, size, textColor, primary || focused, PressDip(rect));
        }
        else
        {
            canvas.Text(label, new Vector2(rect.Center.X, rect.Center.Y + PressDip(rect)), size, textColor, primary || focused, true);
        }

        // Primary buttons play the confirm sound and all others play the click sound.
        Clickable(rect, action, enabled, primary ? "ui-confirm" : "ui-click");
    }

    private void Switch(string label, bool value, Rectangle rect, Action flip, int size = 14, bool enabled = true)
    {
        var (hover, focused) = ControlState(rect, enabled);
        canvas.Rect(rect, enabled ? ControlFill(false, hover || focused) : DisabledFill);
        canvas.Border(rect, ControlEdge(enabled, false, hover));
        if (focused) FocusFrame(rect, Canvas.Gold);
        PressFlash(rect);
        int middle = rect.Center.Y;
        // The label shrinks to CapSize only under MenuFixes, when size is larger than CapSize and
        // the text is wider than the row minus 124 px kept for the track and word.
        int labelSize = MenuFixes && size > CapSize &&
            canvas.Measure(label, size, focused).X > rect.Width - 124 ? CapSize : size;
        // Fit still shortens the label if the smaller size is not enough. Vertical centring uses
        // the height at the chosen size.
        canvas.Text(canvas.Fit(label, rect.Width - 124, labelSize), new Vector2(rect.X + 16,
            middle - canvas.Measure(label, labelSize, focused).Y / 2), labelSize, enabled ? Canvas.TextColor : DisabledText, focused);
        // on is value && enabled, so a disabled switch that is on shows a muted track and knob but
        // still reads ON.
        DrawSwitchTrack(rect, value, value && enabled, middle, size);
        Clickable(rect, flip, enabled, "ui-click");
    }

    private void DrawSwitchTrack(Rectangle row, bool value, bool on, int middle, int size)
    {
        // The 46 px track ends 16 px inside the row's right edge and sits 11 px above the centre
        // line.
        var track = new Rectangle(row.Right - 62, middle - 11, 46, CapHeight);
        canvas.Rect(track, on ? new Color(46, 104, 84) : Canvas.Bg);
        canvas.Border(track, on ? Canvas.Green : Canvas.Muted);
        var knob = new Rectangle(KnobX(row, value, track), track.Y + 3, 16, 16);
        canvas.Rect(knob, on ? Canvas.Green : value ? Canvas.Muted : Canvas.WithOpacity(Canvas.Muted, .8f));
        string word = value ? "ON" : "OFF";
        // The word is right-aligned CapSize px left of the track. Its height is always measured
        // from "ON", so ON and OFF share a vertical position.
        int wordX = track.X - CapSize - (int)canvas.Measure(word, size, true).X;
        int wordY = middle - (int)(canvas.Measure("ON", size, true).Y / 2);
        Text(word, wordX, wordY, size, on ? Canvas.Green : Canvas.Muted, true);
    }

    private void DrawWindowed()
    {
        // Windowed-view controls accept input only while a run is playing on the setup page.
        buttonsInteractive = state == "playing" && page == "setup";
        canvas.Border(ArenaFrame, Canvas.LineColor);
        canvas.Rect(SidePanel, Canvas.Panel);
        DrawHeader();
        DrawHud();
        DrawTutorialButtons();
        if (page == "setup")
            DrawSetupOverlay();
        DrawTimeline();
        DrawPageOver(0);
        Text(KeyHints, 26, 799, CapSize, Canvas.Muted);
        // The notice line shows only when it is non-empty, fitted to 1218 px.
        if (notice != "")
            Text(canvas.Fit(notice, 1218, CapSize), 26, 88, CapSize, Canvas.Gold);
    }

    private void DrawHeader()
    {
        Text("DRALALIN", 24, TileSize, 32, Canvas.TextColor, true);
        Text("DODGE CLOSE. SHATTER THE WARD.", 26, 63, CapSize, Canvas.Muted);
        bool withArt = ShowsArts;
        string mode = headerMode.Show(headerMode.Buffer, $"{RunModeLabel}{RunMultiplierTag}  /  {runPlayer}");
        Text(withArt ? canvas.Fit(mode, HeaderArtBox.X - 330, CapSize) : mode, 322, 61, CapSize, Canvas.Muted);
        // The title drops to TileSize only when header art is shown and the title at 24 would
        // overrun the space left of the art box.
        var title = withArt && canvas.Measure(RunTitle, 24, true).X > HeaderArtBox.X - 330 ? TileSize : 24;
        Text(RunTitle, 320, 25, title, Canvas.Gold, true);
        DrawHeaderArt();
        int points = RunScore()["total"];
        AuraText(headerPoints.Show(headerPoints.Buffer, $"{points:N0}"), 862, 42, 32, true);
        Text("AURA THIS RUN", 862, 75, CapSize, Canvas.Muted, false, true);
        Text(headerTime.Show(headerTime.Buffer, $"{sim.Elapsed:0.0}s"), 1097, 42, 32, Canvas.TextColor, true, true);
        // A non-empty invalid string marks the run as unranked, shown in red in place of the time
        // caption.
        bool unranked = invalid != "";
        Text(unranked ? "UNRANKED" : "ACTIVE TIME", 1097, 75, CapSize, unranked ? Canvas.Red : Canvas.Muted, center: true);
        canvas.Rect(new Rectangle(HandArrows, 124, 370, 28), Canvas.WithOpacity(new Color(17, 24, 29), .76f));
        string arena = canvas.Fit(headerArena.Show(headerArena.Buffer, $"{RunArena}  /  {RunModeLabel}"), 350, CapSize);
        Text(arena, 52, 130, CapSize, Canvas.Muted);
        // Rotation in radians is converted to degrees and reduced by Measures.Mod with 360, then
        // printed as three digits.
        double heading = Measures.Mod(rotation * 180 / Math.PI, 360);
        Text($"{heading:000}°  /  {renderer.Zoom:0.00}x", 763, 132, CapSize, Canvas.Muted);
    }

    private void DrawSetupOverlay()
    {
        // Paused takes precedence over result. The result panel waits for ResultReady, and the
        // countdown banner needs no tutorial, a positive countdown and no transformation in
        // progress.
        if (state == "paused") DrawPaused();
        else if (state == "result")
        {
            if (ResultReady) DrawResult();
        }
        else if (!runTutorial && sim.Countdown > 0 && sim.TransformationRemaining <= 0)
        {
            canvas.Rect(new Rectangle(230, 340, 480, 110), Canvas.WithOpacity(Canvas.Bg, .78f));
            Text(sim.Phase.Name, 470, 369, 24, Canvas.Gold, true, true);
            // Math.Ceiling makes 2.3 seconds left read as 3.
            Text($"READY  /  {Math.Ceiling(sim.Countdown)}", 470, 410, TileSize, Canvas.TextColor, true, true);
        }
    }


    private void DrawPage()
    {
        Action draw;
        switch (page)
        {
            case "board": draw = DrawLeaderboard; break;
            case "archive": draw = DrawPastRuns; break;
            case "options": draw = DrawOptions; break;
            case "keys": draw = DrawKeyModal; break;
            case "road": draw = DrawRoadMenu; break;
            case "shop": draw = DrawShop; break;
            case "achievements": draw = DrawAchievementsPage; break;
            case "glimmer": draw = DrawGlimmerOverShop; break;
            default: draw = null; break;
        }
        // Pages in this group clear the hit areas registered earlier in the frame, so only their
        // own controls respond.
        if (draw != null) { buttons.Clear(); draw(); return; }
        switch (page)
        {
            case "restart": case "quit": draw = DrawConfirm; break;
            case "practice": draw = DrawPracticeModal; break;
            case "arts": draw = DrawArtPicker; break;
            case "info": draw = DrawMechanics; break;
            case "name": draw = DrawNameModal; break;
            case "account": draw = DrawAccountPage; break;
            case "backup": draw = DrawBackupPage; break;
            case "remove": draw = DrawRemovePage; break;
            default: draw = null; break;
        }
        // Pages in this group draw over the screen without clearing, so controls registered
        // earlier stay clickable beside them. An unknown page draws nothing.
        draw?.Invoke();
    }

    /// <summary>
    /// The shop is drawn as a backdrop, and its hit areas are then cleared so only the glimmer
    /// page's controls respond.
    /// </summary>
    private void DrawGlimmerOverShop() { DrawShop(); buttons.Clear(); DrawGlimmerPage(); }

    /// <summary>
    /// The movement keys are joined in up, left, down, right order from the bindings table.
    /// </summary>
    private string MoveKeys => $"{bindings!["up"]}{bindings["left"]}{bindings["down"]}{bindings["right"]}";

    private string StatusText(string separator)
    {
        var parts = new List<string>(sim.Status.Count);
        foreach (var (name, time) in sim.Status)
        {
            // Each status reads as its upper-cased name and remaining seconds, for example "SLOW
            // 1.5s", joined by the caller's separator.
            parts.Add($"{name.ToUpperInvariant()} {time:0.0}s");
        }
        return string.Join(separator, parts);
    }

    /// <summary>
    /// A slot starts at 24 + i × slot (truncated) and leaves a 6 px gap. With four phases, slot is
    /// 225, so the slots start at 24, 249, 474 and 699 and are each 219 px wide.
    /// </summary>
    private static (int Left, int Width) TimelineSlot(int i, float slot) =>
        (24 + (int)(i * slot), (int)slot - 6);

    private void DrawTimeline()
    {
        // Outside the menu, a tutorial run shows chapters in place of boss phases.
        if (state != "menu" && runTutorial) { DrawChapterTimeline(); return; }
        DrawPhaseTimeline();
    }

    private void DrawChapterTimeline()
    {
        int count = coach.Titles.Count;
        float slot = 900f / count;
        for (int i = 0; i < count; i++)
        {
            var (x, w) = TimelineSlot(i, slot);
            // Chapters below LampLit show green. The current chapter shows gold unless the coach
            // has finished.
            bool done = i < coach.LampLit, current = i == coach.Chapter && !coach.Finished;
            canvas.Rect(new(x, 744, w, 4), done ? Canvas.Green * .65f : current ? Canvas.Gold : Canvas.LineColor);
            Text(canvas.Fit($"{i + 1:00} {coach.Titles[i]}", w, CapSize), x, 755, CapSize, current ? Canvas.Gold : Canvas.Muted);
        }
    }

    private void DrawPhaseTimeline()
    {
        var phases = sim.Encounter.Phases;
        bool preview = state == "menu";
        // The menu preview highlights the practice phase in practice mode and otherwise phase 0.
        // During a run, the live phase index is used.
        int current = preview ? settings.Mode == "practice" ? settings.Phase : 0 : sim.PhaseIndex;
        float slot = 900f / phases.Length;
        for (int i = 0; i < phases.Length; i++)
        {
            var (x, w) = TimelineSlot(i, slot);
            canvas.Rect(new(x, 744, w, 4), Canvas.LineColor);
            if (i < current)
                canvas.Rect(new(x, 744, w, 4), Canvas.Green * .65f);
            else if (i == current)
            {
                double progress = sim.PhaseTime / sim.PhaseLength;
                // The preview fills the whole current bar. During a run the fill is capped at 1
                // and is at least 4 px, so 30 s of 60 s in a 219 px slot fills 109 px.
                canvas.Rect(new(x, 744, preview ? w : Math.Max(4, (int)(Math.Min(progress, 1) * w)), 4), Canvas.Gold);
                if (!preview) WardMarks(new(x, 744, w, 4));
            }
            string name = $"{i + 1:00} {phases[i].Name.ToUpperInvariant()}";
            Text(canvas.Fit(name, w, CapSize), x, 755, CapSize, i == current ? Canvas.Gold : Canvas.Muted);
            // The preview shows each phase's authored duration. During a run, the length comes
            // from sim.PhaseLengthOf.
            Text($"{(preview ? phases[i].Duration : sim.PhaseLengthOf(i)):0}s", x, 774, CapSize, Canvas.Muted);
        }
    }
}
#pragma warning restore
