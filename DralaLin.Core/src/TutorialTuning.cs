namespace DralaLin.Core
{
    /// <summary>How Keeper Wren's lines write out and linger, and how near a lantern light counts.</summary>
    public sealed class TutorialTuning
    {
        public double TypeRate = 45.0;
        public double Linger = 0.6;
        public double RetireFade = 0.25;
        public double LightReach = 40.0;

        internal static readonly DialSheet<TutorialTuning> Sheet = new DialSheet<TutorialTuning>()
            .Real("Letters per second", 5, 200, 5, static s => ref s.TypeRate)
            .Real("Linger (s)", 0, 3, 0.1, static s => ref s.Linger)
            .Real("Fade (s)", 0.05, 1, 0.05, static s => ref s.RetireFade)
            .Real("Light reach", 10, 120, 2, static s => ref s.LightReach);
    }
}
