/*
 * Builds the editing panel for a mod's header: a rename button, a Steam workshop button, icon and
 * banner images, a category dropdown, a version field and an ordered list of description blocks
 * that are either text or images. Each edit writes straight into the ModHeader and calls
 * Header.Save. Edits that change the structure (adding, deleting, moving or renaming entries) then
 * call CreateControls, which starts with Reset and adds every row again, so index-based handlers
 * are rebuilt. Further methods edit named numeric variables. Each variable is stored as four
 * sibling entries (name, name_min, name_max and name_int) and gets clamped default, min and max
 * editors.
 */
using Microsoft.Xna.Framework;
using Steamworks;
using IXVIRO.Data;
using IXVIRO.UI.MainMenu;
using PriraVio.DefReader;
using PriraVio.Utility;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using Grid = JALVOTRO.UI.Control.Grid;

namespace IXVIRO.UI.Modding
{
    public class ModHeaderEdit:ModEditTemplate
    {
        /// <summary>
        /// Private, so instances come only through Create; the whole panel is built here, in the
        /// constructor.
        /// </summary>
        private ModHeaderEdit(ModHeader header, ControlCollection parent, JALVOTRO.Engine.GameEngine engine) : base(header, parent, engine) 
        {
            CreateControls();
        }
        /// <summary>
        /// Returns the control collection rather than the editor itself; the editor stays reachable
        /// through the handlers it registers on those controls.
        /// </summary>
        public static IControl Create(ModHeader header, ControlCollection parent, JALVOTRO.Engine.GameEngine engine)
        {
            ModHeaderEdit result = new ModHeaderEdit(header, parent, engine);
            return result.Collection;
        }

        private void CreateControls()
        {
            // CreateControls runs again after every structural edit, so it starts with Reset
            // before adding the rows in this fixed top-to-bottom order.
            Reset();
            AddDescription(Localization.GetInfo("mod_edit_header"), LabelPresets.Color_main * 0.7f);
            AddSeparator();
            GetButtons();
            AddSeparator();
            // Each image row gets the header's getter and setter plus a size hint shown as text.
            AddImage(Header.GetIcon, Header.SetIcon, Localization.GetMods("mod_icon"), "300px x 300px");
            AddImage(Header.GetHeader, Header.SetHeader, Localization.GetMods("header_icon"), "1200px x 300px");
            AddSeparator();
            AddCategory();
            AddVersion();
            AddSeparator();
            AddDescription();
            AddSeparator();
            // Called once, after all rows have been added, on every rebuild.
            UpdateParent();
        }
        #region Category
        private void AddCategory()
        {
            // Dropdown ids 0 to 4 must stay in step with GetCurrentCategory and SelectCategory,
            // which map them to and from the stored category strings.
            GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);
            items.Add(new SimpleDropdownItem(0, Localization.GetInfrastructure("vehicles"), false));
            items.Add(new SimpleDropdownItem(1, Localization.GetMainMenu("feedback_balancing"), false));
            items.Add(new SimpleDropdownItem(2, Localization.GetMods("category_map"), false));
            items.Add(new SimpleDropdownItem(3, Localization.GetMainMenu("feedback_loc"), false));
            items.Add(new SimpleDropdownItem(4, Localization.GetMods("category_other"), false));
            // Built once per rebuild; the lambda below returns this same instance each time it is
            // asked.
            DropdownSettings _setting = new DropdownSettings(GetCurrentCategory, items, SelectCategory);

            AddDropdown(Localization.GetMods("category"), () => _setting);
        }
        private void AddVersion()
        {
            // The getter reads Header.Version_mod through a lambda, so the row shows the current
            // value rather than a copy.
            AddVersion(Localization.GetMods("version_mod"), () => Header.Version_mod, Header.SetVersion);
        }
        /// <summary>
        /// Reads only the first category string. For example, "map" gives 2, while "other" or any
        /// unrecognised string gives 4.
        /// </summary>
        private int GetCurrentCategory()
        {
            if (Header.Categories[0] == "vehicles")
                return 0;
            if (Header.Categories[0] == "balance")
                return 1;
            if (Header.Categories[0] == "map")
                return 2;
            if (Header.Categories[0] == "loc")
                return 3;
            return 4;
        }
        /// <summary>
        /// Replaces the whole category array with a one-element array. Id 4 and any unknown id fall
        /// to "other", which GetCurrentCategory maps back to 4, so the round trip is stable.
        /// </summary>
        private void SelectCategory(SimpleDropdownItem item)
        {
            switch (item.Id)
            {
                case 0: Header.SetCategories(new string[] { "vehicles" });break;
                case 1: Header.SetCategories(new string[] { "balance" }); break;
                case 2: Header.SetCategories(new string[] { "map" }); break;
                case 3: Header.SetCategories(new string[] { "loc" }); break;
                default: Header.SetCategories(new string[] { "other" }); break;
            }
        }
        #endregion
        #region Buttons
        /// <summary>
        /// Each button gets its own new auto-sized column, and width adds up each button's total
        /// width so the grid can be sized to fit its buttons and centred.
        /// </summary>
        private void GetButtons()
        {
            Grid _grid = new Grid(ContentRectangle.Zero, 1, 1, SizeType.Auto) { horizontal_alignment = HorizontalAlignment.Center };
            int width = 0;
            //RENAME
            var _button_rename = ButtonPresets.TextGreen(ContentRectangle.Zero, Localization.GetMods("rename_mod"),Engine);
            _button_rename.Control.vertical_alignment = VerticalAlignment.Center;
            // The button is as wide as its text plus Margin_content on both sides; the
            // one-argument Vector2 sets both X and Y to that value.
            _button_rename.Control.Size_local = new Vector2(_button_rename.Label.GetSizeText.X + MainData.Margin_content * 2);
            _button_rename.Control.Margin_local = new FloatSpace(MainData.Margin_content_items, 0);
            _grid.AddColumn(SizeType.Auto,1);
            // AddColumn appends a column, so Columns_count - 1 targets the column just added.
            _grid.Transfer(_button_rename.Control, _grid.Columns_count - 1, 0, 1, 1);
            width += (int)_button_rename.Control.Size_local_total.X;
            _button_rename.Control.OnButtonPress += Rename;
            //UPDATE
            string text = Localization.GetSteam(Header.UploadedToSteam() ? "update" : "add_to_workshop");
            var _button_update = ButtonPresets.TextGreen(ContentRectangle.Zero,text,Engine);
            _button_update.Control.vertical_alignment = VerticalAlignment.Center;
            _button_update.Control.Size_local = new Vector2(_button_update.Label.GetSizeText.X + MainData.Margin_content * 2);
            _button_update.Control.Margin_local = new FloatSpace(MainData.Margin_content_items, 0);
            _grid.AddColumn(SizeType.Auto, 1);
            _grid.Transfer(_button_update.Control, _grid.Columns_count - 1, 0, 1, 1);
            width += (int)_button_update.Control.Size_local_total.X;
            _button_update.Control.OnButtonPress += UpdateSteam;
            //SHOW
            if (Header.UploadedToSteam())
            {
                var _button_show = ButtonPresets.IconGreen(ContentRectangle.Zero, MainData.Icon_social_steam,Engine);
                _button_show.Control.vertical_alignment = VerticalAlignment.Center;
                _button_show.Control.Size_local = new Vector2(MainData.Size_button);
                _button_show.Control.Margin_local = new FloatSpace(MainData.Margin_content_items, 0);
                _button_show.Icon.Zoom_local = 0.25f;
                _grid.AddColumn(SizeType.Auto, 1);
                _grid.Transfer(_button_show.Control, _grid.Columns_count - 1, 0, 1, 1);
                width += (int)_button_show.Control.Size_local_total.X;
                // Opens the Steam overlay on the workshop page for Header.GetSteamID().
                _button_show.Control.OnButtonPress += () => SteamFriends.ActivateGameOverlayToWebPage("https://steamcommunity.com/sharedfiles/filedetails/?id=" + Header.GetSteamID());
            }
            // Width is the sum of the buttons' total widths; height is one button height.
            _grid.Size_local = new Vector2(width, MainData.Size_button);
            AddControl(_grid);
        }
        /// <summary>
        /// Checks UploadedToSteam when the button is pressed rather than relying on the label text,
        /// choosing between updating and a first upload.
        /// </summary>
        private void UpdateSteam()
        {
            if (Header.UploadedToSteam())
                ModsManager.UpdateModInSteam(Header);
            else
                ModsManager.UploadModToSteam(Header);
        }
        private void Rename()
        {
            // Opens a dialog prefilled with the current name and validated by ModsUI.NameValid.
            // Cancel does nothing; confirm calls Rename(string). The panel is not rebuilt
            // afterwards.
            ConfirmUI.Get(Localization.GetMods("rename_mod"), Header.GetName(false), ModsUI.NameValid, () => { }, Rename, Engine, description: Localization.GetInfo("mod_name"));
        }
        /// <summary>
        /// Receives the confirmed name from the dialog.
        /// </summary>
        private void Rename(string name)
        {
            Header.Rename(name);
        }
        #endregion
        #region Variables
        /// <summary>
        /// The variable list mixes each variable with its _min, _max and _int companions. The loop
        /// skips the companions so each variable gets exactly one block. A child named after the
        /// variable holds its display names per language. A missing _int counts as true, so the
        /// variable gets integer controls. GetOrAddValue creates min and max entries if they are
        /// absent.
        /// </summary>
        private void AddVariables()
        {
            AddHeader(Localization.GetMods("variables"));
            AddDescription(Localization.GetInfo("variables_mod"), LabelPresets.Color_main * 0.7f);
            AddSeparator();
            DefValueArray variables = Header.GetVariables();
            for (int i = 0; i < variables.Values.Count; i++)
            {
                if (!variables.Values[i].name.EndsWith("_min") && !variables.Values[i].name.EndsWith("_max") && !variables.Values[i].name.EndsWith("_int"))
                {
                    DefValueArray loc = variables.GetOrAddChild(variables.Values[i].name);
                    if (variables.GetBool(variables.Values[i].name + "_int", true))
                        AddIntegerControls(loc, variables.Values[i], variables.GetOrAddValue(variables.Values[i].name + "_min"), variables.GetOrAddValue(variables.Values[i].name + "_max"));
                    else
                        AddRealNumberControls(loc, variables.Values[i], variables.GetOrAddValue(variables.Values[i].name + "_min"), variables.GetOrAddValue(variables.Values[i].name + "_max"));
                }
            }
            AddVariableButtons();
        }
        private string GetString(DefValueArray loc, string name_default)
        {
            // Display-name fallback: the current UI language, then the header's language, then
            // "en", then name_default. For example, if only "en" exists, that text is used.
            return loc.GetValue(Localization.Language)?.value ?? loc.GetValue(Header.Language)?.value ?? loc.GetValue("en")?.value ?? name_default;
        }
        /// <summary>
        /// The default is clamped into [min, max]. Setting min above max raises max to match, and
        /// setting max below min lowers min, so Math.Clamp never gets min &gt; max. Example: min 0,
        /// max 100, default 50; setting max to -5 sets min to -5 and max to -5, and the default is
        /// clamped to -5.
        /// </summary>
        private void AddIntegerControls(DefValueArray loc, DefValue value, DefValue min, DefValue max)
        {
            // The title shows the localized display name, then the raw variable key.
            StartOutline(GetString(loc.GetOrAddChild("name"), value.name) + " - " + value.name, LabelPresets.Color_positive * 0.5f);
            //VALUE
            AddLongEdit(Localization.GetGeneral("default"), () => value.GetLong(), (val) =>
            {
                // Only the default is clamped here; the bounds stay unchanged.
                val = Math.Clamp(val, min.GetLong(), max.GetLong());
                value.value = val.ToString();
                Header.Save();
            });
            //MIN
            AddLongEdit(Localization.GetGeneral("min"), () => min.GetLong(), (val) =>
            {
                if (max.GetLong() < val)
                    max.value = val.ToString();
                min.value = val.ToString();
                // The default is clamped again after each bound change so it stays inside the new
                // range.
                val = Math.Clamp(value.GetLong(), min.GetLong(), max.GetLong());
                value.value = val.ToString();
                Header.Save();
            });
            //MAX
            AddLongEdit(Localization.GetGeneral("max"), () => max.GetLong(), (val) =>
            {
                if (min.GetLong() > val)
                    min.value = val.ToString();
                max.value = val.ToString();
                val = Math.Clamp(value.GetLong(), min.GetLong(), max.GetLong());
                value.value = val.ToString();
                Header.Save();
            });
            AddVariableControl(value.name);
            EndOutline();
            AddSpace();
        }
        /// <summary>
        /// Same rules as AddIntegerControls, using decimal values; each value is stored back as its
        /// ToString text.
        /// </summary>
        private void AddRealNumberControls(DefValueArray loc, DefValue value, DefValue min, DefValue max)
        {
            StartOutline(GetString(loc.GetOrAddChild("name"), value.name) + " - " + value.name, LabelPresets.Color_positive * 0.5f);
            //VALUE
            AddDecimalEdit(Localization.GetGeneral("default"), () => value.GetDecimal(), (val) =>
            {
                val = Math.Clamp(val, min.GetDecimal(), max.GetDecimal());
                value.value = val.ToString();
                Header.Save();
            });
            //MIN
            AddDecimalEdit(Localization.GetGeneral("min"), () => min.GetDecimal(), (val) =>
            {
                if (max.GetDecimal() < val)
                    max.value = val.ToString();
                min.value = val.ToString();
                val = Math.Clamp(value.GetDecimal(), min.GetDecimal(), max.GetDecimal());
                value.value = val.ToString();
                Header.Save();
            });
            //MAX
            AddDecimalEdit(Localization.GetGeneral("max"), () => max.GetDecimal(), (val) =>
            {
                if (min.GetDecimal() > val)
                    min.value = val.ToString();
                max.value = val.ToString();
                val = Math.Clamp(value.GetDecimal(), min.GetDecimal(), max.GetDecimal());
                value.value = val.ToString();
                Header.Save();
            });
            AddVariableControl(value.name);
            EndOutline();
            AddSpace();
        }
        /// <summary>
        /// Rename and delete buttons sit in the auto columns 1 and 2, and the weighted columns 0
        /// and 3 take the spare width on either side.
        /// </summary>
        private void AddVariableControl(string name)
        {
            Grid _grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button, 1), 4, 1, SizeType.Weight) { horizontal_alignment = HorizontalAlignment.Stretch };
            _grid.Margin_local = new FloatSpace(0, MainData.Margin_content, 0, 0);
            _grid.SetColumn(1, SizeType.Auto);
            _grid.SetColumn(2, SizeType.Auto);
            //RENAME
            var _button_rename = ButtonPresets.IconGreen(new ContentRectangle(0f,0,MainData.Size_button,MainData.Size_button,1),MainData.Icon_select, Engine).Control;
            _button_rename.Margin_local = new FloatSpace(MainData.Margin_content, 0);
            _grid.Transfer(_button_rename, column: 1);
            //DELETE
            var _button_delete = ButtonPresets.IconClose(new ContentRectangle(0f,0,MainData.Size_button,MainData.Size_button,1),MainData.Icon_trash, Engine).Control;
            _button_delete.Margin_local = new FloatSpace(MainData.Margin_content, 0);
            _grid.Transfer(_button_delete, column: 2);

            DefValueArray _variables = Header.GetVariables();
            _button_rename.OnButtonPress += () =>
            {
                // Renaming changes only the display name for the current UI language, never the
                // variable key; the validator rejects null or blank names.
                ConfirmUI.Get(Localization.GetMods("rename_variable"), GetString(_variables.GetOrAddChild(name).GetOrAddChild("name"), name), n => n != null && n.Trim().Length > 0, 
                    () => { }, n => 
                    { 
                        // The display name is stored under the current language code in the
                        // variable's "name" child, and the panel is rebuilt so the title updates.
                        _variables.GetOrAddChild(name).GetOrAddChild("name").AddOrReplaceValue(new DefValue(Localization.Language, n), true, true); 
                        Header.Save(); 
                        CreateControls(); 
                    }, Engine); ;
            };
            _button_delete.OnButtonPress += () =>
            {
                // Removes the variable, the three companion entries that AddInteger or
                // AddRealNumber created, and its display-name child, then saves and rebuilds.
                _variables.Values.Remove(v => v.name == name);
                _variables.Values.Remove(v => v.name == name + "_min");
                _variables.Values.Remove(v => v.name == name + "_max");
                _variables.Values.Remove(v => v.name == name + "_int");
                _variables.Children.Remove(v => v.Name == name);
                Header.Save();
                CreateControls();
            };
            AddControl(_grid);
        }
        /// <summary>
        /// The "I" button adds an integer variable and the "R" button adds a real-number variable;
        /// both open a naming dialog first.
        /// </summary>
        private void AddVariableButtons()
        {
            Grid _grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button, 1), 4, 1, SizeType.Weight) { horizontal_alignment = HorizontalAlignment.Stretch };
            _grid.SetColumn(1, SizeType.Auto);
            _grid.SetColumn(2, SizeType.Auto);
            //INTEGER
            var _button_integer = ButtonPresets.TextGreen(new ContentRectangle(0f, 0, MainData.Size_button, MainData.Size_button, 1), "I", Engine);
            _button_integer.Control.Margin_local = new FloatSpace(MainData.Margin_content, 0);
            _grid.Transfer(_button_integer.Control, column: 1);
            //REAL NUMBER
            var _button_real = ButtonPresets.TextGreen(new ContentRectangle(0f, 0, MainData.Size_button, MainData.Size_button, 1), "R", Engine);
            _button_real.Control.Margin_local = new FloatSpace(MainData.Margin_content, 0);
            _grid.Transfer(_button_real.Control, column: 2);

            _button_integer.Control.OnButtonPress += () => AddInteger();
            _button_real.Control.OnButtonPress += () => AddRealNumber();
            AddControl(_grid);
        }
        private void AddInteger()
        {
            ConfirmUI.Get(Localization.GetMods("add_integer"), "name", VariableValid, () => { }, AddInteger, Engine);
        }
        /// <summary>
        /// Trims the name, then rejects empty names and any name already in the list, companions
        /// included. For example, if "speed" exists, "speed_min" is refused.
        /// </summary>
        private bool VariableValid(string name)
        {
            name = name.Trim();
            if (name.Length <= 0)
                return false;
            if (Header.GetVariables().Values.Contains(val => val.name == name))
                return false;
            return true;
        }
        /// <summary>
        /// Checks for duplicates again after trimming; a duplicate returns without changes. A new
        /// variable starts at 0 with range 0 to 100, and _int is set to "true".
        /// </summary>
        private void AddInteger(string name)
        {
            name = name.Trim();
            DefValueArray var = Header.GetVariables();
            if (var.Values.Contains(val => val.name == name))
                return;
            var.Values.Add(new DefValue(name, "0"));
            var.Values.Add(new DefValue(name + "_min", "0"));
            var.Values.Add(new DefValue(name + "_max", "100"));
            var.Values.Add(new DefValue(name + "_int", "true"));
            Header.Save();
            CreateControls();
        }
        private void AddRealNumber()
        {
            ConfirmUI.Get(Localization.GetMods("add_real"), "name", VariableValid, () => { }, AddRealNumber, Engine);
        }
        /// <summary>
        /// Same as AddInteger except _int is "false", which sends the variable to the decimal
        /// editors.
        /// </summary>
        private void AddRealNumber(string name)
        {
            name = name.Trim();
            DefValueArray var = Header.GetVariables();
            if (var.Values.Contains(val => val.name == name))
                return;
            var.Values.Add(new DefValue(name, "0"));
            var.Values.Add(new DefValue(name + "_min", "0"));
            var.Values.Add(new DefValue(name + "_max", "100"));
            var.Values.Add(new DefValue(name + "_int", "false"));
            Header.Save();
            CreateControls();
        }
        #endregion
        #region Description
        /// <summary>
        /// Description blocks are shown in stored order. An entry named "text" gets a text editor,
        /// and any other name (images are added as "image") gets an image editor. The index i is
        /// passed on so the move and delete buttons act on that position.
        /// </summary>
        private void AddDescription()
        {
            AddHeader(Localization.GetMods("description"));
            AddSeparator();
            DefValueArray loc = Header.GetLanguageDescription();
            for (int i = 0; i < loc.Values.Count; i++)
            {
                if (loc.Values[i].name == "text")
                    AddText(loc.Values[i], i);
                else
                    AddImage(loc.Values[i], i);
            }
            AddDescriptionButtons();
        }
        /// <summary>
        /// Button layout matches the variable buttons: "A" adds a text block and the image icon
        /// adds an image block, each appended at the end.
        /// </summary>
        private void AddDescriptionButtons()
        {
            Grid _grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button, 1), 4, 1, SizeType.Weight) { horizontal_alignment = HorizontalAlignment.Stretch };
            _grid.SetColumn(1, SizeType.Auto);
            _grid.SetColumn(2, SizeType.Auto);
            //TEXT
            var _button_text = ButtonPresets.TextGreen(new ContentRectangle(0f, 0, MainData.Size_button, MainData.Size_button, 1), "A", Engine);
            _button_text.Control.Margin_local = new FloatSpace(MainData.Margin_content, 0);
            _grid.Transfer(_button_text.Control, column: 1);
            //IMAGE
            var _button_image = ButtonPresets.IconGreen(new ContentRectangle(0f, 0, MainData.Size_button, MainData.Size_button, 1), MainData.Icon_image, Engine);
            _button_image.Control.Margin_local = new FloatSpace(MainData.Margin_content, 0);
            _grid.Transfer(_button_image.Control, column: 2);
            

            _button_text.Control.OnButtonPress += () => AddText();
            _button_image.Control.OnButtonPress += () => AddImage();
            AddControl(_grid);
        }
        /// <summary>
        /// Appends an empty text block at the end, saves, and rebuilds so the new block gets its
        /// controls.
        /// </summary>
        private void AddText()
        {
            Header.GetLanguageDescription().Values.Add(new DefValue("text", ""));
            Header.Save();
            CreateControls();
        }
        private void AddText(DefValue value, int id)
        {
            StartOutline(Localization.GetMods("text"), LabelPresets.Color_positive * 0.5f);
            // Text edits save at once but do not rebuild, because the list's structure is
            // unchanged.
            AddDescription(() => value.value, (t) =>
            {
                value.value = t;
                Header.Save();
            });
            AddDescriptionControl(id);
            EndOutline();
            AddSpace();
        }
        /// <summary>
        /// The captured id stays valid because every move or delete rebuilds the panel with fresh
        /// indexes.
        /// </summary>
        private void AddDescriptionControl(int id)
        {
            Grid _grid = new Grid(new ContentRectangle(0,0, 0, MainData.Size_button, 1), 5, 1, SizeType.Weight) { horizontal_alignment = HorizontalAlignment.Stretch };
            _grid.Margin_local = new FloatSpace(0, MainData.Margin_content, 0, 0);
            _grid.SetColumn(1, SizeType.Auto);
            _grid.SetColumn(2, SizeType.Auto);
            _grid.SetColumn(3, SizeType.Auto);
            //UP
            var _button_up = ButtonPresets.IconBlack(new ContentRectangle(0f,0,MainData.Size_button,MainData.Size_button,1),MainData.Icon_up, Engine).Control;
            _button_up.Margin_local = new FloatSpace(MainData.Margin_content, 0);
            _grid.Transfer(_button_up, column: 1);
            //DOWN
            var _button_down = ButtonPresets.IconBlack(new ContentRectangle(0f,0,MainData.Size_button,MainData.Size_button,1),MainData.Icon_down, Engine).Control;
            _button_down.Margin_local = new FloatSpace(MainData.Margin_content, 0);
            _grid.Transfer(_button_down, column: 2);
            //DELETE
            var _button_delete = ButtonPresets.IconClose(new ContentRectangle(0f,0,MainData.Size_button,MainData.Size_button,1),MainData.Icon_trash, Engine).Control;
            _button_delete.Margin_local = new FloatSpace(MainData.Margin_content, 0);
            _grid.Transfer(_button_delete, column: 3);



            DefValueArray _loc = Header.GetLanguageDescription();
            _button_delete.OnButtonPress += () => 
            { 
                // Ignores an index outside the list before removing it.
                if (id < 0 || id>= _loc.Values.Count) return;
                _loc.Values.RemoveAt(id); 
                Header.Save(); 
                CreateControls(); 
            };
            // Re-evaluated on each update: the first block cannot move up and the last cannot move
            // down.
            _button_up.OnUpdate += () => _button_up.Enabled = id > 0;
            _button_up.OnButtonPress += () => 
            { 
                if (id <= 0) return;
                // Swaps with the previous block. Example: [A,B,C] with id 2 removes B to give
                // [A,C], then inserting B at 2 gives [A,C,B].
                DefValue val = _loc.Values[id-1];
                _loc.Values.RemoveAt(id-1);
                _loc.Values.Add(val, id); 
                Header.Save(); 
                CreateControls(); 
            };
            _button_down.OnUpdate += () => _button_down.Enabled = id < _loc.Values.Count - 1;
            _button_down.OnButtonPress += () => 
            { 
                if (id >= _loc.Values.Count - 1) return;
                // Swaps with the next block. Example: [A,B,C] with id 0 removes A to give [B,C],
                // then inserting A at 1 gives [B,A,C].
                DefValue val = _loc.Values[id];
                _loc.Values.RemoveAt(id);
                _loc.Values.Add(val, id + 1); 
                Header.Save(); 
                CreateControls(); 
            };
            AddControl(_grid);
        }
        /// <summary>
        /// Appends an empty image block at the end, saves and rebuilds.
        /// </summary>
        private void AddImage()
        {
            Header.GetLanguageDescription().Values.Add(new DefValue("image", ""));
            Header.Save();
            CreateControls();
        }
        private void AddImage(DefValue value, int id)
        {
            StartOutline(Localization.GetMods("image"), LabelPresets.Color_positive * 0.5f);
            // A new path is saved at once without a rebuild.
            AddDescriptionImage(() => value.value, (path) =>
            {
                value.value = path;
                Header.Save();
            });
            AddDescriptionControl(id);
            EndOutline();
            AddSpace();
        }
        #endregion
    }
}
