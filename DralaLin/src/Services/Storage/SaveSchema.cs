using DralaLin.Core;

namespace DralaLin.Services.Storage;

/// <summary>
/// Schema migrations. Each version's steps never change once shipped: they create
/// missing tables, add missing columns and convert values. Profile and report data
/// carry independent versions.
/// </summary>
internal static class SaveSchema {
	/// <summary>
	/// A step's position is its version: step i brings a database from version i to i+1, so steps
	/// are only appended, never reordered or removed.
	/// </summary>
	private static readonly Action<SaveDatabase>[] ProfileSteps = [
		// v1: the database as it shipped, including the two point units of that time.
		db => {
			db.Execute(PlayerSchema);
			// Runs after the tables exist, since the conversion reads and updates the ledger,
			// award and shop tables.
			UpgradeCurrency(db);
		},
		// v2: synced accounts and the offline upload queue.
		db => db.Execute("""
			CREATE TABLE IF NOT EXISTS account_links (player_key TEXT PRIMARY KEY, account_id TEXT NOT NULL, summary TEXT NOT NULL DEFAULT '{}',
			    save_revision INTEGER NOT NULL DEFAULT 0, synced_progress TEXT NOT NULL DEFAULT '', migrated INTEGER NOT NULL DEFAULT 0,
			    synced_at TEXT NOT NULL DEFAULT '');
			CREATE TABLE IF NOT EXISTS upload_queue (run_id TEXT PRIMARY KEY, player_key TEXT NOT NULL, account_id TEXT NOT NULL,
			    report TEXT NOT NULL, attempts INTEGER NOT NULL DEFAULT 0, last_error TEXT NOT NULL DEFAULT '', created TEXT NOT NULL);
			ALTER TABLE player_progress ADD COLUMN loadout_changed TEXT NOT NULL DEFAULT '';
			"""),
		// v3: achievements and the counters they are derived from.
		db => db.Execute("""
			CREATE TABLE IF NOT EXISTS achievements (player_key TEXT NOT NULL, id TEXT NOT NULL, unlocked_at TEXT NOT NULL,
			    run_id TEXT NOT NULL DEFAULT '', PRIMARY KEY(player_key,id));
			CREATE TABLE IF NOT EXISTS achievement_progress (player_key TEXT NOT NULL, id TEXT NOT NULL, value INTEGER NOT NULL DEFAULT 0,
			    updated_at TEXT NOT NULL, PRIMARY KEY(player_key,id));
			CREATE TABLE IF NOT EXISTS achievement_runs (run_id TEXT PRIMARY KEY, player_key TEXT NOT NULL, counted_at TEXT NOT NULL);
			"""),
		// v4: run analytics.
		db => AddColumns(db, "runs",
			("combo", "TEXT NOT NULL DEFAULT ''"),
			("art", "TEXT NOT NULL DEFAULT ''"),
			("board_score", "INTEGER")),
		// v5: which account progress is credited to.
		db => db.Execute("""
			CREATE TABLE IF NOT EXISTS player_accounts (player_key TEXT PRIMARY KEY, kind TEXT NOT NULL, account_id TEXT NOT NULL DEFAULT '',
			    snapshot TEXT NOT NULL DEFAULT '', since TEXT NOT NULL);
			"""),
		// v6: per run imports from the online history, so a run cannot be credited twice.
		db => {
			db.Execute("""
				CREATE TABLE IF NOT EXISTS account_runs (run_id TEXT PRIMARY KEY, player_key TEXT NOT NULL, account_id TEXT NOT NULL, added TEXT NOT NULL);
				""");
			// Checks the live columns first, so a link table that already has history_at is left
			// as it is.
			AddColumns(db, "account_links", ("history_at", "TEXT NOT NULL DEFAULT ''"));
		}];

	/// <summary>
	/// Reports keep their own count, so adding a profile step never touches report databases.
	/// </summary>
	private static readonly Action<SaveDatabase>[] ReportSteps = [
		db => db.Execute(ReportSchema),
	];

	private const string PlayerSchema = """
		CREATE TABLE IF NOT EXISTS runs (
		    id TEXT PRIMARY KEY, ruleset TEXT NOT NULL, boss TEXT NOT NULL, player TEXT NOT NULL,
		    player_key TEXT NOT NULL, score INTEGER NOT NULL, seconds REAL NOT NULL,
		    hits INTEGER NOT NULL, grazes INTEGER NOT NULL, completed INTEGER NOT NULL, created TEXT NOT NULL);
		CREATE TABLE IF NOT EXISTS points_ledger (
		    run_id TEXT PRIMARY KEY, player_key TEXT NOT NULL, boss TEXT NOT NULL, combo TEXT NOT NULL,
		    cleared INTEGER NOT NULL, base INTEGER NOT NULL, multiplier REAL NOT NULL,
		    rate REAL NOT NULL, points INTEGER NOT NULL, created TEXT NOT NULL);
		CREATE TABLE IF NOT EXISTS award_details (
		    run_id TEXT PRIMARY KEY, bonus INTEGER NOT NULL, first_clear INTEGER NOT NULL,
		    balance_before INTEGER NOT NULL, balance_after INTEGER NOT NULL, lifetime_after INTEGER NOT NULL);
		CREATE TABLE IF NOT EXISTS shop_purchases (
		    player_key TEXT NOT NULL, item TEXT NOT NULL, cost INTEGER NOT NULL, created TEXT NOT NULL,
		    PRIMARY KEY(player_key,item));
		CREATE TABLE IF NOT EXISTS shop_loadout (
		    player_key TEXT NOT NULL, slot TEXT NOT NULL, item TEXT NOT NULL, PRIMARY KEY(player_key,slot));
		CREATE TABLE IF NOT EXISTS player_progress (
		    player_key TEXT PRIMARY KEY, tutorial_seen INTEGER NOT NULL DEFAULT 0, cursed INTEGER NOT NULL DEFAULT 0);
		CREATE TABLE IF NOT EXISTS save_meta (key TEXT PRIMARY KEY, value TEXT NOT NULL);
		CREATE INDEX IF NOT EXISTS runs_by_player ON runs(player_key,boss,ruleset);
		CREATE INDEX IF NOT EXISTS runs_by_board ON runs(boss,ruleset,score DESC,completed DESC,hits,seconds DESC,created,id);
		CREATE INDEX IF NOT EXISTS ledger_by_player ON points_ledger(player_key,boss,combo,cleared);
		""";

	private const string ReportSchema = """
		CREATE TABLE IF NOT EXISTS reports (run_id TEXT PRIMARY KEY,saved_at TEXT NOT NULL,report_json TEXT NOT NULL);
		CREATE INDEX IF NOT EXISTS reports_by_date ON reports(saved_at DESC);
		""";

	/// <summary>
	/// The version a fully upgraded database records; appending a step raises it by one.
	/// </summary>
	public static int ProfileVersion => ProfileSteps.Length;
	public static int ReportsVersion => ReportSteps.Length;

	public static int Version(SaveDatabase db) {
		// Created here so the version can be read from an empty database before any step has run.
		db.Execute("CREATE TABLE IF NOT EXISTS save_meta (key TEXT PRIMARY KEY, value TEXT NOT NULL)");
		// A missing or unparseable value reads as 0, which runs every step from v1.
		return int.TryParse(db.Scalar<string>("SELECT value FROM save_meta WHERE key='schema_version'"), out var v) ? v : 0;
	}

	/// <summary>
	/// Runs the pending steps, recording the version after each one. Records inside
	/// the same database, so an interrupted run resumes where it stopped.
	/// </summary>
	public static void Upgrade(SaveDatabase db, bool reports) {
		var steps = reports ? ReportSteps : ProfileSteps;
		// A recorded version at or above the step count runs nothing.
		for (int version = Version(db); version < steps.Length; ++version) {
			steps[version](db);
			// Recorded after the step, not before: a step that throws leaves its version
			// unrecorded, so the next Upgrade starts at that step again.
			db.Execute("INSERT OR REPLACE INTO save_meta(key,value) VALUES('schema_version',$v)",
				("v", (version + 1).ToString()));
		}
	}

	/// <summary>
	/// Older ledgers recorded points at a rate below one. Collapse them into one
	/// currency at rate 1: every recorded balance and cost is scaled up by the same
	/// factor, points are recomputed from base and multiplier, and first clear
	/// bonuses take the current value.
	/// </summary>
	private static void UpgradeCurrency(SaveDatabase db) {
		if (db.Scalar<string>("SELECT value FROM save_meta WHERE key='currency'") == "aura") return;
		db.Commit(() => {
			// Checked again inside Commit, so a conversion finished since the first check is not
			// applied a second time.
			if (db.Scalar<string>("SELECT value FROM save_meta WHERE key='currency'") == "aura") return 0;
			// With no rate below 1 this yields 1, so nothing is scaled and only the marker is
			// written.
			double small = db.Scalar<double>("SELECT COALESCE(MIN(rate),1) FROM points_ledger WHERE rate<1");
			if (small < 1) {
				// The smallest rate sets the factor. Rate 0.1 gives 10, so a balance of 50 becomes
				// 500. Rate 0.3 gives 3.33, rounded to 3. The 1e-6 floor caps the factor at
				// 1,000,000 for a zero rate.
				double factor = Math.Round(1 / Math.Max(1e-6, small));
				// award_details goes first. Its filter needs ledger rows still below rate 1, and
				// the points recompute reads the new bonus. With base 40 and multiplier 1.5,
				// points become 60 plus that bonus.
				db.Execute("""
					UPDATE award_details SET
					    bonus=CASE WHEN bonus>0 THEN $gift ELSE 0 END,
					    balance_before=balance_before*$factor,
					    balance_after=balance_after*$factor,
					    lifetime_after=lifetime_after*$factor
					WHERE run_id IN (SELECT run_id FROM points_ledger WHERE rate<1);
					UPDATE points_ledger SET
					    points=CAST(ROUND(base*multiplier) AS INTEGER)+COALESCE(
					        (SELECT bonus FROM award_details WHERE award_details.run_id=points_ledger.run_id),0),
					    rate=1
					WHERE rate<1;
					UPDATE shop_purchases SET cost=cost*$factor;
					""",
					("gift", (long)Tunables.Current.Rewards.FirstClearBonus), ("factor", factor));
			}
			// Written even when nothing was scaled, so later opens return at the first check.
			db.Execute("INSERT OR REPLACE INTO save_meta(key,value) VALUES('currency','aura')");
			return 0;
		});
	}

	/// <summary>
	/// Adds columns a previous version did not have. Only reached for columns that
	/// upgraded installs may lack; columns added in the same version as the table
	/// are part of its creation step.
	/// </summary>
	private static void AddColumns(SaveDatabase db, string table, params (string Name, string Sql)[] columns) {
		var have = db.Read(
			$"SELECT name FROM pragma_table_info('{table}')", r => r.GetString(0))
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
		foreach (var (name, sql) in columns) {
			if (have.Contains(name)) continue;
			db.Execute($"ALTER TABLE {table} ADD COLUMN {name} {sql}");
		}
	}
}
