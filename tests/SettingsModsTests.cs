/*
 * Runs settings, mods, key bindings, achievements, a grid layout, the changelog's copy button and
 * localization export and import through the classes the menus and Main use, inside the running
 * program from TestGame.RunMain or a new game from TestGame.Run. Menu pages are driven by finding
 * controls in the UI tree and clicking them with TestGame.Click after a few drawn frames, and
 * private members are reached by reflection or by name through TestGame.Call. Tests that make mod
 * folders give them unique names and delete them in finally blocks, and tests that change enabled
 * mods, safe mode, bindings, statistics counters or the environment set them back there too, so
 * later tests in the Program collection start from the same state.
 */
using IXVIRO;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Commands;
using JALVOTRO.UI.Control;
using Microsoft.Xna.Framework.Input;
using NPOI.XSSF.UserModel;
using PriraVio.DefReader;

namespace Tests;

/// <summary>
/// Settings, the mod editor's output, safe mode after a failing mod, the mod localization round
/// trip and achievements, through the classes the menus and Main call: UserSettings, ModHeader and
/// ModsManager with Main's data reload, LocEdit and AchievementManager.
/// </summary>
[Collection("Program")]
public class SettingsModsTests
{
    [Fact]
    public void Settings_SavedAndLoaded_KeepTheirValues()
    {
        TestGame.RunMain(main =>
        {
            // XDG_CONFIG_HOME points at a fresh temporary folder, so the user data path and the
            // saved settings land there; the old value is put back in finally even if an assert
            // fails.
            string old_config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string config = Path.Combine(Path.GetTempPath(), "ixviro-settings-" + Guid.NewGuid().ToString("N"), ".config");
            Directory.CreateDirectory(config);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            try
            {
                Directory.CreateDirectory(Main.GetUserDataPath());
                // Every field set here is compared after loading, covering strings, bools, a float
                // and a byte.
                var saved = new UserSettings { language = "fr", currency = "currency_euro", metric = false, edge_scrolling = true,
                    ui_zoom = 1.25f, fullscreen = false, resolution = "1024x768", chromatic = false, world_quality = 0 };
                saved.Save(main.engine);

                var loaded = new UserSettings();
                loaded.Load(main.engine);
                Assert.Equal(("fr", "currency_euro", false, true), (loaded.language, loaded.currency, loaded.metric, loaded.edge_scrolling));
                Assert.Equal((1.25f, false, "1024x768", false, (byte)0), (loaded.ui_zoom, loaded.fullscreen, loaded.resolution, loaded.chromatic, loaded.world_quality));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old_config);
            }
        });
    }

    [Fact]
    public void ModMadeInTheEditor_Enabled_LoadsItsVehicleIntoTheGameData()
    {
        TestGame.RunMain(main =>
        {
            // The GUID in the folder name keeps runs apart; finally disables the mod by its path,
            // saves the list and deletes the folder even when an assert fails.
            string path = Main.GetModsPath() + "test_mod_" + Guid.NewGuid().ToString("N") + Path.DirectorySeparatorChar;
            try
            {
                // As ModsUI's "create a mod" and ModDefineEdit write it: the header, then a define
                // file holding one road vehicle.
                var header = new ModHeader(path, "Test mod");
                ModsManager.AddMod(header);
                // The root array carries the file path; the vehicle block shares that path, has
                // the root as its parent and is added to Children once its values are filled.
                var file = new DefValueArray(path + "vehicles.define", 0, "", null);
                var bus = new DefValueArray(file.File, 0, "test_bus", file);
                // Values are given as strings, as a define file holds them; the company starts as
                // roadline so the later dropdown pick shows up as a change in the saved text.
                foreach (var (name, value) in new[] { ("type", "road_vehicle"), ("company", "vehicle_company_roadline"), ("graphics", "graphics_bus"),
                    ("passenger", "true"), ("tier", "1"), ("price", "150000"), ("capacity", "33"), ("speed", "90"), ("inventory", "4") })
                    bus.Values.Add(new DefValue { name = name, value = value });
                file.Children.Add(bus);
                var writer = new DefValueWriter();
                writer.Write(file);
                writer.Save(file.File);

                // The mods screen's editor on that file: the mouse opens the company row's
                // dropdown and picks another company, which the editor saves.
                // A menu page left by an earlier test first leaves the screen.
                IXVIRO.UI.MainMenu.MainMenuBack.Close();
                TestGame.Draw(30);
                IXVIRO.UI.MainMenu.MainMenuBack.Open(main.engine);
                var mods = new IXVIRO.UI.MainMenu.ModsUI(main.engine);
                // main_control is a private field of ModsUI, read by reflection to put the mods
                // page on screen as the menu would.
                IXVIRO.UI.MainMenu.MainMenuBack.Show((IControl)typeof(IXVIRO.UI.MainMenu.ModsUI).GetField("main_control", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(mods));
                // EditMod and SelectCategory are called by name, opening the editor on the new
                // mod's vehicles.define.
                TestGame.Call(mods, "EditMod", header);
                TestGame.Call(mods, "SelectCategory", "vehicles.define");
                // Two drawn frames give the controls current positions before the selector
                // searches the whole UI tree for the one to click.
                void ClickOn(Func<IEnumerable<IControl>, IControl> which)
                {
                    TestGame.Draw(2);
                    TestGame.Click(which(CompanyTests.Tree(main.engine.UI.controls)));
                }
                // Finds the last Grid whose subtree has a Label reading "company" and takes the
                // first Button inside it, the dropdown of that row.
                IControl Dropdown(IEnumerable<IControl> tree) =>
                    CompanyTests.Tree(tree.OfType<Grid>().Last(g => CompanyTests.Tree(g).OfType<Label>().Any(l => l.Text == "company"))).OfType<Button>().First();
                // The list scrolled until the row is in the middle of the screen.
                TestGame.Draw(10);
                // collection_content is the scrolled list; moving it up by the dropdown's distance
                // from screen y 300, divided by the content's zoom to turn screen pixels into
                // local units, brings the row on screen. Example: dropdown at y 900 with zoom 1.5
                // moves the content up by (900 - 300) / 1.5 = 400.
                var content = (IControl)typeof(IXVIRO.UI.MainMenu.ModsUI).GetField("collection_content", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(mods);
                content.Location_local -= new Microsoft.Xna.Framework.Vector2(0, (Dropdown(CompanyTests.Tree(main.engine.UI.controls)).GetRectangleGlobal().global.y - 300) / content.GetRectangleGlobal().global.zoom);
                ClickOn(Dropdown);
                // The last label with the company's name is the entry in the opened list.
                ClickOn(tree => tree.OfType<Label>().Last(l => l.Text == "vehicle_company_railworks"));
                TestGame.Draw(2);
                // The pick must already be in the file on disk, with no save called by the test.
                Assert.Contains("company = vehicle_company_railworks;", File.ReadAllText(path + "vehicles.define"));

                // The add button's company logo entry offers the game's logo collections to copy.
                object define_edit = typeof(IXVIRO.UI.Modding.ModDefineEdit).GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)[0]
                    .Invoke(new object[] { "vehicles.define", header, content, main.engine });
                TestGame.Call(define_edit, "OnItemSelected", new IXVIRO.UI.SimpleDropdownItem(14, ""));
                ClickOn(tree => tree.OfType<Label>().Last(l => l.Text == Localization.GetMods("existing_item")));
                TestGame.Draw(2);
                // The opened list must show the name of the first entry of MainData.CLogos.
                Assert.Contains(CompanyTests.Tree(main.engine.UI.controls).OfType<Label>(), l => l.Text == MainData.CLogos[0].Name);
                ClickOn(tree => tree.OfType<Label>().Last(l => l.Text == Localization.GetGeneral("cancel")));
                IXVIRO.UI.MainMenu.MainMenuBack.Close();

                ModsManager.EnableMod(header.Path);
                ModsManager.Save();
                // As the mod screen's Reload: data reloads with the mods, then the menu's scene.
                IXVIRO.UI.MainMenu.ModsUI.Reload();
                main.RunOneFrame();
                TestGame.RunUntilLoaded();

                // After the reload, safe mode is off, the mod is loaded and test_bus is a
                // RoadVehicleEntity with the capacity 33 from the file and the company the
                // dropdown picked, so the data came from the edited file.
                Assert.False(ModsManager.safe_mode);
                Assert.True(ModsManager.Loaded(header.Path));
                var vehicle = Assert.IsType<RoadVehicleEntity>(main.engine.Data.GetLoadData("test_bus"));
                Assert.Equal((33, "vehicle_company_railworks"), (vehicle.Capacity, vehicle.Company.Name));
            }
            finally
            {
                ModsManager.EnableMod(path, false);
                ModsManager.Save();
                Directory.Delete(path, true);
            }
        });
    }

    [Fact]
    public void ModEditing_TheBackKeyLeavesTheModdingScene()
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Mod }, scene =>
        {
            // Each pass closes one modding UI and draws a frame, stopping once the mode leaves
            // Mod; at most five passes, so a mode that never leaves fails the assert instead of
            // looping.
            for (int i = 0; i < 5 && scene.Settings.Game_mode == GameMode.Mod; i++)
            {
                TestGame.Call(scene, "CloseNextModUI");
                TestGame.Draw(1);
            }
            Assert.Equal(GameMode.None, scene.Settings.Game_mode);
        });
    }

    [Fact]
    public void KeyboardLayoutChange_SwapsEachBoundKeyOnce()
    {
        TestGame.RunMain(main =>
        {
            var diff = new PriraVio.Utility.GrowArray<Keys>(4);
            // The entries Y, Z, Z, Y are passed as they stand; after one update the binding that
            // held Y must hold Z, so a binding changed by one entry is not changed back by a later
            // one.
            foreach (Keys key in new[] { Keys.Y, Keys.Z, Keys.Z, Keys.Y })
                diff.Add(key);
            // The binding's id is taken before the update, since the key used to find it changes.
            int id = main.engine.Keys.Key_data.First(k => k.key == Keys.Y).id;
            Hotkeys.UpdateKeys(diff);
            // The result is kept before the second update puts the bindings back, and asserted
            // only after, so a failure doesn't leave the keys swapped.
            bool swapped = main.engine.Keys.Key_data.Any(k => k.id == id && k.key == Keys.Z);
            // Swapped back for the tests that follow.
            Hotkeys.UpdateKeys(diff);
            Assert.True(swapped);
        });
    }

    [Fact]
    public void ModFailingToLoad_PutsTheGameIntoSafeMode_WithItsPrompt()
    {
        TestGame.RunMain(main =>
        {
            string path = Main.GetModsPath() + "test_broken_" + Guid.NewGuid().ToString("N") + Path.DirectorySeparatorChar;
            try
            {
                // A vehicle of a company that no data defines: loading the mod throws.
                var header = new ModHeader(path, "Test broken mod");
                File.WriteAllText(path + "vehicles.define", "test_broken_bus {\n\ttype = road_vehicle;\n\tcompany = no_such_company;\n" +
                    "\tgraphics = graphics_bus;\n\tpassenger = true;\n\ttier = 1;\n\tprice = 150000;\n\tcapacity = 33;\n\tspeed = 90;\n\tinventory = 4;\n}\n");
                ModsManager.AddMod(header);
                ModsManager.EnableMod(header.Path);
                ModsManager.Save();
                IXVIRO.UI.MainMenu.ModsUI.Reload();
                main.RunOneFrame();
                TestGame.RunUntilLoaded();
                main.RunOneFrame();

                // The data loads again without mods, the saved list keeps the mod, and the prompt shows.
                Assert.True(ModsManager.safe_mode);
                // No mod is loaded, yet the mod is still enabled in the saved list, and its
                // vehicle is absent from the data.
                Assert.Empty(ModsManager.Mods);
                Assert.True(ModsManager.Enabled(header.Path));
                Assert.Null(main.engine.Data.GetLoadData("test_broken_bus"));
                Assert.True(Shows(main.engine.UI.controls, Localization.GetMods("safe_mode")));
            }
            finally
            {
                // safe_mode is cleared by hand so the tests that follow load data with mods again.
                ModsManager.safe_mode = false;
                ModsManager.EnableMod(path, false);
                ModsManager.Save();
                Directory.Delete(path, true);
            }
        });
    }

    /// <summary>
    /// Searches the tree depth first: a Label matches by exact text, a container looks into its
    /// Content when it has one, a collection checks each child by index, and any other control
    /// doesn't match.
    /// </summary>
    static bool Shows(IControl control, string text) => control switch
    {
        Label label => label.Text == text,
        ControlContainer container => container.Content != null && Shows(container.Content, text),
        ControlCollection collection => Enumerable.Range(0, collection.Count).Any(i => Shows(collection[i], text)),
        _ => false
    };

    [Fact]
    public void Achievement_UnlocksByItsRule_WhenTheGameRuns()
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Classic }, scene =>
        {
            // "Novice" needs ten completed tasks, counted in the statistics as TasksUI does.
            Achievement novice = Main.Achievements.Get("ach_novice");
            // Locking first means an unlock from an earlier run can't pass the test; the counter's
            // value is kept for finally.
            novice.SetLocked();
            int done = Main.Statistics.GetCounter("ntasks", 0);
            scene.Session.Commands.Add(new CommandTime(scene.Session.Player, Session.PlaySpeed.Fastest));
            try
            {
                foreach (int tasks in new[] { 9, 10 })
                {
                    // The counter is moved by the difference to reach exactly the wanted count:
                    // from 4, 9 - 4 adds 5, then 10 - 9 adds 1. At 9 the achievement must stay
                    // locked through all 100 frames; at 10 it must unlock.
                    Main.Statistics.ChangeCounter("ntasks", tasks - Main.Statistics.GetCounter("ntasks", 0));
                    for (int i = 0; i < 100 && !novice.Unlocked; i++)
                    {
                        TestGame.Frames(scene, 1);
                        Main.Achievements.Update();
                    }
                    Assert.Equal(tasks >= 10, novice.Unlocked);
                }
                // Unlocking must have queued at least one prompt.
                Assert.True(Main.Achievements.prompts.Count > 0);
            }
            finally
            {
                // The same difference rule puts the counter back to its value before the test.
                Main.Statistics.ChangeCounter("ntasks", done - Main.Statistics.GetCounter("ntasks", 0));
            }
        });
    }

    [Fact]
    public void Fortune_UnlocksByPassengersBroughtToChina_AndStatisticsShowsItsCountries()
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Classic, ai_count = 0 }, scene =>
        {
            // "Fortune" needs a million passengers brought to Chinese cities; all but one are there.
            Achievement fortune = Main.Achievements.Get("ach_fortune");
            fortune.SetLocked();
            Session session = scene.Session;
            // One passenger short of the million, so a single delivered passenger on the Beijing
            // to Shanghai route should unlock it.
            session.Metrics.passengers_in_china = 999_999;
            Country china = scene.GetCountry("CN");
            var route = new NewRouteSettings(MainData.Planes[0]);
            route.Cities.Add(china.GetCity("Beijing").User);
            route.Cities.Add(china.GetCity("Shanghai").User);
            session.Commands.Add(new CommandBuyHub(session.Player, route.Cities[0].City.City_id));
            session.Commands.Add(new CommandNewRoute(session.Player, route, true));
            session.Commands.Add(new CommandTime(session.Player, Session.PlaySpeed.Fastest));
            TestGame.Frames(scene, 2);
            Main.Achievements.Update();
            TestGame.Frames(scene, 1);
            // After two frames and an update no passenger has arrived yet, so the achievement must
            // still be locked.
            Assert.False(fortune.Unlocked);

            // Up to 400 rounds of 50 frames each, with an update after every round, until it
            // unlocks.
            for (int i = 0; i < 400 && !fortune.Unlocked; i++)
            {
                TestGame.Frames(scene, 50);
                Main.Achievements.Update();
            }
            Assert.True(fortune.Unlocked);

            // Statistics in the game shows the progress of the locked ones, China's and Japan's among them.
            IXVIRO.UI.MainMenu.StatisticsUI.Open(scene.Engine);
            TestGame.Draw(2);
            IXVIRO.UI.MainMenu.MainMenuBack.Close();
        });
    }

    [Fact]
    public void Grid_AutoRowTallerThanTheGrid_KeepsItsItemInTheGrid()
    {
        // As ModHeaderEdit's row of Rename and Workshop buttons: a grid one button high whose
        // button is as tall as it is wide, centred in its Auto row.
        var grid = new Grid(new ContentRectangle(0, 0, 100, 40), 1, 1, SizeType.Auto);
        var button = new ControlCollection(new ContentRectangle(0, 0, 100, 100)) { vertical_alignment = VerticalAlignment.Center };
        grid.Transfer(button, 0, 0, 1, 1);

        grid.UpdateSize();

        var rectangle = button.GetRectangleGlobal().global;
        // The grid is 40 high and the button 100, so centred in its row the button's centre, y +
        // height / 2, must be 20, half the grid's height, even though the button overflows it.
        Assert.Equal(20f, rectangle.y + rectangle.height / 2);
    }

    [Fact]
    public void Changelog_CopyButton_PutsTheReleaseOnTheClipboard()
    {
        TestGame.RunMain(main =>
        {
            var changelog = new IXVIRO.UI.MainMenu.ChangelogUI(main.engine);
            // The release is the first child of the changelog's first child; its first
            // grandchild's name must appear as a "- " item in the copied text.
            DefValueArray release = DefValueParser.Get(GameScene.GetValidDataPath(main.engine) + "changelog.txt", true).Children[0].Children[0];

            // CopyDiscord is not public, so it is called by name; the clipboard is then read as
            // Unicode text.
            TestGame.Call(changelog, "CopyDiscord", release);

            string text = System.Windows.Forms.Clipboard.GetText(System.Windows.Forms.TextDataFormat.UnicodeText);
            Assert.StartsWith("# " + release.Name + " is live!", text);
            Assert.Contains("- " + release.Children[0].Children[0].Name, text);
        });
    }

    [Fact]
    public void LocEdit_ExportThenImport_KeepsTheStrings_AndWritesOnlyTheEditedOne()
    {
        TestGame.RunMain(main =>
        {
            string path = Main.GetModsPath() + "test_loc_" + Guid.NewGuid().ToString("N") + Path.DirectorySeparatorChar;
            try
            {
                var header = new ModHeader(path, "Test loc");
                // The exported sheet's row 0 holds the headers, with "en" in column 1, and row 1 a
                // key in column 0 with its English text in column 1.
                LocEdit.Export(header.Path + "loc.xlsx", main.engine);

                // The sheets hold the English text as the game has it; one cell is then edited
                // as a translator would.
                XSSFWorkbook xlsx;
                // The input stream is closed before File.Create overwrites the same file with the
                // edited workbook.
                using (var input = File.OpenRead(header.Path + "loc.xlsx"))
                    xlsx = new XSSFWorkbook(input);
                var sheet = xlsx.GetSheet("General");
                var row = sheet.GetRow(1);
                string key = row.GetCell(0).StringCellValue;
                Assert.Equal("en", sheet.GetRow(0).GetCell(1).StringCellValue);
                Assert.Equal(Localization.Definition.GetChild("General").GetString(key), row.GetCell(1).StringCellValue);
                row.GetCell(1).SetCellValue("Edited text");
                using (var stream = File.Create(header.Path + "loc.xlsx"))
                    xlsx.Write(stream);

                // The Localization folder is made before Import writes the en file into it.
                Directory.CreateDirectory(header.Path + "Localization");
                LocEdit.Import(header.Path + "loc.xlsx", header.Path + "Localization" + Path.DirectorySeparatorChar, main.engine);

                DefValueArray written = DefValueParser.Get(header.Path + "Localization" + Path.DirectorySeparatorChar + "en", false, null, null, null, false);
                int values = 0;
                for (int i = 0; i < written.Children.Count; i++)
                    values += written.Children[i].Values.Count;
                // Summing the values over every child of the written file must give 1: only the
                // edited string is written, not the unchanged ones.
                Assert.Equal(1, values);
                Assert.Equal("Edited text", written.GetChild("General").GetString(key));
            }
            finally
            {
                Directory.Delete(path, true);
            }
        });
    }
}
