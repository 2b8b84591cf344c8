/*
 * Checks the auto-fuel rules through the host. Most tests send the host a script and read each
 * command's printed answer; in a script, placed pieces are numbered #1, #2 and so on in placement
 * order, and a third number after a fuelled piece's two coordinates sets its starting fuel. The
 * last two tests run the host in this process to read fuel and inventories directly. The rollback
 * test patches ZDO.Set through a process-wide static flag, so it relies on tests not running in
 * parallel.
 */
using System;
using System.Linq;
using HarmonyLib;
using NorleMex.Host;
using UnityEngine;
using Xunit;
using static NorleMex.Tests.HostRun;

namespace NorleMex.Tests;

/// <summary>Jobs 4 to 9: what the stores feed, the hover text and the toggle, then the rules behind them.</summary>
public class FuelingTests
{
    [Fact]
    public void ARackFillsTheFiresInItsRadius()
    {
        // Four fires stand 5 from the rack and #5 stands 20 away, out of reach; 10 + 10 + 20 + 10
        // taken from 100 Wood leaves the 50 expected below.
        string output = Output("place fire_pit 5 0 0; place fire_pit_iron 0 5 0; place hearth -5 0 0; place bonfire 0 -5 0; place fire_pit 20 0 0; " +
            "place piece_privozo 0 0; add #6 Wood 100; wait 10; show #1; show #2; show #3; show #4; show #5; show #6");
        Assert.Equal("#1 fuel 10/10, burning", Answer(output, "show #1"));
        Assert.Equal("#2 fuel 10/10, burning", Answer(output, "show #2"));
        Assert.Equal("#3 fuel 20/20, burning", Answer(output, "show #3"));
        Assert.Equal("#4 fuel 10/10, burning", Answer(output, "show #4"));
        Assert.Equal("#5 fuel 0/10, out", Answer(output, "show #5"));
        Assert.Equal("#6: 50 Wood", Answer(output, "show #6"));
    }

    [Fact]
    public void TheBarrelFeedsEachTorchItsOwnFuelAndARackFeedsNone()
    {
        string output = Output("place piece_iaf_lamplighter_barrel 0 0; add #1 Resin 50; add #1 Guck 10; add #1 GreydwarfEye 10; " +
            "place piece_groundtorch_wood 3 0 0; place piece_groundtorch_green -3 0 0; place piece_groundtorch_blue 0 3 0; " +
            "place piece_groundtorch 0 -3 0; place piece_walltorch 2 2 0; place piece_jackoturnip -2 2 0; place piece_snowlantern 2 -2 0; " +
            "place piece_groundtorch_wood 40 0 0; place piece_privozo 40 3; add #10 Wood 10; wait 10; " +
            "show #1; show #2; show #3; show #4; show #5; show #6; show #7; show #8; show #9");
        // Resin drops from 50 to 22: 4 for the wooden torch #2 and 6 for each of four others; Guck
        // and eyes each lose one torch's 6.
        Assert.Equal("#1: 22 Resin, 4 Guck, 4 GreydwarfEye", Answer(output, "show #1"));
        Assert.Equal("#2 fuel 4/4, burning", Answer(output, "show #2"));
        Assert.Equal("#3 fuel 6/6, burning", Answer(output, "show #3"));
        Assert.Equal("#4 fuel 6/6, burning", Answer(output, "show #4"));
        foreach (var lamp in new[] { "#5", "#6", "#7", "#8" }) Assert.Equal(lamp + " fuel 6/6, burning", Answer(output, "show " + lamp));
        // #9 is 40 from the barrel and 3 from a rack holding Wood, yet stays empty: racks feed no
        // torches.
        Assert.Equal("#9 fuel 0/4, out", Answer(output, "show #9"));
    }

    [Fact]
    public void TheScuttleFeedsBraziersCoalAndTheBlueOneEyes()
    {
        string output = Output("place piece_iaf_brazier_scuttle 0 0; add #1 Coal 20; add #1 GreydwarfEye 10; " +
            "place piece_brazierfloor01 3 0 0; place piece_brazierceiling01 -3 0 0; place piece_brazierfloor02 0 3 0; wait 10; show #1; show #2; show #3; show #4");
        // 20 Coal less 10 fills the two Coal braziers at 5 each; 10 eyes less 5 fill the blue one.
        Assert.Equal("#1: 10 Coal, 5 GreydwarfEye", Answer(output, "show #1"));
        foreach (var brazier in new[] { "#2", "#3", "#4" }) Assert.Equal(brazier + " fuel 5/5, burning", Answer(output, "show " + brazier));
    }

    [Fact]
    public void ARackFeedsTheOvenAndTheHotTub()
    {
        string output = Output("place piece_oven 3 0 0; place piece_bathtub -3 0 0; place piece_privozo 0 0; add #3 Wood 30; wait 10; show #1; show #2; show #3");
        // Oven and tub take 10 each and show no burning state, leaving 10 of the 30.
        Assert.Equal("#1 fuel 10/10", Answer(output, "show #1"));
        Assert.Equal("#2 fuel 10/10", Answer(output, "show #2"));
        Assert.Equal("#3: 10 Wood", Answer(output, "show #3"));
    }

    [Fact]
    public void TheHoverNamesTheSupplierWithoutWrapping()
    {
        string output = Output("place fire_pit 5 0 0; place piece_privozo 0 0; place piece_chest_wood 3 3; hover #1; hover #3; place piece_oven 0 3 4; hover #4");
        // The supplier note sits inside the fuel parenthesis under nobr, and the host's last line
        // shows the hover text set to NoWrap, while chest #3 stays Normal.
        Assert.Equal("Campfire\n<nobr>( fuel 0/10 <color=#FFC56B><link=\"iaf_supplier\">auto-fueled by Firewood Rack</link></color> )</nobr>\n" +
            "[<color=yellow><b>Shift + E</b></color>] Disable auto-fuel\n[<color=yellow><b>E</b></color>] Add Wood\nwrapping: NoWrap", Answer(output, "hover #1"));
        Assert.EndsWith("wrapping: Normal", Answer(output, "hover #3"));
        // The oven, placed with 4 Wood, carries its status in its name line's own parenthesis.
        Assert.StartsWith("Stone oven (Wood 4/10 <color=#FFC56B><link=\"iaf_supplier\">auto-fueled by Firewood Rack</link></color>)\n" +
            "[<color=yellow><b>Shift + E</b></color>] Disable auto-fuel\n", Answer(output, "hover #4"));
    }

    [Fact]
    public void AltSwitchesAutoFuelOffAndOnWhileUseStillAddsFuel()
    {
        // The first alt on each piece stops auto-fuel, so the 30 Wood stays in the rack through
        // the first wait; the second alt restores it.
        string output = Output("place fire_pit 5 0 0; place piece_oven 0 5 0; place piece_privozo 0 0; alt #1; alt #2; hover #1; hover #2; add #3 Wood 30; wait 10; show #1; show #2; " +
            "alt #1; alt #2; wait 10; show #1; show #2; add player Wood 1; use #2");
        Assert.DoesNotContain("auto-fueled", Answer(output, "hover #1"));
        Assert.Contains("Enable auto-fuel", Answer(output, "hover #1"));
        Assert.Contains("Enable auto-fuel", Answer(output, "hover #2"));
        Assert.Equal("#1 fuel 0/10, out", Answer(output, "show #1"));
        Assert.Equal("#2 fuel 0/10", Answer(output, "show #2"));
        Assert.Equal("#1 fuel 10/10, burning", Answer(output, "show #1", 1));
        Assert.Equal("#2 fuel 10/10", Answer(output, "show #2", 1));
        // The oven is already full, so the player's Wood is refused and use answers False.
        Assert.Equal("message: Can't add more Wood\nuse #2: False", Answer(output, "use #2"));
        output = Output("place fire_pit 5 0 2; place piece_privozo 0 0; add player Wood 1; use #1; show #1");
        Assert.Equal("use #1: True", Answer(output, "use #1"));
        // The pit starts at 2 and the rack is empty, so the player's one Wood makes 3.
        Assert.Equal("#1 fuel 3/10, burning", Answer(output, "show #1"));
    }

    [Fact]
    public void WoodGoesInOrderOncePerBurnIntervalFromTheNearestStore()
    {
        // The pit is 6 from rack #2 and 2 from rack #3; #2 keeps all 40 Wood, so only the nearer
        // store feeds it, even while that store is empty.
        string output = Output("place fire_pit 6 0 0; place piece_privozo 0 0; place piece_privozo 8 0; add #2 Wood 40; wait 10; show #1; " +
            "add #3 Wood 3; add #3 FineWood 10; add #3 RoundLog 10; wait 10; show #1; show #3; add #3 Wood 10; wait 10; show #1; show #2; show #3");
        Assert.Equal("#1 fuel 0/10, out", Answer(output, "show #1"));
        Assert.Equal("#1 fuel 10/10, burning", Answer(output, "show #1", 1));
        // #3 gave its 3 Wood, then 7 RoundLog, and no FineWood.
        Assert.Equal("#3: 10 FineWood, 3 RoundLog", Answer(output, "show #3"));
        Assert.Equal("#1 fuel 10/10, burning", Answer(output, "show #1", 2));
        Assert.Equal("#2: 40 Wood", Answer(output, "show #2"));
        // After the first 3 Wood, the 10 added later all stay in the rack through the next wait
        // 10, so a second deposit needs a longer gap.
        output = Output("place fire_pit 5 0 0; place piece_privozo 0 0; add #2 Wood 3; wait 10; add #2 Wood 10; wait 10; show #1; show #2");
        Assert.Equal("#1 fuel 3/10, burning", Answer(output, "show #1"));
        Assert.Equal("#2: 10 Wood", Answer(output, "show #2"));
    }

    [Fact]
    public void EqualDistanceGoesToTheLowerIdAndUnplacedFiresGetNothing()
    {
        InProcess(game =>
        {
            foreach (var line in "place piece_privozo 5 0;place piece_privozo -5 0;place fire_pit 0 0 0;place fire_pit 3 4 0;add #1 Wood 50;add #2 Wood 50".Split(';')) game.Execute(line);
            // A zero creator marks #4 as unplaced, so it must end with no fuel.
            game["#4"].GetComponent<ZNetView>().GetZDO().Set("creator", 0L);
            // Both racks are 5 from the origin, so the expected one is the rack whose ZDO id text
            // sorts first ordinally; 50 less the 10 that fill #3 leaves it 40.
            var ids = new[] { "#1", "#2" }.Select(r => game[r].GetComponent<ZNetView>().GetZDO().m_uid.ToString()).ToArray();
            var expected = string.CompareOrdinal(ids[0], ids[1]) < 0 ? game["#1"] : game["#2"];
            Assert.Same(expected.GetComponent<Privozo>(), Privozo.Nearest(Vector3.zero, 0));
            Game.Frames(10);
            Assert.Equal(10, game["#3"].GetComponent<ZNetView>().GetZDO().GetFloat("fuel"), 2);
            Assert.Equal(0, game["#4"].GetComponent<ZNetView>().GetZDO().GetFloat("fuel"));
            Assert.Equal(40, expected.GetComponent<Container>().GetInventory().GetAllItems().Sum(i => i.m_stack));
        });
    }

    static bool dropFuel;
    /// <summary>
    /// As a Harmony prefix, returning false skips ZDO.Set, so while dropFuel is on, writes to the
    /// fuel key are dropped and other keys still go through.
    /// </summary>
    static bool DropFuel(int hash) => !(dropFuel && hash == ZDOVars.s_fuel);

    [Fact]
    public void ADepositThatIsNotKeptIsRolledBack()
    {
        var harmony = new Harmony("tests.rollback");
        harmony.Patch(AccessTools.Method(typeof(ZDO), nameof(ZDO.Set), [typeof(int), typeof(float)]),
            prefix: new HarmonyMethod(typeof(FuelingTests), nameof(DropFuel)));
        try
        {
            string output = InProcess(game =>
            {
                foreach (var line in new[] { "place fire_pit 5 0 2", "place piece_privozo 0 0", "add #2 Wood 30" }) game.Execute(line);
                dropFuel = true;
                Game.Frames(10);
                dropFuel = false;
                // Fuel stays at its starting 2 and the rack keeps its 30 Wood, so the taken Wood
                // was put back.
                Assert.Equal(2, game["#1"].GetComponent<ZNetView>().GetZDO().GetFloat("fuel"), 2);
                Assert.Equal(30, game["#2"].GetComponent<Container>().GetInventory().GetAllItems().Sum(i => i.m_stack));
            });
            Assert.Contains("Fuel transfer rolled back; inventory restored", output);
        }
        finally { dropFuel = false; harmony.UnpatchAll(harmony.Id); }
    }
}
