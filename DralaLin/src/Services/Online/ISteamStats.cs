/*
 * Achievements and integer stats for one app id, read and written by name; every call returns a
 * bool.
 */
namespace DralaLin.Services.Online;

public interface ISteamStats
{
    uint AppId { get; }
    bool Ready { get; }
    bool Achieved(string id, out bool achieved);
    bool Unlock(string id);
    bool Stat(string name, out int value);
    bool SetStat(string name, int value);
    bool Progress(string id, uint current, uint max);
    bool Store();
}
