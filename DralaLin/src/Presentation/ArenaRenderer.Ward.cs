using DralaLin.Core;
using Microsoft.Xna.Framework;

namespace DralaLin.Presentation;

/// <summary>The ward: its ring of glints round the boss while it holds, the traces of the strikes
///  that hit it, and the burst when it shatters. Every setting comes from the ward look tuning.</summary>
public sealed partial class ArenaRenderer
{
    private static WardLookTuning WardLook => Tunables.Current.WardLook;
    private static Color Rgb(int[] rgb) => new(rgb[0], rgb[1], rgb[2]);
    public static Color WardColor => Rgb(WardLook.Color);

    /// <summary>The flare after a strike: 1 at the strike, falling to 0 by the end of the flash.</summary>
    public double WardFlash
    {
        get
        {
            double seconds = WardLook.FlashSeconds;
            double age = Time - wardStrikeAt;
            // Example: FlashSeconds 0.4, age 0.1 gives 0.75. Zero or negative seconds give no
            // flare.
            return seconds <= 0 || age >= seconds ? 0 : age <= 0 ? 1 : (1 - age / seconds);
        }
    }

    /// <summary>Each frame: follows a new fight's ward, and while active sweeps the strike traces
    ///  that have run their course and notes the art meter.</summary>
    private void AnimateWard(Simulation fight, bool active)
    {
        // A new fight moves the hooks off the old one and resets every ward trace.
        if (wardTracked != fight)
            FollowWard(fight);
        if (active)
            wardMotes.RemoveAll(m => Time - m.Born >= WardLook.MoteSeconds);
        if (active)
            NoteArtMeter(fight);
    }

    private void FollowWard(Simulation fight)
    {
        // The first fight has none tracked; HookWard skips null.
        HookWard(wardTracked, false);
        HookWard(fight, true);
        wardTracked = fight;
        wardMotes.Clear();
        // -100 keeps WardFlash at 0 and makes DrawWard read this as no shatter.
        wardStrikeAt = wardShatterAt = -100;
        wardShatterResult = -1;
        ForgetLayers();
    }

    private void HookWard(Simulation fight, bool on)
    {
        if (fight == null)
            return;
        if (on)
        {
            fight.WardStruck += OnWardStruck;
            fight.WardShattered += OnWardShattered;
        }
        else
        {
            fight.WardStruck -= OnWardStruck;
            fight.WardShattered -= OnWardShattered;
        }
        HookLayers(fight, on);
    }

    /// <summary>A strike on the ward: a trace from the player to the ward, bending either way, and
    ///  the flare.</summary>
    private void OnWardStruck(WardStrike strike)
    {
        bool arc = fx.NextDouble() < 0.5;
        // Each trace bends to a side picked at random.
        wardMotes.Add(new WardMote
        {
            From = wardTracked.Player,
            Born = Time,
            Chain = strike.Chain,
            Bend = arc ? -1 : 1
        });
        wardStrikeAt = Time;
    }

    /// <summary>The burst where the ward stood: two rings and shards flying out, every third one in
    ///  the shatter colour and the rest in the ward's.</summary>
    private void OnWardShattered(WardBreak shatter)
    {
        var s = wardTracked;
        var look = WardLook;
        const double OuterRingScale = 1.5, SettleSeconds = 0.5;
        const double ShardSpeedDim = 0.35, ShardSpeedBonus = 0.1;
        var centre = WardCentre(s);
        double grow = WardRadius(s);
        wardShatterAt = Time;
        // Notes how many results the fight had when the ward broke.
        wardShatterResult = s.Results.Count;
        CosmeticWardBreak(s);
        var ring = WardColor;
        var pale = Rgb(look.ShatterColor);
        RingOut(centre, grow * OuterRingScale, SettleSeconds, pale, 1, 0);
        RingOut(centre, grow * GoldWhole, JonesSprays, ring, 1, ShardSpeedBonus);
        int shards = look.Shards;
        for (int i = 0; i < shards; i++)
        {
            // Shards are evenly spread, each jittered by up to BeardDamping.
            double angle = System.Math.Tau * i / System.Math.Max(1, shards) + fx.NextDouble() * BeardDamping;
            double speed = JonesSprays + fx.NextDouble() * WardenSinks;
            _ = 2 + fx.NextDouble() * 2;
            double burnedOut = SettleSeconds + fx.NextDouble() * BeardDamping;
            var heading = Vec.Direction(angle);
            // Shards 0, 3, 6 and so on take the shatter colour.
            Throw(Bit.Shard, i % 3 == 0 ? pale : ring, centre + heading * grow,
                heading * look.ShardSpeed * ShardSpeedDim * speed, burnedOut, 0, ShotsReach, -70);
        }
    }

    private double WardRadius(Simulation s) =>
        s.Encounter.ContactRadius * WardLook.RingScale + WardLook.RingPadding;

    /// <summary>The ring sits up past the boss's head, turned with the view.</summary>
    private Vec WardCentre(Simulation s) =>
        s.BossPresentationPosition + hurtPush +
        new Vec(0.0, -s.Encounter.ContactRadius * 1.15).Rotate(-Rotation);

    /// <summary>Draws the ward behind or in front of the body: the layered shell's back or the
    ///  ring's halves, then in front the strike traces, the stagger stars and the shatter label.</summary>
    private void DrawWard(Simulation s, bool front)
    {
        // After a shatter the front pass keeps drawing traces, stars and the label though the ward
        // is off.
        if (wardTracked != s || (!s.WardOn && wardShatterAt < 0))
            return;
        // Layered wards draw only their shell's back. The ring shows only while the ward is on,
        // unbroken and the countdown has ended.
        if (s.Rules.Ward?.Layers != null)
        {
            if (!front)
                DrawShellBack(s);
        }
        else if (s.WardOn && !s.WardBroken && s.Countdown <= 0)
        {
            DrawWardRing(s, front);
        }
        if (!front)
            return;
        foreach (var mote in wardMotes)
            DrawWardMote(s, mote);
        if (s.Staggered)
            DrawStaggerStars(s);
        DrawShatterLabel(s);
    }

    /// <summary>The ring itself: facets spinning round the radius, each going dull as its share of
    ///  the ward is lost, with the flare over them and a faint band behind.</summary>
    private void DrawWardRing(Simulation s, bool front)
    {
        var look = WardLook;
        var ring = WardColor;
        var centre = World(WardCentre(s));
        float radius = (float)(WardRadius(s) * Zoom);
        // There are always at least four facets.
        int facets = System.Math.Max(4, look.Facets);
        double spin = Time * look.Spin;
        double share = s.WardShare;
        double flare = WardFlash;
        // The faint band behind the body, then the facets on this side.
        if (!front)
            canvas.Circle(centre, radius, Canvas.WithOpacity(ring, (float)(look.RingAlpha * 0.35)), 1f);
        for (int i = 0; i < facets; i++)
        {
            double angle = spin + System.Math.Tau * i / facets;
            // Facets with sin < 0 are the far, upper half and belong to the back pass.
            bool behind = System.Math.Sin(angle) < 0;
            if (behind == front)
                continue;
            // With share 0.6 and 10 facets, facets 0–5 are held and 6–9 dull. A share between
            // steps gives one facet a fraction.
            double amount = System.Math.Clamp(share * facets - i, 0.0, 1.0);
            var at = Around(centre, angle, radius, radius * 0.42f);
            float px = (float)(6 * Zoom * (behind ? HeldHigh : MostGrowth));
            var face = amount <= 0
                ? Canvas.WithOpacity(ring, 0.12f)
                : Color.Lerp(ring, Color.White, (float)(0.25 * flare + (amount < 1 ? 0 : 0.1)));
            DrawFacet(at, px, face, amount, behind);
        }
    }

    /// <summary>One strike's trace: a glint travelling along a curve from the player to the ward,
    ///  whiter the longer the chain.</summary>
    private void DrawWardMote(Simulation s, WardMote mote)
    {
        var look = WardLook;
        const double Half = 0.5;
        double age = System.Math.Clamp((Time - mote.Born) / look.MoteSeconds, 0.0, 1.0);
        // Eases out: age 0.5 gives 0.75 of the way.
        double eased = age * (2 - age);
        // The curve bends to the side the strike picked.
        var from = mote.From;
        var to = WardCentre(s);
        var mid = (from + to) * Half;
        // The control point sits MoteArc off the midpoint, square to the line, on the side Bend
        // picks.
        var bend = mid + (to - from).Normalized.Rotate(System.Math.PI / 2) * look.MoteArc * mote.Bend;
        var at = World(Bezier(from, bend, to, eased));
        float px = (float)(look.MoteSize * Zoom);
        // A chain of 10 or more is fully white; 5 is halfway.
        var ink = Color.Lerp(WardColor, Color.White, (float)System.Math.Min(1.0, mote.Chain / 10.0));
        Additive(() =>
        {
            canvas.Glow(at, px * 4, Canvas.WithOpacity(ink, 0.5f));
        });
        // A cross of one-pixel lines, 2·px + 1 long, round a 3×3 white core.
        canvas.Rect(new Rectangle((int)(at.X - px), (int)at.Y, (int)(px * 2) + 1, 1), ink);
        canvas.Rect(new Rectangle((int)at.X, (int)(at.Y - px), 1, (int)(px * 2) + 1), ink);
        canvas.Rect(new Rectangle((int)at.X - 1, (int)at.Y - 1, 3, 3), Color.White);
    }
}
