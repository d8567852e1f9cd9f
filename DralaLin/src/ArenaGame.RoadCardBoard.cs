/*
 * Runs the Omen Road card page. A pointer handler picks cards up from the hand, the piles or the
 * road's sockets, then lays them or puts them back. A draw pass paints the milestones, sockets,
 * hand and helper text each frame. Both halves share the held-card state (heldCard, heldByPointer,
 * draggingCard, pressAt, grabOffset) and the cursor (roadStop, roadSocket, handFocus); a
 * roadSocket of 3 means the cursor is on the hand, not on one of the three sockets. DrawCardBoard
 * works out dropAt before any socket draws, so every socket reads the same target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DralaLin.Core;
using DralaLin.Presentation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace DralaLin;

public sealed partial class ArenaGame
{
    // =================================================================
    // The pointer on the road page: a click or drag picks a card up from
    // the hand or a socket, a release lays it, a right-click puts it back.
    // =================================================================

    private bool RoadPointer(MouseState pointer)
    {
        // The handler acts only on the road page of the menu, with cards on and no page transition
        // running; otherwise it returns false and leaves the input to other handlers.
        if (state != "menu" || page != "road" || !CardsOn || Transitioning)
        {
            return false;
        }
        bool down = pointer.LeftButton == ButtonState.Pressed;
        bool clicked = JustClicked(pointer);
        // A right-click counts only on the frame the button goes down, found by comparing with the
        // previous mouse state, so holding the button acts once.
        bool rightClicked = pointer.RightButton == ButtonState.Pressed
            && previousMouse.RightButton != ButtonState.Pressed;
        if (clicked || rightClicked)
        {
            // Any new click clears the last refusal note, so a stale reason does not linger once
            // the player tries again.
            cardNote = "";
        }

        // A right-click in the middle of a drag is ignored here; the drag branch below handles the
        // release.
        if (rightClicked && !draggingCard)
        {
            if (heldCard != "")
            {
                PutBack();
                UiSound("ui-back");
                return true;
            }
            (int phase, int socket) = SocketUnder(mouse);
            // Right-clicking a laid card lifts it and at once returns it, so one right-click
            // clears a socket without a carry.
            if (phase >= 0 && LiftCard(phase, socket))
            {
                PutBack();
                return true;
            }
            return false;
        }

        if (draggingCard)
        {
            // While the left button stays down, the drag keeps consuming input and nothing is laid
            // yet.
            if (down)
            {
                return true;
            }
            draggingCard = false;
            // A release within 6 pixels of the press (36 is 6 squared) counts as a click, not a
            // drag: the card stays held and the next click lays it.
            if (Vector2.DistanceSquared(mouse, pressAt) < 36f)
            {
                return true;
            }
            DropHeld();
            return true;
        }

        if (!clicked)
        {
            return false;
        }
        // With a card already carried in click mode, the next left click tries to lay it wherever
        // the pointer is.
        if (heldCard != "")
        {
            DropHeld();
            return true;
        }

        int inHand = HandUnder(mouse);
        if (inHand >= 0)
        {
            // The card's box is read before TakeFromHand, because taking the card can change the
            // hand and its layout.
            Rectangle box = HandShown().First(each => each.Item1 == inHand).Item2;
            if (!TakeFromHand(inHand))
            {
                // A refused take still returns true, so the click does not fall through to the
                // sockets below.
                return true;
            }
            // Row 3 puts the cursor on the hand, matching the roadSocket == 3 checks in the hand
            // drawing.
            Grab(box, 3);
            handFocus = inHand;
            return true;
        }

        (int laidPhase, int laidSocket) = SocketUnder(mouse);
        if (laidPhase >= 0 && LiftCard(laidPhase, laidSocket))
        {
            // A card lifted from a socket keeps the cursor on that phase and socket, so the
            // keyboard continues from where the card came from.
            Grab(CardSocketBox(laidPhase, laidSocket), laidSocket);
            roadStop = laidPhase;
            return true;
        }
        return false;
    }

    private void Grab(Rectangle from, int row)
    {
        heldByPointer = true;
        draggingCard = true;
        pressAt = mouse;
        roadSocket = row;
        // The grab offset keeps the card's corner at the same distance from the pointer as when it
        // was picked up, so the card does not jump.
        grabOffset = new Vector2(mouse.X - from.X, mouse.Y - from.Y);
        // Setting keyboardFocus to -1 drops keyboard focus, so pointer and keyboard do not both
        // steer at once.
        keyboardFocus = -1;
    }

    private void DropHeld()
    {
        (int phase, int socket) = DropTarget(mouse);
        // Only a fitting socket takes the card; a miss on a phase explains why and plays a sound,
        // and a drop off every phase returns the card quietly.
        if (phase >= 0 && Fits(heldCard, phase, socket))
        {
            LayHeld(phase, socket);
            return;
        }
        if (phase >= 0)
        {
            cardNote = $"{WhyNot(heldCard, phase, socket)}: {BackTo}.";
            UiSound("omen-lower");
        }
        PutBack();
    }

    // =================================================================
    // The page game (the handoff's #board): everything on this page is
    // cards, so the page is one road - the milestones with their gates
    // and factors, the hand, and the laid cards - and a card lifts off
    // a wall only by click or drag.
    // =================================================================

    private void DrawCardBoard()
    {
        buttonsInteractive = true;
        RoadTuning c = Tunables.Current.Road;
        OmenRoad road = LaidRoad;
        RoadRules rules = ChosenRoad();
        // dropAt is only computed while the pointer carries a card above the hand strip (24 pixels
        // above HandTop); over the hand it is (-1, -1), so no socket looks aimed.
        dropAt = heldByPointer && heldCard != "" && mouse.Y < HandTop - 24
            ? DropTarget(mouse) : new(-1, -1);

        canvas.Rect(RoadPanel, Canvas.WithOpacity(RoadFill, 0.95f));
        canvas.Border(RoadPanel, RoadEdge);
        canvas.Rect(RoadPanel with { Height = 3 }, ArenaRenderer.ShellColor);

        Encounter encounter = catalog.Encounters[settings.Encounter];
        Text("THE OMEN ROAD", 66, 146, 24, ArenaRenderer.ShellColor, bold: true);
        Text(canvas.Fit(encounter.Name.ToUpperInvariant(), 300, 14), 300, 153, 14, NoteInk, bold: true);

        Text("READY-MADE", 742, 152, CapSize, NoteInk, bold: true);
        int order = 0;
        // Each ready-made button sits 128 pixels right of the last (120 wide plus an 8-pixel gap),
        // starting at x 836.
        foreach ((string key, string name) in RoadDeck.ReadyMade)
        {
            string deckName = name;
            Button(deckName.ToUpperInvariant(), new(836 + (order++ * 128), 142, 120, 32),
                () => LayReadyMade(key), size: CapSize);
        }

        (string Said, bool Wrong)? line = DragLine();
        // The status line shows one message, in priority order: the live drag message, then the
        // last refusal note in red, then the standing instructions.
        if (line != null)
        {
            (string said, bool wrong) = line.Value;
            Text(canvas.Fit(said, 1148f, CapSize), 66, 184, CapSize,
                wrong ? Canvas.Red : ArenaRenderer.ShellColor, bold: true);
        }
        else if (cardNote != "")
        {
            Text(canvas.Fit(cardNote, 1148f, CapSize), 66, 184, CapSize,
                Canvas.Red, bold: true);
        }
        else
        {
            Text(canvas.Fit("Drag a card onto a phase, or click it and then the phase; "
                + "right-click puts one back. Keys: the arrows move, Enter picks up and lays, Esc puts back.",
                1148f, CapSize), 66, 184, CapSize, NoteInk);
        }

        for (int phase = 0; phase < encounter.Phases.Length; phase++)
        {
            // Each milestone's factor is asked of the rules as if the phase were cleared, so the
            // board shows what clearing it would pay.
            DrawCardMilestone(phase, encounter.Phases[phase].Name, rules.PaysAt(phase, cleared: true));
        }

        DrawHand(c);
        if (RoadArts)
        {
            DrawAssistRow();
        }
        DrawCardSummary(road, rules);

        // Leaving the page or starting the run first puts back any carried card, so no card is
        // left in the air.
        Button("<  BACK  (ESC)", new(66, 680, 170, 36),
            () => { PutBack(); BackPage(); }, primary: true, size: CapSize,
            accent: ArenaRenderer.ShellColor);
        // Clearing and starting are disabled while the road has no laid card.
        Button("CLEAR ROAD", new(832, 680, ModeTabWidth, 36), SweepRoad,
            size: CapSize, enabled: !road.IsEmpty);
        Button("START THE RUN  >", new(994, 680, 220, 36), () => { PutBack(); BeginFromBoard(); },
            size: CapSize, enabled: !road.IsEmpty);

        // The carried card and the laid face draw after the buttons, so they sit on top of the
        // whole page.
        DrawHeldCard(c);
        DrawLaidFace(c);

        PageGuideButton("road", new(694, 142, 36, 32));
        DrawPageGuide();
    }

    // =================================================================
    // One milestone and its card sockets (the handoff's POSTER.Slot).
    // =================================================================

    private Rectangle CardMilestoneBox(int phase)
    {
        int phases = RoadPhases;
        const int span = 1148;
        // Each milestone is at most 200 wide; with many phases the width shrinks so that all
        // widths plus the gaps fit the 1148-pixel span.
        int width = Math.Min(200, (span - (RosterGap * (phases - 1))) / phases);
        int total = (width * phases) + (RosterGap * (phases - 1));
        // Half of any room left over goes to the left margin, which centres the row of milestones
        // in the span.
        int left = 66 + ((span - total) / 2);
        return new(left + (phase * (width + RosterGap)), CardRoadTop, width, CardMilestoneHeight);
    }

    private Rectangle CardSocketBox(int phase, int socket)
    {
        Rectangle r = CardMilestoneBox(phase);
        // Sockets stack 30 pixels below the milestone's top, one SocketStep apart, inset 8 pixels
        // on each side.
        return new(r.X + 8, r.Y + 30 + (socket * SocketStep), r.Width - 16, SocketHeight);
    }

    private void DrawCardMilestone(int phase, string name, double pays)
    {
        Rectangle r = CardMilestoneBox(phase);
        // A milestone is highlighted only when the cursor is on one of its sockets; a roadSocket
        // of 3 means the hand and lights no milestone.
        bool chosen = roadStop == phase && roadSocket < 3;
        if (phase > 0)
        {
            Rectangle previous = CardMilestoneBox(phase - 1);
            // From the second milestone on, a 2-pixel line joins the previous box's right edge to
            // this one at mid-height.
            canvas.Rect(new(previous.Right, r.Y + (r.Height / 2), r.X - previous.Right, 2), RoadLine);
        }
        canvas.Rect(r, SocketFill);
        canvas.Border(r, chosen ? ArenaRenderer.ShellColor : RoadEdge, chosen ? 2 : 1);

        Text((phase + 1).ToString(), r.X + RosterGap, r.Y + 6, 16,
            chosen ? ArenaRenderer.ShellColor : Canvas.Muted, bold: true);
        Text(canvas.Fit(name.ToUpperInvariant(), r.Width - HandArrows, CapSize),
            r.X + 30, r.Y + 9, CapSize, Canvas.TextColor, bold: true);

        // Every milestone has three sockets: 0 and 1 take omens and 2 takes a mercy, as
        // DrawCardSocket labels them.
        for (int socket = 0; socket < 3; socket++)
        {
            DrawCardSocket(phase, socket, ShownInSocket(phase, socket));
        }

        // The small tolerance lets a factor of 1 that carries float rounding still draw in plain
        // ink; above it uses omen ink, below it mercy ink.
        Color factor = pays > 1.000000001
            ? OmenInk
            : pays < 0.999999999 ? MercyInk : Canvas.TextColor;
        TextRightTo(Factor(pays), r.Right - RosterGap, r.Bottom - 24, 14, factor);
        Text("PAYS", r.X + RosterGap, r.Bottom - 21, CapSize, Canvas.Muted, bold: true);
    }

    private void DrawCardSocket(int phase, int socket, string id)
    {
        Rectangle slot = CardSocketBox(phase, socket);
        bool mercy = socket == 2;
        bool here = roadStop == phase && roadSocket == socket;
        Color ink = mercy ? MercyInk : OmenInk;
        Portent? card = Portent.Named(id);
        // A socket can light up as a legal target whether the card is carried by pointer or
        // keyboard.
        bool wouldFit = heldCard != "" && Fits(heldCard, phase, socket);
        bool aimed = dropAt == (phase, socket);

        canvas.Rect(slot, card == null ? new Color(12, 15, 26) : Canvas.WithOpacity(ink, 0.22f));
        // The aimed socket gets a 2-pixel border, in the socket's ink if the card fits and red if
        // not; other legal sockets get a fainter border.
        if (aimed)
        {
            canvas.Border(slot, wouldFit ? ink : Canvas.Red, 2);
        }
        else if (wouldFit)
        {
            // A legal socket under the keyboard cursor is drawn at full strength and 2 pixels
            // thick; with the pointer carrying, every legal socket stays at 60%.
            canvas.Border(slot, Canvas.WithOpacity(ink, here && !heldByPointer ? 1f : 0.6f),
                here && !heldByPointer ? 2 : 1);
        }
        else if (card == null)
        {
            // An empty socket fades further while any card is carried, so the legal targets stand
            // out.
            DashedEdge(slot, Canvas.WithOpacity(ink, heldCard != "" ? 0.2f : 0.45f));
        }
        else
        {
            canvas.Border(slot, ink);
        }
        if (here)
        {
            // A 4-pixel bar on the left edge marks the socket the cursor is on.
            canvas.Rect(slot with { Width = 4 }, ink);
        }

        if (card == null)
        {
            Text(mercy ? "MERCY" : "OMEN", slot.X + RosterGap,
                slot.Y + ((slot.Height - CapSize) / 2) - 1, CapSize,
                Canvas.WithOpacity(Canvas.Muted, heldCard != "" && !wouldFit ? 0.4f : 0.8f), bold: true);
            return;
        }

        SocketWords(slot, FaceOf(card, Tunables.Current.Road), ink);
    }

    private void SocketWords(Rectangle slot, CardFace face, Color ink)
    {
        float width = slot.Width - 16;
        // One line is used when the slot is too short for two name lines (under HandArrows high)
        // or when the name already fits; otherwise the name wraps.
        if (slot.Height < HandArrows || canvas.Measure(face.Name, CapSize, bold: true).X <= width)
        {
            // In a short slot the name starts 3 pixels down and the figure 15 below it; in a
            // taller one, 5 and 18.
            int top = slot.Height < HandArrows ? 3 : 5;
            Text(canvas.Fit(face.Name, width, CapSize), slot.X + RosterGap, slot.Y + top,
                CapSize, Canvas.TextColor, bold: true);
            Text(face.Figure, slot.X + RosterGap, slot.Y + top + (slot.Height < HandArrows ? 15 : 18),
                CapSize, ink);
            return;
        }

        (string first, string rest) = TwoLines(face.Name, width);
        Text(first, slot.X + RosterGap, slot.Y + 2, CapSize, Canvas.TextColor, bold: true);
        Text(rest, slot.X + RosterGap, slot.Y + 15, CapSize, Canvas.TextColor, bold: true);
        Text(face.Figure, slot.X + RosterGap, slot.Y + 29, CapSize, ink);
    }

    /// <summary>Fewer words on the first line than on the rest, so no line
    /// stretches past the socket. The caller still fits the second line.</summary>
    private (string First, string Second) TwoLines(string name, float room)
    {
        // The loop tries the longest first line first: with words A B C it tries "A B", then "A",
        // and returns the first that fits in the room.
        string[] words = name.Split(' ');
        for (int split = words.Length - 1; split >= 1; split--)
        {
            string first = string.Join(' ', words[..split]);
            if (canvas.Measure(first, CapSize, bold: true).X <= room)
            {
                // Only the first line is known to fit, so the rest is trimmed with Fit to the same
                // room.
                return (first, canvas.Fit(string.Join(' ', words[split..]), room, CapSize));
            }
        }
        // When even the first word alone is too wide, and for a one-word name where the loop never
        // runs, the whole name is fitted onto one line and the second line stays empty.
        return (canvas.Fit(name, room, CapSize), "");
    }

    // =================================================================
    // The hand beside the milestones.
    // =================================================================

    private void DrawHand(RoadTuning c)
    {
        if (PilesOn)
        {
            DrawPiles(c);
        }
        else
        {
            DrawDealtHand(c);
        }

        // When FaceAtPointer is 0, the focused card's face shows under its milestone here;
        // otherwise DrawLaidFace draws it beside the socket or the pointer instead.
        if (Tunables.Current.Cards.FaceAtPointer != 0)
        {
            return;
        }
        (int phase, int socket, _) = LaidInFocus();
        if (phase >= 0)
        {
            DrawFaceUnder(phase, FaceOf(Portent.Named(ShownInSocket(phase, socket))!, c));
        }
    }

    /// <summary>The one card in view at a time: the one the pointer or the
    /// keyboard is on, else the one being carried. Below the gate it lands
    /// on, above the pointer while it is still in the air.</summary>
    private (int Phase, int Socket, bool Held) LaidInFocus()
    {
        // No laid face is shown while a card is carried, so it never competes with the carried
        // card.
        if (heldCard != "")
        {
            return (-1, -1, false);
        }
        (int phase, int socket, bool held) = roadSocket < 3
            ? (roadStop, roadSocket, false)
            : (-1, -1, false);
        (int inPhase, int inSocket) = SocketUnder(mouse);
        // A socket under the pointer wins over the keyboard cursor, and the returned flag records
        // that the pointer chose it, which DrawLaidFace uses to place the face.
        if (inPhase >= 0)
        {
            (phase, socket, held) = (inPhase, inSocket, true);
        }
        // An empty socket gives no focus, so callers can trust a phase of 0 or more to name a laid
        // card.
        return phase >= 0 && Portent.Named(ShownInSocket(phase, socket)) != null
            ? (phase, socket, held)
            : (-1, -1, false);
    }

    private void DrawDealtHand(RoadTuning c)
    {
        CardTuning geometry = Tunables.Current.Cards;
        int y = HandTop - 32;
        bool atHand = roadSocket == 3 && heldCard == "";
        Text($"YOUR HAND  {Hand.Count}", 66, y + 2, CapSize,
            atHand ? ArenaRenderer.ShellColor : Canvas.TextColor, bold: true);

        Portent? next = RoadDeck.NextUnlock(bossesCleared, geometry);
        string dealt = next != null
            ? $"Dealt from your deck: {ownedCards.Count} of the {RoadDeck.Order.Count} cards (clearing a new boss adds {next.Name})."
            : $"Dealt from your deck: all {RoadDeck.Order.Count} cards.";
        dealt += " A new hand comes with each Omen Road run.";
        Text(canvas.Fit(dealt, 760f, CapSize), 190, y + 2, CapSize, NoteInk);
        // The redeal button shows the redeals left and is disabled at zero.
        Button($"DEAL AGAIN  ({settings.RoadRedeals})", new(1014, y - 2, 200, 26),
            () => DealHand(false), size: CapSize, enabled: settings.RoadRedeals > 0);

        List<(int Index, Rectangle Box)> shown = HandShown();
        if (Hand.Count == 0)
        {
            Text("Every card is on the road. Pick one up to move it, or deal again.",
                66, HandTop + 80, 14, NoteInk);
        }
        // Hovering only highlights a hand card while nothing is carried.
        int hoveringHand = heldCard == "" ? HandUnder(mouse) : -1;
        // With the cursor on the hand, focus is clamped into range; Math.Max keeps the upper bound
        // at 0 for an empty hand, so Clamp never gets a maximum below its minimum.
        int glance = atHand ? Math.Clamp(handFocus, 0, Math.Max(0, Hand.Count - 1)) : hoveringHand;
        // Unfocused cards draw first and the focused one last, raised 8 pixels, so it overlaps its
        // neighbours instead of hiding under them.
        foreach ((int i, Rectangle box) in shown)
        {
            if (i != glance)
            {
                DrawCard(box, FaceOf(Portent.Named(Hand[i])!, c), lit: false, faint: heldCard != "");
            }
        }
        foreach ((int i, Rectangle box) in shown)
        {
            if (i == glance)
            {
                Rectangle lifted = box with { Y = box.Y - 8 };
                DrawCard(lifted, FaceOf(Portent.Named(Hand[i])!, c), lit: true, faint: false);
                if (atHand)
                {
                    FocusFrame(lifted, ArenaRenderer.ShellColor);
                }
            }
        }
        if (HandPaged)
        {
            DrawHandArrows();
        }
    }

    private void DrawPiles(RoadTuning c)
    {
        CardTuning geometry = Tunables.Current.Cards;
        int y = HandTop - 32;
        // At least one copy per card is assumed, even if the tuning says zero.
        int copies = Math.Max(1, geometry.Copies);
        bool atHand = roadSocket == 3 && heldCard == "";
        Text($"YOUR DECK  {ownedCards.Count}", 66, y + 2, CapSize,
            atHand ? ArenaRenderer.ShellColor : Canvas.TextColor, bold: true);
        Portent? next = RoadDeck.NextUnlock(bossesCleared, geometry);
        string piled = next != null
            ? $"{ownedCards.Count} of the {RoadDeck.Order.Count} cards, {copies} of each (clearing a new boss adds {next.Name})."
            : $"All {RoadDeck.Order.Count} cards, {copies} of each.";
        Text(canvas.Fit(piled + " Take a card from its pile; one taken off the road goes back to it.",
            1020, CapSize), 194, y + 2, CapSize, NoteInk);

        int hoveringHand = heldCard == "" ? HandUnder(mouse) : -1;
        int glance = atHand ? Math.Clamp(handFocus, 0, Math.Max(0, Hand.Count - 1)) : hoveringHand;
        List<string> hand = Hand;
        List<(int Index, Rectangle Box)> shown = HandShown();
        foreach ((int i, Rectangle box) in shown)
        {
            if (i != glance)
            {
                DrawPile(box, hand[i], c, lifted: false, focused: false);
            }
        }
        foreach ((int i, Rectangle box) in shown)
        {
            if (i == glance)
            {
                DrawPile(box, hand[i], c, lifted: true, focused: atHand);
            }
        }
        if (HandPaged)
        {
            DrawHandArrows();
        }
    }

    /// <summary>A head with the cards left under it peeking up behind.
    /// Nothing owned of a card lends it to the road.</summary>
    private void DrawPile(Rectangle box, string id, RoadTuning c, bool lifted, bool focused)
    {
        CardFace face = FaceOf(Portent.Named(id)!, c);
        int left = PileLeft(id);
        // A pile only rises when focused if it still has cards; an empty pile stays flat.
        Rectangle head = lifted && left > 0 ? box with { Y = box.Y - 8 } : box;

        // An emptied pile keeps its place as a dashed outline, so the hand layout does not shift
        // when its last copy goes onto the road.
        if (left == 0)
        {
            canvas.Rect(box, new(12, 15, 26));
            DashedEdge(box, Canvas.WithOpacity(face.Ink, lifted ? 0.8f : 0.45f));
            Text(canvas.Fit(face.Name, box.Width - 16, CapSize), box.Center.X, box.Center.Y - 18,
                CapSize, Canvas.WithOpacity(Canvas.TextColor, 0.6f), bold: true, center: true);
            Text("ALL ON", box.Center.X, box.Center.Y, CapSize, Canvas.Muted, bold: true, center: true);
            Text("THE ROAD", box.Center.X, box.Center.Y + 15, CapSize, Canvas.Muted, bold: true, center: true);
        }
        else
        {
            // Up to two backs peek behind the head, each 4 pixels further up and right: a pile of
            // 1 shows none, 2 shows one, and 3 or more show two.
            for (int back = Math.Min(left, 3) - 1; back >= 1; back--)
            {
                var pile = new Rectangle(head.X + (back * 4), head.Y - (back * 4), head.Width, head.Height);
                canvas.Rect(pile, new(14, 17, 30));
                canvas.Border(pile, Canvas.WithOpacity(face.Ink, 0.4f), 1);
            }
            DrawCard(head, face, lit: lifted, faint: heldCard != "");
        }

        if (focused)
        {
            FocusFrame(head, ArenaRenderer.ShellColor);
        }
        // The count badge sits centred just above the head card and shows the copies left, muted
        // when none remain.
        var count = new Rectangle(head.Center.X - (HandArrows / 2), head.Y - 9, HandArrows, 17);
        canvas.Rect(count, new(12, 15, 26));
        canvas.Border(count, left > 0 ? face.Ink : Canvas.WithOpacity(Canvas.Muted, 0.6f));
        Text($"×{left}", count.Center.X, count.Y + 2, CapSize,
            left > 0 ? Canvas.TextColor : Canvas.Muted, bold: true, center: true);
    }

    /// <summary>The face turned up on the road where the pointer or the
    /// keyboard is at, beside its spot, so the six-card heights stay clear.</summary>
    private void DrawLaidFace(RoadTuning c)
    {
        if (Tunables.Current.Cards.FaceAtPointer == 0)
        {
            return;
        }
        (int phase, int socket, bool held) = LaidInFocus();
        if (phase < 0)
        {
            return;
        }
        Rectangle box;
        // A face picked by the pointer opens 18 pixels right and 14 below the pointer, flipping to
        // the pointer's left if it would pass the 1272 edge.
        if (held)
        {
            int left = (int)mouse.X + 18;
            int top = (int)mouse.Y + 14;
            if (left + CardWidth > 1272)
            {
                left = (int)mouse.X - 18 - CardWidth;
            }
            // Both placements are clamped to stay at least 8 pixels inside the canvas, with the
            // top kept at 608 or less.
            box = new(Math.Clamp(left, 8, 1272 - CardWidth), Math.Clamp(top, 8, 608),
                CardWidth, CardHeight);
        }
        else
        {
            // A face picked by the keyboard opens beside its socket, to the left if the right side
            // has no room.
            Rectangle slot = CardSocketBox(phase, socket);
            int left = slot.Right + RosterGap;
            int top = slot.Y;
            if (left + CardWidth > 1272)
            {
                left = slot.X - RosterGap - CardWidth;
            }
            box = new(Math.Clamp(left, 8, 1272 - CardWidth), Math.Clamp(top, 8, 608),
                CardWidth, CardHeight);
        }
        // A half-black copy 6 pixels down and right draws first as the card's shadow.
        canvas.Rect(new(box.X + 6, box.Y + 6, box.Width, box.Height), Canvas.WithOpacity(Color.Black, 0.5f));
        DrawCard(box, FaceOf(Portent.Named(ShownInSocket(phase, socket))!, c), lit: true, faint: false);
    }

    private void DrawHandArrows()
    {
        int step = HandFit;
        int before = handScroll;
        // With 11 cards, a page of 5 and a scroll of 5, before is 5 and after is 1, so both arrows
        // are on and show +5 and +1.
        int after = Hand.Count - handScroll - step;
        int y = HandTop + 70;
        Button("<", new(66, y, 32, 64), () => handScroll = Math.Max(0, handScroll - step),
            size: 14, enabled: before > 0);
        // Forward paging adds a whole page without a clamp, but the button is disabled once no
        // card lies beyond the page.
        Button(">", new(1182, y, 32, 64), () => handScroll += step,
            size: 14, enabled: after > 0);
        if (before > 0)
        {
            Text($"+{before}", 82, y + 70, CapSize, NoteInk, bold: true, center: true);
        }
        if (after > 0)
        {
            Text($"+{after}", 1198, y + 70, CapSize, NoteInk, bold: true, center: true);
        }
    }

    private void DrawFaceUnder(int phase, CardFace face)
    {
        Rectangle milestone = CardMilestoneBox(phase);
        // The face centres under its milestone at the hand's top, clamped between x 66 and 1058 so
        // it stays on the board.
        Rectangle box = new(Math.Clamp(milestone.Center.X - (CardWidth / 2), 66, 1058),
            HandTop, CardWidth, CardHeight);
        canvas.Rect(new(box.X + 6, box.Y + 6, box.Width, box.Height), Canvas.WithOpacity(Color.Black, 0.5f));
        DrawCard(box, face, lit: true, faint: false);
    }

    // =================================================================
    // Words that follow the hand (the handoff's dragLine and drop-line).
    // =================================================================

    private (string Said, bool Wrong)? DragLine()
    {
        // Only a card carried by the pointer gets a live message; keyboard carrying and unknown
        // ids return null.
        if (!heldByPointer || Portent.Named(heldCard) is not { } card)
        {
            return null;
        }
        string name = card.Name.ToUpperInvariant();
        string how = draggingCard ? "LET GO" : "CLICK";
        // Over the hand strip, the message explains how to put the card back instead of naming a
        // phase.
        if (mouse.Y >= HandTop - 24)
        {
            return (draggingCard
                ? $"LET GO HERE TO PUT {name} {BackTo.ToUpperInvariant()}"
                : $"CLICK A PHASE TO LAY {name}. A CLICK HERE OR A RIGHT-CLICK PUTS IT BACK.", false);
        }
        (int phase, int socket) = dropAt;
        if (phase < 0)
        {
            return ($"{(draggingCard ? "DROP" : "CLICK")} {name} ON A PHASE. A RIGHT-CLICK PUTS IT BACK.", false);
        }
        // A socket that refuses the card shows the reason and flags the line as wrong, which
        // DrawCardBoard draws in red.
        if (!Fits(heldCard, phase, socket))
        {
            return (WhyNot(heldCard, phase, socket), true);
        }
        // Laying on a filled socket mentions the card it swaps out and where that card goes: back
        // to its pile or to the hand.
        string swaps = Portent.Named(ShownInSocket(phase, socket)) is { } previous
            ? $", SWAPPING {previous.Name.ToUpperInvariant()} {(PilesOn ? "BACK TO ITS PILE" : "BACK TO YOUR HAND")}"
            : "";
        return ($"{how} TO LAY {name} ON PHASE {phase + 1}{swaps}", false);
    }
}
