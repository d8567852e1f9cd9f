/*
 * Builds and draws the step-by-step guide for the Omen Road and Arts pages, the first-visit mode
 * intro window, and the shop's live fitting-room preview. PageGuideParts picks the callouts from
 * ModeIntro, pageGuide and the card flags, and DrawPageGuide clamps the current step before
 * drawing either the mode intro panel or a dimmed screen with its panel. For the fitting room,
 * EnsureFitting lazily creates the preview and its renderer, and UpdateFittingRoom copies settings
 * and steps it. RenderFittingRoom paints the preview into fittingTarget, and DrawFittingRoom then
 * places that texture in the shop with its controls. These methods share the fitting,
 * fittingRenderer, fittingTarget, fittingPeakAt, fittingBig and fittingSound fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace DralaLin;

public sealed partial class ArenaGame : Game
{
    /// <summary>The page's call-outs, in reading order. Every rectangle is in canvas pixels on the runtime 1280x820 canvas.</summary>
    private List<PageGuidePart> PageGuideParts()
    {
        // The mode intro takes precedence. Its parts carry no lit rectangles and a callout Y of 0,
        // because DrawModeIntroPanel stacks them in one window instead of placing them.
        if (ModeIntro) return ModeIntroParts();
        if (pageGuide == "arts")
        {
            // The charged meter layout is used only when the art is charged and cards are on.
            // Either flag alone gives the short layout.
            var charged = ArtsCharged && CardsOn;
            // With cards on, the card area is 252 tall from y 222. Without cards it is 336 tall
            // from y 214, and its callout panel then sits at 572 instead of 486.
            var cards = CardsOn ? new Rectangle(296, 222, 688, 252) : new Rectangle(296, 214, 688, 336);
            // When charged, the meter area grows to 148 tall and starts at 472, just under the
            // card area. The panel moves up to 320 so it does not cover the meter.
            var meter = charged ? new Rectangle(296, 472, 688, 148) : new Rectangle(296, 552, 688, 64);
            return
            [
                new PageGuidePart("ONE ART", "An Arts run is the plain fight plus one art, and it ranks on the Arts board for its boss. "
                    + "Pick the art here: each card says what it does, with its numbers.", [cards], CardsOn ? 486 : 572),
                new PageGuidePart("ITS METER", "Close dodges fill the art's meter, more with Resonance, and a hit drains some. "
                    + "When it's full, the art key (" + ArtKeyText() + ") uses the art.", [meter], charged ? 320 : 380),
            ];
        }
        // The road's height follows the card layout: CardMilestoneHeight plus 16 with cards, or a
        // fixed 214 without.
        var road = new Rectangle(58, 198, 1164, CardsOn ? CardMilestoneHeight + 16 : 214);
        var run = new Rectangle(58, 672, 1164, 52);
        // Without cards the road is laid with sockets, so there are three parts with fixed panel
        // positions and a lit strip for the sockets at y 410.
        if (!CardsOn)
        {
            return
            [
                new PageGuidePart("THE ROAD", "Each phase of the fight is a stop on the road, with two Omen sockets and one Mercy socket. "
                    + "An Omen makes its phase harder and adds to its pay; a Mercy makes it easier and takes a share of it.", [road], 430),
                new PageGuidePart("LAYING IT", "Click a socket, or focus it and press Enter, to step through what it can take. "
                    + "Backspace steps back and Delete clears it.", [new Rectangle(58, 410, 1164, 70)], 230),
                new PageGuidePart("THE RUN", "The road's pay multiplies your score and your Aura. "
                    + "The run ranks on the Omen Road board for this boss.", [run], 530),
            ];
        }
        // With cards, the road's panel sits at HandTop + TileSize. The second part lights two
        // rectangles: the hand area starting 38 above HandTop, and a strip at the top right.
        // PilesOn only changes that part's wording.
        return
        [
            new PageGuidePart("THE ROAD", "Each phase of the fight is a stop on the road, with two Omen sockets and one Mercy socket. "
                + "An Omen makes its phase harder and adds to its pay; a Mercy makes it easier and takes a share of it.", [road], HandTop + TileSize),
            PilesOn
                ? new PageGuidePart("YOUR DECK", "Every card you own is a pile; new bosses cleared add cards. Drag one from its pile onto a phase, "
                    + "or click it, then the phase; off the road it goes back. GENTLE, HARD and BRUTAL deal a road from them.",
                    [new Rectangle(58, HandTop - 38, 1164, 250), new Rectangle(732, 136, 488, 44)], 226)
                : new PageGuidePart("YOUR HAND", "Each Omen Road run deals you a hand from your deck, and clearing new bosses adds cards to it. "
                    + "Drag a card onto a phase, or click it and then the phase. GENTLE, HARD and BRUTAL lay a whole road at once.",
                    [new Rectangle(58, HandTop - 38, 1164, 250), new Rectangle(732, 136, 488, 44)], 226),
            new PageGuidePart("THE RUN", "The road's pay multiplies your score and your Aura. "
                + "The run ranks on the Omen Road board for this boss.", [run], 520),
        ];
    }

    /// <summary>The <see cref="ModeIntro">mode page's</see> own call-outs.</summary>
    private List<PageGuidePart> ModeIntroParts()
    {
        // Wording shifts when the intro is shown over the setup page: the Art button and LAY YOUR
        // ROAD are mentioned only then.
        var done = pageGuideOver == "setup";
        if (pageGuide == "arts")
        {
            // Every number in the Arts text is read live from the current tuning, so the page
            // follows any change to those values.
            var tuning = Tunables.Current.Arts;
            var artParts = new List<PageGuidePart>(3);
            artParts.Add(new PageGuidePart("PICK AN ART", done
                ? "Hush, Recall, Crescendo or Feint. The Art button opens them, and each card says what its art does, with its numbers."
                : "Hush, Recall, Crescendo or Feint. Each card here says what its art does, with its numbers.", [], 0));
            artParts.Add(new PageGuidePart("CHARGE IT", $"Close dodges fill the art's meter: {NumberText.Plain(tuning.PerDodge)} a dodge, "
                + $"plus {NumberText.Plain(tuning.PerLink)} for each link of your Resonance chain "
                + $"(at most {NumberText.Plain(tuning.MostPerDodge)} a dodge). A hit drains {NumberText.Plain(tuning.HitCost)}. "
                + "The better you dodge, the sooner it's full.", [], 0));
            artParts.Add(new PageGuidePart("USE IT", $"At {NumberText.Plain(tuning.MeterFull)} the meter is full: press the art key "
                + $"({ArtKeyText()}) and your art goes off at once. The meter empties and starts "
                + "filling again. An Arts run ranks on this boss's Arts board.", [], 0));
            return artParts;
        }
        var parts = new List<PageGuidePart>(3);
        // A three-way choice of wording. No cards gives socket instructions, piles give the pile
        // wording, and otherwise the dealt-hand wording is used.
        var next = !CardsOn ? "Click a socket on the board, or focus it and press Enter, to step through what it can take. "
                      + "Backspace steps back and Delete clears it."
            : PilesOn ? "Omens and Mercies are cards. Every card you own waits in its pile on the board, and each new boss you "
                      + "clear adds more. Drag a card onto a phase, or click it and then the phase. GENTLE, HARD and BRUTAL "
                      + "lay a whole road for you."
            : "Omens and Mercies are cards. Each Omen Road run deals you a hand from your deck, and each new boss you clear "
                      + "adds cards to it. Drag a card onto a phase, or click it and then the phase. GENTLE, HARD and BRUTAL "
                      + "lay a whole road for you.";
        parts.Add(new PageGuidePart("THE ROAD", "Each phase of the fight is a stop on the road, with two Omen sockets "
                          + "and one Mercy socket. An Omen makes its phase harder and raises what it pays; a Mercy makes it easier "
                          + "and takes a share of it.", [], 0));
        parts.Add(new PageGuidePart(CardsOn ? "YOUR CARDS" : "LAYING IT", next, [], 0));
        // The LAY YOUR ROAD sentence is added only when the intro sits over the setup page.
        parts.Add(new PageGuidePart("THE RUN", "The road's pay multiplies your score and your Aura, and the run ranks on this boss's "
                          + "Omen Road board." + (done ? " LAY YOUR ROAD opens the board." : ""), [], 0));
        return parts;
    }

    /// <summary>The mode intro's opening line.</summary>
    private string ModeIntroLead => pageGuide == "arts"
        ? "The plain fight, plus one art: an ability you charge by playing well."
        : "Set your own difficulty, phase by phase. A harder road pays more Aura.";

    /// <summary>Draws the first-visit window over its own page's contents.</summary>
    private void DrawModeIntro()
    {
        // OfferModeIntro runs on every draw. The panel itself is drawn only while the guide is
        // over the setup page.
        OfferModeIntro();
        if (pageGuideOver == "setup") DrawPageGuide();
    }

    /// <summary>Draws the guide's dim, the lit pieces of the current callout and its panel; the mode pages get their own panel.</summary>
    private void DrawPageGuide()
    {
        // Nothing is drawn while the guide is hidden or held.
        if (!PageGuideShowing || pageGuideHeld) return;
        var parts = PageGuideParts();
        // Clamping keeps the step valid when the part list changes length. Road pages give three
        // parts and the Arts page two, so a stale step 2 becomes 1 on Arts.
        pageGuidePart = Math.Clamp(pageGuidePart, 0, parts.Count - 1);
        if (ModeIntro) { DrawModeIntroPanel(parts); return; }
        var light = ArenaRenderer.ShellColor;
        var part = parts[pageGuidePart];
        // The easing key names the page and the step, or -1 when all parts show on one card, so
        // every step gets its own key. The first action dims the screen and the second draws the
        // panel.
        Eased($"guide/{pageGuide}/{(PageGuideInSteps ? pageGuidePart : -1)}",
            () =>
            {
                // The whole 1280x820 canvas is dimmed with 60% black. Lit areas get only a 2 px
                // border drawn over the dim, not a cut-out.
                canvas.Rect(new Rectangle(0, 0, 1280, 820), Canvas.WithOpacity(Color.Black, 0.6f));
                if (PageGuideInSteps) foreach (var each in part.Lit) canvas.Border(each, light, 2);
            },
            () => DrawPageGuidePanel(parts, light));
    }

    /// <summary>The callouts' card: every part numbered on one card, or one card per part when the guide goes in steps.</summary>
    private void DrawPageGuidePanel(List<PageGuidePart> parts, Color light)
    {
        var which = pageGuide == "road" ? "THE OMEN ROAD" : "THE ARTS";
        if (!PageGuideInSteps)
        {
            // The single card grows 104 per part; three parts give 140 + 312 = 452 pixels. Each
            // row below advances by the same 104.
            var box = new Rectangle(290, ModeTabWidth, 700, 140 + parts.Count * 104);
            PageGuideFrame(box, light);
            Text(which, 314, box.Y + 18, 24, light);
            if (pageGuide == "road") RoadMenuMark(new Vector2(554, box.Y + 32), 11);
            var top = box.Y + 62;
            foreach (var (each, order) in parts.Select((each, order) => (each, order)))
            {
                // Parts are numbered from 1 in reading order, as in "1  THE ROAD".
                PageGuideWords($"{order + 1}  {each.Title}", each.Words, 314, top, Canvas.TextColor, NoteInk);
                top += 104;
            }
            Text(GotIt, 314, box.Bottom - 34, CapSize, NoteInk);
            return;
        }
        var part = parts[pageGuidePart];
        // In steps, the panel's top comes from the part's CalloutY, so each callout can sit clear
        // of the area it lights.
        var panel = new Rectangle(280, part.CalloutY, 720, 136);
        PageGuideFrame(panel, light);
        // The header joins the title and the progress, e.g. "THE ARTS  ·  2 OF 2".
        Text(string.Join("  ·  ", which, $"{pageGuidePart + 1} OF {parts.Count}"), 302,
            panel.Y + 14, CapSize, NoteInk);
        if (pageGuide == "road") RoadMenuMark(new Vector2(panel.Right - 24, panel.Y + 23), 9);
        PageGuideWords(part.Title, part.Words, 302, panel.Y + 32, light, Canvas.TextColor);
        // Only the last step shows GotIt. Earlier steps show the next and skip keys.
        var closing = pageGuidePart + 1 == parts.Count;
        Text(closing ? GotIt : "ENTER, A OR A CLICK: NEXT.  ESC OR B: SKIP.",
            302, panel.Bottom - 24, CapSize, NoteInk);
    }

    /// <summary>One of the mode pages' intros, placed over whatever is already there and dimming it.</summary>
    private void DrawModeIntroPanel(List<PageGuidePart> parts)
    {
        var mode = pageGuide == "road" ? RunMode.Road : RunMode.Arts;
        var pearl = ModeInk(mode);
        var title = pageGuide == "road" ? "THE OMEN ROAD" : "ARTS";
        var lead = ModeIntroLead;
        // Over the setup page, the dismissal line says where the ? that reopens this intro is, per
        // mode. Anywhere else it is plain GotIt.
        var dismissal = pageGuideOver == "setup" ? pageGuide == "road"
            ? "ENTER, A OR A CLICK: GOT IT.  THE ? ON THE ROAD BOARD SHOWS THIS AGAIN."
            : "ENTER, A OR A CLICK: GOT IT.  THE ? ON THE ART PAGE SHOWS THIS AGAIN."
        : GotIt;
        // The wrap width of 648 is the 720-wide panel minus its 36-pixel margin on both sides.
        var words = 648f;
        var leadHeight = canvas.WrapHeight(lead, words, 16, false);
        // Each part costs 22 for its title line plus its wrapped words, and there is an 18 gap
        // between parts, so three parts add two gaps.
        var bodyHeight = parts.Sum(each => 22f + canvas.WrapHeight(each.Words, words, 14, false)) + 18 * (parts.Count - 1);
        // These constants mirror the drawing below, so the panel fits its text. The 72 is the 28
        // top margin plus the 44 title row, and 1 + 20 is the rule and the gap after it. The last
        // three cover the bottom spacing and the dismissal line.
        var height = (int)Math.Ceiling(72f + leadHeight + 18f + 1f + 20f + bodyHeight + 28f + 16f + 24f);
        // With UiMotion on, shown eases from 0 to 1 over 0.2 seconds after pageGuideShownAt.
        // Without it the panel appears at once.
        var shown = UiMotion ? Ease(Math.Clamp((uiTime - pageGuideShownAt) / 0.2, 0, 1.0)) : 1f;
        canvas.Rect(new Rectangle(0, 0, 1280, 820), Canvas.WithOpacity(Color.Black, 0.6f * shown));
        // The panel is centred, raised 8, and slides up 10 pixels as it fades in. A 420-tall panel
        // starts at 202 and settles at 192.
        var panel = new Rectangle(280, (820 - height) / 2 - 8 + (int)Math.Round((1f - shown) * 10f), 720, height);
        // The canvas opacity is saved here and restored at the end, so the fade applies only to
        // this panel.
        var opacity = canvas.Opacity;
        canvas.Opacity = opacity * shown;
        PageGuideFrame(panel, pearl);
        var left = panel.X + 36;
        float y = panel.Y + 28;
        ModeIcon(mode, new Vector2(left + 15, y + 15), pearl, Canvas.WithOpacity(pearl, 0.55f), 0.82f);
        Text(title, left + 44, (int)y + 2, 24, pearl);
        y += 44;
        y += canvas.Wrap(lead, new Vector2(left, y), words, 16, Canvas.TextColor) + 18f;
        canvas.Rect(new Rectangle(left, (int)y, (int)words, 1), Canvas.WithOpacity(pearl, 0.45f));
        y += 21f;
        foreach (var (each, order) in parts.Select((each, order) => (each, order)))
        {
            Text($"{order + 1}  {each.Title}", left, (int)y, 14, pearl);
            // Each part's words start 22 below its title. y then moves by that 22, the height Wrap
            // returns, and an 18 gap.
            y += 22f + canvas.Wrap(each.Words, new Vector2(left, y + 22f), words, 14, NoteInk) + 18f;
        }
        // The dismissal line sits 40 above the panel's bottom edge, inside the bottom margin
        // counted into the height.
        Text(dismissal, left, panel.Bottom - 24 - 16, CapSize, NoteInk);
        canvas.Opacity = opacity;
    }

    private void PageGuideWords(string heading, string words, int x, int y, Color headingInk, Color wordsInk)
    {
        Text(heading, x, y, 14, headingInk);
        // Words begin CapHeight below the heading and wrap at 676, the same width for every call.
        canvas.Wrap(words, new Vector2(x, y + CapHeight), 676f, 14, wordsInk);
    }

    private void PageGuideFrame(Rectangle box, Color edge)
    {
        // A half-black shadow offset 6 pixels down and right goes first, then the near-opaque
        // panel, then a 2 px edge in the given colour.
        canvas.Rect(new Rectangle(box.X + 6, box.Y + 6, box.Width, box.Height), Canvas.WithOpacity(Color.Black, 0.5f));
        canvas.Rect(box, Canvas.WithOpacity(Canvas.Panel, 0.98f));
        canvas.Border(box, edge, 2);
    }

    /// <summary>Whether the dressing room is open to be looked at.</summary>
    private bool FittingOn => renderer.Anim.On("fitting_room");

    /// <summary>Creates the dressing room's preview and its own renderer, once.</summary>
    private void EnsureFitting()
    {
        // Creation happens once. Later calls return here, so the Stepped and Dodged handlers are
        // subscribed only once.
        if (fitting != null) return;
        fitting = new ShopPreview(catalog);
        // The preview gets a renderer of its own on the shared canvas, with callouts off, so the
        // board's renderer is untouched.
        fittingRenderer = new ArenaRenderer(canvas) { Outfit = ShopLook(), ShowCallouts = false };
        fitting.Stepped += (world, dt) =>
        {
            // Before animating by dt, the renderer's clock is set to the step's start time,
            // world.Elapsed minus dt.
            fittingRenderer.Time = world.Elapsed - dt;
            fittingRenderer.Animate(world, dt, true, false);
        };
        fitting.Dodged += FittingDodge;
        // Animating with a dt of 0 poses the first frame before any update runs.
        fittingRenderer.Animate(fitting.World, 0, true, false);
    }

    /// <summary>Restarts the preview and forgets its last crown.</summary>
    private void ResetFitting()
    {
        if (fitting == null) return;
        fitting.Reset();
        // -100 means no crown yet, and RenderFittingRoom passes -1 for any negative value.
        fittingPeakAt = -100;
        fittingRenderer.Animate(fitting.World, 0, true, false);
    }

    private void SyncFittingRenderer()
    {
        var view = fittingRenderer;
        // Settings are copied on every update, so a toggled setting or a newly chosen look shows
        // in the next frame.
        view.ShowHitbox = settings.Hitbox;
        view.ShowPlayerHealth = false;
        view.DodgeAnimation = settings.DodgeAnimation;
        view.ReducedFlash = settings.ReducedFlash;
        view.ReduceMotion = settings.ReduceMotion;
        view.Budget = ActiveBudget;
        view.TrailOn = settings.GarbTrails;
        view.BurstOn = settings.GrazeBursts;
        view.AuraVoiceOn = settings.AuraSounds;
        view.Outfit = ShopLook();
    }

    /// <summary>Walks the opponent past the player; which happens only while the room is open.</summary>
    private void UpdateFittingRoom(double dt)
    {
        // Runs only in the menu's shop page while the room is open and outside smoke runs. Smoke
        // runs are seeded from RenderFittingRoom instead.
        if (state != "menu" || page != "shop" || !FittingOn || smoke) return;
        EnsureFitting();
        SyncFittingRenderer();
        fitting.Update(dt);
        // The preview's own sound cues; the board's stay off.
        var events = fittingRenderer.AudioEvents;
        // Cues play only with LISTEN on, audio present, effects enabled and aura sounds on.
        if (fittingSound && audio != null && settings.EffectsEnabled && settings.AuraSounds)
        {
            foreach (var (cue, _) in events)
            {
                if (audio.HasCue(cue)) audio.PreviewCue(settings, cue, MentorGreetingDelay, 0);
            }
        }
        // Events are cleared even when nothing played, so silenced cues do not build up and play
        // later.
        events.Clear();
    }

    /// <summary>For smoke runs: replays the preview from the start, once a look, and steps it 3.4 seconds in.</summary>
    private void SeedFittingForSmoke()
    {
        EnsureFitting();
        SyncFittingRenderer();
        // The look's string is the key. The preview is re-seeded only when the look changes, so
        // repeated frames skip the replay.
        var key = ShopLook().ToString();
        if (key == fittingSeeded) return;
        fittingSeeded = key;
        ResetFitting();
        fitting.Auto = true;
        fitting.Walk = true;
        // 34 steps of 0.1 seconds make the 3.4 seconds.
        for (var frame = 0; frame < 34; frame++) fitting.Update(0.1);
    }

    /// <summary>Remembers a crown, so its burst shows; plays the dodge's cues, the worn ladder included, when the preview's sound is on and the look wears an aura.</summary>
    private void FittingDodge(int chain)
    {
        var crown = SoundConductor.IsCrown(chain);
        // The crown time is kept before any sound check, so the burst shows even with sound off.
        if (crown) fittingPeakAt = fitting.World.Elapsed;
        var look = ShopLook();
        // Sound needs LISTEN on, a worn aura, audio, no smoke run and effects enabled.
        if (!fittingSound || look.Aura == "" || audio == null || smoke || !settings.EffectsEnabled) return;
        // The voice is empty unless aura sounds and new sounds are both on. Then only the shared
        // fallback cues play.
        var voice = settings.AuraSounds && audio.NewSoundsOn
            ? SoundConductor.VoiceOf(look.Aura) : "";
        // The rise cue plays on the link just before a crown, where chain mod CrownLink equals
        // CrownLink minus 1, and only if that voice has the cue.
        if (voice != "" && chain % SoundConductor.CrownLink == SoundConductor.CrownLink - 1
            && audio.HasCue("cosmetic-rise-" + voice))
            audio.PreviewCue(settings, "cosmetic-rise-" + voice, 0.7, 0);
        if (crown)
        {
            // A crown plays the voice's peak cue, or resonance-crown without one. It returns early
            // so no ladder cue plays as well.
            audio.PreviewCue(settings, voice != "" && audio.HasCue("cosmetic-peak-" + voice)
                ? "cosmetic-peak-" + voice : "resonance-crown", MentorGreetingDelay, 0);
            return;
        }
        // The ladder position within the current run of links sets the third argument: step 0
        // gives 0.55 and step 3 gives 0.70. LadderPitch gives the pitch.
        var step = (chain - 1) % SoundConductor.CrownLink;
        audio.PreviewCue(settings, voice != "" && audio.HasCue("cosmetic-voice-" + voice)
            ? "cosmetic-voice-" + voice : "resonance",
            0.55 + 0.05 * step, SoundConductor.LadderPitch(chain));
    }

    /// <summary>The piece's zoom; fullscreen zooms a touch more, as in play.</summary>
    private double FittingZoom => settings.Zoom * (settings.ArenaFullscreen ? 1.3442622950819672 : 1);

    /// <summary>Draws the opponent into the small target the shop card shows it in; the matrix scales the game's own units.</summary>
    private void RenderFittingRoom()
    {
        if (state != "menu" || page != "shop" || !FittingOn) return;
        // Smoke runs seed the preview here, because UpdateFittingRoom skips them.
        if (smoke) SeedFittingForSmoke();
        // Outside smoke runs the preview may not exist yet, until UpdateFittingRoom has created
        // it.
        if (fitting == null) return;
        // The card's size in screen pixels, halved at double size.
        var box = FittingBox;
        var scale = fittingBig ? 2 : 1;
        // The target's pixel size is the box scaled by the UI matrix, divided by scale, and at
        // least 1. A 440-wide box at M11 1.5 gives 660, or 330 at 2x.
        var width = Math.Max(1, (int)(box.Width * uiMatrix.M11 / scale));
        var height = Math.Max(1, (int)(box.Height * uiMatrix.M22 / scale));
        // The target is rebuilt only when its size changes, and the old one is disposed first.
        if (fittingTarget == null || fittingTarget.Width != width || fittingTarget.Height != height)
        {
            fittingTarget?.Dispose();
            fittingTarget = new RenderTarget2D(GraphicsDevice, width, height);
        }
        var view = fittingRenderer;
        // At 2x the view covers half the box in game units, and the result is stretched over the
        // full box when drawn.
        view.ViewWidth = (float)box.Width / scale;
        view.ViewHeight = (float)box.Height / scale;
        view.Zoom = FittingZoom;
        view.Rotation = 0;
        // The camera follows the player, 14 units above them.
        view.Camera = fitting.World.Player + new Vec(0, -14);
        // This matrix maps view units onto target pixels.
        var matrix = Matrix.CreateScale(width / view.ViewWidth, height / view.ViewHeight, 1);
        GraphicsDevice.SetRenderTarget(fittingTarget);
        GraphicsDevice.Clear(Canvas.Bg);
        view.Draw(fitting.World, false, true, matrix, false);
        // The ward's age is -1 with no crown recorded. Otherwise it is the seconds since the
        // crown.
        view.DrawPracticeWard(fitting.World, matrix, view.Outfit.Finisher,
            fittingPeakAt < 0 ? -1 : fitting.World.Elapsed - fittingPeakAt);
        // Rendering goes back to the back buffer so later drawing reaches the screen.
        GraphicsDevice.SetRenderTarget(null);
    }

    /// <summary>Draws the shop's live piece, frame and the strip below it.</summary>
    private void DrawFittingRoom(bool previewing, bool sealedPiece)
    {
        var box = FittingBox;
        // The frame sits 2 pixels outside the box on every side.
        canvas.Border(new Rectangle(box.X - 2, box.Y - 2, box.Width + 4, box.Height + 4), ShopLine, 2);
        string tag;
        if (fittingTarget != null)
        {
            // The white tint carries the canvas opacity, so the texture fades with the page.
            var ink = Canvas.WithOpacity(Color.White, canvas.Opacity);
            if (fittingBig)
            {
                // At double size the piece is drawn in a batch of its own.
                canvas.End();
                // The current batch is ended and the piece is drawn in one begun with an extra
                // flag. The normal batch is then reopened for the drawing that follows.
                canvas.Begin(uiMatrix, true);
                canvas.Batch.Draw(fittingTarget, box, ink);
                canvas.End();
                canvas.Begin(uiMatrix);
            }
            else canvas.Batch.Draw(fittingTarget, box, ink);
        }
        if (sealedPiece)
        {
            // A hidden reward is covered with 85% background, so the piece barely shows.
            canvas.Rect(box, Canvas.WithOpacity(Canvas.Bg, 0.85f));
            Text("?", box.Center.X, box.Center.Y - RosterGap, 48, NoteInk, true, true);
            Text("A hidden achievement's reward is shown once it is earned.",
                box.Center.X, box.Center.Y + 30, CapSize, NoteInk, false, true);
        }
        // HIDDEN outranks PREVIEW, and only the equipped look gets the last flag.
        Tag(sealedPiece ? "HIDDEN" : previewing ? "PREVIEW  /  NOT EQUIPPED" : "YOUR LOOK",
            box.X + 8, box.Y + 8, previewing || sealedPiece ? PreviewInk : EquippedInk, !previewing && !sealedPiece);
        tag = fittingBig ? "2x IN-GAME SIZE" : "IN-GAME SIZE";
        // The size tag is right-aligned by measuring its width.
        Text(tag, box.Right - RosterGap - (int)canvas.Measure(tag, CapSize, true).X, box.Y + RosterGap,
            CapSize, NoteInk);
        // The controls act on the preview, so none are drawn until it exists.
        if (fitting == null) return;
        int y = box.Bottom + 6, w;
        Button(fitting.Auto ? "II" : ">", new Rectangle(box.X, y, 30, 26), () => fitting.Auto = !fitting.Auto,
            false, false, true, CapSize, ShopInk);
        var slider = new Rectangle(box.X + 38, y, 182, 26);
        DrawResonanceSlider(slider);
        Button("TURN", new Rectangle(box.X + 226, y, 54, 26), () => fitting.Turn(), false, false, true,
            CapSize, ShopInk);
        Button(fittingBig ? "2x" : "1x", new Rectangle(box.X + 286, y, HandArrows, 26),
            () => fittingBig = !fittingBig, false, false, true, CapSize, ShopInk);
        Button(fitting.Walk ? "WALKING" : "STANDING", new Rectangle(box.X + 332, y, 100, 26),
            () => fitting.Walk = !fitting.Walk, false, false, true, CapSize, ShopInk);
        y += 32;
        // Toggles for the worn sound, bursts and trails, then the preview's own sound.
        w = (box.Width - 15 - 24) / 4;
        void Check(int slot, string label, bool on, Action edit)
        {
            var at = new Rectangle(box.X + slot * (w + RosterGap), y, w, 24);
            Button((on ? "[X] " : "[ ] ") + label, at, edit, on, false, true, CapSize,
                on ? EquippedInk : NoteInk);
        }
        // Each toggle flips its setting and saves it at once.
        void SetAuraSounds() { settings.AuraSounds = !settings.AuraSounds; SaveSettings(); }
        void SetGrazeBursts() { settings.GrazeBursts = !settings.GrazeBursts; SaveSettings(); }
        void SetGarbTrails() { settings.GarbTrails = !settings.GarbTrails; SaveSettings(); }
        Check(0, "WORN SOUND", settings.AuraSounds, SetAuraSounds);
        Check(1, "BURSTS", settings.GrazeBursts, SetGrazeBursts);
        Check(2, "TRAILS", settings.GarbTrails, SetGarbTrails);
        // The fourth slot flips fittingSound only. Unlike the other three toggles, it is not
        // saved.
        Button("LISTEN " + (fittingSound ? "ON" : "OFF"), new Rectangle(box.X + 3 * (w + RosterGap), y, w, 24),
            () => fittingSound = !fittingSound, fittingSound, false, true, CapSize,
            fittingSound ? ShopInk : NoteInk);
    }
}
