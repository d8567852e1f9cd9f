using System.Text.Json;

namespace DralaLin.Core
{
    /// <summary>
    /// The look of a finished boss: the trail it lays and how far, what a hit costs it, and a
    /// beam's span.
    /// </summary>
    public sealed class CosmeticLookTuning
    {
        /// <summary>Shipped trail opacity.</summary>
        public double TrailAlpha = 0.45;
        /// <summary>Shipped reach of the trail, in px.</summary>
        public double TrailLength = 40;
        /// <summary>Shipped spacing between trail marks, in px.</summary>
        public double TrailSpacing = 5;
        /// <summary>How many seconds a standing mark keeps.</summary>
        public double TrailSeconds = 0.8;
        /// <summary>How far the ring spreads.</summary>
        public double BurstRadius = 22;
        /// <summary>Seconds the burst reads.</summary>
        public double BurstSeconds = 0.35;
        /// <summary>Gap between bursts, in seconds.</summary>
        public double BurstGap = 0.1;
        /// <summary>Seconds the finisher reads.</summary>
        public double FinisherSeconds = 1.2;
        /// <summary>Seconds the hit's extra reads.</summary>
        public double FlourishSeconds = 0.5;
        /// <summary>How far a hit dims the finisher and a beam, a share of what they set.</summary>
        public double HitDim = 0.6;
        /// <summary>How long that dim holds.</summary>
        public double HitDimSeconds = 0.6;
        /// <summary>What Reduce motion keeps of each scale here.</summary>
        public double ReduceMotionShare = 0.5;
        /// <summary>How long an Untouchable's standing marks stay after the hit.</summary>
        public double TarnishSeconds = 3.0;
        /// <summary>Shipped span of a beam, in px in the space it sweeps.</summary>
        public double BeamLength = 40;
        /// <summary>Shipped reach of the trail, in view px (v2).</summary>
        public double TrailReach = 110;
        /// <summary>How many seconds a standing mark keeps (v2).</summary>
        public double TrailLife = 1.1;
        /// <summary>How strong the trail reads (v2).</summary>
        public double TrailOpacity = 0.75;
        /// <summary>How big each trail mark is (v2).</summary>
        public double TrailSize = 1.35;
        /// <summary>How far the finisher reaches at the far edge, as a share of what it reaches mid-arena (v2).</summary>
        public double FinisherEdgeScale = 0.75;
        /// <summary>How long the finisher reads (v2).</summary>
        public double FinisherSeconds2 = 1.6;

        /// <summary>
        /// The v2 dials are fields of their own beside the first set. Moving TrailOpacity leaves
        /// TrailAlpha as it was, and each keeps its own window. Burst gap, both dims, the Reduce
        /// motion share and tarnish may go to 0. Trail mark spacing never does, since its floor is
        /// 1. Finisher at the edge runs to 1.5, so the edge may reach past mid-arena. Every shipped
        /// value lies inside its window and is not moved by a reset.
        /// </summary>
        internal static readonly DialSheet<CosmeticLookTuning> Sheet = new DialSheet<CosmeticLookTuning>()
            .Real("Trail opacity", 0.0, 1.0, 0.05, static s => ref s.TrailAlpha)
            .Real("Trail span", 4, 80, 2, static s => ref s.TrailLength)
            .Real("Trail mark spacing", 1, 20, 0.5, static s => ref s.TrailSpacing)
            .Real("Trail mark life (s)", 0.1, 3, 0.05, static s => ref s.TrailSeconds)
            .Real("Burst radius", 4, 40, 1, static s => ref s.BurstRadius)
            .Real("Burst lasts (s)", 0.1, 1, 0.05, static s => ref s.BurstSeconds)
            .Real("Burst gap (s)", 0.0, 1, 0.01, static s => ref s.BurstGap)
            .Real("Finisher length (s)", 0.2, 3, 0.1, static s => ref s.FinisherSeconds)
            .Real("Flourish length (s)", 0.1, 2, 0.05, static s => ref s.FlourishSeconds)
            .Real("Dim when hit", 0.0, 1, 0.05, static s => ref s.HitDim)
            .Real("Dim when hit (s)", 0.0, 2, 0.05, static s => ref s.HitDimSeconds)
            .Real("Share with Reduce motion", 0.0, 1, 0.05, static s => ref s.ReduceMotionShare)
            .Real("Untouchable tarnish (s)", 0.0, 6, 0.25, static s => ref s.TarnishSeconds)
            .Real("Lighthouse beam", 10, 80, 2, static s => ref s.BeamLength)
            .Real("Trail reach (v2)", 20, 200, 5, static s => ref s.TrailReach)
            .Real("Trail life (v2, s)", 0.2, 3, 0.05, static s => ref s.TrailLife)
            .Real("Trail opacity (v2)", 0.0, 1, 0.05, static s => ref s.TrailOpacity)
            .Real("Trail mark size (v2)", 0.5, 3, 0.05, static s => ref s.TrailSize)
            .Real("Finisher at the edge", 0.2, 1.5, 0.05, static s => ref s.FinisherEdgeScale)
            .Real("Finisher length (v2, s)", 0.2, 3, 0.1, static s => ref s.FinisherSeconds2);
    }
}
