/*
 * Runs the host against a fresh temporary root and reads the JSON-lines files it writes to
 * ImmersiveAutoFuelers-Logs, checking which events are logged, how old session pairs are trimmed
 * and parts split, and what a removed rack drops.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Xunit;
using static NorleMex.Tests.HostRun;

namespace NorleMex.Tests;

/// <summary>Jobs 14 and 15: the diagnostic logs, and an older version's saved tool.</summary>
public class LogTests
{
    /// <summary>
    /// Takes the event property of each line of each matching file, in the order Directory.GetFiles
    /// returns the files.
    /// </summary>
    static string[] Events(string root, string pattern) =>
        Directory.GetFiles(Path.Combine(root, "ImmersiveAutoFuelers-Logs"), pattern).SelectMany(File.ReadAllLines)
            .Select(l => JsonDocument.Parse(l).RootElement.GetProperty("event").GetString()).ToArray();

    [Fact]
    public void ASessionIsLoggedAsJsonLinesUntilLoggingIsSwitchedOff()
    {
        string root = Root();
        Output("place fire_pit 5 0 0; place piece_privozo 0 0; wait 1; add #2 Wood 30; wait 10", root: root);
        Assert.Single(Directory.GetFiles(Path.Combine(root, "ImmersiveAutoFuelers-Logs"), "inventory-*-0.jsonl"));
        Assert.Equal(["container_observed", "inventory_change", "inventory_move", "inventory_change", "session_end"], Events(root, "inventory-*-0.jsonl"));
        // Distinct keeps first appearances, so this also fixes the order in which the three kinds
        // first occur.
        Assert.Equal(["connections_changed", "fuel_transfer", "deposit_followup"], Events(root, "fueling-*-0.jsonl").Distinct());
        root = Root();
        // Logging goes off between the Wood and the RoundLog, so only the Wood's move is logged
        // and no session_end is written.
        Output("place piece_privozo 0 0; wait 1; add #1 Wood 30; wait 2; set Diagnostics/Enable diagnostic logs=false; add #1 RoundLog 10; wait 2", root: root);
        string[] events = Events(root, "*.jsonl");
        Assert.Contains("inventory_move", events);
        Assert.Equal(1, events.Count(e => e == "inventory_move"));
        Assert.DoesNotContain("session_end", events);
    }

    [Fact]
    public void OldLogPairsAreTrimmedAtStartAndPartsSplitAtFiveMegabytes()
    {
        string root = Root(), logs = Directory.CreateDirectory(Path.Combine(root, "ImmersiveAutoFuelers-Logs")).FullName;
        foreach (var (session, megabytes) in new[] { ("20260101T000000Z-0000000a", 15), ("20260102T000000Z-0000000b", 10) })
            foreach (var kind in new[] { "inventory", "fueling" })
                File.WriteAllBytes(Path.Combine(logs, $"{kind}-{session}-0.jsonl"), new byte[megabytes << 20]);
        InProcess(game =>
        {
            Assert.False(File.Exists(Path.Combine(logs, "fueling-20260101T000000Z-0000000a-0.jsonl")));
            Assert.True(File.Exists(Path.Combine(logs, "fueling-20260102T000000Z-0000000b-0.jsonl")));
            typeof(Diagnostics).GetField("shuttingDown", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            // Five lines of a million x fill about 5,000,000 bytes, under 5 MB (5,242,880); the
            // sixth would pass it, so it starts a second part.
            for (int i = 0; i < 6; i++) Diagnostics.Write(true, "test", null, "blob", new string('x', 1_000_000));
            Diagnostics.Close();
            var parts = Directory.GetFiles(logs, "fueling-*.jsonl").Except([Path.Combine(logs, "fueling-20260102T000000Z-0000000b-0.jsonl")]).ToArray();
            Assert.Equal(2, parts.Length);
            Assert.Equal([5, 1], parts.Select(p => File.ReadAllLines(p).Length).OrderDescending());
        }, root: root);
    }

    [Fact]
    public void ASavedToolIsRefundedWithFiftyWoodAndDroppedOnce()
    {
        string output = Output("place piece_privozo 0 0; legacy #1 AxeBronze; remove #1; place piece_privozo 0 0; remove #2");
        // The saved tool comes back once, with 50 Wood; a plain rack drops 30 Wood, 6 Iron and 3
        // Bronze.
        Assert.Equal("drops: 1 AxeBronze, 50 Wood", Answer(output, "remove #1"));
        Assert.Equal("drops: 30 Wood, 6 Iron, 3 Bronze", Answer(output, "remove #2"));
    }
}
