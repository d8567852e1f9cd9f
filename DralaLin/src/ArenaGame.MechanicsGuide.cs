/*
 * Draws the mechanics guide page and runs the one-time page guides for the road and arts modes.
 * The guide page rebuilds its buttons on every draw from MechanicsGuide sections and topics and
 * from guide state fields (guideSection, guideLesson, guideQuery, guideSearchPage). The button
 * callbacks change those fields, so the next frame draws the new view. A topic shows either search
 * results, the controls list, a live example Simulation, or a fixed reference panel. Page guides
 * are opened by ShowPageGuide, take all key and pointer input while PageGuideShowing holds,
 * advance through PageGuideNext, and are marked seen in settings when ClosePageGuide saves.
 */
namespace DralaLin;

using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;

using Microsoft.Data.Sqlite;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


public sealed partial class ArenaGame
{
    void DrawBasicsGuide()
    {
        // An empty topic list first selects section 0, so that the code below has topics to index.
        if (guideTopics.Length == 0) SetGuideSection(0);
        // The hit list is emptied on every draw, so only buttons drawn in this frame respond to
        // input.
        buttons.Clear();
        buttonsInteractive = true;
        canvas.Rect(new(HandArrows, 62, 1200, 696), Canvas.Panel);
        canvas.Border(new(HandArrows, 62, 1200, 696), CardTeal, 2);
        canvas.Rect(new(41, 63, 258, 694), Canvas.Bg);
        Text("MECHANICS", 64, 88, 24, Canvas.Gold, true);
        Text("A quick field guide", 64, 127, 14, Canvas.Muted);
        // Section buttons are stacked 59 px apart from y 181; section 3, for example, sits at y
        // 358. Each lambda copies the loop index, because the for variable is shared by every
        // iteration.
        for (var section = 0; section < MechanicsGuide.Sections.Length; section++)
        {
            var captured = section;
            // Section 5 gets the road icon only while the "road_menu_icon" animation flag is on;
            // otherwise it is a plain button.
            if (section == 5 && renderer.Anim.On("road_menu_icon"))
                MarkedButton(MechanicsGuide.Sections[section].ToUpperInvariant(), new(64, 181 + section * 59, 218, 45),
                    () => SetGuideSection(captured), at => RoadMenuMark(at, 11), Canvas.Gold, guideSection == section);
            else
                Button(MechanicsGuide.Sections[section].ToUpperInvariant(), new(64, 181 + section * 59, 218, 45),
                    () => SetGuideSection(captured), guideSection == section, false, true);
        }
        Text("BOSS REFERENCE", 64, 632, CapSize, Canvas.Muted, true);
        // Leaves the basics view and drops any search, so the boss phase page opens with a clean
        // query.
        Button("BOSS PHASES >", GuideBossButton, () => { guideBasics = false; guideSearching = false; guideQuery = ""; buttons.Clear(); }, false, false, true, CapSize);
        if (KeyCaps) KeyRow(64, 729, true, new Cap("<>", "Sections"));
        else Text("Left / Right: sections", 64, 721, 12, Canvas.Muted);
        // The caret blinks at 1 Hz: uiTime 3.2 gives 6, which is even, so it is shown; uiTime 3.7
        // gives 7, so it is hidden. Without active search it never shows.
        var searchBlink = guideSearching && (int)(uiTime * 2) % 2 == 0;
        var searchCaret = searchBlink ? "|" : "";
        // An empty query shows the placeholder. Otherwise, with CaretOn, the caret goes in at the
        // clamped guideCaret ("heal" with caret 2 becomes "he|al"); without it, the caret goes at
        // the end.
        var findLabel = guideQuery.Length == 0 ? "find a mechanic" + searchCaret
            : searchBlink ? (CaretOn ? guideQuery.Insert(Math.Clamp(guideCaret, 0, guideQuery.Length), "|")
                                     : guideQuery + "|")
            : guideQuery;
        Button((guideSearching ? "TYPE: " : "SEARCH: ") + findLabel, new(320, 90, 620, 42),
            () => { guideSearching = true; guideCaret = guideQuery.Length; keyboardFocus = -1; }, guideSearching);
        Button("CLEAR", new(952, 90, 92, 42), () => { guideQuery = ""; guideSearching = false; buttons.Clear(); }, false, false, guideQuery.Length > 0, CapSize);
        Button("BACK / ESC", new(1056, 90, 160, 42), BackPage, false, false, true, CapSize);
        // Any non-empty query replaces the whole topic view with the result list.
        if (guideQuery.Length > 0) { DrawGuideSearch(); return; }
        var topics = SectionTopics;
        // Keeps guideLesson a valid index after a switch to a section with fewer topics.
        guideLesson = Math.Clamp(guideLesson, 0, topics.Length - 1);
        var topic = topics[guideLesson];
        Text(MechanicsGuide.Sections[guideSection].ToUpperInvariant(), 320, 151, 12, CardTeal, true);
        if (guideSection == 5) RoadMenuMark(new(460, 158), 9);
        for (var index = 0; index < topics.Length; index++)
        {
            var captured = index;
            // Topic tabs form a grid four across: index 5 lands in column 1 (x 546) and row 1 (y
            // 216). Choosing a tab also resets the live example and ends search typing.
            Button(topics[index].Title, new(320 + index % 4 * 226, 176 + index / 4 * 40, 214, 32),
                () => { guideLesson = captured; guideSearching = false; ResetGuideExample(); buttons.Clear(); keyboardFocus = -1; }, guideLesson == index, false, true, CapSize);
        }
        if (topic.Title == "Controls")
            DrawGuideControls();
        else
        {
            Text(topic.Title.ToUpperInvariant(), 320, 274, 24, Canvas.TextColor, true);
            // Wrap's return value is added to the start y, so it is used as the height of the
            // wrapped body.
            var explainBottom = 318 + canvas.Wrap(topic.Body, new(320, 318), 870, 18, Canvas.TextColor);
            // The gold tip starts at y 384, or 12 px below the body if the body runs longer.
            var recapY = Math.Max(384, explainBottom + 12);
            var recapBottom = recapY + canvas.Wrap(topic.Tip, new(320, recapY), 870, 14, Canvas.Gold);
            if (topic.Example.Length > 0)
            {
                // A new example is built when none exists or when its Kind differs from the
                // topic's, for instance after changing topic.
                if (guideExample?.Kind != topic.Example) ResetGuideExample();
                // The example box starts no higher than 444, and at least 16 px below the tip.
                var top = (int)Math.Ceiling(Math.Max(444, recapBottom + 16));
                DrawMechanicExample(new(320, top, 896, 224), guideExample!);
                Button(guidePaused ? "PLAY EXAMPLE" : "PAUSE EXAMPLE", new(320, top + 240, 174, 34),
                    () => guidePaused = !guidePaused, false, false, true, CapSize);
                Button("REPLAY", new(506, top + 240, 110, 34), () =>
                {
                    guideExample!.Reset();
                    guideStarted = uiTime;
                    guidePaused = false;
                }, false, false, true, CapSize);
                Text("Live example / no rewards or saved runs", 640, top + 251, 12, Canvas.Muted);
            }
            else DrawGuideReference(topic, (int)Math.Ceiling(Math.Max(464, recapBottom + 20)));
        }
        if (KeyCaps)
        {
            var position = $"{guideLesson + 1} / {topics.Length}";
            Text(position, 320, 735, 12, Canvas.Muted);
            // The key row starts 24 px after the measured width of the "n / m" text, so the two
            // never overlap.
            KeyRow(344 + (int)canvas.Measure(position, 12).X, 743, true,
                new Cap("PGUP PGDN", "Topics"), new Cap("CTRL+F", "Search", ""));
        }
        else
            Text($"{guideLesson + 1} / {topics.Length}   |   PgUp / PgDn: topics   |   Ctrl+F: search", 320, 735, 12, Canvas.Muted);
    }

    void DrawGuideSearch()
    {
        var matches = MechanicsGuide.Search(guideTopics, guideQuery);
        // Seven results per page, with the last page at (n - 1) / 7. For 15 matches that is page
        // 2; for 0 matches it is 0.
        guideSearchPage = Math.Clamp(guideSearchPage, 0, Math.Max(0, (matches.Length - 1) / 7));
        Text($"{matches.Length} MATCHING TOPICS", 320, 159, 18, Canvas.Gold, true);
        if (matches.Length == 0)
        {
            Text("No matches. Try a shorter term, such as 'heal' or 'chain'.", 320, 215, 16, Canvas.TextColor);
            return;
        }
        for (var row = 0; row < 7; row++)
        {
            // Rows stop at the end of the matches, so the last page can hold fewer than seven.
            var index = guideSearchPage * 7 + row;
            if (index >= matches.Length) break;
            var topic = matches[index];
            var top = 203 + row * 62;
            Button(MechanicsGuide.Sections[topic.Section] + " / " + topic.Title, new(320, top, 896, 48), () => OpenGuideTopic(topic), false, false, true, 16);
        }
        // A ceiling division: 15 matches give 3 pages, so RESULTS > stays enabled on pages 0 and
        // 1.
        var pageCount = (matches.Length + 7 - 1) / 7;
        Button("< RESULTS", new(320, 666, 150, 38), () => StepGuideSearch(-1), false, false, guideSearchPage > 0, CapSize);
        Button("RESULTS >", new(482, 666, 150, 38), () => StepGuideSearch(1), false, false,
            (guideSearchPage + 1) < pageCount, CapSize);
        if (KeyCaps)
            KeyRow(320, 739, true, new Cap("ENTER", "First result"), new Cap("TAB", "Browse", "^v"), new Cap("ESC", "Clear"));
        else
            Text("Enter: first result on this page / Tab: browse results / Esc: clear", 320, 731, 12, Canvas.Muted);
    }

    void DrawGuideControls()
    {
        Text("YOUR CONTROLS", 320, 274, 24, Canvas.TextColor, true);
        var index = 0;
        // Labels fill columns of nine, top to bottom: index 10 goes to x 772 (second column) and y
        // 350 (second row).
        foreach (var pair in Settings.Labels)
        {
            var column = 320 + index / 9 * 452;
            var row = 319 + index % 9 * 31;
            index++;
            Text(pair.Value, column, row, 14, Canvas.TextColor);
            // Shows the key currently bound to each action, looked up by the label's key.
            Text(KeyLabel(bindings[pair.Key]), column + 330, row, 14, Canvas.Gold, true);
            canvas.Line(new(column, row + 24), new(column + 416, row + 24), Canvas.LineColor, 1);
        }
        Text("Mouse wheel: zoom  /  F11: fullscreen  /  Esc: pause or back", 320, 610, 14, Canvas.Muted);
        Text("Menus: Tab / arrows, Enter to select; controller D-pad + A / B, shoulders for topics.", 320, 636, 12, Canvas.Muted);
        Text("Boss Selection: M switches mode. Scenery: drag / arrows pan, +/- zoom, [ / ] change scene.", 320, 660, 12, Canvas.Muted);
        Button("CONTROLS & HOTKEYS", new(320, 684, 260, 34), OpenKeys, false, false, true, CapSize);
    }

    void DrawGuideReference(MechanicsTopic topic, int top)
    {
        // Only the "Boss phases" topic in section 0, the "Aura" topic, and topics in sections 4
        // and 5 get a panel; every other topic returns before anything is drawn.
        var boss = topic.Section == 0 && topic.Title == "Boss phases";
        if (!boss && topic.Title != "Aura" && topic.Section != 4 && topic.Section != 5) return;
        var panel = new Rectangle(320, top, 896, CardHeight);
        canvas.Rect(panel, Canvas.Bg);
        canvas.Border(panel, Canvas.LineColor, 1);
        if (topic.Title == "Aura")
        {
            // The titles and values arrays are paired by index; column i is drawn at x 342 +
            // 220·i.
            string[] titles = ["RUN SCORE", "OMEN ROAD", "FIRST CLEAR", "THE SHOP"];
            string[] values = ["Survival + Resonance", "Each phase pays its factor", "Once per boss and road", "Spend Aura"];
            for (var i = 0; i < titles.Length; i++)
            {
                var x = 342 + i * 220;
                Text(titles[i], x, top + 28, 14, Canvas.Gold, true);
                if (i == 1) RoadMenuMark(new(x + 120, top + 36), 9);
                Text(values[i], x, top + 61, 14, Canvas.TextColor);
            }
            Text("Score  x  road multiplier  +  first-clear bonus  =  Aura deposited", 342, top + 146, 16, CardTeal);
            return;
        }
        if (guideSection == 5)
        {
            var road = LaidRoad;
            // The heading shows the multiplier a clear of the chosen road pays over RoadPhases.
            Text($"OMEN ROAD  /  {Times(EvenClear(ChosenRoad(), RoadPhases))} FOR A CLEAR", 342, top + 26, 20, Canvas.Gold, true);
            canvas.Wrap(road.IsEmpty ? "Nothing laid for this boss. An empty road can rank." : $"{RoadNames(road)} / Unranked",
                new(342, top + 68), 838, 16, Canvas.TextColor);
            Text("Lay it from the setup page's ROAD button: each phase shows what it pays before you enter.", 342, top + 157, 14, Canvas.Muted);
            return;
        }
        if (guideSection == 4)
        {
            Text("CHOOSE A PHASE", 342, top + 26, 18, PracticeBlue, true);
            Text("TUNE YOUR BUILD", 632, top + 26, 18, PracticeBlue, true);
            Text("REPEAT & LEARN", 922, top + 26, 18, PracticeBlue, true);
            Text("Any unlocked boss", 342, top + 69, 14, Canvas.TextColor);
            Text("Stats / No Death / tempo", 632, top + 69, 14, Canvas.TextColor);
            Text("Loop the selected phase", 922, top + 69, 14, Canvas.TextColor);
            Text("PRACTICE  /  NO AURA  /  UNRANKED", 342, top + 151, 16, PracticeBlue, true);
            return;
        }
        if (boss)
        {
            // Draws the boss picked by guideBoss, with guidePhase highlighted in the phase strip.
            var encounter = catalog.Encounters[guideBoss];
            Text(encounter.Short.ToUpperInvariant(), 342, top + 26, 18, Canvas.Gold, true);
            DrawPhaseStrip(encounter, guidePhase, new(342, top + 77, 850, 14), null);
            Text($"{encounter.Phases.Length} phases / shatter each Aura Ward with close dodges", 342, top + 136, 16, Canvas.TextColor);
        }
    }

    void GuideWardBar(Rectangle bar, Simulation s)
    {
        // WardShare is the live fill. guideWardShown is a trailing value drawn in white beneath
        // it.
        var sim = s.WardShare;
        // The step is capped at 0.1 s, so after a long gap between draws the trail moves at most
        // one tenth of a second's worth.
        var elapsed = Math.Clamp(uiTime - guideWardClock, 0, 0.1);
        guideWardClock = uiTime;
        // A rise jumps up at once. A drop eases toward the live value at rate 7/s: with shown 0.8,
        // live 0.5 and a 0.1 s step, the factor is about 0.503, giving roughly 0.649.
        guideWardShown = sim > guideWardShown ? sim : guideWardShown + (sim - guideWardShown) * (1 - Math.Exp(-elapsed * 7));
        canvas.Rect(bar, Canvas.LineColor);
        var ink = ArenaRenderer.WardColor;
        canvas.Rect(new(bar.X, bar.Y, (int)(bar.Width * guideWardShown), bar.Height), Canvas.WithOpacity(Color.White, 0.55f));
        // The live bar is drawn over the trail and turns gold once the ward is broken.
        canvas.Rect(new(bar.X, bar.Y, (int)(bar.Width * sim), bar.Height), s.WardBroken ? Canvas.Gold : ink);
    }

    void GuideMeter(Rectangle track, double share, Color ink)
    {
        // The fill width is the track width times share: 0.5 on a 270 px track gives 135 px.
        var fill = (int)(track.Width * share);
        canvas.Rect(track, Canvas.LineColor);
        canvas.Rect(new(track.X, track.Y, fill, track.Height), ink);
    }

    void DrawMechanicExample(Rectangle r, MechanicExample example)
    {
        // The example's World is assumed to be set; the ! only suppresses the null warning.
        var s = example.World!;
        canvas.Rect(r, Canvas.Bg);
        canvas.Border(r, CardTeal, 1);
        Text(example.Cue, r.X + 16, r.Y + 12, 14, Canvas.Gold, true);
        var arena = new Rectangle(r.X + 14, r.Y + 42, 556, 164);
        canvas.Rect(arena, new(32, 56, 58));
        // The arena picture comes from guideTarget when it exists; otherwise only the dark backing
        // rectangle shows.
        if (guideTarget is not null) canvas.Batch.Draw(guideTarget, arena, Color.White);
        var sx = r.X + 594;
        var sy = r.Y + 49;
        Text($"HP  {s.Hp:0} / {s.MaxHp:0}", sx, sy, 16, Canvas.TextColor, true);
        GuideMeter(new(sx, sy + 27, 270, 5), s.Hp / s.MaxHp, Canvas.Green);
        // These example kinds show dodge scoring and ward state; art examples and status examples
        // use the branches below.
        if (example.Kind is "hitbox" or "chain" or "ward" or "shotgun" or "explosive")
        {
            Text($"CLOSE DODGES  {s.Grazes}  /  RESONANCE  {s.DodgeChain}", sx, sy + 48, 12, Canvas.TextColor);
            // The Aura shown is the sum of the "grazes" and "chain" entries of the score table.
            Text($"+{s.Score()["grazes"] + s.Score()["chain"]} AURA", sx, sy + 80, 20, Canvas.Gold, true);
            // With the ward on, shows its value or "WARD SHATTERED"; with it off, shows the phase
            // time left instead.
            Text(s.WardOn ? s.WardBroken ? "WARD SHATTERED" : $"WARD  {s.Ward:0} / {s.WardMax:0}"
                : $"PHASE  {s.PhaseRemaining:0.0}s", sx, sy + 116, 12,
                s.WardBroken ? Canvas.Gold : Canvas.Muted);
            if (s.WardOn) GuideWardBar(new(sx, sy + 136, 270, 6), s);
        }
        else if (s.Arts is { } art)
        {
            var artHue = ArtColor(art.Chosen.Id);
            Text($"ART  {art.Chosen.Name.ToUpperInvariant()}  /  KEY  {ArtKeyText()}", sx, sy + 48, 14, artHue, true);
            GuideMeter(new(sx, sy + 74, 270, 5), s.ArtMeter / art.Full, artHue);
            Text($"SPENT  {s.ArtsUsed}  /  QUIETED  {s.ShotsHushed}", sx, sy + 92, 14, Canvas.TextColor);
            Text(s.ArtFull ? "Full: press the art key" : "Close dodges fill the meter", sx, sy + 122, 12, Canvas.Muted);
        }
        else
        {
            // Speed reads 55% under "slow", 80% under "gilded", and 100% otherwise; "slow" wins
            // when both are present.
            Text(example.Kind == "curse" ? $"DAMAGE TAKEN  {s.LastDamage}" : $"SPEED  {(s.Status.ContainsKey("slow") ? 0.55 : s.Status.ContainsKey("gilded") ? 0.8 : 1):P0}", sx, sy + 52, 16, Canvas.Gold, true);
            // Shows the longest remaining status time; with no statuses, DefaultIfEmpty makes it
            // 0.0.
            Text($"ACTIVE EFFECT  {s.Status.Values.DefaultIfEmpty(0).Max():0.0}s", sx, sy + 88, 14, Canvas.Muted);
        }
    }

    bool PageGuidesOn => renderer.Anim.On("first_open_guides");
    bool ModeIntro => renderer.Anim.On("mode_intro");
    bool PageGuideInSteps => !ModeIntro && renderer.Anim.On("first_open_steps");
    /// <summary>
    /// Any value other than "road" reads the arts flag.
    /// </summary>
    bool PageGuideSeen(string which) => which == "road" ? settings.SeenRoadGuide : settings.SeenArtsGuide;

    void OfferPageGuide(string which)
    {
        if (PageGuidesOn && !PageGuideSeen(which)) ShowPageGuide(which);
    }

    void OfferModeIntro()
    {
        // The intro is offered only on the setup page with the boss front screen, with no guide
        // already showing and no transition running.
        if (!PageGuidesOn || !ModeIntro || PageGuideShowing || state != "menu" || page != "setup"
            || frontScreen != "boss" || Transitioning) return;
        // Only the road and arts modes have an intro; any other mode yields "" and nothing is
        // shown.
        var explain = RunModes.Parse(settings.Mode) switch
        {
            RunMode.Road => "road",
            RunMode.Arts => "arts",
            _ => ""
        };
        // Passing "setup" pins the guide to the setup page rather than to a page named after the
        // mode.
        if (explain != "" && !PageGuideSeen(explain)) ShowPageGuide(explain, "setup");
    }

    void ShowPageGuide(string which, string? over = null)
    {
        pageGuide = which;
        pageGuidePart = 0;
        // Without over, the guide appears on the page whose name matches which.
        pageGuideOver = over ?? which;
        pageGuideShownAt = uiTime;
    }

    void ClosePageGuide()
    {
        // Any guide other than "road" is recorded as the arts guide having been seen.
        if (pageGuide == "road") settings.SeenRoadGuide = true; else settings.SeenArtsGuide = true;
        pageGuide = "";
        SaveSettings();
    }

    /// <summary>
    /// While this holds, the key and pointer handlers below take input ahead of the page
    /// underneath.
    /// </summary>
    bool PageGuideShowing => pageGuide != "" && state == "menu"
                             && page == pageGuideOver && (page != "setup" || frontScreen == "boss");

    void PageGuideNext()
    {
        // Only in step mode does the guide go through parts one at a time; otherwise the first
        // advance closes it.
        if (PageGuideInSteps && pageGuidePart + 1 < PageGuideParts().Count)
        {
            pageGuidePart++;
            UiSound("ui-click");
        }
        else
        {
            ClosePageGuide();
            UiSound("ui-confirm");
        }
    }

    /// <summary>
    /// Returns true while a guide shows, so every key is taken, including keys that do nothing
    /// here. Enter or Space advance; Backspace or Escape close.
    /// </summary>
    bool PageGuideKey(Keys key)
    {
        if (!PageGuideShowing) return false;
        if (key is Keys.Enter or Keys.Space) PageGuideNext();
        else if (key is Keys.Back or Keys.Escape) { ClosePageGuide(); UiSound("ui-back"); }
        return true;
    }

    bool PageGuidePointer(MouseState pointer)
    {
        if (!PageGuideShowing) return false;
        // Every pointer state is taken while the guide shows; only a fresh click advances it.
        if (JustClicked(pointer)) PageGuideNext();
        return true;
    }

    void PageGuideButton(string which, Rectangle at)
    {
        // The "?" button reopens a guide even after it has been seen, as long as page guides are
        // enabled.
        if (PageGuidesOn) Button("?", at, () => ShowPageGuide(which));
    }
}
