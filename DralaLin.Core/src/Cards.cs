namespace DralaLin.Core;

/// <summary>One stop's rules, worked out once from its picks: an immutable value, so it can never change mid-road.</summary>
public sealed record StopRules(double Band, double Mend, double HungerWait, double HungerRate, bool Ricochet, double Afflictions, double Linger, double Drift, double ShellHead, bool SteadyChain, double Factor, double DefeatFactor)
{
    /// <summary>The band a stop uses when no weave changes it.</summary>
    public const double StandardBand = 14;

    /// <summary>A stop with no picks: the standard band, nothing added, factors of one.</summary>
    public static readonly StopRules Plain = new(StandardBand, 0, 0, 0, false, 1, 0, 1, 0, false, 1, 1);

    /// <summary>A stop's rules from its picks and the numbers they stand on. Omens raise the pay factor by their weight;
    /// mercies lower both the pay factor and the defeat factor. A pick carried twice counts twice.</summary>
    public static StopRules For(RoadStop stop, RoadTuning t)
    {
        // Each omen multiplies the pay factor by one plus its weight, and each mercy multiplies
        // both factors by one minus its weight. Two omens of weight 0.25 give 1.25 × 1.25 =
        // 1.5625, and one mercy of 0.2 gives 0.8 for both.
        double factor = 1, defeat = 1;
        foreach (string id in stop.Picks)
        {
            var card = Portent.Named(id);
            double weight = card.Weight(t);
            if (card.Side == PortentSide.Omen) { factor *= 1 + weight; continue; }
            factor *= 1 - weight;
            defeat *= 1 - weight;
        }
        // With both cards picked, the two scales multiply. With neither, afflictions stay at 1.
        double afflictions = (stop.Has(Portent.LongShadows) ? t.ShadowsScale : 1) * (stop.Has(Portent.GentleAfflictions) ? t.GentleScale : 1);
        return new StopRules(
            Band: stop.Has(Portent.NarrowWeave) ? t.NarrowBand : stop.Has(Portent.WideWeave) ? t.WideBand : StandardBand,
            Mend: stop.Has(Portent.Regrowth) ? t.RegrowthMend : 0,
            HungerWait: stop.Has(Portent.Hunger) ? t.HungerWait : 0,
            HungerRate: stop.Has(Portent.Hunger) ? t.HungerRate : 0,
            Ricochet: stop.Has(Portent.Ricochet),
            Afflictions: afflictions,
            Linger: stop.Has(Portent.LingeringGround) ? t.LingerSeconds : 0,
            Drift: stop.Has(Portent.Restless) ? t.RestlessScale : 1,
            ShellHead: stop.Has(Portent.KindledWard) ? t.KindledHead : 0,
            SteadyChain: stop.Has(Portent.SteadyChain),
            Factor: factor, DefeatFactor: defeat);
    }
}

/// <summary>
/// A road's rules, read once and then used for every hit: the omens and mercies of each stop move the reward multiplier.
/// </summary>
public sealed class RoadRules(OmenRoad road, RoadTuning numbers, RewardTuning rewards, double assist = 0)
{
    /// <summary>
    /// Every stop is worked out once, here, so each hit only does an array lookup.
    /// </summary>
    private readonly StopRules[] stops = road.Stops.Select(stop => StopRules.For(stop, numbers)).ToArray();
    public readonly OmenRoad Road = road;
    public readonly double Base = rewards.BaseMultiplier;
    public readonly double Cap = rewards.MaxMultiplier;

    /// <summary>The share taken off every stop's pay factor.</summary>
    public readonly double Assist = assist;

    /// <summary>The rules of the stop at that index, or plain rules for an index beyond the road.</summary>
    public StopRules At(int phase) => phase >= 0 && phase < stops.Length ? stops[phase] : StopRules.Plain;

    /// <summary>What a stop pays — its pay factor when cleared, or its defeat factor — less the assist share.</summary>
    public double PaysAt(int phase, bool cleared) => (cleared ? At(phase).Factor : At(phase).DefeatFactor) * (1 - Assist);

    /// <summary>The base multiplier times the points-weighted average of the stops' pays; the run's own points count at the plain average. Clamped to the cap.</summary>
    public double Multiplier(IReadOnlyList<(int Phase, double Points)> played, double runPoints, bool cleared)
    {
        double Pays((int Phase, double Points) p) => Math.Max(0, p.Points) * PaysAt(p.Phase, cleared);
        // Average throws on an empty sequence, so a run with no played stops pays the base
        // multiplier, clamped.
        if (played.Count == 0) return Math.Clamp(Base, 0, Cap);
        // The run's own points are paid at this unweighted average of the stops' pays.
        double average = played.Average(p => PaysAt(p.Phase, cleared));
        // Negative points count as zero, so they can never pull the weighted sum down.
        double total = played.Sum(p => Math.Max(0, p.Points)) + Math.Max(0, runPoints);
        // With stops of (100 points, pay 1.2) and (300, 0.8) and 100 run points: 120 + 240 + 100 ×
        // 1.0 = 460 over a total of 500, giving 0.92.
        double weighted = played.Sum(Pays) + Math.Max(0, runPoints) * average;
        // When every point is zero, falling back to the average avoids dividing by zero.
        double factor = total > 1e-9 ? weighted / total : average;
        return Math.Clamp(Base * factor, 0, Cap);
    }
}

/// <summary>
/// A ramp weight per boss and phase. A boss and phase with no weight listed ramps at 1.
/// </summary>
public sealed class RampRule(IReadOnlyDictionary<string, double> weight)
{
    /// <summary>
    /// This copies the dictionary, so later changes to the caller's dictionary do not reach it.
    /// </summary>
    private readonly Dictionary<string, double> weights = new(weight);

    public double At(string boss, int phase) => weights.TryGetValue(RampTuning.Key(boss, phase), out double w) ? w : 1;
}

/// <summary>What a cleared night pays into the standing score: the points, bonus included, and the bonus on its own.</summary>
public readonly record struct Payout(long Points, long Bonus);

public static class Rewards
{
    /// <summary>
    /// A cleared night's score times the road's multiplier, plus the first-clear bonus when it was the first clear.
    /// </summary>
    public static Payout Pay(RewardTuning tuning, int score, double multiplier, bool firstClear)
    {
        // A negative score or multiplier pays zero.
        double points = Math.Max(0, score) * Math.Max(0, multiplier);
        // Halves round up, so 12.5 pays 13.
        long total = (long)Math.Round(points, MidpointRounding.AwayFromZero);
        long bonus = firstClear ? Math.Max(0, tuning.FirstClearBonus) : 0;
        // Points already include the bonus; Bonus repeats it on its own.
        return new Payout(total + bonus, bonus);
    }
}

public static class RoadDeck
{
    /// <summary>Five portents in hand from the first day, then new ones as nights are cleared.</summary>
    public const int Starting = 5;

    /// <summary>The portents in hand after a number of cleared nights: the first five, then one new one per clear, in the order they are learned; the whole deck when unlocks are off.</summary>
    public static IReadOnlyList<Portent> Owned(int clears, CardTuning cards)
    {
        // With unlocks off, every card is owned from the start.
        if (cards.Unlocks == 0) return Order;
        // After 3 clears the first 8 cards are owned. Negative clears still give the first five,
        // and the count never passes the whole deck.
        var owned = Order.Take(Math.Clamp(Starting + Math.Max(0, clears), Starting, Order.Count)).ToArray();
        return owned;
    }

    /// <summary>The portent the next cleared night teaches, or nothing once every card is known.</summary>
    public static Portent? NextUnlock(int clears, CardTuning cards) => Owned(clears, cards).Count < Order.Count ? Order[Owned(clears, cards).Count] : null;

    /// <summary>
    /// Every owned portent copied the deck's number of times, shuffled, and the first hand-size cards returned in <b>board order</b>.
    /// </summary>
    public static List<string> Deal(IReadOnlyList<Portent> owned, CardTuning cards, Random random)
    {
        // There is always at least one copy per card, even when Copies is zero or negative.
        var pile = owned.SelectMany(card => Enumerable.Repeat(card.Id, Math.Max(1, cards.Copies))).ToList();
        // This is a Fisher–Yates shuffle: j is drawn from 0 to i inclusive, so every order is
        // equally likely.
        for (int i = pile.Count - 1; i > 0; i--)
        {
            int j = random.Next(i + 1);
            (pile[i], pile[j]) = (pile[j], pile[i]);
        }
        // At least one card is dealt. A pile shorter than the hand size deals the whole pile.
        return InBoardOrder(pile.Take(Math.Max(1, cards.HandSize))).ToList();
    }

    /// <summary>The known portent ids, ordered by their place among all portents.</summary>
    public static IEnumerable<string> InBoardOrder(IEnumerable<string> ids)
    {
        // Unknown ids are dropped. Copies of one card end up next to each other.
        return ids.Where(id => Portent.Named(id) is not null)
                  .OrderBy(id => Portent.All.ToList().FindIndex(p => p.Id == id));
    }

    /// <summary>
    /// How many copies of a portent are left to play: the deck's number of copies minus the ones already picked onto this road,
    /// minus the one held for the next. A portent not owned has none.
    /// </summary>
    public static int Left(string id, IReadOnlyList<Portent> owned, CardTuning cards, OmenRoad road, string held = "")
    {
        // A card that is not owned has none left, whatever the road holds.
        if (owned.All(card => card.Id != id)) return 0;
        int dealt = Math.Max(1, cards.Copies);
        // The held card counts as one more copy used.
        int picked = road.Stops.Sum(stop => stop.Picks.Count(pick => pick == id)) + (held == id ? 1 : 0);
        // Never below zero, even if the road carries more copies than were dealt.
        return Math.Max(0, dealt - picked);
    }

    /// <summary>
    /// A road's stops from its kind: Gentle takes one mercy per stop, Hard one omen, any other kind two — each the next of its side
    /// that still has copies left and is not already on the stop.
    /// </summary>
    public static OmenRoad DealRoad(string kind, int phases, IReadOnlyList<Portent> owned, CardTuning cards)
    {
        // Copies are counted down across the whole road, so a card used up on an early stop is
        // skipped later.
        var left = owned.ToDictionary(card => card.Id, card => Math.Max(1, cards.Copies));
        string[] omens = owned.Where(card => card.Side == PortentSide.Omen).Select(card => card.Id).ToArray();
        string[] mercies = owned.Where(card => card.Side == PortentSide.Mercy).Select(card => card.Id).ToArray();
        string Next(string[] side, int from, ICollection<string> taken)
        {
            // The search starts at the offset and wraps round the side. It returns an empty id
            // when nothing has copies left or everything is already taken.
            for (int i = 0; i < side.Length; i++)
            {
                string id = side[(from + i) % side.Length];
                if (left[id] > 0 && !taken.Contains(id)) return id;
            }
            return "";
        }
        var stops = new List<RoadStop>();
        for (int phase = 0; phase < Math.Max(0, phases); phase++)
        {
            var taken = new List<string>();
            string mercy = "";
            if (kind == "gentle") { mercy = mercies.Length == 0 ? "" : Next(mercies, phase, taken); }
            else
            {
                int wanted = kind == "hard" ? 1 : 2;
                for (int pick = 0; pick < wanted && omens.Length != 0; pick++)
                {
                    // Offsetting by wanted × phase makes consecutive stops walk on through the
                    // side instead of repeating its first cards.
                    string same = Next(omens, wanted * phase + pick, taken);
                    // The pick is kept only if a stop built from the picks so far plus this one
                    // still carries it.
                    if (same.Length > 0 && RoadStop.Of(taken.Append(same), "").Picks.Contains(same)) taken.Add(same);
                }
            }
            var stop = RoadStop.Of(taken, mercy);
            // Only the picks the built stop actually carries use up copies.
            foreach (string id in stop.Picks) left[id]--;
            stops.Add(stop);
        }
        return new OmenRoad(stops);
    }

    /// <summary>
    /// A ready-made road: Gentle is one mercy per stop, Hard one omen, any other kind two, taken in turn from the owned cards
    /// of that side; with no card of that side owned every stop is clear.
    /// </summary>
    public static OmenRoad Ready(string kind, int phases, IReadOnlyList<Portent> owned)
    {
        string[] omens = owned.Where(card => card.Side == PortentSide.Omen).Select(card => card.Id).ToArray();
        string[] mercies = owned.Where(card => card.Side == PortentSide.Mercy).Select(card => card.Id).ToArray();
        // Copies are not counted here, so a card can repeat on as many stops as the road is long.
        return new OmenRoad(Enumerable.Range(0, Math.Max(0, phases)).Select(phase => kind switch
        {
            "gentle" => mercies.Length == 0 ? RoadStop.Clear : RoadStop.Of(Array.Empty<string>(), mercies[phase % mercies.Length]),
            "hard" => omens.Length == 0 ? RoadStop.Clear : RoadStop.Of(new[] { omens[phase % omens.Length] }, ""),
            _ => omens.Length == 0 ? RoadStop.Clear : RoadStop.Of(new[] { omens[(2 * phase) % omens.Length], omens[(2 * phase + 1) % omens.Length] }, ""),
        }));
    }

    /// <summary>
    /// The portent deck in <b>learning order</b>: the first five portents are held from the first night and each clear teaches the next one by this order.
    /// </summary>
    public static readonly IReadOnlyList<Portent> Order =
    [
        Portent.Restless, Portent.LongShadows, Portent.Ricochet, Portent.KindledWard, Portent.GentleAfflictions,
        Portent.WideWeave, Portent.Regrowth, Portent.SteadyChain, Portent.Hunger, Portent.LingeringGround, Portent.NarrowWeave,
    ];

    /// <summary>The ready-made road kinds, with their display names.</summary>
    public static readonly IReadOnlyList<(string Kind, string Kindred)> ReadyMade = [("gentle", "Gentle"), ("hard", "Hard"), ("brutal", "Brutal")];
}
