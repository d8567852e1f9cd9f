using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace DralaLin.Core
{
    /// <summary>
    /// One number a sheet lets move: what it reads, what it may move to, what ships, and how a
    /// dial slides over it. The read and the write are the field itself, so a dial never copies
    /// the number it changes.
    /// </summary>
    public sealed class Dial
    {
        /// <summary>
        /// These are kept private, so every write from outside passes through Now or Restore and so
        /// through Fit.
        /// </summary>
        private readonly Func<double> reader;
        private readonly Action<double> writer;

        /// <summary>Where the number is found again, dotted. Never shown.</summary>
        public readonly string Path;
        /// <summary>The heading it gathers under.</summary>
        public readonly string Page;
        /// <summary>What the line says.</summary>
        public readonly string Caption;
        /// <summary>The window the slider covers.</summary>
        public readonly DialRange Range;
        /// <summary>What the code sets.</summary>
        public readonly double Shipped;
        /// <summary>Holds to whole numbers: a count, a size, a distance in pixels, a hurt that lands in whole points.</summary>
        public readonly bool Whole;
        /// <summary>A number not yet read live.</summary>
        public readonly bool Deferred;

        public Dial(string path, string page, string caption, DialRange range, double shipped, bool whole, bool deferred,
            Func<double> read, Action<double> write)
        {
            reader = read;
            writer = write;
            Path = path;
            Page = page;
            Caption = caption;
            Range = range;
            Shipped = shipped;
            Whole = whole;
            Deferred = deferred;
        }

        /// <summary>
        /// What the dial reads. Writing holds the number inside the window first, so a slider
        /// landing on a new edge records a value that means what it says, and a non-number sets
        /// the code's shipped value rather than the weakest value in the window.
        /// </summary>
        public double Now
        {
            // The value is read live each time. Moved compares it exactly with Shipped, so any
            // difference, however small, shows.
            get => reader();
            set => writer(Fit(value));
        }

        /// <summary>Whether the number is off the code's shipped value, which is what the reset arrow means.</summary>
        public bool Moved => reader() != Shipped;

        /// <summary>What a wanted number becomes on this dial: held inside the window and, for a whole dial, whole.</summary>
        public double Fit(double wanted)
        {
            // Hold's comparisons are all false for NaN and would pass it through, so non-finite
            // wishes are caught here. They get Shipped back as is.
            if (!double.IsFinite(wanted))
                return Shipped;
            // Restore passes Shipped through here too, so a shipped value outside the window lands
            // on its nearest edge.
            return Range.Hold(wanted, Whole);
        }

        /// <summary>Back to the code's shipped value.</summary>
        public void Restore() => writer(Fit(Shipped));
    }

    /// <summary>
    /// The window a dial's slider covers.
    /// </summary>
    public readonly record struct DialRange(double Low, double High, double Notch)
    {
        /// <summary>A wanted number held inside the window, and whole when the dial deals in whole numbers.</summary>
        public double Hold(double wanted, bool whole)
        {
            // Notch plays no part here, so a real dial keeps values that fall between notches.
            double held = wanted < Low ? Low : wanted > High ? High : wanted;
            // Math.Round rounds halves to even by default: 2.5 becomes 2, and 3.5 becomes 4.
            return whole ? Math.Round(held) : held;
        }
    }
}
