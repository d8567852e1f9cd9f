/*
 * Draws the player picker and the boss selection screen of the front menu, along with the helpers
 * they share. Drawing and hit-testing happen in the same pass: when buttonsInteractive is set,
 * each interactive element draws itself and then appends its bounds, action and sound to the
 * shared buttons list. An element is keyboard-focused when keyboardFocus equals buttons.Count at
 * the moment just before it is added. DrawBossPortrait chooses idle frames from uiTime and the
 * current AnimationFeel, and both screens call it. FrontModal empties the buttons list and draws a
 * panel that the modal page then fills in.
 */
using System;
using System.Linq;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;
using DralaLin.Services.Online;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace DralaLin;

public sealed partial class ArenaGame : Game
{
    /// <summary>
    /// Draws one of two layouts and adds each control's hit area as it goes. With no players and
    /// Kinds on, it shows the empty-state panel and returns early; otherwise it shows up to three
    /// player cards for the current playerPage.
    /// </summary>
    private void DrawPlayerScreen()
    {
        Button("< TITLE", new Rectangle(28, 24, 122, 38), () => MenuChange(() => frontScreen = "title"),
            size: CapSize, cap: "ESC");
        Text("CHOOSE YOUR CHALLENGER", 640, 112, 32, color: Presentation.Canvas.TextColor, bold: true, center: true);
        if (!FewerWords)
            Text("Your name. Your clears. Your place in the arena.", 640, 157, 16,
                color: Presentation.Canvas.Muted, center: true);
        // Players are loaded on the first frame that needs them, and then only again after
        // playersLoaded is cleared.
        if (!playersLoaded) RefreshPlayers();
        // The empty-state panel appears only when Kinds is on. With Kinds off and no players, the
        // card loop draws nothing and the code falls through to the normal buttons.
        if (localPlayers.Count == 0 && Kinds)
        {
            var bounds = new Rectangle(330, 318, 620, 170);
            canvas.Rect(bounds, Presentation.Canvas.WithOpacity(Presentation.Canvas.Panel, 0.93f));
            canvas.Border(bounds, Presentation.Canvas.LineColor);
            Text("NO CHALLENGER YET", 640, 365, 24, color: Presentation.Canvas.TextColor, bold: true, center: true);
            // NewcomerWords and AskAfterTutorial pick one of three wordings, and only the first of
            // them mentions the tutorial.
            canvas.Wrap(NewcomerWords && AskAfterTutorial
                ? "Make your first player: name it and play Keeper Wren's tutorial, then back it up with an account or keep it on this computer."
                : NewcomerWords
                ? "Make your first player: back it up with an account or keep it on this computer, then name it."
                : "Make your first player: choose a name, then back it up with an account or keep it on this computer.",
                new Vector2(370, 415), 540, 16, NoteInk);
            Button("+ NEW PLAYER", new Rectangle(430, 650, 420, 54), NewPlayer,
                primary: true);
            Button("TUTORIAL", new Rectangle(28, 737, 160, 35), TutorialFromMenu,
                size: CapSize);
            Button("LEADERBOARD", new Rectangle(1060, 737, 192, 35), OpenBoard,
                size: CapSize);
            return;
        }

        // Page p covers indexes 3p to 3p+2. With five players, page 1 draws indexes 3 and 4 and
        // then breaks.
        for (int slot = 0; slot < 3; slot++)
        {
            int index = playerPage * 3 + slot; if (index >= localPlayers.Count) break;
            // Counts the cards on this page so that MenuFixes can centre the row. For example,
            // with two cards the first left edge is 640 - (2*330 - 18)/2 = 319, giving 319 and
            // 649. Without MenuFixes the row starts at 154.
            int visible = Math.Min(3, localPlayers.Count - playerPage * 3);
            var player = localPlayers[index];
            int centerX = (MenuFixes ? 640 - (visible * 330 - 18) / 2 : 154) + slot * 330;
            // Both names go through Settings.NameKey, so the selection highlight depends on the
            // normalized key rather than on the raw string.
            bool selected = Settings.NameKey(player.Name) == Settings.NameKey(SelectedPlayer);
            var bounds = new Rectangle(centerX, 205, CardWidth * 2, 335);
            // No button is added between here and the card's own buttons.Add further down, so
            // buttons.Count here is the index the card will take.
            bool hot = buttonsInteractive && (bounds.Contains(mouse) || keyboardFocus == buttons.Count);
            canvas.Rect(bounds, Presentation.Canvas.WithOpacity(Presentation.Canvas.Panel, 0.93f));
            canvas.Border(bounds, selected ? Presentation.Canvas.Gold : hot ? Presentation.Canvas.Green : Presentation.Canvas.LineColor, selected ? 2 : 1);
            canvas.Glow(new Vector2(centerX + CardWidth, 286), 92, Presentation.Canvas.WithOpacity(selected ? Presentation.Canvas.Gold : Presentation.Canvas.Sea, .16f));
            canvas.Circle(new Vector2(centerX + CardWidth, 286), 48, selected ? Presentation.Canvas.Gold : Presentation.Canvas.Muted, 2);
            // Passing a time of 0 under ReducedFlash holds the portrait still.
            renderer.DrawOutfitPortrait(new Vector2(centerX + 150, 322), 2.1f, player.Look, settings.ReducedFlash ? 0 : uiTime, uiMatrix);
            Text(canvas.Fit(player.Name, 270, 24), centerX + CardWidth, 359, 24, color: Presentation.Canvas.TextColor, bold: true, center: true);
            AuraText(player.Progress.TotalPoints.ToString("N0"), centerX + CardWidth, 397, 24);
            Text("LIFETIME AURA", centerX + CardWidth, 425, CapSize, color: Presentation.Canvas.Muted, center: true);
            if (Kinds) Text(KindWords(player.Progress.Kind, selected && account.SignedIn),
                centerX + CardWidth, 441, CapSize,
                color: KindInk(player.Progress.Kind), bold: true, center: true);
            // The tip stays empty unless the pointer is within 21 px of a boss slot centre, a
            // little beyond the 19 px circle.
            string tip = "";
            int shown = 0;
            foreach (string key in catalog.Encounters.Keys)
            {
                // Slots are spaced 47 px apart, starting 39 px in from the card's left edge, and
                // appear in the catalog's key order.
                float x = centerX + 39 + shown++ * 47;
                bool cleared = player.Clears.Contains(key);
                canvas.Circle(new Vector2(x, 468), 19, cleared ? Presentation.Canvas.WithOpacity(Presentation.Canvas.Gold, .15f) : Presentation.Canvas.WithOpacity(Presentation.Canvas.Muted, .06f));
                if (cleared) canvas.Circle(new Vector2(x, 468), 19, Presentation.Canvas.Gold, 1);
                DrawBossPortrait(key, new Vector2(x, 468), 34, cleared ? 1 : .25f);
                if (cleared)
                {
                    canvas.Line(new Vector2(x + 7, 482), new Vector2(x + 11, 486), Presentation.Canvas.Green, 2);
                    canvas.Line(new Vector2(x + 11, 486), new Vector2(x + 18, 477), Presentation.Canvas.Green, 2);
                }
                // Each slot names its own fight the instant the pointer
                // reaches it.
                if (buttonsInteractive && Vector2.Distance(mouse, new Vector2(x, 468)) < 21)
                    tip = $"{catalog.Encounters[key].Short}" +
                          $"{(cleared ? " / CLEARED" : " / UNCLEARED")}";
            }
            // A hover tip replaces the clear count, and that line turns green only for the
            // selected player.
            Text(tip != "" ? tip : $"{(selected ? "SELECTED / " : "")}{player.TotalClears:N0} TOTAL CLEARS",
                centerX + CardWidth, 515, CapSize,
                color: selected ? Presentation.Canvas.Green : Presentation.Canvas.Muted, bold: true, center: true);
            // The card is registered after it is drawn and passes pointerActivation through to
            // ActivatePlayer.
            if (buttonsInteractive) buttons.Add((bounds, () => ActivatePlayer(player.Name, pointerActivation), "ui-confirm"));
            // The bin button is added after the card, so it takes the next focus index.
            if (Kinds) BinButton(new Rectangle(centerX + 270, 213, 34, 34), () => AskRemovePlayer(player.Name));
        }

        // Paging sets keyboardFocus to -1 so that the old focus index does not land on an
        // unrelated control on the new page.
        if (playerPage > 0) Button("<", new Rectangle(80, 340, 48, 48), () => { playerPage--; keyboardFocus = -1; }, size: 20);
        // The right arrow appears while any players remain past the end of this page.
        if ((playerPage + 1) * 3 < localPlayers.Count) Button(">", new Rectangle(1150, 340, 48, 48), () => { playerPage++; keyboardFocus = -1; }, size: 20);
        Button("+ NEW PLAYER", new Rectangle(504, 559, 272, 34), NewPlayer,
            size: CapSize);
        if (!FewerWords) Text($"SAILING AS  {SelectedPlayer}", 640, 620, 14,
            color: Presentation.Canvas.Gold, bold: true, center: true);
        Button("START AURA FARMING", new Rectangle(430, 650, 420, 54), EnterSelectedPlayer,
            primary: true, cap: "ENTER");
        if (!FewerWords)
            Text("Challenge by default. Change modes at boss selection.",
                640, 724, 14, color: NoteInk, center: true);
        Button("TUTORIAL", new Rectangle(28, 737, 160, 35), TutorialFromMenu,
            size: CapSize);
        Button("LEADERBOARD", new Rectangle(1060, 737, 192, 35), OpenBoard,
            size: CapSize);
        if (FooterShown)
        {
            // Without key caps the footer shows a text hint. With key caps it shows the paging cap
            // only when there are more than three players.
            if (!KeyCaps) Text("Double-click a player to enter  /  Gold portraits mark ranked clears",
                640, 789, 14, color: NoteInk, center: true);
            else if (localPlayers.Count > 3) KeyRow(640, 797, false,
                new Cap("<>", "More players"));
        }
    }

    /// <summary>
    /// The sheet name is resolved through BossLooks.Shown, with the feel's On check passed as the
    /// lookup.
    /// </summary>
    private static string Portrait(string sheet, AnimationFeel feel) =>
        Presentation.Art.BossLooks.Shown(sheet, feel.On);

    /// <summary>
    /// Draws a boss's idle frame with size as its scale. Most bosses stand with their feet 0.4*size
    /// below at, the floating bosses hover at at itself, and "duel" draws two figures side by side.
    /// </summary>
    private void DrawBossPortrait(string boss, Vector2 at, float size, float opacity = 1)
    {
        // These boss keys draw from sheets with different names; every other key is used as the
        // sheet name unchanged.
        string sheet = boss switch { "colossus" => "colossus.p3", "duel" => "jack", _ => boss };
        var feel = AnimationFeel.Current();
        string idle = Portrait(sheet + "/idle", feel);
        // Using at least one frame keeps the modulo below from dividing by zero when the sheet has
        // no frames.
        var frames = Math.Max(1, canvas.FrameCount(idle));
        // Without the rhythm feel, the portrait plays at 3 frames per second. For example, uiTime
        // 2.5 with 8 frames gives (int)7.5 % 8 = 7.
        int frame = feel.On("boss_idle_rhythm")
            ? AnimationMotion.IdleFrame(feel.RhythmOf(boss == "duel" ? "duel_jack" : boss),
                uiTime, frames, boss.Length)
            : (int)(uiTime * 3) % frames;
        string key = canvas.FrameKey(idle, frame);
        // If the frame texture is missing, nothing is drawn.
        if (!canvas.Has(key)) return;
        if (boss == "void" && feel.On("boss_blink"))
        {
            // A lid value of 0 means open. When closing, the frame index is frame%4, plus 4 when
            // lid is 2; for example, frame 6 with lid 2 gives 2 + 4 = 6.
            int lid = ArenaRenderer.EyeLid(uiTime);
            if (lid > 0)
            {
                string closed = canvas.FrameKey(Portrait("void/blink", feel),
                    frame % 4 + (lid == 2 ? 4 : 0));
                if (canvas.Has(closed)) key = closed;
            }
        }
        if (boss == "duel")
        {
            string reference = Portrait("jones/idle", feel);
            // The steady-beard variant applies only when the resolved sheet is one of the two
            // plain Jones idles. The beard index is 0 under beard_follows and otherwise comes from
            // BeardSway.
            if (feel.On("steady_beard") && (reference == "jones/idle" || reference == "jones.s0/idle"))
                reference = "jones.beard" + (feel.On("beard_follows") ? 0 : ArenaRenderer.BeardSway(uiTime)) +
                            (reference == "jones.s0/idle" ? ".s0" : "") + "/idle";
            string jones = canvas.FrameKey(reference, frame);
            // Falls back to the plain Jones sheet when the beard-variant frame does not exist.
            if (!canvas.Has(jones)) jones = canvas.FrameKey(Portrait("jones/idle", feel), frame);
            var feet = at + new Vector2(0, size * .4f);
            // Both full-height and shared: Jones's three beard looks differ a few
            // pixels in height, and must not lift into the middle of the row.
            int rows = Math.Max(PortraitBounds(key).Height, canvas.Has(jones) ? PortraitBounds(jones).Height : 0);
            // The two figures sit 0.25*size either side of centre, each scaled to 0.72*size and
            // sharing the same row height.
            PixelPortrait(key, feet - new Vector2(size * .25f, 0), size * .72f, opacity, true, rows);
            if (canvas.Has(jones)) PixelPortrait(jones, feet + new Vector2(size * .25f, 0), size * .72f, opacity, true, rows);
            return;
        }
        // Floating bosses are not anchored at the feet. They bob by 1.2% of size, so at size 440
        // that is about ±5.3 px, and the bob stops under ReducedFlash.
        bool floating = boss is "midas" or "void";
        float bob = floating && !settings.ReducedFlash ? MathF.Sin((float)uiTime * .9f) * size * .012f : 0;
        PixelPortrait(key, at + new Vector2(0, floating ? bob : size * .4f), size * .8f, opacity, !floating);
    }

    /// <summary>
    /// Draws the selected encounter with its portrait, stats and mode controls. Elements are added
    /// to buttons in drawing order, which sets the keyboard focus order.
    /// </summary>
    private void DrawBossScreen()
    {
        var encounter = catalog.Encounters[settings.Encounter];
        // Clamping keeps ModeNote's Phases[settings.Phase] in range after switching to an
        // encounter with fewer phases.
        settings.Phase = Math.Clamp(settings.Phase, 0, encounter.Phases.Length - 1);
        var colour = MenuAccent;
        Button("< PLAYERS", new Rectangle(28, 24, 140, 38), OpenPlayers, size: CapSize, cap: "ESC");
        renderer.DrawOutfitPortrait(new Vector2(205, 58), .85f, outfit, settings.ReducedFlash ? 0 : uiTime, uiMatrix, true);
        Text(settings.Player, 242, 32, 18, color: Presentation.Canvas.TextColor, bold: true);
        if (Kinds) Text(KindWords(account.Kind, account.SignedIn), 242, 58, CapSize, color: KindInk(account.Kind), bold: true);
        // The spendable wallet and the lifetime total share one verdict pair.
        string wallet = $"{progress.Balance:N0} AURA",
               life = progress.OfflineAura > 0
                   ? $"{progress.TotalPoints:N0} LIFETIME  /  +{progress.OfflineAura:N0} OFFLINE AURA"
                   : $"{progress.TotalPoints:N0} LIFETIME AURA";
        // Each aura line is centred on AuraPairRight by subtracting half its measured width; a
        // width of 120 gives AuraPairRight - 60.
        SpendableAuraText(wallet, AuraPairRight - (int)(canvas.Measure(wallet, 18, true).X / 2f),
            35, 18, true);
        Text(life, AuraPairRight - (int)(canvas.Measure(life, CapSize).X / 2f),
            61, CapSize, color: Presentation.Canvas.Gold, center: true);
        DrawModeSwitch();
        // The entrance value eases from 0 to 1 over 0.55 s after menuArrived, sliding the portrait
        // 25 px into place; lift stays 0.
        float entrance = Soft((uiTime - menuArrived) / .55); float lift = 0;
        canvas.Glow(new Vector2(868, 370), 260, Presentation.Canvas.WithOpacity(colour, .13f));
        DrawBossMotif(encounter.Key, new Vector2(868, 375), colour);
        DrawBossPortrait(encounter.Key, new Vector2(868 + 25 * (1 - entrance), 365 + lift), 440, 1);
        Text($"{encounter.Difficulty}  /  {encounter.Arena}", 126, 220, CapSize, color: colour, bold: true);
        Text(encounter.Title[0].ToUpperInvariant(), 123, 262, 44, color: Presentation.Canvas.TextColor, bold: true);
        Text(encounter.Title[1].ToUpperInvariant(), 123, 317, 44, color: colour, bold: true);
        canvas.Line(new Vector2(126, 384), new Vector2(382, 384), colour, 2);
        canvas.Wrap(encounter.Tagline, new Vector2(126, 409), 425, 18, color: Presentation.Canvas.TextColor);
        // The total seconds shown is the sum of all phase durations.
        Text($"{encounter.Phases.Length} PHASES  /  {encounter.Phases.Sum(p => p.Duration):0} SECONDS", 126, 499, 14, color: colour, bold: true);
        // The current player is matched by NameKey. If no player matches, the null result compares
        // unequal to true, so cleared is false.
        bool cleared = localPlayers.FirstOrDefault(p => Settings.NameKey(p.Name) == Settings.NameKey(settings.Player))?.Clears.Contains(encounter.Key) == true;
        if (!FewerWords) Text(cleared ? "CLEARED  /  YOUR MARK IS ON THIS ARENA" : encounter.Key == "duel" ? "FIRST CLEAR AWAKENS UNDEAD JACK" : "SURVIVE EVERY PHASE", 126, 530, 14, color: cleared ? Presentation.Canvas.Green : NoteInk);
        else if (cleared || encounter.Key == "duel")
            Text(cleared ? "CLEARED" : "FIRST CLEAR AWAKENS UNDEAD JACK", 126, 530, 14,
                color: cleared ? Presentation.Canvas.Green : NoteInk);
        // The achievement button appears only for bosses that have achievements.
        var (named, total) = BossAchievements(encounter.Key);
        if (total > 0) BossAchievementButton(encounter.Key, named, total);
        // The side arrows appear only on the setup page.
        if (page == "setup")
        {
            MenuArrow(-1, new Rectangle(24, 330, 76, 125));
            MenuArrow(1, new Rectangle(1180, 330, 76, 125));
        }
        // "undead" stays out of the cycle until progress.Cursed is set.
        var bosses = catalog.Encounters.Keys.Where(k => k != "undead" || progress.Cursed).ToArray();
        if (!BossRosterOn) for (int index = 0; index < bosses.Length; index++)
        {
            // The dots are centred on x 640 and spaced 20 px apart. With five bosses, index 0 sits
            // at 640 - 2*20 = 600.
            var marker = new Vector2(640 + (index - (bosses.Length - 1) / 2f) * 20, 605);
            canvas.Circle(marker, bosses[index] == encounter.Key ? 4 : 2, bosses[index] == encounter.Key ? colour : Presentation.Canvas.Muted);
        }        var mode = RunModes.Parse(settings.Mode);
        // The label and accent both follow the parsed mode.
        Button(EnterLabel(mode), new Rectangle(465, 641, 350, 54), StartRun,
            primary: true, size: 18, accent: ModeInk(mode), cap: "ENTER");
        Button("i  MECHANICS", new Rectangle(126, 650, 190, 38), () => OpenMenuPage("info"),
            size: CapSize);
        // Road, Arts and Practice each add their own secondary button in the same slot, and
        // Challenge adds none.
        if (mode == RunMode.Road) RoadButton(new Rectangle(920, 650, 250, 38));
        if (mode == RunMode.Arts) ArtButton(new Rectangle(920, 650, 250, 38));
        if (mode == RunMode.Practice)
            Button("PRACTICE SETTINGS", new Rectangle(941, 650, 214, 38),
                () => OpenMenuPage("practice"), size: CapSize);
        Text(ModeNote(mode, encounter), 640, 721, 16, color: NoteInk, center: true);
        Button("LEADERBOARD", new Rectangle(28, 756, 210, 34), OpenBoard,
            size: CapSize);
        Button("SHOP", ShopHeaderButton, OpenShop, size: CapSize);
        // An empty clear set is passed when the current player is not in localPlayers.
        if (BossRosterOn) DrawBossRoster(
            localPlayers.FirstOrDefault(p => Settings.NameKey(p.Name) == Settings.NameKey(settings.Player))?.Clears ?? []);
        Button("TUTORIAL", new Rectangle(1072, 756, 180, 34), StartTutorial,
            size: CapSize);
        if (!BossRosterOn && FooterShown)
        {
            if (KeyCaps) KeyRow(640, 789, false, new Cap("<>", "Boss"), new Cap("M", "Mode"));
            else Text("Left / Right to explore  /  Enter to begin  /  Esc to players",
                640, 786, 14, color: NoteInk, center: true);
        }
    }

    /// <summary>
    /// The Arts label falls back to Hush when settings.Art names no art, and is fitted to 320 px.
    /// </summary>
    private string EnterLabel(RunMode mode) =>
        mode switch
        {
            RunMode.Road => LaidRoad.IsEmpty ? "LAY YOUR ROAD" : "TAKE THE ROAD",
            RunMode.Arts => canvas.Fit(
                "ENTER WITH " + (Core.Art.Named(settings.Art) ?? Core.Art.Hush).Name.ToUpperInvariant(), 320, 18),
            RunMode.Practice => "BEGIN PRACTICE",
            _ => "ENTER CHALLENGE",
        };

    /// <summary>
    /// Practice shows the phase number counting from 1, followed by only the flags that are
    /// switched on.
    /// </summary>
    private string ModeNote(RunMode mode, Encounter e) => mode switch
    {
        RunMode.Road => RoadNote(),
        RunMode.Arts => ArtNote(),
        RunMode.Practice =>
            $"{settings.Tempo:0.##}x  /  Phase {settings.Phase + 1}: {e.Phases[settings.Phase].Name}" +
            (settings.Loop ? "  /  LOOP" : "") + (settings.NoDeath ? "  /  NO DEATH" : "") +
            (Core.Art.Named(settings.PracticeArt) is { } a ? $"  /  {a.Name.ToUpperInvariant()}" : ""),
        _ => FewerWords
            ? "One life. Pausing makes the attempt unranked."
            : "One life. The plain fight. Pausing makes the attempt unranked.",
    };

    /// <summary>
    /// Draws a chevron that points right for direction 1 and left for -1. It pulses its arm length
    /// by up to 16% unless ReducedFlash is on, and by default it cycles the boss in that direction.
    /// </summary>
    private void MenuArrow(int direction, Rectangle bounds, Action action = null)
    {
        bool hot = buttonsInteractive &&
                   (bounds.Contains(mouse) || keyboardFocus == buttons.Count);
        float pulse = settings.ReducedFlash ? 1 : 1 + .16f * MathF.Sin((float)uiTime * 2.8f);
        var center = new Vector2(bounds.Center.X, bounds.Center.Y);
        float point = 13 * pulse, last = 25 * pulse;
        canvas.Glow(center, CapSize * 3.5f, Presentation.Canvas.WithOpacity(MenuAccent, hot ? .25f : .10f));
        canvas.Line(center + new Vector2(-direction * point, -last), center + new Vector2(direction * point, 0), hot ? Presentation.Canvas.TextColor : MenuAccent, 3);
        canvas.Line(center + new Vector2(direction * point, 0), center + new Vector2(-direction * point, last), hot ? Presentation.Canvas.TextColor : MenuAccent, 3);
        // The hot test above reads buttons.Count before this add, which is the index the arrow
        // takes.
        if (buttonsInteractive) buttons.Add((bounds, action ?? (() => CycleBoss(direction)), "ui-click"));
    }

    /// <summary>
    /// Clearing the buttons list first means controls from the screen drawn underneath cannot be
    /// clicked through the modal. The modal then forces interaction on.
    /// </summary>
    private void FrontModal(string title, string subtitle)
    {
        buttons.Clear();
        buttonsInteractive = true;
        canvas.Rect(new Rectangle(270, 115, 740, 610), Presentation.Canvas.WithOpacity(Presentation.Canvas.Panel, 0.98f));
        canvas.Border(new Rectangle(270, 115, 740, 610), MenuAccent);
        Text(title, 304, 146, 24, color: MenuAccent, bold: true);
        canvas.Wrap(subtitle, new Vector2(304, 184), 672, 14, NoteInk);
        // The name edit is ended before BackPage runs, so leaving the modal never keeps the name
        // field active.
        Button("BACK / ESC", new Rectangle(788, 660, 188, 38), () => { editingName = false; BackPage(); },
            primary: true, size: CapSize);
    }
}
