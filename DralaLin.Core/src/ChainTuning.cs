using System.Text.Json;

namespace DralaLin.Core
{
    /// <summary>How long a variation may go quiet and still count.</summary>
    public sealed class ChainTuning
    {
        /// <summary>
        /// The shipped 3 seconds sits inside the window of 0.5 to 10.
        /// </summary>
        public double BaseGap = 3.0;

        internal static readonly DialSheet<ChainTuning> Sheet = new DialSheet<ChainTuning>()
            .Real("Resonance window (s)", 0.5, 10, 0.1, static s => ref s.BaseGap);
    }
}
