/*
 * Checks game-rule helpers through direct calls with small hand-built inputs. It covers Hotkeys
 * validation, layout swaps and loading of saved bindings, NameCollection translations and their
 * round trip through SavingStream and ReadingStream, and CityFind reading a parsed definition. The
 * load test writes files by hand in the layout Hotkeys.Save uses, including a cut-off file, into a
 * temp directory that finally removes. The tests share no state.
 */
using IXVIRO.Data;
using JALVOTRO.Utility;
using Microsoft.Xna.Framework.Input;
using PriraVio.DefReader;
using PriraVio.Utility;

namespace Tests;

public class GameRulesTests
{
    [Fact]
    public void Hotkeys_Validate_GivesEveryActionABinding_FirstDefaultOrUnbound()
    {
        // An empty input shows what Validate fills in: one binding per GameKeys action, at the
        // index of the action's id.
        KeyData[] keys = Hotkeys.Validate(new KeyData[0]);

        int actions = typeof(GameKeys).GetEnumNames().Length;
        Assert.Equal(actions, keys.Length);
        for (int i = 0; i < actions; i++)
            Assert.Equal(i, keys[i].id);
        // Only the first default fills a missing action: W, not the arrow key.
        Assert.Equal(Keys.W, keys[(int)GameKeys.Move_up].key);
        // Toggle_pause has no default, so it gets an unbound placeholder.
        Assert.Equal(Keys.None, keys[(int)GameKeys.Toggle_pause].key);
    }

    [Fact]
    public void Hotkeys_Validate_KeepsTwoBindingsPerActionAndDropsUnknownOnes()
    {
        // Three bindings for Accept and one with an id outside GameKeys. The expected result keeps
        // Space and A, in that order, and drops Enter, the third binding, along with the unknown
        // id.
        KeyData[] input =
        {
            new KeyData { id = (int)GameKeys.Accept, key = Keys.A },
            new KeyData { id = (int)GameKeys.Accept, key = Keys.Space },
            new KeyData { id = (int)GameKeys.Accept, key = Keys.Enter },
            new KeyData { id = -1, key = Keys.K },
        };

        KeyData[] keys = Hotkeys.Validate(input);

        KeyData[] accept = Array.FindAll(keys, k => k.id == (int)GameKeys.Accept);
        Assert.Equal(new[] { Keys.Space, Keys.A }, Array.ConvertAll(accept, k => k.key));
        Assert.DoesNotContain(keys, k => k.id == -1 || k.key == Keys.K);
    }

    [Fact]
    public void Hotkeys_UpdateKeys_SwapsLayoutKeysWithoutUndoingTheSwap()
    {
        // The diff holds pairs read in twos, Y to Z and then Z to Y. Applied in turn to a key, Y
        // would become Z and then Y again. The assertion expects Y and Z exchanged and None
        // untouched.
        GrowArray<Keys> diff = new GrowArray<Keys>(4);
        diff.Add(Keys.Y);
        diff.Add(Keys.Z);
        diff.Add(Keys.Z);
        diff.Add(Keys.Y);
        KeyData[] keys = { new KeyData { key = Keys.Y }, new KeyData { key = Keys.Z }, new KeyData { key = Keys.None } };

        Hotkeys.UpdateKeys(keys, diff);

        Assert.Equal(new[] { Keys.Z, Keys.Y, Keys.None }, Array.ConvertAll(keys, k => k.key));
    }

    [Fact]
    public void Hotkeys_Load_ReadsSavedBindingsByName_AndFallsBackToDefaults()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string saved = Path.Combine(dir, "hotkeys.dat");
        string broken = Path.Combine(dir, "broken.dat");
        try
        {
            // The layout Hotkeys.Save writes: count, then name, key, button, alt, ctrl, shift.
            SavingStream stream = new SavingStream(16);
            // Two records; the second names an action that GameKeys lacks, so Load must match
            // records by name and skip it.
            stream += 2;
            stream += "Accept";
            stream += (int)Keys.Space;
            stream += (int)Buttons.A;
            stream += false;
            stream += false;
            stream += false;
            stream += "No_such_action";
            stream += (int)Keys.K;
            stream += 0;
            stream += false;
            stream += false;
            stream += false;
            File.WriteAllBytes(saved, stream.GetBytes());
            // Claims three records but holds none, so reading runs out; Load must then give the
            // validated defaults, as it does for a missing file.
            SavingStream cut = new SavingStream(16);
            cut += 3;
            File.WriteAllBytes(broken, cut.GetBytes());

            KeyData[] keys = Hotkeys.Load(saved);

            KeyData[] accept = Array.FindAll(keys, k => k.id == (int)GameKeys.Accept);
            Assert.Equal(Keys.Space, Assert.Single(accept).key);
            Assert.DoesNotContain(keys, k => k.key == Keys.K);
            // Move_up is not in the file and gets its first default, W.
            Assert.Equal(Keys.W, keys[(int)GameKeys.Move_up].key);

            KeyData[] defaults = Hotkeys.Validate(Hotkeys.Get());
            Assert.Equal(defaults, Hotkeys.Load(broken));
            Assert.Equal(defaults, Hotkeys.Load(Path.Combine(dir, "missing.dat")));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void NameCollection_AddTranslation_ReplacesAnExistingLanguage()
    {
        // Translations come as a flat array of language and text pairs. AddTranslation overwrites
        // the text for "de" in place and appends "fr" as a new pair.
        NameCollection name = new NameCollection("Oslo", new[] { "de", "Oslo" }, "");

        name.AddTranslation("de", "Christiania");
        name.AddTranslation("fr", "Oslo (fr)");

        Assert.Equal(new[] { "de", "Christiania", "fr", "Oslo (fr)" }, name.Translations);
    }

    [Fact]
    public void NameCollection_Contains_MapsShortChineseCodes()
    {
        NameCollection name = new NameCollection("Beijing", new[] { "zh-Hans", "北京" }, "");

        // Contains maps the short code "zhs" onto the "zh-Hans" entry; "zht" does not match it.
        Assert.True(name.Contains("zhs"));
        Assert.False(name.Contains("zht"));
    }

    [Fact]
    public void NameCollection_SavesAndLoadsTranslations_TrimmingThemOnLoad()
    {
        // The translation is saved with spaces around it and comes back trimmed. The loaded key is
        // the prefix "c_" followed by the original name.
        NameCollection name = new NameCollection("Oslo", new[] { "de", " Oslo " }, "c_");
        SavingStream stream = new SavingStream(16);
        name.GetData(stream);

        NameCollection loaded = new NameCollection(default(PriraVio.Utility.Version), new ReadingStream(stream.GetBytes()), "c_");

        Assert.Equal("Oslo", loaded.Original);
        Assert.Equal("c_Oslo", loaded.Key);
        Assert.Equal(new[] { "de", "Oslo" }, loaded.Translations);
    }

    [Fact]
    public void CityFind_ClampsLocationToLongitudeAndLatitude()
    {
        // Longitude 200 and latitude -95 are out of range and are clamped to 180 and -90; the
        // location holds decimals.
        DefValueArray definition = DefValueParser.Get("oslo { location = 200, -95; country = NO; }", "cities.define").GetChild("oslo");

        CityFind city = new CityFind(definition);

        Assert.Equal("oslo", city.Name);
        Assert.Equal(180m, city.Location.X);
        Assert.Equal(-90m, city.Location.Y);
        Assert.Equal("NO", city.Country);
    }
}
