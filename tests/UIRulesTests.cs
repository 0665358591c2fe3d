using System.Reflection;
using System.Runtime.CompilerServices;
using IXVIRO.Data;
using IXVIRO.UI;
using PriraVio.Utility;

namespace Tests;

/// <summary>
/// Rules the game UI holds: number formatting (with the shipped English localization) and which
/// item a dropdown shows as selected.
/// </summary>
public class UIRulesTests
{
    static UIRulesTests()
    {
        // Localization merges the loaded mods' files; here no mod is found, as in a game without
        // a Mods folder.
        typeof(ModsManager).GetField("all_mods", BindingFlags.NonPublic | BindingFlags.Static)
            .SetValue(null, new GrowArray<ModHeader>(8));
        Localization.Initialize(FindDataPath(), null);
    }

    // Data/ beside the test assembly when the build copies it there, else the source tree's.
    static string FindDataPath([CallerFilePath] string source = "")
    {
        string local = Path.Combine(AppContext.BaseDirectory, "Data") + Path.DirectorySeparatorChar;
        if (Directory.Exists(local + "Localization"))
            return local;
        return Path.Combine(Path.GetDirectoryName(source), "..", "IXVIRO", "Data") + Path.DirectorySeparatorChar;
    }

    [Fact]
    public void StrConversions_GroupsThousands_AndPutsTheSignOutsideTheGroups()
    {
        Assert.Equal("999", 999.CleanNumber());
        Assert.Equal("1,234,567", 1234567.CleanNumber());
        Assert.Equal("-1,234", (-1234).CleanNumber());
        Assert.Equal("-9,876,543,210", (-9876543210L).CleanNumber());
    }

    [Fact]
    public void StrConversions_CutsDecimals_RoundsFloatsAndPercents_AndDropsFractionsFromAMillion()
    {
        // Decimal digits are cut, not rounded, and padded to the asked count.
        Assert.Equal("12.37", 12.375m.CleanNumber(2));
        Assert.Equal("5.00", 5m.CleanNumber(2));
        Assert.Equal("1,234,567", 1234567.89m.CleanNumber(2));
        // Floats round half up to one decimal, shown only when it is not zero.
        Assert.Equal("2.5", 2.46f.CleanNumber());
        Assert.Equal("3", 3.04f.CleanNumber());
        Assert.Equal("46%", 0.456f.Percent());
        Assert.Equal("-12.35%", (-0.12345f).PercentChange());
    }

    [Fact]
    public void DropdownSettings_HeaderShowsTheCurrentItem_AndFallsBackToTheFixedHeader()
    {
        GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(4);
        items.Add(new SimpleDropdownItem(1, "Beta"));
        items.Add(new SimpleDropdownItem(2, "Alpha"));
        int current = 2;
        DropdownSettings settings = new DropdownSettings(() => current, items, item => current = item.Id);

        Assert.Equal("Alpha", settings.GetHeader());
        settings.On_select(items[0]);
        Assert.Equal("Beta", settings.GetHeader());
        current = 7;
        Assert.Equal("", settings.GetHeader());
        settings.header = "Pick";
        Assert.Equal("Pick", settings.GetHeader());

        settings.Sort();
        Assert.Equal(new[] { "Alpha", "Beta" }, items.ToArray().Select(i => i.Text));
    }
}
