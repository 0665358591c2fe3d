/*
 * Checks game-world types through direct calls and save/load round trips. Each value is written to
 * a SavingStream under a SavingHeader and read back from a ReadingStream under the same header,
 * with null passed where a scene would go. Header builds a header whose two versions are equal.
 * ReadCity builds a City from bytes in the world file's layout. The tests cover the months of
 * YearlyMetrics, an old vehicle setting, a route without a vehicle, the high-economy passenger
 * rule and distance across the date line.
 */
using IXVIRO.Data;
using IXVIRO.GameWorld;
using JALVOTRO.Utility;
using PriraVio.Utility;
using Version = PriraVio.Utility.Version;

namespace Tests;

public class GameWorldTests
{
    static SavingHeader Header(uint major, uint minor, uint patch) =>
        new SavingHeader(new Version(major, minor, patch), new Version(major, minor, patch), false);

    /// <summary>
    /// A city as the world file holds it, read without a scene (name, location, population).
    /// </summary>
    static City ReadCity(decimal longitude, decimal latitude)
    {
        SavingStream stream = new SavingStream(64);
        // A name with no translations, then location and population; the city gets index 0 and
        // country "XX".
        new NameCollection("c", new string[0], "").GetData(stream);
        stream += new DVector(longitude, latitude);
        stream += 1000;
        return new City(0, "XX", new Version(0, 1, 0), new ReadingStream(stream.GetBytes()), null);
    }

    [Fact]
    public void YearlyMetrics_WritesIntoTheCurrentMonth_AndSumsOnlyTheMonthsRecorded()
    {
        // The first month gets 300 + (-100) = 200 and the second gets 500. The best of the two is
        // 500. A sum over five months counts only the two recorded: 200 + 500 = 700.
        YearlyMetrics metrics = new YearlyMetrics();
        metrics.Write(300);
        metrics.Write(-100);
        metrics.NextMonth();
        metrics.Write(500);

        Assert.Equal(500, metrics.GetCurrentMonth());
        Assert.Equal(200, metrics.GetLastMonth());
        Assert.Equal(500, metrics.GetBestOfTwo());
        Assert.Equal(700, metrics.GetSum(5));
    }

    [Fact]
    public void YearlyMetrics_SaveAndLoad_KeepsEveryMonthInOrder()
    {
        YearlyMetrics metrics = new YearlyMetrics();
        metrics.Write(7);
        metrics.NextMonth();
        metrics.Write(-3);
        SavingHeader header = Header(1, 2, 0);
        SavingStream stream = new SavingStream(16);
        metrics.GetData(header, stream);

        // Two months were written, so Months is 2 and the indexer returns them in the order
        // written.
        YearlyMetrics loaded = new YearlyMetrics(header, new ReadingStream(stream.GetBytes()), null);

        Assert.Equal(2, loaded.Months);
        Assert.Equal(7, loaded[0]);
        Assert.Equal(-3, loaded[1]);
    }

    [Fact]
    public void NewGameCustom_FromASaveBefore1_2_0_TurnsTheVehicleChoiceIntoItsBit()
    {
        // Before 1.2.0 the vehicles field was the menu choice; choice 3 meant planes only.
        NewGameCustom custom = new NewGameCustom { vehicles = 3 };
        SavingStream stream = new SavingStream(16);
        // Written and read under 1.1.0, so the loader takes the older meaning of vehicles.
        custom.GetData(Header(1, 1, 0), stream);

        NewGameCustom loaded = new NewGameCustom(Header(1, 1, 0), new ReadingStream(stream.GetBytes()), null);
        NewGameSettings settings = new NewGameSettings(new CompanyCustom[0], loaded, "seed");

        Assert.True(settings.Planes_only);
        Assert.False(settings.RoadVehicles());
    }

    [Fact]
    public void NewRouteSettings_WithoutAVehicle_LoadsWithoutOne()
    {
        SavingStream stream = new SavingStream(16);
        // -1 marks a route without a vehicle and has to survive the round trip.
        new NewRouteSettings(-1).GetData(Header(1, 2, 0), stream);
        Assert.Equal(-1, new NewRouteSettings(Header(1, 2, 0), new ReadingStream(stream.GetBytes()), null).vehicle);
    }

    [Fact]
    public void NewGameSettings_HighEconomy_AddsHalfAgainButStopsHalfwayToTheMaximum()
    {
        NewGameSettings settings = new NewGameSettings(new CompanyCustom[0], new NewGameCustom { economy = 2 }, "seed");

        // With economy 2, the value 10 gains half again, giving 15 below a maximum of 30. With a
        // maximum of 14, halfway from 10 is 12, and the result stops there.
        Assert.Equal(15, settings.AdjustMinPassengersEconomy(10, 30));
        Assert.Equal(12, settings.AdjustMinPassengersEconomy(10, 14));
    }

    [Fact]
    public void PathSearchNode_DistanceCost_GoesTheShortWayAcrossTheDateLine()
    {
        // The latitudes differ by 2 degrees, which adds 200 to the 2000 for longitude.
        City east = ReadCity(170m, 10m);
        City west = ReadCity(-170m, 12m);

        // 340 degrees apart one way is 20 the other way; X and Y are in hundredths of a degree.
        Assert.Equal(2000 + 200, PathSearchNode.GetDistanceCost(east, west));
    }
}
