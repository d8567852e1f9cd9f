/*
 * Draws the signed-in account page, filters and searches the achievement list, and connects
 * achievement tracking, notices and Steam pushes to the store. The filter fields (query, boss,
 * earned, reward, category) are read by MatchesAchievement, and every method that changes one ends
 * in ResetAchievementResults. Search input can come from the keyboard, the pad, or an on-screen
 * letter board, and all of it feeds AchievementText. NoteAchievements and
 * AccountAchievementsArrived set achievementsStale, which tells AchievementBook to re-read its
 * cached list. Store calls catch I/O, access, SQLite and invalid-data exceptions, so a failed read
 * does not stop the game.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;
using DralaLin.Services.Online;

namespace DralaLin;

public sealed partial class ArenaGame : Game
{
    // Sign-in and the account window's own page.
    private void DrawAccountSignedIn()
    {
        // The null-forgiving operator means this method expects account.Link to be set whenever it
        // is drawn.
        AccountLink link = account.Link!;
        if (accountRenaming) {
            // While renaming, an input bound to the "name" draft takes the place of the name text,
            // and SAVE NAME submits it through AccountSubmit.
            AccountInput("name", "PUBLIC NAME (3-20 LETTERS, NUMBERS, _)", 304, 222, 420, false);
            Button("SAVE NAME", new(750, 242, 226, 42), AccountSubmit);
        } else {
            Text(link.DisplayName, 304, 226, 24, Canvas.TextColor, true);
            // Starting a rename fills the draft with the current name and focuses that field, so
            // the player edits the existing name rather than an empty box.
            Button("CHANGE NAME", new(750, 226, 226, 38), () => {
                accountRenaming = true;
                accountDrafts["name"] = link.DisplayName;
                accountField = "name";
            }, false, false, true, CapSize);
        }

        // If identities is missing or not an array, the list is empty and the line below reads
        // just "Signed in with ".
        JsonArray identities = link.Summary["identities"] as JsonArray ?? [];
        // Each identity becomes a (provider, subject) pair, and a missing value becomes an empty
        // string rather than null.
        List<(string Pid, string Sub)> pairs = [.. identities.Select(i => (i?["provider"]?.GetValue<string>() ?? "", i?["subject"]?.GetValue<string>() ?? ""))];
        // A Patreon link is not listed by name; a supporter line may stand in for it below.
        bool linkedCrossRoad = pairs.Any(i => i.Pid == "patreon");
        // For example, an email identity with subject a@b plus a steam identity gives "Email
        // (a@b), Steam". Any other provider is shown by its raw id.
        List<string> linked = [.. pairs.Where(i => i.Pid != "patreon").Select(i => i.Pid switch {
            "email" => $"Email ({i.Sub})",
            "steam" => "Steam",
            _ => i.Pid,
        })];
        // Supporters only.
        if (linkedCrossRoad && SupporterWords.Linked(BuildPlatform.Steam) is { Length: > 0 } patreonLine) linked.Add(patreonLine);
        // Fit trims the joined list so it fits 670 px at size 14.
        Text(canvas.Fit("Signed in with " + string.Join(", ", linked), 670f, 14), 304, 280, 14, NoteInk);
        AuraText($"{link.Aura:N0}", 324, 306, TileSize);
        // The AURA label is placed after the measured width of the formatted number plus
        // RosterGap, so it follows the number whatever its digit count.
        Text("AURA", 324 + (int)canvas.Measure($"{link.Aura:N0}", TileSize, true).X + RosterGap, 312, CapSize, Canvas.Muted, true);
        if (GlimmerStore) Text($"{link.Glimmer:N0} GLIMMER", 560, 312, 14, MenuAccent, true);
        // Offline comes before pending uploads, and pending uploads come before sync state. For
        // example, 1 pending gives "1 run waiting to upload.", 3 gives "3 runs …", and an empty
        // SyncedAt gives "Syncing…".
        string status = account.Offline
            ? "Offline: progress is safe and syncs later."
            : account.PendingUploads > 0
                ? $"{account.PendingUploads} run{(account.PendingUploads == 1 ? "" : "s")} waiting to upload."
                : link.SyncedAt != "" ? "Synced." : "Syncing…";
        Text(status, 304, 340, 14, account.Offline ? Canvas.Muted : Canvas.Green);
        // A missing flag reads as false, so the switch starts off.
        bool showProfile = link.Summary["show_profile"]?.GetValue<bool>() ?? false;
        bool showBoard = link.Summary["show_on_leaderboard"]?.GetValue<bool>() ?? false;
        // Each toggle sends the opposite of the value read during this draw.
        Switch("SHOW MY RUNS AND COSMETICS ON MY PROFILE", showProfile, new(304, 372, 672, 38),
            () => account.SetShowProfile(!showProfile), CapSize, true);
        Switch("APPEAR ON THE PUBLIC LEADERBOARD", showBoard, new(304, 418, 672, 38),
            () => account.SetShowOnLeaderboard(!showBoard), CapSize, true);
        // The middle area shows at most one panel, checked in order: sign-out warning, delete
        // confirmation, add email, Steam merge, Patreon link.
        if (accountLeaving != "") {
            // The warning's wording depends on store.SignedOutShopping, which decides whether
            // signed-out purchases are described as dropped later.
            canvas.Wrap(store.SignedOutShopping
                ? $"Signing out leaves {settings.Player} offline on this computer, with its Aura and items as they are now: it can still play and shop. If you sign back in later, what it earns and buys meanwhile is dropped (pieces it bought come off) and its account's Aura and items come back."
                : $"Signing out leaves {settings.Player} offline on this computer, with its Aura and items as they are now. If you sign back in later, its account's progress replaces whatever it earns and buys while signed out.",
                new(304f, 466f), 470f, 14, Canvas.Gold, false, 3);
        } else if (accountDeleting) {
            canvas.Wrap("Deleting removes your account, public name, runs, cloud save and owned items online. It cannot be undone. Type DELETE to confirm.",
                new(304f, 466f), 420f, 14, Canvas.Red, false, 3);
            AccountInput("delete", "TYPE DELETE", 750, 462, 226, false);
            // CONFIRM DELETE is enabled only when the delete draft is exactly "DELETE", with case
            // counted.
            Button("CONFIRM DELETE", new(750, 530, 226, 38), AccountSubmit, false, false, Draft("delete") == "DELETE", CapSize, Canvas.Red);
        } else if (!HasEmail) {
            Text("ADD AN EMAIL to sign in on other builds", 304, 468, CapSize, Canvas.Gold, true);
            AccountInput("email", "EMAIL", 304, 488, 300, false);
            AccountInput("password", "NEW PASSWORD", 616, 488, 220, true);
            Button("ADD EMAIL", new(848, 508, 128, 42),
                () => account.CreateAccount(Draft("email"), Draft("password"), true), false, false, true, CapSize);
        } else if (account.CanMergeSteam) {
            Button("MERGE WITH MY STEAM ACCOUNT", new(304, 470, 340, HandArrows),
                account.MergeSteam, false, false, true, CapSize);
        } else if (BuildPlatform.OutsideStoreLinks && !linkedCrossRoad) {
            Button("LINK PATREON ON THE WEBSITE", new(304, 470, 340, HandArrows),
                OpenPatreonLink, false, false, true, CapSize);
        }
        // SYNC NOW is drawn in every state, including during the sign-out confirmation.
        Button("SYNC NOW", new(AuraPairRight, 572, 188, 36), account.SyncNow, false, false, true, CapSize);
        if (accountLeaving != "") {
            // The mode is copied into a local before the lambda clears accountLeaving, so the call
            // still receives the choice that was made.
            string how = accountLeaving;
            Button(how == "everywhere" ? "SIGN OUT EVERYWHERE" : "SIGN OUT", new(304, 660, 196, 38),
                () => { accountLeaving = ""; account.SignOut(how == "everywhere"); }, false, true, true, CapSize);
            Button("CANCEL", new(510, 660, 140, 38), StaySignedIn, false, false, true, CapSize);
            // The early return replaces the normal sign-out row with confirm and cancel, which
            // also hides DELETE ACCOUNT while confirming.
            return;
        }
        Button("SIGN OUT", new(304, 660, 140, 38), () => {
            // When Kinds is set, the first press only arms the "here" confirmation and cancels any
            // pending delete. Otherwise it signs out at once.
            if (Kinds) { accountLeaving = "here"; accountDeleting = false; return; }
            account.SignOut(false);
        }, false, false, true, CapSize);
        Button("SIGN OUT EVERYWHERE", new(454, 660, 196, 38), () => {
            // The same arming happens here with "everywhere", which later becomes the true
            // argument to SignOut.
            if (Kinds) { accountLeaving = "everywhere"; accountDeleting = false; return; }
            account.SignOut(true);
        }, false, false, true, CapSize);
        // The delete button is hidden once a delete confirmation is open, and pressing it focuses
        // the "delete" draft field.
        if (!accountDeleting) Button("DELETE ACCOUNT", new(660, 660, 118, 38), () => { accountDeleting = true; accountField = "delete"; }, false, false, true, CapSize, Canvas.Red);
    }

    // Opens the account page on the website, where Patreon is linked.
    private void OpenPatreonLink()
    {
        // Does nothing on builds without outside store links, or when smoke is set.
        if (!BuildPlatform.OutsideStoreLinks || smoke) return;
        // UseShellExecute hands the URL to the operating system's default handler, and the
        // returned Process is disposed straight away because nothing waits on it.
        try { using var _ = Process.Start(new ProcessStartInfo(OnlineSettings.Load().ApiBase + "/account?link=patreon") { UseShellExecute = true }); }
        catch (Exception web) when (web is Win32Exception or InvalidOperationException) { notice = "Could not open the website: " + web.Message; }
    }

    /// <summary>
    /// The browse layout, with its filter buttons and search, exists only while the
    /// "achievement_filters" animation switch is on.
    /// </summary>
    private bool AchievementBrowseOn => renderer.Anim.On("achievement_filters");

    private bool AchievementPadPage => page == "achievements" && AchievementBrowseOn;

    /// <summary>
    /// The letter board is used when controller support is off or a pad is connected. Otherwise
    /// search text comes from typed keys.
    /// </summary>
    private bool LetterBoard => !ControllerSupport || PadConnected;

    /// <summary>
    /// With browse on, the rows and the scrollbar move to fixed boxes that leave room for the
    /// filter bar. Otherwise the default list areas are used.
    /// </summary>
    private Rectangle AchievementRowsBox => AchievementBrowseOn ? new(312, 282, 900, 426) : AchievementListArea;

    private Rectangle AchievementScrollBox => AchievementBrowseOn ? new(1220, 286, 6, 418) : AchievementTrack;

    /// <summary>
    /// An achievement counts as rewarded if any active shop piece names its id. For a "trophy"
    /// rule, any trophy piece for the same boss also counts, since &amp;&amp; binds tighter than
    /// ||.
    /// </summary>
    private static bool AchievementRewarded(Achievement entry) =>
        ShopCatalog.Active.Any(piece => piece.Achievement == entry.Id
            || entry.Rule == "trophy" && piece.Trophy && piece.Boss == entry.Boss);

    private bool MatchesAchievement(AchievementState entry)
    {
        // An empty boss key means any boss.
        if (achievementBoss.Length > 0 && entry.Def.Boss != achievementBoss) return false;
        // The earned and reward filters share one code: 0 is any, 1 keeps only earned or rewarded
        // entries, and 2 keeps only the rest.
        if (achievementEarned == 1 && !entry.Unlocked || achievementEarned == 2 && entry.Unlocked) return false;
        bool rewarded = AchievementRewarded(entry.Def);
        if (achievementReward == 1 && !rewarded || achievementReward == 2 && rewarded) return false;

        // Find finds a hidden one once earned only: before that there is no name for it to match.
        string shown = entry.Def.Hidden && !entry.Unlocked ? "???" : entry.Def.Name;
        // The query is trimmed, and an empty query matches every entry because Contains with an
        // empty string is true.
        return shown.Contains(achievementQuery.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private void ResetAchievementResults()
    {
        // Sends the selection and the list back to the first row, so a narrower result never
        // starts scrolled past its end.
        achievementRow = 0;
        achievementList.Show(0);
    }

    private void ClearAchievementFilters()
    {
        achievementQuery = achievementBoss = "";
        achievementEarned = achievementReward = 0;
        // Clearing also returns to the "all" category, not only the filter buttons.
        achievementCategory = "all";
        ResetAchievementResults();
    }

    private void ChangeAchievementCategory(string category)
    {
        achievementCategory = category;
        // In browse mode the Earned tab already limits the list to unlocked entries, so a separate
        // status filter is dropped.
        if (AchievementBrowseOn && category == "earned") achievementEarned = 0;
        ResetAchievementResults();
    }

    private void CycleAchievementBoss()
    {
        // The leading "" stands for all bosses. With encounters A and B the cycle is "" → A → B →
        // "". An unknown current key gives IndexOf -1, which wraps back to "".
        string[] filters = ["", .. catalog.Encounters.Keys];
        int current = Array.IndexOf(filters, achievementBoss);
        achievementBoss = filters[(current + 1) % filters.Length];
        ResetAchievementResults();
    }

    /// <summary>
    /// Steps 0 → 1 → 2 → 0 (any, rewarded, not rewarded).
    /// </summary>
    private void CycleAchievementReward() { achievementReward = (achievementReward + 1) % 3; ResetAchievementResults(); }

    private void CycleAchievementEarned()
    {
        // On the Earned tab the button reads EARNED. Moving to "all" with the value 1 makes the
        // step below land on 2, so the next label is NOT EARNED.
        if (achievementCategory == "earned") { achievementCategory = "all"; achievementEarned = 1; }
        achievementEarned = (achievementEarned + 1) % 3;
        ResetAchievementResults();
    }

    /// <summary>
    /// Focus and the button list are cleared because the search overlay rebuilds its buttons, and
    /// an old index would point at the wrong key.
    /// </summary>
    private void OpenAchievementSearch() { achievementSearching = true; keyboardFocus = -1; buttons.Clear(); }

    private void FinishAchievementSearch()
    {
        achievementSearching = false;
        keyboardFocus = -1;
        buttons.Clear();
        ResetAchievementResults();
    }

    private void ClearAchievementName() { achievementQuery = ""; ResetAchievementResults(); }

    private void AchievementText(char value)
    {
        // Input is ignored unless the achievements page is in browse mode with search open.
        if (page != "achievements" || !AchievementBrowseOn || !achievementSearching) return;
        // '\b' removes the last character. Other control characters are dropped, and the query
        // stops growing at 48 characters.
        if (value == '\b') { if (achievementQuery.Length > 0) achievementQuery = achievementQuery[..^1]; }
        else if (!char.IsControl(value) && achievementQuery.Length < 48) achievementQuery += value;
        ResetAchievementResults();
    }

    private bool AchievementBrowseKey(Keys key)
    {
        if (!AchievementBrowseOn) return false;
        if (achievementSearching) {
            if (key == Keys.Escape) { FinishAchievementSearch(); return true; }
            // Enter finishes only when no letter key is focused. With a key focused it reaches the
            // return below as false, so the caller can press that key.
            if (key == Keys.Enter && keyboardFocus < 0) { FinishAchievementSearch(); return true; }
            // Tab reaches the controls as ordinary page focus.
            if (key == Keys.Tab) return false;
            // Without the letter board, arrows are swallowed while typing; with it they move between letters.
            if (!LetterBoard && key is >= Keys.Left and <= Keys.Down) return true;
            if (key is >= Keys.Left and <= Keys.Down) {
                if (buttons.Count > 0) {
                    // The step of 9 matches the nine-column letter grid, so Up and Down move one
                    // row. For example, with 30 buttons and focus 3, Up gives (3 - 9 + 30) % 30 =
                    // 24.
                    int step = key switch { Keys.Up => -9, Keys.Down => 9, Keys.Left => -1, _ => 1 };
                    keyboardFocus = keyboardFocus < 0 ? 0 : (keyboardFocus + step + buttons.Count) % buttons.Count;
                    // The mouse is parked at OffScreen while keys move focus.
                    mouse = OffScreen;
                }
                return true;
            }
            // While searching, every other key is swallowed here except Enter.
            return key != Keys.Enter;
        }
        // Ctrl is read from previousKeys, the earlier keyboard snapshot.
        if (key == Keys.F && (previousKeys.IsKeyDown(Keys.LeftControl) || previousKeys.IsKeyDown(Keys.RightControl))) {
            OpenAchievementSearch(); return true;
        }
        // Outside search, Escape first drops button focus and only passes on when nothing is
        // focused.
        if (key == Keys.Escape && keyboardFocus >= 0) { keyboardFocus = -1; return true; }
        return false;
    }

    private void AchievementPad(Buttons button)
    {
        FollowNavigationContext();
        // Y opens search and X toggles button focus, but only when search is closed. A with search
        // open and nothing focused focuses the first key.
        if (button == Buttons.Y && !achievementSearching) { OpenAchievementSearch(); return; }
        if (button == Buttons.X && !achievementSearching) { keyboardFocus = keyboardFocus < 0 ? 0 : -1; mouse = OffScreen; return; }
        if (button == Buttons.A && achievementSearching && keyboardFocus < 0) { keyboardFocus = 0; return; }
        // The remaining pad buttons are turned into keys and sent through HandleKey, so the pad
        // and keyboard share one path. Unmapped buttons do nothing.
        Keys key = button switch {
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

    // The label is fitted to its tile, and pressing the tile keeps focus on it.
    private void AchievementFilterButton(string label, Rectangle bounds, Action change) {
        // buttons.Count before the call is the slot the new button takes, so a press puts focus
        // back on this same tile after change runs.
        int focus = buttons.Count;
        // The label is fitted to the tile width minus TileSize.
        Button(canvas.Fit(label, bounds.Width - TileSize, CapSize), bounds, () =>
            { change(); keyboardFocus = focus; }, false, false, true, CapSize, AchievementInk);
    }

    private void DrawAchievementFilters()
    {
        // Typing means search is open without the letter board, so the search field itself shows
        // the text and a caret.
        bool typing = achievementSearching && !LetterBoard;
        string searchText = typing
            ? (achievementQuery.Length == 0 ? "TYPE A NAME  /  ENTER OR ESC FINISHES" : "NAME: " + achievementQuery + "|")
            : (achievementQuery.Length == 0 ? "SEARCH BY NAME  /  CTRL+F OR Y" : "NAME: " + achievementQuery);
        // The same field opens search, or finishes it while typing.
        Button(canvas.Fit(searchText, 670f, CapSize), AchievementSearchButton,
            typing ? FinishAchievementSearch : OpenAchievementSearch, typing, false, true, CapSize);
        Button("RESET FILTERS", new(1026, 186, 186, 34), ClearAchievementFilters, false, false, true, CapSize);

        // Boss keys come only from catalog.Encounters through CycleAchievementBoss, so the lookup
        // uses a key that exists there.
        string boss = achievementBoss.Length == 0 ? "ALL BOSSES" : catalog.Encounters[achievementBoss].Name;
        AchievementFilterButton("BOSS: " + boss, AchievementBossButton, CycleAchievementBoss);
        string status = achievementReward switch { 1 => "REWARD: GIVES A REWARD", 2 => "REWARD: NO REWARD", _ => "REWARD: ANY" };
        AchievementFilterButton(status, AchievementRewardButton, CycleAchievementReward);
        // When status is any but the Earned tab is active, the label still reads EARNED because
        // the tab already limits the list.
        status = achievementEarned switch { 1 => "STATUS: EARNED", 2 => "STATUS: NOT EARNED",
            _ => achievementCategory == "earned" ? "STATUS: EARNED" : "STATUS: ANY" };
        AchievementFilterButton(status, AchievementEarnedButton, CycleAchievementEarned);
    }

    // A key of the letter board; pressing it keeps focus on it.
    private void SearchLetterButton(string label, Rectangle bounds, Action press)
    {
        int focus = buttons.Count;
        Button(label, bounds, () => { press(); keyboardFocus = focus; });
    }

    private void DrawAchievementSearch()
    {
        // The overlay rebuilds buttons from empty on every draw, so letters take indices 0 onward
        // and keyboardFocus 0 is the first letter.
        buttons.Clear();
        Rectangle box = new(312, 186, 900, 568);
        FramedCard(box, Canvas.Panel, AchievementInk);
        Text("SEARCH BY NAME", 342, 210, 24, AchievementInk, true);
        Text(canvas.Fit(achievementQuery + "|", 820f, TileSize), 342, 252, TileSize, Canvas.TextColor, true);
        Text("Type, or choose letters with the pad. A adds a letter; B finishes.", 342, 292, 14, NoteInk);

        for (int index = 0; index < AchievementLetters.Length; index++) {
            char value = AchievementLetters[index];
            // Letters sit in nine columns 92 px apart and rows 54 px apart. For example, index 10
            // is column 1, row 1, at (434, 382).
            SearchLetterButton(value.ToString().ToUpperInvariant(),
                new(342 + index % 9 * 92, 328 + index / 9 * 54, 80, 42),
                () => AchievementText(value));
        }
        SearchLetterButton("SPACE", new(342, 558, 264, 38), () => AchievementText(' '));
        SearchLetterButton("'", new(618, 558, 126, 38), () => AchievementText('\''));
        SearchLetterButton("-", new(756, 558, 126, 38), () => AchievementText('-'));
        SearchLetterButton("BACKSPACE", new(894, 558, 264, 38), () => AchievementText('\b'));
        SearchLetterButton("CLEAR NAME", new(342, 620, 264, 42), ClearAchievementName);
        Button("DONE", AchievementSearchDone, FinishAchievementSearch);
        // The count runs AchievementRows, so boss, reward and status filters still narrow it as
        // well as the name.
        Text($"{AchievementRows().Count} MATCHING ACHIEVEMENTS  /  Other filters still apply",
            342, 700, 14, NoteInk);
    }

    /// <summary>
    /// Tracking is off for smoke runs, captures, creation previews, and any sim with a Creation.
    /// </summary>
    private bool TracksAchievements => !smoke && capture == null && creationPreviewFolder == null
        && sim.Creation == null;

    private void BeginTracking()
    {
        // The tutorial passes a check on coach.Outsmarted to the tracker. Other runs pass null.
        if (TracksAchievements) tracker.Begin(sim, outfit, runTutorial ? () => coach.Outsmarted : null);
        else tracker.Stop();
    }

    private bool AchievementsQuiet => capture != null || smoke;

    // Backfills achievements at start-up, then announces whatever is waiting.
    private void StartAchievements()
    {
        if (AchievementsQuiet) return;
        // A failed backfill shows a notice, but waiting unlocks are still announced afterwards.
        try { store.BackfillAchievements(false); }
        catch (Exception fault) when (fault is IOException or UnauthorizedAccessException or SqliteException or InvalidDataException) { notice = "Achievements could not be read: " + fault.Message; }
        TakeAchievementNotice();
    }

    // Queues one summary toast for the unlocks the store has waiting for this player.
    private void TakeAchievementNotice()
    {
        if (AchievementsQuiet) return;
        try {
            int waiting = store.TakeAchievementNotice(settings.Player);
            // Several waiting unlocks become one "summary:N" toast. Failures here are silent.
            if (waiting > 0) toastQueue.Enqueue($"summary:{waiting}");
        } catch (Exception fault) when (fault is IOException or UnauthorizedAccessException or SqliteException or InvalidDataException) { }
    }

    private void NoteAchievements(AchievementGains gains)
    {
        // Each new unlock gets its own toast, and any unlock marks the cached list stale.
        foreach (string name in gains.Unlocked) toastQueue.Enqueue(name);
        if (gains.Unlocked.Count > 0) achievementsStale = true;
        // Steam is sent the profile's full unlock set and counters even when this gain is empty.
        PushSteamAchievements();
    }

    // Every unlock the profile holds reaches the store, not only the ones this run produced.
    private void PushSteamAchievements()
    {
        SteamAchievements? steam = account?.SteamAchievements;
        // No push without a Steam achievements object, or during smoke or capture.
        if (steam == null || smoke || capture != null) return;
        try { steam.Request(store.UnlockedAchievements(settings.Player), store.AchievementCounters(settings.Player)); }
        catch (Exception fault) when (fault is IOException or UnauthorizedAccessException or SqliteException or InvalidDataException) { }
    }

    // Announced once, as one summary.
    private void AccountAchievementsArrived(int count)
    {
        // A zero or negative count queues nothing. Otherwise one "account:N" toast is queued and
        // the cache is marked stale.
        if (count <= 0 || smoke || capture != null) return;
        toastQueue.Enqueue($"account:{count}");
        achievementsStale = true;
    }

    private void CheckAccountAchievements()
    {
        if (AchievementsQuiet) return;
        // Gains found for the account go through NoteAchievements, so they get toasts and a Steam
        // push the same way run unlocks do.
        try { NoteAchievements(store.CheckAccountAchievements(settings.Player)); }
        catch (Exception fault) when (fault is IOException or UnauthorizedAccessException or SqliteException or InvalidDataException) { }
    }

    // The fetched rarity numbers once there are any, else the stamped ones.
    private IReadOnlyDictionary<string, double> AchievementRarity =>
        account?.Rarity is { Count: > 0 } fetched ? fetched : achievementRarity;

    // A filled card with a one-pixel edge.
    private void FramedCard(Rectangle box, Color fill, Color edge)
    {
        // The border is drawn after the fill so the 1 px edge stays on top.
        canvas.Rect(box, fill);
        canvas.Border(box, edge, 1);
    }

    // "Earned" has a tab of its own only while its switch is on.
    private (string Key, string Label)[] AchievementTabs => renderer.Anim.On("achievements_earned_tab")
        ? AllAchievementTabs
        : AllAchievementTabs.Where(t => t.Id != "earned").ToArray();

    // "All" takes everything; "Earned" takes what has been won; a category takes its own
    // category's id.
    private static bool InAchievementTab(AchievementState a, string key) => key switch {
        "all" => true,
        "earned" => a.Unlocked,
        _ => a.Def.Category.ToString() == key,
    };

    // Re-read only when the achievements change or the player does.
    private List<AchievementState> AchievementBook()
    {
        // The cached list is reused until it is marked stale or settings.Player changes.
        if (!achievementsStale && achievementBookFor == settings.Player) return achievementBook;
        try { achievementBook = store.Achievements(settings.Player); }
        catch (Exception fault) when (fault is IOException or UnauthorizedAccessException or SqliteException or InvalidDataException) { achievementBook = []; }
        achievementsStale = false;
        achievementBookFor = settings.Player;
        return achievementBook;
    }

    // A hidden one shows the hidden icon until earned; an unearned one shows its locked artwork.
    private static string AchievementIcon(AchievementState a) =>
        a.Def.Hidden && !a.Unlocked ? "achievement/hidden"
            : a.Unlocked ? "achievement/" + a.Def.Id
            : "achievement/" + a.Def.Id + "/locked";

    private void DrawAchievementIcon(AchievementState a, Vector2 center, float size)
    {
        string name = AchievementIcon(a);
        // Art names follow AchievementIcon: a shared hidden icon, the id, or the id plus
        // "/locked".
        if (canvas.Has(name))
        {
            // Icons are authored at 64px.
            canvas.Image(name, center, size / 64f);
            return;
        }
        // No artwork: an outline in the achievement's colour.
        canvas.Circle(center, size / 2f, a.Unlocked ? AchievementInk : Canvas.Muted, 2f);
    }

    private static string UnlockDate(string at)
    {
        // Text that fails to parse gives an empty string, so no date is shown.
        if (!DateTime.TryParse(at, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out DateTime when)) return "";
        // RoundtripKind keeps any UTC or offset marker, so ToLocalTime converts correctly. The
        // day, short month and year use invariant month names and are upper-cased.
        return when.ToLocalTime().ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture).ToUpperInvariant();
    }
}
