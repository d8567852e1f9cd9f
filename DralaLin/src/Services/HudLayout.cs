using Microsoft.Xna.Framework;

namespace DralaLin.Services;

/// <summary>
/// Each HUD element's identity, size and anchor.  The two anchor flags choose the start edge
/// horizontally and the baseline vertically; Top is an offset from the top edge, or from the
/// bottom edge when Bottom is set.
/// </summary>
public static class HudLayout
{
	private sealed record Spec(string Key, string Label, string Color, int Width, int Height,
		int Top, bool Bottom, bool Right, string[] Parts);

	/// <summary>
	/// Order matters: Elements lists keys in this order, and Find falls back to the second-to-last
	/// entry, so inserting or moving an entry changes the fallback spec.
	/// </summary>
	private static readonly Spec[] Specs =
	[
		new("score",     "Chain & run score",    "gold", 264,  84,  12, false, true,  ["chain", "points", "details"]),
		new("minimap",   "Minimap",              "mint", 164, 164, 108, false, true,  ["bullets", "camera"]),
		new("health",    "Health",               "mint", 264,  78, 284, false, true,  ["value", "bar", "debuffs"]),
		new("encounter", "Encounter",            "gold", 264,  88, 374, false, true,  ["name", "mode", "player"]),
		new("total",     "Lifetime Aura",        "gold", 264,  52, 474, false, true,  []),
		new("phase",     "Phase",                "gold", 690,  46, 116, true,  false, ["name", "bar"]),
		new("hint",      "Fight hint",           "white",690,  30,  68, true,  false, []),
		new("controls",  "Controls",             "white",690,  24,  36, true,  false, []),
		new("buttons",   "Pause button",         "gold", 164,  40,  52, true,  true,  []),
		new("sigil",     "Art meter",            "gold", 264,  60, 120, true,  true,  [])
	];

	public static readonly string[] Elements = Array.ConvertAll(Specs, spec => spec.Key);

	/// <summary>Panel colors the player may pick from.</summary>
	public static readonly string[] Colors = ["gold", "mint", "white", "blue", "purple", "rose"];

	// Unknown keys fall back to the controls line's spec.
	private static Spec Find(string key) =>
		Array.Find(Specs, spec => spec.Key == key) ?? Specs[^2];

	/// <summary>
	/// Unknown keys show the key itself, unlike Find, which substitutes a spec.
	/// </summary>
	public static string Label(string key) =>
		Array.Find(Specs, spec => spec.Key == key)?.Label ?? key;

	/// <summary>The element's part names, in display order.</summary>
	public static string[] Info(string key) =>
		Array.Find(Specs, spec => spec.Key == key)?.Parts ?? [];

	/// <summary>The element's default style.</summary>
	public static HudStyle Default(string key) =>
		new(Visible: key != "total", Opacity: 1, Scale: 1, Background: 0.45, Color: Find(key).Color,
			HiddenInfo: key == "encounter" ? ["player"] : null);

	/// <summary>
	/// NaN and infinities return the fallback as given, without clamping.
	/// </summary>
	private static double Finite(double value, double fallback, double low, double high) =>
		double.IsFinite(value) ? Math.Clamp(value, low, high) : fallback;

	/// <summary>
	/// A style fit to store: scale 0.6–1.6, opacity 0.2–1, background and border 0–1, each rounded
	/// to a hundredth so stepping by 0.1 and back lands where it began. An unknown color takes the
	/// element's own, hidden info keeps only the element's parts, and a box keeps to its limits.
	/// </summary>
	public static HudStyle Validate(string key, HudStyle style) => style with
	{
		Scale = Math.Round(Finite(style.Scale, 1, 0.6, 1.6), 2),
		Opacity = Math.Round(Finite(style.Opacity, 1, 0.2, 1), 2),
		Background = Math.Round(Finite(style.Background, 0.45, 0, 1), 2),
		Border = Math.Round(Finite(style.Border, 0, 0, 1), 2),
		Color = Colors.Contains(style.Color) ? style.Color : Find(key).Color,
		HiddenInfo = style.HiddenInfo?.Where(Info(key).Contains).Distinct().ToArray(),
		Width = BoxDimension(key, style.Width, true),
		Height = BoxDimension(key, style.Height, false),
	};

	public static (int Width, int Height, int Top, bool Right) Dimensions(string key, int height)
	{
		var spec = Find(key);
		// Bottom-anchored tops become distances from the top: phase at height 720 gives 720 - 116
		// = 604.
		return (spec.Width, spec.Height, spec.Bottom ? height - spec.Top : spec.Top, spec.Right);
	}

	/// <summary>
	/// Places an element on the playfield, applying the profile's relative position over the anchor
	/// edge's default.  The scale is clamped to 0.6–1.6 and limited so the element fits the playfield.
	/// </summary>
	public static Rectangle Resolve(
		string key, Rectangle area, Dictionary<string, HudPosition> positions, double scale = 1)
	{
		var (width, height, _, _) = Dimensions(key, area.Height);
		// The 24 is a 12-pixel margin on each side. Fit is applied after the clamp, so a small
		// playfield can push the scale below 0.6. At 800x600 the score panel gets min(776/264,
		// 576/84) ≈ 2.94, leaving 1.6.
		var fit = Math.Min((area.Width - 24.0) / width, (area.Height - 24.0) / height);
		scale = Math.Min(Math.Clamp(scale, 0.6, 1.6), fit);
		// Truncates; the one-pixel floor covers a playfield narrower than the margins, where fit
		// goes negative.
		var w = Math.Max(1, (int)(width * scale));
		var h = Math.Max(1, (int)(height * scale));
		return Place(key, area, positions, w, h);
	}

	/// <summary>The minimum and maximum box size of an element.</summary>
	public static (int MinWidth, int MinHeight, int MaxWidth, int MaxHeight) BoxLimits(string key) =>
		key switch
		{
			"score"     => (200, 78, 600, 240),
			"minimap"   => (96, 96, 400, 400),
			"health"    => (160, 70, 600, 240),
			"encounter" => (180, 76, 600, 240),
			"total"     => (140, 48, 600, 160),
			"phase"     => (200, 42, 1100, 180),
			"hint"      => (180, 30, 1100, 180),
			"controls"  => (200, 24, 1100, 180),
			"sigil"     => (220, 60, 600, 180),
			_           => (120, 34, 400, 120),
		};

	/// <summary>Clamps a stored width/height to the element's box limits; unset or non-finite
	/// values give null.</summary>
	private static double? BoxDimension(string key, double? value, bool across)
	{
		if (value is not { } size || !double.IsFinite(size)) return null;
		var box = BoxLimits(key);
		return Math.Clamp(size, across ? box.MinWidth : box.MinHeight,
			across ? box.MaxWidth : box.MaxHeight);
	}

	public static bool HasBox(HudStyle style) =>
		style.Width is not null || style.Height is not null;

	/// <summary>The element's effective box size; unset values take the packaged size.</summary>
	public static (double Width, double Height) BoxSize(string key, HudStyle style)
	{
		var spec = Find(key);
		return (BoxDimension(key, style.Width, true) ?? spec.Width,
			BoxDimension(key, style.Height, false) ?? spec.Height);
	}

	/// <summary>The style's scale, limited so the element's minimum box fits the playfield.</summary>
	public static double BoxScale(string key, Rectangle area, HudStyle style)
	{
		var box = BoxLimits(key);
		// The limit uses the minimum box, so a larger stored box can still overflow here; the
		// caller caps the result in pixels.
		return Math.Min(Finite(style.Scale, 1, 0.6, 1.6), Math.Min((area.Width - 24.0) / box.MinWidth,
			(area.Height - 24.0) / box.MinHeight));
	}

	/// <summary>
	/// Like <see cref="Resolve(string, Rectangle, Dictionary{string, HudPosition}, double)"/> but an
	/// element with a stored box takes that size at the box scale, capped to the playfield; other
	/// elements keep their scaled packaged size.
	/// </summary>
	public static Rectangle Resolve(
		string key, Rectangle area, Dictionary<string, HudPosition> positions, HudStyle style,
		bool boxes)
	{
		if (!boxes || !HasBox(style)) return Resolve(key, area, positions, style.Scale);
		var (width, height) = BoxSize(key, style);
		var scale = BoxScale(key, area, style);
		return Place(key, area, positions, Math.Min(area.Width - 24, BoxPixels(width, scale)),
			Math.Min(area.Height - 24, BoxPixels(height, scale)));
	}

	/// <summary>Panel size on screen, floored at one pixel to survive a malformed stored value.</summary>
	private static int BoxPixels(double length, double zoom) =>
		Math.Max(1, Convert.ToInt32(length * zoom));

	private static Rectangle Place(string key, Rectangle area, Dictionary<string, HudPosition> positions,
		int w, int h)
	{
		var (_, _, top, right) = Dimensions(key, area.Height);
		// Travel range inside the 12-pixel margins; zero when the panel is larger than the
		// playfield, which pins it to the top-left margin.
		var maxX = Math.Max(0, area.Width - w - 24); var maxY = Math.Max(0, area.Height - h - 24);
		int x, y;
		if (positions.GetValueOrDefault(key) is { } position)
		{
			// Stored positions are fractions of the travel range, so they survive a resize;
			// non-finite values act as 0.
			x = (int)(Math.Clamp(double.IsFinite(position.X) ? position.X : 0, 0, 1) * maxX);
			y = (int)(Math.Clamp(double.IsFinite(position.Y) ? position.Y : 0, 0, 1) * maxY);
		}
		else
		{
			x = right ? maxX : 0;
			// Subtracting the margin that is added back below makes the top offset measure from
			// the playfield edge. Phase at height 720: 604 - 12 = 592, within maxY = 720 - 46 - 24
			// = 650, so it lands at y 604.
			y = Math.Clamp(top - 12, 0, maxY);
		}
		return new(area.X + 12 + x, area.Y + 12 + y, w, h);
	}

	/// <summary>Converts a dragged top-left corner back into the stored relative form.</summary>
	public static HudPosition Move(Rectangle panel, Rectangle area, Vector2 topLeft)
	{
		// Inverse of Place's relative mapping; the floor of one avoids dividing by zero when the
		// panel fills the playfield. Width 1280, panel 264: maxX is 992, so a corner at x 508
		// stores 0.5.
		var maxX = Math.Max(1, area.Width - panel.Width - 24); var maxY = Math.Max(1, area.Height - panel.Height - 24);
		return new((Math.Clamp((topLeft.X - area.X - 12) / maxX, 0, 1)),
			(Math.Clamp((topLeft.Y - area.Y - 12) / maxY, 0, 1)));
	}
}
