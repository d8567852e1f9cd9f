using DralaLin.Core;


namespace DralaLin.Presentation;

/// <summary>
/// The non-negotiable parts of the picture, keyed to how hard the machine is sweating.
///
/// Names are frugality rungs, not settings: Full, Light, Lightest.
/// </summary>
public readonly record struct DrawingBudget(DrawingLevel Level, double EffectShare, bool Glows, bool MovingScenery, double RenderScale)
{
    /// <summary>Everything drawn in full.</summary>
    public static DrawingBudget Full { get; } = new(DrawingLevel.Full, 1, true, true, 1);

    /// <summary>Fewer particles.</summary>
    public static DrawingBudget Light { get; } = new(DrawingLevel.Light, .6, true, true, 1);

    /// <summary>Dropped glows, fewer particles, still scenery, and a lower render scale.</summary>
    public static DrawingBudget Lightest { get; } = new(DrawingLevel.Lightest, .35, false, false, .7);

    /// <summary>
    /// Any level not listed here, including a value cast from an out-of-range number, gets the Full
    /// budget. This is the same fallback Read uses for an unreadable word, so an unknown level
    /// never leaves the picture without a budget.
    /// </summary>
    public static DrawingBudget For(DrawingLevel level) => level switch
    {
        DrawingLevel.Light => Light,
        DrawingLevel.Lightest => Lightest,
        _ => Full,
    };

    /// <summary>Spelled for the settings file.</summary>
    public static string Word(DrawingLevel level) => level.ToString().ToLowerInvariant();

    /// <summary>Read it back. Anything unreadable (a hand-edited file) is Full.</summary>
    public static DrawingLevel Read(string word)
        => !string.IsNullOrEmpty(word) && word.All(char.IsLetter)
            && Enum.TryParse<DrawingLevel>(word, ignoreCase: true, out var level) && Enum.IsDefined(level)
            ? level : DrawingLevel.Full;

    /// <summary>The rung below; past Lightest it comes back round to Full.</summary>
    public static DrawingLevel After(DrawingLevel level) => level switch
    {
        DrawingLevel.Full => DrawingLevel.Light,
        DrawingLevel.Light => DrawingLevel.Lightest,
        _ => DrawingLevel.Full,
    };

    /// <summary>How many of an incidental effect to actually draw — never none of a positive count.</summary>
    public int Shed(int count) => count <= 0 ? 0 : Math.Max(1, (int)Math.Round(count * EffectShare));
}
