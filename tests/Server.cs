using System;
using System.Diagnostics;
using System.IO;

namespace CastleSieges.Tests;

/// <summary>Starts the stand-in server with the built plugin in a temporary folder, types a script into it and
/// hands back what it printed. Settings and trails go under that folder, never the user's own.</summary>
public sealed class Server : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("sieges-").FullName;
    public string Config => Path.Combine(Dir, "BepInEx", "config");
    public string Trails => Path.Combine(Dir, "data", "CastleSieges");

    /// <summary>Writes the plugin's settings file before the start: lines of `key = value` under the given section.</summary>
    public Server Settings(string text, string file = "PVESieges.cfg")
    {
        Directory.CreateDirectory(Config);
        File.WriteAllText(Path.Combine(Config, file), text);
        return this;
    }

    public static string Regular(params string[] lines) => "[Castle Sieges]\n" + string.Join("\n", lines) + "\n";
    public static string Advanced(params string[] lines) => "[Castle Sieges - Advanced (only change these if you know what you are doing)]\n" + string.Join("\n", lines) + "\n";

    public string Run(string script, params string[] args)
    {
        var bin = AppContext.BaseDirectory; // tests/bin/<configuration>/net10.0/
        var config = new DirectoryInfo(bin).Parent!.Name;
        var root = Path.GetFullPath(Path.Combine(bin, "..", "..", "..", ".."));
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Dir };
        psi.ArgumentList.Add(Path.Combine(root, "stubs", "bin", config, "net10.0", "Host.dll"));
        psi.ArgumentList.Add(Path.Combine(root, "src", "bin", config, "net10.0", "PVESieges.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        Directory.CreateDirectory(Path.Combine(Dir, "data")); // the local app data folder must exist to be used
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(Dir, "data");
        psi.Environment["HOME"] = Dir;
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        p.StandardInput.Write(script.Replace("\r", ""));
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output + err.Result;
    }

    public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
}
