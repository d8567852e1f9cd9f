using System.Runtime.InteropServices;
using DralaLin.Services.Preferences;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace DralaLin.Services.Storage;

/// <summary>
/// The records behind a game service: <c>*.aurasave</c>, one database per family,
/// held in a checksummed file.
///
/// The database works in memory and the file is written whole, through the atomic
/// publish with the prior file kept beside it. A write that could not be published
/// is repeated at the next Leave, because the change count is only recorded once
/// the file was written.
/// </summary>
internal sealed class SaveVault {
	/// <summary>Every vault so far, so the settings screen can name a damaged save.</summary>
	private static readonly Dictionary<string, SaveVault> Vaults = new(
		OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

	private readonly object gate = new();
	private readonly SqliteConnection connection;
	private long savedChanges;
	private readonly bool writable = true;

	public string Name { get; }
	public string FilePath { get; }
	public string BackupPath => FilePath + ".bak";

	/// <summary>What happened on opening, for the recovery notice.</summary>
	public SaveRecovery Recovery { get; private set; }

	/// <summary>What happened when the save could not be read as is.</summary>
	public string Detail { get; private set; } = "";

	/// <summary>Whether this session has already checked this service's schema.</summary>
	public bool Prepared { get; set; }

	public static string PathFor(string directory, string name)
		=> Path.GetFullPath(Path.Join(directory, name + ".aurasave"));

	public static SaveVault For(string directory, string name, string legacyFile) {
		var key = PathFor(directory, name);
		lock (Vaults) {
			// One vault per full path, so every caller shares one connection and one gate. The
			// legacy path is only taken from the first call for a path.
			if (!Vaults.TryGetValue(key, out var v))
				Vaults[key] = v = new SaveVault(name, key, Path.Join(directory, legacyFile));
			return v;
		}
	}

	/// <summary>Every save this session knows about, flagged with what it went through.</summary>
	public static IReadOnlyList<SaveHealth> Health(string directory) {
		var root = Path.GetFullPath(directory);
		lock (Vaults)
			return [.. Vaults.Values
				.Where(v => string.Equals(Path.GetDirectoryName(v.FilePath), root, StringComparison.OrdinalIgnoreCase))
				.Select(v => new SaveHealth(v.Name, v.Recovery, v.Detail))];
	}

	/// <summary>Releases the saves in a directory, for tests switching profile root.</summary>
	public static void Forget(string directory) {
		var root = Path.GetFullPath(directory);
		// The matches are copied first so entries can be removed while looping.
		lock (Vaults)
			foreach (var (path, v) in Vaults.Where(v => string.Equals(
				Path.GetDirectoryName(v.Key), root, StringComparison.OrdinalIgnoreCase)).ToList()) {
				// Taken under the gate, so a caller still inside Enter finishes before the
				// connection is disposed.
				lock (v.gate) v.connection.Dispose();
				Vaults.Remove(path);
			}
	}

	private SaveVault(string name, string path, string legacy) {
		Name = name;
		FilePath = path;
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		connection = new SqliteConnection("Data Source=:memory:;Pooling=False");
		connection.Open();

		var state = Load(FilePath);
		if (state == SaveFileState.Valid) return;
		// Checked before any quarantine, so a newer save is neither moved nor replaced.
		if (state == SaveFileState.NewerVersion) {
			// Kept unwritten, so the build that wrote it still finds it whole.
			writable = false;
			Recovery = SaveRecovery.NewerVersion;
			Detail = "This save comes from a newer version of DralaLin. Progress this session will not be saved.";
			return;
		}
		// Once the file is moved aside, the Persist below writes a new file and leaves the backup
		// it restored from in place.
		if (state is { } damaged) Quarantine(FilePath, damaged);

		var backup = Load(BackupPath);
		if (backup == SaveFileState.Valid) {
			var was = state is null ? "The save was missing; restored the backup." : "The save " +
				(state == SaveFileState.Edited ? "was edited or damaged" : "could not be read") + "; restored the previous save.";
			Recovery = SaveRecovery.RestoredBackup;
			Detail = was;
			// Writes the restored data back to FilePath at once rather than waiting for a change
			// at Leave.
			Persist();
		} else if (state is null && File.Exists(legacy)) {
			if (ImportLegacy(legacy)) {
				Recovery = SaveRecovery.Migrated;
				Detail = "Upgraded the save from an earlier version.";
			} else {
				Recovery = SaveRecovery.Reset;
				Detail = "An old save could not be read; it was kept and a new save started.";
			}
		} else if (state is { } unusable) {
			var was = unusable == SaveFileState.Edited ? "was edited or damaged" : "could not be read";
			Recovery = SaveRecovery.Reset;
			Detail = $"The save {was} and no backup could be used. A new save was started; the old file was kept.";
		} else {
			Recovery = SaveRecovery.Created;
			Detail = "";
		}
	}

	/// <summary>Takes the database for exclusive use; the file is written at Leave if anything changed.</summary>
	public SqliteConnection Enter() {
		// Holds the gate until Leave, which must run on the same thread, as Monitor requires.
		Monitor.Enter(gate);
		return connection;
	}

	public void Leave() {
		try {
			var now = TotalChanges();
			if (now != savedChanges) {
				// If Persist throws, savedChanges keeps its old value, so the next Leave writes
				// again; the gate is still released.
				Persist();
				savedChanges = now;
			}
		} finally { Monitor.Exit(gate); }
	}

	private long TotalChanges() {
		using var cmd = connection.CreateCommand();
		cmd.CommandText = "SELECT total_changes()";
		return Convert.ToInt64(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Reads one file into the database, nothing changed when it is not valid.
	/// </summary>
	private SaveFileState? Load(string path) {
		var info = new FileInfo(path);
		if (!info.Exists) return null;
		byte[] bytes;
		try { bytes = File.ReadAllBytes(path); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return SaveFileState.Damaged; }
		var state = SaveFile.Decode(bytes, out var database);
		if (state != SaveFileState.Valid) return state;
		try { Deserialize(database); }
		catch (Exception e) when (e is InvalidDataException or SqliteException) {
			// Deserialize may already have replaced the database before the check failed, so it is
			// emptied rather than left holding a damaged image.
			Clear();
			return SaveFileState.Damaged;
		}
		return SaveFileState.Valid;
	}

	/// <summary>
	/// Replaces the whole database with a serialized image, then checks it. A file that
	/// is not a database is refused.
	/// </summary>
	private void Deserialize(byte[] database) {
		var memory = raw.sqlite3_malloc64(database.Length);
		if (memory == 0) throw new InvalidDataException("Not enough memory to open the save.");
		Marshal.Copy(database, 0, memory, database.Length);
		// With FreeOnClose SQLite owns the buffer from here, freeing it on close or when the call
		// fails, so it is never freed here. ResizeableBuffer lets the database grow past the
		// loaded size.
		const int FreeOnClose = 1, ResizeableBuffer = 2;
		var rc = raw.sqlite3_deserialize(connection.Handle, "main", memory,
			database.Length, database.Length, FreeOnClose | ResizeableBuffer);
		if (rc != raw.SQLITE_OK) throw new InvalidDataException("The save is not a database.");
		RequireIntact();
	}

	/// <summary>Refuses a file that is the right format but whose pages were damaged.</summary>
	private void RequireIntact() {
		using var cmd = connection.CreateCommand();
		cmd.CommandText = "PRAGMA quick_check";
		// quick_check returns the single row "ok" when it finds no problem.
		if (cmd.ExecuteScalar() as string != "ok") throw new InvalidDataException("The save database is damaged.");
	}

	private void Clear() {
		using var empty = new SqliteConnection("Data Source=:memory:;Pooling=False");
		empty.Open();
		// Backing up an empty database over the connection empties it while keeping the same
		// connection object.
		empty.BackupDatabase(connection);
	}

	/// <summary>
	/// Copies the older on-disk database in, checks it, and renames the old file. Any
	/// failure before the new save is written leaves the old file untouched and the database empty, so the game
	/// still starts.
	/// </summary>
	private bool ImportLegacy(string legacy) {
		try {
			// Opened read-only, so the import never changes the legacy file.
			using (var file = new SqliteConnection(new SqliteConnectionStringBuilder {
				DataSource = legacy, Mode = SqliteOpenMode.ReadOnly, Pooling = false,
			}.ToString())) {
				file.Open();
				file.BackupDatabase(connection);
			}
			RequireIntact();
			Persist();
			// Renamed only after Persist wrote the new save, so a failed write leaves the old file
			// for the next start. An earlier .migrated file is overwritten.
			try { File.Move(legacy, legacy + ".migrated", overwrite: true); }
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
			return true;
		} catch (Exception e) when (e is SqliteException or InvalidDataException or IOException or UnauthorizedAccessException) {
			Clear();
			return false;
		}
	}

	private void Persist() {
		// A save from a newer version is never written this session, not even its backup.
		if (!writable) return;
		AtomicTextFile.WriteBytes(FilePath, SaveFile.Encode(Serialize()), BackupPath);
	}

	/// <summary>Refuses, rather than returning a false empty image, when the engine cannot serialize.</summary>
	private byte[] Serialize() {
		// Flags 0 makes SQLite return its own copy, which must be released with sqlite3_free.
		var memory = raw.sqlite3_serialize(connection.Handle, "main", out var size, 0);
		if (memory == 0) throw new InvalidDataException("The save could not be serialized.");
		try {
			var bytes = new byte[size];
			// checked throws for an image over int.MaxValue bytes rather than copying a truncated
			// length.
			Marshal.Copy(memory, bytes, 0, checked((int)size));
			return bytes;
		} finally { raw.sqlite3_free(memory); }
	}

	/// <summary>
	/// Keeps a rejected save beside the one it would have been, under a name that
	/// records when and why it was set aside.
	/// </summary>
	private static void Quarantine(string path, SaveFileState state) {
		// The time is to the second and overwrite is on, so two rejections of one file with the
		// same state in the same second keep only the later one.
		var rejected = $"{path}.rejected-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{state.ToString().ToLowerInvariant()}";
		// A failed move is ignored so opening continues.
		try { File.Move(path, rejected, overwrite: true); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
	}
}
