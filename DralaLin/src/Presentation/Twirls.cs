/*
 * Turns a twirl name and a progress value p into one drawn pose. Sample picks a pose function by
 * name, and an unknown name or Classic gives Standing. Each pose function splits p into phases at
 * fixed thresholds, and the geometry comes from the TwirlMoves read from the feel file.
 */
namespace DralaLin.Presentation;

/// <summary>
/// The names of the selectable twirls. Each one only changes how the twirl is drawn.
/// </summary>
public static class Twirls
{
    public const string Classic = "twirl_classic";
    public const string Grab = "twirl_grab";
    public const string Wheel = "twirl_wheel";
    public const string Sink = "twirl_sink";
    public const string Scarf = "twirl_scarf";
    public const string Flip = "twirl_flip";

    /// <summary>
    /// Classic is left out on purpose, so Worn turns Classic and any unknown id into Classic.
    /// </summary>
    public static bool IsCustom(string id) => id == Grab || id == Wheel || id == Sink || id == Scarf || id == Flip;

    /// <summary>The worn twirl if it is one of the five, the classic twirl otherwise.</summary>
    public static string Worn(string slot) => IsCustom(slot) ? slot : Classic;

    /// <summary>
    /// One render tick's pose for the given twirl at progress p: frame, transform and lift together.
    /// </summary>
    public static TwirlPose Sample(string move, double p, int side, string facing, TwirlMoves m) => move switch
    {
        Grab => GrabPose(p, side),
        Wheel => WheelPose(p, side, m),
        Sink => SinkPose(p, m),
        Scarf => ScarfPose(p),
        Flip => FlipPose(p, facing, m),
        _ => TwirlPose.Standing,
    };

    private static TwirlPose GrabPose(double p, int side)
    {
        if (p < 0.1)
            return new TwirlPose(Views: 0, Frame: "grab", FrameIndex: 0, Lean: side);
        if (p < 0.66)
            return new TwirlPose(Views: 0, Frame: "grab", FrameIndex: 1, Lean: side);
        if (p < 0.82)
            return new TwirlPose(Views: 0, Frame: "grab", FrameIndex: 0, Lean: side);
        // q rescales the last 18% of p to 0..1, so the sine bump peaks at p = 0.91 with width 0.97
        // and height 1.05, and it ends back at 1.
        double q = (p - 0.82) / 0.18;
        return new TwirlPose(Views: 0,
            Width: 1 - 0.03 * Math.Sin(q * Math.PI),
            Height: 1 + 0.05 * Math.Sin(q * Math.PI));
    }

    private static TwirlPose WheelPose(double p, int side, TwirlMoves m)
    {
        // The view steps 1, 2, 3, 0 as p passes 0.2, 0.45 and 0.7.
        int view = p < 0.2 ? 1 : p < 0.45 ? 2 : p < 0.7 ? 3 : 0;
        // The slide peaks at p = 0.425 and returns to 0 at p = 0.85. Min keeps it at 0 from there
        // on.
        double slide = side * m.WheelSlide * Math.Sin(Math.Min(1, p / 0.85) * Math.PI);
        double arc = p < 0.7 ? m.WheelArc * Math.Sin(Math.PI * p / 0.7) : 0;
        bool held = p >= 0.7 && p < 0.85;
        // For side < 0, (4 - view) % 4 swaps 1 and 3 and keeps 0 and 2, so the turn runs the other
        // way.
        int q = side < 0 ? (4 - view) % 4 : view;
        return new TwirlPose(
            Quarter: q, Slide: slide, Lift: arc,
            Height: held ? 0.9 : 1, Width: held ? 1.06 : 1);
    }

    private static TwirlPose SinkPose(double p, TwirlMoves m)
    {
        // depth climbs over the first 30%, holds until 0.62, then falls to 0 at p = 1. At p = 0.15
        // with SinkRows 5, depth is 0.5 and 2.5 rounds half-to-even to 2.
        double depth = p < 0.3 ? p / 0.3 : p < 0.62 ? 1 : (1 - p) / 0.38;
        return new TwirlPose(Sunk: (int)Math.Round(m.SinkRows * Math.Clamp(depth, 0, 1)));
    }

    private static TwirlPose ScarfPose(double p)
    {
        if (p < 0.18)
            return new TwirlPose(Width: 1.06, Height: 0.94);
        if (p < 0.42)
            return new TwirlPose(Width: 0.97, Height: 1.04);
        return TwirlPose.Standing;
    }

    private static TwirlPose FlipPose(double p, string facing, TwirlMoves m)
    {
        if (p < 0.12)
            return new TwirlPose(Width: 1.08, Height: 0.86);
        if (p >= 0.88)
            return new TwirlPose(Width: 1.06, Height: 0.9);
        // q rescales the middle 76% of p, between the squash and the landing.
        double q = (p - 0.12) / 0.76;
        double lift = m.FlipLift * Math.Sin(Math.PI * q);
        bool across = facing == "right" || facing == "left";
        if (across)
        {
            // Rounding q * 4 picks the nearest quarter, and % 4 folds q near 1 back to 0.
            int quarter = (int)Math.Floor(q * 4 + 0.5) % 4;
            int side = facing == "right" ? (4 - quarter) % 4 : quarter;
            return new TwirlPose(Quarter: side, Lift: lift);
        }
        // Height is narrowest at q = 0.25 and 0.75. While c < 0 the body is mirrored and the
        // facing swaps: up becomes down, and any other facing becomes up.
        double c = Math.Cos(q * 2 * Math.PI);
        double thin = m.FlipNarrow + (1 - m.FlipNarrow) * Math.Abs(c);
        bool away = c < 0;
        return new TwirlPose(Height: thin, Lift: lift, Mirror: away,
            Facing: away ? facing == "up" ? "down" : "up" : "");
    }
}

/// <summary>One render tick's body pose, drawn only.</summary>
public readonly record struct TwirlPose(
    int Views = 0,
    double Width = 1,
    double Height = 1,
    double Lift = 0,
    string Frame = "",
    int FrameIndex = 0,
    int Lean = 1,
    int Quarter = 0,
    bool Mirror = false,
    double Slide = 0,
    int Sunk = 0,
    string Facing = "")
{
    /// <summary>
    /// Standing has every default, so Transformed is false for it.
    /// </summary>
    public static readonly TwirlPose Standing = new();

    /// <summary>A view other than the grounded front is shown.</summary>
    public bool Transformed => Quarter != 0 || Mirror || Sunk > 0;
}
