/*
 * Draws the front-end menu (title screen, player list, account and settings buttons, update
 * notice) and the resonance slider, and moves between menu screens. Which screen shows is held in
 * the string fields `frontScreen` and `page`, and most transitions run through `MenuChange`, so
 * any name being edited is finished before the screen swaps. Player records come from `store` and
 * `settings`. When `account` backs players up (`Kinds`), only players the store knows count as
 * made, and new players may pass through a backup page.
 */
using System.Collections.Generic;
using System.Linq;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;
using DralaLin.Services.Online;
using Microsoft.Data.Sqlite;

namespace DralaLin
{
    public sealed partial class ArenaGame : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Draws the resonance control: a 12-tick bar filled up to the current chain, a gold marker
        /// at `SoundConductor.CrownLink`, a knob, a label and an AUTO/HELD tag. While the left
        /// button is held it also reads the mouse and sets the hold level. `fittingDragging`
        /// persists across frames, so a drag that began inside `r` keeps steering the value after
        /// the pointer leaves the rectangle.
        /// </summary>
        private void DrawResonanceSlider(Microsoft.Xna.Framework.Rectangle r)
        {
            var f = fitting;
            int top = 12;
            int link = SoundConductor.CrownLink;
            canvas.Rect(r, new Microsoft.Xna.Framework.Color(22, 18, 38));
            var bar = new Microsoft.Xna.Framework.Rectangle(r.X + 8, r.Center.Y + 3, r.Width - 16, 4);
            // The bar's left edge at tick `tick`, an even share of the bar's width, the last edge
            // exactly the bar's own right side.
            float X(int tick) => bar.X + bar.Width * tick / (float)top;
            canvas.Border(r, ShopLine, 1);
            canvas.Rect(bar, new Microsoft.Xna.Framework.Color(40, 32, 66));
            // The fill colour blends from ShopInk to AchievementInk as the chain nears
            // AuraFullChain. Clamping `full` to at least 1 avoids dividing by zero. For example,
            // with full 8 and Chain 4, amount is 0.5.
            int full = System.Math.Max(1, DralaLin.Core.Tunables.Current.Outfits.AuraFullChain);
            float amount = System.Math.Min(1f, f.Chain / (float)full);
            // The fill width and the knob position use the chain capped at 12, so a longer chain
            // stops at the bar's right end.
            canvas.Rect(new Microsoft.Xna.Framework.Rectangle(bar.X, bar.Y, (int)(X(System.Math.Min(f.Chain, top)) - bar.X), bar.Height),
                Microsoft.Xna.Framework.Color.Lerp(ShopInk, AchievementInk, amount));
            canvas.Rect(new Microsoft.Xna.Framework.Rectangle((int)X(link) - 1, bar.Y - 4, 2, bar.Height + 8), AchievementInk);
            canvas.Ellipse(new Microsoft.Xna.Framework.Vector2(X(System.Math.Min(f.Chain, top)), bar.Center.Y), 5f, 5f,
                f.Auto ? ShopInk : Canvas.TextColor);
            string word = f.Chain == 0 ? "RESONANCE  0"
                : SoundConductor.IsCrown(f.Chain) ? $"RESONANCE  {f.Chain}  PEAK" : $"RESONANCE  {f.Chain}";
            Text(word, r.X + 8, r.Y + 2, CapSize, f.Auto ? NoteInk : Canvas.TextColor);
            var mode = f.Auto ? "AUTO" : "HELD";
            Text(mode, r.Right - 8 - (int)canvas.Measure(mode, CapSize, true).X, r.Y + 2, CapSize, f.Auto ? NoteInk : AchievementInk);
            var m = Microsoft.Xna.Framework.Input.Mouse.GetState();
            if (m.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed && buttonsInteractive
                    && (fittingDragging || r.Contains(mouse)))
            {
                fittingDragging = true;
                // Maps the pointer onto the nearest tick. For a 200-pixel bar with the mouse 100
                // pixels in, 0.5 × 12 rounds to tick 6. Positions past either end clamp to 0 or
                // 12.
                int value = (int)System.Math.Round(System.Math.Clamp((mouse.X - bar.X) / (float)bar.Width, 0f, 1f) * top);
                // In auto mode any drag calls SetHold, even one to the current hold value. In held
                // mode SetHold is skipped when the tick has not changed, so it is not called every
                // frame during a still press.
                if (f.Auto || value != f.Hold)
                    f.SetHold(value);
                // Being auto, dragging takes the play over at the level you reached.
            }
            else fittingDragging = false;
        }
        /// <summary>
        /// Handles the resonance keys and returns true only when the key was used. It returns false
        /// when there is no fitting or `FittingOn` is off. Minus and plus step from the live chain
        /// in auto mode and from the hold value otherwise. For example, auto at chain 5 with plus
        /// pressed calls SetHold(6).
        /// </summary>
        private bool FittingKey(Microsoft.Xna.Framework.Input.Keys key)
        {
            var f = fitting;
            if (f == null || !FittingOn) return false;
            int level = f.Auto ? f.Chain : f.Hold;
            if (key == Microsoft.Xna.Framework.Input.Keys.Space)
            {
                // Space has two roles: in auto mode it freezes the current chain as the held
                // level, and in held mode it calls Play.
                if (f.Auto) f.SetHold(f.Chain); else f.Play();
                return true;
            }

            if (key == Microsoft.Xna.Framework.Input.Keys.OemMinus)
            {
                f.SetHold(level - 1);
                return true;
            }

            if (key == Microsoft.Xna.Framework.Input.Keys.OemPlus)
            {
                f.SetHold(level + 1);
                return true;
            }

            if (key == Microsoft.Xna.Framework.Input.Keys.R)
            {
                // R clears Walk before calling Turn.
                f.Walk = false;
                f.Turn();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to these two methods are removed from builds
        /// that do not define FRAME_METER.
        /// </summary>
        [System.Diagnostics.Conditional("FRAME_METER")]
        private void MeterKey(Microsoft.Xna.Framework.Input.Keys key)
        {
        }

        [System.Diagnostics.Conditional("FRAME_METER")]
        private void Meter(MeterMark mark)
        {
        }

        /// <summary>
        /// Frame pacing runs after the base class has finished drawing the frame.
        /// </summary>
        protected override void EndDraw()
        {
            base.EndDraw();
            PaceFrame();
        }

        private string SelectedPlayer
        {
            // An empty `selectedPlayer` falls back to the name stored in settings.
            get { return selectedPlayer.Length > 0 ? selectedPlayer : settings.Player; }
        }

        private Microsoft.Xna.Framework.Color MenuAccent
        {
            get
            {
                // Any encounter not listed here, including an empty one, gets the gold accent.
                return settings.Encounter switch
                {
                    "colossus" => new Microsoft.Xna.Framework.Color(245, 167, 100),
                    "void" => new Microsoft.Xna.Framework.Color(206, 170, 245),
                    "duel" => new Microsoft.Xna.Framework.Color(157, 197, 232),
                    "undead" => Canvas.Sea,
                    _ => Canvas.Gold,
                };
            }
        }
        /// <summary>
        /// Adds the current player to the local list unless a name with the same NameKey is already
        /// in it, so one player is never stored twice under different spellings of the same key.
        /// </summary>
        private void RememberLocalPlayer()
        {
            if (!settings.LocalPlayers.Any(n => Settings.NameKey(n) == Settings.NameKey(settings.Player)))
                settings.LocalPlayers.Add(settings.Player);
        }

        /// <summary>
        /// Rebuilds `localPlayers` from the settings list, the current player and every player in
        /// the store. Each entry is loaded with its progress, cleared bosses, outfit and clear
        /// count. On any failure, the list falls back to the current player alone, and the error
        /// message becomes the notice.
        /// </summary>
        private void RefreshPlayers()
        {
            playersLoaded = true;
            try
            {
                // DistinctBy keeps the first name for each key, so the spelling from the settings
                // list wins over the store's spelling, and settings order comes first.
                var names = settings.LocalPlayers.Append(settings.Player)
                    .Concat(store.Players()).DistinctBy(Settings.NameKey);
                // With player kinds on, names the store does not know (for example, a current
                // player never saved) are dropped.
                if (Kinds) names = names.Where(store.Known);
                localPlayers = names.Select(n => new LocalPlayer(
                    n, store.Progress(n), store.ClearedBosses(n), store.Outfit(n), store.TotalClears(n))).ToList();
                // Opens the page that holds the current player, with three players per page. Index
                // 4 gives page 1. A missing player (index -1) clamps to page 0.
                playerPage = System.Math.Max(0, localPlayers.FindIndex(p =>
                    Settings.NameKey(p.Name) == Settings.NameKey(settings.Player))) / 3;
            }
            catch (System.Exception exception)
            {
                notice = "Could not read local players: " + exception.Message;
                localPlayers = new() { new(settings.Player, progress, new HashSet<string>(), outfit, 0) };
            }
        }

        private void MenuChange(System.Action change)
        {
            // Every menu transition first finishes any name being edited.
            ChangeScreen(() => FinishName(), change, null);
        }

        /// <summary>
        /// Shows the player list with the current player selected. If that player is not made yet,
        /// the selection moves to the first listed player.
        /// </summary>
        private void OpenPlayers()
        {
            FinishName();
            selectedPlayer = settings.Player;
            RefreshPlayers();
            if (!Made(selectedPlayer) && localPlayers.Count > 0) selectedPlayer = localPlayers[0].Name;
            MenuChange(() => frontScreen = "players");
        }

        private bool Made(string name)
        {
            // Without player kinds, every name counts as made. With kinds, a name counts only if
            // it appears in `localPlayers`, so the list must have been refreshed first.
            return !Kinds || localPlayers.Any(p => Settings.NameKey(p.Name) == Settings.NameKey(name));
        }

        private void TutorialFromMenu()
        {
            // A player who is not made yet cannot start the tutorial: the code creates one when
            // none exist, and otherwise opens the list to pick one.
            if (!Made(settings.Player))
            {
                if (localPlayers.Count == 0) NewPlayer(); else OpenPlayers();
                return;
            }
            StartTutorial();
        }

        /// <summary>
        /// Records the chosen mode and saves it before the transition, then opens the boss screen
        /// and stamps `menuArrived` with the current UI time.
        /// </summary>
        private void ChooseMode(string mode)
        {
            FinishName();
            RememberLocalPlayer();
            settings.Mode = mode;
            SaveSettings();
            MenuChange(() => { frontScreen = "boss"; menuArrived = uiTime; });
        }

        private void MenuBack()
        {
            // Back from the boss screen goes through OpenPlayers, so the list is reloaded. Back
            // from the player list goes to the title. On the title screen Back does nothing here.
            if (frontScreen == "boss") OpenPlayers();
            else if (frontScreen == "players") MenuChange(() => frontScreen = "title");
        }

        /// <summary>
        /// Switches to another saved profile. Each step then rebuilds state that came from the old
        /// profile: bindings, frame settings, fullscreen, menu scenes, a fresh background sim for
        /// the profile's encounter, the account's player, progress, and achievements. Only IO and
        /// access errors are caught and shown as a notice; other exceptions propagate.
        /// </summary>
        private void SelectPlayer(string name)
        {
            FinishName();
            try
            {
                // A profile is a whole settings record: controls, fullscreen, cadence and
                // everything else that is defaultable come with the name it was saved under.
                settings = settings.SelectProfile(store.DirectoryPath, catalog, name);
                bindings = settings.Bindings();
                ApplyFrameSettings(false);
                // Fullscreen is left alone in smoke runs and while `capture` is set.
                if (!smoke && capture == null) SetFullscreen(settings.Fullscreen);
                menuScene = null;
                menuMusicScene = null;
                sim = new(catalog, settings.Encounter, null, 27, 0, null, false, false);
                guideBoss = settings.Encounter;
                guidePhase = 0;
                selectedPlayer = settings.Player;
                account?.SelectPlayer(settings.Player);
                ReloadProgress();
                SaveSettings();
                keyboardFocus = -1;
                buttons.Clear();
                achievementsStale = true;
                TakeAchievementNotice();
                PushSteamAchievements();
            }
            catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException)
            {
                notice = "Player settings could not be switched: " + exception.Message;
            }
        }

        private void NewPlayer()
        {
            // With player kinds on and no naming after the tutorial, a new player starts at once.
            // Otherwise the name page opens with an empty draft, and `renamingPlayer` is cleared
            // so that saving creates a player rather than renaming one.
            if (Kinds && !AskAfterTutorial) { StartNewPlayer(); return; }
            page = "name"; nameDraft = ""; nameCaret = 0; editingName = true; renamingPlayer = ""; nameError = "";
            keyboardFocus = -1; buttons.Clear();
        }

        /// <summary>
        /// Runs when the name page is confirmed, and the order of checks decides what happens. A
        /// rename runs first, then the naming of a pending offline player. Next, an empty draft is
        /// refused, but only when naming after the tutorial. Then a name that needs no backup step
        /// (no kinds, or already known) goes straight to setup. A new unknown name is made directly
        /// when naming after the tutorial. Any other new name is parked in `pendingPlayer` and the
        /// backup page opens.
        /// </summary>
        private void SaveNewPlayer()
        {
            buttons.Clear();
            keyboardFocus = -1;
            if (renamingPlayer != "") { RenamePlayer(); return; }
            if (Kinds && pendingPlayer != "") { NameOfflinePlayer(); return; }
            string name = Settings.CleanName(nameDraft);
            // The empty check trims the raw draft, not the cleaned name.
            if (AskAfterTutorial && nameDraft.Trim().Length == 0) { nameError = "Type a name."; return; }
            if (!Kinds || store.Known(name))
            {
                FinishName();
                page = "setup";
                return;
            }
            if (AskAfterTutorial && nameDraft.Trim().Length > 0) { MakeNewPlayer(name); return; }
            editingName = false;
            pendingPlayer = name;
            offlineArmed = false;
            account.SelectPlayer(name);
            page = "backup";
        }

        /// <summary>A build with no account service has no player kinds and keeps the
        /// old behaviour exactly.</summary>
        private bool Kinds { get { return account?.PlayersBackedUp == true; } }

        /// <summary>
        /// Without player kinds the account button is always shown. With kinds it appears only on
        /// the boss screen.
        /// </summary>
        private bool AccountButtonShown { get { return !Kinds || frontScreen == "boss"; } }

        private string AccountLabel
        {
            get
            {
                // Being signed in overrides the player kind. Without kinds the label is simply
                // ACCOUNT.
                if (account?.SignedIn == true) return "SIGNED IN";
                if (!Kinds) return "ACCOUNT";
                return account.Kind switch
                {
                    DralaLin.Services.PlayerKind.New => "BACK UP",
                    DralaLin.Services.PlayerKind.Offline => "OFFLINE",
                    DralaLin.Services.PlayerKind.SignedOut => "SIGNED OUT",
                    _ => "SIGN IN",
                };
            }
        }

        /// <summary>
        /// A backed-up player who is not signed in is told to sign in to sync. Offline and any
        /// other kind fall to the last wording.
        /// </summary>
        private static string KindWords(DralaLin.Services.PlayerKind kind, bool signedIn)
        {
            return kind switch
            {
                DralaLin.Services.PlayerKind.BackedUp => signedIn ? "BACKED UP" : "BACKED UP / SIGN IN TO SYNC",
                DralaLin.Services.PlayerKind.New => "NOT BACKED UP YET",
                DralaLin.Services.PlayerKind.SignedOut => "SIGNED OUT / PLAYS OFFLINE",
                _ => "OFFLINE PLAYER",
            };
        }

        /// <summary>
        /// Only backed-up (green) and new (gold) players get their own colour. Every other kind is
        /// muted.
        /// </summary>
        private static Microsoft.Xna.Framework.Color KindInk(DralaLin.Services.PlayerKind kind)
        {
            return kind switch
            {
                DralaLin.Services.PlayerKind.BackedUp => Canvas.Green,
                DralaLin.Services.PlayerKind.New => Canvas.Gold,
                _ => Canvas.Muted,
            };
        }

        /// <summary>
        /// Opening the info page resets the guide to the current encounter's first phase, with the
        /// basics shown. Every destination clears focus, the registered buttons and the last player
        /// click.
        /// </summary>
        private void OpenMenuPage(string destination)
        {
            FinishName();
            if (destination == "info")
            {
                guideBoss = settings.Encounter;
                guidePhase = 0;
                guideBasics = true;
                SetGuideSection(0);
            }
            page = destination;
            lastPlayerClick = "";
            keyboardFocus = -1;
            buttons.Clear();
        }

        private void DrawSettingsAccess()
        {
            // No settings button is drawn on the options, keys and quit pages, while the HUD is
            // being edited, or on the boss screen unless the setup page is showing.
            if (page is "options" or "keys" or "quit" || hudEditing || (state == "menu" && frontScreen == "boss" && page != "setup")) return;
            if (MenuFixes && (state == "menu" && page is not ("setup" or "scenery") || state == "paused" && page == "setup")) return;

            // In the full arena the button starts at the HUD's top-left corner. Otherwise it uses
            // a fixed spot, which differs between the menu and play.
            buttonsInteractive = !Transitioning;
            var area = state == "menu"
                ? new Microsoft.Xna.Framework.Rectangle(1120, 24, 132, 38)
                : FullArena
                    ? new Microsoft.Xna.Framework.Rectangle(HudArea.Left + 24, HudArea.Top + 24, 132, 38)
                    : new Microsoft.Xna.Framework.Rectangle(1104, 120, 132, 30);
            // In the full arena, rows are scanned 50 pixels apart, trying left, centre and right
            // in each row. The first 132×38 slot that touches no HUD region and no registered
            // button is taken. If every slot overlaps, the top-left default stays.
            if (state != "menu" && FullArena)
            {
                bool clear = false;
                for (int offset = HudArea.Top + 24; offset < HudArea.Bottom - 24 - CapHeight && !clear; offset += 50)
                    foreach (int x in new[] { HudArea.Left + 24, HudArea.Center.X - 132 / 2, HudArea.Right - 24 - 132 })
                    {
                        var candidate = new Microsoft.Xna.Framework.Rectangle(x, offset, 132, 38);
                        bool overlaps = false;
                        foreach (var region in hudRects.Values) overlaps |= candidate.Intersects(region);
                        foreach (var control in buttons) overlaps |= candidate.Intersects(control.Rect);
                        if (overlaps) continue;
                        area = candidate;
                        clear = true;
                        break;
                    }
            }
            Button("SETTINGS", area, () => OpenOptions(), size: CapSize);
        }

        private void DrawFrontEnd()
        {
            // Menu buttons accept input only on the setup page and when no transition is running.
            buttonsInteractive = page == "setup" && !Transitioning;
            var a = MenuAccent;
            // The veil is lightest on the scenery page, middling on the boss screen and darkest
            // elsewhere. The scenery page draws only its own controls.
            canvas.Rect(HudArea, Canvas.WithOpacity(Canvas.Bg, page == "scenery" ? 0.06f : frontScreen == "boss" ? 0.25f : 0.62f));
            if (page == "scenery") { DrawSceneryControls(); return; }
            // Darkens the left side in 12-pixel strips that fade out by x = 720. Opacity is 0.78 ×
            // (720 − x) / (720 − HudArea.Left); with a left edge of 0, x = 360 gives 0.39.
            for (int x = HudArea.Left; x < 720; x += 12)
                canvas.Rect(new Microsoft.Xna.Framework.Rectangle(x, HudArea.Top, System.Math.Min(12, 720 - x), HudArea.Height), Canvas.WithOpacity(Canvas.Bg, 0.78f * System.Math.Clamp((720 - x) / (float)(720 - HudArea.Left), 0f, 1f)));
            // Darkens the bottom in 8-pixel strips from y = 540, with opacity rising linearly. For
            // example, y = 680 gives 0.86 × 140 / 280 = 0.43.
            for (int y = 540; y < 820; y += 8)
                canvas.Rect(new Microsoft.Xna.Framework.Rectangle(HudArea.Left, y, HudArea.Width, 8), Canvas.WithOpacity(Canvas.Bg, 0.86f * (y - 540) / 280f));
            for (int i = 0; i < CapHeight; i++)
            {
                // Each glow mote drifts right and up at a speed chosen from its index, and wraps
                // within 1280 × 820. The glow's brightness pulses with a sine of time.
                var p = new Microsoft.Xna.Framework.Vector2((float)((i * 137.31 + uiTime * (3 + i % 3)) % 1280), (float)((i * 79.17 - uiTime * (5 + i % 4) + 8200) % 820));
                canvas.Glow(p, 2 + i % 3, Canvas.WithOpacity(a, 0.12f + 0.08f * (float)System.Math.Sin(uiTime + i)));
            }
            if (frontScreen == "title") DrawTitleScreen();
            else if (frontScreen == "players") DrawPlayerScreen();
            else DrawBossScreen();
            Button("SCENERY", new Microsoft.Xna.Framework.Rectangle(958, 24, 146, 38), () => OpenMenuPage("scenery"));
            if (AccountButtonShown) Button(AccountLabel, new Microsoft.Xna.Framework.Rectangle(802, 24, 146, 38), () => OpenAccount(), account?.SignedIn == true);
            // When another page covers the menu, the buttons just registered are cleared and an
            // overlay is drawn, so those buttons never receive input.
            if (page != "setup") { buttons.Clear(); DrawPageOver(0.73f); }
            if (notice != "") Text(canvas.Fit(notice, 1200, 12), 40, 805, 12, Canvas.Gold, false, false);
        }

        /// <summary>
        /// Defaults to the version reported by the account client.
        /// </summary>
        private static string VersionNumber { get; set; } = AccountClient.GameVersion;

        /// <summary>The TITLE screen.</summary>
        private void DrawTitleScreen()
        {
            // Reduced flash stops the hero and logo from bobbing.
            float bob = settings.ReducedFlash ? 0f : (float)System.Math.Sin(uiTime * 1.6);
            canvas.Glow(new Microsoft.Xna.Framework.Vector2(640, 250), 230, Canvas.WithOpacity(new Microsoft.Xna.Framework.Color(150, 110, 255), 0.16f));
            canvas.Image("brand/hero", new Microsoft.Xna.Framework.Vector2(640, 214 + 3 * bob), 0.27f);
            canvas.Image("brand/logo", new Microsoft.Xna.Framework.Vector2(640, 420), 0.4f + 0.004f * bob);
            Text("Dodge. Die. Repeat.", 640, 522, 24, Canvas.TextColor, center: true);
            if (!FewerWords)
                Text("Dodge close. Shatter the ward.", 640, 552, 14, Canvas.Muted, false, true);

            // The menu says ONE thing: the action. Tutorial, leaderboard and
            // achievements are smaller choices beside it.
            Button("ENTER THE ARENA  /  ENTER", new Microsoft.Xna.Framework.Rectangle(440, 580, 400, 54), () => OpenPlayers(), false, true, true, 18);
            Button("TUTORIAL", new Microsoft.Xna.Framework.Rectangle(440, 646, 128, 38), () => TutorialFromMenu());
            Button("LEADERBOARD", new Microsoft.Xna.Framework.Rectangle(576, 646, 128, 38), () => OpenBoard());
            Button("ACHIEVEMENTS", new Microsoft.Xna.Framework.Rectangle(712, 646, 128, 38), () => OpenAchievements("all", null));
            Text("VERSION " + VersionNumber, 40, 37, CapSize, Canvas.Gold);

            if (!KeyCaps && FooterShown) Text("Tab / Arrow keys to explore  /  Enter to choose  /  Esc to return", 640, 789, 14, NoteInk, false, true);
            DrawUpdateNotice();
        }

        private void DrawUpdateNotice()
        {
            // Shows nothing unless the account service exists, shows updates, and has a build
            // notice.
            var notice = account is { ShowsUpdates: true } service ? service.BuildNotice : null;
            if (notice == null) return;
            int y = 59;
            // The warning line pushes the following line down one tile.
            if (notice.TooOld)
            {
                Text("THIS VERSION IS TOO OLD FOR ONLINE PLAY", 40, y, CapSize, Canvas.Gold);
                y += TileSize;
            }
            // Steam builds show no download link; the only text they get is when the build is too
            // old.
            if (DralaLin.Services.Online.BuildPlatform.Steam)
            {
                if (notice.TooOld)
                    Text("UPDATE DRALALIN IN STEAM TO PLAY ONLINE", 40, y, CapSize, NoteInk);
                return;
            }
            LinkLine(notice.TooOld
                    ? $"GET {notice.Latest}  /  {notice.Address}"
                    : $"VERSION {notice.Latest} IS OUT  /  {notice.Address}",
                40, y, () => account.OpenDownloadPage());
        }

        /// <summary>
        /// Draws clickable text. The hit box pads the measured text by 6 pixels sideways and 4
        /// vertically; 100×20 text gives a 112×28 box.
        /// </summary>
        private void LinkLine(string words, int x, int y, System.Action open)
        {
            var size = canvas.Measure(words, CapSize, true);
            var hit = new Microsoft.Xna.Framework.Rectangle(x - 6, y - 4, (int)size.X + 12, (int)size.Y + 8);
            var (enabled, focused) = ControlState(hit, true);
            if (focused) FocusFrame(hit, Canvas.Gold);
            var ink = enabled || focused ? Canvas.TextColor : NoteInk;
            Text(words, x, y, CapSize, ink);
            // The underline marks the words as a link.
            if (enabled || focused) canvas.Rect(new Microsoft.Xna.Framework.Rectangle(x, y + (int)size.Y + 1, (int)size.X, 1), ink);
            Clickable(hit, open, true, "ui-click");
        }
    }
}
