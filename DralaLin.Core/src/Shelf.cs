using System.Text.Json;

namespace DralaLin.Core;

/// <summary>
/// One drawer of tuning dials: a section of <see cref="Tunables"/>, its title, and the sheet that
/// hangs a dial for each of its fields.
/// </summary>
public abstract class Shelf
{
    /// <summary>The drawer's title; its upper-case form is the page the dials are grouped on.</summary>
    public readonly string Title;

    /// <summary>True for a drawer whose dials are marked deferred.</summary>
    public readonly bool Deferred;

    /// <summary>True for the PLAY drawer.</summary>
    public readonly bool Play;

    protected Shelf(string title, bool deferred, bool play)
    {
        Title = title;
        Deferred = deferred;
        Play = play;
    }

    /// <summary>
    /// The section's own JSON name, such as <c>hush</c>. It is also the prefix on every dial of
    /// the section: <c>hush.strength</c>.
    /// </summary>
    public abstract string Name { get; }

    ///<summary>Hang this section's dials into a list.</summary>
    internal abstract void LayOut(Tunables live, Tunables shipped, bool mend, List<Dial> into);

    /// <summary>The staging as this section's JSON.</summary>
    internal abstract string Print(Tunables values);

    /// <summary>
    /// Hang a section's dials on a drawer. The section's JSON name is taken from the end of the
    /// slot expression it is given.
    /// </summary>
    public static Shelf Of<TSection>(
        string title,
        Slot<Tunables, TSection> slot,
        DialSheet<TSection> sheet,
        bool deferred = false,
        bool plays = false,
        bool authors = false,
        [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(slot))] string field = "")
        where TSection : class
    {
        // The section's name, and with it the prefix of every dial, comes from the member the slot
        // expression ends on.
        return new Typed<TSection>(title, deferred, plays, JsonName(field), slot, sheet);
    }

    /// <summary>
    /// The snake-case JSON name of the member a slot expression ends on:
    /// <c>static s => ref s.ShellColor</c> gives <c>shell_color</c>.
    /// </summary>
    internal static string JsonName(string slotExpression)
    {
        // With no dot, LastIndexOf gives -1 and the whole expression is used.
        var dot = slotExpression.LastIndexOf('.');
        // Trailing parentheses and semicolons are stripped, so a slot given as `(s => ref s.Foo)`
        // still yields `foo`.
        var member = slotExpression.Substring(dot + 1).Trim().TrimEnd(')', ';');
        return JsonNamingPolicy.SnakeCaseLower.ConvertName(member);
    }

    /// <summary>
    /// Where one section's dials are collected: the prefix of their names, the page they are
    /// grouped on, and whether they are deferred.
    /// </summary>
    internal sealed class Layout
    {
        private readonly string prefix;
        private readonly string page;
        private readonly bool deferred;
        private readonly List<Dial> into;

        /// <summary>Whether a missing live value adopts the shipped one, so a stale staging mends itself.</summary>
        public readonly bool Mend;

        public Layout(string prefix, string page, bool deferred, bool mend, List<Dial> into)
        {
            this.prefix = prefix;
            this.page = page;
            this.deferred = deferred;
            this.into = into;
            Mend = mend;
        }

        /// <summary>Hang a numeric dial named <c>&lt;prefix&gt;.&lt;name&gt;</c>.</summary>
        public void Number(string name, string caption, DialRange range, bool whole, double shipped,
            Func<double> read, Action<double> write)
        {
            // The full dial name is the section prefix plus the field name, such as
            // `hush.strength`, or `hush.tint.0` for a colour component.
            into.Add(new Dial(prefix + "." + name, page, caption, range, shipped, whole, deferred, read, write));
        }
    }

    private sealed class Typed<TSection> : Shelf
        where TSection : class
    {
        private readonly string name;
        private readonly Slot<Tunables, TSection> slot;
        private readonly DialSheet<TSection> sheet;

        public Typed(string title, bool deferred, bool play, string name, Slot<Tunables, TSection> slot, DialSheet<TSection> sheet)
            : base(title, deferred, play)
        {
            this.name = name;
            this.slot = slot;
            this.sheet = sheet;
        }

        public override string Name => name;

        internal override void LayOut(Tunables live, Tunables shipped, bool mend, List<Dial> into)
        {
            // With no shipped set, the sheet's dials default to their live values.
            var fallback = shipped == null ? null : slot(shipped);
            ref var held = ref slot(live);
            if (held == null)
            {
                // A missing section hangs no dials unless mending with a shipped section to adopt.
                if (!mend || fallback == null) return;
                // The live set now holds its own copy of the shipped section.
                held = JsonSerializer.Deserialize<TSection>(JsonSerializer.Serialize(fallback, TuningJson.Options), TuningJson.Options);
            }
            // The page is the title in upper case, so two drawers whose titles differ only in case
            // share a page.
            sheet.LayOut(new Layout(name, Title.ToUpperInvariant(), Deferred, mend, into), held, fallback);
        }

        internal override string Print(Tunables values)
        {
            // Serialises the section in `values` with the shared tuning options. A null section
            // prints as JSON `null`.
            return JsonSerializer.Serialize(slot(values), TuningJson.Options);
        }
    }
}
