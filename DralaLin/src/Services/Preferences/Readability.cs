/*
 * Lists the allowed words for four readability settings and keeps a Settings object within them:
 * Held checks a word, After steps to the next one, and Settle reconciles the words with the older
 * on/off flags.
 */
using DralaLin.Core;
using Microsoft.Xna.Framework.Input;
namespace DralaLin.Services.Preferences;

public static class Readability
{
	public static readonly string[] AttackNames = ["off", "edge", "full"];
	public static readonly string[] SafeSpaces = ["off", "outline", "fill"];
	public static readonly string[] ShotContrasts = ["normal", "strong"];
	public static readonly string[] ShotGlows = ["normal", "strong", "none"];

	public static string Held(string? word, string[] words, string otherwise) =>
		word is not null && Array.IndexOf(words, word) >= 0 ? word : otherwise;

	/// <summary>
	/// Wraps around, so "full" gives "off", and an unknown word (index -1) gives the first word.
	/// </summary>
	public static string After(string word, string[] words) => words[(Array.IndexOf(words, word) + 1) % words.Length];

	/// <summary>Keeps every word valid, falling back on the on/off flags older saves kept, then sets the flags from the words.</summary>
	public static void Settle(Settings settings)
	{
		// The old flag is consulted only when the word is null or not in the list.
		settings.AttackNames = Held(settings.AttackNames, AttackNames, settings.BossText ? "full" : "off");
		settings.SafeSpace = Held(settings.SafeSpace, SafeSpaces, settings.SafeZoneHighlight ? "fill" : "off");
		settings.ShotContrast = Held(settings.ShotContrast, ShotContrasts, "normal");
		settings.ShotGlow = Held(settings.ShotGlow, ShotGlows, "normal");
		// The flags are written after the words, so "edge" counts as BossText on, while "outline"
		// leaves SafeZoneHighlight off.
		settings.BossText = settings.AttackNames != "off";
		settings.SafeZoneHighlight = settings.SafeSpace == "fill";
	}
}
