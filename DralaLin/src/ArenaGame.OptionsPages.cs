/*
 * Draws the options screen and handles leaving it, one section at a time. BackPage turns an Esc or
 * back press into the next page or parent section. DrawOptions paints the shared card and hands
 * off to one drawer per section, and most drawers place their controls in a two-column grid of
 * cards from CardAt. Controls register their click actions in the shared buttons list, and
 * navigation clears that list so a new layout doesn't inherit the old hit areas. Most setting
 * changes write to settings and then call SaveSettings.
 */
using System;
using System.Diagnostics;
using System.Linq;
using DralaLin.Presentation;
using DralaLin.Services;
using DralaLin.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace DralaLin;

public sealed partial class ArenaGame
{
/// <summary>
/// Clears text capture, keyboard focus and the registered buttons first, so the next frame starts
/// with nothing from the page being left. The destination then depends on the current page: pages
/// with a remembered origin return to it, and anything unlisted falls through to "setup".
/// </summary>
private void BackPage()
    {
        listening = "";
        keyboardFocus = -1;
        buttons.Clear();
        switch (page)
        {
            case "achievements":
                CloseAchievements();
                break;
            case "keys":
                page = keyReturn;
                break;
            case "options":
                // Esc steps back to the parent section before it
                // leaves the screen.
                if (optionSection != "root")
                {
                    // Sections nest one level at a time: from "sound types" one Esc reaches
                    // "audio", a second reaches "root", and only a third leaves the options page.
                    optionSection = ParentSection(optionSection);
                    break;
                }

                page = optionsReturn;
                // editingName is true only when the remembered origin is the name page, so
                // returning anywhere else turns name editing off.
                editingName = page == "name";
                break;
            case "archive":
                // The page the archive was reached from, not always the
                // boards.
                page = archiveReturn;
                // listPage is restored along with the page, so the board list reopens at the page
                // it showed before the archive.
                listPage = boardReturnPage;
                break;
            case "glimmer":
                page = "shop";
                break;
            case "account":
                // An account card reached through the save offer goes
                // back there; otherwise it backs out to the setup menu.
                if (pendingPlayer != "") { page = "backup"; offlineArmed = false; }
                else goto default;
                break;
            case "backup":
                // With offlineArmed set, the first Esc only disarms it and stays on "backup"; a
                // second Esc drops the pending player and goes to setup.
                if (offlineArmed) { offlineArmed = false; break; }
                CancelPendingPlayer();
                page = "setup";
                break;
            case "name":
                // Rename card, or naming a pending player.
                if (renamingPlayer != "") LeaveRename();
                else if (Kinds && pendingPlayer != "") { editingName = false; nameError = ""; page = "backup"; }
                else goto default;
                break;
            case "remove":
                CancelRemove();
                break;
            default:
                page = "setup";
                break;
        }
    }

/// <summary>
/// Maps a section to the one above it for Esc. Any section not listed, including "display" and
/// "audio" themselves, maps to "root".
/// </summary>
private static string ParentSection(string section) => section switch
    {
        "sound types" => "audio",
        "graphics" or "readability" or "motion" or "camera" => "display",
        _ => "root",
    };

/// <summary>
/// Clears buttons so hit areas from the section being left don't stay clickable on the new one.
/// </summary>
private void OpenOptionSection(string section) { optionSection = section; buttons.Clear(); }

/// <summary>
/// Each frame it redraws the whole options card, then draws the section named by optionSection.
/// </summary>
private void DrawOptions()
    {
        canvas.Rect(OptionsCard, Canvas.WithOpacity(Canvas.Panel, 0.98f));
        canvas.Border(OptionsCard, Canvas.LineColor);
        // Choice adds its hit area to buttons only while this flag is set.
        buttonsInteractive = true;
        // For example, section "sound types" gives the title "OPTIONS / SOUND TYPES".
        string title = optionSection == "root" ? "OPTIONS" : "OPTIONS / " + optionSection.ToUpperInvariant();
        Text(title, 315, 155, 24, Canvas.Gold, true);
        // Every section is a small menu the player picks from, so the
        // room around each control stops being a wall of empty space.
        switch (optionSection)
        {
            case "root": DrawOptionCategories(); break;
            case "display": DrawDisplayOptions(); break;
            case "graphics": DrawGraphicsOptions(); break;
            case "readability": DrawReadabilityOptions(); break;
            case "motion": DrawMotionOptions(); break;
            case "camera": DrawCameraOptions(); break;
            case "audio": DrawAudioOptions(); break;
            case "sound types": DrawSoundTypeOptions(); break;
            // Any section not named above, including "hud", draws the HUD visibility list.
            default: DrawHudOptions(); break;
        }
        Button("BACK / ESC", new Rectangle(315, 646, 240, HandArrows), BackPage, false, true, size: CapSize);
    }

private void DrawOptionCategories()
    {
        // The opening still explains itself at the default size; once
        // a player turns the text down they know the screen.
        if (!FewerWords) Text("Choose a category. Esc returns to your previous screen.", 315, 198, 14, Canvas.Muted);
        // Category buttons are stacked 66 px apart from y 244: the first at 244, the second at
        // 310, the third at 376.
        int y = 244;
        foreach (var item in OptionCategories)
        {
            string section = item.section;
            Button(item.label, new Rectangle(315, y, 650, 50),
                () => OpenOptionCategory(section), size: 14);
            y += 66;
        }
        Text("Changes save automatically.", 315, 527, 14, Canvas.Muted);
        Button("QUIT GAME", new Rectangle(735, 646, 230, HandArrows), AskToQuit, size: CapSize);
    }

private void AskToQuit() => ShowPage("quit", false);

/// <summary>
/// "controls" and "hud" open their own pages; every other category becomes the current options
/// section.
/// </summary>
private void OpenOptionCategory(string section)
    {
        // These sections have their own screens.
        if (section == "controls") OpenKeys();
        else if (section == "hud") EditHud();
        else OpenOptionSection(section);
    }

// Two toggles per row, as fixed 317px-wide cards. Sections
    // with an extra tab strip shift the rows down by its height.
    private static Rectangle CardAt(int index, int top, int height = 96) =>
        new(315 + (index % 2) * 333, top + (index / 2) * (height + CapSize), 317, height);

    /// <summary>
    /// The control strip runs along the top of a card at full card width. CardNote starts its text
    /// 50 px down, below the strip.
    /// </summary>
    private static Rectangle CardControl(Rectangle card) => new(card.X, card.Y, card.Width, HandArrows);

private void CardOutline(Rectangle card) => canvas.Border(card, Canvas.WithOpacity(Canvas.LineColor, 0.6f));

private void CardNote(Rectangle card, string note) =>
        canvas.Wrap(note, new Vector2(card.X + 14, card.Y + 50), card.Width - 28, CapSize, NoteInk);

/// <summary>
/// The switch action stores the negation of on, which was captured when the card was drawn, and
/// then saves. So each click flips the setting exactly once.
/// </summary>
private void ToggleCard(Rectangle card, string name, bool on, Action<bool> store, string note)
    {
        CardOutline(card);
        Switch(name, on, CardControl(card), ThenSave(() => store(!on)), 14, true);
        CardNote(card, note);
    }

/// <summary>
/// Unlike ToggleCard, next isn't wrapped in ThenSave, so any saving is left to next itself, as
/// FlipArenaLayout does.
/// </summary>
private void ChoiceCard(Rectangle card, string label, string value, Action next, string note)
    {
        CardOutline(card);
        Choice(label, value, CardControl(card), next);
        CardNote(card, note);
    }

// ---------- display --------------------------------------------------
    private void DrawDisplayOptions()
    {
        // CardAt puts even indexes at x 315 and odd ones at x 648 (315 + 333), moving down one row
        // every two cards. Index 1 is at (648, 216); index 2 is at (315, 216 + 96 + CapSize).
        ChoiceCard(CardAt(0, 216), "DISPLAY  (F11)", DisplayFullscreen ? "FULLSCREEN" : "WINDOWED", () => SetFullscreen(!DisplayFullscreen), "Fullscreen is a borderless desktop window on Windows.");
        ChoiceCard(CardAt(1, 216), "ARENA LAYOUT", settings.ArenaFullscreen ? "FULL WINDOW" : "FRAMED", FlipArenaLayout, "Separate from the display mode.");
        Text("MORE DISPLAY SETTINGS", 315, 340, CapSize, NoteInk, true);
        // Subsection buttons are 155 wide on a 165 px pitch, so they start at x 315, 480, 645 and
        // so on.
        int x = 315;
        foreach (var s in DisplaySubsections)
        {
            var target = s.section;
            Button(s.label, new Rectangle(x, 362, 155, 50), () => OpenOptionSection(target), size: CapSize);
            x += 165;
        }
    }

private void FlipArenaLayout()
    {
        settings.ArenaFullscreen = !settings.ArenaFullscreen;
        SaveSettings();
    }

// ---------- graphics & readability (desktop only) --------------------
    private void DrawGraphicsOptions()
    {
        // The word the level cards and the effect draw share, so what
        // this page says is what the build under your hand will run.
        var budgetWord = DrawingBudget.Word(ChosenLevel);

        // Each level is named by what it costs to look busy, not by
        // tier numbers, so the choice reads without a legend.
        var budget = DrawingBudget.For(ChosenLevel);
        // The note is non-empty only at the Lightest level. There it replaces the usual text on
        // the two decorative toggles below.
        string lightestNote = ChosenLevel == DrawingLevel.Lightest ? "Lightest keeps these off; pick another level to bring them back." : "";
        // Shares are shown as rounded percentages: an EffectShare of 0.5 reads as 50%, and a
        // RenderScale of 0.75 reads as 75%.
        ChoiceCard(CardAt(0, 216), "GRAPHICS LEVEL", budgetWord.ToUpperInvariant(), StepGraphicsLevel,
            $"Full, Light or Lightest. This one draws {Math.Round(budget.EffectShare * 100)}% of effect pieces, at {Math.Round(budget.RenderScale * 100)}% of the window's size.");
        ToggleCard(CardAt(1, 216), "EFFECT GLOWS", settings.DecorativeParticles, on => settings.DecorativeParticles = on, lightestNote != "" ? lightestNote : "Soft light round effects and lit sprites. Attack tells stay visible.");
        ToggleCard(CardAt(2, 216), "MOVING SCENERY", settings.SceneryDetail, on => settings.SceneryDetail = on, lightestNote != "" ? lightestNote : "Drifting clouds and layers, gulls, the aurora and distant flashes.");
        ToggleCard(CardAt(3, 216), "FULL-SIZE ARENA", settings.NativeArenaResolution, on => settings.NativeArenaResolution = on, "Draws the arena at the window's own size on every level. Menus and the HUD always are.");
        // A FrameLimit of 0 is shown as UNCAPPED rather than as 0 FPS.
        ChoiceCard(CardAt(4, 216), "FRAME LIMIT", settings.FrameLimit == 0 ? "UNCAPPED" : $"{settings.FrameLimit} FPS", CycleFrameLimit, "The simulation always runs at 120 Hz.");
        // VSync is built by hand instead of with ToggleCard because its action must also call
        // ApplyFrameSettings, not only store and save.
        var v = CardAt(5, 216);
        CardOutline(v);
        Switch("VSYNC", settings.VSync, CardControl(v), FlipVSync, 14, true);
        CardNote(v, "Can hold the frame rate to your display's refresh rate.");
    }

private void FlipVSync()
    {
        settings.VSync = !settings.VSync;
        // The frame settings are applied before the save, so the change takes effect right away.
        ApplyFrameSettings(false);
        SaveSettings();
    }

// ---------- movement & feedback --------------------------------------
    // The motion cards sit on a fixed pitch, with the preview below them.
    private static Rectangle MotionCard(int row) => CardAt(row, 216, 88);

private void DrawMotionOptions()
    {
        // Each MotionRows entry carries its own reader and writer for settings, and row i is drawn
        // at MotionCard(i). If several rows match the hover or focus check, the last one wins. If
        // none match, accessPreview keeps its previous value, so the preview stays on the last row
        // looked at.
        int row = 0;
        foreach (var (name, on, write, note) in MotionRows)
            ToggleCard(MotionCard(row++), name, on(settings), value => write(settings, value), note);
        // The preview shows whichever row is under the mouse or
        // highlighted, so a setting can be judged while choosing it
        // rather than from its note.
        for (int i = 0; i < MotionRows.Length; i++)
            if (keyboardFocus == i || MotionCard(i).Contains(mouse)) accessPreview = i;
        DrawAccessPreview(new Rectangle(315, 424, 650, 104));
    }

// ---------- camera (desktop only) ------------------------------------
    private void DrawCameraOptions()
    {
        // The note is passed by name because the switch text and the note are separate strings.
        ToggleCard(CardAt(0, 216), "FOLLOW PLAYER", settings.Follow, on => settings.Follow = on,
            note: "Off shows the whole arena. Wheel zoom is kept for each view.");
        var speed = CardAt(1, 216);
        CardOutline(speed);
        Text("ROTATION SPEED", speed.X + 16, speed.Y + CapSize, 14, Canvas.TextColor);
        // RotationSpeed is held in radians per second and shown in degrees: 1.8 rad/s shows as
        // 103°/s.
        string speedText = $"{settings.RotationSpeed * 180 / Math.PI:0}°/s";
        // Right-aligns the value 16 px inside the card's right edge by subtracting its measured
        // width.
        Text(speedText, speed.Right - 16 - (int)canvas.Measure(speedText, 14, true).X, speed.Y + CapSize, 14, Canvas.Gold, true);
        // Each press moves the speed by PageEaseSeconds, rounded to two decimals and kept within
        // 0.3 to 3.6. Each button is disabled once the speed reaches its end of that range.
        Button("-", new Rectangle(speed.X + 14, speed.Y + 48, 44, 34), () => SetRotationSpeed(Math.Max(0.3, Math.Round(settings.RotationSpeed - PageEaseSeconds, 2))), size: 14, enabled: settings.RotationSpeed > 0.3);
        Button("+", new Rectangle(speed.X + 66, speed.Y + 48, 44, 34), () => SetRotationSpeed(Math.Min(3.6, Math.Round(settings.RotationSpeed + PageEaseSeconds, 2))), size: 14, enabled: settings.RotationSpeed < 3.6);
        Button("RESET SPEED", new Rectangle(speed.X + 118, speed.Y + 48, speed.Width - 132, 34), () => SetRotationSpeed(1.8), size: CapSize);
        // The hint shows the keys currently bound to rotation and reset, read from bindings.
        Text($"{bindings["rotate_left"]} / {bindings["rotate_right"]}: rotate   /   {bindings["reset_view"]}: reset rotation", 315, 340, 14, Canvas.TextColor);
        Button("EDIT KEY BINDINGS", new Rectangle(315, 374, 650, 46), OpenKeys, size: 14);
    }

private void SetRotationSpeed(double speed) { settings.RotationSpeed = speed; SaveSettings(); }

// ---------- audio ---------------------------------------------------
    private void DrawAudioOptions()
    {
        // VolumeCard takes a getter and a setter for each volume, so the card reads the current
        // value whenever it needs it.
        VolumeCard(CardAt(0, 216, 88), "MUSIC", settings.MusicEnabled, on => settings.MusicEnabled = on,
            () => settings.MusicVolume, value => settings.MusicVolume = value);
        VolumeCard(CardAt(1, 216, 88), "SOUND EFFECTS", settings.EffectsEnabled, on => settings.EffectsEnabled = on,
            () => settings.EffectsVolume, value => settings.EffectsVolume = value);
        VolumeCard(CardAt(2, 216, 88), "AMBIENCE", settings.AmbienceEnabled, on => settings.AmbienceEnabled = on,
            () => settings.AmbienceVolume, value => settings.AmbienceVolume = value);
        ToggleCard(CardAt(3, 216, 88), "ORIGINAL SOUNDTRACK", settings.OriginalSoundtrack, on => settings.OriginalSoundtrack = on, "Changes the music in fights. Menu music is picked in Scenery.");
        ToggleCard(CardAt(4, 216, 88), "CLOSE-DODGE PITCH CLIMB", settings.CloseCallSounds, on => settings.CloseCallSounds = on, "Each close dodge in a row sounds a little higher. Follows the Close Dodges sound type.");
        var worn = CardAt(5, 216, 88);
        // The note is one of four texts, chosen by whether twirl sounds and familiar calls are on;
        // a null audio counts as both being off.
        ToggleCard(worn, "WORN SOUNDS", settings.AuraSounds, on => settings.AuraSounds = on,
            (audio?.TwirlSoundsOn ?? false)
                ? ((audio?.FamiliarCallsOn ?? false) ? "Your aura's note and chord replace the usual ones; your twirl and familiar sound too." : "Your aura's own close-dodge note and peak chord, and your twirl's footwork, replace the usual ones.")
                : ((audio?.FamiliarCallsOn ?? false) ? "Your aura's close-dodge note and peak chord replace the usual ones, and your familiar calls." : "Your aura's own close-dodge note and peak chord replace the usual ones."));
        Button("INDIVIDUAL SOUND TYPES", new Rectangle(315, 540, 650, 46), OpenSoundTypes, size: 14);
    }

/// <summary>
/// The sound-types list always reopens on its first page.
/// </summary>
private void OpenSoundTypes()
    {
        audioTypePage = 0;
        OpenOptionSection("sound types");
    }

private void DrawSoundTypeOptions()
    {
        Note("Each level is a share of Sound Effects (ambience layers: of Ambience). Off keeps the level for later.", 315, 198);
        var types = AudioMix.Types;
        // Rounds up to whole pages of four: 10 types give (10 + 3) / 4 = 3 pages.
        int pages = (types.Length + 3) / 4;
        // Keeps the page index inside the current page count before any cards are drawn.
        audioTypePage = Math.Clamp(audioTypePage, 0, pages - 1);
        // Four types are on screen at once; the rest sit behind < >.
        for (int i = audioTypePage * 4, slot = 0; slot < 4 && i + slot < types.Length; slot++)
            SoundTypeCard(types[i + slot], CardAt(slot, 228, ModeTabWidth));
        // Both arrows wrap around through TurnSoundPage, so "<" on the first page goes to the
        // last.
        Button("<", new Rectangle(315, 562, 60, 34), () => TurnSoundPage(-1, pages), size: 14);
        Text($"SOUND CATEGORIES {audioTypePage + 1} / {pages}", 392, 573, CapSize, Canvas.Muted);
        Button(">", new Rectangle(612, 562, 60, 34), () => TurnSoundPage(1, pages), size: 14);
    }

// Wraps rather than clamps, so the far arrow still reaches the
    // rest of the list.
    private void TurnSoundPage(int step, int pages)
    {
        // Adding pages before the modulo keeps a step back from page 0 non-negative: with 3 pages,
        // (0 - 1 + 3) % 3 = 2.
        audioTypePage = (audioTypePage + step + pages) % pages;
        // Clearing buttons stops the previous page's card buttons from staying clickable.
        buttons.Clear();
    }

private void SoundTypeCard((string Key, string Label) type, Rectangle card)
    {
        // The level object from SoundTypes is changed in place by the switch and the step buttons,
        // and then saved.
        var level = settings.SoundTypes[type.Key];
        // The "ambience" type depends on the Ambience master switch and volume; every other type
        // depends on the Sound Effects master. A muted master greys the level text and prefixes
        // the description.
        bool active = type.Key == "ambience" ? settings.AmbienceEnabled && settings.AmbienceVolume > 0 : settings.EffectsEnabled && settings.EffectsVolume > 0;
        CardOutline(card);
        Switch(type.Label, level.Enabled, CardControl(card), () => { level.Enabled = !level.Enabled; SaveSettings(); }, CapSize, true);
        int row = card.Y + 48;
        // The level is formatted as a whole percentage, so 0.35 shows as 35%.
        Text($"LEVEL  {level.Volume:P0}", card.X + 16, row + 9, CapSize, active ? Canvas.TextColor : Canvas.Muted, true);
        // Each button is disabled at its end of the range, 0 for minus and 1 for plus.
        Button("-", new Rectangle(card.Right - 118, row, 50, 32), () => StepSoundType(level, -0.05), size: 14, enabled: level.Volume > 0);
        Button("+", new Rectangle(card.Right - 62, row, 50, 32), () => StepSoundType(level, 0.05), size: 14, enabled: level.Volume < 1);
        string describe = (active ? "" : "MASTER MUTED / ") + AudioMix.Description(type.Key);
        canvas.Wrap(describe, new Vector2(card.X + 14, card.Y + 92),
            card.Width - 28, CapSize, Canvas.Muted);
    }

private void StepSoundType(SoundLevel level, double step)
    {
        // Rounding to two decimals stops repeated 0.05 steps from drifting. The clamp keeps the
        // level in 0 to 1, so 0.95 plus 0.05 lands exactly on 1.
        level.Volume = Math.Clamp(Math.Round(level.Volume + step, 2), 0, 1);
        SaveSettings();
    }

// ---------- HUD visibility -------------------------------------------
    private void DrawHudOptions()
    {
        // The text is drawn with CardHeight as its y position.
        Text("Choose which elements appear. Edit their position, size, color and info.", 315, CardHeight, 14, Canvas.Muted);
        var elements = HudLayout.Elements;
        int index = 0;
        foreach (var key in elements)
        {
            var style = Style(key);
            // HUD switches form two columns 330 px apart, in rows 57 px apart: index 3 sits at x
            // 645, y 303.
            int x = 315 + (index % 2) * 330;
            int y = 246 + (index / 2) * 57;
            index++;
            // The with-expression builds a changed copy of the style, with only Visible flipped,
            // and hands it to SetStyle.
            Switch(HudLayout.Label(key).ToUpperInvariant(), style.Visible, new Rectangle(x, y, 313, 44), () => SetStyle(key, style with { Visible = !style.Visible }), CapSize, true);
        }
        Button("EDIT LAYOUT & STYLE", new Rectangle(315, 554, 650, 46), EditHud, false, true, size: 14);
        Note("Remove and restore elements without losing their custom layout.", 315, 614);
    }

// ---------- accessibility preview ------------------------------------
    // One stage for every motion card: the piece shown follows the
    // highlighted row and obeys its setting.
private void DrawAccessPreview(Rectangle box)
    {
        // The stage has a 120 px square tile on the left for the animation and the explanation
        // text to its right.
        canvas.Rect(box, Canvas.Bg);
        canvas.Border(box, Canvas.LineColor, 1);
        var tile = new Rectangle(box.X + 6, box.Y + 6, 120, box.Height - CapSize);
        canvas.Rect(tile, new Color(30, 38, 46));
        Vector2 middle = tile.Center.ToVector2();
        // A 2.4-second loop shared by every preview.
        float loop = (float)(uiTime % 2.4);

        (string Heading, string Body) story;
        // Row 0 shows the flash preview and row 2 the motion preview. Any other index, including
        // 1, shows the dodge twirl.
        switch (accessPreview)
        {
            case 0: story = PreviewReducedFlash(tile, middle, loop); break;
            case 2: story = PreviewReduceMotion(middle, loop); break;
            default: story = PreviewDodgeTwirl(tile, middle, loop); break;
        }

        int textLeft = tile.Right + 18;
        Text("PREVIEW  /  " + story.Heading, textLeft, box.Y + CapSize, CapSize, Canvas.Gold, true);
        // The body text wraps into the space between the tile and the box's right edge.
        canvas.Wrap(story.Body, new Vector2(textLeft, box.Y + 34), box.Right - textLeft - CapSize, 14, Canvas.TextColor);
    }

private (string Heading, string Body) PreviewReducedFlash(Rectangle tile, Vector2 middle, float loop)
    {
        bool flashOn = settings.ReducedFlash;
        // A flash that fades over the first 0.14 s of the loop.
        float flash = loop < 0.14f ? 1f - loop / 0.14f : 0f;
        // The white wash over the tile appears only when Reduced Flash is off.
        if (!flashOn && flash > 0f)
            canvas.Rect(tile, Canvas.WithOpacity(Color.White, 0.55f * flash));
        var lit = new Color(CardWidth, 205, 255);
        // With Reduced Flash on, the bolt only gains opacity, from 0.5 up to 0.9, with 2 px lines.
        // With it off, it blends toward full white with 3 px lines.
        Color body = flashOn ? Canvas.WithOpacity(lit, 0.5f + 0.4f * flash) : Color.Lerp(lit, Color.White, flash);
        int width = flashOn ? 2 : 3;
        var leg = middle + new Vector2(8, -30);
        // The bolt is drawn as connected segments, starting at middle + (8, -30) and passing
        // through each BoltBends offset from the middle in turn.
        foreach (var (bendX, bendY) in BoltBends)
        {
            var next = middle + new Vector2(bendX, bendY);
            canvas.Line(leg, next, body, width);
            leg = next;
        }

        return ("REDUCED FLASH", flashOn
            ? "On: lightning is softened, and taking a hit doesn't flash the screen edge red."
            : "Off: lightning flashes at full strength, and taking a hit flashes the screen edge red.");
    }

private (string Heading, string Body) PreviewDodgeTwirl(Rectangle tile, Vector2 middle, float loop)
    {
        bool twirlOn = settings.DodgeAnimation;
        // With smoke on, the projectile holds still.
        if (smoke) loop = 0.72f;
        // The projectile crosses the tile over 1.1 s of the loop; at a loop of 0.55 it is halfway.
        // It is hidden within 5 px of either edge and after it leaves.
        var proj = new Vector2(tile.Left + tile.Width * (loop / 1.1f), middle.Y - 14);
        if (proj.X > tile.Left + 5 && proj.X < tile.Right - 5)
            canvas.Circle(proj, 4, new Color(255, 140, 120));

        // Your chosen twirl move.
        string move = renderer.WornTwirlMove;
        // At a loop of 0.55 the projectile passes the figure, so the twirl's clock starts there. A
        // value of -1 means the twirl is off.
        double sinceGraze = twirlOn ? loop - 0.55 : -1;
        // The twirl direction flips on each pass of the 2.4-second loop.
        int side = (int)(uiTime / 2.4) % 2 == 0 ? 1 : -1;
        canvas.Ellipse(middle + new Vector2(0, 24), 14, 5, Canvas.WithOpacity(Color.Black, 0.5f));
        var palFigure = canvas.Texture("player/walk/0/down");
        // Picks an integer number of screen pixels per figure pixel, at least 1, for a 48 px
        // figure, then converts it back to UI units. At a scale of 1.5 with a 32 px texture,
        // floor(72 / 32) = 2, giving 2 / 1.5 ≈ 1.33.
        float palPixel = Math.Max(1, MathF.Floor(48 * uiMatrix.M11 / palFigure.Height)) / uiMatrix.M11;
        CrispOverUi(() => { renderer.DrawTwirlFigure(move, middle + new Vector2(0, 26), palPixel, sinceGraze, side); });
        // Your body, with its own mint hitbox mark in the middle.
        canvas.Circle(middle + new Vector2(0, 4), 3, new Color(152, 245, 214));

        // Falls back to "Twirl" when the catalog has no entry for the move.
        string moveName = DralaLin.Core.ShopCatalog.Find(move)?.Name ?? "Twirl";
        string spin = move == "twirl_classic"
            ? "On: a close call spins you once where you stand."
            : "On: a close call plays your twirl, " + moveName + ".";
        return ("TWIRL ON CLOSE DODGES", twirlOn
            ? spin + " The mint dot, your hitbox, stays put."
            : "Off: close calls don't twirl you. Score and hitbox are the same either way.");
    }

/// <summary>Runs the drawing in its own batch over the UI matrix,
/// then resumes the UI batch.</summary>
private void CrispOverUi(Action draw)
    {
        // Ends the current UI batch so the figure draws in a batch begun with true. The batch is
        // then restarted with false, as the rest of the UI drawing expects. The action must not
        // end or begin batches itself.
        canvas.End();
        canvas.Begin(uiMatrix, true);
        draw();
        canvas.End();
        canvas.Begin(uiMatrix, false);
    }

private (string Heading, string Body) PreviewReduceMotion(Vector2 middle, float loop)
    {
        bool reduce = settings.ReduceMotion;
        // Shake fades over the first 0.6 s of the loop.
        float strength = loop < 0.6f ? 1f - loop / 0.6f : 0f;
        // The shake peaks at 5 px. With Reduce Motion on, it is scaled by the current animation
        // feel's ReduceMotion.Shake factor.
        float shake = strength * 5f * (reduce ? (float)DralaLin.Presentation.AnimationFeel.Current().ReduceMotion.Shake : 1f);
        // Sine and cosine at different rates give an irregular jitter. The vertical swing is 0.6
        // of the horizontal, and +24 puts the figure over its shadow.
        var at = middle + new Vector2((float)Math.Sin(uiTime * 91) * shake, (float)Math.Cos(uiTime * 77) * shake * 0.6f + 24);

        canvas.Ellipse(middle + new Vector2(0, 24), 18, 5, Canvas.WithOpacity(Color.Black, 0.5f));
        PixelPortrait(canvas.FrameKey(Portrait("pirate/idle", DralaLin.Presentation.AnimationFeel.Current()), 0, "down"), at, 48, 1f);
        return ("REDUCE MOTION", reduce
            ? "On: shake, flashes and big ambient motion are toned down."
            : "Off: staggers and slams shake at full strength, with full flashes.");
    }

// ---------------------------------------------------------------------
    //  widgets
    // ---------------------------------------------------------------------
    private Action ThenSave(Action change) => () => { change(); SaveSettings(); };

private void Choice(string label, string value, Rectangle rect, Action next)
    {
        // Hover and keyboard focus both brighten the fill, but only focus adds the gold frame and
        // the bold label.
        var (hovering, focused) = ControlState(rect);
        canvas.Rect(rect, ControlFill(false, hovering || focused));
        canvas.Border(rect, ControlEdge(true, false, hovering));
        if (focused) FocusFrame(rect, Canvas.Gold);
        PressFlash(rect);
        int midY = rect.Center.Y;
        // The label is centred vertically on the control, and the value shares the label's
        // baseline.
        int labelY = midY - (int)canvas.Measure(label, 14, true).Y / 2;
        Text(label, rect.X + 16, labelY, 14, Canvas.TextColor, focused);
        // The value is right-aligned 38 px in from the edge, leaving room for the two arrows.
        Text(value, rect.Right - 38 - (int)canvas.Measure(value, 14, true).X, labelY, 14, Canvas.Gold, true);
        // Two little arrows, rather than a spin box: a click or
        // Left/Right/Space steps through the value.
        for (int i = 0; i < 2; i++)
        {
            // Each pass draws one ">" chevron from two short lines; the second chevron sits 7 px
            // to the right of the first.
            canvas.Line(new Vector2(rect.Right - 26 + i * 7, midY - 5), new Vector2(rect.Right - 21 + i * 7, midY), Canvas.Gold, 2);
            canvas.Line(new Vector2(rect.Right - 21 + i * 7, midY), new Vector2(rect.Right - 26 + i * 7, midY + 5), Canvas.Gold, 2);
        }
        // The hit area, its action and the "ui-click" sound are registered only while buttons are
        // interactive.
        if (buttonsInteractive) buttons.Add((rect, next, "ui-click"));
    }

/// <summary>
/// Notes are 14 px text in NoteInk, passing default for the last argument.
/// </summary>
private void Note(string text, int x, int y) => Text(text, x, y, 14, NoteInk, default);
}
