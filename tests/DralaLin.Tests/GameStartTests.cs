using System.Diagnostics;
using System.Text.Json.Nodes;
using DralaLin.Core;
using DralaLin.Presentation;
using Microsoft.Xna.Framework;
using Xunit;

namespace DralaLin.Tests;

/// <summary>The game as a player starts it: the real ArenaGame on its shipped Content, drawing
/// frames in a window. Without a DISPLAY the test brings its own Xvfb.</summary>
public class GameStartTests
{
    [Fact]
    public void TheGameStartsOnItsContentAndDrawsTheTitle()
    {
        string? display = Environment.GetEnvironmentVariable("DISPLAY");
        var xvfb = string.IsNullOrEmpty(display) ? StartXvfb() : null;
        var data = Directory.CreateTempSubdirectory("dralalin-game-").FullName;
        try
        {
            using var game = new ArenaGame(data);
            // The first frame initialises and loads every Content file; the rest update and draw
            // the title screen.
            for (int frame = 0; frame < 30; frame++) game.RunOneFrame();
            var pixels = new Color[1280 * 820];
            game.GraphicsDevice.GetBackBufferData(pixels);
            // The gold ENTER THE ARENA button stands at (440..840, 580..634).
            var button = pixels[607 * 1280 + 460];
            Assert.True(button.R > 180 && button.G > 150 && button.B < 140, $"no gold button on the title: {button}");

            // Canvas.FillPolygon, which much of the drawing stands on, fills a concave shape
            // between its edges only: a V whose notch stays empty.
            var canvas = new Canvas(game.GraphicsDevice);
            using var target = new Microsoft.Xna.Framework.Graphics.RenderTarget2D(game.GraphicsDevice, 40, 40);
            game.GraphicsDevice.SetRenderTarget(target);
            game.GraphicsDevice.Clear(Color.Black);
            canvas.Begin();
            canvas.FillPolygon([new(0, 0), new(20, 30), new(40, 0), new(40, 40), new(0, 40)], Color.White);
            canvas.End();
            game.GraphicsDevice.SetRenderTarget(null);
            var drawn = new Color[40 * 40];
            target.GetData(drawn);
            Assert.Equal(Color.White, drawn[35 * 40 + 20]);
            Assert.Equal(Color.White, drawn[10 * 40 + 3]);
            Assert.Equal(Color.Black, drawn[10 * 40 + 20]);
        }
        finally
        {
            if (xvfb != null)
            {
                Environment.SetEnvironmentVariable("DISPLAY", display);
                xvfb.Kill();
                xvfb.WaitForExit();
            }
            Directory.Delete(data, true);
        }
    }

    [Fact]
    public void ACatalogWithoutAnOfficialEncounterSaysWhichIsMissing()
    {
        var shipped = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Content", "catalog.json")))!;
        shipped["encounters"]!.AsObject().Remove("pirate");
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, shipped.ToJsonString());
            var fault = Assert.Throws<InvalidDataException>(() => Catalog.Load(file));
            Assert.StartsWith("Missing official encounter 'pirate' in ", fault.Message);
        }
        finally { File.Delete(file); }
    }

    /// <summary>An Xvfb on the first free display number, made this process's DISPLAY.</summary>
    static Process StartXvfb()
    {
        int number = 90;
        while (File.Exists($"/tmp/.X{number}-lock") || File.Exists($"/tmp/.X11-unix/X{number}")) number++;
        var xvfb = Process.Start(new ProcessStartInfo("Xvfb", $":{number} -screen 0 1280x820x24 -nolisten tcp")
            { RedirectStandardError = true, RedirectStandardOutput = true })!;
        for (int wait = 0; wait < 100 && !File.Exists($"/tmp/.X11-unix/X{number}"); wait++) Thread.Sleep(100);
        Environment.SetEnvironmentVariable("DISPLAY", $":{number}");
        return xvfb;
    }
}
