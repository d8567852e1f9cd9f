using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Presentation.Visuals;
using DralaLin.Services;

namespace DralaLin;

public sealed partial class ArenaGame : Game
{
    private RunInputs runInputs;

    private Matrix ConfigureRenderer()
    {
        bool menu = state == "menu", result = state == "result";
        // 610 high, and the 900 wide of the windowed view, match the 900×610 box DrawScreenLayer
        // places the arena texture in.
        renderer.ViewHeight = 610;
        // A full-arena view is all arena: its width follows the screen's shape instead of the sidebar layout.
        renderer.ViewWidth = FullArena ? renderer.ViewHeight * screen.Width / screen.Height : 900;
        renderer.ReducedFlash = settings.ReducedFlash;
        renderer.ReduceMotion = settings.ReduceMotion;
        renderer.DodgeAnimation = settings.DodgeAnimation;
        renderer.SafeSpace = settings.SafeSpace switch { "outline" => SafeSpaceLook.Outline, "fill" => SafeSpaceLook.Fill, _ => SafeSpaceLook.Off };
        renderer.StrongShots = settings.ShotContrast == "strong";
        renderer.ShotGlow = ShotGlowChosen;
        renderer.TrailOn = settings.GarbTrails; renderer.BurstOn = settings.GrazeBursts; renderer.AuraVoiceOn = settings.AuraSounds;
        // The hitbox, health bar and callouts are all hidden on the result screen.
        renderer.ShowHitbox = settings.Hitbox && !result;
        renderer.ShowPlayerHealth = settings.PlayerHealthBar && !result; renderer.ShowCallouts = settings.AttackNames is "edge" or "full" && !result;
        renderer.CalloutsInArena = settings.AttackNames == "full";
        renderer.Budget = ActiveBudget;
        renderer.MoveKeysLabel = MoveKeys;
        renderer.Lesson = ActiveCoach;
        renderer.Rotation = rotation;
        (Vec look, double scale) = menu ? MenuView() : RunView();
        // The menu camera never takes boss framing or clip cameras.
        if (!menu) FrameBossEvents(ref look, ref scale);
        renderer.Camera = look;
        renderer.Zoom = scale;
        // Maps view units onto the arena surface's pixels, so the renderer can work in view units
        // whatever size the surface has.
        return Matrix.CreateScale(new Vector3(arena.Width / renderer.ViewWidth, arena.Height / renderer.ViewHeight, 1f));
    }

    // The menu's camera, at the menu's own zoom.
    private (Vec, double) MenuView()
    {
        double target = MenuRenderZoom;
        return (MenuCamera(renderer.ViewWidth, renderer.ViewHeight), target);
    }

    // The camera holds still unless the player asked for it to follow them.
    private (Vec, double) RunView()
    {
        bool follow = settings.Follow;
        Vec look = follow ? sim.Player : default;
        double scale = follow ? settings.Zoom : settings.OverviewZoom;
        // The nudge leans the camera toward the thing the lesson is about, so the player's eyes go
        // where the instruction is reading. It is ignored when the player did not ask for a camera
        // that follows them.
        if (follow && runTutorial && coach.Focus is Vec spot)
            if ((smoke ? 1 : leanFrame) is double amount and > 0) look = look.Lerp(TutorialLean(spot), amount);
        return (look, scale);
    }

    // While the boss transforms the camera eases out toward the arena's centre; a recorded clip then frames its own subject.
    private void FrameBossEvents(ref Vec look, ref double scale)
    {
        if (sim.TransformationRemaining > 0)
        {
            // Zoom is eased in log space, so it changes by even ratios rather than even steps.
            // Going from 2 to 0.5, t = 0.5 gives exp((ln 2 + ln 0.5) / 2) = 1, not the linear
            // 1.25. Math.Log needs the incoming scale to be above zero. At t = 1 the view rests at
            // zoom 0.5 on the arena's origin.
            double t = Soft(1 - sim.Transformation), was = Math.Log(scale);
            scale = Math.Exp(was + (Math.Log(0.5) - was) * t);
            look = look.Lerp(default, t);
        }
        (look, scale) = renderer.WinCamera(sim, look, scale);
        if (!RecordingClip) return;
        switch (Clip.Camera)
        {
            // What stands in the middle is the fight itself, and that is where it is shown.
            case "boss":
                look = new Vec(0, -40) + sim.BossPresentationPosition;
                break;
            case "fixed":
                (look, scale) = (new Vec(Clip.CamX, Clip.CamY), Clip.Zoom);
                break;
            // The frame it settles at and its scale are held once taken: a moving camera cannot settle.
            case "pair":
                (look, scale) = double.IsNaN(capturePairZoom)
                    ? PairCameraTarget() : (capturePairLook, capturePairZoom);
                break;
            case "fall":
                (look, scale) = (renderer.DeathSubject(sim) ?? new Vec(0, -40) + sim.BossPresentationPosition, Clip.Zoom);
                break;
        }
    }

    protected override void Draw(GameTime gameTime)
    {
        PresentationParameters presentation = GraphicsDevice.PresentationParameters;
        // With a zero-sized back buffer there is nothing to size the surfaces from, so the frame
        // is skipped.
        if (presentation.BackBufferWidth <= 0 || presentation.BackBufferHeight <= 0)
            return;
        if (capture != null && !AdvanceCapture()) { Exit(); return; }
        if (smoke && SmokeDone()) return;
        // The frame's queued screenshot, if any, is known before the surfaces are bound.
        string? queued = smoke ? NextSmokeShot() : null;
        renderWatch.Restart();
        canvas.PixelBold = settings.PixelHeadings;
        Rectangle destination = Destination();
        EnsureRenderTargets(destination);
        if (queued != null)
        {
            // Parts of the game that draw their own scene take the whole frame.
            string pending = queued;
            // The first helper that recognises the shot draws it. base.Draw still runs so the
            // frame completes, and the arena and UI layers are not drawn.
            if (DrawItemStill(pending, renderWatch.Elapsed)
                || DrawCardLayer(pending, renderWatch.Elapsed)
                || DrawMarkStill(pending, renderWatch.Elapsed)) { base.Draw(gameTime); return; }
        }
        // A take's cover layer is the frame the menu put on screen, kept as it was.
        if (snapshotWanted) TakeCoverSnapshot();
        Rectangle viewport = UiViewport();
        // The UI is laid out on a 1280×820 page scaled to the viewport. A 1920×1230 viewport gives
        // 1.5 on both axes, and the axes scale apart when the shapes differ. The translation is
        // relative to destination because the screen surface is later copied to that rectangle.
        Matrix UiToScreen = Matrix.CreateScale(viewport.Width / 1280f, viewport.Height / 820f, 1f);
        uiMatrix = UiToScreen * Matrix.CreateTranslation(viewport.X - destination.X, viewport.Y - destination.Y, 0f);
        // The guide and the fitting room draw small pictures of cards: nothing of the arena's scene,
        // so they are made before it is.
        RenderGuidePreview();
        RenderFittingRoom();
        bool scenery = state == "menu" && !hudEditing;
        // A menu-only draw choice: it lands only while the cove scenery shows.
        renderer.SceneryCove = scenery && MenuSceneryKey == "cove";
        // Menu scenery is animated here before the renderer is configured and drawn.
        if (scenery) renderer.Animate(MenuScene, 0, true);
        Matrix arenaTransform = ConfigureRenderer();
        // The arena is drawn to its own surface first, because the screen layer later either
        // copies it whole or draws it as a texture inside the windowed layout.
        GraphicsDevice.SetRenderTarget(arena);
        GraphicsDevice.Clear(Canvas.Bg);
        renderer.Draw(scenery ? MenuScene : sim, state == "menu", state == "playing", arenaTransform, scenery);
        if (runTutorial && (state is "playing" or "paused"))
            DrawTutorialOverlay(arenaTransform);
        // When the arena is the screen there is nothing to draw under it, and the arena texture is the
        // frame as it stands.
        if (!ArenaIsScreen)
        {
            Bind(screen, Canvas.Bg);
            // In the windowed layout the arena texture is drawn inside DrawScreenLayer instead.
            if (FullArena) CopyOnto(arena, screen.Bounds);
        }
        // Buttons are rebuilt by this frame's drawing, so hit areas always match what was drawn.
        buttons.Clear();
        canvas.Begin(uiMatrix);
        canvas.OnTypeScale = renderer.Anim.On("type_scale");
        DrawScreenLayer(scenery);
        DrawSettingsAccess();
        DrawModeIntro();
        DrawAchievementToast();
        // The type-scale flag is cleared before End so later canvas use, such as CopyOnto, does
        // not inherit it.
        canvas.OnTypeScale = false;
        canvas.End();
        // The transition is drawn after the UI batch ends, so it is not under the UI matrix and
        // covers the whole UI.
        DrawOverEverything();
        // The finished screen is copied onto [captureTarget] over a black fill.
        Bind(captureTarget, Color.Black); CopyOnto(screen, destination);
        if (capture != null)
        {
            captureWork.Stop();
            captureWorkMs.Add(captureWork.Elapsed.TotalMilliseconds);
            // Keeps the highest particle count seen across the recording.
            captureParticlePeak = Math.Max(captureParticlePeak, renderer.ParticleCount);
            WriteCaptureFrame();
        }
        renderWatch.Stop();
        // Saved after the watch stops, so the elapsed time passed covers the frame's render.
        if (queued != null) SaveSmokeShot(queued, renderWatch.Elapsed);
        CaptureCreationPreview(gameTime.ElapsedGameTime.TotalSeconds);
        base.Draw(gameTime);
    }

    // Once the screenshot queue is empty the run finishes and the game exits.
    private bool SmokeDone()
    {
        // Peek leaves the queue as it is, and NextSmokeShot takes from it later in the frame.
        if (smokeShots.TryPeek(out _)) return false;
        FinishSmoke();
        Exit();
        return true;
    }

    // A surface is bound and its own background cleared to the fill.
    private void Bind(RenderTarget2D onto, Color fill)
    {
        GraphicsDevice.SetRenderTarget(onto);
        GraphicsDevice.Clear(fill);
    }

    // Whatever covers everything else: the transition. One hook, so a screenshot and a video
    // recording take the same path.
    private void DrawOverEverything() => DrawTransition();

    // The default projection, so the surface's own pixels land one to one.
    private void CopyOnto(Texture2D picture, Rectangle area)
    {
        canvas.Begin();
        canvas.Batch.Draw(picture, area, Color.White);
        canvas.End();
    }

    // The lesson's overlay on the arena, kept clear of the HUD's boxes.
    private void DrawTutorialOverlay(Matrix arenaTransform)
    {
        renderer.SpeechButtons = state == "playing" && page == "setup" && !hudEditing;
        // Ring avoidance wants the placed rectangles, so hold the boxes the HUD draws inside.
        var held = renderer.HudFootprint;
        // The footprint list is reused, so last frame's boxes are cleared before this frame's are
        // added.
        held.Clear();
        // A full-arena view places its HUD boxes over the arena itself.
        if (FullArena) held.AddRange(hudRects.Values.Select(ArenaRect));
        // Otherwise only the vitals strip needs keeping clear.
        else held.Add(ArenaRect(VitalsStrip));
        renderer.DrawLessonOverlay(arenaTransform);
    }

    // Every screen lives on top of its own view, after its marks are drawn. The menu goes over its scenery too.
    private void DrawScreenLayer(bool menuScenery)
    {
        if (state == "result" && !hudEditing)
        {
            // No HUD boxes are left behind on the result screen.
            hudRects.Clear();
            if (!ResultReady) return;
            DrawResult();
            // On the setup page nothing is opened over the result, so no darkened page is drawn.
            if (page == "setup") return;
            // A page opened over the result is drawn over a darkened copy of it.
            DrawPageOver(0.85f);
            return;
        }
        if (menuScenery) { DrawFrontEnd(); return; }
        // A full-arena view draws its own HUD over the scene.
        if (FullArena) { DrawFullArenaHud(); return; }
        // The arena's box in UI coordinates, matching the 900×610 windowed view.
        canvas.Batch.Draw(arena, new Rectangle(24, 110, 900, 610), Color.White);
        DrawWindowed();
    }

    protected override void UnloadContent()
    {
        FinishCaptureEncoder();
        CloseWorkbench(); audio?.Dispose(); audioBefore?.Dispose();
        guideTarget?.Dispose(); fittingTarget?.Dispose(); captureTarget?.Dispose(); canvas?.Dispose();
        ReleaseTargets();
        base.UnloadContent();
    }

    public static string KeyLabel(Keys key) =>
        PunctuationKeys.TryGetValue(key, out var printed) ? printed : key.ToString();

    // What the art key is called in the run's own words. On a pad it is the pad's own name for the button.
    private string ArtKeyText() => PadHints ? PadLabel("sigil") : bindings.ContainsKey("sigil") ? KeyLabel(bindings["sigil"]) : "?";

    private void DrawArtHud()
    {
        // While the HUD is being edited the widget shows even without arts, so it can still be
        // placed.
        if (!hudEditing && !ShowsArts) return;
        Widget("sigil");
    }

    private void DrawHeaderArt()
    {
        if (!ShowsArts) return;
        canvas.Rect(HeaderArtBox, Canvas.Panel); canvas.Border(HeaderArtBox, Canvas.LineColor, 1);
        DrawArtSocket(HeaderArtBox, Canvas.Gold, false);
    }

    // A keycap that reads as printed, with mono figures so two of them line up. Returns its right edge.
    private int Keycap(string key, int x, int y, Color ink)
    {
        // The chip is 10 pixels wider than its bold text and 16 high.
        var chip = new Rectangle(x, y, (int)canvas.Measure(key, CapSize, true).X + 10, 16);
        canvas.Rect(chip, Canvas.WithOpacity(ink, 0.16f));
        canvas.Border(chip, ink, 1);
        Text(key, chip.Center.X, chip.Center.Y, CapSize, ink, bold: true, center: true);
        return chip.Right;
    }

    private void DashedEdge(Rectangle box, Color ink)
    {
        // Dashes of three pixels every five, along all four edges.
        for (int x = box.Left; x < box.Right; x += 5) { var dash = Math.Min(3, box.Right - x); canvas.Rect(new Rectangle(x, box.Top, dash, 1), ink); canvas.Rect(new Rectangle(x, box.Bottom - 1, dash, 1), ink); }
        // The last dash on each edge is cut to fit. A 12-pixel edge gets dashes at 0, 5 and 10,
        // sized 3, 3 and 2, so none passes the corner.
        for (int y = box.Top; y < box.Bottom; y += 5) { var dash = Math.Min(3, box.Bottom - y); canvas.Rect(new Rectangle(box.Left, y, 1, dash), ink); canvas.Rect(new Rectangle(box.Right - 1, y, 1, dash), ink); }
    }

    private void TextRightTo(string text, int right, int y, int size, Color ink)
    {
        Text(text, right - (int)canvas.Measure(text, size, true).X, y, size, ink, bold: true);
    }

    // One invalidation path for every debug switch used in an active or event fight.
    private void MarkDebugFight()
    {
        // Only the first reason is kept. Tutorial runs never get one, though the tracker is still
        // marked.
        if (invalid == "" && !runTutorial) invalid = DebugToolsReason;
        tracker.MarkDebug();
    }

    // Opening the picker from the HUD ends any name entry and drops keyboard focus first.
    private void OpenArtPicker() { FinishName(); keyboardFocus = -1; ShowPage("arts"); OfferPageGuide("arts"); }

    // The HUD button itself: with the label animation on, the chosen art's mark beside its name;
    // otherwise a plain label in the art's colour.
    private void ArtButton(Rectangle rect)
    {
        // An unknown art setting falls back to Hush for display.
        var art = Art.Named(settings.Art) ?? Art.Hush;
        if (renderer.Anim.On("boss_art_label"))
            MarkedButton("Art: " + art.Name, rect, OpenArtPicker, at => DrawArtMark(canvas, art.Id, at, 11f, ArtColor(art.Id)), ArtColor(art.Id));
        else Button(canvas.Fit("ART  " + art.Name.ToUpperInvariant(), rect.Width - 16, CapSize),
            rect, OpenArtPicker, size: CapSize, accent: ArtColor(art.Id));
    }

    // The chosen art's line, fitted to one row.
    private string ArtNote()
    {
        var art = Art.Named(settings.Art) ?? Art.Hush;
        return canvas.Fit($"{art.Name}: {ArtLine(art, Tunables.Current.Arts)} / ranked on the Arts board", 1140, 16);
    }

    private void PickArt(string id)
    {
        // The choice is saved before leaving, so it survives even if the page change is
        // interrupted.
        settings.Art = id; SaveSettings(); UiNew("omen-raise", "omen-raise");
        // Back to the page the picker was opened from.
        BackPage();
    }

    // Practice steps through no art and then each art in turn.
    private void CyclePracticeArt()
    {
        string[] order = ["", .. Art.All.Select(art => art.Id)];
        // An unknown or stale value gives IndexOf -1, which steps to index 0, the empty "no art"
        // entry. The last art wraps back to that entry through the modulo.
        settings.PracticeArt = order[(Array.IndexOf(order, settings.PracticeArt) + 1) % order.Length];
        SaveSettings();
    }

    // The page says what each art does before it lets the player pick one.
    private bool ArtsCharged => renderer.Anim.On("arts_charged");
    private void DrawArtPicker()
    {
        FrontModal("YOUR ART", ArtsCharged
            ? "An art is an ability you charge by playing well. Pick the one you'll fight with."
            : "Arts is the plain fight plus one art and its meter. The Arts board shows each run's art.");
        var n = Tunables.Current.Arts;
        var chosen = Art.Named(settings.Art) ?? Art.Hush;
        // Cards when they are on; otherwise one row for each art.
        if (CardsOn) DrawArtCards(chosen, n);
        else
        {
            int ty = 222; // Below the heading's two lines, so the first tile does not drop a row when they wrap.
            foreach (var art in Art.All)
            {
                var row = new Rectangle(304, ty, 672, 72);
                ArtRow(row, art, art == chosen, n);
                // Rows are 72 high at an 80 pitch, leaving 8 pixels between them.
                ty += 80;
            }
        }
        // The three-step strip needs both cards and the charged wording. Otherwise the rules go in
        // one wrapped note at y 560.
        if (ArtsCharged && CardsOn) DrawArtCharge(chosen, n, new Rectangle(304, 480, 672, 132));
        else canvas.Wrap(ArtsCharged
            ? $"CHARGING IT: close dodges fill the meter, {NumberText.Plain(n.PerDodge)} a dodge plus {NumberText.Plain(n.PerLink)} for each link of Resonance " +
              $"(at most {NumberText.Plain(n.MostPerDodge)}); a hit drains {NumberText.Plain(n.HitCost)}. At {NumberText.Plain(n.MeterFull)} it's full: the art key ({ArtKeyText()}) uses your art, and the meter fills again."
            : $"THE METER: a close dodge fills {NumberText.Plain(n.PerDodge)}, plus {NumberText.Plain(n.PerLink)} for each link of Resonance " +
              $"(at most {NumberText.Plain(n.MostPerDodge)}); a hit drains {NumberText.Plain(n.HitCost)}. Full at {NumberText.Plain(n.MeterFull)}, the art key spends it.",
            new Vector2(304, 560), 672, 14, NoteInk, gap: 3f);
        PageGuideButton("arts", new Rectangle(940, 140, 36, 32));
        DrawPageGuide();     // Last, so it sits above the rest of the page.
    }

    // What "Charging it" means, drawn as three steps a player can follow: how you fill the meter, when
    // it is full, and what it does when you use it.
    private void DrawArtCharge(Art chosen, ArtTuning n, Rectangle strip)
    {
        var ink = ArtColor(chosen.Id);
        // Three cells share the strip with two 36-pixel gaps. At width 672 that gives cells of
        // (672 - 72) / 3 = 200 starting at 304, 540 and 776, and the last ends at 976, the strip's
        // right edge. Text inside wraps 24 pixels narrower.
        int cell = (strip.Width - 72) / 3;
        int box = cell - 24;
        string[] steps = ["1  FILL IT", $"2  FULL AT {NumberText.Plain(n.MeterFull)}", "3  USE IT"];
        string[] sums =
        [
            "A close dodge: +" + NumberText.Plain(n.PerDodge) + ", and +" + NumberText.Plain(n.PerLink) + " for each link of Resonance " +
            "(at most " + NumberText.Plain(n.MostPerDodge) + "). A hit: –" + NumberText.Plain(n.HitCost) + ".",
            "The better you play, the sooner it's full.",
            chosen.Name + " goes off, and the meter starts again.",
        ];
        for (int i = 0; i < 3; i++)
        {
            var step = new Rectangle(strip.X + i * (cell + 36), strip.Y, cell, strip.Height);
            canvas.Rect(step, Canvas.WithOpacity(ink, 0.07f));
            canvas.Border(step, Canvas.WithOpacity(ink, 0.45f), 1);
            Text(steps[i], step.X + CapSize, step.Y + CapSize, CapSize, ink, bold: true);
            int y = step.Y + 38;
            if (i == 1)
            {
                // The gauge: ten ticks, centred in the step.
                int perTick = (box - 27) / RosterGap;
                int across = perTick * 10 + 27;
                int x = step.X + CapSize + (box - across) / 2;
                for (int t = 0; t < 10; t++) canvas.Rect(new Rectangle(x + t * (perTick + 3), y, perTick, 14), ink);
                y += 26;
            }
            else if (i == 2)
            {
                // At least 28 wide so a one-character key still reads as a chip.
                var chip = new Rectangle(step.X + CapSize, y - 4, Math.Max(28, (int)canvas.Measure(ArtKeyText(), 14, true).X + 16), 24);
                canvas.Rect(chip, Canvas.WithOpacity(ink, 0.18f)); canvas.Border(chip, ink, 1);
                Text(ArtKeyText(), chip.Center.X, chip.Center.Y, 14, Canvas.TextColor, bold: true, center: true);
                DrawArtMark(canvas, chosen.Id, new Vector2(chip.Right + CapHeight, chip.Center.Y), 10, ink);
                y += 30;
            }
            canvas.Wrap(sums[i], new Vector2(step.X + CapSize, y), box, CapSize, NoteInk, gap: 3f);
            if (i < 2)
            {
                // A chevron drawn 18 pixels into the 36-pixel gap after each of the first two
                // steps points to the next one.
                var right = new Vector2(step.Right + 18, step.Center.Y);
                canvas.Line(right + new Vector2(-5, -8), right + new Vector2(4, 0), ink, 2);
                canvas.Line(right + new Vector2(4, 0), right + new Vector2(-5, 8), ink, 2);
            }
        }
    }

    // One card per art in a row; the hovered or focused card lifts, and the chosen one is marked beneath.
    private void DrawArtCards(Art chosen, ArtTuning n)
    {
        const int gap = 16;
        foreach (var (art, column) in Art.All.Select((each, order) => (each, order)))
        {
            var rect = new Rectangle(304 + column * (CardWidth + gap), 236, CardWidth, CardHeight);
            var ink = ArtColor(art.Id);
            var (hot, focused) = ControlState(rect);
            // The hovered or focused card is drawn raised by RosterGap pixels.
            var face = hot || focused ? new Rectangle(rect.X, rect.Y - RosterGap, rect.Width, rect.Height) : rect;
            DrawCard(face, FaceOf(art, n, "Ranked on the Arts board."), art == chosen || hot || focused, false);
            if (focused) FocusFrame(face, ink);
            // The press flash and the hit area both use the unlifted rect, so the click target
            // does not move when the card lifts.
            PressFlash(rect);
            if (art == chosen) Text("CHOSEN", rect.Center.X, rect.Bottom + 8, CapSize, ink, bold: true, center: true);
            var id = art.Id;
            if (buttonsInteractive) buttons.Add((rect, () => PickArt(id), "ui-click"));
        }
    }

    private void ArtRow(Rectangle row, Art art, bool chosen, ArtTuning n)
    {
        var ink = ArtColor(art.Id);
        string id = art.Id;
        var (hot, focused) = ControlState(row);
        canvas.Rect(row, chosen ? Canvas.WithOpacity(ink, 0.18f) : hot || focused ? HoverFill : Canvas.Panel);
        canvas.Border(row, chosen ? ink : hot || focused ? Canvas.WithOpacity(ink, 0.7f) : Canvas.LineColor, chosen ? 2 : 1);
        if (focused) FocusFrame(row, ink);
        PressFlash(row);
        DrawArtMark(canvas, art.Id, new Vector2(row.X + 34, row.Center.Y), 14, ink);
        Text(art.Name.ToUpperInvariant(), row.X + 66, row.Y + CapSize, 16, chosen ? ink : Canvas.TextColor, bold: true);
        if (chosen) Text("CHOSEN", row.Right - 14 - (int)canvas.Measure("CHOSEN", CapSize, true).X, row.Y + 14, CapSize, ink, bold: true);
        Text(canvas.Fit(ArtLine(art, n), row.Width - 80, 14), row.X + 66, row.Y + HandArrows, 14, NoteInk);
        if (buttonsInteractive) buttons.Add((row, () => PickArt(id), "ui-click"));
    }

    private bool ShowsArts => sim.Arts != null && (!runTutorial || coach.MeterShown) && (state is "playing" or "paused" or "result");

    private bool ArtKey(Keys key)
    {
        // Any key that is not the bound art key returns false, so other handlers still see it. The
        // art key is consumed even when the art is refused.
        if (sim.Arts == null || !bindings.TryGetValue("sigil", out var sigil) || sigil != key) return false;
        if (!sim.UseArt()) { artRefusedAt = uiTime; audio?.ArtRefused(); }
        else if (runChallenge && !runTutorial) runInputs?.ArtUsed();
        return true;
    }

    // What each art does in this run, in words, with the tuned numbers.
    private static string ArtLine(Art art, ArtTuning n) => art.Id switch
    {
        "hush" => $"Shots within {NumberText.Plain(n.HushRadius)} of you go quiet at once.",
        "recall" => $"Back to where you stood {NumberText.Plain(n.RecallSeconds)} s ago.",
        "crescendo" => "Half your chain's worth strikes the ward. Your chain is kept.",
        _ => $"A likeness draws aimed fire for {NumberText.Plain(n.FeintSeconds)} s.",
    };
    // One colour per art, from the tuned palette, so an art button reads at a glance.
    public static Color ArtColor(string id)
    {
        var palette = Tunables.Current.LayerLook;
        var rgb = id switch
        { "hush" => palette.HushColor, "recall" => palette.RecallColor, "crescendo" => palette.CrescendoColor, _ => palette.FeintColor };
        // Palette entries are read as red, green, blue. Any id other than the first three gets the
        // Feint colour, the same fallback ArtLine uses.
        return new Color(rgb[0], rgb[1], rgb[2]);
    }
}
