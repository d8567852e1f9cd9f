/*
 * Checks three boss attacks by running two identical fights up to the moment an attack is
 * announced. One player is then placed where the warning leaves room and the other in the attack's
 * path, and the hits each one takes from that attack are compared. Twins builds the matched pair,
 * HitsBy counts hurts from one named source, and Live and Run from FightTests drive the fixed-step
 * loop. The last test also follows the void fight's gravity as it changes sign.
 */
using DralaLin.Core;
using Xunit;
using static DralaLin.Tests.FightTests;

namespace DralaLin.Tests;

/// <summary>Captain Jack, the Boulder Behemoth and the Cosmic Jellyfish, each through its signature
/// attack: it hurts a player standing in it and spares one standing where the game says is safe.</summary>
public class BossAttacksITests
{
    /// <summary>
    /// Loaded once for the whole test run and shared with FightTests, so every fight here reads the
    /// same data.
    /// </summary>
    static readonly Catalog Shipped = FightTests.Catalog;

    /// <summary>Two copies of the same fight, played the same way up to the moment the attack is
    /// announced, so the attack they face is the same one.</summary>
    static (Simulation, Simulation) Twins(string key, int phase, Func<Simulation, bool> announced)
    {
        // Both fights get the same key, seed 27 and phase, and the same zero-move updates, so the
        // test relies on them staying in step; only the first is tested for the announcement.
        var one = Live(new Simulation(Shipped, key, null, 27, phase));
        var two = Live(new Simulation(Shipped, key, null, 27, phase));
        while (!announced(one))
        {
            one.Update(Simulation.Step, default, false);
            two.Update(Simulation.Step, default, false);
        }
        return (one, two);
    }

    /// <summary>
    /// The returned closure reads a counter that the handler keeps raising for as long as the
    /// simulation lives; hurts from any other source are ignored.
    /// </summary>
    static Func<int> HitsBy(Simulation s, string source)
    {
        int hits = 0;
        s.PlayerHurt += hit => hits += hit.Source == source ? 1 : 0;
        return () => hits;
    }

    [Fact]
    public void ABroadsideClosesEveryLaneButTheQuietGunsAndRecoilsTheGunsThatFired()
    {
        var (quiet, exposed) = Twins("pirate", 1, s => s.Warnings.Any(w => w.Lane));
        // The sign of the first lane warning's X gives the rail, -1 or 1, so the guns listed are
        // those on the side that is firing.
        var rail = Math.Sign(quiet.Warnings.First(w => w.Lane).Origin.X);
        var guns = Enumerable.Range(0, DeckGuns.PerSide).Select(gun => DeckGuns.Position(rail, gun)).ToList();
        // The silent gun is the one with no lane warning within 60 units of its Y; Single throws
        // unless exactly one gun qualifies.
        var silent = guns.Single(gun => !quiet.Warnings.Any(w => w.Lane && Math.Abs(w.Origin.Y - gun.Y) < 60));
        var firing = guns.First(gun => gun != silent);
        // Only Y matters for a lane, so both players stand at X 0, level with their chosen gun.
        quiet.Player = new Vec(0, silent.Y);
        exposed.Player = new Vec(0, firing.Y);
        var quietHits = HitsBy(quiet, "cannon");
        var exposedHits = HitsBy(exposed, "cannon");
        Run(quiet, 4);
        Run(exposed, 4);
        Assert.Equal(0, quietHits());
        Assert.True(exposedHits() > 0);
        // Both lists are sorted by Y, so the order the guns fired in does not matter; only the set
        // of fired guns must equal every gun but the silent one.
        Assert.Equal(guns.Where(gun => gun != silent).OrderBy(gun => gun.Y), quiet.CannonFiredAt.Keys.OrderBy(gun => gun.Y));
    }

    [Fact]
    public void AFaultRunsThroughWhereYouStoodOnceTheRocksAreSolid()
    {
        // Phase 1 of the colossus starts with three rocks that are not yet solid, and they must be
        // solid after 0.85 s.
        var fight = Live(new Simulation(Shipped, "colossus", null, 27, 1));
        Assert.Equal(3, fight.Rocks.Count);
        Assert.False(fight.RocksSolid);
        Run(fight, 0.85);
        Assert.True(fight.RocksSolid);

        var (still, stepped) = Twins("colossus", 1, s => s.Hazards.Any(h => h.Kind == "fault"));
        var seams = still.Hazards.Where(h => h.Kind == "fault").OrderBy(h => h.Delay).ToList();
        // Seams sorted by Delay must start nearer the boss than they end, so the fault runs
        // outward from it.
        Assert.True(seams[0].Pos.Distance(still.Boss) < seams[^1].Pos.Distance(still.Boss));
        // The first-to-last seam direction turned a quarter turn points across the fault, so a
        // 150-unit step takes the second player off its line.
        var across = (seams[^1].Pos - seams[0].Pos).Normalized.Rotate(Math.PI / 2);
        stepped.Player += across * 150;
        var stillHits = HitsBy(still, "fault");
        var steppedHits = HitsBy(stepped, "fault");
        Run(still, 2.5);
        Run(stepped, 2.5);
        Assert.True(stillHits() > 0);
        Assert.Equal(0, steppedHits());
    }

    [Fact]
    public void ARingSparesItsGapAndTheTideTurnsEverySixSeconds()
    {
        var (gap, ring) = Twins("void", 0, s => s.Bullets.Count > 0);
        var headings = gap.Bullets.Select(b => Measures.AngleOf(b.Velocity)).Order().ToList();
        // Steps the first bullet back along its velocity by its age to find where the ring was
        // launched, which assumes it flew in a straight line.
        var launch = gap.Bullets[0].Pos - gap.Bullets[0].Velocity * gap.Bullets[0].Age;
        // Finds the widest gap between neighbouring sorted headings, wrapping the last to the
        // first plus Tau; for headings 0.1, 1.0 and 5.0 the gaps are 0.9, 4.0 and about 1.38, so
        // index 1 wins.
        var widest = Enumerable.Range(0, headings.Count)
            .MaxBy(i => (i + 1 < headings.Count ? headings[i + 1] : headings[0] + Measures.Tau) - headings[i]);
        var middle = headings[widest] + ((widest + 1 < headings.Count ? headings[widest + 1] : headings[0] + Measures.Tau) - headings[widest]) / 2;
        gap.Player = launch + Vec.Direction(middle) * 300;
        // The heading half the list away from the gap lies on the ring, so this player stands 300
        // units out along a bullet's path.
        ring.Player = launch + Vec.Direction(headings[(widest + headings.Count / 2) % headings.Count]) * 300;
        var gapHits = HitsBy(gap, "star");
        var ringHits = HitsBy(ring, "star");
        Run(gap, 2.5);
        Run(ring, 2.5);
        Assert.Equal(0, gapHits());
        Assert.Equal(1, ringHits());

        var tide = Live(new Simulation(Shipped, "void", null, 27, 1));
        tide.Player = new Vec(500, 0);
        Run(tide, 1);
        // Positive strength goes with X falling below 500, toward the centre.
        Assert.True(tide.GravityStrength > 0);
        Assert.True(tide.Player.X < 500);
        // This ends 6.5 s after the fight went live, just past the six-second turn, and the
        // strength is now negative.
        Run(tide, 5.5);
        Assert.True(tide.GravityStrength < 0);
        var turned = tide.Player.X;
        Run(tide, 0.4);
        // Within 0.4 s of the turn, X climbs again as the player is pushed outward.
        Assert.True(tide.Player.X > turned);
    }
}
