using DralaLin.Services;

namespace DralaLin;

/// <summary>The start: the system's OpenAL is allowed before any audio is touched, then the game
/// runs. A crash leaves its report as crash.log in the data folder and says so in a message box.</summary>
public static class Program
{
    public static void Main()
    {
        LinuxAudio.AllowSystemLibrary();
        try
        {
            using var game = new ArenaGame();
            game.Run();
        }
        catch (Exception crash)
        {
            var data = DataFolder.Default;
            string? logFolder = null;
            try
            {
                Directory.CreateDirectory(data.Path);
                File.WriteAllText(Path.Combine(data.Path, "crash.log"), CrashLog.Describe(crash, data));
                logFolder = data.Path;
            }
            catch (Exception)
            {
                // No report could be written, so the message names no folder.
            }
            CrashMessage.Show(logFolder);
            throw;
        }
    }
}
