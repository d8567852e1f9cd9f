/*
 * Runs the game's AccountService end to end against an account server that ServerApp builds in the
 * same process. InitializeAsync starts that server before any test and records its address and its
 * ServerState. Each test makes players through Player, each with its own temporary data folder and
 * RunStore, and drives them with Settle, because requests only move forward while Update is being
 * called. Tests reach into ServerState to read confirmation codes or to change accounts directly,
 * taking state.Gate while they change them. DisposeAsync stops the server and deletes every folder
 * that Player made.
 */
using System.Text.Json.Nodes;
using DralaLin.AccountServer;
using DralaLin.Core;
using DralaLin.Services;
using DralaLin.Services.Online;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace DralaLin.Tests;

/// <summary>The game's own AccountService against the account server stand-in, started here on a free port.</summary>
public class OnlineTests : IAsyncLifetime
{
    WebApplication server = null!;
    ServerState state = null!;
    string url = "";
    /// <summary>
    /// Every data folder Player creates, so DisposeAsync can remove them all.
    /// </summary>
    readonly List<string> folders = [];
    /// <summary>
    /// Each service's own RunStore, so a test can save runs and read owned items through the same
    /// store the service writes to.
    /// </summary>
    readonly Dictionary<AccountService, RunStore> stores = [];

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick any free port, so no fixed port has to be open.
        server = ServerApp.Build(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        // The bound address, with its real port, can only be read after StartAsync has run.
        url = server.Urls.First();
        // This is the server's live state object, so a test's changes to it are seen by the next
        // request the server handles.
        state = ServerApp.StateOf(server);
    }

    public async Task DisposeAsync()
    {
        await server.StopAsync();
        // An IOException from a folder still in use is ignored so cleanup cannot fail the run; any
        // other exception still propagates.
        foreach (var folder in folders) try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    /// <summary>A player on a data folder of its own, as the game starts its account service.</summary>
    AccountService Player(string name, HttpMessageHandler? handler = null)
    {
        var folder = Directory.CreateTempSubdirectory("dralalin-online-").FullName;
        folders.Add(folder);
        var settings = new OnlineSettings { ApiBase = url };
        var store = new RunStore(folder);
        // The handler, when one is given, goes into the AccountClient, so a test can act on each
        // outgoing HTTP request.
        var service = new AccountService(store, settings, new AccountClient(settings, handler), null);
        stores[service] = store;
        // Selecting the player comes last, after the store is recorded; the first Settle after it
        // lets the service's start-up requests, such as the version check, finish.
        service.SelectPlayer(name);
        return service;
    }

    /// <summary>Frames until the service has nothing in flight and <paramref name="done"/> holds.</summary>
    static void Settle(AccountService service, Func<bool>? done = null)
    {
        // A 20-second limit stops the loop if a request hangs, and the asserts after Settle then
        // report the failure.
        var until = DateTime.UtcNow.AddSeconds(20);
        // Each pass is one 1/60 s frame followed by a 5 ms sleep, which gives background HTTP work
        // time to complete. With done null, done?.Invoke() == false is false, so only Busy keeps
        // the loop going.
        do { service.Update(1.0 / 60); Thread.Sleep(5); }
        while ((service.Busy || done?.Invoke() == false) && DateTime.UtcNow < until);
    }

    /// <summary>
    /// The one password used for every sign-up and correct sign-in.
    /// </summary>
    const string Password = "correct horse";

    /// <summary>
    /// Runs the whole sign-up: let start-up settle, sign up with a yes to the age question, wait
    /// for the "signup:" code prompt, read the code the server issued from ServerState, enter it,
    /// then wait until signed in. The service's Message becomes the failure text if sign-in never
    /// happens.
    /// </summary>
    AccountService SignedUp(string name, string email, HttpMessageHandler? handler = null)
    {
        var service = Player(name, handler);
        Settle(service);
        service.CreateAccount(email, Password, true);
        Settle(service);
        Assert.Equal("signup:" + email, service.AwaitingCode);
        service.EnterCode(state.CodeFor(email)!);
        Settle(service, () => service.SignedIn);
        Assert.True(service.SignedIn, service.Message);
        return service;
    }

    [Fact]
    public void SignUpConfirmsTheEmailAndSignsIn()
    {
        var service = SignedUp("Ana", "ana@example.com");
        Assert.Equal("Email confirmed. Signed in.", service.Message);
        // A new account is given a generated display name with this prefix.
        Assert.StartsWith("Aurist_", service.Link.DisplayName);
    }

    /// <summary>A Challenge run against Captain Jack, standing still until he wins, saved and
    /// recorded as the game saves it.</summary>
    static JsonObject RankedRun(RunStore store, string name)
    {
        // Seed 27 with fresh Challenge rules; the loop below stands still until the run ends in
        // death or completion.
        var sim = new Simulation(FightTests.Catalog, "pirate", RunRules.Fresh(Tunables.Current, RunMode.Challenge, true), 27);
        var inputs = new RunInputs();
        var clock = DateTime.UtcNow;
        while (!sim.Dead && !sim.Complete)
        {
            inputs.Step(0, 0, 0, 2.4, 0);
            // The clock moves forward by exactly one step each frame, so the recorded input times
            // keep pace with simulation time.
            inputs.Frame(Simulation.Step, Simulation.Step, clock = clock.AddSeconds(Simulation.Step));
            sim.Update(Simulation.Step, default, false);
        }
        // The empty invalid reason lets the run rank, and the recorded inputs go in as JSON with
        // the report.
        return store.Save(sim, Guid.NewGuid().ToString("N"), name, true, 1.0, "", false, null, inputs.ToJson());
    }

    [Fact]
    public void ARankedRunUploadsAndShowsOnTheOnlineBoard()
    {
        var service = SignedUp("Ana", "ana@example.com");
        // The leaderboard opt-in is settled before the run is saved, so the upload carries it.
        service.SetShowOnLeaderboard(true);
        Settle(service);
        var report = RankedRun(stores[service], "Ana");
        service.RunSaved(report);
        // Waits for the upload queue to empty.
        Settle(service, () => service.PendingUploads == 0);
        Assert.Equal(0, service.PendingUploads);
        // The only run on a fresh server must place first.
        var placed = Assert.Single(service.TakePlaced());
        Assert.Equal(1, placed.Place);
        service.Board.Load("pirate", "challenge", 0, service.BoardPageSize);
        Settle(service, () => service.Board.State != OnlineBoardState.Loading);
        var row = Assert.Single(service.Board.Rows);
        Assert.Equal(service.Link.AccountId, row.PlayerId);
        // The board shows the score the local report computed as board_score.
        Assert.Equal((int)report["board_score"]!, row.Score);

        // Another boss asked for while the pirate board still loads shows its own board, not the
        // pirate rows that were in flight.
        service.Board.Load("pirate", "challenge", 0, service.BoardPageSize, force: true);
        service.Board.Load("colossus", "challenge", 0, service.BoardPageSize);
        // Waits for both the forced refresh and the new load to finish.
        Settle(service, () => !service.Board.Refreshing && service.Board.State != OnlineBoardState.Loading);
        Assert.True(service.Board.Showing("colossus", "challenge", 0));
        Assert.Empty(service.Board.Rows);
    }

    [Fact]
    public void AWrongPasswordIsRefusedAndTheRightOneSignsIn()
    {
        SignedUp("Ana", "ana@example.com");
        // A second Player on its own folder acts as another device for the same account.
        var elsewhere = Player("Ana");
        elsewhere.SignIn("ana@example.com", "wrong horse");
        Settle(elsewhere);
        Assert.False(elsewhere.SignedIn);
        Assert.Equal("Sign-in: Invalid login credentials", elsewhere.Message);
        elsewhere.SignIn("ana@example.com", Password);
        Settle(elsewhere, () => elsewhere.SignedIn);
        Assert.Equal("Signed in.", elsewhere.Message);
    }

    [Fact]
    public void AnUnderThirteenGetsNoAccount()
    {
        // The age question answers Young for that birth year at the given reference date.
        Assert.Equal(AgeQuestion.Answer.Young, AgeQuestion.Decide("2015", "", new DateTime(2026, 6, 1)));
        // Only a yes to the age question travels with a sign-up; without it the server refuses.
        var service = Player("Kid");
        // false means there was no yes to the age question, so the server refuses and issues no
        // confirmation code.
        service.CreateAccount("kid@example.com", Password, false);
        Settle(service);
        Assert.Equal("Sign-up: You must be 13 or older to create an account.", service.Message);
        Assert.Equal("", service.AwaitingCode);
        Assert.Null(state.CodeFor("kid@example.com"));
    }

    /// <summary>Lets another device's save land on the server just before this one's first save.</summary>
    sealed class SavedElsewhereFirst(Action elsewhere) : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// On the first PUT to /api/save, the action edits the server copy before the request goes
        /// out, so the server gets a save based on an old revision. The action is then replaced
        /// with a no-op, so the merged resend passes through untouched.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            if (request.Method == HttpMethod.Put && request.RequestUri!.AbsolutePath == "/api/save")
            { elsewhere(); elsewhere = () => { }; }
            return base.SendAsync(request, cancel);
        }
    }

    [Fact]
    public void AStaleSaveIsMergedWithTheNewerOneAndSentAgain()
    {
        // Collects whatever the service writes back into local settings.
        var taken = new JsonObject();
        var service = SignedUp("Ana", "ana@example.com", new SavedElsewhereFirst(() =>
        {
            lock (state.Gate)
            {
                var account = state.ByEmail("ana@example.com")!;
                // The server copy now holds a zoom value and a higher revision, which makes the
                // client's pending save out of date.
                account.SaveData = new JsonObject { ["settings"] = new JsonObject { ["zoom"] = 0.5 } };
                account.SaveRevision++;
            }
        }));
        // Local settings hold hitbox = false, which the merge must keep.
        service.ReadSettings = _ => new JsonObject { ["hitbox"] = false };
        service.WriteSettings = (_, patch) => { foreach (var (key, value) in patch) taken[key] = value?.DeepClone(); };
        service.SyncNow();
        // Revision 2 counts the other device's bump plus the one merged save that was accepted.
        Settle(service, () => state.ByEmail("ana@example.com")!.SaveRevision == 2);
        var saved = state.ByEmail("ana@example.com")!;
        Assert.Equal(2, saved.SaveRevision);
        // The merged save holds the local hitbox and the remote zoom, and WriteSettings passes the
        // remote zoom back into local settings.
        Assert.False((bool)saved.SaveData!["settings"]!["hitbox"]!);
        Assert.Equal(0.5, (double)saved.SaveData["settings"]!["zoom"]!);
        Assert.Equal(0.5, (double)taken["zoom"]!);
    }

    [Fact]
    public void SigningOutEverywhereEndsTheOtherDevicesSession()
    {
        var here = SignedUp("Ana", "ana@example.com");
        var there = Player("Ana");
        there.SignIn("ana@example.com", Password);
        Settle(there, () => there.SignedIn);
        // everywhere: true ends every session for the account on the server, not just this
        // device's.
        here.SignOut(everywhere: true);
        Settle(here);
        Assert.False(here.SignedIn);
        Assert.Equal("Signed out on every device. This player plays offline now.", here.Message);
        // The other device only learns its session ended on its next request, so a sync is forced.
        there.SyncNow();
        Settle(there, () => !there.SignedIn);
        Assert.Equal("Your session ended. Sign in again to keep syncing.", there.Message);
    }

    [Fact]
    public void DeletingTheAccountLeavesAnOfflinePlayer()
    {
        var service = SignedUp("Ana", "ana@example.com");
        service.DeleteAccount();
        Settle(service);
        Assert.False(service.SignedIn);
        Assert.Equal(PlayerKind.Offline, service.Kind);
        Assert.Null(state.ByEmail("ana@example.com"));
    }

    [Fact]
    public void AGlimmerCheckoutStaysUnpaidAndOpensNoBrowser()
    {
        var service = SignedUp("Ana", "ana@example.com");
        var opened = new List<string>();
        // Any attempt to open a browser would be recorded here.
        service.OpenBrowser += opened.Add;
        service.LoadPacks();
        Settle(service);
        // Packs[0] exists only after LoadPacks has settled.
        service.BuyGlimmer(service.Packs[0]);
        Settle(service);
        Assert.Equal("Payments are not taken here: nothing was charged and no Glimmer was added.", service.GlimmerStatus);
        Assert.False(service.GlimmerBusy);
        Assert.Empty(opened);
        // A sync after the checkout confirms the server added no Glimmer.
        service.SyncNow();
        Settle(service);
        Assert.Equal(0, service.Glimmer);
    }

    [Fact]
    public void AuraBuysOnTheServerAndShortFundsAreRefused()
    {
        var service = SignedUp("Ana", "ana@example.com");
        (bool Ok, string Why) answer = default;
        service.Buy("plate_brass", "aura", (ok, why) => answer = (ok, why));
        Settle(service);
        // With no Aura the shortfall equals the price: 40,000.
        Assert.Equal((false, "You need 40,000 more Aura."), answer);
        // The server account is changed under state.Gate; after the purchase, 50,000 − 40,000
        // leaves the 10,000 checked below.
        lock (state.Gate) state.ByEmail("ana@example.com")!.Aura = 50000;
        service.Buy("plate_brass", "aura", (ok, why) => answer = (ok, why));
        Settle(service);
        Assert.True(answer.Ok, answer.Why);
        Assert.Equal(10000, service.Link.Aura);
        // The purchase also lands in the local store's owned list.
        Assert.Contains("plate_brass", stores[service].Owned("Ana"));
    }

    [Fact]
    public void PatreonItemsComeFromTheServerOnSync()
    {
        var service = SignedUp("Ana", "ana@example.com");
        Assert.DoesNotContain("garb_patron", stores[service].Owned("Ana"));
        // The item is linked only on the server; it reaches the local store on the next sync.
        state.LinkPatreon("ana@example.com", "member-1");
        service.SyncNow();
        Settle(service, () => stores[service].Owned("Ana").Contains("garb_patron"));
        Assert.Contains("garb_patron", stores[service].Owned("Ana"));
    }

    [Fact]
    public void ATooOldGameIsToldToUpdateAndStaysOffline()
    {
        // Set before Player is made, so the first version check already sees the higher minimum.
        state.MinimumVersion = "99.0";
        var service = Player("Ana");
        Settle(service, () => service.TooOld);
        Assert.True(service.TooOld);
        service.SignIn("ana@example.com", Password);
        // Sign-in is refused at once with no request, so no Settle is needed and Busy stays false.
        Assert.StartsWith("This version is too old for online play. Get 99.0 at ", service.Message);
        Assert.False(service.Busy);
    }
}
