namespace DralaLin.Core;

/// <summary>Where a field lives in a section: <c>static s => ref s.Field</c>.</summary>
public delegate ref TField Slot<in TSection, TField>(TSection section);

/// <summary>
/// Accrues a tunings section's numbers, shelf by shelf, by hanging a <see cref="Dial"/> for every
/// field. Its name is the section's prefix plus the field's JSON name, for example <c>hush.strength</c>.
/// Each dial carries a caption and a range, and it reads and writes the field on the live section.
///
/// A field's current value is whatever its <see cref="Slot{TSection,TField}"/> says. Its shipped
/// value comes from the shipped section when there is one, and from the live one otherwise. A
/// parameter is therefore named here once, with its caption and range.
/// </summary>
/// <typeparam name="TSection">The section of <see cref="Tunables"/> these parameters live in.</typeparam>
public sealed class DialSheet<TSection>
    where TSection : class
{
    /// <summary>
    /// One step per registered field, run in registration order; each gets the layout, the live
    /// section and the shipped section, which may be null.
    /// </summary>
    private readonly List<Action<Shelf.Layout, TSection, TSection>> steps = [];

    /// <summary>A fractional parameter: a size, an opacity, a duration in seconds...</summary>
    public DialSheet<TSection> Real(
        string caption,
        double low,
        double high,
        double notch,
        Slot<TSection, double> slot,
        [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(slot))] string field = "")
    {
        // Worked out once, when the sheet is built, from the caller's slot expression: `static s
        // => ref s.PlateGap` gives `plate_gap`.
        var name = Shelf.JsonName(field);
        // The shipped value is read when the sheet is laid out, not when it is built. With no
        // shipped section, the default is the live value itself.
        steps.Add((layout, live, shipped) => layout.Number(
            name, caption, new DialRange(low, high, notch), whole: false,
            shipped: shipped == null ? slot(live) : slot(shipped),
            read: () => slot(live), write: value => slot(live) = value));
        return this;
    }

    /// <summary>A whole parameter: a count, a level, a flag as 0 or 1.</summary>
    public DialSheet<TSection> Whole(
        string caption,
        double low,
        double high,
        double notch,
        Slot<TSection, int> slot,
        [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(slot))] string field = "")
    {
        var name = Shelf.JsonName(field);
        // Written values are rounded with Math.Round's default to-even rule, so 2.5 becomes 2 and
        // 3.5 becomes 4.
        steps.Add((layout, live, shipped) => layout.Number(
            name, caption, new DialRange(low, high, notch), whole: true,
            shipped: shipped == null ? slot(live) : slot(shipped),
            read: () => slot(live), write: value => slot(live) = (int)Math.Round(value)));
        return this;
    }

    /// <summary>
    /// A colour, one whole-number dial per component, named <c>&lt;field&gt;.0</c>, <c>.1</c>, <c>.2</c>
    /// and captioned R, G and B.
    ///
    /// When mending, a missing colour takes the shipped one. A colour that does not have three
    /// components is replaced by a copy of the shipped one.
    /// </summary>
    public DialSheet<TSection> Colour(
        string caption,
        double low,
        double high,
        double notch,
        Slot<TSection, int[]> slot,
        [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(slot))] string field = "")
    {
        var name = Shelf.JsonName(field);
        steps.Add((layout, live, shipped) =>
        {
            var fallback = shipped == null ? null : slot(shipped);
            ref var stored = ref slot(live);
            // Without mending, or with nothing shipped, a missing colour hangs no dials at all.
            if (stored == null)
            {
                if (!layout.Mend || fallback == null) return;
                // The live field takes a copy of the shipped array here.
                stored = [.. fallback];
            }
            // Only checked when mending with a shipped colour. Otherwise a colour of any length
            // keeps its length and hangs that many dials.
            if (layout.Mend && stored.Length != 3 && fallback != null)
                stored = [.. fallback];
            // The closures hold this array, so they keep addressing it even if the field is later
            // given another.
            var held = stored;
            for (var i = 0; i < held.Length; i++)
            {
                // A fresh copy for each pass. Without it, every read and write closure would share
                // the loop's single `i` and address the index past the end.
                var channel = i;
                // Components past the third are captioned by their digit, so a fourth gets "3".
                // Where the shipped colour is shorter, that channel's default is its live value.
                layout.Number(
                    $"{name}.{channel}", $"{caption} {(channel < 3 ? "RGB"[channel] : (char)('0' + channel))}",
                    new DialRange(low, high, notch), whole: true,
                    shipped: fallback != null && channel < fallback.Length ? fallback[channel] : held[channel],
                    read: () => held[channel], write: value => held[channel] = (int)Math.Round(value));
            }
        });
        return this;
    }

    /// <summary>
    /// A table of whole numbers: every member is a dial of its own at
    /// <c>&lt;section&gt;.&lt;field&gt;.&lt;key&gt;</c>, captioned with its key.
    ///
    /// The keys are whatever the live table carries. When mending, keys that only the shipped table
    /// has are added first.
    /// </summary>
    public DialSheet<TSection> Table(
        double low,
        double high,
        double notch,
        Slot<TSection, Dictionary<string, int>> slot,
        [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(slot))] string field = "") =>
        Listing(new DialRange(low, high, notch), slot, field, whole: true, widen: n => n, narrow: v => (int)Math.Round(v));

    /// <summary>A table of fractions, each member a dial of its own.</summary>
    public DialSheet<TSection> Table(
        double low,
        double high,
        double notch,
        Slot<TSection, Dictionary<string, double>> slot,
        [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(slot))] string field = "") =>
        Listing(new DialRange(low, high, notch), slot, field, whole: false, widen: n => n, narrow: v => v);

    /// <summary>
    /// One table, reachable from either element type: <see cref="Slot{TSection,TField}"/> cannot
    /// take an open generic, so the two public overloads close the same body over counts and over
    /// fractions through the conversion pair.
    /// </summary>
    private DialSheet<TSection> Listing<T>(DialRange range, Slot<TSection, Dictionary<string, T>> slot, string field,
        bool whole, Func<T, double> widen, Func<double, T> narrow)
        where T : struct
    {
        var name = Shelf.JsonName(field);
        steps.Add((layout, live, shipped) =>
        {
            var fallback = shipped == null ? null : slot(shipped);
            ref var stored = ref slot(live);
            if (stored == null)
            {
                if (!layout.Mend || fallback == null) return;
                stored = new Dictionary<string, T>(fallback, fallback.Comparer);
            }
            var held = stored;
            // TryAdd leaves keys the live table already has untouched and only fills in the
            // missing ones.
            if (layout.Mend && fallback != null)
                foreach (var (key, value) in fallback) held.TryAdd(key, value);
            // The keys are copied first, so the dials laid out are exactly the keys present at
            // this moment.
            foreach (var key in held.Keys.ToArray())
            {
                // A key the shipped table lacks takes its own live value as its default.
                var current = fallback != null && fallback.TryGetValue(key, out var falling)
                    ? falling
                    : held[key];
                layout.Number(
                    $"{name}.{key}", key, range, whole,
                    shipped: widen(current),
                    read: () => widen(held[key]), write: value => held[key] = narrow(value));
            }
        });
        return this;
    }

    /// <summary>
    /// Lay the fields' dials onto a shelf. They read and write the live section and take their
    /// shipped values from the shipped section when one is given.
    /// </summary>
    internal void LayOut(Shelf.Layout layout, TSection live, TSection shipped)
    {
        // Dials are hung in the order the fields were registered on the sheet.
        foreach (var step in steps) step(layout, live, shipped);
    }
}
