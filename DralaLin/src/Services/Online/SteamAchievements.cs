using System.Threading;
using DralaLin.Core;

namespace DralaLin.Services.Online;

/// Reflects the game's own achievement ledger onto Steam. The ledger stays the source of
/// truth; Steam is a second destination brought up to date whenever something may have
/// changed.
///
/// Development and playtest builds never write to the real app id. With no app id the
/// service does nothing.
public sealed class SteamAchievements
{
    /// Spacewar (480): every Steam install carries it.
    public const uint DefaultTestAppId = 480;

    // The result of one reconciliation pass: nothing needed writing, a store is owed, or Steam refused.
    private enum Outcome
    {
        Nothing,
        Stored,
        Failed,
    }

    private readonly ISteamStats? steam;
    private readonly IReadOnlyList<Achievement> catalog;
    private readonly double[] notices;
    private bool dirty;
    private bool waitingForStore;
    private double clock;
    private double retryAt;
    private int failures;

    public string Blocked { get; }
    public bool Pending => dirty || waitingForStore;
    public int Failures => failures;
    /// Unlocked per the ledger but unknown to this app's Steam stats — the game can
    /// never award these. Empty for every well-formed Steam app.
    public IReadOnlySet<string> Unknown => unknown;

    private IReadOnlySet<string> unlocked = new HashSet<string>();
    private IReadOnlyDictionary<string, long> counters = new Dictionary<string, long>();
    private readonly HashSet<string> unknown = new();

    public SteamAchievements(ISteamStats? steam, IReadOnlyList<Achievement> catalog, uint releaseAppId, uint testAppId, bool development, Tunables? tuning = null)
    {
        this.steam = steam;
        this.catalog = catalog;
        var t = tuning ?? Tunables.Shipped;
        // Only fractions strictly between 0 and 1 are kept, sorted, so a tunable of 0 or 1 turns
        // that notice off.
        notices = new[] { t.Achievements.ProgressNotice1, t.Achievements.ProgressNotice2, t.Achievements.ProgressNotice3 }
            .Where(n => n > 0 && n < 1).Order().ToArray();
        Blocked = Permission(steam?.AppId ?? 0, releaseAppId, testAppId, development);
    }

    /// "" when this app id may write achievements; otherwise the reason not to.
    public static string Permission(uint appId, uint releaseAppId, uint testAppId, bool development)
    {
        if (appId == 0) return "Steam did not report an app ID.";
        // Checked before the development rule, so development and playtest builds may still write
        // to the test app.
        if (appId == testAppId && testAppId != 0) return "";
        if (development) return "Development and playtest builds never write achievements to the real Steam app.";
        if (releaseAppId == 0) return "This game's Steam app ID is not set (online.json steam_app_id).";
        if (appId != releaseAppId) return $"Steam app {appId} is not this game's app.";
        return "";
    }

    /// Called whenever the game knows something may have changed: a run finished, the
    /// player signed in, or Steam just connected. The ledger — not this call — is the
    /// record; Update() does the writing.
    public void Request(IReadOnlySet<string> unlockedIds, IReadOnlyDictionary<string, long> counterValues)
    {
        unlocked = unlockedIds;
        counters = counterValues;
        dirty = true;
        // A new request cancels any pending backoff wait, but the failure count stays until a pass
        // succeeds.
        retryAt = Math.Min(retryAt, clock);
    }

    public void Update(double now)
    {
        clock = now;
        if (Blocked.Length > 0 || !dirty || waitingForStore || clock < retryAt) return;
        // Give Steam a few seconds to come up before calling this a failure.
        if (steam?.Ready != true && clock < 10) return;
        // Cleared before the push; a failed pass sets it again through Retry.
        dirty = false;
        switch (Push())
        {
            case Outcome.Nothing:
                // Resetting failures makes the next backoff start again at 15 s.
                failures = 0;
                return;
            case Outcome.Stored:
                // No further pass runs until Stored answers, and Pending stays true meanwhile.
                waitingForStore = true;
                return;
            default:
                Retry();
                return;
        }
    }

    /// Steam's answer to a StoreStats call. Steam completes the call asynchronously, so
    /// dirtiness stays set until the client says the stats actually reached disk.
    public void Stored(bool ok)
    {
        // An answer that arrives when no store is awaited is ignored.
        if (!waitingForStore) return;
        waitingForStore = false;
        if (ok)
        {
            failures = 0;
            return;
        }
        Retry();
    }

    private void Retry()
    {
        dirty = true;
        // Seven or more consecutive failures give 15 × 2^6 = 960 s, so the 600 s cap applies.
        failures++;
        // 15 s, 30 s, 60 ... capped at 10 minutes.
        retryAt = clock + Math.Min(600, 15 * Math.Pow(2, Math.Min(failures - 1, 6)));
    }

    private Outcome Push()
    {
        var changed = false;
        var accepted = true;
        var any = false;
        // Unlocks first.
        foreach (var achievement in catalog)
        {
            if (!steam!.Achieved(achievement.Id, out var granted)) // this app's Steam has no such id
            {
                unknown.Add(achievement.Id);
                continue;
            }
            any = true;
            unknown.Remove(achievement.Id);
            // Steam unlocks are only ever added here, never revoked.
            if (granted || !unlocked.Contains(achievement.Id)) continue;
            // One refusal fails the pass, but the remaining unlocks are still tried.
            accepted &= steam!.Unlock(achievement.Id);
            changed = true;
        }
        // An empty catalog, or one Steam knows none of, counts as Failed and backs off.
        if (!any) return Outcome.Failed;

        // Then the progress bars, one per counter stat; a progress notice shows only when the
        // new value crosses a milestone the old one had not reached.
        foreach (var group in catalog.Where(a => a.IsCounter).GroupBy(a => a.Stat))
        {
            // A missing counter reads as 0, and negatives clamp to 0. The group uses its first
            // achievement's counter.
            var value = (int)Math.Clamp(counters.GetValueOrDefault(group.First().Counter), 0, int.MaxValue);
            // Stats never move down: with Steam at 40 and the ledger at 35, nothing is written.
            if (!steam!.Stat(group.Key, out var before) || value <= before) continue;
            accepted &= steam.SetStat(group.Key, value);
            changed = true;
            foreach (var goal in group.Where(a => !unlocked.Contains(a.Id) && value < a.Target &&
                Milestone(before, a.Target) < Milestone(value, a.Target)))
                steam.Progress(goal.Id, (uint)value, (uint)Math.Min(goal.Target, uint.MaxValue));
        }
        // No store is owed when nothing changed; a rejected write is retried after the backoff.
        if (!changed) return accepted ? Outcome.Nothing : Outcome.Failed;
        // Store is called first, so it still runs after a refused write; that pass counts as
        // Failed and its later Stored answer is ignored.
        return steam.Store() && accepted ? Outcome.Stored : Outcome.Failed;
    }

    /// <summary>
    /// With notices 0.25 and 0.5 and target 100, 30 is milestone 1 and 55 is milestone 2, so moving
    /// from 30 to 55 shows a notice. A target of 0 or less never shows one.
    /// </summary>
    private int Milestone(long value, long target) => target > 0
        ? notices.Count(n => value >= n * target)
        : 0;

    /// Clears every achievement and stat on the test app. Refused when Steam is not
    /// running or runs another app; waits up to about five seconds for Steam to be ready.
    /// Only Steam is touched.
    public static string ResetTestApp(uint testAppId)
    {
        using var client = SteamClient.TryStart();
        if (client is null) return "Steam is not running, or steam_api64.dll / steam_appid.txt are missing.";
        // Any app other than the test app is refused, so the release app can never be cleared
        // here.
        if (client.AppId != testAppId) return $"Refused: Steam is running app {client.AppId}, not the test app {testAppId}.";
        // 200 rounds of 25 ms is about 5 s; the reset is attempted even if Ready never comes true.
        for (var wait = 0; wait < 200 && !client.Ready; wait++)
        {
            client.Pump();
            Thread.Sleep(25);
        }
        return client.ResetAll() ? $"Cleared every achievement and stat on test app {testAppId}." : "Steam refused the reset.";
    }
}
