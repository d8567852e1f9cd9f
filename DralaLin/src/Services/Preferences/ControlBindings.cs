/*
 * Holds the bindable actions with their default key names and labels, turns key text into Keys
 * values, and checks a saved action-to-key map. Repair edits the map it is given in place: sheets
 * without a healthbar entry get one, MissingKeys.Fill runs, and then the whole map is swapped for
 * the defaults if it has the wrong number of entries, lacks an action, or binds a reserved,
 * unreadable or shared key.
 */
using Microsoft.Xna.Framework.Input;
namespace DralaLin.Services.Preferences;

internal static class ControlBindings
{
	private static readonly (string Action, string Default, string Label)[] Controls =
	[
		("up", "W", "Move up"), ("left", "A", "Move left"), ("down", "S", "Move down"), ("right", "D", "Move right"),
		("rotate_left", "Q", "Rotate camera left"), ("rotate_right", "E", "Rotate camera right"), ("pause", "Space", "Pause / resume"),
		("restart", "R", "Restart run"), ("reset_view", "Z", "Reset rotation"), ("camera", "F", "Follow / overview"),
		("hitbox", "G", "Feet hitbox"), ("healthbar", "H", "Player HP bar"), ("sigil", "C", "Spend art"),
	];
	private static readonly Dictionary<string, Keys> Aliases = new(StringComparer.OrdinalIgnoreCase)
	{
		["left shift"] = Keys.LeftShift, ["right shift"] = Keys.RightShift, ["left ctrl"] = Keys.LeftControl,
		["right ctrl"] = Keys.RightControl, ["left alt"] = Keys.LeftAlt, ["right alt"] = Keys.RightAlt,
		["page up"] = Keys.PageUp, ["page down"] = Keys.PageDown, ["caps lock"] = Keys.CapsLock,
	};
	internal static readonly IReadOnlySet<Keys> Reserved =
		new HashSet<Keys> { Keys.Escape, Keys.Enter, Keys.Tab, Keys.F11, Keys.None };

	public static Dictionary<string, string> Defaults() =>
		Controls.ToDictionary(c => c.Action, c => c.Default);

	public static Dictionary<string, string> Labels() =>
		Controls.ToDictionary(c => c.Action, c => c.Label);

	/// <summary>Accept a key name (C, F1, LeftShift), a bare digit (1 for D1) or an alias such as "left shift".</summary>
	public static Keys Parse(string text)
	{
		if (string.IsNullOrWhiteSpace(text)) return Keys.None;
		if (Aliases.TryGetValue(text, out var alias)) return alias;
		// Keys names its digit keys D0 to D9, so "7" must become "D7" before parsing.
		if (text.Length == 1 && char.IsDigit(text[0])) text = "D" + text;
		// IsDefined turns numeric text that names no member into None, and None is reserved, so
		// Repair falls back to the defaults.
		return Enum.TryParse(text, true, out Keys key) && Enum.IsDefined(key) ? key : Keys.None;
	}

	/// <summary>Every action bound to a key of its own, none of them reserved. Older sheets gain the HP bar key; a corrupt sheet gets its defaults.</summary>
	public static Dictionary<string, string> Repair(Dictionary<string, string>? map)
	{
		if (map is null) return Defaults();
		if (!map.ContainsKey("healthbar"))
		{
			var taken = map.Values.Select(Parse).ToHashSet();
			// An older sheet with hitbox on H and G free moves hitbox to G, which leaves H for the
			// new HP bar key.
			if (map.GetValueOrDefault("hitbox") == "H" && !taken.Contains(Keys.G))
			{
				map["hitbox"] = "G";
				taken.Remove(Keys.H);
				taken.Add(Keys.G);
			}
			// If every candidate is taken, "H" collides with an existing key, and the duplicate
			// check below then falls back to the defaults.
			map["healthbar"] = "H G J K L V B N M O P I U".Split(' ').FirstOrDefault(key => !taken.Contains(Parse(key))) ?? "H";
		}
		MissingKeys.Fill(map);
		// Extra or unknown actions also change the count away from the thirteen in Controls.
		if (map.Count != Controls.Length) return Defaults();
		var seen = new HashSet<Keys>();
		foreach (var (action, _, _) in Controls)
		{
			if (!map.TryGetValue(action, out var text)) return Defaults();
			var key = Parse(text);
			// A failed Add means two actions share one key.
			if (Reserved.Contains(key) || !seen.Add(key)) return Defaults();
		}
		return map;
	}
}
