using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Presentation.Visuals;
using DralaLin.Services;
using DralaLin.Services.Online;
using DralaLin.Services.Preferences;

namespace DralaLin;

public sealed partial class ArenaGame : Game
{
    private AccountService? account;
    /// <summary>
    /// Set after the first account failure is reported, so later ones are not written out.
    /// </summary>
    private bool accountFaultSaid;
    private bool accountRenaming;
    private bool accountDeleting;
    private bool accountAskMonth;
    private bool accountAgeRefused;
    /// <summary>
    /// This is the caret's index in the current field's draft. It is reset to the end whenever the
    /// field changes.
    /// </summary>
    private int accountCaret;
    /// <summary>The first press of the offline choice arms it; the second one commits it.</summary>
    private bool offlineArmed;
    /// <summary>Settings a sign-in carried over that wait until the menu is at rest to be applied.</summary>
    private JsonObject? heldSettings;
    /// <summary>What was earned since signing out, worked out when the account page opens.</summary>
    private (long Aura, int Items) signedOutLoss;

    /// <summary>The terms line on the signup page.</summary>
    private const string SignupTermsLine =
        "By creating an account, you agree to the Terms of Service and have read the Privacy Policy " +
        "(game-site.example/terms and game-site.example/privacy).";

    private int achievementReward;
    private int achievementEarned;
    private bool achievementSearching;
    private static readonly Rectangle AchievementSearchButton = new(312, 186, 700, 34);
    private static readonly Rectangle AchievementBossButton = new(312, 232, 292, 36);
    private static readonly Rectangle AchievementRewardButton = new(616, 232, 292, 36);
    private static readonly Rectangle AchievementEarnedButton = new(920, 232, 292, 36);
    private static readonly Rectangle AchievementSearchDone = new(618, 620, 264, 42);
    private const string AchievementLetters = "abcdefghijklmnopqrstuvwxyz0123456789";
    private readonly bool playtestProfile;
    private static readonly Color AchievementInk = new(215, 225, 245);
    /// <summary>How long a toast stays before it leaves on its own.</summary>
    private const double ToastSeconds = 4.2;
    private double toastAge;
    private int achievementRow;
    private static readonly Color ToastFill = new(18, 26, 55, 210);
    private static readonly Rectangle AchievementListArea = new(0, 144, 1280, 392);
    private static readonly Rectangle AchievementTrack = new(1262, 144, 12, 320);
    private const int AchievementRowHeight = 71;
    /// <summary>The tabs the page shows: its own, then the category its achievements keep.</summary>
    private static readonly (string Id, string Label)[] AllAchievementTabs =
    {
        ("all", "ALL"), ("earned", "EARNED"), ("Learning", "LEARNING"), ("Bosses", "BOSSES"), ("Mastery", "MASTERY"),
        ("Skill", "SKILL"), ("Arts", "ARTS"), ("LongTerm", "LONG TERM"), ("Collection", "COLLECTION"), ("Hidden", "HIDDEN")
    };
    private static readonly Rectangle AchievementsPage = new(40, 90, 1200, 680);

    private readonly GraphicsDeviceManager graphics;
    private readonly Catalog catalog;
    private readonly RunStore store;
    private Settings settings;
    private Dictionary<string, Keys> bindings;
    private Simulation? sim;
    private Canvas canvas;
    private ArenaRenderer? renderer;
    private GameAudio? audio;
    private Matrix uiMatrix = Matrix.Identity;
    private RenderTarget2D? screen;
    private RenderTarget2D? arena;
    private bool editingName, runChallenge, runTutorial;
    private double accumulator, rotation, uiTime;
    private KeyboardState previousKeys;
    private MouseState previousMouse;
    private const double MentorGreetingDelay = 0.8;
    private double leanFrame;
    private bool curseUnlocked;
    private Vector2 mouse;
    private JsonObject? report;
    private int listPage;
    private readonly bool smoke;
    private readonly string? smokeOutput;
    private bool observedNativeFullscreen;
    /// <summary>Time spent before the window is drawn, by where it went: the catalog and the saves.</summary>
    private double catalogMs, savesMs;

    private const string FocusLostReason = "Focus lost — challenge is unranked.";
    private static readonly Vector2 OffScreen = new(-1000, -1000);
    private static readonly Rectangle VitalsStrip = new(0, 78, 1280, 560);

    /// <summary>The reason a run stops counting once a debug tool was switched on.</summary>
    private const string DebugToolsReason = "Unranked: a debug tool was switched on.";

    /// <summary>The punctuation keys and the characters they type. Letters and digits translate on their own.</summary>
    private static readonly Dictionary<Keys, string> PunctuationKeys = new()
    {
        [Keys.OemPeriod] = ".", [Keys.OemComma] = ",", [Keys.OemQuestion] = "?",
        [Keys.OemOpenBrackets] = "[", [Keys.OemCloseBrackets] = "]", [Keys.OemMinus] = "-"
    };

    /// <summary>The logo stands clear of the buttons.</summary>
    private static readonly Rectangle HeaderArtBox = new(330, 58, 620, 84);

    /// <summary>The aura's two colours, shared so a board and the chips beside it always agree.</summary>
    public static readonly Color AuraLow = new(226, 71, 89);
    public static readonly Color AuraHigh = new(70, 224, 152);

    private const float MarkReach = 6.5f;
    private const int RosterTileWidth = 86;
    private const int RosterTileHeight = 56;
    private const int RosterGap = 10;
    private const int RosterTop = 748;
    private const int RosterMiddle = 761;
    public const int CardWidth = 156;
    public const int CardHeight = 204;
    private (DateTime, long) tunablesStamp;
    private (DateTime, long) reviewStamp;
    private double devFilesDue;
    private int artFills;
    private bool reviewSeen;
    private int guideSection;
    private int guideLesson;
    private int guideSearchPage;
    private double guideStarted;
    private bool guideSearching;
    private bool guidePaused;
    private int guideCaret;
    private MechanicExample? guideExample;
    private ArenaRenderer? guideRenderer;
    private RenderTarget2D? guideTarget;
    private static readonly Rectangle GuideBossButton = new(64, 652, 218, 40);
    private double guideWardClock;
    private int pageGuidePart;
    private bool pageGuideHeld;
    private const string GotIt = "ENTER, A OR A CLICK: GOT IT.  THE ? BUTTON SHOWS THIS AGAIN.";
    private static readonly Rectangle FittingBox = new(420, 180, 440, 300);
    private ShopPreview? fitting;
    private ArenaRenderer? fittingRenderer;
    private RenderTarget2D? fittingTarget;
    private bool fittingDragging;
    private double menuArrived;
    private int playerPage;
    private int guidePhase;
    private bool guideBasics;
    private bool playersLoaded;
    private const int AuraPairRight = 788;
    private bool hudEditing;
    private Vector2 hudGrab;
    private Vector2 panelGrab;
    private Vector2 hudPressAt;
    private Vector2 hudAnchor;
    private int? hudSnapX, hudSnapY;                       // null while that axis is not snapping

    private static readonly string[] HudWidgets = DralaLin.Services.HudLayout.Elements.Except(["buttons", "sigil"]).ToArray();
    private const int SnapReach = 6;
    private const int SnapGap = 8;

    /// <summary>The last value each readout printed.</summary>
    private Dictionary<string, int>? lastScore;

    private ScoreInputs? scoredFrom;

    private static readonly Rectangle NoticeStrip = new(0, 773, 1280, 14);
    private static readonly Color NoticeFill = new(18, 26, 52, 225);

    private Rectangle hudResizeStart;       // where a resizing drag's widget sat when the handle was caught
    private double hudResizeZoom = 1;       // the zoom that frame was drawn at

    /// <summary>The binding-editor keys that read as a cap.</summary>
    private static readonly HashSet<string> CapKeys = ["ESC", "ENTER"];
    private const int CapHeight = 22;
    private const int CapSize = 12;

    private static readonly Rectangle ControlsCard = new(330, 100, 616, 610);
    private static readonly Rectangle ControllerSwitch = new(671, 120, 250, 38);

    /// <summary>Which board the leaderboard is for.</summary>
    private RunMode boardMode = RunMode.Challenge;

    /// <summary>The page the board was opened from, so closing it returns there.</summary>
    private int boardReturnPage;

    private const int BoardPageSize = 3;

    private static readonly Rectangle BoardCard = new(104, 96, 1072, 700);

    private Simulation? menuScene;      // the scene behind the menu pages, built on first show
    private bool panningMenu;           // a drag is turning the camera, not a click choosing
    private Vector2 panPointer;
    private bool pointerActivation;
    private Vector2 lastPlayerClickAt = new(-1, -1);
    private GamePadState previousMenuPad;
    private bool menuPadArmed;
    private static readonly Buttons[] MenuPadButtons =
    [
        Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.LeftShoulder, Buttons.RightShoulder,
        Buttons.Back, Buttons.Start, Buttons.BigButton, Buttons.DPadUp, Buttons.DPadDown,
        Buttons.DPadLeft, Buttons.DPadRight
    ];
    private static readonly Buttons[] PadMenuButtons =
    [
        Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.LeftShoulder, Buttons.RightShoulder
    ];

    private static readonly RunMode[] ModeTabs = { RunMode.Challenge, RunMode.Road, RunMode.Arts, RunMode.Practice };
    private const int ModeTabWidth = 150;

    private static readonly Rectangle ConsequencePlate = new(28, 132, 932, 52);
    private static readonly Color HoverFill = new(32, 43, 50);
    private static readonly Color ActiveFill = new(26, 44, 42);
    private Rectangle pressedRect;              // the control a button press has darkened

    private static readonly Color DisabledFill = new(68, 74, 90);
    private static readonly Color DisabledEdge = new(100, 106, 120);
    private static readonly Color DisabledText = new(150, 156, 172);

    private static readonly Rectangle ArenaFrame = new(318, 76, 644, 604);
    private static readonly Rectangle SidePanel = new(990, 108, 250, 520);

    private static readonly (string Text, int X)[] ArchiveHeads =
    [
        ("ENCOUNTER", 65), ("SCORE", 335), ("RESULT", 565)
    ];
    private static readonly Vector2[] EightWays =
    {
        new(1, 0), new(1, -1), new(0, -1), new(-1, -1), new(-1, 0), new(-1, 1), new(0, 1), new(1, 1)
    };

    private readonly CapturePlan? capture;
    private string? creationPreviewFolder;
    private string? packageOutput;
    private RenderTarget2D? captureTarget;          // the pure-arena capture surface
    private AudioRecorder? captureRecorder;
    private GameAudio? audioBefore;                 // the game's audio while a capture is on
    private int captureParticlePeak;
    private Vec capturePairLook;

    private SceneChoice scenesChosen;
    private bool studyFrames;

    private int onlinePage;
    private bool onlineStale;
    private Point windowPosition = new(-1, -1);     // -1 = not moved this run
    private int audioTypePage;

    private static readonly Rectangle OptionsCard = new(300, 90, 680, 612);
    private static readonly (string section, string label)[] OptionCategories =
    {
        ("display", "DISPLAY"), ("audio", "AUDIO"), ("controls", "CONTROLS"), ("hud", "HUD")
    };
    private static readonly (string section, string label)[] DisplaySubsections =
    {
        ("graphics", "GRAPHICS"), ("readability", "READABILITY"), ("motion", "MOTION"), ("camera", "CAMERA")
    };
    private static readonly (string Text, Func<Settings, bool> On, Action<Settings, bool> Set, string Caption)[] MotionRows =
    {
        ("REDUCED FLASH", s => s.ReducedFlash, (s, v) => s.ReducedFlash = v, "Softens lightning and drops the red edge flash on a hit."),
        ("TWIRL ON CLOSE DODGES", s => s.DodgeAnimation, (s, v) => s.DodgeAnimation = v, "A close call plays your twirl. Score and hitbox are the same either way."),
        ("REDUCE MOTION", s => s.ReduceMotion, (s, v) => s.ReduceMotion = v, "Tones down shake, flashes and big ambient motion.")
    };

    private static readonly (int HookX, int HookY)[] BoltBends = { (-6, 2), (6, 30) };
    private static readonly Color NoteInk = new(255, 222, 140);

    private bool padLastUsed, padConnected, padIsPlayStation;
    private (int X, int Y) padMove;
    private int padTurn;
    private GamePadState previousFightPad;
    private static readonly Buttons[] AllPadButtons =
    {
        Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.LeftShoulder, Buttons.RightShoulder,
        Buttons.LeftTrigger, Buttons.RightTrigger, Buttons.Back, Buttons.Start, Buttons.LeftStick,
        Buttons.RightStick, Buttons.DPadUp, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight
    };

    private BoardPlace? runPlaced;      // where the finished run ranked
    private BoardPlace? toastPlace;     // the run that lit the toast
    private double runPlacedAt;
    private bool removeSure;
    private bool askAfterTutorial;
    private bool accountWasSignedIn;
    private bool followAccountName;

    private static readonly Color PracticeBlue = new(70, 130, 202);

    private double resultReveal;
    private static readonly Rectangle AwardStrip = new(110, 326, 650, 62);
    private int resultPhase = -1;

    private static readonly Color TileFloor = new(28, 34, 71);
    private static readonly Color StormFloor = new(36, 30, 72);
    private static readonly Color ShelterEdge = new(74, 200, 255);

    private static readonly (ShotForm Form, Color Color)[] SampleShots =
    {
        (ShotForm.Orb, Color.OrangeRed),
        (ShotForm.Dart, new Color(255, 106, 228)),
        (ShotForm.Shard, new Color(255, 106, 228))
    };

    private static readonly Color NightFloor = new(22, 30, 58);
    private static readonly Color StarInk = new(230, 236, 255);
    private static readonly Point[] TileStars = { new(15, 12), new(66, 10), new(114, 16), new(173, 12), new(42, 30), new(132, 33), new(98, 14) };
    private Simulation? menuMusicScene;
    private long nextFrameAt;
    private bool freshApplied;
    private double audioRetry;

    /// <summary>The result screen's lines, each a part of the run score with its label.</summary>
    private static readonly (string Key, string Label)[] ScoreLines =
    {
        ("survival", "Survival: 100 a second."), ("grazes", "Close dodges: 25 each."),
        ("chain", "Resonance chain bonus."), ("phases", "Phases cleared, with their ward points."),
        ("clear", "Clear bonus."), ("hitless", "Hitless bonus."), ("hits", "Hits taken: -250 each.")
    };

    private static readonly Rectangle AwardSheet = new(232, 66, 816, 694);

    private int roadStop;
    private int roadSocket;

    private const int ArtsRow = 3;
    private static readonly Rectangle RoadPanel = new(40, 130, 1200, 600);
    private static readonly Color RoadFill = new(44, 54, 104);
    private static readonly Color RoadEdge = new(155, 170, 218);
    private static readonly Color RoadLine = new(255, 196, 80);
    private static readonly Color SocketFill = new(18, 26, 52);

    private int artFocus = -1;

    private const int HandRow = 3;
    private const int CardArtsRow = 4;
    private bool heldByPointer;             // a card follows the mouse from the press
    private bool draggingCard;
    private Vector2 grabOffset;             // the point on the card the mouse took hold of
    private Vector2 pressAt;                // where the press landed

    private int handFocus;
    private int handScroll;

    private int bossesCleared;              // how many bosses the player has ended

    private const int HandArrows = 40;

    private const int CardRoadTop = 206;

    private static readonly Color OmenInk = new(255, 92, 150);
    private static readonly Color MercyInk = new(100, 212, 255);
    private RoadLabels? roadLabels;

    private static readonly Rectangle ShopHeaderButton = new(1090, 4, 150, 24);
    private static readonly Color ShopBg = new(16, 20, 44);
    private static readonly Color ShopLine = new(75, 85, 130);
    private static readonly Color ShopInk = new(225, 230, 245);

    private static readonly (string Id, string Label)[] ShopTabs =
        { ("featured", "FEATURED"), ("slots", "BROWSE"), ("sets", "SETS") };

    private static readonly (string Id, string Label)[] ShopFilters =
        { ("all", "ALL"), ("sale", "FOR SALE"), ("earn", "EARNED"), ("owned", "OWNED") };

    private static readonly Rectangle ShopNav = new(36, 196, 372, 520);
    private static readonly Rectangle ShopGrid = new(872, 196, 372, 520);
    private double shopHold;                                        // how long the pointer has been held
    private double shopHeldAt;                                      // when it went down
    private bool shopHolding;
    private long shopSpent;
    private bool shopBuying;
    private Keys shopHoldKey;
    private bool shopFromAchievements;                              // the shop was opened from the achievements page
    private Outfit tryOnLook;
    private static readonly Color EquippedInk = new(120, 220, 150);
    private static readonly Color PreviewInk = new(150, 190, 255);
    private bool shopHoldSeen;
    private static readonly Color GlimmerInk = new(96, 228, 214);
    private static readonly Color PatreonInk = new(249, 104, 84);
    private static readonly Rectangle GlimmerDim = new(0, 0, 1280, 820);
    private static readonly Rectangle GlimmerSheet = new(340, 170, 600, 480);
    private bool previewAllItems;
    private int nameCaret;                                            // where typing lands in the name box

    private static readonly Keys[] CaretRepeatKeys = { Keys.Left, Keys.Right, Keys.Home, Keys.End, Keys.Back, Keys.Delete };
    private const double CaretRepeatDelay = 0.45, CaretRepeatEvery = 0.035;
    private Keys heldCaretKey = Keys.None;
    private double caretRepeatIn;
    private double coverClock;
    private bool coverSwapped;
    private Action? coverSwap;
    private bool coverRepeat;
    private bool coverWipe;
    private bool snapshotWanted;
    private bool coverJustSwapped;
    private RenderTarget2D? coverSnapshot;
    private const int TileSize = 20;

    private const float Edge = 0.24f;
    private static readonly Cover MenuCover = new(SweepFromLeft, Canvas.Bg, Canvas.Panel, Canvas.Gold);
    private static readonly Cover FallCover = new(FallFromTop, Canvas.Bg, NightFloor, StarInk);
    private static readonly Cover GoldCover = new(GildedChecker, new(92, 70, 30), Canvas.Gold, Color.White);

    private static readonly Dictionary<string, Cover> EntryCovers = new()
    {
        ["cove"] = new Cover(AwayFromTheLamp, NightFloor, RoadFill, NoteInk, SwellLines),
        ["shelter-reachout"] = new Cover(RingsFromMiddle, Canvas.Bg, TileFloor, ShelterEdge)
    };
    private static readonly Dictionary<(Cover, int, int), float[]> evenTurns = new(ReferenceTuples.Instance);

    private const double PageEaseSeconds = 0.15;
    private const int PageRise = 6;
    private static readonly Color CardTeal = new(70, 212, 204);
    private int lightsChimed;

    private void UpdateAccount(double seconds)
    {
        if (account == null) { return; }
        // Without reply guarding, an exception from Update reaches the caller. With it, the
        // failure is caught and the step is dropped.
        if (!account.GuardsReplies) { account.Update(seconds); return; }
        try { account.Update(seconds); }
        catch (Exception error)
        {
            // Only the first failure is written out. Later ones are swallowed quietly for the rest
            // of the session.
            if (accountFaultSaid) { return; }
            accountFaultSaid = true;
            Console.Error.WriteLine("The account service stopped a step: " + error);
        }
    }

    /// <summary>Puts the caret at the end of a field the keyboard has just moved to.</summary>
    private void SyncCaret()
    {
        // The caret moves only when the field changes, so it stays where the player left it inside
        // the same field.
        if (caretField == accountField) { return; }
        caretField = accountField;
        accountCaret = Draft(accountField).Length;
    }

    /// <summary>The name the account page works with: the one you just typed, else the saved player.</summary>
    private string AccountPlayer => pendingPlayer != "" ? pendingPlayer : settings.Player;

    /// <summary>Makes the name you are holding the one you play as, carrying its settings over.</summary>
    private void CommitPendingPlayer()
    {
        // The pending name is cleared before SelectPlayer runs, so AccountPlayer falls back to the
        // saved player from then on.
        var who = pendingPlayer;
        pendingPlayer = "";
        offlineArmed = false;
        selectedPlayer = who;
        SelectPlayer(who);
        RememberLocalPlayer();
        SaveSettings();
    }

    /// <summary>Lets an offered name go: the file keeps its own answer.</summary>
    private void CancelPendingPlayer()
    {
        // With no pending name there is nothing to undo, and the service is not told anything.
        if (pendingPlayer == "") { return; }
        pendingPlayer = "";
        offlineArmed = false;
        // The service is pointed back at the saved player, whose file keeps its own answer.
        account?.SelectPlayer(settings.Player);
    }

    /// <summary>Turns the current profile to playing offline. The first press only arms it; the
    /// second one commits.</summary>
    private void KeepOffline()
    {
        // Buttons and keyboard focus are reset on both presses, so the page rebuilds its controls
        // for the armed or committed state.
        buttons.Clear();
        keyboardFocus = -1;
        if (!offlineArmed)
        {
            offlineArmed = true;
            return;
        }
        offlineArmed = false;
        // With a name pending, the second press does not commit offline play here.
        if (pendingPlayer != "")
        {
            AskOfflineName();               // a pending name asks for the offline name first
            return;
        }
        account!.ChooseOffline();
        ReloadProgress();
        RefreshPlayers();
        page = "setup";
        accountField = "";
    }

    /// <summary>Steps back a page without signing anyone in.</summary>
    private void LeaveAccountPage()
    {
        accountField = "";
        offlineArmed = false;
        buttons.Clear();
        // While a name is still pending, leaving the page returns to the backup page instead of
        // setup.
        page = pendingPlayer != "" ? "backup" : "setup";
    }

    /// <summary>Makes sure the service is running and wires it to the game's players and settings.</summary>
    private void StartAccounts()
    {
        // What a player with no save gets to start FROM, handed to the file before the first read.
        SettingsStore.NewPlayersTakeComputerSettings = OnlineSettings.Load().PlayersStartWithComputerSettings;
        // A capture runs with no account service, and account stays null.
        if (capture != null) { return; }
        // The smoke test drives the page without waiting on the network.
        account = smoke
            ? new AccountService(store, new OnlineSettings
                { ApiBase = "http://127.0.0.1:9", PlayersBackedUp = OnlineSettings.Load().PlayersBackedUp,
                  UpdateNotice = OnlineSettings.Load().UpdateNotice,
                  AccountAfterTutorial = OnlineSettings.Load().AccountAfterTutorial }, new AccountClient(
                    new OnlineSettings { ApiBase = "http://127.0.0.1:9", TimeoutSeconds = 1 }, null),
                null, false)
            : AccountService.Create(store, playtestProfile);
        account.Changed += AccountChanged;
        // The browser this service opens for the site's pages.
        // Not where outside links are off, and not in the smoke test.
        account.OpenBrowser += url =>
        {
            if (!BuildPlatform.OutsideStoreLinks || smoke) { return; }
            try { using var opened = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
            { notice = "Could not open the browser: " + error.Message; }
        };
        // This turns a name key back into a display name. It tries the loaded local players first,
        // then the names in settings, and uses the key itself when neither matches.
        account.PlayerName = key => localPlayers.FirstOrDefault(p => Settings.NameKey(p.Name) == key)?.Name
            ?? settings.LocalPlayers.FirstOrDefault(n => Settings.NameKey(n) == key) ?? key;
        // Settings travel with the identity the way the saves do.
        account.ReadSettings = CarriedSettings;
        account.WriteSettings = TakeCarriedSettings;
        // The service must know the current player before progress and the player list are
        // reloaded from it.
        account.SelectPlayer(settings.Player);
        askAfterTutorial = account.AccountAfterTutorial;
        ReloadProgress();
        RefreshPlayers();
        PushSteamAchievements();
    }

    /// <summary>Runs whenever the account service reports a change.</summary>
    private void AccountChanged()
    {
        // This must be read before accountWasSignedIn is updated. It is true only for the one
        // change that moves from signed out to signed in.
        bool arrivedNow = account!.SignedIn && !accountWasSignedIn;
        accountWasSignedIn = account.SignedIn;
        if (Kinds) { FollowAccountName(arrivedNow); }
        else if (pendingPlayer != "" && account.SignedIn) { CommitPendingPlayer(); }
        ReloadProgress();
        RefreshPlayers();
        onlineStale = true;
        CheckAccountAchievements();   // a claim earned while signed out goes out once there is an account
        AccountAchievementsArrived(account.TakeAchievementsFromAccount());
        PlacedArrived(account.TakePlaced());
        SyncFlair();                // the account on the site follows what you are wearing
    }

    /// <summary>Disposes the account service along with the game.</summary>
    protected override void Dispose(bool disposing)
    {
        // The service is disposed only on an explicit dispose, not from a finalizer.
        if (disposing) { account?.Dispose(); }
        base.Dispose(disposing);
    }

    /// <summary>One player's portable settings for the service: the current player's, with any held
    /// settings folded in, or another local player's stored profile.</summary>
    private JsonObject? CarriedSettings(string name)
    {
        // Players are matched by name key, not by raw name, in both directions.
        string key = Settings.NameKey(name);
        if (key == Settings.NameKey(settings.Player))
        {
            // Held settings are folded in only when they were held for this same key.
            return PortableSettings.Of(heldSettings != null && heldFor == key
                ? PortableSettings.With(settings, heldSettings, catalog) : settings);
        }
        var theirs = SettingsStore.Profile(settings, name);
        // This is null when another player has no stored profile, so nothing is carried for them.
        return theirs == null ? null : PortableSettings.Of(theirs);
    }

    /// <summary>Takes settings the service carried for a player. Another player's land in their
    /// profile now; the current player's apply at once on a resting menu, else wait as held settings.</summary>
    private void TakeCarriedSettings(string name, JsonObject patch)
    {
        string key = Settings.NameKey(name);
        if (key != Settings.NameKey(settings.Player))
        {
            // Another player's patch lands on their stored profile, or on fresh default settings
            // when they have none yet.
            SettingsStore.PutProfile(settings, name, PortableSettings.With(
                SettingsStore.Profile(settings, name) ?? new Settings(), patch, catalog));
            SaveSettings();
            return;
        }
        // Settings apply at once only when nothing is already held. If something is held, the new
        // patch merges into it, so an older held value can never be applied after a newer one.
        if (state == "menu" && !Transitioning && heldSettings == null) { UseCarriedSettings(patch); return; }
        // Held settings that belong to a different player are dropped rather than mixed with this
        // player's patch.
        if (heldFor != key) { heldSettings = null; }
        heldSettings ??= new JsonObject();
        // Each value is cloned because a System.Text.Json node can belong to only one parent, and
        // attaching the patch's own node would throw. A later patch overwrites an earlier one key
        // by key, so held settings always keep the newest value for each key.
        foreach (var (saved, value) in patch) { heldSettings[saved] = value?.DeepClone(); }
        heldFor = key;
    }

    /// <summary>Takes settings held over from a sign-in once you are back on a resting menu.</summary>
    private void TakeHeldSettings()
    {
        var held = heldSettings;
        if (held == null || state != "menu" || Transitioning) { return; }
        // Held settings are cleared before the player is checked. Settings held for someone who is
        // no longer the current player are discarded, not kept for later.
        heldSettings = null;
        if (heldFor == Settings.NameKey(settings.Player)) { UseCarriedSettings(held); }
    }

    /// <summary>Folds account settings into the current settings and applies the visible part.</summary>
    private void UseCarriedSettings(JsonObject patch)
    {
        // The menu's background and music scenes are built once, so a change must retire them to show up.
        var carried = PortableSettings.With(settings, patch, catalog);
        // The comparison has to run before settings is replaced, or both sides would be the new
        // value.
        bool changesTheMenu = carried.MenuBackground != settings.MenuBackground
            || carried.MenuSoundtrack != settings.MenuSoundtrack;
        settings = carried;
        // Key bindings are derived from settings, so they are rebuilt whenever settings change.
        bindings = settings.Bindings();
        if (changesTheMenu) { menuScene = null; menuMusicScene = null; }
        SaveSettings();
    }

    /// <summary>Sends the title and nameplate you wear to the signed-in account, unless the store
    /// preview is on.</summary>
    private void SyncFlair()
    {
        // This is skipped while the store preview is on, so items shown only as a preview are
        // never sent to the account.
        if (account?.SignedIn == true && !previewAllItems) { account.SetFlair(outfit.Title, outfit.Nameplate); }
    }

    private void OpenAccount()
    {
        FinishName();
        // What was earned since signing out is counted only for a signed-out profile, or a
        // backed-up one that is not signed in. Every other profile gets zeros.
        signedOutLoss = Kinds && (account!.Kind == PlayerKind.SignedOut || (account.Kind == PlayerKind.BackedUp && !account.SignedIn))
            ? store.SinceSignOut(settings.Player) : (0, 0);
        page = "account";
        // Typing starts in the email box unless the profile is signed in or plays offline.
        accountField = account?.SignedIn == true || OfflinePlayer ? "" : "email";
        accountRenaming = accountDeleting = false;
        accountLeaving = "";
        offlineArmed = false;
        LeaveAgeQuestion();
        buttons.Clear();
        keyboardFocus = -1;
        account?.SyncNow();
    }

    /// <summary>True for a profile that plays offline and is not signed in.</summary>
    private bool OfflinePlayer => Kinds && account!.Kind == PlayerKind.Offline && !account.SignedIn;

    private string Draft(string field) => accountDrafts.GetValueOrDefault(field, "");
    private void ClearDrafts(params string[] fields) { foreach (var f in fields) { accountDrafts.Remove(f); } }

    private bool AccountType(char c)
    {
        // Returning false leaves the character for whatever else handles typing.
        if (page != "account" || accountField == "") { return false; }
        SyncCaret();
        string text = Draft(accountField);
        if (!CaretOn) { accountCaret = text.Length; }        // a field that is not being shown is typed at its end
        // These are the limits in characters. A code takes 10, a name 20, the delete word 6, an
        // email 254, a year 4 and a month 2. The password boxes take 72.
        int max = accountField switch
        {
            "code" => 10, "name" => 20, "delete" => 6,
            "email" => 254, "year" => 4, "month" => 2, _ => 72
        };
        if (c == '\t') { return true; }         // TAB types nothing
        // The year and the month only take digits.
        if (accountField is "year" or "month" && c != '\b' && !char.IsAsciiDigit(c)) { return true; }
        accountDrafts[accountField] = TypeAt(text, ref accountCaret, c, max);
        // True means the character was consumed, even when a limit or filter changed nothing.
        return true;
    }

    private bool AccountKey(Keys key)
    {
        if (page != "account") { return false; }
        // Escape unwinds whatever is open on the page one step at a time: the date question, a
        // signing-out armed, the offline choice armed, then the page itself.
        if (key == Keys.Escape && accountAge != "") { LeaveAgeQuestion(); accountField = "email"; buttons.Clear(); return true; }
        if (key == Keys.Escape && accountLeaving != "") { accountLeaving = ""; buttons.Clear(); return true; }
        if (key == Keys.Escape && offlineArmed) { offlineArmed = false; buttons.Clear(); return true; }
        // Caret keys edit a field only while its caret is shown. Otherwise they fall through to
        // the page.
        if (accountField != "" && IsCaretKey(key) && CaretOn)               // only a key the player can see is theirs
        {
            SyncCaret();
            accountDrafts[accountField] = EditKey(Draft(accountField), ref accountCaret, key);
            return true;
        }                                                                         // Escape leaves the page
        if (key == Keys.Escape) { LeaveAccountPage(); return true; }
        // The boxes are reachable by Tab, the way the email and password pair works on every site.
        var fields = AccountFields();
        // When the current field is not in the list, IndexOf gives -1 and Tab lands on the first
        // box. With email and password, Tab goes email to password to email.
        if (key == Keys.Tab && fields.Length > 0)
        {
            int at = Array.IndexOf(fields, accountField);
            accountField = fields[(at + 1) % fields.Length];
            return true;
        }
        if (key == Keys.Enter && accountField != "") { AccountSubmit(); return true; }
        // Up and Down are let through while typing, so the page's own navigation still moves
        // between controls.
        return accountField != "" && key != Keys.Up && key != Keys.Down;    // a field being typed in swallows the rest
    }

    private string[] AccountFields()
    {
        if (account == null) { return Array.Empty<string>(); }
        // The recovery check must come before the plain code check, because both have a non-empty
        // AwaitingCode.
        if (account.AwaitingCode.StartsWith("recovery:")) { return new[] { "code", "newpw" }; }  // the code the mail held, and the password behind it
        if (account.AwaitingCode != "") { return new[] { "code" }; }
        // While the age question is open, only its boxes are reachable. The month box joins only
        // after the year asks for it.
        if (accountAge == "ask") { return accountAskMonth ? new[] { "year", "month" } : new[] { "year" }; }      // the question's own boxes, and no others behind it
        if (accountAge == "young") { return Array.Empty<string>(); }                                             // an answered no is final here
        if (OfflinePlayer) { return Array.Empty<string>(); }
        if (!account.SignedIn) { return new[] { "email", "password" }; }
        if (accountDeleting) { return new[] { "delete" }; }
        if (accountRenaming) { return new[] { "name" }; }
        // A signed-in account with an email login offers no boxes. One without it offers email and
        // password to add one.
        return HasEmail ? Array.Empty<string>() : new[] { "email", "password" };
    }

    /// <summary>True when the signed-in account already has an email login, so a second email is
    /// never offered.</summary>
    private bool HasEmail =>
        (account?.Link?.Summary["identities"] as JsonArray)?.Any(i => i?["provider"]?.GetValue<string>() == "email") == true;

    private void AccountSubmit()
    {
        if (account == null) { return; }
        if (account.AwaitingCode != "")         // the code answer and the sign-in it finishes in one box
        {
            // A recovery code goes with the new password. Any other code falls back to the sign-in
            // password already typed.
            account.EnterCode(Draft("code"), Draft("newpw") != "" ? Draft("newpw") : Draft("password"));
            // The sign-in password draft is kept, only the code and the new password are cleared.
            ClearDrafts("code", "newpw"); return;
        }
        if (accountAge == "ask") { AnswerAge(); return; }
        if (accountAge == "young") { return; }
        if (accountDeleting)        // deletion is irreversible and waits behind an exact word
        {
            // The word must match exactly, including case. Anything else does nothing and leaves
            // the draft as typed.
            if (Draft("delete") == "DELETE") { account.DeleteAccount(); accountDeleting = false; ClearDrafts("delete"); }
            return;
        }
        if (accountRenaming)
        {
            account.Rename(Draft("name"));
            // The rename request is sent and the box closes straight away, without waiting for the
            // reply.
            accountRenaming = false;
            accountField = "";
            return;
        }
        if (!account.SignedIn) { account.SignIn(Draft("email"), Draft("password")); return; }
        // A signed-in account gets here only from the email and password boxes, offered when it
        // has no email login.
        account.CreateAccount(Draft("email"), Draft("password"), true);
    }

    /// <summary>Starts creating an account, asking the age question first where the service wants it.</summary>
    private void StartCreateAccount()
    {
        if (account == null) { return; }
        // Where the service does not ask age, the account is created straight from the drafts with
        // no checks here.
        if (!account.AsksAge) { account.CreateAccount(Draft("email"), Draft("password"), false); return; }
        // Email and password are checked before the age question opens, so a bad entry is caught
        // before the date is asked.
        if (Draft("email").Trim().Length == 0) { account.Note("Enter your email.", true); return; }
        // Length counts UTF-16 characters, so eight means at least 8 of those.
        if (Draft("password").Length < 8)
        { account.Note("Use a password of at least 8 characters.", true); return; }
        // accountAgeRefused is never cleared by leaving the question. An earlier "no" holds for as
        // long as this game object lives.
        accountAge = accountAgeRefused ? "young" : "ask";          // one who answered no earlier cannot press Enter past it
        accountAskMonth = false;
        ClearDrafts("year", "month");
        accountField = accountAge == "ask" ? "year" : "";
        account.Note("", false);
        buttons.Clear();
        keyboardFocus = -1;
    }

    /// <summary>Advances the age question one step: the year, the month where it is needed, or
    /// creating the account.</summary>
    private void AnswerAge()
    {
        // The month is passed only once it has been asked for. Otherwise it goes in empty, so a
        // stale month draft cannot count. The date is local time.
        switch (AgeQuestion.Decide(Draft("year"), accountAskMonth ? Draft("month") : "", DateTime.Now))
        {
            case AgeQuestion.Answer.Year:
                account!.Note("Enter the year as four digits, for example 1990.", true); return;
            case AgeQuestion.Answer.InvalidMonth:
                account!.Note("Enter the month as a number from 1 to 12.", true); return;
            case AgeQuestion.Answer.Month:
                accountAskMonth = true; accountField = "month"; account!.Note("", false); return;
            case AgeQuestion.Answer.Young:
                accountAgeRefused = true;
                accountAge = "young";
                accountField = "";
                // The password is cleared along with the date, so an account cannot be created
                // from the drafts after a "no".
                ClearDrafts("year", "month", "password"); account!.Note("", false); return;
            default:
                // The question is closed and its year and month drafts cleared before the account
                // is created. The email and password drafts remain for the call.
                LeaveAgeQuestion();
                account!.CreateAccount(Draft("email"), Draft("password"), true); return;
        }
    }

    private void LeaveAgeQuestion()
    {
        // This only closes the question. The refusal stays in accountAgeRefused.
        accountAge = "";
        accountAskMonth = false;
        ClearDrafts("year", "month");
    }

    private void BackToSignIn()
    {
        // The age question closes and typing returns to the email box, with email and password
        // drafts kept.
        LeaveAgeQuestion();
        accountField = "email";
    }
}
