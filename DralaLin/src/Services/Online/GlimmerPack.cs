namespace DralaLin.Services.Online;

/// <summary>
/// One purchasable pack of in-game currency.
/// </summary>
public sealed record GlimmerPack(
    string Id,
    string Name,
    long Units,
    long Amount,
    string Currency,
    bool Active)
{
    /// <summary>
    /// The price as a player sees it: dollars for "usd", otherwise the amount followed by the
    /// currency code. Empty when no amount is known.
    /// </summary>
    public string Price => Amount <= 0
        ? ""
        : Currency.Equals("usd", StringComparison.OrdinalIgnoreCase)
            ? $"${Amount / 100.0:0.00}"
            : $"{Amount / 100.0:0.00} {Currency.ToUpperInvariant()}";
}
