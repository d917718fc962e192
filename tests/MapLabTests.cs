using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Ixlaza.Tests;

/// <summary>
/// The lab's map fixtures (jobs.md 13: waves, opening, fog, fog views, minimap, adaptive spawns, difficulty ramp)
/// run through the lab's command file on the built map in the stand-in game; each game run serves the commands
/// that leave each other's starting conditions intact. The gate fixture is in NavigationTests.
/// </summary>
public class MapLabTests
{
    static void AllPass(string report)
    {
        GameRun.AllPass(report);
        Assert.Matches(@"SUMMARY checks=\d+ failures=0", report);
    }

    [Fact]
    public void FogFixtureThenFogViewsAndMinimapOnTheFundedMap()
    {
        using var game = GameRun.LabMap();
        AllPass(game.Lab("test-fog", "fog-building-test.txt"));

        string views = game.Lab("fog-views", "fog-native-view.txt");
        Assert.True(int.Parse(views.Split("Eligible previews=")[1].TakeWhile(char.IsDigit).ToArray()) > 0, views);
        foreach (var shot in new[] { "fog-native-player.png", "fog-native-blueprints.png" })
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(game.DataRoot, shot)).Take(4));

        // The stand-in has no renderer, so the render texture read back holds no drawn player glyph;
        // every other minimap check is computed from the plug-in's projections.
        string minimap = game.Lab("test-minimap", "minimap-follow-test.txt");
        Assert.True(GameRun.Lines(minimap, "PASS ").Length > 40, minimap);
        Assert.All(GameRun.Lines(minimap, "FAIL "), l => Assert.Contains("white native player glyph", l));
        Assert.Contains("SUMMARY checks=", minimap);
        Assert.DoesNotContain("Exception", game.Output);
    }

    [Fact]
    public void AdaptiveSpawnFixtureThenFundedWaves()
    {
        using var game = GameRun.LabMap();
        AllPass(game.Lab("test-adaptive-spawns", "adaptive-spawn-test.txt"));

        // The stand-in's combat is plain: a night may be lost, which ends the fixture with finished=False.
        string waves = game.Lab("test-waves", "wave-test.txt", "Final state=", 900);
        var nights = GameRun.Lines(waves, "Night ");
        Assert.StartsWith("Night 1 finished=True remainingEnemies=0", nights[0]);
        Assert.All(nights.Where(l => l.Contains("finished=True")), l => Assert.Contains("remainingEnemies=0", l));
        Assert.All(nights.SkipLast(1), l => Assert.Contains("finished=True", l));
        Assert.DoesNotContain("Exception", game.Output);
    }

    [Fact]
    public void DifficultyRampThenTheTwelveGoldOpening()
    {
        using var game = GameRun.LabMap();
        string ramp = game.Lab("test-difficulty-ramp", "difficulty-ramp-test.txt");
        AllPass(ramp);
        Assert.Contains("completed=True", ramp);

        game.Lab("test-opening", "opening-test.txt");
        game.WaitFor("Budget opening finished", 300);
        string opening = File.ReadAllText(Path.Combine(game.DataRoot, "opening-test.txt"));
        Assert.Equal(7, GameRun.Lines(opening, "PASS ").Length);
        Assert.Empty(GameRun.Lines(opening, "FAIL "));
        Assert.Contains("PASS First night finishes with the castle standing", opening);
        Assert.DoesNotContain("Exception", game.Output);
    }
}
