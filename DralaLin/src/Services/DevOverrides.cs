using System.Text.Json;

namespace DralaLin.Services;

/// <summary>
/// Dev overrides: JSON files under an assets folder that the running game
/// reads and watches, so a change to a file lands on the very next tick.
/// This build finds no assets folder, so there is no file to read.
/// </summary>
internal static class DevOverrides
{
    public const string TunablesName = "tunables.override.json";

    /// <summary>The folder holding this copy's assets, or null when there is none.</summary>
    public static string? AssetsFolder { get; } = FindAssets();

    public static string? TunablesFile =>
        AssetsFolder == null ? null : Path.Combine(AssetsFolder, TunablesName);

    public static string? ReviewFile =>
        AssetsFolder == null ? null : Path.Combine(AssetsFolder, "review.override.json");

    private static string? FindAssets() => null;

    /// <returns>The file's modification time and size, or none when it does not exist.</returns>
    public static (DateTime when, long size) Stamp(string? path)
    {
        try
        {
            // The default stamp (DateTime.MinValue, 0) stands for a missing file. Comparing two
            // stamps therefore also catches a file appearing or vanishing.
            return path == null || !File.Exists(path)
                ? default
                : (File.GetLastWriteTimeUtc(path), new FileInfo(path).Length);
        }
        catch (IOException) { return default; }
        catch (UnauthorizedAccessException) { return default; }
    }
}

/// <summary>
/// Presentation and tuning knobs a reviewer can work with while the game
/// runs, read from a JSON file.
///
/// Every field defaults to off, and a malformed or missing file is exactly
/// that file absent.
/// </summary>
/// <param name="SlowMotion">The share of normal tick speed, held between 0.1 and 1; 1 is off.</param>
internal sealed record ReviewTools(
    bool OnionSkin = false,
    bool PoseReadout = false,
    double SlowMotion = 1,
    bool TryOnEverything = false,
    int FillArtMeter = 0)
{
    public static readonly ReviewTools None = new();

    /// <summary>
    /// Snake case maps slow_motion in the file to SlowMotion. Comments and trailing commas are
    /// accepted so the file can be edited by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    public static ReviewTools Read(string? path)
    {
        if (path == null || !File.Exists(path))
            return None;
        try
        {
            // A file holding only a JSON null deserializes to null and falls back to None.
            return (JsonSerializer.Deserialize<ReviewTools>(File.ReadAllText(path), Json) ?? None).Held();
        }
        catch (JsonException) { return None; }
        catch (IOException) { return None; }
    }

    /// <summary>
    /// NaN and infinities reset to 1 instead of clamping; for example 0.05 becomes 0.1 and 3
    /// becomes 1.
    /// </summary>
    private ReviewTools Held() => this with
    {
        SlowMotion = double.IsFinite(SlowMotion) ? Math.Clamp(SlowMotion, 0.1, 1) : 1,
    };
}
