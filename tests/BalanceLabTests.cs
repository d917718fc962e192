using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Ixlaza.Tests;

/// <summary>
/// The reports of the balance fixtures that share one lab map (jobs.md 15): the economy, the upgrade composition,
/// the gate assault, and a finale asked for before any campaign wrote its plan. The game ends once they are read.
/// </summary>
public sealed class BalanceMapReports
{
    internal readonly string Economy, Upgrades, Assault, FinaleWithoutPlan, Output;

    public BalanceMapReports()
    {
        using var game = GameRun.LabMap();
        Economy = game.Lab("inspect-balance", "balance-economy.txt", "totalEarned=");
        // The composition needs a map with nothing built, so it runs before the assault funds the gate.
        Upgrades = game.Lab("test-upgrades", "upgrade-test.txt", "RESULT ");
        Assault = game.Lab("test-gate-assault", "gate-assault-test.txt", "RESULT ");
        FinaleWithoutPlan = game.Lab("test-finale-funded", "finale-funded-extended-417.txt", "RESULT ");
        Output = game.Output;
    }
}

/// <summary>
/// The lab's balance fixtures run through the lab's command file in the stand-in game. The stand-in plays plain
/// combat, so whether a night is held is computed and reported but not asserted; the campaign's finale needs the
/// plan its thirtieth dusk writes, which no stand-in campaign reaches.
/// </summary>
public class BalanceLabTests : IClassFixture<BalanceMapReports>
{
    readonly BalanceMapReports map;
    public BalanceLabTests(BalanceMapReports map) => this.map = map;

    static readonly Regex Purchase = new(@"^(?<refused>NO )?BUY (?<site>.+) level=(?<from>\d+)->(?<to>\d+) branch=(?<branch>\d+) cost=(?<cost>\d+) gold=(?<before>-?\d+)->(?<after>-?\d+)$");

    static (bool Refused, string Site, int From, int To, int Branch, int Cost, int Before, int After)[] Purchases(string report) =>
        report.Split('\n').Select(l => Purchase.Match(l.TrimEnd('\r'))).Where(m => m.Success).Select(m => (m.Groups["refused"].Success,
            m.Groups["site"].Value, N(m, "from"), N(m, "to"), N(m, "branch"), N(m, "cost"), N(m, "before"), N(m, "after"))).ToArray();

    static int N(Match m, string group) => int.Parse(m.Groups[group].Value);

    // A level rises by one, only with the quoted price in the treasury, which pays it once; a refused
    // purchase changes neither.
    static void PaidOnlyWhenAffordable(string report)
    {
        foreach (var p in Purchases(report))
        {
            if (p.Refused) { Assert.Equal(p.From, p.To); Assert.Equal(p.Before, p.After); continue; }
            Assert.Equal(p.From + 1, p.To);
            Assert.True(p.Before >= p.Cost, p.Site + " bought without its price");
            Assert.Equal(p.Before - p.Cost, p.After);
        }
    }

    [Fact]
    public void EconomyListsThirtyNightsAndEveryAuthoredSite()
    {
        Assert.Equal(30, GameRun.Lines(map.Economy, "night ").Length);
        Assert.StartsWith("night 30 reward=0 cumulative=4134 ", GameRun.Lines(map.Economy, "night 30 ")[0]);
        Assert.Equal(87, GameRun.Lines(map.Economy, "site ").Length);
        Assert.Contains("totalEarned=4134 totalSiteCost=", map.Economy);
        Assert.Contains("sites=87", map.Economy);
    }

    [Fact]
    public void UpgradeCompositionPassesEveryCheck()
    {
        Assert.Empty(GameRun.Lines(map.Upgrades, "FAIL "));
        Assert.Contains("RESULT checks=21 failures=0", map.Upgrades);
        Assert.DoesNotContain("Balance fixture exception", map.Output);
    }

    [Fact]
    public void BuyAppliesTheChosenBranchAndPaysOnlyWhenAffordable()
    {
        PaidOnlyWhenAffordable(map.Upgrades);
        // The specializations pick branches 0, 1 and 2; each tower must take the role of its branch.
        string[] roles = { "Volley", "Siege", "Beacon" };
        var specializations = Purchases(map.Upgrades).Where(p => !p.Refused && p.From == 3 && p.Site.Contains("Defense Tower")).ToArray();
        Assert.Equal(new[] { 0, 1, 2 }, specializations.Select(p => p.Branch));
        foreach (var p in specializations)
            Assert.Contains($"PASS {p.Site} takes role {roles[p.Branch]}: {roles[p.Branch]}", map.Upgrades);
    }

    [Fact]
    public void GateAssaultKeepsTheEnemyRoadClosedWhileTheGateStands()
    {
        // The stand-in's enemies stop where their blocked road ends and never batter the gate, so the
        // assault runs its full time and the gate never falls.
        Assert.Empty(GameRun.Lines(map.Assault, "FAIL "));
        Assert.Contains("RESULT checks=3 failures=0", map.Assault);
        PaidOnlyWhenAffordable(map.Assault);
    }

    [Fact]
    public void FinaleWithoutACampaignPlanReportsTheMissingPlan()
    {
        Assert.Contains("FAIL plan file ", map.FinaleWithoutPlan);
        Assert.Contains("RESULT checks=1 failures=1", map.FinaleWithoutPlan);
    }

    [Fact]
    public void FundedCampaignPlaysNightsUntilOneIsLost()
    {
        using var game = GameRun.LabMap();
        string report = game.Lab("test-balance-funded", "balance-funded-pilot-extended-417.txt", "RESULT ", 900);
        Assert.DoesNotContain("fixture stopped", report);
        Assert.Contains("; native scripted pilot, speed 4.", report);
        PaidOnlyWhenAffordable(report);
        Assert.NotEmpty(Purchases(report));
        // The hero's passive attack fires by itself while the pilot holds at its range.
        Assert.Matches(@"passiveUses=[1-9]", report);
        // Nights are played in order from the first; the run stops at the first night not held.
        var nights = report.Split('\n').Where(l => l.StartsWith("PASS night ") || l.StartsWith("FAIL night ")).ToArray();
        Assert.NotEmpty(nights);
        for (int i = 0; i < nights.Length; i++)
        {
            Assert.Contains(" night " + (i + 1) + " held: prepared=True ", nights[i]);
            if (i < nights.Length - 1) Assert.StartsWith("PASS ", nights[i]);
        }
        Assert.Matches(@"RESULT checks=\d+ failures=[01]\b", report);
    }

    // A night-30 defense as the campaign's plan file lists it: purchases by kept-site index and branch, then
    // the positions at dusk.
    const string Plan = "buy 0 0 Castle Center\nbuy 0 0 Castle Center\nbuy 0 0 Castle Center\nbuy 35 0 Defense Tower\n"
        + "buy 35 1 Defense Tower\nbuy 35 0 Defense Tower\nbuy 0 0 Castle Center\nbuy 35 2 Defense Tower\nbuy 23 0 Barracks\n"
        + "player -47 0 6\nunit 23 0 -45 0 4\nunit 23 1 -45 0 8\n";

    [Fact]
    public void FinaleRebuildsThePlannedDefenseAndDeploysItsPositions()
    {
        using var game = GameRun.LabMap();
        System.IO.File.WriteAllText(System.IO.Path.Combine(game.DataRoot, "balance-funded-pilot-extended-417-night30-plan.txt"), Plan);
        string report = game.Lab("test-finale-deployed", "finale-funded-extended-417-deployed.txt", "RESULT ", 900);
        Assert.DoesNotContain("fixture stopped", report);
        PaidOnlyWhenAffordable(report);
        Assert.Contains("PASS night-30 defense rebuilt: 9/9 purchases", report);
        Assert.Contains("PASS final positions deployed: 3/3", report);
        Assert.Contains("PASS keep-assault objectives bound to their units", report);
    }
}
