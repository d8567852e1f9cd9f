/*
 * Holds what the arts cost and pay as double fields with shipped defaults, plus one static sheet
 * that lists every field as a Real entry with a caption, bounds, a step and a ref accessor to the
 * field.
 */
using System.Text.Json;

namespace DralaLin.Core
{
    /// <summary>
    /// What the arts cost and pay.
    /// </summary>
    public sealed class ArtTuning
    {
        public double MeterFull = 100.0;
        public double PerDodge = 4.0;
        public double PerLink = 0.5;
        /// <summary>
        /// The shipped cap of 8.0 is twice PerDodge's 4.0, and the sheet lets it reach 40.
        /// </summary>
        public double MostPerDodge = 8.0;
        public double HitCost = 10.0;
        public double HushRadius = 70.0;
        /// <summary>
        /// Recall and Feint are in seconds, and the sheet steps both by 0.25.
        /// </summary>
        public double RecallSeconds = 1.5;
        public double CrescendoShare = 0.5;
        public double FeintSeconds = 2.5;

        internal static readonly DialSheet<ArtTuning> Sheet = new DialSheet<ArtTuning>()
            .Real("Meter when full", 10, 400, 5, static s => ref s.MeterFull)
            .Real("Fill per close dodge", 0, 20, 0.25, static s => ref s.PerDodge)
            .Real("Fill per link", 0, 5, 0.25, static s => ref s.PerLink)
            .Real("Most fill per dodge", 0, 40, 0.5, static s => ref s.MostPerDodge)
            .Real("Cost of a hit", 0, 100, 1, static s => ref s.HitCost)
            .Real("Hush reach", 10, 200, 5, static s => ref s.HushRadius)
            .Real("Recall (s back)", 0.25, 5, 0.25, static s => ref s.RecallSeconds)
            .Real("Crescendo share", 0, 2, 0.05, static s => ref s.CrescendoShare)
            .Real("Feint (s)", 0.25, 8, 0.25, static s => ref s.FeintSeconds);
    }
}
