namespace DralaLin.Core;

/// <summary>The kinds of run: three paid boards, Practice, and the ward-less Legacy. Challenge is 0, the
/// fallback.</summary>
public enum RunMode { Challenge, Road, Arts, Practice, Legacy }

/// <summary>Which board an entry is played on: a mode's key, and the mode a key names.</summary>
public static class RunModes
{
    /// <summary>
    /// Any mode not named here, Legacy among them, gets the key "legacy".
    /// </summary>
    public static string Key(this RunMode mode) => mode switch
    {
        RunMode.Challenge => "challenge",
        RunMode.Road => "road",
        RunMode.Arts => "arts",
        RunMode.Practice => "practice",
        _ => "legacy",
    };

    /// <summary>
    /// Unknown keys, "legacy" among them, read as Challenge, so Key and Parse don't round-trip for
    /// Legacy.
    /// </summary>
    public static RunMode Parse(string key) => key switch
    {
        "road" => RunMode.Road,
        "arts" => RunMode.Arts,
        "practice" => RunMode.Practice,
        _ => RunMode.Challenge,
    };

    /// <summary>The three modes that have a board.</summary>
    public static readonly IReadOnlyList<RunMode> Boards = [RunMode.Challenge, RunMode.Road, RunMode.Arts];

    /// <summary>Whether it's one of the three paid modes - Challenge, Road and Arts - and not Legacy or
    /// Practice.</summary>
    public static bool Paid(this RunMode mode) => mode is RunMode.Challenge or RunMode.Road or RunMode.Arts;
}
