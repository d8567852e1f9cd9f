using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;
using DralaLin.Services.Online;

namespace DralaLin;

public sealed partial class ArenaGame : Game {
    /// <summary>
    /// r is the distance from the centre to each point, so the diamond spans 2r on each axis.
    /// </summary>
    private void Diamond(Vector2 c, float r, Color ink) {
        canvas.FillPolygon([
            c + new Vector2(0, -r),
            c + new Vector2(r, 0),
            c + new Vector2(0, r),
            c + new Vector2(-r, 0),
        ], ink);
    }

    // A four-pointed sparkle: two crossed strokes.
    private void Twinkle(Vector2 p, float size, Color ink) {
        // The stroke never gets thinner than 1 px, however small the size.
        float width = System.Math.Max(1f, size * 0.3f);
        ReadOnlySpan<Vector2> arms = [new Vector2(size, 0), new Vector2(0, size)];
        foreach (Vector2 arm in arms) canvas.Line(p - arm, p + arm, ink, width);
    }

    private void Heart(Vector2 p, float s, Color ink) {
        // Two overlapping circles form the lobes; the triangle below them closes the point at
        // 1.3s.
        canvas.Ellipse(p + new Vector2(-s * 0.5f, 0), s * 0.6f, s * 0.6f, ink);
        canvas.Ellipse(p + new Vector2(s * 0.5f, 0), s * 0.6f, s * 0.6f, ink);
        canvas.FillPolygon([
            p + new Vector2(-s * 1.05f, 0.2f),
            p + new Vector2(s * 1.05f, 0.2f),
            p + new Vector2(0, s * 1.3f),
        ], ink);
    }

    // The gallery's honour marks: laurel sprigs on both sides, full size or compact.
    private void Laurels(Rectangle r, Color leaf, Color stem, bool compact) {
        int sprigs = compact ? 3 : 5;
        float span = compact ? r.Height * 0.7f : r.Height * 0.85f;
        foreach (int side in new[] { -1, 1 }) {
            Vector2 root = new(side < 0 ? r.X + (compact ? 5 : 9) : r.Right - (compact ? 5 : 9), r.Bottom - (compact ? 3 : 6));
            for (int i = 0; i < sprigs; i++) {
                // t takes the midpoints of equal steps; with 5 sprigs that is 0.1, 0.3, 0.5, 0.7,
                // 0.9.
                float t = (i + 0.5f) / sprigs;
                // Multiplying by -side makes both sprigs lean inward toward the card's centre as
                // they rise.
                Vector2 tip = root + new Vector2(side * -t * span * 0.35f, -t * span);
                Vector2 tipNext = root + new Vector2(side * -(t + 1f / sprigs) * span * 0.35f, -(t + 1f / sprigs) * span);
                // The stem joins each leaf to the next, so the last has no segment beyond it.
                if (i < sprigs - 1) canvas.Line(tip, tipNext, stem, 1f);
                // Leaves shade from halfway between stem and leaf colours at the base to nearly
                // the full leaf colour at the tip.
                Color ink = Color.Lerp(stem, leaf, 0.5f + 0.5f * t);
                float w = compact ? 1.6f : 2.6f, h = compact ? 1f : 1.5f;
                canvas.Ellipse(tip + new Vector2(side * -w, 0), w, h, ink);
                canvas.Ellipse(tip + new Vector2(side * w * 0.6f, -h), w * 0.9f, h, ink);
            }
        }
    }

    // Paints a name card: the name reads first, the title sits beneath it.
    private void DrawNameCard(Rectangle r, string name, string plate, string title, double clock) {
        Color ink = PlateLook(plate).Statement;
        DrawPlate(r, plate, clock);
        // The name and the title below it are fitted to the same width.
        string says = canvas.Fit(name == "" ? "Aurist" : name, r.Width - HandArrows, 14);
        // With no title the name centres vertically; with one, it moves up to leave the bottom row
        // for the title.
        int nameAt = title == "" ? r.Center.Y : r.Y + 12;
        if (PlatesV2 && plate != "") {
            Vector2 mark = canvas.Measure(says, 14, true);
            canvas.SoftEllipse(new Vector2(r.Center.X, nameAt), mark.X * 0.62f + 8f, 9f, Canvas.WithOpacity(Color.Black, 0.28f));
        }
        Text(says, r.Center.X, nameAt, 14, ink, true, true);
        if (title != "" && ShopCatalog.Find(title) is var it && it is not null) {
            string medal = canvas.Fit(it.Name.ToUpperInvariant(), r.Width - HandArrows, 12);
            if (PlatesV2) {
                // The diamonds sit 6 px beyond each end of the title, and each one's stroke runs
                // outward from 5 to 12 px.
                float half = canvas.Measure(medal, 12, true).X / 2f + 6;
                foreach (int side in new[] { -1, 1 }) {
                    Vector2 c = new(r.Center.X + side * half, r.Bottom - 12);
                    Diamond(c, 3, AchievementInk);
                    canvas.Line(c + new Vector2(side * 5, 0), c + new Vector2(side * 12, 0), Canvas.WithOpacity(AchievementInk, 0.6f));
                }
            }
            Text(medal, r.Center.X, r.Bottom - 12, 12, AchievementInk, true, true);
        }
    }

    // A name on its nameplate, or in plain text without one; returns the width it takes.
    private int DrawNameTag(string name, int x, int y, int size, string plate, int maxWidth) {
        // Room beside the name is reserved only when there is a plate, and more of it with
        // PlatesV2.
        int side = PlatesV2 && plate != "" ? 24 : 16;
        string says = canvas.Fit(name == "" ? "Aurist" : name, maxWidth - (plate == "" ? 0 : side), size);
        Vector2 said = canvas.Measure(says, size, true);
        if (plate == "") {
            Text(says, x, y, size, Canvas.TextColor, true, false);
            return (int)said.X;
        }
        Color ink = PlateLook(plate).Statement;
        // The box starts 2 px left of x and adds the side room to the text. Example: text 100 wide
        // on a PlatesV2 plate gives a 124 px box and a returned width of 128.
        var box = new Rectangle(x - 2, y - 3, (int)said.X + side, (int)said.Y + 6);
        DrawPlate(box, plate, uiTime, true);
        // Offsetting by half the side room, less the box's 2 px lead, centres the text in the
        // plate.
        Text(says, x + side / 2 - 2, y, size, ink, true, false);
        return box.Width + 4;
    }

    // A flair's blank tile shows its own shape, drawn small: a plate's, a title's.
    private void DrawFlairIcon(ShopItem it, Rectangle face, bool shown = false) {
        var box = new Rectangle(face.X + 4, face.Center.Y - 9, face.Width - 8, 18);
        // A flair neither shown nor owned is drawn at 45% opacity.
        bool shownFadedOut = shown || Owns(it.Id);
        float base_ = canvas.Opacity;
        canvas.Opacity = shownFadedOut ? 1f : 0.45f;
        if (it.Slot == "nameplate") {
            if (PlatesV2) {
                // With PlatesV2 the plate gets a 24 px box in place of the 18 px one.
                box = new Rectangle(face.X + 4, face.Center.Y - 12, face.Width - 8, 24);
                DrawPlate(box, it.Id, uiTime, true);
            } else {
                (Color mat, Color rim, _) = PlateLook(it.Id);
                canvas.Rect(box, mat);
                canvas.Border(box, rim, 2);
                canvas.Rect(new Rectangle(box.X + 6, box.Center.Y - 1, box.Width - 12, 2), Canvas.WithOpacity(rim, 0.6f));
            }
        } else {
            canvas.Rect(box, new Color(30, 24, 48));
            canvas.Border(box, AchievementInk);
            Text("T", box.Center.X, box.Center.Y, 12, AchievementInk, true, true);
        }
        // The caller's opacity is restored so drawing after the icon isn't faded.
        canvas.Opacity = base_;
    }

    private KeyboardState? hudCheckKeys => null;     // the build has no scripted edits to check

    private DateTime? shopDateOverride => null;      // conditional store text uses the real date
    private bool? padConnectedForChecks => null;     // OS-default copy uses the real pad snapshot
    private bool steamLook => false;

    // Only a development project reports input-to-present latency.
    [Conditional("DEV_CODE")] private void LatencyUpdate() { }
    [Conditional("DEV_CODE")] private void LatencyMarker() { }
    [Conditional("DEV_CODE")] private void LatencyPresented() { }

    // A player build records nothing.
    private CaptureClip Clip => throw new InvalidOperationException("A player build records no clips.");
    private bool StillPose => false;
    private (Vec pivot, double yaw) PairCameraTarget() => default;
    private bool AdvanceCapture() => true;
    private void PrepareCapture() { }
    private void WriteCaptureFrame() { }
    private void FinishCaptureEncoder() { }

    // A player build writes no smoke shots.
    private void PrepareSmoke() { }
    private void ShardSmokeShots() { }
    private string? NextSmokeShot() => null;
    private void SaveSmokeShot(string shot, TimeSpan drawn) { }
    private void FinishSmoke() { }
    private bool DrawItemStill(string shot, TimeSpan elapsed) => false;

    private bool DrawCardLayer(string shot, TimeSpan elapsed) => false;

    private bool DrawMarkStill(string shot, TimeSpan elapsed) => false;
    private void StepPackageCheck() { }
    private bool UpdateCreationPreview(double seconds) => false;
    private void CaptureCreationPreview(double seconds) { }

    // Switching tabs resets paging and focus; only the local tab reloads its rows.
    private void BoardTab(string tab) {
        // Picking the tab already shown does nothing, so paging, the expanded run and focus
        // survive a repeat click.
        if (boardTab == tab) return;
        boardTab = tab;
        listPage = 0;
        onlinePage = 0;
        expandedRun = "";
        keyboardFocus = -1;
        // The old tab's buttons are dropped with it, as a page switch does.
        buttons.Clear();
        if (tab == "local") RefreshBoard();
    }

    private void DrawBoardTabs() {
        Button("LOCAL", new Rectangle(124, 108, 132, 30), () => BoardTab("local"), boardTab == "local", false, true, 12);
        Button("ONLINE", new Rectangle(264, 108, 132, 30), () => BoardTab("online"), boardTab == "online");
    }

    /// <summary>
    /// Ceiling division with a floor of one page. Example: 41 runs at 20 per page gives (41 + 19) /
    /// 20 = 3 pages; 0 runs still gives 1.
    /// </summary>
    private int OnlinePages => account is null ? 1
        : System.Math.Max(1, (account.Board.Total + account.BoardPageSize - 1) / account.BoardPageSize);

    private void ChangeOnlinePage(int step) {
        // Because OnlinePages is at least 1, the upper bound is at least 0 and the range is never
        // empty.
        onlinePage = System.Math.Clamp(onlinePage + step, 0, OnlinePages - 1);
        keyboardFocus = -1;
    }

    // The same scoreboard, across all players. Local rows are this machine's; these
    // come from the server, which verified them. A missing or failed read is a stated
    // state — never a table that lies about being complete.
    private void DrawOnlineBoard() {
        if (account is null) {
            Text("The online leaderboard is unavailable in this mode.", 236, 205, 14, NoteInk, false, false);
            return;
        }
        var board = account.Board;
        int size = account.BoardPageSize;
        string mode = RunModes.Key(boardMode);
        // The stale flag goes to one Load call and is then cleared, so a request for a fresh read
        // applies once and not on every frame.
        board.Load(boardBoss, mode, onlinePage * size, size, onlineStale);
        onlineStale = false;
        Text("Verified " + BoardName(boardMode) + " runs from players who chose to appear here. Current rules only.", 236, 205, 14, NoteInk, false, false);

        // The state line spells out what the control beside it will do.
        var link = account.Link;
        if (!account.SignedIn) {
            bool offerable = !Kinds || state != "menu" || frontScreen == "boss";
            bool link_ = offerable && account.MaySignIn;
            // Kind separates a player who is merely signed out from one that has no
            // account to sign into yet.
            string faded = !Kinds ? "Not signed in: your runs stay on this computer."
                : account.Kind switch {
                    PlayerKind.Offline => "An offline player: its runs stay on this computer and don't rank online.",
                    PlayerKind.New => "Not backed up yet: back this player up to rank here.",
                    PlayerKind.BackedUp => "Not signed in: its runs wait to upload until you sign in.",
                    _ => "Signed out: its runs stay on this computer.",
                };
            // The note is narrower when the button shows: 126 + 424 ends at 550, before the button
            // at x 560.
            Text(canvas.Fit(faded, link_ ? 424 : 870, 14), 126, 247, 14, Canvas.Muted, false, false);
            if (link_) Button(Kinds && account.Kind == PlayerKind.New ? "BACK UP" : "SIGN IN",
                new Rectangle(560, 237, 150, 36), OpenAccount);
        } else if (link?.Summary["show_on_leaderboard"]?.GetValue<bool>() != true) {
            Text(canvas.Fit("Signed in as " + link!.DisplayName + ". You are hidden from this board.", 500, 14),
                126, 247, 14, Canvas.Muted, false, false);
            // Writes this account's preference, then marks the board for a fresh read.
            Button("APPEAR ON THIS BOARD", new Rectangle(640, 237, 230, 36),
                () => { account.SetShowOnLeaderboard(true); onlineStale = true; },
                enabled: !account.Busy);
        } else {
            string queued = account.PendingUploads > 0
                ? $"  {account.PendingUploads} run{(account.PendingUploads == 1 ? "" : "s")} waiting to upload." : "";
            Text(canvas.Fit("Signed in as " + link!.DisplayName + ". Your verified runs appear here." + queued, 740, 14),
                126, 247, 14, Canvas.Green, false, false);
        }
        Button(board.Refreshing ? "REFRESHING…" : "REFRESH", new Rectangle(1012, 237, 144, 36),
            () => board.Load(boardBoss, mode, onlinePage * size, size, true),
            enabled: !board.Refreshing);

        // Rows are drawn only when the board is Ready and not empty; Ready with no rows falls
        // through to the "no one yet" message.
        if (board.State == OnlineBoardState.Ready && board.Rows.Count > 0 && BoardRowIcons) {
            DrawOnlineHeadersIcons();
            int y = 308;
            foreach (var row in board.Rows) {
                DrawOnlineRowIcons(row, y, link is not null && row.PlayerId == link.AccountId);
                y += 46;
            }
        } else if (board.State == OnlineBoardState.Ready && board.Rows.Count > 0) {
            Text("RANK", 138, 286, 12, NoteInk, true, false);
            Text("CHALLENGER", 224, 286, 12, NoteInk, true, false);
            Text(boardMode == RunMode.Road ? "ROAD SCORE" : "SCORE", 620, 286, 12, NoteInk, true, false);
            Text("RESULT", 830, 286, 12, NoteInk, true, false);
            Text("HITS", 960, 286, 12, NoteInk, true, false);
            Text("TIME", 1060, 286, 12, NoteInk, true, false);
            int y = 308;
            foreach (var row in board.Rows) {
                bool yours = link is not null && row.PlayerId == link.AccountId;
                var panel = new Rectangle(124, y, 1032, 42);
                canvas.Rect(panel, yours ? new Color(26, 38, 40) : Canvas.Bg);
                canvas.Border(panel, yours ? Canvas.Green : Canvas.LineColor, 1);
                // Ranks are padded to two digits, so 7 reads "07"; only rank 1 is gold.
                Text(canvas.Fit(row.Rank.ToString("00"), 66, 18), 142, y + 10, 18, row.Rank == 1 ? Canvas.Gold : NoteInk, true, false);
                // The name tag reports its own width, so "YOU" and the title start 10 px after it.
                int x = 224 + DrawNameTag(row.Name, 224, y + 10, 18, row.Nameplate, 300) + 10;
                if (yours) {
                    Text("YOU", x, y + 14, 12, Canvas.Green, true, false);
                    x += (int)canvas.Measure("YOU", 12, true).X + 10;
                }
                // The title is fitted to end before the score column at x 620; an id the catalog
                // doesn't know draws no title.
                if (ShopCatalog.Find(row.Title) is { } ot) Text(canvas.Fit(ot.Name.ToUpperInvariant(), 610 - x, 12), x, y + 14, 12, AchievementInk, true, false);

                // Score and (Sandbox) type-name combo on one line when the combo fits
                // beside the up-to-7-digit score — score as big as a Local row's; only
                // a name too long to share the line takes it under.
                string boardCombo = BoardTag(row.Combo, row.Art);
                // The score sits lower when there is no combo line and rises to make room when one
                // is drawn at y + 26.
                AuraText(canvas.Fit(row.Score.ToString("N0"), 180, 20), 620, y + (boardCombo == "" ? 9 : 2), 20);
                if (boardCombo != "") Text(canvas.Fit(boardCombo, 200, 12), 620, y + 26, 12,
                    boardMode == RunMode.Arts ? ArtColor(row.Art) : OmenInk, true, false);
                Text(row.Completed ? "CLEAR" : "DEFEATED", 830, y + 12, 16, row.Completed ? Canvas.Green : Canvas.Red, true, false);
                Text(row.Hits.ToString("N0"), 960, y + 12, 16, NoteInk, false, false);
                Text(row.Seconds.ToString("N1") + "s", 1060, y + 12, 16, NoteInk, false, false);
                y += 46;
            }
        } else {
            DrawOnlineState(board);
        }

        int pages = OnlinePages;
        if (board.State == OnlineBoardState.Ready)
            Text($"{board.Total:N0} challenger{(board.Total == 1 ? "" : "s")}  /  Page {onlinePage + 1} of {pages}", 126, 713, 14, NoteInk, false, false);
        // The arrows depend on there being a page before or after this one; with a single page,
        // neither applies.
        Button("<", new Rectangle(1048, 705, 44, 32), () => ChangeOnlinePage(-1), false, false, onlinePage > 0, 14);
        Button(">", new Rectangle(1112, 705, 44, 32), () => ChangeOnlinePage(1), false, false, onlinePage + 1 < pages, 14);
        canvas.Wrap(FewerWords
            ? "Only standard runs count, and only for players who turned on \"Appear on the public leaderboard\" (Account page). It is off by default."
            : "Only standard runs of this mode the server verified count here, and only for players who turned on \"Appear on the public leaderboard\" (Account page). It is off by default.",
            new Vector2(126, 746), 880, 12, NoteInk, false, 3f);
    }

    private void DrawOnlineState(OnlineBoard board) {
        (string text, string detail, bool offer) = board.State switch {
            OnlineBoardState.Offline => ("YOU'RE OFFLINE", "The online leaderboard needs a connection. The Local tab works offline, and runs you finish while signed in upload when you reconnect.", true),
            OnlineBoardState.Closed => ("THE ONLINE LEADERBOARD IS NOT OPEN YET", "Your local records still work, and runs you finish while signed in are kept until it opens.", true),
            OnlineBoardState.Failed => ("COULD NOT LOAD THE LEADERBOARD", board.Error.Length > 0 ? board.Error : "The server answered with an error.", true),
            OnlineBoardState.Ready => ("NO ONE IS ON THIS BOARD YET", "Finish a standard " + BoardName(boardMode) + " run while signed in, with \"Appear on the public leaderboard\" turned on, to take the first place.", false),
            _ => ("LOADING THE ONLINE LEADERBOARD…", "", false),
        };
        Text(text, 640, 410, 20, board.State is OnlineBoardState.Offline or OnlineBoardState.Closed or OnlineBoardState.Failed ? Canvas.Gold : Canvas.TextColor, true, true);
        if (detail.Length > 0)
            canvas.Wrap(detail, new Vector2(340, 455), 600, 16, NoteInk, false, 3f);
        if (offer) Button("TRY AGAIN", new Rectangle(560, 540, 160, 38),
            () => board.Load(boardBoss, RunModes.Key(boardMode), onlinePage * account!.BoardPageSize, account.BoardPageSize, true));
    }

    // The menu, a ready result, and the HUD editor always draw at full size; a run does
    // so too when the arena fullscreen setting is on.
    private bool FullArena => state == "menu" || state == "result" && ResultReady || hudEditing
        || settings.ArenaFullscreen && state is "playing" or "paused" or "result";

    // `isBorderless` is the platform fact: fullscreen on Windows and Linux, while macOS
    // reports false and switches windows itself.
    private bool DisplayFullscreen => OperatingSystem.IsMacOS() ? DesktopWindow.NativeFullscreen(Window) : Window.IsBorderless;

    /// <summary>
    /// With no saved graphics setting the level is Full.
    /// </summary>
    private DrawingLevel ChosenLevel => settings.Graphics is { } saved
        ? DrawingBudget.Read(saved) : DrawingLevel.Full;

    // Steps the drawing level on to the next one and saves it.
    private void StepGraphicsLevel() {
        settings.Graphics = DrawingBudget.Word(DrawingBudget.After(ChosenLevel));
        SaveSettings();
    }

    // Enters or leaves the display's fullscreen. Entering remembers the windowed size and
    // position so that leaving can restore them.
    private void SetFullscreen(bool enabled) {
        // Returning when already in the asked-for mode stops a second entry from overwriting the
        // remembered windowed size and position with the display's.
        if (enabled == DisplayFullscreen) return;
        try {
            // The windowed bounds are read before the switch; afterwards ClientBounds would report
            // the covered display.
            if (enabled) {
                windowWidth = Window.ClientBounds.Width;
                windowHeight = Window.ClientBounds.Height;
                windowPosition = Window.Position;
            }
            // Unbind any render target before the switch.
            GraphicsDevice.SetRenderTarget(null);

            if (OperatingSystem.IsMacOS()) {
                DesktopWindow.SetMacFullscreen(Window, enabled);
            } else {
                ResizeBorderless(enabled);
            }
            // This runs only after the switch call returns, so a thrown InvalidOperationException
            // leaves the setting and the saved file as they were and only shows its message.
            settings.Fullscreen = enabled;
            accumulator = 0;          // no catch-up burst of fixed updates after the switch
            focusInput.Reset();
            buttons.Clear();
            IsMouseVisible = true;
            cursorRefresh = true;     // platform enter/exit handlers can set a visible cursor late
            DesktopWindow.RestoreCursor(Window);   // immediate platform apply before the next update
            SaveSettings();
        } catch (InvalidOperationException error) {
            notice = error.Message;
        }
    }

    // Windows/Linux cover the current display, or restore the remembered size and
    // position; the macOS native path owns its own ordering.
    private void ResizeBorderless(bool covering) {
        Rectangle display = DesktopWindow.DisplayBounds(Window);
        Window.IsBorderless = covering;
        if (covering) {
            // One extra client row, on Windows only.
            int exclusive = OperatingSystem.IsWindows() ? 1 : 0;
            DesktopWindow.Resize(Window, display.Width, display.Height + exclusive);
            Window.Position = display.Location;
        } else {
            // Width and height are capped at the display so that display.Right - width never falls
            // below display.Left; Math.Clamp throws when its maximum is below its minimum.
            // Example: display 1920x1080 at (0,0), remembered 800x600 at (1500, 10) gives position
            // (1120, 30).
            int width = Math.Min(windowWidth, display.Width);
            int height = Math.Min(windowHeight, display.Height);
            DesktopWindow.Resize(Window, Math.Clamp(windowWidth, 1, display.Width), Math.Clamp(windowHeight, 1, display.Height));

            // Keep the title bar's 30 px reachable, and every edge on this display.
            int minimumY = display.Top + 30;
            Window.Position = new Point(
                Math.Clamp(windowPosition.X, display.Left, display.Right - width),
                Math.Clamp(windowPosition.Y, minimumY, Math.Max(minimumY, display.Bottom - height)));
        }
    }

    // Switches page; the old page's buttons go with it.
    private void ShowPage(string next, bool placeCursor = false) {
        page = next;
        buttons.Clear();
        // The cursor is placed again only when the caller asks.
        if (placeCursor) cursorRefresh = true;
    }

    private void OpenOptions() {
        // Leaving the name page drops an unfinished edit; from anywhere else the name is
        // committed first.
        if (page == "name") editingName = false; else FinishName();
        if (state == "playing") Pause("Paused challenge — not ranked.");
        // The options, keys and quit pages are never recorded as the return page, so leaving
        // options can't land back inside them.
        if (page is not ("options" or "keys" or "quit")) optionsReturn = page;
        optionSection = "root";
        ShowPage("options", true);
    }

    // The key map returns to whichever page opened it.
    private void OpenKeys() {
        FinishName();
        keyReturn = page;
        ShowPage("keys");
    }

    private void Resume() {
        // As after a display switch, the accumulator restarts at zero, so resuming brings no burst
        // of fixed updates for the paused time.
        accumulator = 0;
        UiSound("ui-resume");
        state = "playing";
        ShowPage("setup", true);
    }
}
