namespace DralaLin.Presentation;

using DralaLin.Core;

using Microsoft.Xna.Framework;

using static Microsoft.Xna.Framework.Color;

/// <summary>The practice pillars, what they are, where they stand, and how the turn gleams (RM-68).</summary>
public sealed partial class ArenaRenderer {
    private void DrawArenaPillars(Simulation s) { // the four in the hall, in their two clefs, where the turn pauses for a Key-Bearer
        // The carvings take the charge colour only while the current phase is one listed in
        // PillarPhases, and draw dark otherwise.
        var paused = Array.IndexOf(s.Encounter.PillarPhases, s.PhaseIndex) >= 0;

        for (var i = 0; i < Simulation.PillarPositions.Count; i++) {
            var tune = PillarGlow && PillarTuning ? Mineral(i) : Canvas.Gold;
            // At full charge the carving is 60% of the way from its tint to white.
            var carving = paused ? Color.Lerp(tune, Color.White, PillarCharge(s, i) * 0.6f) : DarkCarving;

            // the whole asset, the plinth with the thing standing on it, with the carving laid over what it carries (RM-77)
            if (PillarGlow) this.PillarLightUnder(s, i, World(Simulation.PillarPositions[i]), paused); // behind it, so the thing covers the light where it stands and nothing reads as seen through it
            this.DrawPillar(i, World(Simulation.PillarPositions[i]), carving);
            if (PillarGlow) this.PillarLightOver(s, i, World(Simulation.PillarPositions[i]), this.PillarFoot(i), paused); // what gathers and shines over the thing, above what its own light hides
        }
    }

    private static float PillarCharge(Simulation s, int i) // 0 fresh, 1 with the sigil as bright as it gets
        => (float)Math.Clamp((0.5 - (s.Timers.TryGetValue(Simulation.PillarTimers[i], out var left) ? left : 1)) / 0.5, 0, 1);

    private Vector2 PillarFoot(int i) { // the plinth's own bottom edge, measured not guessed, so everything that belongs to the pillar stands where the art says its floor is (RM-77)
        var art = this.canvas.Texture(PillarStones[i]);

        // The origin is the horizontal centre, 6 pixels above the texture's bottom row.
        return new(art.Width / 2f, art.Height - 6);
    }

    private void DrawPillar(int i, Vector2 at, Color carving) { // the asset's own plinth and its carving laid over it, the shade under what it stands on; a colour tint rather than altered art, so the carving keeps its own drawing (RM-66) (RM-77)
        var foot = this.PillarFoot(i);
        var grow = PillarScale;

        // The shadow goes first so the stone drawn next covers its middle.
        this.canvas.Ellipse(at, 30f * grow, 10f * grow, Canvas.WithOpacity(Black, 0.45f));
        this.canvas.Image(PillarStones[i], at, grow, 0, null, foot);
        this.canvas.Image(PillarCarvings[i], at, grow, 0, carving, foot);
    }
}
