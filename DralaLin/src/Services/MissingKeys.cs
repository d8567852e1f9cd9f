using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;
using DralaLin.Services.Preferences;

namespace DralaLin.Services;

/// <summary>
/// Gives back the actions a (possibly old, shorter) binding file doesn't mention.
/// Each gets its default key when that key is free; otherwise it takes the next
/// free spare key, if any is left.
/// </summary>
public static class MissingKeys
{
    /// <summary>Fallback keys, in order, for defaults that were already taken.</summary>
    const string Spares = "CVBXTYUIOPJKLNM";

    public static void Fill(Dictionary<string, string?> keys)
    {
        // Reserved keys and every saved binding count as taken, so a filled-in default never takes
        // one of them.
        var used = new HashSet<Keys>(ControlBindings.Reserved);
        foreach (var binding in keys.Values)
            if (binding is not null) used.Add(Settings.ParseKey(binding));
        var deferred = new Queue<string>();
        foreach (var (action, binding) in Settings.Defaults())
            if (!keys.TryGetValue(action, out var saved) || saved is null)
            {
                // Add fails on a taken key, including one claimed earlier in this loop, so
                // defaults go out in Defaults() order.
                if (used.Add(Settings.ParseKey(binding))) keys[action] = binding;
                else deferred.Enqueue(action);
            }
        // Deferred actions take spares in that same order. Once spares run out, the rest stay
        // absent or null.
        foreach (var c in Spares)
        {
            if (deferred.Count == 0) break;
            var key = c.ToString();
            if (used.Add(Settings.ParseKey(key))) keys[deferred.Dequeue()] = key;
        }
    }
}
