using DralaLin.Core;

namespace DralaLin.Presentation;

/// <summary>
/// A projectile's path through the air: from where it leaves to where it lands, arching.
/// </summary>
internal readonly record struct Lob(Vec From, Vec To, double Peak, double Release)
{
    /// <summary>Where the projectile stands, and how high, <paramref name="flown"/> of the way there (0-1).</summary>
    public (Vec At, double Height) At(double flown)
    {
        var at = From.Lerp(To, flown);
        double height = Peak * Math.Sin(Math.PI * flown);
        // Release is the starting height and shrinks linearly to zero. Since the sine arc is zero
        // at both ends, the height is Release at 0 and 0 at 1.
        double falling = Release * (1 - flown);
        return (at, height + falling);
    }
}
