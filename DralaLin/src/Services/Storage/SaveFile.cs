/*
 * Packs a database image into a signed, encrypted save file and unpacks it again. Encode
 * compresses with Brotli and encrypts with AES-CBC under a fresh random IV. It writes a 36-byte
 * header, then the ciphertext, then an HMAC-SHA256 over both. Decode checks in order: length and
 * magic, then version, then signature, and only then decrypts and decompresses. Each failure maps
 * to its own SaveFileState.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace DralaLin.Services.Storage;

internal static class SaveFile
{
    public const int FormatVersion = 2;
    private static readonly byte[] Magic = "AURASAVE"u8.ToArray();
    private static readonly byte[] Secret = Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000");
    /// <summary>
    /// The cipher and signature keys come from the same secret through distinct labels, so no
    /// single key serves both purposes.
    /// </summary>
    private static readonly byte[] CipherKey = HMACSHA256.HashData(Secret, Encoding.ASCII.GetBytes("dralalin save cipher v2"));
    private static readonly byte[] SignatureKey = HMACSHA256.HashData(Secret, Encoding.ASCII.GetBytes("dralalin save signature v2"));
    /// <summary>
    /// Header layout: 8-byte magic, 4-byte version at offset 8, 8-byte write time at offset 12,
    /// 16-byte IV at offset 20.
    /// </summary>
    private const int HeaderLength = 36, SignatureLength = 32;

    public static byte[] Encode(ReadOnlySpan<byte> database, DateTimeOffset? written = null)
    {
        byte[] compressed;
        using (var raw = new MemoryStream())
        {
            using (var brotli = new BrotliStream(raw, CompressionLevel.Fastest, true))
                brotli.Write(database);
            compressed = raw.ToArray();
        }
        // A new IV on every encode means the same database produces different file bytes each
        // time.
        byte[] iv = RandomNumberGenerator.GetBytes(16);
        using Aes aes = Aes.Create();
        aes.Key = CipherKey;
        byte[] cipher = aes.EncryptCbc(compressed, iv, PaddingMode.PKCS7);
        byte[] file = new byte[HeaderLength + cipher.Length + SignatureLength];
        Magic.CopyTo(file, 0);
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(8), FormatVersion);
        BinaryPrimitives.WriteInt64LittleEndian(file.AsSpan(12),
            (written ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds());
        iv.CopyTo(file, 20);
        cipher.CopyTo(file, HeaderLength);
        // The signature fills the last 32 bytes and covers the header, including the IV and
        // timestamp, as well as the ciphertext.
        HMACSHA256.HashData(SignatureKey, file.AsSpan(0, HeaderLength + cipher.Length),
            file.AsSpan(HeaderLength + cipher.Length));
        return file;
    }

    public static SaveFileState Decode(ReadOnlySpan<byte> file, out byte[] database)
    {
        database = [];
        if (file.Length < HeaderLength + SignatureLength || !file[..8].SequenceEqual(Magic))
            return SaveFileState.NotASave;
        int version = BinaryPrimitives.ReadInt32LittleEndian(file[8..]);
        // A newer version is reported separately from an older one; both are detected before the
        // signature is checked.
        if (version > FormatVersion) return SaveFileState.NewerVersion;
        if (version != FormatVersion) return SaveFileState.Damaged;
        int signed = file.Length - SignatureLength;
        Span<byte> actual = stackalloc byte[SignatureLength];
        HMACSHA256.HashData(SignatureKey, file[..signed], actual);
        // A constant-time comparison; a mismatch is reported as Edited rather than Damaged.
        if (!CryptographicOperations.FixedTimeEquals(actual, file[signed..]))
            return SaveFileState.Edited;
        try
        {
            using Aes aes = Aes.Create();
            aes.Key = CipherKey;
            byte[] compressed = aes.DecryptCbc(file[HeaderLength..signed], file[20..36],
                PaddingMode.PKCS7);
            using var input = new MemoryStream(compressed);
            using var brotli = new BrotliStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            brotli.CopyTo(output);
            database = output.ToArray();
            return SaveFileState.Valid;
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidDataException or IOException)
        {
            return SaveFileState.Damaged;
        }
    }

    /// <summary>
    /// Reads the timestamp after checking only the length and magic, without verifying the version
    /// or signature.
    /// </summary>
    public static DateTimeOffset? WrittenAt(ReadOnlySpan<byte> file) => file.Length >=
        HeaderLength && file[..8].SequenceEqual(Magic) ? DateTimeOffset.FromUnixTimeMilliseconds(
            BinaryPrimitives.ReadInt64LittleEndian(file[12..])) : null;
}
