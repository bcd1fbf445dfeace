using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// The plug-in and the stand-in keep static state (as KSP does), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the host runner (KspHost.exe under Mono, as a player starts it) on a save and a script; returns what it printed.
static class KspRun
{
    public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

    // kspRoot: a folder whose GameData holds the plug-in; by default a fresh Root().
    public static string Run(string sfs, string scene, string script, string kspRoot = null)
    {
        string save = Path.Combine(Disk.Dir(), "game.sfs");
        File.WriteAllText(save, sfs);
        var run = Process.Start(new ProcessStartInfo("mono", $"\"{Repo}/stubs/KspHost/bin/Release/net48/KspHost.exe\" \"{kspRoot ?? Root()}\" \"{save}\" {scene} -")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        run.StandardInput.Write(script);
        run.StandardInput.Close();
        string output = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        return output;
    }

    // The SCENARIO node of that name in a GAME node.
    public static ConfigNode Scenario(ConfigNode game, string name) => game.GetNodes("SCENARIO").Single(n => n.GetValue("name") == name);

    // A KSP folder holding a copy of the plug-in's folder (without settings of earlier runs) and the given files.
    public static string Root(params string[] files)
    {
        string root = Disk.Dir();
        Copy(Repo + "/002_ConstellationColonies/GameData/ConstellationColonies", root + "/GameData/ConstellationColonies");
        return Disk.Write(root, files);
    }

    public static void Copy(string from, string to)
    {
        foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories).Where(f => !f.Contains("PluginData")))
        {
            string file = to + f.Substring(from.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.Copy(f, file);
        }
    }
}
