/*
 * Nested helper types for ArenaGame's cover drawing and minimap: a world-to-minimap projection,
 * small records for scene and road-label data, a cover style record carrying colours and
 * callbacks, and an identity-based comparer for cover-keyed tuples.
 */
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;
using DralaLin.Services.Online;
using DralaLin.Services.Storage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace DralaLin;

public sealed partial class ArenaGame : Game
{
    // Turns a world position into a point on the minimap, centred on its box.
    private readonly struct MinimapProjection
    {
        private readonly Rectangle box;
        public readonly float Scale;

        public MinimapProjection(Rectangle box, float scale)
        {
            this.box = box;
            Scale = scale;
        }

        /// <summary>
        /// World origin lands on the box centre with no clamping, so far points fall outside the
        /// box; e.g. centre (100,60), Scale 0.5, world (20,-10) gives (110,55).
        /// </summary>
        public Vector2 this[Vec world] =>
            new(box.Center.X + (float)world.X * Scale, box.Center.Y + (float)world.Y * Scale);
    }

    private sealed record SceneChoice(string[] Prefixes, string Level);

    private sealed record RoadLabels(Core.Simulation Fight, string Tag, string Names, string HudLine);

    /// <summary>
    /// Shaded and EvenOrder default to null when omitted.
    /// </summary>
    private sealed record Cover(
        Func<int, int, int, int, float> Turn,
        Color Fill,
        Color Middle,
        Color Edge,
        Func<int, int, float, bool>? Shaded = null,
        Func<int, int, int, int, float>? EvenOrder = null)
    {
        /// <summary>
        /// Recomputed on each access, 22% of the way from Fill toward Middle.
        /// </summary>
        public Color Shade => Color.Lerp(Fill, Middle, 0.22f);
    }

    // Compares cover keys by the cover's identity rather than its value.
    private sealed class ReferenceTuples : IEqualityComparer<(Cover, int, int)>
    {
        public static readonly ReferenceTuples Instance = new();

        public bool Equals((Cover, int, int) a, (Cover, int, int) b) =>
            ReferenceEquals(a.Item1, b.Item1) && a.Item2 == b.Item2 && a.Item3 == b.Item3;

        /// <summary>
        /// RuntimeHelpers.GetHashCode skips the record's value-based hash, matching the
        /// ReferenceEquals test in Equals so two equal-valued Cover instances stay separate keys.
        /// </summary>
        public int GetHashCode((Cover, int, int) key) =>
            HashCode.Combine(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(key.Item1), key.Item2, key.Item3);
    }
}
