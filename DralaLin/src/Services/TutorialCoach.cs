/*
 * Runs a scripted tutorial on top of a Simulation that the caller ticks through Update every
 * frame. On the first Update it seats the player and sets up the first step. After that, each
 * frame advances Wren's speech queue, the simulation, Wren's walk and the gun's aim, then asks
 * Tick whether the current step's drill is done; if so, Advance says the closing lines, clears the
 * plaza, bumps the step index and calls Begin to lay out the next step's markers and intro lines.
 * Drills share a small clock (armed, timer, next, Phase) that Begin and Rearm reset, and it only
 * starts once all speech has been read, so no drill fires while Wren is still talking. Speech goes
 * through a queue: Tell appends in order, React pushes a correction to the front, and Hush and
 * Stage withdraw lines that no longer apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DralaLin.Core;

namespace DralaLin.Services;

/// <summary>
/// Gamified scene guide for the guided tutorial. It teaches by play: walk the lamp's light path and
/// see Wren's script move on with YOUR moves, not a fixed clock. The path works at any camera view
/// and any zoom. The cannon practice teaches the threat language.
/// </summary>
public sealed class TutorialCoach
{
    /// <summary>
    /// Index of "RESONANCE ARTS" in Chapters; the steps tagged with this chapter are the ones
    /// dropped when TeachesArts is false.
    /// </summary>
    private const int ArtsChapter = 9;
    /// <summary>
    /// Dodge-chain length ResonanceDrill waits for; it also matches the five lamps and the cap in
    /// the "resonance" objective text.
    /// </summary>
    public const int ResonanceGoal = 5;
    /// <summary>
    /// Distances per second: MoveWren multiplies WrenSpeed by dt, and the other speeds are handed
    /// to WarningVolley as its Speed.
    /// </summary>
    public const double WrenSpeed = 230;
    public const double ShotSpeed = 230;
    public const double WallSpeed = 170;
    public const double RingSpeed = 110;
    public const double RingRadius = 300;
    /// <summary>
    /// HushDrill spaces this many inward shots evenly, Tau / 48 radians apart, on a circle of
    /// RingRadius around the player.
    /// </summary>
    public const int RingShots = 48;
    public const string Cove = "Lighthouse Cove";
    /// <summary>
    /// Lower bound for LightReach, so a small tuned value can't make the chalk lights impossible to
    /// touch.
    /// </summary>
    public const double PathReach = 14;

    public static readonly string Name = "Keeper Wren";

    /// <summary>Chapter names, in order. The lamp shows one mote per chapter.</summary>
    public static IReadOnlyList<string> Chapters { get; } = new[]
    {
        "FIRST STEPS", "THE VIEW", "READING FIRE", "CLOSE DODGES", "RESONANCE", "THE AURA WARD", "BROADSIDES",
        "FUSED CHARGES", "AFFLICTIONS", "RESONANCE ARTS", "LIGHT THE LAMP",
    };

    /// <summary>1-based number of the chapter in progress, for the tutor card's header.</summary>
    public int Number => Chapter + 1;

    /// <summary>Every step's key and the chapter it belongs to, in order.</summary>
    private static readonly (string Key, int Chapter)[] AllSteps =
    {
        ("walk", 0), ("path", 0),
        ("view", 1), ("view-back", 1), ("turn", 1), ("straighten", 1), ("zoom", 1),
        ("aimed", 2),
        ("close", 3),
        ("resonance", 4),
        ("ward", 5), ("core", 5),
        ("lanes", 6),
        ("kegs", 7),
        ("slowed", 8), ("gilded", 8), ("cursed", 8),
        ("meter", 9), ("hush", 9), ("recall", 9), ("crescendo", 9), ("feint", 9),
        ("finale", 10),
    };

    /// <summary>Every step's key, in order.</summary>
    public static readonly string[] StepKeys = AllSteps.Select(static s => s.Key).ToArray();

    /// <summary>Wren's taught script with the Arts chapter left out: the steps past it move up one
    /// chapter, so the lamp simply has one fewer mote to light rather than a hole in it.</summary>
    private static readonly (string Key, int Chapter)[] StepsWithoutArts = AllSteps
        .Where(static s => s.Chapter != ArtsChapter)
        .Select(static s => (s.Key, s.Chapter > ArtsChapter ? s.Chapter - 1 : s.Chapter))
        .ToArray();

    /// <summary>
    /// Filters by index rather than by name, so the ten remaining titles line up with
    /// StepsWithoutArts' renumbered chapters, and Titles[Chapter] stays in range either way.
    /// </summary>
    private static readonly string[] ChaptersWithoutArts = Chapters.Where((_, k) => k != ArtsChapter).ToArray();

    /// <summary>Whether this run teaches the Arts chapter.</summary>
    public bool TeachesArts = true;

    /// <summary>
    /// Evaluated on every read, so the step index is always taken against whichever table
    /// TeachesArts currently selects.
    /// </summary>
    private (string Key, int Chapter)[] Steps => TeachesArts ? AllSteps : StepsWithoutArts;

    /// <summary>The chapters actually taught.</summary>
    public IReadOnlyList<string> Titles => TeachesArts ? Chapters : ChaptersWithoutArts;

    /// <summary>
    /// Practice rules for a tutorial run. The art id is the Hush art's id when arts is true, and an
    /// empty string otherwise.
    /// </summary>
    public static RunRules Rules(Tunables t, bool arts = true) =>
        RunRules.Fresh(t, RunMode.Practice, false, null, arts ? Art.Hush.Id : "");

    /// <summary>
    /// The practice gun's spot. Aimed volleys start here, and WarnedFromGun recognises the gun's
    /// own volleys by an origin within one unit of it.
    /// </summary>
    public static readonly Vec GunAt = new(0, -200);
    /// <summary>Far off the plaza: where the boss stands while no ward is hung.</summary>
    public static readonly Vec Offstage = new(0, -4000);
    /// <summary>
    /// Centre of the chalk circle: the aimed drill's unmarked goal and the Hush drill's trigger
    /// spot.
    /// </summary>
    public static readonly Vec Station = new(0, 170);
    /// <summary>
    /// Where the first Update places the player; the walk step's four movement glyphs sit 58 units
    /// around it.
    /// </summary>
    public static readonly Vec Start = new(0, 400);

    /// <summary>
    /// Cheer lines, indexed by Tally - 1. Drills with a goal of four finish on the fourth success,
    /// so only the first three entries are reached there.
    /// </summary>
    private static readonly string[] Counts = { "One!", "Two!", "Three!", "Four!", "Five!" };

    /// <summary>Each guided broadside: which rail fires (-1, 1, or 0 for both) and its quiet lane.</summary>
    private static readonly (int Side, int Gap)[] Broadsides = { (-1, 3), (1, 1), (-1, 5), (0, 2) };

    /// <summary>
    /// Index into Steps. Step and Chapter clamp it to the last entry, so reading them can never go
    /// out of range.
    /// </summary>
    private int step;
    public string Step => Steps[Math.Min(step, Steps.Length - 1)].Key;
    public int Chapter => Steps[Math.Min(step, Steps.Length - 1)].Chapter;
    public string Title => Titles[Chapter];
    /// <summary>
    /// Raw index without the clamp; Advance tags a step's lines with this value.
    /// </summary>
    internal int StepIndex => step;

    /// <summary>
    /// Sub-stage inside a step (for example 0 before the patch is entered, 1 after, 2 while the
    /// follow-up threat is live). Begin resets it to 0.
    /// </summary>
    public int Phase { get; private set; }
    public int Attempts { get; private set; }
    public bool Finished { get; private set; }
    public int LampLit { get; private set; }

    /// <summary>
    /// started: first-frame setup has been done. armed: the step's drill clock is running. used:
    /// the lent art was spent this attempt. hit: the player was hurt during the current attempt.
    /// startFollow: Follow as it was when the view step began.
    /// </summary>
    private bool started, armed, used, hit, startFollow;
    /// <summary>
    /// timer counts seconds since the drill was armed. next is the timer value at which the next
    /// shot is due. phaseAt is the timer value when the current phase began. zoomAt is Zoom when
    /// the zoom step began. nextLane and nextKeg schedule the final trial's broadsides and charges.
    /// </summary>
    private double timer, next, phaseAt, zoomAt, nextLane, nextKeg;
    /// <summary>
    /// Baselines for spotting new simulation events, since the simulation only exposes running
    /// totals. shots and lanes count what a drill has fired.
    /// </summary>
    private int hitsSeen, grazesSeen, chainSeen, spentSeen, shots, lanes;
    private Vec ringCentre;

    /// <summary>
    /// Lines from a step are tagged with that step's non-negative index, so the two negative tags
    /// here never collide with a step's tag.
    /// </summary>
    private const int Transition = -1;
    /// <summary>A correction: it jumps the queue rather than waiting its turn.</summary>
    private const int Feedback = -2;

    /// <summary>The phase and step the line on screen was said at.</summary>
    private int speechStage;
    /// <summary>
    /// Step index at which the line on screen was said; it is read back through SpeechOrigin.
    /// </summary>
    private int speechFrom;

    public TutorialCoach()
    {
        // Construction and a replay share one reset path.
        Restart();
    }

    public void Restart()
    {
        // Resetting started makes the next Update re-seat the player, drop the ward and replay the
        // first step's intro.
        step = Phase = Attempts = LampLit = LampMotes = Tally = TallyGoal = caught = 0;
        TalkSkipped = Outsmarted = 0;
        Finished = MeterShown = armed = started = false;
        Elapsed = 0;
        // Wren's opening spot; the walk step's goal is set to wherever she stands.
        Wren = new Vec(0, 40);
        WrenFacing = new Vec(0, 1);
        gesture = "wave";
        saying = "";
        saidFor = 0;
        queue.Clear();
        wrenWalk = null;
        speechTag = Transition;
        speechStage = 0;
        CannonAngle = Math.PI / 2;
        CannonCharge = -1;
        // Starts well past any recent-shot effect, so the gun doesn't look as if it has just
        // fired.
        CannonFired = 99;
        charging = null;
        LightBorrowedAt = -100;
        // Far in the past, so no lane shows as recently fired on the first frame.
        Array.Fill(LaneFiredAt, -100.0);
        Follow = true;
        Rotation = 0;
        Zoom = 1;
        known.Clear();
        watched.Clear();
        ClearMarks();
    }

    // ---------------------------------------------------------------- the view --------------------------------------

    /// <summary>Radians the encounter's world is rotated, displayed only. Wren moves you in SCREEN
    /// space (W is up whatever the world's orientation), so turning the view never costs you control.</summary>
    public double Rotation;

    // ---------------------------------------------------------------- talking ---------------------------------------

    public const string SlowIntro = "Some attacks leave an affliction behind. Walk into that blue frost and feel it.";
    public const string SlowFelt = "Brr! That's Slowed: you move 45% slower. Leave danger early. Here comes a charge!";
    public const string SlowRetry = "Slowed bites. Start moving the moment it lands.";
    public const string SlowDone = "Out in time! Moving early is the trick.";
    public const string GildIntro = "Now step into the gold dust.";
    public const string GildFelt = "That's Gilded: 20% slower. Gentler than Slowed, but it adds up. Reach the green lane!";
    public const string GildRetry = "Head for the lane the moment it's chalked.";
    public const string GildDone = "Into the gap with time to spare.";
    public const string CurseIntro = "Last one: that purple mist.";
    public const string CurseRetry = "The curse makes every slip cost more. Give them room!";
    public const string CurseDone = "Untouched! Afflictions wear off on their own, too.";

    /// <summary>
    /// Its text depends on the measured cost, so it can't be a constant. CueOf matches it in the
    /// discard arm by rebuilding the line from CurseCost.
    /// </summary>
    public static string CurseFelt((int Normal, int Cursed) cost) =>
        $"The curse doesn't slow you, but every hit hurts a quarter more. A cannonball that dealt {cost.Normal} now deals {cost.Cursed}. Dodge these!";

    /// <summary>The keyword naming an affliction line, or "" for any other line.</summary>
    public string CueOf(string line) => line switch
    {
        SlowIntro => "frost-patch",
        SlowFelt => "slowed",
        SlowRetry => "slowed-hit",
        SlowDone => "slowed-clear",
        GildIntro => "gold-patch",
        GildFelt => "gilded",
        GildRetry => "gilded-hit",
        GildDone => "gilded-clear",
        CurseIntro => "mist-patch",
        CurseRetry => "cursed-hit",
        CurseDone => "cursed-clear",
        _ => line == CurseFelt(CurseCost) ? "cursed" : "",
    };

    /// <summary>The keyword for the line on screen.</summary>
    public string SpeechCue => CueOf(Saying);

    /// <summary>Queueing rather than clobbering: lines Wren means to say in sequence all get said in
    /// order instead of only the last one surviving. A line that's already on screen, or already
    /// waiting, isn't queued a second time: replays would otherwise snowball in.</summary>
    private void Tell(string line, string? pose = null, int tag = Transition)
    {
        // A line equal to the one on screen can still be said again once that one has been fully
        // read.
        if (line == Saying && !SpeechReady) return; // already on screen
        if (queue.Any(q => q.Line == line)) return; // already waiting

        // Queues whenever something is still being read or already waiting, so a new line never
        // jumps ahead of earlier ones.
        if (!SpeechReady || queue.Count > 0)
        {
            // Records Phase and step at the moment of telling, which Stage later uses to judge
            // whether the line has gone stale.
            queue.Add((line, pose, tag, Phase, step));
            return;
        }
        Show(line, pose, tag, Phase, step);
    }

    /// <summary>
    /// Resets the dwell clock so the typewriter starts over. A null pose keeps Wren's current
    /// gesture.
    /// </summary>
    private void Show(string line, string? pose, int tag, int stage, int from)
    {
        saying = line;
        saidFor = 0;
        speechTag = tag;
        speechStage = stage;
        speechFrom = from;
        if (pose is not null) gesture = pose;
    }

    /// <summary>A common, deliberately expected event (being hit, slipping through without the art)
    /// Wren comments on without it ever interrupting something still being explained: it waits its
    /// turn at the head of the queue instead, or takes the floor straight away when nothing else is
    /// being said.</summary>
    private void React(string line, string? pose = "point")
    {
        // Only the newest correction is kept waiting; older ones are dropped first.
        queue.RemoveAll(q => q.Tag == Feedback); // a newer correction outruns an older one
        // A correction may replace the line on screen when that line has been read or is itself a
        // correction; otherwise it waits at the head of the queue, ahead of explanations.
        if (SpeechReady || speechTag == Feedback)
            Show(line, pose, Feedback, Phase, step);
        else
            queue.Insert(0, (line, pose, Feedback, Phase, step));
    }

    /// <summary>Pulled out of Update so NextLine can share it without re-running the whole tutorial
    /// tick.</summary>
    private void UpdateSpeech(double dt)
    {
        // Moves at most one queued line onto the screen per call, and only once the current one
        // has been read, so each queued line gets its own full dwell.
        saidFor += dt;
        if (SpeechReady && queue.Count > 0)
        {
            var (line, pose, tag, stage, from) = queue[0];
            queue.RemoveAt(0);
            Show(line, pose, tag, stage, from);
        }
    }

    /// <summary>For a line that has nothing to wait on at all, so there's no point sitting there for
    /// its full dwell once it's already been clicked past.</summary>
    private void Retire()
    {
        // Moves the dwell clock so the card has about RetireFade seconds left (at least 0.05)
        // before CardShown turns false. For example, with a reading time of 4, Linger 1 and
        // RetireFade 0.3, saidFor becomes 4.7. Max keeps the clock from ever running backward.
        if (Saying != "") saidFor = Math.Max(SaidFor, ReadingTime(Saying) + Linger - Math.Max(0.05, Tuning.RetireFade));
    }

    /// <summary>Withdraws every queued line with the given tag (and every correction), and cuts short
    /// the line on screen if it carries either.</summary>
    private void Hush(int tag)
    {
        // Corrections are always withdrawn along with the tag, since any correction belongs to the
        // step being hushed.
        queue.RemoveAll(q => q.Tag == tag || q.Tag == Feedback);
        if ((speechTag == tag || speechTag == Feedback) && !SpeechReady)
        {
            // If more lines wait, the current line is marked as read so the next UpdateSpeech can
            // swap it out; with nothing waiting, the card is blanked at once.
            if (queue.Count > 0) saidFor = ReadingTime(Saying);
            else saying = "";
        }
    }

    /// <summary>Moves the step on to a later phase, dropping lines that belonged to an earlier one.</summary>
    private void Stage(int stage)
    {
        // A line is stale if it is a transition, a correction, or this step's own line told at a
        // phase below the new one. && binds tighter than ||, so the phase check only applies to
        // step lines.
        bool Stale(int tag, int said) => tag == Transition || tag == Feedback || tag == step && said < stage;

        // Only moving forward prunes. Staging to the same or an earlier phase just sets Phase.
        if (stage > Phase)
        {
            queue.RemoveAll(q => Stale(q.Tag, q.Stage));
            if (Saying != "" && Stale(speechTag, speechStage)) Retire();
        }
        Phase = stage;
    }

    /// <summary>
    /// Tags every line with the current step so Hush and Stage can withdraw them together. Only the
    /// first line sets a pose.
    /// </summary>
    private void Lines(params string[] lines)
    {
        for (int i = 0; i < lines.Length; i++)
            Tell(lines[i], i == 0 ? "point" : null, step);
    }

    /// <summary>
    /// Fraction of chapters lit. For example, 3 of 11 titles gives about 0.27; Finish sets LampLit
    /// to the title count, so it reaches 1.
    /// </summary>
    public double Lamp => Math.Clamp((double)LampLit / Titles.Count, 0, 1);
    /// <summary>Full motes, one per chapter finished.</summary>
    public int LampMotes { get; private set; }
    public double Elapsed { get; private set; }
    public string Hint => Finished ? "The lamp is lit. Fair winds, Aurist." : Objective;

    /// <summary>
    /// The brace words are literal text in the returned string; in the interpolated cases the
    /// doubled braces produce single braces. The seen* values are snapshots taken at the end of the
    /// previous Update.
    /// </summary>
    public string Objective
    {
        get
        {
            if (Finished)
                return "The lamp is lit!";
            return Step switch
            {
                "walk" => $"Walk over to Keeper Wren with {{move}}",
                "path" => $"Run over the chalk lights to light them  {PathLit.Count(x => x)}/{Path.Count}",
                "view" => "Press {camera} to change the camera view",
                "view-back" => "Press {camera} again to switch back",
                "turn" => "Turn the view with {rotate_left} / {rotate_right} until the lighthouse is at the bottom",
                "straighten" => "Press {reset_view} to straighten the view",
                "zoom" => "Roll the mouse wheel to zoom in or out",
                "aimed" => $"Step off the dashed line before each shot  {Tally}/{TallyGoal}",
                "close" => $"Stand in a gold strip as the shot flies past  {Tally}/{TallyGoal}",
                "resonance" => $"Chain close dodges to light all five lamps  {Math.Min(seenChain, 5)}/5",
                "ward" => $"Close dodge to break the gun's shell  {seenShell * 100:0}% left",
                "core" => $"Close dodge at Resonance {CoreNeeds} or more to break the core  {seenWard * 100:0}% left",
                "meter" => $"Close dodge to fill your art meter  {seenMeter * 100:0}%",
                "lanes" => $"Get into the green lane before the broadside  {Tally}/{TallyGoal}",
                "kegs" => $"Step out of each blast ring before it bursts  {Tally}/{TallyGoal}",
                "slowed" => Phase == 0 ? "Walk into the blue frost" : "Slowed: get clear of the charge early",
                "gilded" => Phase == 0 ? "Walk into the gold dust" : "Gilded: reach the green lane in time",
                "cursed" => Phase == 0 ? "Walk into the purple mist" : "Cursed: dodge every shot",
                "hush" => Phase == 0 ? "Stand in the chalk circle" : "Press {sigil} as the ring closes in",
                "recall" => Phase == 0 ? "Walk to the chalk circle" : "Press {sigil} to go back before the charge bursts",
                "crescendo" => $"Build Resonance to 3, then press {{sigil}}  Resonance {seenChain}",
                "feint" => Phase == 0 ? "Press {sigil} to leave your likeness, then step aside" : "Stay clear while the gun shoots your likeness",
                _ => $"Break the shell and the core with everything you've learned  {seenWard * 100:0}% left",
            };
        }
    }

    /// <summary>
    /// The lowest Resonance the core accepts, read from the current tunables on every access.
    /// </summary>
    private static int CoreNeeds => Tunables.Current.Ward.CoreResonance;

    // ---------------------------------------------------------------- markers ---------------------------------------

    /// <summary>Where the player is being sent, if anywhere.</summary>
    public Vec? Goal { get; private set; }
    /// <summary>
    /// Default marker radius, kept equal to GoTo's default and to the value ClearMarks restores.
    /// </summary>
    public double GoalRadius { get; private set; } = 36;
    /// <summary>Whether a trail is drawn to Goal, rather than just marking it.</summary>
    public bool Trail { get; private set; }
    /// <summary>
    /// Chalk-light positions, filled by Begin for the path step and cleared by ClearMarks.
    /// </summary>
    public readonly List<Vec> Path = new();
    /// <summary>Which of those lights have already been walked over, one flag per light, in the same
    /// order.</summary>
    public readonly List<bool> PathLit = new();
    /// <summary>How close is close enough for walking the path.</summary>
    public static double LightReach => Math.Max(PathReach, Tuning.LightReach);
    /// <summary>Index of the next light to be walked over, or -1 once every one has been.</summary>
    public int NextLight => PathLit.IndexOf(false);
    /// <summary>
    /// Running count across the whole run; Begin and ClearMarks leave it alone, and only Restart
    /// zeroes it.
    /// </summary>
    public int LightsCaught => caught;
    /// <summary>
    /// FollowsFoot true means Offset is relative to the player; false means it is a fixed world
    /// position, as Glyph adds it.
    /// </summary>
    public readonly List<(string Action, Vec Offset, bool FollowsFoot)> Glyphs = new();

    private int caught;

    public int Tally { get; private set; }
    public int TallyGoal { get; private set; }
    public Vec TallyAt { get; private set; }
    public bool GrazeRing { get; private set; }
    public bool SweetSpots { get; private set; }
    public bool ResonanceLamps { get; private set; }
    public bool HitboxHighlight { get; private set; }
    /// <summary>
    /// Y bounds of the quiet lane's strip, from GapBand, shown while a broadside is pending.
    /// </summary>
    public (double North, double South)? SafeBand { get; private set; }
    /// <summary>
    /// The affliction patch to walk into. Status is the key Afflict writes into the simulation's
    /// status table once the player enters.
    /// </summary>
    public (Vec At, double Radius, string Status)? Patch { get; private set; }
    public bool MeterShown { get; private set; }

    /// <summary>Whether the view follows the player closely rather than showing the whole cove.</summary>
    public bool Follow = true;
    /// <summary>How far the view is zoomed.</summary>
    public double Zoom = 1;

    // ---------------------------------------------------------------- Wren ------------------------------------------

    public Vec Wren { get; private set; }
    /// <summary>What the lesson draws attention to, if anything.</summary>
    public Vec? Focus { get; private set; }
    public Vec WrenFacing { get; private set; } = new(0, 1);
    /// <summary>Her shown pose: wave, point, cheer.</summary>
    public string WrenGesture => gesture;
    private string gesture = "wave";
    public string Saying => saying;
    private string saying = "";
    /// <summary>What the line looks like once spoken, for the typewriter's length.</summary>
    public Func<string, string> Spoken = line => line;
    /// <summary>How long the current line has been on screen: the view's typewrite and dwell both
    /// read this, so skipping needs to be able to wind it forward.</summary>
    public double SaidFor => saidFor;
    /// <summary>
    /// Seconds the current line has been up. Show resets it, and NextLine, Retire and AdvanceSpeech
    /// wind it forward.
    /// </summary>
    private double saidFor;
    /// <summary>How long a line stays up before the next may replace it, by its word count.</summary>
    public static double ReadingTime(string line) =>
        Math.Clamp(1.1 + line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length / 3.2, 2.4, 7.0);
    /// <summary>Whether the line at hand has been fully read, so Wren's next one is allowed to cut in.</summary>
    public bool SpeechReady => Saying == "" || SaidFor >= ReadingTime(Saying);
    /// <summary>Nothing on screen still being read and nothing waiting.</summary>
    public bool Quiet => queue.Count == 0 && SpeechReady;

    /// <summary>Winds the current line forward to fully read, once it has been up a moment.</summary>
    public void AdvanceSpeech()
    {
        // The 0.4 s guard keeps a click that arrives as a line appears from skipping it unseen.
        if (Saying != "" && SaidFor >= 0.4)
            saidFor = Math.Max(SaidFor, ReadingTime(Saying));
    }

    /// <summary>
    /// Reads the current tunables on every access, so the derived values below follow any retuning.
    /// </summary>
    private static TutorialTuning Tuning => Tunables.Current.Tutorial;
    /// <summary>How fast, in characters a second, a line writes itself out.</summary>
    public static double TypeRate => Math.Max(1.0, Tuning.TypeRate);
    /// <summary>How long a finished line stays in view after its dwell clock (see ReadingTime/SaidFor)
    /// has decided it may change, so nothing disappears the same moment it stops being counted.</summary>
    public static double Linger => Math.Max(0.0, Tuning.Linger);
    /// <summary>Whether the line is still writing itself out.</summary>
    public bool Typing => Saying != "" && SaidFor * TypeRate < Spoken(Saying).Length;
    /// <summary>Whether the card is still shown: until the line's dwell plus its linger.</summary>
    public bool CardShown => Saying != "" && SaidFor < ReadingTime(Saying) + Linger;

    /// <summary>Skips the typewriter first, then the dwell onto the next queued line, then the last
    /// line itself.</summary>
    public void NextLine()
    {
        if (Saying == "") return;
        if (Typing)
        {
            // Jumps to exactly the moment the last character appears; the dwell then carries on
            // from there.
            saidFor = Spoken(Saying).Length / TypeRate;
            return;
        }
        if (queue.Count > 0)
        {
            // Marks the line read, then pulls the next queued line in immediately without adding
            // any time.
            saidFor = Math.Max(SaidFor, ReadingTime(Saying));
            UpdateSpeech(0);
            return;
        }
        // Last line and nothing queued: it fades out instead of being cut.
        Retire();
    }

    // ---------------------------------------------------------------- the cannon ------------------------------------

    public double LightBorrowedAt { get; private set; } = -100;
    /// <summary>
    /// Radians. PI / 2 is also AimGun's resting target when no step uses the gun.
    /// </summary>
    public double CannonAngle { get; private set; } = Math.PI / 2;
    /// <summary>How far the gun's current shot has charged, 0 to 1, or -1 when it isn't charging.</summary>
    public double CannonCharge { get; private set; } = -1;
    /// <summary>Seconds since the gun last fired.</summary>
    public double CannonFired { get; private set; } = 99;
    /// <summary>When each deck gun's lane last went off, left rail first.</summary>
    public readonly double[] LaneFiredAt = new double[14];
    /// <summary>
    /// The gun volley seen on the previous frame. When it vanishes from the warnings, AimGun treats
    /// it as fired.
    /// </summary>
    private WarningVolley? charging;

    // ---------------------------------------------------------------- replays ---------------------------------------

    public bool CanLetMeTry => !Finished && (queue.Any(q => q.Tag != Feedback)
        || (Saying != "" && !SpeechReady && speechTag != Feedback));
    public int TalkSkipped { get; private set; }
    /// <summary>Times the player got through an art drill without using the art.</summary>
    public int Outsmarted { get; private set; }
    /// <summary>Lets a player out of Wren's own words and into the drill, rather than making them sit
    /// through a line they aren't reading anyway.</summary>
    public void LetMeTry()
    {
        // Drops every waiting line and fades the current one, after which Update can arm the drill
        // as soon as speech is quiet.
        if (!CanLetMeTry) return;
        queue.Clear();
        if (Saying != "") Retire();
        TalkSkipped++;
    }

    /// <summary>
    /// Snapshots for the objective text, taken after each Update.
    /// </summary>
    private int seenChain;
    private double seenWard, seenShell, seenMeter;
    /// <summary>
    /// Player position on the previous RecallDrill call, used to tell whether they are moving.
    /// </summary>
    private Vec walkedFrom;

    /// <summary>The damage a cannonball deals without and with the curse, for the curse's line.</summary>
    public (int Normal, int Cursed) CurseCost { get; private set; }

    /// <summary>The step and phase the line on screen was said at.</summary>
    internal (int Turn, int ShotStep) SpeechOrigin => (speechFrom, speechStage);

    /// <summary>
    /// Each entry keeps the Phase and step current when it was told, so pruning can judge it later.
    /// </summary>
    private readonly List<(string Line, string? Pose, int Tag, int Stage, int From)> queue = new();
    private int speechTag = Transition;
    /// <summary>
    /// Filled by Done inside Tick and spoken, then emptied, by Advance.
    /// </summary>
    private readonly List<string> doneLines = new();
    /// <summary>
    /// Reference equality lets two bullets with equal values still count separately. known holds
    /// every bullet seen this step; watched holds those still awaited.
    /// </summary>
    private readonly HashSet<Bullet> known = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<Bullet> watched = new(ReferenceEqualityComparer.Instance);

    // ---------------------------------------------------------------- beacons ---------------------------------------

    private void ClearMarks()
    {
        // Restores all on-screen guidance to nothing, including the tally and its goal.
        Goal = null; Trail = false; GoalRadius = 36;
        Path.Clear(); PathLit.Clear(); Glyphs.Clear();
        ResonanceLamps = HitboxHighlight = SweetSpots = GrazeRing = false;
        SafeBand = null;
        Patch = null;
        Focus = null;
        Tally = TallyGoal = 0;
    }

    /// <summary>
    /// Fixed glyph at a world position.
    /// </summary>
    private void Glyph(string action, Vec at) => Glyphs.Add((action, at, false));

    /// <summary>
    /// Glyph drawn at an offset from the player's feet.
    /// </summary>
    private void FootGlyph(string action, Vec offset) => Glyphs.Add((action, offset, true));

    /// <summary>
    /// The default radius matches the one ClearMarks restores.
    /// </summary>
    private void GoTo(Vec at, double radius = 36, bool trail = true)
    {
        Goal = at;
        GoalRadius = radius;
        Trail = trail;
    }

    // ========================================================= the Aura Arenas ===============

    /// <summary>The encounter the tutorial is played in.</summary>
    public const string Encounter = "pirate";

    /// <summary>
    /// Wipes every pending shot, live bullet and hazard so a retry or a new step starts on an empty
    /// plaza.
    /// </summary>
    private static void ClearThreats(Simulation s)
    {
        s.Bullets.Clear();
        s.Warnings.Clear();
        s.Hazards.Clear();
    }

    /// <summary>
    /// True only when no warning, bullet or hazard is left.
    /// </summary>
    private static bool Calm(Simulation s) => s.Warnings.Count == 0 && s.Bullets.Count == 0 && s.Hazards.Count == 0;

    /// <summary>
    /// With armed false, Update re-arms the drill only once speech is quiet again; zeroing timer
    /// and next lets the first shot fire straight after.
    /// </summary>
    private void Rearm()
    {
        armed = false;
        timer = 0;
        next = 0;
    }

    // ---------------------------------------------------------------- Wren's legs ------------------------------------

    /// <summary>Where she's walking to, if anywhere.</summary>
    private Vec? wrenWalk;
    /// <summary>
    /// True until she reaches the spot WrenTo set.
    /// </summary>
    public bool WrenWalking => wrenWalk is not null;

    private void WrenTo(Vec at) => wrenWalk = at;

    /// <summary>Walks her toward where she was asked; once she's standing there, she turns to face the
    /// player.</summary>
    private void MoveWren(Simulation s, double dt)
    {
        // Moves at most WrenSpeed × dt per frame (about 3.7 units at 60 frames a second), snaps
        // onto the target once within one step, then faces the player that same frame.
        if (wrenWalk is { } at)
        {
            var there = at - Wren;
            var step = WrenSpeed * dt;
            if (there.Length > step) { WrenFacing = there.Normalized; Wren += WrenFacing * step; return; }
            Wren = at; wrenWalk = null;
        }
        var toward = s.Player - Wren;
        // Within one unit of the player she faces straight down rather than normalising a
        // near-zero vector.
        WrenFacing = toward.LengthSquared > 1 ? toward.Normalized : new Vec(0, 1);
    }

    // ---------------------------------------------------------------- the practice gun ------------------------------

    private static Shot Pistol(Simulation s) => s.Catalog.Shots["pistol"];
    /// <summary>Half the gap between the pistol's real hit ring and its graze ring: the offset of a
    /// paired shot, which lands in the graze ring without ever overlapping the hit ring.</summary>
    public static double SkimOffset(Simulation s) => (Simulation.HitRadius(Pistol(s)) + Simulation.GrazeRadius(Pistol(s))) / 2;
    private void Aimed(Simulation s, int count = 1, double delay = 1.1, double speed = ShotSpeed)
    {
        // Count 2 spreads the pair so both lines run through the graze ring either side of the hit
        // ring; count 3 doubles that spread.
        var angle = Measures.AngleTo(GunAt, s.Aim);
        double spacing = 0;
        // The angle that places each line SkimOffset to the side at the player's distance is
        // 2·asin(offset / distance). With the player at Station (370 from the gun) and an offset
        // of 18, that is about 0.097 rad. Min keeps asin inside its domain, and Max avoids
        // dividing by zero.
        if (count == 2)
            spacing = 2 * Math.Asin(Math.Min(1, SkimOffset(s) / Math.Max(1, s.Player.Distance(GunAt))));
        else if (count == 3)
            spacing = 2 * Math.Asin(Math.Min(1, 2 * SkimOffset(s) / Math.Max(1, s.Player.Distance(GunAt))));
        // A practice-styled pistol warning. It becomes live bullets after Delay, at which point
        // AimGun sees it leave the warnings.
        s.Warnings.Add(new WarningVolley(GunAt, angle) { Count = count, Spacing = spacing, Speed = speed, Kind = "pistol", Delay = delay, Style = "practice" });
    }

    /// <summary>Fires every deck gun on one rail but the gap's, straight across at the other rail, and
    /// notes when each lane goes off.</summary>
    private void FireRail(Simulation s, double delay, int side, int gap)
    {
        // Seven lanes per rail. The gap's gun stays silent, which is what makes its lane the safe
        // one.
        for (int i = 0; i < 7; i++)
        {
            if (i == gap) continue;
            var at = DeckGuns.Position(side, i);
            // three balls to a lane, abreast
            foreach (int offset in new[] { -36, 0, 36 })
                s.Warnings.Add(new WarningVolley(at + new Vec(0, offset), side < 0 ? 0 : Math.PI)
                { Speed = WallSpeed, Delay = delay, Lane = true, Style = "practice" });
            // Index 0–6 for the left rail and 7–13 for the right; the stored time is when this
            // lane will go off.
            LaneFiredAt[(side < 0 ? 0 : 7) + i] = Elapsed + delay;
        }
    }

    /// <summary>The strip of plaza around quiet lane gap (the end lanes run out to the walls), so Wren
    /// chalks the exact stretch of plaza to walk instead of just "somewhere along that lane".</summary>
    public static (double North, double South) GapBand(int gap)
    {
        static double Lane(int i) => DeckGuns.Position(-1, i).Y;
        // Each band reaches 57 units short of the neighbouring lanes' Y. Gap 0 opens to -520 on
        // one end and gap 6 to 520 on the other. For example, gap 3 runs from lane 2's Y + 57 to
        // lane 4's Y - 57.
        return (gap <= 0 ? -520 : Lane(gap - 1) + 57, gap >= 6 ? 520 : Lane(gap + 1) - 57);
    }

    /// <summary>A fused charge landing at the given spot, lobbed from the cannon.</summary>
    private void Lob(Simulation s, Vec at, double radius = 60, double delay = 1.6)
    {
        // The landing spot is clamped into the arena. The gun snaps to face it and counts as
        // having just fired, so no charge-up is shown.
        s.Hazards.Add(new Hazard(s.ClampToArena(at), radius, delay, "keg", 90, 6, "cannon"));
        CannonAngle = Measures.AngleTo(GunAt, at);
        CannonFired = 0;
    }

    // ---------------------------------------------------------------- wards and arts ---------------------------------

    /// <summary>Applies a standing effect the way the real thing restarts rather than stacks.</summary>
    private static void Afflict(Simulation s, string status, double seconds)
        => s.Status[status] = Math.Max(s.Status.GetValueOrDefault(status), seconds);

    /// <summary>Hangs an Aura Ward on the practice gun.</summary>
    private void RaiseWard(Simulation s, double strength, bool bare = false)
    {
        // Puts the boss on the gun so the ward has a body to hang on.
        s.Boss = GunAt;
        s.HangWard(strength, bare);
    }

    private static void DropWard(Simulation s)
    {
        // Strength 0 and the boss moved off the plaza, so no ward or contact damage remains
        // between steps.
        s.HangWard(0, false);
        s.Boss = Offstage;
    }

    private void Lend(Simulation s, Art art)
    {
        // Lends the art and fills the meter, so it can be used at once.
        s.LendArt(art);
        s.ArtMeter = s.Arts.Full;
    }

    /// <summary>
    /// Reports true once for each new art use since the baseline, then moves the baseline; Begin
    /// sets that baseline when a step starts.
    /// </summary>
    private bool Spent(Simulation s)
    {
        if (s.ArtsUsed > spentSeen)
        {
            spentSeen = s.ArtsUsed;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Consumes the hit. Only the first call after a new hit sees true, so each drill checks it
    /// once per frame.
    /// </summary>
    private bool Hurt(Simulation s)
    {
        if (s.Hits > hitsSeen)
        {
            hitsSeen = s.Hits;
            return true;
        }
        return false;
    }

    // ---------------------------------------------------------------- the lesson ------------------------------------

    public void Update(Simulation s, double dt, Vec movement)
    {
        if (!started)
        {
            // First frame only: names the run's latest result, skips the countdown, seats the
            // player and clears any ward before the first step's intro.
            s.Results[^1].Name = Cove;
            s.Countdown = s.PhaseTime = 0;
            s.Player = Start;
            DropWard(s);
            started = true;
            Begin(s, true);
        }
        // Once the simulation is complete, nothing is ticked further.
        if (s.Complete) return;

        Elapsed += dt;
        CannonFired += dt;
        // Speech advances before the simulation, so lines told during this frame's Tick get their
        // first dwell time on the next frame.
        UpdateSpeech(dt);
        s.Update(dt, movement, true);
        MoveWren(s, dt);
        AimGun(s, dt);

        // After the lamp is lit, Update waits for the closing lines to be read before marking the
        // simulation complete.
        if (Finished)
        {
            if (Quiet) s.Complete = true;
            return;
        }
        // Death never ends the run: the step restarts instead.
        if (s.Dead)
        {
            Revive(s);
            return;
        }
        // Drills only start once Wren is silent with nothing queued; after this, timer counts from
        // zero.
        if (!armed && Quiet)
        {
            armed = true;
            timer = 0;
            next = 0;
        }
        if (armed) timer += dt;
        // Tick both runs the drill and reports whether it is done; Advance then moves to the next
        // step.
        if (Tick(s, dt)) Advance(s);

        seenChain = s.DodgeChain;
        seenWard = s.WardShare;
        seenShell = s.ShellMax > 0 ? s.Shell / s.ShellMax : 0;
        seenMeter = s.Arts is { } arts ? s.ArtMeter / arts.Full : 0;
    }

    /// <summary>
    /// Full health, a clean plaza and a broken chain. Begin without an intro restarts the same step
    /// silently, then the correction is said.
    /// </summary>
    private void Revive(Simulation s)
    {
        s.Dead = false;
        s.Hp = s.MaxHp;
        s.Flash = 0;
        ClearThreats(s);
        s.ResetChain("reset");
        Attempts++;
        Begin(s, false);
        React("Up you get! Dust yourself off and go again.");
    }

    /// <summary>Marks the step done, with the lines Wren says as it closes.</summary>
    private bool Done(params string[] lines)
    {
        // Always returns true, so a drill can write its finish as "condition && Done(...)".
        doneLines.AddRange(lines);
        return true;
    }

    private void Advance(Simulation s)
    {
        // Withdraws the finished step's lines, pending transitions and corrections, and fades a
        // transition still on screen, so the closing lines come next.
        Hush(step);
        queue.RemoveAll(q => q.Tag == Transition);
        if (speechTag == Transition && !SpeechReady) Retire();
        // Captured before the step moves on, so a chapter change can be detected afterwards.
        int chapter = Chapter;
        for (int i = 0; i < doneLines.Count; i++)
            Tell(doneLines[i], i == 0 ? (step == 0 ? "wave" : "cheer") : "point");
        doneLines.Clear();
        ClearThreats(s);
        ClearMarks();
        DropWard(s);
        // step can never pass the last entry here: the last step is the finale, which ends through
        // Finish, not through Advance.
        step++;
        // Finishing a chapter lights a mote and restores the player: full health, no statuses and
        // a reset chain.
        if (Chapter != chapter)
        {
            LampLit++;
            LampMotes++;
            s.Hp = s.MaxHp;
            s.Status.Clear();
            s.ResetChain("reset");
        }
        Begin(s, true);
    }

    /// <summary>
    /// Ends the tutorial. The lamp is set full, Wren walks toward the player and three farewell
    /// lines are queued; Update marks the simulation complete once those are read.
    /// </summary>
    private void Finish(Simulation s)
    {
        Hush(step);
        ClearThreats(s);
        ClearMarks();
        LampLit = Titles.Count;
        LampMotes++;
        Finished = true;
        s.Results[^1].Completed = true;
        WrenTo(s.Player + new Vec(-70, -30));
        Tell("The lamp's lit! Look at her shine.", "cheer");
        Tell("You're ready for Captain Jack. Challenge Mode pays Aura and ranks you; Practice lets you rehearse any phase.", "point");
        Tell("Fair winds, Aurist. Keep your light close.", "wave");
    }

    /// <summary>Sets a step up; with intro, Wren also explains it.</summary>
    private void Begin(Simulation s, bool intro)
    {
        // Every drill starts from phase 0 with fresh baselines, so hits, grazes or art uses from
        // earlier steps don't count.
        hit = used = armed = false;
        timer = next = phaseAt = 0;
        Phase = 0;
        shots = 0;
        hitsSeen = s.Hits;
        grazesSeen = s.Grazes;
        chainSeen = 0;
        spentSeen = s.ArtsUsed;
        lanes = 0;
        known.Clear();
        watched.Clear();
        ClearMarks();

        // Intro lines are skipped after a revive, so a retry starts without the explanation.
        void Teach(params string[] lines)
        {
            if (intro) Lines(lines);
        }

        switch (Step)
        {
            case "walk":
                // The goal is her current spot with a 46 radius; Tick finishes the step at 60
                // units, so reaching the marker is enough.
                GoTo(Wren, 46);
                foreach (var (action, offset) in new[] { ("up", new Vec(0, -58)), ("left", new Vec(-58, 0)), ("down", new Vec(0, 58)), ("right", new Vec(58, 0)) })
                    Glyph(action, Start + offset);
                if (intro)
                {
                    Tell("Ahoy, Aurist! Up here, by me!", "wave", step);
                    Tell("Walk over with {move}: each key moves you the way its chalk letter points.", "point", step);
                }
                break;
            case "path":
                HitboxHighlight = true;
                for (int i = 0; i < 10; i++)
                {
                    // Ten lights with along running 0 to 1: x goes from -70 to -400, and y follows
                    // a sine. Light 0 is at (-70, 60), light 3 near (-180, -59) and light 9 near
                    // (-400, 174).
                    double along = i / 9.0;
                    Path.Add(new Vec(-70 - 330 * along, 60 - 120 * Math.Sin(along * Math.PI * 1.6)));
                    PathLit.Add(false);
                }
                WrenTo(new Vec(-440, -90));
                Teach("See my chalk lights? Run over each one to light it. Start with the one that's blinking!",
                    "That small ring at your feet is the only part of you anything can hit. Touch each light with it.",
                    "The lighthouse lamp went dark last night. It wakes on Aura, and you're full of it.",
                    "Every lesson you finish sends a little of your light up to it.");
                break;
            case "view":
                // Remembered so the step can detect a toggle in either direction, whichever view
                // the player began in.
                startFollow = Follow;
                FootGlyph("camera", new Vec(0, 52));
                Teach(Follow
                    ? "The cove's bigger than it looks. Press {camera} to stand back and see the whole of it."
                    : "You're seeing the whole cove. Press {camera} and the view will stay close on you instead.");
                break;
            case "view-back":
                FootGlyph("camera", new Vec(0, 52));
                Teach("Press {camera} again to switch back. Use whichever view suits you in a fight.");
                break;
            case "turn":
                FootGlyph("rotate_left", new Vec(-46, 46));
                FootGlyph("rotate_right", new Vec(46, 46));
                Teach("{rotate_left} and {rotate_right} turn the world around you.",
                    "Turn it until the lighthouse sits at the bottom of your view.");
                break;
            case "straighten":
                FootGlyph("reset_view", new Vec(0, 52));
                Teach("{move} always moves you relative to the screen, however it's turned.",
                    "Press {reset_view} to set the view straight again.");
                break;
            case "zoom":
                // Baseline for the zoom step's relative-change test in Tick.
                zoomAt = Zoom;
                Teach("Roll the mouse wheel to zoom in and out. Find a distance you like.");
                break;
            case "aimed":
                WrenTo(new Vec(-280, 40));
                Focus = GunAt;
                TallyGoal = 4;
                TallyAt = GunAt + new Vec(0, 64);
                // Marks the station without a trail, as a suggested place to stand rather than a
                // target.
                GoTo(Station, 40, false);
                Teach("Now, danger. That's my practice gun. It throws sponges: they sting, but only a little.",
                    "Before it fires, it paints a dashed line along the shot's path. The moment the line appears, step off it. It won't follow you.",
                    "Make it miss you four times running.");
                break;
            case "close":
                Focus = GunAt;
                TallyGoal = 3;
                TallyAt = GunAt + new Vec(0, 64);
                SweetSpots = GrazeRing = true;
                Teach("Missing by a mile is safe. Missing by a hair is how you score.",
                    "The gold ring round your feet is your close-dodge zone. A shot through the ring that misses your feet is a close dodge.",
                    "I've chalked gold strips beside each dashed line. Stand in one as the shot flies past.",
                    "Three close dodges, please.");
                break;
            case "resonance":
                Focus = GunAt;
                SweetSpots = ResonanceLamps = GrazeRing = true;
                Teach("Close dodges less than three seconds apart ring together. That's Resonance.",
                    "Each link pays 25 more than the last: 25, 50, 75, 100, then 125. Light all five lamps.",
                    "I'll fire pairs now. Stand still between the two lines and both will brush past you.");
                break;
            case "ward":
                Focus = GunAt;
                SweetSpots = GrazeRing = true;
                RaiseWard(s, 84);
                Teach("Every boss you'll face wears an Aura Ward. I've hung one round my gun.",
                    "Its outer shell takes every close dodge. The higher your Resonance, the harder each one strikes.",
                    "Break the shell! Just don't walk into the gun: touching a boss hurts.");
                break;
            case "core":
                Focus = GunAt;
                SweetSpots = GrazeRing = true;
                // Same strength as the shell step, with the extra flag passed through to HangWard.
                RaiseWard(s, 84, true);
                Teach("Under the shell sits the core, and it's choosier.",
                    $"It only feels close dodges at Resonance {CoreNeeds} or more. Below that they glance off: listen for the dull knock.",
                    "Keep them coming and break it!");
                break;
            case "lanes":
                WrenTo(new Vec(-60, 475));
                TallyGoal = 4;
                TallyAt = new Vec(60, 475);
                Teach("See the cannons on both rails? A broadside fires straight across the plaza, every gun at once.",
                    "One gun always stays quiet. I'll chalk its lane green: get into it before they fire.",
                    "Four broadsides. Ready?");
                break;
            case "kegs":
                WrenTo(new Vec(-320, 320));
                TallyGoal = 4;
                TallyAt = new Vec(-320, 390);
                Teach("Fused charges land right where you stand. The ring shows the blast.",
                    "Step out before the fuse burns down, then mind the shards it throws.",
                    "Four in a row, as fast as I can lob them. Keep moving!");
                break;
            case "slowed":
                // The status string is what Afflict writes once the player steps inside the 46
                // radius.
                Patch = (new Vec(-220, 170), 46, "slow");
                GoTo(new Vec(-220, 170), 46);
                WrenTo(new Vec(-320, 80));
                Teach(SlowIntro);
                break;
            case "gilded":
                Patch = (new Vec(220, 170), 46, "gilded");
                GoTo(new Vec(220, 170), 46);
                WrenTo(new Vec(330, 80));
                Teach(GildIntro);
                break;
            case "cursed":
                // Measured before the intro, so CurseFelt has real numbers when the patch is
                // entered.
                Measure(s);
                Patch = (new Vec(0, 260), 46, "curse");
                GoTo(new Vec(0, 260), 46);
                WrenTo(new Vec(-120, 330));
                Teach(CurseIntro);
                break;
            case "meter":
                MeterShown = true;
                // The meter drill starts from empty, so filling it is all the player's own doing.
                s.ArtMeter = 0;
                Focus = GunAt;
                SweetSpots = GrazeRing = true;
                WrenTo(new Vec(-130, 60));
                Teach("Every close dodge also fills your art meter. It's up by your run's name now.",
                    "Longer Resonance fills it faster. A hit drains a little.",
                    "Fill it to the top!");
                break;
            case "hush":
                Lend(s, Art.Hush);
                GoTo(Station, 30);
                FootGlyph("sigil", new Vec(0, 52));
                WrenTo(new Vec(-300, 330));
                Teach("A full meter buys an art. You take one into each run, so I'll lend you each in turn.",
                    "Hush first: every shot close around you goes quiet at once.",
                    "Stand in my chalk circle, and when the ring closes in, press {sigil}.");
                break;
            case "recall":
                Lend(s, Art.Recall);
                // The circle goes on the far side from the player, so they have to walk across.
                GoTo(FarSide(s));
                WrenTo(new Vec(260, 40));
                Teach("Recall takes you back to where you stood a moment and a half ago. The footprints show where you'd land.",
                    "Walk to my circle. On the way I'll drop a charge on you: press {sigil} to step back out of it.");
                break;
            case "crescendo":
                Lend(s, Art.Crescendo);
                RaiseWard(s, 70);
                Focus = GunAt;
                SweetSpots = GrazeRing = true;
                FootGlyph("sigil", new Vec(0, 52));
                WrenTo(new Vec(-300, 40));
                Teach("Crescendo throws half your Resonance's worth into the ward at once, and keeps your chain ringing.",
                    "Build a chain of three, then press {sigil}.");
                break;
            case "feint":
                Lend(s, Art.Feint);
                Focus = GunAt;
                FootGlyph("sigil", new Vec(0, 52));
                WrenTo(new Vec(330, 80));
                Teach("Last art: Feint. It leaves a likeness where you stand, and anything aimed at you aims at it instead.",
                    "Press {sigil}, then step aside and let my gun waste its shots.");
                break;
            case "finale":
                // The finale lends Hush only when arts were taught; otherwise the player has no
                // art.
                if (TeachesArts) Lend(s, Art.Hush);
                RaiseWard(s, 120);
                Focus = GunAt;
                GrazeRing = true;
                WrenTo(new Vec(-380, 380));
                Teach("That's all I know. One last trial, and it's the real thing.",
                    "The ward's back on my gun, shell and core. Break it with everything you've learned, and the lamp is lit.",
                    TeachesArts
                        ? "Build your Resonance between the broadsides: the core needs it. And I've filled your meter with Hush."
                        : "Build your Resonance between the broadsides: the core needs it.");
                break;
        }
    }

    /// <summary>No clock: each step waits on what the player actually does.</summary>
    private bool Tick(Simulation s, double dt)
    {
        switch (Step)
        {
            case "walk":
                // Done only runs when the distance test passes, so the welcome line is queued
                // exactly once.
                return s.Player.Distance(Wren) < 60 && Done("There you are! Welcome to Lighthouse Cove. I'm Keeper Wren.");
            case "path":
                LightPath(s, LightReach);
                return PathLit.All(l => l) && Done("Neat footwork! Now, how you look at the cove.");
            case "view":
                // Any change from the starting view finishes this step, with a line matching the
                // view now shown.
                if (Follow != startFollow)
                    return Done(Follow ? "Nice and close." : "There's the whole plaza, and my lighthouse up north.");
                return false;
            case "view-back":
                // Finishes silently once the view is back where it began.
                return Follow == startFollow;
            case "turn":
                // Wrapped rotation within 0.35 rad of π. For example, a rotation of 2.9 gives |2.9
                // - 3.14| ≈ 0.24, which passes.
                return Math.Abs(Measures.Mod(Rotation, Math.Tau) - Math.PI) < 0.35
                    && Done("The cove upside-down, lighthouse at your heels!");
            case "straighten":
                // Adding π and wrapping puts a straight view at π, so this demands a rotation
                // within 0.01 rad of a whole turn.
                return Math.Abs(Measures.Mod(Rotation + Math.PI, Math.Tau) - Math.PI) < 0.01;
            case "zoom":
                // Passes on more than 8% zoom change from the baseline (for example 1.0 to 1.1),
                // or after 4 s armed, so a player without a wheel still gets through.
                return (Math.Abs(Zoom / Math.Max(1e-6, zoomAt) - 1) > 0.08 || armed && timer > 4)
                    && Done("Lovely. {hitbox} shows or hides your hit ring, {healthbar} your health bar.",
                        "And {pause} pauses whenever you need a breather.");
            case "aimed":
                return AimedDrill(s);
            case "close":
                return CloseDrill(s);
            case "resonance":
                return ResonanceDrill(s);
            case "ward":
                return ShellDrill(s);
            case "core":
                return WardDrill(s, "The core's down! In a Challenge that ends the phase early and pays 1,500 points.");
            case "lanes":
                return LaneDrill(s);
            case "kegs":
                return KegDrill(s);
            case "slowed":
                return SlowDrill(s);
            case "gilded":
                return GildDrill(s);
            case "cursed":
                return CurseDrill(s);
            case "meter":
                return MeterDrill(s);
            case "hush":
                return HushDrill(s);
            case "recall":
                return RecallDrill(s);
            case "crescendo":
                return CrescendoDrill(s);
            case "feint":
                return FeintDrill(s);
            default:
                // The finale never reports done here; FinalTrial calls Finish itself once the ward
                // breaks.
                FinalTrial(s);
                return false;
        }
    }

    /// <summary>
    /// Lights may be taken in any order, and each one counts once toward caught.
    /// </summary>
    private void LightPath(Simulation s, double reach)
    {
        for (int i = 0; i < Path.Count; i++)
        {
            if (!PathLit[i] && s.Player.Distance(Path[i]) < reach)
            {
                PathLit[i] = true;
                caught++;
            }
        }
    }

    /// <summary>
    /// known keeps a bullet from re-entering watched after it has been counted and removed.
    /// </summary>
    private void Watch(Simulation s)
    {
        foreach (var bullet in s.Bullets)
            if (known.Add(bullet))
                watched.Add(bullet);
    }

    /// <summary>
    /// One shot every 2.7 s, at speed 260 with a 1.1 s warning.
    /// </summary>
    private bool AimedDrill(Simulation s)
    {
        if (!armed) return false;
        if (timer >= next)
        {
            Aimed(s, 1, 1.1, 260);
            next += 2.7;
        }
        Watch(s);
        // A hit resets the streak and forgets bullets in flight. Hurt is checked before misses are
        // counted, so a bullet that hits and vanishes in the same frame never counts as a miss.
        // Attempts' parity alternates between the two lines.
        if (Hurt(s))
        {
            Tally = 0;
            watched.Clear();
            React(Attempts++ % 2 == 0
                ? "Ouch! Step off the line the moment it appears."
                : "Hit! The shot flies where the line was drawn. Leave it early.");
            return false;
        }
        // A watched bullet that has left the simulation without a hit registered counts as a clean
        // miss.
        var live = new HashSet<Bullet>(s.Bullets, ReferenceEqualityComparer.Instance);
        foreach (var gone in watched.Where(b => !live.Contains(b)).ToList())
        {
            watched.Remove(gone);
            Tally++;
            if (Tally >= TallyGoal)
                return Done("Four clean misses. You read that gun like a book.");
            React(Counts[Tally - 1], "cheer");
        }
        return false;
    }

    /// <summary>
    /// A slower single shot (speed 190) every 3.8 s, so there is time to find a gold strip.
    /// </summary>
    private bool CloseDrill(Simulation s)
    {
        if (!armed) return false;
        if (timer >= next)
        {
            Aimed(s, 1, 1.5, 190);
            next += 3.8;
        }
        if (Hurt(s))
            React("That one caught your feet. Half a step further out.");
        if (s.Grazes > grazesSeen)
        {
            // Several grazes in one frame all count, capped at the goal. For example, a tally of 1
            // and a jump of 3 grazes gives min(4, 4) = 4.
            Tally = Math.Min(TallyGoal, Tally + s.Grazes - grazesSeen);
            grazesSeen = s.Grazes;
            if (Tally >= TallyGoal)
                return Done("That's scoring! Surviving earns 100 a second, each close dodge 25 more, and a hit costs 250.");
            React($"Close! That's {Tally}.", "cheer");
        }
        return false;
    }

    /// <summary>
    /// Pairs every 1.35 s, well inside the three-second chaining window Wren describes.
    /// </summary>
    private bool ResonanceDrill(Simulation s)
    {
        if (!armed) return false;
        if (timer >= next)
        {
            Aimed(s, 2, 1.0);
            next += 1.35;
        }
        if (Hurt(s))
        {
            React("A hit silences Resonance. Hold still between the lines.");
            // Zeroed after a hit so the drop in chain below isn't also blamed on timing.
            chainSeen = 0;
        }
        if (s.DodgeChain >= ResonanceGoal)
            return Done("Hear it ring? Five in a row pays 375. Five far apart pays only 125.");
        // The chain fell to zero without a hit in this frame, so it timed out.
        if (chainSeen > 0 && s.DodgeChain == 0)
            React("The lamps went dark: too long between close dodges. Keep them coming!");
        else if (s.DodgeChain > chainSeen && s.DodgeChain >= 2)
            React($"Resonance x{s.DodgeChain}!", "cheer");
        chainSeen = s.DodgeChain;
        return false;
    }

    /// <summary>
    /// Every third volley is a single shot and the rest are pairs (shot counts 0, 1 give pairs, 2 a
    /// single, and so on), one every 1.4 s.
    /// </summary>
    private bool WardDrill(Simulation s, string done)
    {
        if (!armed) return false;
        if (timer >= next)
        {
            Aimed(s, shots++ % 3 == 2 ? 1 : 2, 1.0);
            next += 1.4;
        }
        if (Hurt(s))
            React(s.Player.Distance(GunAt) < s.Encounter.ContactRadius + 12
                ? "Not so close! Bumping into a boss hurts."
                : "Ouch. Keep your Resonance ringing.");
        return s.WardBroken && Done(done);
    }

    private bool ShellDrill(Simulation s)
    {
        if (!armed) return false;
        if (timer >= next)
        {
            Aimed(s, shots++ % 3 == 2 ? 1 : 2, 1.0);
            next += 1.4;
        }
        if (Hurt(s))
            React(s.Player.Distance(GunAt) < s.Encounter.ContactRadius + 12
                ? "Not so close! Bumping into a boss hurts."
                : "Ouch. Keep your Resonance ringing.");
        // Finishes as soon as the shell stops holding, before the core is touched.
        return !s.ShellHolds && Done("The shell's broken! That staggers a boss for a moment and pays 500.");
    }

    private bool LaneDrill(Simulation s)
    {
        if (!armed) return false;
        // hit gates the line so only one correction is said per broadside.
        if (Hurt(s) && !hit)
        {
            hit = true;
            React("Caught! Find the green lane before the guns go off.");
        }
        if (Phase == 0 && timer >= next)
        {
            var (side, gap) = Broadsides[Tally];
            // Warnings shorten as the tally climbs: 2.4, 2.15, 1.9 and 1.65 s. A hit leaves Tally
            // unchanged, so the same broadside comes again.
            double delay = 2.4 - 0.25 * Tally;
            // Side -1 fires only the left rail, 1 only the right, and 0 passes both tests.
            if (side <= 0) FireRail(s, delay, -1, gap);
            if (side >= 0) FireRail(s, delay, 1, gap);
            if (side == 0) React("Both rails at once this time!");
            SafeBand = GapBand(gap);
            hit = false;
            Phase = 1;
            phaseAt = timer;
        }
        // Waits at least half a second after firing and until the plaza is calm before scoring the
        // broadside.
        if (Phase == 1 && timer >= phaseAt + 0.5 && Calm(s))
        {
            SafeBand = null;
            Phase = 0;
            // A 0.8 s breather before the next broadside.
            next = timer + 0.8;
            if (!hit)
            {
                Tally++;
                if (Tally >= TallyGoal)
                    return Done("Broadsides read and dodged. Captain Jack fires these by the dozen.");
                React(Counts[Tally - 1], "cheer");
            }
        }
        return false;
    }

    private bool KegDrill(Simulation s)
    {
        if (!armed) return false;
        // A hit wipes the board and restarts the count of four from zero after 1.2 s.
        if (Hurt(s))
        {
            ClearThreats(s);
            Tally = 0;
            shots = 0;
            next = timer + 1.2;
            React("Too slow! Never stand still inside the ring.");
            return false;
        }
        if (shots < TallyGoal && timer >= next)
        {
            // Each charge lands where the player stands, one every 1.1 s, up to four.
            Lob(s, s.Player);
            shots++;
            next = timer + 1.1;
        }
        // A charge counts as survived once it is no longer pending; live shards hold one back. Max
        // stops the tally from falling. For example, 3 lobbed, 1 still pending and shards in
        // flight gives 3 - 1 - 1 = 1.
        Tally = Math.Max(Tally, shots - s.Hazards.Count - (s.Bullets.Count > 0 ? 1 : 0));
        // Done once all four have been lobbed and everything has burst and cleared.
        if (shots >= TallyGoal && Calm(s))
        {
            Tally = TallyGoal;
            return Done("Not a scorch mark on you!");
        }
        return false;
    }

    /// <summary>Afflicts the player once they walk into the step's patch, and moves the step on.</summary>
    private bool EnterPatch(Simulation s, string line)
    {
        // Only in phase 0 with a patch shown, and only once the player is inside its radius.
        if (Phase != 0 || Patch is not { } patch) return false;
        if (s.Player.Distance(patch.At) > patch.Radius) return false;
        // 14 s of the status, long enough to outlast the follow-up threat.
        Afflict(s, patch.Status, 14);
        Patch = null;
        Goal = null;
        Stage(1);
        // Rearm is followed by the affliction line, so the follow-up threat waits until that line
        // has been read.
        Rearm();
        Tell(line, "point", step);
        return true;
    }

    private bool Survived(Simulation s, double after, string retry, string done)
    {
        if (Hurt(s)) hit = true;
        // Judges nothing until the given seconds have passed since the phase began and the plaza
        // is calm.
        if (timer < phaseAt + after || !Calm(s)) return false;
        if (!hit) return Done(done);
        ClearThreats(s);
        hit = false;
        // Back to phase 1: once speech is quiet the drill relaunches its threat, without sending
        // the player back to the patch.
        Phase = 1;
        Rearm();
        React(retry);
        return false;
    }

    private bool SlowDrill(Simulation s)
    {
        EnterPatch(s, SlowFelt);
        if (Phase == 1 && armed)
        {
            // The status is refreshed to at least 8 s, then a wider charge (radius 72, 1.9 s fuse)
            // lands on the player.
            Afflict(s, "slow", 8);
            Lob(s, s.Player, 72, 1.9);
            Phase = 2;
            phaseAt = timer;
            // Hits taken before this attempt started are not counted against it.
            hitsSeen = s.Hits;
        }
        return Phase == 2 && Survived(s, 1.9, SlowRetry, SlowDone);
    }

    private bool GildDrill(Simulation s)
    {
        EnterPatch(s, GildFelt);
        if (Phase == 1 && armed)
        {
            Afflict(s, "gilded", 8);
            // Quiet lane 5 when the player's Y is below zero, and lane 1 otherwise.
            int gap = s.Player.Y < 0 ? 5 : 1;
            FireRail(s, 2.3, 1, gap);
            SafeBand = GapBand(gap);
            Phase = 2;
            phaseAt = timer;
            hitsSeen = s.Hits;
        }
        // The green band is removed once the broadside has fully passed.
        if (Phase == 2 && Calm(s)) SafeBand = null;
        return Phase == 2 && Survived(s, 2.3, GildRetry, GildDone);
    }

    private bool CurseDrill(Simulation s)
    {
        EnterPatch(s, CurseFelt(CurseCost));
        if (Phase == 1 && armed)
        {
            Afflict(s, "curse", 8);
            Aimed(s, 3, 1.2);
            Phase = 2;
            phaseAt = timer;
            hitsSeen = s.Hits;
            // shots tracks which of the two triple volleys has gone: the second follows 1.6 s
            // after the first, and judging waits until 2.9 s after the first.
            shots = 1;
        }
        if (Phase == 2 && shots == 1 && timer >= phaseAt + 1.6)
        {
            Aimed(s, 3, 1.2);
            shots = 2;
        }
        return Phase == 2 && shots == 2 && Survived(s, 2.9, CurseRetry, CurseDone);
    }

    /// <summary>Measures what a cannonball deals with and without the curse, on a scratch simulation.</summary>
    private void Measure(Simulation s)
    {
        // The damage is applied on fresh simulations, one clean and one with the curse status, so
        // the player's own health is never touched.
        var ball = s.Catalog.Shots["cannon"];
        string fight = s.Encounter.Key;

        int Dealt(double curse)
        {
            var trial = new Simulation(s.Catalog, fight, null, 27, 0, null, false, false) { Boss = Offstage };
            if (curse > 0) trial.Status["curse"] = curse;
            trial.DamagePlayer(ball.Damage, ball.Piercing, "", 0, "contact", "");
            // LastDamage reports what the trial simulation actually applied, so the line quotes
            // real numbers.
            return trial.LastDamage;
        }

        CurseCost = (Dealt(0), Dealt(1));
    }

    private bool MeterDrill(Simulation s)
    {
        if (!armed) return false;
        if (timer >= next)
        {
            Aimed(s, 2, 1.0);
            next += 1.35;
        }
        if (Hurt(s))
            React("A hit drains the meter a little. Stay between the lines.");
        // Completes once the simulation reports the meter full.
        return s.ArtFull && Done("Full! Now it can buy an art.");
    }

    private bool HushDrill(Simulation s)
    {
        // Triggered by standing within 30 of the station while armed. Each shot starts RingRadius
        // out and points back at the centre (angle + π); at speed 110 it crosses the 300 units in
        // about 2.7 s once live.
        if (Phase == 0 && armed && s.Player.Distance(Station) < 30)
        {
            ringCentre = s.Player;
            for (int i = 0; i < RingShots; i++)
            {
                double angle = i * Math.Tau / RingShots;
                s.Warnings.Add(new WarningVolley(ringCentre + Vec.Direction(angle) * RingRadius, angle + Math.PI)
                { Speed = RingSpeed, Kind = "pistol", Delay = 1, Style = "practice" });
            }
            Goal = null;
            Stage(1);
            hitsSeen = s.Hits;
            used = false;
        }
        // Nothing to judge until the ring has been fired.
        if (Phase < 1) return false;
        if (Spent(s))
        {
            used = true;
            // Spending the art removes the sigil prompt.
            Glyphs.Clear();
        }
        // On a hit, the meter is refilled, the circle and prompt come back and phase 0 waits to
        // fire a new ring; the line depends on whether Hush was used too late or not at all.
        if (Hurt(s))
        {
            ClearThreats(s);
            s.ArtMeter = s.Arts.Full;
            GoTo(Station, 30);
            FootGlyph("sigil", new Vec(0, 52));
            Phase = 0;
            Rearm();
            React(used
                ? "Wait until the ring is right on you, so it all goes quiet at once."
                : "Press {sigil} as the ring closes in.");
            return false;
        }
        // The ring is fully gone: success if Hush was used, otherwise the dodge is counted as
        // outsmarting and the drill resets.
        if (s.Warnings.Count == 0 && s.Bullets.Count == 0)
        {
            if (used)
                return Done("Hushed! Nothing that close can touch you, for that moment.");
            s.ArtMeter = s.Arts.Full;
            GoTo(Station, 30);
            Phase = 0;
            Rearm();
            Outsmarted++;
            React("Slipped through! Clever. Now try it with Hush.");
        }
        return false;
    }

    /// <summary>
    /// The circle goes on the opposite side of x = 0 from the player, at y 280.
    /// </summary>
    private static Vec FarSide(Simulation s) => new(s.Player.X > 0 ? -360 : 360, 280);

    private bool RecallDrill(Simulation s)
    {
        // Moving means more than one unit since the previous call.
        bool moving = s.Player.Distance(walkedFrom) > 1;
        walkedFrom = s.Player;
        if (Phase == 0 && armed)
        {
            // Reaching the circle before any charge has been lobbed moves it to the other side, so
            // the player keeps walking.
            if (Goal is { } goal && s.Player.Distance(goal) < GoalRadius)
            {
                GoTo(FarSide(s));
            }
            else if (moving && timer > 0.6)
            {
                Lob(s, s.Player);
                Goal = null;
                FootGlyph("sigil", new Vec(0, 52));
                Stage(1);
                hitsSeen = s.Hits;
                used = false;
            }
        }
        if (Phase < 1) return false;
        if (Spent(s))
        {
            used = true;
            Glyphs.Clear();
        }
        if (Hurt(s))
        {
            ClearThreats(s);
            s.ArtMeter = s.Arts.Full;
            GoTo(FarSide(s));
            Phase = 0;
            Rearm();
            React(used
                ? "Recall goes back a moment and a half. Press it sooner, while the footprints are clear of the ring."
                : "Press {sigil} before the fuse burns down.");
            return false;
        }
        // Charge and shards are gone: success if Recall was used, otherwise the escape is counted
        // as outsmarting and the drill resets.
        if (s.Hazards.Count == 0 && s.Bullets.Count == 0)
        {
            if (used)
                return Done("Back where you came from! Recall is a way out you planned a moment ago.");
            s.ArtMeter = s.Arts.Full;
            GoTo(FarSide(s));
            Phase = 0;
            Rearm();
            Outsmarted++;
            React("Walked out! That works too. Now try it with Recall.");
        }
        return false;
    }

    private bool CrescendoDrill(Simulation s)
    {
        if (!armed) return false;
        if (timer >= next)
        {
            Aimed(s, 2, 1.0);
            next += 1.35;
        }
        if (Hurt(s))
            React("Keep your Resonance ringing.");
        // Judged only on the frame an art use is seen, against the chain at that moment.
        if (!Spent(s)) return false;
        Glyphs.Clear();
        if (s.DodgeChain >= 3)
            return Done("Bang! Crescendo hits hardest at high Resonance. The core still needs its Resonance, mind.");
        // Spent too early: the meter is refilled and the prompt shown again, without leaving the
        // step.
        s.ArtMeter = s.Arts.Full;
        FootGlyph("sigil", new Vec(0, 52));
        React("Build it up first! Three in a row, then press {sigil}.");
        return false;
    }

    private bool FeintDrill(Simulation s)
    {
        if (!armed) return false;
        if (Phase == 0)
        {
            // Until Feint is used, single shots keep coming every 1.6 s.
            if (timer >= next)
            {
                Aimed(s, 1, 1.1, 260);
                next += 1.6;
            }
            if (Spent(s))
            {
                Glyphs.Clear();
                // Feint is down: three shots follow, starting 0.2 s later and 0.7 s apart, to be
                // drawn by the likeness.
                Stage(1);
                hitsSeen = s.Hits;
                shots = 0;
                next = timer + 0.2;
            }
            return false;
        }
        if (timer >= next && shots < 3)
        {
            Aimed(s, 1, 0.8, 260);
            shots++;
            next = timer + 0.7;
        }
        // A hit sends the drill back to phase 0 with the meter refilled.
        if (Hurt(s))
        {
            ClearThreats(s);
            s.ArtMeter = s.Arts.Full;
            FootGlyph("sigil", new Vec(0, 52));
            Phase = 0;
            Rearm();
            React("Step well away from your likeness once it's down.");
            return false;
        }
        // Done once all three have been fired and the plaza is calm.
        return shots >= 3 && Calm(s) && Done("It took the bait! Feint buys you room against anything aimed.");
    }

    private void FinalTrial(Simulation s)
    {
        if (!armed) return;
        if (Phase == 0)
        {
            // The first armed frame schedules the broadsides from 8 s and the charges from 14 s,
            // each repeating every 12 s.
            Phase = 1;
            nextLane = timer + 8;
            nextKeg = timer + 14;
        }
        // While a broadside is pending or a charge is down, the gun fires singles instead of
        // pairs.
        bool busy = s.Warnings.Any(w => w.Lane) || s.Hazards.Count > 0;
        if (timer >= next)
        {
            Aimed(s, busy ? 1 : 2, 0.95);
            shots++;
            next += 1.3;
        }
        if (timer >= nextLane)
        {
            // Quiet lanes cycle 3, 1, 5, 2, 4, and the rails alternate left then right.
            int gap = new[] { 3, 1, 5, 2, 4 }[lanes % 5];
            FireRail(s, 2.1, lanes % 2 == 0 ? -1 : 1, gap);
            SafeBand = GapBand(gap);
            lanes++;
            nextLane += 12;
        }
        // Removes the band once no lane warning is pending and no cannon-kind bullet is in flight.
        if (s.Warnings.All(w => !w.Lane) && s.Bullets.All(b => b.Kind != "cannon"))
            SafeBand = null;
        if (timer >= nextKeg)
        {
            Lob(s, s.Player);
            nextKeg += 12;
        }
        // Warns only on a new hit below 35% health and when nothing unread is on screen.
        if (Hurt(s) && s.Hp < s.MaxHp * 0.35 && SpeechReady)
            React(s.ArtFull ? "Careful now! Your meter's full: spend it." : "Careful now! Give the shots more room.");
        // Breaking the ward is the only way this step ends.
        if (s.WardBroken) Finish(s);
    }

    // ---------------------------------------------------------------- the gun's aim ---------------------------------

    /// <summary>Turns the gun toward whatever it is charging, or toward the player in lessons that use it.</summary>
    private void AimGun(Simulation s, double dt)
    {
        var warned = WarnedFromGun(s);
        // The volley charged last frame is gone and no other has replaced it, so the gun has just
        // fired.
        if (charging is not null && warned != charging && !s.Warnings.Contains(charging))
            CannonFired = 0;
        charging = warned;
        // Charge is the volley's age over its delay, clamped to 0–1.
        CannonCharge = warned is null ? -1 : Math.Clamp(warned.Age / warned.Delay, 0, 1);
        double target = warned is not null ? warned.Angle : UsesGun ? Measures.AngleTo(GunAt, s.Player) : Math.PI / 2;
        // IEEERemainder gives the shortest signed turn. For example, from -3.0 toward 3.0 the raw
        // difference of 6.0 becomes about -0.28, so the gun turns the short way.
        double turn = Math.IEEERemainder(target - CannonAngle, Math.Tau);
        // Turns at most 5 rad per second (about 0.08 per frame at 60 frames a second).
        CannonAngle += Math.Sign(turn) * Math.Min(Math.Abs(turn), 5 * dt);
    }

    private WarningVolley? WarnedFromGun(Simulation s)
    {
        // Returns the first warning starting within one unit of GunAt; rail volleys start at the
        // deck guns instead.
        foreach (var warning in s.Warnings)
            if (warning.Origin.Distance(GunAt) < 1)
                return warning;
        return null;
    }

    /// <summary>
    /// Chapter numbers here are indexes into the full chapter table. The named steps make the gun
    /// track the player in those steps as well.
    /// </summary>
    private bool UsesGun =>
        Chapter is 2 or 3 or 4 or 5 or 7 or 10
        || Step is "cursed" or "meter" or "crescendo" or "feint" or "finale";
}
