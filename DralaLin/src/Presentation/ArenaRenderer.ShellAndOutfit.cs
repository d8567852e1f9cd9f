using System;
using System.Collections.Generic;
using System.Linq;
using DralaLin.Core;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace DralaLin.Presentation;

public sealed partial class ArenaRenderer
{
	// ===================== Arts ======================

	/// <summary>An art was used: ring it out on screen, mark what it did, and play its sound.</summary>
	private void OnArt(ArtUse use)
	{
		Simulation state = wardTracked;
		LayerLookTuning look = LayerLook;
		artPulseAt = Time;
		switch (use.Art)
		{
			case "hush": RingOut(use.From, state.Arts?.HushRadius ?? 70, look.HushSeconds, Rgb(look.HushColor), 2); foreach (Bullet shot in use.Quieted) quieted.Add(new Quieted(shot.Pos, state.Catalog.Shots[shot.Kind].Radius, Rgb(state.Catalog.Shots[shot.Kind].Color), Time)); break;
			// The ring lasts as long as the streak that DrawArtMarks draws, so both fade together.
			case "recall": recallStreak = (use.From, use.To, Time); RingOut(use.To, 22, BeardDamping, Rgb(look.RecallColor), 1); break;
			case "crescendo": crescendoAt = Time; RingOut(WardCentre(state), ShellRadius(state) * MostGrowth, 0.5, Rgb(look.CrescendoColor), 2); break;
			case "feint": RingOut(use.From, 26, 0.35, Rgb(look.FeintColor), 1); break;
		}
		AudioEvent("art-" + use.Art, use.To);
	}

	/// <summary>A shot ricocheted: a four-line spark flicks off it where it bounced.</summary>
	private void OnRebound(Rebound bounce)
	{
		Simulation state = wardTracked;
		// Sparks are capped at 48, and any past the cap are dropped. The sound still plays.
		if (sparks.Count < 48) sparks.Add(new BounceSpark(bounce.Pos, Rgb(state.Catalog.Shots[bounce.Shot.Kind].Color), Time, fx.NextDouble() * Math.Tau));
		AudioEvent("ricochet-spark", bounce.Pos);
	}

	// ===================== The layered ward (drawn over the world) ==============

	/// <summary>Reach of the shell band — the scaled contact radius plus the tuning's padding.</summary>
	private double ShellRadius(Simulation s) => s.Encounter.ContactRadius * LayerLook.ShellScale
		+ LayerLook.ShellPadding;

	/// <summary>The shell plates on the FAR side of the Warden — drawn with the bullets, so
	/// fire passes over them; the near side is drawn in the front pass.</summary>
	private void DrawShellBack(Simulation s)
	{
		if (s.Rules.Ward?.Layers is null) return;
		DrawShellPlates(s, back: true);
	}

	/// <summary>The layered ward's overlay: the arts' marks, quieted shots and ricochet sparks,
	/// then the shell's near plates, the core knot while the ward is up, and the labels. The
	/// shell's back plates are drawn earlier, among the bullets.</summary>
	private void DrawWardLayers(Simulation s)
	{
		LayerLookTuning look = LayerLook;
		// Quieted shots and sparks belong to the ward-tracked simulation, so nothing is drawn over
		// any other.
		if (!ReferenceEquals(wardTracked, s)) return;
		// Pruning before drawing keeps each mark's age under its lifetime, so the "along" in
		// DrawQuieted and DrawSpark stays below 1 and their opacities never go negative.
		quieted.RemoveAll(q => Time - q.At >= look.QuietSeconds);
		sparks.RemoveAll(p => Time - p.At >= look.SparkSeconds);

		if (s.Arts != null) DrawArtMarks(s);
		foreach (Quieted q in quieted) DrawQuieted(q);
		foreach (BounceSpark p in sparks) DrawSpark(p);

		// A negative shellBrokeAt means no break has been recorded. With the ward off and no
		// break, there are no plates, knot or labels to show.
		if (s.Rules.Ward?.Layers is null || (!s.WardOn && shellBrokeAt < 0)) return;
		DrawShellPlates(s, back: false);
		if (s.WardOn && !s.WardBroken && s.Countdown <= 0) DrawCoreKnot(s);
		DrawLayerLabels(s);
	}

	/// <summary>Plates drawn at depths: back plates under the bullets, near ones over the
	/// Warden. Each plate lights by its share of the shell; when the shell breaks they all
	/// drop away together, fading as they go. A fresh mend flashes them in the mend colour.</summary>
	private void DrawShellPlates(Simulation s, bool back)
	{
		LayerLookTuning look = LayerLook;
		double fallen = Time - shellBrokeAt;
		// The fall only plays while the results count still matches the one recorded at the break;
		// once another result is added, the plates stop drawing as falling.
		bool falling = fallen >= 0 && fallen < look.FallSeconds && shellBrokeResult == s.Results.Count;
		// Outside a fall, plates show only while the shell holds and the countdown has run out.
		if (!falling && (!s.ShellHolds || s.Countdown > 0)) return;

		Color ink = ShellColor;
		Vector2 middle = World(WardCentre(s));
		float deep = (float)(ShellRadius(s) * Zoom), width = deep * 0.5f;
		float band = Math.Max(3f, (float)(5 * Zoom)), tall = Math.Max(4f, (float)(6 * Zoom));
		int count = Math.Max(4, look.Plates);
		// While falling, the frozen fallingShare is used instead of the live shell. The 1e-9 floor
		// keeps a zero ShellMax from dividing by zero.
		double lit = falling ? fallingShare : s.Shell / Math.Max(1e-9, s.ShellMax);
		double fall = falling ? fallen / look.FallSeconds : 0;        // 0 .. 1
		// Fade and drop both go with the square of progress. Halfway through the fall, plates are
		// at 0.75 opacity and have dropped 15 px at zoom 1.
		float hang = (float)(1 - fall * fall);                        // plates fade out
		bool mended = mendedShell && Time - mendedAt < 0.35;

		for (int i = 0; i < count; i++)
		{
			double from = Math.Tau * i / count + look.PlateGap / 2;
			double to = Math.Tau * (i + 1) / count - look.PlateGap / 2;
			// A negative sine puts the plate's middle on the upper half of the screen, behind the
			// Warden. Each plate passes this test in exactly one of the two passes, so none is
			// drawn twice.
			bool hasBack = Math.Sin((from + to) / 2) < 0;             // nearer the top of screen
			if (hasBack != back) continue;
			// this plate's own share of the shell
			double plate = Math.Clamp(lit * count - i, 0, 1);
			Vector2 drift = new Vector2(0, (float)(fall * fall * 60 * Zoom)); // down as it falls
			// Dark plates show as a faint 0.22 outline, partly lit ones at 0.55 and full ones at
			// 0.85, all scaled by the fall's fade.
			Color tint = plate <= 0 ? Canvas.WithOpacity(ink, 0.22f * hang) :
				Canvas.WithOpacity(mended ? Rgb(look.MendColor) : ink, (float)((plate < 1 ? 0.55 : 0.85) * hang));
			DrawPlate(middle + drift, deep, width, tall, band, from, to, tint, plate, hasBack);
		}
	}

	/// <summary>One plate: a short arc band of the shell, filled while lit; a plate only partly
	/// lit carries a dark seam down its middle as the crack tell.</summary>
	private void DrawPlate(Vector2 centre, float radius, float deep, float band, float tall,
		double from, double to, Color ink, double lit, bool behind)
	{
		// The top edge fills slots 0–5 and the bottom edge fills 11 down to 6, so the outline runs
		// round the band without crossing itself.
		Span<Vector2> outline = stackalloc Vector2[12];
		foreach (int i in Enumerable.Range(0, 6))
		{
			Vector2 arc = Around(centre, double.Lerp(from, to, i / 5.0), radius, deep);
			outline[i] = arc + new Vector2(0, -tall - band * 0.5f);
			outline[11 - i] = arc + new Vector2(0, band * 0.5f - tall);
		}
		// Back plates fill at 70% of the tint's own alpha, so they read as behind the near ones.
		if (lit > 0) canvas.FillPolygon(outline, behind ? Canvas.WithOpacity(ink, ink.A / 255f * 0.7f) : ink);
		canvas.Polygon(outline, Color.Lerp(ink, Color.White, lit > 0 ? 0.35f : 0f));
		if (lit > 0 && lit < 1) // crack tell: a dark seam down the middle of a partly lit plate
		{
			Vector2 seam = Around(centre, (from + to) / 2, radius, deep) + new Vector2(0, -tall);
			canvas.Line(seam + new Vector2(-2, -band * 0.5f), seam + new Vector2(2, band * 0.5f), Canvas.WithOpacity(Canvas.Bg, 0.9f));
		}
	}

	/// <summary>The core: two spinning wedges over the Warden that glow and pulse once the
	/// shell is down, ringed by the ward's charge.</summary>
	private void DrawCoreKnot(Simulation s)
	{
		LayerLookTuning look = LayerLook;
		Color tone = CoreColor;
		Vector2 at = World(WardCentre(s));
		float size = Math.Max(7f, (float)(look.KnotSize * Zoom));
		bool pulse = !s.ShellHolds;
		double spin = Time * look.KnotSpin;
		double beats = Math.Sin(7.5398223686155035 * Time); // 1.2 beats a second
		// The pulse swings the wedges between 0.7 and 1.0 of their size. Without the pulse they
		// stay at full size.
		float beat = pulse ? 0.85f + 0.15f * (float)beats : 1f;
		if (pulse) Additive(() => canvas.Glow(at, size * 2.6f * beat, Canvas.WithOpacity(tone, 0.35f)));
		foreach (double turn in new[] { 0.0, Math.PI }) // two interlocked spinning wedges
		{
			Vector2[] wedge = Triangle(at, spin + turn, size * beat);
			if (pulse) canvas.FillPolygon(wedge, Canvas.WithOpacity(tone, 0.55f));
			canvas.Polygon(wedge, Canvas.WithOpacity(Color.Lerp(tone, Color.White, pulse ? 0.3f : 0f), pulse ? 1f : 0.35f));
		}
		// the ward's charge as a ring; full while the shell holds
		double span = Math.Max(1e-9, s.WardMax - s.ShellMax);
		double charged = s.ShellHolds ? 1 : Math.Clamp(s.Ward / span, 0, 1);
		bool sealing = !mendedShell && Time - mendedAt < 0.35; // shows the mend colour just after a mend
		// while hungering, the ring breathes
		float sing = s.Hungering && pulse
			? (float)(JonesSprays + FloatBreath * Math.Sin(Time * Math.Tau * HeldHigh)) : 1;
		Color ring = sealing ? Rgb(look.MendColor) : Canvas.WithOpacity(tone, (pulse ? 0.9f : 0.3f) * sing);
		canvas.Arc(at, size * 1.7f, -Math.PI / 2, -Math.PI / 2 + Math.Tau * charged, ring, (float)Math.Max(1.5, 2 * Zoom));
		// the crescendo — a brief gold flare as the ward flips open
		double flip = Time - crescendoAt;
		// The flare grows from three times the knot size and fades to nothing over FloatBreath
		// seconds after the crescendo.
		if (flip >= 0 && flip < FloatBreath)
			Additive(() => canvas.Glow(at, size * (3f + (float)flip * 8), Canvas.WithOpacity(Rgb(look.CrescendoColor),
				(float)(JonesSprays * (1 - flip / FloatBreath)))));
	}

	/// <summary>Three vertices of a triangle around a middle, pointing up at turn 0.</summary>
	private static Vector2[] Triangle(Vector2 middle, double turn, float reach) =>
		Enumerable.Range(0, 3).Select(corner => middle +
			Toward(turn - Math.PI / 2 + corner * Math.Tau / 3) * reach).ToArray();

	/// <summary>A unit vector at an angle (0 points along +X).</summary>
	private static Vector2 Toward(double angle) =>
		new((float)Math.Cos(angle), (float)Math.Sin(angle));

	/// <summary>The words over the ward: "SHELL BROKEN" rising off the shatter, then a brief
	/// resonance count under the core once the shell is down. Screens without a ward never
	/// reach this at all.</summary>
	private void DrawLayerLabels(Simulation s)
	{
		LayerLookTuning look = LayerLook;
		double broken = Time - shellBrokeAt;
		if (broken >= 0 && broken < look.LabelSeconds && shellBrokeResult == s.Results.Count)
		{
			double along = broken / look.LabelSeconds;
			// The label fades in over the first tenth of its time and fades out from WardenSinks
			// to the end.
			float fade = (float)(Measures.Smoothstep(0, 0.1, along) * (1 - Measures.Smoothstep(WardenSinks, 1, along)));
			Vector2 high = World(WardCentre(s)) + new Vector2(0,
				(float)(-ShellRadius(s) * Zoom * 0.5 - 26 - 8 * along));     // rises off the shatter
			canvas.Text("SHELL BROKEN", high + new Vector2(1, 2), ChevronsPerRing, Canvas.WithOpacity(Canvas.Bg, fade), center: true);
			canvas.Text("SHELL BROKEN", high, ChevronsPerRing, Canvas.WithOpacity(ShellColor, fade), center: true);
		}
		double glanced = Time - glancedAt;
		// The resonance count shows only while the ward is up and the shell is down.
		if (glanced >= 0 && glanced < JonesSprays && s.WardOn && !s.ShellHolds)
		{
			float fade = (float)(1 - glanced / JonesSprays);
			Vector2 low = World(WardCentre(s)) + new Vector2(0, Math.Max(7f, (float)(LayerLook.KnotSize * Zoom)) * 2.4f + 6);
			canvas.Text($"RESONANCE {glanceNeeds}", low, 12, Canvas.WithOpacity(Rgb(look.GlanceColor), fade), center: true);
		}
	}

	// ===================== Art marks =====================

	/// <summary>The arts' marks: the laid Recall spot, the streak of a recall just taken, and
	/// the Feint's likeness while it lasts.</summary>
	private void DrawArtMarks(Simulation s)
	{
		LayerLookTuning look = LayerLook;
		// The recall footprint shows only while ArtFull holds.
		if (s.RecallSpot is { } mark) { if (s.ArtFull) DrawFootprint(mark, Rgb(look.RecallColor)); }
		double streak = Time - recallStreak.At;
		if (streak >= 0 && streak < BeardDamping)
			for (int i = 0; i < 6; i++)
			{
				double along = i / 5.0;
				// Dots nearer the recall's destination start brighter, and the whole streak dims
				// as it ages. Six dots cover both ends.
				float lit = (float)((1 - streak / BeardDamping) * (BeardDamping + WardenSinks * along));
				Vector2 spot = World(recallStreak.From.Lerp(recallStreak.To, along));
				canvas.Rect(new Rectangle((int)spot.X - 1, (int)spot.Y - 1, 3, 3), Canvas.WithOpacity(Rgb(look.RecallColor), lit));
			}
		if (s.FeintTime > 0) DrawLikeness(s);
	}

	/// <summary>The recall mark: a ring of motes circling a pair of footprints.</summary>
	private void DrawFootprint(Vec spot, Color tint)
	{
		Vector2 mark = World(spot);
		float scale = (float)Zoom;
		foreach (int i in Enumerable.Range(0, 12))
		{
			Vector2 mote = Around(mark, Time * 0.5 + i * Math.Tau / 12, 10 * scale, 4.5f * scale);
			canvas.Rect(new Rectangle((int)mote.X, (int)mote.Y, 1, 1), Canvas.WithOpacity(tint, 0.8f));
		}
		canvas.Ellipse(mark + new Vector2(-2.5f, -0.5f) * scale, 1.6f * scale, 2.6f * scale, Canvas.WithOpacity(tint, 0.7f));
		canvas.Ellipse(mark + new Vector2(2.5f, 0.5f) * scale, 1.6f * scale, 2.6f * scale, Canvas.WithOpacity(tint, 0.7f));
	}

	/// <summary>The Feint's likeness: an orbit of dashes and a tinted copy of the player's body
	/// at the feint spot, fading over its last half second.</summary>
	private void DrawLikeness(Simulation s)
	{
		LayerLookTuning look = LayerLook;
		Color tint = Rgb(look.FeintColor);
		// The likeness stays full until half a second remains. At 0.25 s left it is at half
		// strength.
		double lit = Math.Clamp(s.FeintTime / 0.5, 0, 1);
		Vector2 at = World(s.FeintAt);
		float reach = (float)(14 * Zoom), thin = (float)(6 * Zoom);
		foreach (int i in Enumerable.Range(0, 8)) // an orbit of dashes
		{
			double step = Time * 1.5 + i * Math.Tau / 8;
			canvas.Line(Around(at, step, reach, thin), Around(at, step + FloatBreath, reach, thin), Canvas.WithOpacity(tint, (float)(WardenSinks * lit)));
		}
		string body = PlayerPrefix(false);
		Sprite(body, 0, s.FeintAt, new Vec(0, 1), 3, look.LikenessOpacity * lit, null, tint);
	}

	private void DrawQuieted(Quieted q)
	{
		double along = (Time - q.At) / LayerLook.QuietSeconds;
		canvas.Circle(World(q.Pos), (float)((q.Reach + 2 + 4 * along) * Zoom), Canvas.WithOpacity(q.Tint, (float)(HeldHigh * (1 - along))), 1);
	}

	/// <summary>Four lines flicking off a bounce and fading, outward.</summary>
	private void DrawSpark(BounceSpark p)
	{
		double along = (Time - p.At) / LayerLook.SparkSeconds;
		Vector2 middle = World(p.Pos);
		float reach = (float)((3 + 7 * along) * Zoom);
		foreach (double step in new[] { 0.0, Math.PI / 2, Math.PI, 3 * Math.PI / 2 })
		{
			Vector2 way = Toward(p.Turn + step);
			canvas.Line(middle + way * reach * 0.4f, middle + way * reach, Canvas.WithOpacity(p.Tint, (float)(1 - along)));
		}
	}

	// ===================== Outfits & familiars (cosmetic only) =====================

	// Outfit tuning, read from the current tunables on every use.
	private static OutfitLookTuning OutfitLook => Tunables.Current.Outfits;

	// The player's shadow ink at the outfit tuning's opacity.
	private static Color PlayerShadow => Canvas.WithOpacity(PlayerShadowInk, (float)OutfitLook.ShadowAlpha);

	/// <summary>The facing shown for a number of quarter turns.</summary>
	private static string PreviewView(int quarterTurns) => (quarterTurns % 4) switch
	{ 0 => "down", 1 => "right", 2 => "up", _ => "left" };

	/// <summary>Tiny garb shrinks the body by the tuning's size; any other garb draws at full scale.</summary>
	private float BodyScale(Outfit look) => look.Garb == "garb_tiny" ? (float)OutfitLook.TinySize : 1;

	// A garb with its own walk/hit frames uses them; no garb, tiny garb, or a garb without
	// frames uses the generic body.
	private string BodyPrefix(Outfit look, bool hit)
	{
		string generic = hit ? "player/hit" : "player/walk";
		if (look.Garb is "" or "garb_tiny") return generic;
		string garb = canvas.Join(canvas.Join("garb", look.Garb), hit ? "hit" : "walk");
		// A garb with no frames of its own falls back to the generic body.
		return canvas.FrameCount(garb) > 0 ? garb : generic;
	}

	private string PlayerPrefix(bool hit) => BodyPrefix(Outfit, hit);

	/// <summary>Whether the familiar animates; the "familiar_motion" switch turns it off for a
	/// steady pose.</summary>
	private bool FamiliarMotion => anim.On("familiar_motion");

	/// <summary>Flap rate for a familiar; 3 when it has no rate of its own.</summary>
	private static double FamiliarRate(string? id) => id != null && FamiliarRates.TryGetValue(id, out double rate) ? rate : 3;

	/// <summary>How many void motes show at a given aura heat: five, more as it heats, and four
	/// extra at a full chain.</summary>
	private static int VoidMotes(double heat, bool max) => 5 + (int)(9 * heat) + (max ? 4 : 0);

	private void ResetOutfit(Simulation s)
	{
		ResetCosmetics(s);
		voidLive = 0;
		outfitSim = s;
		auraHeat = auraTarget = 0;
		auraChain = 0;
		// −100 puts these moments far in the past, so no "just peaked" or "just dodged" effect
		// fires at the start.
		auraPeakAt = -100;
		familiarPos = s.Player + new Vec(-20, 10);
		familiarVel = default;
		lastDodgeAt = -100;
		// Seeding from the new simulation's last graze stops an earlier graze from reading as a
		// fresh dodge.
		seenGrazeTime = s.LastGrazeTime;
		famBob = famFlap = 0;
		famExcite = famRest = 0;
		ResetAuras();
	}

	private void AnimateOutfit(Simulation s, double dt)
	{
		// A different simulation resets the outfit state, so aura heat and the familiar don't
		// carry over.
		if (!ReferenceEquals(outfitSim, s)) ResetOutfit(s);
		OutfitLookTuning look = OutfitLook;
		// a fresh graze counts as a dodge, and the dodge chain drives the aura's heat
		double grazed = s.LastGrazeTime;
		// Only a strictly later graze time counts as a dodge.
		if (grazed > seenGrazeTime) lastDodgeAt = Time;
		seenGrazeTime = grazed;
		auraChain = s.DodgeChain;
		WarmAura(s.DodgeChain, dt, look);
		// void motes follow the aura's heat; new ones are stamped with their birth time
		int want = auraHeat > 0.01 ? Math.Min(voidBorn.Length, VoidMotes(auraHeat, auraChain >= Math.Max(1, look.AuraFullChain))) : 0;
		// Only newly added motes get a birth time; the ones already showing keep theirs. Motes
		// past a shrunk count are dropped, and they are stamped afresh if the count grows back.
		for (int i = voidLive; i < want; i++) voidBorn[i] = Time;
		voidLive = want;
		AnimateCosmetics(s);
		AnimateAuras(s);
		if (Outfit.Familiar != "") FollowPlayer(s, dt, look);
	}

	private void WarmAura(int chain, double dt, OutfitLookTuning look)
	{
		// Heat is the share of a full chain, capped at 1. With AuraFullChain 10, a chain of 4
		// gives 0.4. The floor of 1 keeps a zero setting from dividing by zero.
		auraTarget = Math.Min(1, (double)chain / Math.Max(1, look.AuraFullChain));
		if (auraTarget > auraHeat)
		{
			// The exponential step does not depend on frame rate. With a rise of 5 at 60 fps, each
			// frame closes about 8% of the gap.
			double step = 1 - Math.Exp(-dt * look.AuraRise);
			auraHeat += (auraTarget - auraHeat) * step;
		}
		// rise quick, fade slow — a fade of zero or less drops straight to the target
		else if (look.AuraFade <= 0) auraHeat = auraTarget;
		else auraHeat = Math.Max(auraTarget, auraHeat - dt / look.AuraFade);
	}

	private void FollowPlayer(Simulation s, double dt, OutfitLookTuning look)
	{
		// With no heading, the follow point is worked out as if the player faces down.
		Vec heading = PlayerHeading.LengthSquared > 0 ? PlayerHeading.Normalized : new Vec(0, 1);
		Vec goal = s.Player - heading * look.FamiliarTrail + heading.Rotate(Math.PI / 2) * look.FamiliarSide;
		Vec spring = (goal - familiarPos) * look.FamiliarFollow; // critically-ish damped chase
		// Velocity decays by e^(−6·dt) while the spring toward the goal adds to it, so the
		// familiar chases without oscillating for long.
		familiarVel = familiarVel * Math.Exp(-dt * 6) + spring * dt * 6;
		familiarPos += familiarVel * dt;
		// the familiar's excitement follows the dodge chain
		float excite = (float)Math.Min(1, (double)auraChain / Math.Max(1, look.AuraFullChain));
		float ease = (float)(1 - Math.Exp(-3 * dt));
		famExcite += (excite - famExcite) * ease;
		famBob += dt * UnravelGone * (1 + famExcite);
		famFlap += dt * FamiliarRate(Outfit.Familiar) * (1 + HeldHigh * famExcite);
		// Still means the player isn't moving and the familiar's speed is under 5.
		bool still = !Moving && familiarVel.LengthSquared < 25;
		// Rest builds over half a second of stillness and drains in a fifth of a second once
		// moving.
		famRest = still ? Math.Min(1, famRest + (float)dt / 0.5f) : Math.Max(0, famRest - (float)dt / 0.2f);
	}

	private void FadeOutfit(double dt)
	{
		// Here the fade is floored at 0.05 s, so a zero or negative fade still divides safely;
		// WarmAura instead snaps to the target.
		auraHeat = Math.Max(0, auraHeat - dt / Math.Max(0.05, OutfitLook.AuraFade));
		FadeCosmetics(dt);
	}

	/// <summary>Random unit directions from the presentation's own random source.</summary>
	private IEnumerable<Vec> RolledWays(int count)
	{
		for (int rolled = 0; rolled < count; rolled++)
			yield return Vec.Direction(Math.Tau * fx.NextDouble());
	}

	/// <summary>The frost aura bursts ice stars off the player when a dodge chain of three or
	/// more breaks, unless flashing is reduced.</summary>
	private void OnChainBroken(ChainBreak e)
	{
		// The burst is skipped for chains under three, with no tracked simulation, or with reduced
		// flashing on.
		if (Outfit.Aura != "aura_frost" || e.Length < 3 || tracked == null || ReducedFlash) return;
		Color iceBurst = new(220, 240, 255);
		foreach (Vec way in RolledWays(10))
			Throw(Bit.Star, iceBurst, tracked.Player + way * 10,
				way * 90, 0.5, RimTurn, 18, 300);
	}

	private void DrawFamiliarLayer(Simulation s)
	{
		if (Outfit.Familiar == "" || !ReferenceEquals(outfitSim, s)) return;
		// The familiar faces its own motion above a speed of 2; slower than that, it faces where
		// the player heads.
		Vec face = familiarVel.LengthSquared > 4 ? familiarVel : PlayerHeading;
		familiarResting = !Moving && familiarVel.LengthSquared < 25;
		familiarSet = FullSet;
		SetPetEcho();
		string familiar = Outfit.Familiar;
		Vector2 at = World(familiarPos);
		float zoom = (float)Zoom;
		bool faceRight = face.Rotate(Rotation).X >= 0;
		double time = Time;
		// This heat comes straight from the chain, not from the smoothed auraHeat.
		double heat = Math.Min(1, (double)auraChain / Math.Max(1, OutfitLook.AuraFullChain));
		double peak = Time - auraPeakAt; // the aura's brightest beat
		ArenaRenderer.FamiliarPose? frames = FamiliarMotion
			? new ArenaRenderer.FamiliarPose(famBob, famFlap, famExcite, famRest) : null;
		DrawFamiliar(familiar, at, zoom, faceRight, time, heat, peak, frames);
		// The echo flag is cleared after each draw, so it doesn't carry into the next frame.
		petEcho = false;
	}

	/// <summary>The aura's layer behind the player's sprite; <see cref="DrawAuraOver"/> draws
	/// its front.</summary>
	private void DrawAuraUnder(Simulation s) => DrawArenaAura(s, false);

	private void DrawAuraOver(Simulation s) => DrawArenaAura(s, true);

	private void DrawArenaAura(Simulation s, bool front)
	{
		string aura = Outfit.Aura;
		if (aura.Length > 0)
			DrawAura(aura, World(s.Player), (float)Zoom, Time, auraHeat, auraChain, front,
				Time - auraPeakAt, live: true);
	}

	private static Vector2 FeetOf(SpriteArt art) => new Vector2(art.Width * 0.5f, art.Height);

	private void DrawCrestOn(Vector2 feet, float zoom, Vector2 stretch, string facing, string crest,
		float alpha = 1f, double heat = -1)
	{
		if (crest == "") return;
		string prefix = canvas.Join(canvas.Join("crest", crest), facing);
		SpriteArt? headgear = canvas.Has(prefix) ? canvas.Texture(prefix) : null;
		if (headgear == null) return;
		(float wide, float high) = CrestAnchor(crest, facing);
		// anchored at the crest's own bottom middle so frames of any size sit on the head
		Vector2 foot = FeetOf(headgear);
		// Anchor steps are three sprite pixels measured from 36 above the feet. A High of 4 puts
		// the crest 24 px up at zoom 1.
		Vector2 top = feet + new Vector2(wide * 3 * stretch.X * zoom, (-36f + high * 3) * stretch.Y * zoom);
		// A negative heat means "use the live aura heat"; callers pass their own value to override
		// it.
		double charge = heat < 0 ? auraHeat : heat;
		// the halo bobs, lifts just after a dodge, and carries its rays
		bool vigil = crest == "crest_halo";
		if (vigil)
		{
			// The halo bobs by 1.5 × zoom and lifts a further 3 × zoom for FloatBreath seconds
			// after a dodge.
			top.Y -= (float)(Math.Sin(Time * GangwayPause) * 1.5 * zoom + (Time - lastDodgeAt < FloatBreath ? 3 * zoom : 0));
			HaloRays(top - new Vector2(0, headgear.Height * zoom * stretch.X * 0.5f), zoom * stretch.X, alpha);
		}
		canvas.Image(prefix, top, zoom * stretch.X, 0, Canvas.WithOpacity(Color.White, alpha), foot);
		if (crest == "crest_circlet") // the circlet's rays follow the aura's heat
			CircletRays(top - new Vector2(0, headgear.Height * zoom * stretch.X * 0.7f), zoom * stretch.X, (float)charge, alpha);
		string glow = canvas.GlowKey(prefix);
		if (!canvas.Has(glow)) return;
		float bright = vigil
			? (float)(0.35 + TentacleRise * Math.Clamp(1 - (Time - lastDodgeAt) / 0.5, 0, 1))
			: CrestGlow(crest, charge);
		Additive(() => canvas.Image(glow, top, zoom * stretch.X, 0,
			Color.White * bright * alpha, foot));
	}

	/// <summary>The halo's twelve rays: thin gold lines that breathe out of step with one
	/// another and kick outward just after a dodge.</summary>
	private void HaloRays(Vector2 centre, float zoom, float alpha)
	{
		double since = Time - lastDodgeAt;
		// The rays' kick is 1 at the dodge and drops to 0 by JonesSprays seconds after it.
		float lift = since >= JonesSprays ? 0 : since <= 0 ? 1 : (float)(1 - since / JonesSprays);
		float thin = Math.Max(1f, 0.6f * zoom);
		Additive(() =>
		{
			foreach (int ray in Enumerable.Range(0, 12))
			{
				// GoldWhole offsets each ray's phase, so the rays breathe out of step with one
				// another.
				float breath = 0.5f + 0.5f * (float)Math.Sin(Time * 2.4 + ray * GoldWhole);
				Vector2 way = Around(Vector2.Zero, Math.Tau * ray / 12 + Time * 0.15, 1f, 0.42f);
				float inner = (12f + 1.5f * breath) * zoom;
				float outer = inner + (4f + 5f * breath + 6 * lift) * zoom;
				canvas.Line(centre + way * inner, centre + way * outer, Canvas.WithOpacity(SaintRay, (0.1f + 0.16f * breath + CrispSquashMost * lift) * alpha), thin);
			}
		});
	}

	/// <summary>The pale gold of the halo's rays.</summary>
	private static Color SaintRay => new(255, 226, 130);

	/// <summary>Where each crest sits on its wearer's head, in steps of three sprite pixels from
	/// a spot 36 pixels over the feet (a larger High sits lower). The glow is drawn over the same
	/// spot in the add pass, so the two always agree.</summary>
	private static (float Wide, float High) CrestAnchor(string crest, string facing) => crest switch
	{
		"crest_tricorn" => (0, 4),
		"crest_blossom" => (0, 4),
		"crest_halo" => (0, -2),
		"crest_horns" => facing switch
		{
			"right" => (-1, 4),
			"left" => (1, 4),
			_ => (0, 4),
		},
		"crest_fox" => facing switch
		{
			"down" => (2.5f, 3),
			"up" => (-2.5f, 3),
			"right" => (-2f, 1),
			_ => (1.5f, 4),
		},
		"crest_spires" => (0, 4),
		"crest_circlet" => (0, 4),
		"crest_sigils" => (0, 3),
		"crest_omens" => (0, -2),
		"crest_pumpkin" => (0, 4),
		_ => (0, 1),
	};
}
