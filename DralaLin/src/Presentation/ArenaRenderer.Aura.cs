using System;
using Microsoft.Xna.Framework;
using DralaLin.Core;

namespace DralaLin.Presentation;

/// <summary>
/// The burst of every personal aura, which is the one part of an aura that is a spell
/// rather than a texture. Painted here rather than drawn from art: they are flashes,
/// and there are a dozen of them.
/// </summary>
public sealed partial class ArenaRenderer
{
    /// <summary>
    /// Six corners a sixth of a turn apart, equal radii both ways.
    /// </summary>
    private void Hexagon(Vector2 p, float r, Color ink, float width)
    {
        var corners = new Vector2[6];
        for (int index = 0; index < 6; index++)
        {
            corners[index] = Around(p, Math.PI * 2 * index / 6, r, r);
        }

        canvas.Polygon(corners, ink, width);
    }

    /// <summary>
    /// Returns false only when this method has no burst to paint for the id; true otherwise, even
    /// when nothing drew.
    /// </summary>
    private bool DrawAuraBurst(string id, Vector2 p, Vector2 player, float z, float u, bool peak, int chain, Vector2 dir, float alpha)
    {
        // Outside 0 to 1 the burst draws nothing but still counts as handled.
        if (u < 0f || u > 1f)
        {
            return true;
        }

        // k fades from 1 to 0 over the burst. size runs from 0.6 to 1.0 of the radius with the
        // chain: chain 2 of a full 4 gives 0.8. Max(1, ...) keeps the division safe. Off-peak
        // bursts draw at 85%.
        float k = 1f - u, size = (float)CosmeticLook.BurstRadius * z * (.6f + (.4f * Math.Min(1f, (float)chain / Math.Max(1, OutfitLook.AuraFullChain)))), a = peak ? alpha : alpha * .85f;
        // aside is dir turned a quarter turn, used for the geode crack.
        var aside = new Vector2(-dir.Y, dir.X);
        switch (id)
        {
            case "aura_golden":
            {
                var gold = new Color(255, 214, 90);
                var pale = new Color(255, 244, 200);

                // One flare going up, rising and falling back over the burst.
                float s = size * .45f * (.4f + (.6f * (float)Math.Sin(Math.Min(1f, u * 1.3f) * Math.PI)));
                // The flare height is 0.4 of its reach at u 0, full near u 0.38, and back to 0.4
                // from about u 0.77, held there.
                Additive(() =>
                {
                    canvas.Line(p, p - new Vector2(0, s), Canvas.WithOpacity(gold, a * k), Math.Max(1, 1.5f * z));
                    canvas.Ellipse(p - new Vector2(0, s), .6f * z, 1.5f * z, Canvas.WithOpacity(pale, a * k));
                });
                return true;
            }
            case "aura_void":
            {
                var deep = new Color(110, 60, 190);
                var lit = new Color(205, 150, 255);

                // Pinched first, flung out second.
                float pinch = u < .35f ? 1f - (u / .35f) : 0f;
                // pinch runs 1 to 0 over the first 0.35 and burst 0 to 1 over the rest; at 0.35
                // both are 0.
                float burst = u < .35f ? 0f : (u - .35f) / (1f - .35f);
                Additive(() =>
                {
                    // The hole opens in world space, above your head, rather than spinning on the puppet.
                    var seat = p - new Vector2(0, 40 * z);

                    // The hole's height is 0.55 of its width, and it shrinks to 0.4 of its size as
                    // the pinch closes.
                    canvas.Ellipse(seat, size * .28f * (.4f + (.6f * pinch)), size * .28f * (.4f + (.6f * pinch)) * .55f,
                        Canvas.WithOpacity(new Color(30, 18, 60), a * .95f * pinch));
                    EllipseRing(seat, size * .28f * (.4f + (.6f * pinch)), size * .28f * (.4f + (.6f * pinch)) * .55f,
                        Canvas.WithOpacity(deep, a), Math.Max(1, 1.3f * z));
                    for (int streak = 0; streak < 5; streak++)
                    {
                        // The five streaks spread from -1.2 to 1.2; the outer two draw at 0.4 of
                        // the centre's opacity.
                        float along = (streak - 2f) * .6f;
                        Vector2 from = seat + Rotate(dir, along), to = seat + (dir * size * .55f * burst) + Rotate(dir, along * .5f);
                        canvas.Line(from, to, Canvas.WithOpacity(lit, a * burst * (1 - .5f * Math.Abs(along))),
                            Math.Max(1, .9f * z));
                    }
                });
                return true;
            }
            case "aura_flame":
            {
                // A flame leaning the way you face, taller at the peak of a chain.
                var root = new Color(255, 104, 28);
                var tip = new Color(255, 220, 110);
                // tall peaks near u 0.36 and is zero from about u 0.71; a peak burst is 1.3 times
                // taller.
                float tall = size * .9f * (float)Math.Sin(Math.Min(1f, u * 1.4f) * Math.PI) * (peak ? 1.3f : 1f);
                float half = size * .18f;
                var lean = dir * size * .15f;
                Additive(() => { FireBody(p, size, u, tall, half, lean, root, tip, a * k, z); });

                return true;
            }
            case "aura_thorn":
            {
                var teal = new Color(90, 230, 200);
                var ink = new Color(36, 118, 108);
                for (int thorn = 0; thorn < 3; thorn++)
                {
                    // Three thorns at -0.8, 0 and 0.8 radians off the facing; only the middle one
                    // is teal.
                    var around = Rotate(dir, (thorn - 1) * .8f);
                    Vector2 tip = p + (around * size * .85f * u), down = around * 2.6f * z;
                    var width = new Vector2(-around.Y, around.X) * 1.1f * z;
                    canvas.FillPolygon([tip + down, tip + width, tip - (down * .6f), tip - width],
                        Canvas.WithOpacity(thorn == 1 ? teal : ink, Math.Min(1f, a * k * 1.2f)));
                }

                // A small stone at the centre the thorns spring from, lit for the first moments.
                canvas.FillPolygon([p + new Vector2(-1.5f * z, 0), p + new Vector2(0, -1.2f * z), p + new Vector2(1.5f * z, 0), p + new Vector2(0, 1f * z)], Canvas.WithOpacity(new Color(120, 112, 104), a * k));
                if (u < .3f)
                {
                    Additive(() =>
                    {
                        canvas.Line(p + new Vector2(-1.5f * z, 0), p + new Vector2(.5f * z, -1.2f * z), Canvas.WithOpacity(teal, a), Math.Max(1, 1.2f * z));
                        canvas.Line(p + new Vector2(1.5f * z, 0), p + new Vector2(-.5f * z, -.4f * z), Canvas.WithOpacity(teal, a), Math.Max(1, 1.2f * z));
                    });
                }

                return true;
            }
            case "aura_prism":
                // The ring from centre to edge, the next from the edge back: the same wave
                // twice but with a gap
                Additive(() =>
                {
                    for (int round = 0; round < 2; round++)
                    {
                        // One ring runs outward as the other runs inward; they pass at u 0.5.
                        float reach = round == 0 ? u : 1 - u;
                        float stroke = round == 0 ? 1.3f : 1.0f;
                        // Ring radius runs from 0.35 to 1 of 0.9 size; opacity never exceeds half.
                        EllipseRing(player, size * .9f * (.35f + (.65f * reach)), size * .9f * (.35f + (.65f * reach)) * .55f,
                            Canvas.WithOpacity(Hue((u * 360 + (round * 40)) / 360), a * Math.Min(k, .5f)), Math.Max(1, stroke * z));
                    }
                });
                return true;
            case "aura_frost":
            {
                var ice = new Color(225, 240, 255);
                if (u < .45f)
                {
                    // The flake reaches full size by u 0.2 and holds until 0.45.
                    float s = size * .35f * (float)Measures.Smoothstep(0, .2, u);
                    Snowflake(p, s, 2, u * 2f, Canvas.WithOpacity(ice, a));
                    Additive(() =>
                    {
                        for (int arc = 0; arc < 3; arc++)
                        {
                            canvas.Line(p - new Vector2(0, s * 1.35f), p - new Vector2(s * .8f, 0), Canvas.WithOpacity(ice, .55f * a), Math.Max(1, .7f * z));
                            canvas.Line(p - new Vector2(0, s * 1.35f), p + new Vector2(s * .8f, 0), Canvas.WithOpacity(ice, .55f * a), Math.Max(1, .7f * z));
                        }
                    });
                }
                else
                {
                    // grow runs 0 to 1 over the remaining 0.55, pushing the six sparks out while
                    // they fade.
                    float grow = (u - .45f) / .55f;
                    for (int thorn = 0; thorn < 6; thorn++)
                    {
                        double angle = Math.PI * 2 * thorn / 6 + .5;
                        Spark(p + (new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * size * (.35f + (.5f * grow))),
                            Math.Max(1, 1f * z), Canvas.WithOpacity(ice, a * (1 - grow)));
                    }
                }

                return true;
            }
            case "aura_bass":
            {
                var cyan = new Color(60, 240, 255);
                var magenta = new Color(255, 70, 220);
                // The colour moves from cyan to magenta with the chain and is fully magenta at 8.
                var ink = Color.Lerp(cyan, magenta, Math.Min(1f, chain / 8f));
                Additive(() =>
                {
                    EllipseRing(player, size * .85f * u, size * .85f * .55f * u,
                        Canvas.WithOpacity(ink, Math.Min(1f, a * .8f)), Math.Max(1, 2.3f * z));
                });
                return true;
            }
            case "aura_geode":
            {
                var mint = new Color(90, 230, 200);
                var amethyst = new Color(176, 124, 240);
                // The crack opens across the facing over the first 0.3.
                canvas.Line(p - (aside * size * .3f), p + (aside * size * .3f * (float)Measures.Smoothstep(0, .3, u)), Canvas.WithOpacity(new Color(40, 36, 40), a * k), Math.Max(1, 1.4f * z));
                for (int shard = 0; shard < 4; shard++)
                {
                    // Four shards spread ±0.9 radians; the u² drop makes them fall faster as the
                    // burst ends.
                    Vector2 out_ = Rotate(dir, (shard - 1.5f) * .6f), tip = p + (out_ * size * .8f * u) + new Vector2(0, u * u * 6f * z);
                    float fall = 1.4f * z;

                    // A chunk with FLAT crystal faces, like hand-made pixel art,
                    // rather than one big fill bleeding no matter how solid.
                    canvas.FillPolygon([
                        tip + new Vector2(0, -fall * 1.3f), tip + new Vector2(fall * .7f, 0),
                        tip + new Vector2(0, fall * .5f), tip + new Vector2(-fall * .7f, 0)],
                        Canvas.WithOpacity(shard % 2 == 0 ? mint : amethyst, Math.Min(1f, a * k * 1.2f)));
                }

                return true;
            }
            case "aura_midas":
            {
                // Falling coins above your head, on the actor rather than on the ground
                var gold = new Color(255, 214, 100);
                for (int coin = 0; coin < 6; coin++)
                {
                    // Six coins spread ±1.125 radians and drop with u²; coins 0 and 3 take the
                    // darker gold.
                    Vector2 out_ = Rotate(dir, (coin - 2.5f) * .45f), at = p + (out_ * size * .8f * u) + new Vector2(0, u * u * 8f * z);
                    canvas.Rect(new Rectangle((int)at.X, (int)at.Y, (int)Math.Max(1, 1.8f * z), (int)Math.Max(1, 1.2f * z)),
                        Canvas.WithOpacity(coin % 3 == 0 ? new Color(184, 136, 40) : gold, Math.Min(1f, a * k * 1.2f)));
                }

                if (u < .35f)
                {
                    Additive(() => canvas.Ellipse(p, size * .45f * u, size * .45f * .5f * u, Canvas.WithOpacity(gold, a * .4f)));
                }

                return true;
            }
            case "aura_lighthouse":
            {
                // Lens flares rather than a beam: the lighthouse idea is "you only ever see this,
                // not what has been hidden", so it blooms from nothing and falls a little.
                var lamp = new Color(255, 226, 140);
                var white = new Color(255, 250, 230);
                Additive(() =>
                {
                    // The flare starts 6 zoomed units above the point and settles onto it by u 1.
                    Vector2 s = p + new Vector2(0, (1 - (u * u)) * -6 * z);
                    // len is zero at both ends of the burst and longest at u 0.5.
                    float len = size * 1.1f * (float)Math.Sin(u * Math.PI);
                    Spark(s, Math.Max(1, 1.3f * z), Canvas.WithOpacity(lamp, a));
                    canvas.SoftEllipse(s, len, 1.2f * z, Canvas.WithOpacity(white, a * .5f));
                    canvas.SoftEllipse(s, len, 1.2f * z, Canvas.WithOpacity(lamp, a * 1.500f));
                    Spark(s, len * .55f, Canvas.WithOpacity(white, a * .6f));
                });
                return true;
            }
            case "aura_untouchable":
            {
                // A thorn off the body whose tip is cut off at the body's round rim rather than
                // passing through it: a wave that ends inside the figure reads as drawn over the
                // sprite rather than travelling across the floor.
                var cyan = new Color(150, 230, 255);
                var centre = player - new Vector2(0, 15 * z);
                float rx = 19 * z, ry = 24 * z;
                Vector2 beside = p - centre;
                // Dividing by the radii maps the 19 by 24 rim onto a circle, so the angle is read
                // as on a round body.
                double angle = Math.Atan2(beside.Y / ry, beside.X / rx);
                Additive(() =>
                {
                    // Crossing the rim between its top-left and left, where the thorn colliding with
                    // the figure is the failure rather than a near miss.
                    bool across = angle is > -Math.PI && angle <= -Math.PI / 2;
                    // At angle 0 the sign is 0 and the thorn runs straight back along dir.
                    canvas.Line(p, p - (Rotate(dir, Math.Sign(angle)) * size * .4f), Canvas.WithOpacity(across ? Color.Red : new Color(90, 200, 255), a), Math.Max(1, 1.5f * z));
                });
                return true;
            }
            case "burst_blink":
            {
                // A violet afterimage of the caster's sprite fading out at the blink-away point,
                // plus rising sparks: flash-forward is a teleport, so the burst reads as
                // you are gone, here is where.
                if (!AuraV2)
                {
                    // With AuraV2 off this burst is left to whatever handles a false return.
                    return false;
                }

                string look = PlayerPrefix(true), walk = canvas.FrameKey(look, 0, BodyView("player/", playerDrawnFacing));
                SpriteArt body = canvas.Has(walk) ? canvas.Texture(walk) : null;
                if (body == null)
                {
                    // Without a walk texture nothing draws, yet the burst counts as handled.
                    return true;
                }

                // Within one unit of the player the offset is too short to normalise, so the
                // facing is used.
                Vector2 aimed = p - player; aimed = aimed.LengthSquared() > 1 ? Vector2.Normalize(aimed) : dir;
                // The ghost slides from 6 to 22 zoomed units out along the blink.
                var from = player + (aimed * (6 + (16 * (float)Measures.Smoothstep(0, 1, u))) * z);
                var ghost = new Color(190, 160, 255);
                if (u < .75f)
                {
                    // The ghost fades out over the first three quarters.
                    canvas.Image(walk, from, z, 0, Canvas.WithOpacity(ghost, .5f * a * (1 - (u / .75f))), FeetOf(body), null);
                }

                if (u > .5f)
                {
                    // Six motes, violet, drifting up and along the way you went.
                    float grown = (u - .5f) / .5f;
                    for (int mote = 0; mote < 6; mote++)
                    {
                        Spark(from + new Vector2((mote - 2.5f) * 2.5f * z, -(6 + (mote * 3)) * z) + (dir * grown * 6 * z) - new Vector2(0, grown * 6 * z), Math.Max(1, 1f * z), Canvas.WithOpacity(new Color(230, 210, 255), a * (1 - grown)));
                    }
                }

                return true;
            }
            default:
                // Unknown ids return false.
                return false;
        }
    }

    /// <summary>
    /// A flame standing on p: an outer tongue in the root colour leaning by lean, a narrower inner
    /// one in the tip colour, and three sparks rising with u.
    /// </summary>
    private void FireBody(Vector2 p, float size, float u, float tall, float half, Vector2 lean, Color root, Color tip, float opacity, float z)
    {
        canvas.FillPolygon([
            p + new Vector2(-half, 0f),
            p + new Vector2(-half * 0.6f, -tall * 0.5f) + lean * 0.5f,
            p - new Vector2(0f, tall) + lean,
            p + new Vector2(half * 0.6f, -tall * 0.5f) + lean * 0.5f,
            p + new Vector2(half, 0f)
        ], Canvas.WithOpacity(root, 0.6f * opacity));
        canvas.FillPolygon([
            p + new Vector2(-half * 0.5f, 0f),
            p - new Vector2(0f, tall * 0.6f) + lean * 0.7f,
            p + new Vector2(half * 0.5f, 0f)
        ], Canvas.WithOpacity(tip, 0.7f * opacity));
        for (var i = 0; i < 3; i++)
        {
            // Sparks rise at 0.8, 1.1 and 1.4 times size*u, spaced 3*z apart.
            Spark(p + new Vector2((i - 1) * 3 * z, -u * size * (0.8f + 0.3f * i)), Math.Max(1f, z), Canvas.WithOpacity(tip, opacity));
        }
    }
}
