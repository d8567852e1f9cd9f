/*
 * Shows achievements to the player in three ways: short toast cards, a full Achievements page with
 * tabs and browse filters, and a per-run summary card. Toasts run one at a time through the shared
 * activeToast string and toastAge clock. UpdateAchievementToasts advances them each frame, and
 * DrawAchievementToast paints whichever one is active. The page keeps a selected index,
 * achievementRow, into the list AchievementRows builds; drawing, key handling and clicks all index
 * that same list. OpenAchievements and CloseAchievements swap the page field and save or restore
 * resultDetail, so the results screen can be reopened where it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;

namespace DralaLin;

public sealed partial class ArenaGame
{
    // Names the kind of run in which an achievement can be earned.
    private static string RunsLabel(Achievement a) =>
        (a.Runs.HasFlag(AchievementRuns.Any) ? "ANY TIME" :
            a.Runs.HasFlag(AchievementRuns.Standard) ? "STANDARD CHALLENGE" :
            a.Runs == AchievementRuns.Chapter ? "LANTERN WALK" :
            a.Runs.HasFlag(AchievementRuns.Boss) ? "PRACTICE OR CHALLENGE" :
            "CHALLENGE") + (a.NoMercies ? "  /  NO MERCIES" : "");

    // Achievement toasts: trophy art, title and a quiet chime. Toasts show
    // only in the menu, during the lead-in and on the final run screen so
    // combat stays uncluttered.

    private bool ToastsOutOfFight => renderer.Anim.On("toasts_out_of_fight");

    /// <summary>
    /// Calm means no transition and one of three cases: the menu, a result screen that is ready, or
    /// the pre-fight countdown of a non-tutorial run that is neither complete nor dead. When the
    /// toasts_out_of_fight flag is on, play never counts as calm.
    /// </summary>
    private bool ToastCalm => !Transitioning && (state == "menu" ||
        (state == "result" && ResultReady) ||
        (state == "playing" && !ToastsOutOfFight && !runTutorial && sim.Countdown > 0 && !sim.Complete && !sim.Dead));

    /// <summary>
    /// Runs once per frame with the frame's elapsed seconds. It finishes the active toast, then
    /// starts the pending placed toast or the next queued id. It only moves forward while ToastCalm
    /// holds.
    /// </summary>
    private void UpdateAchievementToasts(double dt)
    {
        // A placed toast that is still showing once a fight is under way is dropped rather than
        // deferred, unless fights defer toasts.
        if (activeToast == "placed" && state == "playing" && !ToastsOutOfFight)
            activeToast = "";

        if (!ToastCalm)
        {
            // A negative age marks the toast as deferred, and DrawAchievementToast hides it until
            // the age is reset.
            if (ToastsOutOfFight && activeToast != "")
                toastAge = -1;  // defer until we leave the fight

            return;
        }

        // A deferred toast starts over, with its chime.
        if (activeToast != "" && toastAge < 0)
        {
            // Restarting at zero replays the full fade-in. Returning here keeps the age from also
            // advancing this frame.
            toastAge = 0;
            audio?.PlayUi(settings, "ui-achievement");
            audioBefore?.PlayUi(settings, "ui-achievement");
            return;
        }

        if (activeToast != "")
        {
            toastAge += dt;
            // The toast stays until ToastSeconds have passed, then the slot is freed so the next
            // one can start in the same frame.
            if (toastAge < ToastSeconds) return;
            activeToast = "";
        }

        // When StartPlacedToast reports that it started a toast, the queue waits for a later
        // frame.
        if (StartPlacedToast()) return;

        if (toastQueue.Count == 0) return;
        // Queued entries leave strictly first-in first-out, and each one plays the chime on both
        // audio outputs.
        activeToast = toastQueue.Dequeue();
        toastAge = 0;
        audio?.PlayUi(settings, "ui-achievement");
        audioBefore?.PlayUi(settings, "ui-achievement");
    }

    private void DrawAchievementToast()
    {
        // The smoke flag skips the calm check and, in the next line, forces full opacity.
        if (activeToast == "" || toastAge < 0 || (!ToastCalm && !smoke)) return;
        // Fade rises over the first 0.3 s and falls over the last 0.5 s, and the smaller of the
        // two wins. At toastAge 0.15 the rise gives 0.5, while the fall term is still near 1, so
        // fade is 0.5.
        float fade = smoke ? 1 : (float)Math.Clamp(Math.Min(toastAge / 0.3, (ToastSeconds - toastAge) / 0.5), 0, 1);
        if (fade <= 0) return;
        Rectangle card = new(386, 14, 404, 72);
        // The card is moved up by ToastDrop of the fade, so it slides as it fades.
        card.Y -= ToastDrop(fade);
        // Canvas opacity is shared state. It is scaled here and must be restored on every exit,
        // including the early return below.
        float opacity = canvas.Opacity;
        canvas.Opacity *= fade;
        canvas.Rect(card, ToastFill);
        canvas.Border(card, AchievementInk, 2);
        if (activeToast == "placed")
        {
            DrawPlacedToast(card);
        }
        else if (activeToast.StartsWith("summary:") || activeToast.StartsWith("account:"))
        {
            bool fromAccount = activeToast.StartsWith("account:");
            // Reads the count after the colon, so "summary:12" gives 12. A failed parse leaves
            // count at 0.
            _ = int.TryParse(activeToast[(activeToast.IndexOf(':') + 1)..], out int count);
            if (canvas.Has("achievement/trophies_all"))
                canvas.Image("achievement/trophies_all", new Vector2(card.X + 40, card.Center.Y), 0.84f);
            Text(fromAccount ? "FROM YOUR ACCOUNT" : "WELCOME BACK", card.X + 80, card.Y + CapSize, CapSize, AchievementInk, true);
            // The message is pluralised unless the count is exactly 1.
            Text(canvas.Fit(fromAccount ? $"{count:N0} achievement{(count == 1 ? "" : "s")} added from your account."
                    : $"You've already earned {count:N0} achievement{(count == 1 ? "" : "s")}.", 308, 16), card.X + 80, card.Y + 34, 16, Canvas.TextColor, true);
        }
        else
        {
            // An id missing from the book draws nothing beyond the card frame, and opacity is
            // restored before leaving.
            AchievementState state = AchievementBook().FirstOrDefault(a => a.Def.Id == activeToast);
            if (state == null) { canvas.Opacity = opacity; return; }
            // The icon draws from a copy marked Unlocked, so it shows earned art even if the book
            // has not caught up yet.
            DrawAchievementIcon(state with { Unlocked = true }, new Vector2(card.X + 40, card.Center.Y), ToastIconSize(54));
            int tx = card.X + 80;
            string label = state.Def.Hidden ? "SECRET ACHIEVEMENT" : "ACHIEVEMENT UNLOCKED";
            Text(label, tx, card.Y + CapSize, CapSize, AchievementInk, true);
            Text(canvas.Fit(state.Def.Name, 308, 18), tx, card.Y + 32, 18, Canvas.TextColor, true);
            Text(canvas.Fit(state.Def.Description, 308, CapSize), tx, card.Y + 54, CapSize, Canvas.Muted);
        }
        canvas.Opacity = opacity;
    }

    // ----- The Achievements page: every trophy, earned and to earn.

    private void OpenAchievements(string category = "all", string boss = null)
    {
        // Opening always leaves search mode. With browse on, filters reset and the boss filter
        // becomes the given boss, or empty.
        achievementSearching = false;
        if (AchievementBrowseOn)
        {
            ClearAchievementFilters();
            achievementBoss = boss ?? "";
        }
        FinishName();
        shopFromAchievements = false;
        // The result detail in view is saved so CloseAchievements can bring it back if the game is
        // still on the result screen.
        achievementsReturn = resultDetail;
        resultDetail = "";
        page = "achievements";
        achievementCategory = category;
        achievementsStale = true;
        account?.LoadRarity();
        // Page size is the number of whole rows that fit in the row box.
        achievementList.PageSize = AchievementRowsBox.Height / AchievementRowHeight;
        // With a boss given, the selection starts on that boss's first row. FindIndex returns -1
        // when nothing matches, and Max turns that into row 0.
        int target = boss == null ? 0 : Math.Max(0,
            AchievementRows().FindIndex(a => a.Def.Boss == boss));
        // The list resets to the top, learns its new total, then scrolls so the target row is
        // visible; Reveal needs Total already set.
        achievementList.Show(0);
        achievementList.Total = AchievementRows().Count;
        achievementRow = target;
        achievementList.Reveal(target);
        buttons.Clear();
        keyboardFocus = -1;
    }

    private void CloseAchievements()
    {
        achievementSearching = false;
        // When the page was entered from the shop, Back returns to the shop and leaves
        // resultDetail alone.
        if (shopFromAchievements)
        {
            // Back to where we came from, which is the open shop.
            shopFromAchievements = false;
            page = "shop";
            keyboardFocus = -1;
            buttons.Clear();
            return;
        }
        page = "setup";
        // The saved detail is restored only while still on the result screen; otherwise the setup
        // page opens with no detail.
        resultDetail = state == "result" ? achievementsReturn : "";
        achievementsReturn = "";
        keyboardFocus = -1;
        buttons.Clear();
    }

    /// <summary>
    /// Filters the book by the current tab, then by browse filters when browsing is on. The earned
    /// tab and the earned filter value 1 sort by UnlockedAt descending with ordinal comparison; a
    /// null date counts as empty and sorts last.
    /// </summary>
    private List<AchievementState> AchievementRows()
    {
        IEnumerable<AchievementState> shown = AchievementBook().Where(a => InAchievementTab(a, achievementCategory));
        if (AchievementBrowseOn) shown = shown.Where(MatchesAchievement);
        return (achievementCategory == "earned" || (AchievementBrowseOn && achievementEarned == 1)
                ? shown.OrderByDescending(a => a.UnlockedAt ?? "", StringComparer.Ordinal)
                : shown).ToList();
    }

    private void SelectAchievementTab(int step)
    {
        int current = Array.FindIndex(AchievementTabs, t => t.Key == achievementCategory);
        // Adding the tab count before the modulo lets stepping left from the first tab wrap. With
        // 8 tabs, index 0 stepping -1 gives (0 - 1 + 8) % 8 = 7.
        ChangeAchievementCategory(AchievementTabs[(current + step + AchievementTabs.Length) % AchievementTabs.Length].Key);
        achievementRow = 0;
        achievementList.Show(0);
        keyboardFocus = -1;
        buttons.Clear();
        UiSound("ui-click");
    }

    private void SelectAchievementRow(int row)
    {
        int count = AchievementRows().Count;
        if (count < 1) return;
        // Any target is clamped to the list, so End's int.MaxValue lands on the last row and Up
        // from row 0 stays at 0.
        achievementRow = Math.Clamp(row, 0, count - 1);
        achievementList.Reveal(achievementRow);
        // The pointer is parked off-screen so a mouse resting on another row stops showing its
        // hover highlight.
        mouse = new Vector2(-1000, -1000);
        keyboardFocus = -1;
        UiSound("ui-focus");
    }

    private bool AchievementKey(Keys key)
    {
        // Browse keys are handled first. While typing a search, other keys are returned unhandled.
        if (AchievementBrowseKey(key)) return true;
        if (AchievementBrowseOn && achievementSearching) return false;
        if (AchievementBrowseOn && keyboardFocus >= 0)
        {
            // With a filter control focused, Left and Right move focus as Up and Down would. Up
            // and Down are left for other handlers.
            if (key is Keys.Left or Keys.Right)
                return FocusKey(key == Keys.Left ? Keys.Up : Keys.Down);
            if (key is Keys.Up or Keys.Down)
                return false;
        }
        if (key is Keys.Left or Keys.Right)
        {
            SelectAchievementTab(key == Keys.Right ? 1 : -1);
            return true;
        }
        // Page Up and Page Down move by one visible page, and SelectAchievementRow clamps the
        // result.
        int step = achievementList.PageSize;
        int? target = key switch
        {
            Keys.Up => achievementRow - 1,
            Keys.Down => achievementRow + 1,
            Keys.PageUp => achievementRow - step,
            Keys.PageDown => achievementRow + step,
            Keys.Home => 0,
            Keys.End => int.MaxValue,
            _ => null,
        };
        if (target is not int row) return false;
        SelectAchievementRow(row);
        return true;
    }

    private bool AchievementPointer(MouseState ms)
    {
        if (page != "achievements") return false;
        // The search letter board takes all pointer input while it is open.
        if (AchievementBrowseOn && achievementSearching && LetterBoard) return false;
        Rectangle rows = AchievementRowsBox;
        // Scrolling and scroll-bar drags are handled first and consume the input.
        if (achievementList.TakePointer(ms, previousMouse, mouse, rows, AchievementScrollBox))
            return true;
        // Only the frame where the left button goes from released to pressed selects a row, so
        // holding the button does not keep reselecting.
        bool fresh = ms.LeftButton == ButtonState.Pressed &&
            previousMouse.LeftButton == ButtonState.Released;
        if (!fresh || !rows.Contains(mouse)) return false;
        keyboardFocus = -1;
        // The row is the top visible index plus the whole rows between the box top and the
        // pointer. If AchievementRowHeight were 70, a click 150 px down with Top 3 picks row 5.
        int row = achievementList.Top + (int)(mouse.Y - rows.Y) / AchievementRowHeight;
        // A click below the last row is still consumed but changes nothing.
        if (row < achievementList.Total && row != achievementRow)
        {
            achievementRow = row;
            UiSound("ui-focus");
        }
        return true;
    }

    private void DrawAchievementsPage()
    {
        canvas.Rect(AchievementsPage, Canvas.WithOpacity(Canvas.Bg, 0.97f));
        canvas.Border(AchievementsPage, Canvas.LineColor);
        buttonsInteractive = true;
        List<AchievementState> all = AchievementBook();
        int earned = all.Count(a => a.Unlocked);

        // Heading, the player's name and the earned total.
        Text("ACHIEVEMENTS", 52, 106, 32, AchievementInk, true);
        string sub = FewerWords ? "" : "Earned in Challenges, Keeper Wren's lantern walk and the Shop. ";
        Text(canvas.Fit(settings.Player + "  /  " + sub + "Hidden ones show as ??? until found.", 780, CapSize), 54, 148, CapSize, NoteInk);
        string total = $"{earned:N0} / {all.Count:N0}";
        // The total is right-aligned so its right edge sits at x 1222.
        Text(total, 52 + 1170 - (int)canvas.Measure(total, 24, true).X, 104, 24, Canvas.TextColor, true);
        Rectangle bar = new(922, 140, 300, 8);
        canvas.Rect(bar, Canvas.LineColor);
        // The fill is proportional to earned over all, and the count check avoids dividing by
        // zero. For 30 of 120 the fill is 75 of 300 px.
        if (all.Count > 0) canvas.Rect(new Rectangle(bar.X, bar.Y, (int)(bar.Width * earned / (float)all.Count), bar.Height), AchievementInk);

        // Search mode replaces the tabs and list with the search board.
        if (AchievementBrowseOn && achievementSearching && LetterBoard)
        {
            Text("FILTERS STILL APPLY", 52, 200, CapSize, NoteInk, true);
            Text("Esc / B: return to results", 52, 236, CapSize, NoteInk);
            DrawAchievementSearch();
            return;
        }

        (string Key, string Label)[] tabs = AchievementTabs;
        int cursor = 186;
        // Tabs shrink from 50 to 45 px when there are more than 9 of them, so all still fit above
        // the key hints.
        int tabHeight = tabs.Length > 9 ? 45 : 50;
        foreach (var (key, label) in tabs)
        {
            var inTab = all.Where(a => InAchievementTab(a, key)).ToList();
            Rectangle tab = new(52, cursor, 236, tabHeight - RosterGap);
            cursor += tabHeight;
            // The earned tab shows a plain count, since every achievement in it is unlocked.
            string count = key == "earned"
                ? $"{inTab.Count}"
                : $"{inTab.Count(a => a.Unlocked)}/{inTab.Count}";
            Button(label + "   " + count, tab, () => { if (achievementCategory != key) ChangeAchievementCategory(key); },
                key == achievementCategory);
        }
        Button("BACK / ESC", new Rectangle(52, 716, 236, 38), CloseAchievements, false, true);

        if (AchievementBrowseOn) DrawAchievementFilters();
        List<AchievementState> shown = AchievementRows();
        Rectangle rowsBox = AchievementRowsBox;
        // The list is rebuilt every frame, so the total, page size and selection are re-clamped
        // whenever filters change the row count.
        achievementList.Total = shown.Count;
        achievementList.PageSize = rowsBox.Height / AchievementRowHeight;
        achievementList.Show(achievementList.Top);
        if (achievementRow >= shown.Count) achievementRow = shown.Count - 1;
        // An empty list would leave the row at -1, so it is pulled back to 0.
        if (achievementRow < 0) achievementRow = 0;
        // Only the visible window, from Top for at most PageSize rows, is drawn.
        for (int i = achievementList.Top; i < Math.Min(shown.Count, achievementList.Top + achievementList.PageSize); i++)
        {
            int y = rowsBox.Y + (i - achievementList.Top) * AchievementRowHeight;
            DrawAchievementRow(shown[i], new Rectangle(rowsBox.X, y, rowsBox.Width, 64), i);
        }
        achievementList.DrawBar(canvas, AchievementScrollBox);

        // Empty-list text depends on the cause: no filter match when browsing, or nothing earned
        // on the earned tab.
        if (shown.Count == 0 && AchievementBrowseOn)
            canvas.Wrap("No achievements match these filters. Change a filter or choose RESET FILTERS to see everything.",
                new Vector2(rowsBox.X + TileSize, rowsBox.Y + TileSize), rowsBox.Width - 40, 14, NoteInk);
        else if (shown.Count == 0 && achievementCategory == "earned")
            canvas.Wrap("Nothing earned yet. Clear a boss, walk Keeper Wren's lantern walk or visit the Shop: each achievement you earn shows here, newest first.",
                new Vector2(AchievementListArea.X + TileSize, AchievementListArea.Y + TileSize), AchievementListArea.Width - 40, 14, NoteInk);
        if (AchievementBrowseOn)
        {
            Text($"{shown.Count} MATCHES", 312, 732, CapSize, NoteInk, true);
            if (KeyCaps)
            {
                KeyRow(52, 644, true, new Cap("TAB", "Controls", "X"));
                KeyRow(52, 669, true, new Cap("^v", "Browse"));
                KeyRow(52, 694, true, new Cap("CTRL+F", "Search", "Y"));
            }
            else
            {
                Text("Tab / X: controls", 52, 648, CapSize, NoteInk);
                Text("Arrows / pad: browse", 52, 668, CapSize, NoteInk);
                Text("Ctrl+F / Y: search", 52, 688, CapSize, NoteInk);
            }
        }
        else if (KeyCaps)
        {
            KeyRow(52, 644, true, new Cap("<>", "Category"));
            KeyRow(52, 669, true, new Cap("^v", "Browse"));
            KeyRow(52, 694, true, new Cap("ESC", "Back"));
        }
        else
        {
            Text("Left / Right: category", 52, 648, CapSize, NoteInk);
            Text("Up / Down: browse", 52, 668, CapSize, NoteInk);
            Text("Tab: buttons  /  Esc: back", 52, 688, CapSize, NoteInk);
        }
    }

    private void DrawAchievementRow(AchievementState a, Rectangle r, int index)
    {
        // Hidden only applies while the achievement is locked; once earned, its name and
        // description show.
        bool hidden = a.Def.Hidden && !a.Unlocked;
        bool focused = index == achievementRow;
        // Hover only counts when the window is active or smoke is on.
        bool hot = (IsActive || smoke) && r.Contains(mouse);
        canvas.Rect(r, focused || hot ? HoverFill : Canvas.WithOpacity(Canvas.Panel, 0.92f));
        canvas.Border(r, focused ? Canvas.Gold : (a.Unlocked ? Canvas.WithOpacity(AchievementInk, 0.55f) : Canvas.LineColor));
        if (focused) canvas.Rect(new Rectangle(r.X, r.Y, 4, r.Height), Canvas.Gold);

        // The trophy itself: gold once earned, a soft ghost while locked.
        DrawAchievementIcon(a, new Vector2(r.X + 38, r.Center.Y), 54);

        Text(canvas.Fit(hidden ? "???" : a.Def.Name, 470, 18), r.X + 78, r.Y + 5, 18, a.Unlocked ? Canvas.TextColor : Color.Lerp(Canvas.Muted, Canvas.TextColor, 0.35f), true);
        Text(canvas.Fit(hidden ? "A hidden achievement. Keep playing to find it." : a.Def.Description, 560, 14), r.X + 78, r.Y + 28, 14, a.Unlocked ? NoteInk : Canvas.Muted);

        int right = r.Right - 16;
        if (a.Unlocked)
        {
            Text("EARNED", right - (int)canvas.Measure("EARNED", CapSize, true).X, r.Y + CapSize, CapSize, Canvas.Green, true);
            string date = UnlockDate(a.UnlockedAt);
            Text(date, right - (int)canvas.Measure(date, CapSize).X, r.Y + 32, CapSize, NoteInk);
        }
        else if (a.Def.IsCounter && !hidden)
        {
            // Counters show how close the player is, which is the whole point.
            Rectangle bar = new(right - 200, r.Y + 38, 200, 6);
            canvas.Rect(bar, Canvas.LineColor);
            // Progress over target is clamped to 0..1, so counts above the target fill the bar and
            // stop there.
            canvas.Rect(new Rectangle(bar.X, bar.Y, (int)(bar.Width * Math.Clamp((double)a.Progress / a.Def.Target, 0, 1)), bar.Height), Canvas.Gold);
            string count = $"{a.Progress:N0} / {a.Def.Target:N0}";
            Text(count, right - (int)canvas.Measure(count, CapSize, true).X, r.Y + 14, CapSize, Canvas.TextColor, true);
        }
        else
        {
            Text("LOCKED", right - (int)canvas.Measure("LOCKED", CapSize, true).X, r.Y + CapSize, CapSize, Canvas.Muted, true);
        }
        // The run-kind label is drawn only for non-hidden rows, and is tinted when the achievement
        // requires no mercies.
        if (!hidden)
        {
            string rules = RunsLabel(a.Def);
            Text(canvas.Fit(rules, 300f, CapSize),
                r.X + 78, r.Y + 46, CapSize,
                Canvas.WithOpacity(a.Def.NoMercies ? MercyInk : Canvas.Muted, 0.9f));
        }
        // Achievements that unlock a cosmetic in the Shop say so.
        if (AchievementBrowseOn && !hidden && AchievementRewarded(a.Def))
            Text("COSMETIC REWARD", r.X + 398, r.Y + 46, CapSize, AchievementInk);
        // How common this achievement is among players, when known.
        if (AchievementRarity.TryGetValue(a.Def.Id, out double rare) && !hidden)
        {
            // Rarity is stored as a fraction, so 0.1234 prints as "12.3% OF PLAYERS".
            string note = $"{rare * 100:0.#}% OF PLAYERS";
            Text(note, right - (int)canvas.Measure(note, CapSize).X, r.Y + 46, CapSize, NoteInk);
        }
    }

    // ----- "This run" summary: what this run added to the trophies.

    private void DrawRunAchievements()
    {
        // Any existing buttons are cleared before this card builds its own.
        canvas.Rect(HudArea, Canvas.WithOpacity(Canvas.Bg, 0.8f));
        buttons.Clear();
        buttonsInteractive = true;
        FramedCard(new Rectangle(270, 110, 740, 600), Canvas.Panel, AchievementInk);
        Text("THIS RUN'S ACHIEVEMENTS", 304, 136, 24, AchievementInk, true);

        // The book is keyed by id so unlocked ids and counter moves can find their definitions;
        // ids not in the book are skipped.
        var book = AchievementBook().ToDictionary(a => a.Def.Id);
        int y = 182;
        if (runAchievements.Unlocked.Count == 0)
        {
            // With nothing unlocked, the message depends on whether this was a challenge or
            // tutorial run or a practice run.
            Text(runChallenge || runTutorial
                ? "No new achievements this run."
                : "Practice counts only for the Learning achievements.",
                304, y, 14, NoteInk);
        }
        // Only the first five unlocks are listed; the rest are summed into a single line below.
        foreach (string id in runAchievements.Unlocked.Take(5))
        {
            if (!book.TryGetValue(id, out AchievementState st)) continue;
            // The trophy itself, then its name and description.
            DrawAchievementIcon(st, new Vector2(328, y + 21), 42);
            Text(canvas.Fit(st.Def.Name, 580, 18), 362, y + 2, 18, Canvas.TextColor, true);
            Text(canvas.Fit(st.Def.Description, 600, CapSize), 362, y + 26, CapSize, NoteInk);
            y += 48;
        }
        if (runAchievements.Unlocked.Count > 5)
        {
            Text($"+ {runAchievements.Unlocked.Count - 5} MORE ON THE ACHIEVEMENTS PAGE", 362, y, CapSize, Canvas.Muted);
            y += CapHeight;
        }

        // The counter section starts at least at y 214, even when the unlock list was short.
        y = Math.Max(y + 6, 214);
        // Counters are ranked by how close they now are to their target, and the top four are
        // shown. Max(1, Target) avoids dividing by zero.
        var moved = runAchievements.Moved.OrderByDescending(m => (double)m.After / Math.Max(1, m.Target)).Take(4).ToList();
        if (moved.Count > 0)
        {
            Text("CLOSER TO", 304, y, CapSize, NoteInk, true);
            y += CapHeight;
            foreach (CounterMove m in moved)
            {
                if (!book.TryGetValue(m.Id, out AchievementState st)) continue;
                Text(canvas.Fit(st.Def.Name, 300, 14), 304, y, 14, Canvas.TextColor, true);
                Rectangle bar = new(620, y + 6, 220, 6);
                canvas.Rect(bar, Canvas.LineColor);
                canvas.Rect(new Rectangle(bar.X, bar.Y, (int)(bar.Width * Math.Clamp((double)m.After / Math.Max(1, m.Target), 0, 1)), bar.Height), Canvas.Gold);
                // The before bar is painted over the after bar, so only this run's gain stays
                // gold. With Before 3, After 5 and Target 10, pixels 66 to 110 of 220 show gold.
                canvas.Rect(new Rectangle(bar.X, bar.Y, (int)(bar.Width * Math.Clamp((double)m.Before / Math.Max(1, m.Target), 0, 1)), bar.Height), Canvas.Muted);
                string after = $"{m.After:N0} / {m.Target:N0}";
                Text(after, 976 - (int)canvas.Measure(after, CapSize).X, y + 2, CapSize, NoteInk);
                y += 30;
            }
        }

        Button("ALL ACHIEVEMENTS", new Rectangle(304, 652, 240, 38),
            () => OpenAchievements());
        Button("BACK / ESC", new Rectangle(770, 652, CardRoadTop, 38), CloseRunAchievements, false, true);
    }

    private void CloseRunAchievements()
    {
        // Clearing the detail returns to the plain result screen beneath this card.
        resultDetail = "";
        buttons.Clear();
    }
}
