/*
 * Checks what each local player keeps on a temporary data folder: player records in RunStore and
 * settings through Settings. Each test saves its changes, then reads them back through Reloaded,
 * the way the next start of the game would read them. Further tests cover the sound mix, key
 * sheets, HUD layout, pad steering and pasted names. Dispose makes SaveVault forget the folder
 * before deleting it.
 */
using System.Text.Json;
using DralaLin.Core;
using DralaLin.Services;
using DralaLin.Services.Preferences;
using DralaLin.Services.Storage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace DralaLin.Tests;

/// <summary>The players on this computer and what each chose, kept as the menus keep them: RunStore
/// for the players, SettingsStore for their settings, on a data folder of the test's own.</summary>
public class PlayerAndSettingsTests : IDisposable
{
    static readonly Catalog Catalog = FightTests.Catalog;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own new folder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("dralalin-offline-").FullName;

    public void Dispose()
    {
        // The vault drops what it holds for this folder before the folder is deleted.
        SaveVault.Forget(folder);
        Directory.Delete(folder, true);
    }

    /// <summary>Settings as the next start of the game reads them.</summary>
    Settings Reloaded() => Settings.Load(folder, Catalog);

    [Fact]
    public void APlayerIsMadeRenamedKeptOfflineAndRemoved()
    {
        var store = new RunStore(folder);
        // Leading and trailing spaces and punctuation are dropped and the double inner space
        // becomes one, so "  Ann!!  Lee##" becomes "Ann Lee".
        string typed = Settings.CleanName("  Ann!!  Lee##");
        Assert.Equal("Ann Lee", typed);
        store.MakePlayer(typed);
        store.MakePlayer("Bob");
        // Names match without regard to case.
        Assert.True(store.Known("ANN LEE"));
        // A rename to a name that is already taken is refused, even when only the case differs.
        Assert.False(store.RenamePlayer(typed, "bob"));
        Assert.True(store.RenamePlayer(typed, "Annie"));
        Assert.False(store.Known("Ann Lee"));
        // Only the chosen player turns Offline; the other stays New.
        store.ChooseOffline("Annie");
        Assert.Equal(PlayerKind.Offline, store.Account("Annie").Kind);
        Assert.Equal(PlayerKind.New, store.Account("Bob").Kind);
        store.RemovePlayer("Bob");
        Assert.False(store.Known("Bob"));
        Assert.True(store.Known("Annie"));
    }

    [Fact]
    public void EachPlayerKeepsTheirOwnSettingsAndANewOneTakesThisComputersScreen()
    {
        var ann = Reloaded().SelectProfile(folder, Catalog, "Ann");
        ann.Fullscreen = false;
        ann.MusicVolume = 0.2;
        // A new player copies the screen choice from the current one (Fullscreen false), but music
        // starts at the default 0.45 rather than 0.2.
        var bob = ann.SelectProfile(folder, Catalog, "Bob");
        Assert.False(bob.Fullscreen);
        Assert.Equal(0.45, bob.MusicVolume);
        bob.MusicVolume = 0.9;
        // The profile is found whatever the case of the name.
        var back = bob.SelectProfile(folder, Catalog, "ann");
        Assert.Equal(0.2, back.MusicVolume);
        // LocalPlayers also lists a default "Player" entry, which is filtered out here.
        Assert.Equal(["Ann", "Bob"], Reloaded().LocalPlayers.Where(n => n != "Player"));
    }

    [Fact]
    public void DisplayGraphicsReadabilityMotionCameraAndSceneryAreSavedAndReadBack()
    {
        var s = Reloaded();
        s.Fullscreen = false; s.ArenaFullscreen = false; s.Graphics = "light"; s.FrameLimit = 144; s.VSync = true;
        s.DecorativeParticles = false; s.NativeArenaResolution = true;
        s.AttackNames = "edge"; s.SafeSpace = "fill"; s.ShotContrast = "strong"; s.ShotGlow = "none"; s.PixelHeadings = true;
        s.ReducedFlash = true; s.DodgeAnimation = false; s.ReduceMotion = true;
        s.Follow = false; s.RotationSpeed = 2.1;
        s.MenuBackground = "cove"; s.MenuSoundtrack = "silent"; s.MenuZoom = 1.1; s.MenuPanX = -90;
        // Settle works out the dependent readability flags, BossText and SafeZoneHighlight among
        // them, from the choices above.
        Readability.Settle(s);
        s.Save(folder);
        var back = Reloaded();
        Assert.True(back.BossText && back.SafeZoneHighlight);
        // Comparing the full serialized settings checks that every field survives the round trip.
        Assert.Equal(JsonSerializer.Serialize(s, Catalog.Json), JsonSerializer.Serialize(back, Catalog.Json));
    }

    [Fact]
    public void TheSoundMixFollowsTheMastersAndTheSoundTypes()
    {
        var s = Reloaded();
        s.EffectsVolume = 0.8;
        s.SoundTypes["ui"].Volume = 0.5;
        s.SoundTypes["shots"].Enabled = false;
        s.AmbienceEnabled = false;
        s.Save(folder);
        var back = Reloaded();
        // The ui gain is the effects master 0.8 times the ui volume 0.5, which is 0.4; "ui-click"
        // falls in the ui type, so it gets the same gain.
        Assert.Equal(0.4, AudioMix.CategoryGain(back, "ui"), 6);
        Assert.Equal(0.4, AudioMix.Gain(back, "ui-click"), 6);
        Assert.Equal(0, AudioMix.CategoryGain(back, "shots"));
        // The untouched hits type gets the effects master alone, 0.8.
        Assert.Equal(0.8, AudioMix.CategoryGain(back, "hits"), 6);
        Assert.Equal(0, AudioMix.CategoryGain(back, "ambience"));
    }

    [Fact]
    public void ASwappedKeySheetIsKeptAndOneWithAReservedOrDoubledKeyIsReset()
    {
        var s = Reloaded();
        (s.Keys["up"], s.Keys["left"]) = (s.Keys["left"], s.Keys["up"]);
        s.Save(folder);
        Assert.Equal(Keys.A, Reloaded().Bindings()["up"]);
        Assert.Equal(Keys.W, Reloaded().Bindings()["left"]);
        foreach (var broken in new[] { "Tab", "D" })
        {
            // Tab is reserved and D is already bound to another action; either one throws the
            // whole sheet back to Defaults.
            s.Keys["up"] = broken;
            s.Save(folder);
            Assert.Equal(Settings.Defaults(), Reloaded().Keys);
        }
    }

    [Fact]
    public void AHudElementDraggedAndResizedStaysWhereItWasPut()
    {
        var area = new Rectangle(0, 0, 1280, 820);
        var s = Reloaded();
        var shipped = HudLayout.Resolve("health", area, s.HudPositions, HudLayout.Default("health"), true);
        // The shipped health frame sits with its right edge at 1004 + 264 = 1268.
        Assert.Equal(new Rectangle(1004, 284, 264, 78), shipped);
        // Validate holds the width at 600 and keeps the height of 123.
        s.HudStyles["health"] = HudLayout.Validate("health", HudLayout.Default("health") with { Width = 9999, Height = 123 });
        var resized = HudLayout.Resolve("health", area, s.HudPositions, s.HudStyles["health"], true);
        // The resized frame keeps that right edge: 668 + 600 = 1268.
        Assert.Equal(new Rectangle(668, 284, 600, 123), resized);
        s.HudPositions["health"] = HudLayout.Move(resized, area, new Vector2(100, 300));
        s.Save(folder);
        var back = Reloaded();
        var placed = HudLayout.Resolve("health", area, back.HudPositions, back.HudStyles["health"], true);
        Assert.Equal((600, 123), (placed.Width, placed.Height));
        // After saving and reloading, the position may be off by up to one pixel.
        Assert.InRange(placed.X, 99, 100);
        Assert.InRange(placed.Y, 299, 300);
    }

    [Fact]
    public void ThePadSteersInEightDirectionsAndTurnsTheCamera()
    {
        var steering = new PadSteering();
        // Stick up (y = 1) steers to (0, -1), because screen y grows downward.
        Assert.Equal((0, -1), steering.Move(Pad(new Vector2(0, 1))));
        Assert.Equal((1, -1), steering.Move(Pad(new Vector2(0.7f, 0.7f))));
        // A stick at (0.9, 0.3) still counts as the diagonal, while a push of 0.2 below gives no
        // movement.
        Assert.Equal((1, -1), steering.Move(Pad(new Vector2(0.9f, 0.3f))));
        Assert.Equal((1, 0), steering.Move(Pad(new Vector2(1, 0))));
        Assert.Equal((0, 0), steering.Move(Pad(new Vector2(0.2f, 0))));
        Assert.Equal((-1, 1), steering.Move(Pad(default, Buttons.DPadLeft, Buttons.DPadDown)));
        Assert.Equal(1, PadSteering.Turn(Pad(default, Buttons.LeftShoulder)));
        // The right stick pushed right turns the camera the opposite way from the left shoulder.
        Assert.Equal(-1, PadSteering.Turn(new GamePadState(Vector2.Zero, new Vector2(0.8f, 0), 0, 0, [])));
    }

    static GamePadState Pad(Vector2 stick, params Buttons[] held) => new(stick, default, 0, 0, held);

    [Fact]
    public void APastedNameIsTheClipboardsFirstLineCleaned()
    {
        // Blank lines are skipped and the tab is dropped, but the first line keeps its leading
        // spaces and punctuation until CleanName runs.
        string pasted = ArenaGame.PasteLine("\r\n\n  Dee\tDee!!\nsecond line");
        Assert.Equal("  DeeDee!!", pasted);
        Assert.Equal("DeeDee", Settings.CleanName(pasted));
        Assert.Equal("", ArenaGame.PasteLine(null));
    }
}
