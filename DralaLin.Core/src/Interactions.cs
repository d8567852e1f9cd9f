/*
 * Defines immutable record structs, each bundling one interaction's details: ward strikes, breaks,
 * glances and mends, shell breaks, bullet rebounds and art uses. Equality compares every field by
 * value.
 */
using System.Collections.Generic;

namespace DralaLin.Core;

public readonly record struct WardStrike(int Chain, double Amount, double Left, double Max);
public readonly record struct WardBreak(double At, double EndsAt, int Phase);
public readonly record struct ShellBreak(int Phase, double At);
public readonly record struct WardGlance(int Chain, int Needs);
public readonly record struct WardMend(double Amount, bool Shell);
public readonly record struct Rebound(Bullet Shot, Vec Pos);
public readonly record struct ArtUse(string Art, Vec From, Vec To, IReadOnlyList<Bullet> Quieted, double Struck);
