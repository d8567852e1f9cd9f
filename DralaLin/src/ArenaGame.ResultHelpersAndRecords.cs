using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;

namespace DralaLin;

public sealed partial class ArenaGame : Game
{
    /// One witch card's play, beside each other in the shop and in a hand.
    private sealed record CardFace(string Id, string Kind, string Name, string Words,
        string Figure, string Pays, Color Ink, bool Art);

    /// Opens the aura result sheet with the score award detail selected.
    void OpenAuraResult()
    {
        resultAwardDetail = "score";
        OpenResultDetail("aura");
    }

    /// A handwritten note line on the result plate.
    void DrawNoteLine(string text, int y) => Text(text, 990, y, CapSize, NoteInk, true, true);

    /// One muted caption line for the result plate, next to the pencil script.
    void DrawCaptionLine(string text, int y) => Text(text, 990, y, CapSize, Canvas.Muted, false, true);

    /// Opens the achievements result sheet.
    void OpenAchievementsResult()
    {
        OpenResultDetail("achievements");
    }

    /// Switches the result detail to the performance sheet.
    void ShowPerformanceDetail()
    {
        resultDetail = "performance";
    }

    /// Opens the export result sheet.
    void OpenExportResult()
    {
        OpenResultDetail("export");
    }

    /// Whether this profile owns the shop item.
    bool OwnsItem(ShopItem i) => Owns(i.Id);

    /// Moves the shop wall to the deck slots tab.
    void ShowSlotsTab()
    {
        SelectShopTab("slots", sound: true);
    }

    /// Moves the shop wall to the sets tab.
    void ShowSetsTab()
    {
        SelectShopTab("sets", sound: true);
    }

    /// A caption's key, its word, and an optional pad.
    private readonly partial record struct Cap(string Key, string Word, string? Pad = null);

    /// Everything a run's number reads, threaded through as one answer.
    private readonly record struct ScoreInputs(Core.Simulation Run, int Hits, int Dodges, double Clock, bool Done,
        int Phases, int Breaks, int Bonus, int Cleared, bool Lesson, bool Ranked);

    /// One local profile: its name, progress, cleared set, outfit and clear count.
    private sealed record LocalPlayer(string Name, PlayerProgress Progress, HashSet<string> Clears,
        Outfit Look, int TotalClears = 0);

    /// A detail page's ruled-number list: each numbered point a short title with its plain words.
    private record PageGuidePart(string Title, string Words, Rectangle[] Lit, int CalloutY);
}
