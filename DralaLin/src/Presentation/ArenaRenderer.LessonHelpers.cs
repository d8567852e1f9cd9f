namespace DralaLin.Presentation;

using DralaLin.Core;
using DralaLin.Services;

using Microsoft.Xna.Framework;

using static Microsoft.Xna.Framework.Color;

/// <summary>The Key's lights and the player's drawings, both keeping the tallies the hall's teaching reads (RM-18, RM-57).</summary>
public sealed partial class ArenaRenderer {
    private bool Teaching => this.Lesson is not null;

    /// <summary>
    /// Any status other than "curse" or "slow", unknown ones included, gets the gilded tone.
    /// </summary>
    private static Color AfflictionTone(string status) => status == "curse" ? CurseTone : status == "slow" ? SlowTone : GildTone;

    private float ZoomF => (float)this.Zoom;

    /// <summary>
    /// The size is units times zoom, truncated: 3 at zoom 0.5 gives 2, and at zoom 2 gives 6.
    /// </summary>
    private int Fleck(double units) => (int)Math.Max(2, units * this.Zoom); // a pixel size that grows with the zoom, never under two

    private float Swing(double rate, double phase = 0) => (float)Math.Sin(this.Time * rate + phase);

    private void GroundShadow(Vector2 at, float wide, float deep, float strength)
        => this.canvas.Ellipse(at, wide, deep, Black * strength);

    private void Triangle(Vector2 first, Vector2 second, Vector2 third, Color tone)
        => this.canvas.FillPolygon([first, second, third], tone);

    private void Spot(Vector2 at, float radius, Color tone, float alpha)
        => this.canvas.Circle(at, radius, Canvas.WithOpacity(tone, alpha), 0);

    private void ResetLesson(Simulation s) { // starting the world over without starting the renderer, so the two journeys' drawing does not carry into the new one
        // Starting from the current graze count makes the next difference zero.
        this.dodgesCounted = s.Grazes; // nothing to say about whatever the last world had grazed
        // -10 puts these well before the clock's start, so nothing counts as recent.
        this.closeDodgeAt = -10; // and nothing still heralded from the old one
        this.wrenGesture = ""; // and Wren's turns restart with any new world, tone and tally (RM-57)
        this.wrenCheerAt = this.wrenPointAt = -10;
        this.climbingMotes.Clear();
        this.litLastFrame.Clear();
        this.countFloats.Clear();
        // Without a lesson each tally falls back to its default; with one, each starts from the
        // lesson's current value.
        this.wrenWas = this.Lesson?.Wren ?? default;
        this.motesSent = this.Lesson?.LampMotes ?? 0;
        this.lampsCounted = this.Lesson?.Tally ?? 0;
        this.lightBorrowSeen = this.Lesson?.LightBorrowedAt ?? -100;
        this.lampGlow = this.Lesson?.Lamp ?? 1;
        this.lightsCounted = this.Lesson?.LightsCaught ?? 0;
    }
}
