using DralaLin.Core;
using DralaLin.Services;
using Xunit;

namespace DralaLin.Tests;

public class LearningAndShopTests
{
    static readonly Catalog Catalog = FightTests.Catalog;

    /// <summary>A player who does what each of Wren's chapters asks: walks to her and the lights,
    /// works the view, steps off or beside the dashed lines, into the green lanes, out of the rings,
    /// and spends each lent art when its moment comes.</summary>
    sealed class Pupil(TutorialCoach coach, Simulation s)
    {
        readonly HashSet<WarningVolley> seen = new(ReferenceEqualityComparer.Instance);
        readonly HashSet<Hazard> dodged = new(ReferenceEqualityComparer.Instance);
        Vec? target, pending;

        Vec Toward(Vec at)
        {
            var d = at - s.Player;
            double reach = s.Stats.MoveSpeed * Simulation.Step;
            return d.Length < 0.5 ? default : d.Length > reach ? d.Normalized : d * (1 / reach);
        }

        public Vec Move()
        {
            switch (coach.Step)
            {
                case "walk": return Toward(coach.Wren);
                case "path": return coach.NextLight >= 0 ? Toward(coach.Path[coach.NextLight]) : default;
                case "view" or "view-back": if (coach.Quiet) coach.Follow = !coach.Follow; return default;
                case "turn": coach.Rotation = Math.PI; return default;
                case "straighten": coach.Rotation = 0; return default;
                case "zoom": coach.Zoom = 1.2; return default;
            }
            if (s.ArtFull && coach.Quiet && (coach.Step == "feint" && coach.Phase == 0
                || coach.Step == "crescendo" && s.DodgeChain >= 3
                || coach.Step == "hush" && s.Bullets.Count > 0 && s.Bullets.All(b => b.Pos.Distance(s.Player) < s.Arts!.HushRadius - 10)
                || coach.Step == "recall" && s.Hazards.Count > 0))
                s.UseArt();
            foreach (var w in s.Warnings)
                if (seen.Add(w) && !w.Lane && w.Origin.Distance(TutorialCoach.GunAt) < 1 && coach.Step != "hush")
                {
                    // Pairs straddle a player who stands still; a single is skimmed (a close dodge)
                    // back toward the middle; triples and the feint's likeness are left well clear.
                    var along = Vec.Direction(w.Angle);
                    var side = new Vec(-along.Y, along.X);
                    bool skim = w.Count == 1 && coach.Step != "feint";
                    if ((side.X * s.Player.X > 0) == skim) side = side * -1;
                    if (skim) pending = s.Player + side * TutorialCoach.SkimOffset(s);
                    else if (w.Count == 3 || coach.Step == "feint") target = s.Player + side * 115;
                }
            // A step aside waits until the shot before has flown past.
            if (pending is { } p && s.Bullets.All(b => (b.Pos - s.Player).Dot(b.Velocity) > 0)) { target = p; pending = null; }
            foreach (var h in s.Hazards)
                if (dodged.Add(h))
                {
                    // Out between two of the six shards, clear of every ring, toward the middle of the plaza.
                    target = Enumerable.Range(0, 6).Select(k => s.ClampToArena(h.Pos + Vec.Direction(k * Math.PI / 3) * (h.Radius + 110)))
                        .OrderBy(at => s.Hazards.Count(o => o.Pos.Distance(at) < o.Radius + 30)).ThenBy(at => at.Length).First();
                }
            if (coach.SafeBand is { } band && !(s.Player.Y > band.North + 20 && s.Player.Y < band.South - 20))
                target = new Vec(s.Player.X, (band.North + band.South) / 2);
            if (coach.Patch is { } patch) target = patch.At;
            else if (coach.Goal is { } goal && coach.Step is "hush" or "recall" && s.Hazards.Count == 0) target = goal;
            return target is { } t ? Toward(t) : default;
        }
    }

    [Fact]
    public void WrensLanternWalkCanBeWalkedToTheLitLamp()
    {
        var coach = new TutorialCoach();
        var s = new Simulation(Catalog, "pirate", TutorialCoach.Rules(Tunables.Current, coach.TeachesArts));
        var pupil = new Pupil(coach, s);
        var tracker = new AchievementTracker();
        tracker.Begin(s, Outfit.Empty, () => coach.Outsmarted);
        for (int i = 0; i < 120 * 900 && !s.Complete; i++)
        {
            coach.Update(s, Simulation.Step, pupil.Move());
            tracker.Observe();
        }
        Assert.True(s.Complete);
        Assert.Equal(1, coach.Lamp);
        Assert.Equal("The lamp is lit. Fair winds, Aurist.", coach.Hint);
        // Saved as the game saves the walk: unranked, and it earns The Lamp Is Lit.
        var store = new RunStore(Directory.CreateTempSubdirectory().FullName) { Content = Catalog };
        var report = store.Save(s, Guid.NewGuid().ToString("N"), "Ada", false, 1, "Tutorial run — not ranked.", true, tracker.Feats());
        Assert.Contains("tutorial_lamp", AchievementGains.FromReport(report).Unlocked);
    }

    [Fact]
    public void TheGuidesSearchFindsATopicWhoseLiveExamplePlaysIt()
    {
        var topics = MechanicsGuide.Topics();
        Assert.Empty(MechanicsGuide.Search(topics, "zzz"));
        var found = MechanicsGuide.Search(topics, "heal");
        var stats = Assert.Single(found, t => t.Example != "");
        Assert.Equal("Hitbox & stats", stats.Title);
        var example = new MechanicExample(Catalog, stats.Example);
        double hurt = example.World!.Hp;
        for (int i = 0; i < 30; i++) example.Update(0.1);
        Assert.Equal("HP regenerates over time", example.Cue);
        Assert.True(example.World.Hp > hurt);
    }

    [Fact]
    public void TheGuidesBlastExampleLeavesTheCircleAndTheShardsMissBetweenItsTicks()
    {
        var example = new MechanicExample(Catalog, "explosive");
        // The charge bursts at 2.5 s; its shards fly out for the rest of the 7 s loop.
        for (int i = 0; i < 138; i++) example.Update(0.05);
        Assert.Equal("Keep clear of the fragments", example.Cue);
        Assert.Equal(0, example.World!.Hits);
    }

    /// <summary>A new player's save, as the game makes one.</summary>
    static RunStore NewPlayer(string name)
    {
        var store = new RunStore(Directory.CreateTempSubdirectory().FullName) { Content = Catalog };
        store.MakePlayer(name);
        return store;
    }

    /// <summary>A ranked Challenge clear of Captain Jack by a player nothing touches, saved as the game saves it.</summary>
    static void ClearJack(RunStore store, string name)
    {
        var s = new Simulation(Catalog, "pirate", RunRules.Fresh(Tunables.Current, RunMode.Challenge, true));
        while (!s.Complete)
        {
            s.Bullets.Clear(); s.Hazards.Clear(); s.Warnings.Clear();
            s.Update(Simulation.Step, default, false);
        }
        Assert.True((bool)store.Save(s, Guid.NewGuid().ToString("N"), name, true, 1, "")["ranked"]!);
    }

    [Fact]
    public void ARankedClearEarnsTheTrophyAndAuraThatBuysAPieceTheWalletCouldNotBefore()
    {
        var store = NewPlayer("Ada");
        Assert.Equal("Not enough Aura.", store.Buy("Ada", "plate_brass").Message);
        Assert.DoesNotContain("garb_tiny", store.Owned("Ada"));
        ClearJack(store, "Ada");
        // Tiny is Jack's trophy at 18,000 points; a first clear pays its score and 25,000 more.
        Assert.Contains("garb_tiny", store.Owned("Ada"));
        Assert.Equal("Earned in battle, not bought.", store.Buy("Ada", "garb_tiny").Message);
        long before = store.Progress("Ada").Balance;
        var bought = store.Buy("Ada", "plate_brass");
        Assert.True(bought.Ok, bought.Message);
        Assert.Equal(before - 40000, store.Progress("Ada").Balance);
        Assert.Contains("plate_brass", store.Owned("Ada"));
        var refused = store.Buy("Ada", "garb_star");
        Assert.Equal("Not enough Aura.", refused.Message);
        Assert.Equal(before - 40000, store.Progress("Ada").Balance);
    }

    [Fact]
    public void AnOwnedPieceIsWornAndTakenOffButAPieceNotOwnedIsNot()
    {
        var store = NewPlayer("Ada");
        Assert.False(store.Equip("Ada", "garb", "garb_tiny"));
        ClearJack(store, "Ada");
        Assert.True(store.Equip("Ada", "garb", "garb_tiny"));
        Assert.Equal("garb_tiny", store.Outfit("Ada").Garb);
        Assert.True(store.Equip("Ada", "garb", ""));
        Assert.Equal("", store.Outfit("Ada").Garb);
    }

    [Fact]
    public void TheFittingRoomClimbsTheResonanceOneDodgeABeatAndHoldsTheSliderLevel()
    {
        var room = new ShopPreview(Catalog);
        for (int i = 0; i < 10; i++) room.Update(0.1);
        Assert.Equal(1, room.Chain);
        for (int i = 0; i < 50; i++) room.Update(0.1);
        Assert.Equal(ShopPreview.Top, room.Chain);
        room.SetHold(4);
        for (int i = 0; i < 20; i++) room.Update(0.1);
        Assert.Equal(4, room.Chain);
    }
}
