using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;

namespace DralaLin;

public sealed partial class ArenaGame : Game {
    private void DrawSocket(Rectangle slot, int phase, int socket, string id) {
        bool mercy = socket == 2;
        bool focused = roadStop == phase && roadSocket == socket;

        Color ink = mercy ? MercyInk : OmenInk;
        var portent = Portent.Named(id);

        // The button goes down first, so a click focuses this socket and steps its card.
        Button("", slot, () => {
            (roadStop, roadSocket) = (phase, socket);
            StepSocket(phase, socket, 1);
        }, false, false, true, 14, null, null);
        canvas.Rect(slot, portent == null ? new Color(12, 15, 26) : Canvas.WithOpacity(ink, 0.22f));
        if (portent == null) {
            DashedEdge(slot, Canvas.WithOpacity(ink, 0.45f));
        } else {
            canvas.Border(slot, ink, 1);
        }

        if (focused) {
            canvas.Rect(new Rectangle(slot.X, slot.Y, 4, slot.Height), ink);
        }

        string name = portent?.Name.ToUpperInvariant() ?? (mercy ? "MERCY" : "OMEN");
        Text(canvas.Fit(name, slot.Width - 16, CapSize), slot.X + 10, slot.Y + 5, CapSize,
             portent == null ? Canvas.WithOpacity(Canvas.Muted, 0.8f) : Canvas.TextColor, true);
        // An empty socket has no weight to show.
        if (portent == null) {
            return;
        }

        RoadTuning tune = Tunables.Current.Road;
        double weight = portent.Weight(tune);
        // A mercy's weight takes away from the phase's pay and an omen's adds to it, hence the
        // sign.
        Text(mercy ? $"-{weight:0.00}" : $"+{weight:0.00}", slot.X + 10, slot.Y + 21, CapSize, ink);
    }

    /// <summary>
    /// The lines under the road that name what the cursor is on, and the keys.
    /// </summary>
    private void DrawRoadDetail(OmenRoad road, RoadTuning n) {
        // Nothing underlines the selected roster row any more, so the detail line has to be what
        // says which omen or mercy the cursor is on.
        int y = 420;
        // The cursor row is whatever's under it: an omen, a mercy, or the dealer.
        bool dealer = roadSocket == 3;
        // The hand row, socket 3, has no detail lines, not even the key line.
        if (dealer) {
            return;
        }
        string id = InSocket(road.At(roadStop), roadSocket);
        var portent = Portent.Named(id);
        if (portent != null) {
            Color tint = portent.Side == PortentSide.Mercy ? MercyInk : OmenInk;
            Text($"{portent.Name.ToUpperInvariant()}  /  PHASE {roadStop + 1}", 66, y, 14,
                 tint, true);
            Text(canvas.Fit(PortentLine(portent, n), 1140f, CapSize),
                 66, y + TileSize, CapSize, Canvas.TextColor);
        } else {
            bool mercy = roadSocket == 2;
            Text(mercy ? "AN EMPTY MERCY SOCKET" : "AN EMPTY OMEN SOCKET", 66, y, 14,
                 Canvas.Muted, true);
            Text(mercy
                 ? "Mercies soften this phase and take a share of its pay: Enter lays one."
                 : "Omens sharpen this phase and add to its pay: Enter lays one (two at most).",
                 66, y + TileSize, CapSize, NoteInk);
        }

        Text("Left/Right phase   Up/Down socket   Enter next   Backspace previous   Del clear",
             66, y + 42, CapSize, NoteInk);
    }

    /// <summary>
    /// The arts as an optional assist: one of them eases the road, chosen (or left not) before
    /// launch and paid for like a Mercy.
    /// </summary>
    private void DrawArtChoice(ArtTuning n) {
        const int ArtsW = 268;
        const int ArtsGap = 8;
        int top = 488;
        Text("AN ART AS AN ASSIST (OPTIONAL)", 66, top - 4, CapSize,
             Canvas.TextColor, true);
        Text("It eases the road and takes " + NumberText.Percent(Tunables.Current.Road.AssistShare)
             + " of every phase's pay, as a Mercy does.",
             330, top - 4, CapSize, NoteInk);
        foreach (var (a, i) in Art.All.Select((each, order) => (each, order))) {
            // The boxes sit at a 276 px pitch from x 66, so the third box, i = 2, starts at 618.
            var box = new Rectangle(66 + i * (ArtsW + ArtsGap), top + 14, ArtsW, 70);
            bool taken = settings.RoadArt == a.Id, focused = roadSocket == 3 && artFocus == i;
            Color tint = ArtColor(a.Id);
            string artId = a.Id;
            int index = i;
            Button("", box, () => {
                roadSocket = 3;
                artFocus = index;
                ChooseArt(artId);
            }, false, false, true, 14, null, null);
            canvas.Rect(box, taken ? Canvas.WithOpacity(tint, 0.18f) : SocketFill);
            canvas.Border(box, taken ? tint : focused ? Canvas.WithOpacity(tint, 0.7f) : RoadEdge, taken ? 2 : 1);
            if (focused) {
                canvas.Rect(new Rectangle(box.X, box.Y, 4, box.Height), tint);
            }

            DrawArtMark(canvas, a.Id, new Vector2(box.X + 26, box.Y + 24), 11, tint);
            Text(a.Name.ToUpperInvariant(), box.X + 48, box.Y + 10, 14,
                 taken ? tint : Canvas.TextColor, true);
            // Right-aligned: the word's width plus a CapSize margin is taken from the box's right
            // edge.
            Text(taken ? "TAKEN" : "", box.Right - CapSize - (int)canvas.Measure("TAKEN", CapSize, true).X, box.Y + CapSize,
                 CapSize, tint, true);
            canvas.Wrap(ArtLine(a, n), new Vector2(box.X + 48, box.Y + 30), box.Width - 58, CapSize, NoteInk, false, 3f);
        }
    }

    /// <summary>
    /// What the road pays on average, and whether it ranks on the leaderboard.
    /// </summary>
    private void DrawRoadSummary(OmenRoad road, RoadRules rules) {
        int phases = RoadPhases;
        // A plain average over the phases, for a clear and for a defeat.
        double evenPay = Enumerable.Range(0, phases).Average(p => rules.PaysAt(p, true));
        double losePay = Enumerable.Range(0, phases).Average(p => rules.PaysAt(p, false));
        int y = 596;
        Text("EVEN PHASES PAY", 66, y, CapSize, NoteInk, true);
        Text(Factor(evenPay), 210, y - 3, 16,
             evenPay > 1 ? OmenInk : evenPay < 1 ? MercyInk : Canvas.TextColor, true);
        Text(string.Create(CultureInfo.InvariantCulture,
                           $"for a clear, {Factor(losePay)} if defeated. A phase's own points pay at its own factor."),
             300, y, CapSize, NoteInk);

        // An empty road doesn't rank, so at least one card has to be laid first.
        bool mandatory = road.IsEmpty;
        Text("LEADERBOARD", 66, y + 26, CapSize, NoteInk, true);
        Text(mandatory ? "LAY ONE FIRST" : "RANKS",
             180, y + 26, CapSize, mandatory ? Canvas.Red : Canvas.Green, true);
        Text(mandatory ? "The Omen Road needs at least one Omen or Mercy. Challenge is the plain fight."
             : "On the Omen Road board, by road score: the score times this road's multiplier.",
             300, y + 26, CapSize, NoteInk);
    }

    // ---- cards -------------------------------------------------------------

    private bool CardsOn => renderer.Anim.On("road_cards");

    /// <summary>
    /// True in the two-pile deal; false in the legacy shared hand (the save before this one).
    /// </summary>
    private bool PilesOn => Tunables.Current.Cards.Piles != 0;

    /// <summary>
    /// Open the omen cards: who you are against, in what colours, at what multiplier.
    /// </summary>
    private void OpenCards() {
        // Omens beaten, as RoadMultipliersPage counts them -- not Cleared.Count, which also
        // holds the mercies and so told the deal there were more omens than exist. A dead
        // save can carry a boss the game no longer has; that shouldn't raise you.
        bossesCleared = 0;
        try {
            // bossesCleared is zeroed before the try, so a failed read leaves the count at 0
            // rather than at the last visit's value.
            bossesCleared = store.ClearedBosses(settings.Player).Count(key => catalog.Encounters.ContainsKey(key) && !catalog.Creations.ContainsKey(key));
        } catch (Exception) {
            // A busy shared database; the road's one boss still draws without this count.
        }
        ownedCards = RoadDeck.Owned(bossesCleared, Tunables.Current.Cards);
        heldCard = "";
        heldByPointer = draggingCard = false;
        handFocus = handScroll = 0;
        cardNote = "";
        omenSlots.Clear();
        // The legacy hand is dealt only when the save carries none, so reopening within a visit
        // keeps the same hand.
        if (!PilesOn && settings.RoadHand == null) {
            DealHand(fresh: true);
        }
    }

    /// <summary>
    /// The legacy shared hand: minted when this visit's deal came up, carried in the save, and
    /// everything given back at the next deal. Under PilesOn the hand is derived instead, and this
    /// list only keeps the keyboard's walk of it honest.
    /// </summary>
    private List<string> Hand => PilesOn ? RoadDeck.InBoardOrder(ownedCards.Select(card => card.Id)).ToList()
        : settings.RoadHand ??= new List<string>();

    /// <summary>
    /// The count takes in both the laid road and the held card, so a held card is out of its pile
    /// until it is laid or put back.
    /// </summary>
    private int PileLeft(string id) => RoadDeck.Left(id, ownedCards, Tunables.Current.Cards, LaidRoad, heldCard);

    /// <summary>
    /// Where a held card goes back to: a shared hand remembers nothing, but a pile does, on top.
    /// </summary>
    private string BackTo => PilesOn ? "back on its pile" : "back in your hand";

    /// <summary>
    /// A fresh deal is free at the start of the visit and costs a Redeal after that.
    /// </summary>
    private void DealHand(bool fresh) {
        if (fresh) {
            settings.RoadRedeals = Tunables.Current.Cards.Redeals;
        } else {
            // A redeal with no charges left does nothing: the hand, the save and the sound all
            // stay as they were.
            if (settings.RoadRedeals <= 0) {
                return;
            }
            settings.RoadRedeals--;
        }

        // Headless runs deal from a fixed seed, so their frames come out the same every time.
        System.Random deal = smoke || capture != null ? new System.Random(26) : cardDeal;
        settings.RoadHand = RoadDeck.Deal(ownedCards, Tunables.Current.Cards, deal);
        // A new hand invalidates the old focus and scroll positions.
        handFocus = handScroll = 0;
        SaveSettings();
        if (!fresh) {
            UiNew("omen-raise", "omen-raise");
        }
    }

    /// <summary>
    /// Moving on ends the current hand (redeal charges reset in DealHand(true)).
    /// </summary>
    private void HandDue() {
        // A null hand is what makes the next OpenCards deal afresh and reset the redeal charges.
        settings.RoadHand = null;
        SaveSettings();
    }

    private void ToHand(IEnumerable<string> ids) {
        // With piles, what's left on each pile follows from the road and the held card, so there
        // is no hand to give cards back to.
        if (PilesOn) {
            return;
        }

        settings.RoadHand = new List<string>(RoadDeck.InBoardOrder(Hand.Concat(ids)));
        SaveSettings();
    }

    // ---- sockets -----------------------------------------------------------

    /// <summary>
    /// A phase's two omen sockets, in the order they were filled.
    /// Slots order is purely a UI stability nicety; the board set is order independent.
    /// </summary>
    private string[] OmenSlots(int phase) {
        var stop = LaidRoad.At(phase);
        if (omenSlots.TryGetValue(phase, out var slots)
            && slots.Where(omen => omen != "").OrderBy(omen => omen, StringComparer.Ordinal).SequenceEqual(stop.Omens)) {
            return slots.ToArray();
        }
        return [stop.Omens.ElementAtOrDefault(0) ?? "", stop.Omens.ElementAtOrDefault(1) ?? ""];
    }

    private string ShownInSocket(int phase, int socket)
        => socket == 2 ? LaidRoad.At(phase).Mercy : OmenSlots(phase)[socket];

    /// <summary>
    /// That same phase with a card put into one of its sockets.
    /// </summary>
    private (RoadStop stop, string[] slots) WithCard(int phase, int socket, string id) {
        var stop = LaidRoad.At(phase);
        var slots = OmenSlots(phase);
        if (socket == 2) {
            return (RoadStop.Of(stop.Omens, id), slots);
        }

        slots[socket] = id;
        return (RoadStop.Of(slots.Where(omen => omen != ""), stop.Mercy), slots);
    }

    /// <summary>
    /// Would `id` sit legally in `socket` of `phase`? A card already on the phase doesn't fit
    /// again.
    /// </summary>
    private bool Fits(string id, int phase, int socket) {
        var portent = Portent.Named(id);
        // Mercies go only in socket 2 and omens only in 0 or 1. Anything outside 0-2 never fits.
        if (portent == null || socket is < 0 or > 2 || ((socket == 2) != (portent.Side == PortentSide.Mercy))) {
            return false;
        }

        if (OnPhase(id, phase, socket)) {
            return false;
        }

        // The side check alone isn't enough. The card fits only if the stop built with it still
        // holds it, so a card the stop leaves out counts as not fitting.
        return WithCard(phase, socket, id).stop.Has(portent);
    }

    /// <summary>
    /// Whether `id` is already on this phase: in `socket` itself, or in the phase's other omen
    /// socket.
    /// </summary>
    private bool OnPhase(string id, int phase, int socket)
        => ShownInSocket(phase, socket) == id || (socket < 2 && OmenSlots(phase)[1 - socket] == id);

    /// <summary>
    /// Why `id` can't take `socket`, in the caption's voice.
    /// </summary>
    private string WhyNot(string id, int phase, int socket) {
        var portent = Portent.Named(id);
        if (portent == null) {
            return "";
        }

        bool mercy = portent.Side == PortentSide.Mercy;
        if ((socket == 2) != mercy) {
            return mercy ? "MERCIES GO IN THE LOWEST SOCKET" : "OMENS GO IN THE TOP TWO SOCKETS";
        }

        string what = portent.Name.ToUpperInvariant();
        if (OnPhase(id, phase, socket)) {
            return what + " IS ON THIS PHASE ALREADY";
        }

        // Occupants count (minus what the held card would take), not Picks: a shared name can
        // exist once as an omen and once as a mercy, so Picks holds both and would report a
        // kind that isn't on the phase as being in the way.
        string replaced = ShownInSocket(phase, socket);
        var blockers = LaidRoad.At(phase).Picks.Where(p => p != id && p != replaced)
            .Select(p => Portent.Named(p)?.Name.ToUpperInvariant() ?? p).ToList();
        return blockers.Count > 0
            ? what + " CAN'T GO WITH " + string.Join(" AND ", blockers)
            : "IT DOESN'T GO HERE";
    }

    private bool LayHeld(int phase, int socket) {
        if (heldCard == "" || !Fits(heldCard, phase, socket)) {
            UiSound("omen-lower");
            return false;
        }

        var road = LaidRoad;
        var before = road.At(phase);
        var (after, slots) = WithCard(phase, socket, heldCard);
        // The cards the new stop displaced: the old picks plus the held card, minus what the stop
        // kept. For example, {A, B} with C laid over B gives {A, B, C} minus {A, C}, which leaves
        // {B} to go back.
        var left = before.Picks.Append(heldCard).ToList();
        foreach (string pick in after.Picks) {
            left.Remove(pick);
        }

        SaveRoad(road.With(phase, after));
        // The slots are recorded after SaveRoad, so they match the saved stop when OmenSlots next
        // compares them.
        omenSlots[phase] = slots;
        if (left.Count > 0) {
            ToHand(left);
        }

        RoadSound(heldCard);
        heldCard = "";
        heldByPointer = draggingCard = false;
        (roadStop, roadSocket) = (phase, socket);
        return true;
    }

    private bool LiftCard(int phase, int socket) {
        string id = ShownInSocket(phase, socket);
        if (id == "") {
            return false;
        }

        // A card already held is returned first, otherwise overwriting heldCard below would lose
        // it.
        PutBack();
        var road = LaidRoad;
        var stop = road.At(phase);
        if (socket == 2) {
            SaveRoad(road.With(phase, RoadStop.Of(stop.Omens, "")));
        } else {
            // Only this slot is blanked, so the phase's other omen stays in its own socket.
            var slots = OmenSlots(phase);
            slots[socket] = "";
            SaveRoad(road.With(phase, RoadStop.Of(slots.Where(omen => omen != ""), stop.Mercy)));
            omenSlots[phase] = slots;
        }

        heldCard = id;
        UiSound("omen-lower");
        return true;
    }

    private bool TakeFromHand(int index) {
        if (index < 0 || index >= Hand.Count) {
            return false;
        }

        if (PilesOn) {
            string id = Hand[index];
            PutBack();
            // This is checked after PutBack, so a card just returned is counted back onto its
            // pile.
            if (PileLeft(id) <= 0) {
                cardNote = "No " + (Portent.Named(id)?.Name ?? id) + " left: every copy is on the road. Take one off it first.";
                UiSound("omen-lower");
                return false;
            }

            heldCard = id;
            UiSound("ui-click");
            return true;
        }

        string taken = Hand[index];
        PutBack();
        heldCard = taken;
        Hand.Remove(taken);
        SaveSettings();
        UiSound("ui-click");
        return true;
    }

    private void PutBack() {
        if (heldCard == "") {
            return;
        }

        ToHand([heldCard]);
        heldCard = "";
        heldByPointer = draggingCard = false;
    }

    private void SweepRoad() {
        PutBack();
        // The picks are collected before the road is cleared, since clearing it loses them.
        var laid = LaidRoad.Stops.SelectMany(stop => stop.Picks).ToList();
        SaveRoad(OmenRoad.Empty);
        omenSlots.Clear();
        ToHand(laid);
        UiSound("omen-lower");
    }

    /// <summary>
    /// The shape of the named ready-made draw: a starting point, not a grading.
    /// </summary>
    private void LayReadyMade(string kind) {
        PutBack();
        if (PilesOn) {
            SaveRoad(RoadDeck.DealRoad(kind, RoadPhases, ownedCards, Tunables.Current.Cards));
            // Remembered slot orders are dropped along with the road they described.
            omenSlots.Clear();
            UiSound("omen-raise");
            return;
        }
        var laid = LaidRoad.Stops.SelectMany(stop => stop.Picks).ToList();
        SaveRoad(RoadDeck.Ready(kind, RoadPhases, ownedCards));
        omenSlots.Clear();
        if (laid.Count > 0) {
            ToHand(laid);
        }

        UiSound("omen-raise");
    }

    // Where a freshly-taken hand card goes: the first empty socket that takes it, from the
    // cursor's phase on; failing that, the cursor stays on its phase at its kind's first socket.
    private void FocusFittingSocket() {
        int phases = RoadPhases;
        for (int offset = 0; offset < phases; offset++) {
            // The search wraps forward from the cursor's phase. With 5 phases and roadStop 3, it
            // visits 3, 4, 0, 1, 2.
            int phase = (roadStop + offset) % phases;
            foreach (int socket in new[] { 0, 1, 2 }) {
                // Only empty sockets are offered, so a freshly taken card never lands on top of
                // one already laid.
                if (Fits(heldCard, phase, socket) && ShownInSocket(phase, socket) == "") {
                    (roadStop, roadSocket) = (phase, socket);
                    return;
                }
            }
        }

        roadSocket = Portent.Named(heldCard)?.Side == PortentSide.Mercy ? 2 : 0;
    }

    /// <summary>
    /// One key on the road build. Enter or Space picks up the focused hand card or the card in
    /// the focused socket; while holding, it lays the card where the cursor is, the arrows move
    /// the cursor, and Escape, Backspace or Delete put it back. With nothing held, Backspace or
    /// Delete takes a socket's card off the road.
    /// </summary>
    private bool CardKey(Keys key) {
        int phases = RoadPhases;
        cardNote = "";
        // Enter counts as a press only when no button has keyboard focus, so it doesn't take Enter
        // away from a focused button. Space always counts.
        bool press = key == Keys.Space || (key == Keys.Enter && keyboardFocus < 0);
        if (heldCard != "") {
            bool mercy = Portent.Named(heldCard)?.Side == PortentSide.Mercy;
            if (key is Keys.Left or Keys.Right) {
                roadStop = (roadStop + (key == Keys.Left ? -1 : 1) + phases) % phases;
            } else if (key is Keys.Up or Keys.Down) {
                // A held mercy stays pinned to socket 2, and a held omen toggles between sockets 0
                // and 1.
                roadSocket = mercy ? 2 : (roadSocket == 0 ? 1 : 0);
            } else if (press) {
                LayHeld(roadStop, roadSocket);
            } else if (key is Keys.Escape or Keys.Back or Keys.Delete) {
                PutBack();
                roadSocket = 3;
                UiSound("ui-back");
            } else {
                return false;
            }

            // Any key handled here hands control back to the keyboard, so a drag in progress stops
            // following the pointer.
            heldByPointer = false;
            return key is not (Keys.Left or Keys.Right or Keys.Up or Keys.Down)
                || FocusMoved();
        }

        if (key is Keys.Left or Keys.Right) {
            int dx = key == Keys.Left ? -1 : 1;
            if (roadSocket == 4) {
                ChooseArtFocus(dx);
            } else if (roadSocket == 3) {
                ShowHandCard(Hand.Count == 0 ? 0 : (handFocus + dx + Hand.Count) % Hand.Count);
            } else {
                roadStop = (roadStop + dx + phases) % phases;
            }
            return FocusMoved();
        } else if (key is Keys.Up or Keys.Down) {
            // Rows 0-2 are sockets, 3 is the hand and 4 is the arts, which exist only with
            // RoadArts. Up adds below - 1, a step back that wraps: with arts, row 0 goes up to row
            // 4.
            int below = RoadArts ? 5 : 4;
            roadSocket = (roadSocket + (key == Keys.Up ? below - 1 : 1)) % below;
            return FocusMoved();
        } else if (press) {
            if (roadSocket == 4) {
                ChooseArt(Art.All[Math.Clamp(artFocus, 0, Art.All.Count - 1)].Id);
            } else if (roadSocket == 3) {
                // Taking the focused card moves the cursor to a socket it fits.
                if (TakeFromHand(Math.Clamp(handFocus, 0, Math.Max(0, Hand.Count - 1))))
                    FocusFittingSocket();
            } else if (!LiftCard(roadStop, roadSocket)) {
                roadSocket = 3; // an empty socket reads as going back to the hand
            }
        } else if ((key is Keys.Back or Keys.Delete) && roadSocket < 3) {
            // Backspace or Delete takes the socket's card off the road and straight back.
            if (LiftCard(roadStop, roadSocket)) {
                // Lifting holds the card, and putting it back at once sends it to the hand or pile
                // with nothing left held.
                PutBack();
            }
        } else {
            return false;
        }

        return true;
    }

    private int HandTop => RoadArts ? 418 : 446;
    private int SocketHeight => RoadArts ? 34 : 44;
    private int SocketStep => RoadArts ? 40 : 48;
    private int CardMilestoneHeight => RoadArts ? 176 : 200;

    /// <summary>
    /// The width the row needs at an 8 px gap. Past 1148 the row pages 6 at a time instead of
    /// shrinking.
    /// </summary>
    private bool HandPaged => Hand.Count * (CardWidth + 8) - 8 > 1148;

    /// <summary>
    /// How many hand cards fit at once: everything, unless the hand is too long to pitch at
    /// the usual width at all, in which case the row pages rather than shrinking below what a
    /// card shows.
    /// </summary>
    private int HandFit => HandPaged ? 6 : Hand.Count;

    /// <summary>
    /// The hand cards on screen, as (hand index, box): a window onto the hand from handScroll,
    /// always in hand order. A long hand closes up to a tighter pitch.
    /// </summary>
    private List<(int card, Rectangle box)> HandShown() {
        int total = Hand.Count, fit = HandFit;
        // Clamping keeps the window from running past the hand's end after the hand shrinks.
        handScroll = Math.Clamp(handScroll, 0, Math.Max(0, total - fit));
        // A hand of 7 or more cards, where 7 * 166 - 10 = 1152 is over 1148, closes up to a 164
        // pitch.
        int step = total * 166 - 10 > 1148 ? 164 : 166;
        int n = Math.Min(fit, total);
        int span = n == 0 ? 0 : CardWidth + step * (n - 1);
        // This centres the shown span within the 1148 px row that starts at x 66.
        int x0 = 66 + (1148 - span) / 2; // centred

        return Enumerable.Range(0, n)
            .Select(k => (handScroll + k, new Rectangle(x0 + k * step, HandTop, CardWidth, CardHeight)))
            .ToList();
    }

    /// <summary>
    /// Bring a hand card into the visible window, scrolling only as far as it takes.
    /// </summary>
    private void ShowHandCard(int card) {
        handFocus = card;
        // The floor of 1 keeps an empty hand from giving a zero-wide window. For example, with a
        // fit of 6, scroll 0 and card 8, the scroll becomes 3 and the window shows cards 3 to 8.
        int fit = Math.Max(1, HandFit);
        if (card < handScroll) {
            handScroll = card;
        } else if (card >= handScroll + fit) {
            handScroll = card - fit + 1;
        }
    }

    // The hand card under the point, each reaching a little above its box; -1 over none.
    private int HandUnder(Vector2 at) {
        foreach ((int card, Rectangle box) in HandShown()) {
            if (new Rectangle(box.X, box.Y - 8, box.Width, box.Height + 8).Contains(at)) {
                return card;
            }
        }

        return -1;
    }

    /// <summary>
    /// The road socket under the point, or (-1, -1) when there is none.
    /// </summary>
    private (int stop, int socket) SocketUnder(Vector2 at) {
        int phases = RoadPhases;
        for (int stop = 0; stop < phases; stop++) {
            for (int socket = 0; socket < 3; socket++) {
                if (CardSocketBox(stop, socket).Contains(at)) {
                    return (stop, socket);
                }
            }
        }
        return (-1, -1);
    }

    /// <summary>
    /// Where the held card would land if released at `at`, within a phase's milestone band: a
    /// mercy in the phase's mercy socket; an omen in the socket under the cursor if it fits,
    /// else the phase's first empty socket that takes it, else the other socket if only that one
    /// takes it. (-1, -1) off every phase.
    /// </summary>
    private (int stop, int socket) DropTarget(Vector2 at) {
        var held = Portent.Named(heldCard);
        if (held == null) {
            return (-1, -1);
        }

        for (int phase = 0; phase < RoadPhases; phase++) {
            var milestone = CardMilestoneBox(phase);
            // The band reaches 5 px past each side, 12 px above and 8 px below the milestone. The
            // first phase whose band holds the point wins.
            var band = new Rectangle(milestone.X - 5, milestone.Y - 12,
                                     milestone.Width + 10, milestone.Height + 20);
            if (!band.Contains(at)) {
                continue;
            }

            // A mercy always targets its phase's socket 2 without a Fits check. LayHeld makes that
            // check on release.
            if (held.Side == PortentSide.Mercy) {
                return (phase, 2);
            }

            // The half is picked by the cursor's height against socket 1's top, even between the
            // sockets.
            int preferred = at.Y >= CardSocketBox(phase, 1).Y ? 1 : 0;
            if (CardSocketBox(phase, preferred).Contains(at) && Fits(heldCard, phase, preferred)) {
                return (phase, preferred);
            }

            foreach (int socket in new[] { 0, 1 }) {
                if (ShownInSocket(phase, socket) == "" && Fits(heldCard, phase, socket)) {
                    return (phase, socket);
                }
            }

            // When no empty socket takes the card, it replaces the other socket's card if only
            // that socket fits. Otherwise the preferred socket is returned and LayHeld refuses it.
            if (!Fits(heldCard, phase, preferred) && Fits(heldCard, phase, 1 - preferred)) {
                return (phase, 1 - preferred);
            }

            return (phase, preferred);
        }

        return (-1, -1);
    }
}
