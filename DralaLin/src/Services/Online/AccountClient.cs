using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DralaLin.Services.Online;

/// <summary>The server, from the game's side. Two doors: <b>our</b> API, which answers for
/// everything to do with one account and its signed-in session; and <b>Supabase's own</b> auth,
/// reached only for signing up, signing in, verifying a code, resending a confirmation and
/// requesting or setting a password.
///
/// The Supabase address and its public anon key are not built in: they are fetched from our
/// <c>/api/config</c> the first time they are needed. Sign-up, resend and password-reset requests
/// go through our server first when <see cref="OnlineSettings.SignupViaServer"/> is on, and fall
/// back to Supabase directly when the server does not offer that route.</summary>
internal sealed class AccountClient : IDisposable
{
    private readonly HttpClient http;
    private readonly string apiBase;
    private readonly bool signupViaServer, resendWithoutInputs;
    private string authBase = "";
    private string anonKey = "";

    public AccountClient(OnlineSettings settings, HttpMessageHandler? handler = null)
    {
        apiBase = settings.ApiBase;
        signupViaServer = settings.SignupViaServer;
        resendWithoutInputs = settings.ResendWithoutInputs;
        // The timeout covers every call, including the config fetch that comes before each first
        // auth call.
        http = new HttpClient(handler ?? new HttpClientHandler())
        {
            Timeout = TimeSpan.FromSeconds(settings.TimeoutSeconds),
        };
        // Every call says which version of the game is asking and on which platform.
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"DralaLin/{typeof(AccountClient).Assembly.GetName().Version} ({"website"})");
        http.DefaultRequestHeaders.Add("X-Aura-Platform", "website");
    }

    /// <summary>
    /// HttpClient built on a handler disposes that handler too, including one passed in by the
    /// caller.
    /// </summary>
    public void Dispose() => http.Dispose();

    /// <summary>Fetch the auth service's address and public key from the server's config. Nothing
    /// is asked until it is first needed, and the answer is remembered for the rest of the session.
    /// Returns null when ready, or the failing result otherwise.</summary>
    private async Task<ApiResult?> EnsureAuth()
    {
        // An empty address means the config has not been fetched yet. A failed fetch leaves it
        // empty, so the next auth call asks again.
        if (authBase != "") return null;
        ApiResult result = await Api(HttpMethod.Get, "/api/config");
        if (!result.Ok) return result;
        // A missing body, a missing flag and false all count as closed.
        if (result.Body?["accountsEnabled"]?.GetValue<bool>() != true)
            return new ApiResult(503, null, "Accounts are not open yet.", "closed");
        authBase = result.Body["supabaseUrl"]!.GetValue<string>().TrimEnd('/') + "/auth/v1";
        anonKey = result.Body["supabaseAnonKey"]!.GetValue<string>();
        return null;
    }

    // ---------------------------------------------------------------- ours

    /// <summary>One of the server's own calls.
    /// <paramref name="idempotencyKey"/> rides only where the server asks for one (checkout).</summary>
    public Task<ApiResult> Api(HttpMethod method, string path, object? body = null,
                               string? token = null, string? idempotencyKey = null) =>
        Send(method, apiBase + path, body, token, apiKey: false, idempotencyKey: idempotencyKey);

    /// <summary>
    /// When given, linkTo rides as the bearer token rather than in the body.
    /// </summary>
    public Task<ApiResult> SteamSignIn(string ticket, string? linkTo = null) =>
        Api(HttpMethod.Post, "/api/auth/steam", new { ticket }, linkTo);

    /// <summary>The second step of sign-up: the sign-up watch the server issued, and the address
    /// it is about.</summary>
    public Task<ApiResult> SignupConfirmed(string email, string watch) =>
        Api(HttpMethod.Post, "/api/auth/watch", new { email, watch });

    /// <summary>Turn the token Supabase handed back for an email account into this game's
    /// session.</summary>
    public Task<ApiResult> EmailSession(string supabaseToken) =>
        Api(HttpMethod.Post, "/api/auth/session", token: supabaseToken);

    public Task<ApiResult> Account(string token) => Api(HttpMethod.Get, "/api/account", token: token);

    public Task<ApiResult> UpdateAccount(string token, object change) =>
        Api(HttpMethod.Patch, "/api/account", change, token);

    /// <summary>Erase the account and what is tied to it.</summary>
    public Task<ApiResult> DeleteAccount(string token) =>
        Api(HttpMethod.Delete, "/api/account", new { confirm = "DELETE" }, token);

    /// <summary>End the account's sign-in on every device.</summary>
    public Task<ApiResult> SignOutEverywhere(string token) =>
        Api(HttpMethod.Post, "/api/auth/signout", token: token);

    /// <summary>Absorb another identity into the signed-in account; the password rides only
    /// when one is given.</summary>
    public Task<ApiResult> Absorb(string token, string other, string? password = null) =>
        Api(HttpMethod.Post, "/api/account/absorb", password is null ? (object)new { other } : new { other, password }, token);

    /// <summary>Move a guest's items into this account.</summary>
    public Task<ApiResult> MigrateGuest(string token, IEnumerable<string> items) =>
        Api(HttpMethod.Post, "/api/account/migrate", new { items = items.ToArray() }, token);

    /// <summary>The account's shared save, or the reply naming why there is none.</summary>
    public Task<ApiResult> Save(string token) => Api(HttpMethod.Get, "/api/save", token: token);

    /// <summary>One page of the run history; <paramref name="after"/> is the date on the last
    /// run already held.</summary>
    public Task<ApiResult> History(string token, string? after) =>
        Api(HttpMethod.Get, "/api/account/history"
            + (after is null ? "" : "?after=" + Uri.EscapeDataString(after)), token: token);

    /// <summary>Put the save, against the revision this play started from.</summary>
    public Task<ApiResult> PutSave(string token, int format, JsonObject data, long expected, string device) =>
        Api(HttpMethod.Put, "/api/save", new { format, data, expected, device, version = GameVersion }, token);

    /// <summary>Add one finished run's report to the account's history. The run id is the report's
    /// own name, so the same report sent twice is stored once.</summary>
    public async Task<ApiResult> UploadRun(string token, string runId, JsonObject report)
    {
        // The recording rides beside the report rather than inside it. When the server refuses
        // the upload as too large and resending is allowed, the report goes again without it.
        JsonObject? inputs = report["inputs"] as JsonObject;
        if (inputs is null)
            return await Api(HttpMethod.Post, "/api/runs", new { id = runId, version = GameVersion, device = "website", report }, token);
        // The report is cloned so that removing "inputs" leaves the caller's object whole; both
        // uploads send this copy without the recording.
        var plain = report.DeepClone().AsObject();
        plain.Remove("inputs");
        ApiResult withInputs = await Api(HttpMethod.Post, "/api/runs",
            new { id = runId, version = GameVersion, device = "website", report = plain, inputs }, token);
        // Only a 413 is retried, and only when settings allow it. Any other failure, and any
        // success, is returned from the first attempt. The retry keeps the same run id.
        if (withInputs.Status != 413 || !resendWithoutInputs) return withInputs;
        return await Api(HttpMethod.Post, "/api/runs",
            new { id = runId, version = GameVersion, device = "website", report = plain }, token);
    }

    /// <summary>Buy one catalog line with earned coins: the server prices it, removes the price
    /// or refuses, and guards a retry with <paramref name="requestId"/>.</summary>
    public Task<ApiResult> Buy(string token, string item, string currency, string requestId) =>
        Api(HttpMethod.Post, "/api/shop/buy", new { item, currency, requestId }, token);

    /// <summary>Buy a bundle as one order, guarded by <paramref name="requestId"/> so a retry
    /// never charges twice.</summary>
    public Task<ApiResult> BuyBundle(string token, string bundle, string currency, string requestId) =>
        Api(HttpMethod.Post, "/api/shop/bundle", new { bundle, currency, requestId }, token);

    /// <summary>The store's purchasable lines and their prices. Public.</summary>
    public Task<ApiResult> Products() => Api(HttpMethod.Get, "/api/products");

    /// <summary>Start a payment for one catalog line, returning the hosted address to open in the
    /// player's browser. <paramref name="requestId"/> rides as the idempotency key.</summary>
    public Task<ApiResult> Checkout(string token, string productId, string requestId) =>
        Api(HttpMethod.Post, "/api/checkout", new { productId, device = "website" }, token,
            idempotencyKey: requestId);

    /// <summary>Start a Steam checkout. <paramref name="requestId"/> guards against a duplicate
    /// prompt.</summary>
    public Task<ApiResult> SteamPurchase(string token, string productId, string requestId) =>
        Api(HttpMethod.Post, "/api/steam/purchase", new { productId, requestId }, token);

    /// <summary>Record the player's approval of a started Steam checkout.</summary>
    public Task<ApiResult> SteamFinalize(string token, string orderId) =>
        Api(HttpMethod.Post, "/api/steam/purchase/finalize", new { orderId }, token);

    /// <summary>Record a started Steam checkout as cancelled.</summary>
    public Task<ApiResult> SteamCancel(string token, string orderId) =>
        Api(HttpMethod.Post, "/api/steam/purchase/cancel", new { orderId }, token);

    /// <summary>Claim rewards for the given (<c>tracker</c>, <c>nameKey</c>) trackers.</summary>
    public Task<ApiResult> ClaimAchievements(string token,
        IEnumerable<(string tracker, string nameKey)> claims) =>
        Api(HttpMethod.Post, "/api/achievements/claim",
            new { trackers = claims.Select(c => new { tracker = c.tracker, nameKey = c.nameKey }).ToArray() }, token);

    /// <summary>The achievement catalog the server ships. Public.</summary>
    public Task<ApiResult> Achievements() => Api(HttpMethod.Get, "/api/achievements");

    /// <summary>What the server is configured to accept. Public.</summary>
    public Task<ApiResult> Config() => Api(HttpMethod.Get, "/api/config");

    /// <summary>One page of the public best-times table by boss and mode.</summary>
    public Task<ApiResult> Leaderboard(string boss, string mode, int offset, int limit) =>
        Api(HttpMethod.Get, $"/api/leaderboard?boss={Uri.EscapeDataString(boss)}"
            + $"&mode={Uri.EscapeDataString(mode)}&offset={offset}&limit={limit}");

    // ---------------------------------------------------------------- Supabase auth

    /// <summary>One call to Supabase's auth, once its address and key are known.</summary>
    private async Task<ApiResult> Auth(HttpMethod method, string path, object body, string? token = null) =>
        await EnsureAuth() ?? await Send(method, authBase + path, body, token, apiKey: true);

    /// <summary>Create the account, through the server's sign-up route when it is on.</summary>
    /// <param name="watch">The sign-up watch the server issued, if any; it rides in the
    /// sign-up's data.</param>
    public Task<ApiResult> SignUp(string email, string password, bool over13, string? watch = null)
    {
        var extra = new Dictionary<string, object?>();
        if (over13) extra["age_13_plus"] = true;
        if (watch is not null) extra["signup_watch"] = watch;
        // With no extra fields the "data" member is left out entirely. The cast gives the two
        // anonymous types a common type for the conditional.
        object body = extra.Count == 0 ? new { email, password }
                                       : (object)new { email, password, data = extra };
        // The same body goes to either route, so the server's sign-up route takes Supabase's
        // shape.
        return ViaServer("/api/auth/signup", body, () => Auth(HttpMethod.Post, "/signup", body));
    }

    /// <summary>The server's own route first; Supabase directly when that route is switched off
    /// or the server answers that it does not have it.</summary>
    private async Task<ApiResult> ViaServer(string path, object body, Func<Task<ApiResult>> straight)
    {
        // With the server route off, the server is never asked.
        if (!signupViaServer) return await straight();
        var answer = await Api(HttpMethod.Post, path, body);
        // Only a 404 falls back to Supabase. Any other failure from the server's route is returned
        // as it stands, so a refusal there is never sent again directly.
        return answer.Status == 404 ? await straight() : answer;
    }

    /// <summary>
    /// The grant type rides in the query string, and email and password ride in the body.
    /// </summary>
    public Task<ApiResult> SignIn(string email, string password) =>
        Auth(HttpMethod.Post, "/token?grant_type=password", new { email, password });

    /// <summary>Take the mailed code for a sign-up or a password reset.</summary>
    public Task<ApiResult> VerifyCode(string type, string email, string code) =>
        Auth(HttpMethod.Post, "/verify", new { type, email, token = code });

    /// <summary>Ask for the confirmation mail again, the same way as <see cref="SignUp"/>.</summary>
    public Task<ApiResult> ResendConfirmation(string email) =>
        ViaServer("/api/auth/resend", new { email },
                  () => Auth(HttpMethod.Post, "/resend", new { type = "signup", email }));

    /// <summary>Ask for the password-reset mail, the same way as <see cref="SignUp"/>.</summary>
    public Task<ApiResult> RequestPasswordReset(string email) =>
        ViaServer("/api/auth/recover", new { email }, () => Auth(HttpMethod.Post, "/recover", new { email }));

    /// <summary>
    /// This takes the Supabase token, not the game's session token.
    /// </summary>
    public Task<ApiResult> SetPassword(string supabaseToken, string password) =>
        Auth(HttpMethod.Put, "/user", new { password }, supabaseToken);

    private async Task<ApiResult> Send(HttpMethod method, string url, object? body, string? token,
                                       bool apiKey, string? idempotencyKey = null)
    {
        try
        {
            using var request = new HttpRequestMessage(method, url);
            if (body is not null)
                request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            if (token is not null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The public key goes only to Supabase calls. Auth has already filled it through
            // EnsureAuth before Send runs.
            if (apiKey) request.Headers.Add("apikey", anonKey);
            if (idempotencyKey is not null) request.Headers.Add("Idempotency-Key", idempotencyKey);
            using var response = await http.SendAsync(request);
            // The body is read for failures too, so error text and codes can be taken from it.
            string raw = await response.Content.ReadAsStringAsync();
            JsonObject? json = null;
            // A reply that is not JSON, or whose top level is not an object, leaves json null.
            // Callers then get a null body and the fallback message.
            try { json = JsonNode.Parse(raw) as JsonObject; } catch (JsonException) { }

            int status = (int)response.StatusCode;
            // Any 2xx counts as success and carries no message or code.
            if (status is >= 200 and < 300)
                return new ApiResult(status, json);

            // Supabase-style keys are checked before the server's own, and the first string found
            // wins. With no usable text the message reads, for example, "The server answered 502."
            string message = Text(json, "error_description") ?? Text(json, "msg")
                ?? Text(json, "error") ?? Text(json, "message") ?? $"The server answered {status}.";
            // The code is an empty string, never null, when neither key holds a string.
            return new ApiResult(status, json, message, Text(json, "code") ?? Text(json, "error_code") ?? "")
            {
                RetryAfter = RetryAfter(response.Headers.RetryAfter),
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // Only network, timeout and stream failures become an unreachable result. HttpClient
            // reports its timeout as TaskCanceledException. Any other exception propagates to the
            // caller.
            return ApiResult.Unreachable(ex.GetType().Name);
        }
    }

    /// <summary>
    /// Only string values count. A number or an object under the key gives null, so the next key is
    /// tried.
    /// </summary>
    private static string? Text(JsonObject? json, string key) =>
        json?[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// <summary>Seconds to wait from a Retry-After header: the delta when given, otherwise the time
    /// left until the given date, never negative.</summary>
    internal static double? RetryAfter(RetryConditionHeaderValue? header)
    {
        // A delta takes precedence over a date. A date 30 seconds past gives 0, and one 90 seconds
        // ahead gives about 90. With no header the result is null.
        if (header?.Delta is { } delta) return Math.Max(0, delta.TotalSeconds);
        return header?.Date is { } date ? Math.Max(0, (date - DateTimeOffset.UtcNow).TotalSeconds) : null;
    }

    /// <summary>The version string a play reports with its results: the assembly version the
    /// build was stamped with.</summary>
    public static string GameVersion => typeof(AccountClient).Assembly.GetName().Version?.ToString() ?? "dev";
}
