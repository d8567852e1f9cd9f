/*
 * Draws three front modals (practice settings, the boss field guide and the player-name entry) and
 * runs the in-game HUD layout editor. Each modal redraws every frame and registers buttons whose
 * callbacks change settings or guide state, usually followed by SaveSettings. The HUD editor
 * shares state across frames through the hud* fields: EditHud opens it, EditorPointer routes each
 * frame's mouse input to PressHud, DragPanel, MoveHud, ResizeHud or DropHud, and FinishHudEdit
 * closes it. Widget draws each tile into its box and records that box in hudRects, and the pointer
 * code hit-tests against those boxes on the next frame.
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

namespace DralaLin;

public sealed partial class ArenaGame : Game
{
    private void DrawPracticeModal()
    {
        // Builds the practice screen from settings. Every control writes straight into settings
        // and saves, so the modal holds no draft state of its own.
        FrontModal("PRACTICE SETTINGS", "No Aura rewards. Your performance is recorded for learning.");
        (string key, string label, int value, int step)[] fields =
        {
            ("health", "HEALTH", settings.Health, 50),
            ("defense", "DEFENSE", settings.Defense, 5),
            ("speed", "SPEED", settings.Speed, 5),
            ("vitality", "VITALITY", settings.Vitality, 5)
        };
        for (int i = 0; i < fields.Length; i++)
        {
            (string key, string label, int value, int step) = fields[i];
            // Two-column grid: i % 2 picks the column and i / 2 the row. For example, i = 3
            // (vitality) gives column 1 and row 1, so x = 654 and y = 308.
            int column = i % 2;
            int row = i / 2;
            int x = 304 + column * 350;
            int y = 230 + row * 78;
            Text(label, x, y, CapSize, NoteInk, true);
            Text(value.ToString(), x, y + 24, 24, Canvas.TextColor, true);
            // The lambdas capture the per-iteration key and step, so each button changes only its
            // own stat by that stat's step, for example 50 for health.
            Button("-", new Rectangle(x + 190, y + CapSize, 48, HandArrows), () => ChangeStat(key, -step), false, false, true, 14);
            Button("+", new Rectangle(x + 246, y + CapSize, 48, HandArrows), () => ChangeStat(key, step), false, false, true, 14);
        }
        Text("STARTING PHASE", 304, 400, CapSize, NoteInk, true);
        Button("<", new Rectangle(304, 433, 48, 38), () => CyclePhase(-1), false, false, true, 14);
        // Shows the one-based phase number, the total phase count and the current phase name,
        // fitted to 490 wide so long names don't overrun the arrows.
        Text(canvas.Fit($"{settings.Phase + 1} / {catalog.Encounters[settings.Encounter].Phases.Length}  {catalog.Encounters[settings.Encounter].Phases[settings.Phase].Name}", 490, 18), 640, 451, 18, Canvas.TextColor, true, true);
        Button(">", new Rectangle(928, 433, 48, 38), () => CyclePhase(1), false, false, true, 14);
        DrawPhaseStrip(catalog.Encounters[settings.Encounter], settings.Phase, new Rectangle(304, 478, 672, 8), index =>
        {
            // Clicking a segment of the strip jumps straight to that phase and saves it.
            settings.Phase = index;
            SaveSettings();
        });
        Switch("LOOP PHASE", settings.Loop, new Rectangle(304, 495, 322, 44), () =>
        {
            settings.Loop = !settings.Loop;
            SaveSettings();
        }, 14);
        Switch("NO DEATH", settings.NoDeath, new Rectangle(654, 495, 322, 44), () =>
        {
            settings.NoDeath = !settings.NoDeath;
            SaveSettings();
        }, 14);
        Choice("ART",
            Art.Named(settings.PracticeArt)?.Name.ToUpperInvariant() ?? "NONE",
            new Rectangle(304, 609, 322, 44),
            CyclePracticeArt);
        // Speed steps through a fixed list of tempos.
        Choice("SPEED", $"{settings.Tempo:0.##}x", new Rectangle(304, 561, 322, 44), () =>
        {
            double[] pace = { 0.5, 0.75, 1, 1.25 };
            // Advances to the next listed tempo and wraps at the end: 1 becomes 1.25, and 1.25
            // wraps to 0.5. A tempo not in the list gets index -1 from IndexOf, so it restarts at
            // 0.5.
            settings.Tempo = pace[(Array.IndexOf(pace, settings.Tempo) + 1) % pace.Length];
            SaveSettings();
        });
        Phase[] practicePhases = catalog.Encounters[settings.Encounter].Phases;
        // The start offset adds up the durations of all earlier phases, so with phases of 30, 40
        // and 50 seconds and phase index 2, it reads "50s phase / starts 70s into 120s fight".
        Text($"{practicePhases[settings.Phase].Duration:0}s phase / starts {practicePhases.Take(settings.Phase).Sum(p => p.Duration):0}s into {practicePhases.Sum(p => p.Duration):0}s fight", 654, 622, 14, PracticeBlue);
        Button("RESET PRACTICE", new Rectangle(654, 561, 322, 44), () =>
        {
            // Puts every practice option back to fixed values, including the phase, both switches
            // and the tempo, and saves once at the end.
            settings.Health = 800;
            settings.Defense = 30;
            settings.Speed = 50;
            settings.Vitality = HandArrows;
            settings.Phase = 0;
            settings.Loop = false;
            settings.NoDeath = false;
            settings.Tempo = 1;
            SaveSettings();
        }, false, false, true, CapSize);
    }
    private void DrawMechanics()
    {
        Encounter boss = catalog.Encounters[guideBoss];
        // Clamps the phase index first, because the selected boss may have fewer phases than the
        // one viewed before.
        guidePhase = Math.Clamp(guidePhase, 0, boss.Phases.Length - 1);
        Phase phase = boss.Phases[guidePhase];
        // The basics guide replaces this page entirely, but only after the index above is clamped.
        if (guideBasics)
        {
            DrawBasicsGuide();
            return;
        }
        FrontModal("FIELD GUIDE / " + boss.Short, FewerWords ? "" : "Read the tell. This reference is always here after training.");
        MenuArrow(-1, new Rectangle(165, 330, 76, 125), () => CycleGuideBoss(-1));
        MenuArrow(1, new Rectangle(1039, 330, 76, 125), () => CycleGuideBoss(1));
        if (KeyCaps)
        {
            KeyRow(640, 752, false,
                new Cap("<>", "Bosses"),
                new Cap("PGUP PGDN", "Phases"));
        }
        else
        {
            Text("Left / Right: bosses   /   PgUp / PgDn: phases   /   Tab: controls", 640, 746, 14, NoteInk, false, true);
        }
        Button("MECHANICS", new Rectangle(620, 660, 154, 38), () =>
        {
            guideBasics = true;
            SetGuideSection(0);
        }, false, false, true, CapSize);
        DrawBossPortrait(boss.Key, new Vector2(367, 295), MenuFixes ? 170 : 126);
        Text($"PHASE {guidePhase + 1} / {boss.Phases.Length}  /  {phase.Duration:0}s", 468, 235, CapSize, MenuAccent, true);
        canvas.Wrap(phase.Name, new Vector2(468, 263), 490, 24, Canvas.TextColor, true);
        canvas.Wrap(phase.Description, new Vector2(468, 312), 480, 16, Canvas.Muted);
        canvas.Line(new Vector2(304, 399), new Vector2(976, 399), Canvas.LineColor);
        Text("YOUR RESPONSE", 304, 422, CapSize, Canvas.Green, true);
        canvas.Wrap(phase.Hint, new Vector2(304, 448), 660, TileSize, Canvas.TextColor);
        DrawPhaseStrip(boss, guidePhase, new Rectangle(304, 524, 672, 8), index =>
        {
            // Changing phase clears the keyboard focus and the registered buttons, so hit areas
            // from the old layout can't fire before the next redraw.
            guidePhase = index;
            keyboardFocus = -1;
            buttons.Clear();
        });
        if (!FewerWords)
        {
            Text("REFERENCE", 304, 548, CapSize, Canvas.Gold, true);
            canvas.Wrap("Open Mechanics for controls, Resonance, the Aura Ward, the arts, afflictions and the Omen road.",
                new Vector2(304, 578), 660, 14, Canvas.Muted);
        }
        Button("< PHASE", new Rectangle(304, 660, 146, 38), () => ChangeGuidePhase(-1), false, false, true, CapSize);
        Button("PHASE >", new Rectangle(462, 660, 146, 38), () => ChangeGuidePhase(1), false, false, true, CapSize);
    }

    private void DrawNameModal()
    {
        // Picks one of three modes: renaming when renamingPlayer is set; a local offline player
        // when Kinds is on and a pending player exists; otherwise a new challenger. The title, the
        // hint and the save label all follow this choice.
        bool rename = renamingPlayer != "";
        bool local = !rename && Kinds && pendingPlayer != "";
        FrontModal(rename ? "CHANGE NAME" : local ? "NAME YOUR PLAYER" : "NEW CHALLENGER",
            rename ? "A new name for " + renamingPlayer + " on this computer. Its progress stays with it."
            : local ? "An offline player: its name and progress stay on this computer."
            : AskAfterTutorial
                ? (FewerWords
                    ? "Back it up or keep it offline after Keeper Wren's tutorial."
                    : "Choose a name. After Keeper Wren's tutorial you choose: backed up by an account, or kept on this computer.")
                : (FewerWords
                    ? "An existing name opens that player's progress."
                    : "Choose a local player name. An existing name opens that player's progress."));
        Text("PLAYER NAME", 320, 285, CapSize, Canvas.Gold, true);
        canvas.Rect(new Rectangle(320, 319, 640, 64), Canvas.Bg);
        canvas.Border(new Rectangle(320, 319, 640, 64), Canvas.Gold);
        DrawCaretText(nameDraft, nameCaret, true, new Vector2(340, 339), 24, 600, Canvas.TextColor, true);
        // The name field is only clickable when buttons are interactive and the caret is shown.
        if (buttonsInteractive && CaretOn)
        {
            buttons.Add((new Rectangle(320, 319, 640, 64), () =>
            {
                // Places the caret from the pointer's x relative to the text start at 340, using
                // the same size 24 and bold measure as the text drawn above.
                nameCaret = CaretAt(nameDraft, mouse.X - 340, 24, bold: true);
            }, "ui-click"));
        }
        Text(KeyCaps ? "Up to 18 characters." : local ? "Up to 18 characters. Enter saves; Esc goes back to the question." : "Up to 18 characters. Enter saves; Esc cancels.", 320, 410, 14, NoteInk);
        if (nameError != "") Text(nameError, 320, 440, 14, Canvas.Red);
        Button(rename ? "SAVE NAME" : "SAVE PLAYER", new Rectangle(320, 490, 640, 50), SaveNewPlayer, false, true, true, 18, cap: "ENTER");
    }

    // ===== Customisable HUD =====

    private bool HudDragV2 => renderer.Anim.On("hud_editor_drag");

    /// <summary>
    /// The full back-buffer area in 1280x820 UI units, which can reach past the scaled viewport on
    /// any side. For example, a viewport at x = 160 with width 1280 (scale 1) in a 1600-wide buffer
    /// gives a left of -160 and a right of 1440.
    /// </summary>
    private Rectangle HudArea
    {
        get
        {
            Rectangle vp = UiViewport();
            double scale = vp.Width / 1280d;
            double scaleY = vp.Height / 820d;
            // On a wider-than-16:9 window the background extends past the scale-1 safe area;
            // everything placeable (boxes, the settings window, the guide) belongs on it.
            Microsoft.Xna.Framework.Graphics.PresentationParameters pp = GraphicsDevice.PresentationParameters;
            int left = (int)Math.Floor(-vp.X / scale);
            int top = (int)Math.Floor(-vp.Y / scaleY);
            int right = (int)Math.Ceiling((pp.BackBufferWidth - vp.X) / scale);
            int bottom = (int)Math.Ceiling((pp.BackBufferHeight - vp.Y) / scaleY);
            return new Rectangle(left, top, right - left, bottom - top);
        }
    }

    private void ClampHudPanel()
    {
        // Clamps width and height first, because the X and Y bounds depend on the size just
        // clamped. The panel keeps at least 280 by 480 and a 16-unit margin from the area's edges.
        Rectangle area = HudArea;
        // The inspector pins its top to 112; its size and position stay inside the visible area.
        hudPanel.Width = Math.Clamp(hudPanel.Width, 280, Math.Max(280, area.Width - 32));
        hudPanel.Height = Math.Clamp(hudPanel.Height, 480, Math.Max(480, area.Bottom - 128));
        hudPanel.X = Math.Clamp(hudPanel.X, area.Left + 16, area.Right - hudPanel.Width - 16);
        hudPanel.Y = Math.Clamp(hudPanel.Y, 112, Math.Max(112, area.Bottom - hudPanel.Height - 16));
    }

    // No row may be left without its own style: an untouched row gets its built-in default
    // (cached, so every caller sees the same object).
    private HudStyle Style(string key) => settings.HudStyles.GetValueOrDefault(key) ?? DefaultStyle(key);

    /// <summary>
    /// Builds each key's default at most once and keeps it in builtDefaults, so repeated calls
    /// return the same instance.
    /// </summary>
    private HudStyle DefaultStyle(string key)
    {
        if (!builtDefaults.TryGetValue(key, out HudStyle built))
        {
            built = HudLayout.Default(key);
            builtDefaults[key] = built;
        }
        return built;
    }

    private void SetStyle(string key, HudStyle value)
    {
        // Every stored style goes through HudLayout.Validate before it is kept and saved.
        settings.HudStyles[key] = HudLayout.Validate(key, value);
        SaveSettings();
    }

    /// <summary>
    /// Any colour name not listed, including an empty one, draws in gold.
    /// </summary>
    private Color HudColor(string name) => name switch
    {
        "mint" => Canvas.Green,
        "white" => Canvas.TextColor,
        "blue" => new Color(153, CardRoadTop, 255),
        "purple" => new Color(209, 171, 255),
        "rose" => new Color(247, 165, 179),
        _ => Canvas.Gold
    };

    // Whether a tile is still at its shipped position and style
    private bool HudIsDefault(string key)
    {
        // Any stored position counts as moved. A tile with no stored style but no position is
        // default.
        if (settings.HudPositions.ContainsKey(key)) return false;
        if (!settings.HudStyles.TryGetValue(key, out HudStyle s)) return true;
        HudStyle shipped = DefaultStyle(key);
        // Compares field by field against the cached shipped style. A style that carries a custom
        // box is never treated as default.
        bool same = s.Visible == shipped.Visible && s.Scale == shipped.Scale && s.Opacity == shipped.Opacity
                    && s.Background == shipped.Background && s.Color == shipped.Color && s.Border == shipped.Border
                    && !HudLayout.HasBox(s);
        // HiddenInfo is compared as a set, so order and duplicates don't matter, and null counts
        // as empty on both sides.
        return same
               && new HashSet<string>(s.HiddenInfo ?? Array.Empty<string>())
                   .SetEquals(shipped.HiddenInfo ?? Array.Empty<string>());
    }

    private void EditHud()
    {
        // Opening the editor during play pauses the round first.
        if (state == "playing")
        {
            // Dragging over a live round is unplayable. The round pauses, exactly as Escape
            // does; the editor's Resume returns to it.
            Pause("Paused challenge — not ranked.");
        }
        page = "setup";
        hudEditing = true;
        hudInspector = true;
        // Clears the selection, drags, pending press, resize corner and snap guides, and the
        // buttons from the previous page, so nothing left over from an earlier session acts on the
        // first frame.
        hudSelected = hudDragging = panelDrag = hudPending = "";
        hudCorner = -1;
        hudSnapX = hudSnapY = null;
        buttons.Clear();
        // The scaled-box Layout panel needs a height of 654.
        if (HudBoxes) hudPanel.Height = Math.Max(hudPanel.Height, 654);
        ClampHudPanel();
    }

    /// <summary>
    /// Clearing both dictionaries makes Style fall back to the defaults and HudIsDefault return
    /// true for every key.
    /// </summary>
    private void ResetHud()
    {
        // Back to the shipped arrangement, without confirmation.
        settings.HudStyles.Clear();
        settings.HudPositions.Clear();
        SaveSettings();
    }

    /// <summary>
    /// Drops any drag in progress, returns to the options root and saves, so changes made without a
    /// drop are still stored.
    /// </summary>
    private void FinishHudEdit()
    {
        hudEditing = false;
        hudDragging = panelDrag = hudPending = "";
        hudCorner = -1;
        hudSnapX = hudSnapY = null;
        page = "options";
        optionSection = "root";
        buttons.Clear();
        SaveSettings();
    }

    // First look at the pointer while the editor is up. Returns true if it took the pointer
    // this frame.
    private bool EditorPointer(MouseState pointer)
    {
        // Only acts while the editor is open on the setup page; otherwise the pointer goes to
        // ordinary handling.
        if (!(hudEditing && page == "setup")) return false;
        // The panel can be reopened bigger than the running window: settle it back on
        // screen every frame, exactly as the opening path already does.
        ClampHudPanel();
        // Order matters: a release ends everything first, then a fresh press (the button was up
        // last frame) is classified, and only after that do held drags continue.
        if (pointer.LeftButton == ButtonState.Released)
        {
            return DropHud();
        }
        if (previousMouse.LeftButton == ButtonState.Released)
        {
            bool? press = PressHud();
            // A null from PressHud falls through, so a press that just selected a box can start a
            // pending drag in the same frame.
            if (press is bool taken) return taken;
        }
        if (panelDrag != "")
        {
            DragPanel();
            return true;
        }
        // A pending press becomes a drag once the pointer is more than 4 units from where it was
        // pressed (distance squared above 16).
        if (hudPending != "" && hudDragging == ""
            && Vector2.DistanceSquared(mouse, hudPressAt) > 16)
        {
            hudDragging = hudPending;  // dragging starts only once the pointer moves
        }
        if (hudDragging == "" || !hudRects.ContainsKey(hudDragging))
        {
            return hudPending != "";  // swallow clicks meant for boxes
        }
        // hudCorner is set only by a press on a resize handle. Otherwise the held box follows the
        // pointer.
        if (hudCorner >= 0) ResizeHud(hudDragging);
        else MoveHud(hudDragging);
        return true;
    }

    // Releasing ends a drag; a finished move or resize is saved
    private bool DropHud()
    {
        // Returns false when nothing was in progress, so the release still reaches ordinary
        // buttons.
        if (hudDragging == "" && panelDrag == "" && hudPending == "") return false;
        // A press that never moved leaves only hudPending set, so it is cleared without saving.
        bool edited = hudDragging != "" || panelDrag != "";
        hudDragging = panelDrag = hudPending = "";
        hudCorner = -1;
        hudSnapX = hudSnapY = null;
        if (edited) SaveSettings();
        return true;
    }

    private void MoveHud(string key)
    {
        Rectangle current = hudRects[key];
        // Subtracting hudGrab keeps the pointer at the same spot inside the box where it was
        // grabbed.
        Vector2 raw = mouse - hudGrab;
        Rectangle candidate = new((int)raw.X, (int)raw.Y, current.Width, current.Height);
        hudSnapX = hudSnapY = null;
        // Snapping runs only with the newer drag behaviour and when free placement is off. The
        // guides are cleared beforehand, so none remain when snapping is skipped.
        if (HudDragV2 && !HudFree)
        {
            candidate = SnapHud(key, candidate);
        }
        // The final position comes from HudLayout.Move given the current rect, the HUD area and
        // the candidate corner.
        settings.HudPositions[key] = HudLayout.Move(current, HudArea,
            new Vector2(candidate.X, candidate.Y));
    }

    private void ResizeHud(string key)
    {
        // Scaled-box mode has its own resize. This path scales the tile's base size uniformly
        // around the anchor corner.
        if (HudBoxes) { ResizeHudBox(key); return; }
        Rectangle area = HudArea;
        (int width, int height, int _, bool _) = HudLayout.Dimensions(key, area.Height);
        // Resizing follows proportion: the larger axis leads, for every tile shape.
        Vector2 drag = mouse - hudAnchor;
        // Takes the larger of the drag-to-base ratios, clamps it to 0.6–1.6 and rounds it to steps
        // of 0.05. For example, a base of 200x100 dragged by (250, 90) gives max(1.25, 0.9) =
        // 1.25, so the tile becomes 250x125.
        double factor = Math.Round(Math.Clamp(Math.Max(Math.Abs(drag.X) / width, Math.Abs(drag.Y) / height), 0.6, 1.6) * 20) / 20;
        int nw = (int)(width * factor), nh = (int)(height * factor);
        // A negative drag on an axis grows the box back from the anchor instead of forward.
        int nx = drag.X < 0 ? (int)hudAnchor.X - nw : (int)hudAnchor.X;
        int ny = drag.Y < 0 ? (int)hudAnchor.Y - nh : (int)hudAnchor.Y;
        // The scale is stored in the style and the box in the positions, so both dictionaries
        // change together.
        settings.HudStyles[key] = HudLayout.Validate(key, Style(key) with { Scale = factor });
        settings.HudPositions[key] = HudLayout.Move(new Rectangle(nx, ny, nw, nh), area,
            new Vector2(nx, ny));
    }

    // Magnet alignment: while moving, the box's edges and center look for matching marks,
    // and the nearest one within a few pixels pulls the whole box.
    private Rectangle SnapHud(string key, Rectangle box)
    {
        (List<int> xs, List<int> ys) = HudSnapMarks(key);
        // The box's edges and center line look for matching marks; each axis snaps on its own
        (int dx, int? gx) = Catch(new[] { box.Left, box.Right, box.Center.X }, xs);
        (int dy, int? gy) = Catch(new[] { box.Top, box.Bottom, box.Center.Y }, ys);
        // Records which marks caught, for drawing guides. A null means that axis did not snap.
        hudSnapX = gx;
        hudSnapY = gy;
        box.Offset(dx, dy);
        return box;
    }

    private static (int delta, int? guide) Catch(int[] edges, List<int> marks)
    {
        // Only marks strictly closer than 7 units qualify. Across all edges, the single closest
        // mark wins, and on a tie the first one found stays.
        int best = 7;  // the farthest a mark can be and still grab
        int delta = 0;
        int? guide = null;
        foreach (int edge in edges)
        {
            foreach (int mark in marks)
            {
                // Example: edges at 100, 180 and 140 with marks at 105 and 143. The left edge
                // first catches 105 (distance 5), then the centre catches 143 (distance 3), giving
                // a delta of 3 and a guide of 143.
                if (Math.Abs(mark - edge) < best)
                {
                    best = Math.Abs(mark - edge);
                    delta = mark - edge;
                    guide = mark;
                }
            }
        }
        return (delta, guide);
    }

    // Corners are numbered 0..3 clockwise from the top left; 3 - corner is the anchor
    private static Vector2 Corner(Rectangle r, int corner) =>
        new(corner % 2 == 0 ? r.Left : r.Right, corner < 2 ? r.Top : r.Bottom);

    /// <summary>
    /// By Corner's formula, 0 is top-left, 1 top-right, 2 bottom-left and 3 bottom-right. The first
    /// corner within 8 units (distance squared 64) is returned.
    /// </summary>
    private static int? CornerAt(Rectangle r, Vector2 at)
    {
        for (int corner = 0; corner < 4; corner++)
        {
            if (Vector2.DistanceSquared(Corner(r, corner), at) <= 64)
                return corner;
        }
        return null;
    }

    // null = nothing taken here, let ordinary clicking handle it
    private bool? PressHud()
    {
        if (hudInspector)
        {
            // The resize grip is the square of TileSize at the inspector's bottom-right. It is
            // checked before the header, so the grip wins where the two overlap.
            Rectangle grip = new(hudPanel.Right - TileSize, hudPanel.Bottom - TileSize, TileSize, TileSize);
            if (grip.Contains(mouse))
            {
                panelDrag = "resize";
                // Stores the pointer's offset from the panel size, so DragPanel's mouse -
                // panelGrab yields the new width and height directly.
                panelGrab = mouse - new Vector2(hudPanel.Width, hudPanel.Height);
                return true;
            }
        }
        if (hudInspector)
        {
            Rectangle header = new(hudPanel.X, hudPanel.Y, hudPanel.Width, 34);
            if (header.Contains(mouse))
            {
                panelDrag = "move";
                panelGrab = mouse - new Vector2(hudPanel.X, hudPanel.Y);
                return true;
            }
        }
        // Presses on a button or elsewhere on the inspector return false, so the button handles
        // them and boxes behind the panel are not selected.
        if (buttons.Any(b => b.Item1.Contains(mouse)) || hudInspector && hudPanel.Contains(mouse))
            return false;
        if (HudDragV2 && hudSelected != "" && hudRects.TryGetValue(hudSelected, out Rectangle box))
        {
            // Resize handles are offered only on the already selected box. The opposite corner (3
            // - c) stays fixed as the anchor.
            int? corner = HudHandleAt(box, mouse);
            if (corner is int c)
            {
                hudPending = hudDragging = hudSelected;
                hudCorner = c;
                hudAnchor = Corner(box, 3 - c);
                hudResizeStart = box;
                hudPressAt = mouse;
                hudResizeZoom = HudLayout.BoxScale(hudSelected, HudArea, Style(hudSelected));
                return true;
            }
        }
        // Picks the last box containing the pointer.
        string hit = TopmostAt(hudRects, mouse);
        if (hit != null)
        {
            hudSelected = hit;
            if (HudDragV2)
            {
                // The box moves only once the pointer travels a few pixels: a still
                // press followed by release changes nothing
                hudPending = hit;
                hudPressAt = mouse;
            }
            else
            {
                hudDragging = hit;
            }
            Rectangle r = hudRects[hit];
            hudGrab = mouse - new Vector2(r.X, r.Y);
        }
        else
        {
            hudSelected = "";  // clicking bare background deselects
        }
        // Both a box hit and a miss return null, so EditorPointer continues and decides from
        // hudPending whether it keeps the pointer.
        return null;
    }

    // Drags the inspector itself; its contents reflow on the next edit frame
    private void DragPanel()
    {
        Vector2 at = mouse - panelGrab;
        if (panelDrag == "move")
        {
            hudPanel.X = (int)at.X;
            hudPanel.Y = (int)at.Y;
        }
        else
        {
            hudPanel.Width = (int)at.X;
            hudPanel.Height = (int)at.Y;
        }
        // Both moving and resizing end with a clamp, which keeps the panel inside HudArea and at
        // least at its minimum size.
        ClampHudPanel();
    }

    private static string TopmostAt(Dictionary<string, Rectangle> rects, Vector2 point)
    {
        string hit = null;
        foreach ((string key, Rectangle rect) in rects)
        {
            if (rect.Contains(point)) hit = key;  // later entries draw later, so they sit on top
        }
        return hit;
    }

    private void Widget(string key)
    {
        HudStyle style = Style(key);
        // A hidden tile is neither drawn nor recorded in hudRects this frame.
        if (!style.Visible) return;
        Rectangle area = HudArea;
        Rectangle box = HudBox(key);
        hudRects[key] = box;
        (int width, int height, _, _) = HudLayout.Dimensions(key, area.Height);
        // By default, content laid out at the tile's base size is stretched non-uniformly to fill
        // the box, then moved to the box's position.
        Matrix pivot = Matrix.CreateScale(box.Width / (float)width, box.Height / (float)height, 1f)
                       * Matrix.CreateTranslation(box.X, box.Y, 0);
        // The transform changes, so the current batch must end before a new one starts with this
        // pivot.
        canvas.End();
        // Scaled-box mode draws the contents at their real size inside the box
        bool scaled = HudBoxes && HudLayout.HasBox(style);
        if (scaled)
        {
            // In scaled mode the box uses one uniform zoom, and the content area becomes the box
            // divided by that zoom. Content keeps its proportions, and a larger box shows more
            // room.
            float cf = (float)HudLayout.BoxScale(key, area, style);
            width = (int)Math.Round(box.Width / cf);
            height = (int)Math.Round(box.Height / cf);
            pivot = Matrix.CreateScale(cf, cf, 1f) * Matrix.CreateTranslation(box.X, box.Y, 0);
        }
        canvas.Begin(pivot * uiMatrix);
        canvas.Opacity = (float)style.Opacity;
        Rectangle content = new(0, 0, width, height);
        Color ground = Canvas.WithOpacity(Canvas.Bg, (float)style.Background);
        canvas.Rect(content, ground);
        if (scaled) DrawBoxContents(key, content, style);
        else DrawWidgetContents(key, content, style);
        if (style.Border > 0)
            canvas.Border(content, Canvas.WithOpacity(HudColor(style.Color), (float)style.Border));
        // Opacity is restored before the batch ends, so later drawing is not faded.
        canvas.Opacity = 1;
        canvas.End();
        // The edit frame is drawn back in plain UI space, so outlines and handles keep a fixed
        // size however the tile is scaled.
        canvas.Begin(uiMatrix);
        if (hudEditing) HudEditFrame(key, box);
    }

    // Outline, handles and name tag of a box while the editor is open.
    private void HudEditFrame(string key, Rectangle r)
    {
        // Colour priority: dragging draws white, then selected draws gold, then hovered draws sea.
        // Hover is only considered when the box is neither dragged nor selected.
        bool active = hudDragging == key;
        bool sel = hudSelected == key;
        bool hot = !active && !sel && hudHovered == key;
        bool held = active || sel;
        Color ink = active ? Canvas.TextColor :
            sel ? Canvas.Gold :
            hot ? Canvas.Sea :
            Canvas.WithOpacity(Canvas.Muted, 0.5f);
        canvas.Border(r, ink, held ? 2 : 1);
        if (held)
        {
            CornerHandle(r.Left, r.Top, ink);
            CornerHandle(r.Right, r.Top, ink);
            CornerHandle(r.Left, r.Bottom, ink);
            CornerHandle(r.Right, r.Bottom, ink);
            // Scaled-box mode also shows edge-midpoint handles.
            if (HudBoxes)
            {
                CornerHandle(r.Left, r.Center.Y, ink);
                CornerHandle(r.Right, r.Center.Y, ink);
                CornerHandle(r.Center.X, r.Top, ink);
                CornerHandle(r.Center.X, r.Bottom, ink);
            }
        }
        if (!(held || hot)) return;
        string chip = HudLayout.Label(key).ToUpperInvariant();
        Vector2 at = canvas.Measure(chip, CapSize, true);
        int pillH = (int)at.Y + 4;
        // The name tag sits just above the box unless that would go above the HUD area's top, in
        // which case it is drawn inside the box's top edge.
        int pillY = r.Y - pillH >= HudArea.Top + 2 ? r.Y - pillH : r.Y + 2;
        Rectangle pill = new(r.X, pillY, (int)at.X + CapSize, pillH);
        canvas.Rect(pill, ink);
        Text(chip, pill.X + 6, pill.Y + 2, CapSize, Canvas.Bg, true);
    }

    /// <summary>
    /// An 8x8 background square behind a 6x6 ink square, which leaves a 1-unit outline so the
    /// handle stays visible on any colour.
    /// </summary>
    private void CornerHandle(int x, int y, Color ink)
    {
        canvas.Rect(new Rectangle(x - 4, y - 4, 8, 8), Canvas.Bg);
        canvas.Rect(new Rectangle(x - 3, y - 3, 6, 6), ink);
    }
}
