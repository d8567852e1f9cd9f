/*
 * Holds hand and board settings as int fields, with one static sheet listing each as a Whole
 * entry. Several ints act as 0 or 1 switches, or a 0 to 2 choice, as their captions spell out.
 */
using System.Text.Json;

namespace DralaLin.Core
{
    /// <summary>What a hand holds and how many tries it gets.</summary>
    public sealed class CardTuning
    {
        /// <summary>
        /// With no initializer it starts at 0, the first choice in its 0 to 2 span.
        /// </summary>
        public int Look;
        public int HandSize = 6;
        public int Redeals = 1;
        public int Copies = 2;
        public int Unlocks = 1;
        public int Piles = 1;
        public int FaceAtPointer = 1;

        /// <summary>
        /// Entries need not follow field order: Look is listed fifth.
        /// </summary>
        internal static readonly DialSheet<CardTuning> Sheet = new DialSheet<CardTuning>()
            .Whole("Cards in a hand", 3, 11, 1, static s => ref s.HandSize)
            .Whole("Redeals per hand", 0, 5, 1, static s => ref s.Redeals)
            .Whole("Copies of each card", 1, 5, 1, static s => ref s.Copies)
            .Whole("Clears unlock cards (1 yes)", 0, 1, 1, static s => ref s.Unlocks)
            .Whole("Card look (0 tall, 1 tag, 2 corner)", 0, 2, 1, static s => ref s.Look)
            .Whole("Board (1 piles, 0 dealt hand)", 0, 1, 1, static s => ref s.Piles)
            .Whole("Laid card's face (1 by the pointer, 0 under its phase)", 0, 1, 1, static s => ref s.FaceAtPointer);
    }
}
