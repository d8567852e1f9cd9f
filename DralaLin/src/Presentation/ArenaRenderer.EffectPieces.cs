using System;
using System.Linq;
using DralaLin.Core;
using DralaLin.Presentation.Art;
using DralaLin.Presentation.Visuals;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace DralaLin.Presentation
{
    public sealed partial class ArenaRenderer
    {
        static Vec[] BuildRingSlices()
        {
            var slices = new Vec[97];
            // 97 directions, the last repeating the first, so the 96 slices can read a and a + 1
            // without wrapping.
            for (int a = 0; a <= 96; a++) slices[a] = Vec.Direction(a * 2 * Math.PI / 96);
            return slices;
        }

        void DrawCreationDanger(CreationDanger d)
        {
            // A negative age marks a danger that is fading out, drawn fainter and thinner.
            bool fading = d.Age < 0;
            Color ring = CreationColor(d.Attack, fading ? 0.65 : 1.0);
            Color fillColor = CreationColor(d.Attack, fading ? 0.12 : 0.32);
            double thick = fading ? 2 : 4;
            switch (d.Shape)
            {
                case "beam": DrawDangerBeam(d, ring, fillColor, thick); break;
                case "box": DrawDangerBox(d, ring, fillColor, thick); break;
                case "outside": // everything outside the disc
                    for (int a = 0; a < 96; a++)
                    {
                        var p = RingSlices[a];
                        var q = RingSlices[a + 1];
                        // far enough out to cover the screen, however wide the camera is showing
                        canvas.FillPolygon(new[]
                        {
                            World(d.Center + p * d.Radius), World(d.Center + q * d.Radius),
                            World(d.Center + q * 1600), World(d.Center + p * 1600),
                        }, fillColor);
                    }
                    Circle(d.Center, d.Radius, ring, thick);
                    break;
                case "annulus":
                case "wave":
                    for (int a = 0; a < 96; a++)
                    {
                        var p = RingSlices[a];
                        var q = RingSlices[a + 1];
                        canvas.FillPolygon(new[]
                        {
                            World(d.Center + p * d.Inner), World(d.Center + p * d.Radius),
                            World(d.Center + q * d.Radius), World(d.Center + q * d.Inner),
                        }, fillColor);
                    }
                    Circle(d.Center, d.Radius, ring, thick);
                    Circle(d.Center, d.Inner, ring, thick);
                    break;
                case "cone":
                    DrawDangerCone(d, ring, fillColor, thick);
                    break;
                default:
                    // Any other shape is a plain disc. A thickness of 0 fills it, as with the
                    // centre dot below, before the edge goes on.
                    Circle(d.Center, d.Radius, fillColor, 0);
                    Circle(d.Center, d.Radius, ring, thick);
                    break;
            }
            if (!fading) return;
            // a dot and a bar mark the centre of a fading danger
            Circle(d.Center, 5, ring, 0);
            Line(d.Center + new Vec(-8, 0), d.Center + new Vec(8, 0), ring, 2);
        }

        void DrawDangerBeam(CreationDanger d, Color edge, Color fill, double width)
        {
            var far = d.Center + Vec.Direction(d.Angle) * d.Length;
            // Half the width, across the beam. The edge at the centre end is left open.
            var side = Vec.Direction(d.Angle + Math.PI / 2) * d.Width / 2;
            canvas.FillPolygon(new[] { World(d.Center + side), World(far + side), World(far - side), World(d.Center - side) }, fill);
            Line(d.Center + side, far + side, edge, width);
            Line(d.Center - side, far - side, edge, width);
            Line(far - side, far + side, edge, width);
        }

        void DrawDangerBox(CreationDanger d, Color edge, Color fill, double width)
        {
            // Radius is half a side of the box.
            double half = d.Radius;
            Vector2[] corners =
            {
                World(d.Center + new Vec(-half, -half)), World(d.Center + new Vec(half, -half)),
                World(d.Center + new Vec(half, half)), World(d.Center + new Vec(-half, half)),
            };
            canvas.FillPolygon(corners, fill);
            // The edge width is in world units, so it is scaled to screen pixels.
            canvas.Polygon(corners, edge, (float)(width * Zoom));
        }

        void DrawDangerCone(CreationDanger d, Color edge, Color fill, double width)
        {
            const int Steps = 40;
            // The centre, then Steps + 1 points along the arc with both ends included.
            var points = new Vector2[Steps + 2];
            points[0] = World(d.Center);
            for (int i = 0; i <= Steps; i++)
                points[i + 1] = World(d.Center + Vec.Direction(d.Angle - d.Spread / 2 + d.Spread * i / Steps) * d.Radius);
            canvas.FillPolygon(points, fill);
            canvas.Polygon(points, edge, (float)(width * Zoom));
        }

        /// <summary>
        /// Percents to shares: 25 gives 0.25.
        /// </summary>
        static double[] Shares(params int[] percents) => Array.ConvertAll(percents, percent => percent / 100.0);

        // ----- Crisp bosses: pixel art drawn as whole pixels at whole pixels ------
        //
        // While crisp bosses are on, and never otherwise, the scale is eased to a whole number of screen
        // pixels per art pixel once the zoom has stopped moving, and sprites are drawn in bands that land
        // on whole pixels.
        bool CrispBosses => anim.On("crisp_bosses");

        static bool CrispSquash(Vector2? squash)
        {
            if (squash is not Vector2 s) return true;
            return Math.Abs(s.X - 1) <= CrispSquashMost && Math.Abs(s.Y - 1) <= CrispSquashMost;
        }

        void SettleCrispFit()
        {
            if (!CrispBosses)
            {
                // off: drawn as before, and the easing starts afresh when it comes back
                (crispFit, crispZoomSeen, crispFitClock) = (Vector2.One, double.NaN, double.NaN);
                return;
            }
            var wanted = WholePixelFit();
            if (double.IsNaN(crispZoomSeen))
            {
                // the first frame is taken as settled, so nothing eases in at the start
                (crispZoomSeen, crispZoomMovedAt, crispFitClock, crispFit) = (Zoom, -10, Time, wanted);
                return;
            }
            // Any change of zoom past rounding noise restarts the 0.35 second hold before the
            // whole-pixel fit comes back.
            if (Math.Abs(Zoom - crispZoomSeen) > 1e-9) crispZoomMovedAt = Time;
            crispZoomSeen = Zoom;
            // Never negative, so a clock that steps back does not push the ease the wrong way.
            double dt = Math.Max(0, Time - crispFitClock);
            crispFitClock = Time;
            // the whole-pixel fit only once the zoom has held still for a moment
            var target = Time - crispZoomMovedAt >= 0.35 ? wanted : Vector2.One;
            // Easing by elapsed time keeps the speed the same at any frame rate. After FitEase
            // seconds, about 63% of the gap is closed.
            float step = (float)(1 - Math.Exp(-dt / FitEase));
            crispFit += (target - crispFit) * step;
            // Snaps once close, so the fit reaches the exact target rather than closing on it
            // forever.
            if (Vector2.DistanceSquared(crispFit, target) < 1e-8f) crispFit = target;
        }

        /// <summary>The stretch on each axis that puts a whole number of screen pixels on every art pixel.</summary>
        Vector2 WholePixelFit()
        {
            // Without a draw transform the zoom alone sets the scale.
            var transform = drawTransform ?? Matrix.Identity;
            return new Vector2(
                Fit(2 * Zoom * Math.Abs(transform.M11)),
                Fit(2 * Zoom * Math.Abs(transform.M22)));

            static float Fit(double screenPerArt)
            {
                // A scale that is zero, negative or not a number leaves the axis unstretched.
                if (screenPerArt <= 0 || double.IsNaN(screenPerArt)) return 1;
                // Rounded to the nearest whole count, never below one. 2.6 screen pixels per art
                // pixel rounds to 3, a stretch of about 1.15.
                double whole = Math.Max(1, Math.Round(screenPerArt, MidpointRounding.AwayFromZero));
                // If rounding up would stretch by more than MostGrowth, one pixel fewer is used
                // unless that goes under one: 2 in the example, a stretch of about 0.77.
                if (whole / screenPerArt > MostGrowth && whole > 1) whole--;
                return (float)(whole / screenPerArt);
            }
        }

        void CrispSprite(string key, string shape, Vector2 at, Vector2 squash, float turn, Color ink, bool added)
        {
            var opaque = canvas.Opaque(shape);
            if (opaque.IsEmpty) return;
            var whole = canvas.Texture(key).Bounds;
            int columnCount = Bands(crispColumns, whole.Width, opaque.Left, opaque.Width, squash.X, ColumnLines, false);
            int rowCount = Bands(crispRows, whole.Height, opaque.Top, opaque.Height, squash.Y, RowLines, true);
            // crispColumns and crispRows are reused on every call, so these views hold only until
            // the next crisp sprite.
            var columns = new ArraySegment<Band>(crispColumns, 0, columnCount);
            var rows = new ArraySegment<Band>(crispRows, 0, rowCount);
            var feet = canvas.Feet(shape);
            // The feet are placed through the same bands, so the sprite stands on the same spot
            // whatever lines were added or dropped.
            var pivot = new Vector2(Placed(columns, feet.X), Placed(rows, feet.Y));
            float scale = (float)Zoom;
            var stretch = crispFit * scale;
            // Snaps the sprite's corner rather than the feet, so every band starts on a whole
            // screen pixel.
            at = OnWholePixels(at, pivot * stretch);
            canvas.Within(drawTransform, added, true, () =>
            {
                foreach (var row in rows)
                    foreach (var column in columns)
                    {
                        var source = new Rectangle(column.From, row.From, column.Length, row.Length);
                        // Each band gets its own origin, which puts it where the layout places it
                        // relative to the pivot.
                        var origin = pivot - new Vector2(column.To, row.To);
                        canvas.ImagePart(key, at, scale, turn, ink, origin, crispFit, source, SpriteEffects.None);
                    }
            });
        }

        /// <summary>Moves a point so the corner it is measured from lands on a whole screen pixel.</summary>
        Vector2 OnWholePixels(Vector2 at, Vector2 fromCorner) => SnapToPixel(at - fromCorner) + fromCorner;

        /// <summary>Cuts one axis of a sprite into bands, doubling or dropping two-pixel lines to squash or
        /// stretch it by whole art pixels. Returns how many bands were written.</summary>
        internal static int Bands(Band[] into, int size, int start, int extent, float squash, double[] lines, bool fromFar)
        {
            int half = extent / 2;
            // How many two-pixel lines to double (positive) or drop (negative), from half the
            // opaque extent: extent 32 and squash 1.25 give half 16 and 4 lines doubled, so the
            // axis grows by 8 pixels. An extent under 2 never changes.
            int moved = half <= 0 ? 0 : (int)Math.Round((double)(half * (squash - 1)), MidpointRounding.AwayFromZero);
            // Never more cuts than listed line positions. This bounds the stack buffer and keeps
            // the result within lines.Length + 1 bands, the least the caller's array must hold.
            moved = Math.Clamp(moved, -lines.Length, lines.Length);
            Span<int> cuts = stackalloc int[lines.Length];
            int cutCount = 0;
            for (int i = 0; i < Math.Abs(moved); i++)
            {
                int line = (int)(lines[i] * half);
                // Each listed share picks a line within half the extent, counted from the start
                // or, for fromFar, back from the end.
                int cut = fromFar ? start + extent - (line + 1) * 2 : start + line * 2;
                // Keeps the whole two-pixel line inside the opaque part. Two shares that land on
                // one line give a single cut, so fewer lines may change than moved asks for.
                cut = Math.Clamp(cut, start, start + extent - 2);
                if (!cuts[..cutCount].Contains(cut)) cuts[cutCount++] = cut;
            }
            // Bands must follow source order for the running To below.
            cuts[..cutCount].Sort();
            int count = 0, from = 0, to = 0;
            foreach (int cut in cuts[..cutCount])
            {
                if (moved > 0)
                {
                    // the line is drawn twice: this band ends after it, the next starts on it
                    int length = cut + 2 - from;
                    // Size 10 with one doubled line at 4 gives bands (0,6,0) and (4,6,6): 12
                    // pixels laid out from 10.
                    into[count++] = new Band(from, length, to);
                    to += length;
                    from = cut;
                }
                else
                {
                    // the line is skipped
                    if (cut > from) into[count++] = new Band(from, cut - from, to);
                    // A cut at from, as with two dropped lines side by side, writes no empty band.
                    // To advances by the kept part only.
                    to += cut - from;
                    from = cut + 2;
                }
            }
            into[count++] = new Band(from, size - from, to);
            if (fromFar)
            {
                // The laid-out length is to + (size - from). Shifting by size minus that keeps the
                // far edge at size, so the change shows at the near end. In the example above
                // every To moves by -2.
                int shift = size - (to + size - from);
                for (int i = 0; i < count; i++) into[i] = into[i] with { To = into[i].To + shift };
            }
            return count;
        }

        /// <summary>Where a point of the source lands once the bands are laid out.</summary>
        internal static float Placed(ArraySegment<Band> bands, float point)
        {
            foreach (var band in bands)
                if (point < band.From + band.Length) return band.To + Math.Max(0f, point - band.From);
            // Past every band the last one's offset carries on. Bands always writes at least one
            // band.
            var last = bands[bands.Count - 1];
            return last.To + point - last.From;
        }

        /// <summary>Every piece in flight, for the caller to see how many the budget has let stay.</summary>
        public int ParticleCount => pieces.Count;

        // ---------- pieces ----------

        Piece Throw(Bit kind, Color tint, Vec from, Vec slide, double life, double rise = 0, double height = 0, double fall = 420)
        {
            // Each ask adds the budget's share, and a piece is made only once a whole share has
            // built up: a share of 0.5 keeps every second ask. A dropped ask returns null to the
            // caller.
            shedding += Budget.EffectShare;                  // below a full share, some asks are dropped
            if (shedding < 1) return null;
            shedding--;
            // An ask refused here has still spent its share.
            if (pieces.Count >= MostBits) return null;       // the budget's ceiling, whatever asks
            var p = sparePieces.Count > 0 ? sparePieces.Pop() : new Piece();
            p.Start(kind, tint, from, slide, Math.Max(0.05, life), rise, height, fall, ++thrown);
            pieces.Add(p);
            return p;
        }

        /// <summary>Slides, rises and falls the pieces, and puts the spent ones aside for reuse.</summary>
        void MovePieces(double dt)
        {
            // Slide falls off by e^(-1.7) each second, to about 18% after one second, whatever the
            // frame rate.
            double damp = Math.Exp(-1.7 * dt);
            int kept = 0;
            // Kept pieces are packed to the front in order and the tail is cut once, so the list
            // never shifts mid-loop.
            for (int i = 0; i < pieces.Count; i++)
            {
                var p = pieces[i];
                p.Age += dt;
                if (p.Age >= p.Life)
                {
                    sparePieces.Push(p);
                    continue;
                }
                p.Ground += p.Slide * dt;
                p.Slide *= damp;
                double was = p.Height;
                p.Rise -= p.Fall * dt;
                p.Height += p.Rise * dt;
                // Only pieces with a fall ever land. A piece with no fall floats at whatever
                // height it has.
                if (p.Fall > 0 && p.Height <= 0)
                {
                    // Lands only when it crosses the floor this frame. A piece that starts at or
                    // below the floor is pinned there.
                    if (was > 0) Land(p);
                    else p.Height = p.Rise = 0;
                }
                pieces[kept++] = p;
            }
            pieces.RemoveRange(kept, pieces.Count - kept);
        }

        static void Land(Piece bit)
        {
            bit.Height = 0;
            bit.Slide *= 0.45;       // slowed by the landing
            // Rise is negative on the way down, so the first landing hops back up at 30% of the
            // speed and the second stops it.
            bit.Rise = bit.Hopped ? 0 : -bit.Rise * 0.3;
            bit.Hopped = true;
        }

        void RingOut(Vec centre, double reach, double life, Color tint, int thick = 1, double delay = 0)
        {
            // Thickness is kept to 1 to 3 layers. A delay starts the ring later on the effect
            // clock.
            pixelRings.Add(new PixelRing(centre, fxTime + delay, life, reach, tint, Math.Clamp(thick, 1, 3), ++ringsMade));
        }

        /// <summary>How far a ring has opened, as a share of its reach: quick at first, settling at the end.</summary>
        static double Opened(double share) => 1 - Math.Pow(1 - share, DuelFightRunsOn);

        void DrawRing(PixelRing ring)
        {
            double share = (fxTime - ring.Start) / ring.Life;
            // Not yet started because of a delay, or already done.
            if (share < 0 || share >= 1) return;
            float pixel = ArtPixel;
            // snapped once, so every cell of the ring sits on the same screen grid
            var at = SnapToPixel(World(ring.Centre));
            double reachNow = ring.Reach * Opened(share) * Zoom;
            Color tint = share < 0.14
                ? Color.Lerp(Color.White, ring.Tint, (float)(share / 0.14))    // a bright flash, down to the hue
                : ring.Tint;
            // Keeps the ring's own opacity through the flash.
            tint = Canvas.WithOpacity(tint, ring.Tint.A / 255f);
            // cells drop out as the ring ages
            double eased = Math.Pow(share, BurstEnds);
            int tile = (int)Math.Ceiling(pixel);
            foreach (int layer in Enumerable.Range(0, ring.Thick))
            {
                // each layer one art pixel further in
                double span = reachNow - (pixel * layer);
                if (span < pixel) continue;
                // About one step per art pixel of the ring's length, and never fewer than 16.
                int around = Math.Max(16, (int)(2 * Math.PI * span / pixel));
                int lastColumn = int.MinValue, lastRow = int.MinValue;
                for (int step = 0; step < around; step++)
                {
                    double angle = 2 * Math.PI * step / around;
                    // The circle is cut into 36 sectors that drop out whole, and the seed keeps
                    // the same sectors out from frame to frame.
                    int ringStep = (int)(angle / (2 * Math.PI) * 36);
                    if (Scatter.Fraction(ringStep, ring.Seed) < eased) continue;
                    int column = (int)Math.Round(Math.Cos(angle) * span / pixel);
                    int row = (int)Math.Round(Math.Sin(angle) * span / pixel);
                    // Neighbouring steps that round to the same cell draw it only once.
                    if (column == lastColumn && row == lastRow) continue;
                    lastColumn = column;
                    lastRow = row;
                    canvas.Rect(new Rectangle(
                        (int)(at.X + column * pixel - pixel / 2),
                        (int)(at.Y + row * pixel - pixel / 2), tile, tile), tint);
                }
            }
        }

        void SoftLight(Vector2 at, double reach, Color light)
        {
            float across = (float)(reach * Zoom);
            if (Budget.Glows) Additive(() => canvas.Glow(at, across, light));
        }

        /// <summary>A direction picked at random, for scattering things about - a burst's bits and bubbles.</summary>
        Vec AnyWay() => Vec.Direction(fx.NextDouble() * Math.PI * 2);

        static Vector2 ScreenWay(double angle) => new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));

        /// <summary>How many screen pixels one art pixel covers, never fewer than one.</summary>
        float ArtPixel => (float)Math.Max(1, 2 * Zoom);

        // ---------- effect art ----------

        void DrawEffects(bool upper)
        {
            if (!upper)
            {
                // Expired rings are cleared only in the lower pass, before drawing.
                pixelRings.RemoveAll(r => fxTime - r.Start > r.Life);
                foreach (var ring in pixelRings) DrawRing(ring);
                // Shadows go in before the grounded pieces, so every shadow sits below every
                // piece.
                foreach (var p in pieces) if (p.Fall > 0 && p.Height > 0) BitShadow(p);
            }
            foreach (var p in pieces)
            {
                if (p.Aloft != upper) continue;      // in air: over the fight; fallen: under it
                DrawBit(p);
            }
        }

        // the spot under a piece in the air, so its height reads in a still frame
        void BitShadow(Piece bit)
        {
            if (bit.Kind is Bit.Speck or Bit.Puff or Bit.Cloud or Bit.Bubble or Bit.Dust) return;
            float pixel = ArtPixel;
            // The shadow narrows from two art pixels to one above a height of 40.
            int wide = bit.Height > 40 ? 1 : 2;
            var at = SnapToPixel(World(bit.Ground));
            canvas.Rect(new Rectangle((int)(at.X - wide * pixel / 2), (int)at.Y, (int)Math.Ceiling(wide * pixel), (int)Math.Ceiling(pixel)),
                Canvas.WithOpacity(BitShade, 0.35f));
        }

        void DrawBit(Piece bit)
        {
            // Height lifts the piece up the screen, scaled by zoom, while its shadow stays on the
            // ground.
            var at = SnapToPixel(World(bit.Ground) - new Vector2(0, (float)(bit.Height * Zoom)));
            var (look, step) = Showing(bit);
            if (look == Bit.Speck)
            {
                float pixel = ArtPixel;
                int tile = (int)Math.Ceiling(pixel);
                // a single art pixel
                canvas.Rect(new Rectangle((int)(at.X - pixel / 2), (int)(at.Y - pixel / 2),
                    tile, tile), bit.Tint);
                return;
            }
            // a skull late in its life is drawn at half strength
            float falling = bit.Kind == Bit.Skull && bit.Share > 0.75 ? 0.5f : 1;
            // A coin keeps its own colours, and its tint sets only the opacity.
            var tint = Canvas.WithOpacity(look == Bit.Coin ? Color.White : bit.Tint,
                bit.Tint.A / 255f * falling);
            string id = BitFrames[(int)look][step];
            if (canvas.Has(id)) canvas.Image(id, at, (float)Zoom, 0, tint);
            if (look == Bit.Skull && canvas.Has("fx/skull/eyes"))
                canvas.Image("fx/skull/eyes", at, (float)Zoom, 0, Canvas.WithOpacity(bit.Eyes, tint.A / 255f));
        }

        /// <summary>What a piece is showing: its look and the step of its shape, as a share of its life.</summary>
        static (Bit Look, int Step) Showing(Piece bit)
        {
            double share = bit.Share;
            // The seed offsets the frame so pieces thrown together do not turn in step.
            int beat = (int)(bit.Age * 12) + bit.Seed;     // twelve frames a second
            switch (bit.Kind)
            {
                case Bit.Puff: case Bit.Cloud:      // a body forming as it rises
                    // Min holds the step at 3 even at a share of 1.
                    return (bit.Kind, Math.Min(3, (int)(share * 4)));
                case Bit.Star:
                    return (Bit.Star, share < 0.25 ? 0 : share < 0.7 ? 1 : 2);
                case Bit.Lump:                      // smaller and smaller, down to a single pixel
                    return share < 0.75 ? (Bit.Chip, 0) : share < 0.9 ? (Bit.Shard, 0) : (Bit.Speck, 0);
                case Bit.Chip:
                    return share < 0.82 ? (Bit.Shard, 0) : (Bit.Speck, 0);
                case Bit.Shard:                     // turning in the air, holding a pose where it falls
                    // A landed shard keeps the pose its seed picks.
                    return share < 0.85 ? (Bit.Shard, bit.Aloft ? beat % 4 : bit.Seed % 4) : (Bit.Speck, 0);
                case Bit.Coin:                      // a coin turns over while in the air
                    return share < 0.82 ? (Bit.Coin, bit.Aloft ? beat % 4 : 0) : (Bit.Speck, 0);
                case Bit.Flame:
                    return share < 0.7 ? (Bit.Flame, beat % 3) : (Bit.Speck, 0);
                case Bit.Bubble:
                    return share < 0.85 ? (Bit.Bubble, 0) : (Bit.Star, 0);
                case Bit.Dust:
                    if (share < 0.4) return (Bit.Dust, 0);
                    return share < 0.75 ? (Bit.Dust, 1) : (Bit.Speck, 0);
                default: return (bit.Kind, 0);
            }
        }

        /// <summary>
        /// Only a fight finished without training and not looping counts as won.
        /// </summary>
        static bool WonOutright(Simulation fight) => fight.Complete && !fight.TrainingUsed && !fight.Loop;

        bool DeathUnderway => cinema >= 0 || finale >= 0;

        /// <summary>How long the staging lasts, as the tracked fight's boss sets it; with no fight tracked,
        /// the common fallback's.</summary>
        double FinaleDuration =>
            (tracked is null ? Common : ShowOf<IDeath>(tracked)).DeathLength;

        /// <summary>
        /// Still watching this fight: it has been won, and the staging of dying and then collapsing is not finished.
        /// </summary>
        public bool FinaleRunning(Simulation fight)
        {
            if (!WonOutright(fight)) return false;
            // a won fight not yet tracked still has its finale ahead
            return !ReferenceEquals(tracked, fight) || finale < FinaleDuration;
        }

        /// <summary>
        /// The finale as the score reads it, taken from the renderer's own clocks: how far the boss is dying,
        /// how long the reel runs, and how long since the broadside.
        /// </summary>
        public FinaleAudioState AudioFinale
        {
            get
            {
                // -1: no broadside to time from
                var on = tracked;
                double broadside = on is not null && on.DuelResolved ? SinceBroadside(on) : -1;
                double reel = on is not null && cinema >= 0 ? ShowOf<IDeath>(on).Reel : 0;
                return new FinaleAudioState(finale, reel, broadside, finaleSkipped);
            }
        }

        /// <summary>
        /// Skip the rest of the staging, at once rather than on the next frame, so the score asked straight
        /// afterwards agrees with the pictures.
        /// </summary>
        public void SkipFinale()
        {
            if (!DeathUnderway) return;
            finaleSkipped = true;
            // Setting finale to the full duration makes FinaleRunning false at once.
            finale = FinaleDuration;
            bossHurt = 0;
        }

        void RunWin(Simulation fight, double dt)
        {
            var end = ShowOf<IDeath>(fight);
            // the reel runs first, then the boss is laid down and the collapse begins
            if (cinema < 0) WinLands(fight, end);
            cinema += dt;
            double into = cinema - end.Reel;     // how far the collapse has gone: negative while the reel holds it off
            // Once the collapse has begun, this only keeps the cinema clock running.
            if (finale >= 0 || into < 0) return;
            BeginDeath(fight);
            finale = into > dt ? into - dt : 0;      // however far into it the frame already was
        }

        void WinLands(Simulation fight, IDeath end)
        {
            cinema = 0;
            BossMoving = false;
            if (end.Reel > 0) Stagger(fight);    // a boss with no reel goes straight onto its back
        }

        /// <summary>
        /// Ends the fight: whatever it still has in the air goes with it.
        /// </summary>
        void BeginDeath(Simulation fight)
        {
            PopShots();
            finale = 0;
            bossHurt = 0;
            // every shot still flying breaks up into a floating bit of its own colour
            foreach (var shot in fight.Bullets)
                Throw(Bit.Bubble, LookOf(fight, shot.Kind).Color, shot.Pos, default, FloatBreath, 0, 0, 0);
            // a boss with its own reel gets a ring as it comes apart
            if (ShowOf<IDeath>(fight).Reel > 0)
                RingOut(fight.BossPresentationPosition, 160, 0.7, Color.White, 2);
        }

        /// <summary>One frame of the fight down and dying.</summary>
        void RunDeath(Simulation fight, double dt)
        {
            // The earlier value goes along with the new one, so the dying can tell what this frame
            // passed through.
            double from = finale;
            finale += dt;
            // held a second past the end, so it does not run on without bound
            if (finale > FinaleDuration + 1) finale = FinaleDuration + 1;
            ShowOf<IDeath>(fight).Dying(
                this, fight, new DeathClock(finale, from));
        }

        /// <summary>The floor a fight is drawn on, and the height over which everything falls off it.</summary>
        static (Vec Centre, double Floor, double Gap) ArenaBox(Simulation fight)
        {
            // a fight under a sky has a fixed box, set a little up the screen
            if (Backdrop.For(fight.PresentationKey).Sky != null) return (new Vec(0, -100), 700, 1000);
            // Without a radius the floor is 590; with one, it is 20 past the edge. Here floor and
            // gap are the same.
            double floor = fight.ArenaRadius is double radius ? radius + 20 : 590;
            return (default, floor, floor);
        }

        /// <summary>How far the camera can zoom in for a fight of this kind: the largest scale that still fits
        /// <paramref name="wide"/> units across and <paramref name="tall"/> units down of the arena on screen,
        /// measured along the turned axes, bounded by whichever runs out first.</summary>
        double FitZoom(double wide, double tall)
        {
            // SinCos returns the sine first.
            var (vertical, horizontal) = Math.SinCos(Rotation);
            double across = Math.Abs(horizontal), down = Math.Abs(vertical);
            // The turned box must fit in half the view each way. With no turn, a view 1280 wide
            // and wide 320 give 1280 / 2 / 320 = 2.
            double letWidthIn = ViewWidth / 2 / (wide * across + tall * down);
            double letHeightIn = ViewHeight / 2 / (wide * down + tall * across);
            return Math.Min(letWidthIn, letHeightIn);
        }
    }
}
