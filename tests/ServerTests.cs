/*
 * Runs scripted client and server sessions, and one session inside the game, to check how settings
 * pass between server and client. A client keeps asking for settings, does no fueling until they
 * arrive, and then uses them. A server answers with its own values. Values from other senders or
 * outside the allowed range are dropped or clamped.
 */
using System.Linq;
using Xunit;
using static NorleMex.Tests.HostRun;

namespace NorleMex.Tests;

/// <summary>Job 10: a server answers with its settings and a client follows them.</summary>
public class ServerTests
{
    [Fact]
    public void AClientWaitsForTheServersSettingsAndThenFollowsThem()
    {
        // The six serverconfig values pair a menu flag with a radius for the rack, the barrel and
        // the scuttle in turn, as the menu and circle checks below show.
        string output = Output("place fire_pit 25 0 0; place piece_privozo 0 0; add #2 Wood 30; wait 4; hover #1; show #1; " +
            "serverconfig false 30 true 20 false 40; wait 4; show #1; menu; ghost piece_iaf_lamplighter_barrel; serverconfig true 30 true 20 false 40; wait 3; ghost piece_privozo", "client");
        // Within the first wait the client sends both requests twice, and TrimEnd drops the
        // newline that follows the last repeated pair.
        Assert.Equal(string.Concat(Enumerable.Repeat("-> peer 1 IAF_RequestConfig\n-> peer 1 IAF_RequestScuttle\n", 2)).TrimEnd(), Answer(output, "wait 4"));
        Assert.DoesNotContain("auto-fueled", Answer(output, "hover #1"));
        // Before any answer the fire pit gets no fuel; index 1 picks the second show, taken after
        // the server's values came in.
        Assert.Equal("#1 fuel 0/10, out", Answer(output, "show #1"));
        Assert.Equal("#1 fuel 10/10, burning", Answer(output, "show #1", 1));
        string menu = Answer(output, "menu");
        Assert.DoesNotContain("piece_privozo", menu);
        Assert.DoesNotContain("piece_iaf_brazier_scuttle", menu);
        Assert.Contains("lanterns within 20 m", menu);
        Assert.Equal("circle: 20", Answer(output, "ghost piece_iaf_lamplighter_barrel"));
        Assert.Equal("circle: 30", Answer(output, "ghost piece_privozo"));
    }

    [Fact]
    public void AServerAnswersAClientsRequestWithItsOwnValues()
    {
        string output = Output("set Firewood Rack/Fuel radius=25; set Brazier Scuttle/Show in build menu=false; request", "server");
        // The four ConfigV2 values are the rack's menu flag and radius, then the barrel's, so the
        // default barrel radius of 12 goes out unchanged.
        Assert.Equal("-> peer 2 IAF_ConfigV2 True 25 True 12\n-> peer 2 IAF_ScuttleConfig False 12", Answer(output, "request"));
    }

    [Fact]
    public void AClientTakesOnlySoundValuesFromTheServerAndRebuildsOnlyOnChange()
    {
        InProcess(game =>
        {
            var rpc = ZRoutedRpc.instance;
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
            // A radius of 500 is held to 128, and the infinite scuttle radius is refused, so the
            // scuttle stays unready.
            rpc.HandleRoutedRPC(ZNet.ServerUID, "IAF_ConfigV2", true, 500f, true, 12f);
            rpc.HandleRoutedRPC(ZNet.ServerUID, "IAF_ScuttleConfig", true, float.PositiveInfinity);
            Assert.Equal(128f, Plugin.Radius);
            Assert.False(Scuttle.Ready);
            // A non-server sender, a NaN radius and a negative infinite value are all ignored, so
            // the radius stays 128.
            rpc.HandleRoutedRPC(99, "IAF_ConfigV2", true, 30f, true, 12f);
            rpc.HandleRoutedRPC(ZNet.ServerUID, "IAF_ConfigV2", true, float.NaN, true, 12f);
            rpc.HandleRoutedRPC(ZNet.ServerUID, "IAF_ConfigV2", true, 30f, true, float.NegativeInfinity);
            Assert.Equal(128f, Plugin.Radius);
            rpc.HandleRoutedRPC(ZNet.ServerUID, "IAF_ScuttleConfig", true, 0f);
            Assert.Equal(1f, Scuttle.Radius);
            // With the hammer entry removed, resending 500 clamps to the same 128 and leaves the
            // menu untouched; 40 is a change, so the rebuild puts the prefab back.
            hammer.Remove(Plugin.Prefab);
            rpc.HandleRoutedRPC(ZNet.ServerUID, "IAF_ConfigV2", true, 500f, true, 12f);
            Assert.DoesNotContain(Plugin.Prefab, hammer);
            rpc.HandleRoutedRPC(ZNet.ServerUID, "IAF_ConfigV2", true, 40f, true, 12f);
            Assert.Contains(Plugin.Prefab, hammer);
        }, "client");
    }
}
