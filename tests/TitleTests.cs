/*
 * Starts the game at its title screen and checks the plug-in's launcher, the game's loadout frame
 * that it reuses, and the lab commands available before a map loads. The tests drive the game by
 * sending clicks, keys and commands, then wait for the lines it prints. SavedRun prepares a game
 * root holding a checkpoint that the title must offer and then fail to load. PngSize reads the
 * size of captured screenshots.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Ixlaza.Tests;

/// <summary>The plug-in on the title screen of the stand-in game: loading, launcher, loadout and lab menu commands.</summary>
public class TitleTests
{
    [Fact]
    public void PluginLoadsAndShowsItsLauncher()
    {
        using var game = new GameRun();
        string output = game.WaitFor("button: Play Ixlaza");
        // Without flags, the load line reports both lab and inspect as off.
        Assert.Contains("[Info   :    Ixlaza] Ixlaza loaded; lab=False, inspect=False", output);
        Assert.Contains("label: Ixlaza Modded", output);
        // Every Harmony patch applied: a failing PatchAll would have ended Awake before the load line.
        Assert.DoesNotContain("Exception", output);
        game.Send("quit");
        Assert.True(game.WaitForExit(30));
        // After quitting, the log file under BepInEx holds the same load line.
        Assert.Contains("Ixlaza loaded", File.ReadAllText(Path.Combine(game.Root, "BepInEx", "LogOutput.log")));
    }

    [Fact]
    public void LeavingTheLoadoutRestoresThePriorSelection()
    {
        using var game = new GameRun("--ixlaza-lab", "--ixlaza-menu-test");
        game.WaitFor("button: Play Ixlaza");
        game.Send("click Play Ixlaza");
        game.WaitFor("frame: Loadout Frame (level Ixlaza)");
        game.Send("click Sword");
        game.WaitFor("frame button: Sword (equipped)");
        // Backing out after equipping the sword must drop the pending launch and put back the
        // prior level and weapon. The trailing space requires the equipped name to end at Bow.
        game.Send("click Back");
        game.WaitFor("Ixlaza native loadout cancelled; restored prior selection.");
        string state = game.Lab("inspect-loadout", "loadout-inspection.txt");
        Assert.Contains("pending=False", state);
        Assert.Contains("selectedLevel=Nordfels", state);
        Assert.Contains("equipped=Bow ", state);
    }

    [Fact]
    public void ConfirmingTheLoadoutLaunchesTheRunInNordfels()
    {
        using var game = new GameRun();
        game.WaitFor("button: Play Ixlaza");
        // F6 opens the same loadout frame as the launcher's button.
        game.Send("key F6");
        game.WaitFor("frame: Loadout Frame (level Ixlaza)");
        game.Send("click Play");
        game.WaitFor("Ixlaza native loadout confirmed");
        game.WaitFor("Scene loaded: Nordfels");
    }

    [Fact]
    public void LauncherOffersTheSavedRun()
    {
        using var game = GameRun.In(SavedRun(), "--ixlaza-lab", "--ixlaza-menu-test");
        // The fixture's wave -1 checkpoint is offered as Night 1. New run then asks whether to
        // keep or replace it, and keeping it returns to the launcher.
        game.WaitFor("button: Continue - Night 1");
        game.WaitFor("label: Saves during the day. Interrupted battles restart from preparation.");
        game.Send("click New run");
        game.WaitFor("button: Keep current run");
        game.WaitFor("button: Replace run");
        game.Send("click Keep current run");
        game.WaitFor("button: New run");
    }

    [Fact]
    public void LoadErrorReturnsToTitle()
    {
        using var game = GameRun.In(SavedRun(), "--ixlaza-lab", "--ixlaza-menu-test");
        game.Send("click Continue - Night 1");
        // The saved Lost Relic is missing, so loading stops with an item error. Back on the title,
        // the same checkpoint is still offered.
        game.WaitFor("label: A saved weapon or perk is unavailable in this game version.");
        game.Send("click Return to title");
        game.WaitFor("Scene loaded: _StartMenu");
        game.WaitFor("button: Continue - Night 1");
    }

    [Fact]
    public void LabMenuCommandsWorkBeforeAMap()
    {
        using var game = new GameRun("--ixlaza-lab", "--ixlaza-menu-test");
        game.WaitFor("button: Play Ixlaza");
        game.Taken("resolution-1920");
        game.Lab("capture", "capture.png");
        // Each capture after a resolution command must carry exactly that size, read from the PNG
        // header.
        Assert.Equal((1920, 1080), PngSize(Path.Combine(game.DataRoot, "capture.png")));
        game.Taken("resolution-1280");
        game.Lab("capture", "capture.png");
        Assert.Equal((1280, 800), PngSize(Path.Combine(game.DataRoot, "capture.png")));
        game.Taken("open-loadout");
        string state = game.Lab("inspect-loadout", "loadout-inspection.txt");
        // open-loadout leaves a launch pending for Ixlaza, with the frame's Play button wired to
        // StartLevel.
        Assert.Contains("pending=True", state);
        Assert.Contains("selectedLevel=Ixlaza", state);
        Assert.Contains("playButton.onApply: Loadout Frame.StartLevel", state);
        game.Taken("quit");
        Assert.True(game.WaitForExit(30));
    }

    [Fact]
    public void NativeLoadoutFixtureRunsThroughTheTitle()
    {
        using var game = new GameRun("--ixlaza-lab", "--ixlaza-menu-test");
        game.WaitFor("button: Play Ixlaza");
        string report = game.Lab("test-loadout", "native-loadout-test.txt", "RESULT ");
        Assert.DoesNotContain("FAIL", report);
        // The fixture's report must contain no FAIL and end with 27 passes.
        Assert.Contains("RESULT passes=27 failures=0", report);
    }

    /// <summary>A game root holding a lab checkpoint whose loadout names an item this game lacks.</summary>
    static string SavedRun()
    {
        // Each call makes a fresh temporary root, and the checkpoint goes to
        // IxlazaData/campaign-v1.save inside it.
        string root = Directory.CreateTempSubdirectory("ixlaza-game-").FullName;
        var snapshot = new CampaignResume.Snapshot
        {
            runId = "fixture", layout = "fixture", wave = -1, loadout = new[] { "Lost Relic" },
            native = "{\"currentLoadoutAsString\":[\"Lost Relic\"]}", progress = new LevelData(),
            sites = Array.Empty<CampaignResume.Site>(), troops = Array.Empty<CampaignResume.Troop>()
        };
        // Writing with the current CampaignResume.Compatibility passes the version check, so
        // loading gets as far as the unknown item, named in both the loadout and the native JSON.
        CampaignStore.Write(Path.Combine(root, "IxlazaData", "campaign-v1.save"), CampaignResume.Compatibility,
            CampaignJson.Write(snapshot));
        return root;
    }

    // The width and height of the PNG's IHDR chunk.
    static (int, int) PngSize(string path)
    {
        // A PNG starts with an 8-byte signature, then the IHDR chunk's 4-byte length and 4-byte
        // type. Width therefore begins at byte 16 and height at byte 20, each a big-endian 32-bit
        // integer. Word joins four bytes high first, so bytes 0, 0, 7, 128 give 1920.
        byte[] bytes = File.ReadAllBytes(path);
        int Word(int at) => bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3];
        return (Word(16), Word(20));
    }
}
