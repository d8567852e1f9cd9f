/*
 * Supplies shared math constants and helpers for angles, easing and segment distance,
 * invariant-culture number text, and a seeded Mersenne Twister generator. Its raw 32-bit draws
 * feed the double, bounded-integer, choice, range and shuffle helpers. When the index reaches 624,
 * the whole state block is regenerated before the next draw, so all helpers advance one shared
 * sequence in call order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DralaLin.Core;

public record Shot(
    int[] Color,
    double Damage,
    double Radius,
    bool Piercing,
    string Status,
    double Duration
);

public static class Measures
{
    public const double Tau = Math.PI * 2;
    public const double FixedDt = 0.008333333333333333d;
    public const double RoomHalf = 520;
    public const double PlayerRadius = 7;

    /// <summary>
    /// Floored modulo: the result takes the sign of m, so Mod(-1, 360) gives 359 where the %
    /// operator would give -1.
    /// </summary>
    public static double Mod(double value, double m) => value - (Math.Floor(value / m) * m);
    public static double Smoothstep(double t)
    {
        // Clamps t to [0,1] and then returns t*t*(3-2t), which eases from 0 to 1 with zero slope
        // at both ends; t=0.25 gives 0.15625.
        var clamped = t < 0 ? 0 : t > 1 ? 1 : t;
        var inverse = 3 - (2 * clamped);
        return clamped * clamped * inverse;
    }
    public static double Smoothstep(double from, double to, double x) => Smoothstep((x - from) / (to - from));
    public static double AngleOf(Vec direction) => Math.Atan2(direction.Y, direction.X);
    public static double AngleTo(Vec origin, Vec target) => AngleOf(target - origin);
    public static Vec ClosestPoint(Vec p, Vec a, Vec b)
    {
        var segment = b - a;
        var length = segment.LengthSquared;
        // A near-zero-length segment has no usable direction, so its start stands in for the whole
        // segment instead of dividing by almost zero.
        if (length < 1e-12) return a;
        // Projection parameter along a to b; clamping it to [0,1] keeps the point on the segment,
        // so a p lying beyond b returns b.
        var amount = (p - a).Dot(segment) / length;
        return a + segment * Math.Clamp(amount, 0, 1);
    }
    public static double SegmentDistance(Vec p, Vec a, Vec b) => (p - ClosestPoint(p, a, b)).Length;
    public static Vec ScreenMovement(double x, double y, double rotation)
    {
        var movement = new Vec(x, y);
        // Only vectors longer than 1 are shortened, so a diagonal input of (1,1) becomes about
        // (0.707,0.707), while input already within unit length passes through unchanged.
        if (movement.LengthSquared > 1) movement = movement.Normalized;
        return movement.Rotate(-rotation);
    }
}

internal static class NumberText
{
    public static string Percent(double share) => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{(share * 100):0.#}%");
    public static string Plain(double value) => value.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture);
}

public sealed class PythonRandom
{
    private readonly uint[] state = new uint[624];
    private int index = 624;

    public PythonRandom(int seed)
    {
        // The seed's absolute value is used, so seeds n and -n give the same sequence.
        var key = (uint)Math.Abs((long)seed);
        state[0] = 0x12bd6aau;
        for (int i = 1; i < 624; i++) state[i] = 0x6c078965u * (state[i - 1] ^ (state[i - 1] >> 30)) + (uint)i;
        int j = 1;
        for (int k = 624; k > 0; k--)
        {
            state[j] = (state[j] ^ ((state[j - 1] ^ (state[j - 1] >> 30)) * 0x0019660du)) + key;
            j++;
            if (j >= 624) { state[0] = state[623]; j = 1; }
        }
        for (int k = 623; k > 0; k--)
        {
            state[j] = (state[j] ^ ((state[j - 1] ^ (state[j - 1] >> 30)) * 0x5d588b65u)) - (uint)j;
            j++;
            if (j >= 624) { state[0] = state[623]; j = 1; }
        }
        state[0] = 0x80000000u;
    }

    public uint NextUInt()
    {
        if (index >= 624)
        {
            for (int i = 0; i < 624; i++)
            {
                uint high = state[i] & 0x80000000u;
                uint low = state[(i + 1) % 624] & 0x7fffffffu;
                state[i] = state[(i + 397) % 624] ^ (high | low) >> 1 ^ ((low & 1u) != 0 ? 0x9908b0dfu : 0u);
            }
            index = 0;
        }
        uint y = state[index++];
        y ^= y >> 11;
        y ^= (y << 7) & 0x9d2c5680u;
        y ^= (y << 15) & 0xefc60000u;
        y ^= y >> 18;
        return y;
    }

    public double Random()
    {
        // Two draws supply 27 and 26 bits; a*2^26+b forms a 53-bit integer, and dividing it by
        // 2^53 puts the result in [0,1).
        var a = NextUInt() >> 5;
        var b = NextUInt() >> 6;
        return ((a * 67108864.0) + b) / 9007199254740992.0;
    }
    public double Uniform(double a, double b) => a + (b - a) * Random();
    public int Below(int n)
    {
        if (n <= 0) throw new ArgumentOutOfRangeException(nameof(n));
        // bits is the bit length of n; for n=5 it is 3, so draws span 0..7, values 5..7 are
        // redrawn, and each result in 0..n-1 stays equally likely.
        var bits = 32 - System.Numerics.BitOperations.LeadingZeroCount((uint)n);
        uint value;
        do value = NextUInt() >> (32 - bits); while (value >= n);
        return (int)value;
    }
    public T Choice<T>(IReadOnlyList<T> values) => values[Below(values.Count)];
    /// <summary>
    /// Counts the steps by ceiling division, so Range(0,10,3) picks uniformly from 0, 3, 6 and 9.
    /// </summary>
    public int Range(int start, int stop, int step) => start + step * Below((stop - start + step - 1) / step);
    public void Shuffle<T>(IList<T> values)
    {
        // Fisher–Yates from the end: each slot swaps with a random slot at or below it.
        for (int i = values.Count - 1; i > 0; i--)
        {
            int other = Below(i + 1);
            (values[i], values[other]) = (values[other], values[i]);
        }
    }
}
