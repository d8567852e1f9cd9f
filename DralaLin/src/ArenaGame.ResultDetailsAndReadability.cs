using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Presentation.Visuals;
using DralaLin.Services;
using DralaLin.Services.Preferences;
using NVorbis;
using Microsoft.Data.Sqlite;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace DralaLin;

public sealed partial class ArenaGame : Game
{
    // The run-complete summary line: how the run ended, then a hint or the run's numbers.
    private void DrawResultTakeaway(int x, int y)
    {
        // Tutorial runs show no takeaway line.
        if (runTutorial) return;
        // A death is reported before completion is checked.
        if (sim.Dead)
        {
            // Remaining time is floored at zero so an overshoot never prints a negative.
            Text(canvas.Fit($"ENDED IN PHASE {sim.PhaseIndex + 1}  /  {sim.Phase.Name.ToUpperInvariant()}  /  {Math.Max(0, sim.PhaseRemaining):0.0}s LEFT", 650, CapSize), x, y, CapSize, Canvas.Red, true);
            canvas.Wrap("Next time: " + sim.Phase.Hint, new Vector2(x, y + TileSize), 650, 16, Canvas.TextColor, false, 3);
        }
        else if (sim.Complete)
        {
            Text("CLEAR", x, y, CapSize, Canvas.Green, true);
            Text(canvas.Fit(sim.Hits == 0
                ? $"Hitless in {sim.Elapsed:0.0}s, best chain {sim.BestChain:N0}."
                : $"{sim.Hits:N0} hits in {sim.Elapsed:0.0}s, best chain {sim.BestChain:N0}. A cleaner run scores more.", 650, 16), x, y + TileSize, 16, Canvas.TextColor);
        }
    }

    // How each phase fared for the results, remade only when a different run arrives.
    private RunPhaseView[] resultPhases = [];
    private object? resultPhaseSource;

    // The phase breakdown below the buttons: one bar per phase, as wide as its
    // duration and coloured by how it went; a bar can be selected for its details.
    private void DrawResultPhases()
    {
        // This compares by reference, so the summary is serialized to JSON only when a different
        // Simulation object arrives, not every frame.
        if (!ReferenceEquals(resultPhaseSource, sim))
        {
            resultPhaseSource = sim;
            // A new run opens its breakdown on the phase it stopped in.
            resultPhase = sim.PhaseIndex;
            resultPhases = RunPresentation.Phases(sim.Encounter,
                JsonSerializer.SerializeToNode(sim.Summary(), Catalog.Json)!.AsObject());
        }
        // Math.Clamp throws when the maximum is below the minimum, so this needs at least one
        // phase view. The index into resultPhases further down relies on the same rule.
        resultPhase = Math.Clamp(resultPhase, 0, resultPhases.Length - 1);
        Text(ResultsLead ? "PHASES" : "PHASE BREAKDOWN / SELECT A BAR", 110, 421, CapSize, Canvas.Muted, true);
        double total = sim.Encounter.Phases.Sum(p => p.Duration);
        double start = 0;
        for (int phase = 0; phase < resultPhases.Length; phase++)
        {
            // A for-loop variable is shared by every pass, so the click handler captures this
            // copy. Capturing the loop variable itself would select the index one past the last
            // bar.
            int selected = phase;
            // Bars are placed by running duration over total duration across 650 pixels. With
            // durations 20, 30 and 50, the second bar spans 110 + 650·20/100 = 240 to 110 +
            // 650·50/100 = 435.
            int left = 110 + (int)(650 * start / total);
            start += sim.Encounter.Phases[phase].Duration;
            int right = 110 + (int)(650 * start / total);
            // Four pixels are taken off each bar's width to leave a gap before the next bar.
            var band = new Rectangle(left, 454, right - left - 4, 16);
            var look = resultPhases[phase].Status == "CLEAR" ? Canvas.Green
                : resultPhases[phase].Status == "PARTIAL" ? Canvas.Gold : Canvas.LineColor;
            canvas.Rect(band, look);
            // The border is one pixel wider than the band on each side.
            if (phase == resultPhase) canvas.Border(new Rectangle(left - 1, 451, band.Width + 2, CapHeight), Canvas.TextColor, 2);
            // The hit area covers the bar's full slot and is 32 pixels tall, so it is easier to
            // hit than the 16-pixel bar. Clearing the list drops every hit area registered so far.
            if (buttonsInteractive) buttons.Add((new Rectangle(left, 446, right - left, 32), () => { resultPhase = selected; buttons.Clear(); }, "ui-click"));
        }
        var chosen = resultPhases[resultPhase];
        Text(canvas.Fit($"{chosen.Index + 1:00} / {chosen.Name}", 650, TileSize), 110, 489, TileSize, Canvas.TextColor, true);
        Text($"{chosen.Status}   /   {PhaseLeft(chosen)}   /   {chosen.Hits:N0} HITS   /   {chosen.Grazes:N0} CLOSE DODGES", 110, 526, 14, Canvas.Muted);
        // The encounter line is hidden only for a cleared, non-tutorial run with the results
        // leading.
        if (!ResultsLead || !sim.Complete || runTutorial) Text($"ENCOUNTER  {sim.Elapsed:0.0}s   /   BEST CHAIN  {sim.BestChain:N0}", 110, 558, CapSize, Canvas.Gold);
    }

    // How much of a phase was left when the run was on it; "--" for a phase
    // that was not reached or has no time recorded.
    private string PhaseLeft(RunPhaseView phase)
    {
        // The pattern both tests for null and binds the time.
        if (phase.Status == "UNREACHED" || phase.Seconds is not { } seconds) return "--";
        // The index is clamped so a stray phase index still reads a real phase.
        double duration = sim.Encounter.Phases[Math.Clamp(phase.Index, 0, sim.Encounter.Phases.Length - 1)].Duration;
        // Time past the duration shows 0.0. For example, duration 30 and 12.4 seconds gives "17.6s
        // LEFT".
        return $"{Math.Max(0, duration - seconds):0.0}s LEFT";
    }

    // Export this run as its JSON report, with its folder behind one button.
    private void DrawResultExport()
    {
        // This dims the whole HUD area behind the card.
        canvas.Rect(HudArea, Canvas.WithOpacity(Canvas.Bg, 0.80f));
        // Dropping the page's hit areas leaves only this card's buttons live.
        buttons.Clear();
        buttonsInteractive = true;
        canvas.Rect(new Rectangle(330, 250, 620, 300), Canvas.Panel);
        canvas.Border(new Rectangle(330, 250, 620, 300), Canvas.Gold);
        Text("RUN REPORT", 362, 276, 24, Canvas.Gold, true);
        canvas.Wrap(saved
            ? "This run is saved as a JSON report on this computer. Nothing is uploaded."
            : "This run was not saved, so there is no report to export.",
            new Vector2(362, 320), 556, 16, Canvas.TextColor, false, 3);
        if (saved) Text(canvas.Fit("Run " + runId, 556, CapSize), 362, 384, CapSize, Canvas.Muted);
        // Export is offered only for a saved run, since only then does a report exist.
        Button("EXPORT RUN JSON", new Rectangle(362, 420, 270, 54), () => Export(runId), enabled: saved);
        Button("OPEN EXPORT FOLDER", new Rectangle(648, 420, 270, 54), OpenExports);
        Button("BACK / ESC", new Rectangle(712, 490, 206, 38), CloseResultDetail);
    }

    // The run page's detail card: the aura breakdown, the export, the run's
    // achievements, every phase, or the whole run's numbers.
    private void DrawResultDetails()
    {
        if (resultDetail == "aura") { DrawAwardDetails(); return; }
        if (resultDetail == "export") { DrawResultExport(); return; }
        if (resultDetail == "achievements") { DrawRunAchievements(); return; }
        canvas.Rect(HudArea, Canvas.WithOpacity(Canvas.Bg, 0.80f));
        buttons.Clear();
        buttonsInteractive = true;
        canvas.Rect(new Rectangle(270, 160, 740, 500), Canvas.Panel);
        canvas.Border(new Rectangle(270, 160, 740, 500), Canvas.Gold);
        Text(resultDetail == "aura" ? (PracticeResult ? "PRACTICE POINTS BREAKDOWN" : "AURA BREAKDOWN")
            : resultDetail == "phases" ? "PHASE BREAKDOWN" : "RUN PERFORMANCE", 304, 190, 24, Canvas.Gold, true);
        if (resultDetail == "phases")
        {
            var phases = RunPresentation.Phases(sim.Encounter, JsonSerializer.SerializeToNode(sim.Summary(), Catalog.Json)!.AsObject());
            Text("PHASE / TIME", 304, 246, CapSize, Canvas.Muted);
            Text("HITS / CLOSE DODGES", 680, 246, CapSize, Canvas.Muted);
            foreach (var phase in phases)
            {
                // Rows are 39 pixels apart, from 282 for the first phase.
                int left = 282 + phase.Index * 39;
                Text(canvas.Fit($"{phase.Index + 1:00} {phase.Name} / {PhaseLeft(phase)}", 360, 14), 304, left, 14, phase.Status == "CLEAR" ? Canvas.Green : Canvas.TextColor);
                Text($"{phase.Hits:N0} / {phase.Grazes:N0}", 700, left, 14, Canvas.Muted);
                Text(phase.Status, 870, left, CapSize, phase.Status == "CLEAR" ? Canvas.Green : Canvas.Muted);
            }
        }
        else
        {
            // Labels and values are parallel arrays and must keep the same order and length.
            string[] labels = ["Total close dodges", "Total hits", "Damage taken", "Best close-dodge chain", "Longest hitless streak", "Active time"];
            string[] values = [$"{sim.Grazes:N0}", $"{sim.Hits:N0}", $"{sim.Damage:N0}", $"{sim.BestChain:N0}", $"{sim.BestStreak:N1}s", $"{sim.Elapsed:N1}s"];
            for (int i = 0; i < labels.Length; i++)
            {
                Text(labels[i], 304, 260 + i * 46, 16, Canvas.Muted);
                Text(values[i], 780, 260 + i * 46, 18, Canvas.TextColor, true);
            }
        }
        Button("BACK / ESC", new Rectangle(770, 600, 206, 38), CloseResultDetail);
    }

    // The rectangle of the readability card at a slot, laid out tighter when the
    // shot glow card is shown.
    private Rectangle ReadabilityCard(int index) => ShotGlowCard
        ? CardAt(index, 200, 132) : CardAt(index, 216, ModeTabWidth);

    // Whether the shot glow card is shown: only while the renderer's shot glow is on.
    private bool ShotGlowCard => renderer.Anim.On("readability_shot_glow");

    // The glow the option card shows: the saved choice while the shot glow card
    // is shown, otherwise the normal glow.
    private ShotGlowLook ShotGlowChosen => !ShotGlowCard ? ShotGlowLook.Normal
        : settings.ShotGlow switch { "strong" => ShotGlowLook.Strong, "none" => ShotGlowLook.None, _ => ShotGlowLook.Normal };

    // Options ▸ Readability: attack names, the safe space, shot contrast, the shot
    // glow when it is shown, and the pixel headings, each card with a sample tile
    // and a note, then a closing note.
    private void DrawReadabilityOptions()
    {
        string names = Readability.Held(settings.AttackNames, Readability.AttackNames, "off");
        string safe = Readability.Held(settings.SafeSpace, Readability.SafeSpaces, "off");
        bool strong = settings.ShotContrast == "strong";
        var card = ReadabilityCard(0);
        CardOutline(card);
        Choice("ATTACK NAMES", names == "edge" ? "AT THE EDGE" : names.ToUpperInvariant(), CardControl(card), () =>
            StepReadability(s => s.AttackNames = Readability.After(s.AttackNames, Readability.AttackNames)));
        TiledNote(card, tile => AttackNamesTile(tile, names), names switch
        {
            "edge" => "The attack's name along the top edge, and bosses off screen named at the sides. Nothing written over the fight.",
            "full" => "As at the edge, and labels in the arena too: boss names, GAP, SHADE and the shelters.",
            _ => "No words in the arena. Warning shapes and colours are the same.",
        });

        card = ReadabilityCard(1);
        CardOutline(card);
        Choice("SAFE SPACE", safe.ToUpperInvariant(), CardControl(card), () =>
            StepReadability(s => s.SafeSpace = Readability.After(s.SafeSpace, Readability.SafeSpaces)));
        TiledNote(card, tile => SafeSpaceTile(tile, safe), safe switch
        {
            "outline" => "A dashed green edge round shelters, gaps and shade.",
            "fill" => "The green edge, and a steady green fill inside it.",
            _ => "Each boss's own guides only.",
        });

        card = ReadabilityCard(2);
        CardOutline(card);
        Choice("SHOT CONTRAST", strong ? "STRONG" : "NORMAL", CardControl(card), () =>
            StepReadability(s => s.ShotContrast = Readability.After(s.ShotContrast, Readability.ShotContrasts)));
        TiledNote(card, tile => ShotContrastTile(tile, strong),
            strong ? "A thick dark rim round every shot, for busy floors and low vision. Hitboxes are the same." : "Shots as drawn: their colour, a thin dark edge and a white core.");
        // The glow card takes slot 3 only while it is shown, which puts the headings card in slot
        // 3 or 4.
        int slot = 3;
        if (ShotGlowCard)
        {
            var glow = ShotGlowChosen;
            card = ReadabilityCard(slot++);
            CardOutline(card);
            Choice("SHOT GLOW", glow.ToString().ToUpperInvariant(), CardControl(card), () =>
                StepReadability(s => s.ShotGlow = Readability.After(s.ShotGlow, Readability.ShotGlows)));
            // The note about Lightest is added only on that level and only when a glow is drawn.
            var lightest = ChosenLevel == DrawingLevel.Lightest && glow != ShotGlowLook.None ? " Lightest keeps it too." : "";
            TiledNote(card, tile => ShotGlowTile(tile, glow, strong), glow switch
            {
                ShotGlowLook.Strong => "A wider, brighter light round every shot, for dark or busy arenas. Hitboxes are the same." + lightest,
                ShotGlowLook.None => "No light round shots: their colour, dark edge and white core, and their tails.",
                _ => "A soft light of each shot's colour round it, so it stands out on dark floors." + lightest,
            });
        }
        var faces = ReadabilityCard(slot);
        CardOutline(faces);
        // This toggles directly through ThenSave, not through StepReadability, so no Settle runs
        // for it.
        Switch("PIXEL HEADINGS", settings.PixelHeadings, CardControl(faces), ThenSave(() => settings.PixelHeadings = !settings.PixelHeadings), 14, true);
        TiledNote(faces, tile => Text("ROUND 3", tile.Center.X, tile.Center.Y, TileSize, Canvas.Gold, true, true),
            settings.PixelHeadings ? "Headings, buttons and numbers in the pixel letters of Pixelify Sans."
                : "Headings, buttons and numbers in Atkinson Hyperlegible Bold.");
        // Without the glow card, the closing note goes at a fixed spot below the cards.
        if (!ShotGlowCard)
        {
            Note("Danger always draws above these. No choice here covers a shot, a warning or you.", 315, 548);
            return;
        }
        // With the glow card shown, the note takes the next card's place.
        var note = ReadabilityCard(slot + 1);
        canvas.Wrap("Danger always draws above these. No choice here covers a shot, a warning or you.",
            new Vector2(note.X + 14, note.Y + 14), note.Width - 28, 14, NoteInk, false, 3);
    }

    // A choice made within Readability: apply it, settle the settings and save them.
    private void StepReadability(Action<Settings> step)
    {
        step(settings);
        // The choice is applied, then settled, then saved, so the file holds the settled values.
        Readability.Settle(settings);
        SaveSettings();
    }

    // A readability card's sample in a small tile down the card's left, the note
    // to the right of it.
    private void TiledNote(Rectangle card, Action<Rectangle> drawTile, string note)
    {
        // The tile is narrower when the glow card is shown, to match the tighter card layout.
        var tile = new Rectangle(card.X + 8, card.Y + 48, ShotGlowCard ? 104 : 120,
            card.Height - RosterTileHeight);
        canvas.Rect(tile, TileFloor);
        drawTile(tile);
        // The note starts one CapSize to the right of the tile.
        int noteX = tile.Right + CapSize;
        canvas.Wrap(note, new Vector2(noteX, card.Y + 52), card.Right - CapSize - noteX,
            CapSize, NoteInk, false, 3);
    }

    // Words standing on the floor: a dark halo just off them in every direction,
    // with the words themselves over it.
    private void Outlined(string words, Vector2 at, int size, Color bright)
    {
        // One-pixel offsets on four sides form the halo. The bright words are drawn last so they
        // sit on top.
        ReadOnlySpan<Vector2> offsets = [new(-1, 0), new(1, 0), new(0, -1), new(0, 1)];
        foreach (var offset in offsets)
            canvas.Text(words, at + offset, size, new Color(6, 8, 12), true, true);
        canvas.Text(words, at, size, bright, true, true);
    }

    // The attack names sample: a boss alone; its attack name at the top edge;
    // and a GAP label in the arena too.
    private void AttackNamesTile(Rectangle tile, string names)
    {
        var hot = new Vector2(tile.Center.X - 18, tile.Center.Y + 14);
        var boss = new Color(218, 149, 72);
        canvas.Circle(hot, 18, Canvas.WithOpacity(boss, 0.2f));
        canvas.Circle(hot, 18, boss, 3);
        canvas.Line(hot - new Vector2(5, 0), hot + new Vector2(5, 0), Canvas.Gold, 2);
        canvas.Line(hot - new Vector2(0, 5), hot + new Vector2(0, 5), Canvas.Gold, 2);
        // Each option draws everything the one before it does and then returns early. The order is
        // off, then edge, then full.
        if (names == "off") return;
        canvas.Rect(new Rectangle(tile.X, tile.Y, tile.Width, 1), Canvas.WithOpacity(Canvas.LineColor, .8f));
        Outlined("KEG BLAST", new Vector2(tile.Center.X, tile.Y + CapSize), 11, Canvas.Gold);
        if (names != "full") return;
        var shade = new Vector2(tile.Right - TileSize, hot.Y - 4);
        canvas.Line(shade + new Vector2(-10, -8), shade, Canvas.Green, 3);
        canvas.Line(shade, shade + new Vector2(-10, 8), Canvas.Green, 3);
        Outlined("GAP", shade + new Vector2(-4, 18), 11, Canvas.Green);
    }

    // The safe space sample: a shelter alone; a dashed green edge; plus a green fill inside.
    private void SafeSpaceTile(Rectangle tile, string safe)
    {
        canvas.Rect(tile, Canvas.WithOpacity(StormFloor, .9f));
        var shelter = new Rectangle(tile.Center.X - 24, tile.Y + 8, 48, tile.Height - 16);
        // The green fill appears only for "fill". Both "outline" and "fill" go on to the dashes.
        canvas.Rect(shelter, safe == "fill" ? Canvas.WithOpacity(Canvas.Green, .3f) : TileFloor);
        canvas.Border(shelter, ShelterEdge, 2);
        if (safe == "off") return;
        // Dashes are 5 pixels long every 8 pixels, inset 5 from the shelter's top and bottom and 4
        // from its sides.
        for (int y = shelter.Y + 5; y < shelter.Bottom - 5; y += 8)
        {
            canvas.Rect(new Rectangle(shelter.X + 4, y, 2, 5), Canvas.Green);
            canvas.Rect(new Rectangle(shelter.Right - 6, y, 2, 5), Canvas.Green);
        }
    }

    // "Shot contrast": the sample shots gliding across a striped floor, drawn
    // normally or with the strong rim.
    private void ShotContrastTile(Rectangle tile, bool strong)
    {
        canvas.Rect(tile, new Color(104, 72, 44));
        for (int x = tile.X + 2; x < tile.Right; x += 14)
            canvas.Rect(new Rectangle(x, tile.Y, 7, tile.Height), new Color(132, 94, 58));
        // This is a 0-to-1 phase repeating every 4.8 seconds. For example, uiTime 7.2 gives 2.4 /
        // 4.8 = 0.5.
        float loop = (float)(uiTime % 4.8 / 4.8);
        int span = tile.Width - 28;
        // Offsets are fractions of a 94-pixel design height. A 94-tall tile gives a top of 18 and
        // a gap of 29.
        float top = tile.Height * 18f / 94f;
        float gap = tile.Height * 29f / 94f;
        CrispOverUi(() =>
        {
            int index = 0;
            foreach (var (form, color) in SampleShots)
            {
                // Each shot is offset by its share of the loop, so they stay evenly spaced and
                // wrap back to the left edge.
                float slot = (loop + (float)index / SampleShots.Length) % 1f;
                renderer.DrawShotSample(form, new Vector2(tile.X + 14 + slot * span, tile.Y + top + index * gap),
                    8f, 0f, color, strong);
                index++;
            }
        });
    }

    // "Shot glow": the sample shots on a starry night floor, each with its glow under it.
    private void ShotGlowTile(Rectangle tile, ShotGlowLook glow, bool strong)
    {
        canvas.Rect(tile, NightFloor);
        // Stars beyond this tile's size are skipped, because the tile narrows with the layout.
        foreach (var star in TileStars)
            if (star.X < tile.Width && star.Y < tile.Height) canvas.Rect(new Rectangle(tile.X + star.X, tile.Y + star.Y, 1, 1), StarInk);
        float loop = (float)(uiTime % 4.8 / 4.8);
        float span = tile.Width - 36f;
        // The gap divides by one less than the shot count, so this layout needs at least two
        // sample shots. The first and last shots sit 36 pixels in from the top and bottom in
        // total.
        float gap = (tile.Height - 36f) / (SampleShots.Length - 1);
        // Each shot glides right on the loop, its share of the loop apart, heading along +X.
        (Vector2 Origin, float Angle) ShotGlowShot(int index) =>
            (new Vector2(tile.X + 18 + (loop + (float)index / SampleShots.Length) % 1f * span, tile.Y + 18 + index * gap), 0f);
        for (int index = 0; index < SampleShots.Length; index++)
        {
            // Each shot's glow first, under where the shot is drawn.
            renderer.DrawShotUnderlaySample(ShotGlowShot(index).Origin, Vector2.UnitX, 5f, SampleShots[index].Color, glow);
        }
        CrispOverUi(() =>
        {
            // The shots ride over the glows.
            for (int index = 0; index < SampleShots.Length; index++)
            {
                var shot = ShotGlowShot(index);
                renderer.DrawShotSample(SampleShots[index].Form, shot.Origin, 5f, shot.Angle, SampleShots[index].Color, strong);
            }
        });
    }

    // The Options ▸ Menu music, as the words shown.
    private string MenuSoundtrackLabel => settings.MenuSoundtrack switch
    {
        "" => "CURRENT SELECTED BOSS",
        "original" => "ORIGINAL SOUNDTRACK",
        "silent" => "MUSIC OFF",
        _ => catalog.Encounters[settings.MenuSoundtrack].Short.ToUpperInvariant(),
    };

    // The scene whose music the menu plays, made anew when the boss it stands for changes.
    private Core.Simulation MenuMusicScene
    {
        get
        {
            // "", "original" and "silent" all play the selected encounter's scene. Only a boss key
            // picks another scene.
            string key = settings.MenuSoundtrack is "" or "original" or "silent"
                ? settings.Encounter : settings.MenuSoundtrack;
            // A missing scene compares as a null key, so the first read always builds one. After
            // that, a scene is made only when the key changes.
            if (menuMusicScene?.Encounter.Key != key)
            {
                menuMusicScene = new(catalog, key, null, 27);
            }
            return menuMusicScene;
        }
    }

    // Options ▸ Menu ▸ Menu music, stepping between the choices.
    private void CycleMenuSoundtrack(int step)
    {
        var order = new List<string> { "" }; // current boss, then each boss
        order.AddRange(catalog.Encounters.Keys.Where(k => k != "undead" || progress.Cursed)); // the undead boss only once cursed
        order.Add("original");
        order.Add("silent");
        var cycle = order.ToArray();
        // IndexOf gives -1 when the saved choice is not in the cycle, for example the undead boss
        // before it is cursed. With 5 entries, a step of -1 then lands on (-1 - 1 + 5) % 5 = 3.
        int at = Array.IndexOf(cycle, settings.MenuSoundtrack);
        // Adding the length keeps the sum non-negative, so stepping back from the first entry
        // wraps to the last: (0 - 1 + 5) % 5 = 4.
        settings.MenuSoundtrack = cycle[(at + step + cycle.Length) % cycle.Length];
        SaveSettings();
        UiSound("ui-click");
    }

    // The zoom the menu scenery is drawn at, scaled down as the view narrows.
    private double MenuRenderZoom => settings.MenuZoom * Math.Min(1, renderer.ViewWidth / 1700);

    // The point the menu scenery is drawn about: each scenery's own spot, shifted
    // by the width over the zoom and by the menu pan.
    private Vec MenuCamera(double width, double height)
    {
        var (center, height9, near) = MenuSceneryKey switch
        {
            "cove" => (-570, -80, .045),
            "colossus" => (-560, 65, .045),
            "void" => (-560, 0, .055),
            "midas" => (-565, -90, .04),
            "duel" => (-560, -85, .025),
            "undead" => (-565, -35, .04),
            _ => (-565, -55, .045),
        };
        // The width term is divided by the zoom, so a lower zoom pushes the point further. For
        // cove at width 1280 and zoom 1: -570 + 1280·(0.5 - 0.045) = 12.4, before the pan is
        // added.
        return new(center + width * (.5 - near) / MenuRenderZoom + settings.MenuPanX, height9 + settings.MenuPanY);
    }
}
