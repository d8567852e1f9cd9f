/*
 * Holds the arena renderer's fixed data: colours, sprite-key strips, timed animation beats, spray
 * presets, and placement tables for crews, scenery and wandering creatures, plus three small
 * geometry helpers. Every table is static and read-only, so it is built once when the type
 * initialises and shared by every renderer instance. A few tables are computed during that
 * initialisation by builder methods (`BuildRingSlices`, `Shares`, `GoldTileKeys`, `SquareKeys`,
 * `StandingInTheVault`) instead of being written out. The helpers turn an angle into a point:
 * `ChainLinkOffset` and `RingPoint` go through `Around` with different scales, and `Direction`
 * computes the vector itself.
 */
using Microsoft.Xna.Framework;
using DralaLin.Core;
using DralaLin.Presentation.Art;

namespace DralaLin.Presentation;

/// <summary>Draws the arena: floors, figures, familiars, effects and the themed showpieces.</summary>
public sealed partial class ArenaRenderer
{
    /// <summary>
    /// The neutral motion: unit squash, zero lift and a default (zero) push, for a figure drawn
    /// without any pose change.
    /// </summary>
    private static readonly FigureMotion Still = new(Vector2.One, 0, default);
    private static readonly int[] Sides = [-1, 1];
    /// <summary>
    /// The pattern goes back to frame 0 between frames 1 and 2, so a step counter taken modulo 4
    /// shows 0, 1, 0, 2, and frame 0 appears twice per cycle.
    /// </summary>
    private static readonly int[] WalkCycle = [0, 1, 0, 2];
    /// <summary>
    /// This order starts at "down", but `Views` below starts at "right", so an index into one array
    /// does not name the same view in the other.
    /// </summary>
    private static readonly string[] Clockwise = ["down", "right", "up", "left"];
    private static readonly Color RippleLilac = new(196, 170, 255);
    /// <summary>
    /// Multiplying an XNA `Color` by a float scales all four channels, alpha included, so the
    /// result is a dimmed, partly transparent dark tone rather than an opaque one.
    /// </summary>
    private static readonly Color DashEdge = new Color(8, 10, 14) * 0.55f;
    private static readonly Color FootGlow = new(200, 190, 255);
    private static readonly Color HitboxMint = new(152, 245, 214);
    private static readonly Color HitboxCore = new(233, 255, 244);

    /// <summary>
    /// `HashSet&lt;string&gt;` with the default comparer is ordinal and case-sensitive, so lookups
    /// must match these keys exactly.
    /// </summary>
    public static readonly HashSet<string> RebuildAuras = ["burst_powder", "burst_chord", "burst_mend", "burst_blink", "burst_stasis", "burst_echo", "burst_bulwark"];
    private static readonly HashSet<string> ReworkedAuras = ["aura_geode", "aura_midas", "aura_twotides", "aura_lighthouse", "aura_untouchable"];

    /// <summary>The four views in clockwise order (right→down→left→up).</summary>
    private static readonly string[] Views = ["right", "down", "left", "up"];
    /// <summary>
    /// A unit vector along +y, with no x component.
    /// </summary>
    private static readonly Vec StraightDown = new(0, 1);

    /// <summary>The themed showpieces by their arena key.</summary>
    private static readonly Dictionary<string, object> showByKey = new(StringComparer.Ordinal)
    {
        ["pirate"] = new PirateShow(), ["colossus"] = new ColossusShow(), ["void"] = new VoidShow(), ["midas"] = new MidasShow(), ["duel"] = new DuelShow(), ["undead"] = new UndeadShow()
    };

    /// <summary>
    /// Stored with its own type, unlike the keyed showpieces above, whose values are typed as
    /// object and so need a cast wherever they are used.
    /// </summary>
    private static readonly CommonShow Common = new();

    private static readonly string[] Signatures = ["ring", "aim", "fault", "bloom", "rift_player", "tribute", "transmute", "procession", "mint", "decree", "keg"];
    private static readonly string[] Channels = ["spiral", "arm"];
    /// <summary>
    /// The four axis neighbours at distance one, with no diagonals.
    /// </summary>
    private static readonly Vector2[] OutlineSteps = [new(-1, 0), new(1, 0), new(0, -1), new(0, 1)];

    /// <summary>
    /// All five of these keys also appear in `FamiliarRates`, so a lookup there succeeds for each
    /// of them.
    /// </summary>
    private static readonly HashSet<string> ExpansionFamiliars = ["fam_parrot", "fam_moonjelly", "fam_skull", "fam_gull", "fam_bat"];

    /// <summary>
    /// Built once at type initialisation, so `BuildRingSlices` runs a single time, however many
    /// renderers exist.
    /// </summary>
    private static readonly Vec[] RingSlices = BuildRingSlices();
    /// <summary>
    /// Each source list has 16 values between 0 and 100, deliberately unsorted; `Shares` derives
    /// the stored doubles from them in this order.
    /// </summary>
    private static readonly double[] RowLines = Shares([42, 18, 30, 70, 8, 24, 56, 36, 13, 84, 62, 48, 27, 77, 90, 52]);
    private static readonly double[] ColumnLines = Shares([25, 75, 40, 60, 15, 85, 33, 67, 8, 92, 50, 20, 80, 45, 55, 30]);

    // ───────────────────────── Skill-fx animation bits ─────────────────────────

    private static readonly Color BitShade = new(6, 6, 10);

    /// <summary>Frame strips by effect kind.</summary>
    private static readonly string[][] BitFrames =
    [
        [], ["fx/chip/0"], ["fx/chip/1"],                         // kind 0 unused · 1 shard · 2 chip
        ["fx/shard/0", "fx/shard/1", "fx/shard/2", "fx/shard/3"],  // 3 shard
        ["fx/puff/0", "fx/puff/1", "fx/puff/2", "fx/puff/3"],      // 4 puff
        ["fx/cloud/0", "fx/cloud/1", "fx/cloud/2", "fx/cloud/3"],  // 5 cloud
        ["fx/star/0", "fx/star/1", "fx/star/2"],                  // 6 star
        ["fx/coin/0", "fx/coin/1", "fx/coin/2", "fx/coin/3"],      // 7 coin
        ["fx/flame/0", "fx/flame/1", "fx/flame/2"],               // 8 flame
        ["fx/bubble/0"],                                          // 9 bubble
        ["fx/skull/0"],                                           // 10 skull
        ["fx/puff/0", "fx/puff/1"]                                 // 11 half puff
    ];

    /// <summary>
    /// Three twinkle frames; an index taken modulo 3 stays inside the strip.
    /// </summary>
    private static readonly string[] Twinkles = ["floor/void2/twinkle/0", "floor/void2/twinkle/1", "floor/void2/twinkle/2"];
    private static readonly Color PlayerShadowInk = new(16, 12, 30);

    /// <summary>
    /// Nine familiars, keyed with an ordinal comparer; a key not listed here is absent, so callers
    /// must use `TryGetValue` or a default rather than the indexer, which would throw.
    /// </summary>
    private static readonly Dictionary<string, double> FamiliarRates = new(StringComparer.Ordinal)
    {
        ["fam_wisp"] = 9, ["fam_moth"] = 10, ["fam_crane"] = 2.5, ["fam_golem"] = 4, ["fam_parrot"] = 2.5, ["fam_gull"] = 3, ["fam_bat"] = 10, ["fam_skull"] = 2, ["fam_moonjelly"] = 4
    };

    private static readonly Color RimInk = new(6, 8, 12);
    private static readonly Vec ShipCentre = new(0, -50);
    /// <summary>
    /// The two hubs mirror each other across x = 0 at the same y.
    /// </summary>
    private static readonly Vec[] PropellerHubs = [new(-420, 1080), new(420, 1080)];
    /// <summary>
    /// Both crystals sit on the x = 0 axis, one above and one below.
    /// </summary>
    private static readonly Vec[] LiftCrystals = [new(0, -900), new(0, 830)];
    public static readonly Color SoulFlame = new(184, 128, 255);
    public static readonly Color SoulFlameCore = new(240, 224, 255);
    private static readonly Color RivalFlash = new(255, 170, 80);
    private static readonly Color RivalWash = new(255, 120, 60);
    /// <summary>
    /// Four paths; the third value alternates in sign from one entry to the next (0.09, -0.07,
    /// 0.11, -0.06).
    /// </summary>
    private static readonly WraithPath[] WraithPaths = [new(1250, 1450, 0.09, 0), new(1500, 1250, -0.07, 2.1), new(1100, 1600, 0.11, 4.2), new(1700, 1500, -0.06, 1.1)];
    /// <summary>
    /// Five evenly spaced values, 1.25 apart, running from 0 to 5.
    /// </summary>
    private static readonly double[] CrackTurns = [0, 1.25, 2.5, 3.75, 5];
    /// <summary>
    /// NaN is unequal to every value, itself included, so testing for this marker needs
    /// `float.IsNaN`; comparing with == is always false.
    /// </summary>
    private static readonly Vector2 Unseen = new(float.NaN, float.NaN);

    /// <summary>
    /// Each beat is a (time, name) pair, and the times within each table are in ascending order.
    /// </summary>
    private static readonly (double, string)[] GrabBeats = [(0, "swirl"), (0.1, "dust")];
    private static readonly (double, string)[] WheelBeats = [(0.02, "print"), (0.22, "print2"), (0.72, "settle")];
    private static readonly (double, string)[] SinkBeats = [(0, "pool"), (0.62, "drip")];
    private static readonly (double, string)[] ScarfBeats = [(0, "wind")];
    private static readonly (double, string)[] FlipBeats = [(0.12, "puff"), (0.88, "ring")];
    /// <summary>
    /// A shared empty schedule, so a figure with no beats can loop over this array instead of
    /// checking for null.
    /// </summary>
    private static readonly (double, string)[] NoBeats = [];

    private static readonly Color SwirlGold = new(255, 214, 90);
    private static readonly Color TwirlChalk = new(236, 228, 210);
    private static readonly Color TwirlDust = new(176, 160, 140);
    private static readonly Color InkPool = new(34, 20, 52);
    private static readonly Color InkRim = new(150, 120, 210);
    private static readonly Color UnravelPale = new(255, 250, 230);
    /// <summary>
    /// `Color` is a struct, so the sprite stone colour is copied once when the type initialises.
    /// </summary>
    private static readonly Color ColossusStone = ColossusSprites.StoneColor;
    private static readonly Color ColossusCrystal = new(90, 230, 200);
    private static readonly Color WardenDark = new(112, 118, 130);
    /// <summary>
    /// Lists five of the indices 0 to 5; index 3 is left out.
    /// </summary>
    private static readonly int[] KindleIn = [0, 1, 2, 4, 5];
    /// <summary>
    /// Four stones; the first tuple item takes only the values 0, 1 or 2.
    /// </summary>
    private static readonly (int, float, float, float)[] OrbitStones = [(0, 92f, 0.62f, 0f), (1, 62f, 0.8f, 2.3f), (2, 168f, 0.5f, 4.4f), (1, 76f, 0.7f, 1.2f)];
    private static readonly Color CarvingLight = new(255, 200, 96);
    private static readonly Color Grit = new(78, 88, 112);
    /// <summary>
    /// The stones and the carvings below each hold four keys, so one index from 0 to 3 selects a
    /// matching pair.
    /// </summary>
    private static readonly string[] PillarStones = ["scenery/pillar/broken/0", "scenery/pillar/broken/1", "scenery/pillar/broken/2", "scenery/pillar/broken/3"];
    private static readonly string[] PillarCarvings = ["scenery/pillar/runes/0", "scenery/pillar/runes/1", "scenery/pillar/runes/2", "scenery/pillar/runes/3"];
    private static readonly Color DarkCarving = new(30, 30, 36);

    /// <summary>
    /// Spray presets are positional; of the eight, only `SettlingFlakes` sets the final flag to
    /// true.
    /// </summary>
    private static readonly CueSpray FrostShards = new(16, false, 14, 50, 160, 0.9, 380, 0, 80, 120, false);
    private static readonly CueSpray ChillShards = new(14, true, 8, 70, 90, 0.7, 320, 0.3, 50, 80, false);
    private static readonly CueSpray SlipBits = new(10, false, 10, 80, 100, 0.5, 360, 0, 0, 0, false);
    private const double MoteSize = 12;   // the height a slip bit starts at, between a dust coin's and a thaw shard's
    private static readonly CueSpray ThawShards = new(16, true, 12, 90, 140, 0.8, 420, 0, 60, 0, false);
    private static readonly CueSpray DustCoins = new(10, false, 20, 40, 220, 1, 420, 0, 0, 120, false);
    /// <summary>
    /// Unlike the other presets, this one passes 0 in the fifth and seventh positions.
    /// </summary>
    private static readonly CueSpray SettlingFlakes = new(16, true, 64, 170, 0, 0.36, 0, 0, 0, 0, true);
    private static readonly CueSpray ShedCoins = new(14, false, 10, 60, 160, 1, 420, 0, 60, 0, false);
    private static readonly CueSpray LiftingMist = new(12, true, 14, 20, 0, 1.3, -30, 0, 0, 0, false);

    private static readonly Color Chalk = new(250, 246, 232);
    private static readonly Color ChalkGreen = new(131, 236, 171);

    private static readonly Color LampFlame = new(255, 214, 120);
    private static readonly Color LampStone = new(150, 146, 138);
    private static readonly Color LampShade = new(96, 92, 88);

    private static readonly Color WrenTeal = new(96, 214, 200);
    private static readonly Color CurseTone = new(197, 151, 241);
    /// <summary>
    /// Copied from `Canvas` at type initialisation; `JackGold` and `JonesSea` below copy the same
    /// two colours.
    /// </summary>
    private static readonly Color SlowTone = Canvas.Sea;
    private static readonly Color GildTone = Canvas.Gold;
    private static readonly Color TowerWhite = new(236, 232, 224);
    private static readonly Color TowerRed = new(210, 70, 60);
    private static readonly Color LampLit = new(255, 236, 170);
    /// <summary>
    /// Every gull loop in `GullLoops` is measured around this point.
    /// </summary>
    private static readonly Vec GullLoopCentre = new(0, -905);
    /// <summary>
    /// Five loops; the second value grows with the first, and the third value alternates in sign
    /// from one entry to the next.
    /// </summary>
    private static readonly GullLoop[] GullLoops = [new(330, 160, 0.22, 0.4), new(420, 185, -0.19, 2.2), new(510, 205, 0.17, 3.7), new(600, 220, -0.15, 5.1), new(690, 230, 0.13, 1.3)];
    /// <summary>
    /// Five fixed spots, unrelated to the loops above.
    /// </summary>
    private static readonly Vec[] SwimmingGulls = [new(-940, -180), new(-885, -235), new(1010, 520), new(935, 565), new(-430, 1040)];
    /// <summary>
    /// Each entry pairs an affliction token with the upper-case word shown for it.
    /// </summary>
    private static readonly (string token, string gloss)[] AfflictionNames = [("curse", "DAMNED"), ("slow", "SLOWED"), ("gilded", "GILDED")];
    private static readonly Color SlatePaper = new(24, 34, 44);
    private static readonly Color SlateInk = new(232, 240, 236);
    private static readonly Color JackGold = Canvas.Gold;
    private static readonly Color JonesSea = Canvas.Sea;

    private static readonly Standing[] VaultBraziersAt =
    [
        new("vault/stand/brazier", new Vec(-650, -580), -1, true),
        new("vault/stand/brazier", new Vec(650, -580), -1, true),
        new("vault/stand/brazier", new Vec(-650, 590), -1, true),
        new("vault/stand/brazier", new Vec(650, 590), -1, true)
    ];

    private static readonly Color ShadeBlue = new(150, 200, 255);
    private static readonly Color ShadeDeep = new(38, 30, 92);
    private static readonly Color Gilt = new(255, 214, 110);
    private static readonly Color HaloAmber = new(176, 118, 52);
    private static readonly Color HaloGold = new(255, 226, 120);
    private static readonly Color WaveBand = new(87, 57, 25);
    private static readonly Color WaveRim = new(200, 150, 60);
    /// <summary>
    /// Twelve indices, 0 to 11, so a loop over this array runs once per index.
    /// </summary>
    private static readonly int[] SunRays = [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11];
    /// <summary>
    /// Fourteen indices, 0 to 13.
    /// </summary>
    private static readonly int[] ShadeMotes = [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13];
    private static readonly string[][] GoldKeys = GoldTileKeys();

    private static readonly Servant[] Servants =
    [
        new("servant", "polish", new Vec(-520, -662), "down", 1.2, 0, 16),
        new("servant3", "stack", new Vec(-140, -664), "left", 0.9, 1, 6),
        new("servant2", "sweep", new Vec(230, -668), "right", 3, 1, 20),
        new("servant", "polish", new Vec(500, -660), "down", 1.1, 2, 10),
        new("servant3", "stack", new Vec(160, 716), "left", 0.9, 3, 6),
        new("servant2", "sweep", new Vec(-420, 712), "left", 2.8, 3, 18)
    ];

    private static readonly Color VaultDim = new(217, 217, 217);
    /// <summary>
    /// Computed by `SquareKeys` at type initialisation, in the same way as `GoldKeys`.
    /// </summary>
    private static readonly string[][] SquareTileKeys = SquareKeys();
    /// <summary>
    /// Built by `StandingInTheVault` at type initialisation, apart from the brazier table above.
    /// </summary>
    private static readonly Standing[] VaultStanding = StandingInTheVault();

    private static readonly Post[] Posts =
    [
        new("shipmate2", "look", new Vec(118, -935), "up", 1.2),
        new("shipmate", "haul", new Vec(-190, -690), "up", 1.6),
        new("shipmate2", "swab", new Vec(205, -640), "right", 3),
        new("helmsman", "steer", new Vec(0, 742), "up", 0.9),
        new("shipmate", "wave", new Vec(-300, 652), "down", 2.4),
        new("shipmate2", "haul", new Vec(300, 760), "right", 1.4)
    ];

    /// <summary>
    /// Two gangways, placed at x = -597 and x = 597.
    /// </summary>
    private static readonly Gangway[] Gangways = [new("shipmate", -597, -360, 250, 38, 0), new("shipmate2", 597, -300, 260, 34, 5.5)];

    private static readonly Color StormBlue = new(156, 205, 255);
    private static readonly Color ShelterMint = new(129, 255, 199);
    private static readonly Color SoulViolet = new(221, 171, 255);
    private static readonly Color CutlassAmber = new(255, 199, 116);

    private static readonly (double, double, int)[] Rack =
    [
        (-760, 0.02, 0), (820, 0.1, 1), (-1180, 0.18, 2), (1040, 0.27, 0),
        (-930, 0.35, 1), (700, 0.41, 2), (-1420, 0.5, 0), (1300, 0.58, 1),
        (-690, 0.64, 2), (960, 0.7, 0), (-1080, 0.77, 1), (1460, 0.83, 2),
        (-1300, 0.88, 0), (760, 0.93, 1), (-850, 0.97, 2), (1150, 0.46, 0)
    ];

    /// <summary>
    /// Six posts, in mirrored pairs across x = 0: two at y = 300, two at y = 760 and two at y =
    /// -1000.
    /// </summary>
    private static readonly Vec[] RagPosts = [new(-640, 300), new(640, 300), new(-560, 760), new(560, 760), new(-360, -1000), new(360, -1000)];
    private static readonly Color ShelterPale = new(232, 255, 244);
    private static readonly Color ShelterKeel = new(6, 20, 15);
    private static readonly Color EyeViolet = new(200, 170, 255);
    private static readonly Color EyePale = new(236, 226, 255);
    private static readonly Color EyeDim = new(150, 132, 196);

    /// <summary>The offset of one of ten links on a flattened ring, turned by the burst phase.</summary>
    internal static Vector2 ChainLinkOffset(int link) => Around(Vector2.Zero, Math.Tau * link / 10 + BurstFrom, 1f, 0.42f);

    /// <summary>The point on the unit circle at the given angle.</summary>
    internal static Vector2 RingPoint(double angle) => Around(Vector2.Zero, angle, 1f, 1f);

    /// <summary>The unit direction for an angle in radians.</summary>
    internal static Vector2 Direction(double angle)
    {
        // `Math.SinCos` returns the tuple in (sin, cos) order; an angle of 0 gives (1, 0), and π/2
        // gives (0, 1) once the near-zero cosine is cast to float.
        var (sin, cos) = Math.SinCos(angle);
        return new Vector2((float)cos, (float)sin);
    }

    /// <summary>
    /// As a record struct it has value equality, so two motions with the same squash, lift and push
    /// compare equal.
    /// </summary>
    private readonly record struct FigureMotion(Vector2 Squash, double Lift, Vec Push);

    /// <summary>
    /// `Born` keeps the moment the popup was created, separate from its position and text.
    /// </summary>
    private readonly record struct Popup(Vec Position, string Text, double Born);

    private partial interface IEffects
    {
        /// <summary>The owner's accent colour.</summary>
        Color Accent => Canvas.Gold;
    }
}
