/*
 * Checks how the save vault recovers at start-up. Each test writes saves through RunStore, alters
 * the profile save on disk, then calls Restart, which makes the vault forget the folder and opens
 * a new RunStore as a new launch would. CheckSaves then reports what happened to the profile save.
 * The cases are a damaged file, a file from a newer format version, and a one-time import of an
 * earlier edition's SQLite runs and JSON settings that sit in the parent folder.
 */
using System.Buffers.Binary;
using DralaLin.Services;
using DralaLin.Services.Storage;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DralaLin.Tests;

/// <summary>The save vault as the game opens it at start-up: RunStore over a data folder, then the
/// health check whose sentence the title screen shows.</summary>
public class SaveTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("dralalin-saves-").FullName;
    /// <summary>
    /// The data folder sits one level below root, so the earlier edition's files can lie beside it
    /// in root.
    /// </summary>
    string Folder => Path.Join(root, "BulletHell");
    string Profile => SaveVault.PathFor(Folder, SaveDatabase.ProfileSave);

    public void Dispose()
    {
        SaveVault.Forget(Folder);
        Directory.Delete(root, true);
    }

    /// <summary>The next start of the game: this one's open saves are let go first.</summary>
    RunStore Restart()
    {
        // Forgetting the folder first means the new store opens the files from disk, as a new
        // launch does.
        SaveVault.Forget(Folder);
        return new RunStore(Folder);
    }

    static SaveHealth ProfileHealth(RunStore store) => store.CheckSaves().Single(h => h.Save == SaveDatabase.ProfileSave);

    [Fact]
    public void ADamagedSaveIsSetAsideAndThePreviousOneRestored()
    {
        var store = new RunStore(Folder);
        store.MakePlayer("Ann");
        store.MakePlayer("Bob");
        var bytes = File.ReadAllBytes(Profile);
        // Every bit of one byte is flipped, so the file no longer matches what was written.
        bytes[100] ^= 0xff;
        File.WriteAllBytes(Profile, bytes);
        store = Restart();
        var health = ProfileHealth(store);
        Assert.Equal(SaveRecovery.RestoredBackup, health.Recovery);
        Assert.Equal("The save was edited or damaged; restored the previous save.", health.Detail);
        Assert.True(store.Known("Ann"));
        // The restored save is the one from before the second player was added, so that player is
        // gone.
        Assert.False(store.Known("Bob"));
        // The damaged file is kept aside under a rejected name rather than deleted.
        Assert.Single(Directory.GetFiles(Folder, "profile.aurasave.rejected-*-edited"));
        // Once restored, the next start finds nothing to recover.
        Assert.Equal(SaveRecovery.None, ProfileHealth(Restart()).Recovery);
    }

    [Fact]
    public void ASaveFromANewerVersionIsNeverWritten()
    {
        new RunStore(Folder).MakePlayer("Ann");
        var bytes = File.ReadAllBytes(Profile);
        // Offset 8 holds the format version, and one above the current version marks the file as
        // newer.
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), SaveFile.FormatVersion + 1);
        File.WriteAllBytes(Profile, bytes);
        var store = Restart();
        Assert.Equal("This save comes from a newer version of DralaLin. Progress this session will not be saved.",
            ProfileHealth(store).Detail);
        store.MakePlayer("Bob");
        Assert.Equal(SaveRecovery.NewerVersion, ProfileHealth(Restart()).Recovery);
        // Even after a change this session, the file keeps its exact bytes.
        Assert.Equal(bytes, File.ReadAllBytes(Profile));
    }

    [Fact]
    public void TheOldEditionsSavesAreImportedOnce()
    {
        Directory.CreateDirectory(Path.Join(root, "MonoGame"));
        string legacy = Path.Join(root, "MonoGame", "leaderboards.sqlite3");
        // Pooling=False closes the SQLite file when the connection is disposed, before the store
        // reads it.
        using (var old = new SqliteConnection($"Data Source={legacy};Pooling=False"))
        {
            old.Open();
            using var make = old.CreateCommand();
            make.CommandText = """
                CREATE TABLE runs (id TEXT PRIMARY KEY, ruleset TEXT NOT NULL, boss TEXT NOT NULL, player TEXT NOT NULL,
                    player_key TEXT NOT NULL, score INTEGER NOT NULL, seconds REAL NOT NULL, hits INTEGER NOT NULL,
                    grazes INTEGER NOT NULL, completed INTEGER NOT NULL, created TEXT NOT NULL);
                INSERT INTO runs VALUES('0123456789abcdef0123456789abcdef','standard-v3','pirate','Old Timer','old timer',
                    1234,80.5,3,40,1,'2024-01-01T10:00:00.000000+00:00');
                """;
            make.ExecuteNonQuery();
        }
        File.WriteAllText(Path.Join(root, "trainer_settings.json"), """{"player":"Old Timer","music_volume":0.1}""");
        var store = new RunStore(Folder);
        store.ImportLegacySaves(root);
        Assert.Equal("Upgraded the save from an earlier version.", ProfileHealth(store).Detail);
        Assert.Equal(["Old Timer"], store.Players());
        // Cleared bosses are looked up by the lower-case player key that the old table stored.
        Assert.Contains("pirate", store.ClearedBosses("old timer"));
        Assert.Equal(0.1, Settings.Load(Folder, FightTests.Catalog).MusicVolume);
        store = Restart();
        // A second import on a later start changes nothing: no recovery is reported and there is
        // still only one player.
        store.ImportLegacySaves(root);
        Assert.Equal(SaveRecovery.None, ProfileHealth(store).Recovery);
        Assert.Single(store.Players());
    }
}
