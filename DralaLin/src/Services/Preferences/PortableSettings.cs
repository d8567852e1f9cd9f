using System.Text.Json;
using System.Text.Json.Nodes;
using DralaLin.Core;
namespace DralaLin.Services.Preferences;

/// <summary>Splits the settings into keys that travel with a profile and keys that stay local:
/// the computer's window, picture and controller choices and the profile bookkeeping.</summary>
internal static class PortableSettings
{
	private static readonly string[] WindowKeys = ["fullscreen", "arena_fullscreen", "v_sync", "frame_limit"];
	private static readonly string[] PictureKeys = ["graphics", "native_arena_resolution", "scenery_detail", "decorative_particles"];
	public static readonly string[] Computer = [.. WindowKeys, .. PictureKeys, "controller"];
	/// <summary>
	/// Computer keys are listed here too, so window, picture and controller choices never travel.
	/// </summary>
	private static readonly HashSet<string> Local = new(["save_version", "player", "local_players", "player_preferences", .. Computer,
		"encounter", "mode", "menu_zoom", "menu_pan_x", "menu_pan_y", "road_hand", "road_redeals"]);

	public static bool Carries(string key) => !Local.Contains(key);

	/// <summary>Fresh default settings that keep only the computer's own keys from the given ones.</summary>
	public static Settings NewOn(Settings computer)
	{
		var fresh = JsonSerializer.SerializeToNode(new Settings(), Catalog.Json)!.AsObject();
		var record = JsonSerializer.SerializeToNode(computer, Catalog.Json)!.AsObject();
		foreach (var key in Computer)
			if (record[key] is { } value) fresh[key] = value.DeepClone();
		// If the merged record does not deserialize, plain defaults are returned without the
		// computer keys.
		try { return JsonSerializer.Deserialize<Settings>(fresh, Catalog.Json) ?? new(); }
		catch (JsonException) { return new(); }
	}

	/// <summary>The keys that travel with the profile, each in canonical form.</summary>
	public static JsonObject Of(Settings settings)
	{
		var all = JsonSerializer.SerializeToNode(settings, Catalog.Json)!.AsObject();
		var carried = new JsonObject();
		// Sorted by key, so the same settings always give the same text.
		foreach (var (key, node) in all.OrderBy(p => p.Key, StringComparer.Ordinal))
			if (Carries(key)) carried[key] = Canonical(node);
		return carried;
	}

	/// <summary>A copy of the settings with the carried keys replaced. Local keys and the profile fields are kept.</summary>
	public static Settings With(Settings settings, JsonObject carried, Catalog catalog)
	{
		var all = JsonSerializer.SerializeToNode(settings, Catalog.Json)!.AsObject();
		foreach (var (key, value) in carried)
			if (Carries(key)) all[key] = value?.DeepClone();
		Settings? copy;
		try { copy = JsonSerializer.Deserialize<Settings>(all, Catalog.Json); }
		catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException) { copy = null; }
		// If the merged object no longer deserializes, the caller gets its settings back
		// unchanged.
		if (copy is null) return settings;
		copy.Player = settings.Player;
		copy.LocalPlayers = settings.LocalPlayers;
		copy.PlayerPreferences = settings.PlayerPreferences;
		copy.SaveVersion = settings.SaveVersion;
		return SettingsNormalizer.Apply(copy, catalog);
	}

	/// <summary>A copy with object keys sorted and whole numbers written as integers, so formatting
	/// does not count and 5 and 5.0 read as one value.</summary>
	public static JsonNode? Canonical(JsonNode? node) => node switch
	{
		JsonObject obj => new JsonObject(obj.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => KeyValuePair.Create(p.Key, Canonical(p.Value)))),
		JsonArray array => new JsonArray([.. array.Select(Canonical)]),
		JsonValue value when value.GetValueKind() == JsonValueKind.Number && value.TryGetValue<double>(out double n) =>
			n == Math.Floor(n) && Math.Abs(n) < 9e15 ? JsonValue.Create((long)n) : JsonValue.Create(n),
		_ => node?.DeepClone(),
	};
	/// <summary>
	/// A missing node and a JSON null both compare as "null", so they count as the same value.
	/// </summary>
	public static bool Same(JsonNode? a, JsonNode? b) => (Canonical(a)?.ToJsonString() ?? "null") == (Canonical(b)?.ToJsonString() ?? "null");
}
