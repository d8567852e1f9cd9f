/*
 * Runs the game's per-frame update and its input handling. Update drives the timers, then Respond
 * reads the keyboard, mouse and pad once per frame. Respond sends newly pressed keys down
 * HandleKey's chain of handlers and the pointer down PointerChain, then either steps a run in
 * fixed simulation steps or animates the current scene. The previous frame's keyboard and mouse
 * are stored only at the end of Respond or IgnoreInput, and every edge test such as JustClicked
 * relies on that order. The rest opens the board, archive and export screens and maps window
 * pixels to the 1280x820 layout and the arena render targets.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace DralaLin;

public sealed partial class ArenaGame : Game {
    /// <summary>
    /// Binds the key to the action. If another action already held that key, that action takes this
    /// action's old key, so the two swap and no key serves two actions. For example, with pause on
    /// P and restart on R, binding pause to R leaves restart on P. Reserved keys are ignored and
    /// listening stays on, so the player can press another key.
    /// </summary>
    void Bind(string action, Keys key) {
        if (key is Keys.None or Keys.Tab or Keys.Enter or Keys.Escape or Keys.F11) return;
        // With no matching pair, FirstOrDefault yields the default pair, whose Key is null, and no
        // swap happens.
        string taken = bindings.FirstOrDefault(pair => pair.Value == key).Key;
        Keys was = bindings[action];
        if (taken is not null) settings.Keys[taken] = was.ToString();
        settings.Keys[action] = key.ToString();
        // The bindings are rebuilt from settings so lookups see the swap, and clearing listening
        // ends key capture.
        bindings = settings.Bindings(); listening = ""; SaveSettings();
    }
    protected override void Update(GameTime gameTime) {
        // cursorRefresh is set when fullscreen changes, and the cursor is restored only once the
        // window is active.
        if (IsActive && cursorRefresh) {
            IsMouseVisible = true;
            DesktopWindow.RestoreCursor(Window);
            cursorRefresh = false;
        }
        if (System.OperatingSystem.IsMacOS()) FollowNativeFullscreen();
        // In smoke and capture modes, input and simulation are skipped entirely.
        if (smoke || capture != null) { base.Update(gameTime); return; }
        double dt = gameTime.ElapsedGameTime.TotalSeconds;
        // While a package check is running, it takes the whole frame.
        if (packageOutput is not null) { StepPackageCheck(); base.Update(gameTime); return; }
        Advance(dt);
        // When UpdateCreationPreview returns true it has used the frame, and no input is read.
        if (!UpdateCreationPreview(dt)) Respond(dt);
        base.Update(gameTime);
    }
    /// <summary>
    /// resultReveal only grows while the result screen is ready and is reset to zero otherwise, so
    /// each new result reveals from the start.
    /// </summary>
    void Advance(double seconds) { uiTime += seconds; UpdateTransition(seconds); UpdateAccount(seconds); UpdateAchievementToasts(seconds); if (state == "result" && ResultReady) resultReveal += seconds; else resultReveal = 0; }
    void Respond(double seconds) {
        KeyboardState keys = Keyboard.GetState();
        MouseState ms = Mouse.GetState();
        mouse = ToUiSpace(ms);
        // When focusInput refuses the frame, input is dropped, but IgnoreInput still stores this
        // frame's state.
        if (!focusInput.Accept(IsActive, keys, ms)) { IgnoreInput(keys, ms, seconds); return; }
        UpdateGuideExample(seconds);
        UpdateFittingRoom(seconds);
        // Any mouse movement clears the keyboard focus highlight, so the pointer takes over.
        if (ms.Position != previousMouse.Position) keyboardFocus = -1;
        GamePadState pad = GamePad.GetState(PlayerIndex.One);
        // Counts as activity: a key pressed this frame but up last frame, a mouse move, or a new
        // click.
        bool active = keys.GetPressedKeys().Any(previousKeys.IsKeyUp) ||
            ms.Position != previousMouse.Position || JustClicked(ms);
        PollPad(pad, active, seconds);
        PollMenuController(pad);
        bool transitioning = Transitioning;
        UpdateMentorGreeting(seconds, transitioning);
        foreach (Keys pressed in keys.GetPressedKeys())
            if (!previousKeys.IsKeyDown(pressed) && (!transitioning || pressed == Keys.F11)) HandleKey(pressed);
        if (!transitioning) {
            RepeatCaretKey(keys, seconds);
        }
        if (followAccountName && state == "menu" && !transitioning) FollowAccountName();
        TakeHeldSettings();
        PointerChain(ms, transitioning);
        ScrollWheel(ms);
        renderer.Lesson = ActiveCoach;
        // Eases leanFrame toward 1 while a tutorial coach has a focus and toward 0 otherwise, at
        // rate 2 per second. After 0.5 s it has covered 1 − e⁻¹, about 63% of the gap.
        leanFrame += ((runTutorial && coach.Focus != null ? 1.0 : 0.0) - leanFrame) * (1 - Math.Exp(-seconds * 2));
        // A tutorial run does not step while transitioning. Every other state animates the menu
        // scene or the sim, slowed by review.SlowMotion.
        if (state == "playing" && !(runTutorial && transitioning)) StepRun(keys, seconds);
        else {
            bool menuScene = state == "menu";
            renderer.Animate(menuScene && !hudEditing ? MenuScene : sim, seconds * review.SlowMotion, menuScene, state == "paused");
        }
        WatchDevFiles(seconds);
        // Stored last, so the next frame's edge tests compare against this frame.
        UpdateAudio(seconds); previousKeys = keys; previousMouse = ms;
    }
    void PointerChain(MouseState pointer, bool transitioning) {
        // The first handler that claims the pointer wins, and buttons only see a click that no
        // handler took.
        if (transitioning || PageGuidePointer(pointer) || EditorPointer(pointer) ||
            DragMenuScenery(pointer) || RoadPointer(pointer) || AchievementPointer(pointer)) return;
        if (JustClicked(pointer)) ClickButtonUnderPointer();
    }
    /// <summary>The tutorial's coach, or none outside a tutorial run.</summary>
    TutorialCoach? ActiveCoach => runTutorial ? coach : null;
    void FollowNativeFullscreen() {
        // AppKit owns the entry animation and transient graphics scale. Persist its settled value
        // once rather than interpreting an intermediate resize as another user request.
        bool fullscreen = DisplayFullscreen;
        // Acts only when the fullscreen state has changed since it was last observed.
        if (fullscreen == observedNativeFullscreen) return;
        observedNativeFullscreen = fullscreen;
        settings.Fullscreen = fullscreen;
        cursorRefresh = true;
        // Smoke and capture runs never write settings.
        if (!smoke && capture == null) SaveSettings();
    }
    Vector2 ToUiSpace(MouseState ms) {
        Rectangle v = UiViewport();
        // Maps window pixels into the 1280x820 layout. A viewport at (0,0) of 2560x1640 turns the
        // mouse position (1280,820) into (640,410).
        return new Vector2((ms.X - v.X) * 1280f / v.Width, (ms.Y - v.Y) * 820f / v.Height);
    }
    void IgnoreInput(KeyboardState keys, MouseState ms, double dt) {
        // A menu pan in progress is saved and ended.
        if (panningMenu) { SaveSettings(); panningMenu = false; }
        menuPadArmed = false;
        // Both previous pad states become the current one, so a button held while away is not read
        // as a new press on return.
        previousMenuPad = previousFightPad = GamePad.GetState(PlayerIndex.One);
        padMove = (0, 0); padTurn = 0; padSteering.Reset(); lastPlayerClick = "";   // the pad's hat may have changed while away
        // Losing window focus pauses with FocusLostReason.
        if (!IsActive) Pause(FocusLostReason);
        // Clearing the accumulator keeps time spent away from being simulated as a backlog.
        accumulator = 0;
        // The mouse is placed far outside the layout so nothing shows a hover.
        previousKeys = keys; previousMouse = ms; mouse = new Vector2(-1000, -1000);
        UpdateAudio(dt);
    }
    void UpdateMentorGreeting(double dt, bool transitioning) {
        // mentorGreetingIn is a countdown in seconds, where −1 means nothing is pending. It is
        // cleared whenever a tutorial is not being played.
        if (!runTutorial || state != "playing") { mentorGreetingIn = -1; return; }
        if (mentorGreetingIn < 0 || transitioning) return;
        mentorGreetingIn -= dt;
        // When the countdown drops below zero, the intro plays once and the countdown is disarmed.
        if (mentorGreetingIn < 0) { audio?.PlayTutorialIntro(settings); mentorGreetingIn = -1; }
    }
    void ClickButtonUnderPointer() {
        // Scans from the last button to the first, so where bounds overlap the most recently added
        // button wins.
        int index = buttons.Count; while (index-- > 0 && !buttons[index].Item1.Contains(mouse));
        if (index < 0) return;
        var (bounds, action, sound) = buttons[index];
        if (action == null) return;
        UiSound(sound);    // a destructive control rebuilds the very page it lives on,
        Pressed(bounds);   // and a Pressed made on the menu after the rebuild would throw.
        pointerActivation = true;
        // pointerActivation is true only while the action runs, and finally clears it even if the
        // action throws.
        try { action(); } finally { pointerActivation = false; }
    }
    /// <summary>
    /// A click is a left button pressed now that was not pressed in the previous frame.
    /// </summary>
    bool JustClicked(MouseState now) => now.LeftButton == ButtonState.Pressed && previousMouse.LeftButton != ButtonState.Pressed;
    void ScrollWheel(MouseState ms) {
        int delta = ms.ScrollWheelValue - previousMouse.ScrollWheelValue;
        if (delta == 0 || hudEditing) return;         // an open editor holds the wheel: nothing moves under it
        // Divides by the common 120 units per wheel notch, so a delta of 240 gives 2.
        double wheel = delta / 120d;
        // The menu zooms on the setup or scenery pages. During play or pause on setup, the wheel
        // zooms the camera instead.
        if (!Transitioning && state == "menu" && page is "setup" or "scenery") ZoomMenu(wheel);
        else if (page == "setup" && state is "playing" or "paused") settings.ZoomCamera(wheel);
    }
    void StepRun(KeyboardState keys, double dt) {
        double pace = runTempo * ReviewPace();
        // dt is capped at 0.1, so a long stall adds at most 0.1 × pace of simulated time.
        double factor = Math.Min(dt, 0.1) * pace;
        accumulator += factor;
        // Challenge runs outside the tutorial record their inputs. Otherwise inputs is null, and
        // the ?. calls are skipped.
        RunInputs inputs = runChallenge && !runTutorial ? runInputs : null!;
        inputs?.Frame(factor, dt, DateTime.UtcNow);
        // The small epsilon lets an accumulator that equals Step up to rounding error still take
        // the step.
        while (accumulator + 1e-12 >= Simulation.Step) {
            // Gives +1 for the "more" key, −1 for the "less" key, adds the pad value, and clamps
            // the sum to −1..1. The "more" key held with a pad value of 1 still gives 1.
            int Axis(string less, string more, int pad) => Math.Clamp((keys.IsKeyDown(bindings[more]) ? 1 : 0) - (keys.IsKeyDown(bindings[less]) ? 1 : 0) + pad, -1, 1);
            // rotate_left counts as the positive direction.
            int turn = Axis("rotate_right", "rotate_left", padTurn);
            int move = Axis("left", "right", padMove.Item1);
            int vertical = Axis("up", "down", padMove.Item2);
            inputs?.Step(move, vertical, turn, settings.RotationSpeed, rotation);
            // inputs.Step sees the rotation from before this step's turn is applied.
            rotation = RunInputs.Turn(rotation, turn, settings.RotationSpeed);
            Vec direction = Measures.ScreenMovement(move, vertical, rotation);
            if (runTutorial) { FeedCoach(); coach.Update(sim, Simulation.Step, direction); ChimeLights(); }
            else sim.Update(Simulation.Step, direction, false);
            tracker.Observe(); accumulator -= Simulation.Step;
            // A dead or complete sim ends the run and saves it, and any leftover accumulator is
            // not stepped.
            if (sim.Dead || sim.Complete) { state = "result"; SaveRun(); break; }
        }
        // The renderer advances once per frame by the scaled time, not once per step.
        renderer.Animate(sim, factor, true, false);
    }
    void FollowNavigationContext() {
        // Builds a key from everything that defines the current screen. Any change to it drops
        // keyboard focus.
        string next = $"{state}/{frontScreen}/{page}/{optionSection}/{hudEditing}";
        if (next == navigationContext) return;
        navigationContext = next;
        keyboardFocus = -1;
    }
    void HandleKey(Keys pressed) {
        FollowNavigationContext();
        // F11 toggles fullscreen before any other handler can claim it.
        if (pressed == Keys.F11) { SetFullscreen(!DisplayFullscreen); return; }
        if (PasteKey(pressed, Keyboard.GetState())) return;
        if (TypingKey(pressed)) return;
        // Handlers are tried in order, and the first that returns true consumes the key.
        if (PageGuideKey(pressed) || AccountKey(pressed) || HandleFrontKey(pressed)) return;
        if (page == "shop" && ShopKey(pressed)) return;
        if (page == "achievements" && AchievementKey(pressed)) return;
        if (RoadKey(pressed)) return;
        bool fighting = state == "playing" && page == "setup" && !hudEditing;
        // While actually fighting, Tab, Up and Enter are not taken for button focus, so RunKey and
        // EnterKey receive them.
        if (!fighting && buttons.Count > 0 && FocusKey(pressed)) return;
        // The HUD editor takes every key, and only Escape does anything there.
        if (hudEditing) { if (pressed == Keys.Escape) FinishHudEdit(); return; }
        if (pressed == Keys.Escape) { EscapeKey(); return; }
        if (page == "restart" && pressed == Keys.Enter) { RestartRun(); return; }
        if (page != "setup") return;
        if (pressed == Keys.Enter) { EnterKey(); return; }
        // On the menu, only the boss screen uses Left and Right, and every other key ends here.
        if (state == "menu") { if (frontScreen == "boss" && pressed is Keys.Left or Keys.Right) CycleBoss(pressed == Keys.Left ? -1 : 1); return; }
        RunKey(pressed);
    }
    bool TypingKey(Keys key) {
        // While a binding is listening, Escape cancels it and any other key is bound. The key is
        // consumed either way.
        if (listening != "") { if (key == Keys.Escape) listening = ""; else Bind(listening, key); return true; }
        // When no name is being edited, the key goes on down HandleKey's chain.
        if (!editingName) return false;
        if (key == Keys.Enter) SaveNewPlayer();
        else if (key == Keys.Escape && renamingPlayer != "") LeaveRename();
        else if (key == Keys.Escape && Kinds && pendingPlayer != "") { editingName = false; nameError = ""; page = "backup"; buttons.Clear(); }
        else if (key == Keys.Escape) { editingName = false; page = "setup"; buttons.Clear(); }
        // The caret only moves while it is drawn; RepeatCaretKey covers the held arrows.
        else if (IsCaretKey(key) && CaretOn) nameDraft = EditKey(nameDraft, ref nameCaret, key);
        // While a name is being edited, every key is consumed, even one that did nothing.
        return true;
    }
    bool FocusKey(Keys key) {
        // Tab, Up or the key HandArrows moves the focus.
        if (key is Keys.Tab or Keys.Up || key == (Keys)HandArrows) {
            // Up or Shift+Tab goes backward. Shift is read from the previous frame's keys.
            bool reverse = key == Keys.Up || key == Keys.Tab && (previousKeys.IsKeyDown(Keys.LeftShift) || previousKeys.IsKeyDown(Keys.RightShift));
            int count = buttons.Count;
            // Adding count − 1 modulo count steps back one, so focus 0 of 5 buttons moves to 4.
            // HandleKey calls this only when buttons is not empty.
            if (keyboardFocus >= 0) keyboardFocus = (keyboardFocus + (reverse ? count - 1 : 1)) % count;
            else keyboardFocus = reverse ? count - 1 : 0;
            // The mouse is moved off screen so a hover does not compete with the keyboard focus.
            UiSound("ui-focus"); mouse = OffScreen; return true;
        }
        // The uint cast rejects −1 and any index past the end in a single test.
        if (key == Keys.Enter && (uint)keyboardFocus < buttons.Count) {
            int index = keyboardFocus; keyboardFocus = -1;    // the action may rebuild the list
            var (bounds, action, sound) = buttons[index];
            if (action == null) return true;
            UiSound(sound);
            Pressed(bounds); action();
            return true;
        }
        return false;
    }
    /// <summary>Escape steps back a page from a menu, pauses or resumes a run, and leaves a finished one.</summary>
    void EscapeKey() {
        if (state == "result" && page == "setup" && resultDetail != "") { resultDetail = ""; buttons.Clear(); return; }   // steps back to the result
        // From the quit page Escape returns to options, and from any other page it goes back
        // through BackPage.
        if (page != "setup") { UiSound("ui-back"); if (page == "quit") { buttons.Clear(); page = "options"; } else BackPage(); return; }
        switch (state) {
            case "menu": UiSound("ui-back"); MenuBack(); break;
            case "playing": UiSound("ui-pause"); Pause("Paused challenge — not ranked."); break;
            case "paused": Resume(); break;
            case "result": UiSound("ui-back"); LeaveRun(); break;
        }
    }
    /// <summary>Enter moves the tutorial coach on, finishes or follows up a result, resumes a
    /// paused run and goes forward from the front screens.</summary>
    void EnterKey() {
        switch (state) {
            case "playing":
                if (!runTutorial) return;          // an ordinary run has no one waiting on this key
                UiNew(coach.Typing ? "wren-skip" : "wren-next");
                coach.NextLine();
                return;
            case "result":
                if (resultDetail != "") return;          // a screen already explaining why it could not act
                // Before the result is ready, Enter skips the finale instead.
                if (ResultReady) { if (sim.Complete && runTutorial) StartCaptainChallenge(); else RestartRun(); }
                else renderer.SkipFinale(); return;
            case "menu":
                if (frontScreen == "title") OpenPlayers();           // 'enter' = the big button
                else if (frontScreen == "players") EnterSelectedPlayer();    // the highlighted alternative, not whoever happens to be playing
                else StartRun();
                return;
            case "paused": Resume(); return;
        }
    }
    void RunKey(Keys key) {
        // The pause binding toggles between playing and paused.
        if (key == bindings["pause"]) {
            if (state == "paused") Resume();
            else if (state == "playing") { UiSound("ui-pause"); Pause("Paused challenge — not ranked."); }
        } else if (key == bindings["restart"] && state is "playing" or "paused") {
            // Restarting asks first. HandleKey restarts on Enter once the page is "restart".
            Pause("Paused challenge — not ranked."); page = "restart"; buttons.Clear();   // confirm before restarting
        } else if (state == "playing" && ArtKey(key)) { }
        else if (state == "playing" && key == bindings["reset_view"]) rotation = 0;
        else if (state == "playing" && key == bindings["camera"]) settings.Follow = !settings.Follow;
        else if (state == "playing" && key == bindings["hitbox"]) { settings.Hitbox = !settings.Hitbox; SaveSettings(); }
        else if (state == "playing" && key == bindings["healthbar"]) { settings.PlayerHealthBar = !settings.PlayerHealthBar; SaveSettings(); }
    }
    void OpenBoard() {
        // boardMode keeps the setting's mode only when it parses and is paid, and otherwise uses
        // the default.
        FinishName(); page = "board"; boardView = "best"; expandedRun = ""; boardMode = RunModes.Parse(settings.Mode) is var parsed && RunModes.Paid(parsed) ? parsed : default;
        // boardBoss is set from settings.Encounter inside the call that picks the ruleset.
        boardRuleset = RunStore.BoardRuleset(boardBoss = settings.Encounter, boardMode); listPage = 0; keyboardFocus = -1;
        buttons.Clear(); RefreshBoard();
    }
    void RefreshBoard() {
        // Any failure while reading shows a notice and empties the rows.
        try {
            versions = store.Rulesets(boardBoss, boardMode);
            // "best" shows the standings, and any other view shows this player's own history.
            boardRows = boardView == "best"
                ? store.Standings(boardBoss, boardRuleset)
                : store.History(boardBoss, settings.Player, boardRuleset);
            var flair = new Dictionary<string, Outfit>();
            foreach (BoardRow row in boardRows)
                if (!flair.ContainsKey(row.Player)) flair[row.Player] = store.Outfit(row.Player);
            boardFlair = flair;
            archiveRows = store.Archive();
            // Collects the archive's run ids and drops blank ones.
            reportIds = archiveRows.Select(row => ReportText(row, "run_id")).Where(id => id.Length > 0).ToHashSet();
        } catch (Exception exception) { notice = "Could not read scores: " + exception.Message; boardRows.Clear(); }
    }
    void OpenArchive() {
        FinishName();
        archiveReturn = page;               // Back in the archive returns where the player came from
        // The board's list page is kept so leaving the archive can return to it.
        boardReturnPage = listPage;
        page = "archive"; listPage = 0; buttons.Clear(); keyboardFocus = -1;
        // A read failure leaves an empty archive and a notice.
        try { archiveRows = store.Archive(); } catch (Exception exception) { notice = "Could not read archive: " + exception.Message; archiveRows.Clear(); }
    }
    void Export(string id) {
        try { notice = "Saved " + store.Export(id); }
        catch (Exception exception) { notice = "Export failed: " + exception.Message; }
    }
    void OpenExports() {
        // Only the listed exception types become a notice, and any other exception propagates.
        try {
            string directory = Path.GetFullPath(Path.Combine(store.DirectoryPath, "exports"));
            // The folder is created first so that the shell has something to open.
            Directory.CreateDirectory(directory);
            // Audio is suspended and the step accumulator cleared while the shell window has
            // focus.
            audio?.Suspend();
            focusInput.Reset();     // the shell owns the screen while the player looks at it
            accumulator = 0;
            // Smoke runs never launch the shell, and using disposes the returned Process.
            if (!smoke) using (Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true })) { }
            notice = "Export folder opened. Export Run JSON saves a report there.";
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException or ArgumentException) {
            notice = "Could not open exports: " + exception.Message;
        }
    }
    /// <summary>
    /// On Windows with a borderless window, one row is left out. The height is never below 1.
    /// </summary>
    int DrawableHeight => Math.Max(GraphicsDevice.PresentationParameters.BackBufferHeight - (OperatingSystem.IsWindows() && Window.IsBorderless ? 1 : 0), 1);
    /// <summary>The largest 1280x820 area centred in the drawable back buffer.</summary>
    Rectangle UiViewport() {
        int w = GraphicsDevice.PresentationParameters.BackBufferWidth, h = DrawableHeight;
        // A 1920x1080 buffer gives a scale of min(1.5, 1.317), a 1685x1080 area and an X offset of
        // 117.
        float scale = Math.Min(w / 1280f, h / 820f);
        // Flooring the scale at 1/820 keeps the area at least one pixel tall.
        Vector2 size = new Vector2(1280, 820) * Math.Max(scale, 1f / 820f);
        return new((int)((w - size.X) / 2), (int)((h - size.Y) / 2), Math.Max(1, (int)size.X), Math.Max(1, (int)size.Y));
    }
    /// <summary>
    /// A full arena covers the whole drawable buffer, and otherwise the arena uses the UI viewport.
    /// </summary>
    Rectangle Destination() => FullArena ? new Rectangle(Point.Zero, new Point(GraphicsDevice.PresentationParameters.BackBufferWidth, DrawableHeight)) : UiViewport();

    // ----- arena render targets -----

    bool ArenaIsScreen => arena == screen;
    bool RecordingClip => capture is not null && clipIndex >= 0 && clipIndex < capture.Clips.Count;
    /// <summary>
    /// A clip being recorded uses its own graphics setting if it names one. Capture and creation
    /// preview use the full budget, and the live game uses the chosen one.
    /// </summary>
    DrawingBudget ActiveBudget => RecordingClip && Clip.Graphics != ""
        ? DrawingBudget.For(DrawingBudget.Read(Clip.Graphics))
        : capture != null || creationPreviewFolder != null ? DrawingBudget.Full : ChosenBudget();
    /// <summary>The live game's budget for the chosen quality, adjusted by the player's settings.</summary>
    DrawingBudget ChosenBudget() {
        // The player's settings can only turn glows and moving scenery off. Native resolution
        // forces a render scale of 1.
        DrawingBudget budget = DrawingBudget.For(ChosenLevel);
        return budget with { Glows = budget.Glows && settings.DecorativeParticles,
            MovingScenery = budget.MovingScenery && settings.SceneryDetail,
            RenderScale = settings.NativeArenaResolution ? 1.0 : budget.RenderScale };
    }
    (int Width, int Height) ArenaTargetSize(Rectangle onto) {
        (int Width, int Height) size = FullArena
            ? (onto.Width, onto.Height)
            : (Covered(900, onto.Width, 1280), Covered(610, onto.Height, 820));
        double grain = Math.Clamp(ActiveBudget.RenderScale, .25, 1.0);             // 1: full budget, unchanged
        return grain >= 1 ? size                                                   //   0.25: a quarter of each side
            : (Shrunk(size.Width, grain), Shrunk(size.Height, grain));
    }
    /// <summary>
    /// Pixels covered by the given layout units, rounded up. 900 of 1280 units at a width of 1686
    /// gives ceil(1185.5) = 1186.
    /// </summary>
    static int Covered(int units, int pixels, double layout) => Math.Max(1, (int)Math.Ceiling(units * pixels / layout));
    /// <summary>
    /// At a scale of 0.5, 1186 pixels become 593.
    /// </summary>
    static int Shrunk(int pixels, double by) => Math.Max(1, (int)Math.Round(pixels * by));

    void EnsureRenderTargets(Rectangle destination) {
        (int w, int h) = ArenaTargetSize(destination);
        Point size = destination.Size;
        // Drawing direct requires a full arena, no creation preview and a target exactly the
        // destination's size.
        bool direct = FullArena && creationPreviewFolder == null && w == size.X && h == size.Y;
        // At full size the arena draws straight into the screen target; a grainier one
        // needs a target of its own.
        bool sized = screen != null && screen.Bounds.Size == size && arena.Width == w && arena.Height == h;
        // Existing targets are reused only when both sizes match and the direct choice is
        // unchanged.
        if (sized && direct == ArenaIsScreen) return;
        ReleaseTargets();
        screen = new(GraphicsDevice, size.X, size.Y, false, SurfaceFormat.Color, DepthFormat.None);
        arena = direct ? screen : new(GraphicsDevice, w, h, false, SurfaceFormat.Color, DepthFormat.None);
    }
    /// <summary>
    /// arena is disposed separately only when it is not the screen, so one target is never disposed
    /// twice.
    /// </summary>
    void ReleaseTargets() { if (!ArenaIsScreen) arena?.Dispose(); screen?.Dispose(); }
    /// <summary>The rectangle, in arena units, that lies under a UI rectangle.</summary>
    Rectangle ArenaRect(Rectangle ui) {
        // Converts the top-left and bottom-right corners and takes their difference as the size.
        Vector2 a = InArenaUnits(ui.Location.ToVector2()), b = InArenaUnits(new Vector2(ui.Right, ui.Bottom));
        return new((int)a.X, (int)a.Y, (int)(b.X - a.X), (int)(b.Y - a.Y));
    }
    Vector2 InArenaUnits(Vector2 layoutPoint) {
        // Outside a full arena, the arena sits at layout offset (24,110).
        if (!FullArena) return layoutPoint - new Vector2(24, 110);
        // A full arena maps through uiMatrix into screen pixels, then scales those to the
        // renderer's view size.
        Vector2 s = Vector2.Transform(layoutPoint, uiMatrix);
        return new(s.X * (renderer.ViewWidth / screen.Width), s.Y * (renderer.ViewHeight / screen.Height));
    }
}
