using System;
using System.Text.Json.Nodes;

namespace DralaLin.Services;

/// <summary>A signed-in backend account, or a player in local mode.</summary>
/// <param name="Kind">The kind of player.</param>
/// <param name="AccountId">The backend user id; empty when there is none.</param>
/// <param name="Snapshot">The account data as JSON.</param>
/// <param name="Since">When the account was created.</param>
public sealed record PlayerAccount(
    PlayerKind Kind,
    string AccountId = "",
    JsonObject Snapshot = null,
    string Since = "");

/// <summary>One leaderboard entry on the board the game draws.</summary>
public sealed record BoardRow(
    string Id,
    string Player,
    string PlayerKey,
    string Ruleset,
    string Boss,
    int Score,
    double Seconds,
    int Hits,
    int Grazes,
    bool Completed,
    string Created,
    int Rank = 0,
    bool PersonalBest = false,
    string Combo = "",
    string Art = "");

/// <summary>A player's progress and point balance.</summary>
public sealed record PlayerProgress(
    bool Cursed,
    bool TutorialSeen,
    long TotalPoints = 0,
    long Spent = 0,
    long? Online = null,
    long OfflineAura = 0,
    PlayerKind Kind = PlayerKind.New)
{
    /// <summary>Points to show: the online balance when known; otherwise total minus spent, never below zero.</summary>
    public long Balance => Online ?? Math.Max(0, TotalPoints - Spent);
}
