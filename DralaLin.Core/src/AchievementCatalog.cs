/*
 * Builds the game's achievement list from a Catalog and the achievement tuning, and hands back one
 * memoised copy per input pair. For takes the lock, returns the cached list when both inputs are
 * the same instances as last time, and otherwise calls Build and stores the result; Find searches
 * whatever For returns. Build appends entries in a fixed order: learning goals, then four or five
 * entries per boss in encounter registry order, then mastery, skill and art feats, lifetime
 * totals, and collection and hidden feats. The counter-name constants link entries to counters,
 * and StoredCounters and DerivedCounters split those names into summed and derived ones.
 */
namespace DralaLin.Core;


/// <summary>
/// Achievement definitions and the account counters behind them.
/// <para>
/// Each boss gets a clear, a flawless, a shatter and a no-mercy
/// achievement, plus a trophy achievement where the shop holds a
/// trophy for that boss.
/// </para>
/// </summary>
public static class AchievementCatalog
{
    // One lock for every reader and writer of the memoised catalog.
    private static readonly object gate = new();

    /// <summary>Name-counter for close dodges in Challenges.</summary>
    public const string Dodges = "dodges";

    /// <summary>Name-counter for shell and core wards broken in Challenges.</summary>
    public const string WardBreaks = "ward_breaks";

    /// <summary>Name-counter for boss clears in Challenges.</summary>
    public const string Clears = "clears";

    /// <summary>Name-counter for Aura earned.</summary>
    public const string Aura = "aura";

    /// <summary>Name-counter for distinct built-in bosses cleared.</summary>
    public const string BossesCleared = "bosses_cleared";

    /// <summary>Name-counter for distinct bosses cleared without taking a hit.</summary>
    public const string BossesFlawless = "bosses_flawless";

    /// <summary>Name-counter for distinct Omens met on the road across clears.</summary>
    public const string RoadOmens = "road_omens";

    /// <summary>Name-counter summing distinct art kinds used across clears.</summary>
    public const string ArtKinds = "art_kinds";

    /// <summary>Name-counter for boss trophies won.</summary>
    public const string Trophies = "trophies";

    /// <summary>Name-counter for outfit slots filled.</summary>
    public const string OutfitSlots = "outfit_slots";

    /// <summary>Counter names summed across reports.</summary>
    public static readonly string[] StoredCounters = ["dodges", "ward_breaks", "clears"];

    /// <summary>
    /// Counter names derived from account state rather than reported.
    /// </summary>
    public static readonly string[] DerivedCounters =
        ["aura", "bosses_cleared", "bosses_flawless", "road_omens", "art_kinds", "trophies", "outfit_slots"];

    /// <summary>
    /// The key an Omen's road count is kept under.
    /// </summary>
    public static string RoadKey(string omen) => "road." + omen;

    /// <summary>The key an art's spend is counted under.</summary>
    public static string ArtKey(string art) => "art." + art;

    /// <summary>Boss ids in encounter registry order.</summary>
    public static IReadOnlyList<string> OfficialBosses => EncounterRegistry.All.Select(entry => entry.Id).ToList();

    /// <summary>
    /// The retired names: achievements whose counters were removed, kept
    /// as inert entries so records that earned them still show the name
    /// and never count as undiscovered.
    /// </summary>
    public static readonly IReadOnlyList<string> Retired =
        ["first_sigil", "echo_break", "bulwark_blocks", "blink_through", "stasis_freeze", "mend_recovery", "sigils_each", "sigils_run", "sigil_quick", "omens_all", "omens_each"];

    // Per boss: display name and title per achievement
    // (clear, flawless, shatter, nomercy, trophy).
    private static readonly Dictionary<string, (string Name, string[] Titles)> Bosses = new()
    {
        ["pirate"] = ("Captain Jack", ["Sea Legs", "Outstepped", "Broadside Breaker", "No Quarter", "Pocket Captain"]),
        ["colossus"] = ("the Boulder Behemoth", ["Outlast the Mountain", "Not a Pebble", "Read the Cracks", "Stone Cold", "Glow of the Hollow"]),
        ["void"] = ("the Cosmic Jellyfish", ["Dance Between the Stars", "Not a Sting", "Supernova", "Ride the Tide", "Starstuff"]),
        ["midas"] = ("King Midas", ["Dethroned", "Untouched by Gold", "All That Glitters", "No Royal Pardon", "Gilded Flame"]),
        ["duel"] = ("the Dead Man's Duel", ["Caught Between", "Neither Captain's Mark", "Splintered Mast", "Cursed", "A Hat for a Captain"]),
        ["undead"] = ("Undead Captain Jack", ["Eye of the Storm", "Dead Calm", "Lay the Dead to Rest", "No Rest for the Wicked", "One of the Crew"])
    };

    // Per boss: five difficulty codes (E/M/H/VH), one per achievement.
    private static readonly Dictionary<string, string[]> BossDifficulty = new()
    {
        ["pirate"] = ["E", "H", "M", "E", "M"],
        ["colossus"] = ["M", "VH", "H", "M", "H"],
        ["void"] = ["M", "VH", "H", "M", "H"],
        ["midas"] = ["H", "VH", "VH", "H", "H"],
        ["duel"] = ["H", "VH", "VH", "H", "H"],
        ["undead"] = ["H", "VH", "VH", "H", "H"]
    };

    /// <summary>
    /// The label for a boss in achievement text (Captain Jack or King
    /// Midas, for example), falling back to the encounter name, then to
    /// the id, for bosses we have no name for.
    /// </summary>
    public static string BossCalled(Catalog catalog, string boss) =>
        Bosses.TryGetValue(boss, out var entry)
            ? entry.Name
            : catalog.Encounters.TryGetValue(boss, out var encounter)
                ? encounter.Name
                : boss;

    /// <summary>
    /// Upper-cases only the first character and leaves the rest as it is, so "the Boulder Behemoth"
    /// becomes "The Boulder Behemoth"; the length check keeps an empty string from indexing past
    /// its end.
    /// </summary>
    private static string Cap(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// Short alias that formats numeric tuning values and counts into description text through
    /// NumberText.Plain.
    /// </summary>
    private static string N(double value) => NumberText.Plain(value);

    /// <summary>
    /// Formats a share such as a.NearDeathHealth as a percentage through NumberText.Percent, for
    /// the near-death description.
    /// </summary>
    private static string P(double share) => NumberText.Percent(share);

    // Memoised for the most recent catalog and tuning: the list is a pure
    // function of both inputs, which are compared by reference.
    private static (Catalog Catalog, AchievementTuning Tuning, IReadOnlyList<Achievement> List)? cached;

    /// <summary>
    /// The achievement catalog: learning goals, per-boss clears, flawless
    /// runs, shatters, no-mercy wins and trophies, mastery, skill and art
    /// feats, lifetime totals, collection goals and hidden feats.
    /// </summary>
    public static IReadOnlyList<Achievement> For(Catalog catalog, Tunables? t = null)
    {
        // A null t falls back to Tunables.Shipped. Only its Achievements object takes part in the
        // memo check, so two Tunables instances that share that object reuse one list.
        var tune = (t ?? Tunables.Shipped).Achievements;
        // The read, compare, build and store steps all run under one lock. A second caller waits
        // for the first build and then finds it in the cache instead of building again.
        lock (gate)
        {
            // Copies the nullable tuple into a local, so the pattern match below reads one
            // snapshot of the cache.
            var hit = cached;
            // Compares by reference, not by contents. A different but equal Catalog or tuning
            // object causes a rebuild, and the same instance always returns the stored list.
            if (hit is { } s && ReferenceEquals(s.Catalog, catalog) && ReferenceEquals(s.Tuning, tune))
                return s.List;
            // Build runs while the lock is held, so every catalog and shop lookup it makes is
            // serialised with other callers of For.
            var built = Build(catalog, tune);
            // The cache holds a single entry. Alternating between two catalogs replaces it and
            // rebuilds on every call.
            cached = (catalog, tune, built);
            // Every caller that hits the cache gets this same list instance, typed as read-only.
            return built;
        }
    }

    /// <summary>The achievement with an id (searches the whole catalog).</summary>
    public static Achievement? Find(Catalog catalog, string id, Tunables? t = null) =>
        For(catalog, t).FirstOrDefault(a => a.Id == id);

    /// <summary>
    /// Entries carry two numeric slots. Per-run thresholds go in the first one, such as
    /// a.Resonance1 or a trophy's reward.Target. Counter goals go in the second one, paired with a
    /// counter name such as BossesCleared. List order is the order callers see, and Find returns
    /// the first entry with a matching id.
    /// </summary>
    private static IReadOnlyList<Achievement> Build(Catalog catalog, AchievementTuning a)
    {
        // Learning achievements first.
        List<Achievement> all =
        [
            new("tutorial_lamp", "The Lamp Is Lit",
                "Walk Keeper Wren's lantern walk to the end and light the lighthouse lamp.",
                AchievementCategory.Learning, "tutorial_finish", AchievementRuns.Tutorial, false, false, null, 0, 0, "", "E", true, "client"),
            new("tutorial_unscathed", "Light on Your Feet",
                "Finish the whole lantern walk without taking a single hit.",
                AchievementCategory.Learning, "tutorial_hitless", AchievementRuns.Tutorial, false, false, null, 0, 0, "", "M", true, "client"),
            new("first_shell", "Cracked Open",
                "Break the shell of a boss's Aura Ward with your close dodges.",
                AchievementCategory.Learning, "shell_break", AchievementRuns.Practice | AchievementRuns.Challenge, false, false,
                null, 0, 0, "", "E", true, "report"),
            new("first_ward_break", "First Crack",
                "Shatter a boss's Aura Ward, shell and core, with your close dodges.",
                AchievementCategory.Learning, "ward_break", AchievementRuns.Practice | AchievementRuns.Challenge, false, false,
                null, 0, 0, "", "E", true, "report"),
            new("first_art", "Resonant",
                "Fill the art meter with close dodges and spend your art.",
                AchievementCategory.Learning, "art_spent", AchievementRuns.Practice | AchievementRuns.Challenge, false, false,
                null, 0, 0, "", "E", true, "report")
        ];

        // Per-boss clear, flawless, shatter, no-mercy and trophy.
        var bosses = OfficialBosses;

        // bosses was read once from OfficialBosses, which re-queries EncounterRegistry on each
        // access. This loop and the later clear_all, flawless_all and trophy counts therefore all
        // use the same boss list.
        foreach (var boss in bosses)
        {
            // Example: "colossus" gives "the Boulder Behemoth" from the overlay table. An id
            // missing from the overlay but present in catalog.Encounters gives the encounter name.
            // Any other id is used as it stands.
            var label = BossCalled(catalog, boss);
            var called = Cap(label);
            // Unlike label, this skips the overlay name and uses the encounter name or the id. It
            // only feeds the generated fallback titles below.
            var name = catalog.Encounters.TryGetValue(boss, out var b) ? b.Name : boss;
            // Titles are indexed clear, flawless, shatter, nomercy, trophy. For a boss outside the
            // overlay whose encounter is named "Hydra", the titles run from "Hydra Bested" to
            // "Hydra's Trophy".
            var titles = Bosses.TryGetValue(boss, out var overlay)
                ? overlay.Titles
                : [name + " Bested", name + ", Untouched", name + "'s Ward, Shattered", name + " Without Mercy", name + "'s Trophy"];
            // A boss with no difficulty row gets H, VH, VH, H, H, indexed in the same order as
            // titles.
            var level = BossDifficulty.GetValueOrDefault(boss, ["H", "VH", "VH", "H", "H"]);
            // The duel flag only changes the text of the shatter and no-mercy descriptions. Ids,
            // titles and difficulties are unaffected.
            var duel = boss == "duel";

            // Ids are the prefix plus the boss id. For "void" this gives "clear_void", titled
            // "Dance Between the Stars", with difficulty level[0] = "M".
            all.Add(new Achievement("clear_" + boss, titles[0], $"Clear {label} in a Challenge.",
                AchievementCategory.Bosses, "clear", AchievementRuns.Challenge, false, false, boss, 0, 0, "", level[0], true, "report"));
            // Same pattern for the flawless run, with titles[1] and level[1]; for "midas" that is
            // "Untouched by Gold" at "VH".
            all.Add(new Achievement("flawless_" + boss, titles[1], $"Clear {label} without being hit.",
                AchievementCategory.Bosses, "flawless", AchievementRuns.Challenge, true, false, boss, 0, 0, "", level[1], true, "report"));
            // For the duel boss, the description gains a sentence noting that the last stand has
            // no ward.
            all.Add(new Achievement("shatter_" + boss, titles[2],
                $"Shatter the Aura Ward in every phase of a single Challenge against {label}.{(duel ? " The last stand has no ward." : "")}",
                AchievementCategory.Bosses, "shatter", AchievementRuns.Challenge, true, false, boss, 0, 0, "", level[2], true, "report"));
            // The duel boss ends the sentence with the storm clause; every other boss ends it with
            // a plain period.
            all.Add(new Achievement("nomercy_" + boss, titles[3],
                $"Clear {label} with no Mercy on the road{(duel ? ", and wake what sleeps in the storm." : ".")}",
                AchievementCategory.Bosses, "nomercy", AchievementRuns.Challenge, true, false, boss, 0, 0, "", level[3], true, "report"));

            // A boss's paired trophy, where the shop has one.
            var reward = ShopCatalog.All.FirstOrDefault(i => i.Trophy && i.Boss == boss);
            // A trophy entry is added only when the shop has a trophy item whose Boss equals this
            // id, and FirstOrDefault picks the first such item. The same reward.Target appears in
            // both the text and the threshold slot, so the two always agree.
            if (reward is not null)
                all.Add(new Achievement("trophy_" + boss, titles[4],
                    $"Score {N(reward.Target)} or more in a standard Challenge clear of {label} (nothing on the road) to win the {reward.Name} trophy.",
                    AchievementCategory.Bosses, "trophy", AchievementRuns.Standard, false, false, boss, reward.Target, 0, "", level[4], true, "derived"));
        }

        // Boss progress, road achievements, chain and art feats.
        var omenCount = Portent.All.Count(p => p.Side == PortentSide.Omen);
        // The unit word is singular only when the value equals exactly 1; any other value,
        // fractional ones included, reads "seconds".
        string Seconds(double seconds) => N(seconds) + " " + (seconds == 1 ? "second" : "seconds");
        // Several targets here are computed rather than fixed. clear_all and flawless_all use the
        // boss count, and road_each uses the number of Omen-side portents. The arts_each text
        // lists all but the last art with commas and then "and" before the last one, so arts A, B
        // and C read "A, B and C". Art.All[^1] needs at least one art.
        all.AddRange(
        [
            new Achievement("clear_all", "The Whole Arena",
                "Clear every boss in a Challenge.",
                AchievementCategory.Mastery, "clear_all", AchievementRuns.Challenge, false, false,
                null, 0, bosses.Count, BossesCleared, "H", true, "derived"),
            new Achievement("flawless_all", "Untouchable",
                "Clear every boss without being hit.",
                AchievementCategory.Mastery, "flawless_all", AchievementRuns.Challenge, true, false,
                null, 0, bosses.Count, BossesFlawless, "VH", true, "derived"),
            new Achievement("road_long", "The Long Road",
                "Clear a boss with an Omen on every phase of its road.",
                AchievementCategory.Mastery, "road_long", AchievementRuns.Challenge, true, false,
                null, 0, 0, "", "H", true, "report"),
            new Achievement("road_each", "Omenwise",
                $"Clear bosses with each of the {N(omenCount)} Omens somewhere on the road.",
                AchievementCategory.Mastery, "road_each", AchievementRuns.Challenge, true, false,
                null, 0, omenCount, RoadOmens, "H", true, "report"),
            new Achievement("resonance_1", "Crowned",
                $"Reach the peak link: a Resonance chain of {N(a.Resonance1)} close dodges, crowned by its chord.",
                AchievementCategory.Skill, "chain", AchievementRuns.Challenge, true, false,
                null, a.Resonance1, 0, "", "E", true, "report"),
            new Achievement("resonance_2", "Twice Crowned",
                $"Build a Resonance chain of {N(a.Resonance2)} close dodges.",
                AchievementCategory.Skill, "chain", AchievementRuns.Challenge, true, false,
                null, a.Resonance2, 0, "", "M", true, "report"),
            new Achievement("resonance_3", "Unbroken Song",
                $"Build a Resonance chain of {N(a.Resonance3)} close dodges.",
                AchievementCategory.Skill, "chain", AchievementRuns.Challenge, true, false,
                null, a.Resonance3, 0, "", "H", true, "report"),
            new Achievement("peak_links", "Chorus",
                $"Ring the peak link's crown chord {N(a.PeakLinks)} times in one Challenge.",
                AchievementCategory.Skill, "peak_links", AchievementRuns.Challenge, true, false,
                null, a.PeakLinks, 0, "", "M", false, "feats"),
            new Achievement("near_death", "Hanging by a Thread",
                $"Drop to {P(a.NearDeathHealth)} health or less, then clear the boss anyway.",
                AchievementCategory.Skill, "near_death", AchievementRuns.Challenge, true, false,
                null, a.NearDeathHealth, 0, "", "M", false, "feats"),
            new Achievement("hush_crowd", "Hush, Now",
                $"Quiet {N(a.HushCrowd)} shots with a single Hush.",
                AchievementCategory.Arts, "hush_crowd", AchievementRuns.Challenge, true, false,
                null, a.HushCrowd, 0, "", "M", false, "feats"),
            new Achievement("recall_dodge", "Where I Stood",
                $"Spend Recall, then make a close dodge within {Seconds(a.RecallDodgeSeconds)} of landing.",
                AchievementCategory.Arts, "recall_dodge", AchievementRuns.Challenge, true, false,
                null, a.RecallDodgeSeconds, 0, "", "M", false, "feats"),
            new Achievement("crescendo_core", "Fortissimo",
                "Break a ward's core with Crescendo.",
                AchievementCategory.Arts, "crescendo_break", AchievementRuns.Challenge, true, false,
                null, 0, 0, "", "H", false, "feats"),
            new Achievement("feint_decoy", "Sleight of Hand",
                "Spend Feint, then stay untouched until its likeness fades.",
                AchievementCategory.Arts, "feint_clean", AchievementRuns.Challenge, true, false,
                null, 0, 0, "", "E", false, "feats"),
            new Achievement("arts_run", "In Full Voice",
                $"Spend your art {N(a.ArtsInRun)} times in one Challenge.",
                AchievementCategory.Arts, "arts_run", AchievementRuns.Challenge, true, false,
                null, a.ArtsInRun, 0, "", "H", true, "report"),
            new Achievement("arts_each", "Well Versed",
                $"Spend each of the {N(Art.All.Count)} arts in Challenges: {string.Join(", ", Art.All.SkipLast(1).Select(art => art.Name))} and {Art.All[^1].Name}.",
                AchievementCategory.Arts, "arts_each", AchievementRuns.Challenge, false, false,
                null, 0, Art.All.Count, ArtKinds, "M", true, "report")
        ]);

        // The general bank: run counts and Aura earned, in three tiers.
        void Add(string id, string title, string text, string counter, long target, string difficulty) =>
            all.Add(new Achievement(id, title, text, AchievementCategory.LongTerm, "total",
                counter == Aura ? AchievementRuns.Lifetime : AchievementRuns.Challenge,
                false, false, null, 0, target, counter, difficulty, true, counter == Aura ? "derived" : "report"));
        // The local Add function sends Aura entries to lifetime, derived tracking and every other
        // counter to Challenge, report tracking. This matches Aura sitting in DerivedCounters
        // while dodges, ward breaks and clears sit in StoredCounters.
        Add("dodges_1", "Whisker Close", $"Make {N(a.Dodges1)} close dodges in Challenges.", Dodges, a.Dodges1, "M");
        // Each tier's target and the number in its description come from the same tuning field, so
        // retuning changes both together.
        Add("dodges_2", "Graze Artist", $"Make {N(a.Dodges2)} close dodges in Challenges.", Dodges, a.Dodges2, "H");
        Add("dodges_3", "Storm Dancer", $"Make {N(a.Dodges3)} close dodges in Challenges.", Dodges, a.Dodges3, "VH");
        // Ward-break tiers read the WardBreaks counter, which sums shell and core wards broken
        // across reports.
        Add("wardbreaks_1", "Ward Breaker", $"Shatter {N(a.WardBreaks1)} wards in Challenges.", WardBreaks, a.WardBreaks1, "M");
        Add("wardbreaks_2", "Shatterpoint", $"Shatter {N(a.WardBreaks2)} wards in Challenges.", WardBreaks, a.WardBreaks2, "H");
        Add("wardbreaks_3", "A Thousand Shards", $"Shatter {N(a.WardBreaks3)} wards in Challenges.", WardBreaks, a.WardBreaks3, "VH");
        // Clear tiers count every Challenge clear, repeats included. The distinct-boss count lives
        // in BossesCleared instead.
        Add("clears_1", "Seasoned", $"Clear {N(a.Clears1)} bosses in Challenges.", Clears, a.Clears1, "M");
        Add("clears_2", "Veteran Aurist", $"Clear {N(a.Clears2)} bosses in Challenges.", Clears, a.Clears2, "H");
        Add("clears_3", "Legend of the Arena", $"Clear {N(a.Clears3)} bosses in Challenges.", Clears, a.Clears3, "VH");
        // Aura tiers are the only lifetime entries in this bank.
        Add("aura_1", "Glowing", $"Earn {N(a.Aura1)} Aura.", Aura, a.Aura1, "M");
        Add("aura_2", "Radiant", $"Earn {N(a.Aura2)} Aura.", Aura, a.Aura2, "H");
        // The third tier closes the bank; each counter has exactly three entries here, marked M, H
        // and VH.
        Add("aura_3", "A Lighthouse of Aura", $"Earn {N(a.Aura3)} Aura.", Aura, a.Aura3, "VH");

        // Collection, fittings and hidden feats.
        var trophies = ShopCatalog.All.Count(i => i.Trophy && bosses.Contains(i.Boss));
        // trophies counts shop trophy items whose Boss is in the official list, one per item. The
        // per-boss loop adds at most one trophy entry per boss. full_outfit's target is the length
        // of ShopSlot.Original.
        all.AddRange(
        [
            new Achievement("first_purchase", "First Fitting",
                "Buy your first piece in the Shop with Aura.",
                AchievementCategory.Collection, "first_purchase", AchievementRuns.Account, false, false, null, 0, 0, "", "M", true, "client"),
            new Achievement("full_outfit", "Dressed to the Nines",
                "Wear an Aura, Garb, Crest and Familiar at once, each won as a trophy or bought with Aura.",
                AchievementCategory.Collection, "full_outfit", AchievementRuns.Account, false, false,
                null, 0, ShopSlot.Original.Length, OutfitSlots, "M", true, "client"),
            new Achievement("trophies_all", "Trophy Case",
                "Win every boss trophy.",
                AchievementCategory.Collection, "trophies_all", AchievementRuns.Account, false, false,
                null, 0, trophies, Trophies, "VH", true, "derived"),
            new Achievement("secret_sneaky", "Sneaky!",
                "Clear a whole boss in an Arts run without using your art once.",
                AchievementCategory.Hidden, "sneaky", AchievementRuns.Challenge, false, true, null, 0, 0, "", "M", true, "report"),
            new Achievement("secret_unassisted", "Footwork Alone",
                "Clear a boss in a Challenge without spending your art once.",
                AchievementCategory.Hidden, "unassisted", AchievementRuns.Challenge, true, true, null, 0, 0, "", "M", true, "report"),
            new Achievement("secret_dressed", "Dressed for the Occasion",
                "Clear a boss while wearing the trophy you won from it.",
                AchievementCategory.Hidden, "dressed", AchievementRuns.Challenge, false, true,
                null, 0, 0, "", "M", false, "feats"),
            new Achievement("secret_wire", "Down to the Wire",
                $"Shatter a ward with less than {N(a.WireSeconds)} {(a.WireSeconds == 1 ? "second" : "seconds")} left in its phase.",
                AchievementCategory.Hidden, "wire", AchievementRuns.Challenge, true, true,
                null, a.WireSeconds, 0, "", "M", false, "feats"),
            new Achievement("secret_love", "For the Love of It",
                "Clear a boss with a Mercy on every phase of its road and not a single Omen.",
                AchievementCategory.Hidden, "love", AchievementRuns.Challenge, false, true, null, 0, 0, "", "E", true, "report"),
            new Achievement("secret_heavy", "Heavy Weather",
                "Clear a boss with two Omens on every phase of its road.",
                AchievementCategory.Hidden, "heavy", AchievementRuns.Challenge, true, true, null, 0, 0, "", "VH", true, "report")
        ]);

        // Returned to For, which stores this list in the cache before handing it out.
        return all;
    }
}
