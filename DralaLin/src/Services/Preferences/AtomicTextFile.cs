using System.Text;

namespace DralaLin.Services.Preferences;

/// <summary>
/// Writes a text file so readers never see a partial file. Data is flushed to a
/// separate file, then moved into place as one file-system operation. Writes to
/// the same file are serialized, and a busy destination on Windows is retried
/// briefly rather than reported as a failure.
/// </summary>
internal static class AtomicTextFile {
	private static readonly object[] Writers = [.. Enumerable.Range(0, 64).Select(_ => new object())];
	private static readonly StringComparer PathComparer = OperatingSystem.IsWindows()
		? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

	/// <summary>
	/// UTF-8 without a byte order mark.
	/// </summary>
	public static void Write(string destination, string text, string? backup = null)
		=> WriteBytes(destination, new UTF8Encoding(false).GetBytes(text), backup);

	/// <summary>
	/// Replaces <paramref name="destination"/> as a whole file, keeping <paramref name="backup"/>
	/// beside it. The backup is a file, never a second name for the same file.
	/// </summary>
	public static void WriteBytes(string destination, byte[] contents, string? backup = null) {
		var fullPath = Path.GetFullPath(destination);
		// Writes to the same file are serialized, so two never contend on the same
		// staging file. Different files only contend by sharing a slot, which is
		// harmless. A managed lock cannot be held by a foreign process, so those are
		// handled by the retry in Publish rather than left to deadlock.
		var slot = (int)((uint)PathComparer.GetHashCode(fullPath) % (uint)Writers.Length);
		lock (Writers[slot]) Publish(fullPath, contents, backup is null ? null : Path.GetFullPath(backup));
	}

	private static void Publish(string fullPath, byte[] contents, string? backup) {
		Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
		// A fresh Guid per write, and CreateNew fails rather than reusing an existing file.
		var staging = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try {
			using (var stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
				stream.Write(contents);
				// Flushed to disk before the move, so the published name never points at unwritten
				// data.
				stream.Flush(flushToDisk: true);
			}
			for (var attempts = 0; ; ) {
				try {
					// Replace keeps the prior file as the backup. With no prior file there is
					// nothing to keep, so a plain move is used and any existing backup is left as
					// it is.
					if (backup is not null && File.Exists(fullPath)) File.Replace(staging, fullPath, backup, true);
					else File.Move(staging, fullPath, overwrite: true);
					return;
				} catch (Exception ex) when (CanRetry(ex, attempts)) {
					// Waits 25, 50, 75 and 100 ms, 250 ms in all, before the fifth failure is
					// thrown.
					Thread.Sleep(25 * ++attempts);
				}
			}
		} finally {
			// Removes the staging file when publishing failed; after a successful move it no
			// longer exists.
			if (File.Exists(staging)) File.Delete(staging);
		}
	}

	private static bool CanRetry(Exception exception, int attempts)
		// HResult 0x80070005 access denied, 0x80070020 sharing violation,
		// 0x80070021 lock violation, 0x80070497 the replaced file could not be removed.
		=> attempts < 4 && OperatingSystem.IsWindows()
			&& exception is IOException or UnauthorizedAccessException
			&& (exception.HResult & 0xFFFF) is 5 or (32 or 33) or 0x497;
}
