// The stand-in game program: the host game's part. It loads the plug-in like BepInEx, builds the scenes in
// code, runs the frames, prints the screen as text when it changes and takes the player's input from stdin.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

internal static partial class Program
{
    /// <summary>In-map player actions (build, night, walk ...), written with the Nordfels scene.</summary>
    static partial void MapCommand(string line, ref bool handled);

    private static int Main(string[] args)
    {
        // One input line is taken per frame; the reader thread only queues them.
        var lines = new ConcurrentQueue<string>();
        new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) lines.Enqueue(line.Trim()); })
            { IsBackground = true }.Start();

        var unityLog = new ManualLogSource("Unity Log");
        Host.Log = text => unityLog.Write(text.StartsWith("Warning: ") ? "Warning"
            : text.StartsWith("Error: ") || text.StartsWith("Exception") ? "Error" : "Info", text);
        Chainloader.Start(Directory.GetCurrentDirectory());
        Host.Scenes["_StartMenu"] = TitleScene.Build;
        Host.Scenes["_LevelSelect"] = TitleScene.BuildLevelSelect;
        Host.Scenes["Nordfels"] = NordfelsScene.Build;
        SceneManager.sceneLoaded += (scene, mode) => Console.WriteLine("Scene loaded: " + scene.name);
        SceneManager.LoadScene("_StartMenu");

        string pending = null, shown = null;
        while (!Host.Quitting)
        {
            if (pending == null && !Host.ClickPending) lines.TryDequeue(out pending);
            if (pending != null)
            {
                if (Handle(pending)) pending = null;
                // A click still waiting for its button gives way to a "quit" behind it.
                else if (lines.TryPeek(out string next) && next == "quit") pending = null;
            }
            Host.Frame();
            string screen = ScreenText();
            if (screen != shown) Console.Write(shown = screen);
        }
        return 0;
    }

    /// <summary>False while a click has no button with its text on the screen yet.</summary>
    static bool Handle(string line)
    {
        if (line == "quit") Application.Quit();
        else if (line.StartsWith("key "))
        {
            if (Enum.TryParse(line[4..], out KeyCode key)) Host.Press(key);
            else Console.WriteLine("Unknown key: " + line[4..]);
        }
        else if (line.StartsWith("click ")) return Click(line[6..]);
        else if (line.Length > 0)
        {
            bool handled = false;
            MapCommand(line, ref handled);
            if (!handled) Console.WriteLine("Unknown input: " + line);
        }
        return true;
    }

    // A button of the active frame is selected and applied; an IMGUI button is clicked in the next OnGUI.
    static bool Click(string text)
    {
        var frame = ActiveFrame();
        var button = frame ? frame.GetComponentsInChildren<UIElementPlaceholder>().FirstOrDefault(b => b.name == text) : null;
        if (button)
        {
            frame.Select(button);
            frame.Apply();
            return true;
        }
        if (!Host.Drawn.Any(item => item.Kind == "button" && item.Text == text)) return false;
        Host.Click(text);
        return true;
    }

    static UIFrame ActiveFrame() => UIFrameManager.instance ? UIFrameManager.instance.ActiveFrame : null;

    /// <summary>The IMGUI texts of the last frame, then the active menu frame with its buttons.</summary>
    static string ScreenText()
    {
        var text = new StringBuilder($"--- screen ({SceneManager.GetActiveScene().name}) ---\n");
        foreach (var item in Host.Drawn.Where(item => !string.IsNullOrEmpty(item.Text)))
            text.Append(item.Kind).Append(": ").AppendLine(item.Text);
        var frame = ActiveFrame();
        if (!frame) return text.ToString();
        var loadout = frame.GetComponent<LoadoutUIHelper>();
        text.Append("frame: ").Append(frame.name);
        if (loadout && !loadout.inMatch && LevelInteractor.lastActiveLevelInfo)
            text.Append(" (level ").Append(LevelInteractor.lastActiveLevelInfo.LocalizedDisplayName).Append(')');
        text.AppendLine();
        foreach (var button in frame.GetComponentsInChildren<UIElementPlaceholder>())
            text.Append("  frame button: ").Append(button.name).AppendLine(button is not TFUIEquippable item ? ""
                : item.Locked ? " (locked)" : PerkManager.IsEquipped(item.Data) ? " (equipped)" : "");
        return text.ToString();
    }
}
