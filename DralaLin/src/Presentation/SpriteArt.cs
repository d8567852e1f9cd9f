using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace DralaLin.Presentation
{
    // A sprite: a whole texture of its own, or a part of an atlas page.
    public sealed class SpriteArt
    {
        private Texture2D? holder;

        /// <summary>The texture; when the sprite has none yet, it is read in on first use.</summary>
        internal Texture2D Holder
        {
            get
            {
                if (holder is null)
                {
                    read?.Invoke();
                }

                // The read action must call Hold. If it leaves the texture unset, every use
                // throws.
                return holder ?? throw new InvalidOperationException("A sprite's page was read without giving it its texture.");
            }
        }

        /// <summary>
        /// Tells whether the texture is in without running the read action.
        /// </summary>
        internal bool Loaded => holder is not null;

        internal void Hold(Texture2D texture) => holder = texture;

        /// <summary>The part of the sprite's rectangle the texture carries.</summary>
        internal Rectangle Kept { get; }

        /// <summary>Where the kept bit lands on the atlas.</summary>
        internal Point At { get; }

        /// <summary>The drawn rectangle an atlas sprite was made with, or nothing for a whole one.</summary>
        internal Rectangle? Drawn { get; }

        public int Width { get; }

        public int Height { get; }

        public Rectangle Bounds => new(0, 0, Width, Height);

        /// <summary>Whether the whole rectangle is what comes out on screen.</summary>
        internal bool Whole { get; }

        internal SpriteArt(Texture2D own)
        {
            holder = own;

            Width = own.Width;
            Height = own.Height;
            Kept = own.Bounds;
            Whole = true;
        }

        // A whole sprite whose texture is handed over by the read action on first use.
        internal SpriteArt(int width, int height, Action read)
        {
            Width = width;
            Height = height;
            Kept = new Rectangle(0, 0, width, height);
            Whole = true;

            this.read = read;
        }

        /// <summary>
        /// Atlas sprites leave Whole false, so Draw clips them to kept.
        /// </summary>
        internal SpriteArt(Texture2D page, Point at, Rectangle kept, Point size, Rectangle drawn, Action? read = null)
        {
            holder = page;

            At = at;
            Kept = kept;
            Drawn = drawn;
            Width = size.X;
            Height = size.Y;
            this.read = read;
        }

        private readonly Action? read;

        // Only the part of the source rectangle the atlas kept is drawn; when none of it is kept, nothing is drawn.
        internal void Draw(SpriteBatch batch, Vector2 at, Rectangle? source, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects)
        {
            if (Whole)
            {
                batch.Draw(Holder, at, source, color, rotation, origin, scale, effects, 0);

                return;
            }

            Rectangle drawn = source ?? Bounds;
            // Source and Kept are both in the sprite's own coordinates.
            Rectangle shown = Rectangle.Intersect(drawn, Kept);

            if (shown.Width <= 0 || shown.Height <= 0)
            {
                return;
            }

            // Mirroring measures the cut-away part from the other end of the rectangle, and the origin shifts by it.
            float shiftX = effects.HasFlag(SpriteEffects.FlipHorizontally) ? drawn.Right - shown.Right : shown.X - drawn.X;
            float shiftY = effects.HasFlag(SpriteEffects.FlipVertically) ? drawn.Bottom - shown.Bottom : shown.Y - drawn.Y;

            // Moves the shown part onto the page. With kept at (2, 3) placed at (100, 50), a shown
            // part at (4, 3) is taken from (102, 50).
            var aimed = new Rectangle(At.X + shown.X - Kept.X, At.Y + shown.Y - Kept.Y, shown.Width, shown.Height);

            // The origin is in source texels, before scale and rotation. Moving it back by the
            // cut-away part keeps each texel where the full sprite would put it.
            batch.Draw(Holder, at, aimed, color, rotation, origin - new Vector2(shiftX, shiftY), scale, effects, 0);
        }
    }
}
