/*
 * Declares four immutable value records carrying data for close calls, player hits, attack sounds
 * and chain breaks, compared by their field values.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DralaLin.Core;

public readonly record struct CloseCall(int Chain, Vec Offset, Vec Direction);
public readonly record struct PlayerHit(double Damage, bool Lethal, double Incoming = 0, string Source = "contact", string Style = "");
public readonly record struct AttackSound(string Kind, Vec Position, string Style, string Group = "");
public readonly record struct ChainBreak(string Reason, int Length);
