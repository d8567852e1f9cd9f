/*
 * Keeps a player's local record in two SQLite stores opened through SaveDatabase. The players
 * database holds runs, the Aura points ledger, shop purchases and loadout, achievements, account
 * links and an upload queue; the reports database holds each finished run's JSON report. Nearly
 * every public method keys its rows by Settings.NameKey of the name it is given, opens its own
 * connection for that call, and wraps multi-row changes in db.Commit so they land together. Save
 * is the main path after play: it builds the report, ranks it through the ledger and runs table
 * when eligible, judges achievements, then writes last_run.json and archives the report. Account
 * methods move a name between linked, signed-out, offline and new states, pull server history and
 * counters in, and queue ranked reports for upload. Owned, Funds and Spendable work out what a
 * player may wear and spend from those same rows and from the PlayersBackedUp and
 * SignedOutShopping flags.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using DralaLin.Core;
using DralaLin.Services.Online;
using DralaLin.Services.Storage;
using Microsoft.Data.Sqlite;

namespace DralaLin.Services;

/// <summary>The public face of the .NET leaderboard database.</summary>
public sealed class RunStore
{
    /// <summary>
    /// Root folder for both databases, last_run.json and the exports folder; every OpenPlayers and
    /// OpenReports call hands it to SaveDatabase.
    /// </summary>
    private readonly string directory;
    public RunStore(string directory) => this.directory = directory;

    public string DirectoryPath => directory;
    /// <summary>The cursor this account has already synchronised, as the server's "at,id".</summary>
    public string HistoryCursor(string name)
    {
        using var db = OpenPlayers();
        // An empty string comes back when the name has no link row or the column is null, so a
        // caller with no cursor fetches from the start.
        return db.Scalar<string>("SELECT history_at FROM account_links WHERE player_key=$player",
            ("player", Settings.NameKey(name))) ?? "";
    }

    /// <summary>Stores a page of the account's history, its counters, and the advanced cursor together.</summary>
    public int TakeAccountHistory(string name, string accountId, IEnumerable<JsonObject> runs,
        JsonObject? counters, string cursor)
    {
        // player is the lookup key every table uses; shown is the cleaned display name, written
        // only into runs.player.
        string player = Settings.NameKey(name), shown = Settings.CleanName(name);
        using var db = OpenPlayers();
        return db.Commit(() =>
        {
            // A page fetched before a different person signed in must not land on this one.
            string? held = ReadLink(db, player)?.AccountId;
            // Nothing is written, not even the cursor, unless the stored link names exactly this
            // accountId; a missing link or an empty stored id also returns 0.
            if (held is null || held.Length == 0 || held != accountId) return 0;
            // now stamps the bookkeeping rows (achievement_runs, account_runs), while the run's
            // own played moment goes into runs and the ledger.
            string now = Timestamp();
            int added = 0;
            foreach (JsonObject report in runs)
            {
                // AccountRun.From returns null for malformed entries, and a run id already present
                // in runs or points_ledger is skipped, so fetching the same page twice adds
                // nothing and added counts only new rows.
                var run = AccountRun.From(report);
                if (run is null || db.Scalar<long>(
                    "SELECT EXISTS(SELECT 1 FROM runs WHERE id=$id) OR EXISTS(SELECT 1 FROM points_ledger WHERE run_id=$id)",
                    ("id", run.Id)) != 0L) continue;
                // board_score may be null here; the boards read COALESCE(board_score,score), so
                // such a run ranks by its plain score.
                db.Execute(
                    "INSERT INTO runs(id,ruleset,boss,player,player_key,score,seconds,hits,grazes,completed,created,combo,art,board_score)\n" +
                    "VALUES($id,$rules,$boss,$name,$player,$score,$seconds,$hits,$grazes,$clear,$time,$combo,$art,$board)",
                    ("id", run.Id), ("rules", run.Ruleset), ("boss", run.Boss), ("name", shown), ("player", player),
                    ("score", run.Score), ("seconds", run.Seconds), ("hits", run.Hits), ("grazes", run.Grazes),
                    ("clear", run.Completed ? 1 : 0), ("time", run.Played), ("combo", run.Combo), ("art", run.Art),
                    ("board", run.BoardScore));
                // The ledger row takes the server's paid points as they are, with rate fixed at 1
                // and base floored at zero: a report with score -5 stores base 0.
                db.Execute(
                    "INSERT INTO points_ledger(run_id,player_key,boss,combo,cleared,base,multiplier,rate,points,created)\n" +
                    "VALUES($id,$player,$boss,$combo,$clear,$base,$multiplier,1,$points,$time)",
                    ("id", run.Id), ("player", player), ("boss", run.Boss), ("combo", run.Combo),
                    ("clear", run.Completed ? 1 : 0), ("base", Math.Max(0, run.Score)),
                    ("multiplier", run.Multiplier), ("points", run.Paid), ("time", run.Played));
                // Listing the run in achievement_runs makes RecordAchievements skip it, so a run
                // imported from the account never adds its counter gains a second time.
                db.Execute("INSERT OR IGNORE INTO achievement_runs(run_id,player_key,counted_at) VALUES($id,$player,$at)",
                    ("id", run.Id), ("player", player), ("at", now));
                // The report's own id is the account's id for the same play (verification recomputes
                // it), so the link's row holds: never scored again, even once its report disappears.
                db.Execute("INSERT OR REPLACE INTO account_runs(run_id,player_key,account_id,added) VALUES($id,$player,$account,$at)",
                    ("id", run.Id), ("player", player), ("account", accountId), ("at", now));
                added++;
            }
            // The account's own tally stands if it is greater; achievements then run exactly
            // as they do for a run played here, so a number moves boards the same way.
            bool moved = counters is not null && TakeCounters(db, player, counters, now);
            // An empty cursor leaves history_at as it was, so the next fetch resumes from the
            // previous position.
            if (cursor.Length > 0) db.Execute(
                "UPDATE account_links SET history_at=$at WHERE player_key=$player", ("player", player), ("at", cursor));
            // Derived achievements are rechecked only when a run or counter changed; the empty run
            // id means no single run is credited.
            if (added > 0 || moved) CheckDerived(db, player, now, "");
            return added;
        });
    }

    /// <summary>Raises the stored number wherever the account's is greater; never lowers it.</summary>
    private static bool TakeCounters(SaveDatabase db, string player, JsonObject counters, string at)
    {
        bool moved = false;
        foreach (var (key, node) in counters)
        {
            bool rooms = key.StartsWith("road.", StringComparison.Ordinal) || key.StartsWith("art.", StringComparison.Ordinal);
            // Room keys ("road." and "art." prefixes) bypass the catalogue check; every other key
            // must be one of the stored counters. Any key longer than 60 characters is dropped
            // either way.
            if ((!rooms && !AchievementCatalog.StoredCounters.Contains(key)) || key.Length > 60) continue;
            long value = Count(node);
            // Count gives 0 for non-numbers, so zero, negative and non-numeric values are all
            // skipped here.
            if (value <= 0L) continue;
            // A room is one visit; a badge is one spell. The server already settled the number.
            if (rooms) value = 1L;
            // The upsert's WHERE turns the update into a no-op unless the incoming value is
            // larger, and then Execute reports 0 rows. With a stored 7, an incoming 5 leaves the
            // row alone; an incoming 9 replaces it and sets moved.
            moved |= 0 < db.Execute(
                "INSERT INTO achievement_progress(player_key,id,value,updated_at) VALUES($player,$id,$value,$at)\n" +
                "ON CONFLICT(player_key,id) DO UPDATE SET value=excluded.value, updated_at=excluded.updated_at WHERE excluded.value>achievement_progress.value",
                ("player", player), ("id", key), ("value", value), ("at", at));
        }
        return moved;
    }

    /// <summary>The server's counters carry no type discipline; only a genuine count is kept.</summary>
    private static long Count(JsonNode? node) => node is JsonValue value
        ? value.TryGetValue<long>(out long whole) ? whole
        : value.TryGetValue<double>(out double real) && double.IsFinite(real) ? (long)Math.Clamp(real, 0d, 1e15) : 0L
        : 0L;
    /// <summary>Forgets the account's history as well as its links, so nothing reaches its boards.</summary>
    private static void DropAccountRuns(SaveDatabase db, string player, string keep = "")
    {
        // Dependent rows go first while account_runs still lists the ids. Rows tagged with keep
        // survive; with the default empty keep, every run tagged with a non-empty account id is
        // removed.
        foreach (var table in new[] { "award_details", "points_ledger", "achievement_runs" })
            db.Execute($"DELETE FROM {table} WHERE run_id IN ({
                "SELECT run_id FROM account_runs WHERE player_key=$player AND account_id<>$keep"})",
                ("player", player), ("keep", keep));
        // The board rows of those same runs go next, found through the same account_runs subquery.
        db.Execute($"DELETE FROM runs WHERE id IN ({
            "SELECT run_id FROM account_runs WHERE player_key=$player AND account_id<>$keep"})",
            ("player", player), ("keep", keep));
        // account_runs itself is cleared last, because the deletes above locate their ids through
        // it.
        db.Execute("DELETE FROM account_runs WHERE player_key=$player AND account_id<>$keep",
            ("player", player), ("keep", keep));
    }

    /// <summary>The account this name has signed in as, if one has.</summary>
    public AccountLink? AccountLink(string name)
    {
        using var db = OpenPlayers();
        // Null when the name has never been linked or its link was removed.
        return ReadLink(db, Settings.NameKey(name));
    }

    /// <summary>
    /// summary falls back to an empty object when it does not parse as an object; an empty
    /// synced_progress string passes null to CloudProgress.FromJson; migrated is true for any
    /// non-zero value. FirstOrDefault yields null when there is no row.
    /// </summary>
    private static AccountLink? ReadLink(SaveDatabase db, string player) =>
        db.Read(
            "SELECT account_id,summary,save_revision,synced_progress,migrated,synced_at FROM account_links WHERE player_key=$player",
            row => new AccountLink(row.GetString(0),
                (JsonNode.Parse(row.GetString(1)) as JsonObject) ?? new JsonObject(),
                row.GetInt64(2),
                Online.CloudProgress.FromJson(row.GetString(3).Length > 0 ? JsonNode.Parse(row.GetString(3)) as JsonObject : null),
                row.GetInt64(4) != 0L, row.GetString(5)),
            ("player", player)).FirstOrDefault();

    /// <summary>Signs a local name in to an account, replacing any earlier link.</summary>
    public void SaveAccount(string name, JsonObject summary)
    {
        // The account id is read from the summary's "id" member as a string.
        string player = Settings.NameKey(name), account = summary["id"]!.GetValue<string>();
        using var db = OpenPlayers();
        db.Commit(() =>
        {
            // Read before any row changes, because DroppedFrom looks at the current link or
            // signed-out record. drop is non-empty only when the previous state names this same
            // account and both flags allow local shopping.
            var previous = ReadAccount(db, player);
            string drop = previous.AccountId == account ? DroppedFrom(db, player, previous) : "";
            // A link to a different account is removed; a link to the same account stays, so the
            // upsert below refreshes its summary while history_at, save_revision and migrated are
            // kept.
            db.Execute("DELETE FROM account_links WHERE player_key=$player AND account_id<>$account",
                ("player", player), ("account", account));
            // A two-person computer keeps each one's line to its own account.
            db.Execute("DELETE FROM upload_queue WHERE player_key=$player AND account_id<>$account",
                ("player", player), ("account", account));
            // A line may hold another account's history, its counters, and its boards. Start this
            // one on its own, so the next synchronisation begins at the beginning and the first
            // sign-in catches up before the column can be trusted.
            DropAccountRuns(db, player, account);
            // The offline or signed-out record goes, since ReadAccount would otherwise still find
            // it once the link is gone.
            db.Execute("DELETE FROM player_accounts WHERE player_key=$player", ("player", player));
            // synced_at becomes now, which is the point later purchase counts and spending are
            // measured from.
            db.Execute(
                "INSERT INTO account_links(player_key,account_id,summary,synced_at) VALUES($player,$account,$summary,$time)\n" +
                "ON CONFLICT(player_key) DO UPDATE SET summary=excluded.summary, synced_at=excluded.synced_at",
                ("player", player), ("account", account), ("summary", summary.ToJsonString()), ("time", Timestamp()));
            // Runs after the link is written, so the Owned check inside DropPurchasesHere sees the
            // account's new state.
            if (drop.Length > 0) DropPurchasesHere(db, player, drop);
            // Commit needs a result; this 0 is ignored.
            return 0;
        });
    }

    private void DropPurchasesHere(SaveDatabase db, string player, string from)
    {
        // Removes purchases made here after the given moment; when none are removed the loadout
        // cannot have lost anything, so it returns early.
        if (db.Execute("DELETE FROM shop_purchases WHERE player_key=$player AND created>$from",
            ("player", player), ("from", from)) == 0) return;
        // A layout decked out with what was bought here is not the previous account's to keep.
        var owned = Owned(db, player);
        var loadout = db.Read("SELECT slot, item FROM shop_loadout WHERE player_key=$player",
            row => (slot: row.GetString(0), item: row.GetString(1)), ("player", player));
        // Stored loadout ids pass through ShopCatalog.Resolve before the ownership test, matching
        // how Outfit reads them.
        var lost = loadout.Where(w => !owned.Contains(ShopCatalog.Resolve(w.item))).ToList();
        // What remains was chosen around that finery; a plainer layout is what was there before.
        foreach (var dropped in lost)
            db.Execute("DELETE FROM shop_loadout WHERE player_key=$player AND slot=$slot",
                ("player", player), ("slot", dropped.slot));
        // Emptying the stamp means any non-empty cloud stamp compares greater in
        // ApplyCloudProgress, so the account's layout wins the next merge.
        if (lost.Count > 0)
            db.Execute("UPDATE player_progress SET loadout_changed='' WHERE player_key=$player",
                ("player", player));
    }

    /// <summary>Keeps what this account answered with, so the server can be trusted again by hand.</summary>
    public void SaveSyncedProgress(string name, long revision, CloudProgress progress)
    {
        using var db = OpenPlayers();
        // Only an existing link row is updated; with no link the call changes nothing.
        db.Execute("UPDATE account_links SET save_revision=$rev, synced_progress=$progress WHERE player_key=$player",
            ("player", Settings.NameKey(name)), ("rev", revision), ("progress", progress.ToJson().ToJsonString()));
    }

    /// <summary>Records that this account's local start has been carried over.</summary>
    public void MarkMigrated(string name)
    {
        using var db = OpenPlayers();
        // Owned reads this flag: a migrated BackedUp player is credited only with local purchases
        // after the last sync, rather than with every local purchase.
        db.Execute("UPDATE account_links SET migrated=1 WHERE player_key=$player", ("player", Settings.NameKey(name)));
    }

    /// <summary>Removes an account's history and ledger and forgets both halves of its link.</summary>
    public void ForgetAccount(string name, bool dropQueue)
    {
        string player = Settings.NameKey(name);
        using var db = OpenPlayers();
        db.Commit(() =>
        {
            // The link goes first, then optionally the queue; DropAccountRuns is called without
            // keep, so every account-tagged run, ledger row and achievement mark goes.
            db.Execute("DELETE FROM account_links WHERE player_key=$player", ("player", player));
            if (dropQueue) db.Execute("DELETE FROM upload_queue WHERE player_key=$player", ("player", player));
            DropAccountRuns(db, player);
            return 0;
        });
    }

    /// <summary>Puts a ranked run aside until its account is next reachable.</summary>
    public void QueueUpload(string name, JsonObject report)
    {
        string player = Settings.NameKey(name);
        using var db = OpenPlayers();
        var link = ReadLink(db, player);
        // Nothing is queued without a link or without a 32-character run_id.
        if (link is null || report["run_id"]?.GetValue<string>() is not { Length: 32 } id) return;
        // The account id is taken from the link at queue time, which lets SaveAccount later drop
        // rows meant for another account. INSERT OR IGNORE keeps the first copy and its attempt
        // count when a run is queued again.
        db.Execute("INSERT OR IGNORE INTO upload_queue(run_id,player_key,account_id,report,created) VALUES($id,$player,$account,$report,$time)",
            ("id", id), ("player", player), ("account", link.AccountId), ("report", report.ToJsonString()), ("time", Timestamp()));
    }

    /// <summary>The ranked runs recorded on this one: the start before the first link to an account.</summary>
    public int QueueGuestHistory(string name)
    {
        string key = Settings.NameKey(name);
        int queued = 0;
        // Oldest first, in the order they were earned, so neither the age of a run nor the
        // arrival of its upload decides what the standings show.
        foreach (var report in Archive().Where(r => Settings.NameKey(r["player"]?.GetValue<string>() ?? "") == key).Reverse())
        {
            // Each report is measured by the queue's size before and after, so a report that
            // QueueUpload skips, or that was already queued, adds zero.
            int before = PendingUploads(name);
            QueueUpload(name, report);
            queued += PendingUploads(name) - before; // already stored, or without an id, are not news
        }
        return queued;
    }

    /// <returns>A small batch, oldest first, without requiring the server to be contacted inside SQLite.</returns>
    public List<QueuedRun> UploadQueue(string name, int limit)
    {
        using var db = OpenPlayers();
        // When PlayersBackedUp is set, the boolean attempts>=5 sorts rows with five or more
        // failures after the rest (false is 0 in SQLite), so a report that keeps failing does not
        // hold up newer ones.
        string order = PlayersBackedUp ? "attempts>=5,created,run_id" : "created,run_id";
        // Only the two fixed order strings are concatenated into the SQL; the limit and player are
        // bound as parameters.
        return db.Read("SELECT run_id,account_id,report,attempts FROM upload_queue WHERE player_key=$player ORDER BY " + order + " LIMIT $limit",
            row => new QueuedRun(row.GetString(0), row.GetString(1), JsonNode.Parse(row.GetString(2))!.AsObject(), (int)row.GetInt64(3)),
            ("player", Settings.NameKey(name)), ("limit", limit));
    }

    /// <summary>How many ranked runs are waiting, without the report body or retry state.</summary>
    public int PendingUploads(string name)
    {
        using var db = OpenPlayers();
        return (int)db.Scalar<long>("SELECT COUNT(*) FROM upload_queue WHERE player_key=$player",
            ("player", Settings.NameKey(name)));
    }

    public void FinishUpload(string runId)
    {
        using var db = OpenPlayers();
        // Deletes by run id alone, whatever player the row belongs to.
        db.Execute("DELETE FROM upload_queue WHERE run_id=$id", ("id", runId));
    }

    public void FailUpload(string runId, string error)
    {
        using var db = OpenPlayers();
        // The attempts count raised here is what UploadQueue's ordering reads; last_error holds
        // only the latest message.
        db.Execute("UPDATE upload_queue SET attempts=attempts+1, last_error=$error WHERE run_id=$id",
            ("id", runId), ("error", error));
    }

    /// <summary>This player's digest: an adventurer's flag, achievements, and loadout.</summary>
    public CloudProgress CloudProgress(string name)
    {
        string player = Settings.NameKey(name);
        // Progress opens its own connection, so the flags are read before this one opens.
        var progress = Progress(name);
        using var db = OpenPlayers();
        // The tuple's item field receives the slot column and its slot field the item column, so
        // the dictionary ends up keyed by slot with the item as its value, the shape
        // ApplyCloudProgress reads back as (slot, item).
        var loadout = db.Read("SELECT item, slot FROM shop_loadout WHERE player_key = $player ORDER BY slot",
            row => (item: row.GetString(1), slot: row.GetString(0)), ("player", player))
            .ToDictionary(p => p.item, p => p.slot);
        // Empty when the player has no progress row or the layout has never been stamped.
        string changed = db.Scalar<string>("SELECT loadout_changed FROM player_progress WHERE player_key=$player",
            ("player", player)) ?? "";
        return new CloudProgress(progress.TutorialSeen, progress.Cursed, loadout, changed, null, null);
    }

    /// <summary>Keeps the earliest adventurer flags and the loadout of the most recent edit.</summary>
    public void ApplyCloudProgress(string name, CloudProgress cloud)
    {
        string player = Settings.NameKey(name);
        // The local digest is read through its own connections before this one opens.
        var current = CloudProgress(name);
        using var db = OpenPlayers();
        db.Commit(() =>
        {
            // MAX merges the flags, so a true on either side stays true and a flag is never
            // cleared here.
            db.Execute("INSERT INTO player_progress(player_key,tutorial_seen,cursed) VALUES($player,$tutorial,$curse)\n" +
                "ON CONFLICT(player_key) DO UPDATE SET tutorial_seen=MAX(player_progress.tutorial_seen,excluded.tutorial_seen),\n" +
                "    cursed=MAX(player_progress.cursed,excluded.cursed)",
                ("player", player), ("tutorial", cloud.TutorialSeen ? 1 : 0), ("curse", cloud.Cursed ? 1 : 0));
            // The layout is replaced only when the cloud stamp sorts strictly after the local one;
            // stamps share Stamp's fixed-width format, so ordinal order is time order. Equal
            // stamps keep the local layout.
            if (string.CompareOrdinal(cloud.LoadoutChanged, current.LoadoutChanged) <= 0) return 0;
            // A saved item outranks the spent ledger, as at purchase time: somebody who bought it
            // on the server keeps it here rather than being returned to the default layout.
            var owned = Owned(db, player);
            // The whole layout is cleared first, so any slot the cloud leaves out falls back to
            // the default.
            db.Execute("DELETE FROM shop_loadout WHERE player_key=$player", ("player", player));
            // An entry survives only if its slot is known, the catalogue places that item in that
            // slot, and the player owns it; the rest are dropped without notice.
            foreach (var (slot, item) in cloud.Loadout)
                if (ShopSlot.IsKnown(slot) && ShopCatalog.Find(item)?.Slot == slot && owned.Contains(item))
                    db.Execute("INSERT INTO shop_loadout(player_key,slot,item) VALUES($player,$slot,$item)",
                        ("player", player), ("slot", slot), ("item", item));
            // The cloud's own stamp is copied rather than now, so merging the same cloud digest
            // again compares equal and changes nothing.
            db.Execute("UPDATE player_progress SET loadout_changed=$time WHERE player_key=$player",
                ("player", player), ("time", cloud.LoadoutChanged));
            return 0;
        });
    }

    /// <summary>What an account knew at its last sync, which is all an offline row can say.</summary>
    private static HashSet<string> LinkedItems(AccountLink? link) => link?.Items ?? [];

    /// <summary>The content this session's achievements are read against, loaded on first use (<see cref="RunFacts"/>).</summary>
    public Catalog Content { get => content ??= Catalog.Load(); set => content = value; }
    /// <summary>
    /// Filled by the Content getter on first read; assigning Content replaces it.
    /// </summary>
    Catalog? content;
    /// <summary>
    /// Recomputed from Content on every access.
    /// </summary>
    IReadOnlyList<Achievement> AchievementList => AchievementCatalog.For(Content);

    /// <summary>Which achievement rules a finished run may be judged by; empty when none.</summary>
    public static string AchievementKind(Simulation s, bool challenge, double tempo, bool tutorial, string reason, RunFeats? feats)
    {
        // No feats, debug or tuned feats, a created encounter, or an encounter missing from the
        // registry rules out every achievement.
        if (feats is null || feats.Debug || feats.Tuned || s.Creation is not null || EncounterRegistry.Find(s.Encounter.Key) is null) return "";
        // A tutorial qualifies whatever the other arguments say.
        if (tutorial) return "tutorial";
        // Practice counts only at tempo exactly 1 with no training used.
        if (!challenge) return tempo != 1d || s.TrainingUsed ? "" : "practice";
        // A challenge counts only with no ineligibility reason and untuned rules.
        return reason.Length != 0 || s.Rules.Tuned ? "" : "challenge";
    }

    /// <summary>Every achievement with its unlock and, for counters, its progress toward the target.</summary>
    public List<AchievementState> Achievements(string name)
    {
        string player = Settings.NameKey(name);
        using var db = OpenPlayers();
        var unlocked = UnlockRows(db, player);
        var values = AchievementValues(db, player);
        // Unlocked counters show at least their target and locked ones at most; with target 10, a
        // locked value of 4 shows 4, an unlocked value of 14 shows 14. Non-counters show 1 or 0.
        return AchievementList.Select(a => unlocked.TryGetValue(a.Id, out var row)
            ? new AchievementState(a, true, row.At, row.Run, a.IsCounter ? Math.Max(a.Target, values.GetValueOrDefault(a.Counter!)) : 1L)
            : new AchievementState(a, false, "", "", a.IsCounter ? Math.Min(a.Target, values.GetValueOrDefault(a.Counter!)) : 0L)).ToList();
    }

    public HashSet<string> UnlockedAchievements(string name)
    {
        using var db = OpenPlayers();
        // Ids of every stored unlock, including ids no longer in the current list.
        return UnlockRows(db, Settings.NameKey(name)).Keys.ToHashSet();
    }

    public Dictionary<string, long> AchievementCounters(string name)
    {
        using var db = OpenPlayers();
        // Includes the counters AchievementValues recomputes, not only stored rows.
        return AchievementValues(db, Settings.NameKey(name));
    }

    /// <summary>Unlocks whatever the account's current totals already satisfy.</summary>
    public AchievementGains CheckAccountAchievements(string name)
    {
        string player = Settings.NameKey(name);
        using var db = OpenPlayers();
        // No counter moves are reported, because nothing here compares before and after values.
        return new AchievementGains(db.Commit(() => CheckDerived(db, player, Timestamp(), "")), Array.Empty<CounterMove>());
    }

    /// <summary>Takes unlocks earned elsewhere, keeping their own moment; unknown ids are ignored.</summary>
    public List<string> MergeAchievements(string name, IEnumerable<(string Id, string At)> earned)
    {
        string player = Settings.NameKey(name);
        // Ids absent from the current list are ignored.
        var known = AchievementList.Select(a => a.Id).ToHashSet();
        using var db = OpenPlayers();
        return db.Commit(() =>
        {
            var added = new List<string>();
            // Unlock uses INSERT OR IGNORE, so an id already held keeps its first moment and is
            // not returned; an empty moment falls back to now.
            foreach (var (id, at) in earned)
                if (known.Contains(id) && Unlock(db, player, id, at.Length > 0 ? at : Timestamp(), ""))
                    added.Add(id);
            return added;
        });
    }

    /// <summary>How many achievements the backfill granted this player, shown once.</summary>
    public int TakeAchievementNotice(string name)
    {
        // One notice per player, stored in save_meta under the prefix and the player key.
        string key = NoticeKey + Settings.NameKey(name);
        using var db = OpenPlayers();
        // A missing or non-numeric value reads as 0.
        int count = int.TryParse(db.Scalar<string>("SELECT value FROM save_meta WHERE key=$key", ("key", key)), out int stored) ? stored : 0;
        // The row is removed only when positive, so the count is handed out once.
        if (count > 0) db.Execute("DELETE FROM save_meta WHERE key=$key", ("key", key));
        return count;
    }

    /// <summary>Judges one run once: its unlocks, its counter gains, and the counters it moved.</summary>
    private AchievementGains RecordAchievements(SaveDatabase db, string player, RunFacts facts, string at)
    {
        // A run id already listed in achievement_runs returns nothing, so each run is judged at
        // most once whether it arrives live, through backfill or from account history; facts with
        // an empty run id are judged each time.
        if (facts.RunId.Length > 0 && db.Scalar<long>("SELECT COUNT(*) FROM achievement_runs WHERE run_id=$id",
            ("id", facts.RunId)) > 0L) return AchievementGains.None;
        var list = AchievementList;
        // Counter values are captured before the run so its moves can be reported afterwards.
        var before = AchievementValues(db, player);
        var had = UnlockRows(db, player).Keys.ToHashSet();
        var earned = new List<string>();
        // Only achievements not yet held are tested, and Unlock's result guards against a row that
        // is already there.
        foreach (var achievement in list)
            if (!had.Contains(achievement.Id) && AchievementRules.Earns(achievement, facts) && Unlock(db, player, achievement.Id, at, facts.RunId))
                earned.Add(achievement.Id);
        foreach (var (key, amount, member) in AchievementRules.Gains(facts))
            AddProgress(db, player, key, amount, member, at);
        // The run is marked only after its gains are added, inside the caller's transaction.
        if (facts.RunId.Length > 0)
            db.Execute("INSERT OR IGNORE INTO achievement_runs(run_id,player_key,counted_at) VALUES($id,$player,$at)",
                ("id", facts.RunId), ("player", player), ("at", at));
        // Derived rules run after the counters move, so a counter crossing its target in this run
        // unlocks now.
        earned.AddRange(CheckDerived(db, player, at, facts.RunId));
        var after = AchievementValues(db, player);
        var now = had.Concat(earned).ToHashSet();
        // Moves list only counters still locked whose value changed, capped at the target: target
        // 10 from 3 to 5 gives a move of (3, 5, 10), while 8 to 12 unlocks through CheckDerived
        // and is not listed.
        var moves = list.Where(a => a.IsCounter && !now.Contains(a.Id) && after.GetValueOrDefault(a.Counter!) != before.GetValueOrDefault(a.Counter!))
            .Select(a => new CounterMove(a.Id, Math.Min(a.Target, before.GetValueOrDefault(a.Counter!)),
                Math.Min(a.Target, after.GetValueOrDefault(a.Counter!)), a.Target))
            .ToList();
        return new AchievementGains(earned, moves);
    }

    /// <summary>Treasures are formula-proof personal material: score reports are capped, but listed totals must not do the same.</summary>
    private HashSet<string> AuraBought(SaveDatabase db, string player)
    {
        // MarkDiscounted records items under the "discounted." prefix; stripping it gives the item
        // ids bought below the shipped price.
        var discounted = StoredProgress(db, player).Where(p => p.Key.StartsWith(DiscountedKey, StringComparison.Ordinal))
            .Select(p => p.Key[DiscountedKey.Length..]).ToHashSet();
        // With a drop point only purchases at or before it count, matching what DropPurchasesHere
        // would keep.
        string from = DroppedFrom(db, player, ReadAccount(db, player));
        var shown = from.Length == 0 ? Purchased(db, player)
            : db.Read("SELECT item FROM shop_purchases WHERE player_key=$player AND created<=$from",
                row => row.GetString(0), ("player", player), ("from", from)).ToHashSet();
        // Discounted buys, trophies and ids missing from the catalogue are left out.
        var bought = shown.Where(i => !discounted.Contains(i) && ShopCatalog.Find(i) is { Trophy: false }).ToHashSet();
        // Account entitlements from Aura or migration count as bought too, provided the catalogue
        // lists them as non-trophies.
        bought.UnionWith(LinkedSources(db, player).Where(e => e.Source is "aura" or "migration")
            .Where(e => ShopCatalog.Find(e.Item) is { Trophy: false }).Select(e => e.Item));
        return bought;
    }

    /// <summary>Ownership earned elsewhere follows the same spending rule as the server.</summary>
    private static List<(string Item, string Source)> LinkedSources(SaveDatabase db, string player)
    {
        // Empty when there is no link or the summary's entitlements member is not an array.
        var summary = (ReadLink(db, player)?.Summary["entitlements"] as JsonArray) ?? [];
        // Entries that are not objects, or have an empty item, are dropped.
        return summary.OfType<JsonObject>()
            .Select(e => (Item: RunFacts.Str(e["item"]), Source: RunFacts.Str(e["source"]))).Where(e => e.Item.Length > 0).ToList();
    }
    void MarkDiscounted(string name, string item)
    {
        using var db = OpenPlayers();
        // member=true makes the upsert keep MAX(value,1), so buying the same item discounted twice
        // still stores 1.
        AddProgress(db, Settings.NameKey(name), DiscountedKey + item, 1L, true, Timestamp());
    }

    /// <summary>
    /// BackfillAchievements does nothing unless forced when save_meta already holds this version or
    /// higher.
    /// </summary>
    public const int BackfillVersion = 1;
    const string BackfillKey = "achievements_backfill";
    const string NoticeKey = "achievements_notice:";
    const string DiscountedKey = "discounted.";
    const string AccountBuys = "This player's Aura is on its account: sign in to buy.";
    /// <summary>
    /// The column order matches the indices ReadBoardRow reads; the score column prefers
    /// board_score.
    /// </summary>
    const string BoardColumns = "id,player,player_key,ruleset,boss,COALESCE(board_score,score),seconds,hits,grazes,completed,created,combo,art";
    /// <summary>
    /// Ties on score fall to cleared runs first, then fewer hits, more seconds, the earlier run,
    /// and finally the id.
    /// </summary>
    const string ScoreOrder = "COALESCE(board_score,score) DESC,completed DESC,hits ASC,seconds DESC,created ASC,id ASC";
    public const string TutorialReason = "Tutorial run — not ranked.";

    /// <summary>The account's own history, as it held it before this device copied in or ever signed into another.</summary>
    sealed record AccountRun(string Id, string Boss, string Ruleset, int Score, int? BoardScore, double Seconds,
        int Hits, int Grazes, bool Completed, string Combo, string Art, long Paid, double Multiplier, string Played)
    {
        /// <returns>Null for anything a stored run would not have been: this is a copy, never new ranked data.</returns>
        public static AccountRun? From(JsonObject json)
        {
            // Text yields "" for missing or non-string members.
            string run = Text(json["run_id"]), boss = Text(json["boss"]), ruleset = Text(json["ruleset"]);
            // The run id must be 32 hex characters; boss and ruleset must be non-empty and at most
            // 40 and 80 characters.
            if (run.Length != 32 || !run.All(char.IsAsciiHexDigit) || boss.Length is 0 or > 40 || ruleset.Length is 0 or > 80)
                return null;
            // seconds must be a positive number and score must be present.
            if (Number(json["seconds"]) is not { } seconds || seconds <= 0d
                || Number(json["score"]) is not { } score) return null;
            // recorded_at is preferred, then verified_at; when neither parses the entry is
            // rejected.
            string played = Moment(json["recorded_at"]) ?? Moment(json["verified_at"]) ?? "";
            // The id is lowercased so it matches stored ids; hits, grazes and board_score are
            // floored at zero; completed is true only for a JSON true; combo and art are clipped;
            // Paid comes from aura_base, truncated and floored at zero; a missing or negative
            // multiplier becomes 1.
            return played.Length is 0 ? null : new AccountRun(
                run.ToLowerInvariant(), boss, ruleset, Whole(score),
                Number(json["board_score"]) is { } board ? Whole(Math.Max(0d, board)) : null, seconds,
                Whole(Math.Max(0d, Number(json["hits"]) ?? 0d)),
                Whole(Math.Max(0d, Number(json["grazes"]) ?? 0d)),
                json["completed"] is JsonValue flag && flag.TryGetValue(out bool cleared) && cleared,
                Clip(Text(json["combo"]), 200), Clip(Text(json["art"]), 40),
                (long)Math.Max(0d, Number(json["aura_base"]) ?? 0d),
                Number(json["multiplier"]) is { } multiplier && multiplier >= 0d ? multiplier : 1d,
                played);
        }

        /// <summary>
        /// Any non-string value, including numbers, reads as an empty string.
        /// </summary>
        static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue(out string? text) ? text : "";
        static string Clip(string s, int most) => s.Length <= most ? s : s[..most];
        /// <summary>
        /// Math.Round uses banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4, then the result
        /// is clamped to the int range.
        /// </summary>
        static int Whole(double t) => (int)Math.Clamp(Math.Round(t), int.MinValue, int.MaxValue);

        /// <summary>Numbers not yet converted might still arrive as text; a NaN does not (JSON has none).</summary>
        static double? Number(JsonNode? node)
        {
            if (node is not JsonValue value) return null;
            // A plain JSON number is accepted first; infinities are refused.
            if (value.TryGetValue(out double real) && double.IsFinite(real)) return real;
            // Otherwise a string is parsed with the invariant culture, so "1e3" gives 1000 and
            // "1,5" is rejected.
            return value.TryGetValue(out string? text) && double.TryParse(text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out real) && double.IsFinite(real) ? real : null;
        }

        /// <summary>An offset is kept, since a saved report may carry one even though a fresh one never does.</summary>
        static string? Moment(JsonNode? node) =>
            DateTimeOffset.TryParse(Text(node), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var moment)
                ? moment.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.ffffff+00:00", CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// Switches how accounts affect ownership, funds, the drop point, queue ordering and Progress;
    /// set by the caller.
    /// </summary>
    public bool PlayersBackedUp { get; set; }

    /// <summary>
    /// Allows buying locally while linked; together with PlayersBackedUp it enables the drop point
    /// and the restamping in SignOutPlayer.
    /// </summary>
    public bool SignedOutShopping { get; set; }

    /// <summary>
    /// The drop point is the link's synced_at for a linked player and the sign-out moment for a
    /// signed-out one; any other state, or either flag off, gives "".
    /// </summary>
    string DroppedFrom(SaveDatabase db, string player, PlayerAccount who) => PlayersBackedUp && SignedOutShopping
        ? who.Kind switch
        {
            PlayerKind.BackedUp => ReadLink(db, player)?.SyncedAt ?? "",
            PlayerKind.SignedOut => who.Since,
            _ => "",
        } : "";

    /// <summary>
    /// Costs strictly after since; 0 when there are none.
    /// </summary>
    static long SpentSince(SaveDatabase db, string player, string since) => db.Scalar<long>(
        "SELECT IFNULL(SUM(cost),0) FROM shop_purchases WHERE player_key=$player AND created>$since", ("player", player), ("since", since));

    public PlayerAccount Account(string name) { using var db = OpenPlayers(); return ReadAccount(db, Settings.NameKey(name)); }

    static PlayerAccount ReadAccount(SaveDatabase db, string player)
    {
        // A live link outranks a stored offline or signed-out record, which outranks a pending
        // upload. Only after all three is the player SignedOut (with progress here) or New.
        var link = ReadLink(db, player);
        // A linked player carries no snapshot; the summary stays on the link.
        if (link is not null) return new PlayerAccount(PlayerKind.BackedUp, link.AccountId, null);
        // With no row the tuple is default, its strings null, so neither kind test below matches.
        var row = db.Read("SELECT kind,account_id,snapshot,since FROM player_accounts WHERE player_key=$player",
            r => (k: r.GetString(0), a: r.GetString(1), s: r.GetString(2), since: r.GetString(3)),
            ("player", player)).FirstOrDefault();
        if (row.k == "offline") return new PlayerAccount(PlayerKind.Offline, "", null);
        if (row.k == "signed_out") return new PlayerAccount(
            PlayerKind.SignedOut, row.a, row.s.Length > 0 ? JsonNode.Parse(row.s) as JsonObject : null, row.since);
        // The account of the oldest queued upload stands in for an account when no record exists.
        string pending = db.Scalar<string>("SELECT account_id FROM upload_queue WHERE player_key=$player ORDER BY created LIMIT 1",
            ("player", player)) ?? "";
        // Leaving progress behind when you walk off from a machine is something to be told, but
        // never a reason to lock that machine's keyboard. An old player arrives in the same
        // state, because nobody has answered for them here.
        if (pending.Length > 0) return new PlayerAccount(PlayerKind.SignedOut, pending, null);
        // Any ledger row, run or purchase makes a SignedOut player with no account; otherwise the
        // player is New.
        bool has = db.Scalar<long>(
            "SELECT EXISTS(SELECT 1 FROM points_ledger WHERE player_key=$player) OR EXISTS(SELECT 1 FROM runs WHERE player_key=$player)\n    OR EXISTS(SELECT 1 FROM shop_purchases WHERE player_key=$player)",
            ("player", player)) != 0L;
        return new PlayerAccount(has ? PlayerKind.SignedOut : PlayerKind.New, "", null);
    }

    /// <summary>Whether this person has done anything here before: players otherwise exist only once they earn.</summary>
    public bool Known(string name)
    {
        using var db = OpenPlayers();
        // Checks eight player tables; RenamePlayer relies on it to refuse a name already in use.
        return db.Scalar<long>("SELECT EXISTS(SELECT 1 FROM account_links WHERE player_key=$player) OR EXISTS(SELECT 1 FROM player_accounts WHERE player_key=$player)\n    OR EXISTS(SELECT 1 FROM runs WHERE player_key=$player) OR EXISTS(SELECT 1 FROM points_ledger WHERE player_key=$player)\n    OR EXISTS(SELECT 1 FROM shop_purchases WHERE player_key=$player) OR EXISTS(SELECT 1 FROM player_progress WHERE player_key=$player)\n    OR EXISTS(SELECT 1 FROM upload_queue WHERE player_key=$player) OR EXISTS(SELECT 1 FROM achievements WHERE player_key=$player)", ("player", Settings.NameKey(name))) != 0L;
    }

    /// <summary>Another local name that already holds this account, if any.</summary>
    public string AccountHolder(string accountId, string except)
    {
        // An empty account id matches nobody.
        if (accountId.Length == 0) return "";
        using var db = OpenPlayers();
        // Returns the other player's key, not its display name, from the first source with a
        // match.
        return db.Scalar<string>(
            "SELECT player_key FROM account_links WHERE account_id=$account AND player_key<>$me\n" +
            "UNION ALL SELECT player_key FROM player_accounts WHERE kind='signed_out' AND account_id=$account AND player_key<>$me\n" +
            "UNION ALL SELECT player_key FROM upload_queue WHERE account_id=$account AND player_key<>$me\nLIMIT 1",
            ("account", accountId), ("me", Settings.NameKey(except))) ?? "";
    }

    /// <summary>A guest at this machine: a player who is deliberately not anyone else's card to hold.</summary>
    public void ChooseOffline(string name)
    {
        using var db = OpenPlayers();
        // The since column gets the current moment through WriteAccount's default.
        WriteAccount(db, Settings.NameKey(name), "offline", "", "");
    }

    public void SignOutPlayer(string name)
    {
        string player = Settings.NameKey(name);
        using var db = OpenPlayers();
        db.Commit(() =>
        {
            var link = ReadLink(db, player);
            // Without a link there is nothing to sign out of, and no offline record is written.
            if (link is null) return 0;
            db.Execute("DELETE FROM account_links WHERE player_key=$player", ("player", player));
            var now = DateTime.UtcNow;
            // Purchases after the last sync are restamped 10 ticks (one microsecond, the stamp's
            // finest unit) past now, which is the since value written below; Funds and
            // SinceSignOut count rows with created>since, so those purchases stay counted.
            if (SignedOutShopping) // Extend the last synced balance past already-scheduled timestamps.
                db.Execute("UPDATE shop_purchases SET created=$after WHERE player_key=$player AND created>$synced",
                    ("player", player), ("synced", link.SyncedAt), ("after", Stamp(now.AddTicks(10))));
            // The account summary is kept as the snapshot that Funds and Owned read while signed
            // out.
            WriteAccount(db, player, "signed_out", link.AccountId, link.Summary.ToJsonString(), Stamp(now));
            return 0;
        });
    }

    /// <summary>The server has already removed the account; unsent pseudonymous reports cannot be uploaded.</summary>
    public void AccountDeleted(string name)
    {
        // ForgetAccount with the queue dropped, then an offline record, in two separate
        // connections.
        ForgetAccount(name, true);
        using var db = OpenPlayers(); WriteAccount(db, Settings.NameKey(name), "offline", "", "");
    }

    /// <summary>
    /// The upsert overwrites every field; since defaults to now when not given.
    /// </summary>
    static void WriteAccount(SaveDatabase db, string player, string kind, string account, string snapshot, string? since = null) => db.Execute(
        "INSERT INTO player_accounts(player_key,kind,account_id,snapshot,since) VALUES($player,$kind,$account,$snapshot,$since)\n" +
        "ON CONFLICT(player_key) DO UPDATE SET kind=excluded.kind, account_id=excluded.account_id, snapshot=excluded.snapshot, since=excluded.since",
        ("player", player), ("kind", kind), ("account", account), ("snapshot", snapshot), ("since", since ?? Timestamp()));

    /// <summary>Earnings and cosmetics are counted separately, so an old large number is not treated as proof of a purchase.</summary>
    public (long Aura, int Items) SinceSignOut(string name)
    {
        string player = Settings.NameKey(name);
        using var db = OpenPlayers();
        PlayerAccount who = ReadAccount(db, player);
        // A linked player with a drop point reports only the item count since then, with no Aura.
        if (who.Kind == PlayerKind.BackedUp && DroppedFrom(db, player, who) is { Length: > 0 } since)
            return (0, (int)db.Scalar<long>("SELECT COUNT(*) FROM shop_purchases WHERE player_key=$player AND created>$since",
                ("player", player), ("since", since)));
        // Other states, or a signed-out record without a moment, report nothing.
        if (who.Kind != PlayerKind.SignedOut || who.Since.Length == 0) return (0, 0);
        long earned = db.Scalar<long>("SELECT IFNULL(SUM(points),0) FROM points_ledger WHERE player_key=$player AND created>$since",
            ("player", player), ("since", who.Since));
        long items = db.Scalar<long>("SELECT COUNT(*) FROM shop_purchases WHERE player_key=$player AND created>$since",
            ("player", player), ("since", who.Since));
        return (earned, (int)items);
    }

    (long Earned, long Spent) Funds(SaveDatabase db, string player, PlayerAccount who)
    {
        // Without the account features, or without a snapshot to start from, local ledger and
        // purchase totals stand.
        var local = AuraLedger.Totals(db, player);
        if (!PlayersBackedUp || who is not { Kind: PlayerKind.SignedOut, Snapshot: { } snap }) return local;
        // The snapshot's lifetime is kept at least as large as its balance and falls back to the
        // local total when absent.
        long balance = Whole(snap["aura"]), lifetime = Math.Max(balance, snap["lifetime_aura"] is null ? local.Earned : Whole(snap["lifetime_aura"]));
        long earned = db.Scalar<long>("SELECT IFNULL(SUM(points),0) FROM points_ledger WHERE player_key=$player AND created>$since", ("player", player), ("since", who.Since));
        long spent = db.Scalar<long>("SELECT IFNULL(SUM(cost),0) FROM shop_purchases WHERE player_key=$player AND created>$since", ("player", player), ("since", who.Since));
        // Earned adds queued uploads and local points since sign-out; spent is what the account
        // had spent plus local purchases since. Snapshot balance 300 and lifetime 1000, 50 earned,
        // 80 spent and 20 queued give (1070, 780), so 290 is spendable.
        return (lifetime + QueuedAura(db, player) + earned, lifetime - balance + spent);
    }

    /// <summary>Aura the queued ranked runs will bring once they reach the account.</summary>
    static long QueuedAura(SaveDatabase db, string player) => db.Read("SELECT report FROM upload_queue WHERE player_key=$player",
        r => r.GetString(0), ("player", player)).Sum(report => Whole(JsonNode.Parse(report)?["points_awarded"]));

    /// <summary>
    /// Only integer JSON values count; decimals, strings and missing members give 0.
    /// </summary>
    static long Whole(JsonNode? node) => node is JsonValue value && value.TryGetValue(out long whole) ? whole : 0L;

    /// <summary>Everything this player may wear: bought here, earned, or carried by an account.</summary>
    HashSet<string> Owned(SaveDatabase db, string player)
    {
        var link = ReadLink(db, player);
        // who stays null unless account features are on, and then every local purchase counts.
        var who = PlayersBackedUp ? ReadAccount(db, player) : null;
        // A migrated linked player owns only purchases since the last sync, and only when
        // SignedOutShopping allows local buying; a signed-out player owns purchases since sign-out
        // plus the snapshot's entitlements; otherwise every local purchase.
        HashSet<string> owned = who is null ? Purchased(db, player)
            : who.Kind is PlayerKind.BackedUp && link is { Migrated: true } ? SignedOutShopping
                ? db.Read("SELECT item FROM shop_purchases WHERE player_key=$player AND created>$since",
                    row => row.GetString(0), ("player", player), ("since", link.SyncedAt)).ToHashSet() : []
            : who.Kind is PlayerKind.SignedOut && who.Snapshot is { } snap
                ? db.Read("SELECT item FROM shop_purchases WHERE player_key=$player AND created>$since",
                    row => row.GetString(0), ("player", player), ("since", who.Since)).Concat(SnapshotItems(snap)).ToHashSet()
            : Purchased(db, player);
        // Trophies, achievement rewards, catalogued link items and defaults are added to every
        // case.
        owned.UnionWith(EarnedTrophies(db, player));
        owned.UnionWith(AchievementRewards(db, player));
        owned.UnionWith(LinkedItems(link).Where(id => ShopCatalog.Find(id) is not null));
        owned.UnionWith(ShopCatalog.Defaults);
        // WithSuccessors expands the set before it is returned.
        return ShopCatalog.WithSuccessors(owned);
    }

    private static IEnumerable<string> SnapshotItems(JsonObject summary)
    {
        // Entitlement ids missing from the catalogue are dropped.
        var entitlements = summary["entitlements"] as JsonArray ?? [];
        return entitlements.Select(e => e?["item"]?.GetValue<string>() ?? "")
            .Where(id => ShopCatalog.Find(id) is not null);
    }

    /// <summary>One-off cosmetics bought, oldest first, with ID order only for ties; ownership stays set-based.</summary>
    static HashSet<string> Purchased(SaveDatabase db, string player) => db.Read(
        "SELECT item FROM shop_purchases WHERE player_key = $player ORDER BY created ASC, item ASC", row => row.GetString(0),
        ("player", player)).ToHashSet();

    /// <summary>
    /// Best completed score per boss, leaving out rulesets ending in the road mode key.
    /// </summary>
    static Dictionary<string, int> ClearScores(SaveDatabase db, string player) => db.Read(
            "SELECT boss,MAX(score) FROM runs WHERE player_key=$player AND completed=1 AND ruleset NOT LIKE $road GROUP BY boss",
            row => (boss: row.GetString(0), score: row.GetInt32(1)),
            ("player", player), ("road", "%-" + RunModes.Key(RunMode.Road)))
        .ToDictionary(row => row.boss, row => row.score);

    private static HashSet<string> EarnedTrophies(SaveDatabase db, string player)
    {
        var scores = ClearScores(db, player);
        // A trophy is earned when the best clear score on its boss reaches its target; a boss
        // never cleared counts as 0.
        return ShopCatalog.All.Where(item => item.Trophy && scores.GetValueOrDefault(item.Boss) >= item.Target)
            .Select(item => item.Id).ToHashSet();
    }

    static HashSet<string> AchievementRewards(SaveDatabase db, string player)
    {
        var unlocked = UnlockRows(db, player);
        // Reward items come from the active catalogue only, each tied to an unlocked achievement.
        return ShopCatalog.Active.Where(i => i.Earned && unlocked.ContainsKey(i.Achievement)).Select(i => i.Id).ToHashSet();
    }

    /// <summary>
    /// True when a linked player must buy through the account instead of here.
    /// </summary>
    private bool BuysOnAccount(PlayerAccount who) => PlayersBackedUp && who.Kind == PlayerKind.BackedUp && !SignedOutShopping;

    long Spendable(SaveDatabase db, string player, PlayerAccount who)
    {
        // A linked player spends the account balance less what was bought here since the last
        // sync, floored at zero: balance 500 with 120 spent since gives 380.
        if (PlayersBackedUp && who.Kind == PlayerKind.BackedUp &&
            ReadLink(db, player) is { } link)
            return Math.Max(0L, link.Aura - SpentSince(db, player, link.SyncedAt));
        // Otherwise funds come from the ledger or snapshot through Funds, also floored at zero.
        var (Earned, Spent) = Funds(db, player, who); return Math.Max(0L, Earned - Spent);
    }

    /// <summary>Puts an owned item on, or clears the slot when no item is given.</summary>
    public bool Equip(string wearer, string slot, string itemId)
    {
        bool known = ShopSlot.IsKnown(slot);
        // An unknown slot is refused before the database opens.
        if (!known) return false;
        string player = Settings.NameKey(wearer);
        using var db = OpenPlayers();
        // An empty item id clears the slot.
        if (itemId.Length == 0)
        {
            db.Execute("DELETE FROM shop_loadout WHERE slot = $slot AND player_key = $player", ("player", player), ("slot", slot));
            LoadoutChanged(db, player);
            return true;
        }
        var item = ShopCatalog.Find(itemId);
        // Retired items, items meant for another slot and items not owned are refused.
        if (item is null || item.Retired || item.Slot != slot || !Owned(db, player).Contains(itemId)) return false;
        // A default item is stored as an empty slot, so the layout holds only non-default pieces.
        if (item.Default)
        {
            db.Execute("DELETE FROM shop_loadout WHERE slot = $slot AND player_key = $player", ("player", player), ("slot", slot));
            LoadoutChanged(db, player);
            return true;
        }
        // The upsert replaces whatever the slot held.
        db.Execute("INSERT INTO shop_loadout(player_key,slot,item) VALUES($player,$slot,$item)\nON CONFLICT(player_key,slot) DO UPDATE SET item=excluded.item",
            ("player", player), ("slot", slot), ("item", itemId));
        LoadoutChanged(db, player);
        return true;
    }

    /// <summary>Stamps the moment the outfit was edited, so the most recent edit wins a conflict.</summary>
    private static void LoadoutChanged(SaveDatabase db, string player)
    {
        // The stamp ApplyCloudProgress compares against the cloud's; creates the progress row when
        // missing.
        db.Execute("INSERT INTO player_progress(player_key,loadout_changed) VALUES($player,$time)\n" +
            "ON CONFLICT(player_key) DO UPDATE SET loadout_changed=excluded.loadout_changed",
            ("player", player), ("time", Timestamp()));
    }
    public Outfit Outfit(string name)
    {
        using var db = OpenPlayers();
        string player = Settings.NameKey(name);
        var owned = Owned(db, player); var equipped = DralaLin.Core.Outfit.Empty;
        // Rows are read item first, so slot comes from column 1 and item from column 0.
        var rows = db.Read("SELECT item, slot FROM shop_loadout WHERE player_key = $player", row => (slot: row.GetString(1), item: row.GetString(0)), ("player", player));
        // Current slots are placed before legacy ones, so a row in the item's own slot wins over
        // an old layout row.
        foreach (var (slot, item) in rows.OrderBy(r => ShopSlot.Legacy.Contains(r.slot) ? 1 : 0))
        {
            // Stored ids are resolved before lookup; unknown, retired, unowned or unslotted items
            // are skipped.
            string id = ShopCatalog.Resolve(item); var found = ShopCatalog.Find(id);
            if (found is null || found.Retired || !owned.Contains(id) || !ShopSlot.IsKnown(found.Slot)) continue;
            // Old layouts put any hat in the head cycle, while older clients knew only four slots.
            bool legacy = ShopSlot.Legacy.Contains(slot);
            // Legacy or mismatched rows fill the item's real slot only while it is still empty.
            if (found.Slot == slot && !legacy) equipped = equipped.With(slot, id);
            else if ((legacy || slot != found.Slot) && equipped.Get(found.Slot) is "") equipped = equipped.With(found.Slot, id);
        }
        return equipped;
    }

    /// <summary>Derived requirements can become true long after the runs that caused them: ten gold medals become a title.</summary>
    private List<string> CheckDerived(SaveDatabase db, string player, string at, string run)
    {
        // Held unlocks, counter values, trophies and whether anything counts as bought with Aura
        // are all read once before the loop.
        var had = UnlockRows(db, player).Keys.ToHashSet();
        var values = AchievementValues(db, player); var trophies = AchievementTrophies(db, player);
        bool bought = AuraBought(db, player).Count > 0;
        var earned = new List<string>();
        foreach (var achievement in AchievementList)
        {
            if (had.Contains(achievement.Id)) continue;
            // Trophy rules need a trophy for the achievement's boss, first_purchase needs any Aura
            // purchase, and the rest need a counter at or above its target.
            bool met = achievement.Rule switch
            {
                "trophy" => ShopCatalog.All.Any(i => i.Trophy && i.Boss == achievement.Boss && trophies.Contains(i.Id)),
                "first_purchase" => bought,
                _ => achievement.IsCounter && values.GetValueOrDefault(achievement.Counter!) >= achievement.Target,
            };
            // Only trophy unlocks credit the run passed in.
            if (met && Unlock(db, player, achievement.Id, at, achievement.Rule == "trophy" ? run : "")) earned.Add(achievement.Id);
        }
        return earned;
    }

    /// <summary>
    /// True only when a new row was inserted; an existing unlock keeps its original moment and run.
    /// </summary>
    private static bool Unlock(SaveDatabase db, string player, string id, string at, string run) => db.Execute(
        "INSERT OR IGNORE INTO achievements(player_key,id,unlocked_at,run_id) VALUES($player,$id,$at,$run)",
        ("player", player), ("id", id), ("at", at), ("run", run)) == 1;

    /// <summary>Persists one live run's counters, moved here intact when the achievement counters did.</summary>
    static void AddProgress(SaveDatabase db, string player, string key, long amount, bool member, string at) => db.Execute(
        "INSERT INTO achievement_progress(player_key,id,value,updated_at) VALUES($player,$id,$value,$at)\n" +
        "ON CONFLICT(player_key,id) DO UPDATE SET value=CASE WHEN $member=1 THEN MAX(value,excluded.value) ELSE value+excluded.value END,\n    updated_at=excluded.updated_at",
        ("player", player), ("id", key), ("value", amount), ("member", member ? 1 : 0), ("at", at));

    /// <summary>Persists the unlocks already granted, so adding a criterion to an old book never takes one away.</summary>
    static Dictionary<string, (string At, string Run)> UnlockRows(SaveDatabase db, string player) => db.Read(
        "SELECT id,unlocked_at,run_id FROM achievements WHERE player_key=$player", row => (id: row.GetString(0), at: row.GetString(1), run: row.GetString(2)),
        ("player", player)).ToDictionary(r => r.id, r => (r.at, r.run));

    /// <summary>The counters that are not recomputed from other rows, persisted per comparison.</summary>
    static Dictionary<string, long> StoredProgress(SaveDatabase db, string player) => db.Read(
                "SELECT id,value FROM achievement_progress WHERE player_key=$player", row => (id: row.GetString(0), value: row.GetInt64(1)),
                ("player", player))
        .ToDictionary(r => r.id, r => r.value);

    /// <summary>The book's progress, with every derivable counter recounted from its truth (<see cref="RunFacts"/>).</summary>
    private Dictionary<string, long> AchievementValues(SaveDatabase db, string player)
    {
        // Stored rows also include room, art and discounted keys, which are read below but not
        // returned as counters.
        var values = StoredProgress(db, player);
        // A stored zero stayed at zero for accounts that earned an achievement before the Aura
        // counter existed; ledger footprints are thinned, so a zero must never mask the total.
        // The counters the ledger and report id determine are read now, not persisted.
        var unlocks = UnlockRows(db, player);
        // Every stored counter is present in the result, defaulting to 0.
        var existing = AchievementCatalog.StoredCounters.ToDictionary(c => c, c => values.GetValueOrDefault(c));
        var official = AchievementCatalog.OfficialBosses;
        // The Aura counter comes from the ledger total, so a stored zero cannot hide earnings.
        existing["aura"] = AuraLedger.Totals(db, player).Earned;
        // Cleared and flawless counts come from unlock ids for official bosses.
        existing["bosses_cleared"] = official.Count(boss => unlocks.ContainsKey("clear_" + boss));
        existing["bosses_flawless"] = official.Count(boss => unlocks.ContainsKey("flawless_" + boss));
        // An omen counts once its room key is above zero; art kinds count the same way.
        existing["road_omens"] = Portent.All.Count(p => p.Side == PortentSide.Omen && values.GetValueOrDefault(AchievementCatalog.RoadKey(p.Id)) > 0L);
        existing["art_kinds"] = Art.All.Count(art => values.GetValueOrDefault(AchievementCatalog.ArtKey(art.Id)) > 0L);
        // Trophies and rental wardrobe pieces drive account badges not all of which are
        // one-off purchase inventory rows. The paid equipment sweep stays local.
        var trophies = AchievementTrophies(db, player);
        // Trophies include account entitlements, checked against the catalogue.
        existing["trophies"] = trophies.Count;
        var bought = AuraBought(db, player);
        // Slots count only among the original slots, for items that fit their slot and were bought
        // with Aura or earned as trophies.
        existing["outfit_slots"] = db.Read("SELECT item, slot FROM shop_loadout WHERE player_key = $player", r => (item: r.GetString(0), slot: r.GetString(1)), ("player", player))
            .Count(w => ShopSlot.Original.Contains(w.slot) && ShopCatalog.Find(w.item)?.Slot == w.slot && (bought.Contains(w.item) || trophies.Contains(w.item)));
        return existing;
    }

    /// <summary>What the rules test logically is held to (<see cref="RunFacts"/>).</summary>
    private static HashSet<string> AchievementTrophies(SaveDatabase db, string player)
    {
        // Local trophies come from clear scores.
        var trophies = EarnedTrophies(db, player);
        // Migration verifies each item against the legacy report before recording it. The local
        // historical score cap is deliberately not applied to that formula-proof material.
        trophies.UnionWith(LinkedSources(db, player).Where(e => e.Source == "trophy").Select(e => e.Item));
        // Requiring a catalogue entry keeps old future rows from counting without a shipped item.
        trophies.IntersectWith(ShopCatalog.All.Where(i => i.Trophy).Select(i => i.Id));
        // Items not in the catalogue as trophies are removed.
        return trophies;
    }

    /// <summary>Every earning run for an old player, oldest first; a player meets an achievement once, and later runs only raise their count.</summary>
    public Dictionary<string, int> BackfillAchievements(bool force = false)
    {
        List<JsonObject> reports;
        // An unreadable archive is treated as empty, and backfill carries on with the runs table.
        try { reports = Archive(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or SqliteException or JsonException) { reports = []; }
        var result = new Dictionary<string, int>();
        using var db = OpenPlayers();
        // The finished version in save_meta stops a rerun unless forced.
        if (!force && int.TryParse(db.Scalar<string>("SELECT value FROM save_meta WHERE key=$key", ("key", BackfillKey)), out int finished)
            && finished >= BackfillVersion) return result;
        db.Commit(() =>
        {
            // Pairs of run id and player key from the ledger and the runs table; a report is
            // eligible only when its own pair is present.
            var ledgered = db.Read("SELECT run_id,player_key FROM points_ledger UNION SELECT id,player_key FROM runs",
                row => (id: row.GetString(0), player: row.GetString(1))).ToHashSet();
            // Every player known from the main tables receives a derived check, even with no
            // reports.
            var accounts = db.Read("SELECT player_key FROM runs UNION SELECT player_key FROM points_ledger UNION SELECT player_key FROM shop_purchases\n" +
                "UNION SELECT player_key FROM shop_loadout UNION SELECT player_key FROM player_progress UNION SELECT player_key FROM account_links", row => row.GetString(0)).ToHashSet();
            // Unlock counts before backfill, per player, for the notices.
            var before = accounts.ToDictionary(p => p, p => UnlockRows(db, p).Count);
            var ids = new HashSet<string>(StringComparer.Ordinal);
            // Reports are judged oldest first, ordered by the recorded_at text.
            foreach (var report in reports.OrderBy(r => RunFacts.Str(r["recorded_at"]), StringComparer.Ordinal))
            {
                string id = RunFacts.Str(report["run_id"]), player = Settings.NameKey(RunFacts.Str(report["player"]));
                if (id.Length == 0) continue;
                // Ids are collected even for reports that fail eligibility, so the runs loop below
                // does not judge them again.
                ids.Add(id);
                string kind = BackfillKind(report, ledgered.Contains((id, player)));
                if (kind.Length == 0) continue;
                accounts.Add(player);
                // A player first seen in a report gets a baseline count too.
                before.TryAdd(player, UnlockRows(db, player).Count);
                var encounter = RunFacts.Str(report["encounter"]);
                var facts = RunFacts.FromReport(report, kind, AchievementRules.WardedPhases(Content, encounter));
                // The report's own moment is used when present, otherwise now.
                RecordAchievements(db, player, facts, facts.At.Length > 0 ? facts.At : Timestamp());
            }
            // Runs whose report is gone are judged as plain challenge facts from their stored
            // columns, oldest first.
            foreach (var run in db.Read("SELECT id,player_key,boss,hits,grazes,completed,created FROM runs ORDER BY created,id",
                r => (Id: r.GetString(0), Player: r.GetString(1), Boss: r.GetString(2), Hits: r.GetInt32(3), Grazes: r.GetInt32(4),
                    Completed: r.GetInt32(5) != 0, At: r.GetString(6))))
                if (!ids.Contains(run.Id) && EncounterRegistry.Find(run.Boss) is not null)
                    // A run whose verified report is gone still has its protected ledger footprint.
                    RecordAchievements(db, run.Player, new RunFacts { Kind = "challenge", Boss = run.Boss, RunId = run.Id, At = run.At, Complete = run.Completed, Hits = run.Hits, Grazes = run.Grazes }, run.At);
            // Each player gets a derived check, and a positive gain is saved as the notice
            // TakeAchievementNotice hands out once.
            foreach (var player in accounts)
            {
                CheckDerived(db, player, Timestamp(), "");
                int gained = UnlockRows(db, player).Count - before.GetValueOrDefault(player);
                if (gained <= 0) continue;
                result[player] = gained;
                db.Execute("INSERT OR REPLACE INTO save_meta(key,value) VALUES($key,$value)", ("key", NoticeKey + player), ("value", gained.ToString()));
            }
            // The version is written inside the same transaction, so a failure leaves backfill to
            // run again.
            db.Execute("INSERT OR REPLACE INTO save_meta(key,value) VALUES($key,$value)", ("key", BackfillKey), ("value", BackfillVersion.ToString()));
            return 0;
        });
        return result;
    }

    /// <summary>Old data rounds differently; only logically clear, measured, scored play is eligible no matter which file names or labels it carried.</summary>
    static string BackfillKind(JsonObject report, bool eligible)
    {
        // A missing feats object gives null feats, which do not block here.
        var feats = RunFeats.FromJson(report["feats"] as JsonObject);
        // Debug, deliberate practice tuning, or a historical content id are stewardship markers
        // that predate or differently measure today's achievement.
        if (RunFacts.Flag(report["tuned"]) || feats is { Debug: true } || feats is { Tuned: true } || report["content_id"] is not null) return "";
        // Encounters not in the registry are excluded.
        if (EncounterRegistry.Find(RunFacts.Str(report["encounter"])) is null) return "";
        // Practice counts only at tempo 1; challenge, road, arts and unlabelled modes count as
        // challenge only when their ledger or run row exists.
        return RunFacts.Str(report["mode"]) switch
        {
            "tutorial" => "tutorial",
            "practice" => RunFacts.Num(report["tempo"], 1d) == 1d ? "practice" : "",
            "challenge" or "road" or "arts" or "" => eligible ? "challenge" : "",
            _ => "",
        };
    }

    public PurchaseResult Buy(string buyer, string itemId, Tunables? tuning = null)
    {
        // Retired, trophy and achievement items are refused by message before any cost lookup.
        var catalogued = ShopCatalog.Find(itemId);
        if (catalogued?.Retired == true) return new PurchaseResult(false, Progress(buyer).Balance, "No longer sold.");
        if (catalogued?.Trophy == true) return new PurchaseResult(false, Progress(buyer).Balance, "Earned in battle, not bought.");
        if (catalogued?.Earned == true) return new PurchaseResult(false, Progress(buyer).Balance, "Earned with an achievement, not bought.");
        // A negative cost marks an unknown item.
        long cost = ShopCatalog.Cost(itemId, tuning ?? Tunables.Current);
        if (cost < 0L) return new PurchaseResult(false, Progress(buyer).Balance, "That item doesn't exist.");
        var result = Purchase(buyer, itemId, cost);
        // A purchase below the shipped price is marked so AuraBought leaves it out.
        if (result.Ok && cost < ShopCatalog.Cost(itemId, Tunables.Shipped)) MarkDiscounted(buyer, itemId);
        return result;
    }

    public PurchaseResult Purchase(string buyer, string item, long cost)
    {
        string player = Settings.NameKey(buyer);
        using var db = OpenPlayers();
        return db.Commit(() =>
        {
            // Spendable is worked out before any refusal, so each result reports the balance.
            var who = ReadAccount(db, player); long spendable = Spendable(db, player, who);
            // A linked player who must buy through the account is refused here.
            if (BuysOnAccount(who)) return new PurchaseResult(false, spendable, AccountBuys);
            if (item.Length == 0 || cost < 0L) return new PurchaseResult(false, spendable, "That item doesn't exist.");
            // A purchase row for this item refuses the buy; with local shopping on, anything
            // already owned from any source refuses it too.
            if (db.Scalar<long>("SELECT COUNT(*) FROM shop_purchases WHERE player_key=$player AND item=$item",
                    ("player", player), ("item", item)) > 0L || SignedOutShopping && Owned(db, player).Contains(item))
                return new PurchaseResult(false, spendable, "You already own this.");
            // Cost may equal the balance, leaving 0.
            if (cost > spendable) return new PurchaseResult(false, spendable, "Not enough Aura.");
            // Stamped now, which is what drop points and since comparisons measure.
            db.Execute("INSERT INTO shop_purchases(created, player_key, item, cost) VALUES($time, $player, $item, $cost)",
                ("player", player), ("item", item), ("cost", cost), ("time", Timestamp()));
            return new PurchaseResult(true, spendable - cost, "Purchased.");
        });
    }

    /// <summary>Buys every piece of a bundle the buyer does not already own, at the bundle's own price.</summary>
    public PurchaseResult BuyBundle(string name, string bundleId, Tunables? tuning = null)
    {
        string player;
        Tunables t = tuning ?? Tunables.Current;
        ShopBundle? bundle = ShopCatalog.FindBundle(bundleId);
        if (bundle is null) return new PurchaseResult(false, Progress(name).Balance, "Unknown bundle.");
        using (var db = OpenPlayers())
        {
            player = Settings.NameKey(name);
            var (result, missing, bought) = db.Commit(() =>
            {
                var who = ReadAccount(db, player); long spendable = Spendable(db, player, who);
                // -1 marks a refused buy; the discount check below needs result.Ok anyway.
                if (BuysOnAccount(who)) return (new PurchaseResult(false, spendable, AccountBuys), new List<string>(), -1L);
                var owned = Owned(db, player);
                // The bundle price depends on what is already owned.
                long price = ShopCatalog.BundlePrice(bundle.Id, owned, t).Gilt;
                var missing = bundle.Pieces.Where(p => !owned.Contains(p)).ToList();
                // A bundle with every piece owned is refused before its price is checked.
                if (missing.Count == 0) return (new PurchaseResult(false, spendable, "You already own this."), missing, price);
                // A negative price means the bundle cannot be bought with Aura.
                if (price < 0L) return (new PurchaseResult(false, spendable, "Not sold for Aura."), missing, price);
                if (price > spendable) return (new PurchaseResult(false, spendable, "Not enough Aura."), missing, price);
                string at = Timestamp();
                // Every piece shares one stamp, and the split costs add up to the price.
                foreach (var (piece, cost) in BundleSplit(missing, price, t))
                    db.Execute("INSERT INTO shop_purchases(created, player_key, item, cost) VALUES($time, $player, $item, $cost)",
                        ("player", player), ("item", piece), ("cost", cost), ("time", at));
                return (new PurchaseResult(true, spendable - price, "Purchased."), missing, price);
            });
            // Paying less than the shipped price for the same pieces, priced on what was owned
            // before, marks each new piece discounted; Owned opens a fresh connection after the
            // commit.
            if (result.Ok && bought < ShopCatalog.BundlePrice(bundle.Id, Owned(name).Except(missing).ToHashSet(), Tunables.Shipped).Gilt)
                foreach (var piece in missing) MarkDiscounted(name, piece);
            return result;
        }
    }

    public static List<(string Item, long Cost)> BundleSplit(IReadOnlyList<string> pieces, long price, Tunables t)
    {
        // Shipped costs are weights; a negative catalogue cost counts as zero.
        long total = pieces.Sum(p => Math.Max(0L, ShopCatalog.Cost(p, t)));
        long remaining = price;
        var split = new List<(string, long)>();
        for (int i = 0; i < pieces.Count; i++)
        {
            // Pieces costing 100 and 300 under a price of 200 split as 50 and 150, the last piece
            // taking the remainder. With no weights the split is even: 10 over three pieces gives
            // 3, 3 and 4.
            long cost = i == pieces.Count - 1 ? remaining
                : total <= 0L ? price / pieces.Count : price * Math.Max(0L, ShopCatalog.Cost(pieces[i], t)) / total;
            split.Add((pieces[i], cost));
            remaining -= cost;
        }
        return split;
    }

    public HashSet<string> Purchases(string player) { using var db = OpenPlayers(); return Purchased(db, Settings.NameKey(player)); }
    public Dictionary<string, int> BestClears(string name) { using var db = OpenPlayers(); return ClearScores(db, Settings.NameKey(name)); }
    public HashSet<string> Trophies(string name) { using var db = OpenPlayers(); return EarnedTrophies(db, Settings.NameKey(name)); }
    public HashSet<string> Owned(string name) { using var db = OpenPlayers(); return Owned(db, Settings.NameKey(name)); }

    /// <summary>Every name that has a run here, most recently played first.</summary>
    public List<string> Players()
    {
        using var db = OpenPlayers();
        // Newest runs first, so DistinctBy keeps each player's most recent display name.
        return db.Read("SELECT player FROM runs ORDER BY created DESC", row => row.GetString(0))
            .DistinctBy(Settings.NameKey).ToList();
    }

    public HashSet<string> ClearedBosses(string name)
    {
        using var db = OpenPlayers();
        // Counts clears on any ruleset, road included.
        return db.Read("SELECT DISTINCT boss FROM runs WHERE completed=1 AND player_key=$player",
            row => row.GetString(0), ("player", Settings.NameKey(name))).ToHashSet();
    }

    public bool HasCleared(string player, string boss)
    {
        using var db = OpenPlayers();
        // Decided by the ledger's rules, not by the runs table.
        return AuraLedger.Cleared(db, Settings.NameKey(player), boss);
    }

    /// <summary>Clears counted once each, from the boards, the ledger, and the archived reports.</summary>
    public int TotalClears(string name)
    {
        string player = Settings.NameKey(name);
        using var db = OpenPlayers();
        // UNION merges board and ledger ids so each clear counts once.
        var clears = db.Read("SELECT id FROM runs WHERE player_key=$player AND completed=1\nUNION SELECT run_id FROM points_ledger WHERE player_key=$player AND cleared=1",
            row => row.GetString(0), ("player", player)).ToHashSet();
        foreach (var report in Archive())
        {
            // An archived report counts when it completed, is not a tutorial, started at phase 0,
            // is not a loop and belongs to this player.
            bool counts = report["outcome"]?.GetValue<string>() == "complete" && report["mode"]?.GetValue<string>() != "tutorial"
                && RunPresentation.Number(report, "start_phase").GetValueOrDefault() == 0d && report["loop"]?.GetValue<bool>() != true
                && Settings.NameKey(report["player"]?.GetValue<string>() ?? "") == player;
            // Adding to the set keeps an id already counted from counting twice.
            if (counts && report["run_id"]?.GetValue<string>() is { Length: > 0 } id) clears.Add(id);
        }
        return clears.Count;
    }

    public PlayerProgress Progress(string name)
    {
        string player = Settings.NameKey(name);
        using var db = OpenPlayers();
        // With no progress row both flags read false.
        var (tutorial, cursed) = db.Read("SELECT tutorial_seen,cursed FROM player_progress WHERE player_key=$player",
            row => (row.GetInt64(0) != 0L, row.GetInt64(1) != 0L), ("player", player)).FirstOrDefault();
        // A completed duel run counts as cursed.
        bool duel = db.Scalar<long>("SELECT COUNT(*) FROM runs WHERE player_key=$player AND boss='duel' AND completed=1",
            ("player", player)) > 0L;
        var who = ReadAccount(db, player);
        var funds = Funds(db, player, who);
        var link = ReadLink(db, player);
        bool linked = PlayersBackedUp && link is not null;
        // A linked player shows the account's lifetime when present, and with local shopping the
        // account balance less spending since sync; an unlinked player's balance is null. Queued
        // Aura shows only when linked.
        return new PlayerProgress(cursed | duel, tutorial, linked ? link!.Lifetime ?? funds.Earned : funds.Earned, funds.Spent,
            linked && SignedOutShopping ? Math.Max(0L, link!.Aura - SpentSince(db, player, link.SyncedAt)) : link?.Aura,
            linked ? QueuedAura(db, player) : 0L, who.Kind);
    }

    /// <summary>Removes every row and archived report this player has.</summary>
    public void RemovePlayer(string name)
    {
        string player = Settings.NameKey(name);
        using (var db = OpenPlayers())
            db.Commit(() =>
            {
                // award_details is keyed by run id, so it is cleared through the player's runs and
                // ledger before those rows go.
                db.Execute("DELETE FROM award_details WHERE run_id IN (SELECT id FROM runs WHERE player_key=$player UNION SELECT run_id FROM points_ledger WHERE player_key=$player)",
                    ("player", player));
                // Every table keyed by player, followed by the notice.
                foreach (var table in PlayerTables)
                    db.Execute("DELETE FROM " + table + " WHERE player_key=$player", ("player", player));
                db.Execute("DELETE FROM save_meta WHERE key=$key", ("key", NoticeKey + player));
                return 0;
            });
        // Archived reports have no player column, so each is parsed and matched by its name key.
        using var reports = OpenReports();
        foreach (var (id, _) in ReportsOf(reports, player))
            reports.Execute("DELETE FROM reports WHERE run_id=$id", ("id", id));
    }

    /// <returns>False when the new name already belongs to someone else.</returns>
    public bool RenamePlayer(string from, string to)
    {
        string old = Settings.NameKey(from), key = Settings.NameKey(to), shown = Settings.CleanName(to);
        // A name already known under a different key refuses the rename; a change of case alone
        // keeps the same key.
        if (key != old && Known(to)) return false;
        using (var db = OpenPlayers())
            db.Commit(() =>
            {
                if (key != old)
                {
                    foreach (var table in PlayerTables)
                    {
                        // Rows already under the new key are deleted before moving, which matters
                        // for tables Known does not check, such as achievement_progress,
                        // achievement_runs and account_runs.
                        db.Execute("DELETE FROM " + table + " WHERE player_key=$key", ("key", key));
                        db.Execute("UPDATE " + table + " SET player_key=$key WHERE player_key=$old", ("key", key), ("old", old));
                    }
                    // UPDATE OR REPLACE moves a notice onto the new key, replacing any row already
                    // there.
                    db.Execute("UPDATE OR REPLACE save_meta SET key=$key WHERE key=$old", ("key", NoticeKey + key), ("old", NoticeKey + old));
                }
                // The display name is rewritten even when the key is unchanged, so a case change
                // shows on the boards.
                db.Execute("UPDATE runs SET player=$name WHERE player_key=$key", ("name", shown), ("key", key));
                // Queued reports carry the player's name, so each body is rewritten before upload.
                foreach (var (id, body) in db.Read("SELECT run_id,report FROM upload_queue WHERE player_key=$key",
                    r => (r.GetString(0), r.GetString(1)), ("key", key)))
                    if (JsonNode.Parse(body) is JsonObject report)
                    {
                        // Bodies that do not parse as objects are left as they were.
                        report["player"] = shown;
                        db.Execute("UPDATE upload_queue SET report=$body WHERE run_id=$id",
                            ("id", id), ("body", report.ToJsonString(Catalog.Json)));
                    }
                return 0;
            });
        using var reports = OpenReports();
        // Archived reports are matched under the old key and rewritten after the main transaction.
        foreach (var (id, report) in ReportsOf(reports, old))
        {
            report["player"] = shown;
            reports.Execute("UPDATE reports SET report_json=$body WHERE run_id=$id", ("id", id), ("body", report.ToJsonString(Catalog.Json)));
        }
        return true;
    }

    /// <summary>
    /// Parses every archived report; those that are not objects are skipped.
    /// </summary>
    static List<(string Id, JsonObject Report)> ReportsOf(SaveDatabase reports, string player) => reports.Read(
            "SELECT run_id,report_json FROM reports", r => (Id: r.GetString(0), Report: JsonNode.Parse(r.GetString(1)) as JsonObject))
        .Where(r => r.Report is not null && Settings.NameKey(r.Report["player"]?.GetValue<string>() ?? "") == player)
        .Select(r => (r.Id, r.Report!)).ToList();

    /// <summary>
    /// MAX keeps an existing true, so this only ever sets the tutorial flag.
    /// </summary>
    public void MarkTutorialSeen(string name) => WriteProgress(name, true, false);

    /// <summary>
    /// Creates the progress row with both flags off, leaving any existing flags as they were.
    /// </summary>
    public void MakePlayer(string name) => WriteProgress(name, false, false);

    void WriteProgress(string player, bool sawTutorial, bool cursed)
    {
        using var db = OpenPlayers();
        // Flags only ever rise through MAX.
        db.Execute("INSERT INTO player_progress(player_key,tutorial_seen,cursed) VALUES($player,$tutorial,$curse)\n" +
            "ON CONFLICT(player_key) DO UPDATE SET\n    tutorial_seen=MAX(player_progress.tutorial_seen,excluded.tutorial_seen),\n    cursed=MAX(player_progress.cursed,excluded.cursed)",
            ("player", Settings.NameKey(player)), ("tutorial", sawTutorial ? 1 : 0), ("curse", cursed ? 1 : 0));
    }

    /// <summary>
    /// Column positions follow BoardColumns; column 5 is the board score when present, otherwise
    /// the plain score.
    /// </summary>
    static BoardRow ReadBoardRow(SqliteDataReader row) => new(row.GetString(0), row.GetString(1), row.GetString(2), row.GetString(3),
        row.GetString(4), row.GetInt32(5), row.GetDouble(6), row.GetInt32(7), row.GetInt32(8), row.GetInt32(9) != 0, row.GetString(10),
        Combo: row.GetString(11), Art: row.GetString(12));

    /// <summary>Each player's best run on a board, best first.</summary>
    public List<BoardRow> Standings(string boss, string? ruleset = null)
    {
        using var db = OpenPlayers();
        // ROW_NUMBER keeps each player's best run under ScoreOrder, and the outer query orders
        // those bests.
        const string query = "SELECT " + BoardColumns + " FROM (SELECT *,ROW_NUMBER() OVER(PARTITION BY player_key ORDER BY " + ScoreOrder +
            ") AS position FROM runs WHERE boss=$boss AND ruleset=$rules) WHERE position=1 ORDER BY " + ScoreOrder;
        // Without a ruleset the base Ruleset(boss) is used, with no board suffix; ranks are
        // 1-based in board order.
        return db.Read(query, ReadBoardRow, ("boss", boss), ("rules", ruleset ?? Ruleset(boss)))
            .Select((row, index) => row with { Rank = index + 1 }).ToList();
    }

    /// <summary>One player's runs on a board, best first, marking each that beat everything before it.</summary>
    public List<BoardRow> History(string boss, string name, string? ruleset = null)
    {
        using var db = OpenPlayers();
        var rows = db.Read("SELECT " + BoardColumns + " FROM runs WHERE boss=$boss AND ruleset=$rules AND player_key=$player ORDER BY " + ScoreOrder,
            ReadBoardRow, ("boss", boss), ("rules", ruleset ?? Ruleset(boss)), ("player", Settings.NameKey(name)));
        // Runs are walked in play order. best starts at -1, so a first run scoring 0 or more is a
        // record; scores 100, 90, 150 mark the first and third.
        int best = -1;
        var records = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows.OrderBy(r => r.Created).ThenBy(r => r.Id))
        {
            if (row.Score > best) records.Add(row.Id);
            best = Math.Max(best, row.Score);
        }
        // Rows are returned in ScoreOrder, ranked by position, carrying their record flag.
        return rows.Select((row, index) => row with { Rank = index + 1, PersonalBest = records.Contains(row.Id) }).ToList();
    }

    /// <summary>The current board first, then every older one of the same mode, most recently played first.</summary>
    public List<string> Rulesets(string boss, RunMode mode = RunMode.Challenge)
    {
        using var db = OpenPlayers();
        // Rulesets played for this boss, most recently played first.
        var played = db.Read("SELECT ruleset FROM runs WHERE boss=$boss GROUP BY ruleset ORDER BY MAX(created) DESC",
            row => row.GetString(0), ("boss", boss));
        // The current board leads even when never played; Distinct removes it if it also appears
        // as played.
        return new[] { BoardRuleset(boss, mode) }.Concat(played.Where(ruleset => BoardOf(ruleset) == mode)).Distinct().ToList();
    }

    public void RecordReport(JsonObject report)
    {
        string id = report["run_id"]?.GetValue<string>() ?? "";
        // A malformed id throws before the reports database opens.
        ValidateReportId(id);
        using var db = OpenReports();
        // INSERT OR IGNORE keeps the first report for an id; saved_at is the report's recorded_at,
        // or now in round-trip format.
        db.Execute("INSERT OR IGNORE INTO reports(run_id,saved_at,report_json) VALUES($id,$at,$body)",
            ("id", id), ("at", report["recorded_at"]?.GetValue<string>() ?? DateTime.UtcNow.ToString("O")),
            ("body", report.ToJsonString(Catalog.Json)));
    }

    /// <summary>Every archived report, newest first.</summary>
    public List<JsonObject> Archive()
    {
        using var db = OpenReports();
        // Newest first by saved_at, with insertion order breaking ties.
        return db.Read("SELECT report_json FROM reports ORDER BY saved_at DESC,rowid DESC",
            row => JsonNode.Parse(row.GetString(0))!.AsObject());
    }

    /// <returns>The path of the written file.</returns>
    public string Export(string id)
    {
        ValidateReportId(id);
        using var db = OpenReports();
        // A missing id throws rather than writing an empty file.
        string body = db.Scalar<string>("SELECT report_json FROM reports WHERE run_id=$id", ("id", id))
            ?? throw new InvalidDataException("The requested run is not in the archive.");
        // Validation above keeps the id to 32 hex characters, so it forms a plain file name.
        string path = Path.Join(directory, "exports", "run-" + id + ".json");
        Settings.AtomicJson(path, body);
        return path;
    }

    public void ImportLegacySaves(string root)
    {
        // The MonoGame folder is imported first, and since imports never overwrite, its files win
        // over the root's.
        string monoGame = Path.Join(root, "MonoGame");
        if (Directory.Exists(monoGame)) ImportPythonSaves(monoGame);
        ImportPythonSaves(root);
    }

    /// <summary>Copies the older edition's databases and files, never over anything already here.</summary>
    public void ImportPythonSaves(string source)
    {
        Directory.CreateDirectory(directory);
        // A database is copied only when no database of that kind exists here.
        foreach (var (file, kind) in new[] { ("leaderboards.sqlite3", "profile"), ("run_reports.sqlite3", "reports") })
            if (!File.Exists(SaveVault.PathFor(directory, kind)))
                ImportDatabase(Path.Join(source, file), Path.Join(directory, file));
        foreach (var file in new[] { "trainer_settings.json", "last_run.json" })
        {
            string from = Path.Join(source, file), to = Path.Join(directory, file);
            // Loose files are copied only when missing here.
            if (File.Exists(from) && !File.Exists(to)) File.Copy(from, to);
        }
        string last = Path.Join(directory, "last_run.json");
        // The last run is archived too; RecordReport ignores it when its id is already stored.
        if (File.Exists(last) && JsonNode.Parse(File.ReadAllText(last)) is JsonObject report) RecordReport(report);
    }

    static void ImportDatabase(string source, string destination)
    {
        // Returns quietly when there is no source or the destination already exists.
        if (!File.Exists(source) || File.Exists(destination)) return;
        // The copy is written to a uniquely named temporary file and renamed only when complete.
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var from = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = source, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
            using (var to = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = temporary, Pooling = false }.ToString()))
            {
                from.Open();
                to.Open();
                // SQLite's online backup reads the source through a read-only, unpooled
                // connection.
                from.BackupDatabase(to);
            }
            File.Move(temporary, destination);
        }
        finally
        {
            // Runs on failure too, so a half-written copy never remains.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Bosses not in the registry fall back to the standard ruleset.
    /// </summary>
    public static string Ruleset(string boss) => EncounterRegistry.Find(boss)?.Ruleset ?? "standard-v3";

    /// <summary>
    /// The rules add their own suffix, so tuned variants land on separate boards.
    /// </summary>
    public static string Ruleset(Simulation s) => Ruleset(s.Encounter.Key) + s.Rules.RulesetSuffix;

    /// <summary>
    /// The board suffix depends on the current tunables and mode.
    /// </summary>
    public static string BoardRuleset(string boss, RunMode mode) => Ruleset(boss) + RunRules.BoardSuffix(Tunables.Current, mode);

    public static string CurrentRuleset(string boss) => BoardRuleset(boss, RunMode.Challenge);

    /// <summary>
    /// Road is tested before Arts; anything else is a challenge board.
    /// </summary>
    public static RunMode BoardOf(string ruleset) => RunRules.OfMode(ruleset, RunMode.Road) ? RunMode.Road
        : RunRules.OfMode(ruleset, RunMode.Arts) ? RunMode.Arts : RunMode.Challenge;

    /// <summary>The number a run is ranked by: its total, or on the road the Aura it paid.</summary>
    public static int BoardScore(Simulation s)
    {
        // Totals are floored at zero.
        int total = Math.Max(0, s.Score()["total"]);
        // On the road the board score is the Aura the total would pay, computed without the
        // first-clear bonus.
        return s.Rules.Mode != RunMode.Road ? total
            : (int)Rewards.Pay(Tunables.Current.Rewards, total, s.AuraMultiplier, false).Points;
    }

    /// <summary>
    /// Paid modes use their own key; other ranked runs are "challenge".
    /// </summary>
    static string ModeKey(Simulation s, bool challenge, bool tutorial) =>
        tutorial ? "tutorial" : !challenge ? "practice" : RunModes.Paid(s.Rules.Mode) ? RunModes.Key(s.Rules.Mode) : "challenge";

    public static bool SupportsUpload(string boss) => EncounterRegistry.Find(boss) is { SupportsUpload: true };

    public static string Ineligible(Simulation s, bool challenge, double tempo, string invalid = "", bool tutorial = false) =>
        RunEligibility.Evaluate(s, challenge, tempo, invalid, tutorial);

    /// <summary>
    /// The curse needs a completed, eligible duel without mercy.
    /// </summary>
    public static bool EarnsCurse(Simulation s, bool challenge, double tempo, string invalid) =>
        s.Complete && s.Encounter.Key == "duel" && !s.Rules.Mercy && Ineligible(s, challenge, tempo, invalid).Length == 0;

    /// <summary>Practice scores nothing; every part is then zero.</summary>
    public static Dictionary<string, int> ScoreForRun(Simulation s, bool challenge, bool tutorial = false) =>
        challenge || tutorial ? s.Score() : ScoreParts.ToDictionary(part => part, _ => 0);

    static string Timestamp() => Stamp(DateTime.UtcNow);

    /// <summary>
    /// Fixed-width UTC text with microseconds, so ordinal comparison in SQL and C# matches time
    /// order.
    /// </summary>
    static string Stamp(DateTime utc) => utc.ToString("yyyy-MM-ddTHH:mm:ss.ffffff+00:00", CultureInfo.InvariantCulture);

    /// <summary>
    /// false opens the players database, true the reports database.
    /// </summary>
    SaveDatabase OpenPlayers() => new(directory, false);

    SaveDatabase OpenReports() => new(directory, true);

    public IReadOnlyList<SaveHealth> CheckSaves()
    {
        // Each database is opened and closed once before SaveVault reports on the folder.
        using (OpenPlayers()) { }
        using (OpenReports()) { }
        return SaveVault.Health(directory);
    }

    /// <summary>Writes a finished run's report, ranks it when eligible, and records its achievements.</summary>
    public JsonObject Save(Simulation s, string id, string name, bool challenge, double tempo, string invalid, bool tutorial = false,
        JsonObject? feats = null, JsonObject? inputs = null)
    {
        ValidateReportId(id);
        // An empty reason means the run can be ranked.
        string reason = Ineligible(s, challenge, tempo, invalid, tutorial);
        // One moment is shared by the report, the run row, the ledger and the achievements.
        string created = Timestamp(), player = Settings.CleanName(name), key = Settings.NameKey(player);
        var report = JsonSerializer.SerializeToNode(s.Summary(), Catalog.Json)!.AsObject();
        report["run_id"] = id;
        report["player"] = player;
        report["tempo"] = tempo;
        report["mode"] = ModeKey(s, challenge, tutorial);
        report["ruleset"] = Ruleset(s);
        report["recorded_at"] = created;
        // These defaults stand unless ranking succeeds below.
        report["ranked"] = false;
        report["unranked_reason"] = reason;
        report["points_awarded"] = 0L;
        report["score"] = JsonSerializer.SerializeToNode(ScoreForRun(s, challenge, tutorial));
        // Practice reports also carry practice points, since their score parts are all zero.
        if (!(challenge || tutorial)) report["practice_points"] = JsonSerializer.SerializeToNode(RunPresentation.PracticePoints(s));
        if (s.Rules is { Tuned: true }) report["tuned"] = true;
        if (feats is not null) report["feats"] = feats.DeepClone();
        if (inputs is not null) report["inputs"] = inputs.DeepClone();
        // The kind is found even for unranked runs, so practice and tutorials can still earn
        // achievements.
        string kind = AchievementKind(s, challenge, tempo, tutorial, reason, RunFeats.FromJson(feats));
        RunFacts? facts = kind.Length > 0 ? RunFacts.FromReport(report, kind, AchievementRules.WardedPhases(Content, s.Encounter.Key)) : null;
        AchievementGains? gains = null;
        if (reason.Length == 0)
        {
            try
            {
                using var db = OpenPlayers();
                int board = BoardScore(s);
                // The player's previous best on this board, or -1 when none, so a first ranked run
                // scoring 0 or more is a personal best.
                int previous = db.Read("SELECT COALESCE(board_score,score) AS ranked FROM runs WHERE player_key=$player AND boss=$boss AND ruleset=$rules ORDER BY ranked DESC LIMIT 1",
                    row => row.GetInt32(0), ("player", key), ("boss", s.Encounter.Key), ("rules", Ruleset(s))).FirstOrDefault(-1);
                var award = db.Commit(() =>
                {
                    var paid = AuraLedger.Award(db, s, id, key, created);
                    // INSERT OR IGNORE keeps a second save of the same id off the boards.
                    db.Execute(
                        "INSERT OR IGNORE INTO runs(id,ruleset,boss,player,player_key,score,seconds,hits,grazes,completed,created,combo,art,board_score)\n" +
                        "VALUES($id,$rules,$boss,$name,$player,$score,$seconds,$hits,$grazes,$clear,$time,$combo,$art,$board)",
                        ("id", id), ("rules", Ruleset(s)), ("boss", s.Encounter.Key), ("name", player), ("player", key),
                        ("score", s.Score()["total"]), ("seconds", Math.Round(s.Elapsed, 6)), ("hits", s.Hits), ("grazes", s.Grazes),
                        ("clear", s.Complete ? 1 : 0), ("time", created), ("combo", s.Rules.Combo), ("art", s.Arts?.Chosen.Id ?? ""),
                        ("board", board));
                    // Achievements commit in the same transaction as the ledger and run.
                    if (facts is not null) gains = RecordAchievements(db, key, facts, created);
                    return paid;
                });
                // The report is updated only after the commit succeeds.
                AddAward(report, award);
                report["ranked"] = true;
                report["board_score"] = board;
                report["personal_best"] = board > previous;
            }
            catch (Exception e) when (e is SqliteException or IOException or UnauthorizedAccessException)
            {
                // A storage failure leaves the run unranked with the message as its reason; its
                // achievements were in the same transaction, so none are kept.
                report["unranked_reason"] = "Leaderboard storage error: " + e.Message;
            }
        }
        else if (facts is not null)
        {
            try
            {
                using var db = OpenPlayers();
                // An unranked but eligible run records only its achievements.
                gains = db.Commit(() => RecordAchievements(db, key, facts, created));
            }
            catch (Exception e) when (e is SqliteException or IOException or UnauthorizedAccessException)
            {
                report["achievements_error"] = e.Message;
            }
        }
        // Gains are written into the report before it is saved.
        gains?.WriteTo(report);
        // last_run.json is replaced on every save, then the report is archived.
        Settings.AtomicJson(Path.Join(directory, "last_run.json"), report.ToJsonString(Catalog.Json));
        RecordReport(report);
        // A qualifying duel sets the cursed flag after the report is stored.
        if (!tutorial && EarnsCurse(s, challenge, tempo, invalid)) WriteProgress(name, false, true);
        return report;
    }

    static void AddAward(JsonObject report, LedgerAward award)
    {
        foreach (var (field, value) in new (string, JsonNode?)[]
        {
            ("points_base", award.Base), ("points_multiplier", award.Multiplier), ("points_rate", award.Rate),
            ("points_awarded", award.Points), ("first_clear", award.FirstClear), ("first_clear_bonus", award.Bonus),
        })
            report[field] = value;
        // A negative balance before means the ledger gave no balances, so they are left out.
        if (award.BalanceBefore < 0L) return;
        report["aura_before"] = award.BalanceBefore;
        report["aura_after"] = award.BalanceAfter;
        report["lifetime_aura_after"] = award.LifetimeAfter;
    }

    static void ValidateReportId(string id)
    {
        // Exactly 32 hex characters, either case; anything else throws.
        if (id.Length != 32 || id.Any(character => !char.IsAsciiHexDigit(character)))
            throw new InvalidDataException("A report identifier must contain exactly 32 hexadecimal characters.");
    }

    /// <summary>
    /// Tables keyed by player_key, walked by RemovePlayer and RenamePlayer; award_details is keyed
    /// by run and handled separately.
    /// </summary>
    static readonly string[] PlayerTables =
    [
        "runs", "points_ledger", "shop_purchases", "shop_loadout", "player_progress", "account_links", "upload_queue",
        "player_accounts", "achievements", "achievement_progress", "achievement_runs", "account_runs",
    ];

    /// <summary>
    /// Score part names that practice runs report as zeros.
    /// </summary>
    static readonly string[] ScoreParts = ["survival", "grazes", "chain", "phases", "clear", "hitless", "hits", "total"];
}
