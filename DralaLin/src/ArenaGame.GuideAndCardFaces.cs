/*
 * Draws the in-game mechanics guide, reloads the dev tunables and review tools while the game
 * runs, and draws card faces for portents and arts. SetGuideSection rebuilds the topic list and
 * resets lesson and search state. ResetGuideExample then builds a MechanicExample and its own
 * ArenaRenderer, joined through the example's Stepped event. UpdateGuideExample advances that
 * example each frame, and RenderGuidePreview draws it into an offscreen target sized to the UI
 * scale. The guide fields and `buttons` are shared by these methods, which clear `buttons` and
 * `keyboardFocus` whenever the layout changes. DrawCard takes a CardFace built by FaceOf and picks
 * one of three layouts from the current tunables.
 */
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Presentation.Visuals;
using DralaLin.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace DralaLin;

/// <summary>
/// DralaLin's shell. It owns when a screen is shown, what a key press
/// means, and when work is saved.
///
/// The rules live in the Simulation and the look lives in the renderer;
/// this file decides between them.
/// </summary>
public sealed partial class ArenaGame : Game
{
    private bool OffersTuning => false;

    private void CloseWorkbench()
    {
    }

    /// <summary>
    /// Whether this build reads the dev folder's tunables and review tools
    /// while it runs.
    /// </summary>
    private bool ReadsDevFiles => false;

    /// <summary>
    /// Picks which tunables file to load. The dev folder's file is used when ReadsDevFiles is set;
    /// otherwise, while a capture is active, the profile's override file is used; otherwise the
    /// path is null.
    /// </summary>
    private void LoadTunables(string profile)
    {
        string? path = null;
        if (ReadsDevFiles)
        {
            path = DevOverrides.TunablesFile;
        }
        else if (capture != null)
        {
            // A capture is what we show, so it reads what the tuned build
            // reads from its data folder.
            path = Path.Combine(profile, "tunables.override.json");
        }

        Tunables.Load(path, null);
        // The dev tunables file's stamp is recorded whichever path was loaded, so WatchDevFiles
        // has a first value to compare against.
        tunablesStamp = DevOverrides.Stamp(DevOverrides.TunablesFile);
    }

    /// <summary>
    /// Rereads the dev files on a half-second clock, not on every frame,
    /// and only when a file's stamp has changed.
    /// </summary>
    private void WatchDevFiles(double seconds)
    {
        // Short-circuiting means devFilesDue only counts down once the first two checks pass.
        // Example: from 0.5 with 16 ms frames, 31 calls return early and the 32nd goes on to check
        // the files.
        if (!ReadsDevFiles || DevOverrides.AssetsFolder == null
            || (devFilesDue -= seconds) > 0)
        {
            return;
        }

        // The countdown is reset to 0.5 rather than topped up, so one long frame leads to only one
        // check.
        devFilesDue = 0.5;
        (DateTime Modified, long Length) now =
            DevOverrides.Stamp(DevOverrides.TunablesFile);
        // A stamp is the modified time and the length, and tuple inequality is true when either
        // one differs.
        if (now != tunablesStamp)
        {
            tunablesStamp = now;
            Tunables.Load(DevOverrides.TunablesFile, null);
        }

        // The review file is compared and reread on its own, so an edit to one file does not
        // reload the other.
        now = DevOverrides.Stamp(DevOverrides.ReviewFile);
        if (now != reviewStamp)
        {
            reviewStamp = now;
            UseReviewTools(ReviewTools.Read(DevOverrides.ReviewFile));
        }
    }

    /// <summary>
    /// Puts a freshly-read set of review tools in front of the play screen.
    /// A tool already at its wanted value is not done again.
    /// </summary>
    private void UseReviewTools(ReviewTools wanted)
    {
        // The onion skin and pose readout are plain flags, so they are copied every time. The
        // try-on setting is only passed to SetPreviewAllItems when it differs from the current
        // value.
        renderer.OnionSkin = wanted.OnionSkin;
        renderer.AnimReadout = wanted.PoseReadout;
        if (wanted.TryOnEverything != previewAllItems)
        {
            SetPreviewAllItems(wanted.TryOnEverything);
        }

        // FillArtMeter works as a counter: the meter fills only when the value rises after the
        // first read, and the first read just sets the baseline. Example: artFills 2 and a new
        // value of 3 fill once; 3 again does nothing; 1 then 2 fills once more.
        if (reviewSeen && wanted.FillArtMeter > artFills)
        {
            FillArtNow();
        }

        artFills = wanted.FillArtMeter;
        reviewSeen = true;
        review = wanted;
    }

    /// <summary>
    /// Returns the review file's slow-motion factor as the play pace. Whenever a factor other than
    /// 1 is used while playing, the fight is marked with MarkDebugFight.
    /// </summary>
    private double ReviewPace()
    {
        if (review.SlowMotion != 1 && state == "playing")
        {
            MarkDebugFight();
        }

        return review.SlowMotion;
    }

    /// <summary>
    /// Fills the art meter to full, but only while playing or paused and only when the sim has
    /// Arts. The fight is then marked as a debug fight.
    /// </summary>
    private void FillArtNow()
    {
        if (state is not ("playing" or "paused") || sim.Arts is null)
        {
            return;
        }

        sim.ArtMeter = sim.Arts.Full;
        MarkDebugFight();
    }

    /// <summary>
    /// Filters the topic list again on every read and returns a new array each time.
    /// </summary>
    private MechanicsTopic[] SectionTopics =>
        guideTopics.Where(t => t.Section == guideSection).ToArray();

    private void SetGuideSection(int section)
    {
        // The topics are rebuilt from the current GlimmerStore, ArtsCharged and RoadArts values,
        // so the guide follows those each time a section opens.
        guideTopics = MechanicsGuide.Topics(GlimmerStore, ArtsCharged, RoadArts);
        // There are six sections, 0 to 5, which matches the modulo 6 used by the Left and Right
        // keys in GuideKey.
        guideSection = Math.Clamp(section, 0, 5);
        guideLesson = 0;
        guideQuery = "";
        guideSearching = false;
        guideSearchPage = 0;
        ResetGuideExample();
        keyboardFocus = -1;
        buttons.Clear();
    }

    /// <summary>
    /// Restarts the lesson's example. It resets the clock to uiTime and starts paused when
    /// ReducedFlash is on. It only builds a new example and renderer when the lesson has a
    /// non-empty Example; otherwise guideExample stays null.
    /// </summary>
    private void ResetGuideExample()
    {
        guideStarted = uiTime;
        guidePaused = settings.ReducedFlash;
        guideExample = null;
        if (guideTopics.Length == 0)
        {
            guideTopics = MechanicsGuide.Topics(GlimmerStore, ArtsCharged, RoadArts);
        }

        MechanicsTopic[] topics = SectionTopics;
        // Clamping lets callers pass an out-of-range lesson. For example, OpenGuideTopic's
        // FindIndex gives -1 when no title matches, and that becomes 0 here.
        guideLesson = Math.Clamp(guideLesson, 0, topics.Length - 1);
        string example = topics[guideLesson].Example;
        if (!string.IsNullOrEmpty(example))
        {
            guideExample = new MechanicExample(catalog, example);
            guideRenderer = new ArenaRenderer(canvas)
            {
                Outfit = outfit,
                ShowHitbox = true,
                ShowPlayerHealth = true,
                ShowCallouts = false,
                DodgeAnimation = settings.DodgeAnimation,
                ReducedFlash = settings.ReducedFlash,
                ReduceMotion = settings.ReduceMotion,
                StrongShots = settings.ShotContrast == "strong",
                ShotGlow = ShotGlowChosen,
            };
            // Each step sets the renderer's clock to the step's start before animating. Example:
            // Elapsed 2.0 and dt 0.016 give Time 1.984.
            guideExample.Stepped += (world, dt) =>
            {
                guideRenderer.Time = world.Elapsed - dt;
                guideRenderer.Animate(world, dt, true, false);
            };
            // A zero-length Animate gives the renderer a pose before the example has taken any
            // step.
            guideRenderer.Animate(guideExample.World, 0, true, false);
            if (settings.ReducedFlash)
            {
                // With ReducedFlash, the example is held paused at a fixed 1.9 seconds.
                guideExample.Seek(1.9);
            }
        }
    }

    private void UpdateGuideExample(double dt)
    {
        // The example only advances while the basics info page is open, unpaused, and with no
        // active or typed search. A shown search therefore freezes it in place.
        if (state == "menu" && page == "info" && guideBasics && !guidePaused
            && !guideSearching && guideQuery.Length == 0)
        {
            guideExample?.Update(dt);
        }
    }

    /// <summary>
    /// Draws the current lesson's example into guideTarget. It returns early when the basics info
    /// page is not shown, when a query is typed, or when the lesson has no example.
    /// </summary>
    private void RenderGuidePreview()
    {
        if (state != "menu" || page != "info" || !guideBasics || guideQuery.Length > 0)
        {
            return;
        }

        if (guideTopics.Length == 0)
        {
            SetGuideSection(0);
        }

        string example = SectionTopics[
            Math.Clamp(guideLesson, 0, SectionTopics.Length - 1)].Example;
        if (example.Length == 0)
        {
            return;
        }

        // The example is rebuilt when its Kind no longer matches the lesson's Example string, and
        // also when there is none, because null never equals a string.
        if (guideExample?.Kind != example)
        {
            ResetGuideExample();
        }

        // In smoke mode the frame is chosen by seeking rather than stepping: time since the lesson
        // started, modulo the example's length. Example: 7.5 s into a 3 s example seeks to 1.5 s.
        if (smoke)
        {
            guideExample.Seek(settings.ReducedFlash
                ? 1.9
                : Math.Max(0d, uiTime - guideStarted) % guideExample.Duration);
        }

        // The target is the 556 by 164 preview box scaled to device pixels by the UI matrix, never
        // below 1. Example: M11 at 1.5 gives 834 pixels wide.
        int width = Math.Max(1, (int)(556f * uiMatrix.M11));
        int height = Math.Max(1, (int)(164f * uiMatrix.M22));
        // The target is only recreated when the size changes, and the old one is disposed first.
        if (guideTarget == null || guideTarget.Width != width || guideTarget.Height != height)
        {
            guideTarget?.Dispose();
            guideTarget = new RenderTarget2D(GraphicsDevice, width, height);
        }

        ArenaRenderer view = guideRenderer;
        view.ViewWidth = 556f;
        view.ViewHeight = 164f;
        view.Camera = new Vec(0, -15);
        view.Zoom = 0.9;
        view.Budget = ActiveBudget;
        GraphicsDevice.SetRenderTarget(guideTarget);
        GraphicsDevice.Clear(Canvas.Bg);
        // The renderer works in preview units, and the scale matrix maps them onto the target's
        // pixels.
        view.Draw(guideExample.World, false, true,
            Matrix.CreateScale(width / 556f, height / 164f, 1f), false);
        // Restores the back buffer so later drawing in the frame does not go into the preview
        // target.
        GraphicsDevice.SetRenderTarget(null);
    }

    private void StepGuide(int step)
    {
        // Adding the topic count before the modulo keeps the result non-negative. Example: lesson
        // 0 of 5 stepped by -1 gives (0 - 1 + 5) % 5 = 4.
        guideLesson = (guideLesson + step + SectionTopics.Length) % SectionTopics.Length;
        ResetGuideExample();
        keyboardFocus = -1;
        buttons.Clear();
    }

    /// <summary>
    /// Types a character into the search query, and only while search mode is on in the basics
    /// guide. Results go back to the first page after each character.
    /// </summary>
    private void GuideTextInput(char value)
    {
        if (page != "info" || !guideBasics || !guideSearching)
        {
            return;
        }

        // When CaretOn is false, the caret is moved to the end so typing appends.
        if (!CaretOn)
        {
            guideCaret = guideQuery.Length;
        }

        guideQuery = TypeAt(guideQuery, ref guideCaret, value, 48);
        buttons.Clear();
        keyboardFocus = -1;
        guideSearchPage = 0;
    }

    /// <summary>
    /// Opens a topic from search results by switching to its section and finding it by Title. With
    /// duplicate titles the first one wins.
    /// </summary>
    private void OpenGuideTopic(MechanicsTopic topic)
    {
        SetGuideSection(topic.Section);
        guideLesson = Array.FindIndex(SectionTopics, t => t.Title == topic.Title);
        ResetGuideExample();
    }

    /// <summary>
    /// Returns true when the guide consumed the key. Keys are checked in order: Ctrl+F, then search
    /// mode, then a shown query, then section and lesson moves.
    /// </summary>
    private bool GuideKey(Keys key)
    {
        if (!guideBasics)
        {
            return false;
        }

        // Ctrl is tested in previousKeys, the keyboard state kept by the caller.
        if (key == Keys.F && (previousKeys.IsKeyDown(Keys.LeftControl)
            || previousKeys.IsKeyDown(Keys.RightControl)))
        {
            guideSearching = true;
            guideCaret = guideQuery.Length;
            return true;
        }

        // While searching, every key is consumed, even ones with no effect, so none of them reach
        // the section or lesson controls.
        if (guideSearching)
        {
            if (key == Keys.Escape)
            {
                guideSearching = false;
                guideQuery = "";
                buttons.Clear();
            }
            else if (key == Keys.Enter)
            {
                MechanicsTopic[] found = MechanicsGuide.Search(guideTopics, guideQuery);
                if (found.Length != 0)
                {
                    // Enter opens the first result on the current page, clamped to the last
                    // result. Example: page 1 with 10 results opens index 7.
                    OpenGuideTopic(found[Math.Min(guideSearchPage * 7, found.Length - 1)]);
                }
            }
            else if (key == Keys.Tab)
            {
                // Tab leaves search mode but keeps the query, so the results stay shown and the
                // block below handles Escape and paging.
                guideSearching = false;
                keyboardFocus = -1;
            }
            else if (key is Keys.PageUp or Keys.PageDown)
            {
                StepGuideSearch(key == Keys.PageDown ? 1 : -1);
            }
            else if (IsCaretKey(key) && CaretOn)
            {
                guideQuery = EditKey(guideQuery, ref guideCaret, key);
                buttons.Clear();
                guideSearchPage = 0;
            }

            return true;
        }

        if (guideQuery.Length > 0)
        {
            if (key == Keys.Escape)
            {
                guideQuery = "";
                buttons.Clear();
                return true;
            }

            if (key is Keys.PageUp or Keys.PageDown)
            {
                StepGuideSearch(key == Keys.PageDown ? 1 : -1);
                return true;
            }
        }

        if (key is Keys.Left or Keys.Right)
        {
            // Adding 5 modulo 6 steps back one section with wraparound. Example: Left from section
            // 0 goes to section 5.
            SetGuideSection((guideSection + (key == Keys.Left ? 5 : 1)) % 6);
            return true;
        }

        if (key is Keys.PageUp or Keys.PageDown)
        {
            StepGuide(key == Keys.PageUp ? -1 : 1);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Pages search results in groups of seven. The last page is (count - 1) / 7; example: 15
    /// results allow pages 0 to 2. Integer division and Max keep zero results on page 0.
    /// </summary>
    private void StepGuideSearch(int step)
    {
        int count = MechanicsGuide.Search(guideTopics, guideQuery).Length;
        guideSearchPage = Math.Clamp(guideSearchPage + step, 0, Math.Max(0, (count - 1) / 7));
        buttons.Clear();
        keyboardFocus = -1;
    }

    /// <summary>
    /// Builds the face for a portent card. A Mercy card shows its percentage as a minus and takes
    /// that share of its phase's pay; any other side is shown as an omen with a plus.
    /// </summary>
    private static CardFace FaceOf(Portent card, RoadTuning n)
    {
        bool mercy = card.Side == PortentSide.Mercy;
        string amount = NumberText.Percent(card.Weight(n));
        return new CardFace(card.Id,
            mercy ? "MERCY" : "OMEN", card.Name.ToUpperInvariant(),
            PortentLine(card, n),
            mercy ? "-" + amount : "+" + amount,
            mercy ? "Takes " + amount + " of its phase's pay." : "+" + amount
                + " on its phase's pay, for a clear.",
            mercy ? MercyInk : OmenInk, false);
    }

    /// <summary>
    /// Art faces have no figure and are flagged as art, so DrawCardMark hands the mark to
    /// DrawArtMark and CornerCard shows the kind in the corners.
    /// </summary>
    private static CardFace FaceOf(Art art, ArtTuning n, string pays) =>
        new(art.Id, "ART", art.Name.ToUpperInvariant(), ArtLine(art, n),
            "", pays, ArtColor(art.Id), true);

    /// <summary>
    /// The assist share is read from the current tunables on each access, so a reload shows up on
    /// the next draw.
    /// </summary>
    private static string AssistPays => "Takes "
        + NumberText.Percent(Tunables.Current.Road.AssistShare)
        + " of every phase's pay.";

    /// <summary>
    /// One card, wherever it is used. The three looks are alternatives, not
    /// a ranking.
    /// </summary>
    private void DrawCard(
        Rectangle box, CardFace face, bool lit = false, bool faint = false)
    {
        // A faint card draws its ink, rules and text at 45% opacity. The background box is always
        // drawn at full strength.
        float fade = faint ? 0.45f : 1f;
        Color ink = Canvas.WithOpacity(face.Ink, fade);
        Color rule = Canvas.WithOpacity(NoteInk, fade);
        Color words = Canvas.WithOpacity(Canvas.TextColor, fade);
        canvas.Rect(box, new Color(14, 17, 30));
        // A lit card gets a 2-pixel border at full ink; otherwise the border is 1 pixel at 55% of
        // the faded ink.
        canvas.Border(box, lit ? face.Ink
            : Canvas.WithOpacity(face.Ink, 0.55f * fade), lit ? 2 : 1);
        // Look 1 is the tag layout, look 2 is the corner layout, and any other value falls back to
        // the tall layout. In each layout, the argument passed as `name` is the text colour and
        // the one passed as `words` is the faded note ink.
        switch (Tunables.Current.Cards.Look)
        {
            case 1:
                TagCard(box, face, ink, words, rule); break;
            case 2:
                CornerCard(box, face, ink, words, rule); break;
            default:
                TallCard(box, face, ink, words, rule); break;
        }
    }

    /// <summary>
    /// A thin rule across the card, inset from both sides, a number of
    /// pixels down from its top.
    /// </summary>
    private void CardRule(Rectangle box, int down, Color tone) =>
        canvas.Rect(
            new Rectangle(box.X + 10, box.Y + down,
                box.Width - 20, 1),
            Canvas.WithOpacity(tone, 0.35f));

    /// <summary>
    /// The card's words, top-left at the card's own inset and down a number of
    /// pixels, wrapped inside the card's width.
    /// </summary>
    private float CardText(
        string text, Rectangle box, int down, Color ink,
        bool bold = false, int clear = 0) =>
        canvas.Wrap(text,
            new Vector2(box.X + 9, box.Y + down),
            box.Width - 18 - clear, CapSize, ink, bold, 3f);

    /// <summary>
    /// The tall look: a band in the card's own colour carries the kind, the
    /// mark and the name sit below it, then the words and the pay, each
    /// under a rule.
    /// </summary>
    private void TallCard(
        Rectangle box, CardFace face, Color ink, Color name, Color words)
    {
        // The kind band is CapHeight tall, inset one pixel inside the border, and drawn at 20% of
        // the card's ink.
        canvas.Rect(new Rectangle(
            box.X + 1, box.Y + 1, box.Width - 2, CapHeight),
            Canvas.WithOpacity(face.Ink, 0.2f));
        Text(face.Kind, box.X + 8, box.Y + 5, CapSize, ink, true);
        if (face.Figure != "")
        {
            TextRightTo(face.Figure, box.Right - 8, box.Y + 4,
                14, ink);
        }
        // Centred on the card's own middle, below its kind band and above
        // the start of its body.
        DrawCardMark(canvas, face,
            new Vector2(box.Center.X, box.Y + 44), 13f, ink);
        // The name is shortened with Fit to the card width minus CapSize and centred, so it stays
        // on one line.
        Text(canvas.Fit(face.Name, box.Width - CapSize, 14), box.Center.X,
            box.Y + 63, 14, name, true, true);
        CardRule(box, 84, face.Ink);
        CardText(face.Words, box, 90, words);
        // The pay block is anchored 44 pixels above the bottom, so the words above it can be of
        // any length.
        CardRule(box, box.Height - 44, face.Ink);
        CardText(face.Pays, box, box.Height - 38, ink, true);
    }

    /// <summary>
    /// The tag look: a colour strip down the left with the kind's first
    /// letter and the mark on it, and the name, words and pay beside it.
    /// </summary>
    private void TagCard(
        Rectangle box, CardFace face, Color ink, Color name, Color words)
    {
        Rectangle strip = new(box.X + 1, box.Y + 1, 38, box.Height - 2);
        canvas.Rect(strip, Canvas.WithOpacity(face.Ink, Edge));
        // Kind is "MERCY", "OMEN" or "ART" for faces built by FaceOf, so taking its first letter
        // has at least one character to take.
        Text(face.Kind[..1], strip.Center.X, box.Y + 8, 20, ink, true, true);
        DrawCardMark(canvas, face,
            new Vector2(strip.Center.X, box.Y + 58), 11f, ink);
        if (face.Figure != "")
        {
            Text(face.Figure, strip.Center.X, box.Bottom - 26,
                CapSize, ink, true, true);
        }

        int x = box.X + 46;
        int width = box.Right - x - 6;
        // The name may wrap. The value Wrap returns is added to the words' top, so the words start
        // below however many lines the name took.
        float down = canvas.Wrap(face.Name, new Vector2(x, box.Y + 8),
            width, 14, name, true, 3f);
        canvas.Wrap(face.Words, new Vector2(x, box.Y + 14 + down),
            width, CapSize, words, false, 3f);
        canvas.Wrap(face.Pays, new Vector2(x, box.Bottom - 52),
            width, CapSize, ink, true, 3f);
    }

    /// <summary>
    /// The corner look: the figure, or else the kind, in two corners, the
    /// mark in a faint circle, then the name, the words and the pay.
    /// </summary>
    private void CornerCard(
        Rectangle box, CardFace face, Color ink, Color name, Color words)
    {
        // The same label goes top-left and bottom-right: the figure when there is one, otherwise
        // the kind.
        Text(face.Figure != "" ? face.Figure : face.Kind,
            box.X + 7, box.Y + 5, 14, ink, true);
        TextRightTo(face.Figure != "" ? face.Figure : face.Kind,
            box.Right - 7, box.Bottom - CapHeight, 14, ink);
        canvas.Circle(new Vector2(box.Center.X, box.Y + 44), 22f,
            Canvas.WithOpacity(face.Ink, 0.14f), 0f);
        DrawCardMark(canvas, face,
            new Vector2(box.Center.X, box.Y + 44), 15f, ink);
        Text(canvas.Fit(face.Name, box.Width - CapSize, 14), box.Center.X,
            box.Y + 72, 14, name, true, true);
        CardText(face.Words, box, 94, words);
        // The extra 38 narrows the pay text so it stays clear of the bottom-right label.
        CardText(face.Pays, box, box.Height - 58, ink, true, 38);
    }

    /// <summary>
    /// The card's mark, centred on <paramref name="at"/> and scaled by
    /// <paramref name="size"/>. An Art draws its own mark; a card without a
    /// mark of its own gets the two-arc fallback.
    /// </summary>
    private static void DrawCardMark(
        Canvas canvas, CardFace face, Vector2 at, float size, Color ink)
    {
        if (face.Art)
        {
            DrawArtMark(canvas, face.Id, at, size, ink);
            return;
        }
        float s = size;
        // P maps a point in mark units, roughly -1 to 1, to the screen around `at`, scaled by
        // `size`. Each case below draws its shape in those units.
        Vector2 P(float x, float y) => at + new Vector2(x * s, y * s);
        switch (face.Id)
        {
            // Regrowth: a rising root with a hook each side.
            case "regrowth":
                canvas.Line(P(0f, 0.9f), P(0f, -0.5f), ink, 2f);
                canvas.Arc(P(-0.45f, -0.2f), s * 0.45f,
                    -Math.PI / 2, Math.PI / 10, ink, 2f);
                canvas.Arc(P(0.45f, 0.2f), s * 0.45f,
                    Math.PI * 0.9, Math.PI * 1.5, ink, 2f);
                break;
            case "hunger":
                canvas.Arc(at, s * 0.85f, Math.PI * 0.2, Math.PI * 1.8, ink, 2f);
                canvas.Circle(P(0.1f, -0.45f), s * 0.12f, ink, 0f);
                break;
            case "narrow_weave":
                canvas.Line(P(-0.9f, -0.12f), P(0.9f, -0.12f), ink, 2f);
                canvas.Line(P(-0.9f, 0.12f), P(0.9f, 0.12f), ink, 2f);
                canvas.Circle(P(0f, -0.6f), s * 0.14f, ink, 0f);
                canvas.Circle(P(0f, 0.6f), s * 0.14f, ink, 0f);
                break;
            case "wide_weave":
                canvas.Line(P(-0.9f, -0.55f), P(0.9f, -0.55f), ink, 2f);
                canvas.Line(P(-0.9f, 0.55f), P(0.9f, 0.55f), ink, 2f);
                canvas.Circle(at, s * 0.14f, ink, 0f);
                break;
            case "ricochet":
                canvas.Line(P(0.85f, -0.95f), P(0.85f, 0.95f), ink, 2f);
                canvas.Line(P(-0.9f, -0.7f), P(0.75f, 0f), ink, 2f);
                canvas.Line(P(0.75f, 0f), P(-0.9f, 0.7f), ink, 2f);
                break;
            case "long_shadows":
                canvas.Circle(P(-0.5f, -0.55f), s * 0.22f, ink, 0f);
                canvas.Line(P(-0.5f, -0.3f), P(-0.5f, 0.6f), ink, 2f);
                canvas.Line(P(-0.5f, 0.6f), P(0.95f, 0.85f), ink, 3f);
                break;
            case "lingering_ground":
                canvas.Line(P(-0.95f, 0.6f), P(0.95f, 0.6f), ink, 2f);
                canvas.Ellipse(P(0f, 0.2f), s * 0.55f, s * 0.22f,
                    Canvas.WithOpacity(ink, 0.5f));
                canvas.Line(P(-0.3f, -0.1f), P(-0.3f, -0.7f), ink, 1.5f);
                canvas.Line(P(0.3f, -0.1f), P(0.3f, -0.7f), ink, 1.5f);
                break;
            case "restless":
                canvas.Line(P(-0.9f, 0.5f), P(-0.4f, -0.5f), ink, 2f);
                canvas.Line(P(-0.4f, -0.5f), P(0.1f, 0.5f), ink, 2f);
                canvas.Line(P(0.1f, 0.5f), P(0.6f, -0.5f), ink, 2f);
                canvas.Circle(P(0.75f, -0.6f), s * 0.16f, ink, 0f);
                break;
            case "kindled_ward":
                canvas.Arc(at, s * 0.8f, Math.PI * 0.15, Math.PI * 1.6, ink, 2.5f);
                canvas.Line(P(0.7f, -0.55f), P(0.95f, -0.85f), ink, 2f);
                canvas.Line(P(0.85f, -0.3f), P(1.05f, -0.4f), ink, 2f);
                break;
            case "steady_chain":
                canvas.Circle(P(-0.35f, 0f), s * 0.45f, ink, 2f);
                canvas.Circle(P(0.35f, 0f), s * 0.45f, ink, 2f);
                break;
            default:
                canvas.Arc(P(-0.45f, 0f), s * 0.45f, Math.PI, Math.PI * 2, ink, 2f);
                canvas.Arc(P(0.45f, 0f), s * 0.45f, 0d, Math.PI, ink, 2f);
                break;
        }
    }
}
