/*
 * Builds custom encounters from JSON attack snippets wrapped in a one-phase project with the
 * pirate theme. Each project is loaded through the shipped creation registry and fought in a
 * Simulation whose catalog the project builds on top of the shipped one. The tests cover a fan of
 * shots, circle dangers and a refused parameter.
 */
using DralaLin.Core;
using Xunit;
using static DralaLin.Tests.FightTests;

namespace DralaLin.Tests;

/// <summary>Custom encounters as the game would run them: a project file, its catalog, `new Simulation`.</summary>
public class CreationTests
{
    /// <summary>Writes the project to a file and loads it against the shipped registry.</summary>
    static CreationProject Load(string attacks)
    {
        // The temporary file is deleted in the finally block even when loading throws, which the
        // refused-project test depends on.
        var path = Path.GetTempFileName();
        try
        {
            // In a $$ raw string only double braces interpolate, so {{attacks}} inserts the
            // snippet and the single braces stay as JSON.
            File.WriteAllText(path, $$"""
                { "id": "test-shapes", "name": "Test shapes", "theme": "pirate",
                  "phases": [{ "name": "Shapes", "duration": 30, "attacks": [{{attacks}}] }] }
                """);
            return CreationProject.Load(path, CreationRegistry.Load());
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// The project's catalog layers its attacks over the shipped one, CatalogKey picks the custom
    /// encounter, and Live skips the countdown.
    /// </summary>
    static Simulation Fight(CreationProject project) => Live(new Simulation(project.CreateCatalog(FightTests.Catalog), project.CatalogKey));

    [Fact]
    public void AFansShotsHitAPlayerInLine()
    {
        var project = Load("""{ "id": "fan", "name": "Fan", "mechanic": "fan", "once": true, "start": 1 }""");
        var s = Fight(project);
        var sources = new List<string>();
        s.PlayerHurt += hit => sources.Add(hit.Source);
        Run(s, 1.1);
        // The fan starts at 1 s, so after 1.1 s its five shots are in the air under the project's
        // shot key.
        Assert.Equal(5, s.Bullets.Count(b => b.Kind == project.ShotKey("fan")));
        Run(s, 4);
        // Exactly one hurt is recorded, and its source is the fan's shot key.
        Assert.Equal([project.ShotKey("fan")], sources);
    }

    [Fact]
    public void ACircleDangerHurtsOnlyInsideAfterItsWarning()
    {
        var s = Fight(Load("""
            { "id": "here", "name": "Here", "mechanic": "circle", "origin": "player", "once": true, "start": 1 },
            { "id": "there", "name": "There", "mechanic": "circle", "origin": "fixed", "x": -400, "y": -400, "once": true, "start": 1 }
            """));
        // At 1.9 s both circles are showing but neither has struck; by 2.1 s only the one centred
        // on the player has hit.
        Run(s, 1.9);
        Assert.Equal(2, s.CreationDangers.Count);
        Assert.Equal(0, s.Hits);
        Run(s, 0.2);
        Assert.Equal(1, s.Hits);
        Run(s, 2);
        // Both dangers have cleared, and with "once" set no second hit arrives.
        Assert.Empty(s.CreationDangers);
        Assert.Equal(1, s.Hits);
    }

    [Fact]
    public void AnInvalidProjectIsRefusedWithItsCheck()
    {
        // A count of 99 lies outside the 1–24 range, and the message names the attack, the
        // parameter's label and that range.
        var refused = Assert.Throws<InvalidDataException>(() =>
            Load("""{ "id": "fan", "name": "Fan", "mechanic": "fan", "parameters": { "count": 99 } }"""));
        Assert.Equal("Fan / Shots: expected 1–24.", refused.Message);
    }
}
