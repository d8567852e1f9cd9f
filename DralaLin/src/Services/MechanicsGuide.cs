/*
 * Builds the Mechanics guide's cards as MechanicsTopic records and filters them by a text query.
 * Topics reads Tunables.Current on each call and formats its figures into the card text, so the
 * cards show the tuning current when they are built. Its three flags choose between alternative
 * wordings, and BuildPlatform.Steam changes a few sentences. Each card's Section indexes Sections,
 * and its Example names a MechanicExample kind, empty when the card has no live example. Search
 * joins a card's section name, title, body, tip and keywords and keeps the cards that contain
 * every word of the query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DralaLin.Core;
using DralaLin.Services.Online;

namespace DralaLin.Services;

/// <summary>One card of the Mechanics guide: a section, a title, prose, the rule
/// of thumb, and optionally a live <see cref="MechanicsTopic.Example"/> (a
/// <see cref="MechanicExample"/> kind) that plays it out on the real simulation.</summary>
public sealed record MechanicsTopic(int Section, string Title, string Body, string Tip,
    string Example = "", string Keywords = "");

/// <summary>The Mechanics guide's contents — pure data plus a search, free of
/// any rendering dependency. Tuned figures are read straight from the current
/// tunables.</summary>
public static class MechanicsGuide
{
    /// <summary>
    /// Section numbers 0 to 5 in Topics index this array, and Search reads Sections[t.Section].
    /// Reordering or removing an entry moves cards to another heading. A Section past the end makes
    /// Search throw IndexOutOfRangeException.
    /// </summary>
    public static readonly string[] Sections =
    ["The Basics", "Resonance", "Arts", "Afflictions", "Practice", "Omen road"];

    /// <param name="glimmer">Whether to describe the glimmer shop — the one
    /// place a platform difference matters enough to state in a card.</param>
    public static MechanicsTopic[] Topics(bool glimmer = true, bool artsCharged = false,
        bool roadArts = true)
    {
        // One read of Tunables.Current serves the whole call. The cards hold finished strings, so
        // after a tuning change Topics has to be called again for them to show new figures.
        var t = Tunables.Current;
        // Shortcut to the art figures, used by the meter card and the Hush, Recall, Crescendo and
        // Feint cards.
        var arts = t.Arts;
        // Ward figures, used by the phase, score, Aura Ward and Crescendo cards.
        var ward = t.Ward;
        // Reward figures, used by the Aura card and the multiplier card.
        var rewards = t.Rewards;
        // Omen road figures: the assist share and each Omen's bonus and Mercy's share.
        var road = t.Road;
        // Spliced into the Modes card after "phases". With roadArts true the sentence reads "...on
        // the phases, with an art as an optional assist."; with it false it ends at "phases.".
        var assistNote = roadArts ? ", with an art as an optional assist" : "";
        // Slotted into the same Modes card; the charged wording matches the "Charging your art"
        // card that artsCharged also selects.
        var artsBlurb = artsCharged
            ? "Arts is the plain fight plus one art, an ability you charge by playing well."
            : "Arts is the plain fight plus one art and its meter.";
        // Two wordings of the one section 2 meter card, both with Example "meter" and the same
        // per-dodge figures. The charged wording adds the MeterFull value, and the other mentions
        // taking an art on the Omen road only when roadArts is set. "0.#" shows at most one
        // decimal, so 2.5 shows as "2.5" and 3.0 as "3".
        var artLesson = artsCharged
            ? new MechanicsTopic(2, "Charging your art",
                $"An art is an ability you charge by playing well. Close dodges fill its meter: {arts.PerDodge:0.#} a dodge, plus {arts.PerLink:0.#} for each link of Resonance (up to {arts.MostPerDodge:0.#} a dodge). A hit that lands drains {arts.HitCost:0.#}.",
                $"At {arts.MeterFull:0.#} the meter is full: press the art key to use your art, and the meter empties and fills again. It carries from phase to phase. Pick your art for Arts mode with the boss screen's Art button.", "meter", "art meter fill resonance key spend charge charged ability abilities performance use")
            : new MechanicsTopic(2, "The art meter",
                $"Close dodges fill the art meter: {arts.PerDodge:0.#} a dodge, plus {arts.PerLink:0.#} for each link of Resonance (up to {arts.MostPerDodge:0.#} a dodge). It carries from phase to phase; a hit that lands drains {arts.HitCost:0.#}.",
                "Choose your art for Arts mode with the ART button" + (roadArts ? ", or take one as an assist on the Omen road" : "") + ". When the meter is full, press the art key to spend it.", "meter", "art meter fill resonance key spend charge");

        // A new array on each call. The order here is the order within each section, and artLesson
        // sits first among the section 2 cards. Cards with an empty Example have no live demo, and
        // the Controls card has no tip. The interpolations format with the current culture: P0
        // turns 0.35 into a whole percentage such as "35%", and N0 adds group separators, as in
        // "1,500".
        return
        [
            new MechanicsTopic(0, "Controls",
                "Your current bindings. Change them in Controls & Hotkeys.",
                "", "", "keyboard keys movement camera pause restart zoom fullscreen rotate up down left right hitbox healthbar controller mode scenery art"),
            new MechanicsTopic(0, "Hitbox & stats", "Only the small circle at your feet can be hit. HP is your health; reaching zero ends the run. Defense softens ordinary damage, but piercing shots ignore it.", "Speed sets movement pace. Vitality restores HP over time, at half rate for 3 seconds after a hit.", "healing", "health healing regeneration defense speed vitality"),
            new MechanicsTopic(0, "Boss phases", $"Each phase lasts until its timer runs out, or until you shatter the boss's Aura Ward. You never attack directly: your close dodges are your weapon.", $"A shattered ward ends the phase once at least {ward.MinShare:P0} of it has been fought.", "ward", "time timer advance survival ward"),
            new MechanicsTopic(0, "Close dodges", "Let a projectile pass just outside your feet hitbox. The dodge counts once the shot is safely past.", "The ring in this example marks the close-dodge band.", "hitbox", "graze resonance chain near miss"),
            new MechanicsTopic(0, "Shotguns", "Dashed lines telegraph a spread volley: they show exactly where the shots will travel.", "Slip between the lines before the volley fires.", "shotgun", "tell warning cannon projectiles"),
            new MechanicsTopic(0, "Explosives", "A circle filling from its centre marks a fuse and its blast. Leave the circle before it fills.", "Some blasts also scatter fragments. Watch for them after the flash.", "explosive", "bomb keg radius telegraph"),
            new MechanicsTopic(1, "Run score", "+100 per second survived, +25 per close dodge and +1,000 per phase cleared.", $"A full clear adds +5,000 and a hitless full clear another +5,000. Each broken shell adds +{ward.ShellPoints:N0} and each shattered core +{ward.BreakPoints:N0}. A hit costs 250 and breaks Resonance.", "hitbox", "score survival points hitless penalty shell core"),
            new MechanicsTopic(1, "Resonance", $"Close dodges within {t.Chain.BaseGap:0.##} seconds of each other build Resonance: +25, +50, +75, +100, then +125 points per dodge (5x cap).", "A hit, a phase change or a long gap ends Resonance. Higher Resonance strikes the ward harder.", "chain", "combo multiplier chain break streak"),
            new MechanicsTopic(1, "Aura Ward", $"Every phase raises a ward around the boss, {ward.Density:0.#} ward per second of phase: an outer shell ({ward.ShellShare:P0} of it) over a core. Each close dodge sends Resonance into the layer that's up for {ward.StrikeBase:0.#} + {ward.StrikeStep:0.##} per link (up to {ward.StrikeStepCap} links).", $"The shell takes any close dodge; breaking it staggers the boss for {ward.ShellStaggerSeconds:0.#}s. The bare core only takes Resonance {ward.CoreResonance} or more (shorter chains glance off). When the core shatters, the boss staggers for {ward.StaggerSeconds:0.#}s and starts no new attacks; the phase then ends as soon as {ward.MinShare:P0} of it has passed.", "ward", "shield break shatter stagger boss damage faster shell core glance"),
            new MechanicsTopic(1, "Aura", $"Eligible runs pay Aura: full score x the road's multiplier. The first clear of each boss adds {rewards.FirstClearBonus:N0}, whatever its road.", $"Each phase pays its own points at its own factor, so a phase with Omens pays more for what you score in it. A defeat is paid without the Omens. Spend Aura in the Shop.", "", "wallet balance first clear bonus shop cosmetics currency"),
            glimmer
                ? new MechanicsTopic(1, "The Shop and Glimmer", $"The Shop dresses the Aurist: Aura, Garb, Crest and Familiar. Most pieces cost Aura or Glimmer; some are Glimmer only, trophies are won in battle" + (BuildPlatform.Steam ? "." : ", and supporter pieces come from Patreon."), "Aura is earned by playing. Glimmer is a premium currency kept on your account, bought from the Shop's Get Glimmer panel. Signed in, purchases are made by the server and your pieces appear on every build you sign in to.", "", "shop glimmer premium " + (BuildPlatform.Steam ? "" : "patreon supporter ") + "buy cosmetics outfit trophy price")
                : new MechanicsTopic(1, "The Shop", $"The Shop dresses the Aurist: Aura, Garb, Crest and Familiar. Pieces cost Aura; some are not for sale yet, trophies are won in battle" + (BuildPlatform.Steam ? "." : ", and supporter pieces come from Patreon."), "Aura is earned by playing. Signed in, purchases are made by the server and your pieces appear on every build you sign in to.", "", "shop buy cosmetics outfit trophy price" + (BuildPlatform.Steam ? "" : " patreon supporter")),
            new MechanicsTopic(1, "Modes", $"Four modes on the boss screen. Challenge is the plain fight. The Omen Road lays Omens and Mercies on the phases{assistNote}. {artsBlurb} Practice is for learning.", "Challenge, the Omen Road and Arts each pay Aura and rank on a board of their own for each boss. M steps through the modes.", "", "challenge omen road arts practice modes boards ranked"),
            new MechanicsTopic(1, "Leaderboard & past runs", "Challenge, Omen Road and Arts runs, unpaused and uninterrupted, rank on their own mode's board for each boss: the Omen Road by road score (the score times the road's multiplier), the others by score. Local keeps this computer's records, even offline: Best Per Player shows personal bests; My Runs lists your ranked attempts. Online shows the public board: runs the server verified, from signed-in players who turned on \"Appear on the public leaderboard\" (off by default).", "Past Runs keeps every saved report, newest first: score, Aura earned, mode, result, road and multiplier. Download JSON for the full breakdown.", "", "archive history rankings reports export omens awards online local public account"),
            new MechanicsTopic(1, "Achievements", "Achievements mark milestones: Keeper Wren's lantern walk, each boss (cleared, without a hit, every ward shattered, with no Mercies, at its trophy score), skilful moments with Resonance and the arts, the Omen road, and long-term totals. Open them from the title screen, a boss card or the results.", "Challenge runs count; Practice and the lantern walk count only where an achievement says so. Debug tools, custom encounters and Practice off 1x speed never count. Omens are fine; a Mercy anywhere on the road rules out the ones that say no Mercies. Hidden ones show as ??? until found. Signed in, they follow your account" + (BuildPlatform.Steam ? " and appear on Steam." : "."), "", "achievements milestones unlock trophy hidden secret progress steam"),
            artLesson,
            new MechanicsTopic(2, "Hush", $"Every shot within {arts.HushRadius:0} paces of you goes quiet at once and leaves play.", "Spend it when a volley has closed in and there is nowhere left to step.", "hush", "quiet silence clear bullets nearby"),
            new MechanicsTopic(2, "Recall", $"Takes you back to where you stood {arts.RecallSeconds:0.#} seconds ago. Footprints show where you would land.", "No shield of any kind: the spot you return to has to be safe.", "recall", "rewind return teleport footprints escape"),
            new MechanicsTopic(2, "Crescendo", $"Sends {arts.CrescendoShare:P0} of your chain's worth (its links x the strike for that chain) into the layer that's up. Your chain is kept.", $"The bare core still needs Resonance {ward.CoreResonance}: below that, Crescendo has nothing to strike.", "crescendo", "burst ward strike chain core shell finisher"),
            new MechanicsTopic(2, "Feint", $"A likeness stays where you stood. For {arts.FeintSeconds:0.#}s every aimed attack aims at it instead of you.", "Lines, rings, ground marks and anything that chases still follow you.", "feint", "decoy likeness aim distract"),
            new MechanicsTopic(3, "Slowed", "Speed affliction / Move 45% slower while Slowed is active.", "Leave hazards earlier and allow more time to cross a lane.", "slow", "speed movement debuff"),
            new MechanicsTopic(3, "Gilded", "Speed affliction / Move 20% slower while Gilded is active.", "If Slowed is also active, the stronger Slowed takes priority.", "gilded", "gold speed movement debuff"),
            new MechanicsTopic(3, "Cursed", "Damage affliction / Take 25% more damage after defense. Your speed is unchanged.", "Give incoming shots extra room until it fades.", "curse", "curse cursed damage debuff"),
            new MechanicsTopic(4, "Practice tools", "Choose a starting phase in Practice Settings. Adjust HP, defense, speed and vitality; enable No Death or loop a phase.", "Set gameplay speed to 0.5x, 0.75x, 1x or 1.25x to study a pattern.", "", "stats phases tempo loop death"),
            new MechanicsTopic(4, "Practice rewards", "Practice runs earn no Aura and never enter the leaderboard. Wards still work, and the art you pick in Practice Settings (none by default); the road is left empty.", "Learn the patterns here, then switch to Challenge.", "", "ranked eligibility unranked aura leaderboard"),
            new MechanicsTopic(5, "The Omen road", "In the Omen Road mode, lay the road from the boss screen's ROAD button: each phase of the fight can carry up to two Omens and one Mercy, and any of them can sit on as many phases as you like." + (roadArts ? $" An art taken as an assist takes {road.AssistShare:P0} of every phase's pay, as a Mercy does." : ""), "Each phase plays and pays by what sits on it. The run ranks on the Omen Road board by its road score; the road needs at least one Omen or Mercy.", "", "road board phases lay omens mercies"),
            new MechanicsTopic(5, "Omens", $"Omens make a phase harder and raise what it pays for a clear: Regrowth +{road.RegrowthBonus:0.##} (hits mend the layer that's up), Hunger +{road.HungerBonus:0.##} (the ward regrows while you wait), Narrow Weave +{road.NarrowBonus:0.##} (a thinner close-dodge band), Ricochet +{road.RicochetBonus:0.##} (shots bounce once), Long Shadows +{road.ShadowsBonus:0.##} (longer afflictions), Lingering Ground +{road.LingerBonus:0.##} (spent ground marks stay live) and Restless +{road.RestlessBonus:0.##} (the boss drifts wider).", "Two Omens on a phase multiply together. They pay only for a clear.", "", "harder bonus regrowth hunger narrow weave ricochet long shadows lingering ground restless"),
            new MechanicsTopic(5, "Mercies", $"A Mercy softens a phase and takes a share of what it pays, cleared or not: Wide Weave –{road.WideShare:0.##} (a wider close-dodge band), Kindled Ward –{road.KindledShare:0.##} (the shell starts part broken), Steady Chain –{road.SteadyShare:0.##} (the first hit keeps Resonance) and Gentle Afflictions –{road.GentleShare:0.##} (shorter afflictions).", "Wide Weave can't share a phase with Narrow Weave. A Mercy anywhere on the road keeps a Dead Man's Duel clear from breaking the curse.", "", "easier penalty wide weave kindled ward steady chain gentle afflictions"),
            new MechanicsTopic(5, "Undead Captain Jack", "Clear the full Dead Man's Duel in Challenge, the Omen Road or Arts, at normal speed, with no Mercy on the road, to unlock Undead Captain Jack. Omens and arts are allowed.", "Practice, no-death and partial runs do not count. Earned unlocks stay unlocked.", "", "curse unlock duel captain jack progression"),
            new MechanicsTopic(5, "The multiplier", $"☯ Each phase you play pays its own points at its own factor; the run's clear and hitless bonus pay at the average. The result is the multiplier: base ×{rewards.BaseMultiplier:0.##}, never below ×0 or above ×{rewards.MaxMultiplier:0.#}.", "The board shows each phase's factor and what an even clear pays before you begin; a defeat is paid at the Mercies' shares alone. Paused or unfinished Challenge runs earn nothing.", "", "reward multiplier penalty pause breakdown seal phase factor"),
        ];
    }

    /// <summary>Cards whose text contains every word of the query.</summary>
    public static MechanicsTopic[] Search(IEnumerable<MechanicsTopic> topics, string query)
    {
        // Splits only on spaces; the option flags drop empty pieces and trim each word, so "  ward
        // core " gives ["ward", "core"]. An empty or all-space query leaves no words. All over no
        // words is true, so every card is returned then. A null query throws on Split.
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Matches are ordinal, ignore case and work on substrings, so "war" also keeps cards
        // mentioning "ward" or "Reward", while "ward shell" keeps the Aura Ward card. Fields are
        // joined with spaces, so a word without spaces can't match across two of them. Cards come
        // back in input order, copied into a new array.
        return [.. topics.Where(t => words.All(w =>
            $"{Sections[t.Section]} {t.Title} {t.Body} {t.Tip} {t.Keywords}".Contains(w, StringComparison.OrdinalIgnoreCase)))];
    }
}
