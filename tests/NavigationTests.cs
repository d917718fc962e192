/*
 * Runs the plug-in's route and gate checks in a lab game and reads their text reports. Every route
 * must come out connected, and every gate line reporting shoulder leaks must pass.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Ixlaza.Tests;

/// <summary>
/// Navigation: the plug-in's own navigation checks (route validation, gate cuts) over the built map in the
/// stand-in game.
/// </summary>
public class NavigationTests
{
    [Fact]
    public void ValidateFindsEveryRouteOfTheBuiltMapConnected()
    {
        using var game = new GameRun("--ixlaza-lab");
        string report = game.Lab("validate", "validation.txt");
        Assert.Contains("connected=True", report);
        Assert.DoesNotContain("connected=False", report);
    }

    [Fact]
    public void GateCutsCloseTheRoadAndReopenItWhenTheGateFalls()
    {
        using var game = new GameRun("--ixlaza-lab");
        game.Lab("test-gates", "gate-test.txt");
        game.WaitFor("Gate proof finished");
        string report = File.ReadAllText(Path.Combine(game.DataRoot, "gate-test.txt"));
        // Keeps only result lines, those starting PASS or FAIL and carrying shoulderLeaks=.
        // NotEmpty stops an empty selection from passing Assert.All with nothing to check.
        var navigation = report.Split('\n').Where(l => l.Contains("shoulderLeaks=") && (l.StartsWith("PASS ") || l.StartsWith("FAIL "))).ToArray();
        Assert.NotEmpty(navigation);
        Assert.All(navigation, l => Assert.StartsWith("PASS ", l));
    }
}
