using DralaLin.Core;
namespace DralaLin.Presentation;
public sealed partial class ArenaRenderer
{
    /// <summary>Small pixel bits per §8.10.</summary>
    public enum Bit : byte
    {
        /// <summary>Speck.</summary>
        Speck,
        /// <summary>Chip.</summary>
        Chip,
        /// <summary>Lump.</summary>
        Lump,
        /// <summary>Shard.</summary>
        Shard,
        /// <summary>Puff.</summary>
        Puff,
        /// <summary>Cloud.</summary>
        Cloud,
        /// <summary>Star.</summary>
        Star,
        /// <summary>Coin.</summary>
        Coin,
        /// <summary>Flame.</summary>
        Flame,
        /// <summary>Bubble.</summary>
        Bubble,
        /// <summary>Skull.</summary>
        Skull,
        /// <summary>Dust.</summary>
        Dust,
    }

    /// <summary>Card layers, as flags, per §Cards.</summary>
    [System.Flags]
    public enum CardPart
    {
        /// <summary>
        /// Each layer has its own bit so layers combine with |. A new layer needs the next unused
        /// power of two.
        /// </summary>
        Familiar = 1,
        GarbFloor = 2,
        Burst = 4,
        TwirlFloor = 8,
        AuraBack = 16,
        SetMark = 32,
        Shadow = 64,
        Body = 128,
        Crest = 256,
        AuraFront = 512
    }

    /// <summary>Which shelter edge touches the seam per §Seam.</summary>
    enum ShelterSide
    {
        /// <summary>
        /// None is zero, the enum's default, so an unset side reads as no shelter.
        /// </summary>
        None,
        Below,
        Above,
        Right,
        Left
    }

    /// <summary>One graze pop per §Graze.</summary>
    struct GrazePop
    {
        public string Id;
        public Vec At;
        public Vec Player;
        public Vec Dir;
        public double Born;
        public int Chain;
        public bool Peak;
    }

    /// <summary>One footstep on the ground per §Walk.</summary>
    struct TrailMark
    {
        public Vec At;
        public double Born;
        public double Walked;
        public float Heat;
        public int Seed;
    }

    /// <summary>
    /// The bit values differ from CardPart's for the same names (AuraBack is 16 there and 2 here),
    /// so a value cast from one enum to the other selects different layers.
    /// </summary>
    [System.Flags]
    public enum PortraitPart
    {
        Familiar = 1,
        AuraBack = 2,
        Shadow = 4,
        Body = 8,
        Crest = 16,
        AuraFront = 32,
        /// <summary>
        /// Must stay the OR of every part: 1+2+4+8+16+32 = 63. A new part needs a new bit and a new
        /// total here.
        /// </summary>
        All = 63
    }
}
