/*
 * Builds the rows of a mod definition editor, each bound to one named key of the DefValueArray
 * held in Definition. Every Add method lays out a two-column Grid, with a right-aligned name label
 * on the left and, on the right, an input, a formatted preview and a clear button, then hands the
 * row to Edit.AddControl, so rows appear in the order the methods are called. Edits write the key
 * through Definition.GetOrAddValue and call Edit.Save at once. The clear button removes the key
 * and saves, and per-frame OnUpdate handlers show that button only while Definition.ContainsValue
 * reports an override. Each row also has a hover tooltip comparing the modded value with the
 * original one.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using PriraVio.DefReader;
using PriraVio.Utility;
using System;
using System.IO;

namespace IXVIRO.UI.Modding
{
    public class ModEditTools
    {
        /// <summary>
        /// Editor that receives every built row; its Engine, Header and Save are used throughout to
        /// create controls, resolve mod-relative paths and persist each change.
        /// </summary>
        public ModDefineEdit Edit { get; private set; }
        /// <summary>
        /// Key/value store being edited; a key's presence means the mod overrides the original
        /// value, and its absence means the original applies.
        /// </summary>
        public DefValueArray Definition { get; private set; }

        /// <summary>
        /// Both references are stored as given and shared by every row built afterwards, so all
        /// rows of one instance write into the same definition.
        /// </summary>
        public ModEditTools(ModDefineEdit edit, DefValueArray definition)
        {
            Edit = edit;
            Definition = definition;
        }

        /// <summary>
        /// Adds a single centred green text button with no definition binding; the action runs on
        /// each press.
        /// </summary>
        public void AddButton(string name, Action action)
        {
            var _button = ButtonPresets.TextGreen(new ContentRectangle(0, 0, 400, MainData.Size_button), name, Edit.Engine).Control;
            _button.horizontal_alignment = HorizontalAlignment.Center;
            _button.OnButtonPress += action;
            Edit.AddControl(_button);
        }

        /// <summary>
        /// Shared builder for dropdown rows. The caller supplies the settings (items, current-index
        /// getter, selection callback), the unmodified value as text, and a formatter that turns an
        /// item's text into what the preview and tooltip show.
        /// </summary>
        public void AddDropdown(string name, string tooltip, DropdownSettings settings, string original, Func<string, string> format, int width = 200)
        {
            settings.type = 0;
            // Lists of ten or more items get a search box, so the country list gets one while the
            // two-item true/false list never does.
            if(settings.Items.Count >= 10)
            {
                settings.search = true;
            }

            // Two weighted columns in one row: column 0 holds the label, column 1 stacks the
            // dropdown, preview and clear button, which are positioned by explicit Location_local
            // values.
            var _grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button), 2, 1, SizeType.Weight);
            _grid.horizontal_alignment = HorizontalAlignment.Stretch;
            _grid.mouse_pass = false;
            // The tooltip is rebuilt each time the event fires, so it reads the selection at that
            // moment rather than at creation time.
            _grid.OnMouseStillTime += () =>
            {
                var _tooltip = TooltipPreset.Get(name, Edit.Engine);
                _tooltip.AddDescription(tooltip);
                _tooltip.AddSeparator();
                // The modded line formats the item at the index from get_current, so that getter
                // must return an index inside Items.
                _tooltip.AddStatsLine(Localization.GetMods("mod_variable"), format(settings.Items[settings.get_current()].Text));
                _tooltip.AddStatsLine(Localization.GetMods("current_variable"), format(original));
                _tooltip.AddToControlAbove(_grid);
            };

            var _label = LabelPresets.GetDefault(name, Edit.Engine, LabelPresets.Color_main * 0.7f);
            _label.horizontal_alignment = HorizontalAlignment.Right;
            _label.Margin_local = new(MainData.Margin_content);
            _grid.Transfer(_label, 0, 0);

            // The factory lambda hands the same settings object back on every call, so the
            // dropdown and this row share one selection state.
            var _button = ButtonPresets.DropdownBlack(new(0, 0, width, 0), () => { return settings; }, Edit.Engine);
            _button.horizontal_alignment = HorizontalAlignment.Left;
            _button.vertical_alignment = VerticalAlignment.Stretch;
            // The right margin of 200 keeps the dropdown clear of the preview and clear button
            // that sit further right in the same cell.
            _button.Margin_local = new(MainData.Margin_content, 0, 200, 0);
            _grid.Transfer(_button, 1, 0);

            // This starting X is replaced below once the preview text size is known; only the size
            // and top alignment from here persist.
            var _button_clear = ButtonPresets.IconClose(new(_button.Size_local.X + MainData.Margin_content, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_close, Edit.Engine).Control;
            _button_clear.vertical_alignment = VerticalAlignment.Top;
            _button_clear.Margin_local = new(MainData.Margin_content);
            _grid.Transfer(_button_clear, 1, 0);

            var _preview = LabelPresets.GetBold(name, Edit.Engine, LabelPresets.Color_main * 0.75f);
            _grid.Transfer(_preview, 1, 0);

            // Layout runs after the preview text is set, because both offsets depend on measured
            // widths. For example, with a Margin_content of 5, a 200-wide button and 60-wide
            // preview text, the preview goes to X 220 and the clear button to 200 + 60 + 25 = 285.
            _preview.Text = format(settings.Items[settings.get_current()].Text);
            _preview.Location_local = new(_button.Size_local.X + MainData.Margin_content * 4 , 0);
            _button_clear.Location_local = new(_button.Size_local.X + _preview.GetSizeText.X + MainData.Margin_content * 5, 0);

            // Removing the key makes the settings getter fall back to the original value, so the
            // dropdown returns to the original choice without being set directly.
            _button_clear.OnButtonPress += () =>
            {
                Definition.RemoveValue(name);
                Edit.Save();
            };

            // Recomputed on every update because the selection and the key's presence can change
            // through the dropdown callback or the clear button at any time; the clear button
            // moves with the preview's width.
            _button.OnUpdate += () =>
            {
                _preview.Text = format(settings.Items[settings.get_current()].Text);
                _button_clear.Location_local = new(_button.Size_local.X + _preview.GetSizeText.X + MainData.Margin_content * 5, 0);

                // The clear button is both disabled and made fully transparent, so it cannot be
                // clicked and is not seen while nothing is overridden.
                if (Definition.ContainsValue(name))
                {
                    _button_clear.Enabled = true;
                    _button_clear.Opacity = 1;
                }
                else
                {
                    _button_clear.Enabled = false;
                    _button_clear.Opacity = 0;
                }
            };

            Edit.AddControl(_grid);
        }

        /// <summary>
        /// Offers every country of the main scene as a dropdown item and stores the chosen
        /// country's ISO3166_1 code under the key.
        /// </summary>
        public void AddCountry(string name, string tooltip, string original)
        {
            // The main scene is cast to the game scene, whose country data the items, lookup and
            // formatting all read.
            var _scene = Edit.Engine.Main_scene as GameWorld.GameScene;
            // Country data is loaded on demand when Country_names is still null, before Countries
            // is read below.
            if (_scene.Country_names == null)
            {
                _scene.LoadDefaultData();
            }

            // Item ids are array indices and item texts are ISO codes, so an index from GetCurrent
            // selects the matching item directly.
            var _items = new GrowArray<SimpleDropdownItem>(_scene.Countries.Length);
            for (int i = 0; i < _scene.Countries.Length; i++)
            {
                _items.Add(new SimpleDropdownItem(i, _scene.Countries[i].ISO3166_1));
            }

            // The current-index getter runs on each read, so after a clear or an external edit the
            // dropdown follows the stored code or the original.
            var _settings = new DropdownSettings(() => { return GetCurrent(name, original); }, _items,
                (item) =>
                {
                    // The item's text, the ISO code, is what gets stored, not its index, so the
                    // saved value does not depend on country order.
                    Definition.GetOrAddValue(name).value = item.Text;
                    Edit.Save();
                });

            AddDropdown(name, tooltip, _settings, original, GetCountryString);
        }

        /// <summary>
        /// Resolves the stored code, or the original when the key is absent, to its index in
        /// Countries. An unknown code yields 0, selecting the first country.
        /// </summary>
        private int GetCurrent(string name, string original)
        {
            // The parameter is reused to hold the resolved code rather than the key name.
            name = Definition.GetString(name, original);
            
            var _scene = Edit.Engine.Main_scene as GameWorld.GameScene;
            for (int i = 0; i < _scene.Countries.Length; i++)
            {
                if (_scene.Countries[i].ISO3166_1 == name)
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Formats a code as its country name in the current language; a code with no matching
        /// country is returned unchanged for display.
        /// </summary>
        private string GetCountryString(string value)
        {
            var _scene = Edit.Engine.Main_scene as GameWorld.GameScene;
            for (int i = 0; i < _scene.Countries.Length; i++)
            {
                if (_scene.Countries[i].ISO3166_1 == value)
                {
                    return _scene.Countries[i].Name.GetTranslation(Localization.Language);
                }
            }
            return value;
        }

        /// <summary>
        /// Boolean row shown as a two-item dropdown; item ids 0 and 1 line up with the false/true
        /// mapping in the getter below.
        /// </summary>
        public void AddValue(string name, string tooltip, bool original)
        {
            var _items = new GrowArray<SimpleDropdownItem>(2);
            _items.Add(new SimpleDropdownItem(0, "false"));
            _items.Add(new SimpleDropdownItem(1, "true"));

            // The getter maps the stored or original bool to 1 or 0, which are also the item
            // positions, so true selects the second item.
            var _settings = new DropdownSettings(() => { return Definition.GetBool(name, original) ? 1 : 0 ; }, _items,
                (item) =>
                {
                    // Stores bool.ToString of the choice, so the saved text is "True" or "False",
                    // not the lower-case item labels.
                    Definition.GetOrAddValue(name).value = (item.Id == 1).ToString();
                    Edit.Save();
                });

            // The original is passed as "True" or "False" for the tooltip; GetBoolString accepts
            // either case because bool.TryParse ignores case.
            AddDropdown(name, tooltip, _settings, original.ToString(), GetBoolString);
        }

        /// <summary>
        /// Shows the localized enable or disable word; text that does not parse as a bool is shown
        /// as disable.
        /// </summary>
        private string GetBoolString(string value)
        {
            if(bool.TryParse(value, out var _result))
            {
                return Localization.GetGeneral(_result ? "enable" : "disable");
            }
            return Localization.GetGeneral("disable");
        }

        /// <summary>
        /// Delegates image rows to the editor with a getter and setter bound to this key. The size
        /// hint reads width x height of the original sprite, or is null when there is no original.
        /// </summary>
        public void AddImage(string name, string name_preview, JALVOTRO.UI.ISpriteUI original)
        {
            Edit.AddImage(
                (engine) => { return GetImage(name, original); },
                (path, engine) =>
                {
                    SetImage(name, path);
                },
                name_preview, original == null ? null : StrConversions.CleanNumber(original.Width) + " x " + StrConversions.CleanNumber(original.Height));
        }

        /// <summary>
        /// Stored paths are relative to the mod folder in Edit.Header.Path. A missing key or a file
        /// that no longer exists shows the original sprite, or the close icon when there is none.
        /// </summary>
        private JALVOTRO.UI.ISpriteUI GetImage(string name, JALVOTRO.UI.ISpriteUI original)
        {
            var _path = Definition.GetPathString(name, null);
            if (_path == null || !File.Exists(Edit.Header.Path + _path))
            {
                return original ?? MainData.Icon_close;
            }

            return Edit.Header.TryGetImage(_path, Edit.Engine);
        }
        /// <summary>
        /// Files already inside the mod folder are stored as paths relative to it. For example, a
        /// header path of mods/x/ and a chosen mods/x/img/a.png store img/a.png. Other files are
        /// first written into the mod as a PNG.
        /// </summary>
        protected void SetImage(string name, string path)
        {
            // Only this branch avoids copying; it saves and returns without raising the reload
            // flag set below.
            if (path.Contains(Edit.Header.Path))
            {
                Definition.GetOrAddValue(name).value = path.Replace(Edit.Header.Path, "");
                Edit.Save();
                return;
            }

            var _data = new JALVOTRO.Drawing.TextureData(path);
            // The copy is named after the definition and placed beside its file, so a second
            // import for the same definition writes to the same PNG path.
            path = Path.GetDirectoryName(Definition.File) + Path.DirectorySeparatorChar + Definition.Name + ".png";
            _data.SavePng(path);
            new JALVOTRO.Engine.GameSprite(path, path, "main_atlas", Microsoft.Xna.Framework.Vector2.Zero, Edit.Engine);

            // The new path is made relative in the same way as above, by removing the header path
            // prefix.
            Definition.GetOrAddValue(name).value = path.Replace(Edit.Header.Path, "");
            // The mods UI reload flag is raised only for imported files, after the new sprite has
            // been created from the saved PNG.
            MainMenu.ModsUI.reload_ui = true;
            Edit.Save();
        }

        /// <summary>
        /// Free-text row. _current is captured by every closure below and is the value that the
        /// preview and tooltip format.
        /// </summary>
        public void AddValue(string name, string tooltip, string original, Func<string, string> format)
        {
            // Starts from the stored value or the original, so an unmodded key shows the original
            // text in the box.
            var _current = Definition.GetString(name, original);

            var _grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button), 2, 1, SizeType.Weight);
            _grid.horizontal_alignment = HorizontalAlignment.Stretch;
            _grid.mouse_pass = false;
            _grid.OnMouseStillTime += () =>
            {
                var _tooltip = TooltipPreset.Get(name, Edit.Engine);
                _tooltip.AddDescription(tooltip);
                _tooltip.AddSeparator();
                _tooltip.AddStatsLine(Localization.GetMods("mod_variable"), format(_current));
                _tooltip.AddStatsLine(Localization.GetMods("current_variable"), format(original));
                _tooltip.AddToControlAbove(_grid);
            };

            var _label = LabelPresets.GetDefault(name, Edit.Engine, LabelPresets.Color_main * 0.7f);
            _label.horizontal_alignment = HorizontalAlignment.Right;
            _label.Margin_local = new(MainData.Margin_content);
            _grid.Transfer(_label, 0, 0);

            var _text = TextBlockPresets.Get(_current, Edit.Engine, true);
            _text.horizontal_alignment = HorizontalAlignment.Left;
            _text.vertical_alignment = VerticalAlignment.Center;
            _text.Margin_local = new(MainData.Margin_content, 0, 200, 0);
            // Input is limited to 100 characters; the colour row below uses 20.
            _text.character_limit = 100;
            _grid.Transfer(_text, 1, 0);

            var _button_clear = ButtonPresets.IconClose(new(_text.GetSizeText.X + MainData.Margin_content, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_close, Edit.Engine).Control;
            _button_clear.vertical_alignment = VerticalAlignment.Top;
            _button_clear.Margin_local = new(MainData.Margin_content);
            _grid.Transfer(_button_clear, 1, 0);

            // Overridden keys turn the text positive-coloured and show the clear button; otherwise
            // the text uses the stats colour and the button is hidden and disabled.
            _text.OnUpdate += () =>
            {
                if (Definition.ContainsValue(name))
                {
                    _text.Color = LabelPresets.Color_positive;
                    _button_clear.Enabled = true;
                    _button_clear.Opacity = 1;
                }
                else
                {
                    _text.Color = LabelPresets.Color_stats;
                    _button_clear.Enabled = false;
                    _button_clear.Opacity = 0;
                }
            };

            var _preview = LabelPresets.GetBold(name, Edit.Engine, LabelPresets.Color_main * 0.75f);
            _grid.Transfer(_preview, 1, 0);

            _preview.Text = format(_current);
            _preview.Location_local = new(_text.GetSizeText.X + MainData.Margin_content * 4, 0);
            _button_clear.Location_local = new(_text.GetSizeText.X + _preview.GetSizeText.X + MainData.Margin_content * 5, 0);

            // This handler only tracks the box's text locally; the definition is written and saved
            // only in OnTypedTextChange.
            _text.OnTextChange += () =>
            {
                _current = _text.Text;
            };
            _text.OnTypedTextChange += () =>
            {
                // Each typed change writes and saves at once, so typing one character at a time
                // causes one save per change.
                Definition.GetOrAddValue(name).value = _text.Text;
                _current = _text.Text;
                Edit.Save();
            };
            _button_clear.OnButtonPress += () =>
            {
                // The box and _current are reset to the original before the key is removed, so the
                // preview and tooltip show the original straight away.
                _text.Text = _current = original;
                Definition.RemoveValue(name);
                Edit.Save();
            };

            // A second OnUpdate handler redoes the preview text and layout every frame, since the
            // text width changes as the user types.
            _text.OnUpdate += () =>
            {
                _preview.Text = format(_current);
                _preview.Location_local = new(_text.GetSizeText.X + MainData.Margin_content * 4, 0);
                _button_clear.Location_local = new(_text.GetSizeText.X + _preview.GetSizeText.X + MainData.Margin_content * 5, 0);
            };

            Edit.AddControl(_grid);
        }

        /// <summary>
        /// Colour row edited as hex text; the preview is a ship icon tinted with the colour that
        /// the definition currently resolves to.
        /// </summary>
        public void AddValue(string name, string tooltip, Color original)
        {
            // The original colour is turned into hex with GetHex, so an unmodded key shows the
            // original hex in the box.
            var _current = Definition.GetString(name, original.GetHex());

            var _grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button), 2, 1, SizeType.Weight);
            _grid.horizontal_alignment = HorizontalAlignment.Stretch;
            _grid.mouse_pass = false;
            _grid.OnMouseStillTime += () =>
            {
                var _tooltip = TooltipPreset.Get(name, Edit.Engine);
                _tooltip.AddDescription(tooltip);
                _tooltip.AddSeparator();

                // The modded line shows the raw text typed so far, while its tint is refreshed
                // every frame from the resolved colour.
                var _mod = _tooltip.AddStatsLine(Localization.GetMods("mod_variable"), _current);
                var _orig = _tooltip.AddStatsLine(Localization.GetMods("current_variable"), original.GetHex());
                _tooltip.AddToControlAbove(_grid);
                // The original line is tinted with the original colour itself, so both lines
                // display their colour.
                _orig.Color = original;
                _tooltip.Main_control.OnUpdate += () =>
                {
                    _mod.Color = JALVOTRO.Utility.DefValueArrayUtility.GetColor(Definition, name, original);
                };
            };

            var _label = LabelPresets.GetDefault(name, Edit.Engine, LabelPresets.Color_main * 0.7f);
            _label.horizontal_alignment = HorizontalAlignment.Right;
            _label.Margin_local = new(MainData.Margin_content);
            _grid.Transfer(_label, 0, 0);

            var _text = TextBlockPresets.Get(_current, Edit.Engine, true);
            _text.horizontal_alignment = HorizontalAlignment.Left;
            _text.vertical_alignment = VerticalAlignment.Center;
            _text.Margin_local = new(MainData.Margin_content, 0, 200, 0);
            // Limited to 20 characters, enough for a hex colour code.
            _text.character_limit = 20;
            _grid.Transfer(_text, 1, 0);

            var _button_clear = ButtonPresets.IconClose(new(_text.GetSizeText.X + MainData.Margin_content, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_close, Edit.Engine).Control;
            _button_clear.vertical_alignment = VerticalAlignment.Top;
            _button_clear.Margin_local = new(MainData.Margin_content);
            _grid.Transfer(_button_clear, 1, 0);

            _text.OnUpdate += () =>
            {
                if (Definition.ContainsValue(name))
                {
                    _text.Color = LabelPresets.Color_positive;
                    _button_clear.Enabled = true;
                    _button_clear.Opacity = 1;
                }
                else
                {
                    _text.Color = LabelPresets.Color_stats;
                    _button_clear.Enabled = false;
                    _button_clear.Opacity = 0;
                }
            };

            var _preview = new Image(MainData.Icon_ship_a);
            _preview.vertical_alignment = VerticalAlignment.Top;
            // The tint comes from DefValueArrayUtility.GetColor with the original as fallback, so
            // an unset key shows the original colour.
            _preview.Color = JALVOTRO.Utility.DefValueArrayUtility.GetColor(Definition, name, original);
            _grid.Transfer(_preview, 1, 0);

            _preview.Location_local = new(_text.GetSizeText.X + MainData.Margin_content * 2, 0);
            // Image rows use the icon's total size and smaller multipliers of Margin_content (2
            // and 3) than text previews (4 and 5).
            _button_clear.Location_local = new(_text.GetSizeText.X + _preview.Size_local_total.X + MainData.Margin_content * 3, 0);

            // Layout is refreshed here, on text change, instead of in an OnUpdate handler as in
            // the string row.
            _text.OnTextChange += () =>
            {
                _current = _text.Text;
                _preview.Location_local = new(_text.GetSizeText.X + MainData.Margin_content * 2, 0);
                _button_clear.Location_local = new(_text.GetSizeText.X + _preview.Size_local_total.X + MainData.Margin_content * 3, 0);
            };
            _text.OnTypedTextChange += () =>
            {
                Definition.GetOrAddValue(name).value = _text.Text;
                _current = _text.Text;
                Edit.Save();
                // The tint is recomputed only after saving, so the icon changes on each typed edit
                // but not for edits that do not pass through this handler.
                _preview.Color = JALVOTRO.Utility.DefValueArrayUtility.GetColor(Definition, name, original);
            };
            _button_clear.OnButtonPress += () =>
            {
                _text.Text = _current = original.GetHex();
                Definition.RemoveValue(name);
                Edit.Save();
                // After removal the tint falls back to the original colour through GetColor.
                _preview.Color = JALVOTRO.Utility.DefValueArrayUtility.GetColor(Definition, name, original);
            };

            Edit.AddControl(_grid);
        }

        /// <summary>
        /// Integer row whose text may be an equation; EquationParser.GetInt evaluates it against
        /// Definition.Variables, and the preview shows the result.
        /// </summary>
        public void AddValue(string name, string tooltip, int min, int max, int original)
        {
            var _current = Definition.GetString(name, original.ToString());

            var _grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button), 2, 1, SizeType.Weight);
            _grid.horizontal_alignment = HorizontalAlignment.Stretch;
            _grid.mouse_pass = false;
            _grid.OnMouseStillTime += () =>
            {
                var _tooltip = TooltipPreset.Get(name, Edit.Engine);
                _tooltip.AddDescription(tooltip);
                _tooltip.AddSeparator();
                // Passed as a function, so the tooltip line reevaluates _current while it is open.
                _tooltip.AddStatsLine(Localization.GetMods("mod_variable"), () => { return StrConversions.CleanNumber(EquationParser.GetInt(_current, Definition.Variables)); });
                _tooltip.AddStatsLine(Localization.GetMods("current_variable"), StrConversions.CleanNumber(original));
                // int.MinValue and int.MaxValue mean no bound and hide the line; min and max are
                // used only by this tooltip in this method.
                if (min != int.MinValue)
                {
                    _tooltip.AddStatsLine(Localization.GetGeneral("min"), StrConversions.CleanNumber(min));
                }
                if (max != int.MaxValue)
                {
                    _tooltip.AddStatsLine(Localization.GetGeneral("max"), StrConversions.CleanNumber(max));
                }
                _tooltip.AddToControlAbove(_grid);
            };

            var _label = LabelPresets.GetDefault(name, Edit.Engine, LabelPresets.Color_main * 0.7f);
            _label.horizontal_alignment = HorizontalAlignment.Right;
            _label.Margin_local = new(MainData.Margin_content);
            _grid.Transfer(_label, 0, 0);

            var _text = TextBlockPresets.Get(_current, Edit.Engine, true);
            _text.horizontal_alignment = HorizontalAlignment.Left;
            _text.vertical_alignment = VerticalAlignment.Center;
            _text.Margin_local = new(MainData.Margin_content, 0, 200, 0);
            _text.character_limit = 100;
            _grid.Transfer(_text, 1, 0);

            var _button_clear = ButtonPresets.IconClose(new(_text.GetSizeText.X + MainData.Margin_content, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_close, Edit.Engine).Control;
            _button_clear.vertical_alignment = VerticalAlignment.Top;
            _button_clear.Margin_local = new(MainData.Margin_content);
            _grid.Transfer(_button_clear, 1, 0);

            _text.OnUpdate += () =>
            {
                if (Definition.ContainsValue(name))
                {
                    _text.Color = LabelPresets.Color_positive;
                    _button_clear.Enabled = true;
                    _button_clear.Opacity = 1;
                }
                else
                {
                    _text.Color = LabelPresets.Color_stats;
                    _button_clear.Enabled = false;
                    _button_clear.Opacity = 0;
                }
            };

            var _preview = LabelPresets.GetBold(name, Edit.Engine, LabelPresets.Color_main * 0.75f);
            _grid.Transfer(_preview, 1, 0);

            // The preview shows the evaluated number, not the raw text. For example, text that
            // evaluates to 12 previews as 12 even when the box holds an expression.
            _preview.Text = StrConversions.CleanNumber(EquationParser.GetInt(_current, Definition.Variables));
            _preview.Location_local = new(_text.GetSizeText.X + MainData.Margin_content * 4, 0);
            _button_clear.Location_local = new(_text.GetSizeText.X + _preview.GetSizeText.X + MainData.Margin_content * 5, 0);

            _text.OnTextChange += () =>
            {
                _current = _text.Text;
                // The preview is re-evaluated on every text change, before the key is written, so
                // it tracks unsaved input.
                _preview.Text = StrConversions.CleanNumber(EquationParser.GetInt(_current, Definition.Variables));
                _preview.Location_local = new(_text.GetSizeText.X + MainData.Margin_content * 4, 0);
                _button_clear.Location_local = new(_text.GetSizeText.X + _preview.GetSizeText.X + MainData.Margin_content * 5, 0);
            };
            _text.OnTypedTextChange += () =>
            {
                Definition.GetOrAddValue(name).value = _text.Text;
                _current = _text.Text;
                Edit.Save();
            };
            _button_clear.OnButtonPress += () =>
            {
                // The original integer's ToString becomes both the box text and _current.
                _text.Text = _current = original.ToString();
                Definition.RemoveValue(name);
                Edit.Save();
            };

            Edit.AddControl(_grid);
        }

        /// <summary>
        /// Money row. With add_cents the stored and typed value is in whole units and display
        /// multiplies by 100; without it values are displayed as given.
        /// </summary>
        public void AddWealth(string name, string tooltip, long min, long max, long original, bool add_cents = true)
        {
            var _grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button), 2, 1, SizeType.Weight);
            _grid.horizontal_alignment = HorizontalAlignment.Stretch;
            _grid.mouse_pass = false;
            if (add_cents)
            {
                // Integer division drops the remainder. For example, an original of 12345 becomes
                // 123 and is shown as the balance of 12300.
                original = original / 100;
            }
            // The fallback text is the already divided original, so the box matches the units the
            // user types in.
            var _current = Definition.GetString(name, original.ToString());
            // All balances in this row use the dollar currency entry from MainData.
            var _c = MainData.GetCurrecy("currency_dollar");
            _grid.OnMouseStillTime += () =>
            {
                var _tooltip = TooltipPreset.Get(name, Edit.Engine);
                _tooltip.AddDescription(tooltip);
                _tooltip.AddSeparator();
                if (add_cents)
                {
                    // Typed text is evaluated as a long against Definition.Variables and
                    // multiplied back by 100 before GetBalance formats it.
                    _tooltip.AddStatsLine(Localization.GetMods("mod_variable"), () => { return StrConversions.GetBalance(EquationParser.GetLong(_current, Definition.Variables) * 100, _c, false); });
                    _tooltip.AddStatsLine(Localization.GetMods("current_variable"), StrConversions.GetBalance(original * 100, _c, false));
                    // long.MinValue and long.MaxValue mean no bound. When add_cents is set, min
                    // and max are multiplied by 100 but were never divided, unlike the original.
                    if (min != long.MinValue)
                    {
                        _tooltip.AddStatsLine(Localization.GetGeneral("min"), StrConversions.GetBalance(min * 100, _c, false));
                    }
                    if (max != long.MaxValue)
                    {
                        _tooltip.AddStatsLine(Localization.GetGeneral("max"), StrConversions.GetBalance(max * 100, _c, false));
                    }
                }
                else
                {
                    _tooltip.AddStatsLine(Localization.GetMods("mod_variable"), () => { return StrConversions.GetBalance(EquationParser.GetLong(_current, Definition.Variables), _c, false); });
                    _tooltip.AddStatsLine(Localization.GetMods("current_variable"), StrConversions.GetBalance(original, _c, false));
                    if (min != long.MinValue)
                    {
                        _tooltip.AddStatsLine(Localization.GetGeneral("min"), StrConversions.GetBalance(min, _c, false));
                    }
                    if (max != long.MaxValue)
                    {
                        _tooltip.AddStatsLine(Localization.GetGeneral("max"), StrConversions.GetBalance(max, _c, false));
                    }
                }
                _tooltip.AddToControlAbove(_grid);
            };

            var _label = LabelPresets.GetDefault(name, Edit.Engine, LabelPresets.Color_main * 0.7f);
            _label.horizontal_alignment = HorizontalAlignment.Right;
            _label.Margin_local = new(MainData.Margin_content);
            _grid.Transfer(_label, 0, 0);

            var _text = TextBlockPresets.Get(_current, Edit.Engine, true);
            _text.horizontal_alignment = HorizontalAlignment.Left;
            _text.vertical_alignment = VerticalAlignment.Center;
            _text.Margin_local = new(MainData.Margin_content, 0, 200, 0);
            _text.character_limit = 100;
            _grid.Transfer(_text, 1, 0);

            var _button_clear = ButtonPresets.IconClose(new(_text.GetSizeText.X + MainData.Margin_content, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_close, Edit.Engine).Control;
            _button_clear.vertical_alignment = VerticalAlignment.Top;
            _button_clear.Margin_local = new(MainData.Margin_content);
            _grid.Transfer(_button_clear, 1, 0);

            _text.OnUpdate += () =>
            {
                if (Definition.ContainsValue(name))
                {
                    _text.Color = LabelPresets.Color_positive;
                    _button_clear.Enabled = true;
                    _button_clear.Opacity = 1;
                }
                else
                {
                    _text.Color = LabelPresets.Color_stats;
                    _button_clear.Enabled = false;
                    _button_clear.Opacity = 0;
                }
            };

            var _preview = LabelPresets.GetBold(name, Edit.Engine, LabelPresets.Color_main * 0.75f);
            _grid.Transfer(_preview, 1, 0);

            // Same scaling rule as the tooltip: the evaluated value is multiplied by 100 only when
            // add_cents is set.
            _preview.Text = add_cents ? StrConversions.GetBalance(EquationParser.GetLong(_current, Definition.Variables) * 100, _c, false) : StrConversions.GetBalance(EquationParser.GetLong(_current, Definition.Variables), _c, false);
            _preview.Location_local = new(_text.GetSizeText.X + MainData.Margin_content * 4, 0);
            _button_clear.Location_local = new(_text.GetSizeText.X + _preview.GetSizeText.X + MainData.Margin_content * 5, 0);

            _text.OnTextChange += () =>
            {
                _current = _text.Text;
                _preview.Text = add_cents ? StrConversions.GetBalance(EquationParser.GetLong(_current, Definition.Variables) * 100, _c, false) : StrConversions.GetBalance(EquationParser.GetLong(_current, Definition.Variables), _c, false);
                _preview.Location_local = new(_text.GetSizeText.X + MainData.Margin_content * 4, 0);
                _button_clear.Location_local = new(_text.GetSizeText.X + _preview.GetSizeText.X + MainData.Margin_content * 5, 0);
            };
            _text.OnTypedTextChange += () =>
            {
                Definition.GetOrAddValue(name).value = _text.Text;
                _current = _text.Text;
                Edit.Save();
            };
            _button_clear.OnButtonPress += () =>
            {
                // Resets to the divided original, so after a clear the box shows whole units
                // again.
                _text.Text = _current = original.ToString();
                Definition.RemoveValue(name);
                Edit.Save();
            };

            Edit.AddControl(_grid);
        }

        /// <summary>
        /// Decimal row, shown either as a percentage through a float conversion, or as a number
        /// with as many decimals as the value itself has.
        /// </summary>
        public void AddValue(string name, string tooltip, decimal min, decimal max, decimal original, bool percent = false)
        {
            var _current = Definition.GetString(name, original.ToString());

            var _grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button), 2, 1, SizeType.Weight);
            _grid.horizontal_alignment = HorizontalAlignment.Stretch;
            _grid.mouse_pass = false;
            _grid.OnMouseStillTime += () =>
            {
                var _tooltip = TooltipPreset.Get(name, Edit.Engine);
                _tooltip.AddDescription(tooltip);
                _tooltip.AddSeparator();
                if (percent)
                {
                    // Percent mode converts the evaluated decimal to float before
                    // StrConversions.Percent formats it.
                    _tooltip.AddStatsLine(Localization.GetMods("mod_variable"), () => { return StrConversions.Percent((float)EquationParser.GetDecimal(_current, Definition.Variables)); });
                    _tooltip.AddStatsLine(Localization.GetMods("current_variable"), StrConversions.Percent((float)original));
                    if (min != decimal.MinValue)
                    {
                        _tooltip.AddStatsLine(Localization.GetGeneral("min"), StrConversions.Percent((float)min));
                    }
                    if (max != decimal.MaxValue)
                    {
                        _tooltip.AddStatsLine(Localization.GetGeneral("max"), StrConversions.Percent((float)max));
                    }
                }
                else
                {
                    // The decimal count comes from GetNumbersBehind of the same evaluated value,
                    // so 2.50 is shown with two decimals.
                    _tooltip.AddStatsLine(Localization.GetMods("mod_variable"), () => { return StrConversions.CleanNumber(EquationParser.GetDecimal(_current, Definition.Variables), GetNumbersBehind(EquationParser.GetDecimal(_current, Definition.Variables))); });
                    _tooltip.AddStatsLine(Localization.GetMods("current_variable"), StrConversions.CleanNumber(original, GetNumbersBehind(original)));
                    if (min != decimal.MinValue)
                    {
                        _tooltip.AddStatsLine(Localization.GetGeneral("min"), StrConversions.CleanNumber(min, GetNumbersBehind(min)));
                    }
                    if (max != decimal.MaxValue)
                    {
                        _tooltip.AddStatsLine(Localization.GetGeneral("max"), StrConversions.CleanNumber(max, GetNumbersBehind(max)));
                    }
                }
                _tooltip.AddToControlAbove(_grid);
            };

            var _label = LabelPresets.GetDefault(name, Edit.Engine, LabelPresets.Color_main * 0.7f);
            _label.horizontal_alignment = HorizontalAlignment.Right;
            _label.Margin_local = new(MainData.Margin_content);
            _grid.Transfer(_label, 0, 0);

            var _text = TextBlockPresets.Get(_current, Edit.Engine, true);
            _text.horizontal_alignment = HorizontalAlignment.Left;
            _text.vertical_alignment = VerticalAlignment.Center;
            _text.Margin_local = new(MainData.Margin_content, 0, 200, 0);
            _text.character_limit = 100;
            _grid.Transfer(_text, 1, 0);

            var _button_clear = ButtonPresets.IconClose(new(_text.GetSizeText.X + MainData.Margin_content, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_close, Edit.Engine).Control;
            _button_clear.vertical_alignment = VerticalAlignment.Top;
            _button_clear.Margin_local = new(MainData.Margin_content);
            _grid.Transfer(_button_clear, 1, 0);

            _text.OnUpdate += () =>
            {
                if (Definition.ContainsValue(name))
                {
                    _text.Color = LabelPresets.Color_positive;
                    _button_clear.Enabled = true;
                    _button_clear.Opacity = 1;
                }
                else
                {
                    _text.Color = LabelPresets.Color_stats;
                    _button_clear.Enabled = false;
                    _button_clear.Opacity = 0;
                }
            };

            var _preview = LabelPresets.GetBold(name, Edit.Engine, LabelPresets.Color_main * 0.75f);
            _grid.Transfer(_preview, 1, 0);

            // The initial preview uses the same percent or plain formatting as the tooltip,
            // evaluated from _current.
            _preview.Text = percent ? StrConversions.Percent((float)EquationParser.GetDecimal(_current, Definition.Variables)) : StrConversions.CleanNumber(EquationParser.GetDecimal(_current, Definition.Variables),
                        GetNumbersBehind(EquationParser.GetDecimal(_current, Definition.Variables)));
            _preview.Location_local = new(_text.GetSizeText.X + MainData.Margin_content * 4, 0);
            _button_clear.Location_local = new(_text.GetSizeText.X + _preview.GetSizeText.X + MainData.Margin_content * 5, 0);

            _text.OnTextChange += () =>
            {
                _current = _text.Text;
                _preview.Text = percent ? StrConversions.Percent((float)EquationParser.GetDecimal(_current, Definition.Variables)) : StrConversions.CleanNumber(EquationParser.GetDecimal(_current, Definition.Variables),
                        GetNumbersBehind(EquationParser.GetDecimal(_current, Definition.Variables)));
                _preview.Location_local = new(_text.GetSizeText.X + MainData.Margin_content * 4, 0);
                _button_clear.Location_local = new(_text.GetSizeText.X + _preview.GetSizeText.X + MainData.Margin_content * 5, 0);
            };
            _text.OnTypedTextChange += () =>
            {
                Definition.GetOrAddValue(name).value = _text.Text;
                _current = _text.Text;
                Edit.Save();
            };
            _button_clear.OnButtonPress += () =>
            {
                // Resets to the original decimal's ToString, which keeps its own scale, for
                // example 1.50 rather than 1.5.
                _text.Text = _current = original.ToString();
                Definition.RemoveValue(name);
                Edit.Save();
            };

            Edit.AddControl(_grid);
        }

        /// <summary>
        /// Counts decimals from the decimal's text form. When the decimal prints as 1.250 the part
        /// after '.' is 250, giving 3; a whole number such as 5 has no fraction part and gives 1.
        /// </summary>
        private int GetNumbersBehind(decimal number)
        {
            var _split = number.ToString().Split('.');
            return _split.Length > 1 ? _split[1].Length : 1;
        }
    }
}
