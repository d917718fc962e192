/*
 * Drives the game through typed commands and lab requests, then asserts on its printed output and
 * on the report files the plug-in writes under DataRoot. Most tests start from GameRun.LabMap,
 * send a command, wait for a known line and then read a status report through Status. Count pulls
 * a number out of such a report, and Morning polls the report until the first night is over. Waits
 * that span a scene load get a larger limit. The checkpoint test runs two games one after the
 * other in the same root, so the second one starts from what the first left behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Ixlaza.Tests;

/// <summary>The plug-in's map in the stand-in game's Nordfels scene: launch, fog, upgrades, checkpoints, restarts, the game's own saves, the lab's map commands.</summary>
public class MapTests
{
    /// <summary>
    /// The returned text is what the tests search for fields such as Wave=, Time=, Gold= and
    /// Enemies=.
    /// </summary>
    static string Status(GameRun game) => game.Lab("status", "status.txt");

    // The next morning, once the night's wave is beaten.
    static string Morning(GameRun game)
    {
        // Polls once a second for up to 120 tries and returns the first status that shows both
        // Wave=0 and Time=Day. Before any night the report reads Wave=-1, which "Wave=0" does not
        // match.
        for (int i = 0; i < 120; i++)
        {
            string status = Status(game);
            if (status.Contains("Wave=0") && status.Contains("Time=Day")) return status;
            Thread.Sleep(1000);
        }
        // Once the tries run out, the last status goes into the message to show where the match
        // stood.
        throw new TimeoutException("The first night never ended:\n" + Status(game));
    }

    /// <summary>
    /// Reads the digits right after the first occurrence of key. For "Gold=9 Wave=-1" and "Gold=",
    /// the split's second part starts "9 Wave=-1" and yields 9. A missing key leaves no second part
    /// and throws. A signed value such as Wave=-1 yields no digits, so int.Parse throws. This
    /// therefore serves only non-negative counts.
    /// </summary>
    static int Count(string text, string key) => int.Parse(text.Split(key)[1].TakeWhile(char.IsDigit).ToArray());

    [Fact]
    public void LabLaunchRebuildsNordfelsWithTheAuthoredSitesAndReportsIt()
    {
        using var game = GameRun.LabMap();
        // These counts come from the plug-in's own layout check: 87 slots with 87 distinct save
        // identities, 60 of them reported as native clones. The lab's inspect-map request must
        // repeat the same totals.
        Assert.Contains("Building layout verified: 87 slots, 60 independent native clones, 87 unique save identities.", game.Output);
        Assert.Contains("Native enemy catalogue: 16 prefabs; Air=E Flyer, E Flying Wizzard", game.Output);
        Assert.Contains("Ixlaza - mountain pass", File.ReadAllText(Path.Combine(game.DataRoot, "scene-inspection.txt")));
        Assert.Contains("Fog grid=", File.ReadAllText(Path.Combine(game.DataRoot, "fog-inspection.txt")));
        Assert.Contains("physicalShoulders=PASS", File.ReadAllText(Path.Combine(game.DataRoot, "gate-inspection.txt")));
        Assert.True(File.Exists(Path.Combine(game.DataRoot, "ixlaza.png")));
        Assert.Contains("MAP SITES total=87 clones=60", game.Lab("inspect-map", "building-diagnostics.txt"));
        Assert.DoesNotContain("Exception", game.Output);
    }

    [Fact]
    public void InspectRunReportsNordfelsUnbuilt()
    {
        // Only --ixlaza-inspect is given, without the lab flag, so the run goes through the
        // launcher and loadout by hand. The scene report must list buildings yet lack the rebuilt
        // map's name.
        using var game = new GameRun("--ixlaza-inspect");
        game.WaitFor("button: Play Ixlaza");
        game.Send("click Play Ixlaza");
        game.WaitFor("frame: Loadout Frame (level Ixlaza)");
        game.Send("click Play");
        game.WaitFor("Scene inspection complete.", 300);
        string scene = File.ReadAllText(Path.Combine(game.DataRoot, "scene-inspection.txt"));
        Assert.Contains("BUILDINGS", scene);
        Assert.DoesNotContain("Ixlaza - mountain pass", scene);
        Assert.True(File.Exists(Path.Combine(game.DataRoot, "inspection.png")));
    }

    [Fact]
    public void ConfirmedLoadoutOpensTheMapWithItsHud()
    {
        using var game = new GameRun();
        game.WaitFor("button: Play Ixlaza");
        game.Send("click Play Ixlaza");
        game.WaitFor("frame: Loadout Frame (level Ixlaza)");
        game.Send("click Play");
        game.WaitFor("Scene loaded: Nordfels");
        game.WaitFor("label: 0 buildings  ·  ", 300);
        game.WaitFor("Build your castle, then invest in the sheltered village.");
        // Castle Center costs 3 of the 12 starting gold, so the log shows 12 - 3 = 9 and the HUD
        // counter moves from 0 buildings to 1.
        game.Send("build Castle Center");
        game.WaitFor("Castle Center: level 0 -> 1; gold 9");
        game.WaitFor("label: 1 building  ·  ");
        game.WaitFor("The west is attacked first.");
    }

    [Fact]
    public void FogHidesAnEnemyOutsideBuildingVision()
    {
        using var game = GameRun.LabMap();
        game.Send("night");
        game.WaitFor("Time: Night");
        string fog = game.Lab("inspect-map", "fog-inspection.txt");
        // Enemies may not exist yet when night starts, so the fog report is re-read every half
        // second, up to 60 times, until it counts a hidden enemy. The final assert prints the last
        // report on failure.
        for (int i = 0; i < 60 && Count(fog, "hiddenEnemies=") == 0; i++)
        {
            Thread.Sleep(500);
            fog = game.Lab("inspect-map", "fog-inspection.txt");
        }
        Assert.True(Count(fog, "hiddenEnemies=") > 0, fog);
    }

    [Fact]
    public void ExtendedKeepTiersAreBoughtAfterTheNativeOnes()
    {
        using var game = GameRun.LabMap();
        string report = game.Lab("test-upgrades", "upgrade-test.txt");
        Assert.Contains("PASS Charter bought at its quoted cost", report);
        Assert.Contains("PASS Citadel bought at its quoted cost and completes the keep", report);
        Assert.Contains("failures=0", report);
    }

    [Fact]
    public void ACheckpointContinuesIntoTheSameNightWithTheSameGold()
    {
        string root;
        // The using block disposes the first game, after it has paid for the castle and started
        // night 1, before the second opens the same root.
        using (var first = GameRun.LabMap())
        {
            root = first.Root;
            first.Send("build Castle Center");
            first.WaitFor("Castle Center: level 0 -> 1; gold 9");
            first.Send("night");
            first.WaitFor("Time: Night");
        }
        using var second = GameRun.In(root, "--ixlaza-lab", "--ixlaza-menu-test");
        second.WaitFor("button: Continue - Night 1");
        second.Taken("continue");
        second.WaitFor("Campaign restored before night 1", 300);
        second.WaitFor("Scene inspection complete.", 300);
        string status = Status(second);
        // The restore lands in the preparation before night 1: wave -1, daytime, and the 9 gold
        // left after the castle. The night that was in progress is not restored.
        Assert.Contains("Wave=-1", status);
        Assert.Contains("Time=Day", status);
        Assert.Contains("Gold=9", status);
    }

    [Fact]
    public void RetryDayAndNewGameRestartInsideTheMap()
    {
        using var game = GameRun.LabMap();
        game.Send("build Castle Center");
        game.WaitFor("gold 9");
        game.Send("night");
        game.WaitFor("Time: Night");
        // Retry Day during the night must bring back the daytime checkpoint, which still holds the
        // castle's purchase and 9 gold.
        game.Send("retry");
        game.WaitFor("Retry Day requested; restoring the preparation checkpoint.");
        game.WaitFor("Scene inspection complete.", 300);
        string retried = Status(game);
        Assert.Contains("Time=Day", retried);
        Assert.Contains("Gold=9", retried);

        // New Game passes through the in-match loadout. The fresh campaign starts at wave -1 with
        // the full 12 gold.
        game.Send("new-game");
        game.WaitFor("frame: In-Match Loadout");
        game.Send("click Play");
        game.WaitFor("New Game confirmed; starting a fresh campaign.");
        game.WaitFor("Scene inspection complete.", 300);
        string fresh = Status(game);
        Assert.Contains("Wave=-1", fresh);
        Assert.Contains("Gold=12", fresh);
    }

    [Fact]
    public void TheGamesOwnRunSaveStaysOutWhileNightsPass()
    {
        using var game = GameRun.LabMap();
        game.Taken("build-opening");
        // The twelve starting gold pay the castle, the tower and three houses once each.
        game.WaitFor("label: 5 buildings", 30);
        // The opening spends every coin, so any gold in the morning status was earned overnight.
        Assert.Contains("Gold=0", Status(game));
        game.Send("night");
        game.WaitFor("Time: Night");
        string morning = Morning(game);
        // The morning pays the wave's gold and the buildings' income, and the game saves its match.
        Assert.True(Count(morning, "Gold=") > 0, morning);
        Assert.Contains("Enemies=0", morning);
        // The lab profile must exist, but neither CurrentRun.json, Ixlaza-run.json nor a Saves
        // folder under the game root may appear after the night has passed.
        string profile = Path.Combine(game.DataRoot, "LabProfile");
        Assert.True(File.Exists(Path.Combine(profile, "Profile.txt")));
        Assert.False(File.Exists(Path.Combine(profile, "CurrentRun.json")));
        Assert.False(File.Exists(Path.Combine(game.DataRoot, "Ixlaza-run.json")));
        Assert.False(Directory.Exists(Path.Combine(game.Root, "Saves")));
    }

    [Fact]
    public void LabMapCommandsRunAndReport()
    {
        using var game = GameRun.LabMap();
        // Validation must report zero failures before the other map commands run.
        Assert.Contains("Failures=0", game.Lab("validate", "validation.txt"));
        game.Taken("overview");
        game.Taken("fog-on");
        game.Taken("night");
        Assert.Contains("Time=Night", Status(game));
        // Going to the menu reaches the level select, and play re-enters Nordfels, which starts
        // again at wave -1.
        game.Taken("menu");
        game.WaitFor("Scene loaded: _LevelSelect");
        game.Taken("play");
        game.WaitFor("Scene loaded: Nordfels");
        game.WaitFor("Scene inspection complete.", 300);
        Assert.Contains("Wave=-1", Status(game));
        Assert.DoesNotContain("Lab command failed", game.Output);
    }

    [Fact]
    public void AnOverrunKeepEndsTheMatchWithRetryDayAndNewGame()
    {
        using var game = GameRun.LabMap();
        // Nothing has been built, so the first night overruns the keep. The Defeat frame offers
        // New Game and Retry Day, and Retry Day restores wave -1 in daytime.
        game.Send("night");
        game.WaitFor("frame: Defeat", 300);
        game.WaitFor("frame button: New Game");
        game.Send("click Retry Day");
        game.WaitFor("Retry Day requested; restoring the preparation checkpoint.");
        game.WaitFor("Scene inspection complete.", 300);
        string status = Status(game);
        Assert.Contains("Wave=-1", status);
        Assert.Contains("Time=Day", status);
    }

    [Fact]
    public void BuildingTheCastleChargesItsCostAndOpensItsSites()
    {
        using var game = GameRun.LabMap();
        // Records the output length first so that only text printed after these sends is returned.
        // Status is sent after sites, and its "; hero at" line is awaited as the end marker.
        string Sites()
        {
            int from = game.Output.Length;
            game.Send("sites");
            game.Send("status");
            game.WaitFor("; hero at");
            return game.Output[from..];
        }
        string before = Sites();
        // Before the castle only its own site is offered, at level 0 of 5 for 3 gold, and building
        // a House is refused.
        Assert.Contains("Castle Center (Castle Center) level 0/5: 3 gold", before);
        Assert.DoesNotContain("(House)", before);
        game.Send("build House");
        game.WaitFor("No open site House");
        game.Send("build Castle Center");
        game.WaitFor("Castle Center: level 0 -> 1; gold 9");
        string after = Sites();
        // Once the castle stands, house sites open at 2 gold while expansion 9 stays closed.
        Assert.Contains("House (House) level 0/3: 2 gold", after);
        Assert.DoesNotContain("Ixlaza House expansion 9 ", after);
    }
}
