using System.IO;
using System.Text;
using System.Text.Json;
namespace DralaLin.Services.Preferences;

/// <summary>Profile names are shown as typed and keyed without regard to case: ß and ẞ are one name.</summary>
internal static class ProfileIdentity
{
	/// <summary>The table ships with the game (Content/casefold.json): ß and ẞ must mean one key
	/// on every PC, and no platform library is where that is promised.</summary>
	private static readonly Lazy<Dictionary<string, string>> CaseFolding = new(() =>
	{
		using var stream = File.OpenRead(Path.Join(AppContext.BaseDirectory, "Content", "casefold.json"));
		return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)
			?? throw new InvalidDataException("The name comparison table is empty.");
	});

	public static string DisplayName(string input)
	{
		var typed = new StringBuilder();
		var pendingSpace = false;
		foreach (var rune in (input ?? "").EnumerateRunes())
		{
			// Spaces before the first kept character are dropped. A run of spaces becomes one, and
			// trailing spaces vanish: "  Ann   Lee " gives "Ann Lee".
			if (rune.Value == ' ') { pendingSpace = typed.Length > 0; continue; }
			if (!Rune.IsLetterOrDigit(rune) && rune.Value is not ('\'' or '-' or '.' or '_')) continue;
			if (pendingSpace) typed.Append(' ');
			typed.Append(rune);
			pendingSpace = false;
		}
		// Input with nothing allowed in it, null included, becomes "Player".
		if (typed.Length == 0) return "Player";
		var shown = new StringBuilder();
		var count = 0;
		foreach (var rune in typed.ToString().EnumerateRunes())
		{
			// The limit counts runes rather than UTF-16 chars, so a surrogate pair is never cut in
			// half.
			if (count++ == 20) break;
			shown.Append(rune);
		}
		return shown.ToString();
	}

	public static string Key(string input)
	{
		var key = new StringBuilder();
		// Unicode simple case folds one character at a time; most text is untouched by the lookup.
		foreach (var rune in DisplayName(input).EnumerateRunes())
		{
			string text = rune.ToString();
			key.Append(CaseFolding.Value.TryGetValue(text, out var folded) ? folded : text);
		}
		return key.ToString();
	}
}
