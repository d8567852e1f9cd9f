using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace DralaLin.Presentation;

/// <summary>Reads the pictures and their positions from the art folder: one file per picture, or
/// the packed sheets listed in sprite_pages.json.</summary>
internal sealed class SpriteLibrary : IDisposable
{
    /// <summary>
    /// Files gives one texture per picture file, Pages cuts each picture out of its sheet into a
    /// texture of its own, and Packed leaves every picture on its shared sheet texture.
    /// </summary>
    public enum Holding { Files, Pages, Packed }

    /// <summary>The form the folder's pictures were read in.</summary>
    public Holding Held { get; }

    /// <summary>How long reading the folder took.</summary>
    public double ReadMs { get; }

    /// <summary>How long growing the pictures' edges took.</summary>
    public double BleedMs { get; }

    /// <summary>Sheets whose pictures a later read still holds.</summary>
    public int PagesWaiting => waiting.Count(page => page != null);

    readonly GraphicsDevice device;
    readonly Dictionary<string, SpriteArt> byKey = [];
    readonly List<Texture2D> made = [];
    readonly Dictionary<string, int[][]> pins = [];

    /// <summary>How many head-on frames each stem has.</summary>
    readonly Dictionary<string, int> frameCounts = new();

    readonly Dictionary<string, Vector2> feet = new();
    readonly Dictionary<string, Rectangle> opaque = new();

    /// <summary>Keyed by stem, frame and facing: the picture key each pose resolves to.</summary>
    readonly Dictionary<(string Stem, int Frame, string Facing), string> poseKeys = new();

    /// <summary>Keyed by head and tail: the joined key, built once.</summary>
    readonly Dictionary<(string Head, string Tail), string> joined = new();

    /// <summary>Per sheet, the pictures still waiting for it to be read; null once read.</summary>
    List<(string name, int[] at, SpriteArt Art)>[] waiting = [];

    static readonly JsonSerializerOptions PageJson = new() { PropertyNameCaseInsensitive = true };

    static readonly Color Clear = Color.Transparent;

    /// <summary>The folder's pictures, held in `Held`'s form, with `footLift` telling each group
    /// how high its feet sit. Sheets whose pictures `later` accepts are read when first asked for.</summary>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope",
        Justification = "Every sheet made here joins `made`, which Dispose walks.")]
    public SpriteLibrary(GraphicsDevice graphics, string folder, Holding holding,
        Func<string, bool>? later = null)
    {
        device = graphics;
        var running = System.Diagnostics.Stopwatch.GetTimestamp();
        var names = ReadJson<Dictionary<string, string>>(folder, "sprites.json")
            ?? throw new InvalidDataException("sprites.json lists no sprites.");
        // Asking for sheets without a sheet map falls back to single files. Asking for files when
        // the first listed file is absent but a map exists switches to sheets. Only the first
        // entry is checked.
        if (holding != Holding.Files && !File.Exists(Path.Join(folder, PageMap.File)))
        {
            Console.WriteLine($"sprite_pages: no {PageMap.File} in {folder}; reading the sprite files one by one.");
            holding = Holding.Files;
        }
        else if (holding == Holding.Files && names.Count > 0 && !File.Exists(Path.Join(folder, names.First().Value))
            && File.Exists(Path.Join(folder, PageMap.File)))
        {
            Console.WriteLine("sprite_pages: this package carries the sprite pages, not the sprite files; reading the pages.");
            holding = Holding.Pages;
        }

        Held = holding;

        if (holding != Holding.Files)
        {
            var sheets = ReadPages(folder, holding == Holding.Packed, names, later);
            foreach (var (key, file) in names)
                byKey.Add(key, sheets.TryGetValue(file, out var art) ? art
                    : throw new InvalidDataException($"{PageMap.File} has no {file} ({key}): run python tooling/art/pages.py ."));
        }
        else
        {
            var files = new Dictionary<string, SpriteArt>(StringComparer.Ordinal);
            foreach (var (key, file) in names)
            {
                // Keys naming the same file share one SpriteArt and one texture, so that file is
                // read once.
                if (!files.TryGetValue(file, out var art))
                {
                    using var stream = File.OpenRead(Path.Join(folder, file));
                    var image = Texture2D.FromStream(graphics, stream);
                    files[file] = art = new SpriteArt(image);
                    made.Add(image);
                }

                byKey.Add(key, art);
            }
        }

        // Unlike sprite_marks.json, this file is not checked for, so a missing sprite_anchors.json
        // throws. A file holding JSON null gives no lifts.
        footLift = ReadJson<Dictionary<string, int>>(folder, "sprite_anchors.json") ?? [];
        if (File.Exists(Path.Join(folder, "sprite_marks.json")))
            foreach (var (stem, joints) in ReadJson<Dictionary<string, int[][]>>(folder, "sprite_marks.json")
                    ?? [])
                pins[stem] = joints;

        foreach (var key in byKey.Keys)
        {
            var slash = key.LastIndexOf('/');
            // Only keys shaped stem/frame/down count, e.g. "hero/3/down" adds one frame to "hero".
            // A key like "a/down" has no frame segment and is skipped.
            if (slash <= 0 || key[(slash + 1)..] != "down") continue;
            var group = key.LastIndexOf('/', slash - 1);
            if (group < 0) continue;
            var stem = key[..group];
            frameCounts[stem] = frameCounts.GetValueOrDefault(stem) + 1;
        }

        ReadMs = System.Diagnostics.Stopwatch.GetElapsedTime(running).TotalMilliseconds;
        var bleeding = System.Diagnostics.Stopwatch.GetTimestamp();
        // Only textures made from single files are grown here; sheet pictures keep their texels as
        // read, so BleedMs stays near zero for sheets.
        if (holding == Holding.Files) BleedEdges(made);
        BleedMs = System.Diagnostics.Stopwatch.GetElapsedTime(bleeding).TotalMilliseconds;
    }

    /// <summary>Reads the folder's pictures from their sheets: the distinct sheets at once, some
    /// of them on other cores. `Packed` leaves every picture on its sheet, `waiting` keeps the
    /// pictures a `later` read still holds.</summary>
    Dictionary<string, SpriteArt> ReadPages(string folder, bool packed, Dictionary<string, string> names,
        Func<string, bool>? later)
    {
        var map = JsonSerializer.Deserialize<PageMap>(File.ReadAllText(
            Path.Join(folder, PageMap.File)), PageJson) ?? throw new InvalidDataException("sprite_pages.json is empty.");
        var onPage = new List<(string name, int[] at)>[map.Pages.Length];
        for (var p = 0; p < onPage.Length; p++) onPage[p] = [];
        var struck = new List<(string name, int[] at)>();
        foreach (var (name, at) in map.Sprites)
        {
            // Each entry is [page, pageX, pageY, keptX, keptY, keptW, keptH, width, height, then
            // four more]. A negative page marks a picture with no texels on any sheet.
            if (at.Length != 13 || at[0] >= onPage.Length)
                throw new InvalidDataException($"sprite_pages.json: {name} is not [page and 12 numbers].");
            (at[0] < 0 ? struck : onPage[at[0]]).Add((name, at));
        }

        var fileWaits = new Dictionary<string, bool>(StringComparer.Ordinal);
        if (later != null)
            foreach (var (key, file) in names)
                fileWaits[file] = fileWaits.GetValueOrDefault(file, true) && later(key);

        waiting = new List<(string, int[], SpriteArt)>[onPage.Length];
        var sheets = new Dictionary<string, SpriteArt>(map.Sprites.Count, StringComparer.Ordinal);

        var asking = new List<int>(onPage.Length);
        foreach (var p in Enumerable.Range(0, onPage.Length))
            if (later != null && onPage[p].Count > 0 && onPage[p].All(sprite => fileWaits.GetValueOrDefault(sprite.name)))
            {
                // Each foreach pass has its own `p`, so every deferred sheet's callback reads its
                // own page.
                void notify() => ReadLater(folder, map.Pages[p], p, packed);

                var sprites = waiting[p] = [];
                foreach (var (name, at) in onPage[p])
                {
                    // Deferred pictures carry their size and rectangles up front, so layout works
                    // before the texels exist.
                    var art = packed ? Packed(null, at, notify) : new SpriteArt(at[7], at[8], notify);
                    sprites.Add((name, at, art));
                    sheets[name] = art;
                }
            }
            else asking.Add(p);

        var tasks = new Task<Unpacked>[asking.Count];
        // At most `windows` sheets are decoded at once: between 2 and 16 when packed, between 2
        // and 6 otherwise. This bounds how many decoded sheets sit in memory together.
        var windows = Math.Clamp(Environment.ProcessorCount, 2, packed ? 16 : 6);
        Task<Unpacked> poured(int page) => Task.Run(() =>
            Unpack(Path.Join(folder, map.Pages[page]), packed ? null : onPage[page]));
        for (var t = 0; t < Math.Min(windows, asking.Count); t++) tasks[t] = poured(asking[t]);
        for (var t = 0; t < asking.Count; t++)
        {
            // The next read starts before waiting on this one, which keeps the window full while
            // results are consumed in order.
            if (t + windows < asking.Count) tasks[t + windows] = poured(asking[t + windows]);
            // Only decoding runs on the pool; textures are created here on the constructing
            // thread. A failed decode surfaces here as an AggregateException.
            var read = tasks[t].Result;
            // Dropping the finished task lets its texel arrays be collected before the remaining
            // sheets finish.
            tasks[t] = null!;
            if (!packed)
                foreach (var (name, width, height, texels) in read.Sprites)
                    sheets[name] = new SpriteArt(Own(width, height, texels));
            else
            {
                var page = Page(read.Page);
                foreach (var (name, at) in onPage[asking[t]])
                    sheets[name] = Packed(page, at, null);
            }
        }

        foreach (var (name, at) in struck)
            sheets[name] = packed
                ? new(Nothing(), Point.Zero, Rectangle.Empty, new Point(at[7], at[8]), Rectangle.Empty, null)
                : new(Own(at[7], at[8], new byte[at[7] * at[8] * 4]));
        return sheets;
    }

    /// <summary>Reads one of `waiting`'s sheets when a picture on it is first asked for: `packed`
    /// keeps it as a page, otherwise its pictures are made alone on the thread that asked.</summary>
    void ReadLater(string folder, string name, int page, bool packed)
    {
        if (waiting[page] is not { } sprites) return;
        // The slot is cleared before reading, so this sheet is read at most once even if another
        // picture on it asks during the read.
        waiting[page] = null!;
        var running = System.Diagnostics.Stopwatch.GetTimestamp();
        var read = Unpack(Path.Join(folder, name),
            packed ? null : sprites.ConvertAll(sprite => (sprite.name, sprite.at)));
        if (packed)
        {
            var image = Page(read.Page);
            foreach (var (_, _, art) in sprites) art.Hold(image);
        }
        else
            for (var i = 0; i < sprites.Count; i++)
            {
                var (_, width, height, texels) = read.Sprites[i];
                sprites[i].Art.Hold(Own(width, height, texels));
            }

        Console.WriteLine($"sprite pages: read {name} when first asked for ({sprites.Count} sprites, {
            System.Diagnostics.Stopwatch.GetElapsedTime(running).TotalMilliseconds:0} ms)");
    }

    /// <summary>A picture left on a sheet the reader already built.</summary>
    static SpriteArt Packed(Texture2D? page, int[] at, Action? read) => new(page, new Point(at[1], at[2]),
        new Rectangle(at[3], at[4], at[5], at[6]), new Point(at[7], at[8]),
        new Rectangle(at[9], at[10], at[11], at[12]), read);

    /// <summary>A sheet's pixels as a picture this loaded.</summary>
    Texture2D Page(PagePng.Page read)
    {
        var image = new Texture2D(device, read.Width, read.Height);
        image.SetData(read.Texels);
        made.Add(image);
        return image;
    }

    /// <summary>Reads a sheet's pixels, cut to `sprites`' rectangles as they stand there.</summary>
    static Unpacked Unpack(string path, List<(string name, int[] at)>? sprites)
    {
        var page = PagePng.Read(path);
        // When no list is given, the whole sheet is returned and nothing is cut.
        if (sprites is null) return new Unpacked(page, []);
        var cut = new (string, int, int, byte[])[sprites.Count];
        var made = 0;
        foreach (var (name, at) in sprites)
        {
            int width = at[7], height = at[8];
            var texels = new byte[width * height * 4];
            // Example: with pageX 10, pageY 20, keptX 2, keptY 3, keptW 4 and width 8, row 0
            // copies 4 texels from sheet (10,20) to (2,3) of the 8-wide picture; the rest stays
            // transparent.
            for (int row = 0; row < at[6]; row++)
                page.Texels.AsSpan(((at[2] + row) * page.Width + at[1]) * 4, at[5] * 4)
                    .CopyTo(texels.AsSpan(((at[4] + row) * width + at[3]) * 4));
            cut[made++] = (name, width, height, texels);
        }

        return new Unpacked(default, cut);
    }

    /// <summary>The sheet list sprite_pages.json holds: page files, and each picture's page and rectangles.</summary>
    sealed record PageMap(string[] Pages, Dictionary<string, int[]> Sprites)
    {
        public const string File = "sprite_pages.json";
    }

    /// <summary>Pictures `Unpack` made, as a group.</summary>
    readonly record struct Unpacked(PagePng.Page Page, (string Name, int Width, int Height, byte[] Texels)[] Sprites);

    /// <summary>A picture made from pixels this library cut itself.</summary>
    Texture2D Own(int width, int height, byte[] texels)
    {
        var image = new Texture2D(device, width, height);
        image.SetData(texels);
        made.Add(image);
        return image;
    }

    /// <summary>One empty texel stands for every empty picture; nothing draws it.</summary>
    Texture2D? nothing;

    /// <summary>Its one-texel picture, made the first time an empty picture comes up.</summary>
    Texture2D Nothing()
    {
        if (nothing is not null) return nothing;
        nothing = new Texture2D(device, 1, 1);
        nothing.SetData(new[] { Color.Transparent });
        made.Add(nothing);
        return nothing;
    }


    const int BleedBatch = 64;

    /// <summary>Grows every picture's transparent edge with the colour of the pixels around it,
    /// batch by batch, on the threads there are.</summary>
    static void BleedEdges(IEnumerable<Texture2D> sheets)
    {
        // Batches of 64 bound how many texel arrays are held at once. GetData and SetData stay on
        // this thread; only the bleeding itself runs in parallel.
        foreach (var batch in sheets.Chunk(BleedBatch))
        {
            var texels = new Color[batch.Length][];
            var sizes = new Point[batch.Length];
            for (var i = 0; i < batch.Length; i++)
            {
                var bounds = batch[i].Bounds;
                sizes[i] = new(bounds.Width, bounds.Height);
                // Uninitialised memory is fine because GetData overwrites every element.
                texels[i] = GC.AllocateUninitializedArray<Color>(bounds.Width * bounds.Height);
                batch[i].GetData(texels[i]);
            }

            var changed = new bool[batch.Length];
            Parallel.For(0, batch.Length, each =>
                changed[each] = Canvas.BleedTransparentEdges(texels[each], sizes[each].X, sizes[each].Y));
            for (var i = 0; i < batch.Length; i++)
                if (changed[i]) batch[i].SetData(texels[i]);
        }
    }

    /// <summary>Reads one JSON file of the folder.</summary>
    static T? ReadJson<T>(string folder, string name) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Join(folder, name)));

    /// <summary>The picture filed under a key.</summary>
    public SpriteArt this[string key] => byKey[key];

    /// <summary>Every key in the folder.</summary>
    public IEnumerable<string> Keys => byKey.Keys;

    /// <summary>The marks drawn for this key; empty when it has none.</summary>
    public IReadOnlyList<int[]> Marks(string key) => pins.TryGetValue(key, out var joints) ? joints : [];

    /// <summary>True when a picture is filed under this key.</summary>
    public bool Contains(string key) => byKey.ContainsKey(key);

    /// <summary>The pictures a stem has, head-on, one per frame; zero when there is none.</summary>
    public int CountFrames(string stem) => frameCounts.GetValueOrDefault(stem);

    /// <summary>The key `head/tail`, built once per pair.</summary>
    public string Join(string head, string tail)
    {
        // A missing pair is added with a null value and filled by ??=. Repeat calls return the
        // same string without allocating. The ref is used before the dictionary changes again.
        ref var joined = ref CollectionsMarshal.GetValueRefOrAddDefault(this.joined, (head, tail), out _);
        return joined ??= $"{head}/{tail}";
    }

    /// <summary>The key of a stem's picture at a frame and a facing, falling back to head-on when
    /// the stem has no picture for that facing.</summary>
    public string Pose(string stem, int frame, string facing)
    {
        if (poseKeys.TryGetValue((stem, frame, facing), out var found)) return found;
        var bearing = Join(stem, frame.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var picture = Join(bearing, facing);
        // The fallback key is cached as well, even if no "down" picture exists for it.
        if (!byKey.ContainsKey(picture)) picture = Join(bearing, "down");
        poseKeys[(stem, frame, facing)] = picture;
        return picture;
    }

    /// <summary>Feet land at the picture's horizontal centre, the stem's lift above its bottom edge.</summary>
    public Vector2 Anchor(string key)
    {
        if (feet.TryGetValue(key, out var given)) return given;
        var art = byKey[key];
        var slash = key.IndexOf('/');
        // The lift is looked up by the part before the first slash and is 0 for an unlisted stem.
        // Example: 64x96 with lift 6 gives (32, 90).
        var lift = footLift.GetValueOrDefault(slash < 0 ? key : key[..slash]);
        feet[key] = new(art.Width * 0.5f, art.Height - lift);
        return feet[key];
    }

    /// <summary>Where this picture's pixels are, transparency cut away.</summary>
    public Rectangle Opaque(string key)
    {
        if (opaque.TryGetValue(key, out var cut)) return cut;
        var art = byKey[key];
        // A drawn rectangle known from the sheet map spares the texel scan.
        if (art.Drawn is { } at) return opaque[key] = at;
        var texels = new Color[art.Width * art.Height];
        art.Holder.GetData(texels);
        // Zero-alpha texels can still carry colour. Setting them to all-zero lets the scan below
        // treat them as empty.
        for (int i = 0; i < texels.Length; i++)
            if (texels[i].A == 0) texels[i] = Clear;

        // Here w and h track the leftmost and topmost opaque texel, while l and t track the
        // rightmost and bottom row. Example: columns 3..10 and rows 5..20 give (3, 5, 8, 16). With
        // nothing opaque the result is Rectangle.Empty.
        var w = art.Width; var h = art.Height; int l = -1, t = -1;
        for (int y = 0; y < art.Height; y++)
        {
            var row = texels.AsSpan(y * art.Width, art.Width);
            var first = row.IndexOfAnyExcept(Clear);
            var last = row.LastIndexOfAnyExcept(Clear);
            if (first < 0) continue;
            w = Math.Min(first, w);
            l = Math.Max(last, l);
            if (h > y) h = y;
            t = y;
        }

        cut = l < 0 ? Rectangle.Empty : new(w, h, l - w + 1, t - h + 1);
        return opaque[key] = cut;
    }

    /// <summary>A picture's own pixels, transparency kept, at its own size rather than as the
    /// page holds it.</summary>
    public Color[] Pixels(string key)
    {
        var art = byKey[key];
        var texels = new Color[art.Width * art.Height];
        if (art.Whole) { art.Holder.GetData(texels); return texels; }
        // An empty kept rectangle means the picture has no texels, so it stays fully transparent.
        if (art.Kept.IsEmpty) return texels;
        var page = PageTexels(art.Holder);
        for (int row = 0; row < art.Kept.Height; row++)
            page.AsSpan((art.At.Y + row) * art.Holder.Width + art.At.X, art.Kept.Width)
                .CopyTo(texels.AsSpan((art.Kept.Y + row) * art.Width + art.Kept.X));
        return texels;
    }

    /// <summary>A page's texels, read once per page while the same page is asked for in a row.</summary>
    Color[] PageTexels(Texture2D page)
    {
        // Only the last sheet is cached, so asking for pictures sheet by sheet reads each sheet
        // from the GPU once.
        if (readPage == page) return readTexels;
        readTexels = new Color[page.Width * page.Height];
        page.GetData(readTexels);
        readPage = page;
        return readTexels;
    }

    /// <summary>The page whose texels `readTexels` holds, and the texels it holds.</summary>
    Texture2D? readPage;
    Color[] readTexels = [];

    /// <summary>Replaces a picture with new pixels as a whole picture of its own, freeing the old
    /// one when nothing else uses it.</summary>
    public void Put(string key, int width, int height, Color[] pixels)
    {
        var image = new Texture2D(device, width, height);
        image.SetData(pixels);
        byKey.TryGetValue(key, out var old);
        byKey[key] = new(image);
        made.Add(image);
        // The new pixels may differ in size, so cached anchors and bounds are dropped.
        feet.Remove(key);
        opaque.Remove(key);
        // The old texture is freed only if it was a whole picture, loaded, no longer filed under
        // any key, and made by this library; shared sheets are never freed here.
        if (old is { Whole: true, Loaded: true }
            && !byKey.ContainsValue(old) && made.Remove(old.Holder))
            old.Holder.Dispose();
    }

    /// <summary>Lays the named pictures over each other, bottom-most first, into one picture filed
    /// under <paramref name="name"/>. Nothing is drawn for it when one is already there.</summary>
    public string Flatten(string name, IReadOnlyList<string> layers)
    {
        // An existing name is returned as is, without looking at `layers`.
        if (byKey.ContainsKey(name)) return name;
        if (layers.Count == 0) throw new ArgumentException("Flatten needs at least one layer.", nameof(layers));
        var bottom = byKey[layers[0]];
        var texels = new Color[bottom.Width * bottom.Height];
        // Missing layers are skipped, but layers[0] must exist because it sets the size.
        foreach (var layer in layers)
            if (byKey.TryGetValue(layer, out var art))
            {
                if (art.Width != bottom.Width || art.Height != bottom.Height)
                    throw new InvalidDataException($"Layer {layer} is not the size of the others.");
                var pixels = Pixels(layer);
                for (int i = 0; i < texels.Length; i++)
                    texels[i] = Over(pixels[i], texels[i]);
            }

        var image = new Texture2D(device, bottom.Width, bottom.Height);
        image.SetData(texels);
        byKey.Add(name, new(image));
        made.Add(image);
        return name;
    }

    /// <summary>One picture over another, each by its own alpha.</summary>
    static Color Over(Color top, Color under)
    {
        var topShare = top.A / 255f;
        var underShare = under.A / 255f * (1 - topShare);
        var cover = topShare + underShare;

        // Example: top alpha 128 (share about 0.5) over an opaque under gives cover 1 and alpha
        // 255, and red 200 over red 0 gives about 100. When both alphas are 0, `under` is
        // returned.
        byte Mix(byte a, byte b) => (byte)((a * topShare + b * underShare) / cover);
        return cover <= 0 ? under
            : new(Mix(top.R, under.R), Mix(top.G, under.G), Mix(top.B, under.B), (byte)MathF.Round(cover * 255));
    }

    /// <summary>Frees the GPU pictures the library made.</summary>
    public void Dispose()
    {
        foreach (var image in made) image.Dispose();
        made.Clear();
        byKey.Clear();
        readPage = null;
        readTexels = [];
        // With `waiting` emptied, PagesWaiting reports 0 after disposal.
        waiting = [];
    }

    /// <summary>How high each stem's feet sit above its pictures' bottom edge.</summary>
    readonly Dictionary<string, int> footLift;
}
