using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace DralaLin.Services.Online;

///<summary>
/// A thin P/Invoke layer over the SDK's flat <c>SteamAPI_*</c> API.
/// <para>
/// This deliberately avoids the community <c>Steamworks.NET</c> wrapper: every
/// function we use exists in the stable flat API, so the binding is small
/// with no extra dependency. The surface is an explicit start/<c>Dispose()</c>
/// pair and a pump called once per frame.
/// </para>
/// <para>
/// On a platform with no Steam library, or no running Steam client, every
/// method returns its "not available" value rather than throwing. The game must
/// stay fully playable without Steam, so callers treat a missing interface as an
/// absence of the feature, never as an error.
/// </para>
/// </summary>
internal sealed class SteamClient : IDisposable, ISteamStats
{
    /// <summary>
    /// Every binding below loads from this one name. When the library cannot be found, the first
    /// call throws DllNotFoundException, which TryStart turns into a null result.
    /// </summary>
    private const string Library = "steam_api64";

    [DllImport(Library)]
    private static extern int SteamAPI_InitFlat(nint errorMessage);

    [DllImport(Library)]
    private static extern void SteamAPI_Shutdown();

    [DllImport(Library)]
    private static extern void SteamAPI_ManualDispatch_Init();

    [DllImport(Library)]
    private static extern int SteamAPI_GetHSteamPipe();

    [DllImport(Library)]
    private static extern void SteamAPI_ManualDispatch_RunFrame(int pipe);

    [DllImport(Library)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_ManualDispatch_GetNextCallback(int pipe, out CallbackMessage message);

    [DllImport(Library)]
    private static extern void SteamAPI_ManualDispatch_FreeLastCallback(int pipe);

    /// <summary>
    /// Filled through an out parameter, so the field order and sizes must match the native callback
    /// message under the default sequential layout.
    /// </summary>
    private struct CallbackMessage
    {
        public int SteamUser;
        public int Callback;
        public nint Param;
        public int ParamSize;
    }

    /// <summary>
    /// Callback ids that Pump matches against message.Callback. A callback with any other id is
    /// freed without being read.
    /// </summary>
    private const int TicketForWebApiResponse = 168;
    private const int MicroTxnAuthorizationResponse = 152;
    private const int UserStatsReceived = 1101;
    private const int UserStatsStored = 1102;

    [DllImport(Library)]
    private static extern nint SteamAPI_SteamUser_v023();

    [DllImport(Library)]
    private static extern ulong SteamAPI_ISteamUser_GetSteamID(nint user);

    [DllImport(Library, CharSet = CharSet.Ansi)]
    private static extern uint SteamAPI_ISteamUser_GetAuthTicketForWebApi(nint user, string identity);

    [DllImport(Library)]
    private static extern nint SteamAPI_SteamUtils_v010();

    [DllImport(Library)]
    private static extern uint SteamAPI_ISteamUtils_GetAppID(nint utils);

    [DllImport(Library)]
    private static extern nint SteamAPI_SteamUserStats_v013();

    /// <summary>
    /// Only reached by OpenStats when the v013 export is absent.
    /// </summary>
    [DllImport(Library)]
    private static extern nint SteamAPI_SteamUserStats_v012();

    [DllImport(Library)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_ISteamUserStats_RequestCurrentStats(nint stats);

    [DllImport(Library, CharSet = CharSet.Ansi)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_ISteamUserStats_GetAchievement(nint stats, string name, [MarshalAs(UnmanagedType.I1)] out bool achieved);

    [DllImport(Library, CharSet = CharSet.Ansi)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_ISteamUserStats_SetAchievement(nint stats, string name);

    [DllImport(Library, CharSet = CharSet.Ansi)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_ISteamUserStats_GetStatInt32(nint stats, string name, out int value);

    [DllImport(Library, CharSet = CharSet.Ansi)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_ISteamUserStats_SetStatInt32(nint stats, string name, int value);

    [DllImport(Library, CharSet = CharSet.Ansi)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_ISteamUserStats_IndicateAchievementProgress(nint stats, string name,
        uint current, uint max);

    [DllImport(Library)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_ISteamUserStats_StoreStats(nint stats);

    [DllImport(Library)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_ISteamUserStats_ResetAllStats(nint stats, [MarshalAs(UnmanagedType.I1)] bool achievementsToo);

    /// <summary>True while the Steamworks library is loaded and running. False
    /// on a platform with no library, when the Steam client is not running, or
    /// once <see cref="Dispose"/> has been called.</summary>
    public bool Available { get; private set; }

    /// <summary>Our identity, or 0 when Steam is absent.</summary>
    public ulong SteamId { get; }

    /// <summary>The game's Steam id, or 0 when Steam is absent.</summary>
    public uint AppId { get; }

    /// <summary>True once Steam has sent our stats.</summary>
    public bool Ready { get; private set; }

    public event Action<ulong, bool> PurchaseAnswered;
    public event Action<bool> StatsStored;

    private readonly nint user;
    private readonly nint stats;
    private readonly int pipe;
    /// <summary>
    /// Pending web tickets keyed by their handle. An entry leaves when its response is pumped, and
    /// Dispose completes any that remain.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<uint, TaskCompletionSource<string>> tickets = new();

    private SteamClient(nint user, int pipe, nint stats, uint appId)
    {
        this.user = user;
        this.pipe = pipe;
        this.stats = stats;
        AppId = appId;
        Available = true;
        // Read once here. Pump compares stats callbacks against this value.
        SteamId = SteamAPI_ISteamUser_GetSteamID(user);
    }

    /// <summary>Tries to bring up Steam. Returns null — not an object in a
    /// failed state — when Steam is absent, so the caller's test is a plain null
    /// check and there is no partially-initialised instance to reason about.</summary>
    public static SteamClient TryStart()
    {
        // Only the loader failures named in the catch become a null result. Any other exception
        // propagates to the caller.
        try
        {
            // Scratch space for the init error text. It is freed in the finally whether init
            // succeeds or not.
            var message = Marshal.AllocHGlobal(1024);
            try
            {
                // A nonzero result means init failed.
                if (SteamAPI_InitFlat(message) != 0) return null;
            }
            finally
            {
                Marshal.FreeHGlobal(message);
            }
            // Switches on manual dispatch so that Pump's GetNextCallback loop can deliver
            // callbacks.
            SteamAPI_ManualDispatch_Init();
            var user = SteamAPI_SteamUser_v023();
            // Without a user interface there is no identity, so there is no instance.
            if (user == nint.Zero) return null;
            var utils = SteamAPI_SteamUtils_v010();
            // A missing utils interface leaves AppId at 0 rather than failing startup.
            uint appId = utils == nint.Zero ? 0u : SteamAPI_ISteamUtils_GetAppID(utils);
            return new SteamClient(user, SteamAPI_GetHSteamPipe(), OpenStats(), appId);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            return null;
        }
    }

    /// <summary>The v013 user-stats interface when the runtime serves it,
    /// otherwise v012, whose current stats are requested at once. Zero when
    /// neither is present.</summary>
    private static nint OpenStats()
    {
        // A missing v013 export throws on first call and falls through to v012. A zero returned by
        // v013 itself is returned as is. Only the v012 path requests current stats.
        try { return SteamAPI_SteamUserStats_v013(); }
        catch (EntryPointNotFoundException) { }
        try
        {
            var old = SteamAPI_SteamUserStats_v012();
            if (old != nint.Zero) SteamAPI_ISteamUserStats_RequestCurrentStats(old);
            return old;
        }
        catch (EntryPointNotFoundException) { return nint.Zero; }
    }

    /// <summary>Requests a web API session ticket for the identity
    /// <c>dralalin</c>. The ticket returns asynchronously through
    /// <c>GetTicketForWebApiResponse_t</c>, so this is an awaited wrapper over
    /// the callback rather than the raw flat call. Returns null when Steam is
    /// absent — the caller then simply does not send one.</summary>
    public Task<string> TicketAsync()
    {
        if (!Available) return Task.FromResult<string>(null);
        // The identity string must match the one the verifying server passes when it checks the
        // ticket.
        uint handle = SteamAPI_ISteamUser_GetAuthTicketForWebApi(user, "dralalin");
        // Pump calls SetResult while a callback is still held. Running continuations
        // asynchronously keeps awaiting code out of that loop.
        var wait = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Handle 0 is never parked, so the task completes at once with null.
        if (handle == 0) wait.SetResult(null);
        else tickets[handle] = wait;
        return wait.Task;
    }

    /// <summary>
    /// Guards every stats call. It also turns false after Dispose.
    /// </summary>
    private bool StatsOpen => Available && stats != nint.Zero;

    /// <summary>Reads an achievement. False when Steam or the stats interface
    /// is unavailable.</summary>
    public bool Achieved(string id, out bool achieved)
    {
        // Set before the short-circuit so that it is defined when StatsOpen is false.
        achieved = false;
        return StatsOpen && SteamAPI_ISteamUserStats_GetAchievement(stats, id, out achieved);
    }

    /// <summary>Unlocks an achievement.</summary>
    public bool Unlock(string id) =>
        StatsOpen && SteamAPI_ISteamUserStats_SetAchievement(stats, id);

    /// <summary>Reads an int stat.</summary>
    public bool Stat(string name, out int value)
    {
        value = 0;
        return StatsOpen && SteamAPI_ISteamUserStats_GetStatInt32(stats, name, out value);
    }

    /// <summary>Writes an int stat.</summary>
    public bool SetStat(string name, int value) =>
        StatsOpen && SteamAPI_ISteamUserStats_SetStatInt32(stats, name, value);

    /// <summary>Indicates progress toward an achievement, so Steam shows
    /// partial progress rather than waiting for the whole thing.</summary>
    public bool Progress(string id, uint current, uint max) =>
        StatsOpen && SteamAPI_ISteamUserStats_IndicateAchievementProgress(stats, id, current, max);

    /// <summary>Stores stats and achievements. Asynchronous: the result arrives
    /// through <see cref="StatsStored"/>.</summary>
    public bool Store() => StatsOpen && SteamAPI_ISteamUserStats_StoreStats(stats);

    /// <summary>Resets every stat and achievement on this account, then
    /// stores the result.</summary>
    public bool ResetAll() =>
        StatsOpen && SteamAPI_ISteamUserStats_ResetAllStats(stats, achievementsToo: true)
                  && SteamAPI_ISteamUserStats_StoreStats(stats);

    /// <summary>Call once per frame from the game loop. Steam delivers callbacks
    /// by polling; without this, <see cref="TicketAsync"/> never completes.</summary>
    public void Pump()
    {
        // After Dispose nothing is pumped, so no event fires.
        if (!Available) return;
        SteamAPI_ManualDispatch_RunFrame(pipe);
        // Drains every queued callback this frame, not just one.
        while (SteamAPI_ManualDispatch_GetNextCallback(pipe, out var message))
        {
            try
            {
                if (message.Callback == TicketForWebApiResponse)
                {
                    // Ticket response layout: handle at 0, result at 4, length at 8, ticket bytes
                    // from 12. The length check below bounds the copy to at most 2560 bytes.
                    uint handle = (uint)Marshal.ReadInt32(message.Param, 0);
                    int result = Marshal.ReadInt32(message.Param, 4);
                    int length = Marshal.ReadInt32(message.Param, 8);
                    // A handle not in the map (another request, or one already answered) is
                    // skipped. The finally still frees it.
                    if (!tickets.Remove(handle, out var wait)) continue;
                    if (result != 1 || length <= 0 || length > 2560)
                    {
                        wait.SetResult(null);
                        continue;
                    }
                    var bytes = new byte[length];
                    Marshal.Copy(message.Param + 12, bytes, 0, length);
                    // Uppercase hex, two characters per byte. For example, bytes 0x0A, 0xFF become
                    // "0AFF".
                    wait.SetResult(Convert.ToHexString(bytes));
                }
                else if (message.Callback == MicroTxnAuthorizationResponse)
                {
                    // MicroTxnAuthorizationResponse_t: the order id u64 at
                    // offset 8, then the authorized flag as a byte at 16.
                    ulong order = (ulong)Marshal.ReadInt64(message.Param, 8);
                    bool authorized = Marshal.ReadByte(message.Param, 16) != 0;
                    PurchaseAnswered?.Invoke(order, authorized);
                }
                else if (message.Callback == UserStatsReceived)
                {
                    // UserStatsReceived_t: GameID u64 at 0, result at 8, then
                    // SteamID u64 at 16. Without checking the ID, another
                    // account's callback would mark our stats ready.
                    int result = Marshal.ReadInt32(message.Param, 8);
                    ulong whose = (ulong)Marshal.ReadInt64(message.Param, 16);
                    // Assigned both ways, so a later failed receive for our id clears Ready again.
                    if (whose == SteamId) Ready = result == 1;
                }
                else if (message.Callback == UserStatsStored)
                {
                    // Result at offset 8. A value of 1 reports success.
                    StatsStored?.Invoke(Marshal.ReadInt32(message.Param, 8) == 1);
                }
            }
            finally
            {
                // Runs on every path, including continue and a throwing event handler. Every
                // message got from the queue is released before the next one is fetched.
                SteamAPI_ManualDispatch_FreeLastCallback(pipe);
            }
        }
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (!Available) return;
        // Cleared before shutdown, so every method reports "not available" from here on.
        Available = false;
        foreach (var wait in tickets.Values)
            wait.TrySetResult(null);
        SteamAPI_Shutdown();
    }
}
