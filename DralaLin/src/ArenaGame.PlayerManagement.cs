/*
 * Handles the volume cards, gamepad input and its on-screen names, leaderboard-place alerts, and
 * the local player pages: removal, renaming and new or offline players. PollPad runs with each pad
 * reading and fills padMove and padTurn. It turns newly pressed fight buttons into their bound
 * keys through RunKey. Place results either show at once on the end screen or wait in placedToasts
 * for StartPlacedToast. The player pages share page, buttons, keyboardFocus, settings and store.
 * Each page change clears buttons and focus so the next draw rebuilds them.
 */
using System.Text.Json;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;
using DralaLin.Services.Online;
using Microsoft.Data.Sqlite;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Color = Microsoft.Xna.Framework.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace DralaLin;

public sealed partial class ArenaGame : Game
{
    /// <summary>
    /// The switch passes the opposite of enabled to toggle. Both level buttons, like the switch, go
    /// through ThenSave. The level readout is gold while the sound is on and muted while it is off.
    /// </summary>
    private void VolumeCard(Rectangle card, string label, bool enabled, Action<bool> toggle,
        Func<double> level, Action<double> setLevel)
    {
        CardOutline(card);
        Switch(label, enabled, CardControl(card), ThenSave(() => toggle(!enabled)));
        int row = card.Y + 48;
        Text("LEVEL", card.X + 16, row + 9, CapSize, NoteInk);
        Text($"{level():P0}", card.X + 74, row + 7, 16, enabled ? Canvas.Gold : Canvas.Muted);
        // The buttons step by 0.1, held to 0..1 and rounded as the sound types are, and disable at
        // 0 and 1. P0 above shows 0.5 as "50%".
        Button("-", new Rectangle(card.Right - 118, row, 50, 32),
            ThenSave(() => setLevel(Math.Clamp(Math.Round(level() - 0.1, 2), 0, 1))), false, false, level() > 0);
        // Both lambdas call level() again when clicked, so each step starts from the value at that
        // moment rather than the value at draw time.
        Button("+", new Rectangle(card.Right - 62, row, 50, 32),
            ThenSave(() => setLevel(Math.Clamp(Math.Round(level() + 0.1, 2), 0, 1))), false, false, level() < 1);
    }


    /// <summary>
    /// Controller use is layered: the renderer's "controller_support" switch, then the player's
    /// Controller setting, then whether the pad was the last thing used.
    /// </summary>
    private bool ControllerSupport => renderer.Anim.On("controller_support");

    private bool ControllerOn => ControllerSupport && settings.Controller;

    private bool PadHints => ControllerOn && padLastUsed;

    /// <summary>
    /// When padConnectedForChecks holds a value, it replaces the real connection state; null falls
    /// back to padConnected.
    /// </summary>
    private bool PadConnected => padConnectedForChecks ?? padConnected;


    /// <summary>
    /// Called with the current pad state. keyOrPointer reports keyboard or pointer use, and seconds
    /// is the frame time used to scale zoom.
    /// </summary>
    private void PollPad(GamePadState pad, bool keyOrPointer, double seconds)
    {
        bool connected = pad.IsConnected;
        // Worked out before padConnected is updated, since it needs the old value to see a
        // disconnect.
        bool vanished = padConnected && !connected;
        if (connected != padConnected)
        {
            padConnected = connected;
            // The capabilities name is read only when the connection changes, and it decides every
            // button label below.
            padIsPlayStation = connected && IsPlayStation(GamePad.GetCapabilities(PlayerIndex.One).DisplayName);
            // The achievement page is rebuilt on a connection change, unless padConnectedForChecks
            // is set.
            if (achievementSearching && padConnectedForChecks == null) FreshPage();
        }
        // Key or pointer use clears padLastUsed before the pad check. A frame with both therefore
        // ends marked as pad. A stick at (0.3, 0.3) has length about 0.42, which passes the 0.4
        // threshold.
        if (keyOrPointer) padLastUsed = false;
        if (connected && (NewPress(pad, previousFightPad) || pad.ThumbSticks.Left.Length() >= 0.4f))
            padLastUsed = true;
        // Pad steering applies only during a run on the setup page, outside HUD editing and
        // transitions.
        bool controlling = ControllerOn && connected && state == "playing" && page == "setup"
            && !hudEditing && !Transitioning;
        // If the pad drops out while it was driving a run, the bound pause key is run as if
        // pressed.
        if (vanished && padLastUsed && ControllerOn && state == "playing" && page == "setup"
            && !hudEditing && !Transitioning && bindings.TryGetValue("pause", out Keys pauseKey)) RunKey(pauseKey);
        // Clearing the values and resetting the steering stops a stale stick value from moving the
        // player after control ends.
        if (!controlling) { padMove = (0, 0); padTurn = 0; padSteering.Reset(); }
        else
        {
            padMove = padSteering.Move(pad);
            padTurn = PadSteering.Turn(pad);
            // Right trigger minus left. Only a difference of at least 0.5 zooms, by its sign times
            // 3 per second. A full right trigger at 60 frames per second gives 0.05 per frame.
            float zoomPull = pad.Triggers.Right - pad.Triggers.Left;
            if (Math.Abs(zoomPull) >= 0.5f) settings.ZoomCamera(Math.Sign(zoomPull) * 3 * seconds);
            // Only buttons down now and up last frame count, so holding a button fires its action
            // once. Buttons with no bound key are skipped.
            foreach ((string action, Buttons pressed) in PadSteering.FightButtons)
                if (pad.IsButtonDown(pressed) && previousFightPad.IsButtonUp(pressed)
                    && bindings.TryGetValue(action, out Keys input))
                {
                    RunKey(input);
                    // Stops once an action leaves the playing state, such as pausing, so later
                    // buttons in the same frame don't act on another screen.
                    if (state != "playing") break;
                }
        }
        // Stored even when not controlling, so a button held while control returns is not taken as
        // a new press.
        previousFightPad = pad;
    }

    /// <summary>
    /// True if any button in AllPadButtons went down since the previous state.
    /// </summary>
    private static bool NewPress(GamePadState now, GamePadState before)
    {
        foreach (Buttons button in AllPadButtons)
            if (now.IsButtonDown(button) && before.IsButtonUp(button)) return true;
        return false;
    }


    /// <summary>
    /// A case-insensitive match on the pad's display name. A null or unmatched name gives the
    /// Xbox-style labels.
    /// </summary>
    private static bool IsPlayStation(string? name) => name != null
        && (name.Contains("PS3", StringComparison.OrdinalIgnoreCase)
            || name.Contains("PS4", StringComparison.OrdinalIgnoreCase)
            || name.Contains("PS5", StringComparison.OrdinalIgnoreCase)
            || name.Contains("DualShock", StringComparison.OrdinalIgnoreCase)
            || name.Contains("DualSense", StringComparison.OrdinalIgnoreCase)
            || name.Contains("PlayStation", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Face, shoulder and menu buttons get PlayStation or Xbox names, and stick clicks read L3/R3
    /// on both. Any other button falls back to its upper-cased enum name.
    /// </summary>
    private string PadName(Buttons button) => button switch
    {
        Buttons.A => padIsPlayStation ? "CROSS" : "A",
        Buttons.B => padIsPlayStation ? "CIRCLE" : "B",
        Buttons.X => padIsPlayStation ? "SQUARE" : "X",
        Buttons.Y => padIsPlayStation ? "TRIANGLE" : "Y",
        Buttons.LeftShoulder => padIsPlayStation ? "L1" : "LB",
        Buttons.RightShoulder => padIsPlayStation ? "R1" : "RB",
        Buttons.Start => padIsPlayStation ? "OPTIONS" : "START",
        Buttons.Back => padIsPlayStation ? "SHARE" : "BACK",
        Buttons.LeftStick => "L3",
        Buttons.RightStick => "R3",
        _ => button.ToString().ToUpperInvariant()
    };

    /// <summary>
    /// The four directions share one label. For other actions, FirstOrDefault yields a default pair
    /// whose button is 0 when the action has no fight button, and that gives an empty label.
    /// </summary>
    private string PadLabel(string action) => action switch
    {
        "up" or "down" or "left" or "right" => "STICK / D-PAD",
        "rotate_left" => PadName(Buttons.LeftShoulder),
        "rotate_right" => PadName(Buttons.RightShoulder),
        _ => PadSteering.FightButtons.FirstOrDefault(pair => pair.Item1 == action).Item2 is var pressed && pressed != 0
            ? PadName(pressed) : ""
    };

    // What the pad controls do, for the hint line under the key controls.
    private string PadFightHints =>
        $"Stick move   {PadName(Buttons.LeftShoulder)}/{PadName(Buttons.RightShoulder)} rotate   "
        + $"{PadTrigger(true)}/{PadTrigger(false)} zoom   "
        + $"{PadName(Buttons.Y)} camera   L3 hitbox   R3 HP bar   {PadName(Buttons.Start)} pause";

    /// <summary>
    /// Hint shown on the pause screen for pad users.
    /// </summary>
    private string PadPauseHint => $"{PadName(Buttons.B)} / {PadName(Buttons.Start)} resume  |  "
        + $"D-pad selects, {PadName(Buttons.A)} confirms";

    /// <summary>
    /// Trigger names for the zoom hint, by pad family.
    /// </summary>
    private string PadTrigger(bool left) => padIsPlayStation ? (left ? "L2" : "R2") : (left ? "LT" : "RT");

    /// <summary>
    /// While pad hints are on, rewrites keyboard labels ending in ESC or ENTER with pad names.
    /// "BACK / ESC" drops its last three characters, "ESC", and becomes "BACK / B". "(ESC)" drops
    /// "ESC)" and gets the button plus ")".
    /// </summary>
    private string PadWords(string label)
    {
        if (!PadHints) return label;
        // One cache per pad family, so switching pads never returns the other family's names.
        Dictionary<string, string> words = padIsPlayStation ? playStationWords : xboxWords;
        if (words.TryGetValue(label, out string? already)) return already;
        string converted;
        // Pause maps to Start rather than to B like the other ESC labels.
        if (label == "PAUSE / ESC") converted = "PAUSE / " + PadName(Buttons.Start);
        else if (label.EndsWith("/ ESC", StringComparison.Ordinal)) converted = label[..^3] + PadName(Buttons.B);
        else if (label.EndsWith("(ESC)", StringComparison.Ordinal)) converted = label[..^4] + PadName(Buttons.B) + ")";
        else if (label.EndsWith("/ ENTER", StringComparison.Ordinal)) converted = label[..^5] + PadName(Buttons.A);
        else return label;
        // The cache holds at most 64 labels; past that, results are worked out on each call.
        // Labels matching no pattern are returned unchanged and never cached.
        if (words.Count < 64) words[label] = converted;
        return converted;
    }


    // The board place of the run just shown, once one has arrived for it.
    private BoardPlace? RunPlaced =>
        runPlaced is { } placed && placed.RunId == runId && runId != "" ? placed : null;

    // Places that arrive while the end screen cannot show them wait their turn. Runs already told
    // are remembered outside the queue, so a place never repeats.
    private void PlacedArrived(IReadOnlyList<BoardPlace> places)
    {
        // placedTold.Add returns false for a run already handled, so a duplicate is dropped before
        // it can be queued.
        foreach (BoardPlace place in places)
        {
            if (!placedTold.Add(place.RunId)) continue;
            // Shown at once only on the end screen for the run just played. An empty runId never
            // matches.
            if (state == "result" && page == "setup" && place.RunId == runId && runId != "")
            {
                runPlaced = place;
                // Records the arrival time on the UI clock.
                runPlacedAt = uiTime;
                audio?.PlayUi(settings, "ui-achievement");
            }
            else placedToasts.Enqueue(place);
        }
    }


    /// <summary>
    /// N0 groups digits in the current culture, so 1234 gives "#1,234" in English.
    /// </summary>
    private static string PlaceText(int place) => "#" + place.ToString("N0");
    private static string BoardOf(BoardPlace place) => BoardName(RunModes.Parse(place.Mode));

    /// <summary>
    /// A shown first place reads "FIRST ON THE BOARD" and a shown third "#3 ON THE BOARD". An
    /// unshown place reads "WOULD PLACE #3".
    /// </summary>
    private static string PlacedBadge(BoardPlace place) =>
        place.Shown ? place.Place == 1 ? "FIRST ON THE BOARD" : PlaceText(place.Place) + " ON THE BOARD"
        : "WOULD PLACE " + PlaceText(place.Place);

    /// <summary>
    /// With Previous 7 and Place 4, the prior place is larger, so it reads "moves you up to #4 of …
    /// from #7". An equal prior keeps the place, and a smaller prior, a worse place now, reads
    /// "Your new best is". An unranked place adds the note about lying past the listed places.
    /// </summary>
    private static string PlacedLine(BoardPlace place)
    {
        string was = $"{PlaceText(place.Place)} of {place.Players:N0} on the {BoardOf(place)} board";
        return place.Shown
            ? (place.Previous is { } prior
                ? (prior > place.Place ? $"Your new best moves you up to {was}, from {PlaceText(prior)}"
                    : prior == place.Place ? $"Your new best keeps you {was}" : $"Your new best is {was}")
                : $"Your first run on the {BoardOf(place)} board places {PlaceText(place.Place)} of {place.Players:N0}")
            + (place.Ranked ? "." : ", past the places the board lists.")
            : "Your new best would place " + was + ". Appear on it from the Account page.";
    }

    /// <summary>
    /// Returns whether a toast began. Queued places wait while a run is being played.
    /// </summary>
    private bool StartPlacedToast()
    {
        if (placedToasts.Count == 0 || state == "playing") return false;
        toastPlace = placedToasts.Dequeue();
        activeToast = "placed";
        toastAge = 0;
        audio?.PlayUi(settings, "ui-achievement");
        return true;
    }

    // The alert itself: the medal for a shown place where there is one, else the boss's picture,
    // then the board, the place and a line on how it came.
    private void DrawPlacedToast(Rectangle r)
    {
        // Nothing is drawn without a current place.
        if (toastPlace is not { } place) return;
        Vector2 art = new(r.X + HandArrows, r.Center.Y);
        // Medals apply only to shown places. If the medal image is missing, the boss art is used,
        // and if neither image exists, no art is drawn.
        string? medal = place.Shown ? MedalOf(place.Place) : null;
        if (medal != null && canvas.Has("medal/ribbon/" + medal))
            canvas.Image("medal/ribbon/" + medal, art, 0.84f);
        else if (canvas.Has("achievement/clear_" + place.Boss))
            canvas.Image("achievement/clear_" + place.Boss, art, 0.84f);
        // A boss missing from the catalog shows its raw id.
        string bossName = catalog.Encounters.TryGetValue(place.Boss, out Encounter? foe) ? foe.Name : place.Boss;
        int textX = r.X + 80;
        Text(place.Shown
            ? "NEW BEST  /  " + BoardOf(place).ToUpperInvariant() + " BOARD" : "NEW BEST  /  HIDDEN FROM THE BOARD",
            textX, r.Y + 12, CapSize, AchievementInk);
        // The line is fitted to 308 pixels at size 18, the width beside the art.
        Text(canvas.Fit($"{(place.Shown ? "" : "Would place ")}{PlaceText(place.Place)} of "
            + $"{place.Players:N0}  /  {bossName}", 308f, 18),
            textX, r.Y + 32, 18, Canvas.TextColor);
        string detail = place.Shown
            ? place.Previous is { } prior
                ? prior > place.Place ? $"Up from {PlaceText(prior)}." : "Your best run on this board yet."
                : "Your first place on this board."
            : "Appear on the board from the Account page.";
        Text(canvas.Fit(detail, 308f, CapSize), textX, r.Y + 54, CapSize, Canvas.Muted, false);
    }


    /// <summary>
    /// A square button with a drawn bin icon that turns red when pressed or focused, and calls
    /// remove when clicked.
    /// </summary>
    private void BinButton(Rectangle rect, Action remove)
    {
        (bool pressed, bool focused) = ControlState(rect, true);
        canvas.Rect(rect, ControlFill(false, pressed || focused));
        canvas.Border(rect, pressed ? Canvas.Red : Canvas.LineColor);
        if (focused) FocusFrame(rect, Canvas.Red);
        PressFlash(rect);
        Color ink = pressed || focused ? Canvas.Red : Canvas.Muted;
        Vector2 c = new(rect.Center.X, rect.Center.Y + 1);
        // The lines draw a lid, a handle, a body narrowing slightly to its base and two inner
        // strokes, around a centre shifted down one pixel.
        canvas.Line(c + new Vector2(-9, -7), c + new Vector2(9, -7), ink);
        canvas.Line(c + new Vector2(-3, -7), c + new Vector2(-3, -10), ink);
        canvas.Line(c + new Vector2(-3, -10), c + new Vector2(3, -10), ink);
        canvas.Line(c + new Vector2(3, -10), c + new Vector2(3, -7), ink);
        canvas.Line(c + new Vector2(-7, -4), c + new Vector2(-6, 10), ink);
        canvas.Line(c + new Vector2(7, -4), c + new Vector2(6, 10), ink);
        canvas.Line(c + new Vector2(-6, 10), c + new Vector2(6, 10), ink);
        canvas.Line(c + new Vector2(-2, -1), c + new Vector2(-2, 7), ink, 1);
        canvas.Line(c + new Vector2(2, -1), c + new Vector2(2, 7), ink, 1);
        Clickable(rect, remove, sound: "ui-click");
    }


    // Removing deletes a player's local files at once, so a click is followed by a second page that
    // names what really goes (and says the account is not deleted).
    private void AskRemovePlayer(string name)
    {
        FinishName();
        // Matched by NameKey rather than exact text. An unknown name leaves the page unchanged.
        LocalPlayer? player = localPlayers.FirstOrDefault(p => Settings.NameKey(p.Name) == Settings.NameKey(name));
        if (player == null) return;
        removingPlayer = player.Name;
        removeSure = false;
        // The pending upload count only shows in the backed-up text. With one waiting, it reads
        // "Its 1 run still waiting to upload is lost."
        int waiting = store.PendingUploads(player.Name);
        removeWhat = player.Progress.Kind switch
        {
            PlayerKind.BackedUp => $"{player.Name}'s copy on this computer goes: its run history, "
                + "achievements and settings here. Its account is not deleted: the Aura, items and "
                + $"runs it keeps online stay there, and a new player can sign in to it."
                + (waiting <= 0 ? "" : $" Its {waiting:N0} run{(waiting == 1 ? "" : "s")} still "
                    + $"waiting to upload {(waiting == 1 ? "is" : "are")} lost."),
            PlayerKind.SignedOut => player.Name + "'s copy on this computer goes: its run history, achievements "
                + "and settings here. Its account is not deleted and keeps what it has online, but "
                + "what this player earned and bought since signing out is lost.",
            _ => $"{player.Name}'s {player.Progress.Balance:N0} Aura, its items, its achievements and its "
                + "run history on this computer go with it. Nothing of it is kept anywhere else.",
        };
        page = "remove";
        FreshPage();
    }

    // Leaving the remove page without removing, kept in one place.
    private void CancelRemove() { removingPlayer = ""; removeSure = false; page = "setup"; FreshPage(); }
    /// <summary>
    /// Every page change calls this, so buttons from the previous page can't be focused or clicked.
    /// </summary>
    private void FreshPage() { buttons.Clear(); keyboardFocus = -1; }
    /// <summary>
    /// Keeps the player signed in and clears buttons so the account page rebuilds.
    /// </summary>
    private void StaySignedIn() { buttons.Clear(); accountLeaving = ""; }

    /// <summary>
    /// Moves to the second confirmation; nothing is removed yet.
    /// </summary>
    private void AskRemoveAgain()
    {
        removeSure = true;
        FreshPage();
    }


    private void DrawRemovePage()
    {
        // With no player set for removal, the page sends itself back to setup.
        if (removingPlayer == "") { page = "setup"; return; }
        string name = removingPlayer.ToUpperInvariant();
        if (!removeSure)
        {
            // The first question names what goes; the second confirmation repeats its consequence
            // on its own page.
            FrontModal(canvas.Fit("REMOVE " + name + "?", 660, 24), "Removes this player from this computer. Nothing on the server changes.");
            Text("WHAT GOES", 304, 226, CapSize, Canvas.Gold);
            canvas.Wrap(removeWhat, new Vector2(304, 254), 670, 16, NoteInk, false, 3);
            // This button only moves to the second step.
            Button(canvas.Fit("REMOVE " + name, 290, 14), new Rectangle(304, 655, 320, 48),
                () => AskRemoveAgain(), false, true, accent: Canvas.Red);
            return;
        }
        FrontModal("ARE YOU REALLY SURE?", "This can't be undone.");
        Text(canvas.Fit(name + " GOES FOR GOOD", 670, 14), 304, 226, 14, Canvas.Red);
        canvas.Wrap(removingPlayer + " and everything it has on this computer are removed, and nothing here "
            + "can bring them back.", new Vector2(304, 258), 670, 16, Canvas.TextColor, false, 3);
        Button("YES, REMOVE FOR GOOD", new Rectangle(304, 655, 260, 48),
            () => RemovePlayer(), false, true, accent: Canvas.Red);
        // Only the YES button reaches RemovePlayer; NO clears the removal state.
        Button("NO, KEEP IT", new Rectangle(578, 655, 196, 48), () => CancelRemove());
    }
    #pragma warning disable CA1031


    /// <summary>
    /// The removal state is cleared first, so the page closes even if removal fails. IO, access and
    /// SQLite errors become a notice, and other errors propagate.
    /// </summary>
    private void RemovePlayer()
    {
        string name = removingPlayer;
        string key = Settings.NameKey(name);
        removingPlayer = "";
        removeSure = false;
        page = "setup";
        keyboardFocus = -1;
        buttons.Clear();
        // A blank name means nothing was pending, so nothing is removed.
        if (name == "") return;
        try
        {
            bool wasActive = Settings.NameKey(settings.Player) == key;
            if (wasActive)
            {
                // Hand over first, so the queued uploads and the credentials file below are both this
                // player's own, and nothing is written against a name about to stop existing.
                LocalPlayer? next = localPlayers.FirstOrDefault(p => Settings.NameKey(p.Name) != key);
                // If no other player exists, the removed name stays active. Its preferences are
                // then kept and its account is reloaded under that name.
                if (next != null) SelectPlayer(next.Name);
            }
            store.RemovePlayer(name);
            // Saving null credentials under the key replaces what was stored for that player.
            CredentialStore.Save(store.DirectoryPath, key, null);
            settings.LocalPlayers.RemoveAll(n => Settings.NameKey(n) == key);
            if (Settings.NameKey(settings.Player) != key) settings.PlayerPreferences.Remove(key);
            SaveSettings();
            if (Settings.NameKey(settings.Player) == key) account?.Reload(settings.Player);
            ReloadProgress();
            RefreshPlayers();
            // The selection follows whoever is active after the handover.
            selectedPlayer = settings.Player;
            // Both views reload from the changed player list.
            achievementsStale = true;
            onlineStale = true;
            notice = name + " was removed from this computer.";
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or SqliteException)
        {
            notice = "Could not remove the player: " + exc.Message;
        }
    }
    #pragma warning restore CA1031


    /// <summary>
    /// The draft starts as the current name with the caret at its end.
    /// </summary>
    private void StartRename()
    {
        renamingPlayer = settings.Player;
        nameError = "";
        nameDraft = settings.Player;
        nameCaret = nameDraft.Length;
        page = "name";
        editingName = true;
        accountField = "";
        keyboardFocus = -1;
        buttons.Clear();
    }

    // Backing out of renaming returns to the account page it was opened from.
    private void LeaveRename()
    {
        editingName = false;
        renamingPlayer = "";
        nameError = "";
        page = "account";
        keyboardFocus = -1;
        buttons.Clear();
    }

    // Changing the name renames the player everywhere it is held: the local files and their queued
    // uploads, this computer's credentials, the saved list and settings. A name another player
    // already holds is refused.
    private void RenamePlayer()
    {
        string oldName = renamingPlayer;
        string newName = Settings.CleanName(nameDraft);
        // The raw draft is checked for emptiness. A cleaned name equal to the old one leaves
        // without changes.
        if (nameDraft.Trim().Length == 0) { nameError = "Type a name."; return; }
        if (newName == oldName) { LeaveRename(); return; }
        try
        {
            // False means the store refused the name and nothing was moved.
            if (!MoveLocalPlayer(oldName, newName)) { nameError = newName + " is already a player on this computer."; return; }
            LeaveRename();
            account?.Note($"Renamed: this player is {newName} now.");
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or SqliteException)
        {
            nameError = "Could not change the name: " + exc.Message;
        }
    }

    // Puts a local player's progress, preferences and credentials behind another name. Returns false
    // if the store refuses the new name, nothing having been touched.
    private bool MoveLocalPlayer(string from, string to)
    {
        // The store goes first, so a refusal leaves settings, credentials and caches untouched.
        if (!store.RenamePlayer(from, to)) return false;
        string oldKey = Settings.NameKey(from), newKey = Settings.NameKey(to);
        // A pending player is not in the saved list yet, so it is renamed there without being
        // added.
        bool pending = pendingPlayer != "" && Settings.NameKey(pendingPlayer) == oldKey;
        int saved = settings.LocalPlayers.FindIndex(n => Settings.NameKey(n) == oldKey);
        // Replacing in place keeps the list order; otherwise the new name is appended.
        if (saved >= 0) settings.LocalPlayers[saved] = to;
        else if (!pending) settings.LocalPlayers.Add(to);
        // When both names give the same key, preferences and credentials already sit under it and
        // are left alone.
        if (newKey != oldKey)
        {
            if (settings.PlayerPreferences.Remove(oldKey, out JsonElement prefs)) settings.PlayerPreferences[newKey] = prefs;
            // Credentials are copied to the new key before the old key is cleared.
            string? creds = CredentialStore.Load(store.DirectoryPath, oldKey);
            if (creds != null) CredentialStore.Save(store.DirectoryPath, newKey, creds);
            CredentialStore.Save(store.DirectoryPath, oldKey, null);
        }
        if (pending) pendingPlayer = to;
        if (Settings.NameKey(settings.Player) == oldKey) settings.Player = to;
        if (Settings.NameKey(selectedPlayer) == oldKey) selectedPlayer = to;
        SaveSettings();
        if (account != null && Settings.NameKey(account.Player) == oldKey) account.Reload(to);
        ReloadProgress();
        RefreshPlayers();
        achievementsStale = true;
        return true;
    }

    // A made-up name that no player here holds.
    private string TempPlayerName()
    {
        string name;
        // Draws six-digit numbers, since the upper bound is exclusive, such as "Challenger
        // 482913". It retries while the store or the local list holds that exact name.
        do name = $"Challenger {Random.Shared.Next(100000, 1000000)}";
        while (store.Known(name) || localPlayers.Any(p => p.Name == name));
        return name;
    }

    // New player: straight to the backup page, under a temporary name until they are named.
    private void StartNewPlayer()
    {
        // Assumes account is set; the temporary name is selected on it before the backup page
        // opens.
        FinishName();
        editingName = false;
        renamingPlayer = "";
        nameError = "";
        pendingPlayer = TempPlayerName();
        offlineArmed = false;
        account!.SelectPlayer(pendingPlayer);
        page = "backup";
        accountField = "";
        FreshPage();
    }

    // Offline: ask for the name on the name page.
    private void AskOfflineName()
    {
        // The draft starts empty. renamingPlayer is cleared, so this page names a new player
        // rather than renaming one.
        nameDraft = "";
        nameCaret = 0;
        nameError = "";
        renamingPlayer = "";
        editingName = true;
        page = "name";
        accountField = "";
        FreshPage();
    }

    // Finishing the offline page names the player, commits them and plays offline.
    private void NameOfflinePlayer()
    {
        string name = Settings.CleanName(nameDraft);
        // Refused on a blank draft, or on a name the store or any local player's key already
        // holds.
        if (nameDraft.Trim().Length == 0) { nameError = "Type a name."; return; }
        if (store.Known(name) || localPlayers.Any(p => Settings.NameKey(p.Name) == Settings.NameKey(name)))
        { nameError = name + " is already a player on this computer."; return; }
        editingName = false;
        nameError = "";
        pendingPlayer = name;
        // Selecting comes before committing, and offline mode is chosen after, so the account acts
        // on the new name.
        account!.SelectPlayer(name);
        CommitPendingPlayer();
        account.ChooseOffline();
        ReloadProgress();
        RefreshPlayers();
        page = "setup";
        accountField = "";
    }


    /// <summary>
    /// Needs both Kinds and askAfterTutorial.
    /// </summary>
    private bool AskAfterTutorial => Kinds && askAfterTutorial;
    // Whether a new player's backup question is asked before the run: not in a capture, not when
    // the tutorial is showing, and not in practice.
    private bool AsksBackupBefore(bool tutorial) => AskAfterTutorial && capture == null
        && account?.Kind == PlayerKind.New && !Tutors(tutorial) && settings.Mode != "practice";
    // Into the backup question now.
    private void AskBackupNow()
    {
        // The backup question here is for the current player, so any pending temporary name is
        // dropped.
        FinishName();
        editingName = false;
        nameError = "";
        pendingPlayer = "";
        offlineArmed = false;
        page = "backup";
        accountField = "";
        FreshPage();
    }

    private void MakeNewPlayer(string name)
    {
        // The check reads nameDraft, not the name argument. A blank draft stops the creation in
        // the store.
        if (nameDraft.Trim().Length == 0) { nameError = "Type a name."; return; }
        store.MakePlayer(name);
        FinishName();
        nameError = "";
        page = "setup";
    }
}
