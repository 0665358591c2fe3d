/*
 * Builds a dropdown of hidden options for one GameScene and carries out the chosen entry.
 * GetSettingsOptions offers four entries by id, and OnSettingsSelect switches on that id. Ids 1
 * and 3 build a second dropdown that opens beside the chosen item; the other ids act at once on
 * the scene, the session or the engine. Ids 9 and 10 rebuild the game in a new scene from a copy
 * of the command history.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using PriraVio.Utility;

namespace IXVIRO.UI
{
    public class OptionsMenu
    {
        GameScene scene;

        public OptionsMenu(GameScene scene)
        {
            this.scene = scene;
        }

        // hidden options
        public void OpenDropdown(IControl parent)
        {
            // Passes the builder method rather than finished settings, so the item list is built
            // when the dropdown opens.
            ButtonPresets.OpenDropdown(parent, GetSettingsOptions, scene.Engine);
        }

        private DropdownSettings GetSettingsOptions()
        {
            var _options = new GrowArray<SimpleDropdownItem>(8);
            _options.Add(new SimpleDropdownItem(4, "Cheat buy all roads/rails", false));
            _options.Add(new SimpleDropdownItem(5, "Cheat money", false));
            _options.Add(new SimpleDropdownItem(6, "Cheat next company", false));
            _options.Add(new SimpleDropdownItem(11, "Reset company", false));

            // The title is empty and on_sides is false; submenus set on_sides to true instead.
            return new DropdownSettings("", _options, OnSettingsSelect) { on_sides = false };
        }

        private void OnSettingsSelect(SimpleDropdownItem item)
        {
            DropdownSettings _settings = null;

            switch (item.Id)
            {
                case 1:
                    GrowArray<SimpleDropdownItem> _currencies = new GrowArray<SimpleDropdownItem>(8);

                    for (int i = 0; i < MainData.Currencies.Length; i++)
                    {
                        _currencies.Add(new SimpleDropdownItem(i, Localization.GetCurrency(MainData.Currencies[i].Name), false));
                    }

                    _settings = new DropdownSettings(GetCurrentCurrency, _currencies, OnCurrencySelect);
                    break;
                case 3:
                    GrowArray<SimpleDropdownItem> _shaders = new GrowArray<SimpleDropdownItem>(8);
                    _shaders.Add(new SimpleDropdownItem(0, "Color", false));
                    _shaders.Add(new SimpleDropdownItem(1, "Grayscale", false));

                    _settings = new DropdownSettings(GetShader, _shaders, OnShaderSelect);
                    break;
                case 4:
                    // cheat buy all roads
                    scene.CheatBuyAllRoads();
                    break;
                case 5:
                    // money cheat
                    scene.Session.Commands.Add(new CommandGrant(scene.Session.Player, 100000000000));
                    break;
                case 6:
                    // switch to next company
                    scene.Session.SetPlayer((ushort)(scene.Session.Player + 1));
                    scene.ReloadUI();
                    break;
                case 11:
                    // switch back to the first company
                    scene.Session.SetPlayer(0);
                    scene.ReloadUI();
                    break;
                case 7:
                    // toggle debug
                    scene.Map.debug = !scene.Map.debug;
                    break;
                case 9:
                    // Creates a new GameScene with the same settings and demo flag, copies the
                    // command history into it and starts a replay. The second argument is false
                    // for id 9 and true for id 10.
                    GameScene _scene_one = scene.Engine.CreateScene(new GameScene(scene.Settings, scene.Demo)) as GameScene;
                    CommandsHistory _history_one = GetHistory(scene, _scene_one);
                    _scene_one.Session.Commands.SetReplay(_history_one, false);

                    scene.Engine.SetMainScene(_scene_one.ID);
                    // The new scene becomes the main scene before the old one is deleted. The
                    // history has already been copied at this point.
                    scene.Engine.DeleteScene(scene);
                    break;
                case 10:
                    GameScene _scene_two = scene.Engine.CreateScene(new GameScene(scene.Settings, scene.Demo)) as GameScene;
                    CommandsHistory _history_two = GetHistory(scene, _scene_two);
                    _scene_two.Session.Commands.SetReplay(_history_two, true);

                    scene.Engine.SetMainScene(_scene_two.ID);
                    scene.Engine.DeleteScene(scene);
                    break;
            }

            // Only ids 1 and 3 set _settings; that submenu opens at the chosen item's control.
            if (_settings != null)
            {
                _settings.on_sides = true;
                ButtonPresets.OpenDropdown(item.control, () => { return _settings; }, scene.Engine);
            }
        }

        /// <summary>
        /// Copies the history through a stream. It writes the history with a header built from the
        /// current data version, game version and demo flag, then reads it back into a new
        /// CommandsHistory bound to the target scene.
        /// </summary>
        CommandsHistory GetHistory(GameScene from, GameScene to)
        {
            SavingHeader _header = new SavingHeader(Main.Version_data, Main.Version_game, scene.Demo);
            JALVOTRO.Utility.SavingStream _stream = new JALVOTRO.Utility.SavingStream(16);

            from.Session.Commands.History.GetData(_header, _stream);

            CommandsHistory _history = new CommandsHistory();
            _history.SetData(_header, new JALVOTRO.Utility.ReadingStream(_stream), to);

            return _history;
        }

        int GetCurrentCurrency()
        {
            return scene.currency.ID;
        }

        void OnCurrencySelect(SimpleDropdownItem item)
        {
            scene.currency = MainData.Currencies[item.Id];
            // Stores the currency name rather than its index, then saves the settings to disk
            // through the engine.
            Main.Settings.currency = scene.currency.Name;
            Main.Settings.Save(scene.Engine);
        }

        int GetMetric()
        {
            // Metric maps to item 0 and non-metric to item 1; OnMetricSelect reverses this
            // mapping, and then saves and reloads the UI.
            return Main.Settings.metric ? 0 : 1;
        }

        void OnMetricSelect(SimpleDropdownItem item)
        {
            Main.Settings.metric = item.Id == 0;
            Main.Settings.Save(scene.Engine);
            scene.ReloadUI();
        }

        int GetShader()
        {
            // Maps the current pass name to its dropdown id. Any other name returns -1.
            switch (scene.Map.pass)
            {
                case "Color":
                    return 0;
                case "Grayscale":
                    return 1;
                default:
                    return -1;
            }
        }

        void OnShaderSelect(SimpleDropdownItem item)
        {
            // The item text becomes the pass name, so item labels must match the names GetShader
            // recognizes.
            scene.Map.pass = item.Text;
        }
    }
}
