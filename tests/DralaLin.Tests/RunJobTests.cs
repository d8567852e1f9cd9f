/*
 * Builds runs the way the game does and reads back what RunStore keeps from them. Play drives a
 * Simulation with no input until death or completion while an AchievementTracker watches each
 * step, and returns the run with its feats. Save hands that result to RunStore.Save, always under
 * the same player name, so the archive, standings, progress and achievements for that player can
 * be checked. Each Store call makes a new folder, so no two stores share runs.
 */
using System.Text.Json.Nodes;
using DralaLin.Core;
using DralaLin.Services;
using Xunit;

namespace DralaLin.Tests;

/// <summary>
/// The jobs around a fight as the game joins them: the choices kept in the settings file, the run
/// built from them the way BeginRun builds it, and RunStore's archive, boards and progress read
/// back the way the results, LEADERBOARD and PAST RUNS pages read them.
/// </summary>
public class RunJobTests
{
    static readonly Catalog Catalog = FightTests.Catalog;
    /// <summary>
    /// Passed as the invalid reason to make a saved Challenge run unranked.
    /// </summary>
    const string Paused = "Paused challenge — not ranked.";

    static string Folder() => Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// The store is given the test catalog as its Content.
    /// </summary>
    static RunStore Store() => new(Folder()) { Content = Catalog };

    static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>The rules RunRulesFor gives a paid run.</summary>
    static RunRules Paid(RunMode mode, OmenRoad? road = null, string art = "") =>
        RunRules.Fresh(Tunables.Current, mode, markTuned: true, road, art);

    /// <summary>Plays standing still to the end with the game's achievement tracker watching; a
    /// kept player is healed every step, so the fight runs on past the hits.</summary>
    static (Simulation Run, JsonObject Feats) Play(string boss, RunRules rules, bool kept = false)
    {
        var s = new Simulation(Catalog, boss, rules);
        var tracker = new AchievementTracker();
        tracker.Begin(s, Outfit.Empty);
        while (!s.Dead && !s.Complete)
        {
            // Healing to full before every step keeps the player alive, so the fight ends by
            // completion rather than death.
            if (kept) s.Hp = s.MaxHp;
            s.Update(Simulation.Step, default, false);
            tracker.Observe();
        }
        return (s, tracker.Feats());
    }

    /// <summary>
    /// An empty invalid reason leaves the run free to rank; the tempo is 1.
    /// </summary>
    static JsonObject Save(RunStore store, (Simulation Run, JsonObject Feats) played, string invalid = "") =>
        store.Save(played.Run, NewId(), "Wren", true, 1, invalid, false, played.Feats);

    [Fact]
    public void TheChosenBossModeAndArtAreWhatTheNextRunPlays()
    {
        var folder = Folder();
        var chosen = Settings.Load(folder, Catalog);
        (chosen.Encounter, chosen.Mode, chosen.Art) = ("void", "arts", "recall");
        chosen.Save(folder);
        var kept = Settings.Load(folder, Catalog);
        var s = new Simulation(Catalog, kept.Encounter, Paid(RunModes.Parse(kept.Mode), null, kept.Art));
        Assert.Equal("The Cosmic Jellyfish", s.Encounter.Name);
        Assert.Equal(Art.Recall, s.Arts!.Chosen);
        // The run's ruleset reads back as an Arts ruleset.
        Assert.True(RunRules.OfMode(RunStore.Ruleset(s), RunMode.Arts));
    }

    [Fact]
    public void StaleChoicesInTheSettingsFileLoadAsPlayableOnes()
    {
        var folder = Folder();
        var stale = Settings.Load(folder, Catalog);
        (stale.Encounter, stale.Mode, stale.Art, stale.Tempo, stale.Phase) = ("colossus", "versus", "sparkle", 3, 40);
        stale.Save(folder);
        var kept = Settings.Load(folder, Catalog);
        // Stale values load as playable ones: "versus" becomes challenge, "sparkle" becomes hush,
        // tempo 3 becomes 1.0, and phase 40 becomes 6.
        Assert.Equal(("challenge", "hush", 1.0, 6), (kept.Mode, kept.Art, kept.Tempo, kept.Phase));
    }

    [Fact]
    public void PracticeStartsAtTheKeptPhaseWithTheKeptStatsAndLoopsItUnranked()
    {
        var folder = Folder();
        var set = Settings.Load(folder, Catalog);
        (set.Mode, set.Phase, set.Health, set.Tempo, set.Loop, set.NoDeath) = ("practice", 2, 1200, 1.25, true, true);
        set.Save(folder);
        var p = Settings.Load(folder, Catalog);
        // Seed 27, with the kept phase, stats, no-death and loop choices passed straight in.
        var s = new Simulation(Catalog, p.Encounter, RunRules.Fresh(Tunables.Current, RunMode.Practice, markTuned: true, null, p.PracticeArt),
            27, p.Phase, p.Stats, p.NoDeath, p.Loop);
        Assert.Equal(("Powder kegs", 1200.0), (s.Phase.Name, s.MaxHp));
        // The time runs twice through the ready time and the phase, plus one second. Looping keeps
        // the phase index at 2 while two completions are recorded, and no-death keeps the player
        // alive.
        FightTests.Run(s, 2 * (Simulation.ReadySeconds + s.Phase.Duration) + 1);
        Assert.Equal((2, false), (s.PhaseIndex, s.Dead));
        Assert.Equal(2, s.Results.Count(r => r.Completed));
        // Passing false for ranked gives the practice reason.
        var report = Store().Save(s, NewId(), "Wren", false, p.Tempo, "");
        Assert.Equal("Practice run — not ranked.", report["unranked_reason"]!.GetValue<string>());
    }

    [Fact]
    public void ARefusedCardLeavesTheLaidRoadAndItsPayAsTheyWere()
    {
        var road = OmenRoad.Empty.With(0, RoadStop.Of([Portent.NarrowWeave.Id]));
        var before = new RoadRules(road, Tunables.Current.Road, Tunables.Current.Rewards, 0).PaysAt(0, cleared: true);
        // The board's test for the Mercy socket: the stop built with the card must still hold it.
        var tried = RoadStop.Of(road.At(0).Omens, Portent.WideWeave.Id);
        Assert.False(tried.Has(Portent.WideWeave));
        Assert.True(before > 1);
        var s = new Simulation(Catalog, "pirate", Paid(RunMode.Road, road));
        Assert.Equal(road.Key, s.Rules.Combo);
        // The run built from that road pays exactly what the laid road paid before the refused
        // card.
        Assert.Equal(before, s.Rules.Road!.PaysAt(0, cleared: true));
    }

    [Fact]
    public void APausedChallengeIsArchivedButOnlyTheUnpausedOneRanks()
    {
        var store = Store();
        var paused = Save(store, Play("pirate", Paid(RunMode.Challenge)), Paused);
        var plain = Save(store, Play("pirate", Paid(RunMode.Challenge)));
        Assert.Equal((false, Paused), (paused["ranked"]!.GetValue<bool>(), paused["unranked_reason"]!.GetValue<string>()));
        var board = store.Standings("pirate", RunStore.BoardRuleset("pirate", RunMode.Challenge));
        // Only the unpaused run reaches the standings.
        Assert.Equal([plain["run_id"]!.GetValue<string>()], board.Select(row => row.Id));
        // The archive lists the newest run first, so the plain run saved second comes before the
        // paused one.
        Assert.Equal([plain["run_id"]!.GetValue<string>(), paused["run_id"]!.GetValue<string>()], store.Archive().Select(r => r["run_id"]!.GetValue<string>()));
    }

    [Fact]
    public void TheResultsReadPhasesAuraAndPerformanceOffTheSavedRun()
    {
        var store = Store();
        var played = Play("duel", Paid(RunMode.Challenge), kept: true);
        var report = Save(store, played);
        Assert.All(RunPresentation.Phases(played.Run.Encounter, report), phase => Assert.Equal("CLEAR", phase.Status));
        long before = report["aura_before"]!.GetValue<long>(), earned = report["points_awarded"]!.GetValue<long>();
        Assert.True(earned > 0);
        // aura_after is aura_before plus points_awarded, and the player's stored balance matches
        // it.
        Assert.Equal(before + earned, report["aura_after"]!.GetValue<long>());
        Assert.Equal(before + earned, store.Progress("Wren").Balance);
        Assert.Equal((played.Run.Hits, played.Run.Damage), (report["hits"]!.GetValue<int>(), report["damage"]!.GetValue<double>()));
    }

    [Fact]
    public void ADeathEndsTheBreakdownOnAPartialPhase()
    {
        var played = Play("pirate", Paid(RunMode.Challenge));
        var report = Save(Store(), played);
        // Standing still dies in the first phase, leaving it PARTIAL and the three after it
        // UNREACHED.
        Assert.Equal(["PARTIAL", "UNREACHED", "UNREACHED", "UNREACHED"],
            RunPresentation.Phases(played.Run.Encounter, report).Select(phase => phase.Status));
    }

    [Fact]
    public void ExportWritesTheArchivedReportBesideLastRun()
    {
        var store = Store();
        var report = Save(store, Play("pirate", Paid(RunMode.Challenge)));
        // Export returns a path in the export folder, where run-{id}.json is written;
        // last_run.json lies one level above it.
        string id = report["run_id"]!.GetValue<string>(), folder = Path.GetDirectoryName(store.Export(id))!;
        var exported = JsonNode.Parse(File.ReadAllText(Path.Join(folder, $"run-{id}.json")))!;
        var last = JsonNode.Parse(File.ReadAllText(Path.Join(folder, "..", "last_run.json")))!;
        Assert.Equal((id, id), (exported["run_id"]!.GetValue<string>(), last["run_id"]!.GetValue<string>()));
        // An id missing from the archive fails with this message.
        Assert.Equal("The requested run is not in the archive.", Assert.Throws<InvalidDataException>(() => store.Export(NewId())).Message);
        // An id shaped like a relative path is rejected too.
        Assert.ThrowsAny<Exception>(() => store.Export("../last_run"));
    }

    [Fact]
    public void ACleanDuelClearUnlocksItsAchievementsOnThePage()
    {
        var store = Store();
        var report = Save(store, Play("duel", Paid(RunMode.Challenge), kept: true));
        var gains = AchievementGains.FromReport(report);
        Assert.Equal(["clear_duel", "nomercy_duel"], gains.Unlocked.Order());
        var page = store.Achievements("Wren").Where(a => a.Unlocked).Select(a => (a.Def.Id, a.RunId));
        Assert.Equal([("clear_duel", report["run_id"]!.GetValue<string>()), ("nomercy_duel", report["run_id"]!.GetValue<string>())], page.Order());
    }

    [Fact]
    public void UndeadJackWakesForAnUnpausedDuelClearButNotAPausedOne()
    {
        var (paused, clean) = (Store(), Store());
        Save(paused, Play("duel", Paid(RunMode.Challenge), kept: true), Paused);
        Save(clean, Play("duel", Paid(RunMode.Challenge), kept: true));
        // Only the unpaused clear sets the Cursed flag.
        Assert.Equal((false, true), (paused.Progress("Wren").Cursed, clean.Progress("Wren").Cursed));
    }
}
