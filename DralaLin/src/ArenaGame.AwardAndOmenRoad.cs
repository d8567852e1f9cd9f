using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace DralaLin;

/// <summary>
/// The MonoGame face of DralaLin: menus, the run, and the award.
/// </summary>
public sealed partial class ArenaGame : Game
{
    /// <summary>The player's VSync and frame limit, applied to the window.</summary>
    void ApplyFrameSettings(bool verification = false)
    {
        // && binds tighter than ||. Smoke runs return unless this is a verification call, and any
        // capture always returns.
        if (smoke && !verification || capture != null) return; // never a focused harness window
        // The device is only rebuilt when VSync actually flips. The back buffer is set to the
        // current client size so the window keeps its size.
        bool resolutionChanged = graphics.SynchronizeWithVerticalRetrace != settings.VSync;
        graphics.SynchronizeWithVerticalRetrace = settings.VSync;
        freshApplied = FreshInput;
        // Fresh mode does its own pacing in PaceFrame. Leaving MonoGame's fixed step on as well
        // would pace every frame twice.
        IsFixedTimeStep = settings.FrameLimit > 0 && !freshApplied;
        // A zero deadline makes the next PaceFrame anchor to the current time.
        nextFrameAt = 0;
        // A limit of 0 means unlimited, so TargetElapsedTime is left alone and no division by zero
        // happens. A limit of 60 gives about 16.67 ms.
        if (settings.FrameLimit > 0) TargetElapsedTime = TimeSpan.FromSeconds(1.0 / settings.FrameLimit);
        if (resolutionChanged)
        {
            graphics.PreferredBackBufferWidth = Window.ClientBounds.Width;
            graphics.PreferredBackBufferHeight = Window.ClientBounds.Height;
            graphics.ApplyChanges();
        }
        accumulator = 0;
    }

    bool FreshInput => settings.FrameLimit > 0 && !smoke && capture == null
        && creationPreviewFolder == null && renderer.Anim.On("input_fresh");

    // Deadline-based pacing: the period accumulates exactly against the stopwatch, so a short
    // sleep that wakes early cannot make any later frame early too (gap errors stay below the
    // wake-up jitter instead of passing 50% straight into the displayed interval).
    void PaceFrame()
    {
        bool fresh = FreshInput;
        // If fresh mode flips mid-run, pacing is handed between MonoGame's fixed step and this
        // method. The deadline is reset so the new mode starts from now.
        if (fresh != freshApplied) { freshApplied = fresh; IsFixedTimeStep = !fresh && settings.FrameLimit > 0; nextFrameAt = 0; }
        if (!fresh) return;
        // Period in stopwatch ticks. At a 10,000,000 Hz stopwatch and a 144 fps limit this is
        // round(69444.4) = 69444 ticks.
        long period = (long)Math.Round(Stopwatch.Frequency / (double)settings.FrameLimit);
        long now = Stopwatch.GetTimestamp();
        // The first frame anchors to now, and each later deadline is the previous one plus exactly
        // one period. Max with now means a late frame restarts the schedule instead of catching up
        // with a burst of short frames.
        nextFrameAt = nextFrameAt == 0 ? now : Math.Max(nextFrameAt + period, now);
        // The timestamp is re-read on every pass. Thread.Sleep(1) is used only while more than 2
        // ms remain, because a sleep can overrun. The rest is spun off in short SpinWait bursts.
        for (long remaining = nextFrameAt - now; remaining > 0; remaining = nextFrameAt - Stopwatch.GetTimestamp())
        {
            // Sleep in whole milliseconds without overshooting the deadline.
            if (remaining * 1000 > 2 * Stopwatch.Frequency) Thread.Sleep(1);
            else Thread.SpinWait(64);
        }
    }

    /// <summary>
    /// If the current limit is not in the list, IndexOf gives -1, so the cycle restarts at the
    /// first entry.
    /// </summary>
    void CycleFrameLimit() { int i = Array.IndexOf(Settings.FrameLimits, settings.FrameLimit); settings.FrameLimit = Settings.FrameLimits[(i + 1) % Settings.FrameLimits.Length]; ApplyFrameSettings(); SaveSettings(); }

    void UpdateAudio(double dt, bool? focusedOverride = null)
    {
        // A caller can force the focus state. Without that, the window's own activity decides.
        bool focused = focusedOverride is { } assumedFocus ? assumedFocus : IsActive;
        // Lost audio gets a fresh attempt a few seconds on, never a per-frame storm — and
        // never while the window is inactive.
        if (focused && audio is { Available: false } && (audioRetry -= dt) <= 0)
        {
            // Reached only when audio is non-null and unavailable. The old instance is disposed
            // before the replacement is built.
            audio?.Dispose();
            audio = new();
            // If the new instance is also unavailable, the next attempt waits 3 seconds of focused
            // time.
            audioRetry = 3;
            // The simulation is tracked only by an instance that actually came up.
            if (audio.Available) audio.Track(sim);
        }
        DriveAudio(audio, dt, focused);
        DriveAudio(audioBefore, dt, focused);
        // Cleared only after both directors have read them, so each event is heard once. Events
        // raised outside "playing" are never read and are dropped here rather than piling up.
        renderer.AudioEvents.Clear();
    }

    /// <summary>Feed the director the player's picture; in cards-first mode the shared menu scene —
    /// the same scenery, the same fight (Book 9, broken-player revision) — is plumbing too.</summary>
    void DriveAudio(GameAudio a, double dt, bool focused)
    {
        if (a == null) return;
        // The cards front shows the shared menu scene (Book 9, broken-player revision), so the
        // sound behind it must be that scene's too — until the table turns to a fight — and the
        // tabletop turn (fight.over) switches to the player's result score.
        bool sleeve = state == "menu" && !hudEditing;
        // In the menu the scene is "cove" only when the menu scenery is the cove, otherwise null.
        // Outside the menu, only the tutorial plays the cove.
        a.Scene = sleeve ? MenuSceneryKey == "cove" ? "cove" : null : runTutorial ? "cove" : null;
        a.MenuScreen = page == "shop" ? "shop" : frontScreen;
        a.Dialogue = runTutorial && coach.CardShown;
        if (runTutorial && state == "playing") a.TutorialCue(settings, coach.SpeechCue);
        if (state == "playing") foreach (var (key, span) in renderer.AudioEvents) a.Visual(key, span);
        a.AuraVoice = settings.AuraSounds ? SoundConductor.VoiceOf(renderer.Outfit.Aura) : "";
        // The menu uses the shared menu scene and its music. Every other state feeds the live
        // simulation.
        a.Update(sleeve ? MenuScene : sim, settings, state, dt, focused, rotation, renderer.AudioFinale,
                 menuMusic: sleeve ? MenuMusicScene : null);
    }

    // Reads through the report's variance too (play.schema.json): a value that is missing or of
    // another type reads as the fallback.
    static T ReportValue<T>(JsonObject report, string key, T fallback) =>
        report?[key] is JsonValue value && value.TryGetValue(out T parsed) ? parsed : fallback;
    static long ReportLong(JsonObject report, string key) => ReportValue(report, key, 0L);
    static double ReportDouble(JsonObject report, string key, double fallback) => ReportValue(report, key, fallback);

    /// <summary>Report key for aura balances (play.schema.json): the shipped contract says
    /// aura, the origin said glimmer; newer cores speak the contract first, older ones
    /// still honoured behind it.</summary>
    static string AuraKey(JsonObject report, string key)
    {
        // For example, "aura_after" becomes "glimmer_after".
        var legacy = key.Replace("aura", "glimmer");
        // The legacy key is used only when the new key is absent and the legacy one is present. If
        // both are missing, the new key is returned and the read falls back.
        return report?[key] == null && report?[legacy] != null ? legacy : key;
    }

    long AwardedPoints => ReportLong(report, "points_awarded");
    long FirstClearBonus => ReportLong(report, "first_clear_bonus");
    string RewardHeadline => $"+{AwardedPoints:N0} AURA POINTS";

    void DrawAwardDetails()
    {
        canvas.Rect(HudArea, Canvas.WithOpacity(Canvas.Bg, 0.8f));
        buttons.Clear();
        buttonsInteractive = true;
        // A real award sheet — parchment trim and a gold ring, the cards/tabletop dialect — with
        // the three-tab contents on top (Book 9).
        canvas.Rect(AwardSheet, Canvas.Panel);                      // parchment, untinted
        canvas.Border(AwardSheet, Canvas.Gold, 1);                  // the ring this time is gold
        Text("AURA AWARD BREAKDOWN", 262, 95, 24, Canvas.Gold, bold: true);
        // Reads 1.0 when the report has no multiplier.
        var multiplier = ReportValue(report, "points_multiplier", 1.0);
        Text(PracticeResult ? "Practice points / no Aura earned" : "RUN SCORE  x  " + Times(multiplier)
            + "  +  FIRST-CLEAR BONUS", 262, 136, 14, Canvas.Muted);
        AwardTab("RUN SCORE", "score", 262);
        AwardTab("OMEN ROAD", "road", 520);
        // Any tab value other than "score" shows the road.
        if (resultAwardDetail == "score") DrawScoreLines();
        else DrawPaidRoad(multiplier);
        canvas.Line(new Vector2(262, 480), new Vector2(1018, 480), Canvas.LineColor);
        DrawAwardTotals();
        Button("BACK / ESC", new Rectangle(812, 703, 206, 34), CloseResultDetail, false, true, true, CapSize);
    }

    void AwardTab(string label, string tab, int x) =>
        Button(label, new Rectangle(x, 176, 246, 36), () => resultAwardDetail = tab, resultAwardDetail == tab, false, true, CapSize);

    void DrawScoreLines()
    {
        var values = ResultPoints();
        var y = 235;
        foreach (var (key, label) in ScoreLines)
        {
            // A missing line reads 0. Negative values are inked red.
            var value = values.GetValueOrDefault(key);
            Text(label, 262, y, 14, Canvas.Muted);
            Text(value.ToString("N0"), 864, y, 14, value < 0 ? Canvas.Red : Canvas.TextColor, bold: true);
            y += 26;
        }
    }

    void DrawPaidRoad(double multiplier)
    {
        var y = 232;
        // The oath-seal device beside the road's own ledger — never a line, weight, or coin (Book 9).
        OmenSeal.Draw(canvas, new Vector2(1000, 250), 18);
        var road = sim.Rules.Road;
        if (road == null || road.Road.IsEmpty)
        {
            Text("Standard road: nothing laid on any phase.", 262, y, CapSize, Canvas.Muted);
        }
        else
        {
            // Rows are 24 px apart from y 232 and stop before 420, so at most 8 phases are shown.
            // This keeps them clear of the note at 428 and the total at 452.
            for (var step = 0; step < sim.Results.Count && y < 420; step++)
            {
                // In loop mode every result is the start phase again. Otherwise results follow
                // consecutive phases from the start.
                var phase = sim.Loop ? sim.StartPhase : sim.StartPhase + step;
                var stop = road.Road.At(phase);
                // Standard stops read "nothing laid" (Book 9) — never a blank that changes its claim.
                var laid = stop.IsClear ? "nothing laid" : string.Join(" · ", stop.Picks.Select(id => Portent.Named(id).Name));
                if (sim.Rules.Assisted) laid += " + " + sim.Arts.Chosen.Name;
                // The factor depends on whether the run was cleared.
                var factor = road.PaysAt(phase, sim.Complete);
                // The 1e-9 margins keep floating-point noise around 1.0 in neutral ink.
                var ink = factor > 1.000000001 ? OmenInk : factor < 0.999999999 ? MercyInk : Canvas.TextColor;
                // Invariant culture keeps the decimal point a dot in every locale, for example
                // "×1.25".
                PaidLine(ref y, $"Phase {phase + 1}", laid, string.Create(CultureInfo.InvariantCulture, $"×{factor:0.00}"), ink, true);
            }
            // The note appears only for an unfinished run that has at least one omen laid.
            if (!sim.Complete && road.Road.Stops.Any(stop => stop.Omens.Count > 0))
                Text("Omens pay only for a clear; Mercies still count.", 262, 428, CapSize, Canvas.Muted);
        }
        Text($"MULTIPLIER PAID  {Times(multiplier)}", 262, 452, 14, Canvas.Gold, bold: true);
    }

    void PaidLine(ref int y, string label, string detail, string value, Color ink, bool paid)
    {
        var color = paid ? ink : Canvas.Muted;
        Text(label, 262, y, CapSize, color, bold: true);
        Text(canvas.Fit(detail, 420, CapSize), 430, y, CapSize, Canvas.Muted);
        Text(value, 900, y, CapSize, color, bold: true);
        // An unpaid value is muted and struck through by a 1 px line spanning its width plus 4.
        if (!paid) canvas.Rect(new Rectangle(898, y + 7, (int)canvas.Measure(value, CapSize, true).X + 4, 1), Canvas.Muted);
        y += 24;
    }

    /// <summary>Spendable aura: the server balance when this run reported one, else the local
    /// store — which for a backed-up player never moves, their server balance is the one that
    /// counts (Book 10, Lesson 7).</summary>
    long ReportedAura(string key, long missing)
    {
        var reported = AuraKey(report, key);
        // A present key always wins over the local fallback. A present value of another type
        // therefore reads as 0, not as the fallback.
        return report?[reported] == null ? missing : ReportLong(report, reported);
    }

    void DrawAwardTotals()
    {
        var after = ReportedAura("aura_after", progress.Balance);
        // Falls back to after minus the award, floored at 0. With after 500 and awarded 800,
        // before reads 0.
        var before = ReportedAura("aura_before", Math.Max(0, after - AwardedPoints));
        var lifetime = ReportedAura("lifetime_aura_after", progress.TotalPoints);
        // A ranked run (points_base present) for a backed-up or signed-out player uses the local
        // slot. In that case the server figures are overridden below.
        bool localSlot = Kinds && report?["points_base"] != null && progress.Kind is PlayerKind.BackedUp or PlayerKind.SignedOut;
        if (localSlot)
        {       // a ranked run for an account player reads the local slot
            after = progress.Balance;
            // Computed from the local balance so the three totals agree with one another.
            before = Math.Max(0, after - AwardedPoints);
            lifetime = progress.TotalPoints;
        }
        Text($"RUN SCORE  {ResultPoints()["total"]:N0}", 262, 496, 16, Canvas.TextColor, bold: true);
        Text($"+ {FirstClearBonus:N0} FIRST CLEAR BONUS", 640, 496, 16, FirstClearBonus > 0 ? Canvas.Gold : Canvas.Muted, bold: true);
        Text($"AWARDED AURA  +{AwardedPoints:N0}", 262, 529, TileSize, Canvas.Gold, bold: true);
        if (report?["points_base"] == null)
            Text(canvas.Fit(report?["unranked_reason"]?.GetValue<string>() ?? "No Aura rewards for this run.", 740, CapSize), 262, 561, CapSize, Canvas.Muted);
        if (localSlot && progress.Kind == PlayerKind.BackedUp)
            Text(progress.OfflineAura > 0 ? $"ACCOUNT AURA  {after:N0}   +   {progress.OfflineAura:N0} OFFLINE AURA WAITING TO UPLOAD" : $"ACCOUNT AURA  {after:N0}   /   SYNCED WITH YOUR ACCOUNT", 262, 591, 14, Canvas.TextColor, bold: true);
        else Text($"PREVIOUS  {before:N0}   +   EARNED  {AwardedPoints:N0}   =   BALANCE  {after:N0}", 262, 591, 14, Canvas.TextColor, bold: true);
        Text($"LIFETIME AURA  {lifetime:N0}", 262, 624, 16, Canvas.Gold, bold: true);
        SpendableAuraText($"SPENDABLE AURA  {after:N0}", 276, 654, 16, false);
    }

    void OpenRoad() { FinishName(); roadStop = 0; roadSocket = 0; keyboardFocus = -1; if (CardsOn) OpenCards(); ShowPage("road", false); OfferPageGuide("road"); }
    int RoadPhases => catalog.Encounters[settings.Encounter].Phases.Length;
    OmenRoad LaidRoad => OmenRoad.Parse(settings.Roads.GetValueOrDefault(settings.Encounter), RoadPhases);

    void SaveRoad(OmenRoad road)
    {
        // An empty road removes the encounter's entry rather than storing an empty key.
        if (road.IsEmpty) settings.Roads.Remove(settings.Encounter);
        else settings.Roads[settings.Encounter] = road.Key;
        SaveSettings();
    }

    /// <summary>What a socket holds right now: the omen at 0 or 1, the mercy at 2.</summary>
    static string InSocket(RoadStop stop, int socket) => socket == 2 ? stop.Mercy : (socket < stop.Omens.Count ? stop.Omens[socket] : "");

    /// <summary>Everything one socket can hold, clear first, then that side's portents.</summary>
    static List<string> SocketChoices(RoadStop stop, int socket)
    {
        var side = socket == 2 ? PortentSide.Mercy : PortentSide.Omen;
        // The other omen socket's pick is excluded so a stop never holds the same omen twice. The
        // mercy socket has nothing to exclude.
        var other = socket == 2 ? "" : InSocket(stop, 1 - socket);
        // Clear is always the first choice.
        var list = new List<string> { "" };
        list.AddRange(Portent.All.Where(p => p.Side == side && p.Id != other).Select(p => p.Id));
        return list;
    }

    void StepSocket(int stopIndex, int socket, int way)
    {
        var road = LaidRoad;
        var stop = road.At(stopIndex);
        var choices = SocketChoices(stop, socket);
        // A current id not in the list counts as clear (index 0). Adding Count keeps the modulo
        // non-negative: with 5 choices, stepping back from 0 gives (0 - 1 + 5) % 5 = 4, the last
        // choice.
        var next = choices[(Math.Max(0, choices.IndexOf(InSocket(stop, socket))) + way + choices.Count) % choices.Count];
        SetSocket(road, stopIndex, socket, next);
    }

    void SetSocket(OmenRoad road, int stopIndex, int socket, string id)
    {
        var stop = road.At(stopIndex);
        var omens = stop.Omens.ToList();
        if (socket == 2) stop = RoadStop.Of(omens, id);
        else
        {
            while (omens.Count <= socket) omens.Add("");
            omens[socket] = id;
            // Blanks are dropped before rebuilding. Clearing socket 0 therefore moves socket 1's
            // omen into socket 0.
            stop = RoadStop.Of(omens.Where(o => o != ""), stop.Mercy);
        }
        SaveRoad(road.With(stopIndex, stop));
        RoadSound(id);
    }

    void RoadSound(string id)
    {
        var p = Portent.Named(id);
        if (p == null) UiSound("omen-lower"); // clearing a socket
        else UiNew(p.Side == PortentSide.Mercy ? "mercy-raise" : "omen-raise", "omen-raise");
    }

    void ChooseArt(string id)
    {
        // Choosing the art that is already chosen clears it.
        settings.RoadArt = settings.RoadArt == id ? "" : id;
        SaveSettings();
        UiNew(settings.RoadArt == "" ? "omen-lower" : "omen-raise", "omen-raise");
    }

    /// <summary>Lay this phase's board on every phase of the encounter — the board tool's own
    /// "copy this road" reflex, here for the simple case of a stop you want everywhere.</summary>
    void CopyStopEverywhere()
    {
        var stop = LaidRoad.At(roadStop);
        // Every phase gets the same stop as the selected one.
        SaveRoad(new OmenRoad(Enumerable.Repeat(stop, RoadPhases)));
        UiSound("omen-raise");
    }

    void ClearRoad()
    {
        SaveRoad(OmenRoad.Empty);
        UiSound("omen-lower");
    }

    // ─── keyboard ────────────────────────────────────────────────────────────
    bool RoadKey(Keys key)
    {
        if (page is not "road") return false;
        if (CardsOn) return CardKey(key);
        var phases = RoadPhases;
        if (key is Keys.Left or Keys.Right)
        {
            var way = key == Keys.Left ? -1 : 1;
            // Row 3 is the art row, where left and right move the art focus. Otherwise they move
            // the phase, wrapping at both ends.
            if (roadSocket == 3) ChooseArtFocus(way); else roadStop = (roadStop + way + phases) % phases;
            return FocusMoved();
        }
        if (key is Keys.Up or Keys.Down)
        {
            // The art row exists only when arts are offered. Up adds rows - 1, which acts as -1
            // under the modulo.
            var rows = RoadArts ? 4 : 3;
            roadSocket = (roadSocket + (key == Keys.Up ? rows - 1 : 1)) % rows;
            return FocusMoved();
        }
        // Enter acts on the board only when no button holds keyboard focus. Otherwise the key is
        // left unhandled here.
        if (key == Keys.Space || (key == Keys.Enter && keyboardFocus < 0))
        {
            // The art focus is clamped so the index stays inside the list.
            if (roadSocket == 3) ChooseArt(Art.All[Math.Clamp(artFocus, 0, Art.All.Count - 1)].Id);
            else StepSocket(roadStop, roadSocket, 1);
            return true;
        }
        // Back and Delete act only on the three socket rows, never on the art row.
        if (key == Keys.Back && roadSocket < 3) { StepSocket(roadStop, roadSocket, -1); return true; }
        if (key == Keys.Delete && roadSocket < 3) { SetSocket(LaidRoad, roadStop, roadSocket, ""); return true; }
        return false;
    }

    bool FocusMoved()
    {
        keyboardFocus = -1;
        UiSound("ui-focus");
        return true;
    }

    void ChooseArtFocus(int step) => artFocus = (artFocus + step + Art.All.Count) % Art.All.Count;

    static string PortentLine(Portent p, RoadTuning n) => p.Id switch
    {
        "regrowth" => $"Each hit mends {NumberText.Percent(n.RegrowthMend)} of the layer that's up.",
        "hunger" => $"After {NumberText.Plain(n.HungerWait)} s without a close dodge, the layer that's up regrows {NumberText.Percent(n.HungerRate)} a second.",
        "narrow_weave" => $"Close dodges count only within {NumberText.Plain(n.NarrowBand)} of a shot's edge (usually {NumberText.Plain(14.0)}).",
        "ricochet" => "Shots bounce once off the arena's edge.",
        "long_shadows" => $"Afflictions last {NumberText.Plain(n.ShadowsScale)}x as long.",
        "lingering_ground" => $"Spent ground marks stay live {NumberText.Plain(n.LingerSeconds)} s longer.",
        "restless" => $"The boss drifts {NumberText.Percent(n.RestlessScale - 1)} wider between attacks.",
        // The three marked mercies (Book 9): the player's dodge band, made wider; the boss's layer
        // heads, started broken; the steady-hit grace, made real at the origin's full reward.
        "wide_weave" => $"Close dodges count within {NumberText.Plain(n.WideBand)} of a shot's edge.",
        "kindled_ward" => $"Each phase's shell starts {NumberText.Percent(n.KindledHead)} broken.",
        "steady_chain" => "The first hit in each phase leaves Resonance standing.",
        _ => $"Afflictions last {NumberText.Plain(n.GentleScale)}x as long.",
    };

    static string Factor(double factor) => string.Create(CultureInfo.InvariantCulture, $"x{factor:0.00}");

    void DrawRoadBoard()
    {
        // Cards-first broken-player revision (Book 9): the board that once ran edge to edge
        // becomes the card sleeves' dialect — the same parchment panel on the scene with a
        // three-point table, sunk and inked (pivot E.5.1, E.5.3) — with the board's contents
        // beneath, untouched. Classic play keeps its own smaller form.
        if (CardsOn) { DrawCardBoard(); return; }
        buttonsInteractive = true;
        var tuning = Tunables.Current;
        var road = LaidRoad;
        var rules = ChosenRoad();
        canvas.Rect(RoadPanel, Canvas.WithOpacity(RoadFill, 0.95f));
        canvas.Border(RoadPanel, RoadEdge, 1);
        canvas.Rect(RoadPanel with { Height = 3 }, ArenaRenderer.ShellColor);    // the sleeves' shell edge
        var boss = catalog.Encounters[settings.Encounter];
        Text("THE OMEN ROAD", 66, 146, 24, ArenaRenderer.ShellColor, bold: true);
        Text(canvas.Fit(boss.Name.ToUpperInvariant(), 400, 14), 300, 153, 14, NoteInk, bold: true);
        Text("Lay Omens and Mercies along the fight, phase by phase. Each phase pays its own multiplier; Omens pay only for a clear.", 66, 182, CapSize, NoteInk);
        DrawRoadStops(road, rules, boss);
        DrawRoadDetail(road, tuning.Road);
        if (RoadArts) DrawArtChoice(tuning.Arts);
        DrawRoadSummary(road, rules);
        Button("<  BACK  (ESC)", new Rectangle(66, 680, 190, 36), BackPage, false, true, true, CapSize, ArenaRenderer.ShellColor);
        Button("COPY TO EVERY PHASE", new Rectangle(470, 680, 220, 36), CopyStopEverywhere, false, false, !road.At(roadStop).IsClear, CapSize);
        Button("CLEAR ROAD", new Rectangle(702, 680, 150, 36), ClearRoad, false, false, !road.IsEmpty, CapSize);
        Button("START THE RUN  >", new Rectangle(1000, 680, 220, 36), BeginFromBoard, false, false, !road.IsEmpty, CapSize);
        PageGuideButton("road", new Rectangle(1178, 142, 36, 32));
        DrawPageGuide();
    }

    void DrawRoadStops(OmenRoad road, RoadRules rules, Encounter boss)
    {
        const int gap = RosterGap;
        var phases = boss.Phases.Length;
        var left = 66;
        var toRight = 1148;          // the card sleeves' right edge
        // Each box is at most 200 wide, or an even share of 1148 after the gaps. Three phases get
        // 200 each whenever the gap is at most 274.
        var width = Math.Min(200, (toRight - gap * (phases - 1)) / phases);
        var total = width * phases + gap * (phases - 1);
        var x = left + (toRight - total) / 2;   // centered: no blank third of the sleeves
        var y = 212;
        // The quest line first, then the milestones sit on it, EXCEPT this phase's own — the selection
        // keeps its solid border and nothing passes through it (broken-player-4, item 6).
        canvas.Rect(new Rectangle(x + width / 2, y + 96, total - width, 2), RoadLine);
        for (var phase = 0; phase < phases; phase++)
        {
            var box = new Rectangle(x + phase * (width + gap), y, width, 196);   // three sockets + its ×factor
            // The board shows what each phase pays on a clear.
            DrawMilestone(box, phase, boss.Phases[phase].Name, road.At(phase), rules.PaysAt(phase, true));
        }
    }

    void DrawMilestone(Rectangle box, int phase, string name, RoadStop stop, double pays)
    {
        // The phase is highlighted only while focus is on the socket rows, not the art row.
        var selected = roadStop == phase && roadSocket < 3;
        canvas.Rect(box, SocketFill);
        canvas.Border(box, selected ? ArenaRenderer.ShellColor : RoadEdge, selected ? 2 : 1);
        Text((phase + 1).ToString(), box.X + RosterGap, box.Y + 6, 16, selected ? ArenaRenderer.ShellColor : Canvas.Muted, bold: true);
        Text(canvas.Fit(name.ToUpperInvariant(), box.Width - 40, CapSize), box.X + 30, box.Y + 9, CapSize, Canvas.TextColor, bold: true);
        for (var socket = 0; socket < 3; socket++)
        {
            // Sockets are 38 px tall on a 44 px pitch, leaving the bottom of the 196 px box for
            // the factor.
            var slot = new Rectangle(box.X + 8, box.Y + 32 + socket * 44, box.Width - 16, 38);
            DrawSocket(slot, phase, socket, InSocket(stop, socket));
        }
        var ink = pays > 1.000000001 ? OmenInk : pays < 0.999999999 ? MercyInk : Canvas.TextColor;
        TextRightTo(Factor(pays), box.Right - RosterGap, box.Bottom - 26, 14, ink);
        Text("PAYS", box.X + RosterGap, box.Bottom - 23, CapSize, Canvas.Muted, bold: true);
    }
}
