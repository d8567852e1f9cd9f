using System;
using DralaLin.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace DralaLin.Presentation
{
    public sealed partial class ArenaRenderer
    {
        #region Shared helpers

            /// <summary>Screen point of a star cell on the 3-pixel grid, through the map when one is given.</summary>
            static Vector2 StarPoint(int[] m, Vector2 origin, float zoom, Vector2 stretch, Func<Vector2, Vector2> map, Vector2 feet)
            {
                // Cell centre is m times 3 plus 1.5; m = (2, 1) with a zero origin gives (7.5,
                // 4.5) before zoom and stretch. m needs two entries.
                var at = new Vector2((m[0] * 3 + 1.5f - origin.X) * zoom * stretch.X, (m[1] * 3 + 1.5f - origin.Y) * zoom * stretch.Y);
                // With a map, it receives only the offset and feet is not added.
                if (map == null)
                    return feet + at;
                return map(at);
            }

            /// <summary>One star: a soft glow under a crisp square pixel.</summary>
            void DrawStar(Vector2 q, float px, Color star, float fade)
            {
                canvas.Glow(q, px * 1.8f, Canvas.WithOpacity(star, .4f * fade));
                // Snapped to whole pixels and at least 1 wide, so a star at px = 0.4 still shows
                // as one pixel.
                canvas.Rect(new Rectangle((int)MathF.Round(q.X - px * .5f), (int)MathF.Round(q.Y - px * .5f),
                    (int)Math.Max(1f, MathF.Round(px)), (int)Math.Max(1f, MathF.Round(px))), Canvas.WithOpacity(star, fade));
            }

            /// <summary>A twinkle: a glow crossed by two short lines.</summary>
            void Twinkle(Vector2 p, float px, Color ink, float a)
            {
                canvas.Glow(p, px * 1.6f, Canvas.WithOpacity(ink, .45f * a));
                // Arms shrink with a, so a fading twinkle also contracts; line width stays at one
                // pixel or more.
                float arm = px * .9f * a;
                float width = Math.Max(1f, px * .3f);
                canvas.Line(p - new Vector2(arm, 0), p + new Vector2(arm, 0), Canvas.WithOpacity(ink, a), width);
                canvas.Line(p - new Vector2(0, arm), p + new Vector2(0, arm), Canvas.WithOpacity(ink, a), width);
            }

            /// <summary>The pulsing ward circle around a body.</summary>
            void WardRing(Vector2 body, float r, double clock, float zoom)
            {
                // Opacity pulses between .25 and .45.
                canvas.Circle(body, r, Canvas.WithOpacity(WardColor, .35f + .1f * (float)Math.Sin(clock * 3)), Math.Max(1f, 1.5f * zoom));
            }

            /// <summary>Maps a sprite-part point around its middle, mirrored if asked, then turned onto the centre.</summary>
            static Vector2 PartPoint(Vector2 d, Vector2 toMiddle, bool mirror, Vector2 centre, float turn)
            {
                var at = d - toMiddle;
                // Mirroring flips Y before the turn, so mirrored parts rotate the same way as
                // unmirrored ones.
                if (mirror)
                    at.Y = -at.Y;
                return centre + Turned(at, turn);
            }

            /// <summary>Draws one sprite part, crisp when actors are, with its additive shine when lit.</summary>
            void DrawPart(string key, Vector2 point, float scale, float rotation, Color color, Vector2 anchor, Vector2 stretch,
                Rectangle? source, SpriteEffects effects, bool lit, string shine, Color light)
            {
                // Only the base image goes through pixel-art mode; the shine reuses the same
                // geometry so it lies exactly over it.
                if (CrispActors)
                    InPixelArtMode(() => canvas.ImagePart(key, point, scale, rotation, color, anchor, stretch, source, effects));
                else
                    canvas.ImagePart(key, point, scale, rotation, color, anchor, stretch, source, effects);
                if (lit)
                    Additive(() => canvas.ImagePart(shine, point, scale, rotation, light, anchor, stretch, source, effects));
            }

        #endregion
    }
}
