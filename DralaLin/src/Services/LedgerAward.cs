namespace DralaLin.Services;

/// <summary>
/// The award result of one fight: points granted, whether it was a first clear, the base value,
/// multiplier and rate, a bonus, and the balances before and after (-1 when unknown).
/// </summary>
public sealed record LedgerAward(
	long Points, bool FirstClear, long Base, double Multiplier, double Rate,
	long Bonus = 0, long BalanceBefore = -1, long BalanceAfter = -1, long LifetimeAfter = -1);
