/*
 * Runs scripted sessions to check the text a store shows when opened, the circle drawn while
 * placing a piece, and the texts in the game's language. The store text lists its targets and burn
 * rates. The circle follows each piece's own radius setting. The texts follow a language change,
 * fall back to English for an unknown language, and use the language's decimal separator.
 */
using Xunit;
using static NorleMex.Tests.HostRun;

namespace NorleMex.Tests;

/// <summary>Jobs 11 to 13: the connection tab, the placement circle and the game's language.</summary>
public class WindowTests
{
    [Fact]
    public void AnOpenStoreShowsItsTargetsAndBurnRates()
    {
        // Objects are numbered in placing order: the rack is #4, the barrel #5, the scuttle #7 and
        // the chest #9.
        string output = Output("place fire_pit 5 0 1; place fire_pit 0 5 0; place piece_oven 3 3 2; place piece_privozo 0 0; open #4; click; close; " +
            "place piece_iaf_lamplighter_barrel 30 30; place piece_groundtorch_wood 32 30 2; place piece_iaf_brazier_scuttle -30 0; place piece_brazierfloor01 -28 0 2; wait 6; " +
            "open #5; click; close; open #7; click; close; place piece_chest_wood 50 50; open #9");
        // The rack reaches three targets, two campfires and the oven, so the tab shows 3.
        Assert.Equal("tab: 3", Answer(output, "open #4"));
        Assert.Equal("2 Campfire\n1 Stone oven\n0.7 Wood per hour", Answer(output, "click"));
        Assert.Equal("tab: none", Answer(output, "close"));
        // Index 1 is the barrel's tab, with one torch in reach and a rate for each of its three
        // fuels.
        Assert.Equal("1 Standing Wood Torch\n0.4 Resin per hour\n0 Guck per hour\n0 Greydwarf Eyes per hour", Answer(output, "click", 1));
        Assert.Equal("1 Standing brazier\n0.7 Coal per hour\n0 Greydwarf Eyes per hour", Answer(output, "click", 2));
        // A plain chest is not a store, so no tab opens.
        Assert.Equal("tab: none", Answer(output, "open #9"));
    }

    [Fact]
    public void PlacingAStoreShowsItsRadius()
    {
        string output = Output("ghost piece_privozo; set Firewood Rack/Fuel radius=20; ghost piece_privozo; set Lamplighters Barrel/Fuel radius=15; " +
            "ghost piece_iaf_lamplighter_barrel; ghost piece_iaf_brazier_scuttle; ghost piece_chest_wood");
        // Before any change the rack uses the default radius of 12; the scuttle keeps 12 after the
        // other two are changed.
        Assert.Equal("circle: 12", Answer(output, "ghost piece_privozo"));
        Assert.Equal("circle: 20", Answer(output, "ghost piece_privozo", 1));
        Assert.Equal("circle: 15", Answer(output, "ghost piece_iaf_lamplighter_barrel"));
        Assert.Equal("circle: 12", Answer(output, "ghost piece_iaf_brazier_scuttle"));
        // A chest draws no circle.
        Assert.Equal("circle: none", Answer(output, "ghost piece_chest_wood"));
    }

    [Fact]
    public void TextsFollowTheGamesLanguage()
    {
        // Setting 12.5 first shows that German texts print the radius with a decimal comma, as
        // 12,5.
        string output = Output("set Firewood Rack/Fuel radius=12.5; language German; menu; place fire_pit 5 0 1; place piece_privozo 0 0; hover #1; open #2; click; close; settings; " +
            "language Klingon; hover #1; language English; settings");
        string menu = Answer(output, "menu");
        Assert.Contains("piece_privozo: Brennholzgestell [enabled]", menu);
        Assert.Contains("Hält Holz und versorgt Feuer, Öfen und Badezuber im Umkreis von 12,5 m.", menu);
        Assert.Contains("automatisch befeuert von Brennholzgestell", Answer(output, "hover #1"));
        Assert.Contains("Automatisches Nachlegen ausschalten", Answer(output, "hover #1"));
        Assert.Equal("1 Lagerfeuer\n0,7 Holz pro Stunde", Answer(output, "click"));
        string settings = Answer(output, "settings");
        Assert.Contains("Brennholzgestell / Brennstoffradius: Wie weit, in Metern, das Bauteil zum Nachlegen reicht.", settings);
        Assert.Contains("Diagnose / Diagnoseprotokolle aktivieren:", settings);
        // Settings that do not belong to the pieces stay in English even while German is active.
        Assert.Contains("General / Show advanced: Show settings marked as advanced.", settings);
        // Klingon has no texts, so the hover falls back to English.
        Assert.Contains("auto-fueled by Firewood Rack", Answer(output, "hover #1", 1));
        Assert.Contains("Firewood Rack / Fuel radius: How far, in metres, the piece reaches to refuel.", Answer(output, "settings", 1));
    }
}
