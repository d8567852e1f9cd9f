using System.Linq;

namespace DralaLin.Services.Online;

/// <summary>
/// What the first-launch age question reports.
/// </summary>
public static class AgeQuestion
{
    public enum Answer { Ok = 0, Young = 1, Month = 2, Year = 3, InvalidMonth = 4 }

    /// <summary>
    /// Someone turning 13 this year counts only when their birth month lies before the current
    /// month. A year alone cannot say whether the birthday has arrived, so Month asks for it.
    /// Years outside 1900 to the current year and months outside 1 to 12 are refused.
    /// </summary>
    public static Answer Decide(string year, string month, DateTime today)
    {
        // Accept a year typed with spaces around it, but not one buried in other text.
        string y = (year ?? "").Trim();
        string m = (month ?? "").Trim();
        // Exactly four ASCII digits, so int.Parse below cannot throw; " 2010 " passes after
        // trimming, but "2010a" does not.
        if (y.Length != 4 || !y.All(char.IsAsciiDigit))
            return Answer.Year;
        int born = int.Parse(y);
        if (born < 1900 || born > today.Year)
            return Answer.Year;
        int age = today.Year - born;
        if (age > 13) return Answer.Ok;
        if (age < 13) return Answer.Young;
        if (m.Length == 0) return Answer.Month;
        // The length limit keeps int.Parse safe; "3" and "03" both mean March.
        if (m.Length > 2 || !m.All(char.IsAsciiDigit) || int.Parse(m) is < 1 or > 12)
            return Answer.InvalidMonth;
        // A birth month equal to the current month counts as Young: born in March, asked in March,
        // is not yet 13.
        return int.Parse(m) >= today.Month ? Answer.Young : Answer.Ok;
    }
}
