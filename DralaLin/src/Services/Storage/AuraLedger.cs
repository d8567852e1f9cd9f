/*
 * Records aura points per player in the save database and reports totals from it. Award writes one
 * points_ledger row and one award_details row for each new run identifier. Called again with an
 * identifier it has already recorded, it rebuilds the earlier award and does not pay a second
 * time. Totals and Cleared read the same tables Award writes. Award calls both before inserting,
 * so the balances it stores describe the state just before this run.
 */
using DralaLin.Core;
using Microsoft.Data.Sqlite;

namespace DralaLin.Services.Storage;

internal static class AuraLedger
{
    /// <summary>
    /// Earned adds all ledger points for the player, plus each run that has no ledger row, counted
    /// at its score floored at zero. For example, ledger 120 and unledgered runs scoring 50 and -10
    /// give 170. Spent sums shop costs. COALESCE and IFNULL turn empty sets into zero.
    /// </summary>
    public static (long Earned, long Spent) Totals(SaveDatabase db, string player) => (
        db.Scalar<long>(
            "SELECT COALESCE((SELECT SUM(points) FROM points_ledger WHERE player_key=$player),0)\n    + COALESCE((SELECT SUM(MAX(score,0)) FROM runs WHERE player_key=$player\n        AND id NOT IN (SELECT run_id FROM points_ledger)),0)",
            ("player", player)),
        db.Scalar<long>("SELECT IFNULL(SUM(cost), 0) FROM shop_purchases WHERE player_key = $player",
            ("player", player)));

    /// <summary>
    /// True when any ledger row for this player and boss has cleared=1, whichever run wrote it.
    /// </summary>
    public static bool Cleared(SaveDatabase db, string player, string boss) => db.Scalar<long>(
        "SELECT COUNT(*) FROM points_ledger\nWHERE player_key=$player AND boss=$boss AND cleared=1",
        ("player", player), ("boss", boss)) > 0;

    public static LedgerAward Award(SaveDatabase db, Simulation run, string id, string player,
        string created)
    {
        var prior = db.Read("SELECT points, base, multiplier, rate, cleared, player_key, created FROM points_ledger WHERE run_id = $id",
                row => new
                {
                    Points = row.GetInt64(0), Base = row.GetInt64(1),
                    Multiplier = row.GetDouble(2), Rate = row.GetDouble(3), Cleared = row.GetInt64(4) != 0,
                    Player = row.GetString(5), Created = row.GetString(6)
                }, ("id", id))
            .FirstOrDefault();
        // A ledger row already exists for this identifier, so the earlier award is reconstructed
        // instead of inserting again.
        if (prior is not null)
        {
            // An identifier reused under a different player key is rejected rather than returning
            // another profile's award.
            if (prior.Player != player)
                throw new InvalidDataException("This run identifier belongs to a different profile.");
            var detail = db.Read(
                "SELECT bonus,first_clear,balance_before,balance_after,lifetime_after FROM award_details WHERE run_id=$id",
                row => new LedgerAward(prior.Points, row.GetInt64(1) != 0, prior.Base, prior.Multiplier,
                    prior.Rate, row.GetInt64(0), row.GetInt64(2), row.GetInt64(3), row.GetInt64(4)),
                ("id", id)).FirstOrDefault();
            if (detail is not null) return detail;
            // When there is no details row, first-clear is recomputed: a clear of the same boss by
            // another run created at or before this one means this run was not first.
            bool updatedClear = db.Scalar<long>(
                "SELECT COUNT(*) FROM points_ledger WHERE player_key=$player AND boss=$boss\n    AND cleared=1 AND run_id<>$id AND created<=$created",
                ("player", player), ("boss", run.Encounter.Key), ("id", id),
                ("created", prior.Created)) > 0;
            // Without a details row, the bonus is returned as zero and the three balances as -1.
            return new LedgerAward(prior.Points, prior.Cleared && !updatedClear, prior.Base,
                prior.Multiplier, prior.Rate, 0, -1, -1, -1);
        }

        // Checked before this run's row is inserted, so its own clear cannot count against it.
        bool first = run.Complete && !Cleared(db, player, run.Encounter.Key);
        int score = Math.Max(0, run.Score()["total"]);
        double multiplier = run.AuraMultiplier;
        Payout payout = Rewards.Pay(Tunables.Current.Rewards, score, multiplier, first);
        // Totals are read before the inserts so that the stored balances are the pre-award
        // figures.
        var before = Totals(db, player);
        // With earned 500, spent 200 and payout 80: unspent before is 300, lifetime after is 580
        // and balance after is 380. Both balances clamp at zero when spending exceeds earnings.
        long unspentBefore = Math.Max(0, before.Earned - before.Spent);
        long lifeAfter = before.Earned + payout.Points;
        long balanceAfter = Math.Max(0, lifeAfter - before.Spent);
        // The base column stores the floored score and the rate column stores a fixed 1.
        db.Execute(
            "INSERT INTO points_ledger(run_id,player_key,boss,combo,cleared,base,multiplier,rate,points,created)\nVALUES($id,$player,$boss,$combo,$clear,$score,$multiplier,1,$points,$created)",
            ("id", id), ("player", player), ("boss", run.Encounter.Key),
            ("combo", run.Rules.Combo), ("clear", run.Complete ? 1 : 0), ("score", score),
            ("multiplier", multiplier), ("points", payout.Points), ("created", created));
        db.Execute(
            "INSERT INTO award_details(run_id,bonus,first_clear,balance_before,balance_after,lifetime_after)\nVALUES($id,$bonus,$first,$before,$after,$lifetime)",
            ("id", id), ("bonus", payout.Bonus), ("first", first ? 1 : 0),
            ("before", unspentBefore), ("after", balanceAfter), ("lifetime", lifeAfter));
        return new LedgerAward(payout.Points, first, score, multiplier, 1, payout.Bonus,
            unspentBefore, balanceAfter, lifeAfter);
    }
}
