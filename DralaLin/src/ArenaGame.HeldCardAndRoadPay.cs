using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace DralaLin;

/// <summary>The Omen Road board: the card in the hand, the optional assist row, and what the laid
/// road pays, as the board, the Road button and the fight's labels show it.</summary>
public sealed partial class ArenaGame : Game
{
    /// <summary>The card in the hand. Dragged above the hand it shrinks to the socket it would land
    /// in; otherwise it is drawn face up, following the pointer or sitting above the selected stop
    /// with a note.</summary>
    private void DrawHeldCard(RoadTuning n)
    {
        Portent? held = Portent.Named(heldCard);
        if (held == null) return;
        CardFace face = FaceOf(held, n);
        // The card switches to its socket look only once the pointer is 24 pixels clear of the top
        // of the hand.
        if (heldByPointer && mouse.Y < HandTop - 24)
        {
            // Over the board the card shows the socket it would land in, edged red where it does not fit.
            var (landingStop, landingSocket) = dropAt;
            // With no landing stop there is nothing to refuse, so the edge stays in the card's own
            // ink rather than red.
            bool accepted = landingStop < 0 || Fits(heldCard, landingStop, landingSocket);
            // Over a stop the card takes that socket's width; with no stop it falls back to the
            // mode tab's width.
            int w = landingStop >= 0 ? CardSocketBox(landingStop, landingSocket).Width : ModeTabWidth;
            var pile = new Rectangle((int)mouse.X - w / 2, (int)mouse.Y - SocketHeight / 2, w, SocketHeight);
            Color ink = held.Side == PortentSide.Mercy ? MercyInk : OmenInk;
            canvas.Rect(new Rectangle(pile.X + 5, pile.Y + 5, pile.Width, pile.Height), Canvas.WithOpacity(Color.Black, 0.55f));
            canvas.Rect(pile, new Color(CapSize, 15, 26));
            canvas.Rect(pile, Canvas.WithOpacity(ink, 0.35f));
            canvas.Border(pile, accepted ? ink : Canvas.Red, 2);
            SocketWords(pile, face, ink);
            return;
        }
        // A dragged card keeps the grab offset so it does not jump under the pointer. A card in
        // hand sits 8 above the hand, its left edge at the socket centre less 78, clamped to
        // 66..1058: a centre of 100 gives 66.
        var card = heldByPointer
            ? new Rectangle((int)(mouse.X - grabOffset.X), (int)(mouse.Y - grabOffset.Y), CardWidth, CardHeight)
            : new Rectangle(Math.Clamp(CardSocketBox(roadStop, roadSocket).Center.X - 78, 66, 1058), HandTop - 8, CardWidth, CardHeight);
        canvas.Rect(new Rectangle(card.X + 8, card.Y + 8, card.Width, card.Height), Canvas.WithOpacity(Color.Black, 0.55f));
        DrawCard(card, face);
        // A dragged card gets no note; only a card waiting over a stop explains itself.
        if (heldByPointer) return;
        bool ok = Fits(heldCard, roadStop, roadSocket);
        string note = (ok ? "ENTER LAYS IT" : WhyNot(heldCard, roadStop, roadSocket)) + "  ·  ESC PUTS IT BACK";
        HeldNote(note, card.Center.X, card.Bottom + 4, ok ? Canvas.TextColor : Canvas.Red);
    }

    /// <summary>A held card's note, centred under the card on a dark strip.</summary>
    private void HeldNote(string words, int centre, int y, Color ink)
    {
        float width = canvas.Measure(words, CapSize, true).X;
        // The strip starts 6 pixels left of the text and is CapSize wider than it.
        canvas.Rect(new Rectangle((int)(centre - width / 2f - 6), y - 2, (int)width + CapSize, 17), Canvas.WithOpacity(Color.Black, 0.75f));
        Text(words, centre, y, CapSize, ink, true, true);
    }

    /// <summary>The optional assist row: one card per art, the taken one in its own colour, and a
    /// caption on the right for the focused art.</summary>
    private void DrawAssistRow()
    {
        int row = HandTop + CardHeight + 8;
        // The assist row counts as focused only with the cursor on the arts row socket and
        // nothing in the hand.
        bool focused = roadSocket == ArtsRow && heldCard == "";
        Text("ASSIST", 66, row + 4, CapSize, focused ? ArenaRenderer.ShellColor : Canvas.TextColor, bold: true);
        Text("(OPTIONAL)", 66, row + 19, CapSize, NoteInk);
        var arts = Tunables.Current.Arts;
        foreach (var (art, order) in Art.All.Select((each, order) => (each, order)) )
        {
            // Cards are 182 wide on a 190 step, so neighbours sit 8 apart starting at x = 176.
            var husk = new Rectangle(176 + order * 190, row, 182, 36);
            bool taken = settings.RoadArt == art.Id;
            bool pulled = focused && artFocus == order;
            Color ink = ArtColor(art.Id);
            // Per-card copies for the click handler below.
            string id = art.Id;
            int index = order;
            Button("", husk, () => { int second = index; roadSocket = ArtsRow; artFocus = second; ChooseArt(id); });
            canvas.Rect(husk, taken ? Canvas.WithOpacity(ink, 0.18f) : SocketFill);
            // Taken outranks focused: a taken card keeps its 2-pixel full-colour edge even when
            // focused.
            canvas.Border(husk, taken ? ink : pulled ? Canvas.WithOpacity(ink, 0.7f) : RoadEdge, taken ? 2 : 1);
            if (pulled) canvas.Rect(husk with { Width = 4 }, ink);
            DrawArtMark(canvas, art.Id, new Vector2(husk.X + TileSize, husk.Center.Y), 9, ink);
            Text(art.Name.ToUpperInvariant(), husk.X + 38, husk.Y + 10, CapSize, taken ? ink : Canvas.TextColor, bold: true);
            if (taken) TextRightTo("TAKEN", husk.Right - 8, husk.Y + 10, CapSize, ink);
        }
        // The stored focus may be out of range, so it is clamped; this needs Art.All to be
        // non-empty, since Math.Clamp throws when max is below min.
        var focus = Art.All[Math.Clamp(artFocus, 0, Art.All.Count - 1)];
        string caption = focused
            ? $"{focus.Name}: {ArtLine(focus, arts)}"
            : $"An art eases the road and {AssistPays.ToLowerInvariant().TrimEnd('.')}, as a Mercy does.";
        canvas.Wrap(canvas.Fit(caption, 460f, CapSize), new Vector2(940, row + 2), 274, CapSize, NoteInk, gap: 3);
    }

    /// <summary>How the road moves a win: what a clear pays on average across the phases, what a
    /// defeat pays, and whether the run ranks.</summary>
    private void DrawCardSummary(OmenRoad road, RoadRules rules)
    {
        // Average throws on an empty range, so this needs RoadPhases of at least 1; EvenClear
        // guards against this. Pays of 1.2, 1.5 and 1.8 over three phases average to 1.5.
        int phases = RoadPhases;
        double clear = Enumerable.Range(0, phases).Average(p => rules.PaysAt(p, cleared: true));
        double lost = Enumerable.Range(0, phases).Average(p => rules.PaysAt(p, cleared: false));
        const int paysX = 252, paysY = 680;
        Text("A CLEAR PAYS", paysX, paysY, CapSize, NoteInk, bold: true);
        // Above 1 shows in Omen ink, below 1 in Mercy ink, and exactly 1 in plain text.
        Text(Factor(clear), paysX + 104, paysY - 3, 16,
            clear > 1 ? OmenInk : clear < 1 ? MercyInk : Canvas.TextColor, bold: true);
        Text($"(even phases), {Factor(lost)} if defeated", paysX + 164, paysY, CapSize, NoteInk);
        bool empty = road.IsEmpty;
        Text(empty ? "LAY A CARD FIRST" : "RANKS", paysX, paysY + TileSize, CapSize, empty ? Canvas.Red : Canvas.Green, bold: true);
        Text(empty ? "Challenge is the plain fight." : "on the Omen Road board, by road score.",
            paysX + (empty ? 126 : RosterTileHeight), paysY + TileSize, CapSize, NoteInk);
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot in every locale. "0.##" gives ×2, ×1.5,
    /// ×1.25, and ×1.24 for 1.237.
    /// </summary>
    private static string Times(double multiplier) => string.Create(CultureInfo.InvariantCulture, $"☯ ×{multiplier:0.##}");

    /// <summary>
    /// Zero phases pays an even 1.0 instead of letting Average throw on an empty range.
    /// </summary>
    private static double EvenClear(RoadRules rules, int phases) =>
        phases < 1 ? 1.0 : Enumerable.Range(0, phases).Average(p => rules.PaysAt(p, cleared: true));

    /// <summary>
    /// Names follow Portent.All's order, not the stops' order, and an omen on several stops is
    /// named once.
    /// </summary>
    private static string RoadNames(OmenRoad road) =>
        string.Join(" · ", Portent.All.Where(p => road.Stops.Any(stop => stop.Has(p))).Select(p => p.Name.ToUpperInvariant()));

    /// <summary>A stored road in words: its omen names, the standard road when nothing is stored, or
    /// the raw text when it no longer parses to a road.</summary>
    private static string RoadBrief(string combo) =>
        combo.Length == 0 ? "Standard road"
        : OmenRoad.Parse(combo, int.MaxValue) is { IsEmpty: false } road ? RoadNames(road)
        : "Older rules: " + combo;
    private bool RoadArts => !renderer.Anim.On("road_no_arts");
    /// <summary>
    /// With arts switched off the assist is empty, so ChosenRoad finds no art and gives no assist
    /// share.
    /// </summary>
    private string RoadAssist => RoadArts ? settings.RoadArt : "";

    /// <summary>
    /// The assist share applies only when the assist names a known art.
    /// </summary>
    private RoadRules ChosenRoad() =>
        new(LaidRoad, Tunables.Current.Road, Tunables.Current.Rewards, Art.Named(RoadAssist) == null ? 0 : Tunables.Current.Road.AssistShare);

    /// <summary>The Road button: what a clear pays on the laid road and the chosen assist, opening the
    /// board.</summary>
    private void RoadButton(Rectangle rect)
    {
        OmenRoad road = LaidRoad;
        string assist = Art.Named(RoadAssist)?.Name.ToUpperInvariant() ?? "NO ASSIST";
        if (renderer.Anim.On("road_menu_icon"))
            // The multiplier and the assist as one line, the road's seal beside it.
            MarkedButton(string.Create(CultureInfo.InvariantCulture, $"ROAD  ×{EvenClear(ChosenRoad(), RoadPhases):0.##}") + (RoadArts ? $" / {assist}" : ""),
                rect, OpenRoad, at => OmenSeal.Draw(canvas, at, point: 11, opacity: 1, ink: null, cut: null), OmenInk, !road.IsEmpty);
        else
        {
            // Fitted to the button less 8 pixels on each side.
            string label = "ROAD  " + Times(EvenClear(ChosenRoad(), RoadPhases))
                + (RoadArts ? "  /  " + assist : "");
            Button(canvas.Fit(label, rect.Width - 16, CapSize), rect, OpenRoad, !road.IsEmpty, false, true, CapSize);
        }
    }

    private string RoadNote()
    {
        OmenRoad road = LaidRoad;
        if (road.IsEmpty)
            return "Nothing on the road yet: the button opens the board to lay one.";
        string counsel = Art.Named(RoadAssist) is { } chosen ? $" / {chosen.Name} as an assist" : "";
        double clear = EvenClear(ChosenRoad(), RoadPhases);
        // Fitted to the notice's own width.
        return canvas.Fit(RoadNames(road) + counsel + " / " + Times(clear) + " for a clear / ranked by road score", 1140, 16);
    }

    /// <summary>Names first, the multiplier last and always intact: the names are fitted into the room
    /// the multiplier leaves, never less than 20.</summary>
    private string NamesThenMultiplier(string names, double times, float room, int size)
    {
        // Example: in 268 of room, a tag 68 wide leaves the names 200; a tag wider than 248 still
        // leaves them 20, and the line may overrun.
        string tag = " · " + Times(times);
        float nameRoom = room - canvas.Measure(tag, size).X;
        return canvas.Fit(names, Math.Max(20f, nameRoom), size) + tag;
    }

    /// <summary>What the current fight's road reads as, cached per fight: the multiplier tag, the omen
    /// names, and the fitted HUD line.</summary>
    private RoadLabels FightLabels()
    {
        RoadLabels? cached = roadLabels;
        // Cached against the fight object itself, so a new fight rebuilds the labels even under
        // the same encounter.
        if (cached != null && cached.Fight == sim) return cached;
        // Clearing the badge cache here makes ModeWithOmens refit with this fight's names.
        fittedMode = ("", "");
        RoadRules? rules = sim.Rules.Road;
        // A fight without a road still caches its empty labels, so this check does not run again
        // every frame.
        if (rules == null || rules.Road.IsEmpty)
            return roadLabels = new RoadLabels(sim, "", "", "");
        // Averaged over this encounter's own phase count, not RoadPhases.
        double clear = EvenClear(rules, sim.Encounter.Phases.Length);
        string names = RoadNames(rules.Road);
        // The tag carries its leading space so it can be appended straight after other text.
        return roadLabels = new RoadLabels(sim, " " + Times(clear), names, NamesThenMultiplier(names, clear, 268f, CapSize));
    }

    /// <summary>The multiplier tag of this fight: the road's own during play, the settled multiplier
    /// on the result screen.</summary>
    private string RunMultiplierTag
    {
        get
        {
            string tag = FightLabels().Tag;
            // The settled multiplier replaces the tag only on the result screen, and only for
            // fights that had a road tag.
            return tag == "" || state != "result" ? tag : " " + Times(sim.AuraMultiplier);
        }
    }
    private string RunOmenLine => FightLabels().HudLine;

    /// <summary>What the mode badge reads under play: the mode, then the named omens, fitted to the
    /// badge and cached per mode.</summary>
    private string ModeWithOmens(string mode, float width)
    {
        string names = FightLabels().Names;
        // Without omen names the mode shows bare and the badge cache is left alone.
        if (names == "") return mode;
        // The cache is keyed on the mode text alone; FightLabels clears it when the fight changes.
        if (fittedMode.Source != mode)
            fittedMode = (mode, canvas.Fit($"{mode} · {names}", width, CapSize));
        return fittedMode.Fitted;
    }

    /// <summary>Start the run the Challenge button just laid the road for.</summary>
    private void BeginFromBoard()
    {
        // The mode is set before StartRun so the run is built as a road run.
        settings.Mode = "road";
        ShowPage("setup", false);
        StartRun();
    }
}
