namespace DralaLin.Presentation.Art;

/// <summary>A deterministic scatter over sheet cells.</summary>
public static class Scatter
{
    /// <summary>A deterministic 0.0–1.0 reading of an entity's sheet cell, hashed
    /// over both values so the result spreads rather than running along a diagonal.</summary>
    public static double Fraction(int context, int slot)
    {
        // The multiplications are meant to wrap, and unchecked keeps them from throwing under
        // checked builds.
        unchecked
        {
            uint x = (uint)(668265263 * slot + 374761393 * context);
            // The shift binds tighter than ^, so this is (x >> 13) ^ x.
            x = (x >> 13 ^ x) * 1274126177u;
            x ^= x >> 16;
            // The same inputs always give the same value, between 0.0000 and 0.9999 in steps of
            // 0.0001.
            return x % 10000 / 10000.0;
        }
    }
}
