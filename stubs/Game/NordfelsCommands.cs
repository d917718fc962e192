// The stand-in game's in-map player actions, typed as lines on standard input while a level is open: list,
// build and upgrade sites, start the night, walk, and the end screen's Retry Day and New Game.
using System;
using System.Linq;
using UnityEngine;

internal static partial class Program
{
    static readonly string[] mapVerbs = { "sites", "build", "upgrade", "night", "walk", "retry", "new-game", "status" };

    static partial void MapCommand(string line, ref bool handled)
    {
        string[] words = line.Split(' ', 2, StringSplitOptions.TrimEntries);
        if (!mapVerbs.Contains(words[0])) return;
        handled = true;
        string rest = words.Length > 1 ? words[1] : "";
        if (!DayNightCycle.Instance || !PlayerInteraction.instance)
        {
            Console.WriteLine("Not in a level.");
            return;
        }
        switch (words[0])
        {
            case "sites":
                BuildSlot[] sites = Sites();
                for (int i = 0; i < sites.Length; i++)
                    Console.WriteLine($"{i + 1}. {sites[i].name} ({sites[i].buildingName}) level {sites[i].Level}/{sites[i].upgrades.Count}: {sites[i].Offer()}");
                break;
            case "build":
                Buy(rest, 0);
                break;
            case "upgrade":
                int cut = rest.LastIndexOf(' ');
                if (cut < 0 || !int.TryParse(rest[(cut + 1)..], out int branch)) Console.WriteLine("Usage: upgrade <site> <branch>");
                else Buy(rest[..cut], branch - 1);
                break;
            case "night":
                DayNightCycle.Instance.SwitchToNight();
                Console.WriteLine("Time: " + DayNightCycle.Instance.CurrentTimestate);
                break;
            case "walk":
                string[] at = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (at.Length != 2 || !float.TryParse(at[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x)
                    || !float.TryParse(at[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float z))
                    Console.WriteLine("Usage: walk <x> <z>");
                else PlayerMovement.instance.WalkTo(new Vector3(x, 0f, z));
                break;
            case "retry":
                UnityEngine.Object.FindObjectOfType<EndscreenRetryHelper>().RestartLastDay();
                break;
            case "new-game":
                UnityEngine.Object.FindObjectOfType<EndscreenRetryHelper>().FreshStart();
                break;
            case "status":
                Console.WriteLine($"Night {EnemySpawner.instance.Wavenumber + 1}/{EnemySpawner.instance.WaveCount} {DayNightCycle.Instance.CurrentTimestate}; "
                    + $"gold {PlayerInteraction.instance.Balance}; enemies {EnemySpawner.instance.NumberOfEnemiesOnTheMap}; hero at {PlayerMovement.instance.transform.position}");
                break;
        }
    }

    // The open sites of the level, by name; `sites` numbers them in this order.
    static BuildSlot[] Sites() => UnityEngine.Object.FindObjectsOfType<BuildSlot>()
        .OrderBy(s => s.name, StringComparer.Ordinal).ToArray();

    static void Buy(string which, int branch)
    {
        BuildSlot[] sites = Sites();
        BuildSlot slot = int.TryParse(which, out int number) && number >= 1 && number <= sites.Length ? sites[number - 1]
            : sites.FirstOrDefault(s => string.Equals(s.name, which, StringComparison.OrdinalIgnoreCase));
        if (!slot) { Console.WriteLine("No open site " + which + " (see `sites`)."); return; }
        if (DayNightCycle.Instance.CurrentTimestate != DayNightCycle.Timestate.Day) { Console.WriteLine("Building waits for the day."); return; }
        int before = slot.Level;
        bool bought = branch == 0 ? Bought(slot) : slot.Buy(PlayerInteraction.instance, branch, false);
        Console.WriteLine(bought || slot.Level > before
            ? $"{slot.name}: level {before} -> {slot.Level}; gold {PlayerInteraction.instance.Balance}"
            : $"{slot.name} not built: {slot.Offer()}; gold {PlayerInteraction.instance.Balance}");
    }

    static bool Bought(BuildSlot slot)
    {
        int before = slot.Level;
        slot.TryToBuildOrUpgradeAndPay(PlayerInteraction.instance);
        return slot.Level > before;
    }
}
