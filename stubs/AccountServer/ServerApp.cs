// A stand-in for DralaLin's account and leaderboard server, not the real thing: the routes the
// game's own client calls (DralaLin/src/Services/Online/AccountClient.cs), with the field
// names and status codes it reads. It takes no payment and adds no Glimmer; it mails nothing and
// prints each code to its console instead.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DralaLin.Core;

namespace DralaLin.AccountServer;

public static class ServerApp
{
    public const string DefaultUrl = "http://127.0.0.1:5187";
    private const int HistoryPage = 50;
    /// <summary>The game's shipped catalog (Content/catalog.json beside the server), for replays.</summary>
    private static readonly Lazy<Catalog> Replays = new(() => Catalog.Load());

    /// <summary>Builds the server, ready to Run or StartAsync. Settings come from the command line
    /// (<c>--StateFile s.json</c>) or the environment: <c>urls</c> (default 127.0.0.1:5187),
    /// <c>StateFile</c>, <c>MinVersion</c>, <c>LatestVersion</c>, <c>DownloadUrl</c>,
    /// <c>MaxInputsBytes</c>. A test may hand in its own state, or read it with <see cref="StateOf"/>.</summary>
    public static WebApplication Build(string[] args, ServerState? state = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        var settings = builder.Configuration;
        if (string.IsNullOrEmpty(settings["urls"])) builder.WebHost.UseUrls(DefaultUrl);
        // Request lines would bury the printed codes.
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        state ??= ServerState.Load(settings["StateFile"]);
        state.MinimumVersion = settings["MinVersion"] ?? state.MinimumVersion;
        state.LatestVersion = settings["LatestVersion"] ?? state.LatestVersion;
        state.DownloadUrl = settings["DownloadUrl"] ?? state.DownloadUrl;
        if (int.TryParse(settings["MaxInputsBytes"], out var most)) state.MaxInputsBytes = most;
        builder.Services.AddSingleton(state);
        var app = builder.Build();
        Map(app, state);
        return app;
    }

    public static ServerState StateOf(WebApplication app) => app.Services.GetRequiredService<ServerState>();

    private static void Map(WebApplication app, ServerState state)
    {
        // Every route reads its body by hand (some calls send none, DELETE sends one), then works
        // under the state's lock and writes the state file.
        void On(string method, string path, Func<HttpRequest, JsonObject, IResult> work) =>
            app.MapMethods(path, [method], async (HttpRequest request) =>
            {
                var body = await Body(request);
                if (body is null) return Fail(400, "The request body is not a JSON object.", "bad_json");
                lock (state.Gate)
                {
                    var result = work(request, body);
                    state.Save();
                    return result;
                }
            });

        Account? Caller(HttpRequest request) =>
            state.Sessions.TryGetValue(Bearer(request), out var id) && state.Accounts.TryGetValue(id, out var account)
                ? account : null;

        Func<HttpRequest, JsonObject, IResult> Signed(Func<Account, HttpRequest, JsonObject, IResult> work) =>
            (request, body) => Caller(request) is { } account ? work(account, request, body)
                : Fail(401, "Your session has ended. Sign in again.", "unauthorized");

        JsonObject Session(Account account)
        {
            var token = ServerState.NewToken();
            state.Sessions[token] = account.Id;
            return new JsonObject { ["token"] = token, ["account"] = account.Json() };
        }

        JsonObject AuthSession(Account account)
        {
            var token = ServerState.NewToken();
            state.AuthTokens[token] = account.Id;
            // The reply has an access token, a type and a lifetime but no refresh token, and the
            // token is a random string rather than a JWT; Supabase's auth also returns a refresh
            // token, and its JWT stops working after expires_in, while in this stub the 3600 is
            // only reported and the token is never expired by time, only taken by
            // /api/auth/session or /api/account/absorb.
            return new JsonObject
            {
                ["access_token"] = token, ["token_type"] = "bearer", ["expires_in"] = 3600,
                ["user"] = new JsonObject { ["id"] = account.Id, ["email"] = account.Email },
            };
        }

        void MailSignup(HttpRequest request, Account account)
        {
            account.SignupCode = ServerState.NewCode();
            ServerState.Mail(account.Email, "sign-up", account.SignupCode, $"{Base(request)}/auth/v1/verify?type=signup"
                + $"&email={Uri.EscapeDataString(account.Email)}&token={account.SignupCode}");
        }

        // Codes in this stub never lapse with time and go only when used or replaced by a new
        // mail; Supabase's one-time codes and sign-up links stop working after a set time. In the
        // browser link too, this stub answers with plain text, where Supabase redirects.
        bool Verify(Account? account, string type, string code)
        {
            if (account is null || code.Length == 0) return false;
            if (type == "signup" && account.SignupCode == code) account.SignupCode = null;
            else if (type == "recovery" && account.RecoveryCode == code) account.RecoveryCode = null;
            else return false;
            // Either code proves the address.
            account.Confirmed = true;
            return true;
        }

        // ------------------------------------------------------------ config and update notice

        On("GET", "/api/config", (request, _) =>
        {
            // The auth door is this same server, so /auth/v1 calls come back here.
            var reply = new JsonObject
            {
                ["accountsEnabled"] = true, ["supabaseUrl"] = Base(request), ["supabaseAnonKey"] = "stand-in-anon-key",
            };
            if (state.MinimumVersion != null || state.LatestVersion != null)
                reply["game"] = new JsonObject
                {
                    ["latest"] = state.LatestVersion ?? state.MinimumVersion, ["minimum"] = state.MinimumVersion ?? "0",
                    ["url"] = state.DownloadUrl,
                };
            return Ok(reply);
        });

        // ------------------------------------------------------------ email sign-up and sign-in

        IResult SignUp(HttpRequest request, JsonObject body)
        {
            string email = Str(body, "email").Trim(), password = Str(body, "password");
            var data = body["data"] as JsonObject;
            if (email.Length > 254 || !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                return AuthFail(400, "Unable to validate email address: invalid format", "validation_failed");
            if (password.Length < 8) return AuthFail(422, "Password should be at least 8 characters.", "weak_password");
            // Only the outcome of the game's age question travels: no declaration, no account.
            if (Flag(data?["age_13_plus"]) != true)
                return AuthFail(400, "You must be 13 or older to create an account.", "age_required");
            var account = state.ByEmail(email);
            if (account is { Confirmed: true }) return AuthFail(422, "User already registered", "user_already_exists");
            if (account is null)
            {
                account = new Account
                {
                    Id = Guid.NewGuid().ToString(), Email = email,
                    DisplayName = "Aurist_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(3)),
                };
                state.Accounts[account.Id] = account;
            }
            account.PasswordHash = ServerState.HashPassword(password);
            account.Watch = Str(data ?? [], "signup_watch") is { Length: > 0 } watch ? watch : null;
            MailSignup(request, account);
            // This stub answers a sign-up with an empty object, whereas Supabase answers with the
            // new user, or with a session when confirmation is off.
            return Ok([]);
        }
        On("POST", "/api/auth/signup", SignUp);
        On("POST", "/auth/v1/signup", SignUp);

        On("POST", "/api/auth/watch", (_, body) =>
            state.ByEmail(Str(body, "email").Trim()) is { Watch: { } watch } account && watch == Str(body, "watch")
                ? Ok(new JsonObject { ["confirmed"] = account.Confirmed })
                : Fail(404, "No sign-up is waiting on that link.", "unknown_watch"));

        // Only the password grant is served here, so a client asking to refresh a session gets
        // unsupported_grant_type, unlike Supabase, whose token endpoint also takes a refresh_token
        // grant.
        On("POST", "/auth/v1/token", (request, body) =>
        {
            if (request.Query["grant_type"].ToString() != "password")
                return AuthFail(400, "Unsupported grant type.", "unsupported_grant_type");
            var account = state.ByEmail(Str(body, "email").Trim());
            if (account is null || !ServerState.CheckPassword(Str(body, "password"), account.PasswordHash))
                return AuthFail(400, "Invalid login credentials", "invalid_credentials");
            if (!account.Confirmed) return AuthFail(400, "Email not confirmed", "email_not_confirmed");
            return Ok(AuthSession(account));
        });

        On("POST", "/auth/v1/verify", (_, body) =>
        {
            var account = state.ByEmail(Str(body, "email").Trim());
            return Verify(account, Str(body, "type"), Str(body, "token").Trim())
                ? Ok(AuthSession(account!)) : AuthFail(403, "Token has expired or is invalid", "otp_expired");
        });

        // The link in the sign-up mail, opened in a browser rather than by the game: the game
        // learns of it through /api/auth/watch.
        On("GET", "/auth/v1/verify", (request, _) =>
            Verify(state.ByEmail(request.Query["email"].ToString()), "signup", request.Query["token"].ToString())
                ? Results.Text("Email confirmed. Go back to DralaLin: it signs you in by itself.\n")
                : Results.Text("This link has expired or was already used.\n", statusCode: 403));

        // Only the password is read from the body: this stub ignores an email or data change,
        // which Supabase's user update also accepts.
        On("PUT", "/auth/v1/user", (request, body) =>
        {
            if (!state.AuthTokens.TryGetValue(Bearer(request), out var id) || !state.Accounts.TryGetValue(id, out var account))
                return AuthFail(401, "Invalid or expired token.", "bad_jwt");
            var password = Str(body, "password");
            if (password.Length < 8) return AuthFail(422, "Password should be at least 8 characters.", "weak_password");
            account.PasswordHash = ServerState.HashPassword(password);
            return Ok(new JsonObject { ["id"] = account.Id, ["email"] = account.Email });
        });

        // Both answer the same whether or not the address has an account.
        IResult Resend(HttpRequest request, JsonObject body)
        {
            if (state.ByEmail(Str(body, "email").Trim()) is { Confirmed: false } account) MailSignup(request, account);
            return Ok([]);
        }
        On("POST", "/api/auth/resend", Resend);
        On("POST", "/auth/v1/resend", Resend);

        IResult Recover(HttpRequest request, JsonObject body)
        {
            if (state.ByEmail(Str(body, "email").Trim()) is { } account)
            {
                account.RecoveryCode = ServerState.NewCode();
                ServerState.Mail(account.Email, "password reset", account.RecoveryCode);
            }
            return Ok([]);
        }
        On("POST", "/api/auth/recover", Recover);
        On("POST", "/auth/v1/recover", Recover);

        // The auth token is turned into a game session once.
        On("POST", "/api/auth/session", (request, _) =>
            state.AuthTokens.Remove(Bearer(request), out var id) && state.Accounts.TryGetValue(id, out var account)
                ? Ok(Session(account)) : Fail(401, "That sign-in has expired. Sign in again.", "unauthorized"));

        On("POST", "/api/auth/signout", Signed((account, _, _) =>
        {
            foreach (var token in state.Sessions.Where(p => p.Value == account.Id).Select(p => p.Key).ToList())
                state.Sessions.Remove(token);
            return Ok([]);
        }));

        // Folds another identity (a fresh email sign-in) into the signed-in account, which keeps
        // its id and its session.
        On("POST", "/api/account/absorb", Signed((account, request, body) =>
        {
            var other = Str(body, "other");
            var id = state.AuthTokens.Remove(other, out var viaAuth) ? viaAuth
                : state.Sessions.TryGetValue(other, out var viaGame) ? viaGame : null;
            if (id is null || !state.Accounts.TryGetValue(id, out var absorbed))
                return Fail(401, "That sign-in has expired. Sign in again.", "unauthorized");
            if (absorbed != account)
            {
                if (account.Email.Length > 0 && absorbed.Email.Length > 0)
                    return Fail(409, "This account already has an email address.", "has_email");
                if (account.Email.Length == 0)
                    (account.Email, account.PasswordHash, account.Confirmed) = (absorbed.Email, absorbed.PasswordHash, absorbed.Confirmed);
                account.Aura += absorbed.Aura;
                account.LifetimeAura += absorbed.LifetimeAura;
                account.Glimmer += absorbed.Glimmer;
                account.Patreon ??= absorbed.Patreon;
                account.Entitlements.AddRange(absorbed.Entitlements.Where(e => !account.Owns(e.Item)).ToList());
                account.Achievements.AddRange(absorbed.Achievements.Where(u => account.Achievements.All(a => a.Id != u.Id)).ToList());
                foreach (var run in state.Runs.Values.Where(r => r.AccountId == absorbed.Id)) run.AccountId = account.Id;
                foreach (var order in state.Orders.Where(o => o.AccountId == absorbed.Id)) order.AccountId = account.Id;
                state.Remove(absorbed);
            }
            return Ok(new JsonObject { ["token"] = Bearer(request), ["account"] = account.Json() });
        }));

        // ------------------------------------------------------------ the account

        On("GET", "/api/account", Signed((account, _, _) => Ok(new JsonObject { ["account"] = account.Json() })));

        On("PATCH", "/api/account", Signed((account, _, body) =>
        {
            if (body["display_name"] is { } name)
            {
                var text = Run.Text(name);
                if (!Regex.IsMatch(text, "^[A-Za-z0-9_]{3,20}$"))
                    return Fail(400, "A name is 3-20 letters, numbers or _.", "bad_name");
                account.DisplayName = text;
            }
            if (Flag(body["show_profile"]) is { } profile) account.ShowProfile = profile;
            if (Flag(body["show_on_leaderboard"]) is { } board) account.ShowOnLeaderboard = board;
            if (body["flair"] is JsonObject flair)
            {
                account.Title = Run.Text(flair["title"]) is { Length: > 0 and <= 60 } title ? title : null;
                account.Nameplate = Run.Text(flair["nameplate"]) is { Length: > 0 and <= 60 } plate ? plate : null;
            }
            return Ok(new JsonObject { ["account"] = account.Json() });
        }));

        On("DELETE", "/api/account", Signed((account, _, body) =>
        {
            if (Str(body, "confirm") != "DELETE") return Fail(400, "Type DELETE to confirm.", "confirm");
            state.Remove(account);
            return Ok([]);
        }));

        // A guest's shop purchases made with its own Aura, moved onto the account.
        On("POST", "/api/account/migrate", Signed((account, _, body) =>
        {
            foreach (var item in (body["items"] as JsonArray ?? []).Select(Run.Text).Distinct().ToList())
                if (ShopPrices.Aura.ContainsKey(item) && !account.Owns(item))
                    account.Entitlements.Add(new Owned(item, "migration"));
            return Ok(new JsonObject { ["account"] = account.Json() });
        }));

        // The client sends each achievement's id as "tracker" and its unlock time as "nameKey".
        On("POST", "/api/achievements/claim", Signed((account, _, body) =>
        {
            foreach (var claim in (body["trackers"] as JsonArray ?? []).OfType<JsonObject>())
            {
                string id = Str(claim, "tracker"), at = Str(claim, "nameKey");
                if (id.Length is 0 or > 60 || account.Achievements.Any(u => u.Id == id)) continue;
                account.Achievements.Add(new Unlock(id, at.Length > 0 ? at : state.Stamp()));
            }
            return Ok(new JsonObject { ["account"] = account.Json() });
        }));

        On("GET", "/api/achievements", (_, _) =>
        {
            var players = state.Accounts.Values.Where(a => a.Confirmed).ToList();
            var shares = players.SelectMany(a => a.Achievements.Select(u => u.Id).Distinct())
                .GroupBy(id => id).OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => (JsonNode)new JsonObject { ["id"] = g.Key, ["share"] = (double)g.Count() / players.Count });
            return Ok(new JsonObject { ["achievements"] = new JsonArray(shares.ToArray()) });
        });

        // ------------------------------------------------------------ runs, history, boards

        On("POST", "/api/runs", Signed((account, _, body) =>
        {
            var id = Str(body, "id").ToLowerInvariant();
            if (id.Length != 32 || !id.All(char.IsAsciiHexDigit) || body["report"] is not JsonObject report)
                return Fail(400, "A run needs its 32-hex id and its report.", "bad_run");
            if (Run.Text(report["run_id"]) is { Length: > 0 } own && !own.Equals(id, StringComparison.OrdinalIgnoreCase))
                return Fail(400, "The run id does not match its report.", "bad_run");
            var inputs = body["inputs"] as JsonObject;
            if (inputs != null && inputs.ToJsonString().Length > state.MaxInputsBytes)
                return Fail(413, "The run's replay is too large.", "too_large");
            if (state.Runs.ContainsKey(id)) return Fail(409, "This run is already uploaded.", "duplicate");
            var run = new Run
            {
                Id = id, AccountId = account.Id, Report = report.DeepClone().AsObject(),
                Inputs = inputs?.DeepClone().AsObject(), VerifiedAt = state.Stamp(),
            };
            // The board shows runs the server verified: the inputs are played again through the
            // game's own core, under the shipped numbers, and the report must match them.
            if (inputs != null) run.Verdict = RunReplay.Check(Replays.Value, Tunables.Shipped, run.Report, inputs).Result;
            var reply = new JsonObject { ["ranked"] = run.Ranked };
            if (!run.Ranked)
            {
                state.Runs[id] = run;
                return Ok(reply);
            }
            // The place counts this account even while it is hidden from the public board.
            var before = state.Board(run.Boss, run.Mode, account.Id).FindIndex(e => e.Account == account);
            state.Runs[id] = run;
            var points = Math.Max(0, (long)(Run.Number(report["points_awarded"]) ?? 0));
            account.Aura += points;
            account.LifetimeAura += points;
            var after = state.Board(run.Boss, run.Mode, account.Id);
            var place = after.FindIndex(e => e.Account == account);
            // The game tells a place as the account's new best: a run that isn't its best gets none.
            if (after[place].Run != run) return Ok(reply);
            reply["placed"] = new JsonObject
            {
                ["boss"] = run.Boss, ["mode"] = run.Mode,
                ["place"] = place + 1, ["players"] = after.Count,
                ["previous"] = before < 0 ? null : (JsonNode)(before + 1),
                ["shown"] = account.ShowOnLeaderboard, ["ranked"] = true,
            };
            return Ok(reply);
        }));

        // The account's ranked runs received after the cursor, oldest first, with its counters.
        On("GET", "/api/account/history", Signed((account, request, _) =>
        {
            var after = request.Query["after"].ToString();
            var mine = state.Runs.Values.Where(r => r.AccountId == account.Id && r.Ranked).ToList();
            var newer = mine.Where(r => string.CompareOrdinal(r.VerifiedAt, after) > 0)
                .OrderBy(r => r.VerifiedAt, StringComparer.Ordinal).ToList();
            var counters = new JsonObject
            {
                ["dodges"] = mine.Sum(r => r.Grazes),
                ["ward_breaks"] = mine.Sum(r => (long)(Run.Number(r.Report["ward_breaks"]) ?? 0)),
                ["clears"] = mine.Count(r => r.Completed),
            };
            foreach (var art in mine.Where(r => Run.Number(r.Report["arts_used"]) > 0 && Run.Text(r.Report["art"]).Length > 0)
                         .GroupBy(r => Run.Text(r.Report["art"])))
                counters["art." + art.Key] = art.Count();
            return Ok(new JsonObject
            {
                ["runs"] = new JsonArray(newer.Take(HistoryPage).Select(HistoryRow).ToArray()),
                ["counters"] = counters,
                ["more"] = newer.Count > HistoryPage,
            });
        }));

        On("GET", "/api/leaderboard", (request, _) =>
        {
            string boss = request.Query["boss"].ToString(), mode = request.Query["mode"].ToString();
            if (boss.Length == 0 || mode is not ("challenge" or "road" or "arts"))
                return Fail(400, "Name a boss and a mode: challenge, road or arts.", "bad_board");
            var offset = Math.Max(0, int.TryParse(request.Query["offset"].ToString(), out var o) ? o : 0);
            var limit = Math.Clamp(int.TryParse(request.Query["limit"].ToString(), out var l) ? l : 8, 1, 25);
            var board = state.Board(boss, mode);
            var rows = board.Skip(offset).Take(limit).Select((e, i) => BoardRow(e.Run, e.Account, offset + i + 1));
            return Ok(new JsonObject { ["rows"] = new JsonArray(rows.ToArray()), ["total"] = board.Count });
        });

        // ------------------------------------------------------------ the shared save

        JsonObject SaveJson(Account account) =>
            new() { ["data"] = account.SaveData?.DeepClone(), ["revision"] = account.SaveRevision };

        On("GET", "/api/save", Signed((account, _, _) => Ok(new JsonObject { ["save"] = SaveJson(account) })));

        On("PUT", "/api/save", Signed((account, _, body) =>
        {
            if (body["data"] is not JsonObject data || body["expected"] is not JsonValue value
                || !value.TryGetValue(out long expected))
                return Fail(400, "A save needs its data and the revision it started from.", "bad_save");
            // Saved from a revision that is no longer the latest: the client merges and tries again.
            if (expected != account.SaveRevision)
                return Results.Json(new JsonObject
                {
                    ["error"] = "The save changed on another device.", ["code"] = "conflict", ["save"] = SaveJson(account),
                }, statusCode: 409);
            account.SaveData = data.DeepClone().AsObject();
            account.SaveRevision++;
            return Ok(new JsonObject { ["revision"] = account.SaveRevision });
        }));

        // ------------------------------------------------------------ shop and Glimmer

        // A repeated request id gets the first reply again, and nothing is charged twice.
        IResult Once(Account account, JsonObject body, Func<(int Status, JsonObject Body)> work)
        {
            var key = account.Id + ":" + Str(body, "requestId");
            if (!state.Replies.TryGetValue(key, out var reply))
            {
                var (status, answer) = work();
                reply = new Reply(status, answer);
                if (Str(body, "requestId").Length > 0) state.Replies[key] = reply;
            }
            return Results.Json(reply.Body, statusCode: reply.Status);
        }

        (int, JsonObject) Pay(Account account, string currency, long price, IEnumerable<string> items)
        {
            var balance = currency == "glimmer" ? account.Glimmer : account.Aura;
            if (balance < price)
                return (409, Error($"You need {(price - balance).ToString("N0", CultureInfo.InvariantCulture)} more "
                    + (currency == "glimmer" ? "Glimmer." : "Aura."), "funds"));
            if (currency == "glimmer") account.Glimmer -= price;
            else account.Aura -= price;
            account.Entitlements.AddRange(items.Select(i => new Owned(i, currency)));
            return (200, new JsonObject { ["account"] = account.Json() });
        }

        On("POST", "/api/shop/buy", Signed((account, _, body) => Once(account, body, () =>
        {
            string item = Str(body, "item"), currency = Str(body, "currency");
            if (currency is not ("aura" or "glimmer")) return (400, Error("Pay with aura or glimmer.", "bad_currency"));
            if (ShopPrices.Patreon.Contains(item))
                return (400, Error($"{item} is a thank-you for Patreon supporters: it is not sold.", "not_sold"));
            if (!ShopPrices.Aura.ContainsKey(item) && !ShopPrices.Glimmer.ContainsKey(item))
                return (404, Error($"{item} is not sold.", "not_sold"));
            var price = ShopPrices.Price(item, currency);
            if (price < 0)
                return (400, Error(currency == "glimmer" ? $"{item} is not sold for Glimmer." : $"{item} is sold for Glimmer only.", "not_sold"));
            if (account.Owns(item)) return (409, Error($"You already own {item}.", "owned"));
            return Pay(account, currency, price, [item]);
        })));

        On("POST", "/api/shop/bundle", Signed((account, _, body) => Once(account, body, () =>
        {
            string bundle = Str(body, "bundle"), currency = Str(body, "currency");
            if (currency is not ("aura" or "glimmer")) return (400, Error("Pay with aura or glimmer.", "bad_currency"));
            if (!ShopPrices.Bundles.TryGetValue(bundle, out var pieces)) return (404, Error($"{bundle} is not sold.", "not_sold"));
            var missing = pieces.Where(p => !account.Owns(p)).ToList();
            if (missing.Count == 0) return (409, Error("You already own every piece of this bundle.", "owned"));
            var price = ShopPrices.BundlePrice(bundle, currency, account.Entitlements.Select(e => e.Item).ToHashSet());
            if (price < 0) return (400, Error($"{bundle} is not sold for {(currency == "glimmer" ? "Glimmer" : "Aura")}.", "not_sold"));
            return Pay(account, currency, price, missing);
        })));

        On("GET", "/api/products", (_, _) => Ok(new JsonObject
        {
            ["products"] = new JsonArray(ShopPrices.Packs.Select(p => (JsonNode)new JsonObject
            {
                ["id"] = p.Id, ["name"] = p.Name, ["units"] = p.Units, ["amount"] = p.Cents, ["currency"] = "usd", ["active"] = true,
            }).ToArray()),
            ["countryOpen"] = true,
        }));

        // Never paid, never a browser address: the order is only recorded, and only a test's
        // call to ServerState.MarkPaid can pay it.
        On("POST", "/api/checkout", Signed((account, request, body) =>
        {
            var pack = ShopPrices.Packs.FirstOrDefault(p => p.Id == Str(body, "productId"));
            if (pack.Id is null) return Fail(404, "No such Glimmer pack.", "unknown_product");
            var key = request.Headers["Idempotency-Key"].ToString();
            var order = key.Length > 0 ? state.Orders.FirstOrDefault(o => o.AccountId == account.Id && o.Key == key) : null;
            if (order is null)
                state.Orders.Add(order = new Order
                {
                    Id = Guid.NewGuid().ToString("N"), AccountId = account.Id, Product = pack.Id, Units = pack.Units, Key = key,
                });
            Console.WriteLine($"[checkout] order {order.Id}: {pack.Units} Glimmer for {account.Email}, left unpaid");
            var reply = Error("Payments are not taken here: nothing was charged and no Glimmer was added.", "unpaid");
            reply["order"] = order.Id;
            return Results.Json(reply, statusCode: 402);
        }));

        // What the game's Patreon button opens in the browser.
        On("GET", "/account", (_, _) =>
            Results.Text("This stand-in server links no Patreon account. Supporter items come from the server alone.\n"));
    }

    private static JsonNode HistoryRow(Run run) => new JsonObject
    {
        ["run_id"] = run.Id, ["boss"] = run.Boss, ["ruleset"] = Run.Text(run.Report["ruleset"]),
        ["seconds"] = run.Seconds, ["score"] = run.Score, ["board_score"] = run.BoardScore,
        ["hits"] = run.Hits, ["grazes"] = run.Grazes, ["completed"] = run.Completed,
        ["combo"] = Run.Text(run.Report["combo"]), ["art"] = Run.Text(run.Report["art"]),
        ["aura_base"] = Run.Number(run.Report["points_base"]) ?? 0, ["multiplier"] = Run.Number(run.Report["points_multiplier"]) ?? 1,
        ["recorded_at"] = run.RecordedAt, ["verified_at"] = run.VerifiedAt,
    };

    private static JsonNode BoardRow(Run run, Account account, int rank) => new JsonObject
    {
        ["rank"] = rank, ["player_id"] = account.Id, ["display_name"] = account.DisplayName,
        ["board_score"] = run.BoardScore, ["score"] = run.Score, ["seconds"] = run.Seconds,
        ["hits"] = run.Hits, ["completed"] = run.Completed,
        ["title"] = account.Title, ["nameplate"] = account.Nameplate,
        ["combo"] = Run.Text(run.Report["combo"]), ["art"] = Run.Text(run.Report["art"]),
        ["at"] = run.RecordedAt, ["dodges"] = run.Grazes, ["reached"] = (run.Report["phases"] as JsonArray)?.Count ?? 0,
    };

    private static async Task<JsonObject?> Body(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        var text = await reader.ReadToEndAsync();
        if (text.Trim().Length == 0) return [];
        try { return JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return null; }
    }

    private static string Str(JsonObject body, string key) => Run.Text(body[key]);

    private static bool? Flag(JsonNode? node) => node is JsonValue value && value.TryGetValue(out bool on) ? on : null;

    private static string Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
    }

    private static string Base(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    private static JsonObject Error(string error, string code) => new() { ["error"] = error, ["code"] = code };

    private static IResult Ok(JsonObject reply) => Results.Json(reply);

    private static IResult Fail(int status, string error, string code) => Results.Json(Error(error, code), statusCode: status);

    /// <summary>Errors on the auth door, in the shape Supabase's auth gives them.</summary>
    private static IResult AuthFail(int status, string message, string code) =>
        Results.Json(new JsonObject { ["msg"] = message, ["error_code"] = code }, statusCode: status);
}
