using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Almanac.Tests;

/// <summary>
/// Runs the example host (the game's and BepInEx's part) in its own process over a fresh config folder: the
/// typed lines are the player's input, the output is its log and screen prints, the folder its files on disk.
/// </summary>
internal sealed class Host : IDisposable
{
    /// <summary>
    /// Each host gets a new folder, so tests never share config files.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "almanac-tests", Guid.NewGuid().ToString("N"));

    public Host() => Directory.CreateDirectory(Folder);

    public string File(string name) => Path.Combine(Folder, name);

    public string Text(string name) => System.IO.File.ReadAllText(File(name));

    /// <summary>Starts the host, types each line, quits, and returns everything it printed.</summary>
    public string Run(params string[] lines)
    {
        // Lines starting with "--" are passed as start arguments and are never typed.
        var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), Folder }.Concat(lines.Where(l => l.StartsWith("--"))))
        { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        // Standard error is read in the background while standard output is read to the end, so a
        // full pipe cannot stall the host.
        var error = process.StandardError.ReadToEndAsync();
        foreach (var line in lines.Where(l => !l.StartsWith("--"))) process.StandardInput.WriteLine(line);
        // "quit" ends the session even when the typed lines do not.
        process.StandardInput.WriteLine("quit");
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        // After two minutes the host is killed, and whatever it printed is still returned.
        if (!process.WaitForExit(120_000)) process.Kill();
        return output + error.Result;
    }

    /// <summary>
    /// A folder that cannot be deleted does not fail the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Folder, true); } catch (IOException) { } }
}
