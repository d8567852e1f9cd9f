using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Diagnostics;
using System.Runtime.InteropServices;
using DralaLin.Presentation.Art;

namespace DralaLin.Presentation;

/// <summary>Draws everything.  Owns the SpriteBatch, the sprites and the sheet fonts.</summary>
public sealed class Canvas : IDisposable
{
    public readonly SpriteBatch Batch;
    readonly SpriteLibrary sprites;
    readonly FontLibrary fonts;

    /// <summary>Switches the font library's crisp bold face.</summary>
    public bool PixelBold
    {
        get => fonts.PixelBold;
        set => fonts.PixelBold = value;
    }

    /// <summary>Switches the font library's type scaling.</summary>
    public bool OnTypeScale
    {
        get => fonts.OnScale;
        set => fonts.OnScale = value;
    }

    /// <summary>How long each part of the game took to load, in milliseconds.</summary>
    public readonly LoadTimes LoadMs;

    /// <summary>How long each part of the game took to load.</summary>
    public readonly record struct LoadTimes(double PngFiles, double CodeArt, double EdgeBleed, double FontSheets);

    public Canvas(GraphicsDevice device)
    {
        Batch = new SpriteBatch(device);
        strip = Strip.Make(device);
        var root = Path.Join(AppContext.BaseDirectory, "Content");
        var feel = AnimationFeel.Current();
        // Waits only when sprite_pages_wait and every switch in OldLooks.Switches are on.
        var wait = feel.On("sprite_pages_wait") && OldLooks.Switches.All(feel.On);
        // sprite_pages off gives Files; on with sprite_pages_packed gives Packed; otherwise
        // Pages.
        sprites = new SpriteLibrary(device, root, holding: feel.On("sprite_pages") ? feel.On("sprite_pages_packed") ? SpriteLibrary.Holding.Packed : SpriteLibrary.Holding.Pages : SpriteLibrary.Holding.Files, later: wait ? OldLooks.Holds : null);
        var clock = Stopwatch.GetTimestamp();
        var spriteFilesEnd = Stopwatch.GetElapsedTime(clock).TotalMilliseconds;
        clock = Stopwatch.GetTimestamp();
        fonts = new FontLibrary(device, root);
        LoadMs = new LoadTimes(sprites.ReadMs, spriteFilesEnd, sprites.BleedMs, Stopwatch.GetElapsedTime(clock).TotalMilliseconds);
    }

    // --- sprites ------------------------------------------------------

    public SpriteArt Texture(string name) => sprites[name];

    /// <summary>The named image's pixels in reading order.</summary>
    public Color[] Pixels(string name) => sprites.Pixels(name);

    public bool Has(string name) => sprites.Contains(name);

    /// <summary>The foot mark for the image drawn under this name.</summary>
    public Vector2 Feet(string name) => sprites.Anchor(name);

    /// <summary>The part of the image that is not transparent padding.</summary>
    public Rectangle Opaque(string name) => sprites.Opaque(name);

    /// <summary>Where this frame's marks were drawn in its own picture, if it has any.</summary>
    public IReadOnlyList<int[]> Marks(string name) => sprites.Marks(name);

    public int FrameCount(string stem) => sprites.CountFrames(stem);

    /// <summary>The key of frame <paramref name="index"/> of <paramref name="stem"/> facing one of its four ways.</summary>
    public string FrameKey(string stem, int index, string facing = "down") => sprites.Pose(stem, index, facing);

    /// <summary>The glow keys already built, by image name.</summary>
    readonly Dictionary<string, string> glowOf = new();

    /// <summary>The key of the image's glow, built only once per name.</summary>
    public string GlowKey(string name) =>
        CollectionsMarshal.GetValueRefOrAddDefault(glowOf, name, out _) ??= name + "#glow";

    public string Join(string head, string tail) => sprites.Join(head, tail);

    /// <summary>Picks one of the four ways a figure can face from an offset.</summary>
    public static string Facing(double across, double down) =>
        Math.Abs(across) > Math.Abs(down) ? across > 0 ? "right" : "left"
        : down >= 0 ? "down" : "up";

    public string Composite(string key, params string[] layers) => sprites.Flatten(key, layers);

    public void Put(string key, int width, int height, Color[] pixels) => sprites.Put(key, width, height, pixels);

    // --- drawing ------------------------------------------------------

    readonly BlendState overBlend = StraightOver();
    /// <summary>
    /// Draws still run but change no pixels.
    /// </summary>
    readonly BlendState writesNothing = new() { ColorWriteChannels = ColorWriteChannels.None };

    /// <summary>
    /// Straight alpha: colour = src·a + dst·(1−a). Written alpha builds up as a + dstA·(1−a).
    /// </summary>
    static BlendState StraightOver() => new()
    {
        ColorSourceBlend = Blend.SourceAlpha,
        ColorDestinationBlend = Blend.InverseSourceAlpha,
        AlphaSourceBlend = Blend.One,
        AlphaDestinationBlend = Blend.InverseSourceAlpha,
    };

    /// <summary>Which part of the frame is drawn now: all of it, only the ordinary drawing, or only the light added over it.</summary>
    public DrawnPart Part;

    public enum DrawnPart { All, Plain, Light }

    /// <summary>
    /// In the Light pass ordinary drawing writes nothing, and in the Plain pass additive drawing
    /// writes nothing. The same draw calls can therefore run in both passes, and each produces only
    /// its own layer.
    /// </summary>
    BlendState Over => Part == DrawnPart.Light ? writesNothing : overBlend;
    BlendState Added => Part == DrawnPart.Plain ? writesNothing : BlendState.Additive;

    public float Opacity = 1f;

    /// <summary>
    /// Point sampling keeps enlarged pixel art sharp.
    /// </summary>
    public void Begin(Matrix? transform = null, bool pixelArt = false)
        => Open(Over, pixelArt ? SamplerState.PointClamp : SamplerState.LinearClamp, transform);

    /// <summary>A run drawn with additive blending.</summary>
    public void BeginAdditive(Matrix? view = null) => Open(Added, SamplerState.LinearClamp, view);

    public void End() => Batch.End();

    /// <summary>Draws in another blend or sampling for one stretch of drawing, then goes back to ordinary blending.</summary>
    public void Within(Matrix? transform, bool additive, bool pixelArt, Action draw)
    {
        // Batch must already be open. Afterwards it is always reopened with ordinary blending and
        // linear sampling, even when draw throws or the outer run used something else.
        Switch(additive ? Added : Over,
            pixelArt ? SamplerState.PointClamp : SamplerState.LinearClamp, transform);
        try { draw(); }
        finally { Switch(Over, SamplerState.LinearClamp, transform); }
    }

    void Switch(BlendState blend, SamplerState sampling, Matrix? transform)
    {
        Batch.End();
        Open(blend, sampling, transform);
    }

    /// <summary>
    /// Deferred keeps call order, so later draws land on top. CullNone keeps mirrored or negatively
    /// scaled sprites visible.
    /// </summary>
    void Open(BlendState blend, SamplerState sampling, Matrix? transform) =>
        Batch.Begin(SpriteSortMode.Deferred, blend, sampling, DepthStencilState.None,
                    RasterizerState.CullNone, effect: null, transformMatrix: transform);

    /// <summary>A drawing brought in or out, fading how much of it can be seen without changing which colours it has.</summary>
    Color Faded(Color ink) => WithOpacity(ink, Opacity);

    /// <summary>
    /// Only alpha is scaled, so with straight-alpha blending the colour fades without darkening.
    /// The cast truncates and the clamp caps a share above 1 at 255 and a negative share at 0.
    /// Example: A 200 at 0.5 gives 100.
    /// </summary>
    public static Color WithOpacity(Color color, float share) =>
        new(color.R, color.G, color.B, (byte)Math.Clamp((int)(color.A * share), 0, 255));

    /// <summary>Spreads each visible colour outward into the clear places around it, otherwise a picture scaled down draws its
    /// edges against black.</summary>
    public static bool BleedTransparentEdges(Color[] image, int columns, int rows)
    {
        // The size is checked in long so a large columns × rows cannot wrap. That bound also keeps
        // the int product in the loop below in range.
        if (columns < 0 || rows < 0 || (long)columns * rows > image.Length)
            throw new ArgumentOutOfRangeException(nameof(columns));

        var changed = false;
        for (var at = 0; at < columns * rows; at++)
        {
            if (image[at].A > 0) continue;   // Already drawn — only the empty places take a colour.

            var down = at / columns;
            var across = at % columns;
            var topRow = Math.Max(down - 1, 0);
            var bottomRow = Math.Min(down + 1, rows - 1);
            var firstColumn = Math.Max(across - 1, 0);
            var lastColumn = Math.Min(across + 1, columns - 1);

            // Each colour counted by how much of it shows.
            long weight = 0, red = 0, green = 0, blue = 0;
            for (var row = topRow; row <= bottomRow; row++)
                foreach (var pixel in image.AsSpan(row * columns + firstColumn, lastColumn - firstColumn + 1))
                {
                    // Pixels filled earlier in this pass keep alpha 0, so they never feed their
                    // neighbours. One call spreads exactly one pixel ring, as if reading an
                    // unchanged copy.
                    if (pixel.A <= 0) continue;
                    weight += pixel.A;
                    red += pixel.R * pixel.A;
                    green += pixel.G * pixel.A;
                    blue += pixel.B * pixel.A;
                }

            if (weight == 0) continue;
            // Alpha stays 0, so the pixel is still invisible. Only its colour changes, which
            // linear filtering mixes in when the sprite is scaled. Example: neighbours (255,0,0,A
            // 255) and (0,0,255,A 85) give weight 340, red 65025/340 = 191, blue 21675/340 = 63.
            image[at] = new Color((int)(red / weight), (int)(green / weight), (int)(blue / weight), 0);
            changed = true;
        }
        // True when some clear pixel touched a visible one. Calling again spreads colour one ring
        // further.
        return changed;
    }

    /// <summary>
    /// BlendState.Additive is shared and not created here, so it is not disposed.
    /// </summary>
    public void Dispose()
    {
        Batch.Dispose();
        strip.Dispose();
        sprites.Dispose();
        fonts.Dispose();
        overBlend.Dispose();
        writesNothing.Dispose();
    }

    // --- shapes -------------------------------------------------------

    float clipTop = float.NegativeInfinity, clipBottom = float.PositiveInfinity;
    float clipLeft = float.NegativeInfinity, clipRight = float.PositiveInfinity;

    public void ClipFills(float top, float bottom, float left, float right)
    {
        clipTop = top; clipBottom = bottom;
        clipLeft = left; clipRight = right;
    }

    readonly Texture2D strip;

    // A filled disc, a soft halo and a solid block share one texture, drawn stretched to whatever size is asked for.
    static class Strip
    {
        /// <summary>
        /// The cells are separated by 2 clear columns so linear filtering at one cell's edge never
        /// reads its neighbour. Width = 128 + 2 + 128 + 2 + 4 = 264.
        /// </summary>
        public const int Side = 128, HaloAt = Side + 2, BlockAt = HaloAt + Side + 2, Width = BlockAt + 4;

        public static readonly Rectangle Disc = new(0, 0, Side, Side);
        public static readonly Rectangle Halo = new(HaloAt, 0, Side, Side);
        /// <summary>
        /// The inner pixel of a 4×4 white block, so filtering around it reads only white.
        /// </summary>
        public static readonly Rectangle Solid = new(BlockAt + 1, 1, 1, 1);

        // White at any opacity, so the same picture can be drawn in several colours.
        static Color White(double alpha) => new(255, 255, 255, (int)alpha);

        public static Texture2D Make(GraphicsDevice device)
        {
            var pixels = new Color[Width * Side];
            // Transparent white rather than transparent black, so filtering at cell edges fades
            // alpha without greying the colour.
            pixels.AsSpan().Fill(White(0));

            for (var at = 0; at < Side * Side; at++)
            {
                var (down, across) = Math.DivRem(at, Side);
                var from = Math.Sqrt(Math.Pow(across - (Side - 1) / 2.0, 2) +
                                             Math.Pow(down - (Side - 1) / 2.0, 2));
                var fade = 1 - Math.Clamp(from / (Side / 2.0), 0, 1);
                // The disc edge is smoothed over one pixel. At a distance of 63.7 from the centre,
                // alpha is 0.3 × 255 = 76.
                pixels[down * Width + across] = White(255 * Math.Clamp(Side / 2.0 - from, 0, 1));
                // The halo falls off with the square of distance. At half radius, 0.5² gives alpha
                // 63.
                pixels[down * Width + HaloAt + across] = White(255 * fade * fade);
            }
            for (var row = 0; row < 4; row++)
                pixels.AsSpan(row * Width + BlockAt, 4).Fill(Color.White);

            var texture = new Texture2D(device, Width, Side);
            texture.SetData(pixels);
            return texture;
        }
    }

    void RoundCell(Rectangle cell, Vector2 middle, float across, float tall, Color color)
    {
        if (across <= 0 || tall <= 0) return;
        // Across and tall are radii: the 128-pixel cell is scaled by across / 64, so it spans 2 ×
        // across.
        var size = new Vector2(across, tall) / (Strip.Side / 2f);
        Batch.Draw(strip, middle, cell, Faded(color), 0, new Vector2(Strip.Side / 2f), size, default, 0);
    }

    public void Ellipse(Vector2 middle, float across, float tall, Color color)
        => RoundCell(Strip.Disc, middle, across, tall, color);

    public void SoftEllipse(Vector2 middle, float across, float tall, Color color)
        => RoundCell(Strip.Halo, middle, across, tall, color);

    public void Glow(Vector2 middle, float reach, Color color)
        => RoundCell(Strip.Halo, middle, reach, reach, color);

    public void Circle(Vector2 middle, float reach, Color color, float width = 0)
    {
        if (reach <= 0) return;
        // Width 0 means a filled disc.
        if (width == 0) { RoundCell(Strip.Disc, middle, reach, reach, color); return; }
        Arc(middle, reach, 0, MathHelper.TwoPi, color, width);
    }

    public void Rect(Rectangle box, Color color)
        => Batch.Draw(strip, box, Strip.Solid, Faded(color));

    public void Border(Rectangle box, Color color, int width = 1)
    {
        // The four strips lie inside the box and meet at the corners, which are drawn twice.
        Rect(box with { Height = width }, color);
        Rect(box with { Y = box.Bottom - width, Height = width }, color);
        Rect(box with { Width = width }, color);
        Rect(box with { X = box.Right - width, Width = width }, color);
    }

    public void Line(Vector2 from, Vector2 to, Color color, float width = 1)
    {
        var rise = to - from;
        // The origin (0, .5) centres the strip's width on the segment, and the X scale is its
        // length.
        Batch.Draw(strip, from, Strip.Solid, Faded(color), MathF.Atan2(rise.Y, rise.X),
            new Vector2(0, .5f), new Vector2(rise.Length(), width), default, 0);
    }

    static Vector2 Heading(double turn) => new((float)Math.Cos(turn), (float)Math.Sin(turn));

    public void Arc(Vector2 middle, float reach, double start, double end, Color color, float width = 1)
    {
        var across = end - start;
        // About one segment per 5 pixels of arc, clamped to 16–240. A full circle of reach 100
        // gives 125.
        var segments = Math.Clamp((int)(Math.Abs(across) * reach / 5), 16, 240);
        Span<Vector2> path = stackalloc Vector2[segments + 1];
        for (var at = 0; at < path.Length; at++)
        {
            // The first and last points land exactly on start and end. A negative span runs the
            // other way.
            var turn = at == 0 ? start : start + across * at / segments;
            path[at] = Heading(turn) * reach + middle;
        }
        for (var at = 1; at < path.Length; at++)
            Line(path[at - 1], path[at], color, width);
    }

    /// <summary>
    /// The last corner joins the first. An empty span draws nothing.
    /// </summary>
    public void Polygon(ReadOnlySpan<Vector2> corners, Color color, float width = 1)
    {
        for (var at = 0; at < corners.Length; at++)
            Line(corners[at], corners[(at + 1) % corners.Length], color, width);
    }

    /// <summary>
    /// Fills the polygon one row at a time, kept inside the edges ClipFills set. Fewer than three
    /// corners fill nothing. Rows are sampled at their middles, so a square from (0,0) to (4,4) fills
    /// exactly four rows.
    /// </summary>
    public void FillPolygon(ReadOnlySpan<Vector2> corners, Color color)
    {
        if (corners.Length < 3) return;
        var (height, low, left, right) = Bounds(corners);
        if (right <= clipLeft || left >= clipRight) return;
        var fill = Faded(color);
        Span<float> found = stackalloc float[corners.Length];
        var first = MathF.Floor(MathF.Max(height, clipTop)) + .5f;
        var last = MathF.Min(low, clipBottom);
        for (var middle = first; middle < last; middle++)
        {
            var cuts = found[..Cuts(corners, middle, found)];
            cuts.Sort();
            // Inside runs from each odd cut to the even one after it.
            for (var at = 0; at + 1 < cuts.Length; at += 2)
            {
                var from = MathF.Max(cuts[at], clipLeft);
                var to = MathF.Min(cuts[at + 1], clipRight);
                if (to > from) Run(from, to, middle, fill);
            }
        }
    }

    void Run(float left, float right, float middle, Color fill)
        => Batch.Draw(strip, new Vector2(left, middle), Strip.Solid, fill, 0,
            new Vector2(0, .5f), new Vector2(right - left, 1), default, 0);

    // A polygon is filled by walking down it and noting where each edge meets a line, then joining those points by pairs.
    static (float Height, float Low, float Left, float Right) Bounds(ReadOnlySpan<Vector2> corners)
    {
        // Corners must not be empty. Height holds the smallest Y, the top.
        var height = corners[0].Y;
        var low = corners[0].Y; var left = corners[0].X; var right = corners[0].X;
        foreach (var at in corners[1..])
        {
            height = MathF.Min(height, at.Y);
            low = MathF.Max(low, at.Y);
            left = MathF.Min(left, at.X);
            right = MathF.Max(right, at.X);
        }
        return (height, low, left, right);
    }

    static int Cuts(ReadOnlySpan<Vector2> corners, float height, Span<float> found)
    {
        var used = 0;
        // Starting from the last corner includes the closing edge. Found needs room for one cut
        // per corner.
        var previous = corners[^1];
        foreach (var at in corners)
        {
            // Counts an edge only when one end is at or above the line and the other is below it.
            // A corner lying on the line is counted once, so cuts come in pairs. Flat edges never
            // count, so the division below never divides by zero.
            var crosses = previous.Y <= height ? at.Y > height : previous.Y > height && at.Y <= height;
            if (crosses) found[used++] = previous.X + (height - previous.Y) * (at.X - previous.X) / (at.Y - previous.Y);
            previous = at;
        }
        return used;
    }

    // --- sheet images -------------------------------------------------

    /// <summary>Draws one of the sheet sprites by name.</summary>
    public void Image(string key, Vector2 at, float scale = 1, float rotation = 0, Color? tint = null, Vector2? origin = null, Vector2? stretch = null)
    {
        var art = sprites[key];
        // By default, at is where the image centre lands.
        var middle = origin ?? new Vector2(art.Width, art.Height) * .5f;
        var factor = (stretch ?? Vector2.One) * scale;
        art.Draw(Batch, at, null, Faded(tint ?? Color.White), rotation, middle, factor, default);
    }

    /// <summary>Draws a sheet sprite, or a part of it, with its own origin, stretch and effects.</summary>
    public void ImagePart(string key, Vector2 at, float scale, float rotation, Color tint, Vector2 origin, Vector2 stretch, Rectangle? source = null, SpriteEffects effects = default)
    {
        var art = sprites[key];
        art.Draw(Batch, at, source, Faded(tint), rotation, origin, stretch * scale, effects);
    }

    public void ImageRows(string key, Vector2 at, float scale, int top, int bottom, Color tint, Vector2 origin)
    {
        var picture = sprites[key];
        var first = Math.Clamp(top, 0, picture.Height);
        var last = Math.Clamp(bottom, first, picture.Height);
        if (last == first) return;
        var part = new Rectangle(0, first, picture.Width, last - first);
        // The origin moves up by the skipped rows so the slice sits where it would in the whole
        // picture. Origin (8,16) with first 10 becomes (8,6).
        picture.Draw(Batch, at, part, Faded(tint), 0, origin - new Vector2(0, first), new Vector2(scale), default);
    }

    /// <summary>Draws a sprite bending along its height instead of as one rigid piece.</summary>
    public void BentImage(string key, Vector2 feet, Func<float, float> bend, Vector2 scale, Color tint)
    {
        var art = sprites[key];
        const int SliceHeight = 3;
        var color = Faded(tint);

        for (var top = 0; top < art.Height; top += SliceHeight)
        {
            var fromTop = art.Height - top;
            var height = Math.Min(SliceHeight, fromTop);
            // Share of the image height from the feet to the slice middle: 0 at the feet, 1 at the
            // top. For height 30, the top slice gives (30 − 1.5)/30 = 0.95.
            var reach = (fromTop - height / 2f) / art.Height;
            // Bend returns a horizontal shift in screen units. It is not scaled.
            var offset = new Vector2(bend(reach) - art.Width / 2f * scale.X, -fromTop * scale.Y);
            art.Draw(Batch, feet + offset, new Rectangle(0, top, art.Width, height), color, 0, Vector2.Zero, scale, default);
        }
    }

    // --- sheet text ---------------------------------------------------

    public static readonly Color Bg = new(13, 18, 23);
    public static readonly Color Panel = new(22, 29, 35);
    public static readonly Color LineColor = new(45, 57, 62);
    public static readonly Color TextColor = new(228, 233, 224);
    public static readonly Color Muted = new(136, 153, 155);
    public static readonly Color Gold = new(225, 185, 108);
    public static readonly Color Green = new(131, 203, 171);
    public static readonly Color Red = new(234, 111, 115);
    public static readonly Color Sea = new(112, 230, 214);

    public Vector2 Measure(string text, int size = 16, bool bold = false)
    {
        var (face, scale) = fonts.Resolve(size, bold);
        float width = 0, current = 0;
        var lines = 1;
        foreach (var at in text)
        {
            if (at != '\n') { current += face.Get(at).Advance * scale; continue; }
            width = MathF.Max(width, current);
            lines++;
            current = 0;
        }
        // The width of the widest line. Empty text measures 0 wide and one line tall.
        return new Vector2(MathF.Max(width, current), lines * face.LineHeight * scale);
    }

    public void Text(string text, Vector2 at, int size = 16, Color? color = null,
                     bool bold = false, bool center = false)
    {
        var (face, scale) = fonts.Resolve(size, bold);
        // Centring uses the whole block, so every line starts at the same left edge.
        var origin = center ? at - Measure(text, size, bold) * .5f : at;
        var left = origin.X;
        var lineStep = face.LineHeight * scale;
        // Advances and line height are multiplied by scale, but glyph pictures by scale /
        // Resolution.
        var zoom = scale / face.Resolution;
        var ink = Faded(color ?? TextColor);

        foreach (var letter in text)
        {
            if (letter == '\n') { origin = new Vector2(left, origin.Y + lineStep); continue; }
            var drawn = face.Get(letter);
            Batch.Draw(face.Texture, origin, drawn.Source, ink, 0, Vector2.Zero, zoom, default, 0);
            origin.X += drawn.Advance * scale;
        }
    }

    /// <summary>Draws <paramref name="text"/> wrapped to <paramref name="width"/>, returning the height it used.</summary>
    public float Wrap(string text, Vector2 at, float width, int size = 16,
                      Color? color = null, bool bold = false, float gap = 3)
    {
        var line = Leading(size, bold);
        var start = at.Y;
        var first = true;
        foreach (var written in WrapLines(text, width, size, bold))
        {
            // Consecutive lines are gap apart. The result is (n−1)·(line+gap)+line.
            if (!first) at.Y += line + gap;
            Text(written, at, size, color, bold);
            first = false;
        }
        return at.Y - start + line;
    }

    public float WrapHeight(string text, float width, int size = 16, bool bold = false)
    {
        var line = Leading(size, bold);
        var lines = WrapLines(text, width, size, bold).Count();
        // Uses a gap of 3, which matches Wrap only when Wrap's default gap is used.
        return Math.Max(0, lines - 1) * (line + 3) + line;
    }

    public int WrapLineCount(string text, float width, int size = 16, bool bold = false)
        => WrapLines(text, width, size, bold).Count();

    float Leading(int size, bool bold)
    {
        var (face, scale) = fonts.Resolve(size, bold);
        return face.LineHeight * scale;
    }

    IEnumerable<string> WrapLines(string text, float width, int size, bool bold)
    {
        var line = new System.Text.StringBuilder();
        // Breaks only at spaces. A word wider than width still gets a line of its own. Empty text
        // yields no lines: Wrap draws nothing but returns one line's height, and WrapLineCount
        // returns 0.
        foreach (var word in text.Split(' '))
        {
            if (line.Length > 0)
            {
                var trial = line + " " + word;
                if (Measure(trial, size, bold).X <= width) { line.Append(' ').Append(word); continue; }
                yield return line.ToString();
                line.Clear();
            }
            line.Append(word);
        }
        if (line.Length > 0) yield return line.ToString();
    }

    /// <summary>Shortens a label to fit, ending it with an ellipsis.</summary>
    public string Fit(string text, float width, int size = 14)
    {
        if (Measure(text, size).X <= width) return text;
        var (face, scale) = fonts.Resolve(size, false);
        var mark = face.Get('…').Advance * scale;
        // Not even the ellipsis fits, so nothing is shown.
        if (mark > width) return "";
        float advance = mark;
        int keep;
        // Keeps as many characters as fit after room for the ellipsis. Width 50, ellipsis 6 and 8
        // per character keep 5.
        for (keep = 0; keep < text.Length; keep++)
        {
            var grown = advance + face.Get(text[keep]).Advance * scale;
            if (grown > width) break;
            advance = grown;
        }
        return text[..keep] + "…";
    }
}
