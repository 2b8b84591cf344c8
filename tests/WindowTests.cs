using Xunit;
using static NorleMex.Tests.HostRun;

namespace NorleMex.Tests;

/// <summary>Jobs 11 to 13: the connection tab, the placement circle and the game's language.</summary>
public class WindowTests
{
    [Fact]
    public void AnOpenStoreShowsItsTargetsAndBurnRates()
    {
        string output = Output("place fire_pit 5 0 1; place fire_pit 0 5 0; place piece_oven 3 3 2; place piece_privozo 0 0; open #4; click; close; " +
            "place piece_iaf_lamplighter_barrel 30 30; place piece_groundtorch_wood 32 30 2; place piece_iaf_brazier_scuttle -30 0; place piece_brazierfloor01 -28 0 2; wait 6; " +
            "open #5; click; close; open #7; click; close; place piece_chest_wood 50 50; open #9");
        Assert.Equal("tab: 3", Answer(output, "open #4"));
        Assert.Equal("2 Campfire\n1 Stone oven\n0.7 Wood per hour", Answer(output, "click"));
        Assert.Equal("tab: none", Answer(output, "close"));
        Assert.Equal("1 Standing Wood Torch\n0.4 Resin per hour\n0 Guck per hour\n0 Greydwarf Eyes per hour", Answer(output, "click", 1));
        Assert.Equal("1 Standing brazier\n0.7 Coal per hour\n0 Greydwarf Eyes per hour", Answer(output, "click", 2));
        Assert.Equal("tab: none", Answer(output, "open #9"));
    }

    [Fact]
    public void PlacingAStoreShowsItsRadius()
    {
        string output = Output("ghost piece_privozo; set Firewood Rack/Fuel radius=20; ghost piece_privozo; set Lamplighters Barrel/Fuel radius=15; " +
            "ghost piece_iaf_lamplighter_barrel; ghost piece_iaf_brazier_scuttle; ghost piece_chest_wood");
        Assert.Equal("circle: 12", Answer(output, "ghost piece_privozo"));
        Assert.Equal("circle: 20", Answer(output, "ghost piece_privozo", 1));
        Assert.Equal("circle: 15", Answer(output, "ghost piece_iaf_lamplighter_barrel"));
        Assert.Equal("circle: 12", Answer(output, "ghost piece_iaf_brazier_scuttle"));
        Assert.Equal("circle: none", Answer(output, "ghost piece_chest_wood"));
    }
}
