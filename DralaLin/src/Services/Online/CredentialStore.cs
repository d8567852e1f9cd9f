using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using DralaLin.Services.Preferences;

namespace DralaLin.Services.Online;

/// <summary>
/// Where each player's sign-in token is kept between runs. On Windows the blob is sealed with
/// the user's own login key (DPAPI), so another account on the same machine cannot read it and a
/// copied save directory is useless off this machine; on other platforms it is written in the
/// clear with owner-only permissions, which is the same guarantee a terminal's ssh keys have.
/// </summary>
internal static class CredentialStore
{
    /// <summary>
    /// One file holds every player's token, keyed by player.
    /// </summary>
    private const string Filename = "sessions.dat";

    /// <summary>
    /// Save reads, changes and rewrites the whole file; without the lock, two saves in this process
    /// could each start from the old vault and drop the other's entry.
    /// </summary>
    private static readonly object Gate = new();

    public static string? Load(string directory, string player)
    {
        lock (Gate)
        {
            // A missing or unreadable file reads as empty, so this player is simply not signed in.
            var vault = Read(directory);
            if (!vault.TryGetValue(player, out var sealed_)) return null;
            try { return Encoding.UTF8.GetString(Unprotect(Convert.FromBase64String(sealed_))); }
            // A blob from another user, another machine, or a build that sealed it differently is
            // one more reason to sign in again, not one to stop playing.
            catch (Exception e) when (e is FormatException or CryptographicFailure) { return null; }
        }
    }

    public static void Save(string directory, string player, string? token)
    {
        lock (Gate)
        {
            // A corrupt file also reads as empty, so the next save rewrites it holding only this
            // player's entry.
            var vault = Read(directory);
            // A null token signs the player out by removing the entry.
            if (token is null) vault.Remove(player);
            else vault[player] = Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(token)));
            var path = Path.Join(directory, Filename);
            AtomicTextFile.Write(path, JsonSerializer.Serialize(vault));
            // Off Windows the token is stored unsealed, so the file is narrowed to owner read and
            // write, mode 0600.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    private static Dictionary<string, string> Read(string directory)
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Join(directory, Filename))) ?? new(); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }

    /// <summary>
    /// Off Windows the bytes pass through unchanged; the Base64 around them is only an encoding.
    /// </summary>
    private static byte[] Protect(byte[] data) => OperatingSystem.IsWindows() ? Dpapi(data, true) : data;

    private static byte[] Unprotect(byte[] data) => OperatingSystem.IsWindows() ? Dpapi(data, false) : data;

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob input, nint description, nint entropy,
        nint reserved, nint prompt, int flags, out Blob output);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy,
        nint reserved, nint prompt, int flags, out Blob output);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    /// <summary>CRYPTPROTECT_UI_FORBIDDEN.</summary>
    private const int NoUserInterface = 0x1;

    /// <summary>
    /// This must match DATA_BLOB: a 32-bit size followed by a pointer, in that order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob { public int Size; public nint Data; }

    /// <summary>
    /// The call has no way to say why it failed, so the most probable cause is named: the
    /// sealing Windows user is not the one reading. That is the case every save on a USB stick
    /// hits, and it had no message of its own.
    /// </summary>
    private sealed class CryptographicFailure : Exception
    {
        public CryptographicFailure() : base("The session could not be decrypted for this Windows user.") { }
    }

    private static byte[] Dpapi(byte[] data, bool protect)
    {
        // The array is pinned so the collector cannot move it while native code reads it through
        // this address.
        var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            var input = new Blob { Size = data.Length, Data = pin.AddrOfPinnedObject() };
            bool ok = protect
                ? CryptProtectData(ref input, 0, 0, 0, 0, NoUserInterface, out var output)
                : CryptUnprotectData(ref input, 0, 0, 0, 0, NoUserInterface, out output);
            // On failure no output buffer exists, so this throws before the block that frees it.
            if (!ok) throw new CryptographicFailure();
            try
            {
                // This is copied into managed memory before LocalFree releases the buffer DPAPI
                // allocated.
                var result = new byte[output.Size];
                Marshal.Copy(output.Data, result, 0, output.Size);
                return result;
            }
            finally { LocalFree(output.Data); }
        }
        finally { pin.Free(); }
    }
}
