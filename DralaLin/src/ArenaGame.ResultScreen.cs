using System.Globalization;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;
using DralaLin.Services.Online;
using Microsoft.Xna.Framework;
using static DralaLin.Presentation.Canvas;

namespace DralaLin;

public sealed partial class ArenaGame
{
    /// <summary>Gives the local player the signed-in account's public name. If another player here
    /// already holds that name, or the save cannot be moved to it, the player keeps its own name.
    /// A staged player, or a fresh sign-in on the Account page, is asked for a name when the
    /// account's name is taken or still the account's default.</summary>
    void FollowAccountName(bool signedInNow = false)
    {
        bool stagedNow = pendingPlayer != "";
        AccountLink? link;
        // Without a linked, signed-in account, nothing waits to follow its name later.
        if (account == null || !account.SignedIn || (link = account.Link) == null) { followAccountName = false; return; }
        if (!stagedNow && state != "menu") { followAccountName = true; return; }   // an active game's name holds until it ends
        followAccountName = false;
        string message = account.Message, player = account.Player, target = Settings.CleanName(link.DisplayName);
        bool wasError = account.MessageIsError, taken = false;
        try
        {
            // When the names differ only by their key's folding, this test fails and the else
            // branch moves the save to the new spelling.
            if (target != player
                && Settings.NameKey(target) != Settings.NameKey(player)    // folds with the key's own rule, so a case change only ever renames
                && (store.Known(target)
                    || localPlayers.Any(p => Settings.NameKey(p.Name) == Settings.NameKey(target))))
                taken = true;   // a different player keeps the name; this one keeps what it had
            else if (target != player && !MoveLocalPlayer(player, target))
                taken = true;   // the save could not be moved to the account's name
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        { notice = "Could not take the account's name: " + e.Message; taken = true; }
        if (stagedNow) CommitPendingPlayer();   // the account's name decides which save becomes active
        account.Note(message, wasError);
        // Checks the raw account name, not the cleaned target, against the default prefix.
        bool defaultName = link.DisplayName.StartsWith("Aurist_", StringComparison.Ordinal);
        // Only a staged player or a fresh sign-in on the Account page is interrupted with the
        // rename field; elsewhere a clash only sets a notice.
        if ((stagedNow || (signedInNow && page == "account")) && (taken || defaultName))
            // The account's name is taken by another player here, or still the account's default: ask for one.
            AskAccountName(taken ? target : "", stagedNow ? "" : OnlineName(player));
        else if (taken && signedInNow)
            notice = "This player's account is named " + target + ", like another player here: rename one of them to match.";
    }

    /// <summary>Opens the Account page's rename field with _draft_ in it, saying why a name is
    /// wanted.</summary>
    void AskAccountName(string takenName, string draft)
    {
        // Leaves any delete or leave prompt, so the rename field is the only one open.
        page = "account"; accountRenaming = true; accountDeleting = false; accountLeaving = "";
        // The caret starts at the end of the draft.
        accountDrafts["name"] = draft; accountField = caretField = "name"; accountCaret = draft.Length;
        // Relies on the account still having a link when no taken name is given.
        account.Note(takenName != "" ? "A player on this computer is already named " + takenName + ". Choose another name for this one: it becomes its account's public name too."
            : "Name this player: the name is its account's public name too, on the boards and its profile. Esc keeps " + account.Link!.DisplayName + ".");
        FreshPage();
    }

    /// <summary>The name cleaned down to the boards' character set and cut to the boards' length;
    /// empty when less than three characters survive.</summary>
    static string OnlineName(string name)
    {
        // One character out per character in, so the length holds: "Zoë K" becomes "Zo__K".
        string online = new(name.Select(c => char.IsAsciiLetterOrDigit(c) ? c : '_').ToArray());
        if (online.Length > TileSize) online = online[..TileSize];
        // The trim applies only to the length test; the returned name keeps its edge underscores.
        // "_a_" trims to one character and gives "".
        return online.Trim('_').Length >= 3 ? online : "";
    }

    bool ResultsLead => renderer.Anim.On("results_lead");
    bool PracticeResult => !runChallenge && !runTutorial;

    /// <summary>Which board the run is ranked on, then where it is saved.</summary>
    string RankedLine()
    {
        // A missing road score shows as 0.
        string basis = sim.Rules.Mode != RunMode.Road
            ? "Ranked on the " + BoardName(sim.Rules.Mode) + " board."
            : "Ranked on the Omen Road board, road score " + RunPresentation.Number(report, "board_score").GetValueOrDefault().ToString("N0") + ".";
        return basis + SavedWhere;
    }

    /// <summary>Where the run being discussed is saved, as a clause.</summary>
    string SavedWhere => !Kinds || progress.Kind != PlayerKind.BackedUp
        ? " Saved on this computer." : " Saved here and sent to your account.";

    /// <summary>The points the result shows: practice points for a practice run, the run's score
    /// rows otherwise.</summary>
    Dictionary<string, long> ResultPoints() => PracticeResult ? RunPresentation.PracticePoints(sim) : RunScore().ToDictionary(kv => kv.Key, kv => (long)kv.Value);

    /// <summary>A number in gold, bold, with a small glowing star just left of it that pulses
    /// gently; held still under _settings.ReducedFlash_.</summary>
    void AuraText(string value, int x, int y, int size = 20, bool center = false)
    {
        Vector2 span = canvas.Measure(value, size);
        float left = center ? x - span.X / 2 : x;
        // The star sits 14 px left of the text; uncentered text is drawn from its top, so the star
        // drops half a size to its middle.
        Vector2 at = new(left - 14, center ? y : y + size * 0.5f);
        // Pulses between 0.64 and 1.0 about every three seconds; under reduced flash it stays at
        // 1.
        float sz = settings.ReducedFlash ? 1 : 0.82f + 0.18f * (float)Math.Sin(uiTime * 2.1);
        canvas.Glow(at, 15, WithOpacity(Gold, 0.2f * sz));
        // a little gilt star just left of the number
        canvas.FillPolygon([at + new Vector2(0, -7), at + new Vector2(2, -2), at + new Vector2(6, 0),
            at + new Vector2(2, 2), at + new Vector2(0, 7), at + new Vector2(-2, 2), at + new Vector2(-6, 0), at + new Vector2(-2, -2)], Color.Lerp(Gold, TextColor, sz * 0.3f));
        Text(value, x, y, size, Color.Lerp(Gold, TextColor, 0.13f * sz), bold: true, center: center);
    }

    void DrawBossMotif(string boss, Vector2 at, Color accent)
    {
        Color soft = WithOpacity(accent, 0.16f);
        // These three bosses share the same inward-pointing pegs on both flanks.
        if (boss is "pirate" or "duel" or "undead")
        {
            for (int side = -1; side <= 1; side += 2)
                for (int row = 0; row < 3; row++)
                {
                    Vector2 p = at + new Vector2(side * 228, -100 + row * 100);
                    canvas.Line(p, p + new Vector2(-side * 45, 0), soft, 3);
                    canvas.Circle(p, 8, soft, 2);
                }
        }
        else if (boss == "colossus")
        {
            Vector2[] stones = [new(-220, 155), new(-150, 140), new(-110, 170), new(-20, 150), new(40, 170), new(150, 142), new(220, 160)];
            for (int i = 1; i < stones.Length; i++) canvas.Line(at + stones[i - 1], at + stones[i], soft, 3);
        }
        else if (boss == "midas")
        {
            for (int i = 0; i < 3; i++)
            {
                float x = -155 + i * 155;
                canvas.FillPolygon([at + new Vector2(x, 174), at + new Vector2(x + 36, 190), at + new Vector2(x, 206), at + new Vector2(x - 36, 190)], soft);
            }
        }
        else
        {
            // Any other boss key, known or not, gets nine crosses on an ellipse 215 by 190.
            for (int i = 0; i < 9; i++)
            {
                float a = i * MathF.Tau / 9;
                Vector2 p = at + new Vector2(MathF.Cos(a) * 215, MathF.Sin(a) * 190);
                canvas.Line(p - new Vector2(5, 0), p + new Vector2(5, 0), soft, 2);
                canvas.Line(p - new Vector2(0, 5), p + new Vector2(0, 5), soft, 2);
            }
        }
    }

    /// <summary>The boss's phase sequence as a line of segments sized by duration, the selected one
    /// in blue and outlined, earlier ones faded. When _select_ is given the segments are buttons
    /// that pick their phase.</summary>
    void DrawPhaseStrip(Encounter e, int selected, Rectangle r, Action<int>? select = null)
    {
        double total = e.Phases.Sum(p => p.Duration); double at = 0;
        int index = 0;
        foreach (Phase p in e.Phases)
        {
            // Both edges come from the running total rather than each phase's own width, so
            // rounding never piles up along the strip: durations 10 and 30 across 400 px give
            // 0–100 and 100–400.
            int x0 = r.X + (int)(r.Width * at / total);
            at += p.Duration;
            int x1 = r.X + (int)(r.Width * at / total);
            // A copy per phase, so each button's closure selects its own index and not the loop's
            // final count.
            int i = index++;
            // The 3 px gap separates segments; a very short phase still keeps 2 px so it stays
            // visible.
            Rectangle seg = new(x0, r.Y, Math.Max(2, x1 - x0 - 3), r.Height);
            canvas.Rect(seg, i == selected ? PracticeBlue : i < selected ? WithOpacity(Muted, 0.35f) : LineColor);
            if (i == selected) canvas.Border(new Rectangle(seg.X, seg.Y - 3, seg.Width, seg.Height + 6), TextColor);
            // The hit area spans the whole slot, gap included, and reaches 6 px above the bar, so
            // it is easier to hit than the drawn segment.
            if (select != null && buttonsInteractive) buttons.Add((new(x0, r.Y - 6, x1 - x0, TileSize), () => select(i), "ui-click"));
        }
    }

    /// <summary>
    /// Dropping this frame's buttons stops the same click from also reaching a result button under
    /// the detail.
    /// </summary>
    void OpenResultDetail(string detail)
    { resultDetail = detail; buttons.Clear(); }

    void CloseResultDetail() => OpenResultDetail("");

    void NextRunFromResult()
    {
        // A finished tutorial moves on to the captain challenge instead of repeating itself.
        if (runTutorial && sim.Complete) StartCaptainChallenge();
        else RestartRun();
    }

    void DrawResult()
    {
        // Clicks only land once the reveal is past 0.35, so a click meant for the run cannot hit a
        // result button that is still fading in.
        buttonsInteractive = page == "setup" && !Transitioning && (StillPose || resultReveal > 0.35);
        buttons.Clear();
        hudRects.Clear();
        // Restored in the finally, so a throw while drawing never leaves the canvas faded for the
        // next frame.
        float veil = canvas.Opacity;
        canvas.Opacity *= StillPose ? 1 : Ease(resultReveal / CaretRepeatDelay);
        try
        {
        canvas.Rect(HudArea, WithOpacity(Bg, 0.52f));
        canvas.Rect(new(80, 92, 1120, 668), WithOpacity(Panel, 0.93f));
        canvas.Border(new(80, 92, 1120, 668), LineColor);
        Color headline = sim.Dead ? Red : Green;
        canvas.Glow(new(990, 310), 220, WithOpacity(MenuAccent, 0.14f));
        if (!runTutorial)
        {
            DrawBossMotif(sim.Encounter.Key, new Vector2(990, 310), MenuAccent);
            DrawBossPortrait(sim.Encounter.Key, new Vector2(990, 310), 270);
        }
        else DrawPlayerIdle(new Vector2(990, 330));
        Text(ResultTitle, 110, 100, 44, headline, bold: true);
        Text(canvas.Fit(RunTitle, 650, 24), 110, CardWidth, 24, TextColor, bold: true);
        // The player who ran, with the nameplate and title they wore.
        var playerWorn = runPlayer == settings.Player ? outfit : Outfit.Empty;
        int runNameWidth = DrawNameTag(runPlayer, 110, 190, 14, playerWorn.Nameplate, 260);
        string runTitled = ShopCatalog.Find(playerWorn.Title) is { } titleItem ? "  “" + titleItem.Name + "”" : "";
        if (runTitled != "") Text(canvas.Fit(runTitled, 240, 14), 110 + runNameWidth, 190, 14, AchievementInk, bold: true);
        int titledWidth = runTitled == "" ? 0 : (int)canvas.Measure(canvas.Fit(runTitled, 240, 14), 14).X;
        Text(canvas.Fit(" / " + RunModeLabel + RunMultiplierTag, 640 - runNameWidth - titledWidth, 14), 110 + runNameWidth + titledWidth, 190, 14, NoteInk);
        DrawResultBadges(110, 214);
        bool leadReveal = ResultsLead && !PracticeResult;
        Text(PracticeResult ? "PRACTICE POINTS" : leadReveal ? "AURA EARNED" : "RUN SCORE", 110, 252, CapSize, NoteInk, bold: true);
        // The headline number counts up as the result is revealed.
        if (PracticeResult) Text($"{CountUp(ResultPoints()["total"]):N0}", 110, 274, 32, PracticeBlue, bold: true);
        else if (leadReveal) AuraText($"+{CountUp(AwardedPoints):N0}", 128, 274, 32);
        else AuraText($"{CountUp(RunScore()["total"]):N0}", 128, 274, 32);
        // The award strip below it: gold-edged unless the Aura already leads above it.
        canvas.Rect(AwardStrip, Bg);
        canvas.Border(AwardStrip, leadReveal ? LineColor : Gold);
        if (leadReveal) Text($"RUN SCORE   {RunScore()["total"]:N0}", 128, 338, TileSize, TextColor, bold: true);
        else Text($"AWARDED AURA   +{AwardedPoints:N0}", 128, 338, TileSize, Gold, bold: true);
        if (sim.Rules.Combo != "" && !PracticeResult)
        {
            // Falls back to the run's own multiplier when the report lacks one.
            double multiplier = ReportDouble(report, "points_multiplier", sim.AuraMultiplier);
            OmenSeal.Draw(canvas, new(AwardStrip.Right - 30, AwardStrip.Center.Y), 18);
            // Invariant culture and "0.##" give "×1.5" or "×2" whatever the player's locale.
            string pointMul = "×" + multiplier.ToString("0.##", CultureInfo.InvariantCulture);
            Text(pointMul, AwardStrip.Right - RosterTileHeight - (int)canvas.Measure(pointMul, TileSize).X, 338, TileSize, sim.Complete ? OmenInk : MercyInk, bold: true);
        }
        if (leadReveal) Text(FirstClearBonus > 0 ? $"+ {FirstClearBonus:N0} FIRST CLEAR BONUS  /  HOW IT ADDS UP" : "HOW IT ADDS UP", 128, 369, CapSize, Muted);
        else Text(FirstClearBonus > 0 ? $"+ {FirstClearBonus:N0} FIRST CLEAR BONUS  /  CLICK FOR FULL BREAKDOWN" : "CLICK FOR FULL AWARD BREAKDOWN", 128, 369, CapSize, Muted);
        if (buttonsInteractive) buttons.Add((AwardStrip, () => { resultAwardDetail = "score"; OpenResultDetail("aura"); }, "ui-click"));
        DrawResultPhases();
        // The wallet column: with the Aura leading, the spendable balance and the lifetime total;
        // otherwise the lifetime total first, then the spendable balance.
        if (ResultsLead)
        {
            // A wallet's page, so spendable Aura wears its colour; the totals' page stays gold
            Heading("TO SPEND", 452); SpendableAuraText($"{progress.Balance:N0}", 990, 478, 24, center: true); Caption($"{progress.TotalPoints:N0} lifetime", 506);
            // Only ever said when something actually waits: the common case stays quiet.
            if (Kinds && progress.OfflineAura > 0) Caption($"+{progress.OfflineAura:N0} offline Aura waiting to upload", 528);
        }
        else
        {
            Heading("LIFETIME AURA", 452); AuraText($"{progress.TotalPoints:N0}", 990, 478, 24, center: true); Caption("every Aura ever earned", 506);
            // A wallet's page, in the spend colour
            Heading("SPENDABLE AURA", 530); SpendableAuraText($"{progress.Balance:N0}", 990, 556, 24, center: true);
            Caption(Kinds && progress.OfflineAura > 0 ? $"+{progress.OfflineAura:N0} offline Aura waiting to upload" : "in your wallet for the Shop", 584);
        }
        // A finished tutorial can be replayed from here.
        if (runTutorial && sim.Complete) Button("REPLAY TRAINING", new(804, 406, 366, 36), StartTutorial, false, false, true, size: CapSize);
        // Undead Jack's summon takes the same spot.
        if (curseUnlocked) Button("SUMMON UNDEAD JACK", new(804, 406, 366, 36), SummonUndead, false, true, true, size: CapSize);
        DrawResultTakeaway(110, 586);
        // A missing report or a missing flag counts as unranked.
        bool ranked = report?["ranked"]?.GetValue<bool>() == true;
        string verdict = ranked ? RunPlaced is { } placed ? PlacedLine(placed) : RankedLine()
            : report?["unranked_reason"]?.GetValue<string>() ?? invalid;
        Text(canvas.Fit(verdict, 650, 14), 110, 656, 14, ranked ? Green : NoteInk);
        Button(runTutorial && sim.Complete ? "PLAY CHALLENGE / ENTER" : "RETRY / ENTER",
            new(110, 688, 320, 52), NextRunFromResult, false, true, true, size: 18, accent: PracticeBlue);
        Button("BOSS SELECT / ESC", new(450, 688, 310, 52), LeaveRun, false, !ResultsLead, true, size: 14);
        Button("LEADERBOARD", new(784, 612, 190, 36), OpenBoard, false, false, true, size: CapSize);
        int resultUnlocked = runAchievements.Unlocked.Count;
        // The count of this run's unlocks rides on the button's own text.
        Button(resultUnlocked > 0 ? $"ACHIEVEMENTS +{resultUnlocked}" : "ACHIEVEMENTS", new(984, 612, 186, 36),
            () => OpenResultDetail("achievements"), resultUnlocked > 0, false, true, size: CapSize, accent: AchievementInk);
        Button("PERFORMANCE", new(784, 656, 190, 36), () => resultDetail = "performance", false, false, true, size: CapSize);
        Button("REPORT & EXPORT", new(984, 656, 186, 36), () => OpenResultDetail("export"), false, false, true, size: CapSize);
        // Drawn after every result button, so the detail covers them.
        if (resultDetail != "" && page == "setup") DrawResultDetails();
        if (notice != "") Text(canvas.Fit(notice, 1100, CapSize), 110, 76, CapSize, Gold);
        } finally { canvas.Opacity = veil; }
        void Heading(string text, int y) => Text(text, 990, y, CapSize, NoteInk, bold: true, center: true);
        void Caption(string text, int y) => Text(text, 990, y, CapSize, Muted, center: true);
    }

    /// <summary>Badges in a row after the score lands: first clear, board place or personal best,
    /// new trophy, achievements, the Undead Jack unlock. Each slides up and fades in in turn.</summary>
    void DrawResultBadges(int x, int y)
    {
        var items = new List<(string T, Color C)>();
        if (FirstClearBonus > 0) items.Add(($"FIRST CLEAR  +{FirstClearBonus:N0}", Gold));
        if (RunPlaced is { } placed) items.Add((PlacedBadge(placed), Green));
        else if (PersonalBest) items.Add(("YOUR BEST RUN YET", Gold));
        if (trophyEarned != "") items.Add(("NEW TROPHY: " + trophyEarned.ToUpperInvariant(), Sea));
        if (runAchievements.Unlocked.Count > 0)
            items.Add((runAchievements.Unlocked.Count == 1 ? "1 ACHIEVEMENT" : $"{runAchievements.Unlocked.Count} ACHIEVEMENTS", AchievementInk));
        if (curseUnlocked) items.Add(("UNDEAD JACK UNLOCKED", new Color(221, 171, 255)));
        int index = 0;
        foreach (var (text, colour) in items)
        {
            // Badges are staggered: badge n fades in over 0.3 of reveal starting at 0.55 + 0.3n,
            // so the second starts at 0.85 and is fully shown at 1.15.
            float p = StillPose ? 1 : Ease((resultReveal - 0.55 - index++ * 0.3) / 0.3);
            // Each badge starts later than the one before, so once one is still hidden, every
            // badge after it is too.
            if (p <= 0) break;
            // The place badge also waits for its own 0.3-second ease from runPlacedAt, so a place
            // that lands after the reveal still slides in.
            if (!StillPose && RunPlaced is { } now && text == PlacedBadge(now)) p = Math.Min(p, Ease((uiTime - runPlacedAt) / 0.3));
            Vector2 span = canvas.Measure(text, 14, true);
            Rectangle r = new(x, y, (int)span.X + TileSize, 26);
            // Badges start 8 px low and rise into place as they fade in.
            float rise = (1 - p) * 8;
            Rectangle at = new(r.X, (int)(r.Y + rise), r.Width, r.Height);
            float opacity = canvas.Opacity;
            canvas.Opacity *= p;
            canvas.Rect(at, colour);
            if (p < 1) canvas.Glow(new Vector2(at.Center.X, at.Center.Y), at.Width * 0.6f, WithOpacity(colour, 0.35f * (1 - p)));
            Text(text, at.X + RosterGap, at.Y + (int)(13 - span.Y / 2), 14, new Color(14, 14, TileSize), bold: true);
            canvas.Opacity = opacity;
            x += r.Width + RosterGap;
        }
    }
}
