/*
 * Edits one mod definition file as a list of named entries, one for each child of the parsed root,
 * and writes every change straight back to disk. The constructor parses the file and builds the
 * page. Each entry gets a titled outline with a type-specific editor, or plain string fields for
 * types not handled, plus buttons to move, rename and delete it. New entries start from a dropdown
 * of types, go through a name prompt that refuses names already in use, and are then added by
 * CreateEmptyDefinition. Every change to the entry list saves the file and then rebuilds all
 * controls, which keeps the index held by each button equal to its entry's current position. The
 * header's Defines list is kept in step with the entry names so that a name cannot be added twice.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using JALVOTRO.Engine;
using JALVOTRO.UI.Control;
using PriraVio.DefReader;
using PriraVio.Utility;

namespace IXVIRO.UI.Modding
{
    /// <summary>
    /// Editor page for one definition file of a mod. The constructor is private, so instances are
    /// made only through Create.
    /// </summary>
    public class ModDefineEdit : ModEditTemplate
    {
        /// <summary>
        /// Root of the parsed file. Its Children are the entries shown on the page, and its File is
        /// where Save writes.
        /// </summary>
        DefValueArray definition;

        private ModDefineEdit(string path, IXVIRO.Data.ModHeader header, ControlCollection parent, GameEngine engine) : base(header, parent, engine)
        {
            // The file path is header.Path and the relative path joined by plain concatenation,
            // with no separator added between them. The mod's variables are handed to the parser.
            definition = DefValueParser.Get(header.Path + path, true, null, null, Header.GetVariables().Variables);

            CreateControls();
        }

        /// <summary>
        /// Builds the editor and returns only the template's control collection to the caller.
        /// </summary>
        public static IControl Create(string path, IXVIRO.Data.ModHeader header, ControlCollection parent, GameEngine engine)
        {
            ModDefineEdit control = new ModDefineEdit(path, header, parent, engine);

            return control.Collection;
        }

        /// <summary>
        /// Rebuilds the whole page, starting with Reset. It then adds the intro text, one outline
        /// per entry in file order, the add button at the bottom, and finally UpdateParent. Every
        /// mutation below calls this after Save, so the ids captured by the buttons are always
        /// rebuilt from the current list.
        /// </summary>
        public void CreateControls()
        {
            Reset();

            AddDescription(Data.Localization.GetInfo("mod_edit_define"), LabelPresets.Color_main * 0.7f);

            AddSeparator();

            for (int i = 0; i < definition.Children.Count; i++)
            {
                CreateControls(i, definition.Children[i]);
            }

            GetAddButton();

            UpdateParent();
        }

        /// <summary>
        /// The add button is twice the standard button width. GetAddSettings is handed to the
        /// dropdown as a delegate rather than as a built list.
        /// </summary>
        private void GetAddButton()
        {
            Button add = ButtonPresets.IconGreen(new ContentRectangle(0, 0, Data.MainData.Size_button * 2, Data.MainData.Size_button, 1f), Data.MainData.Icon_add, Engine).Control;
            add.horizontal_alignment = HorizontalAlignment.Center;
            add.OnButtonPress += delegate { ButtonPresets.OpenDropdown(add, GetAddSettings, Engine); };

            AddControl(add);
        }

        /// <summary>
        /// Ids 1 to 16 match the cases in OnItemSelected. Defaults and world_edit entries are
        /// created under names equal to their type. Once either name is in Defines, its item is
        /// left out, so a mod gets at most one of each.
        /// </summary>
        private DropdownSettings GetAddSettings()
        {
            GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);

            if(!Header.Defines.Contains("defaults")) items.Add(new SimpleDropdownItem(1, Data.Localization.GetMods("defaults"), GetItemTooltip));

            items.Add(new SimpleDropdownItem(2, Data.Localization.GetCurrency("currency"), GetItemTooltip));
            items.Add(new SimpleDropdownItem(3, Data.Localization.GetMods("sprite"), GetItemTooltip));
            items.Add(new SimpleDropdownItem(4, Data.Localization.GetMods("panel"), GetItemTooltip));
            items.Add(new SimpleDropdownItem(5, Data.Localization.GetMods("texture"), GetItemTooltip));
            items.Add(new SimpleDropdownItem(6, Data.Localization.GetMods("vehicle_company"), GetItemTooltip));

            items.Add(new SimpleDropdownItem(7, Data.Localization.GetInfrastructure("road_vehicles"), GetItemTooltip));
            items.Add(new SimpleDropdownItem(8, Data.Localization.GetInfrastructure("trains"), GetItemTooltip));
            items.Add(new SimpleDropdownItem(9, Data.Localization.GetInfrastructure("planes"), GetItemTooltip));
            items.Add(new SimpleDropdownItem(10, Data.Localization.GetInfrastructure("ships"), GetItemTooltip));

            items.Add(new SimpleDropdownItem(11, Data.Localization.GetMods("vehicle_graphics"), GetItemTooltip));
            items.Add(new SimpleDropdownItem(12, Data.Localization.GetMods("mesh"), GetItemTooltip));
            items.Add(new SimpleDropdownItem(13, Data.Localization.GetMods("model"), GetItemTooltip));
            items.Add(new SimpleDropdownItem(14, Data.Localization.GetCompany("company_logo"), GetItemTooltip));

            items.Add(new SimpleDropdownItem(15, Data.Localization.GetMods("play_region"), GetItemTooltip));

            if (!Header.Defines.Contains("world_edit")) items.Add(new SimpleDropdownItem(16, Data.Localization.GetMods("edit_world"), GetItemTooltip));

            DropdownSettings op = new DropdownSettings("", items, OnItemSelected);
            op.type = 0;
            op.Sort();

            return op;
        }

        /// <summary>
        /// Only ids 0 to 5 get a description. For any other id the default branch returns before
        /// AddToControlAuto, so those items get no tooltip attached.
        /// </summary>
        private void GetItemTooltip(SimpleDropdownItem item)
        {
            TooltipPreset preset = TooltipPreset.Get(item.Text, Engine);

            switch (item.Id)
            {
                case 0:
                    preset.AddDescription(Data.Localization.GetInfo("mod_custom"));
                    break;
                case 1:
                    preset.AddDescription(Data.Localization.GetInfo("mod_defaults"));
                    break;
                case 2:
                    preset.AddDescription(Data.Localization.GetInfo("mod_currency"));
                    break;
                case 3:
                    preset.AddDescription(Data.Localization.GetInfo("mod_sprite"));
                    break;
                case 4:
                    preset.AddDescription(Data.Localization.GetInfo("mod_panel"));
                    break;
                case 5:
                    preset.AddDescription(Data.Localization.GetInfo("mod_texture"));
                    break;
                default:
                    return;
            }

            preset.AddToControlAuto(item.control);
        }

        /// <summary>
        /// Each case fixes the type value written into the new entry and the list of existing items
        /// of that type, which is used both to refuse clashing names and to offer existing names.
        /// Currency also gets its starter values from GetCurrencyDefaults and one protected name.
        /// Defaults and world_edit skip the prompt and are created directly.
        /// </summary>
        private void OnItemSelected(SimpleDropdownItem item)
        {
            switch (item.Id)
            {
                case 0:
                    break;
                case 1:
                    CreateEmptyDefinition("defaults", "defaults");
                    break;
                case 2:
                    CreateNewModConfirm(Data.Localization.GetCurrency("currency"), "currency_name", "currency", Data.MainData.Currencies, GetCurrencyDefaults(), "currency_dollar");
                    break;
                case 3:
                    CreateNewModConfirm(Data.Localization.GetMods("sprite"), "sprite_name", "sprite", Engine.Data.GetGameSprites(), new string[] { });
                    break;
                case 4:
                    CreateNewModConfirm(Data.Localization.GetMods("panel"), "panel_name", "panel", Engine.Data.GetPanels(), new string[] { });
                    break;
                case 5:
                    CreateNewModConfirm(Data.Localization.GetMods("texture"), "texture_name", "texture", Engine.Data.GetTextures(), new string[] { });
                    break;
                case 6:
                    CreateNewModConfirm(Data.Localization.GetMods("vehicle_company"), "vehicle_company_name", "vehicle_company", Data.MainData.Vehicle_companies, new string[] { });
                    break;
                case 7:
                    CreateNewModConfirm(Data.Localization.GetInfrastructure("road_vehicles"), "road_vehicle_name", "road_vehicle", Data.MainData.Road_vehicles, new string[] { });
                    break;
                case 8:
                    CreateNewModConfirm(Data.Localization.GetInfrastructure("trains"), "train_name", "train", Data.MainData.Trains, new string[] { });
                    break;
                case 9:
                    CreateNewModConfirm(Data.Localization.GetInfrastructure("planes"), "plane_name", "plane", Data.MainData.Planes, new string[] { });
                    break;
                case 10:
                    CreateNewModConfirm(Data.Localization.GetInfrastructure("ships"), "ship_name", "ship", Data.MainData.Ships, new string[] { });
                    break;
                case 11:
                    CreateNewModConfirm(Data.Localization.GetMods("vehicle_graphics"), "vehicle_graphics_name", "vehicle_graphics", Data.MainData.Vehicle_graphics, new string[] { });
                    break;
                case 12:
                    CreateNewModConfirm(Data.Localization.GetMods("mesh"), "mesh_name", "mesh", Engine.Data.GetMeshes(), new string[] { });
                    break;
                case 13:
                    CreateNewModConfirm(Data.Localization.GetMods("model"), "model_name", "model", Data.MainData.Models, new string[] { });
                    break;
                case 14:
                    CreateNewModConfirm(Data.Localization.GetCompany("company_logo"), "logo_collection_name", "company_logo", Data.MainData.CLogos, new string[] { });
                    break;
                case 15:
                    CreateNewModConfirm(Data.Localization.GetMods("play_region"), "region_name", "region", Data.MainData.Regions, new string[] { });
                    break;
                case 16:
                    CreateEmptyDefinition("world_edit", "world_edit");
                    break;
            }
        }

        private void CreateNewModConfirm<T>(string translation, string name, string type, T[] current, string[] defaults, params string[] protect) where T : INamedData
        {
            // The validator lambda runs EntityNameValid on the typed text. One callback creates
            // the entry from the typed name with the defaults. The callback given to GetOptions
            // creates it from a picked existing name with only the type value. When GetOptions
            // finds nothing it returns null, and null is what gets passed.
            ConfirmUI.Get(translation, name, (t) => { return EntityNameValid(t, current, protect); }, delegate { }, (a) => { CreateEmptyDefinition(a, type, defaults); }, Engine, null, null, null, GetOptions((b) => { CreateEmptyDefinition(b, type); }, current, protect));
        }

        /// <summary>
        /// Dropdown ids are positions in items. Only names that pass Valid are listed, so protected
        /// names and names this mod already defines are left out. Picking an item passes its text,
        /// the item name, to set.
        /// </summary>
        private DropdownSettings GetOptions<T>(Action<string> set, T[] items, params string[] protect) where T : INamedData
        {
            GrowArray<SimpleDropdownItem> options = new GrowArray<SimpleDropdownItem>(8);
            for (int i = 0; i < items.Length; i++)
            {
                if (Valid(items[i].Name, protect)) options.Add(new SimpleDropdownItem(i, items[i].Name, false));
            }

            if (options.Count == 0) return null;

            return new DropdownSettings(Data.Localization.GetMods("existing_item"), options, (item) => { set(item.Text); });
        }

        /// <summary>
        /// A name is usable when it appears in neither the protected list nor the mod's Defines.
        /// Other loaded data is not consulted here.
        /// </summary>
        private bool Valid(string name, string[] protect)
        {
            for (int j = 0; j < protect.Length; j++)
            {
                if (protect[j] == name) return false;
            }

            return !Header.Defines.Contains(name);
        }

        /// <summary>
        /// Flat name/value pairs, read two at a time by CreateEmptyDefinition, so the array must
        /// keep an even length. This one yields three values, named symbol, code and order.
        /// </summary>
        private string[] GetCurrencyDefaults()
        {
            return new string[]
            {
                "symbol",
                "A",
                "code",
                "USD",
                "order",
                "<!nb>{symbol} {amount}<!nb>"
            };
        }

        /// <summary>
        /// All checks run on the trimmed text. It rejects a name that fails NameIsValid, is
        /// protected, equals the name of any item in same_type, or is taken according to
        /// EntityExists. For example, " x " trims to "x", which fails on length.
        /// </summary>
        private bool EntityNameValid<T>(string name, T[] same_type, params string[] protect) where T : INamedData
        {
            name = name.Trim();
            if (!NameIsValid(name)) return false;

            // Through params, a call that passes no protected names still gets an empty array, so
            // this guard only matters when null is passed explicitly.
            if (protect != null)
            {
                for (int i = 0; i < protect.Length; i++)
                {
                    if (protect[i] == name) return false;
                }
            }

            for (int i = 0; i < same_type.Length; i++)
            {
                if (same_type[i].Name == name) return false;
            }

            if (EntityExists(name)) return false;
            return true;
        }

        /// <summary>
        /// Rejects names of one character or fewer, and any containing a space, a brace, a
        /// semicolon, a parenthesis or an equals sign. So "ab" passes, while "a", "my bus" and
        /// "x=1" fail.
        /// </summary>
        private bool NameIsValid(string name)
        {
            if (name.Length <= 1 || name.Contains(' ') || name.Contains('{') || name.Contains('}') || name.Contains(';') || name.Contains('(') || name.Contains(')') || name.Contains('=')) return false;
            return true;
        }

        /// <summary>
        /// A name counts as taken when any loaded data object has it, when this mod already defines
        /// it, or when a mesh or texture of that name exists. This holds whatever type of entity is
        /// being created.
        /// </summary>
        private bool EntityExists(string name)
        {
            for (int i = 0; i < Engine.Data.load_data.Count; i++)
            {
                if (Engine.Data.load_data[i].Name == name) return true;
            }

            if (Header.Defines.Contains(name)) return true;
            if (Engine.Data.GetMesh(name) != null) return true;

            if (Engine.Data.GetTexture(name) != null) return true;

            return false;
        }

        /// <summary>
        /// Returns without change when the name is already defined, so no entry is added twice.
        /// Otherwise it appends a child whose first value is type, followed by the defaults read as
        /// pairs. For currency the values are then type, symbol, code and order. The defaults must
        /// hold an even number of strings; with none, the loop is skipped.
        /// </summary>
        private void CreateEmptyDefinition(string name, string type, params string[] defaults)
        {
            if (Header.Defines.Contains(name)) return;


            DefValueArray setup = new DefValueArray(definition.File, 0, name, definition);
            setup.Values.Add(new DefValue() { name = "type", value = type });

            for (int i = 0; i < defaults.Length; i += 2)
            {
                setup.Values.Add(new DefValue() { name = defaults[i], value = defaults[i + 1] });
            }


            // The child list and Defines are updated together. RemoveDefinition undoes both, which
            // keeps the duplicate checks in step with the file.
            definition.Children.Add(setup);
            Header.Defines.AddSingle(name);

            // Saves before rebuilding, so the new entry is on disk before any editor is attached
            // to it.
            Save();
            CreateControls();
        }

        /// <summary>
        /// The parameter hides the field of the same name. Here, and in GetName, GetTypeContent and
        /// GetStandardTypeContent, definition means one entry. AddControls uses the root field
        /// instead and finds the entry by id.
        /// </summary>
        private void CreateControls(int id, DefValueArray definition)
        {
            // Renamable types are titled with their localized display name followed by the key.
            // Other types show only the key.
            if (TypeCanRename(definition.GetString("type", "")))
            {
                StartOutline($"{GetName(definition)} - {definition.Name}", LabelPresets.Color_positive * 0.5f);
            }
            else
            {
                StartOutline(definition.Name, LabelPresets.Color_positive * 0.5f);
            }

            GetTypeContent(definition);

            AddControls(id);

            EndOutline();
        }

        /// <summary>
        /// The display name is a localization lookup keyed by the entry's name. Currency entries
        /// use the Currency table and all others use Entities, the same two tables SetEntityName
        /// writes to.
        /// </summary>
        private string GetName(DefValueArray definition)
        {
            if (definition.GetString("type", "") == "currency")
            {
                return Data.Localization.GetCurrency(definition.Name);
            }

            return Data.Localization.GetEntities(definition.Name);
        }

        /// <summary>
        /// Shows the type text and a separator, then hands the entry to the editor class for that
        /// type. Each branch returns, so exactly one editor is added. Types with no branch fall
        /// through to the generic editor below.
        /// </summary>
        private void GetTypeContent(DefValueArray definition)
        {
            string type = definition.GetString("type", "");
            AddSpace();
            AddDescription(type, LabelPresets.Color_main * 0.75f);

            AddSeparator(LabelPresets.Color_main * 0.5f);

            if (type == "defaults")
            {
                ModDefaults.Add(this, definition);
                return;
            }

            if (type == "currency")
            {
                ModCurrency.Add(this, definition);
                return;
            }

            if (type == "sprite")
            {
                ModSprite.Add(this, definition);
                return;
            }

            if (type == "panel")
            {
                ModPanel.Add(this, definition);
                return;
            }

            if (type == "texture")
            {
                ModTexture.Add(this, definition);
                return;
            }

            if (type == "vehicle_company")
            {
                ModVehicleCompany.Add(this, definition);
                return;
            }

            if (type == "road_vehicle")
            {
                ModRoadVehicle.Add(this, definition);
                return;
            }

            if (type == "train")
            {
                ModTrain.Add(this, definition);
                return;
            }

            if (type == "plane")
            {
                ModPlane.Add(this, definition);
                return;
            }

            if (type == "ship")
            {
                ModShip.Add(this, definition);
                return;
            }

            if (type == "vehicle_graphics")
            {
                ModVehicleGraphics.Add(this, definition);
                return;
            }

            if (type == "mesh")
            {
                ModMesh.Add(this, definition);
                return;
            }

            if (type == "model")
            {
                ModModel.Add(this, definition);
                return;
            }

            if (type == "company_logo")
            {
                ModCompanyLogo.Add(this, definition);
                return;
            }

            if (type == "region")
            {
                ModRegion.Add(this, definition);
                return;
            }

            if (type == "world_edit")
            {
                ModWorldEdit.Add(this, definition);
                return;
            }

            GetStandardTypeContent(definition);
        }

        /// <summary>
        /// Generic editor with one string field per value, skipping type; each edit writes into
        /// that DefValue and saves at once. Child arrays are handled recursively inside nested
        /// outlines, so the outline depth follows the depth of the file.
        /// </summary>
        public void GetStandardTypeContent(DefValueArray definition)
        {
            for (int i = 0; i < definition.Values.Count; i++)
            {
                if (definition.Values[i].name == "type") continue;
                DefValue value = definition.Values[i];
                // value is declared inside the loop body, so each pair of getter and setter
                // closures holds its own DefValue rather than the last one in the list.
                AddStringEdit(value.name, delegate { return value.value; }, delegate (string val) { value.value = val; Save(); });
            }

            for (int i = 0; i < definition.Children.Count; i++)
            {
                StartOutline(definition.Children[i].Name, LabelPresets.Color_stats * 0.75f);

                GetStandardTypeContent(definition.Children[i]);

                EndOutline();
            }
        }

        /// <summary>
        /// Builds the button row for entry id with up in column 1, down in 2, rename in 3 and
        /// delete in 4, all auto-sized. Columns 0 and 5 keep their weight. The handlers capture id,
        /// which stays correct because every move, delete or rename rebuilds the page.
        /// </summary>
        private void AddControls(int id)
        {
            Grid grid = new Grid(new ContentRectangle(0, 0, 0, Data.MainData.Size_button, 1f), 6, 1, SizeType.Weight);
            grid.horizontal_alignment = HorizontalAlignment.Right;
            grid.Margin_local = new FloatSpace(0, Data.MainData.Margin_content, 0, 0);

            grid.SetColumn(1, SizeType.Auto);
            grid.SetColumn(2, SizeType.Auto);
            grid.SetColumn(3, SizeType.Auto);
            grid.SetColumn(4, SizeType.Auto);

            Button button_up = ButtonPresets.IconBlack(new ContentRectangle(0, 0, Data.MainData.Size_button, Data.MainData.Size_button, 1f), Data.MainData.Icon_up, Engine).Control;
            button_up.Margin_local = new FloatSpace(Data.MainData.Margin_content, 0);
            grid.Transfer(button_up, 1, 0, 1, 1);

            Button button_down = ButtonPresets.IconBlack(new ContentRectangle(0, 0, Data.MainData.Size_button, Data.MainData.Size_button, 1f), Data.MainData.Icon_down, Engine).Control;
            button_down.Margin_local = new FloatSpace(Data.MainData.Margin_content, 0);
            grid.Transfer(button_down, 2, 0, 1, 1);

            Button button_del = ButtonPresets.IconClose(new ContentRectangle(0, 0, Data.MainData.Size_button, Data.MainData.Size_button, 1f), Data.MainData.Icon_trash, Engine).Control;
            button_del.Margin_local = new FloatSpace(Data.MainData.Margin_content, 0);
            grid.Transfer(button_del, 4, 0, 1, 1);

            button_del.OnButtonPress += delegate
            {
                // Bounds check before asking for confirmation, using the current length of the
                // root's child list.
                if (id < 0 || id >= definition.Children.Count) return;

                ConfirmUI.Get(Data.Localization.GetMainMenu("delete_save").Replace("{name}", definition.Children[id].Name), null, delegate { }, () => RemoveDefinition(id), Engine);
            };

            // Enabled is refreshed on update, so the first entry cannot move up and the last
            // cannot move down. The press handlers repeat the same checks.
            button_up.OnUpdate += delegate { button_up.Enabled = id > 0; };
            button_up.OnButtonPress += delegate
            {
                if (id <= 0) return;

                // Moves entry id up by taking out the entry above it and adding it back at id.
                // With [A,B,C] and id 2, B is removed to give [A,C], then added at 2 to give
                // [A,C,B].
                DefValueArray child = definition.Children[id - 1];
                definition.Children.RemoveAt(id - 1);
                definition.Children.Add(child, id);

                Save();
                CreateControls();
            };
            button_down.OnUpdate += delegate { button_down.Enabled = id < definition.Children.Count - 1; };
            button_down.OnButtonPress += delegate
            {
                if (id >= definition.Children.Count - 1) return;

                // Moves entry id down by taking it out and adding it back one place later. With
                // [A,B,C] and id 0, the result is [B,A,C].
                DefValueArray child = definition.Children[id];
                definition.Children.RemoveAt(id);
                definition.Children.Add(child, id + 1);

                Save();
                CreateControls();
            };


            // Rename is offered only for types that TypeCanRename accepts and only when the
            // entry's edit value is not true. The rename button fills column 3, which is otherwise
            // empty.
            if (TypeCanRename(definition.Children[id].GetString("type", "")) && !definition.Children[id].GetBool("edit", false))
            {
                Button button_rename = ButtonPresets.IconGreen(new ContentRectangle(0, 0, Data.MainData.Size_button, Data.MainData.Size_button, 1f), Data.MainData.Icon_select, Engine).Control;
                button_rename.Margin_local = new FloatSpace(Data.MainData.Margin_content, 0);
                grid.Transfer(button_rename, 3, 0, 1, 1);

                button_rename.OnButtonPress += delegate
                {
                    string currentName = GetName(definition.Children[id]);

                    // Renaming changes only the localized display name stored under the entry's
                    // key. The key itself and Defines stay as they are, and NameValid accepts any
                    // non-blank text.
                    ConfirmUI.Get(Data.Localization.GetGeneral("rename"), currentName, NameValid, delegate { }, (val) => { SetEntityName(definition.Children[id].Name, definition.Children[id].GetString("type", ""), val); Save(); CreateControls(); }, Engine);
                };
            }

            AddControl(grid);
        }

        /// <summary>
        /// Writes the new display name into the loaded localization tables, which GetName reads
        /// when the page is rebuilt. It also writes the name into the mod's language file for the
        /// current language, under Currency for currency entries and Entities otherwise.
        /// </summary>
        public void SetEntityName(string name, string type, string value)
        {
            DefValueArray language = GetLanguageDefinition(Header, Data.Localization.Language);
            DefValueArray entities = language.GetOrAddChild("Entities");

            if (type == "currency")
            {
                entities = language.GetOrAddChild("Currency");

                Data.Localization.Currency.AddOrReplaceValue(new DefValue(name, value));
            }
            else Data.Localization.Entities.AddOrReplaceValue(new DefValue(name, value));

            entities.AddOrReplaceValue(new DefValue(name, value));
            SaveLanguageDefinition(Header, language, Data.Localization.Language);
        }

        /// <summary>
        /// The path is the header path, then Localization, a separator and the language name, with
        /// no extension added. A missing file gives an empty array, so the first rename starts a
        /// new file.
        /// </summary>
        public static DefValueArray GetLanguageDefinition(IXVIRO.Data.ModHeader header, string language)
        {
            string lang_path = $"{header.Path}Localization{Path.DirectorySeparatorChar}{language}";

            DefValueArray data;
            if (File.Exists(lang_path))
            {
                data = DefValueParser.Get(lang_path);
            }
            else data = new DefValueArray();

            return data;
        }

        /// <summary>
        /// Creates the Localization folder on first use, then writes the whole language tree to the
        /// file for that language. trim is set on this writer but not on the one in Save.
        /// </summary>
        public static void SaveLanguageDefinition(IXVIRO.Data.ModHeader header, DefValueArray definition, string language)
        {
            if (!Directory.Exists(header.Path + "Localization"))
            {
                Directory.CreateDirectory(header.Path + "Localization");
            }

            string lang_path = $"{header.Path}Localization{Path.DirectorySeparatorChar}{language}";

            DefValueWriter writer = new DefValueWriter();
            writer.trim = true;
            writer.Write(definition);
            writer.Save(lang_path);
        }

        /// <summary>
        /// Types in this list get neither a rename button nor a localized title. Any other type,
        /// including ones not listed anywhere, can be renamed.
        /// </summary>
        private bool TypeCanRename(string type)
        {
            return type != "defaults" && type != "spritemassload" && type != "sprite" && type != "panel" && type != "texture" && type != "vehicle_graphics" && type != "model" && type != "mesh" && type != "company_logo" && type != "world_edit";
        }

        private bool NameValid(string name)
        {
            return name.Trim().Length > 0;
        }

        /// <summary>
        /// Removes the name from Defines before RemoveAt, because the predicate reads
        /// definition.Children[id].Name. After the removal that index would point at the next entry
        /// or past the end.
        /// </summary>
        private void RemoveDefinition(int id)
        {
            Header.Defines.Remove((n) => n == definition.Children[id].Name);

            definition.Children.RemoveAt(id);
            Save();
            CreateControls();
        }

        /// <summary>
        /// Writes the whole root back to its own file, then calls GenerateVariables on the header's
        /// variable set. This is the same set that was passed to the parser in the constructor.
        /// </summary>
        public void Save()
        {
            DefValueWriter writer = new DefValueWriter();
            writer.Write(definition);
            writer.Save(definition.File);

            definition.GenerateVariables(Header.GetVariables().Variables);
        }
    }
}
