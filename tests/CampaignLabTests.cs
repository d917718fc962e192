using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Ixlaza.Tests;

/// <summary>The lab's campaign fixtures (jobs.md 12): checkpoint resume across a relaunch, the resume lifecycle, Retry Day / New Game, and castle-mill-field progression.</summary>
public class CampaignLabTests
{
    // The command file is renamed into place: the lab polls it every frame, and a file caught
    // between its creation and its text reads as an empty command, which the lab drops.
    static void Command(GameRun game, string command)
    {
        string path = Path.Combine(Directory.CreateDirectory(game.DataRoot).FullName, "command.txt");
        File.WriteAllText(path + ".tmp", command);
        File.Move(path + ".tmp", path, true);
    }

    // Waits for the report's closing line: some fixtures rewrite their report after each check.
    static string Report(GameRun game, string command, string report, string closing, int seconds = 300)
    {
        string path = Path.Combine(game.DataRoot, report);
        File.Delete(path);
        Command(game, command);
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            Thread.Sleep(200);
            string text = File.Exists(path) ? File.ReadAllText(path) : "";
            if (text.Contains(closing)) return text;
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"{command}: {report} never reached '{closing}':\n{text}\n{game.Output[^Math.Min(4000, game.Output.Length)..]}");
        }
    }

    static void Passed(string report, string result)
    {
        Assert.Contains(result, report);
        Assert.DoesNotContain("FAIL ", report);
    }

    [Fact]
    public void CampaignFixturesResumeRestartAndProgress()
    {
        string root;
        using (var first = new GameRun("--ixlaza-lab"))
        {
            root = first.Root;
            first.WaitFor("Scene inspection complete", 300);
            Report(first, "prepare-resume", "resume-prepare.txt", "READY saved night=15 sites=87");
            Assert.True(File.Exists(Path.Combine(first.DataRoot, "resume-expected.json")));
        }
        // The second process continues from the launcher; the menu-test flag keeps the lab from
        // launching a new run over the checkpoint.
        using var game = GameRun.In(root, "--ixlaza-lab", "--ixlaza-menu-test");
        game.WaitFor("button: Continue - Night 15");
        game.Send("click Continue - Night 15");
        game.WaitFor("Scene inspection complete", 300);
        Passed(Report(game, "test-resume", "resume-test.txt", "RESULT"), "failures=0");
        Passed(Report(game, "test-resume-lifecycle", "resume-lifecycle-test.txt", "RESULT"), "RESULT checks=16 failures=0");
        // The lifecycle ends on the title with a completed campaign; restarts and progression need a fresh map.
        Command(game, "play");
        game.WaitFor("Scene inspection complete", 300);
        Passed(Report(game, "test-restarts", "restart-test.txt", "RESULT"), "RESULT checks=34 failures=0");
        Passed(Report(game, "test-progression", "progression-test.txt", "SUMMARY"), "SUMMARY complete=True");
    }
}
