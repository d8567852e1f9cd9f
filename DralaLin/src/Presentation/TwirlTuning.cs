using DralaLin.Core;
using DralaLin.Services;

namespace DralaLin.Presentation;

/// <summary>
/// The client's feel numbers for the twirls, read from the twirl and moves sections of
/// the player-feel.json content file. A missing file or number reads its standard default.
/// </summary>
public sealed class TwirlTuning
{
    /// <summary>The feel file in the Content folder beside the program.</summary>
    public static string DefaultPath => Path.Join(AppContext.BaseDirectory, "Content", "player-feel.json");

    /// <summary>The twirl's own feel numbers.</summary>
    public TwirlFeel Twirl { get; }

    /// <summary>The moves' duration and geometry numbers.</summary>
    public TwirlMoves Moves { get; }

    private TwirlTuning(FeelSection twirl, FeelSection moves)
    {
        Twirl = new TwirlFeel(twirl);
        Moves = new TwirlMoves(moves);
    }

    /// <summary>The client's twirl feel at the moment of this call.</summary>
    public static TwirlTuning Current() => latest.Get();

    /// <summary>
    /// Reads the twirl and moves sections of the given file; a missing section or number
    /// reads its standard default.
    /// </summary>
    public static TwirlTuning Load(string filename)
    {
        // The fallback gives an empty document, so both sections come back null and every number
        // reads its default.
        var doc = ContentSnapshot<Dictionary<string, Dictionary<string, double>>>
            .ReadOrDefault(filename, Catalog.Json, () => new());
        // A missing section key gives null, which FeelSection treats as having no numbers.
        return new TwirlTuning(
            new FeelSection(doc.GetValueOrDefault("twirl")),
            new FeelSection(doc.GetValueOrDefault("moves")));
    }

    /// <summary>
    /// A static field, so it is built once, on first use of the type. Its tuning comes from
    /// DefaultPath.
    /// </summary>
    private static readonly ContentSnapshot<TwirlTuning> latest =
        new(DefaultPath, () => Load(DefaultPath));
}

/// <summary>
/// One feel section's numbers, each read on its own with its own default and range.
/// </summary>
internal sealed class FeelSection
{
    /// <summary>
    /// Null means every read gives its standard value.
    /// </summary>
    private readonly Dictionary<string, double>? numbers;

    public FeelSection(Dictionary<string, double>? numbers) => this.numbers = numbers;

    /// <summary>
    /// The number clamped to the inclusive range, or the standard value where it is missing or not finite.
    /// </summary>
    public double Read(string key, double standard, double lowest, double highest)
        => numbers is not null && numbers.TryGetValue(key, out double value) && double.IsFinite(value)
            ? Math.Clamp(value, lowest, highest)
            : standard;

    /// <summary>The section with no numbers: every read gives its standard value.</summary>
    public static readonly FeelSection Empty = new((Dictionary<string, double>?)null);
}

/// <summary>
/// The twirl's feel numbers, each clamped to its safe range.
/// </summary>
public sealed class TwirlFeel
{
    /// <summary>How long the whole twirl lasts in seconds.</summary>
    public double Duration { get; }

    /// <summary>The narrowest width of the twirl.</summary>
    public double MinWidth { get; }

    /// <summary>How high over the arena the twirl lifts the player.</summary>
    public double Lift { get; }

    /// <summary>How long the landing ripple lasts, in seconds.</summary>
    public double RippleSeconds { get; }

    /// <summary>How far the landing ripple spreads.</summary>
    public double RippleRadius { get; }

    /// <summary>
    /// Every number takes its standard value.
    /// </summary>
    public TwirlFeel() : this(FeelSection.Empty) { }

    internal TwirlFeel(FeelSection file)
    {
        // Each range has lowest no greater than highest, which Math.Clamp requires. A file value
        // of 5 reads as 1.0. NaN or infinity reads as 0.36.
        Duration = file.Read("duration", 0.36, 0.08, 1.0);
        MinWidth = file.Read("min_width", 0.45, 0, 1);
        Lift = file.Read("lift", 2.5, 0, 12);
        RippleSeconds = file.Read("ripple_seconds", 0.4, 0.05, 2);
        RippleRadius = file.Read("ripple_radius", 24, 0, 120);
    }
}

/// <summary>
/// The moves' feel numbers, each clamped to its safe range: every move's duration and geometry.
/// </summary>
public sealed class TwirlMoves
{
    /// <summary>
    /// The per-move durations are reachable only through Seconds.
    /// </summary>
    private readonly double grabFor;
    private readonly double wheelFor;
    private readonly double sinkFor;
    private readonly double scarfFor;
    private readonly double flipFor;

    /// <summary>How far to the side the wheeling player slides, in whole fields.</summary>
    public double WheelSlide { get; }

    /// <summary>How much the wheeling player arcs above the arena mid-turn, in whole fields.</summary>
    public double WheelArc { get; }

    /// <summary>How high over the arena the flipping player rises at its turn's peak.</summary>
    public double FlipLift { get; }

    /// <summary>How narrow the flipping player gets at its thinnest.</summary>
    public double FlipNarrow { get; }

    /// <summary>How deep the sunk player goes into the floor at its sinking's depth, in whole rows.</summary>
    public int SinkRows { get; }

    /// <summary>How long the mark's active window is, in seconds.</summary>
    public double MarkSeconds { get; }

    public TwirlMoves() : this(FeelSection.Empty) { }

    internal TwirlMoves(FeelSection file)
    {
        // Every move is held to 0.2 to 0.6 seconds, and each default lies inside that range.
        grabFor = file.Read("grab_seconds", 0.44, 0.2, 0.6);
        wheelFor = file.Read("wheel_seconds", 0.4, 0.2, 0.6);
        sinkFor = file.Read("sink_seconds", 0.34, 0.2, 0.6);
        scarfFor = file.Read("scarf_seconds", 0.38, 0.2, 0.6);
        flipFor = file.Read("flip_seconds", 0.42, 0.2, 0.6);
        // The default equals the upper bound, so the file can only shrink the slide.
        WheelSlide = file.Read("wheel_slide", 3.0, 0, 3);
        WheelArc = file.Read("wheel_arc", 1.5, 0, 4);
        FlipLift = file.Read("flip_lift", 9.0, 0, 12);
        // The lower bound 0.1 keeps the flipping body from being drawn at zero height.
        FlipNarrow = file.Read("flip_narrow", 0.3, 0.1, 1);
        // Truncated after clamping, so 4.9 gives 4 rows, and the result stays between 0 and 6.
        SinkRows = (int)file.Read("sink_rows", 5.0, 0, 6);
        MarkSeconds = file.Read("mark_seconds", 0.6, 0.1, 1.5);
    }

    /// <summary>How long the named move lasts, 0.36 seconds for a name it does not know.</summary>
    public double Seconds(string move) => move switch
    {
        Twirls.Grab => grabFor,
        Twirls.Wheel => wheelFor,
        Twirls.Sink => sinkFor,
        Twirls.Scarf => scarfFor,
        Twirls.Flip => flipFor,
        _ => 0.36,
    };
}
