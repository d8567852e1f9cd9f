/*
 * Sets up the arena game and runs the life cycle of a single run. The constructor loads the
 * catalog, save store, settings, a fresh simulation and achievements, then configures the window
 * and hooks text input, focus and exit events. LoadContent builds the canvas, renderer and audio,
 * and logs how long each startup stage took. BeginRun, Pause, BackToMenu and the exit handler all
 * go through SaveRun, which archives the finished run once and updates achievements and trophies;
 * if that save fails, the caller stops and nothing is lost. Boss, phase and stat changes from the
 * menu are written to settings straight away.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;
using DralaLin.Services.Online;
using DralaLin.Services.Storage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;

namespace DralaLin;

public sealed partial class ArenaGame : Game
{
    string accountField = "";
    readonly Dictionary<string, string> accountDrafts = new();
    // Letters for the new player form, which asks for two things at once.
    string accountAge = "";
    string accountLeaving = "";
    string caretField = "";
    string pendingPlayer = "";
    string heldFor = "";
    string achievementQuery = "";
    string achievementBoss = "";
    readonly AchievementTracker tracker = new();
    readonly Queue<string> toastQueue = new();
    /// <summary>
    /// Reset to None when a run begins and filled from the saved report in SaveRun.
    /// </summary>
    AchievementGains runAchievements = AchievementGains.None;
    // Set when something awards or is exposed; cleared once the table is
    // counted fresh, so a run doesn't re-read achievements.bin every frame.
    bool achievementsStale = true;
    string activeToast = "";
    List<AchievementState> achievementBook = new();
    string achievementBookFor = "";
    string achievementCategory = "all";
    string achievementsReturn = "";
    IReadOnlyDictionary<string, double> achievementRarity = new Dictionary<string, double>();
    readonly ScrollList achievementList = new() { PageSize = 8 };

    bool buttonsInteractive = true;
    int keyboardFocus = -1;
    string navigationContext = "";
    /// <summary>
    /// Takes the values "menu", "playing" and "paused" in this code; Pause only acts while it is
    /// "playing".
    /// </summary>
    string state = "menu";
    string page = "setup";
    string notice = "";
    string invalid = "";
    /// <summary>
    /// Empty until the first run begins, and SaveRun treats an empty id as nothing to archive.
    /// </summary>
    string runId = "";
    string runPlayer = "";
    string listening = "";
    string nameDraft = "";
    /// <summary>
    /// Starts true so that SaveRun does nothing before any run; BeginRun clears it, and only a
    /// successful SaveRun sets it again.
    /// </summary>
    bool saved = true;
    /// <summary>
    /// Stays at 1.0 for challenge and tutorial runs; only practice uses the tempo from settings.
    /// </summary>
    double runTempo = 1.0;
    // Focus state lives in FocusInput so the rule is tested rather than implied.
    readonly FocusInput focusInput = new();
    PlayerProgress progress = new(false, false, 0, 0, null, 0, PlayerKind.New);
    double mentorGreetingIn = -1;   // the session's hello still has to be said
    readonly TutorialCoach coach = new();
    /// <summary>
    /// Cleared on focus loss, on run start and on the return to the menu.
    /// </summary>
    readonly List<(Rectangle Rect, Action Action, string Tip)> buttons = [];
    List<BoardRow> boardRows = [];
    Dictionary<string, Outfit> boardFlair = new();
    List<System.Text.Json.Nodes.JsonObject> archiveRows = [];
    HashSet<string> reportIds = [];
    List<string> versions = [];
    string boardBoss = "pirate";
    string boardView = "best";
    string boardRuleset = "";
    string expandedRun = "";
    string archiveReturn = "setup";
    string lastPlayerClick = "";
    string guideBoss = "pirate";
    double lastPlayerClickTime = -10;
    readonly Dictionary<string, Rectangle> portraitBounds = new();
    double pressedAt = -10;
    readonly Queue<(string, Action)> smokeShots = new();
    readonly List<string> smokeFiles = [];
    readonly List<double> renderTimes = [];
    readonly Stopwatch renderWatch = new();
    /// <summary>
    /// Started when the game object is built, so MsSinceStart and the catalog and save timings are
    /// measured from construction.
    /// </summary>
    readonly Stopwatch startClock = Stopwatch.StartNew();
    (string Label, double Ms)[] startupParts = [];
    double artRefusedAt = -100;
    string medalDirection = "ribbon";
    ReviewTools review = ReviewTools.None;
    string guideQuery = "";
    MechanicsTopic[] guideTopics = [];
    double guideWardShown = 1;
    string pageGuide = "";
    string pageGuideOver = "";
    double pageGuideShownAt = -10;
    bool fittingBig = true;
    bool fittingSound = true;
    double fittingPeakAt = -100;
    string fittingSeeded = "";
    string frontScreen = "title";
    string selectedPlayer = "";
    List<LocalPlayer> localPlayers = [];
    Rectangle hudPanel = new(28, 120, 302, 572);
    bool hudInspector = true;
    string hudDragging = "";
    string hudSelected = "";
    string hudHovered = "";
    string panelDrag = "";
    string hudPending = "";
    int hudCorner = -1;
    double hudResetArmed = -10;
    readonly Dictionary<string, Rectangle> hudRects = new();
    readonly Dictionary<string, Rectangle> lastHudRects = new();
    readonly Dictionary<string, HudStyle> builtDefaults = [];
    readonly TextLine headerArena = new(), headerMode = new(), headerPoints = new(),
        headerTime = new(), chainText = new(), pointsText = new(), detailsText = new(),
        healthText = new(), totalText = new(), modeText = new(), phaseText = new(),
        controlsText = new(), pauseText = new(), readyText = new();
    readonly Vector2[] cameraCorners = new Vector2[4];
    readonly Stopwatch captureWork = new();
    readonly List<double> captureWorkMs = [];
    int clipIndex = -1;
    double capturePairZoom = double.NaN;
    string boardTab = "local";
    /// <summary>
    /// Matches the 1280 by 820 back buffer the constructor asks for.
    /// </summary>
    int windowWidth = 1280;
    int windowHeight = 820;
    string optionSection = "root";
    string keyReturn = "setup";
    string optionsReturn = "setup";
    bool cursorRefresh = true;
    int accessPreview = 1;
    readonly PadSteering padSteering = new();
    readonly Dictionary<string, string> xboxWords = new();
    readonly Dictionary<string, string> playStationWords = new();
    readonly Queue<BoardPlace> placedToasts = new();
    readonly HashSet<string> placedTold = [];
    string removingPlayer = "";
    string removeWhat = "";
    string renamingPlayer = "";
    string nameError = "";
    string resultDetail = "";
    string trophyEarned = "";
    string resultAwardDetail = "score";
    string heldCard = "";
    IReadOnlyList<Portent> ownedCards = RoadDeck.Order;
    readonly Random cardDeal = new();
    string cardNote = "";
    (int, int) dropAt = (-1, -1);
    readonly Dictionary<int, string[]> omenSlots = new();
    (string Source, string Fitted) fittedMode = ("", "");
    string shopFilter = "all";
    string shopTab = "slots";
    string shopGroup = "aura";
    readonly Dictionary<string, int> shopIndex = new();
    string shopNote = "";
    double shopSpentAt = -100;
    double shopCancelAt = -100;
    string shopHoldCurrency = "aura";
    string shopSpentCurrency = "aura";
    string shopHoldTarget = "";
    Outfit outfit = Outfit.Empty;
    HashSet<string> ownedItems = [];
    Dictionary<string, int> bestClears = new();
    /// <summary>
    /// Not readonly, so the clipboard source can be swapped; it defaults to SdlClipboard.Read.
    /// </summary>
    Func<string> readClipboard = SdlClipboard.Read;
    string transition = "";
    string coverLook = "";
    string coverLabel = "";
    string lastEntry = "";
    string easedPage = "";
    double easedAt = -10;
    double easedDrawnAt = -10;
    double shopBrowsedAt = -10;
    string boardShownKey = "";
    double boardShownAt = -10;
    double boardDrawnAt = -10;

    /// <summary>
    /// The null-conditional makes both helpers do nothing when no audio was created, as in smoke
    /// runs or captures without audio.
    /// </summary>
    void UiSound(string name) => audio?.PlayUi(settings, name);
    void UiNew(string name, string original = "") => audio?.PlayNew(settings, name, original);

    double MsSinceStart => startClock.Elapsed.TotalMilliseconds;

    /// <summary>
    /// Smoke runs skip waiting for the renderer's finale.
    /// </summary>
    bool ResultReady => smoke || !renderer.FinaleRunning(sim);

    // What titles the run summary's mode line. A level's run is called that,
    // not the rule behind it, so the table knows why there is no trophy.
    string RunModeLabel => sim.Creation != null ? "CUSTOM / UNRANKED"
        : runTutorial ? "TUTORIAL / UNRANKED"
        : !runChallenge ? "PRACTICE" : ModeName(sim.Rules.Mode);

    (int Got, int Of) BossAchievements(string boss)
    {
        // Counts the unlocked entries among one boss's achievements; if 3 of 5 are unlocked, the
        // result is (3, 5).
        var book = AchievementBook().Where(a => a.Def.Boss == boss).ToList();
        return (book.Count(a => a.Unlocked), book.Count);
    }

    public ArenaGame(string dataDirectory = null, bool smoke = false, string smokeOutput = null, string capturePath = null)
    {
        this.smoke = smoke;
        // A relative path resolves against the current directory, so the default lands under
        // ./artifacts/smoke.
        this.smokeOutput = Path.GetFullPath(smokeOutput ?? "artifacts/smoke");
        if (capturePath != null)
        {
            // A capture plan is read as JSON with case-insensitive property names, and its saves
            // go to "saves" under its output folder, replacing any data directory that was passed
            // in.
            capture = System.Text.Json.JsonSerializer.Deserialize<CapturePlan>(
                File.ReadAllText(capturePath), new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            dataDirectory = Path.Combine(Path.GetFullPath(capture.Output), "saves");
        }
        // True only when the caller gave an explicit data directory without a capture plan.
        playtestProfile = capturePath == null && dataDirectory != null;

        var data = dataDirectory ?? DefaultDataDirectory();
        catalog = Catalog.Load(null);
        catalogMs = MsSinceStart;
        store = new RunStore(data) { Content = catalog };
        // Old saves are imported only for the default folder outside smoke runs.
        if (dataDirectory == null && !smoke) ImportOldSaves(data);
        CheckSaveHealth();
        LoadTunables(data);
        settings = Settings.Load(data, catalog);
        bindings = settings.Bindings();
        sim = new Simulation(catalog, settings.Encounter);
        ReloadProgress();
        StartAchievements();
        // Covers everything after the catalog load: the store, import, health check, tunables,
        // settings, simulation, progress and achievements.
        savesMs = MsSinceStart - catalogMs;
        // Vsync is off while the game runs at a fixed 60 updates per second.
        graphics = new GraphicsDeviceManager(this)
        {
            PreferredBackBufferWidth = 1280,
            PreferredBackBufferHeight = 820,
            SynchronizeWithVerticalRetrace = false,
            HardwareModeSwitch = false
        };
        IsMouseVisible = true;
        IsFixedTimeStep = true;
        TargetElapsedTime = TimeSpan.FromSeconds(1.0 / 60.0);
        Window.AllowUserResizing = true;
        Window.Title = "DralaLin | BulletHell";
        // Typed characters go through TypeCharacter, which drops them while the window is
        // inactive.
        Window.TextInput += (_, e) => TypeCharacter(e.Character);
        Deactivated += (_, _) => FocusLeft();
        Activated += (_, _) => FocusReturned();
        Window.ClientSizeChanged += (_, _) => cursorRefresh = true;
        // Smoke runs and captures exit without saving; otherwise SaveBeforeExit may cancel the
        // exit.
        Exiting += (_, e) => { if (!smoke && capture == null) SaveBeforeExit(e); };
        StartAccounts();   // last, because it reads the same files the bootstrap did
    }

    string DefaultDataDirectory()
    {
        // Smoke runs keep their saves inside the smoke output folder.
        if (smoke)
            return Path.Combine(smokeOutput, "saves");
        return DataFolder.Default.Path;
    }

    void ImportOldSaves(string data)
    {
        // Legacy saves are read from the parent of the data folder; a failure only sets the notice
        // and startup carries on.
        try { store.ImportLegacySaves(Path.GetDirectoryName(data)); }
        catch (Exception error) { notice = "Old save import: " + error.Message; }
    }

    void CheckSaveHealth()
    {
        try
        {
            // No recovery and a newly created save are not reported to the player, and
            // identical details are shown once.
            var reported = store.CheckSaves().Where(health => health.Recovery is not
                (SaveRecovery.None or SaveRecovery.Created))
                .Select(health => health.Detail).Distinct();
            var detail = string.Join(" ", reported);
            // An empty result leaves the notice alone, so a message from the old save import stays
            // visible.
            if (detail.Length > 0) notice = detail;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException or InvalidDataException)
        {
            notice = "Your save could not be opened: " + error.Message;
        }
    }

    void TypeCharacter(char typed)
    {
        if (IsActive) TypeIn(typed);
    }

    void TypeIn(char typed)
    {
        // Each character goes to the guide search and the achievement search first; the name draft
        // gets it only if the account form didn't take it and a name is being edited.
        GuideTextInput(typed);
        AchievementText(typed);
        if (AccountType(typed) || !editingName) return;
        // With no caret placed, typing appends at the end, and TypeAt is given a limit of 18.
        if (!CaretOn) nameCaret = nameDraft.Length;
        nameDraft = TypeAt(nameDraft, ref nameCaret, typed, 18);
    }

    void FocusLeft()
    {
        audio?.Suspend();
        focusInput.Reset();
        buttons.Clear();
        // Pauses only during play, and not in a creation preview, smoke run or capture; Pause also
        // marks a challenge run unranked.
        if (creationPreviewFolder == null && !smoke && capture == null && state == "playing") Pause(FocusLostReason);
    }

    void FocusReturned()
    {
        // Focus state is reset on both leaving and returning, and the accumulated time is dropped
        // as well.
        focusInput.Reset();
        accumulator = 0;
        cursorRefresh = true;
    }

    protected override void LoadContent()
    {
        var contentStart = MsSinceStart;
        if (!smoke && capture == null) GameAudio.Prefetch();
        canvas = new Canvas(GraphicsDevice);
        // ActionKey shows the label of the bound key, or the action name in upper case when it has
        // no binding, so an unbound "dash" reads "DASH".
        renderer = new ArenaRenderer(canvas)
        {
            Outfit = outfit,
            ActionKey = action => bindings.TryGetValue(action, out var key) ? KeyLabel(key) : action.ToUpperInvariant()
        };
        coach.Spoken = renderer.Spoken;
        if (!smoke && capture == null && settings.Fullscreen) SetFullscreen(true);
        // Captures prepare their own framing, normal play applies the frame settings, and smoke
        // runs do neither.
        if (capture != null) PrepareCapture(); else if (!smoke) ApplyFrameSettings();
        var audioStart = MsSinceStart;
        // Audio is created only for normal play; if it is unavailable, the player sees a notice
        // and the game still runs.
        if (!smoke && capture == null) { audio = new GameAudio(); if (!audio.Available) notice = "Audio unavailable. You can still play."; }
        // Captures that ask for audio play through a recorder instead.
        if (capture is { Audio: true })
        {
            captureRecorder = new();
            audio = new GameAudio(captureRecorder);
        }
        ReportLoadTimes(contentStart, audioStart);
        // Smoke runs with chosen scenes prepare only those; otherwise every shot is prepared and
        // then sharded.
        if (smoke && scenesChosen is not null) PrepareSmoke();
        else if (smoke) { PrepareSmoke(); ShardSmokeShots(); }
        base.LoadContent();
    }

    void ReportLoadTimes(double contentStart, double audioStart)
    {
        var end = MsSinceStart;
        var bleed = canvas.LoadMs;
        // The total leaves out the gap between the constructor and LoadContent; with catalog 120,
        // saves 80 and 300 ms spent here, Whole is 500.
        var engine = catalogMs + savesMs + end - contentStart;
        startupParts =
        [
            ("Whole", engine),
            ("Catalog", catalogMs),
            ("Saves", savesMs),
            ("PNGs", bleed.PngFiles),
            ("Code art", bleed.CodeArt),
            ("Edge bleed", bleed.EdgeBleed),
            ("Fonts", bleed.FontSheets),
            ("Audio", end - audioStart)
        ];
        // Skips the Whole entry, giving a line such as "catalog 120 + saves 80 + pngs 90 ...".
        var detail = string.Join(" + ", startupParts.Skip(1).Select(part => $"{part.Label.ToLowerInvariant()} {part.Ms:0}"));
        using var self = Process.GetCurrentProcess();
        // Process uptime also counts runtime startup before the clock began, so it can be compared
        // with the engine total.
        Console.WriteLine($"startup {engine:0} ms = {detail}; process up {(DateTime.Now - self.StartTime).TotalMilliseconds:0} ms");
    }

    void SaveSettings()
    {
        try { settings.Save(store.DirectoryPath); }
        catch (Exception error)
        {
            // Smoke runs fail loudly on a settings save error, while normal play only shows a
            // notice.
            if (smoke) throw new IOException("Smoke settings save failed: " + store.DirectoryPath, error);
            notice = "Settings could not be saved: " + error.Message;
        }
    }

    void FinishName()
    {
        if (!editingName) return;
        // Renaming only leaves edit mode here and commits no name.
        if (renamingPlayer != "")
        {
            editingName = false;
            renamingPlayer = "";
            nameError = "";
            return;
        }
        var name = Settings.CleanName(nameDraft);
        editingName = false;
        // When Kinds is set and the store doesn't know the cleaned name, nothing is selected or
        // saved.
        if (Kinds && !store.Known(name)) return;
        SelectPlayer(name);
        RememberLocalPlayer();
        SaveSettings();
        RefreshPlayers();
    }

    void StartRun()
    {
        // Road mode with nothing laid yet opens the road screen instead of starting a run.
        if (settings.Mode == "road" && LaidRoad.IsEmpty) { OpenRoad(); return; }
        RequestRun(false);
    }

    void RestartRun()
    {
        // Restart order: a try-on restarts the try-on, a tutorial restarts the tutorial, and
        // anything else starts a normal run.
        if (TryingOn) { BeginTryOn(); return; }
        if (runTutorial) StartTutorial();
        else StartRun();
    }

    Simulation NewRunSimulation()
    {
        if (runTutorial)
        {
            // The tutorial always fights the pirate encounter, and it teaches arts unless the
            // "tutorial_no_arts" animation flag is on.
            coach.TeachesArts = !renderer.Anim.On("tutorial_no_arts");
            return new Simulation(catalog, "pirate", TutorialCoach.Rules(Tunables.Current, coach.TeachesArts));
        }
        // Road challenges call HandDue before their simulation is built.
        if (runChallenge && RunModes.Parse(settings.Mode) == RunMode.Road) HandDue();
        if (runChallenge)
            return new Simulation(catalog, settings.Encounter, RunRulesFor(false, true));
        // Practice passes 27 along with the chosen phase, stats, no-death and loop settings, which
        // challenge runs leave out.
        return new Simulation(catalog, settings.Encounter, RunRulesFor(false, false), 27,
            settings.Phase, settings.Stats, settings.NoDeath, settings.Loop);
    }

    void BeginRun(bool askedForTutorial, bool startSound = true)
    {
        if (TryingOn)
        {
            renderer.Outfit = outfit;
            tryOnLook = null;
        }
        resultReveal = 0;
        FinishName();
        // The previous run must be archived first; if that fails, this returns and all earlier run
        // state stays as it was.
        if (!SaveRun()) return;
        SaveSettings();
        if (startSound) UiSound("ui-start");
        runTutorial = Tutors(askedForTutorial);
        // Every mode except "practice" counts as a challenge, unless the run is a tutorial.
        runChallenge = settings.Mode != "practice" && !runTutorial;
        runTempo = runChallenge || runTutorial ? 1.0 : settings.Tempo;
        runPlayer = settings.Player;
        runId = Guid.NewGuid().ToString("N");
        // Pause fills invalid only when it is empty, so the tutorial label keeps its place.
        invalid = runTutorial ? "Tutorial run — not ranked." : "";
        notice = "";
        resultDetail = "";
        trophyEarned = "";
        report = null;
        sim = NewRunSimulation();
        // Inputs are recorded only for challenge runs when the online settings ask for it.
        runInputs = runChallenge && OnlineSettings.Load().RecordInputs ? new RunInputs() : null;
        state = "playing";
        page = "setup";
        rotation = 0;
        accumulator = 0;
        saved = false;
        curseUnlocked = false;
        runAchievements = AchievementGains.None;
        audio?.Track(sim);
        buttons.Clear();
        coach.Restart();
        hudEditing = false;
        hudDragging = "";
        if (runTutorial)
        {
            // The mentor greeting is scheduled only for tutorial runs.
            mentorGreetingIn = MentorGreetingDelay;
            RememberTutorial();
        }
        BeginTracking();
    }

    /// <summary>
    /// Returns null instead of throwing, so a failed ownership read can never count as a new
    /// trophy.
    /// </summary>
    bool? OwnsItem(string player, string id)
    {
        try { return store.Owned(player).Contains(id); }
        catch (Exception) { return null; }
    }

    System.Text.Json.Nodes.JsonObject RecordedInputs()
    {
        // Null unless this is a challenge run, not a tutorial, with at least one recorded tick, or
        // when serializing fails.
        if (!runChallenge || runTutorial || runInputs is not { Ticks: > 0 } inputs) return null;
        try { return inputs.ToJson(); }
        catch (Exception) { return null; }
    }

    bool SaveRun()
    {
        // Nothing to archive before the first run or after a save, so callers carry on.
        if (saved || runId == "") return true;
        try
        {
            var wasCursed = progress.Cursed;
            // The trophy is the first shop item marked as the trophy for this boss; tutorials have
            // none.
            var trophy = runTutorial ? null
                : ShopCatalog.All.FirstOrDefault(item => item.Trophy && item.Boss == sim.Encounter.Key);
            bool? ownedBefore = trophy != null ? OwnsItem(runPlayer, trophy.Id) : null;
            report = store.Save(sim, runId, runPlayer, runChallenge, runTempo, invalid, runTutorial, tracker.Feats(), RecordedInputs());
            tracker.Stop();
            runAchievements = AchievementGains.FromReport(report);
            // Achievements and the account update apply only if the run's player is still the
            // selected player.
            if (runPlayer == settings.Player) NoteAchievements(runAchievements);
            if (runPlayer == settings.Player) account?.RunSaved(report);
            // A trophy counts as earned only when ownership went from false before the save to
            // true after it; a null from either read leaves it unannounced.
            if (trophy != null && ownedBefore == false && OwnsItem(runPlayer, trophy.Id) == true)
                trophyEarned = trophy.Name;
            saved = true;
            notice = "";
            ReloadProgress();
            // True only on the save that first turned the curse on.
            curseUnlocked = progress.Cursed && !wasCursed;
            if (PersonalBest) audio?.PersonalBest(sim);
            return true;
        }
        catch (Exception error)
        {
            // saved stays false, so the next SaveRun tries again, and every caller stops what it
            // was doing.
            notice = "Could not archive this run. Free space or restore save access, then retry: " + error.Message;
            return false;
        }
    }

    void SaveBeforeExit(ExitingEventArgs args)
    {
        if (!SaveRun())
        {
            // A failed save cancels the exit and pauses the run, so the player can retry.
            args.Cancel = true;
            Pause("Paused challenge — not ranked.");
            return;
        }
        SaveSettings();
    }

    void Pause(string reason = "Paused challenge — not ranked.")
    {
        if (state != "playing") return;
        state = "paused";
        accumulator = 0;
        cursorRefresh = true;
        // Keeps only the first reason given for a challenge run that is unranked.
        if (runChallenge && invalid.Length == 0) invalid = reason;
    }

    void BackToMenu()
    {
        // If archiving fails, the game stays on the current screen.
        if (!SaveRun()) return;
        if (hudEditing) FinishHudEdit();
        state = "menu";
        frontScreen = "boss";
        page = "setup";
        optionSection = "root";
        keyboardFocus = -1;
        accumulator = 0;
        rotation = 0;
        buttons.Clear();
        // A fresh idle simulation for the selected boss backs the menu.
        sim = new Simulation(catalog, settings.Encounter);
        runTutorial = false;
        RefreshPlayers();
        if (TryingOn) EndTryOn();
    }

    void CycleBoss(int step)
    {
        FinishName();
        UiSound("ui-boss");
        MenuChange(() => SelectBoss(step));
    }

    /// <summary>
    /// The "undead" boss becomes selectable only once progress is cursed.
    /// </summary>
    bool BossUnlocked(string key) => key != "undead" || progress.Cursed;

    void SelectBoss(int delta)
    {
        var bosses = catalog.Encounters.Keys.Where(BossUnlocked).ToArray();
        var at = Array.IndexOf(bosses, settings.Encounter);
        // Wraps through the unlocked bosses; with 4 of them at index 0, a step of -1 gives (0 - 1
        // + 4) % 4 = 3. A locked current boss has index -1, so stepping forward lands on the first
        // boss.
        settings.Encounter = bosses[(at + delta + bosses.Length) % bosses.Length];
        // Changing boss resets both the chosen phase and the guide phase to 0.
        settings.Phase = 0;
        guidePhase = 0;
        sim = new Simulation(catalog, settings.Encounter);
        SaveSettings();
    }

    void CyclePhase(int delta)
    {
        var count = catalog.Encounters[settings.Encounter].Phases.Length;
        // Wraps the same way; with 3 phases, phase 2 plus 1 becomes 0.
        settings.Phase = (settings.Phase + delta + count) % count;
        SaveSettings();
    }

    void ChangeStat(string key, int change)
    {
        // Each stat is clamped: health to 100–3000, defense to 0–150, and speed and vitality to
        // 0–100, so 2950 + 100 health becomes 3000. An unknown key still saves the settings
        // unchanged.
        if (key == "health") settings.Health = Math.Clamp(settings.Health + change, 100, 3000);
        else if (key == "defense") settings.Defense = Math.Clamp(settings.Defense + change, 0, 150);
        else if (key == "speed") settings.Speed = Math.Clamp(settings.Speed + change, 0, 100);
        else if (key == "vitality") settings.Vitality = Math.Clamp(settings.Vitality + change, 0, 100);
        SaveSettings();
    }
}
