using System.Globalization;
using System.Text.Json.Nodes;
using DralaLin.Core;

namespace DralaLin.Services.Online;

/// One ranked row as the server sent it. `Dodges` and `Reached` are null when the row
/// does not carry a usable count.
public sealed record OnlineRow(int Rank, string PlayerId, string Name, long Score, double Seconds, int Hits, bool Completed, string Title = "", string Nameplate = "", string Combo = "", string Art = "", string At = "", int? Dodges = null, int? Reached = null);

/// Shared state for the on-screen leaderboard: one fetch per (boss, mode, offset) at most,
/// re-fetched on a timer while it is on screen rather than on every draw. "Offline" is a
/// normal state (the server is down, or the player is simply not signed in), not an error
/// to surface beyond one line.
public sealed partial class OnlineBoard
{
    public OnlineBoardState State { get; private set; }
    public IReadOnlyList<OnlineRow> Rows { get; private set; } = Array.Empty<OnlineRow>();
    public int Total { get; private set; }
    public string Error { get; private set; } = "";
    public bool Refreshing => loading is not null;

    /// <summary>
    /// Limit is not compared, so a view shown with a different page size still counts as showing.
    /// </summary>
    public bool Showing(string boss, string mode, int offset) =>
        shown.Boss == boss && shown.Mode == mode && shown.Offset == offset && State == OnlineBoardState.Ready;

    private readonly AccountClient client;
    private readonly double refreshSeconds;
    private Task<ApiResult>? loading;
    private (string Boss, string Mode, int Offset, int Limit) wanted;
    private (string Boss, string Mode, int Offset, int Limit) shown;
    private (string Boss, string Mode, int Offset, int Limit) attempted;
    private (string Boss, string Mode, int Offset, int Limit) loadingView;
    /// <summary>
    /// Negative infinity makes clock - attemptedAt infinite, so the first Load is never held back
    /// by the age check.
    /// </summary>
    private double attemptedAt = double.NegativeInfinity;
    private double clock;
    private bool frozen;

    internal OnlineBoard(AccountClient client, double refreshSeconds)
    {
        this.client = client;
        this.refreshSeconds = refreshSeconds;
    }

    /// Asks for a view. Cheap to call often: it only starts a request when the view changes,
    /// a request is not already in flight, and the last one has aged past refreshSeconds.
    /// Refreshing the view already shown keeps its rows on screen until the new page lands;
    /// a different view starts empty.
    public void Load(string boss, string mode, int offset, int limit, bool force = false)
    {
        var want = (boss, mode, offset, limit);
        // A fixed snapshot keeps whatever it was handed.
        if (frozen)
            return;
        // With refreshSeconds 60 and the last attempt at clock 100, the same view asked at 130 is
        // skipped and at 160 is fetched again.
        if (loading is null && !force && attempted == want && clock - attemptedAt < refreshSeconds)
            return;
        // Force does not restart a request already in flight for this view.
        if (loading is not null && wanted == want)
            return;
        wanted = want;
        if (shown != want)
        {
            Rows = Array.Empty<OnlineRow>();
            Total = 0;
        }
        // Re-asking for the shown view while Ready stays Ready, so its rows stay up and Refreshing
        // reports the fetch.
        if (shown != want || State != OnlineBoardState.Ready)
            State = OnlineBoardState.Loading;
        // A request already in flight for another view is not replaced here.
        if (loading is null)
        {
            loadingView = want;
            loading = client.Leaderboard(boss, mode, offset, limit);
        }
    }

    public void Update(double seconds)
    {
        clock += seconds;
        if (loading is null || !loading.IsCompleted)
            return;
        var task = loading;
        // Cleared before Apply so a new request can start from this point.
        loading = null;
        var asked = loadingView;
        // A faulted or cancelled task goes through the same path as an unreachable server, and
        // Result is read only after success, so it never throws here.
        Apply(task.IsCompletedSuccessfully ? task.Result : ApiResult.Unreachable("request failed"), asked);
        if (asked != wanted)
        {
            loadingView = wanted;
            loading = client.Leaderboard(wanted.Boss, wanted.Mode, wanted.Offset, wanted.Limit);
        }
    }

    /// Replaces the board with a fixed snapshot and turns off the network. Asking again
    /// would fetch the real boards and wipe what a screenshot is showing.
    internal void Preview(OnlineBoardState state, IReadOnlyList<OnlineRow> rows, int total,
        string error = "")
    {
        // Nothing here clears frozen, so every later Load returns at once.
        frozen = true;
        // The in-flight task is only dropped, not cancelled; its result is never applied.
        loading = null;
        State = state;
        Rows = rows;
        Total = total;
        Error = error;
    }

    /// <summary>
    /// Takes the reply {"rows": [...], "total": N} for the view it was asked for. A reply for a view
    /// no longer wanted is dropped, since Update asks for the wanted one at once. No connection reads
    /// as Offline, a board the server has not opened (its "closed" code, or no such route) as Closed,
    /// and any other refusal or an unreadable reply as Failed, each with no rows.
    /// </summary>
    private void Apply(ApiResult result, (string Boss, string Mode, int Offset, int Limit) asked)
    {
        if (asked != wanted)
            return;
        attempted = asked;
        attemptedAt = clock;
        if (result.Ok && result.Body?["rows"] is JsonArray rows)
        {
            Rows = rows.OfType<JsonObject>().Select(Row).ToList();
            Total = (int)Number(result.Body["total"]);
            Error = "";
            shown = asked;
            State = OnlineBoardState.Ready;
            return;
        }
        Rows = Array.Empty<OnlineRow>();
        Total = 0;
        Error = result.Ok ? "The server's reply couldn't be read." : result.Error;
        State = result.Offline ? OnlineBoardState.Offline
            : result.Code == "closed" || result.Status == 404 ? OnlineBoardState.Closed
            : OnlineBoardState.Failed;
    }

    /// <summary>
    /// A missing name shows as "?"; board_score is preferred over score when both exist.
    /// </summary>
    private static OnlineRow Row(JsonObject row) => new(
        (int)Number(row["rank"]),
        row["player_id"]?.GetValue<string>() ?? "",
        row["display_name"]?.GetValue<string>() ?? "?",
        (long)Number(row["board_score"] ?? row["score"]),
        Number(row["seconds"]),
        (int)Number(row["hits"]),
        row["completed"]?.GetValue<bool>() ?? false,
        Flair(row["title"]),
        Flair(row["nameplate"]),
        Word(row["combo"]),
        Word(row["art"]),
        Word(row["at"]),
        Count(row["dodges"]),
        Count(row["reached"]));

    private static int? Count(JsonNode? node)
    {
        // Absent, JSON null, array or object all give null rather than 0.
        if (node is not JsonValue)
            return null;
        var value = Number(node);
        // -1 and 3e9 give null; 2.7 truncates to 2.
        return value >= 0 && value <= int.MaxValue ? (int)value : null;
    }

    private static string Word(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out string? text) ? text! : "";

    /// <summary>
    /// An id the shop catalog does not know shows as no flair.
    /// </summary>
    private static string Flair(JsonNode? node) =>
        node is not JsonValue value || !value.TryGetValue(out string? id) ||
        ShopCatalog.Find(id!) is null
            ? ""
            : id!;

    /// <summary>
    /// Numeric strings parse with the invariant culture, so "12.5" reads as 12.5 but "12,5" reads
    /// as 0.
    /// </summary>
    private static double Number(JsonNode? node)
    {
        if (node is JsonValue value)
        {
            if (value.TryGetValue(out double number))
                return number;
            if (value.TryGetValue(out string? text) &&
                double.TryParse(text, CultureInfo.InvariantCulture, out var parsed))
                return parsed;
        }
        return 0;
    }
}
