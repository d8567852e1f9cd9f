/*
 * xUnit tests that build a seeded fight against the "pirate" boss and drive it through grazes, art
 * use, damage and the Run helper imported from FightTests, then check the Aura Ward, arts, the
 * ricochet omen and afflictions. Each test builds its own Simulation through Fight, so no state is
 * shared between tests.
 */
using DralaLin.Core;
using Xunit;
using static DralaLin.Tests.FightTests;

namespace DralaLin.Tests;

/// <summary>The Aura Ward, the arts, the road's omens and the afflictions, as a run plays them.</summary>
public class WardAndArtTests
{
    /// <summary>
    /// Builds a fresh Simulation from the shipped tunables with the given mode, optional road and
    /// art, passes noDeath through, and hands it to Live before returning it.
    /// </summary>
    static Simulation Fight(RunMode mode, OmenRoad? road = null, string art = "", bool noDeath = false) =>
        Live(new Simulation(FightTests.Catalog, "pirate", RunRules.Fresh(Tunables.Shipped, mode, false, road, art), 27, 0, null, noDeath));

    /// <summary>
    /// Each pass awards one graze at the same spot and direction; the crescendo test relies on four
    /// calls leaving a dodge chain of four.
    /// </summary>
    static void Dodge(Simulation s, int times)
    {
        for (int i = 0; i < times; i++) s.AwardGraze(new Vec(12, 0), new Vec(0, 1));
    }

    [Fact]
    public void AChainStrikesTheShellThenTheCoreAndAShatterEndsThePhase()
    {
        var s = Fight(RunMode.Challenge, noDeath: true);
        Assert.True(s.WardOn);
        var breaks = new List<ShellBreak>();
        s.ShellShattered += breaks.Add;
        while (s.ShellHolds) Dodge(s, 1);
        Assert.Single(breaks);
        Assert.True(s.Staggered);
        // Breaking the shell takes exactly the shell's share off the ward, to six decimal places.
        Assert.Equal(s.WardMax - s.ShellMax, s.Ward, 6);
        while (!s.WardBroken) Dodge(s, 1);
        var ward = Tunables.Shipped.Ward;
        Assert.Equal(1, s.WardBreaks);
        // A broken ward cuts the phase to MinShare of its full length.
        Assert.Equal(s.PhaseLength * ward.MinShare, s.PhaseEndsAt, 6);
        // The phase score is the shell points plus the break points.
        Assert.Equal(ward.ShellPoints + ward.BreakPoints, s.Score()["phases"]);
        Run(s, s.PhaseEndsAt + 0.1);
        Assert.Equal(1, s.PhaseIndex);
        Assert.True(s.Results[0].WardBroken && s.Results[0].Completed);
        Assert.Equal(s.PhaseLengthOf(0) * ward.MinShare, s.Results[0].Seconds, 1);
    }

    [Fact]
    public void AShortChainGlancesOffTheBareCore()
    {
        var s = Fight(RunMode.Challenge);
        while (s.ShellHolds) Dodge(s, 1);
        // Resetting the chain makes the following grazes build up from nothing against the bare
        // core.
        s.ResetChain("reset");
        var glances = new List<WardGlance>();
        s.WardGlanced += glances.Add;
        double before = s.Ward;
        // CoreResonance minus one grazes only glance off and leave the ward unchanged; the next
        // graze is the one that lands.
        Dodge(s, Tunables.Shipped.Ward.CoreResonance - 1);
        Assert.Equal(before, s.Ward);
        Assert.Equal(Tunables.Shipped.Ward.CoreResonance - 1, glances.Count);
        Dodge(s, 1);
        Assert.True(s.Ward < before);
    }

    [Fact]
    public void EachArtDoesWhatTheGuideSaysAndAnEmptyMeterRefuses()
    {
        var hush = Fight(RunMode.Arts, art: "hush");
        // With the boss moved far off and the meter still empty, UseArt returns false.
        hush.Boss = new Vec(0, -4000);
        Assert.False(hush.UseArt());
        // One shot sits 30 units from the player and one sits 300 units away, and only the near
        // one is hushed.
        hush.Bullets.Add(new Bullet(hush.Player + new Vec(30, 0), default));
        hush.Bullets.Add(new Bullet(hush.Player + new Vec(300, 0), default));
        hush.ArtMeter = hush.Arts!.Full;
        Assert.True(hush.UseArt());
        Assert.Equal(1, hush.ShotsHushed);
        Assert.Single(hush.Bullets);
        Assert.Equal(0, hush.ArtMeter);

        var recall = Fight(RunMode.Arts, art: "recall");
        var from = recall.Player;
        Run(recall, 3, new Vec(1, 0));
        recall.ArtMeter = recall.Arts!.Full;
        var spot = recall.RecallSpot!.Value;
        // After moving right for three seconds, the recall spot lies between the start and the
        // current position.
        Assert.True(spot.X > from.X && spot.X < recall.Player.X);
        Assert.True(recall.UseArt());
        Assert.Equal(spot, recall.Player);

        var crescendo = Fight(RunMode.Arts, art: "crescendo");
        Dodge(crescendo, 4);
        crescendo.ArtMeter = crescendo.Arts!.Full;
        double shell = crescendo.Shell, strike = crescendo.CrescendoStrike;
        Assert.True(crescendo.UseArt());
        // Crescendo takes CrescendoStrike off the shell and leaves the four-graze chain in place.
        Assert.Equal(shell - strike, crescendo.Shell, 6);
        Assert.Equal(4, crescendo.DodgeChain);

        var feint = Fight(RunMode.Arts, art: "feint");
        feint.ArtMeter = feint.Arts!.Full;
        Assert.True(feint.UseArt());
        Run(feint, 0.5, new Vec(-1, 0));
        // While the feint lasts, the aim stays apart from the player and catches up once
        // FeintSeconds have passed.
        Assert.NotEqual(feint.Player, feint.Aim);
        Run(feint, feint.Arts.FeintSeconds, new Vec(-1, 0));
        Assert.Equal(feint.Player, feint.Aim);
    }

    [Fact]
    public void RicochetTurnsAShotBackIntoTheArena()
    {
        var s = Fight(RunMode.Road, OmenRoad.Parse("ricochet"));
        var rebounds = new List<Rebound>();
        s.ShotRebounded += rebounds.Add;
        // The shot starts at y 480 moving down at 300 per second; within 0.3 seconds it rebounds
        // upward and ends inside RoomHalf.
        var shot = new Bullet(new Vec(0, 480), new Vec(0, 300));
        s.Bullets.Add(shot);
        Run(s, 0.3);
        Assert.Single(rebounds);
        Assert.True(shot.Velocity.Y < 0 && shot.Pos.Y < Measures.RoomHalf);
    }

    [Fact]
    public void SlowAndGildedSlowThePlayerAndCurseAddsAQuarter()
    {
        var s = Fight(RunMode.Challenge);
        s.Boss = new Vec(0, -4000);
        s.DamagePlayer(100, false, "gilded", 5);
        s.DamagePlayer(100, false, "slow", 5);
        var start = s.Player;
        Run(s, 0.5, new Vec(1, 0));
        // Gilded and slow together leave 0.55 of MoveSpeed, so half a second covers MoveSpeed
        // times 0.275, checked to whole units.
        Assert.Equal(s.Stats.MoveSpeed * 0.55 * 0.5, s.Player.X - start.X, 0);
        s.DamagePlayer(100, false, "curse", 5);
        s.DamagePlayer(100);
        // Curse scales damage after defense by 1.25; with defense 20, a 100-point hit gives 80
        // times 1.25, which is 100.
        Assert.Equal((int)Math.Round((100 - s.Stats.Defense) * 1.25), s.LastDamage);
    }
}
