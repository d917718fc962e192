/*
 * Runs scripted checks for the opening build and the gate defences. Each test records PASS or FAIL
 * lines through Check and rewrites its report through Save after each stage, so a stalled run
 * still leaves partial results. The final log line counts the lines that begin with FAIL. Opening
 * spends only the real starting gold through the game's paid build. Gates funds itself through
 * BuildCastle and the forced purchase path before destroying and repairing the gate spans.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Ixlaza;

internal static class LabVerification
{
    private static void Check(StringBuilder text, bool condition, string label)
        => text.AppendLine((condition ? "PASS " : "FAIL ") + label);

    private static void Save(string name, StringBuilder text)
        => File.WriteAllText(Path.Combine(Plugin.DataRoot, name), text.ToString());

    /// <summary>
    /// Adds 10,000 gold and forces castle upgrades until the target level is reached. If a purchase
    /// leaves the level unchanged, it throws rather than looping forever.
    /// </summary>
    private static void BuildCastle(int level)
    {
        PlayerInteraction.instance.AddCoin(10_000);
        var castle = MapBuilder.KeptBuildings.First(b => b.buildingName == "Castle Center");
        while (castle.Level < level)
        {
            int oldLevel = castle.Level;
            LabCommands.Buy(castle);
            if (castle.Level == oldLevel) throw new InvalidOperationException("Castle upgrade did not advance.");
        }
    }

    internal static IEnumerator Opening()
    {
        var text = new StringBuilder("Fresh-run opening with the actual twelve-gold budget; no added gold or upgraded test defenses\n");
        var castle = MapBuilder.KeptBuildings.First(b => b.buildingName == "Castle Center");
        // Refuses to run unless the castle is unbuilt and the balance equals the starting gold,
        // because the later check expects that budget to be spent to exactly zero.
        if (castle.Level != 0 || PlayerInteraction.instance.Balance != CampaignBalance.StartingGold)
            throw new InvalidOperationException("Opening test requires a fresh twelve-gold map.");
        // The plan is the castle, the tower between x = -65 and x = -40, and the first three
        // houses south of z = 0.
        var plan = new[]
        {
            castle,
            MapBuilder.KeptBuildings.First(b =>
                b.buildingName == "Defense Tower" && b.transform.position.x < -40f &&
                b.transform.position.x > -65f)
        }.Concat(MapBuilder.KeptBuildings
            .Where(b => b.buildingName == "House" && b.transform.position.z < 0f)
            .Take(3));
        foreach (var slot in plan)
        {
            int before = PlayerInteraction.instance.Balance;
            LabCommands.Buy(slot, nativeLifecycle: true);
            // One frame passes after each purchase before its level is checked.
            yield return null;
            Check(text, slot.Level == 1, "Paid opening build: " + slot.name +
                " gold=" + before + " -> " + PlayerInteraction.instance.Balance);
        }
        Check(text, PlayerInteraction.instance.Balance == 0,
            "Opening uses exactly the starting twelve gold");
        Save("opening-test.txt", text);

        // The first night runs at triple speed after a 2-second real-time pause, with a 75-second
        // real-time limit; the time scale is reset before the checks.
        Time.timeScale = 3f;
        DayNightCycle.Instance.SwitchToNight();
        yield return new WaitForSecondsRealtime(2f);
        float deadline = Time.realtimeSinceStartup + 75f;
        while (DayNightCycle.Instance.CurrentTimestate == DayNightCycle.Timestate.Night &&
            Time.realtimeSinceStartup < deadline &&
            LocalGamestate.Instance.CurrentState == LocalGamestate.State.InGame)
        {
            yield return new WaitForSecondsRealtime(1f);
        }
        Time.timeScale = 1f;
        var castleHp = castle.BuildingParent.GetComponent<Hp>();
        // Passing requires daytime, no enemies on the map and the castle's Hp above zero.
        Check(text, DayNightCycle.Instance.CurrentTimestate == DayNightCycle.Timestate.Day &&
            EnemySpawner.instance.NumberOfEnemiesOnTheMap == 0 && castleHp.HpValue > 0f,
            "First night finishes with the castle standing");
        text.AppendLine("CastleHp=" + castleHp.HpPercentage + " gold=" +
            PlayerInteraction.instance.Balance + " state=" + LocalGamestate.Instance.CurrentState);
        if (FogOfWar.Instance) text.AppendLine(FogOfWar.Instance.Describe());
        Save("opening-test.txt", text);
        Plugin.Instance.Log("Budget opening finished; failures=" +
            text.ToString().Split('\n').Count(l => l.StartsWith("FAIL ")));
    }

    /// <summary>
    /// Probes gate navigation in four stages: unbuilt, built, destroyed and repaired. After each
    /// change it waits 0.6 real seconds and flushes navigation, so the probe sees the updated
    /// graphs.
    /// </summary>
    internal static IEnumerator Gates()
    {
        var text = new StringBuilder("Gate geometry and live A* destruction test\n");
        var defense = GateDefense.Instance;
        defense.FlushNavigation();
        text.AppendLine("UNBUILT");
        text.AppendLine(defense.Describe());
        text.AppendLine(defense.NavigationProbe());
        Save("gate-test.txt", text);

        // Register the actual town wall plus the separate side walls and terrain span.
        BuildCastle(1);
        foreach (var span in defense.Spans)
            if (span.Slot.Level == 0) LabCommands.Buy(span.Slot);
        yield return new WaitForSecondsRealtime(0.6f);
        defense.FlushNavigation();
        string built = defense.NavigationProbe();
        text.AppendLine("BUILT");
        text.AppendLine(defense.Describe());
        text.AppendLine(built);
        // Every probe line carrying shoulderLeaks= must report zero leaks. The centre line must be
        // blocked on every graph except Player Units, where it must stay open.
        foreach (var line in built.Split('\n').Where(l => l.Contains("shoulderLeaks=")))
        {
            Check(text, line.Contains("shoulderLeaks=0/"), "No shoulder bypass: " + line);
            bool playerUnitsGraph = line.Contains("Player Units");
            Check(text, line.Contains("centerLineBlocked=" + (!playerUnitsGraph)),
                "Native closed-gate mask: " + line);
        }
        Check(text, !defense.Describe().Contains("FAIL"),
            "Physical wall spans meet both cliffs and retain a destructible center");
        Save("gate-test.txt", text);

        // Bypass host ownership to verify the actual destroyed object removes the node.
        foreach (var span in defense.Spans)
        {
            if (!span.Health) throw new InvalidOperationException("Gate health was missing.");
            // Invulnerability is switched off first so that the maximal damage actually destroys
            // each span.
            span.Health.MakeInvulerable(false);
            span.Health.TakeDamage(float.MaxValue, null, false, false);
        }
        yield return new WaitForSecondsRealtime(0.6f);
        defense.FlushNavigation();
        string destroyed = defense.NavigationProbe();
        text.AppendLine("DESTROYED");
        text.AppendLine(defense.Describe());
        text.AppendLine(destroyed);
        foreach (var line in destroyed.Split('\n').Where(l => l.Contains("shoulderLeaks=")))
        {
            // After destruction, the centre must be connected and unblocked while both shoulders
            // stay closed.
            Check(text, line.Contains("centerConnected=True") &&
                line.Contains("centerLineBlocked=False"), "Destroyed center reopens: " + line);
            Check(text, line.Contains("shoulderLeaks=0/"),
                "Cliff shoulders remain blocked: " + line);
        }

        // The repaired stage is only recorded in the report; no checks run for it.
        foreach (var span in defense.Spans) span.Health.Revive(true, 1f);
        yield return new WaitForSecondsRealtime(0.6f);
        defense.FlushNavigation();
        text.AppendLine("REPAIRED");
        text.AppendLine(defense.Describe());
        text.AppendLine(defense.NavigationProbe());
        Save("gate-test.txt", text);
        Plugin.Instance.Log("Gate proof finished; failures=" +
            text.ToString().Split('\n').Count(l => l.StartsWith("FAIL ")));
    }

    internal static IEnumerator Fog() => FogBuildingLab.Run();
}
