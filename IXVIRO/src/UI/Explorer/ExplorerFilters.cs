/*
 * Builds a side panel of filters for an explorer list and keeps the filter state in the
 * `FilterCategory` objects it is given. A category whose first item value is not -1 is a min/max
 * range that uses `Items[0]` and `Items[1]`. Every other category is a list of selectable items.
 * The first constructor restores saved state from `UIHistory` under keys built from the `history`
 * prefix and the category index, and both constructors then build the panel and its rows.
 * `AttachUI` adds the panel to a UI once, sizes it and recounts items, and `Update` then keeps it
 * placed beside `parent`. Every change to a selection or value calls `explorer.Resort` and
 * `on_update_selection`.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using PriraVio.Utility;
using System;
using Label = JALVOTRO.UI.Control.Label;

namespace IXVIRO.UI.Explorer
{
    public class ExplorerFilters<T> where T : IExplorerItem
    {
        /// <summary>
        /// The array passed to a constructor is stored as is, not copied, so the caller sees the
        /// selections and values that are changed here.
        /// </summary>
        public FilterCategory[] Categories { get; private set; }


        /// <summary>
        /// The control the panel is nested in and placed against; once it is closing or detached,
        /// `Update` closes the panel.
        /// </summary>
        private IControl parent;

        /// <summary>
        /// Null when built by the second constructor, which is why most uses go through `?.` or a
        /// null check.
        /// </summary>
        private ExplorerUI<T> explorer;
        /// <summary>
        /// Prefix for `UIHistory` keys, or null from the second constructor; null turns off saving,
        /// restoring and the per-item count labels.
        /// </summary>
        private string history;

        private Panel main_panel;                       public IControl Main_control { get { return main_panel; } }
        /// <summary>
        /// Scrolled content of the panel; `PopulateCategories` sets its height from the rows it
        /// adds, and `AttachUI` uses that height as the panel's largest size.
        /// </summary>
        private ControlCollection main_collection;

        #region Init

        public ExplorerFilters(IControl parent, string history, FilterCategory[] categories, GameEngine engine, ExplorerUI<T> explorer) 
        {
            this.parent = parent;
            this.explorer = explorer;
            this.history = history;

            Categories = categories;

            // Keys are built as prefix, underscore, index and suffix. With history "shop",
            // category 2 reads "shop_2min" and "shop_2max" for a range, or "shop_2" for a list.
            for (int i = 0; i < Categories.Length; i++)
            {
                if (Categories[i].Items[0].Value != -1)
                {
                    // The current values serve as fallbacks, so a range with no saved bound keeps
                    // its present value.
                    long min = UIHistory.Get(history + "_" + i + "min", Categories[i].Items[0].Value);
                    long max = UIHistory.Get(history + "_" + i + "max", Categories[i].Items[1].Value);
                    Categories[i].Items[0].SetValue(min);
                    Categories[i].Items[1].SetValue(max);
                }
                else
                {
                    // An empty string means nothing was saved, and the category's current
                    // selection is left alone.
                    string selection = UIHistory.Get(history + "_" + i, "");

                    if (selection != "") 
                    {
                        string[] select = selection.Split(',');

                        // Clearing first makes the saved list replace the current selection
                        // instead of adding to it.
                        Categories[i].Unselect();

                        for (int j = 0; j < select.Length; j++)
                        {
                            // Parts that are not integers are skipped, so "3,x,7" selects only 3
                            // and 7.
                            if (int.TryParse(select[j], out int s))
                            {
                                Categories[i].Select(s);
                            }
                        }
                    }
                }
            }

            // `GetMainControl` must run first, because `PopulateCategories` adds its rows into
            // `main_collection`, which `GetMainControl` creates.
            GetMainControl();
            PopulateCategories(engine);
        }
        public ExplorerFilters(IControl parent, FilterCategory[] categories, GameEngine engine)
        {
            this.parent = parent;
            Categories = categories;

            for (int i = 0; i < Categories.Length; i++)
            {
                if (Categories[i].Items[0].Value != -1)
                {
                    // Without history, each range re-applies its own current min and max through
                    // `SetValue`.
                    long min = Categories[i].Items[0].Value;
                    long max = Categories[i].Items[1].Value;
                    Categories[i].Items[0].SetValue(min);
                    Categories[i].Items[1].SetValue(max);
                }
            }

            GetMainControl();
            PopulateCategories(engine);
        }

        /// <summary>
        /// Drives the Clear button's Enabled state each frame: true if any category has a selection
        /// or the explorer has an active search.
        /// </summary>
        public bool HasSelected()
        {
            for (int i = 0; i < Categories.Length; i++)
            {
                if (Categories[i].HasSelected())
                {
                    return true;
                }
            }

            if(explorer != null && explorer.Has_search)
            {
                return true;
            }

            return false;
        }

        public void Open(UIHandler ui)
        {
            // `Open(null)` and `Close(null)` only change visibility and fade, since `AttachUI`
            // returns at once on a null UI.
            main_panel.Mouse_visible = true;
            main_panel.SetAnimation(AnimationPresets.Opacity(1f, 0.2f));
            AttachUI(ui);
        }
        public void Close(UIHandler ui)
        {
            main_panel.Mouse_visible = false;
            main_panel.SetAnimation(AnimationPresets.Opacity(0f, 0.2f));
            AttachUI(ui);
        }

        public void AttachUI(UIHandler ui)
        {
            // Attaching happens once per panel, because the panel's `Ui` is set after the first
            // call; this keeps the handlers below from being added twice.
            if (ui == null || main_panel.Ui != null)
            {
                return;
            }

            ui.AddControl(main_panel);
            ui.AddNestedControl(main_panel, parent, false, true);

            main_panel.OnUpdate += Update;

            // While the panel is still attached, the guard above makes this re-entry do nothing.
            main_panel.OnSizeChange += () => { AttachUI(ui); };

            // The floor is 600, or 400 when the UI root is shorter than 1200. For example, with a
            // floor of 600 and content height 900, a parent of 800 gives 800, a parent of 500
            // gives 600, and a parent of 800 with content 700 gives 700.
            int min = 600;
            if (ui.controls.Size_local.Y < 1200)
            {
                min = 400;
            }

            // The content height plus one margin above and one below.
            int max = (int)(main_collection.Size_local.Y + MainData.Margin_content_items * 2);

            if(parent.Size_local.Y > min && max > parent.Size_local.Y) 
            {
                main_panel.Size_local = new Vector2(
                    main_panel.Size_local.X,
                    parent.Size_local.Y
                );
            }
            else if(parent.Size_local.Y <= min)
            {
                main_panel.Size_local = new Vector2(
                    main_panel.Size_local.X,
                    min
                );
            }
            else
            {
                main_panel.Size_local = new Vector2(
                    main_panel.Size_local.X,
                    max
                );
            }

            if(history != null)
            {
                // Only done with a history prefix, since `CountCategories` reads `explorer.Items`
                // without a null check and only the first constructor sets both.
                CountCategories();
            }

            // Opens on its own when the bool saved under the bare prefix is true, or whenever the
            // UI root is shorter than 1200.
            if((history != null && UIHistory.Get(history, false)) || ui.controls.Size_local.Y < 1200)
            {
                Open(null);
            }
        }

        /// <summary>
        /// Resets every item count, has each explorer item add to the counts through
        /// `FillCategories`, then saves state. A range bound back at its start value has its key
        /// removed, while a list's selection is always stored under its key.
        /// </summary>
        public void CountCategories()
        {
            for (int i = 0; i < Categories.Length; i++)
            {
                for (int j = 0; j < Categories[i].Items.Length; j++)
                {
                    Categories[i].Items[j].ResetCount();
                }
            }

            GrowArray<T> items = explorer.Items;

            for (int d = 0; d < items.Count; d++)
            {
                items[d].FillCategories(Categories);
            }

            for (int i = 0; i < Categories.Length; i++)
            {
                if (Categories[i].Items[0].Value != -1)
                {
                    if (Categories[i].Items[0].Value == Categories[i].Items[0].Start_value)
                    {
                        UIHistory.Remove(history + "_" + i + "min");
                    }
                    else
                    {
                        UIHistory.Add(history + "_" + i + "min", Categories[i].Items[0].Value);
                    }

                    if (Categories[i].Items[1].Value == Categories[i].Items[1].Start_value)
                    {
                        UIHistory.Remove(history + "_" + i + "max");
                    }
                    else
                    {
                        UIHistory.Add(history + "_" + i + "max", Categories[i].Items[1].Value);
                    }
                }
                else
                {
                    UIHistory.Add(history + "_" + i, Categories[i].GetSelected());
                }
            }
        }

        /// <summary>
        /// Runs as the panel's `OnUpdate`. When the parent closes or loses its UI, it starts the
        /// closing animation and clears the panel's update handlers, including this one, so
        /// teardown happens once.
        /// </summary>
        private void Update() 
        {
            if (parent.Closing || parent.Ui == null)
            {
                main_panel.CloseWithAnimation(true);
                main_panel.OnUpdate.Clear();
                return;
            }

            // Without an explorer the panel uses automatic placement; with one it sits to the left
            // of the parent.
            if (explorer == null)
            {
                ControlPlacement.MoveAutoControl(parent, main_panel);
            }
            else
            {
                ControlPlacement.MoveLeftControl(parent, main_panel);
            }
        }

        /// <summary>
        /// Invoked after any clear, range change or list click with the whole category array, so
        /// subscribers can re-filter from the full state.
        /// </summary>
        public Action<FilterCategory[]> on_update_selection;

        /// <summary>
        /// The 200 height is only a start value that `AttachUI` overwrites. The panel begins fully
        /// transparent and ignores the mouse until `Open` is called.
        /// </summary>
        private void GetMainControl() 
        {
            main_panel = new Panel(new ContentRectangle(0, 0, 350, 200), MainData.Panel_general_back);
            main_panel.Margin_local = new FloatSpace(MainData.Margin_content_items, 0);
            main_panel.use_multi_texture = true;
            main_panel.Opacity = 0;
            main_panel.Mouse_visible = false;
            main_panel.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));
            main_panel.Effect = MainData.Shader_overlay_with_back.Effect;

            Panel inner = new Panel(ContentRectangle.Stretched, MainData.Panel_general_inv);
            inner.Margin_local = new FloatSpace(MainData.Margin_content_items);
            inner.use_multi_texture = true;
            main_panel.TransferContent(inner);

            main_collection = new ControlCollection(ContentRectangle.Zero);
            main_collection.horizontal_alignment = HorizontalAlignment.Center;
            // Top margin only, sized so the gap above the content equals `Margin_content` once the
            // item margin is added.
            main_collection.Margin_local = new FloatSpace(0, 0, MainData.Margin_content - MainData.Margin_content_items, 0);

            IControl scroll = ScrollPreset.GetVertical(ContentRectangle.Stretched, main_collection, ContentPreset.GetScrollSettings());
            inner.TransferContent(scroll);
        }

        /// <summary>
        /// `y` tracks the running vertical offset, starting under the Clear button. Each category
        /// row adds its height, and the final total plus a margin becomes the content height.
        /// </summary>
        private void PopulateCategories(GameEngine engine) 
        {
            ButtonItem _clear = ButtonPresets.TextClose(new ContentRectangle(0, 0, 0, MainData.Size_button), Localization.GetStats("clear"), engine);
            _clear.Control.horizontal_alignment = HorizontalAlignment.Center;
            _clear.Control.Margin_local = new FloatSpace(MainData.Margin_content_items);
            main_collection.Transfer(_clear.Control);

            _clear.Control.OnMouseStillTime += () =>
            {
                GetClearTooltip(_clear.Control, engine);
            };

            _clear.Control.OnUpdate += () =>
            {
                // Checked every frame, so the button reacts to search changes made outside this
                // panel.
                _clear.Control.Enabled = HasSelected();
            };

            _clear.Control.OnButtonPress += ClearAll;

            int y = (int)_clear.Control.Size_local_total.Y;

            for (int i = 0; i < Categories.Length; i++)
            {
                GetCategory(Categories[i], ref y, engine);
            }

            y += MainData.Margin_content_items;

            main_collection.Size_local = new Vector2(0, y);
        }

        private void GetClearTooltip(IControl parent, GameEngine engine)
        {
            var _tooltip = TooltipPreset.Get(Localization.GetStats("clear"), engine);
            _tooltip.AddDescription(Localization.GetInfo("clear_filters"));
            _tooltip.AddToControlAbove(parent);
        }

        /// <summary>
        /// Clears selections and any explorer search, then notifies listeners with the emptied
        /// state.
        /// </summary>
        private void ClearAll()
        {
            for (int i = 0; i < Categories.Length; i++)
            {
                Categories[i].Unselect();
            }

            explorer?.ClearSearch();

            on_update_selection?.Invoke(Categories);
        }

        #endregion

        /// <summary>
        /// Adds a bold header row, then the body picked by the `Type` string. Any other type gets
        /// only the header.
        /// </summary>
        private void GetCategory(FilterCategory category, ref int y, GameEngine engine)
        {
            Panel _btn_collection = new Panel(new ContentRectangle(0, y, 0, MainData.Size_button), MainData.Panel_button);
            _btn_collection.horizontal_alignment = HorizontalAlignment.Center;
            _btn_collection.Margin_local = new FloatSpace(MainData.Margin_content_items);
            _btn_collection.use_multi_texture = true;
            _btn_collection.Color = Color.White * 0.75f;
            main_collection.Transfer(_btn_collection);
            y += (int)_btn_collection.Size_local_total.Y;

            Label _text = LabelPresets.GetBold(category.Name, engine);
            _text.Margin_local = new FloatSpace(MainData.Margin_content);
            _btn_collection.TransferContent(_text);
           

            if (category.Type == "list" || category.Type == "list_sort")
            {
                GetList(category, ref y, engine);
            }
            else if (category.Type == "values" || category.Type == "price" || category.Type == "percent") 
            {
                GetValues(category, ref y, engine);
            }
        }

        private void GetValues(FilterCategory category, ref int y, GameEngine engine)
        {
            // The slider and number boxes are bounded by the start values, not the current ones,
            // so a narrowed range can still be widened again.
            long min = category.Items[0].Start_value;
            long max = category.Items[1].Start_value;

            ControlCollection _section = new ControlCollection(new ContentRectangle(0, y, 0, 32));
            _section.horizontal_alignment = HorizontalAlignment.Center;
            _section.Margin_local = new FloatSpace(MainData.Margin_content_items, 0);
            main_collection.Transfer(_section);
            y += (int)_section.Size_local_total.Y;

            // The slider's getters cast the long values to int, and its setters go through
            // `SetValue` so the min-below-max rule holds.
            IControl _slider = SliderPresets.GetHorizontalMinMax(min, max, () => { return (int)category.Items[0].Value; }, v => { SetValue(category, category.Items[0], v); }, () => { return (int)category.Items[1].Value; }, v => { SetValue(category, category.Items[1], v); }, engine);
            _section.Transfer(_slider);

            // One row per item, after the slider row: a name label and a number box that sits
            // right of it thanks to the 100 left margin.
            for (int i = 0; i < category.Items.Length; i++)
            {
                _section = new ControlCollection(new ContentRectangle(0, y, 0, 32));
                _section.horizontal_alignment = HorizontalAlignment.Center;
                _section.Margin_local = new FloatSpace(MainData.Margin_content_items, 0);
                main_collection.Transfer(_section);
                y += (int)_section.Size_local_total.Y;

                Label _label_item = LabelPresets.GetDefault(category.Items[i].Name, engine);
                _label_item.Margin_local = new FloatSpace(MainData.Margin_content_items);
                _section.Transfer(_label_item);

                FilterCategoryItem item = category.Items[i];

                Panel _btn_collection = new Panel(ContentRectangle.Stretched, MainData.Panel_type);
                _btn_collection.Margin_local = new FloatSpace(100, 0, 0, 0);
                _btn_collection.use_multi_texture = true;
                _section.Transfer(_btn_collection);

                

                // Percent values are stored in hundredths and edited as fractions from 0 to 1. A
                // stored 25 shows 0.25, and entering 0.4 stores 40 after truncation.
                if (category.Type == "percent")
                {
                    NumberBlock _number = TextBlockPresets.GetNumber(0, 1, () => { return item.Value / 100f; }, v =>
                    { SetValue(category, item, (int)(v * 100)); }, engine, true);
                    _number.horizontal_alignment = HorizontalAlignment.Center;
                    _btn_collection.TransferContent(_number);
                }
                else
                {
                    NumberBlock _text = TextBlockPresets.GetNumber(min, max, () => { return item.Value; }, v => { SetValue(category, item, v); }, engine);
                    // Room for the digits of `max` plus five characters; for example, a max of
                    // 10000 allows 10.
                    _text.character_limit = max.ToString().Length + 5;
                    _text.horizontal_alignment = HorizontalAlignment.Center;
                    _btn_collection.TransferContent(_text);

                    GameScene scene = engine.Main_scene as GameScene;

                    if(category.Type == "price")
                    {
                        // The default update handler is removed so this formatted text replaces
                        // the plain number.
                        _text.OnUpdate.Clear();

                        _text.OnUpdate += () =>
                        {
                            // Leaves the text alone while the box has focus, so typing is not
                            // overwritten each frame.
                            if (_text.Ui == null || _text == _text.Ui.Focused)
                            {
                                return;
                            }

                            // The stored value is multiplied by 100 before being formatted as a
                            // balance in the scene's currency.
                            _text.Text = StrConversions.GetBalance(item.Value * 100, scene.currency, false);
                        };

                        _text.OnGetFocus += () =>
                        {
                            // On focus, the currency symbol and a decimal separator followed by
                            // "00" are stripped, leaving a plain number to edit.
                            _text.Text = _text.Text.Replace(scene.currency.Symbol, "").Replace(Localization.GetOrder("decimal_separator") + "00", "").Trim();
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Keeps min strictly below max. For example, with max at 50, setting min to 60 stores 49;
        /// with min at 10, setting max to 5 stores 11. The explorer then re-sorts and listeners are
        /// notified.
        /// </summary>
        private void SetValue(FilterCategory category, FilterCategoryItem item, long value)
        {
            if (item == category.Items[0] && value >= category.Items[1].Value)
            {
                value = category.Items[1].Value - 1;
            }
            else if (item == category.Items[1] && value <= category.Items[0].Value)
            {
                value = category.Items[0].Value + 1;
            }

            item.SetValue(value);
            explorer?.Resort();
            on_update_selection?.Invoke(Categories);
        }

        private void GetList(FilterCategory category, ref int y, GameEngine engine)
        {
            // A copy, so a `list_sort` category is sorted only for display and `category.Items`
            // keeps its order.
            GrowArray<FilterCategoryItem> items = new(category.Items.Length);
            items.Add(category.Items);

            if(category.Type == "list_sort")
            {
                // The sort takes a "comes before" predicate built from the string comparison of
                // the names.
                items.Sort((a, b) => { return a.Name.CompareTo(b.Name) < 0; });
            }

            for (int i = 0; i < items.Count; i++)
            {
                ControlCollection _section;
                Button _btn = ButtonPresets.Get(new ContentRectangle(0, y, 0, 32), engine, out _section, null, MainData.Panel_button_hover, false, MainData.Sound_button_03_press, MainData.Sound_button_03_hover);
                _btn.horizontal_alignment = HorizontalAlignment.Center;
                _btn.Margin_local = new FloatSpace(MainData.Margin_content_items, 0);
                main_collection.Transfer(_btn);
                y += (int)_btn.Size_local_total.Y;


                // Every second row gets a faint overlay, giving striped rows.
                if (i % 2 == 1)
                {
                    Image _selected = new Image(ContentRectangle.Stretched, MainData.Panel_empty);
                    _selected.Opacity = 0.05f;
                    _section.Transfer(_selected);
                }

                FillButtonContent(items[i], _section, engine);

                // The ID is copied into a local inside the loop, so each button's handler keeps
                // its own item. Capturing `i` would leave every handler with the final value of
                // the shared loop variable.
                int id = items[i].ID;

                _btn.OnButtonPress += () =>
                {
                    category.Select(id);
                    explorer?.Resort();
                    on_update_selection?.Invoke(Categories);
                };
            }
        }

        /// <summary>
        /// The on/off icon is centred on x = 16 and the name starts at x = 32. Both are refreshed
        /// every frame from `item.Selected`, so the icons follow changes from Clear or restored
        /// history.
        /// </summary>
        private void FillButtonContent(FilterCategoryItem item, ControlCollection content, GameEngine engine) 
        {
            Image _image = new Image(MainData.Panel_filter_off);
            _image.vertical_alignment = VerticalAlignment.Center;
            _image.Location_local = new Vector2(16 - _image.Size_local.X / 2, 0);
            content.Transfer(_image);

            Label _item = LabelPresets.GetDefault(item.Name, engine);
            _item.Location_local = new Vector2(32, 0);
            content.Transfer(_item);

            if (history == null)
            {
                _image.OnUpdate += () =>
                {
                    _image.Graphics = item.Selected ? MainData.Panel_filter_on : MainData.Panel_filter_off;
                };
            }
            else
            {
                // With history, a right-aligned count shows `item.Count`, which `CountCategories`
                // fills.
                Label _count = LabelPresets.GetDefault("0", engine);
                _count.horizontal_alignment = HorizontalAlignment.Right;
                _count.Margin_local = new FloatSpace(MainData.Margin_content_items);
                content.Transfer(_count);

                _count.OnUpdate += () =>
                {
                    _count.Text = item.Count.CleanNumber();
                    _image.Graphics = item.Selected ? MainData.Panel_filter_on : MainData.Panel_filter_off;
                };
            }

            
        }
    }
}
