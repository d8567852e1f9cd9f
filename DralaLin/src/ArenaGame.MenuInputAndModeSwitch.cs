using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace DralaLin;

public sealed partial class ArenaGame : Game
{
    void PollMenuController(GamePadState pad)
    {
        if (!MenuPadActive || !IsActive || Transitioning || !pad.IsConnected || !previousMenuPad.IsConnected)
            // Being held when drawn for the first time must not be obeyed.
            menuPadArmed = false;
        else if (!menuPadArmed)
        {
            // The pad re-arms only on a poll where no menu button is down, so a button still held
            // from before is never read as a fresh press.
            menuPadArmed = MenuButtonsNow.Any(pad.IsButtonDown) == false;
        }
        else
        {
            foreach (var button in MenuButtonsNow)
                if (pad.IsButtonDown(button) && previousMenuPad.IsButtonUp(button))
                {
                    MenuControllerButton(button);
                    // Stop once a button starts a transition, so later buttons from the same poll
                    // are not applied to the screen being left.
                    if (Transitioning) break;
                }
        }
        // Stored on every poll, armed or not, so press edges always compare against the last poll.
        previousMenuPad = pad;
    }

    void MenuControllerButton(Buttons button)
    {
        if (!MenuPadActive || Transitioning) return;
        if (AchievementPadPage) { AchievementPad(button); return; }
        // Start never maps to a key. It only resumes from the paused setup page with the
        // controller on.
        if (button == Buttons.Start)
        {
            if (ControllerOn && state == "paused" && page == "setup") Resume();
            return;
        }
        // Pad buttons become keys so HandleKey serves both inputs. Unmapped buttons do nothing.
        var key = button switch
        {
            Buttons.A => Keys.Enter,
            Buttons.B => Keys.Escape,
            Buttons.DPadUp => Keys.Up,
            Buttons.DPadDown => Keys.Down,
            Buttons.DPadLeft => Keys.Left,
            Buttons.DPadRight => Keys.Right,
            Buttons.LeftShoulder => Keys.PageUp,
            Buttons.RightShoulder => Keys.PageDown,
            _ => Keys.None,
        };
        if (key != Keys.None) HandleKey(key);
    }

    // Choosing someone lets the same pad read the name and launch. Enter either way.
    void EnterSelectedPlayer()
    {
        if (!Made(SelectedPlayer)) { NewPlayer(); return; }
        // Names are compared by NameKey, so selecting the current player again does not reselect
        // it.
        if (Settings.NameKey(SelectedPlayer) != Settings.NameKey(settings.Player)) SelectPlayer(SelectedPlayer);
        ChooseMode("challenge");
    }

    // One click chooses; a second choice of the same name quickly enters. Keyboard
    // selection stays exact because it has no double-click intent.
    void ActivatePlayer(string name, bool pointer)
    {
        // A second click counts as "enter" only for the same name, within 0.4 s, and within 12 px
        // of the first click (squared distance at most 144).
        bool secondConsecutiveChoice = pointer && lastPlayerClick == name
            && uiTime - lastPlayerClickTime <= 0.4
            && Vector2.DistanceSquared(mouse, lastPlayerClickAt) <= 12 * 12;
        selectedPlayer = name;
        keyboardFocus = -1;
        buttons.Clear();
        // The memory is cleared after a double-click, so a third quick click starts over instead
        // of entering again. Keyboard choices clear it too.
        lastPlayerClick = pointer && !secondConsecutiveChoice ? name : "";
        lastPlayerClickTime = uiTime;
        lastPlayerClickAt = mouse;
        if (secondConsecutiveChoice) EnterSelectedPlayer();
    }

    void ToggleMenuMode() => PickMenuMode(NextMode(settings.Mode));

    // Clicking a board tab is the same change as the M key, with the same
    // confirmation sound, so the room reads alike whichever way it is asked.
    void PickMenuMode(string mode)
    {
        settings.Mode = mode;
        SaveSettings();
        UiSound("ui-confirm");
    }

    void ZoomMenu(double steps)
    {
        // Each step is 0.05, rounded to two places so repeated steps do not drift. For example,
        // 1.30 plus two steps gives 1.40, which is clamped to 1.35.
        settings.MenuZoom = Math.Clamp(Math.Round(settings.MenuZoom + steps * 0.05, 2), 0.45, 1.35);
        SaveSettings();
    }

    void PanMenu(double x, double y, bool save = true)
    {
        settings.MenuPanX = Math.Clamp(settings.MenuPanX + x, -1800, 1800);
        settings.MenuPanY = Math.Clamp(settings.MenuPanY + y, -1200, 1200);
        // A drag pans without saving each move; the release saves once.
        if (save) SaveSettings();
    }

    bool DragMenuScenery(MouseState ms)
    {
        if (state != "menu" || page != "scenery" || Transitioning) { panningMenu = false; return false; }
        if (ms.LeftButton != ButtonState.Pressed)
        {
            if (panningMenu) SaveSettings();
            panningMenu = false;
            return false;
        }
        // A held click may graze the preview, but only clicking the preview may drag it.
        if (previousMouse.LeftButton != ButtonState.Pressed && !buttons.Any(b => b.Rect.Contains(mouse)))
        {
            // A drag starts only on the frame the button goes down, and only off every button.
            panningMenu = true;
            panPointer = mouse;
        }
        if (!panningMenu) return false;
        // Pointer pixels become pan units. At MenuRenderZoom 1, a 100 px drag moves the pan by
        // about 74.4.
        double scale = 0.7439024390243902 / MenuRenderZoom;
        Vector2 step = mouse - panPointer;
        panPointer = mouse;
        // Pointer direction is the view direction; the background moves equal and opposite.
        PanMenu(-step.X * scale, -step.Y * scale, false);
        return true;
    }

    void CycleMenuBackground(int step)
    {
        // The selectable backdrops mirror the boss rotation, including its deck gate;
        // the empty slot falls back to each boss's own backline.
        var backgrounds = new List<string> { "", "cove" };
        // The undead encounter is offered only while progress.Cursed is set.
        backgrounds.AddRange(catalog.Encounters.Keys.Where(k => k != "undead" || progress.Cursed));
        var options = backgrounds.ToArray();
        int at = Array.IndexOf(options, settings.MenuBackground);
        // Adding the length keeps a -1 step from index 0 non-negative. A saved background missing
        // from the list has index -1, so +1 lands on the empty slot.
        settings.MenuBackground = options[(at + step + options.Length) % options.Length];
        SaveSettings();
        UiSound("ui-boss");
    }

    void CycleGuideBoss(int step)
    {
        var keys = catalog.Encounters.Keys.Where(k => k != "undead" || progress.Cursed).ToArray();
        int at = Array.IndexOf(keys, guideBoss);
        guideBoss = settings.Encounter = keys[(at + step + keys.Length) % keys.Length];
        // Both phase indices are clamped to the new boss's phase count.
        guidePhase = Math.Min(guidePhase, catalog.Encounters[guideBoss].Phases.Length - 1);
        settings.Phase = Math.Min(settings.Phase, catalog.Encounters[guideBoss].Phases.Length - 1);
        // The menu simulation is rebuilt for the new encounter, and the menu music scene is reset.
        sim = new Simulation(catalog, settings.Encounter, null, 27, 0, null);
        menuMusicScene = null;
        SaveSettings();
        keyboardFocus = -1;
        // Focus and hit areas are cleared so none from the previous boss's page stay live.
        buttons.Clear();
        UiSound("ui-boss");
    }

    // The Guide's phase keys wrap around the boss's phases and leave Basics.
    void ChangeGuidePhase(int step)
    {
        int count = catalog.Encounters[guideBoss].Phases.Length;
        guidePhase = (guidePhase + step + count) % count;
        guideBasics = false;
    }

    bool HandleFrontKey(Keys key)
    {
        if (hudEditing) return false;
        if (page == "info")
        {
            if (GuideKey(key)) return true;
            if (key is Keys.Left or Keys.Right) { CycleGuideBoss(key == Keys.Left ? -1 : 1); return true; }
            if (key is Keys.PageUp or Keys.PageDown) { ChangeGuidePhase(key == Keys.PageUp ? -1 : 1); return true; }
        }
        if (page == "board")
        {
            if (key is Keys.Left or Keys.Right) { CycleBoardBoss(key == Keys.Left ? -1 : 1); return true; }
            if (key is Keys.PageUp or Keys.PageDown) { ChangeBoardPage(key == Keys.PageUp ? -1 : 1); return true; }
        }
        // Beyond the guide and board keys, only the setup and scenery pages of the menu take keys.
        if (state != "menu" || page is not ("setup" or "scenery")) return false;
        if (page == "scenery" && key is Keys.Left or Keys.Right or Keys.Up or Keys.Down)
        {
            // Each arrow press pans 90 units and saves.
            PanMenu(key == Keys.Right ? 90 : key == Keys.Left ? -90 : 0, key == Keys.Down ? 90 : key == Keys.Up ? -90 : 0);
            return true;
        }
        if (page == "setup" && frontScreen == "players" && key is Keys.Left or Keys.Right)
        { playerPage = Math.Clamp(playerPage + (key == Keys.Left ? -1 : 1), 0, Math.Max(0, (localPlayers.Count - 1) / 3)); keyboardFocus = -1; lastPlayerClick = ""; return true; }
        if (key is Keys.Add or Keys.OemPlus or Keys.Subtract or Keys.OemMinus)
        {
            ZoomMenu(key is Keys.Add or Keys.OemPlus ? 1 : -1);
            return true;
        }
        if (key is Keys.OemOpenBrackets or Keys.OemCloseBrackets)
        { CycleMenuBackground(key == Keys.OemOpenBrackets ? -1 : 1); return true; }
        if (page == "setup" && frontScreen == "boss" && key == Keys.M)
        { ToggleMenuMode(); return true; }
        return false;
    }

    // Title plates may rise ABOVE the character (a crown or horns give the scan no flat top),
    // and "feet" mean the lowest drawn art, so each portrait is fitted from its own alpha
    // over every frame of its stand rather than from the frame's size.
    Rectangle PortraitBounds(string key)
    {
        // Drops the last two path segments, so "player/walk/0/down" caches under "player/walk" and
        // every frame and facing of a stand shares one box.
        string stand = key[..key.LastIndexOf('/', key.LastIndexOf('/') - 1)];
        if (portraitBounds.TryGetValue(stand, out var known)) return known;
        // Right and bottom are exclusive edges. Only pixels with alpha above 24 count as ink.
        int left = int.MaxValue, top = int.MaxValue, right = 0, bottom = 0;
        for (int frame = 0, count = Math.Max(canvas.FrameCount(stand), 1); frame < count; frame++)
        {
            string drawn = canvas.FrameKey(stand, frame, "down");
            if (!canvas.Has(drawn)) continue;
            var art = canvas.Texture(drawn);
            var pixels = canvas.Pixels(drawn);
            for (int y = 0; y < art.Height; y++)
                for (int x = 0; x < art.Width; x++)
                    if (pixels[y * art.Width + x].A > 24)
                    { left = Math.Min(left, x); top = Math.Min(top, y); right = Math.Max(right, x + 1); bottom = Math.Max(bottom, y + 1); }
        }
        // A stand with no ink on any frame falls back to this key's texture bounds, and that
        // fallback is cached as well.
        return portraitBounds[stand] = left == int.MaxValue ? canvas.Texture(key).Bounds : new Rectangle(left, top, right - left, bottom - top);
    }

    // Menu characters land on whole steps of their art's oversample, so the picture is
    // fitted to its ink and drawn without a wobble between source pixels.
    void PixelPortrait(string key, Vector2 at, float size, float opacity = 1f, bool grounded = false, int? referenceHeight = null)
    {
        var texture = canvas.Texture(key);
        var ink = PortraitBounds(key);
        // With referenceHeight set, portraits of different ink sizes share one scale instead of
        // each filling the same size.
        float rawScale = size * uiMatrix.M11 / (referenceHeight ?? Math.Max(ink.Width, ink.Height));
        int oversample = key.StartsWith("player/") ? 1 : key.StartsWith("pirate/")
            || key.StartsWith("pirate.v1/") || key.StartsWith("void/") || key.StartsWith("void.d0/")
            || key.StartsWith("pirate.i0/") || key.StartsWith("void.i0/") ? 2 : 3;
        // Once a picture reaches one output pixel per art pixel, its scale snaps down to
        // whole steps of the oversample; a smaller one keeps its fitted scale.
        float scale = rawScale * oversample >= 1f
            ? MathF.Floor(rawScale * oversample) / oversample : rawScale;
        // One quantisation step for every element of the form and any orbiting gem.
        var compose = Vector2.Transform(at, uiMatrix);
        // Positions are computed in output pixels and rounded, so the picture's top-left lands on
        // a whole pixel. When grounded, the ink's bottom sits on the anchor.
        var st = new Vector2(MathF.Round(compose.X - (ink.Left + ink.Width / 2f) * scale),
            MathF.Round(compose.Y - (grounded ? ink.Bottom : ink.Top + ink.Height / 2f) * scale));
        if (grounded && size > 160)
            // Derived from handle-local ink width so battle canvas scale cannot move it.
            canvas.SoftEllipse(at, Math.Min(size * .26f, ink.Width * scale / uiMatrix.M11 * .42f), 10, Canvas.WithOpacity(Color.Black, .6f * opacity));
        // The caller's batch must be open. The portrait is drawn in an untransformed batch at the
        // rounded output position, then the uiMatrix batch is reopened.
        canvas.End();
        canvas.Begin(null, true); // these pictures shrink
        bool colossus = key.StartsWith("colossus.", StringComparison.Ordinal);
        // Orbiters with negative depth are drawn behind the body and the rest in front of it.
        if (colossus) PortraitOrbit(key, st, scale, opacity, false);
        canvas.Image(key, st, scale, 0, Canvas.WithOpacity(Color.White, opacity), Vector2.Zero);
        if (colossus) PortraitOrbit(key, st, scale, opacity, true);
        canvas.End();
        canvas.Begin(uiMatrix);
    }

    // The fight's gem rig around a menu colossus, fitted to its body and drawn at the
    // picture's own steps.
    void PortraitOrbit(string key, Vector2 topLeft, float scale, float opacity, bool front)
    {
        Vector2 center = topLeft + canvas.Feet(key) * scale;
        // The character just before the first '/' selects the orbiter count when it is a digit.
        // Otherwise the count for 0 is used.
        char colour = key[key.IndexOf('/') - 1];
        // With ReducedFlash the orbit is frozen at time zero.
        double time = settings.ReducedFlash ? 0 : uiTime;
        for (int i = 0; i < ArenaRenderer.OrbiterCount(char.IsDigit(colour) ? colour - '0' : 0); i++)
        {
            var orbiter = ArenaRenderer.ColossusOrbiter(i, time, 1f);
            // (Depth < 0) == front skips the half that belongs to the other pass.
            if (orbiter.Depth < 0 == front || !canvas.Has(orbiter.Key)) continue;
            var art = canvas.Texture(orbiter.Key);
            var place = center + new Vector2(orbiter.X, orbiter.Y) * scale
                - new Vector2(art.Width / 2f, art.Height / 2f) * scale;
            canvas.Image(orbiter.Key, new Vector2(MathF.Round(place.X), MathF.Round(place.Y)),
                scale, 0, Canvas.WithOpacity(orbiter.Shade, opacity), Vector2.Zero);
        }
    }

    // The pacing body alone, on the same 80px scale and pixel rig as the others.
    void DrawPlayerIdle(Vector2 at)
    {
        // A rounded sine, so the body moves by whole pixels: -1, 0 or 1.
        float bounce = settings.ReducedFlash ? 0 : MathF.Round((float)Math.Sin(uiTime * 2.6));
        PixelPortrait("player/walk/0/down", at + new Vector2(0, bounce), 80f);
    }

    static Rectangle ModeTab(int order) => new(28 + order * ModeTabWidth, 82, ModeTabWidth, 46);

    /// <summary>
    /// An unrecognised mode gives index -1, so the next mode is the first tab.
    /// </summary>
    static string NextMode(string mode) => RunModes.Key(ModeTabs[(Array.IndexOf(ModeTabs, RunModes.Parse(mode)) + 1) % ModeTabs.Length]);
    static string ModeName(RunMode mode) => mode == RunMode.Practice ? "PRACTICE" : BoardName(mode).ToUpperInvariant();
    static string BoardName(RunMode mode) => mode switch
    {
        RunMode.Road => "Omen Road",
        RunMode.Arts => "Arts",
        _ => "Challenge",
    };
    // The mode the boss room is pointed at, by its word for it: board ink for the ranked
    // modes, blue for the free one.
    Color ModeInk(RunMode mode) => mode switch
    {
        RunMode.Road => OmenInk,
        RunMode.Arts => ArtColor(settings.Art),
        RunMode.Practice => PracticeBlue,
        _ => Canvas.Gold,
    };

    // The one sentence under the switch: what picking the current tab does to the fight.
    bool ModeLines => renderer.Anim.On("mode_lines");
    (string Earns, string Does) ModeConsequence(RunMode mode) => mode switch
    {
        RunMode.Road => LaidRoad.IsEmpty
            ? ("LAY A ROAD TO START", "Put Omens and Mercies on the boss's phases; each phase pays its own multiplier.")
            : ("ROAD " + Times(EvenClear(ChosenRoad(), RoadPhases)) + "  /  AURA  /  RANKED",
                ModeLines && !RoadArts
                    ? "Omens raise the pay; Mercies lower it. Ranks by road score."
                    : "Omens raise the pay; Mercies and an assist lower it. Ranks by road score."),
        RunMode.Arts => ((Art.Named(settings.Art) ?? Art.Hush).Name.ToUpperInvariant() + "  /  AURA  /  RANKED",
            ModeLines && ArtsCharged
                ? "The plain fight plus one art you charge by playing well. Ranks on the Arts board."
                : "The plain fight plus one art and its meter. Ranks on the Arts board."),
        RunMode.Practice => ("NO AURA  /  NOT RANKED", "Pick any phase and tune your build."),
        _ => ("RANKED  /  EARNS AURA", "The plain fight: no road, no art. Ranks on the Challenge board."),
    };
    void ModeIcon(RunMode mode, Vector2 c, Color ink, Color line, float k)
    {
        if (mode == RunMode.Road)
        {
            if (renderer.Anim.On("road_menu_icon")) { RoadMenuMark(c, 17 * k); return; }
            Vector2[] steps = [new(-17, 15), new(-6, 3), new(6, 8), new(17, -14)];
            for (int i = 0; i < steps.Length - 1; i++) canvas.Line(c + steps[i] * k, c + steps[i + 1] * k, line, 3);
            for (int i = 1; i < steps.Length; i++) canvas.Circle(c + steps[i] * k, 4 * k, ink);
        }
        else if (mode == RunMode.Arts)
        {
            DrawArtMark(canvas, (Art.Named(settings.Art) ?? Art.Hush).Id, c, 17 * k, ink);
        }
        else if (mode == RunMode.Practice)
        {
            // A target: three rings and the shot that missed it.
            foreach (float r in new float[] { 16, 9, 2 }) canvas.Circle(c, r * k, ink, 2);
            canvas.Line(c + new Vector2(21, -21) * k, c, line, 2);
            canvas.Line(c + new Vector2(21, -21) * k, c + new Vector2(21, -12) * k, ink, 2);
            canvas.Line(c + new Vector2(21, -21) * k, c + new Vector2(12, -21) * k, ink, 2);
        }
        else
        {
            foreach (int side in new[] { -1, 1 })
            {
                var pivot = c + new Vector2(side * RosterGap, 12) * k;
                canvas.Line(pivot, c + new Vector2(-side * 15, -17) * k, line, 3);
                canvas.Line(pivot + new Vector2(-7, -side * 5) * k, pivot + new Vector2(7, side * 5) * k, ink, 2);
                canvas.Line(pivot, pivot + new Vector2(side * 6, 7) * k, ink, 3);
            }
        }
    }

    // A tab's word is drawn at 16px only when it is the open tab and fits beside its
    // icon; every other word is drawn at 14px.
    void DrawModeSwitch()
    {
        var mode = RunModes.Parse(settings.Mode);
        var accent = ModeInk(mode);
        // Each board tab sits on a plate filled with its own lighting: the sign behind
        // the word reads as the thing being picked, not a caption for a white card.
        foreach (var (tab, order) in ModeTabs.Select((each, at) => (each, at)))
        {
            var rect = ModeTab(order);
            bool opened = tab == mode;
            var hue = ModeInk(tab);
            string name = ModeName(tab);
            // The larger size needs room for the word beside the icon.
            int fontSize = opened && canvas.Measure(name, 16, true).X <= rect.Width - RosterTileHeight ? 16 : 14;
            int textTop = rect.Center.Y - (int)(canvas.Measure(name, fontSize, true).Y / 2f);
            if (opened)
            {
                canvas.Rect(rect, hue);
                ModeIcon(tab, new Vector2(rect.X + 26, rect.Center.Y), Canvas.Bg, Canvas.Bg, 0.62f);
                Text(name, rect.X + 48, textTop, fontSize, Canvas.Bg, true);
            }
            else
            {
                // The roster's frame: tile fill, a dark border, the hover's brighter rim,
                // and the focus ring in the tab's own ink.
                var (hover, focus) = ControlState(rect);
                canvas.Rect(rect, Canvas.WithOpacity(hover || focus ? HoverFill : Canvas.Panel, 0.96f));
                canvas.Border(rect, hover ? Color.Lerp(Canvas.LineColor, Canvas.TextColor, .55f) : Canvas.LineColor);
                if (focus) FocusFrame(rect, hue);
                PressFlash(rect);
                ModeIcon(tab, new Vector2(rect.X + 26, rect.Center.Y), Canvas.WithOpacity(hue, hover || focus ? 1f : .7f),
                    hover || focus ? Canvas.TextColor : Canvas.Muted, 0.62f);
                Text(name, rect.X + 48, textTop, fontSize, hover || focus ? Canvas.TextColor : Canvas.Muted, true);
                // Whole card is the target.
                string pick = RunModes.Key(tab);
                // Only closed tabs get a click target; the open tab does nothing when clicked.
                if (buttonsInteractive) buttons.Add((rect, () => PickMenuMode(pick), "ui-click"));
            }
        }
        // One sentence below the switch says what this tab does to the fight.
        canvas.Rect(ConsequencePlate, Canvas.WithOpacity(Canvas.Panel, 0.96f));
        canvas.Rect(new Rectangle(ConsequencePlate.X, ConsequencePlate.Y, ConsequencePlate.Width, 2), accent);
        canvas.Rect(new Rectangle(ConsequencePlate.X, ConsequencePlate.Y, 2, ConsequencePlate.Height), Canvas.WithOpacity(accent, 0.6f));
        var (earns, does) = ModeConsequence(mode);
        // Both lines are fitted to a fixed width so a long sentence stays inside the plate.
        Text(canvas.Fit(earns, 520, 14), 44, 138, 14, accent, true);
        Text(canvas.Fit(does, 540, 14), 44, 159, 14, NoteInk);
        // The menu binds M to step through the tabs; opened boards cycle with Left and Right.
        Text("M", ConsequencePlate.Right - 24, 140, CapSize, Canvas.Muted, true);
        canvas.Border(new Rectangle(ConsequencePlate.Right - 29, 137, 19, CapHeight), Canvas.WithOpacity(Canvas.Muted, .6f));
    }
}
