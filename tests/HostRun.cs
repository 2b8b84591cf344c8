using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NorleMex.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorleMex.Tests;

/// <summary>Runs the host example as its own process, as the README's start command does.</summary>
internal static class HostRun
{
    internal static string Root() => Directory.CreateTempSubdirectory("iaf-").FullName;

    internal static string Output(string script, string role = "offline", string root = null)
    {
        string host = typeof(NorleMex.Host.Game).Assembly.Location;
        var start = new ProcessStartInfo("dotnet", $"exec \"{host}\" {role} --root \"{root ?? Root()}\"")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        using var process = Process.Start(start);
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(script.Replace("; ", "\n") + "\n");
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0 && error.Result.Length == 0, output + error.Result);
        return output;
    }

    /// <summary>Runs the host in this process, for checks that reach inside; answers what it printed.</summary>
    internal static string InProcess(Action<Game> run, string role = "offline", string root = null)
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        var game = new Game();
        try { game.Start(role, "--root", root ?? Root()); run(game); }
        finally { game.Quit(); Console.SetOut(console); }
        return output.ToString();
    }

    /// <summary>What the host printed for the n-th run of a command, without the plugin's log lines.</summary>
    internal static string Answer(string output, string command, int occurrence = 0)
    {
        var blocks = output.Split("\n> ").Skip(1).Where(b => b.StartsWith(command + "\n") || b == command).ToList();
        return string.Join("\n", blocks[occurrence].Split('\n').Skip(1).Where(l => !l.StartsWith("[Info") && l.Length > 0));
    }
}
