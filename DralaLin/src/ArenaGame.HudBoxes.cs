/*
 * Edits and draws the HUD boxes of the arena game: color swatches and info toggles rewrite the
 * selected box's style, handle hit-testing and ResizeHudBox turn a pointer drag into a new size
 * with snapping, and the steppers change size in fixed steps. Styles and positions live in
 * settings.HudStyles and settings.HudPositions and are re-resolved through HudBox after each
 * change, so a write is followed by reading back the validated box. ResizeHudBox reads hudCorner,
 * hudResizeStart, hudPressAt and hudResizeZoom, which must hold the handle, box, pointer and zoom
 * from when the drag began. The rest draws box contents, wraps and trims text, and draws key caps
 * after labels.
 */
using System.Buffers; using System.Diagnostics; using System.Runtime.CompilerServices; using System.Text;
using DralaLin.Presentation; using DralaLin.Services;
using Microsoft.Xna.Framework; using Microsoft.Xna.Framework.Audio; using Microsoft.Xna.Framework.Graphics; using Microsoft.Xna.Framework.Input;
namespace DralaLin;
public sealed partial class ArenaGame : Game
{
    /// <summary>
    /// Swatches are 39 px wide on a 45 px pitch; extra shifts the title and the row down together.
    /// </summary>
    void DrawColorSwatches(HudStyle style, int extra = 0)
    {
        Text("COLOR  /  " + style.Color.ToUpperInvariant(), 46, 431 + extra, CapSize, NoteInk, true, false);
        int x = 46;
        foreach (string color in HudLayout.Colors)
        {
            bool picked = style.Color == color;
            Rectangle swatch = new(x, 454 + extra, 39, 28);
            x += 45;
            canvas.Rect(swatch, HudColor(color));
            canvas.Border(swatch, picked ? Color.White : Canvas.LineColor, picked ? 3 : 1);
            // buttons.Count is read before the Add below, so it equals the index this swatch's
            // button is about to get, which is what keyboardFocus is compared against.
            if (keyboardFocus == buttons.Count) FocusFrame(swatch, Canvas.Gold);
            // A fresh copy per iteration, so each click handler sets its own color rather than the
            // last one in the loop.
            HudStyle chosen = style with { Color = color };
            buttons.Add((swatch, () => SetStyle(hudSelected, chosen), "ui-click"));
        }
    }
    static string InfoLabel(string field) => field switch { "points" => "AURA", "chain" => "RESONANCE", "debuffs" => "AFFLICTIONS", _ => field.ToUpperInvariant() };
    void ToggleHudInfo(HudStyle style, string field)
    {
        // A null HiddenInfo is treated as an empty list.
        HashSet<string> hidden = (style.HiddenInfo ?? []).ToHashSet();
        // Add fails when the field is already hidden, and then it is removed instead, so each call
        // flips the field between hidden and shown.
        if (!hidden.Add(field)) hidden.Remove(field);
        SetStyle(hudSelected, style with { HiddenInfo = hidden.ToArray() });
    }
    bool HudBoxes => renderer.Anim.On("hud_box_resize");
    /// <summary>
    /// When hudCheckKeys is set, its modifier state is used instead of the live keyboard.
    /// </summary>
    KeyboardState HudModifiers => hudCheckKeys ?? Keyboard.GetState();
    /// <summary>
    /// Holding Alt turns snapping off in ResizeHudBox.
    /// </summary>
    bool HudFree => HudModifiers.IsKeyDown(Keys.LeftAlt) || HudModifiers.IsKeyDown(Keys.RightAlt);
    /// <summary>
    /// Holding Shift keeps the aspect ratio, but ResizeHudBox honours it only for corner handles.
    /// </summary>
    bool HudKeepShape => HudModifiers.IsKeyDown(Keys.LeftShift) || HudModifiers.IsKeyDown(Keys.RightShift);
    Rectangle HudBox(string key) => HudLayout.Resolve(key, HudArea, settings.HudPositions, Style(key), HudBoxes);
    /// <summary>
    /// Returns whatever CornerAt reports first; edge handles exist only while the box-resize
    /// animation flag is on: 4 left, 5 right, 6 top, 7 bottom, each within 6 px of the edge and
    /// inside the box's span on the other axis.
    /// </summary>
    int? HudHandleAt(Rectangle box, Vector2 point)
    {
        if (CornerAt(box, point) is { } handle) return handle;
        if (!HudBoxes) return null;
        if (point.Y >= box.Top && point.Y <= box.Bottom)
        {
            if (MathF.Abs(point.X - box.Left) <= 6) return 4;
            if (MathF.Abs(point.X - box.Right) <= 6) return 5;
        }
        if (point.X >= box.Left && point.X <= box.Right)
        {
            if (MathF.Abs(point.Y - box.Top) <= 6) return 6;
            if (MathF.Abs(point.Y - box.Bottom) <= 6) return 7;
        }
        return null;
    }
    (List<int> X, List<int> Y) HudSnapMarks(string key)
    {
        // Snap targets: edges and center of the area inset by 12 px, plus each other box's edges,
        // center, and the positions 8 px outside its edges so boxes can sit with a gap.
        Rectangle area = HudArea;
        area.Inflate(-12, -12);
        List<int> xs = [area.Left, area.Right, area.Center.X], ys = [area.Top, area.Bottom, area.Center.Y];
        foreach ((string other, Rectangle box) in hudRects)
        {
            // The box being dragged is skipped, or it would snap to its own starting edges.
            if (other == key) continue;
            xs.AddRange([box.Left, box.Right, box.Center.X, box.Left - 8, box.Right + 8]);
            ys.AddRange([box.Top, box.Bottom, box.Center.Y, box.Top - 8, box.Bottom + 8]);
        }
        return (xs, ys);
    }
    void ResizeHudBox(string key)
    {
        // right and bottom mean that edge stays fixed and the opposite one moves: codes 0, 2 and 4
        // move a left side, codes 0, 1 and 6 move a top side.
        bool right = hudCorner is 0 or 2 or 4, bottom = hudCorner is 0 or 1 or 6;
        bool keepShape = HudKeepShape && hudCorner < 4;
        Rectangle start = hudResizeStart;
        // 1:1 with the pointer, measured from the grab point.
        Vector2 drag = mouse - hudPressAt;
        // Moving a left side rightward shrinks the box, hence the sign flip: start width 200,
        // handle 4, drag.X +30 gives 170; handles 6 and 7 leave width alone.
        double width = start.Width + (hudCorner is 6 or 7 ? 0 : drag.X * (right ? -1 : 1));
        double height = start.Height + (hudCorner is 4 or 5 ? 0 : drag.Y * (bottom ? -1 : 1));
        (int minWidth, int minHeight, double maxWidthLimit, double maxHeightLimit) = HudLayout.BoxLimits(key);
        double zoom = hudResizeZoom;
        Rectangle area = HudArea;
        area.Inflate(-12, -12);
        // The maximum is the scaled layout limit or the room between the fixed edge and the far
        // side of the inset area, whichever is smaller, so the box cannot grow out of the area.
        double maxWidth = Math.Min(maxWidthLimit * zoom, right ? start.Right - area.Left : area.Right - start.Left);
        double maxHeight = Math.Min(maxHeightLimit * zoom, bottom ? start.Bottom - area.Top : area.Bottom - start.Top);
        // Minimums are capped by the maximums because Math.Clamp throws when its minimum exceeds
        // its maximum.
        double minimumWidth = Math.Min(minWidth * zoom, maxWidth);
        double minimumHeight = Math.Min(minHeight * zoom, maxHeight);
        // Snap guides are cleared on every call and set again only when a snap is applied below.
        hudSnapX = hudSnapY = null;
        if (keepShape)
        {
            // The axis that changed more in relative terms drives the scale: start 200x100 dragged
            // to 260x110 gives 1.3 against 1.1, so the result is 260x130 before limits.
            double scale = Math.Abs(width / start.Width - 1) >= Math.Abs(height / start.Height - 1)
                ? width / start.Width : height / start.Height;
            double maxScale = Math.Min(maxWidth / start.Width, maxHeight / start.Height);
            // The lower bound is also capped at maxScale so the clamp range stays valid.
            scale = Math.Clamp(scale, Math.Min(Math.Max(minimumWidth / start.Width, minimumHeight / start.Height), maxScale),
                maxScale);
            width = start.Width * scale; height = start.Height * scale;
        }
        else
        {
            width = Math.Clamp(width, minimumWidth, maxWidth);
            height = Math.Clamp(height, minimumHeight, maxHeight);
        }
        (List<int> xs, List<int> ys) = HudSnapMarks(key);
        // The moving edge's pixel position is offered to Catch against the marks; the nudge it
        // returns shifts that edge, which changes the size with the same sign flip as the drag.
        if (!HudFree)
        {
            (int nudgeX, int? snapX) = Catch([(int)Math.Round(right ? start.Right - width : start.Left + width)], xs);
            (int nudgeY, int? snapY) = Catch([(int)Math.Round(bottom ? start.Bottom - height : start.Top + height)], ys);
            double wantedWidth = width + nudgeX * (right ? -1 : 1), wantedHeight = height + nudgeY * (bottom ? -1 : 1);
            // An X snap is taken only if the snapped width stays within limits and, with the ratio
            // kept, the height it implies does too.
            if (hudCorner is not (6 or 7) && snapX is int stopX && wantedWidth >= minimumWidth && wantedWidth <= maxWidth)
            {
                if (!keepShape || (wantedWidth * start.Height / start.Width >= minimumHeight && wantedWidth * start.Height / start.Width <= maxHeight))
                {
                    width = wantedWidth;
                    hudSnapX = stopX;
                    if (keepShape) height = width * start.Height / start.Width;
                }
            }
            // With the ratio kept, a Y snap is skipped once X has snapped, since the width then
            // already fixes the height.
            if (hudCorner is not (4 or 5) && snapY is int stopY && !(keepShape && hudSnapX is not null)
                && wantedHeight >= minimumHeight && wantedHeight <= maxHeight
                && (!keepShape || (wantedHeight * start.Width / start.Height >= minimumWidth && wantedHeight * start.Width / start.Height <= maxWidth)))
            { height = wantedHeight; hudSnapY = stopY; if (keepShape) width = height * start.Width / start.Height; }
        }
        HudStyle style = Style(key);
        // Stored in unzoomed units; Validate may change the size, so the box is resolved again
        // before placing it.
        settings.HudStyles[key] = HudLayout.Validate(key, style with { Width = width / zoom, Height = height / zoom });
        Rectangle box = HudBox(key);
        // The fixed edge stays put: with the right side fixed at 500 and a resolved width of 180,
        // x becomes 320.
        int x = right ? start.Right - box.Width : start.Left, y = bottom ? start.Bottom - box.Height : start.Top;
        settings.HudPositions[key] = HudLayout.Move(box, HudArea, new Vector2(x, y));
    }
    /// <summary>
    /// Shows the selected box's unzoomed size on one axis, with buttons that step it by 8 units.
    /// </summary>
    void BoxStepper(string label, int y, bool across)
    {
        (double width, double height) = HudLayout.BoxSize(hudSelected, Style(hudSelected));
        Text(label, 46, y + 8, CapSize, NoteInk, true, false);
        Text($"{(across ? width : height):0}", 160, y + 7, 14, Canvas.Gold, true, false);
        Button("-", new Rectangle(222, y, 38, 30), () => StepHudBox(across, -8));
        Button("+", new Rectangle(272, y, 38, 30), () => StepHudBox(across, 8));
    }
    void StepHudBox(bool across, int amount)
    {
        // Converts the current pixel box back to units with the box's zoom, adds the step, caps it
        // at the area less 24 px of inset, then keeps the old top-left corner and saves at once.
        HudStyle hudStyle = Style(hudSelected);
        Rectangle box = HudBox(hudSelected);
        double zoom = HudLayout.BoxScale(hudSelected, HudArea, hudStyle);
        settings.HudStyles[hudSelected] = HudLayout.Validate(hudSelected, hudStyle with
        {
            Width = Math.Min((HudArea.Width - 24) / zoom, box.Width / zoom + (across ? amount : 0)),
            Height = Math.Min((HudArea.Height - 24) / zoom, box.Height / zoom + (across ? 0 : amount)),
        });
        Rectangle resized = HudBox(hudSelected);
        settings.HudPositions[hudSelected] = HudLayout.Move(resized, HudArea, box.Location.ToVector2());
        SaveSettings();
    }
    /// <summary>
    /// Picks what to draw by box key; each branch returns, and unrecognised keys get the art
    /// socket. room starts at the width minus 24 and is passed by reference to Ink.
    /// </summary>
    void DrawBoxContents(string key, Rectangle box, HudStyle look)
    { Color ink = HudColor(look.Color); int room = box.Width - 24;
        // The minimap is drawn as a square of the shorter side, centered in the box.
        if (key == "minimap") { int size = Math.Min(box.Width, box.Height); DrawMinimap(new((box.Width - size) / 2, (box.Height - size) / 2, size, size), look); return; }
        if (key == "health")
        { if (look.Shows("value")) Ink(healthText.Show(healthText.Buffer, $"{Math.Ceiling(sim.Hp):0} / {sim.MaxHp:0} HP"), 8, TileSize, HealthLow(sim) ? Canvas.Red : ink, true, ref room);
          if (look.Shows("bar")) Meter(new(CapSize, box.Height / 2, room, 7), sim.Hp / sim.MaxHp, ink);
          if (look.Shows("debuffs") && sim.Status.Count > 0) Ink(StatusText(" / "), box.Height - TileSize, CapSize, Canvas.Red, false, ref room); return; }
        if (key == "score")
        { if (look.Shows("chain")) Ink(chainText.Show(chainText.Buffer, $"RESONANCE {sim.DodgeChain} / {sim.DodgeMultiplier}x"), 6, TileSize, ink, true, ref room);
          if (look.Shows("points")) AuraText(canvas.Fit(pointsText.Show(pointsText.Buffer, $"{RunScore()["total"]:N0} {RunAuraUnit}"), room - 14, TileSize), 26, box.Height / 2 - 7, TileSize);
          if (look.Shows("details")) { Ink(detailsText.Show(detailsText.Buffer, $"{sim.Elapsed:0.0}s / {sim.Hits} hits / {sim.Grazes} dodges"), box.Height - 18, CapSize, Canvas.Muted, false, ref room); return; } return; }
        if (key == "encounter")
        { if (look.Shows("name")) Ink(RunTitle, 8, 18, ink, true, ref room);
          // UNRANKED is appended when invalid is non-empty, except in the tutorial.
          if (look.Shows("mode")) Ink(ModeWithOmens(modeText.Show(modeText.Buffer, $"{RunModeLabel}{RunMultiplierTag}{(invalid != "" && !runTutorial ? " / UNRANKED" : "")}"), room), box.Height / 2, CapSize, Canvas.Muted, false, ref room);
          if (look.Shows("player")) { Ink(state == "menu" ? settings.Player : runPlayer, box.Height - TileSize, CapSize, Canvas.Muted, false, ref room); return; } return; }
        if (key == "phase")
        { if (look.Shows("name")) Ink(PhaseWidgetTitle(), 5, 16, ink, true, ref room);
          if (look.Shows("bar")) { Rectangle track = new(CapSize, box.Height - CapSize, room, 4);
              // In the tutorial the bar shows coach.Lamp and no ward marks; otherwise it shows
              // phase progress.
              Meter(track, runTutorial ? coach.Lamp : sim.PhaseTime / sim.PhaseLength, ink);
              if (!runTutorial) WardMarks(track); } return; }
        if (key == "hint" || key == "controls") { BoxWords(key == "hint" ? runTutorial ? renderer.Spoken(coach.Hint) : sim.Phase.Hint : KeyHints, box, ink); return; }
        if (key == "total")
        { Ink("AURA, ALL RUNS", 6, CapSize, Canvas.Muted, false, ref room);
          AuraText(canvas.Fit(totalText.Show(totalText.Buffer, $"{progress.TotalPoints:N0}"), room - 14, TileSize), 26, box.Height - 28, TileSize); return; }
        if (key == "buttons")
        { canvas.Border(box, ink); Text(canvas.Fit(pauseText.Show(pauseText.Buffer, $"PAUSE / {bindings["pause"]}"), room), box.Center.X, box.Center.Y, 14, ink, false, true); return; }
        DrawArtSocket(box, ink);
    }
    /// <summary>
    /// Bold text is trimmed one character at a time until it fits with an ellipsis; if nothing
    /// fits, only the ellipsis is returned.
    /// </summary>
    string FitHudLine(string text, int room, int size, bool bold)
    { if (!bold) return canvas.Fit(text, room, size);
      if (canvas.Measure(text, size, true).X <= room) return text;
      int n = text.Length; while (n > 0 && canvas.Measure(text[..n] + "…", size, true).X > room) n--;
      return n == 0 ? "…" : text[..n] + "…"; }
    void BoxWords(string words, Rectangle box, Color ink)
    { int maximum = Math.Max(1, (box.Height - RosterGap) / 16);
      for (int start = 0, line = 0; line < maximum && start < words.Length; line++)
      { string rest = words[start..];
        if (line == maximum - 1 || canvas.Measure(rest, CapSize).X <= box.Width - TileSize) { Text(canvas.Fit(rest, box.Width - TileSize, CapSize), RosterGap, 4 + line * 16, CapSize, ink, false, false); return; }
        int n = rest.Length; while (n > 1 && canvas.Measure(rest[..n], CapSize).X > box.Width - TileSize) n--;
        int space = rest.LastIndexOf(' ', n - 1, n); if (space > 0) n = space;
        Text(rest[..n], RosterGap, 4 + line * 16, CapSize, ink, false, false);
        start += n; while (start < words.Length && words[start] == ' ') start++; } }
    /// <summary>
    /// Caps are drawn when the menu key-caps flag is on, outside play or while editing the HUD.
    /// </summary>
    bool KeyCaps => renderer.Anim.On("menu_key_caps") && (state != "playing" || hudEditing);
    // A key the caps should draw: any " / "-joined list whose last slot names a physical key.
    static (string Words, string Key)? KeyTail(string label)
    { string text = label.TrimEnd();
      if (text.EndsWith(')'))
      { // A trailing "(KEY)" also counts.
        int open = text.LastIndexOf('(');
        if (open > 0 && CapKeys.Contains(text[(open + 1)..^1])) return (text[..open].TrimEnd(), text[(open + 1)..^1]);
        return null; }
      int index = text.LastIndexOf(" / ", StringComparison.Ordinal);
      if (index <= 0) return null;
      string key = text[(index + 3)..].Trim();
      return CapKeys.Contains(key) ? (text[..index].TrimEnd(), key) : null; }
    /// <summary>
    /// With pad hints on, keyboard names become pad button names, the arrow glyphs stay,
    /// face-button names pass through and other keys become empty; otherwise the key is unchanged.
    /// </summary>
    string CapName(string key) => PadHints ? key switch
    {
        "ESC" => PadName(Buttons.B), "ENTER" => PadName(Buttons.A),
        "<>" or "^v" => key, "PGUP PGDN" => PadName(Buttons.LeftShoulder) + " " + PadName(Buttons.RightShoulder),
        _ => key == "A" || key == "B" || key == "CROSS" || key == "CIRCLE" ? key : "" } : key;
    /// <summary>
    /// A multi-key name is its parts plus 4 px per space, matching the spacing KeyCap uses; arrow
    /// glyphs are 32 px, other caps text width plus padding, at least 19.
    /// </summary>
    int CapWidth(string key) => key.Contains(' ') ? key.Split(' ').Sum(CapWidth) + 4 * key.Count(c => c == ' ')
        : key is "<>" or "^v" ? 32 : Math.Max(19, (int)canvas.Measure(key, CapSize, true).X + RosterGap);
    void KeyCap(string key, int x, int middle, Color ink)
    { if (key.Contains(' '))
      { foreach (string part in key.Split(' ')) { KeyCap(part, x, middle, ink); x += CapWidth(part) + 4; } return; }
      Rectangle rect = new(x, middle - 11, CapWidth(key), CapHeight);
      canvas.Border(rect, Canvas.WithOpacity(ink, 0.6f));
      Vector2 c = new(rect.Center.X, rect.Center.Y);
      // "<>" is two triangles pointing outward; "^v" is one pointing up and one pointing down.
      if (key == "<>")
      { canvas.FillPolygon([c + new Vector2(-11, 0), c + new Vector2(-4, -5), c + new Vector2(-4, 5)], ink);
        canvas.FillPolygon([c + new Vector2(11, 0), c + new Vector2(4, -5), c + new Vector2(4, 5)], ink); return; }
      if (key == "^v") { canvas.FillPolygon([c + new Vector2(-6, -5), c + new Vector2(-1, 3), c + new Vector2(-11, 3)], ink);
        canvas.FillPolygon([c + new Vector2(6, 5), c + new Vector2(1, -3), c + new Vector2(11, -3)], ink); return; }
      canvas.Text(key, c, CapSize, ink, true, true); }
    void CapLabel(string words, string key, Rectangle rect, int size, Color ink, bool bold, int dip)
    { int capWidth = CapWidth(key);
      // The words get the width left after 24 px of padding, the cap and an 8 px gap; the words,
      // gap and cap are then centered together, with dip moving them vertically.
      string fitted = canvas.Measure(words, size, bold).X <= rect.Width - 24 - capWidth - 8 ? words : canvas.Fit(words, rect.Width - 24 - capWidth - 8, size);
      float w = canvas.Measure(fitted, size, bold).X; int left = rect.Center.X - (int)((w + 8 + capWidth) / 2f), y = rect.Center.Y + dip;
      canvas.Text(fitted, new Vector2(left, y - (int)(canvas.Measure(fitted, size, bold).Y / 2f)), size, ink, bold);
      KeyCap(key, left + (int)w + 8, y, ink); }
    void KeyRow(int x, int y, bool fromLeft, params Cap[] items) => KeyRow(x, y, fromLeft, 14, items);
}
