namespace DralaLin.Core;

/// <summary>
/// The guns of a barricade: two rails of seven, one standing at each side of the arena,
/// with 120 between guns and the middle one centred.
/// </summary>
public static class DeckGuns
{
    /// <summary>How far from the arena's centreline each rail stands.</summary>
    public const double Rail = 480;

    /// <summary>The bottom gun's offset from the arena's centreline.</summary>
    private const double FirstGunY = -((PerSide - 1) / 2d) * GunSpacing;

    /// <summary>The gap between neighbouring guns on a rail.</summary>
    private const double GunSpacing = 120;

    /// <summary>The guns on each rail.</summary>
    public const int PerSide = 7;

    /// <summary>A gun's place on its rail: rail ±1 for the left and right side, gun 0 to 6 bottom to top.</summary>
    public static Vec Position(int rail, int gun)
    {
        // Gun 0 sits at -360 and gun 6 at +360, so gun 3 is on the centreline: -360 + 3 * 120 = 0.
        var y = FirstGunY + gun * GunSpacing;
        // Rail -1 stands at x = -480 and rail +1 at x = 480.
        return new Vec(rail * Rail, y);
    }

    /// <summary>The barricade's shells: one per gun on the rail, flying across the arena at the given speed after the given wait.</summary>
    /// <remarks>Guns listed in <paramref name="silent"/> do not fire.</remarks>
    public static IEnumerable<WarningVolley> Lanes(int rail, string shotKind, double shotSpeed, double wait, int[] silent, string look = "")
    {
        // The two rails get opposite headings: 0 for a negative rail and π for any other, rail 0
        // included.
        var across = rail < 0 ? 0 : Math.PI;
        // Silent must not be null, since Array.IndexOf throws on a null array; pass an empty array
        // for a full volley. Numbers outside 0 to 6 in it have no effect.
        return Enumerable.Range(0, PerSide)
            .Where(gun => Array.IndexOf(silent, gun) < 0)
            .Select(gun => new WarningVolley(Position(rail, gun), across)
            {
                Speed = shotSpeed,
                Kind = shotKind,
                Delay = wait,
                Lane = true,
                Style = look,
            })
            .ToList();
    }
}

/// <summary>
/// The sway a moving boss follows: an x*sin(rate_x*t) horizontal beside a
/// y*sin or y*cos(rate_y*t) vertical about a centre the caller sets.
/// </summary>
public readonly struct Drift(
    double swayX, double rateX, double swayY, double rateY, Vec centre = default, bool cosineY = false)
{
    /// <summary>The place at the given seconds, swayed about the centre; wider scales the sway.</summary>
    public Vec At(double t, double wider = 1) =>
        new(Math.Sin(t * rateX) * (swayX * wider) + centre.X,
            (cosineY ? Math.Cos(t * rateY) : Math.Sin(t * rateY)) * (swayY * wider) + centre.Y);
}

/// <summary>
/// A minion's clocks and movement: stillness until it wakes, an optional quiet tail before
/// its lifetime ends in which it no longer acts, and a reload timer that signals a shot each
/// time it runs out.
/// </summary>
public sealed class Minion(Vec pos, double wake, double lifetime, double shotClock, double? quietTail = null)
{
    /// <summary>Where the minion is now.</summary>
    public Vec Pos = pos;

    /// <summary>Which way it last moved (<c>(0, 1)</c> until it moves).</summary>
    public Vec Heading = new(0, 1);

    /// <summary>Its age in seconds.</summary>
    public double Age;

    /// <summary>
    /// The age in seconds from which BeginTick lets the minion act.
    /// </summary>
    public double Wake = wake;
    public double Lifetime = lifetime;
    /// <summary>
    /// When null, there is no upper bound on acting and Lifetime goes unused by BeginTick.
    /// </summary>
    public readonly double? QuietTail = quietTail;

    /// <summary>Its reload clock, counting down to the next shot.</summary>
    public double ShotClock = shotClock;

    /// <summary>The time its last attack began, -100 until it has attacked.</summary>
    public double AttackAt = -100;

    /// <summary>Ages the minion one step and reports whether it may act: false while waking or inside its quiet tail.</summary>
    public bool BeginTick(double dt)
    {
        // Age is advanced before the check, so the tick that reaches Wake already acts.
        Age += dt;
        // Both bounds are inclusive: with Wake 1, Lifetime 10 and QuietTail 2, the minion acts
        // from age 1 through age 8.
        return Age >= Wake && (QuietTail == null || Age <= Lifetime - QuietTail.Value);
    }

    /// <summary>Moves along the delta at the given speed while allowed and farther away than keepAway.</summary>
    public void Chase(Vec delta, double speed, double keepAway, double dt, bool allowed = true)
    {
        // With keepAway not negative, this check also keeps a zero delta from being normalised.
        if (allowed && delta.Length > keepAway)
        {
            // Heading changes only on a move, so a stopped minion keeps facing its last direction.
            Heading = delta.Normalized;
            // The step is not clamped, so a large speed * dt can carry it inside keepAway.
            Pos += delta.Normalized * speed * dt;
        }
    }

    /// <summary>Ticks the reload and reports whether a shot is due, the clock then lifted by the interval.</summary>
    public bool Reload(double dt, double interval)
    {
        ShotClock -= dt;
        // At most one shot per call, even when dt spans several intervals.
        if (ShotClock <= 0)
        {
            // Adding the interval rather than resetting carries the overshoot: clock 0.1, dt 0.3
            // and interval 1 give -0.2, then 0.8.
            ShotClock += interval;
            return true;
        }
        return false;
    }
}

/// <summary>
/// A wave that keeps sweeping outward after its warning: it may hit once its delay has
/// passed, and at most once.
/// </summary>
public sealed class SweepingFront(double delay, double speed)
{
    /// <summary>Its clock since the wave was announced.</summary>
    public double Age;

    /// <summary>The wait before the line may hit.</summary>
    public double Delay = delay;

    /// <summary>How far the line runs in a second.</summary>
    public double Speed = speed;

    /// <summary>Whether the line already connected - one hit per wave.</summary>
    public bool Hit;

    /// <summary>Whether the delay has passed and the line may still hit.</summary>
    public bool CanHit => Age >= Delay && !Hit;

    /// <summary>Ages it one tick.</summary>
    public void Tick(double dt) => Age += dt;

    /// <summary>The point between the previous and current positions where the reading passes from before to after through zero, when their span meets the band from lower to upper.</summary>
    public static bool TryCrossingPoint(Vec previous, Vec current, double before, double after, double lower, double upper, out Vec point)
    {
        point = default;
        // The reading's span [min, max] must overlap the band [lower, upper]; touching an edge
        // counts.
        if (Math.Min(before, after) > upper || Math.Max(before, after) < lower)
        {
            return false;
        }
        // t is where the reading, taken as linear, reaches zero: before 3 and after -1 give 0.75.
        // Clamping sends a span that misses zero to an endpoint, and a flat reading gives the
        // current point.
        var t = Math.Abs(before - after) > 1e-9 ? Math.Clamp(before / (before - after), 0, 1) : 1.0;
        point = previous.Lerp(current, t);
        return true;
    }
}

/// <summary>
/// A timed contact gate: it answers at most once per interval, and runs down to ready.
/// </summary>
public sealed class TouchGate(double interval)
{
    public double Interval { get; } = interval;
    public double Remaining;

    /// <summary>Whether contact lands now - ready and touching - the gate then filled for its whole interval.</summary>
    public bool TryHit(bool inContact)
    {
        // Ready needs Remaining to be exactly zero, which Tick's floor makes reachable.
        var landed = inContact && Ready;
        if (landed)
        {
            Remaining = Interval;
        }
        return landed;
    }

    /// <summary>Whether the gate has run down.</summary>
    public bool Ready => Remaining == 0.0;

    /// <summary>Fills the gate for at least the given seconds.</summary>
    public void Hold(double seconds)
    {
        // Hold only lengthens the wait and never shortens it, so a negative or smaller value does
        // nothing.
        if (seconds > Remaining)
        {
            Remaining = seconds;
        }
    }

    /// <summary>Clears the gate to ready.</summary>
    public void Reset() => Remaining = 0.0;

    /// <summary>Run down each tick, floored at ready.</summary>
    public void Tick(double dt)
    {
        Remaining -= dt;
        // The floor at exactly zero is what lets Ready's equality test come true.
        if (Remaining < 0.0)
        {
            Remaining = 0.0;
        }
    }
}
