using System;
using System.Collections.Generic;
using System.Linq;
using DralaLin.Core;
using DralaLin.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace DralaLin.Presentation
{
	public sealed partial class ArenaRenderer
	{
		/// <summary>The tutorial gun's graze bands: along each warned volley fired from the gun, and behind
		/// each practice pistol shot that left from near it.</summary>
		private void DrawSkimStrips(Simulation s)
		{
			Shot pistol = s.Catalog.Shots["pistol"];
			double hit = Simulation.HitRadius(pistol), graze = Simulation.GrazeRadius(pistol);
			Color warmth = Canvas.WithOpacity(Canvas.Gold, 0.28f + 0.1f * (float)Math.Sin(Time * 6));
			// Only warned volleys fired from the tutorial gun itself, within one unit of it, are
			// banded. Lane volleys are skipped.
			foreach (WarningVolley warning in s.Warnings)
				if (warning.Lane || warning.Origin.Distance(TutorialCoach.GunAt) > 1)
					continue;
				else for (int b = 0; b < warning.Count; b++)
				{
					Vec way = SpreadDirection(warning.Angle, b, warning.Count, warning.Spacing);
					SkimStrip(warning.Origin + way * ShotsReach, way, 560, hit, graze, warmth);
				}

			// Stepping back by velocity times age finds where a shot started, assuming it flew
			// straight at constant speed. Only practice pistol shots that started within 6 units
			// of the tutorial gun get a strip.
			foreach (Bullet b in s.Bullets)
				if (b.Style != "practice" || b.Kind != "pistol")
					continue;
				else if ((b.Pos - b.Velocity * b.Age).Distance(TutorialCoach.GunAt) > 6)
					continue;
				else SkimStrip(b.Pos, b.Velocity.Normalized, 280, hit, graze, warmth);
		}

		// A band on each side of the shot's lane, between its hit and graze radii, with a gold line along
		// the outer edge.
		private void SkimStrip(Vec from, Vec way, double length, double inner, double outer, Color tone)
		{
			// A way of (1, 0) gives an across of (0, 1).
			Vec across = new(-way.Y, way.X), along = way * length;
			Color standard = Canvas.WithOpacity(Canvas.Gold, 0.7f);
			foreach (int sign in Sides)
			{
				Vec near = from + across * (inner * sign), far = from + across * (outer * sign);
				FillWorld([near, far, far + along, near + along], tone);
				Line(far, far + along, standard, 1.5);
			}
		}

		/// <summary>The five lamps of the resonance chain, lit as far as the chain reaches, each labelled
		/// with the bonus it is worth.</summary>
		private void LightResonanceLamps(int chain)
		{
			for (int i = 0; i < 5; i++)
			{
				Vec spot = ResonanceLampAt(i);
				// A chain of 3 lights lamps 0, 1 and 2. Each lamp is 0.18 larger than the one
				// before, so the fifth is 1.72 times the size of the first.
				bool lit = chain > i;
				DrawStoneLamp(spot, lit, 1f + 0.18f * i);
				Vector2 at = World(spot);
				at.Y += 14f * (float)Zoom + 6f;
				// The bonuses read +25, +50, +75, +100 and +125.
				DroppedText("+" + (25 * (i + 1)), at, 12, Vector2.One, Canvas.WithOpacity(Canvas.Bg, 0.8f), lit ? Canvas.Gold : Chalk);
			}
		}

		/// <summary>A stone lamp standing on the deck, with a flickering flame when lit.</summary>
		private void DrawStoneLamp(Vec spot, bool lit, float size)
		{
			Vector2 at = World(spot);
			float z = (float)Zoom * size;
			GroundShadow(at, 9 * z, 4 * z, 0.3f);
			canvas.Rect(Block(at, -5, -14, 10, 14, z), LampShade);
			canvas.Rect(Block(at, -7, -18, 14, 5, z), LampStone);
			if (!lit) return;
			float flicker = 0.85f + 0.15f * Swing(13, spot.X);
			Vector2 flame = at;
			flame.Y -= 24 * z;
			Additive(() => canvas.Glow(flame, 26 * z * flicker, Canvas.WithOpacity(LampFlame, 0.7f)));
			SmallFlame(flame, 9 * z * flicker, 5 * z, 2 * z, LampFlame);
			canvas.Rect(new Rectangle((int)flame.X - 1, (int)(flame.Y - 2 * z), 2, (int)Math.Max(2, 3 * z)), Color.White);
		}

		/// <summary>The pistol's graze circle around the player, with four arrowheads on it, and a pulse
		/// that widens and fades for half a second after a close dodge.</summary>
		private void DrawCloseDodgeReach(Simulation run)
		{
			Vector2 at = World(run.Player);
			float px = ZoomF;
			float reach = px * (float)Simulation.GrazeRadius(run.Catalog.Shots["pistol"]);
			double held = Time - closeDodgeAt;
			// The value of after falls from 1 at the dodge to 0 half a second later, and is 0.5 a
			// quarter second in. A dodge time still in the future gives 0.
			float after = held >= 0 && held < 0.5 ? (float)(1 - held / 0.5) : 0;
			if (after > 0) { // the reward beat: a pulse that widens and fades
				canvas.Circle(at, reach, Canvas.WithOpacity(Canvas.Gold, 0.3f * after), 0);
				canvas.Circle(at, reach + 24 * px * (1f - after), Canvas.WithOpacity(Color.White, 0.8f * after), 2);
			}
			canvas.Circle(at, reach, Canvas.WithOpacity(Canvas.Gold, 0.75f), Math.Max(1.5f, 2 * px));
			float arm = Math.Max(3, 4 * px);
			Color thrust = Color.Lerp(Canvas.Gold, Color.White, after);
			foreach (Vector2 edge in new[] { Vector2.UnitX, Vector2.UnitY, -Vector2.UnitX, -Vector2.UnitY })
			{
				Vector2 mid = at + edge * reach;
				// Together the two triangles make a diamond reaching arm pixels each way from its
				// centre on the circle.
				Triangle(mid - arm * Vector2.UnitY, mid + arm * Vector2.UnitX, mid + arm * Vector2.UnitY, thrust);
				Triangle(mid + arm * Vector2.UnitY, mid - arm * Vector2.UnitX, mid - arm * Vector2.UnitY, thrust);
			}
		}

		/// <summary>The player's hitbox as a mint ring, with a ping sweeping out from it.</summary>
		private void DrawHitboxOutline(Simulation s)
		{
			Vector2 at = World(s.Player);
			float r = 7 * (float)Zoom;
			canvas.Circle(at, r, Canvas.WithOpacity(HitboxMint, 0.35f));
			canvas.Circle(at, r, HitboxMint, 2);
			Ping(at, r, (float)(26 * Zoom), Time * 0.9, HitboxMint, 0.8f);
		}

		/// <summary>Corner brackets around the player and a label for the first affliction on them.</summary>
		private void DrawAfflictionMark(Simulation run)
		{
			(string token, string gloss) = AfflictionNames.FirstOrDefault(entry => run.Status.ContainsKey(entry.token));
			// When no affliction is present, the default tuple has a null token. The order of
			// AfflictionNames decides which affliction is shown.
			if (token == null) return;
			Color tone = AfflictionTone(token);
			Vector2 at = World(run.Player);
			float z = (float)Zoom;
			float half = z * (26 + 2 * Swing(4, 0));
			// The brackets sit half as far out vertically as horizontally.
			float wide = 0.5f * half;
			float reach = 7 * z, stroke = Math.Max(2, 2.5f * z);
			foreach (int sx in Sides)
				foreach (int sz in Sides)
				{
					Vector2 corner = at + new Vector2(sx * half, sz * wide);
					canvas.Line(corner, corner - new Vector2(sx * reach, 0), tone, stroke);
					canvas.Line(corner, corner - new Vector2(0, sz * reach * 0.7f), tone, stroke);
				}
			DroppedText(gloss, at + new Vector2(0, 24 * z + 14), 12, Vector2.One, Canvas.WithOpacity(Canvas.Bg, 0.8f), tone);
		}

		private void DrawRailGuns(TutorialCoach lesson)
		{
			// Seven guns on each side of the deck; one due to fire within three seconds warms up at the muzzle.
			foreach (int side in Sides) for (int n = 0; n < 7; n++)
			{
				Vec gun = DeckGuns.Position(side, n);
				// Left-side guns use slots 0 to 6 of LaneFiredAt and right-side guns use 7 to 13.
				// The value of since is negative while a shot is still scheduled.
				int i = (side < 0 ? 0 : 7) + n;
				double since = lesson.Elapsed - lesson.LaneFiredAt[i];
				DrawCannon(gun, new Vec(-side, 0), since, "gun");
				// Only guns due to fire within three seconds glow. A gun that has already fired
				// does not.
				if (since < 0 && since > -3) GlowRailMuzzle(gun, side, since);
			}
		}

		private void GlowRailMuzzle(Vec gun, int side, double since)
		{
			// As since climbs from -3 to 0, ready stays 0 until -2.5 and reaches 1 at firing. At
			// -1.25 it is 0.5.
			float ready = (float)Math.Clamp(1 + since / 2.5, 0, 1); // cold at 0, across 2.5s
			Vector2 muzzle = World(gun + new Vec(-16 * side, 0));
			Additive(() => canvas.Glow(muzzle, (float)((8 + 16 * ready) * Zoom), Canvas.WithOpacity(LampFlame, 0.2f + 0.5f * ready)));
		}

		/// <summary>A key written in chalk on a small slate that rocks gently.</summary>
		private void DrawChalkedKey(string action, Vector2 at)
		{
			string word = KeyName(action);
			float wide = Math.Max(30, canvas.Measure(word, ChevronsPerRing, true).X + 16);
			float rock = 3 * Math.Abs(Swing(3, 0)); // the board barely moves
			Rectangle slate = new((int)(at.X - wide / 2), (int)(at.Y - 15 - rock), (int)wide, 30);
			canvas.Rect(new Rectangle(slate.X + 2, slate.Y + 4, slate.Width, slate.Height), Canvas.WithOpacity(Color.Black, CrispSquashMost));
			canvas.Rect(slate, Canvas.WithOpacity(new Color(40, 52, 60), 0.85f));
			canvas.Border(slate, Chalk, 2);
			canvas.Rect(new Rectangle(slate.X + 3, slate.Bottom - 6, slate.Width - 6, 3), Canvas.WithOpacity(Chalk, 0.3f)); // chalk dust under it
			canvas.Text(word, new Vector2((float)slate.Center.X, slate.Center.Y - 1), 14, Chalk, true, true);
		}

		/// <summary>The lesson's overlay: the task slate and, while a line is being read, the speaker's card.
		/// Drawn in HUD space with the given transform.</summary>
		public void DrawLessonOverlay(Matrix transform)
		{
			// Both button rectangles are cleared every frame and set again only by a card that
			// shows its buttons, so no button outlives its card.
			SpeechNext = SpeechTry = Rectangle.Empty;
			TutorialCoach line = Lesson;
			if (line == null) return;
			canvas.Begin(transform);
			Rectangle banner = DrawTaskSlate(line);
			// Seconds left in the line's showing. The card's alpha is this value capped at 1, so
			// the card fades over the last second and is not drawn once the time runs out.
			double readFor = TutorialCoach.ReadingTime(line.Saying) + TutorialCoach.Linger - line.SaidFor;
			if (line.Saying.Length > 0 && readFor > 0) DrawWrenCard(line, (float)Math.Min(1, readFor), banner);
			canvas.End();
		}

		/// <summary>The words for an action's key: the movement wording for "move", otherwise whatever the
		/// game names the action's key.</summary>
		private string KeyName(string action)
			=> action == "move" ? MoveKeysLabel : ActionKey(action);

		public string Spoken(string line)
		{
			System.Text.StringBuilder written = new();
			int from = 0;
			// Each {action} marker becomes that action's key name, so "Press {dash}" reads "Press
			// " plus the dash key's name. A '{' with no '}' after it is copied as written, along
			// with everything that follows it.
			while (from < line.Length)
			{
				// An empty marker "{}" passes an empty action to KeyName. A second '{' inside a
				// marker becomes part of the action name.
				int open = line.IndexOf('{', from), shut = open < 0 ? -1 : line.IndexOf('}', open);
				if (shut < 0) { written.Append(line, from, line.Length - from); break; }  // no marker left
				written.Append(line, from, open - from);
				written.Append(KeyName(line[(open + 1)..shut]));
				from = shut + 1;
			}
			return written.ToString();
		}

		/// <summary>How much of the box the others cover, in square pixels, times the weight.</summary>
		private static int Hidden(Rectangle box, IEnumerable<Rectangle> others, int weight = 1)
			=> weight * others.Sum(other => { Rectangle cross = Rectangle.Intersect(box, other); return cross.Width * cross.Height; });

		/// <summary>The slate with the lesson's current task, at the top or the bottom of the view, whichever
		/// the HUD covers less. Returns its own rectangle.</summary>
		private Rectangle DrawTaskSlate(TutorialCoach lesson)
		{
			string task = Spoken(lesson.Objective);
			float tallest = canvas.Measure(task, ChevronsPerRing, true).Y;
			// The width is capped at 24 less than the view. Fit below trims text that runs longer.
			int wide = (int)Math.Min(ViewWidth - 24, canvas.Measure(task, ChevronsPerRing, true).X + 40);
			int high = (int)tallest + ChevronsPerRing;
			int left = (int)(ViewWidth / 2 - wide / 2);
			Rectangle top = new(left, 10, wide, high);
			Rectangle shelf = new(left, (int)ViewHeight - 10 - high, wide, high);
			// Overlaps are summed per HUD rectangle, so an area where HUD rectangles overlap each
			// other counts more than once. On a tie the strict comparison keeps the slate at the
			// top.
			Rectangle slate = Hidden(shelf, HudFootprint) < Hidden(top, HudFootprint) ? shelf : top;
			canvas.Rect(new Rectangle(slate.X + 2, slate.Y + 3, slate.Width, slate.Height), Canvas.WithOpacity(Color.Black, CrispSquashMost));
			canvas.Rect(slate, Canvas.WithOpacity(SlatePaper, 0.88f));
			canvas.Border(slate, Canvas.WithOpacity(WrenTeal, 0.9f), 2);
			Vector2 point = new(slate.X + 10, slate.Center.Y);
			Triangle(point - new Vector2(0, 5), point + new Vector2(8, 0), point + new Vector2(0, 5), ChalkGreen);
			canvas.Text(canvas.Fit(task, slate.Width - 34, ChevronsPerRing), new Vector2(slate.X + LaneStart, slate.Center.Y - tallest / 2), 14, SlateInk, true, false);
			return slate;
		}

		/// <summary>Breaks a line into rows no wider than the given measure.</summary>
		private List<string> BreakIntoRows(string text, int size, float limit)
		{
			// A word wider than the limit still gets a row of its own and is never split. Empty
			// text gives one empty row.
			List<string> rows = new(), words = new();
			foreach (string word in text.Split(' '))
			{
				if (words.Count > 0 && canvas.Measure(string.Join(' ', words) + " " + word, size, false).X > limit)
				{
					rows.Add(string.Join(' ', words));
					words.Clear();
				}
				words.Add(word);
			}
			if (words.Count > 0) rows.Add(string.Join(' ', words));
			return rows;
		}

		/// <summary>The rectangles the speech card should not land on: the task slate, the player's
		/// surroundings, the lesson's goal, the resonance lamps while they show, and the next path lamp.</summary>
		private List<Rectangle> CardAvoids(TutorialCoach lesson, Rectangle slate)
		{
			Rectangle Around(Vector2 p, int left, int up, int wide, int tall) => new((int)p.X - left, (int)p.Y - up, wide, tall);

			List<Rectangle> avoid = new() { slate };
			if (tracked is { } run)
			{
				// The avoided area above the player grows with the shot reach at the current zoom.
				int half = 80 + (int)(Zoom * ShotsReach);
				avoid.Add(Around(World(run.Player), 50, half, 100, half + 40));
			}
			if (lesson.Goal is Vec goal) avoid.Add(Around(World(goal), 40, 40, 80, 80));
			if (lesson.ResonanceLamps) for (int n = 0; n < 5; n++) avoid.Add(Around(World(ResonanceLampAt(n)), 20, 50, 40, 70));
			if (lesson.NextLight >= 0) avoid.Add(Around(World(lesson.Path[lesson.NextLight]), 30, 50, 60, 80));
			return avoid;
		}

		/// <summary>The speaker's reading card: the line typed out, an optional skip hint, her name above,
		/// and, when a choice is waiting (SpeechButtons), room for the Next and Let me try buttons in its
		/// footer.</summary>
		private void DrawWrenCard(TutorialCoach lesson, float alpha, Rectangle slate)
		{
			// The buttons appear only at full opacity, never while the card fades out.
			bool withButtons = SpeechButtons && alpha >= 1f;
			List<string> rows = BreakIntoRows(Spoken(lesson.Saying), 14, 260);
			float rowGap = 2 + canvas.Measure("|", 14).Y;
			List<string> asides = Anim.On("tutorial_skip_line") && lesson.Step == "walk" && !lesson.Finished
				? BreakIntoRows("Know the drill? Esc, then HOME, and your next run is the real fight.", 12, 260)
				: new();
			float sideGap = 2 + canvas.Measure("|", 12).Y;
			float wide = 20 + rows.Select(row => canvas.Measure(row, 14).X).Concat(asides.Select(row => canvas.Measure(row, 12).X)).DefaultIfEmpty(0).Max();
			float high = 20 + rows.Count * rowGap + (asides.Count > 0 ? 6 + asides.Count * sideGap : 0);
			if (withButtons) { wide = Math.Max(230, wide); high += 30; }
			Vector2 head = World(lesson.Wren);
			head.Y -= (float)(46 * Zoom);
			Rectangle spot = ChooseCardSpot(head, wide, high, CardAvoids(lesson, slate));
			DrawCardFace(spot, head, alpha);
			int reveal = (int)(lesson.SaidFor * TutorialCoach.TypeRate); // the typewriter
			int spent = 0;
			Color ink = Canvas.WithOpacity(SlateInk, alpha);
			float rowAt = spot.Y + 10;
			foreach (string row in rows)
			{
				int shown = reveal - spent;
				if (shown <= 0) break;
				canvas.Text(shown >= row.Length ? row : row[..shown], new Vector2(spot.X + 10, rowAt), 14, ink);
				// The +1 stands for the space BreakIntoRows dropped between rows, so the typed
				// count keeps matching the spoken text. With rows "Go to" and "the lamp", a reveal
				// of 7 shows "Go to" and "t".
				spent += row.Length + 1;
				rowAt += rowGap;
			}
			// The skip hint, fully typed, in teal under the line.
			float asideAt = spot.Y + 10 + rows.Count * rowGap + 6;
			foreach (string aside in asides) { canvas.Text(aside, new Vector2(spot.X + 10, asideAt), 12, Canvas.WithOpacity(WrenTeal, alpha)); asideAt += sideGap; }
			string by = TutorialCoach.Name.ToUpperInvariant();
			canvas.Text(by, new Vector2(spot.X + 8, spot.Y - 13), 12, Canvas.WithOpacity(Canvas.Bg, 0.85f * alpha), true);
			canvas.Text(by, new Vector2(spot.X + 7, spot.Y - 14), 12, Canvas.WithOpacity(WrenTeal, alpha), true);
			if (!withButtons) return;
			// The footer sits in the 30 pixels added to the card's height for buttons, 4 pixels
			// below the footer's top.
			int footAt = spot.Bottom - 30 + 4, footHigh = 20;
			SpeechNext = new Rectangle(spot.Right - 104, footAt, 96, footHigh);
			if (lesson.CanLetMeTry) SpeechTry = new Rectangle(spot.X + 8, footAt, 110, footHigh);
		}

		/// <summary>Where the reading card stands: of a few candidate places around her head and across the
		/// view, clamped inside it, the one whose body (with its name strip) covers the least of what to
		/// avoid, the HUD counting four times as much.</summary>
		private Rectangle ChooseCardSpot(Vector2 head, float wide, float tall, List<Rectangle> avoid)
		{
			// Math.Max keeps each clamp range valid when the card is wider or taller than the
			// view, since Math.Clamp throws when its minimum exceeds its maximum. The card then
			// pins to the left or top margin.
			float leftmost = 8, rightmost = Math.Max(leftmost, ViewWidth - wide - 8);
			float highest = 24, lowest = Math.Max(highest, ViewHeight - tall - 8);
			float middle = ViewWidth / 2 - wide / 2, shoulder = head.Y - 0.6f * tall;
			Vector2 right = new(head.X + 26, shoulder), left = new(head.X - 26 - wide, shoulder), below = new(head.X + 26, head.Y + 24), lower = new(head.X - 26 - wide, head.Y + 24);
			Vector2[] corners = [new(head.X - wide / 2, head.Y - tall - 18), right, left, below, lower, new(middle, 24), new(middle, ViewHeight * 0.62f)];
			IEnumerable<Rectangle> spots = corners.Select(corner => new Rectangle((int)Math.Clamp(corner.X, leftmost, rightmost), (int)Math.Clamp(corner.Y, highest, lowest), (int)wide, (int)tall));
			// The body reaches 16 pixels above the card to take in the name strip drawn at spot.Y
			// - 14. MinBy keeps the first of equal scores, so the order of the candidates decides
			// ties.
			return spots.MinBy(spot => { Rectangle body = new(spot.X, spot.Y - 16, spot.Width, spot.Height + 16); return Hidden(body, avoid) + Hidden(body, HudFootprint, 4); });
		}

		/// <summary>The card itself: a drop shadow, a teal frame, the paper face, and a tail pointing at her
		/// head unless the head sits right at the edge.</summary>
		private void DrawCardFace(Rectangle card, Vector2 head, float alpha)
		{
			Color ochre = Canvas.WithOpacity(WrenTeal, alpha), paper = Canvas.WithOpacity(SlatePaper, alpha);
			Vector2 hinge, across = Vector2.UnitY;
			// A head above or below the card puts the tail on that edge, kept 14 pixels from the
			// corners. Otherwise the tail goes on the right side when the head lies past it, and
			// on the left side in every other case.
			if (head.Y < card.Top || head.Y > card.Bottom)
			{
				(hinge.X, hinge.Y) = (Math.Clamp(head.X, card.Left + 14, card.Right - 14), head.Y < card.Top ? card.Top : card.Bottom);
				across = Vector2.UnitX;
			}
			else
			{
				hinge.X = head.X > card.Right ? card.Right : card.Left;
				hinge.Y = Math.Clamp(head.Y, card.Top + 10, card.Bottom - 10);
				across = Vector2.UnitY;
			}
			Vector2 pull = head - hinge;
			float reach = pull.Length();
			// A head within a pixel of the hinge gives no direction, which avoids dividing by
			// zero.
			Vector2 toward = reach < 1 ? Vector2.Zero : pull / reach;
			// The tail is at most 22 pixels long and stops 4 short of the head. Its seat sits 2
			// pixels inside the card edge.
			Vector2 nib = hinge + toward * Math.Min(reach - 4, 22), seat = hinge - 2 * toward;
			bool squared = reach > 6;
			Rectangle shadow = card, face = card;
			shadow.Offset(3, 4);
			face.Inflate(2, 2);
			canvas.Rect(shadow, Color.Black * (CrispSquashMost * alpha));
			if (squared) Triangle(nib, hinge + 9 * across, hinge - 9 * across, ochre);
			canvas.Rect(face, ochre);
			canvas.Rect(card, paper);
			// This paper triangle, drawn over the frame, hides the frame where the tail joins, so
			// the tail opens into the card.
			if (squared) Triangle(nib - 4 * toward, seat + 6 * across, seat - 6 * across, paper);
		}

		/// <summary>How long the duel has been over, the held finale time counted in once the fight is complete.</summary>
		private double SinceBroadside(Simulation fight)
		{
			double passed = fight.Elapsed - fight.DuelFinaleAt;
			return fight.Complete && finale > 0 ? passed + finale : passed;
		}

		/// <summary>The duel's ground: cracks in the deck from the third phase on, widening with each phase,
		/// and the tide walls.</summary>
		private void DrawDuelField(Simulation s)
		{
			// Phase index 2 gives cracks 4 wide, and phase 3 gives cracks 5 wide.
			if (s.PhaseIndex >= 2) DrawDeckCracks(2 + s.PhaseIndex);
			foreach (TideWall tide in s.DuelTides)
				DrawTide(tide);
		}

		/// <summary>A zigzag crack down each side of the deck.</summary>
		private void DrawDeckCracks(double width)
		{
			Color deep = new(15, 24, 30);
			foreach (int side in Sides)
			{
				Vec at = new(side * 35, -440);
				for (int n = 1; n < 12; n++)
				{
					// The crack alternates between 35 and 50 units from the centre line, in
					// 80-unit steps from -440 to 440.
					Vec next = new(side * (n % 2 == 0 ? 35 : 50), -440 + n * 80);
					Line(at, next, deep, width);
					at = next;
				}
			}
		}

		/// <summary>A tide wall: the safe gap shown while it forms, the wall on both sides of the gap with
		/// ripples, the gap's edges, and a label at the gap.</summary>
		private void DrawTide(TideWall tide)
		{
			// An Axis of 0 puts the first argument on X, and any other axis puts it on Y.
			Vec At(double along, double across) => tide.Axis != 0
				? new(across, along) : new(along, across);

			bool forming = tide.Age < tide.Delay; // the countdown before it becomes lethal
			// A Gap of 100 with a HalfGap of 40 spans 60 to 140.
			double half = tide.Gap - tide.HalfGap, halfSouth = tide.Gap + tide.HalfGap;
			if (forming)
				SafeGap([At(-520, half), At(520, half), At(520, halfSouth), At(-520, halfSouth)],
					0.5f + 0.5f * (float)Math.Clamp(tide.Age / tide.Delay, 0, 1));
			Color rail = forming ? (new(28, 49, 56)) : (new(30, 73, 91));
			Color water = forming ? (new(73, 143, 151)) : (Canvas.Sea);
			Color ripple = forming ? (new(66, 105, 112)) : (new(173, 242, 222));
			foreach ((double from, double to) in new[] { (-520.0, half), (halfSouth, 520.0) })
			{
				// A gap reaching past the deck's ±520 edge leaves no wall on that side.
				if (to <= from) continue;
				// The rail's width scales with zoom, while the water line stays 2 pixels wide.
				Line(At(tide.Position, from), At(tide.Position, to), rail, 24 * Zoom);
				Line(At(tide.Position, from), At(tide.Position, to), water, 2);
				// Ripples come every 26 units, starting 12 in and ending at least 8 short of the
				// segment's end. Each one slants 6 units toward tide.Sign.
				for (double run = from + 12; run < to - 8; run += 26)
					Line(At(tide.Position, run), At(tide.Position + tide.Sign * 6, run + 8), ripple, 1);
			}
			Line(At(-520, half), At(520, half), new(46, 90, 77), 1); // the gap's inner edges
			Line(At(-520, halfSouth), At(520, halfSouth), new(46, 90, 77), 1);

			Vector2 beside = World(At(tide.Position, tide.Gap));
			Callout("TIDE GAP", beside, 12, Canvas.Green, false, true);
		}
	}
}
