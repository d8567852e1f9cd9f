using System;
using System.Collections.Generic;
using System.IO;

namespace DralaLin.Services;

/// <summary>
/// Where the game keeps the files the player made themselves, such as the
/// saves (*.aurasave*).
///
/// The folder is the platform's per-user data folder, because the folder
/// the game is started from is often one a normal user cannot write to.
/// A start folder that already holds saves keeps them, so a player's
/// library does not move under them.
/// </summary>
internal static class DataFolder
{
    /// <summary>
    /// Cached after the first read, so the folder stays the same for the rest of the run even if
    /// saves later appear somewhere else.
    /// </summary>
    private static DataFolderChoice? chosen;

    /// <summary>
    /// Chosen once. On Windows this is the start folder when it holds saves,
    /// else the local app data folder. Elsewhere
    /// the first platform folder that already holds saves wins, then the
    /// start folder when it holds saves, then the first platform folder that
    /// can be made, and the start folder only when none can.
    ///
    /// Choosing never moves anything.
    /// </summary>
    public static DataFolderChoice Default =>
        chosen ??= Choose(
            windows: OperatingSystem.IsWindows(),
            localAppData: Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            xdgDataHome: Environment.GetEnvironmentVariable("XDG_DATA_HOME"),
            home: Environment.GetEnvironmentVariable("HOME") is { Length: > 0 } home
                ? home
                : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            StartFolder());

    private static string StartFolder()
    {
        try
        {
            return Directory.GetCurrentDirectory();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The working directory can be gone or unreadable; the program's
            // own folder stands in for it.
            return AppContext.BaseDirectory;
        }
    }

    /// <summary>The whole choice, on produced inputs so it can be tried.</summary>
    internal static DataFolderChoice Choose(bool windows, string localAppData,
        string? xdgDataHome, string home, string startFolder)
    {
        // Worked out on every platform, because both the existing-saves check and the last
        // fallback use it. GetFullPath makes a relative start folder absolute.
        var legacy = Path.GetFullPath(
            Path.Combine(startFolder, "DralaLin", "BulletHell"));

        // An empty local app data path falls through to the Unix-style candidates instead of
        // producing a relative folder.
        if (windows && !string.IsNullOrEmpty(localAppData))
        {
            // Saves already in the start folder stay there rather than being
            // moved or abandoned.
            if (HoldsSaves(legacy))
                return new DataFolderChoice(legacy,
                    "saves already in the folder the game was started from, kept there and not moved (" + startFolder + ")");
            // The platform already hands each user an app data folder, so it
            // is used as it is, under the same two names the Unix data home uses.
            return new DataFolderChoice(
                Path.Combine(localAppData, "DralaLin", "BulletHell"),
                "local app data");
        }

        var candidates = new List<DataFolderChoice>();
        // Only rooted values count; a relative $XDG_DATA_HOME or HOME would otherwise resolve
        // against the working directory.
        if (!string.IsNullOrEmpty(xdgDataHome) && Path.IsPathRooted(xdgDataHome))
            candidates.Add(new DataFolderChoice(
                Path.Combine(xdgDataHome, "DralaLin", "BulletHell"),
                "$XDG_DATA_HOME"));
        if (!string.IsNullOrEmpty(home) && Path.IsPathRooted(home))
        {
            // The default data home, spelled out under the home folder.
            candidates.Add(new DataFolderChoice(
                Path.Combine(home, ".local", "share", "DralaLin", "BulletHell"),
                "~/.local/share"));
        }

        // Order matters. $XDG_DATA_HOME comes before the home default, and a folder that already
        // holds saves beats any folder that could merely be made.
        foreach (var candidate in candidates)
            if (HoldsSaves(candidate.Path))
                return candidate;

        // Saves already in the start folder stay there rather than being
        // moved or abandoned.
        if (HoldsSaves(legacy))
            return new DataFolderChoice(legacy,
                "saves already in the folder the game was started from, kept there and not moved (" + startFolder + ")");

        // Nothing holds saves yet: the first platform folder that can be made
        // takes them. When none can, the start folder is used and the reasons
        // are kept with the choice.
        var unavailable = new List<string>();
        foreach (var candidate in candidates)
        {
            try
            {
                // CreateDirectory also succeeds when the folder already exists, so an existing
                // folder with no saves is taken here.
                Directory.CreateDirectory(candidate.Path);
                return candidate;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                unavailable.Add(candidate.Why + ": " + error.Message);
            }
        }

        // The list is empty only when there were no candidates, because each failed creation adds
        // one entry.
        var noHome = unavailable.Count == 0
            ? "no $XDG_DATA_HOME or home folder to use"
            : string.Join("; ", unavailable);
        return new DataFolderChoice(legacy,
            $"no data folder could be made ({noHome}); using the folder the game was started from ({startFolder})");
    }

    /// <summary>
    /// An unreadable folder counts as holding no saves, so a permission or I/O error moves the
    /// choice on instead of throwing.
    /// </summary>
    private static bool HoldsSaves(string folder)
    {
        try
        {
            return Directory.Exists(folder)
                && Directory.EnumerateFiles(folder, "*.aurasave*").Any();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
