/*
 * Builds and runs a generic, sortable and searchable list window for explorer items, optionally
 * with a filter panel and a row of action buttons that work on the current selection. The
 * constructor assembles the panel's grids: the header with search and close, the options row, the
 * category header row and the scrolling item list. Items are then supplied through AddItems, and
 * the window is placed next to a control. Sort is the central step: it re-validates items against
 * the search and filters, reorders them and animates them into place. Search text, sort column,
 * filter state and selection are saved in UIHistory under keys built from the history prefix, so
 * they carry over between openings.
 */
using IXVIRO.Data;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI.Floating;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using System.Linq;
using Vector2 = Microsoft.Xna.Framework.Vector2;

namespace IXVIRO.UI.Explorer
{
    /// <summary>
    /// T supplies each row's control, labels, sizing, sort comparison, validity and selection
    /// state; this class only arranges and coordinates those rows.
    /// </summary>
    public class ExplorerUI<T> where T: IExplorerItem
    {
        public const int Default_item_height = 32;
        public const int Filters_size = 350;
        /// <summary>
        /// Holds the built option buttons in the same order as the options array, and is null when
        /// no options were given.
        /// </summary>
        public IControl[] Options { get; private set; }
        public GrowArray<T> Items { get => items; }
        /// <summary>
        /// True when the search box holds any text, including whitespace; Validate trims before
        /// matching, so whitespace alone marks every item valid.
        /// </summary>
        public bool Has_search { get => search.Text != ""; }
        public IControl Main_control { get => main_panel; }
        public ExplorerFilters<T> Filters { get => filters; }
        private readonly GameScene Scene;
        /// <summary>
        /// Passed as the last argument to each item's Matches call while filtering; it is never
        /// assigned within this class.
        /// </summary>
        public CityUser city;

        private readonly UIHandler UI;
        /// <summary>
        /// Called with the pressed item before the window closes or revalidates.
        /// </summary>
        private readonly Action<T> On_select;
        /// <summary>
        /// When set, items for which it returns true are disabled, and items are rechecked after
        /// each press while the window stays open.
        /// </summary>
        private readonly Func<T, bool> Get_selected;

        /// <summary>
        /// Column titles in display order; the category index doubles as the sort id passed to
        /// T.Smaller.
        /// </summary>
        private readonly string[] Categories;
        private Label[] category_labels;

        /// <summary>
        /// A value below Categories.Length sorts that column with a down arrow, and that value plus
        /// Categories.Length sorts it with an up arrow. With 4 categories, 1 and 5 both refer to
        /// column 1.
        /// </summary>
        private int sort_id;
        /// <summary>
        /// Prefix for every UIHistory key: "_id" for the sort, "_s" for the search, "_f" for the
        /// filters and "_se" for the selection. It is also handed to the scroll settings.
        /// </summary>
        private readonly string history;

        private Panel main_panel;
        private Grid main_grid;
        private Grid category_grid;
        
        private ControlCollection items_collection;
        private TextBlock search;
        private ExplorerFilters<T> filters;

        /// <summary>
        /// Current selection, kept apart from each item's own selected flag; the two are updated
        /// together wherever the selection changes.
        /// </summary>
        private GrowArray<T> selected;
        private ExplorerSelectedOption<T>[] options;

        /// <summary>
        /// Source of items for Reload; it stays null until AddItems(Func) is called, so Reload must
        /// not run before then.
        /// </summary>
        private Func<GrowArray<T>> get_items;
        private GrowArray<T> items;

        private readonly Action<IControl, int> tooltip;

        /// <summary>
        /// Index where the next batch of per-frame item updates starts when the list is large.
        /// </summary>
        private int last_update;

        /// <summary>
        /// When false, pressing an item keeps the window open, which allows several picks in a row.
        /// </summary>
        public bool close_on_select = true;

        /// <summary>
        /// The build order matters: the main panel must exist before the filters, which take it as
        /// a parent. The filters must exist before GetTop, which checks them to decide on the
        /// filter button. The saved sort id replaces the passed one when history has it.
        /// </summary>
        public ExplorerUI(string[] categories, Action<T> on_select, Func<T, bool> get_selected, UIHandler ui, GameScene scene, int sort_id, string history, Action<IControl, int> tooltip, FilterCategory[] filter_categories = null, ExplorerSelectedOption<T>[] options = null)
        {
            this.history = history;
            this.Scene = scene;
            this.UI = ui;
            this.On_select = on_select;
            this.Get_selected = get_selected;
            this.Categories = categories;
            this.sort_id = UIHistory.Get(history + "_id", sort_id);
            this.tooltip = tooltip;
            this.options = options;

            selected = new GrowArray<T>(8);

            GetMainControl(options != null);
            items = new GrowArray<T>(8);

            if (filter_categories != null)
            {
                filters = new ExplorerFilters<T>(main_panel, history + "_f", filter_categories, scene.Engine, this);
            }

            GetTop();
            GetOptions();
            GetCategories(options != null);
            GetItemsCollection();
        }

        public void Close()
        {
            main_panel.CloseWithAnimation();
        }

        /// <summary>
        /// Rebuilds the whole list from get_items while keeping the selection. The selection is
        /// saved to history first, then cleared together with the items, and restored by hash code
        /// once the new items are in. Saving is skipped before the panel is attached, so an earlier
        /// saved selection is not overwritten with an empty one.
        /// </summary>
        public void Reload()
        {
            if (main_panel.Ui != null)
            {
                SaveSelected();
            }

            var _items = get_items.Invoke();

            items_collection.ClearWithAnimation();
            items.Clear();

            selected.Clear();

            for (int i = 0; i < _items.Count; i++)
            {
                AddItem(_items[i]);
            }

            if (main_panel.Ui != null)
            {
                // Layout and sorting need the UI handler for the screen height, so they wait for
                // Attach when the panel is not attached yet.
                AutoSize(main_panel.Ui);
                Sort();
            }

            LoadSelected();

            var city = Scene.Session.GetPlayer();

            // Each item is refreshed once, and its animation is cleared so it appears in place at
            // once instead of sliding in from the reload.
            for (int i = 0; i < items.Count; i++)
            {
                items[i].Update(Scene, city);
                items[i].Main_control.ClearAnimation();
            }
        }

        public void AddItems(Func<GrowArray<T>> get_items)
        {
            this.get_items = get_items;

            Reload();
        }

        /// <summary>
        /// Appends to the current list without clearing it and without resorting; a later Sort or
        /// Reload places the new rows.
        /// </summary>
        public void AddItems(T[] items)
        {
            for (int i = 0; i < items.Length; i++)
            {
                AddItem(items[i]);
            }
        }

        /// <summary>
        /// If the control's global x is past half the screen width, the panel opens on its left;
        /// otherwise it opens on its right.
        /// </summary>
        public void AddToControlAuto(JALVOTRO.UI.Control.IControl control)
        {
            if (control.GetRectangleGlobal().global.x > ((JALVOTRO.UI.Control.IControl)UI.controls).Size.X/ 2)
            {
                AddToControlLeft(control);
            }
            else
            {
                AddToControlRight(control);
            }
        }

        /// <summary>
        /// On first placement the panel is attached and a size-change handler is registered, so
        /// every later resize re-runs this placement against the same control. Each call made
        /// before attachment registers another handler.
        /// </summary>
        public void AddToControlLeft(IControl control)
        {
            if (main_panel.Ui == null)
            {
                main_panel.OnSizeChange += () => { AddToControlLeft(control); };
                Attach(control, UI);
            }

            ControlPlacement.MoveLeftMiddleControl(control, main_panel);
            ValidatePosition();
        }

        public void AddToControlRight(IControl control)
        {
            if (main_panel.Ui == null)
            {
                main_panel.OnSizeChange += () => { AddToControlRight(control); };
                Attach(control, UI);
            }

            ControlPlacement.MoveRightMiddleControl(control, main_panel);
            ValidatePosition();
        }

        public void AddToControlAbove(IControl control)
        {
            if (main_panel.Ui == null)
            {
                main_panel.OnSizeChange += () => { AddToControlAbove(control); };
                Attach(control, UI);
            }

            ControlPlacement.MoveAboveMiddleControl(control, main_panel);
            ValidatePosition();
        }

        public void AddToControlBellow(IControl control)
        {
            if (main_panel.Ui == null)
            {
                main_panel.OnSizeChange += () => { AddToControlBellow(control); };
                Attach(control, UI);
            }

            ControlPlacement.MoveBellowMiddleControl(control, main_panel);
            ValidatePosition();
        }

        /// <summary>
        /// Clearing the text does not save the empty search to history here, but the OnTextChange
        /// handler set in GetTop may do so.
        /// </summary>
        public void ClearSearch()
        {
            search.Text = "";
            Resort();
        }

        public void Resort()
        {
            Sort();
        }

        /// <summary>
        /// Runs every frame from the panel's OnUpdate. Lists of up to 500 items update every item
        /// each frame. Above 500, items update in slices of 250 per frame. With 600 items the
        /// slices are 0 to 250, 250 to 500 and 500 to 600, and then the cursor wraps back to 0.
        /// </summary>
        private void Update()
        {
            var city = Scene.Session.GetPlayer();

            if (items.Count > 500)
            {
                int start = last_update;
                last_update = Math.Min(last_update + 250, items.Count);

                for (int i = start; i < last_update; i++)
                {
                    items[i].Update(Scene, city);
                }

                if (last_update == items.Count)
                {
                    last_update = 0;
                }
            }
            else
            {
                for (int i = 0; i < items.Count; i++)
                {
                    items[i].Update(Scene, city);
                }
            }

            // Vehicle lists are rebuilt when the session reports vehicle changes, and every list
            // is rebuilt at the start of a new month, because the item set itself may have
            // changed.
            if ((Scene.Session.Commands.vehicles_changed && typeof(T) == typeof(ExplorerVehicleUser)) || Scene.Session.New_month)
            {
                Reload();
            }
            else if (Scene.Engine.Keys.GetKey(Microsoft.Xna.Framework.Input.Keys.A, KeyState.Pressed) && Scene.Engine.Keys.Ctrl && items.Count > 0)
            {
                ToggleSelection();
            }
        }

        /// <summary>
        /// The saved value is empty for no selection, "all" for the whole list, or item hash codes
        /// joined by dots, for example "12.-7".
        /// </summary>
        private void LoadSelected()
        {
            string data = UIHistory.Get(GetSelectedHisyory(), "");

            if (data == "")
            {
                return;
            }

            // ToggleSelection selects only when the selection is empty, so it clears first if
            // needed. It then selects every currently valid item, which may be fewer than were
            // saved. ToggleSelection saves again as it goes.
            if (data == "all")
            {
                if (HasSelected())
                {
                    ToggleSelection();
                }

                ToggleSelection();
                return;
            }

            var parts = data.Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                LoadSelected(int.Parse(parts[i]));
            }
        }

        /// <summary>
        /// Only the first item with a matching hash code is selected; codes with no matching item
        /// are ignored.
        /// </summary>
        private void LoadSelected(int hash)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].GetHashCode() == hash)
                {
                    AddSelected(items[i]);
                    items[i].SetSelected(true);
                    return;
                }
            }
        }

        /// <summary>
        /// A selection that covers the whole item count is stored as "all", so it still applies
        /// after items are added or replaced.
        /// </summary>
        private void SaveSelected()
        {
            if (selected.Count == 0)
            {
                UIHistory.Remove(GetSelectedHisyory());
                return;
            }
            if (selected.Count >= items.Count)
            {
                UIHistory.Add(GetSelectedHisyory(), "all");
                return;
            }

            string save = "";

            for (int i = 0; i < selected.Count; i++)
            {
                int hash = selected[i].GetHashCode();

                save += hash.ToString();

                if (i < selected.Count - 1)
                {
                    save += ".";
                }
            }

            UIHistory.Add(GetSelectedHisyory(), save);
        }

        private string GetSelectedHisyory()
        {
            return history + "_se";
        }

        /// <summary>
        /// After clamping to the screen, a panel with filters is pushed right until its left edge
        /// is at least Filters_size plus two item margins from the left, which leaves that strip
        /// free.
        /// </summary>
        private void ValidatePosition()
        {
            main_panel.ClampToScreen((int)UI.controls.Size.X, (int)UI.controls.Size.Y);

            if (filters != null && main_panel.Location_local.X < Filters_size + MainData.Margin_content_items * 2)
            {
                main_panel.Location_local = new Vector2(Filters_size + MainData.Margin_content_items * 2, main_panel.Location_local.Y);
            }
        }

        /// <summary>
        /// The item's control moves into the scrolling collection, and the item gets a back
        /// reference to this explorer.
        /// </summary>
        private void AddItem(T item)
        {
            items_collection.Transfer(item.Main_control);
            items.Add(item);

            item.SetExplorer(this);

            item.Main_control.OnButtonPress += () =>
            {
                On_select(item);

                if (close_on_select)
                {
                    Close();
                }
                else if (Get_selected != null)
                {
                    ValidateSelection();
                }
            };
        }

        /// <summary>
        /// Validity is computed first, so the filter counts and layout use the current search and
        /// filters. The control array is then rewritten in the sorted item order, which relies on
        /// the collection and items holding the same number of entries.
        /// </summary>
        private void Sort()
        {
            Validate();

            filters?.CountCategories();

            items.Sort((a, b) =>
            {
                return a.Smaller(b, sort_id);
            });

            for (int i = 0; i < items_collection.Count; i++)
            {
                items_collection.Items[i] = items[i].Main_control;
            }

            int y = 0;
            int alt = 0;

            // Invalid rows slide 32 px right and fade out, and stop taking mouse input. Valid rows
            // stack from y = 0 and alternate shading using a counter of valid rows only. With 32
            // px rows where A is valid, B is invalid and C is valid, A lands at 0 unshaded and C
            // at 32 shaded, and the collection height becomes 64.
            for (int i = 0; i < items.Count; i++)
            {
                if (!items[i].Valid)
                {
                    float offset = 32;

                    var animation = AnimationPresets.Location(new Vector2(offset, items[i].Main_control.Location_local.Y), 0.15f, null);

                    animation.Add(AnimationPresets.Opacity(0, 0.15f, null));

                    items[i].Main_control.SetAnimation(animation);
                    items[i].Main_control.Mouse_visible = false;
                }
                else
                {
                    // A row that is fully faded out starts 32 px to the right at its new y, so it
                    // slides in from the side instead of from its old position.
                    if (items[i].Main_control.Opacity == 0)
                    {
                        items[i].Main_control.Location_local = new Vector2(32, y);
                    }

                    items[i].Main_control.Mouse_visible = true;

                    var animation = AnimationPresets.Location(new Vector2(0, y), 0.15f, null);

                    animation.Add(AnimationPresets.Opacity(1, 0.15f, null));

                    items[i].Main_control.SetAnimation(animation);

                    items[i].SetAlt(alt++ % 2 == 1);

                    y += (int)items[i].Main_control.Size_local.Y;
                }
            }

            items_collection.Size_local = new Vector2(0, y);

            // The collection's height changed, so its grandparent, the scroll container, is told
            // to recompute its layout.
            items_collection.Parent.Parent.OnSizeChange.Invoke();
        }

        private void ValidateSelection()
        {
            for (int i = 0; i < items.Count; i++)
            {
                items[i].Main_control.Enabled = Get_selected == null || !Get_selected(items[i]);
            }
        }

        /// <summary>
        /// With no search text and no selected filters, each item falls back to its own default
        /// validity. Otherwise default validity is ignored: items pass on the search text and must
        /// also match the selected filter categories.
        /// </summary>
        private void Validate()
        {
            ValidateSelection();

            if (!HasFilters())
            {
                for (int i = 0; i < items.Count; i++)
                {
                    items[i].Valid = items[i].Valid_default;
                }

                return;
            }

            for (int i = 0; i < items.Count; i++)
            {
                items[i].Valid = true;
            }

            string _text = search.Text.Trim().ToLower();

            if (_text != "")
            {
                for (int i = 0; i < items.Count; i++)
                {
                    items[i].Valid = ContainsText(items[i], _text);
                }
            }

            if (filters != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    items[i].Valid &= items[i].Matches(filters.Categories, Scene, Scene.Session.GetPlayer(), city);
                }
            }
        }

        /// <summary>
        /// Matching is case-insensitive, checked against every label of the item and, for vehicle
        /// items, against the names of the cities on the route.
        /// </summary>
        private bool ContainsText(T item, string text)
        {
            for (int i = 0; i < item.Labels.Length; i++)
            {
                if (item.Labels[i].Text.ToLower().Contains(text))
                {
                    return true;
                }
            }

            if (item is ExplorerVehicleUser user)
            {
                for (int i = 0; i < user.User.Route.Instructions.Cities.Length; i++)
                {
                    if (user.User.Route.Instructions.Cities[i].Name.ToLower().Contains(text))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private bool HasFilters()
        {
            return search.Text != "" || (filters != null && filters.HasSelected());
        }

        /// <summary>
        /// Nothing happens without a UI handler. Any controls already nested under the target are
        /// cleared first, so only this panel hangs from it. Sizing and sorting run before the panel
        /// is added. The selection is restored here only when option buttons exist.
        /// </summary>
        private void Attach(IControl control, UIHandler ui)
        {
            if (ui == null)
            {
                return;
            }

            ui.ClearNestedControls(control);

            AutoSize(ui);
            Sort();

            ui.AddControl(main_panel);
            ui.AddNestedControl(main_panel, control, false, true, false, null, false);

            filters?.AttachUI(ui);

            if (options != null)
            {
                LoadSelected();
            }
        }

        /// <summary>
        /// Column width is the header text width, twice Margin_content, one item margin and one
        /// button width. Each item may then widen it through GetSizes. The last column gets an
        /// extra Margin_content and is left weighted in the grid; only the other columns get fixed
        /// pixel widths.
        /// </summary>
        private void AutoSize(UIHandler ui)
        {
            int[] sizes = new int[Categories.Length];
            for (int i = 0; i < sizes.Length; i++)
            {
                // Margin_content times two because of left and right adjustment, and * 2 because of both sides and Margin_content_items because of the middle between buttons and labels
                sizes[i] = (int)(category_labels[i].GetSizeText.X + MainData.Margin_content * 2 + MainData.Margin_content_items + MainData.Size_button);
            }

            for (int i = 0; i < items.Count; i++)
            {
                items[i].GetSizes(sizes);
            }

            sizes[sizes.Length - 1] += MainData.Margin_content;
            
            int width = sizes[sizes.Length - 1];

            for (int i = 0; i < sizes.Length - 1; i++)
            {
                category_grid.SetColumn(i * 2 + (options != null ? 2 : 0), SizeType.Pixels, sizes[i] - MainData.Margin_content_items);

                width += sizes[i];
            }

            // Options is non-null exactly when the options array was given, so this adds room for
            // the toggle button column.
            if (Options != null)
            {
                width += MainData.Size_button + MainData.Margin_content_items;
            }

            for (int i = 0; i < items.Count; i++)
            {
                items[i].SetSizes(sizes);
            }

            // Height is 32 px per item plus 124, so 10 items give 444. It never shrinks below the
            // current height. It is capped at the screen height minus 500 unless the panel is
            // already taller than that.
            int height = items.Count * Default_item_height + 124;

            if (options != null)
            {
                height += MainData.Size_button + MainData.Margin_content_items;
            }

            height = Math.Max((int)main_panel.Size_local.Y, height);

            int max_height = (int)ui.controls.Size_local.Y - 500;

            if (height > max_height)
            {
                height = max_height > main_panel.Size_local.Y ? max_height : (int)main_panel.Size_local.Y;
            }

            // Width only grows: the panel widens to the content width plus four item margins when
            // its inner width is too small.
            int _width = (int)main_panel.Size_local.X;

            if (main_panel.Size_local.X - MainData.Margin_content_items * 4 < width)
            {
                _width = width + MainData.Margin_content_items * 4;
            }

            main_panel.Size_local = new Vector2(_width, height);
        }

        /// <summary>
        /// Main grid rows are header, gap, button row, gap and the weighted list. With options, a
        /// second button row and gap come before the list, so options sit in row 2 and categories
        /// in row 4.
        /// </summary>
        private void GetMainControl(bool options)
        {
            main_panel = new Panel(new ContentRectangle(0, 0, 400, 300), MainData.Panel_general_back);

            main_panel.Margin_local = new(MainData.Margin_content_items);
            main_panel.use_multi_texture = true;
            main_panel.Effect = MainData.Shader_overlay_with_back.Effect;

            Panel main_panel_underlay = new(ContentRectangle.Stretched, MainData.Panel_general);
            main_panel_underlay.Margin_local = new(MainData.Margin_content_items);
            main_panel_underlay.use_multi_texture = true;

            main_panel.TransferContent(main_panel_underlay);

            main_grid = new(ContentRectangle.Stretched, 1, options ? 7 : 5, SizeType.Weight);
            main_grid.Margin_local = new(MainData.Margin_content_items);

            main_grid.SetRow(0, SizeType.Pixels, MainData.Tooltip_header);
            main_grid.SetRow(1, SizeType.Pixels, MainData.Margin_content_items);
            main_grid.SetRow(2, SizeType.Pixels, MainData.Size_button);
            main_grid.SetRow(3, SizeType.Pixels, MainData.Margin_content_items);

            if (options)
            {
                main_grid.SetRow(4, SizeType.Pixels, MainData.Size_button);
                main_grid.SetRow(5, SizeType.Pixels, MainData.Margin_content_items);
            }

            main_panel_underlay.TransferContent(main_grid);

            main_panel.OnMouseActionPress += () =>
            {
                if (Hotkeys.UIClosePressed())
                {
                    main_panel.CloseWithAnimation();
                }
            };

            // Per-frame work and the save of the selection on close both hang off the panel, so
            // they last exactly as long as it does.
            main_panel.OnUpdate += Update;

            main_panel.OnClose += () => { SaveSelected(); };
        }

        /// <summary>
        /// The header grid holds the filter button in column 0, the search box in column 2 and the
        /// close button in column 4, with gaps in columns 1 and 3. Without filters the search box
        /// spans columns 0 to 2.
        /// </summary>
        private void GetTop()
        {
            Grid top = new(ContentRectangle.Stretched, 5, 1, SizeType.Weight);

            main_grid.Transfer(top, 0, 0, 1, 1);

            top.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);

            top.SetColumn(3, SizeType.Pixels, MainData.Margin_content_items);
            top.SetColumn(top.Columns_count - 1, SizeType.Pixels, MainData.Tooltip_header);

            Button close = ButtonPresets.IconClose(ContentRectangle.Stretched, MainData.Icon_close, Scene.Engine).Control;
            top.Transfer(close, top.Columns_count - 1, 0, 1, 1);

            close.OnButtonPress += () =>
            {
                main_panel.CloseWithAnimation();
            };

            GeneralTooltips.AttachCloseRight(close, Scene.Engine);
            
            if (filters != null)
            {
                var _filters = ButtonPresets.TextBlackPulse(ContentRectangle.Stretched, GetFiltersIcon() + " " + Localization.GetGeneral("filter"), Scene.Engine);
                top.Transfer(_filters.Control, 0, 0, 1, 1);
                top.SetColumn(0, SizeType.Pixels, _filters.Label.Size_local.X + MainData.Margin_content * 2);

                _filters.Control.OnButtonPress += () => { ToggleFilters(_filters.Label); };
            }

            IControl search_ui = TypeBarUI.GetSearch(out TextBlock search_text, Scene.Engine);

            if (filters != null)
            {
                top.Transfer(search_ui, 2, 0, 1, 1);
            }
            else
            {
                top.Transfer(search_ui, 0, 0, 3, 1);
            }

            search = search_text;
            // The saved search is restored before the change handler is attached, so restoring it
            // does not trigger a save or a sort.
            search.Text = UIHistory.Get(history + "_s", "");

            search.OnTextChange += () =>
            {
                UIHistory.Add(history + "_s", search.Text);
                Sort();
            };
        }

        /// <summary>
        /// The arrow reflects the saved open state of the filters: right when open, left when
        /// closed.
        /// </summary>
        private string GetFiltersIcon()
        {
            bool selected = UIHistory.Get(history + "_f", false);

            if (selected)
            {
                return "<!cicon_right>";
            }
            return "<!cicon_left>";
        }

        /// <summary>
        /// Flips the persisted open flag, then updates the button label and shows or hides the
        /// filter panel to match.
        /// </summary>
        private void ToggleFilters(Label label)
        {
            bool value = !UIHistory.Get(history + "_f", false);
            UIHistory.Add(history + "_f", value);

            label.Text = GetFiltersIcon() + " " + Localization.GetGeneral("filter");

            if (value)
            {
                filters.Open(main_panel.Ui);
            }
            else
            {
                filters.Close(main_panel.Ui);
            }
        }

        public void AddSelected(T item)
        {
            selected.AddSingle(item);
        }

        public void RemoveSelected(T item)
        {
            selected.Remove(item);
        }

        public void ClearSelected()
        {
            if (HasSelected())
            {
                ToggleSelection();
            }
        }

        /// <summary>
        /// Items that no longer pass the search or filters are unselected and dropped before the
        /// selection is handed out. Walking backward keeps RemoveAt from skipping the entry after
        /// each removed one.
        /// </summary>
        private GrowArray<T> GetSelected() 
        {
            for (int i = selected.Count - 1; i >= 0; i--)
            {
                if (!selected[i].Valid)
                {
                    selected[i].SetSelected(false);
                    selected.RemoveAt(i);
                }
            }

            return selected; 
        }

        private bool HasSelected() 
        {
            return selected.Count > 0;
        }

        /// <summary>
        /// If anything is selected, every item is unselected; otherwise every currently valid item
        /// is selected. The result is saved to history in both cases.
        /// </summary>
        private void ToggleSelection()
        {
            if (HasSelected())
            {
                selected.Clear();

                for (int i = 0; i < items.Count; i++)
                {
                    items[i].SetSelected(false);
                }
            }
            else
            {
                selected.Clear();

                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i].Valid)
                    {
                        selected.Add(items[i]);
                        items[i].SetSelected(true);
                    }
                }
            }

            SaveSelected();
        }

        /// <summary>
        /// The options grid puts the toggle button in column 0, gaps in odd columns and option i in
        /// column i*2+2. Two options give five columns: toggle, gap, option 0, gap, option 1.
        /// </summary>
        private void GetOptions()
        {
            if (options == null)
            {
                return;
            }

            Options = new IControl[options.Length];
            
            Grid grid = new(ContentRectangle.Stretched, options.Length * 2 + 1, 1, SizeType.Weight);

            main_grid.Transfer(grid, 0, 2, 1, 1);

            for (int i = 1; i < grid.Columns_count; i += 2)
            {
                grid.SetColumn(i, SizeType.Pixels, MainData.Margin_content_items);
            }
            grid.SetColumn(0, SizeType.Pixels, MainData.Size_button);

            Button _select = ButtonPresets.IconBlack(ContentRectangle.Stretched, MainData.Icon_toggle, Scene.Engine).Control;
            grid.Transfer(_select, 0, 0, 1, 1);
            _select.OnMouseStillTime += () => { HubUI.GetToggleSelectionTooltip(_select, Scene);};
            _select.OnButtonPress += ToggleSelection;

            for (int i = 0; i < options.Length; i++)
            {
                int index = i * 2 + 2;

                var _option = options[i];

                Button _button;

                if (options[i].Icon != null)
                {
                    grid.SetColumn(index, SizeType.Pixels, MainData.Size_button);

                    if (_option.Button_type == ButtonPresets.ButtonType.Black)
                    {
                        _button = ButtonPresets.IconBlack(ContentRectangle.Stretched, options[i].Icon, Scene.Engine).Control;
                    }
                    else if(_option.Button_type == ButtonPresets.ButtonType.Red)
                    {
                        _button = ButtonPresets.IconClose(ContentRectangle.Stretched, options[i].Icon, Scene.Engine).Control;
                    }
                    else if(_option.Button_type == ButtonPresets.ButtonType.Blue)
                    {
                        _button = ButtonPresets.IconBlue(ContentRectangle.Stretched, options[i].Icon, Scene.Engine).Control;
                    }
                    else if(_option.Button_type == ButtonPresets.ButtonType.Green)
                    {
                        _button = ButtonPresets.IconGreen(ContentRectangle.Stretched, options[i].Icon, Scene.Engine).Control;
                    }
                    else
                    {
                        _button = ButtonPresets.IconGeneral(ContentRectangle.Stretched, options[i].Icon, Scene.Engine).Control;
                    }
                }
                else
                {
                    // Text buttons share the leftover width by weight equal to their text length,
                    // so longer captions get wider buttons.
                    grid.SetColumn(index, SizeType.Weight, options[i].Text.Length);

                    if (_option.Button_type == ButtonPresets.ButtonType.Black)
                    {
                        _button = ButtonPresets.TextBlack(ContentRectangle.Stretched, options[i].Text, Scene.Engine).Control;
                    }
                    else if(_option.Button_type == ButtonPresets.ButtonType.Red)
                    {
                        _button = ButtonPresets.TextClose(ContentRectangle.Stretched, options[i].Text, Scene.Engine).Control;
                    }
                    else if(_option.Button_type == ButtonPresets.ButtonType.Blue)
                    {
                        _button = ButtonPresets.TextBlue(ContentRectangle.Stretched, options[i].Text, Scene.Engine).Control;
                    }
                    else if(_option.Button_type == ButtonPresets.ButtonType.Green)
                    {
                        _button = ButtonPresets.TextGreen(ContentRectangle.Stretched, options[i].Text, Scene.Engine).Control;
                    }
                    else
                    {
                        _button = ButtonPresets.TextGeneral(ContentRectangle.Stretched, options[i].Text, Scene.Engine).Control;
                    }
                }

                Options[i] = _button;

                grid.Transfer(_button, index, 0, 1, 1);

                _button.OnButtonPress += () =>
                {
                    // The enabled state is refreshed before acting, so a press while nothing valid
                    // is selected does nothing.
                    _button.OnUpdate.Invoke();

                    if (_button.Enabled)
                    {
                        _option.Selected_action?.Invoke(this, GetSelected());
                    }
                };

                // Without a custom check, an option is enabled whenever anything is selected.
                if (_option.Enabled == null)
                {
                    _button.OnUpdate += () => { _button.Enabled = HasSelected(); };
                }
                else
                {
                    _button.OnUpdate += () => { _button.Enabled = _option.Enabled(GetSelected()); };
                }

                if (_option.Tooltip != null)
                {
                    _button.OnMouseStillTime += () => { _option.Tooltip(_button, GetSelected()); };
                }
            }
        }

        /// <summary>
        /// With options, two leading columns (button width and a gap) line the category headers up
        /// under the toggle button. Three categories with options give seven columns, with titles
        /// in columns 2, 4 and 6.
        /// </summary>
        private void GetCategories(bool options)
        {
            category_grid = new(ContentRectangle.Stretched, Categories.Length * 2 - 1 + (options ? 2 : 0), 1, SizeType.Weight);

            main_grid.Transfer(category_grid, 0, options ? 4 : 2, 1, 1);

            for (int i = 1; i < category_grid.Columns_count; i += 2)
            {
                category_grid.SetColumn(i, SizeType.Pixels, MainData.Margin_content_items);
            }

            if (options)
            {
                category_grid.SetColumn(0, SizeType.Pixels, MainData.Size_button);
            }

            category_labels = new Label[Categories.Length];
            for (int i = 0; i < Categories.Length; i++)
            {
                string text = Categories[i];

                // The arrow marks the saved sort: down for an id below the count, up for the id
                // minus the count.
                if (i == sort_id)
                {
                    text = "<!cicon_down> " + text;
                }
                else if (i == sort_id - Categories.Length)
                {
                    text = "<!cicon_up> " + text;
                }

                ButtonItem _button = ButtonPresets.TextGeneral(ContentRectangle.Stretched, text, Scene.Engine);
                category_grid.Transfer(_button.Control, i * 2 + (options ? 2 : 0), 0, 1, 1);
                category_labels[i] = _button.Label;

                // The index is copied per loop pass so each closure keeps its own column.
                int _id = i;

                _button.Control.OnButtonPress += () =>
                {
                    SetSortID(_id);
                };

                _button.Control.OnMouseStillTime += () =>
                {
                    tooltip(_button.Control, _id);
                };
            }
        }

        /// <summary>
        /// Clicking the column that is sorted descending switches it to ascending; any other click
        /// sorts that column descending. With 4 categories and sort_id 1, clicking column 1 gives 5
        /// and clicking it again gives 1. The previous column's arrow is removed only when a
        /// different column is clicked.
        /// </summary>
        private void SetSortID(int id)
        {
            int last_id = sort_id % Categories.Length;

            if (last_id != id)
            {
                category_labels[last_id].Text = Categories[last_id];
            }

            if (id == sort_id)
            {
                category_labels[id].Text = "<!cicon_up> " + Categories[id];

                sort_id = id + Categories.Length;
            }
            else
            {
                category_labels[id].Text = "<!cicon_down> " + Categories[id];

                sort_id = id;
            }

            UIHistory.Add(history + "_id", sort_id);

            Sort();
        }

        /// <summary>
        /// The collection starts at zero size and stretches horizontally; Sort sets its height. It
        /// is wrapped in a vertical scroll and placed in the last row of the main grid.
        /// </summary>
        private void GetItemsCollection()
        {
            items_collection = new(ContentRectangle.Zero);
            items_collection.horizontal_alignment = HorizontalAlignment.Stretch;
            items_collection.draw_only_on_parent = true;
            items_collection.Optimized = true;

            var settings = ContentPreset.GetScrollSettingsNoMargin();
            settings.history = history;

            IControl items_scroll = ScrollPreset.GetVertical(ContentRectangle.Stretched, items_collection, settings, null);

            main_grid.Transfer(items_scroll, 0, main_grid.Rows_count - 1, 1, 1);
        }
    }
}
