/*
 * Checks the pure rules without starting the host: fuel room and burn rate, where status and hint
 * go in hover text, which fuel each piece takes, wood order, translation lookup and log trimming.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace NorleMex.Tests;

public class RuleTests
{
    [Fact]
    public void RoomCountsWholeUnitsAndRefusesBadValues()
    {
        // Room rounds down: 10 − 7.4 = 2.6 gives 2; −3 counts as empty, giving 10 rather than 13;
        // over capacity, NaN or infinity give 0.
        Assert.Equal(2, Rules.Room(10, 7.4f));
        Assert.Equal(10, Rules.Room(10, -3));
        Assert.Equal(0, Rules.Room(10, 12));
        Assert.Equal(0, Rules.Room(float.NaN, 1));
        Assert.Equal(0, Rules.Room(10, float.PositiveInfinity));
    }

    [Fact]
    public void HourlyRateNeedsAPositiveFiniteBurnTime()
    {
        // 30 is 3600 / 120; zero, negative, NaN and infinite times give 0.
        Assert.Equal(30f, Rules.HourlyRate(120));
        Assert.All(new[] { 0f, -5f, float.NaN, float.PositiveInfinity }, s => Assert.Equal(0f, Rules.HourlyRate(s)));
    }

    [Fact]
    public void FuelStatusGoesInsideTheSecondLinesParenthesis()
    {
        // The status goes just inside a closing parenthesis that ends the second line, otherwise
        // after a space at the end of that line, or of the first when there is only one; an empty
        // status changes nothing there, and the hint follows that line.
        Assert.Equal("Fire\n( fuel 3/10 S )\nH\n[E] Use", Rules.InsertFuelStatus("Fire\n( fuel 3/10 )\n[E] Use", "S", "\nH"));
        Assert.Equal("Fire\nfuel 3 S\nH\n[E]", Rules.InsertFuelStatus("Fire\nfuel 3\n[E]", "S", "\nH"));
        Assert.Equal("Fire\n( 3 )\nH", Rules.InsertFuelStatus("Fire\n( 3 )", "", "\nH"));
        Assert.Equal("Fire S\nH", Rules.InsertFuelStatus("Fire", "S", "\nH"));
        Assert.Equal("Fire\nH", Rules.InsertFuelStatus("Fire", "", "\nH"));
    }

    [Fact]
    public void EachPieceTakesOnlyItsOwnFuel()
    {
        Assert.True(Rules.CanFuel("hearth", "Wood") && Rules.CanFuel("bonfire", "RoundLog"));
        Assert.False(Rules.CanFuel("piece_oven", "Wood") || Rules.CanFuel("fire_pit", "Resin"));
        Assert.True(Rules.CanLampFuel("piece_walltorch", "Resin") && Rules.CanLampFuel("piece_groundtorch_green", "Guck"));
        Assert.False(Rules.CanLampFuel("piece_groundtorch_green", "Resin") || Rules.CanLampFuel("piece_groundtorch_wood", "GreydwarfEye"));
        Assert.True(Rules.CanScuttleFuel("piece_brazierceiling01", "Coal") && Rules.CanScuttleFuel("piece_brazierfloor02", "GreydwarfEye"));
        Assert.False(Rules.CanScuttleFuel("piece_brazierfloor02", "Coal") || Rules.CanScuttleFuel("fire_pit", "Coal"));
        Assert.True(Rules.CanFuelStation("piece_bathtub", "Wood"));
        Assert.False(Rules.CanFuelStation("piece_bathtub", "Coal") || Rules.CanFuelStation("hearth", "Wood"));
    }

    [Fact]
    public void WoodIsInterchangeableButOtherFuelMustMatch()
    {
        // Kind 0 lets any wood stand for another; under 1 and 2 the names must match and be that
        // kind's fuel, so Coal under 1 and Resin under 2 fail though matched.
        Assert.True(Rules.CanConsumeFuel(0, "Wood", "FineWood"));
        Assert.False(Rules.CanConsumeFuel(0, "Resin", "Wood"));
        Assert.True(Rules.CanConsumeFuel(1, "Guck", "Guck") && Rules.CanConsumeFuel(2, "GreydwarfEye", "GreydwarfEye"));
        Assert.False(Rules.CanConsumeFuel(1, "Resin", "Guck") || Rules.CanConsumeFuel(1, "Coal", "Coal") || Rules.CanConsumeFuel(2, "Resin", "Resin"));
        Assert.False(Rules.CanConsumeFuel(1, "", ""));
    }

    [Fact]
    public void PlainWoodGoesFirstAndFineWoodLast()
    {
        var items = new[] { "FineWood", "Wood", "RoundLog" }.Select(n => new ItemDrop.ItemData { m_dropPrefab = new GameObject(n) });
        Assert.Equal(new[] { "Wood", "RoundLog", "FineWood" }, items.OrderBy(Rules.WoodPriority).Select(i => i.m_dropPrefab.name));
    }

    /// <summary>
    /// Pipes become tabs, so the tables below are tab-separated.
    /// </summary>
    static TranslationCatalog Catalog(string text) => new(new StringReader(text.Replace('|', '\t')));

    [Fact]
    public void TranslationsFallBackToEnglishThenToTheKey()
    {
        // German b is empty and French has no column, so both fall back to English; missing c
        // returns the key; n falls back to {0} but is formatted German-style, giving 1,5.
        var catalog = Catalog("key|English|German\na|A|Ä\nb|B|\nn|{0}|\n");
        Assert.Equal("Ä", catalog.Get("German", "a"));
        Assert.Equal("B", catalog.Get("German", "b"));
        Assert.Equal("A", catalog.Get("French", "a"));
        Assert.Equal("c", catalog.Get("German", "c"));
        Assert.Equal("1,5", catalog.Format("German", "n", 1.5));
    }

    [Fact]
    public void TranslationTableMustBeWellFormedAndHoldEnglish()
    {
        // A row shorter than the header, and a header without English, both throw.
        Assert.Throws<FormatException>(() => Catalog("key|English|German\na|A\n"));
        Assert.Throws<FormatException>(() => Catalog("key|German\na|Ä\n"));
    }

    static string Pair(string directory, string session, int part, int bytes)
    {
        foreach (var kind in new[] { "inventory", "fueling" })
            File.WriteAllText(Path.Combine(directory, $"{kind}-{session}-{part}.jsonl"), new string('x', bytes));
        return Path.Combine(directory, $"inventory-{session}-{part}.jsonl");
    }

    [Fact]
    public void TrimDeletesOldestPairsUntilTheReserveFits()
    {
        string directory = HostRun.Root();
        string oldest = Pair(directory, "20260101T000000Z-0000000a", 2, 100);
        Pair(directory, "20260101T000000Z-0000000a", 10, 100);
        Pair(directory, "20260102T000000Z-0000000b", 0, 100);
        File.WriteAllText(Path.Combine(directory, "notes.jsonl"), new string('x', 1000));
        // Three 100-byte pairs make 600, with notes.jsonl not counted; dropping the part-2 pair
        // leaves 400, which plus the 100 reserve fits 500, keeping two pairs and the notes file.
        Assert.Equal(400, LogStorage.Trim(directory, [], 500, 100));
        Assert.False(File.Exists(oldest));
        Assert.Equal(5, Directory.GetFiles(directory).Length);
        // With no reserve, 400 is over 300; the protected part-10 file keeps its whole pair, so
        // session b's pair goes, leaving 200.
        Assert.Equal(200, LogStorage.Trim(directory, [oldest.Replace("-2.", "-10.")], 300, 0));
        Assert.True(File.Exists(oldest.Replace("-2.", "-10.")));
    }
}
