using System.Text.Json;
using System.Text.Json.Serialization;

namespace DralaLin.Services.Online;

/// How the game finds the account server, loaded from Content/online.json. Every value is
/// safe to edit by hand and safe to delete (the defaults below are used).
public sealed class OnlineSettings
{
    /// Where the account server lives.
    [JsonPropertyName("api_base")] public string ApiBase { get; set; } = "https://game-accounts.example";

    /// How often a signed-in player's finished runs are sent up, in minutes.
    [JsonPropertyName("sync_minutes")] public double SyncMinutes { get; set; } = 5;

    /// How long to wait after a failed contact before trying again, in seconds.
    [JsonPropertyName("retry_seconds")] public double RetrySeconds { get; set; } = 30;

    /// How long a single request may take before it counts as failed, in seconds.
    [JsonPropertyName("request_timeout_seconds")] public double TimeoutSeconds { get; set; } = 15;

    /// The most runs sent in one pass.
    [JsonPropertyName("uploads_per_sync")] public int UploadsPerSync { get; set; } = 20;

    /// The leaderboard fetches a fresh page this often while it is on screen.
    [JsonPropertyName("board_refresh_seconds")] public double BoardRefreshSeconds { get; set; } = 60;

    /// Rows per page of a leaderboard.
    [JsonPropertyName("board_page_size")] public int BoardPageSize { get; set; } = 8;

    /// `false` skips the under-13 question on the account screen. A private or test build may turn it off.
    [JsonPropertyName("age_question")] public bool AgeQuestion { get; set; } = true;

    /// Whether the account screen tells the player that run records are backed up.
    [JsonPropertyName("players_backed_up")] public bool PlayersBackedUp { get; set; } = true;

    /// Account creation unlocks only after the first tutorial clear.
    [JsonPropertyName("account_after_tutorial")] public bool AccountAfterTutorial { get; set; } = true;

    /// Progress made before signing in is carried over to the account.
    [JsonPropertyName("players_carry_progress")] public bool PlayersCarryProgress { get; set; } = true;

    /// The shop can be browsed without an account.
    [JsonPropertyName("signed_out_shopping")] public bool SignedOutShopping { get; set; } = true;

    /// The first save starts from this computer's audio and speed settings.
    [JsonPropertyName("players_start_with_computer_settings")] public bool PlayersStartWithComputerSettings { get; set; } = true;

    /// The account server sends a confirmation link before an address is attached.
    [JsonPropertyName("email_link_confirm")] public bool EmailLinkConfirm { get; set; } = true;

    /// A new account must agree to the terms first.
    [JsonPropertyName("signup_terms")] public bool SignupTerms { get; set; } = true;

    /// An upload says which device platform posted it.
    [JsonPropertyName("save_device_platform")] public bool SaveDevicePlatform { get; set; } = true;

    /// A repeated failed upload waits, up to BackoffMaxSeconds, instead of being attempted on every sync.
    [JsonPropertyName("upload_backoff")] public bool UploadBackoff { get; set; } = true;
    /// <summary>
    /// Upper bound on the upload backoff wait, in seconds; 600 is ten minutes.
    /// </summary>
    [JsonPropertyName("backoff_max_seconds")] public double BackoffMaxSeconds { get; set; } = 600;

    /// A second attempt asks the server what it already holds and only sends a copy it does not have.
    [JsonPropertyName("resend_without_inputs")] public bool ResendWithoutInputs { get; set; } = true;

    /// How many times one file may fail before the game stops retrying it.
    [JsonPropertyName("retry_attempts")] public int RetryAttempts { get; set; } = 8;

    /// Skips re-sending a run the server is already receiving.
    [JsonPropertyName("reply_guard")] public bool ReplyGuard { get; set; } = true;

    /// Asks the server once a session whether a newer build exists.
    [JsonPropertyName("update_notice")] public bool UpdateNotice { get; set; } = true;

    /// Shows the sign-in panel's placement line.
    [JsonPropertyName("placed_notice")] public bool PlacedNotice { get; set; } = true;

    [JsonPropertyName("placed_notice_hidden")] public bool PlacedNoticeHidden { get; set; } = true;

    /// Allows registration through the server.
    [JsonPropertyName("signup_via_server")] public bool SignupViaServer { get; set; } = true;

    /// Uploaded runs carry their recorded inputs so the server can re-simulate them.
    [JsonPropertyName("record_inputs")] public bool RecordInputs { get; set; } = true;

    /// The Steam app ID of the released game; 0 when not set.
    [JsonPropertyName("steam_app_id")] public uint SteamAppId { get; set; }

    /// The Steam app ID the test suite runs against; 480 is Spacewar.
    [JsonPropertyName("steam_test_app_id")] public uint SteamTestAppId { get; set; } = 480;

    /// <summary>
    /// A missing, unreadable or malformed file gives all defaults. A single key of the wrong type
    /// fails the whole parse, so every key falls back, not just that one. Keys left out keep the
    /// defaults above.
    /// </summary>
    public static OnlineSettings Load()
    {
        var settings = new OnlineSettings();
        try
        {
            // Resolved beside the executable, not from the working directory.
            var path = Path.Join(AppContext.BaseDirectory, "Content", "online.json");
            // A file holding just JSON null deserializes to null and falls back to defaults.
            if (File.Exists(path))
                settings = JsonSerializer.Deserialize<OnlineSettings>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) {}
        settings.ApiBase = settings.ApiBase.TrimEnd('/');
        return settings;
    }
}
