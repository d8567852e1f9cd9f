/*
 * Holds the thresholds the achievements check, as public fields with shipped defaults, and one
 * shared static sheet that lists each field with a caption, numeric bounds, a step and a ref
 * accessor. Because each accessor returns a ref to the field itself, whatever the sheet drives
 * reads and writes that instance's field directly. Counts are ints listed as Whole entries, while
 * timings and shares are doubles listed as Real entries.
 */
using System.Text.Json;

namespace DralaLin.Core
{
    /// <summary>
    /// When each achievement puts its hand up. Counts are a run's count or the whole saved count,
    /// and progress notice is the share of the way in.
    /// </summary>
    public sealed class AchievementTuning
    {
        /// <summary>
        /// The three resonance tiers ship as doubling counts, 8, 16 and 32, and the sheet gives all
        /// three the same 1 to 200 span.
        /// </summary>
        public int Resonance1 = 8;
        public int Resonance2 = 16;
        public int Resonance3 = 32;
        public int PeakLinks = 5;
        /// <summary>
        /// A share of full health rather than points, which the sheet lets move from 0.01 to 0.5.
        /// </summary>
        public double NearDeathHealth = 0.1;
        public int HushCrowd = 8;
        public double RecallDodgeSeconds = 2.0;
        public int ArtsInRun = 3;
        public double WireSeconds = 1.0;
        /// <summary>
        /// Shipped values sit far below the sheet's top of 1000000, and the sheet steps these
        /// counts by 100.
        /// </summary>
        public int Dodges1 = 500;
        public int Dodges2 = 5000;
        public int Dodges3 = 25000;
        public int WardBreaks1 = 25;
        public int WardBreaks2 = 250;
        public int WardBreaks3 = 1000;
        public int Clears1 = 10;
        public int Clears2 = 50;
        public int Clears3 = 200;
        /// <summary>
        /// These tiers are ints, and the sheet's top of 1000000000 stays under int.MaxValue
        /// (2147483647), so the bound fits the field.
        /// </summary>
        public int Aura1 = 100000;
        public int Aura2 = 1000000;
        public int Aura3 = 5000000;
        /// <summary>
        /// Shares between 0 and 1, stepped by 0.05 on the sheet, and shipped evenly spaced 0.25
        /// apart.
        /// </summary>
        public double ProgressNotice1 = 0.25;
        public double ProgressNotice2 = 0.5;
        public double ProgressNotice3 = 0.75;

        /// <summary>
        /// Static, so it is built once and shared by every instance. Each lambda is static and
        /// captures nothing, so it works on whichever instance it is handed.
        /// </summary>
        internal static readonly DialSheet<AchievementTuning> Sheet = new DialSheet<AchievementTuning>()
            .Whole("Resonance tier 1 (links)", 1, 200, 1, static s => ref s.Resonance1)
            .Whole("Resonance tier 2 (links)", 1, 200, 1, static s => ref s.Resonance2)
            .Whole("Resonance tier 3 (links)", 1, 200, 1, static s => ref s.Resonance3)
            .Whole("Peak links in one run", 1, 50, 1, static s => ref s.PeakLinks)
            .Real("Near death (health share)", 0.01, 0.5, 0.01, static s => ref s.NearDeathHealth)
            .Whole("Shots in one Hush", 1, 100, 1, static s => ref s.HushCrowd)
            .Real("Close dodge after Recall (s)", 0.1, 10.0, 0.1, static s => ref s.RecallDodgeSeconds)
            .Whole("Arts spent in one run", 1, 30, 1, static s => ref s.ArtsInRun)
            .Real("Down to the wire (s)", 0.1, 5.0, 0.1, static s => ref s.WireSeconds)
            .Whole("Close dodges tier 1", 1, 1000000, 100, static s => ref s.Dodges1)
            .Whole("Close dodges tier 2", 1, 1000000, 100, static s => ref s.Dodges2)
            .Whole("Close dodges tier 3", 1, 1000000, 100, static s => ref s.Dodges3)
            .Whole("Ward breaks tier 1", 1, 100000, 5, static s => ref s.WardBreaks1)
            .Whole("Ward breaks tier 2", 1, 100000, 5, static s => ref s.WardBreaks2)
            .Whole("Ward breaks tier 3", 1, 100000, 5, static s => ref s.WardBreaks3)
            .Whole("Boss clears tier 1", 1, 10000, 1, static s => ref s.Clears1)
            .Whole("Boss clears tier 2", 1, 10000, 1, static s => ref s.Clears2)
            .Whole("Boss clears tier 3", 1, 10000, 1, static s => ref s.Clears3)
            .Whole("Aura earned tier 1", 1000, 1000000000, 1000, static s => ref s.Aura1)
            .Whole("Aura earned tier 2", 1000, 1000000000, 1000, static s => ref s.Aura2)
            .Whole("Aura earned tier 3", 1000, 1000000000, 1000, static s => ref s.Aura3)
            .Real("Steam progress popup 1", 0.0, 1.0, 0.05, static s => ref s.ProgressNotice1)
            .Real("Steam progress popup 2", 0.0, 1.0, 0.05, static s => ref s.ProgressNotice2)
            .Real("Steam progress popup 3", 0.0, 1.0, 0.05, static s => ref s.ProgressNotice3);
    }
}
