/*
 * Holds the shared shipped Catalog and the Live and Run stepping helpers that the other test
 * classes import with using static. The tests here check core fight rules with fixed steps: the
 * arena wall, hits and the dodge chain, phase results and scoring, the No-Death option, summary
 * keys, and replay verification of a recorded run.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DralaLin.Core;
using Xunit;

namespace DralaLin.Tests;

/// <summary>The fight as the game runs it: the shipped catalog, `new Simulation`, fixed steps.</summary>
public class FightTests
{
    /// <summary>
    /// Loaded once per test run and reused by every class that reads FightTests.Catalog.
    /// </summary>
    internal static readonly Catalog Catalog = Catalog.Load();

    /// <summary>Steps until the READY count is over.</summary>
    internal static Simulation Live(Simulation s)
    {
        while (s.Countdown > 0) s.Update(Simulation.Step, default, false);
        return s;
    }

    /// <summary>
    /// The number of steps is seconds divided by Step, rounded; stepping stops early once the
    /// player is dead or the run is complete, and move is applied on every step.
    /// </summary>
    internal static void Run(Simulation s, double seconds, Vec move = default)
    {
        for (int i = 0; i < (int)Math.Round(seconds / Simulation.Step) && !s.Dead && !s.Complete; i++)
            s.Update(Simulation.Step, move, false);
    }

    [Fact]
    public void MovingKeepsThePlayerInTheArena()
    {
        var s = Live(new Simulation(Catalog, "pirate", null, 27));
        var start = s.Player;
        Run(s, 0.5, new Vec(1, 0));
        // With a precision of 0 the position must match speed times 0.5 s to the nearest whole
        // unit.
        Assert.Equal(start.X + s.Stats.MoveSpeed * 0.5, s.Player.X, 0);
        Run(s, 5, new Vec(1, 0));
        // Five more seconds pin the centre at RoomHalf minus PlayerRadius, so the player's body
        // stays inside the wall.
        Assert.Equal(Measures.RoomHalf - Measures.PlayerRadius, s.Player.X, 6);
    }

    [Fact]
    public void ABulletHitCostsHealthAndBreaksTheChain()
    {
        var s = Live(new Simulation(Catalog, "pirate", null, 27));
        s.Boss = new Vec(0, -4000);
        // Starting the chain at 1 lets the test see the hit reset it.
        s.AwardGraze(new Vec(10, 0), new Vec(0, 1));
        Assert.Equal(1, s.DodgeChain);
        // The bullet starts 40 units above the player and moves down at 200 units per second, so
        // it arrives at about 0.2 s, well inside the 0.5 s run.
        s.Bullets.Add(new Bullet(s.Player + new Vec(0, -40), new Vec(0, 200), "pistol"));
        Run(s, 0.5);
        var pistol = Catalog.Shots["pistol"];
        Assert.Equal(1, s.Hits);
        Assert.Equal(0, s.DodgeChain);
        // The player must have lost at least damage minus defense, less 5 units of slack.
        Assert.True(s.Hp < s.MaxHp - (pistol.Damage - s.Stats.Defense) + 5);
        Assert.Equal(-250, s.Score()["hits"]);
    }

    [Fact]
    public void ACloseDodgeExtendsTheChainAndPaysTheMultiplier()
    {
        var s = Live(new Simulation(Catalog, "pirate", null, 27));
        s.Boss = new Vec(0, -4000);
        // Five units outside the hit radius, each shot passes close but does not hit.
        var band = Simulation.HitRadius(Catalog.Shots["pistol"]) + 5;
        for (int i = 0; i < 3; i++)
        {
            s.Bullets.Add(new Bullet(s.Player + new Vec(band, -60), new Vec(0, 300), "pistol"));
            Run(s, 0.5);
        }
        Assert.Equal(0, s.Hits);
        Assert.Equal(3, s.Grazes);
        Assert.Equal(3, s.DodgeChain);
        Assert.Equal(25 + 50, s.Score()["chain"]);
        Run(s, 4);
        // After four seconds with no new close dodge, the chain drops to zero.
        Assert.Equal(0, s.DodgeChain);
    }

    [Fact]
    public void APhaseEndsIntoResultsAndTheRunCompletes()
    {
        // No-Death: Jack's aimed shots find a player who stands still.
        var s = new Simulation(Catalog, "pirate", null, 27, 0, null, true);
        var phases = s.Encounter.Phases;
        // The countdown plus the first phase's duration plus 0.1 s lands just inside phase 1.
        Run(s, Simulation.ReadySeconds + phases[0].Duration + 0.1);
        Assert.Equal(1, s.PhaseIndex);
        Assert.True(s.Results[0].Completed);
        Assert.Equal(phases[0].Duration, s.Results[0].Seconds, 1);
        // Run stops as soon as Complete is set, so 1000 s is only an upper bound.
        Run(s, 1000);
        Assert.True(s.Complete);
        Assert.Equal(phases.Length, s.Results.Count);
        var score = s.Score();
        Assert.Equal(5000, score["clear"]);
        Assert.Equal(s.Hits == 0 ? 5000 : 0, score["hitless"]);
        Assert.Equal(phases.Length * 1000, score["phases"]);
    }

    [Fact]
    public void LethalDamageEndsTheRunUnlessNoDeath()
    {
        var s = Live(new Simulation(Catalog, "pirate", null, 27));
        // 5000 damage is lethal in a normal run; with No-Death the same damage counts as a near
        // death instead.
        s.DamagePlayer(5000);
        Assert.True(s.Dead);
        var practice = Live(new Simulation(Catalog, "pirate", null, 27, 0, null, true));
        practice.DamagePlayer(5000);
        Assert.False(practice.Dead);
        Assert.Equal(1, practice.NearDeaths);
    }

    [Fact]
    public void ScoreAndSummaryCarryTheKeysTheReportReads()
    {
        var s = Live(new Simulation(Catalog, "pirate", RunRules.Fresh(Tunables.Shipped, RunMode.Challenge), 27));
        Run(s, 2);
        Assert.Equal(["survival", "grazes", "chain", "phases", "clear", "hitless", "hits", "total"], s.Score().Keys);
        var summary = JsonSerializer.SerializeToNode(s.Summary(), Catalog.Json)!.AsObject();
        foreach (var key in new[] { "encounter", "encounter_name", "outcome", "hits", "grazes", "damage", "best_dodge_chain",
                     "best_streak", "ward_breaks", "shell_breaks", "arts_used", "art", "combo", "seed", "start_phase", "loop", "no_death" })
            Assert.True(summary.ContainsKey(key), key);
        Assert.Equal("pirate", (string)summary["encounter"]!);
        Assert.Equal(s.Encounter.Phases[0].Name, (string)summary["phases"]![0]!["name"]!);
    }

    [Fact]
    public void ReplayAcceptsARecordedRunAndRefusesATamperedOne()
    {
        var rules = RunRules.Fresh(Tunables.Shipped, RunMode.Challenge, true);
        var s = new Simulation(Catalog, "pirate", rules, 27);
        var inputs = new RunInputs();
        var clock = DateTime.UnixEpoch;
        for (int tick = 0; !s.Dead && !s.Complete; tick++)
        {
            // The sideways direction flips every 240 ticks, so the player sweeps back and forth.
            int across = tick / 240 % 2 == 0 ? 1 : -1;
            // Each tick records the step and a frame whose clock advances by Step from the Unix
            // epoch, alongside the same movement fed to Update.
            inputs.Step(across, 0, 0, 2.4, 0);
            inputs.Frame(Simulation.Step, Simulation.Step, clock = clock.AddSeconds(Simulation.Step));
            s.Update(Simulation.Step, Measures.ScreenMovement(across, 0, 0), false);
        }
        var report = JsonSerializer.SerializeToNode(s.Summary(), Catalog.Json)!.AsObject();
        // Mode, ruleset and score are added so the report carries everything Check compares.
        report["mode"] = "challenge";
        report["ruleset"] = RunReplay.RulesetOf(s);
        report["score"] = JsonSerializer.SerializeToNode(s.Score());
        // Both are read back from text, as the board reads a saved report.
        var json = JsonNode.Parse(inputs.ToJson().ToJsonString())!;
        report = JsonNode.Parse(report.ToJsonString())!.AsObject();
        // Check replays the recorded inputs against the report; on failure the joined differences
        // become the assertion message.
        var verdict = RunReplay.Check(Catalog, Tunables.Shipped, report, json);
        Assert.True(verdict.Result == "match", string.Join("; ", verdict.Differences));
        // Three extra grazes in the report no longer match the replay.
        report["grazes"] = s.Grazes + 3;
        Assert.Equal("mismatch", RunReplay.Check(Catalog, Tunables.Shipped, report, json).Result);
    }
}
