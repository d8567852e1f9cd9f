namespace DralaLin.Core
{
    /// <summary>
    /// The Aura Ward: how much of it a phase raises, how close dodges strike it, and what its shell
    /// and core pay and cost when they break.
    /// </summary>
    public sealed class WardTuning
    {
        /// <summary>Ward per second of phase, so a 30 s phase raises 300.</summary>
        public double Density = 10.0;
        public double ShellShare = 0.4;
        public double StrikeBase = 6.0;
        public double StrikeStep = 1.5;
        public int StrikeStepCap = 6;
        public double ShellStaggerSeconds = 1.0;
        public int CoreResonance = 3;
        public double StaggerSeconds = 2.0;
        /// <summary>A shattered core ends the phase once this share of it has been fought.</summary>
        public double MinShare = 0.6;
        public int ShellPoints = 500;
        public int BreakPoints = 1500;
        /// <summary>Flags as 0 or 1: whether a challenge is warded, and the two holds.</summary>
        public int InChallenge = 1;
        public int HoldPaths = 1;
        public int HoldRushes = 1;

        internal static readonly DialSheet<WardTuning> Sheet = new DialSheet<WardTuning>()
            .Real("Ward per second of phase", 1, 40, 0.5, static s => ref s.Density)
            .Real("Shell share", 0, 0.9, 0.05, static s => ref s.ShellShare)
            .Real("Strike", 0.5, 40, 0.5, static s => ref s.StrikeBase)
            .Real("Strike per link", 0, 10, 0.25, static s => ref s.StrikeStep)
            .Whole("Links that add", 0, 20, 1, static s => ref s.StrikeStepCap)
            .Real("Shell stagger (s)", 0, 5, 0.1, static s => ref s.ShellStaggerSeconds)
            .Whole("Resonance the core needs", 1, 20, 1, static s => ref s.CoreResonance)
            .Real("Stagger (s)", 0, 8, 0.1, static s => ref s.StaggerSeconds)
            .Real("Least share fought", 0, 1, 0.05, static s => ref s.MinShare)
            .Whole("Shell points", 0, 5000, 50, static s => ref s.ShellPoints)
            .Whole("Shatter points", 0, 10000, 50, static s => ref s.BreakPoints)
            .Whole("Warded challenge", 0, 1, 1, static s => ref s.InChallenge)
            .Whole("Hold paths", 0, 1, 1, static s => ref s.HoldPaths)
            .Whole("Hold rushes", 0, 1, 1, static s => ref s.HoldRushes);
    }
}
