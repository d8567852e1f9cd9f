using System.IO.Compression;

namespace DralaLin.Presentation;

/// <summary>
/// Every sound the game uses, in one file — `sounds.pack`, a zip.
///
/// A build can carry this one file instead of the loose ones, which is what
/// `SoundFiles`' `Packed` is for telling them apart by.
///
/// Reading entries is not safe on several threads at once, so this class locks
/// its own reads (D53). Decoding is the CPU work, and it runs outside the lock.</summary>
internal sealed class SoundPack : IDisposable
{
    public const string File = "sounds.pack";
    private readonly ZipArchive archive;
    /// <summary>
    /// Directories, whose names end in '/', are left out, and names match case-sensitively. Two
    /// entries with one name make ToDictionary throw, so the pack fails to open.
    /// </summary>
    private readonly Dictionary<string, ZipArchiveEntry> entries;
    private readonly System.Threading.Lock reading = new();

    private SoundPack(ZipArchive archive)
    {
        this.archive = archive;
        entries = archive.Entries.Where(entry => !entry.FullName.EndsWith('/'))
            .ToDictionary(entry => entry.FullName, entry => entry, StringComparer.Ordinal);
    }

    /// <summary>The pack by its path, or null where this build did not keep one
    /// — the game then reads loose files as it always has, so nothing needs knowing.</summary>
    public static SoundPack? Open(string path) =>
        System.IO.File.Exists(path) ? new(ZipFile.OpenRead(path)) : null;

    public bool Has(string name) => entries.ContainsKey(name);

    public int Count => entries.Count;

    /// <summary>A seekable stream over one of the pack's sounds — NVorbis wants
    /// to seek, and `SoundEffect.FromStream` reads a whole WAV; an entry's own
    /// stream offers neither, so this copy is what hands them that.</summary>
    public Stream Read(string name)
    {
        if (!entries.TryGetValue(name, out ZipArchiveEntry? entry))
            throw new FileNotFoundException($"{File} has no {name}.", name);
        // Sized from the entry's uncompressed length. ReadExactly throws if the entry yields fewer
        // bytes.
        byte[] bytes = new byte[entry.Length];
        lock (reading) using (Stream stream = entry.Open()) stream.ReadExactly(bytes);
        // Read-only and seekable, and it no longer depends on the archive or the lock.
        return new MemoryStream(bytes, writable: false);
    }

    /// <summary>
    /// Taking the lock makes disposal wait for any read already under way.
    /// </summary>
    public void Dispose() { lock (reading) archive.Dispose(); }
}
