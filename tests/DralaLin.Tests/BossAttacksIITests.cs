using DralaLin.Core;
using Xunit;

namespace DralaLin.Tests;

/// <summary>
/// King Midas, the Dead Man's Duel and Undead Captain Jack through the real core: two fights with
/// the same seed run side by side, one player standing in the signature attack and one in its safe
/// place.
/// </summary>
public class BossAttacksIITests
{
    static readonly Catalog Catalog = FightTests.Catalog;

    /// <summary>One step with the player held at a spot and kept alive, so only the attack under test
    /// decides what is counted.</summary>
    static void Hold(Simulation s, Vec at)
    {
        s.Player = at;
        s.Hp = s.MaxHp;
        s.Update(Simulation.Step, default, false);
    }

    /// <summary>Counts the hits one kind of attack lands.</summary>
    static Func<int> Hits(Simulation s, string source)
    {
        int hits = 0;
        s.PlayerHurt += hit => hits += hit.Source == source ? 1 : 0;
        return () => hits;
    }

    [Fact]
    public void TheSunwallSparesOnlyTheShade()
    {
        var shaded = new Simulation(Catalog, "midas", null, 27, 4);
        var sunlit = new Simulation(Catalog, "midas", null, 27, 4);
        var (shadedHits, sunlitHits) = (Hits(shaded, "decree"), Hits(sunlit, "decree"));
        var start = shaded.Player;
        while (shaded.RoyalDecrees.Count == 0)
        {
            Hold(shaded, start);
            Hold(sunlit, start);
        }
        var decree = shaded.RoyalDecrees[0];
        // Announced from the king, its fuse still burning: the headline reads ROYAL DECREE.
        Assert.Equal(shaded.Boss, decree.Pos);
        Assert.True(decree.Age < decree.Delay);
        var shade = decree.Pos + Vec.Direction(decree.Angle) * 250;
        var open = new[] { 1.3, -1.3 }.Select(turn => decree.Pos + Vec.Direction(decree.Angle + turn) * 250).MaxBy(at => at.Y);
        while (shaded.RoyalDecrees.Contains(decree))
        {
            Hold(shaded, shade);
            Hold(sunlit, open);
        }
        Assert.Equal(0, shadedHits());
        Assert.Equal(1, sunlitHits());
    }

    [Fact]
    public void TheTideGapSparesAndTheFinalBroadsideDecidesTheDuel()
    {
        var rules = RunRules.Fresh(Tunables.Shipped, RunMode.Challenge);
        var inGap = new Simulation(Catalog, "duel", rules, 27);
        var swept = new Simulation(Catalog, "duel", rules, 27);
        var (gapHits, sweptHits) = (Hits(inGap, "tide"), Hits(swept, "tide"));
        var start = inGap.Player;
        while (inGap.DuelTides.Count == 0)
        {
            Hold(inGap, start);
            Hold(swept, start);
        }
        var tide = inGap.DuelTides[0];
        double away = tide.Gap + (tide.Gap < 0 ? 250 : -250);
        var (gap, wet) = tide.Axis == 0 ? (new Vec(0, tide.Gap), new Vec(0, away)) : (new Vec(tide.Gap, 0), new Vec(away, 0));
        while (inGap.DuelTides.Contains(tide))
        {
            Hold(inGap, gap);
            Hold(swept, wet);
        }
        Assert.Equal(0, gapHits());
        Assert.Equal(1, sweptHits());
        while (!inGap.Complete) Hold(inGap, start);

        // The last stand has no ward and ends in the final broadside, which lands with the ending
        // still to play.
        Assert.False(inGap.WardOn);
        Assert.True(inGap.DuelResolved);
        var finale = inGap.DuelEvents[^1];
        Assert.Equal(("jack", "final broadside"), (finale.Who, finale.Action));
        Assert.InRange(inGap.DuelFinaleAt - finale.At, 1.1, 1.3);
        Assert.InRange(inGap.Elapsed - inGap.DuelFinaleAt, 2.7, 4);

        // A clean clear that wakes Undead Jack (RunStore.EarnsCurse with RunEligibility): a
        // complete standard run, no Mercy, every phase played to its planned length.
        Assert.False(inGap.Rules.Mercy);
        Assert.Equal((0, 0, inGap.Encounter.Phases.Length), (inGap.Cycles, inGap.NearDeaths, inGap.Results.Count));
        for (int phase = 0; phase < inGap.Results.Count; phase++)
        {
            var result = inGap.Results[phase];
            double planned = inGap.PhaseLengthOf(phase);
            Assert.True(result.Completed);
            Assert.InRange(result.Seconds, planned * (result.WardBroken ? rules.Ward!.Shatter.MinShare : 1) - 1.0 / 120, planned + 1.0 / 60);
        }
        Assert.Equal(inGap.Elapsed, inGap.Results.Sum(result => result.Seconds), 3);
    }

    [Fact]
    public void TheCaptainRisesThenTheStormSparesOnlyItsShelter()
    {
        var sheltered = new Simulation(Catalog, "undead", null, 27);
        var exposed = new Simulation(Catalog, "undead", null, 27);
        var (shelteredHits, exposedHits) = (Hits(sheltered, "lightning"), Hits(exposed, "lightning"));
        var start = sheltered.Player;

        // The rise plays before the READY count; until the first step he stands as the menu shows him.
        Assert.Equal(1, sheltered.Transformation);
        Assert.Equal(Simulation.ReadySeconds + sheltered.TransformationRemaining, sheltered.Countdown);
        Hold(sheltered, start);
        Hold(exposed, start);
        Assert.InRange(sheltered.Transformation, 0, 0.01);
        while (sheltered.TransformationRemaining > 0)
        {
            Hold(sheltered, start);
            Hold(exposed, start);
        }
        Assert.Equal(1, sheltered.Transformation, 9);
        Assert.InRange(sheltered.Countdown, Simulation.ReadySeconds - Simulation.Step - 1e-9, Simulation.ReadySeconds + 1e-9);
        Assert.Equal(0, sheltered.Elapsed);

        while (sheltered.Lightning.Count == 0)
        {
            Hold(sheltered, start);
            Hold(exposed, start);
        }
        var strike = sheltered.Lightning[0];
        Assert.Equal("Storm windows", sheltered.Phase.Name);
        Assert.Null(strike.SafeX);
        var lane = strike.ShelterCenter;
        var open = lane + new Vec(0, strike.SafeRow < 2 ? 300 : -300);
        while (sheltered.Lightning.Contains(strike))
        {
            Hold(sheltered, lane);
            Hold(exposed, open);
        }
        Assert.True(strike.Fired);
        Assert.Equal(0, shelteredHits());
        Assert.Equal(1, exposedHits());
    }
}
