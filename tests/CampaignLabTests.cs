using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Ixlaza.Tests;

/// <summary>The lab's campaign fixtures (jobs.md 12): checkpoint resume across a relaunch, the resume lifecycle, Retry Day / New Game, and castle-mill-field progression.</summary>
public class CampaignLabTests
{
    static void Passed(string report, string result)
    {
        Assert.Contains(result, report);
        Assert.DoesNotContain("FAIL ", report);
    }

    [Fact]
    public void CampaignFixturesResumeRestartAndProgress()
    {
        string root;
        using (var first = GameRun.LabMap())
        {
            root = first.Root;
            first.Lab("prepare-resume", "resume-prepare.txt", "READY saved night=15 sites=87");
            Assert.True(File.Exists(Path.Combine(first.DataRoot, "resume-expected.json")));
        }
        // The second process continues from the launcher; the menu-test flag keeps the lab from
        // launching a new run over the checkpoint.
        using var game = GameRun.In(root, "--ixlaza-lab", "--ixlaza-menu-test");
        game.WaitFor("button: Continue - Night 15");
        game.Send("click Continue - Night 15");
        game.WaitFor("Scene inspection complete", 300);
        Passed(game.Lab("test-resume", "resume-test.txt", "RESULT"), "failures=0");
        Passed(game.Lab("test-resume-lifecycle", "resume-lifecycle-test.txt", "RESULT"), "RESULT checks=16 failures=0");
        // The lifecycle ends on the title with a completed campaign; restarts and progression need a fresh map.
        game.Command("play");
        game.WaitFor("Scene inspection complete", 300);
        Passed(game.Lab("test-restarts", "restart-test.txt", "RESULT"), "RESULT checks=34 failures=0");
        Passed(game.Lab("test-progression", "progression-test.txt", "SUMMARY"), "SUMMARY complete=True");
    }
}
