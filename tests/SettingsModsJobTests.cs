using IXVIRO;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using NPOI.XSSF.UserModel;
using PriraVio.DefReader;

namespace Tests;

/// <summary>
/// Settings, the mod editor's output and the mod localization round trip, through the classes the
/// menus call: UserSettings, ModHeader and ModsManager with Main's data reload, and LocEdit.
/// </summary>
[Collection("Program")]
public class SettingsModsJobTests
{
    [Fact]
    public void Settings_SavedAndLoaded_KeepTheirValues()
    {
        TestGame.RunMain(main =>
        {
            string old_config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string config = Path.Combine(Path.GetTempPath(), "ixviro-settings-" + Guid.NewGuid().ToString("N"), ".config");
            Directory.CreateDirectory(config);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            try
            {
                Directory.CreateDirectory(Main.GetUserDataPath());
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
            string path = Main.GetModsPath() + "job_test_mod_" + Guid.NewGuid().ToString("N") + Path.DirectorySeparatorChar;
            try
            {
                // As ModsUI's "create a mod" and ModDefineEdit write it: the header, then a define
                // file holding one road vehicle.
                var header = new ModHeader(path, "Job test mod");
                ModsManager.AddMod(header);
                var file = new DefValueArray(path + "vehicles.define", 0, "", null);
                var bus = new DefValueArray(file.File, 0, "job_test_bus", file);
                foreach (var (name, value) in new[] { ("type", "road_vehicle"), ("company", "vehicle_company_roadline"), ("graphics", "graphics_bus"),
                    ("passenger", "true"), ("tier", "1"), ("price", "150000"), ("capacity", "33"), ("speed", "90"), ("inventory", "4") })
                    bus.Values.Add(new DefValue { name = name, value = value });
                file.Children.Add(bus);
                var writer = new DefValueWriter();
                writer.Write(file);
                writer.Save(file.File);

                ModsManager.EnableMod(header.Path);
                ModsManager.Save();
                // As the mod screen's Reload: data reloads with the mods, then the menu's scene.
                IXVIRO.UI.MainMenu.ModsUI.Reload();
                main.RunOneFrame();
                TestGame.RunUntilLoaded();

                Assert.False(ModsManager.safe_mode);
                Assert.True(ModsManager.Loaded(header.Path));
                var vehicle = Assert.IsType<RoadVehicleEntity>(main.engine.Data.GetLoadData("job_test_bus"));
                Assert.Equal(33, vehicle.Capacity);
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
    public void LocEdit_ExportThenImport_KeepsTheStrings_AndWritesOnlyTheEditedOne()
    {
        TestGame.RunMain(main =>
        {
            string path = Main.GetModsPath() + "job_test_loc_" + Guid.NewGuid().ToString("N") + Path.DirectorySeparatorChar;
            try
            {
                var header = new ModHeader(path, "Job test loc");
                LocEdit.Export(header.Path + "loc.xlsx", main.engine);

                // The sheets hold the English text as the game has it; one cell is then edited
                // as a translator would.
                XSSFWorkbook xlsx;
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

                Directory.CreateDirectory(header.Path + "Localization");
                LocEdit.Import(header.Path + "loc.xlsx", header.Path + "Localization" + Path.DirectorySeparatorChar, main.engine);

                DefValueArray written = DefValueParser.Get(header.Path + "Localization" + Path.DirectorySeparatorChar + "en", false, null, null, null, false);
                int values = 0;
                for (int i = 0; i < written.Children.Count; i++)
                    values += written.Children[i].Values.Count;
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
