namespace DralaLin.Presentation;

using DralaLin.Core;
using DralaLin.Presentation.Art;

using Microsoft.Xna.Framework;

using static Microsoft.Xna.Framework.Color;

public sealed partial class ArenaRenderer {
    private void DrawGrit(Vec rock, int seed) {
        for (var piece = 0; piece < 3; piece++) { // a few motes where the stone and its shadow part
            var counter = seed * 3 + piece;
            var span = BurstEnds + FloatBreath * Scatter.Fraction(counter, 8801); // each epoch its own length
            // The piece/3.0 term staggers the three motes a third of a cycle apart, so they never
            // all fade out together.
            var lived = Time / span + piece / 3.0 + Scatter.Fraction(counter, 8802);
            var phase = lived - Math.Floor(lived);
            // Each whole step of lived is a new cycle. Mixing it into the seeds below gives every
            // respawn a fresh offset and size.
            var cycle = (int)Math.Floor(lived);
            var spot = World(rock)
                     + new Vector2((float)((Scatter.Fraction(counter * 977 + cycle, 8803) - 0.5) * 26), (float)(10 + 5 * Scatter.Fraction(counter * 977 + cycle, 8804) + phase * phase * 18)) * (float)Zoom; // its own direction and height, sinking as it goes
            var size = (float)Math.Max(1, (1.5 + Scatter.Fraction(counter * 977 + cycle, 8805)) * Zoom);
            this.canvas.Ellipse(spot, size, size, Canvas.WithOpacity(Grit, (float)(0.85 * (1 - phase))));
        }
    }
}
