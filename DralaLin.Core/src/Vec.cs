/*
 * Immutable 2D vector arithmetic: length, rotation, distance, dot product, interpolation and
 * operators, all computed from X and Y.
 */
using System;

namespace DralaLin.Core;

/// <summary>2D vector. Y is screen-down, angles are measured in radians with 0 along +X and increasing clockwise on screen.</summary>
public record struct Vec(double X = 0, double Y = 0) : IEquatable<Vec>
{
    /// <summary>
    /// Any index other than 0 returns Y, so both 1 and 5 give Y.
    /// </summary>
    public double this[int i] => i == 0 ? X : Y;

    public double LengthSquared => X * X + Y * Y;
    public double Length => Math.Sqrt(LengthSquared);
    /// <summary>
    /// A zero-length vector returns (0,0) rather than dividing by zero.
    /// </summary>
    public Vec Normalized => Length > 0 ? this / Length : default;

    /// <summary>
    /// With screen-down Y, a positive angle turns clockwise: rotating (1,0) by π/2 gives roughly
    /// (0,1).
    /// </summary>
    public Vec Rotate(double a) => new(X * Math.Cos(a) - Y * Math.Sin(a), X * Math.Sin(a) + Y * Math.Cos(a));
    public double Distance(Vec b) => (this - b).Length;
    public double Dot(Vec b) => X * b.X + Y * b.Y;
    public Vec Lerp(Vec b, double t) => this + (b - this) * t;

    public static Vec Direction(double a) => new(Math.Cos(a), Math.Sin(a));

    public static Vec operator +(Vec a, Vec b) => new(a.X + b.X, a.Y + b.Y);
    public static Vec operator -(Vec a, Vec b) => new(a.X - b.X, a.Y - b.Y);
    public static Vec operator *(Vec a, double s) => new(a.X * s, a.Y * s);
    public static Vec operator /(Vec a, double s) => new(a.X / s, a.Y / s);
}
