/*
 * Connects one selected local player to an account server. It restores a stored token, signs in by
 * email code, email link or Steam ticket, and then syncs on a schedule: it uploads queued runs,
 * sends guest purchases once, claims achievements, refreshes the account and merges saved progress
 * against the server's revision. Each network request is started as a task and recorded in
 * `running`. `Update`, called every frame with the elapsed seconds, advances a private clock,
 * polls those tasks and applies each finished one on the calling thread through `Guarded`, which
 * can catch a failing apply and run its rollback. Sync copies the player's state into a snapshot
 * before its task starts, and `Apply` drops account results if the player changed in the meantime.
 * Glimmer purchases, checkout polling, leaderboard refresh and the too-old-build check share the
 * same `Update` loop, so nothing is applied unless `Update` keeps being called.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace DralaLin.Services.Online;

/// <summary>
/// Owns everything the game does with the network: signing in, uploading finished runs,
/// syncing progress.
/// </summary>
public sealed class AccountService : IDisposable
{
    /// <summary>
    /// Sent as the save format number with every PutSave in SyncAsync.
    /// </summary>
    public static readonly int SaveFormat = 1;

    private readonly RunStore store;
    private readonly OnlineSettings settings;
    private readonly AccountClient client;
    /// <summary>
    /// Null when the build is not a Steam build; every Steam path checks it or its Available flag
    /// first.
    /// </summary>
    private readonly SteamClient steam;

    /// <summary>
    /// Restored per player from CredentialStore in SelectPlayer, replaced by Linked and by a
    /// renewed session in Apply, and set to null by Forget.
    /// </summary>
    public string Token { get; private set; }
    public AccountLink Link { get; private set; }
    public bool MessageIsError { get; private set; }
    /// <summary>
    /// Mirrors the Offline flag of the last failed result passed to Failed or a purchase; a
    /// successful link or sync clears it.
    /// </summary>
    public bool Offline { get; private set; }
    /// <summary>
    /// True while any started task has not yet been applied; Update starts a sync only when this is
    /// false.
    /// </summary>
    public bool Busy => running.Count > 0;
    public bool SignedIn => Token != null && Link != null;

    /// <summary>This player's saves are backed up to an account on this computer.</summary>
    public bool PlayersBackedUp => settings.PlayersBackedUp;

    /// <summary>Guests may sign in after the tutorial rather than before it.</summary>
    public bool AccountAfterTutorial => settings.PlayersBackedUp && settings.AccountAfterTutorial;

    /// <summary>This player's progress, settings included, follows the account wherever it goes.</summary>
    public bool CarriesProgress => settings.PlayersBackedUp && settings.PlayersCarryProgress;
    /// <summary>
    /// The count store.TakeAccountHistory returned after the last sync that read account history.
    /// </summary>
    public int RunsFromAccount { get; private set; }

    /// <summary>One player's saved settings, for the ones that follow an account.</summary>
    public Func<string, JsonObject> ReadSettings { get; set; }
    /// <summary>
    /// Called by TakeSettings with only the keys it accepted, never the whole carried object.
    /// </summary>
    public Action<string, JsonObject> WriteSettings { get; set; }
    public PlayerKind Kind => who.Kind;
    /// <summary>
    /// A signed-out player shows the display_name kept in its snapshot, a backed-up player shows
    /// the live link or else the stored one, and every other kind shows an empty name.
    /// </summary>
    public string OwnAccountName =>
        who.Kind switch
        {
            PlayerKind.SignedOut => who.Snapshot?["display_name"]?.GetValue<string>() ?? "",
            PlayerKind.BackedUp => (Link ?? store.AccountLink(player))?.DisplayName ?? "",
            _ => "",
        };

    /// <summary>
    /// Outside backed-up mode anyone may sign in; inside it, only an offline player is refused.
    /// </summary>
    public bool MaySignIn => !PlayersBackedUp || who.Kind != PlayerKind.Offline;

    /// <summary>
    /// Inside backed-up mode only a new player, or one already signed in, may create an account.
    /// </summary>
    public bool MayCreateAccount => !PlayersBackedUp || SignedIn || who.Kind == PlayerKind.New;
    public int PendingUploads { get; private set; }

    /// <summary>These players may keep their progress to themselves for good, giving up the account.</summary>
    public void ChooseOffline()
    {
        // Only a new player under backed-up mode can turn offline, and an empty name means no
        // player is selected.
        if (!PlayersBackedUp || who.Kind != PlayerKind.New || player.Length == 0) return;
        store.ChooseOffline(player);
        // The kind is read again from the store so MaySignIn, Queues and KindNote reflect the
        // choice at once.
        who = store.Account(player);
        Say("", false);
        Changed?.Invoke();
    }

    /// <summary>
    /// Raised after link, token or kind changes so screens can redraw; it can fire from inside an
    /// apply during Update.
    /// </summary>
    public event Action Changed;

    /// <summary>Achievements folded in from the account after a sync.</summary>
    public int AchievementsFromAccount { get; private set; }

    /// <summary>What this computer's saves are recorded as having been kept on.</summary>
    internal static string SaveDevice(bool systemOnly)
    {
        // Labels the device in PutSave: with systemOnly it gives the OS name, or an empty string
        // on an OS other than Windows and Linux; otherwise it gives the machine name.
        if (systemOnly)
            return OperatingSystem.IsWindows() ? "Windows"
                : OperatingSystem.IsLinux() ? "Linux" : "";
        return Environment.MachineName;
    }
    public OnlineBoard Board { get; }
    /// <summary>
    /// Keeps the page between 1 and 25, for example a setting of 40 gives 25 and a setting of 0
    /// gives 1.
    /// </summary>
    public int BoardPageSize => Math.Clamp(settings.BoardPageSize, 1, 25);
    public SteamAchievements SteamAchievements { get; }

    /// <summary>
    /// Each entry pairs a task with an apply action that reads its Result and an optional rollback.
    /// Only Update removes and applies entries, so all results land on the thread that calls
    /// Update.
    /// </summary>
    private readonly List<(Task task, Action apply, Action broken)> running = new();
    /// <summary>
    /// An empty name means no player is selected; Update then starts no sync and ChooseOffline does
    /// nothing.
    /// </summary>
    private string player = "";
    private PlayerAccount who = new(PlayerKind.New, "", null, "");
    /// <summary>
    /// Holds "signup:email" or "recovery:email" while a code is awaited, and is empty otherwise.
    /// The link-watch code cuts the first 7 characters to get the email.
    /// </summary>
    public string AwaitingCode { get; private set; } = "";

    /// <summary>Runs the server refused for good, so a sync skips past them instead of stopping behind one.</summary>
    private readonly HashSet<string> setAside = [];

    /// <summary>The name a player key shows as.</summary>
    public Func<string, string> PlayerName { get; set; } = key => key;
    /// <summary>
    /// Compared against the server config by UpdateNotice.From to decide TooOld.
    /// </summary>
    internal Version RunningVersion { get; set; } = typeof(AccountClient).Assembly.GetName().Version;

    /// <summary>
    /// Each delegate is built once through ??= in Update, so each frame passes the same instance to
    /// Guarded.
    /// </summary>
    private Action boardStep, watchStep, syncStep, configStep;
    /// <summary>
    /// The cached boardStep lambda reads this field, which is how each frame's elapsed seconds
    /// reach it.
    /// </summary>
    private double boardSeconds;
    /// <summary>
    /// Clock time of the next comparison between local portable settings and the last synced ones.
    /// </summary>
    private double settingsCheck;

    /// <summary>
    /// Pushes two settings into the store before anything uses it. Steam wiring happens only with a
    /// Steam client, so SteamAchievements stays null otherwise.
    /// </summary>
    internal AccountService(RunStore store, OnlineSettings settings, AccountClient client, SteamClient steam, bool development = false)
    {
        this.store = store;
        this.settings = settings;
        this.client = client;
        this.steam = steam;
        store.PlayersBackedUp = settings.PlayersBackedUp;
        store.SignedOutShopping = settings.SignedOutShopping;
        // The board never refreshes faster than every 5 seconds; a setting of 2 becomes 5.
        Board = new OnlineBoard(client, Math.Max(5.0, settings.BoardRefreshSeconds));
        if (steam != null)
        {
            // Steam purchase approvals arrive through this event and are matched to steamOrder in
            // SteamAnswered.
            steam.PurchaseAnswered += SteamAnswered;
            SteamAchievements = new SteamAchievements(steam, Core.AchievementCatalog.For(store.Content, null),
                settings.SteamAppId, settings.SteamTestAppId, development, null);
            steam.StatsStored += SteamAchievements.Stored;
        }
    }

    /// <summary>
    /// Loads the online settings once and gives them to both the client and the service; a Steam
    /// client is requested only on Steam builds.
    /// </summary>
    public static AccountService Create(RunStore store, bool development = false)
    {
        var settings = OnlineSettings.Load();
        return new AccountService(store, settings, new AccountClient(settings, null),
            BuildPlatform.Steam ? SteamClient.TryStart() : null, development);
    }

    public void SelectPlayer(string name)
    {
        // Selecting the same name again changes nothing, which is why Reload clears player first.
        if (name == player) return;
        player = name;
        // Tokens are stored per player key, so each player keeps its own session.
        Token = CredentialStore.Load(store.DirectoryPath, Key);
        Link = Token == null ? null : store.AccountLink(name);
        // A token without a stored link is dropped, so SignedIn never rests on only half of the
        // pair.
        if (Token != null && Link == null) Token = null;
        who = store.Account(name);
        // A player whose runs don't queue shows zero pending uploads even if the store holds some.
        PendingUploads = Queues ? store.PendingUploads(name) : 0;
        AwaitingCode = "";
        // The per-player flow state is reset: the code screen, the held password, the merge offer,
        // the one automatic Steam attempt, the cached flair and the failure streak.
        heldPassword = "";
        CanMergeSteam = false;
        steamTried = false;
        flairSent = null;
        Say(SignedIn || PlayersBackedUp ? "" : "Playing as a guest. Progress stays on this computer.");
        // Makes the next Update try a sync, or a Steam sign-in when no session is held.
        nextSync = clock;
        failures = 0;
    }

    private string Key => Settings.NameKey(player);
    public string Player => player;

    /// <summary>An offline player's runs never wait for an account: it promised to keep nothing.</summary>
    private bool Queues =>
        Link != null || (PlayersBackedUp && who.Kind == PlayerKind.BackedUp);

    /// <summary>
    /// The explanation shown when a sign-in, account creation or link is refused because of the
    /// player's kind.
    /// </summary>
    private string KindNote => who.Kind switch
    {
        PlayerKind.New => "Not backed up yet. Sign in or create an account to back this player up, or keep it offline.",
        PlayerKind.BackedUp => "Sign in again to keep this player synced. Its runs wait to upload until then.",
        PlayerKind.SignedOut => "Signed out: this player plays offline. Signing back in to its account replaces what it earns and buys meanwhile with the account's progress.",
        _ => "An offline player: its progress stays on this computer, and it doesn't rank online.",
    };

    /// <summary>
    /// Clearing player first defeats the same-name early return in SelectPlayer, so the token, link
    /// and kind are read again from the store.
    /// </summary>
    public void Reload(string name)
    {
        player = "";
        SelectPlayer(name);
    }

    public void Update(double seconds)
    {
        // The clock is only the sum of these seconds, and every schedule in the class is measured
        // against it.
        clock += seconds;
        steam?.Pump();
        SteamAchievements?.Update(clock);
        boardSeconds = seconds;
        // Quiet, so a board refresh that throws never replaces the message the player sees.
        Guarded(boardStep ??= () => Board.Update(boardSeconds), null, quiet: true);
        WatchCheckout();
        Guarded(watchStep ??= WatchLink, null);
        Guarded(configStep ??= AskConfig, null, quiet: true);

        // Removing before applying lets an apply that checks Busy see its own task gone; i-- keeps
        // the entry that shifts into slot i from being skipped.
        for (var i = 0; i < running.Count; i++)
            if (running[i].task.IsCompleted)
            {
                var (task, apply, broken) = running[i];
                running.RemoveAt(i--);
                Guarded(apply, broken);
            }

        // Every 15 clock seconds, settings changed locally since the last sync pull the next sync
        // forward.
        if (SignedIn && CarriesProgress && !Busy && clock >= settingsCheck)
        {
            settingsCheck = clock + 15;
            var mine = SettingsHere();
            if (mine != null && !Preferences.PortableSettings.Same(mine, Link.SyncedProgress.Settings))
                nextSync = Math.Min(nextSync, Soonest);
        }

        if (player.Length == 0 || Busy || clock < nextSync) return;
        // A build flagged too old parks syncing; only a later SelectPlayer or Linked reschedules
        // it.
        if (TooOld) { nextSync = double.MaxValue; return; }

        // A signed-in player syncs, rolling back through SyncBroken if the step throws. Otherwise
        // one automatic Steam sign-in is tried per player, and failing both, syncing parks until
        // something reschedules it.
        if (SignedIn) Guarded(syncStep ??= Sync, SyncBroken, quiet: true);
        else if (steam is { Available: true } && !steamTried
            && (!PlayersBackedUp || who.Kind == PlayerKind.BackedUp))
        {
            // A backed-up player signs in here rather than from a button: it promised to
            // sync, and its runs sit unuploaded until it does.
            steamTried = true;
            SignInWithSteam();
        }
        else nextSync = double.MaxValue;
    }

    public void RunSaved(JsonObject report)
    {
        // Under backed-up mode a signed-out player's kind is read again, and its run queues only
        // if it is BackedUp; without an account in guest mode the run is not queued.
        if (PlayersBackedUp && !SignedIn)
        {
            who = store.Account(player);
            if (who.Kind != PlayerKind.BackedUp) return;
        }
        else if (!SignedIn) return;
        store.QueueUpload(player, report);
        PendingUploads = store.PendingUploads(player);
        // A run saved during an in-flight sync sets a flag that makes Apply schedule another pass
        // one second later.
        if (syncing) queuedWhileSyncing = true;
        nextSync = Soonest;
    }

    /// <summary>Immediate retry, e.g. from a button; never interrupts a sync in flight.</summary>
    public void SyncNow()
    {
        // Only reschedules, and Soonest still honours any server-imposed wait; Update starts the
        // sync once nothing is busy.
        if (SignedIn && !UpdateFirst()) nextSync = Soonest;
    }

    /// <summary>
    /// The apply closure reads work.Result only after Update sees the task complete. A task that
    /// ended in an exception makes Result throw an AggregateException, which Guarded handles like
    /// any other failing apply.
    /// </summary>
    private void Start<T>(Task<T> work, Action<T> apply, Action broken = null)
    {
        running.Add((work, () => apply(work.Result), broken));
    }

    /// <summary>
    /// A reply the game could not read is a failed sync, not a crashed game. The save is
    /// not touched until the server has answered fully, so nothing is lost: the next sync
    /// asks again.
    /// </summary>
    public bool GuardsReplies => settings.ReplyGuard;

    /// <summary>
    /// With ReplyGuard off the apply runs bare and any exception leaves Update. With it on, the
    /// error is recorded and logged, the rollback runs with its own errors logged, and unless quiet
    /// the Unreadable message is shown.
    /// </summary>
    private void Guarded(Action apply, Action broken, bool quiet = false)
    {
        if (!settings.ReplyGuard) { apply(); return; }
        try { apply(); }
        catch (Exception error)
        {
            LastFault = error;
            Console.Error.WriteLine("An account reply was not applied: " + error);
            try { broken?.Invoke(); }
            catch (Exception second) { Console.Error.WriteLine("Putting the account back failed too: " + second); }
            if (!quiet) Say(Unreadable, error: true);
        }
    }

    /// <summary>Set when a reply could not be applied, for tests.</summary>
    internal Exception LastFault { get; private set; }

    /// <summary>Seconds until the next scheduled sync, for tests.</summary>
    internal double SyncDueIn => nextSync == double.MaxValue ? double.MaxValue : nextSync - clock;
    internal int FailuresInARow => failures;
    internal bool IsSetAside(string runId) => setAside.Contains(runId);

    public string Message { get; private set; } = "";
    public const string Unreadable = "The server's reply couldn't be read. Your progress is safe: try again later.";

    /// <summary>Mail can be turned off per Supabase project: say what that means, not that the server failed.</summary>
    public const string MailDown =
        "The email couldn't be sent just now. Nothing changed: try again in a few minutes.";
    public const string MailLimit =
        "Too many emails for now. Wait a minute, then try again.";
    public const string AddressLimit =
        "Too many emails to this address for now. Check your inbox and spam folder for the last one, or try again in an hour.";
    public const string SignupBusy =
        "Too many account emails are being sent from the game right now. Try again in a little while, or use the Account page at game-accounts.example.";

    /// <summary>
    /// The last title and nameplate sent, so SetFlair skips an identical pair; it is cleared
    /// whenever the token or the player changes.
    /// </summary>
    private (string profile, string nameplate)? flairSent;
    private void Say(string text, bool error = false) { Message = text; MessageIsError = error; }

    /// <summary>For screens that send on the game's behalf and owe the player what came back.</summary>
    public void Note(string text, bool error = false) => Say(text, error);

    /// <summary>Whether the sign-up screen asks for an age declaration.</summary>
    public bool AsksAge => settings.AgeQuestion;

    /// <summary>Whether finishing a sign-up screen asks to agree to the current terms first.</summary>
    public bool ShowsTerms => settings.SignupTerms;

    /// <summary>Says what a mail that was not sent means instead of echoing the service.</summary>
    private bool MailFailed(ApiResult result, string doing)
    {
        // Only a failure that is not offline is mapped to a mail message, for example a 429 whose
        // error mentions "email" gives MailLimit. Anything unmapped goes through Failed, so a
        // successful result returns false and a failure returns true.
        var note = result is { Ok: false, Offline: false } ? result.Code switch
        {
            "email_limit" => AddressLimit,
            "signup_busy" => SignupBusy,
            "over_email_send_rate_limit" => MailLimit,
            _ when result.Status == 429
                && (result.Error.Contains("email", StringComparison.OrdinalIgnoreCase)
                    || result.Error.Contains("security purposes", StringComparison.OrdinalIgnoreCase)) => MailLimit,
            _ when result.Error.Contains("Error sending", StringComparison.OrdinalIgnoreCase) => MailDown,
            _ => null,
        } : null;
        if (note == null) return Failed(result, doing);
        Say(note, error: true);
        return true;
    }

    private bool Failed(ApiResult result, string doing)
    {
        // A successful result is left alone and returns false, so callers write "if (Failed(...))
        // return".
        if (result.Ok) return false;
        Offline = result.Offline;
        // Offline is shown as a calm, non-error note; any other failure shows the action name and
        // the server's error text.
        Say(result.Offline ? "Offline. Your progress is safe and will sync later." : doing + ": " + result.Error, error: !result.Offline);
        return true;
    }

    public bool SteamRunning => steam is { Available: true };

    public void SignInSteam()
    {
        if (MaySignIn) SignInWithSteam();
        else Say(KindNote, error: true);
    }

    /// <summary>
    /// linkTo is passed straight to SteamSignIn; AfterEmail passes the fresh token here. A missing
    /// ticket becomes a made-up 401 result so it is reported like any other failed sign-in.
    /// </summary>
    private void SignInWithSteam(string linkTo = null)
    {
        if (UpdateFirst()) return;
        if (steam is not { Available: true }) { Say("Steam is not running.", error: true); return; }
        Say("Signing in with Steam…");
        // ContinueWith plus Unwrap turns the ticket task into the sign-in request task; if getting
        // the ticket throws, reading t.Result passes that exception on to the apply step.
        Start(steam.TicketAsync().ContinueWith(t =>
                t.Result == null
                    ? Task.FromResult(new ApiResult(401, null, "Steam did not provide a sign-in ticket.", ""))
                    : client.SteamSignIn(t.Result, linkTo)).Unwrap(),
            result =>
            {
                // A 409 with this code means the Steam identity already owns an account, so a
                // merge is offered instead of showing an error.
                if (result.Status == 409 && result.Code == "steam_has_account")
                {
                    CanMergeSteam = true;
                    Say("This Steam account has its own DralaLin account. Merge them if one is new.", error: true);
                    return;
                }
                // A failed Steam sign-in schedules a retry after RetrySeconds; Update sends it to
                // the else branch because steamTried is now set.
                if (Failed(result, "Steam sign-in")) { nextSync = clock + settings.RetrySeconds; return; }
                // The body's "created" flag chooses between the welcome text and the plain sign-in
                // text.
                Linked(result.Body, result.Body["created"]?.GetValue<bool>() == true
                    ? "Welcome! Your Steam account now saves your progress." : "Signed in with Steam.");
            });
    }

    public void SignIn(string email, string password)
    {
        if (!MaySignIn) { Say(KindNote, error: true); return; }
        if (UpdateFirst()) return;
        Say("Signing in…");
        // Exchange turns the password session into the game's session before Linked sees it.
        Start(Exchange(client.SignIn(email.Trim(), password)), result =>
        {
            // An unconfirmed email moves to the code screen; with link confirmation the password
            // is held so WatchLink can finish sign-in once the link is followed.
            if (result.Status == 400 && result.Error.Contains("not confirmed", StringComparison.OrdinalIgnoreCase))
            {
                AwaitingCode = "signup:" + email.Trim();
                if (ConfirmsByLink)
                {
                    Wait(password);
                    Say("Confirm your email first: open the link in the email we sent, or enter its code.", error: true);
                }
                else Say("Confirm your email first: enter the code we sent.", error: true);
            }
            else if (!Failed(result, "Sign-in")) AfterEmail(result.Body, "Signed in.");
        });
    }

    public void CreateAccount(string email, string password, bool over13)
    {
        if (!MayCreateAccount)
        { Say(MaySignIn ? "This player signs in to its own account: sign in with it." : KindNote, error: true); return; }
        // Checked before any request, so a password of 7 characters never reaches the server.
        if (password.Length < 8) { Say("Use a password of at least 8 characters.", error: true); return; }
        if (UpdateFirst()) return;
        Say("Creating your account…");
        // The browser's token is what marks the confirmation as the game's, so
        // following the link settles the challenge without the code being typed.
        var watch = ConfirmsByLink ? Convert.ToHexStringLower(
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)) : null;
        Start(client.SignUp(email.Trim(), password, over13, watch), result =>
        {
            // An "already registered" error skips MailFailed and reaches the same code screen and
            // wording as a new address.
            if (!result.Error.Contains("already registered", StringComparison.OrdinalIgnoreCase)
                && MailFailed(result, "Sign-up")) return;
            AwaitingCode = "signup:" + email.Trim();
            if (watch != null)
            {
                // Watches are keyed by the trimmed email and ignore case, matching how
                // AwaitingCode is built.
                watches[email.Trim()] = watch;
                Wait(password);
                Say($"If {email.Trim()} is new, an email with a link and a code is on its way. If it already " +
                    "has an account, no email is sent: sign in, or use FORGOT PASSWORD.");
            }
            else Say($"If {email.Trim()} is new, a code is on its way: enter it to confirm your email. If " +
                $"it already has an account, no code is sent: sign in, or use FORGOT PASSWORD.");
        });
    }

    public void EnterCode(string code, string newPassword = "")
    {
        if (AwaitingCode.Length == 0 || UpdateFirst()) return;
        // Split with a limit of 2 keeps any colon after the first inside the email part.
        var parts = AwaitingCode.Split(':', 2);
        var type = parts[0];
        var email = parts[1];
        // An empty code in link mode, with a password held, checks whether the link was already
        // followed by trying to sign in.
        if (type == "signup" && code.Trim().Length == 0 && ConfirmsByLink && heldPassword.Length > 0)
        { ConfirmByLink(email, asked: true); return; }
        if (type == "signup" && code.Trim().Length == 0 && ConfirmsByLink)
        { Say("Enter the code from the email, or open its link and sign in.", error: true); return; }
        // Recovery needs the new password before the code is sent, since Verify sets it right
        // after verifying.
        if (type == "recovery" && newPassword.Length < 8)
        {
            Say("Choose a new password of at least 8 characters.", error: true);
            return;
        }
        Say("Checking the code…");
        // A signed-in player's token makes a signup verification absorb the new email account into
        // the current one.
        var current = SignedIn ? Token : null;
        Start(Verify(type, email, code.Trim(), newPassword, current,
                type == "signup" ? newPassword : null), result =>
        {
            if (Failed(result, "Code")) return;
            AwaitingCode = "";
            heldPassword = "";
            AfterEmail(result.Body, type == "recovery" ? "Password changed. Signed in." : "Email confirmed. Signed in.");
        });
    }

    /// <summary>
    /// Kept in memory only while the link flow waits; cleared on confirmation, CancelCode, a
    /// successful code and a player change.
    /// </summary>
    private string heldPassword = "";

    /// <summary>Watching the server for the link instead of the code, while the code screen waits.</summary>
    private readonly Dictionary<string, string> watches = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The link is polled every 3 seconds for the first 600 seconds of waiting, then every 30.
    /// </summary>
    private const double WatchSeconds = 3, SlowWatchSeconds = 30, SlowAfterSeconds = 600;
    private double nextWatch, watchingSince;

    private void Wait(string password)
    {
        heldPassword = password;
        nextWatch = clock;
        watchingSince = clock;
    }

    public bool ConfirmsByLink => settings.EmailLinkConfirm;

    /// <summary>
    /// All four must hold: link mode, a signup code pending, a held password and a watch id for
    /// that email.
    /// </summary>
    public bool WatchesLink =>
        ConfirmsByLink && AwaitingCode.StartsWith("signup:") && heldPassword.Length > 0
        && watches.ContainsKey(AwaitingCode[7..]);

    private Task<ApiResult> watchQuestion;

    /// <summary>
    /// First collects a finished poll, then starts the next one. The poll task is not in running,
    /// so it never makes Busy true.
    /// </summary>
    private void WatchLink()
    {
        if (watchQuestion is { IsCompleted: true } finished)
        {
            // Cleared before reading Result, so a poll that ended in an exception is dropped and
            // the next poll is still started later.
            watchQuestion = null;
            var r = finished.Result;
            // The link was followed: sign in with the held password, unless something else is in
            // flight.
            if (r.Ok && r.Body?["confirmed"]?.GetValue<bool>() == true && WatchesLink && !Busy)
                ConfirmByLink(AwaitingCode[7..], false);
            else if (r.Status is 400 or 404 && AwaitingCode.StartsWith("signup:"))
                // The link expired, or the link's watch is unknown on this server:
                // only the code, typed in the same screen, can confirm now.
                watches.Remove(AwaitingCode[7..]);
        }
        if (watchQuestion != null || !WatchesLink || Busy || clock < nextWatch) return;
        // For example, 100 seconds into the wait the next poll is in 3 seconds; 700 seconds in, it
        // is in 30.
        nextWatch = clock + (clock - watchingSince < SlowAfterSeconds ? WatchSeconds : SlowWatchSeconds);
        var email = AwaitingCode[7..];
        watchQuestion = client.SignupConfirmed(email, watches[email]);
    }

    /// <summary>
    /// asked is true when the player pressed the button, so a background check that finds the
    /// address still unconfirmed stays silent.
    /// </summary>
    private void ConfirmByLink(string email, bool asked)
    {
        var password = heldPassword;
        var current = SignedIn ? Token : null;
        if (asked) Say("Checking…");
        Start(SignInConfirmed(email, password, current), result =>
        {
            // A reply for a flow the player has since left or replaced is ignored.
            if (!AwaitingCode.Equals("signup:" + email, StringComparison.Ordinal)) return;
            if (result is { Status: 400 } && result.Error.Contains("not confirmed", StringComparison.OrdinalIgnoreCase))
            {
                if (asked) Say("Not confirmed yet: open the link in the email we sent, or enter its code.", error: true);
            }
            else if (result.Offline) { Failed(result, "Sign-in"); nextWatch = clock + WatchSeconds; }
            else if (result is { Ok: false })
            {
                // Any other failure ends the flow and asks for a manual sign-in, since the link
                // did confirm the address.
                AwaitingCode = "";
                heldPassword = "";
                Say("Your email is confirmed. Sign in with your email and password.", error: true);
            }
            else { AwaitingCode = ""; heldPassword = ""; AfterEmail(result.Body, "Email confirmed. Signed in."); }
        });
    }

    /// <summary>
    /// Signs in with the password, then either opens the game session from that access token or,
    /// when a session already exists, absorbs the new account into it.
    /// </summary>
    private async Task<ApiResult> SignInConfirmed(string email, string password, string current)
    {
        var session = await client.SignIn(email, password);
        if (!session.Ok) return session;
        var supabase = session.Body["access_token"].GetValue<string>();
        return current == null ? await client.EmailSession(supabase)
            : await client.Absorb(current, supabase, password);
    }

    /// <summary>
    /// Verifies the code, sets the new password for recovery, then either absorbs into the current
    /// session (signup while signed in) or opens a session. Any failing step returns its own
    /// result.
    /// </summary>
    private async Task<ApiResult> Verify(string type, string email, string code, string newPassword, string current, string password)
    {
        var result = await client.VerifyCode(type, email, code);
        if (!result.Ok) return result;
        var supabase = result.Body["access_token"].GetValue<string>();
        if (type == "recovery")
        {
            var set = await client.SetPassword(supabase, newPassword);
            if (!set.Ok) return set;
        }
        return current != null && type == "signup"
            ? await client.Absorb(current, supabase, password is { Length: >= 8 } ? password : null)
            : await client.EmailSession(supabase);
    }

    /// <summary>
    /// Passes a failed sign-in through unchanged; a successful one is traded for the game session
    /// using its access token.
    /// </summary>
    private async Task<ApiResult> Exchange(Task<ApiResult> signedIn)
    {
        var result = await signedIn;
        return result.Ok ? await client.EmailSession(result.Body["access_token"].GetValue<string>()) : result;
    }

    /// <summary>
    /// After linking, a running Steam client is attached to the account if the account's identities
    /// list has no steam provider; nothing happens when that list is absent.
    /// </summary>
    private void AfterEmail(JsonObject body, string message)
    {
        Linked(body, message);
        if (steam is { Available: true } && Link?.Summary["identities"] is JsonArray identities
            && !identities.Any(i => i?["provider"]?.GetValue<string>() == "steam"))
            SignInWithSteam(Token);
    }

    public void ResendCode()
    {
        // Only a signup code can be resent; a recovery flow makes no request.
        if (AwaitingCode.StartsWith("signup:"))
            Start(client.ResendConfirmation(AwaitingCode[7..]), r =>
            { if (!MailFailed(r, "Resend")) Say(ConfirmsByLink
                ? "A new email is on its way. Use the newest one."
                : "A new code is on its way."); });
    }

    public void ForgotPassword(string email)
    {
        Start(client.RequestPasswordReset(email.Trim()), result =>
        {
            if (MailFailed(result, "Reset")) return;
            // The recovery code screen opens only when the reset request did not fail.
            AwaitingCode = "recovery:" + email.Trim();
            Say("If that email has an account, a reset code is on its way. Enter it with a new password.");
        });
    }

    public void CancelCode()
    {
        // Watches are kept, so a later signup for the same email can still be polled by link.
        AwaitingCode = "";
        heldPassword = "";
        Say("");
    }

    public bool CanMergeSteam { get; private set; }

    /// <summary>
    /// Signs in with the Steam ticket to get that account's token, then absorbs it into the token
    /// captured here, which was current when the merge began.
    /// </summary>
    public void MergeSteam()
    {
        if (!SignedIn || steam is not { Available: true }) return;
        var current = Token;
        Say("Merging accounts…");
        Start(steam.TicketAsync().ContinueWith(async t =>
        {
            if (t.Result == null)
                return new ApiResult(401, null, "Steam did not provide a sign-in ticket.", "");
            var game = await client.SteamSignIn(t.Result);
            return game.Ok ? await client.Absorb(current, game.Body["token"].GetValue<string>()) : game;
        }).Unwrap(), result =>
        {
            if (Failed(result, "Merge")) return;
            CanMergeSteam = false;
            Linked(result.Body, "Accounts merged.");
        });
    }

    private void Linked(JsonObject body, string message)
    {
        // The body must carry an account object; a missing one throws, which Guarded reports.
        var account = body["account"].AsObject();
        if (PlayersBackedUp)
        {
            // The kind is read fresh from the store because another screen may have changed it
            // since selection.
            who = store.Account(player);
            // An account signs in only as the name it was taken for: taking another
            // account merges that account's progress into this player, which is not
            // what signing in means, and a player that deleted its record carries its
            // old account id even after the server account is gone.
            var accountid = account["id"]?.GetValue<string>() ?? "";
            // An empty recorded account id skips the check below, so a player with no recorded id
            // may take any account.
            var backed = who.Kind is PlayerKind.BackedUp or PlayerKind.SignedOut;
            if (who.Kind == PlayerKind.Offline)
            { Say(KindNote, error: true); Changed?.Invoke(); return; }
            if (backed && who.AccountId.Length > 0 && accountid != who.AccountId)
            {
                Say("That's a different account. A player signs in to its own account only: make a new player for that one.", error: true);
                Changed?.Invoke();
                return;
            }
            // And not one another player already has, since one account backs up one
            // player and a second device backing up a canonical name must not alter
            // another player's stored identity.
            var holder = store.AccountHolder(accountid, player);
            if (holder is { Length: > 0 })
            {
                // The account's own display name, not the other player's key: under
                // the username fallback the two can show the same name and tell
                // nothing about WHICH player to play instead.
                var held = PlayerName(holder);
                Say($"That account already backs up {held} on this computer, and an account " +
                    $"backs up one player here. Play as {held}, or remove {held} on the players screen first.", error: true);
                Changed?.Invoke();
                return;
            }
        }
        // Worked out before SaveAccount, which creates the link this checks for.
        var first = store.AccountLink(player) == null;
        Token = body["token"].GetValue<string>();
        flairSent = null;
        // The token is stored per player key so SelectPlayer restores it on the next launch.
        CredentialStore.Save(store.DirectoryPath, Key, Token);
        store.SaveAccount(player, account);
        // Marking the first link as migrated means Sync's migration step never sends this
        // backed-up player's local purchases.
        if (PlayersBackedUp && first) store.MarkMigrated(player);
        who = store.Account(player);
        if (first)
        {
            // A backed-up player kept its own progress away from the account: that is
            // the point of taking one, so nothing of it merges into the account.
            var moved = PlayersBackedUp ? 0 : store.QueueGuestHistory(player);
            if (moved > 0)
                message += $" Uploading {moved} run{(moved == 1 ? "" : "s")} from this computer.";

            // Replace the account's default "Aurist_" name with the player's own.
            var clean = Settings.CleanName(player);
            // Every character that isn't an ASCII letter or digit becomes an underscore, so a
            // clean name "Jo Ann" becomes "Jo_Ann"; a name with fewer than 3 characters left after
            // trimming underscores keeps the default.
            var typed = new string(clean.Select(c =>
                char.IsAsciiLetterOrDigit(c) ? c : '_').ToArray());
            if (!PlayersBackedUp && account["display_name"]?.GetValue<string>() is { } current
                && current.StartsWith("Aurist_") && typed.Trim('_').Length >= 3)
                Start(client.UpdateAccount(Token, new { display_name = typed[..Math.Min(20, typed.Length)] }), _ => {});
        }
        Link = store.AccountLink(player);
        PendingUploads = store.PendingUploads(player);
        Offline = false;
        Say(message);
        // A fresh link syncs on the next Update with a clean failure streak.
        nextSync = clock;
        failures = 0;
        Changed?.Invoke();
    }

    public void SetFlair(string title, string nameplate)
    {
        // A signed-out player sends nothing, and a repeat of the last pair sent is skipped.
        if (!SignedIn || flairSent == (title, nameplate)) return;
        flairSent = (title, nameplate);
        Start(client.UpdateAccount(Token, new
        {
            flair = new { title = title == "" ? null : title, nameplate = nameplate == "" ? null : nameplate }
        }), result =>
        {
            // Only an offline failure forgets the pair so it is sent again; any other refusal
            // keeps it, so the same pair is not retried.
            if (!result.Ok) { if (result.Offline) flairSent = null; return; }
            store.SaveAccount(player, result.Body["account"].AsObject());
            Link = store.AccountLink(player);
        });
    }

    public void Rename(string name) => Change(new { display_name = name }, "Name changed.");
    public void SetShowProfile(bool on) => Change(new { show_profile = on },
        on ? "Your runs and cosmetics show on your profile." : "Your profile is private.");
    public void SetShowOnLeaderboard(bool on) => Change(new { show_on_leaderboard = on },
        on ? "Your best runs appear on the public leaderboard." : "You are hidden from the public leaderboard.");

    /// <summary>
    /// Sends one account field change and stores the returned account; a signed-out player is
    /// ignored without a message.
    /// </summary>
    private void Change(object change, string done)
    {
        if (!SignedIn) return;
        Start(client.UpdateAccount(Token, change), result =>
        {
            if (Failed(result, "Account")) return;
            store.SaveAccount(player, result.Body["account"].AsObject());
            Link = store.AccountLink(player);
            Say(done);
            Changed?.Invoke();
        });
    }

    public void SignOut(bool everywhere = false)
    {
        // The request is created here with the token before Forget clears it, and its reply is
        // ignored.
        if (everywhere && Token != null)
            Start(client.SignOutEverywhere(Token), _ => {});
        // Under backed-up mode the player keeps its account record as signed out; in guest mode
        // the account is forgotten.
        Forget(PlayersBackedUp ? Leaving.SignedOut : Leaving.Guest);
        Say(PlayersBackedUp
            ? (everywhere ? "Signed out on every device." : "Signed out.") + " This player plays offline now."
            : everywhere ? "Signed out on every device."
            : "Signed out. Playing as a guest.");
    }

    public void DeleteAccount()
    {
        if (!SignedIn) return;
        Say("Deleting your account…");
        // Local state is forgotten only after the server confirms the deletion.
        Start(client.DeleteAccount(Token), result =>
        {
            if (Failed(result, "Delete")) return;
            Forget(Leaving.Deleted);
            Say(PlayersBackedUp
                ? "Your account and its online data were deleted. This player stays on this computer as an offline player."
                : "Your account and its online data were deleted. This computer keeps your local progress as a guest.");
        });
    }

    private void Forget(Leaving why)
    {
        // The stored credential is always removed, whatever the reason for leaving.
        CredentialStore.Save(store.DirectoryPath, Key, null);
        if (why == Leaving.SignedOut) store.SignOutPlayer(player);
        // A backed-up player keeps its record after a deletion, as a player with
        // nothing backing it up: deleting the account never deletes the player.
        else if (why == Leaving.Deleted)
        {
            // Under backed-up mode an expired session reaches none of these branches, so the store
            // keeps the player's account as it was.
            if (PlayersBackedUp) store.AccountDeleted(player);
            else store.ForgetAccount(player, true);
        }
        // A guest forgets the account on any leaving; a backed-up player keeps it.
        else if (why == Leaving.Guest || !PlayersBackedUp) store.ForgetAccount(player, false);
        Token = null;
        Link = null;
        // Blocks the automatic Steam sign-in in Update; Apply sets it back to false after an
        // expiry when Steam can renew the session.
        steamTried = true;
        flairSent = null;
        who = store.Account(player);
        PendingUploads = Queues ? store.PendingUploads(player) : 0;
        Changed?.Invoke();
    }

    private bool syncing;
    private bool steamTried;
    /// <summary>
    /// nextSync set to double.MaxValue means syncing is parked until something reschedules it.
    /// </summary>
    private double clock, nextSync;
    /// <summary>
    /// With backoff on, no sync is due before notBefore; at clock 100 and notBefore 130, Soonest is
    /// 130.
    /// </summary>
    private double Soonest => settings.UploadBackoff ? Math.Max(clock, notBefore) : clock;
    /// <summary>
    /// Consecutive failures counted by Retry; reset by a clean pass, a new link or a player change.
    /// </summary>
    private int failures;

    /// <summary>No sync is asked for before this, once the server has throttled or named a retry time.</summary>
    private double notBefore;

    /// <summary>A run finished while a sync was already on its way: it needs another pass even if this one carried the last of the queue.</summary>
    private bool queuedWhileSyncing;

    /// <summary>
    /// Built by SyncAsync off the calling thread and read only by Apply once Update sees the task
    /// finish.
    /// </summary>
    private sealed class Outcome
    {
        /// <summary>
        /// Per-run results that Apply uses to finish or fail each queued upload.
        /// </summary>
        public List<(string runId, ApiResult result)> Uploads = [];
        public ApiResult Failure;
        public JsonObject Account;
        public string NewToken;
        public bool Migrated;
        public long? Revision;
        public CloudProgress Synced;
        public List<JsonObject> History;
        public JsonObject Counters;
        public string HistoryAt = "";
        public JsonObject SentSettings;
        public string Player = "";
        /// <summary>
        /// A 429, or a 408 under backoff, that stopped the upload loop without failing the rest of
        /// the pass.
        /// </summary>
        public ApiResult Throttled;
        public bool More;
    }

    // Read on the main thread before the task starts: reading them from the task
    // raced the next Update and synced one player's progress under another's key.
    private sealed record Snapshot(string Token, AccountLink Link, List<QueuedRun> Queue,
        CloudProgress Local, List<string> GuestItems, bool Migrate,
        List<(string id, string at)> Claims,
        bool Carry = false, string HistoryAt = "", string Player = "", bool More = false);

    /// <summary>
    /// Expired is used when a sync meets a 401; it keeps a backed-up player's stored account
    /// untouched.
    /// </summary>
    private enum Leaving { Guest, SignedOut, Deleted, Expired }

    private void Sync()
    {
        // The syncing flag stops a second pass from starting before Apply or SyncBroken clears it.
        if (syncing) return;
        syncing = true;
        var link = Link;
        List<QueuedRun> queue;
        var more = false;
        bool migrate;
        if (settings.UploadBackoff)
        {
            // One run past the batch tells whether another pass is needed.
            var batch = Math.Max(1, settings.UploadsPerSync);
            // Asks for enough runs to fill the batch after set-aside ones are removed, plus one.
            // With a batch of 5 and 2 set aside it asks for 8; if 6 remain, more is true and 5 are
            // sent.
            var waiting = store.UploadQueue(player, batch + setAside.Count + 1)
                .Where(run => !setAside.Contains(run.RunId)).ToList();
            more = waiting.Count > batch;
            queue = waiting.Take(batch).ToList();
            // Guest purchases are sent only on the pass that empties the queue.
            migrate = !link.Migrated && !more;
        }
        else
        {
            queue = store.UploadQueue(player, settings.UploadsPerSync);
            // Without backoff, migration waits until this batch holds every pending upload.
            migrate = !link.Migrated && store.PendingUploads(player) == queue.Count;
        }
        // Cleared here so only runs saved after the snapshot ask for an extra pass.
        queuedWhileSyncing = false;
        var local = store.CloudProgress(player) with { Settings = SettingsHere() };
        // Purchases are read only when migrating and the history cursor only when progress is
        // carried, so the snapshot holds nothing the task won't use.
        var snapshot = new Snapshot(Token, link, queue, local,
            migrate ? store.Purchases(player).ToList() : [], migrate, AchievementClaims(link),
            CarriesProgress, CarriesProgress ? store.HistoryCursor(player) : "", player, more);
        Start(SyncAsync(snapshot), Apply, SyncBroken);
    }

    private void SyncBroken()
    {
        // Runs when Sync or Apply throws. The pass counts as an unreachable failure, so backoff
        // and the retry limit still apply.
        syncing = false;
        nextSync = settings.UploadBackoff
            ? Retry(ApiResult.Unreachable("unreadable reply"))
            : clock + settings.RetrySeconds;
    }

    private double Retry(ApiResult result)
    {
        failures++;
        // A lasting failure, or reaching RetryAttempts in a row, parks syncing. With RetryAttempts
        // 3 the third failure parks it, and a setting of 0 parks on the first.
        if (Backoff.Lasting(result) || failures >= Math.Max(1, settings.RetryAttempts)) return double.MaxValue;
        var at = clock + Backoff.Delay(failures, settings.RetrySeconds, settings.BackoffMaxSeconds,
            result.RetryAfter, Random.Shared.NextDouble());
        // A throttled result or one with Retry-After also moves notBefore, so RunSaved and SyncNow
        // can't pull the next sync earlier.
        if (Backoff.Throttled(result) || result.RetryAfter.HasValue) notBefore = at;
        return at;
    }

    /// <summary>
    /// Null when progress isn't carried or no reader is set, which leaves settings out of the
    /// merge.
    /// </summary>
    private JsonObject SettingsHere() => CarriesProgress ? ReadSettings?.Invoke(player) : null;

    /// <summary>
    /// Uses only the snapshot, the client and settings, never the mutable fields. It uploads,
    /// migrates, claims, refreshes the account, reads history, then merges saves, and stops at the
    /// first hard failure with whatever it gathered so far.
    /// </summary>
    private async Task<Outcome> SyncAsync(Snapshot s)
    {
        var o = new Outcome { Player = s.Player, SentSettings = s.Local.Settings, More = s.More };
        foreach (var run in s.Queue)
        {
            var result = await client.UploadRun(s.Token, run.RunId, run.Report);
            // Under backed-up mode a 5xx result is recorded before the pass stops, so Apply marks
            // that run failed.
            if (PlayersBackedUp && !result.Offline && result.Status >= 500)
                o.Uploads.Add((run.RunId, result));
            if (result.Offline || result.Status is >= 500 or 401 or 429)
            {
                // For example, a 503, a 401 or an offline result ends the pass as a failure, while
                // a 429 only ends the upload loop.
                if (result.Status != 429) { o.Failure = result; return o; }
                o.Throttled = result;
                break;
            }
            if (settings.UploadBackoff && result.Status == 408) { o.Throttled = result; break; }
            o.Uploads.Add((run.RunId, result));
        }

        // A 429 break leaves fewer uploads than queued runs, so migration waits for a later pass.
        if (s.Migrate && o.Uploads.Count == s.Queue.Count)
        {
            var migrated = await client.MigrateGuest(s.Token, s.GuestItems);
            if (!migrated.Ok) { o.Failure = migrated; return o; }
            o.Migrated = true;
        }

        if (s.Claims.Count > 0)
        {
            var claimed = await client.ClaimAchievements(s.Token, s.Claims);
            // Only offline, 5xx and 401 stop the pass; any other claim refusal is passed over.
            if (claimed.Offline || claimed.Status is >= 500 or 401) { o.Failure = claimed; return o; }
        }

        var account = await client.Account(s.Token);
        if (!account.Ok) { o.Failure = account; return o; }
        o.Account = account.Body["account"].AsObject();
        // The server may renew the session; the renewed token is used for every later call in this
        // pass.
        o.NewToken = account.Body["session"]?["token"]?.GetValue<string>();
        var token = o.NewToken ?? s.Token;
        if (s.Carry) await ReadHistory(s, o, token);

        var serverRevision = o.Account["save"]?["revision"]?.GetValue<long>() ?? 0;
        var mine = s.Local;
        var revision = s.Link.SaveRevision;
        CloudProgress theirs = null;
        // Equal revisions mean the server still holds what was last synced, so it isn't
        // downloaded.
        if (serverRevision != revision)
        {
            var save = await client.Save(token);
            if (!save.Ok) { o.Failure = save; return o; }
            theirs = CloudProgress.FromJson(save.Body["save"]?["data"] as JsonObject);
            revision = save.Body["save"]?["revision"]?.GetValue<long>() ?? 0;
        }

        var before = s.Link.SyncedProgress;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var server = theirs ?? before;
            // A three-way merge of local, server and last-synced progress; if the result already
            // equals the server's copy, nothing is written.
            var merged = CloudProgress.Merge(mine, server, before);
            if (merged.SameAs(server))
            {
                o.Revision = revision;
                o.Synced = merged;
                return o;
            }
            // The write names the revision it was based on; a 409 carrying the newer save starts
            // another merge against it.
            var put = await client.PutSave(token, SaveFormat, merged.ToJson(), revision,
                SaveDevice(settings.SaveDevicePlatform));
            if (put.Ok)
            {
                o.Revision = put.Body["revision"].GetValue<long>();
                o.Synced = merged;
                return o;
            }
            // Another device saved in between: merge over its save and try again.
            if (put.Status != 409 || put.Body?["save"] is not JsonObject conflict) { o.Failure = put; return o; }
            theirs = CloudProgress.FromJson(conflict["data"] as JsonObject);
            revision = conflict["revision"].GetValue<long>();
            // The next attempt merges from what was already merged, so local changes carry through
            // each conflict.
            mine = merged;
        }
        // After three conflicts Synced stays unset, so Apply stores no progress this pass.
        return o;
    }

    private async Task ReadHistory(Snapshot s, Outcome o, string token)
    {
        // The cursor is moved back 10 minutes, so a cursor of 12:30 UTC asks for runs after 12:20;
        // an empty or unreadable cursor asks from the start.
        string after = DateTimeOffset.TryParse(s.HistoryAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var at)
            ? at.UtcDateTime.AddMinutes(-10).ToString("yyyy-MM-ddTHH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture)
            : null;
        // At most 20 pages; it stops on a failed reply, when the server says no more, or when the
        // cursor would not advance.
        for (var page = 0; page < 20; page++)
        {
            var result = await client.History(token, after);
            if (!result.Ok || result.Body == null) return;
            var runs = (result.Body["runs"] as JsonArray ?? []).OfType<JsonObject>().ToList();
            (o.History ??= []).AddRange(runs);
            // Each page replaces the counters, so the last page read wins.
            o.Counters = result.Body["counters"] as JsonObject;
            var last = runs.LastOrDefault()?["verified_at"] is JsonValue v && v.TryGetValue(out string text) ? text : null;
            if (last != null) o.HistoryAt = last;
            if (result.Body["more"]?.GetValue<bool>() != true || last == null || last == after) return;
            after = last;
        }
    }

    /// <summary>
    /// Runs on the Update thread. Upload results are settled first, before the player check,
    /// because they refer to queued run ids.
    /// </summary>
    private void Apply(Outcome o)
    {
        syncing = false;

        var fresh = new List<BoardPlace>();
        foreach (var (runId, result) in o.Uploads)
        {
            // A placement is recorded only for a successful upload with PlacedNotice on, and kept
            // if it is shown or hidden ones are allowed.
            var place = settings.PlacedNotice && result.Ok
                ? BoardPlace.From(runId, result.Body?["placed"]) : null;
            if (place != null && (place.Shown || settings.PlacedNoticeHidden)) fresh.Add(place);
            if (result.Ok || result.Status is 400 or 409 or 413) // duplicate, or definitively rejected
                store.FinishUpload(runId);
            else
            {
                // Other failures stay queued with their error; under backoff a lasting one is also
                // set aside so later batches skip it.
                store.FailUpload(runId, result.Error);
                if (settings.UploadBackoff && Backoff.Lasting(result)) setAside.Add(runId);
            }
        }

        // The player may have changed while the request was in flight.
        if (o.Player.Length > 0 && o.Player != player)
        {
            // Token, account and progress from the other player's pass are dropped, and the newly
            // selected player syncs on the next Update.
            nextSync = clock; Changed?.Invoke();
            return;
        }

        // A run id already waiting in Placed is not added twice.
        Placed.AddRange(fresh.Where(p => !Placed.Any(q => q.RunId == p.RunId)));

        if (o.Migrated) store.MarkMigrated(player);
        if (o.NewToken != null)
        {
            Token = o.NewToken;
            CredentialStore.Save(store.DirectoryPath, Key, Token);
        }
        if (o.Account != null)
        {
            store.SaveAccount(player, o.Account);
            // Entries without an id are dropped and a missing time becomes an empty string; the
            // property holds the count MergeAchievements returns.
            AchievementsFromAccount = store.MergeAchievements(player, (o.Account["achievements"] as JsonArray ?? [])
                .OfType<JsonObject>().Select(a => (a["id"]?.GetValue<string>() ?? "", a["at"]?.GetValue<string>() ?? ""))
                .Where(a => a.Item1.Length > 0).ToList()).Count;
            if (o.History != null)
                RunsFromAccount = store.TakeAccountHistory(player, o.Account["id"]?.GetValue<string>() ?? "",
                    o.History, o.Counters, o.HistoryAt);
        }
        // Progress is applied only when the pass produced both a merged save and its revision.
        if (o.Synced != null && o.Revision is long rev)
        {
            store.ApplyCloudProgress(player, o.Synced);
            // Stores the new base, so the next three-way merge compares against it.
            store.SaveSyncedProgress(player, rev, o.Synced);
            if (CarriesProgress && o.Synced.Settings is { } carried)
                TakeSettings(carried, o.SentSettings);
        }
        PendingUploads = store.PendingUploads(player);

        if (o.Failure is { } failed)
        {
            if (failed.Status == 401)
            {
                // The session expired: wipe it quietly, then go for a fresh one
                // automatically (Steam) so the next restart has a token.
                Forget(Leaving.Expired);
                if (steam is { Available: true })
                {
                    steamTried = false;
                    nextSync = clock;
                    Say("Session ended. Signing in with Steam again…");
                    return;
                }
                Say("Your session ended. Sign in again to keep syncing.", error: true);
                return;
            }
            Failed(failed, "Sync");
            // With backoff the retry follows Retry's rules; without it the retry comes after
            // RetrySeconds.
            nextSync = settings.UploadBackoff ? Retry(failed) : clock + settings.RetrySeconds;
        }
        else
        {
            Offline = false;
            // Clears an offline note left over from an earlier failure, but not an error message.
            if (!MessageIsError && Message.StartsWith("Offline")) Say("");
            // Without backoff the next pass comes in 1 second while uploads remain, otherwise
            // after SyncMinutes, so 5 minutes gives 300 seconds.
            if (!settings.UploadBackoff) nextSync = clock + (PendingUploads > 0 ? 1 : settings.SyncMinutes * 60);
            else
            {
                // A throttled pass counts as a failure in Retry; a clean pass resets the streak
                // and comes back in 1 second if more runs or newly saved runs wait.
                if (o.Throttled is { } slow) nextSync = Retry(slow);
                else { failures = 0; nextSync = clock + (o.More || queuedWhileSyncing ? 1 : settings.SyncMinutes * 60); }
            }
        }
        // Keeps the current link if the store has none for this player.
        Link = store.AccountLink(player) ?? Link;
        Changed?.Invoke();
    }

    /// <summary>
    /// Takes the account's settings that changed elsewhere, except those the player
    /// changed here since they were sent.
    /// </summary>
    private void TakeSettings(JsonObject carried, JsonObject sent)
    {
        // Settings are read again now, since the player may have changed them while the sync was
        // in flight.
        var mine = ReadSettings?.Invoke(player);
        var accepted = new JsonObject();
        foreach (var (key, value) in carried)
        {
            // An account value equal to what was sent means nothing changed elsewhere for this
            // key.
            if (sent != null && Preferences.PortableSettings.Same(value, sent[key])) continue;
            // A key the player changed here since the send is kept: with volume sent as 5 and the
            // account now holding 7, a local 5 takes 7 but a local 6 stays 6.
            if (sent != null && mine != null && !Preferences.PortableSettings.Same(mine[key], sent[key])) continue;
            // A JsonNode that already belongs to carried cannot be added to another object, so it
            // is cloned.
            accepted[key] = value?.DeepClone();
        }
        if (accepted.Count > 0) WriteSettings?.Invoke(player, accepted);
    }

    public UpdateNotice BuildNotice { get; private set; }
    public bool ShowsUpdates => settings.UpdateNotice;
    public bool TooOld => settings.UpdateNotice && BuildNotice?.TooOld == true;
    internal bool ConfigPending => configQuestion != null;

    private Task<ApiResult> configQuestion;
    private double nextConfig;
    private bool configRead;

    /// <summary>
    /// A successful read happens once per service, since configRead is never reset; a failed read
    /// waits 300 seconds. The question is not in running, so it never makes Busy true.
    /// </summary>
    private void AskConfig()
    {
        if (!settings.UpdateNotice) return;
        if (configQuestion is { IsCompleted: true } asked)
        {
            configQuestion = null;
            // A task that ended in an exception counts as unreachable, so its Result is never
            // read.
            var result = asked.IsCompletedSuccessfully ? asked.Result : ApiResult.Unreachable("config");
            if (result.Ok && result.Body != null)
            {
                configRead = true;
                BuildNotice = UpdateNotice.From(result.Body, RunningVersion);
                // Reaching too old here shows the update words at once.
                if (TooOld) Say(UpdateWords, error: true);
            }
            else nextConfig = clock + 300;
        }
        if (configRead || configQuestion != null || clock < nextConfig) return;
        configQuestion = client.Config();
    }

    /// <summary>
    /// Empty until a config has been read; Steam builds point to Steam instead of the download
    /// address.
    /// </summary>
    public string UpdateWords => BuildNotice is { } notice
        ? BuildPlatform.Steam
            ? "This version is too old for online play. Update DralaLin in Steam: your runs wait here until then."
            : $"This version is too old for online play. Get {notice.Latest} at {notice.Address}: your runs wait here until then."
        : "";

    /// <summary>
    /// Gates every online action: when too old it shows the update words and returns true so the
    /// caller stops.
    /// </summary>
    private bool UpdateFirst()
    {
        if (!TooOld) return false;
        Say(UpdateWords, error: true);
        return true;
    }

    public void OpenDownloadPage()
    {
        // Only non-Steam builds open the download page, and only once a notice is loaded.
        if (BuildNotice is { } notice && !BuildPlatform.Steam) OpenBrowser?.Invoke(notice.Url);
    }

    private List<(string id, string at)> AchievementClaims(AccountLink link)
    {
        // A summary without an achievements array counts as knowing none.
        if (link.Summary["achievements"] is not JsonArray known) known = [];
        var knownIds = known.OfType<JsonObject>().Select(a => a["id"]?.GetValue<string>() ?? "")
            .ToHashSet();
        // Sends unlocked client-side achievements that the account doesn't list, at most 32 per
        // pass. Store read errors of these kinds give an empty list so the sync still runs.
        try { return store.Achievements(player).Where(a => a.Unlocked && a.Def.Server == "client"
            && !knownIds.Contains(a.Def.Id)).Select(a => (a.Def.Id, a.UnlockedAt)).Take(32).ToList(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or Microsoft.Data.Sqlite.SqliteException or InvalidDataException) { return []; }
    }

    /// <summary>
    /// Reads the count and resets it to zero, so each merge is reported once.
    /// </summary>
    public int TakeAchievementsFromAccount() { var n = AchievementsFromAccount; AchievementsFromAccount = 0; return n; }

    /// <summary>Board places from uploads made since the last draw.</summary>
    private readonly List<BoardPlace> Placed = new();

    public IReadOnlyList<BoardPlace> TakePlaced()
    {
        // Copies and clears, so each placement is handed out once.
        var taken = Placed.ToList();
        Placed.Clear();
        return taken;
    }

    /// <summary>Public share per achievement id, for the rarity chips: empty until loaded.</summary>
    public IReadOnlyDictionary<string, double> Rarity { get; private set; } = new Dictionary<string, double>();
    /// <summary>
    /// Negative infinity lets the first LoadRarity call run at once.
    /// </summary>
    private double rarityAt = double.NegativeInfinity;

    public void LoadRarity()
    {
        // Rarity is fetched at most once every 600 clock seconds.
        if (clock - rarityAt < SlowAfterSeconds) return;
        rarityAt = clock;
        Start(client.Achievements(), result =>
        {
            // A failed fetch resets the timestamp so the next call tries again.
            if (!result.Ok) { rarityAt = double.NegativeInfinity; return; }
            // Only entries with a numeric share and an id are kept; a repeated id makes
            // ToDictionary throw, which Guarded reports as an unreadable reply.
            Rarity = (result.Body?["achievements"] as JsonArray ?? [])
                .OfType<JsonObject>()
                .Where(a => a["share"] is JsonValue v && v.TryGetValue(out double _)
                    && a["id"] is JsonValue)
                .ToDictionary(a => (string)a["id"], a => (double)a["share"]);
        });
    }

    // Glimmer: the server's balance rides the link summary and refreshes with it.
    // Buying always happens on the server.
    public bool PacksLoaded { get; private set; }
    public bool GlimmerBusy { get; private set; }
    public bool PacksCountryOpen { get; private set; } = true;
    public IReadOnlyList<GlimmerPack> Packs { get; private set; } = [];
    public string GlimmerStatus { get; private set; } = "";
    public event Action<string> OpenBrowser;
    public long Glimmer => Link?.Glimmer ?? 0;
    public bool GlimmerOnHold => Link?.Summary["on_hold"]?.GetValue<bool>() == true;

    /// <summary>Whether to show items that need something outside Steam.</summary>
    public bool ShowPatreonItems => !BuildPlatform.Steam || SteamShowsPatreon;
    /// <summary>
    /// True only when the config flag is present and is the boolean true.
    /// </summary>
    public bool SteamShowsPatreon =>
        Link?.Summary["config"]?["steam_show_patreon_items"] is JsonValue v && v.TryGetValue(out bool on) && on;

    /// <summary>
    /// A fresh GUID string is sent with every call.
    /// </summary>
    public void Buy(string item, string currency, Action<bool, string> done) =>
        Purchase(() => client.Buy(Token, item, currency, Guid.NewGuid().ToString()), done);

    public void BuyBundle(string bundle, string currency, Action<bool, string> done) =>
        Purchase(() => client.BuyBundle(Token, bundle, currency, Guid.NewGuid().ToString()), done);

    /// <summary>
    /// done gets true and an empty text on success, or false with a message when signed out, too
    /// old, offline, refused or unreadable.
    /// </summary>
    private void Purchase(Func<Task<ApiResult>> request, Action<bool, string> done)
    {
        if (!SignedIn) { done(false, "Sign in to buy with your account."); return; }
        if (UpdateFirst()) { done(false, UpdateWords); return; }
        Start(request(), result =>
        {
            if (!result.Ok)
            {
                // Only an offline failure sets Offline; a refusal passes the server's error
                // through.
                if (result.Offline) Offline = true;
                done(false, result.Offline ? "Offline: buying needs a connection. Nothing was spent." : result.Error);
                return;
            }
            store.SaveAccount(player, result.Body["account"].AsObject());
            Link = store.AccountLink(player);
            Changed?.Invoke();
            done(true, "");
        }, () => done(false, Unreadable));
    }

    /// <summary>
    /// PacksLoaded is set even on failure, so screens stop waiting and show an empty list.
    /// </summary>
    public void LoadPacks()
    {
        Start(client.Products(), result =>
        {
            PacksLoaded = true;
            // The country counts as open unless the reply holds a boolean false.
            PacksCountryOpen = result.Body?["countryOpen"] is not JsonValue country
                || !country.TryGetValue(out bool open) || open;
            if (!result.Ok || result.Body?["products"] is not JsonArray products)
            { Packs = []; if (result.Offline) Offline = true; return; }
            Packs = products.OfType<JsonObject>().Select(p => new GlimmerPack(
                p["id"]?.GetValue<string>() ?? "", p["name"]?.GetValue<string>() ?? "",
                Number(p["units"]), Number(p["amount"]), p["currency"]?.GetValue<string>() ?? "usd",
                p["active"]?.GetValue<bool>() == true)).ToList();
        });
    }

    // For tests without a server.
    public void PreviewPacks(IReadOnlyList<GlimmerPack> packs, bool countryOpen = true)
    { Packs = packs; PacksLoaded = true; PacksCountryOpen = countryOpen; }

    /// <summary>
    /// Accepts a JSON number or a numeric string, so "499" gives 499; anything else gives 0.
    /// </summary>
    private static long Number(JsonNode node) =>
        node is JsonValue v
            && (v.TryGetValue(out long n) || (v.TryGetValue(out string s) && long.TryParse(s, out n)))
        ? n : 0;

    public void BuyGlimmer(GlimmerPack pack)
    {
        if (!SignedIn) { GlimmerStatus = "Sign in to buy Glimmer."; return; }
        // GlimmerBusy allows only one purchase at a time, until it finishes, fails or is dropped.
        if (GlimmerBusy) return;
        if (TooOld) { GlimmerStatus = UpdateWords; return; }
        GlimmerBusy = true;
        // The balance before buying, used later to report how much was added.
        glimmerBefore = Glimmer;
        var order = Guid.NewGuid().ToString();
        if (BuildPlatform.Steam)
        {
            if (steam is not { Available: true })
            { GlimmerBusy = false; GlimmerStatus = "Steam is not running. Start Steam to buy Glimmer."; return; }
            GlimmerStatus = "Opening Steam…";
            // The server creates a Steam order; its id then waits in steamOrder for the overlay's
            // answer in SteamAnswered.
            Start(client.SteamPurchase(Token, pack.Id, order), result =>
            {
                if (!result.Ok)
                { GlimmerBusy = false; GlimmerStatus = result.Offline ? "Offline: buying needs a connection." : result.Error; return; }
                steamOrder = result.Body["orderId"].GetValue<string>();
                GlimmerStatus = "Approve the purchase in the Steam overlay.";
            }, GlimmerBroken);
            return;
        }
        GlimmerStatus = "Opening checkout…";
        Start(client.Checkout(Token, pack.Id, order), result =>
        {
            if (!result.Ok)
            {
                GlimmerBusy = false;
                GlimmerStatus = result.Offline ? "Offline: buying needs a connection." : result.Error;
                return;
            }
            var url = result.Body["url"].GetValue<string>();
            // Only an absolute https address is opened in the browser.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var page) || page.Scheme != "https")
            { GlimmerBusy = false; GlimmerStatus = "Checkout returned an unexpected address."; return; }
            OpenBrowser?.Invoke(page.AbsoluteUri);
            GlimmerStatus = "Finish paying in your browser. Your Glimmer appears here as soon as the payment is confirmed.";
            // The balance is polled for 1200 clock seconds, with the first poll 5 seconds after
            // the page opens.
            checkoutUntil = clock + 1200;
            nextCheckoutPoll = clock + 5;
        }, GlimmerBroken);
    }

    /// <summary>
    /// Rollback for a purchase reply that couldn't be applied: it frees the button and stops
    /// checkout polling.
    /// </summary>
    private void GlimmerBroken() { GlimmerBusy = false; checkoutUntil = 0; GlimmerStatus = Unreadable; }

    /// <summary>While the checkout tab is open, pick the balance up without a manual refresh.</summary>
    private double checkoutUntil, nextCheckoutPoll;
    private long glimmerBefore;

    private void WatchCheckout()
    {
        // Polls every 6 seconds during the checkout window, and only when nothing else is in
        // flight.
        if (checkoutUntil <= clock || !SignedIn || Busy || clock < nextCheckoutPoll) return;
        nextCheckoutPoll = clock + 6;
        Start(client.Account(Token), result =>
        {
            if (!result.Ok || result.Body?["account"] is not JsonObject account) return;
            store.SaveAccount(player, account);
            Link = store.AccountLink(player);
            Changed?.Invoke();
            // A higher balance ends the wait, so a balance of 100 before and 600 after reports 500
            // Glimmer added.
            if (Glimmer > glimmerBefore)
            {
                checkoutUntil = 0; GlimmerBusy = false;
                GlimmerStatus = $"Payment confirmed: {Glimmer - glimmerBefore:N0} Glimmer added.";
            }
            else if (checkoutUntil <= clock + 6)
            { GlimmerBusy = false; GlimmerStatus = "No payment confirmed yet. If you paid, your Glimmer will appear shortly."; }
        });
    }

    /// <summary>
    /// Drops the checkout wait without cancelling anything on the server.
    /// </summary>
    public void StopWaitingForCheckout()
    { checkoutUntil = 0; GlimmerBusy = false; GlimmerStatus = ""; }

    private string steamOrder = "";

    private void SteamAnswered(ulong order, bool approved)
    {
        // Only the order this service started is handled; the id is compared as text.
        if (steamOrder == "" || order.ToString() != steamOrder || Token == null) return;
        var id = steamOrder;
        // Cleared before the request so a repeated answer for the same order is ignored.
        steamOrder = "";
        if (!approved)
        {
            Start(client.SteamCancel(Token, id), _ =>
            { GlimmerBusy = false; GlimmerStatus = "Purchase cancelled. Nothing was charged."; });
            return;
        }
        GlimmerStatus = "Confirming with Steam…";
        Start(client.SteamFinalize(Token, id), result =>
        {
            GlimmerBusy = false;
            // Any failure, offline or not, schedules a sync now so the account and its balance are
            // fetched again.
            if (!result.Ok)
            { GlimmerStatus = result.Offline
                ? "Offline: your purchase will be confirmed when you reconnect." : result.Error;
              nextSync = clock; return; }
            if (result.Body?["account"] is JsonObject account)
            { store.SaveAccount(player, account); Link = store.AccountLink(player); Changed?.Invoke(); }
            GlimmerStatus = $"Thank you! {Glimmer - glimmerBefore:N0} Glimmer added.";
        }, GlimmerBroken);
    }

    public void Dispose()
    {
        client.Dispose();
        steam?.Dispose();
    }
}
