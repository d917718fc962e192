using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Ixlaza.Tests;

/// <summary>
/// Starts the stand-in game from a fresh game root with the built plug-in installed under
/// BepInEx/plugins, as a player does, and drives it through standard input or the lab's command file.
/// </summary>
internal sealed class GameRun : IDisposable
{
    internal static readonly string Repo = FindRepo();
    internal readonly string Root;
    internal string DataRoot => Path.Combine(Root, "IxlazaData");
    readonly Process process;
    readonly StringBuilder output = new();
    int mark;

    internal GameRun(params string[] flags) : this(null, flags) { }

    /// <summary>A run in an existing game root continues from what an earlier run left there.</summary>
    internal static GameRun In(string root, params string[] flags) => new(root, flags);

    GameRun(string root, string[] flags)
    {
        Root = root ?? Directory.CreateTempSubdirectory("ixlaza-game-").FullName;
        string plugins = Path.Combine(Root, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        File.Copy(Path.Combine(Repo, "game", "BepInEx", "plugins", "Ixlaza.dll"),
            Path.Combine(plugins, "Ixlaza.dll"), true);
        var start = new ProcessStartInfo("dotnet") {
            WorkingDirectory = Root, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(Repo, "game", "Game.dll"));
        foreach (var flag in flags) start.ArgumentList.Add(flag);
        // The player's profile (local application data) lives inside the game root, so runs
        // never share or leave one.
        start.Environment["XDG_DATA_HOME"] = Directory.CreateDirectory(Path.Combine(Root, "LocalData")).FullName;
        process = Process.Start(start);
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    internal string Output { get { lock (output) return output.ToString(); } }

    internal void Send(string line) => process.StandardInput.WriteLine(line);

    /// <summary>Waits until the output written since the last wait holds the text.</summary>
    internal string WaitFor(string text, int seconds = 120)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            string all = Output;
            int at = all.IndexOf(text, mark, StringComparison.Ordinal);
            if (at >= 0) { mark = at + text.Length; return all; }
            if (process.HasExited || DateTime.UtcNow > deadline)
                throw new TimeoutException($"'{text}' never appeared. Output ends:\n{Tail(all)}");
            Thread.Sleep(50);
        }
    }

    /// <summary>A lab run, once its launch has built the map and written the scene reports.</summary>
    internal static GameRun LabMap()
    {
        var game = new GameRun("--ixlaza-lab");
        game.WaitFor("Scene inspection complete.", 300);
        return game;
    }

    /// <summary>
    /// Writes a lab command, renamed into place: the lab polls the file every frame, and a file caught
    /// between its creation and its text reads as an empty command, which the lab drops.
    /// </summary>
    internal void Command(string command)
    {
        string file = Path.Combine(Directory.CreateDirectory(DataRoot).FullName, "command.txt");
        File.WriteAllText(file + ".tmp", command);
        File.Move(file + ".tmp", file, true);
    }

    /// <summary>Writes a lab command that leaves no report and waits until the plug-in took it.</summary>
    internal void Taken(string command)
    {
        Command(command);
        string file = Path.Combine(DataRoot, "command.txt");
        for (int wait = 0; File.Exists(file) && wait < 600; wait++) Thread.Sleep(100);
        if (File.Exists(file)) throw new TimeoutException(command + " was never taken");
    }

    /// <summary>
    /// Writes a lab command and returns its report: once the report holds its closing line, or, without
    /// one, once the file stops growing (several fixtures rewrite their report as they go).
    /// </summary>
    internal string Lab(string command, string report, string closing = null, int seconds = 300)
    {
        string path = Path.Combine(DataRoot, report);
        if (File.Exists(path)) File.Delete(path);
        Command(command);
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        string previous = null;
        while (true)
        {
            Thread.Sleep(200);
            string text = File.Exists(path) ? File.ReadAllText(path) : "";
            if (closing != null ? text.Contains(closing) : text.Length > 0 && text == previous) return text;
            previous = text;
            if (process.HasExited || DateTime.UtcNow > deadline)
                throw new TimeoutException($"{command} never completed {report}:\n{text}\nOutput ends:\n{Tail(Output)}");
        }
    }

    internal static string[] Lines(string report, string start) =>
        report.Split('\n').Where(l => l.StartsWith(start, StringComparison.Ordinal)).ToArray();

    /// <summary>The report passed checks and failed none.</summary>
    internal static void AllPass(string report)
    {
        Xunit.Assert.NotEmpty(Lines(report, "PASS "));
        Xunit.Assert.Empty(Lines(report, "FAIL "));
    }

    internal bool WaitForExit(int seconds) => process.WaitForExit(seconds * 1000);

    static string Tail(string text) => text.Length > 4000 ? text[^4000..] : text;

    static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "Game", "Game.csproj"))) dir = dir.Parent;
        return dir.FullName;
    }

    public void Dispose()
    {
        if (!process.HasExited)
        {
            try { Send("quit"); } catch (IOException) { }
            if (!process.WaitForExit(10000)) process.Kill(true);
        }
        process.Dispose();
    }
}
