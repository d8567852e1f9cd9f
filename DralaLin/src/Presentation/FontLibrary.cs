/*
 * Loads bitmap font faces for every size in TypeScale.Steps in a regular and a bold weight, and
 * works out which face and scale a requested size is drawn with. Each face pairs a JSON glyph
 * table with a PNG whose colour is forced to white and whose mip levels are built from its alpha
 * coverage. Resolve memoises its answers by size, weight and OnScale. Changing PixelBold reloads
 * every bold face and drops those answers, because they point at the replaced faces. Dispose
 * releases every face texture.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace DralaLin.Presentation
{
    // Bitmap font faces, each read from a JSON glyph table and a PNG beside it in the font folder.
    internal sealed class FontLibrary: IDisposable
    {
        internal readonly record struct Glyph(Rectangle Source, float Advance)
        {
            public Rectangle Source { get; init; } = Source;

            public float Advance { get; init; } = Advance;
        }

        /// <summary>
        /// Bold here is true whenever Load read a file with a style suffix, whether "h" or "b".
        /// </summary>
        internal sealed class Face(Texture2D texture, int size, bool bold, float resolution, int lineHeight, Dictionary<char, Glyph> glyphs)
        {
            private readonly Texture2D texture = texture;

            private readonly int size = size;

            private readonly bool bold = bold;

            private readonly float resolution = resolution;

            private readonly int lineHeight = lineHeight;

            private readonly Dictionary<char, Glyph> glyphs = glyphs;

            public Texture2D Texture => texture;

            public int Size => size;

            public bool Bold => bold;

            public float Resolution => resolution;

            public int LineHeight => lineHeight;

            /// <summary>
            /// A character missing from the table is drawn with the '?' glyph, so every glyph table
            /// needs a '?' entry, or this lookup throws KeyNotFoundException.
            /// </summary>
            public Glyph Get(char character) => glyphs.TryGetValue(character, out Glyph glyph) ? glyph : glyphs['?'];
        }

        /// <summary>
        /// Scale is 1 when the size has its own face or OnScale is set; otherwise it is the
        /// requested size over the face's size.
        /// </summary>
        internal readonly record struct Choice(Face Face, float Scale)
        {
            public Face Face { get; init; } = Face;

            public float Scale { get; init; } = Scale;
        }

        private readonly GraphicsDevice graphics;

        private readonly string folder;

        /// <summary>
        /// Keyed by size and weight; after the constructor there is an entry for each step in both
        /// weights.
        /// </summary>
        private readonly Dictionary<(int Size, bool Bold), Face> faces = [];

        /// <summary>
        /// OnScale is part of the key, so toggling it looks up separate entries instead of reusing
        /// answers made under the other setting.
        /// </summary>
        private readonly Dictionary<(int Size, bool Bold, bool OnScale), Choice> chosen = [];

        /// <summary>
        /// Starts false, which matches the "h" art the constructor loads into the bold slots.
        /// </summary>
        private bool pixelBold;

        /// <summary>Whether a size without a face of its own is drawn with the nearest face at that face's own size, rather than stretched to reach.</summary>
        public bool OnScale
        {
            get; set;
        }

        public FontLibrary(GraphicsDevice graphics, string folder)
        {
            this.graphics = graphics;
            this.folder = folder;

            // Every size in both weights comes in up front.
            foreach (int size in TypeScale.Steps)
            {
                faces[(size, false)] = Load(size, "");
                faces[(size, true)] = Load(size, "h");
            }
        }

        /// <summary>Which art the bold faces of every <see cref="TypeScale.Steps">size</see> use: the "b" files when set, the "h" files otherwise.</summary>
        public bool PixelBold
        {
            get => pixelBold;

            set
            {
                // Setting the same value again skips the reload of every bold texture.
                if (value == pixelBold)
                {
                    return;
                }

                pixelBold = value;

                foreach (int size in TypeScale.Steps)
                {
                    Face fallen = faces[(size, true)];

                    // The old texture is released before the replacement is read, and the old Face
                    // object is dropped from the table.
                    fallen.Texture.Dispose();
                    faces[(size, true)] = Load(size, value ? "b" : "h");
                }

                // Memoised choices still hold the replaced bold faces, whose textures are now
                // disposed, so all of them are forgotten and worked out again on the next Resolve.
                chosen.Clear();
            }
        }

        private Face Load(int size, string style)
        {
            // Any suffix marks the face as bold; only the regular faces use an empty style.
            bool halved = style.Length > 0;
            string path = Path.Join(folder, $"font{size}{style}");

            using (JsonDocument json = JsonDocument.Parse(File.ReadAllText(path + ".json")))
            {
                // A table without "scale" is taken to be drawn at resolution 1.
                float resolution = json.RootElement.TryGetProperty("scale", out JsonElement scale) ? scale.GetSingle() : 1f;

                var glyphs = new Dictionary<char, Glyph>();

                foreach (JsonProperty entry in json.RootElement.GetProperty("glyphs").EnumerateObject())
                {
                    // Each entry holds x, y, width and height on the texture, and optionally a
                    // fifth number, the advance.
                    int[] shape = entry.Value.EnumerateArray().Select(number => number.GetInt32()).ToArray();

                    // Without a fifth number the advance is the width over the resolution: a glyph
                    // 12 texels wide in a table with scale 2 advances by 6.
                    float advance = shape.Length > 4 ? shape[4] : shape[2] / resolution;

                    // Only the first character of the property name is the key, and Dictionary.Add
                    // throws if two entries share it.
                    glyphs.Add(entry.Name[0], new Glyph(new Rectangle(shape[0], shape[1], shape[2], shape[3]), advance));
                }

                Texture2D texture;

                // The colour is set to pure white under the coverage, and every smaller level averages the coverage of the four texels above it.
                using (var stream = File.OpenRead(path + ".png"))
                using (Texture2D art = Texture2D.FromStream(graphics, stream))
                {
                    var coverage = new Color[art.Width * art.Height];

                    art.GetData(coverage);

                    for (int texel = 0; texel < coverage.Length; texel++)
                    {
                        // Only the alpha of the art is kept, so a tint given when drawing colours
                        // the glyphs directly.
                        coverage[texel] = new Color((byte)0xFF, (byte)0xFF, (byte)0xFF, coverage[texel].A);
                    }

                    // The texture is created with a full mip chain, and FillLevels writes every
                    // level of it.
                    texture = new Texture2D(graphics, art.Width, art.Height, mipmap: true, Microsoft.Xna.Framework.Graphics.SurfaceFormat.Color);

                    FillLevels(texture, coverage, art.Width, art.Height);
                }

                return new Face(texture, size, halved, resolution, json.RootElement.GetProperty("height").GetInt32(), glyphs);
            }
        }

        /// <summary>
        /// Writes the given coverage as a level, halves it, and repeats until a 1×1 level has been
        /// written.
        /// </summary>
        private static void FillLevels(Texture2D texture, Microsoft.Xna.Framework.Color[] coverage, int wide, int high)
        {
            for (int level = 0; ; level++)
            {
                texture.SetData(level, null, coverage, 0, wide * high);

                if (wide == 1 && high == 1)
                {
                    break;
                }

                // Odd sizes round down, and the last row or column is dropped: a width of 5
                // becomes 2, built from columns 0–1 and 2–3. A size of 1 stays 1.
                int halfWide = Math.Max(1, wide / 2);
                int halfHigh = Math.Max(1, high / 2);
                var half = new Color[halfWide * halfHigh];

                for (int rowAt = 0; rowAt < halfHigh; rowAt++)
                {
                    int row = 2 * rowAt * wide;
                    int below = Math.Min(2 * rowAt + 1, high - 1) * wide;

                    for (int columnAt = 0; columnAt < halfWide; columnAt++)
                    {
                        int left = 2 * columnAt;
                        // On a one-texel-wide level the right column clamps to the left one, so
                        // the same texel is counted twice.
                        int right = Math.Min(2 * columnAt + 1, wide - 1);

                        int covered = coverage[row + left].A + coverage[row + right].A + coverage[below + left].A + coverage[below + right].A;

                        // Adding 2 before dividing rounds to the nearest value: alphas 255, 255, 0
                        // and 0 sum to 510, which gives 128.
                        half[rowAt * halfWide + columnAt] = new Color(0xFF, 0xFF, 0xFF, (covered + 2) / 4);
                    }
                }

                coverage = half;
                wide = halfWide;
                high = halfHigh;
            }
        }

        /// <summary>The face this size and weight are drawn with and the scale it is drawn at: their own face, or the <see cref="TypeScale.Steps">size</see> nearest. The choice memoises, since every line of text asks this.</summary>
        public Choice Resolve(int size, bool bold)
        {
            // The reference points into the dictionary itself. Choose only reads faces and never
            // changes chosen, so the slot stays valid until it is filled.
            ref Choice choice = ref CollectionsMarshal.GetValueRefOrAddDefault(chosen, (size, bold, OnScale), out bool cached);

            if (!cached)
            {
                choice = Choose(size, bold, OnScale);
            }

            return choice;
        }

        private Choice Choose(int size, bool bold, bool onScale)
        {
            if (faces.TryGetValue((size, bold), out Face? face))
            {
                return new Choice(face, 1f);
            }

            // Among faces of the same weight, the one closest in size wins, and a tie goes to the
            // larger. With steps 14 and 16, a request for 15 takes 16.
            Face nearest = faces.Values.Where(face => face.Bold == bold).OrderBy(face => Math.Abs(face.Size - size)).ThenByDescending(face => face.Size).First();

            if (onScale)
            {
                return new Choice(nearest, 1f);
            }

            // Because the answer is memoised, this notice is written once for each size, weight
            // and OnScale combination until the cache is cleared.
            Console.Error.WriteLine($"No {size}px font face: drawing it with the {nearest.Size}px face, scaled.");

            // For 15 drawn with the 16px face, the scale is 15/16 = 0.9375.
            return new Choice(nearest, (float)size / nearest.Size);
        }

        public void Dispose()
        {
            foreach (Face face in faces.Values)
            {
                face.Texture.Dispose();
            }

            // Both tables are emptied, so cached choices no longer point at the disposed textures.
            faces.Clear();
            chosen.Clear();
        }
    }
}
