/*
 * Draws the player's worn cosmetics into the arena in two passes. DrawCosmeticsUnder handles floor
 * garb effects, trail marks, graze bursts and the finisher. DrawCosmeticsMid handles the full-set
 * glow and flourish emblem above the head. Both passes return early unless the simulation is the
 * outfit's own and menu scenery is not being drawn. Both scale the canvas opacity by CosmeticDim
 * and restore it in a finally block. Trail marks become world points with an age from 0 (fresh) to
 * 1 (gone) before DrawTrailMarks styles them by trail id. Graze bursts are driven by a normalised
 * time that DrawGrazeBurst accepts up to 1.4.
 */
using DralaLin.Core;

using Microsoft.Xna.Framework;
using static DralaLin.Presentation.ArenaRenderer;

namespace DralaLin.Presentation;

public sealed partial class ArenaRenderer {

    /// <summary>
    /// Draws the lower cosmetic pass for simulation s, but only when s is the simulation the outfit
    /// was set up for.
    /// </summary>
    void DrawCosmeticsUnder(Simulation s) {
        if (this.outfitSim != s || drawingMenuScenery) {
            return;
        }

        // A dim of zero or below draws nothing and leaves the opacity untouched; otherwise every
        // draw below is multiplied by dim.
        float dim = this.CosmeticDim;
        if (dim <= 0) {
            return;
        }
        // The opacity is saved here and restored in finally, so the early returns for cardOnly and
        // FinisherV2 still put it back.
        float prev = this.canvas.Opacity;
        this.canvas.Opacity = prev * dim;
        try {
            Vector2 feet = this.World(s.Player);
            float zoom = (float)this.Zoom;
            // Floor garb effects are anchored at the feet, the same point the trail is measured
            // against.
            Vector2 ground = feet;

            if (this.Outfit.Garb == "garb_shroud" && this.Shows(CardPart.GarbFloor)) {
                ShroudMist(ground, zoom, this.Time, (float)this.auraHeat);
            }
            if (this.Outfit.Garb == "garb_coral" && this.Shows(CardPart.GarbFloor)) {
                CoralDrips(ground, zoom, this.Time);
            }

            //  The owned trail: footprints at their own walk positions, so the player leaves them behind
            if (TrailOf(this.Outfit) is not "" and var trailId
                && this.trailMarks.Count > 0 && this.TrailOn && this.Shows(CardPart.GarbFloor)) {
                // The list is rebuilt each frame from trailMarks. With TrailV2, age comes from
                // TrailFade. Otherwise it is time since birth over TrailSeconds, clamped to 0..1:
                // a mark born 1.5 s ago with TrailSeconds 3 gets age 0.5.
                List<(Vector2 At, float Age, float Heat, int Seed)> marks = new(this.trailMarks.Count);
                foreach (TrailMark m in this.trailMarks) {
                    marks.Add((this.World(m.At), TrailV2 ? (float)TrailFade(m)
                        : (float)Math.Clamp((this.Time - m.Born) / CosmeticLook.TrailSeconds, 0, 1), m.Heat, m.Seed));
                }
                // The overall trail alpha follows the same switch, TrailOpacity under TrailV2 and
                // TrailAlpha otherwise.
                DrawTrailMarks(trailId, marks, feet, zoom, (float)(TrailV2 ? CosmeticLook.TrailOpacity : CosmeticLook.TrailAlpha), this.FullSet, s);
            }

            if (this.Shows(CardPart.Burst)) {
                foreach (GrazePop pop in this.grazePops) {
                    // t is elapsed time in burst lengths and can run past 1; DrawGrazeBurst
                    // ignores anything outside 0..1.4.
                    float t = (float)((this.Time - pop.Born) / CosmeticLook.BurstSeconds);
                    this.DrawGrazeBurst(pop.Id, this.World(pop.At), this.World(pop.Player), zoom, t,
                        pop.Peak, pop.Chain, this.Dir(pop.Dir), 1f, s.Arts?.Chosen.Id);
                }
            }
            // In card-only mode the finisher is skipped; the finally block still restores opacity.
            if (this.cardOnly is not null) {
                return;
            }
            if (this.FinisherV2) {
                this.DrawWorldFinisher(zoom);
                return;
            }
            // The finisher tuple deconstructs to set, position, peak and start. The peak is
            // converted to screen size with Zoom, and progress is elapsed time over
            // FinisherSeconds.
            if (this.finisherFx is var (fSet, fAt, fPeak, fStart)) {
                DrawFinisher(fSet, this.World(fAt), (float)(fPeak * this.Zoom), zoom, (float)((this.Time - fStart) / CosmeticLook.FinisherSeconds), WardColor);
            }
        } finally {
            this.canvas.Opacity = prev;
        }
    }

    /// <summary>
    /// Draws the middle cosmetic pass, which only has content when a full set is worn, under the
    /// same gating and opacity scaling as the lower pass.
    /// </summary>
    void DrawCosmeticsMid(Simulation s) {
        if (this.outfitSim != s || drawingMenuScenery) {
            return;
        }

        float dim = this.CosmeticDim;
        if (dim <= 0) {
            return;
        }
        float prev = this.canvas.Opacity;
        this.canvas.Opacity = prev * dim;
        try {
        float zoom = (float)this.Zoom;
        string full = this.FullSet;
        // With no full set there is nothing to draw; returning inside try still restores the
        // opacity.
        if (full == "") {
            return;
        }
        Vector2 head = this.World(s.Player);
        // The head point is 48 units above the feet, scaled by zoom.
        head.Y -= 48 * zoom;

        if (full == "soulfire") {
            this.Additive(() => this.canvas.Glow(head + new Vector2(0, 10 * zoom), 5 * zoom,
                Canvas.WithOpacity(new Color(200, 150, 255), 0.22f)));
        }

        // since is negative while flourishAt is still ahead, and no emblem is drawn then; inside
        // the window, the emblem gets progress 0..1.
        double since = this.Time - this.flourishAt;
        if (since >= 0 && since < CosmeticLook.FlourishSeconds) {
            Emblem(full, head, zoom, (float)(since / CosmeticLook.FlourishSeconds));
        }
        } finally {
            this.canvas.Opacity = prev;
        }
    }

    // ---- world cosmetics ---------------------------------------------------

    Vector2 Dir(Vec v) {
        // Turns a simulation direction into a screen direction by applying the view rotation.
        Vec d = v.Rotate(this.Rotation);
        return new Vector2((float)d.X, (float)d.Y);
    }

    bool TrailV2 => this.anim.On("trail_v2");

    /// <summary>
    /// The fade is the larger of walked distance and age, each normalised and then clamped to 0..1.
    /// With TrailReach 100 and 40 walked since the mark, the distance part is 0.4. With TrailLife 2
    /// and a mark 1 s old, the age part is 0.5, so the result is 0.5. The Math.Max floors keep both
    /// divisors away from zero.
    /// </summary>
    double TrailFade(TrailMark m) =>
        Math.Clamp(Math.Max((this.trailOdometer - m.Walked) / Math.Max(1, CosmeticLook.TrailReach),
                            (this.Time - m.Born) / Math.Max(0.05, CosmeticLook.TrailLife)), 0, 1);

    /// <summary>
    /// The player's wake, per look. Square marks with a soft glow for the luminous sets.
    /// </summary>
    void DrawTrailMarks(string id, List<(Vector2 At, float Age, float Heat, int Seed)> marks, Vector2 feet, float z,
        float alpha, string set, Simulation? s = null) {
        // YR-805: the set accent is the base, omens darken it, and OUR crust (a
        // burden) overrides both; the block sent every trail crimson.
        int omens = s == null ? 3 : OmensHere(s);
        // The accent falls back to white when no full set is worn; it only tints the default
        // squares and the two look_ ids.
        Color accent = set != "" ? SetAccent(set) : Color.White;
        // Under TrailV2 the whole trail is scaled by TrailSize through z.
        if (TrailV2) { z *= (float)CosmeticLook.TrailSize; }
        //  YR-440: a themed trail marks a flourish even when its own run's share missed (walking
        //  through the same set as your look); without this it never told why it had vanished.
        bool flourish = set != "" && ShopCatalog.Find(id)?.Set == set;
        // These ids are drawn in one additive batch so their glows brighten what lies beneath.
        bool glowing = id is "trail_stardust" or "trail_soulfire" or "trail_chalk" or "trail_storm"
            or "look_constellation" or "look_embers";
        // A share below one half keeps every second mark: 10 marks draw indices 0, 2, 4, 6 and 8.
        int every = this.CosmeticShare < 0.5 ? 2 : 1;  // the steps a smaller share keeps
        // The loop is a local function so the same code can run either inside Additive or
        // directly.
        void Mark() {
            for (int i = 0; i < marks.Count; i += every) {
                (Vector2 at, float age, float heat, int seed) = marks[i];
                float u = 1f - age;                    // 1 fresh, 0 gone
                switch (id) {
                    case "trail_stardust":
                        Spark(at, 1.6f * z, Canvas.WithOpacity(new Color(232, 200, 255), 0.95f * u * alpha));
                        break;
                    case "trail_soulfire":
                    case "trail_embers":
                        // Soulfire and embers share a glow capped by FlashCap and two sparks
                        // pushed apart vertically by Sway.
                        this.canvas.Glow(at + new Vector2(0, 2 * z), 2.2f * z, Canvas.WithOpacity(SetAccent("ashwood"), 0.5f * u * alpha * FlashCap));
                        Spark(at + new Vector2(0, Sway * z), 1.2f * z, Canvas.WithOpacity(new Color(255, 196, 92), 0.9f * u * alpha));
                        Spark(at + new Vector2(0, -2 * z - Sway * z), 1f * z, Canvas.WithOpacity(new Color(255, 240, 200), 0.8f * u * alpha));
                        break;
                    case "trail_verdant":
                    case "trail_ivy":
                        // a wet print: heavier in the middle, a drip just off it
                        this.canvas.Circle(at, 1.4f * z, Canvas.WithOpacity(new Color(120, 224, 142), 0.55f * u * alpha));
                        this.canvas.Circle(at + new Vector2(1, 1) * z, 0.8f * z, Canvas.WithOpacity(new Color(120, 224, 142), 0.4f * u * alpha));
                        break;
                    case "trail_blackice":
                    case "trail_gloam":
                        // the last fifth of a mark's life, the world notices
                        if (u < 0.2) {
                            this.canvas.Glow(at, 2f * z, Canvas.WithOpacity(new Color(180, 120, 255), 0.7f * u * alpha));
                        }
                        break;
                    case "trail_chalk":
                        // a path someone has been over: each walk rewrites it brighter
                        this.canvas.Glow(at, (1 + heat) * z, Canvas.WithOpacity(SetAccent("marbleteam"), 0.5f * u));
                        Spark(at, 1.2f * z, Canvas.WithOpacity(Color.White, 0.9f * u));
                        break;
                    case "trail_storm":
                        // The glow is shifted right by (3·seed) % 7 plus 17, in units of z. Seed 4
                        // gives 12 % 7 = 5, so 22·z. A negative seed can give a negative
                        // remainder.
                        this.canvas.Glow(at + new Vector2((17 + 3 * seed % 7) * z, 0), (1.5f + heat) * z,
                            Canvas.WithOpacity(SetAccent("the stormshot"), 0.55f * u));
                        Spark(at, 1.1f * z, Canvas.WithOpacity(new Color(170, 214, 255), 0.9f * u));
                        break;
                    // Opacity here scales with 0.5 + heat·0.5, so heat 0 draws at half strength
                    // and heat 1 at full; the accent is used only when flourish holds.
                    default: {
                            // the default, and `look_constellation` / `look_embers`: still marks with a glow
                            if (id is "look_constellation" or "look_embers") {
                                this.canvas.Glow(at, (1.4f + heat) * z, Canvas.WithOpacity(accent, 0.45f * u));
                            }
                            float w = 2.2f * z;
                            this.canvas.Rect(new Rectangle((int)(at.X - w / 2), (int)(at.Y - w / 2), (int)w, (int)w),
                                Canvas.WithOpacity(flourish ? accent : Color.White, 0.55f * u * alpha * (0.5f + heat * 0.5f)));
                            break;
                        }
                }
            }
        }
        if (glowing) {
            this.Additive(Mark);
        } else {
            Mark();
        }
    }

    /// <summary>
    /// Mixes two integers with multiply, xor and shift steps; unchecked lets the products wrap. The
    /// low 24 bits are divided by 2^24, so the result lies in [0, 1).
    /// </summary>
    static double CosHash(int a, int b) {
        unchecked {
            uint h = (uint)(a * 73856093 ^ b * 19349663);
            h ^= h >> 13;
            h *= 1540483477u;
            h ^= h >> 15;
            return (h & 0xFFFFFFu) / (double)0x1000000;
        }
    }

    /// <summary>
    /// A hit the player read. Owned by article, with the set colours and the trigger flourish drawn
    /// over every base: you earned these, and now you wear them. The base vocabulary stays THEIR
    /// `use` symbol on neutral colour, because that is what their telegraphs are too.
    /// </summary>
    void DrawGrazeBurst(string id, Vector2 p, Vector2 player, float z, float u, bool peak, int chain, Vector2 dir, float alpha = 1, string? art = null) {
        // The range runs to 1.4 so the echo's second ring, which lags by 0.35, can reach its end
        // at u = 1.35.
        if (u is < 0 or > 1.4f) {
            return;
        }
        // Under AuraV2, aura ids and the blink go to DrawAuraBurst first; if it reports false,
        // drawing falls through to the cases below.
        if (this.AuraV2 && (id.StartsWith("aura_") || id == "burst_blink")
            && this.DrawAuraBurst(id, p, player, z, u, peak, chain, dir, alpha)) {
            return;
        }
        // fade reaches 0 at u = 1, so anything drawn later is invisible unless it uses its own
        // fade.
        float fade = Math.Clamp(1f - u, 0, 1);
        // Radius runs from 0.6 of BurstRadius at chain 0 to the full radius at AuraFullChain: with
        // AuraFullChain 5, chain 2 gives 0.76.
        float r = (float)CosmeticLook.BurstRadius * z * (0.6f + 0.4f * Math.Min(1, chain / (float)Math.Max(1, OutfitLook.AuraFullChain)));
        string? set = id switch {
            "burst_mend" => "recall",
            "burst_blink" => "feint",
            "burst_stasis" => "hush",
            "burst_echo" => "crescendo",
            _ => null,
        };
        // The flourish only fires when the art chosen in the run matches the burst's mapped set.
        bool flourish = set != null && art == set;
        // A burst with no flourish and no peak draws at 0.75 × 0.85 = 0.6375 of alpha.
        float bright = alpha * (flourish ? 1f : 0.75f) * (peak ? 1f : 0.85f);
        // side is dir turned a quarter turn, used for effects thrown sideways.
        Vector2 side = new(-dir.Y, dir.X);
        switch (id) {
            case "burst_powder": {
                    if (u <= 1f) {
                        this.canvas.SoftEllipse(p, r * 0.35f * (0.5f + u), r * 0.28f * (0.5f + u),
                            Canvas.WithOpacity(new Color(120, 116, 112), bright * 0.7f * fade));
                    }
                    // Three sparks fan out at −0.9, 0 and +0.9 radians from dir; the middle one is
                    // yellow.
                    for (int i = 0; i < 3; i++) {
                        Vector2 off = Rotate(dir, (i - 1) * 0.9f);
                        Vector2 m = p + off * r * 0.8f * u;
                        Spark(m, Math.Max(1, 1.3f * z),
                            Canvas.WithOpacity(i == 1 ? new Color(255, 214, 90) : new Color(255, 140, 50), bright * fade * this.FlashCap));
                    }
                    if (peak) {
                        this.canvas.Circle(p, r * u, Canvas.WithOpacity(new Color(220, 200, 170), bright * fade), Math.Max(1, 1.2f * z));
                    }
                    break;
                }
            case "burst_blades": {
                    // o eases in over FloatBreath, sliding the two crossed lines into place; the
                    // white flash shows only while u is between 0.3 and 0.55.
                    float o = (float)Measures.Smoothstep(0, FloatBreath, u);
                    float len = r * 0.8f;
                    foreach ((int s, Color col) in new[] { (1, new Color(160, 190, 230)), (-1, new Color(240, 110, 90)) }) {
                        Vector2 n = Rotate(side, s * 0.65f);
                        Vector2 from = p - n * len * 0.5f + n * len * (1 - o) * -0.3f;
                        this.canvas.Line(from, from + n * len, Canvas.WithOpacity(col, bright * fade), Math.Max(1, 1.4f * z));
                    }
                    if (u is > 0.3f and < 0.55f) {
                        Spark(p, Math.Max(1, 1.6f * z), Canvas.WithOpacity(new Color(230, 236, 250), bright * this.FlashCap));
                    }
                    break;
                }
            case "burst_mend": {
                    Color green = Canvas.WithOpacity(new Color(126, 224, 138), bright * fade);
                    float sz = Math.Max(1f, 0.9f * z);
                    // Three plus marks sit at −5z, 0 and +5z. The middle one is larger and starts
                    // 3z higher, and all rise with u scaled by Sway.
                    for (int k = -1; k <= 1; k++) {
                        bool h = k == 0;
                        Vector2 m = p + new Vector2(k * 5 * z, -(u * r * 0.7f + (h ? 3 * z : 0)) * Sway);
                        this.PlusMark(m, (h ? 2f : 1.6f) * z, green, sz);
                    }
                    break;
                }
            case "burst_blink":
                //  The space the blink left keeps a parchment silhouette after the body has gone.
                if ((int)(u * 8) % 2 == 1 || u > 1) {
                    break;
                }
                string key = this.canvas.FrameKey(this.PlayerPrefix(false), 0, BodyView("player/", this.playerDrawnFacing));
                // The silhouette needs the player's current frame texture; if the canvas lacks it,
                // the blink draws nothing.
                SpriteArt? bt = this.canvas.Has(key) ? this.canvas.Texture(key) : null;
                if (bt == null) {
                    break;
                }
                this.canvas.Image(key, player - dir * 4 * z, z, 0, Canvas.WithOpacity(new Color(200, 170, 255), 0.4f * bright * fade), FeetOf(bt));
                break;

            case "burst_stasis":
                if (u > 1f) {
                    break;
                }
                // The hexagon radius grows from 0.6 to 1.0 of half the burst radius over the
                // burst; its glow shows only while u is below CrispSquashMost.
                float cr = r * 0.5f * (0.6f + 0.4f * u);
                Vector2[] q = new Vector2[6];
                for (int i = 0; i < 6; i++) {
                    q[i] = p + Around(Vector2.Zero, Math.PI * 2 * i / 6 + 0.5235987755982988, 1, 1) * cr;
                }
                this.canvas.Polygon(q, Canvas.WithOpacity(new Color(190, 232, 255), bright * fade), Math.Max(1, 1.2f * z));
                if (u < CrispSquashMost) {
                    this.canvas.Glow(p, cr, Canvas.WithOpacity(new Color(190, 232, 255), CrispSquashMost * bright * this.FlashCap));
                }
                break;

            case "burst_echo":
                Color sky = new(110, 224, 255);
                if (u <= 1f) {
                    this.canvas.Circle(p, r * 0.6f * u, Canvas.WithOpacity(sky, bright * fade), Math.Max(1, 1.2f * z));
                }
                // The second ring trails the first by 0.35 and fades out on its own terms through
                // (1 − v).
                float v = u - 0.35f;
                if (v is > 0 and <= 1) {
                    this.canvas.Circle(p, r * 0.6f * v, Canvas.WithOpacity(sky, bright * 0.7f * (1 - v)), Math.Max(1, 1f * z));
                }
                break;
            case "burst_bulwark":
                if (u > 1f) {
                    break;
                }
                // Two diamonds fly to opposite sides, fall with u², and spin in opposite
                // directions; the 1.3 factor makes them stronger than the other bursts.
                for (int i = 0; i < 2; i++) {
                    Vector2 from = i == 0 ? side : -side;
                    Vector2 m = p + from * r * 0.7f * u + new Vector2(0, u * u * 10 * z);
                    float size = 1.5f * z;
                    Color c = i == 0 ? new Color(150, 140, 130) : new Color(110, 104, 96);
                    double spin = u * 6 * (i == 0 ? 1 : -1);
                    Vector2 h = Rotate(new Vector2(size, 0), (float)spin);
                    Vector2 w = new Vector2(-h.Y, h.X) * 0.7f;
                    this.canvas.FillPolygon([m - h, m - w, m + h, m + w], Canvas.WithOpacity(c, bright * fade * 1.3f));
                }
                break;
            case "burst_chord": {
                    if (u > 1) {
                        break;
                    }
                    // The ring colour follows the chain through Hue(chain / 7); a peak adds a
                    // crown shape above it.
                    Color col = Hue(chain / 7.0);
                    this.canvas.Circle(p - new Vector2(0, u * 6 * z * Sway), r * (0.3f + 0.5f * u), Canvas.WithOpacity(col, bright * fade), Math.Max(1, 1.2f * z));
                    if (peak) {
                        Vector2 s = p - new Vector2(0, 10 * z + u * 6 * z);
                        Color lit = Canvas.WithOpacity(new Color(255, 214, 90), bright * fade);
                        this.canvas.Polygon([s + new Vector2(-3f * z, 1.5f * z),
                            s + new Vector2(-3 * z, -1.5f * z),
                            s + new Vector2(-1.5f * z, 0f),
                            s + new Vector2(0, -2.5f * z),
                            s + new Vector2(1.5f * z, 0f),
                            s + new Vector2(3 * z, -1.5f * z),
                            s + new Vector2(3 * z, 1.5f * z)], lit, Math.Max(1, z));
                    }
                    break;
                }
            default:
                break;
        }
    }

    /// <summary>
    /// Rotates v by a radians using the standard 2D rotation matrix.
    /// </summary>
    static Vector2 Rotate(Vector2 v, float a) {
        float c = MathF.Cos(a), s = MathF.Sin(a);
        return new Vector2(v.X * c - v.Y * s, v.X * s + v.Y * c);
    }
}
