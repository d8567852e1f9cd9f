namespace DralaLin.Core;

/// <summary>
/// One achievement: what it is called and says, its page, the rule that earns it and the runs
/// that count, the threshold or counter target it waits for, and which side (client, report,
/// derived or feats) decides it. Replayed marks a rule a run's report can re-derive.
/// </summary>
public sealed record Achievement(string Id, string Name, string Description, AchievementCategory Category,
    string Rule, AchievementRuns Runs, bool NoMercies, bool Hidden, string? Boss, double Threshold, long Target,
    string Counter, string Difficulty, bool Replayed, string Server)
{
    /// <summary>A lifetime total rather than a single feat.</summary>
    public bool IsCounter => Counter != "";

    /// <summary>The platform stat a counter achievement's progress is kept under.</summary>
    public string Stat => Counter;
}

/// <summary>The pages of the achievements screen; the names are the tab keys.</summary>
public enum AchievementCategory { Learning, Bosses, Mastery, Skill, Arts, LongTerm, Collection, Hidden }

/// <summary>The runs an achievement counts in.</summary>
[Flags]
public enum AchievementRuns
{
    Tutorial = 1,
    Practice = 2,
    Challenge = 4,
    Standard = 8,
    Lifetime = 16,
    Account = 32,
    Any = 64,
    Boss = Practice | Challenge,
    Chapter = Tutorial,
}
