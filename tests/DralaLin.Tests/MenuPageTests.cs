using System.Reflection;
using System.Runtime.CompilerServices;
using DralaLin.Core;
using DralaLin.Presentation;
using DralaLin.Services;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace DralaLin.Tests;

/// <summary>The menu pages' tabs and categories, through ArenaGame's own handlers on a game with no
/// window (its private members are reached by name).</summary>
public class MenuPageTests
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    static object? Get(object? game, string name) =>
        (typeof(ArenaGame).GetField(name, Any)?.GetValue(game)) ?? typeof(ArenaGame).GetProperty(name, Any)!.GetValue(game);

    static void Set(object target, string name, object? value) => target.GetType().GetField(name, Any)!.SetValue(target, value);

    static object? Call(object? game, string name, params object?[] args) =>
        typeof(ArenaGame).GetMethod(name, Any)!.Invoke(game, args);

    /// <summary>A game with only what the menu handlers read: settings, the feature switches, the
    /// page's button list and an empty wardrobe.</summary>
    static ArenaGame Bare()
    {
        var game = (ArenaGame)RuntimeHelpers.GetUninitializedObject(typeof(ArenaGame));
        var renderer = RuntimeHelpers.GetUninitializedObject(typeof(ArenaRenderer));
        Set(renderer, "anim", AnimationFeel.Current());
        Set(game, "renderer", renderer);
        Set(game, "settings", new Settings());
        Set(game, "buttons", Activator.CreateInstance(typeof(ArenaGame).GetField("buttons", Any)!.FieldType));
        Set(game, "ownedItems", new HashSet<string>(ShopCatalog.Defaults));
        return game;
    }

    static IEnumerable<(string Key, string Label)> Table(string name) =>
        ((System.Collections.IEnumerable)Get(null, name)!).Cast<ITuple>().Select(t => ((string)t[0]!, (string)t[1]!));

    [Fact]
    public void EachSettingsCategoryOpensTheSectionItNames()
    {
        // The sections DrawOptions draws, and the two categories with screens of their own.
        string[] drawn = ["display", "graphics", "readability", "motion", "camera", "audio", "sound types"];
        foreach (var (section, label) in Table("OptionCategories"))
        {
            var game = Bare();
            // The HUD editor opens, then needs the window to place its panel.
            try { Call(game, "OpenOptionCategory", section); }
            catch (TargetInvocationException) when (label == "HUD") { }
            if (label == "CONTROLS") Assert.Equal("keys", Get(game, "page"));
            else if (label == "HUD") Assert.True((bool)Get(game, "hudEditing")!);
            else
            {
                Assert.Equal(label.ToLowerInvariant(), Get(game, "optionSection"));
                Assert.Contains(section, drawn);
            }
        }
        // Display's own buttons open its subsections, and Esc climbs from each back to display.
        foreach (var (section, label) in Table("DisplaySubsections"))
        {
            Assert.Contains(section, drawn);
            Assert.Equal(label.ToLowerInvariant(), section);
            Assert.Equal("display", Call(null, "ParentSection", section));
        }
    }

    [Fact]
    public void TheMKeyCyclesTheFourModes()
    {
        var names = new List<string>();
        string mode = "challenge";
        for (int i = 0; i < 4; i++)
        {
            mode = (string)Call(null, "NextMode", mode)!;
            names.Add((string)Call(null, "ModeName", RunModes.Parse(mode))!);
        }
        Assert.Equal(["OMEN ROAD", "ARTS", "PRACTICE", "CHALLENGE"], names);
    }

    [Fact]
    public void EachShopTabOpensItsOwnListAndEachFilterNarrowsTheSlots()
    {
        var game = Bare();
        foreach (var (tab, _) in Table("ShopTabs"))
        {
            var groups = ((IEnumerable<(string Id, string Name)>)Call(game, "ShopGroups", tab)!).Select(g => g.Id).ToList();
            // Only the featured tab may land on the featured rail; the others are slots and sets.
            Assert.Equal(tab == "featured", groups.SequenceEqual(["featured"]));
        }
        Set(game, "shopTab", "slots");
        int Shown(string filter)
        {
            Set(game, "shopFilter", filter);
            return ShopSlot.All.Sum(slot => { Set(game, "shopGroup", slot); return ((System.Collections.ICollection)Get(game, "ShopItems")!).Count; });
        }
        int all = Shown("all");
        foreach (var (filter, _) in Table("ShopFilters").Where(f => f.Key != "all"))
            Assert.InRange(Shown(filter), 1, all - 1);
    }

    [Fact]
    public void EachAchievementTabListsItsOwn()
    {
        var book = AchievementCatalog.For(FightTests.Catalog)
            .Select((a, i) => new AchievementState(a, i % 2 == 0, "", "", 0)).ToList();
        var tabs = ((System.Collections.IEnumerable)Get(Bare(), "AchievementTabs")!).Cast<ITuple>().Select(t => (string)t[0]!).ToList();
        foreach (var tab in tabs)
            Assert.NotEmpty(book.Where(a => (bool)Call(null, "InAchievementTab", a, tab)!));
        // Every achievement sits under one of the category tabs.
        Assert.All(book, a => Assert.Contains(a.Def.Category.ToString(), tabs));
    }

    [Fact]
    public void EachMotionCardTurnsTheSettingItsPreviewShows()
    {
        var rows = (Array)Get(null, "MotionRows")!;
        // The preview shows ReducedFlash for card 0, ReduceMotion for card 2, the twirl otherwise.
        Func<Settings, bool>[] shown = [s => s.ReducedFlash, s => s.DodgeAnimation, s => s.ReduceMotion];
        Assert.Equal(shown.Length, rows.Length);
        for (int i = 0; i < rows.Length; i++)
        {
            var row = (ITuple)rows.GetValue(i)!;
            var s = new Settings();
            bool before = shown[i](s);
            ((Action<Settings, bool>)row[2]!)(s, !((Func<Settings, bool>)row[1]!)(s));
            Assert.NotEqual(before, shown[i](s));
        }
    }

    [Fact]
    public void WithTheControllerOnThePadStillSteersAndResumesTheMenus()
    {
        var buttons = (Buttons[])Get(Bare(), "MenuButtonsNow")!;
        Assert.Contains(Buttons.DPadDown, buttons);
        Assert.Contains(Buttons.Start, buttons);
    }
}
