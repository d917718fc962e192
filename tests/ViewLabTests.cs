using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Ixlaza.Tests;

/// <summary>
/// The lab's site, flyer, feedback and building-runtime fixtures (jobs.md 13, second half) and its views
/// (jobs.md 14: frontier views, visual review, finale capture), run through the lab's command file on the
/// built map in the stand-in game. Each test shares one game run, ordered so that no command spoils the
/// starting conditions of the next.
/// </summary>
public class ViewLabTests
{
    // A screenshot is a PNG of the screen size at its capture (the stand-in has no renderer).
    static void Png(GameRun game, string name, int width = 0)
    {
        string path = Path.Combine(game.DataRoot, name);
        Assert.True(File.Exists(path), name + " was not captured");
        byte[] png = File.ReadAllBytes(path);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
        if (width > 0) Assert.Equal(width, png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19]);
    }

    [Fact]
    public void FeedbackCostDisplaySiteAndRuntimeFixturesThenFlyersAtNight()
    {
        using var game = GameRun.LabMap();
        // The read-only snapshot comes first, on the untouched map.
        string feedback = game.Lab("inspect-feedback", "map-feedback.txt", "SUMMARY");
        Assert.Matches(@"SUMMARY players=[1-9]\d* feedbacks=[1-9]\d* uninitialized=\d+ activeUninitialized=\d+ bindingsOutsideSite=0 foreignOwners=0", feedback);
        string displays = game.Lab("test-cost-displays", "cost-display-test.txt", "SUMMARY");
        GameRun.AllPass(displays);
        Assert.Matches(@"SUMMARY displays=87 checks=\d+ failures=0", displays);

        string sites = game.Lab("test-sites", "site-test.txt", "Complete=True");
        GameRun.AllPass(sites);
        Assert.Contains("Failures=0", sites);
        // After the site test the castle, the clones and the mills stand built, so the runtime
        // diagnostics see built Barracks and Archery Ranges as well as locked ones.
        string diagnostics = game.Lab("diagnose-building-runtime", "building-runtime-diagnostics.txt", "SUMMARY");
        GameRun.AllPass(diagnostics);
        Assert.Contains("built=True", diagnostics);
        Assert.Contains("failures=0 unownedOrDestroyedGlobalSelectors=0", diagnostics);

        // Last, as it starts the night: two flyers spawned on the air routes keep to the air graph.
        string flyers = game.Lab("test-flyers", "flyer-geometry.txt", "SAMPLE", 120);
        Assert.Contains("spawned=2", flyers);
        Assert.Equal(2, GameRun.Lines(flyers, "START ").Count(l => l.Contains("flying=True")));
        // Towers built by the site test may shoot a flyer down; a fallen flyer is no longer sampled.
        Assert.True(GameRun.Lines(flyers, "SAMPLE ").Length >= 2, flyers);
        Assert.DoesNotContain(GameRun.Lines(flyers, "SAMPLE "), l => l.Contains("NaN"));
        Assert.DoesNotContain("Exception", game.Output);
    }

    [Fact]
    public void BuildingRuntimeAndFrontierViewsThenFinaleCaptureWithoutPlanThenVisualReview()
    {
        using var game = GameRun.LabMap();
        // The balance lab's composition fixture raises the keep and gives three towers their roles,
        // so the views also photograph one tower of each role.
        string upgrades = game.Lab("test-upgrades", "upgrade-test.txt", "RESULT");
        Assert.Matches(@"RESULT checks=\d+ failures=0", upgrades);

        // The keep tiers opened the Barracks and Archery Range sites, which the runtime test now buys
        // at their native price (on a map without a castle none can be built).
        string runtime = game.Lab("test-building-runtime", "building-runtime-test.txt", "SUMMARY");
        GameRun.AllPass(runtime);
        Assert.Matches(@"PASS Barracks .+ is built at level 1\n", runtime);
        Assert.Matches(@"PASS Archery Range .+ is built at level 1\n", runtime);
        Assert.Contains("failures=0;", runtime);

        game.Command("frontier-views");
        game.WaitFor("Frontier diagnostic views captured", 120);
        foreach (var name in new[] { "entire-layout", "westwatch", "eastwatch", "pinewatch-farm", "sunstone-farm",
            "raven-lookout", "crown-lookout", "granite-siegehold", "ashen-trading-post" })
            Png(game, "frontier-" + name + ".png");
        foreach (var role in new[] { "volley", "siege", "beacon" }) Png(game, "tower-" + role + ".png");

        // No balance campaign ran in this root, so the finale has no plan: its report says so and the
        // capture still leaves its frame and finish markers (no night was observed, so no ready marker).
        string finale = game.Lab("capture-finale", "finale-funded-extended-417.txt", "RESULT");
        Assert.Contains("FAIL plan file ", finale);
        Assert.Contains("balance-funded-pilot-extended-417-night30-plan.txt is missing", finale);
        Assert.Contains("RESULT checks=1 failures=1", finale);
        string capture = Path.Combine(game.DataRoot, "BattleCapture");
        for (int i = 0; i < 50 && !File.Exists(Path.Combine(capture, "finished.txt")); i++) Thread.Sleep(100);
        Assert.Contains("Capture observation ended", File.ReadAllText(Path.Combine(capture, "finished.txt")));
        Assert.Contains("finished=True frames=0", File.ReadAllText(Path.Combine(capture, "frames.txt")));
        Assert.False(File.Exists(Path.Combine(capture, "ready.txt")));

        // The review unloads the map, so it runs last.
        game.Command("visual-review");
        game.WaitFor("Desktop visual review captured; map unloaded.", 120);
        foreach (var name in new[] { "overview-1280", "village-1920", "gate-1920", "outpost-1920", "explored-1920", "menu-1920", "menu-1280" })
            Png(game, "review-" + name + ".png", int.Parse(name[^4..]));
        Assert.DoesNotContain("Exception", game.Output);
    }
}
