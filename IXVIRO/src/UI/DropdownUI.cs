/*
 * Builds a dropdown panel from a DropdownSettings, lists its items as buttons (optionally with a
 * search box and a scroll area), and attaches the panel next to a parent control. The constructor
 * builds the controls. Place or one of the AddToControl methods then attaches and positions the
 * panel, which repositions itself whenever its size changes. Picking an item calls On_select and
 * closes the panel unless the item extends; the back key or the close hotkey also closes it.
 * Typing in the search box rebuilds the list, reusing each item's cached button.
 */
using Microsoft.Xna.Framework;
using PriraVio.Utility;
using IXVIRO.Data;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;

namespace IXVIRO.UI
{
    public class DropdownUI
    {
        /// <summary>
        /// Outer panel attached to the UI; body is the inner panel whose background depends on
        /// settings.type.
        /// </summary>
        private Panel main_control;
        private Panel body;
        private GameEngine engine;
        /// <summary>
        /// Scroll settings, set only when the list is tall enough to scroll. While it is null, the
        /// mouse-enter focus call in PopulateItems does nothing.
        /// </summary>
        private ScrollSettings settings;
        private ControlCollection items_collection;
        private TextBlock search_control;

        /// <summary>
        /// Lowercased search text; empty means every item is shown.
        /// </summary>
        private string search;
        /// <summary>
        /// Buttons that already have their press handler, so repopulating after a search does not
        /// add a second one to a reused button.
        /// </summary>
        private readonly HashSet<Button> wired = new();

        public DropdownUI(int width, DropdownSettings settings, GameEngine engine)
        {
            this.engine = engine;

            // main_control must exist before the items are built, because GetItems sizes it and
            // the press handlers close it.
            GetMainControl(settings.type);

            settings.main_control = main_control;

            search = "";

            if (settings.search)
                GetSearch(width, settings);
            else
                body.TransferContent(GetItems(width, settings));

            if (settings.find_selection_on_close)
            {
                // When the panel leaves the UI, navigation is asked to find a new target.
                main_control.OnUiDettach += () =>
                {
                    main_control.Ui.TryFindNavigation();
                };
            }
        }

        public void Place(IControl parent, DropdownSettings settings)
        {
            // on_sides takes priority over placement_invert; with neither flag set, the panel
            // opens below the parent.
            if (settings.on_sides)
                AddToControlAuto(parent, parent.Ui);
            else if (settings.placement_invert)
                AddToControlAbove(parent, parent.Ui);
            else
                AddToControlBellow(parent, parent.Ui);

            // On close, the parent's navigation entry is refreshed, but only if the parent is
            // still attached to a UI.
            main_control.OnClose += () =>
            {
                if (parent.Ui != null)
                    parent.Ui.Navigation.UpdateControl(parent);
            };
        }

        public void AddToControlAuto(IControl control, UIHandler ui)
        {
            if (ui == null)
                return;

            // Opens toward the larger half of the screen. With a UI 1920 wide, a control at x 1200
            // is past the midpoint of 960, so the panel opens on its left.
            if (control.GetRectangleGlobal().global.x > ui.controls.Size.X / 2)
                AddToControlLeft(control, ui);
            else
                AddToControlRight(control, ui);
        }

        public void AddToControlLeft(IControl control, UIHandler ui)
        {
            if (ui == null)
                return;

            // First call only: attaches the panel and subscribes this same method to size changes,
            // so later calls (with Ui now set) only reposition it. Every call then places the
            // panel beside the control and clamps it inside the UI bounds.
            if (main_control.Ui == null)
            {
                main_control.OnSizeChange += () => AddToControlLeft(control, ui);

                Attach(control, ui);
            }

            ControlPlacement.MoveLeftMiddleControl(control, main_control);
            ControlPlacement.ClampToScreen(main_control, (int)ui.controls.Size.X, (int)ui.controls.Size.Y);
        }

        public void AddToControlRight(IControl control, UIHandler ui)
        {
            if (ui == null)
                return;

            if (main_control.Ui == null)
            {
                main_control.OnSizeChange += () => AddToControlRight(control, ui);

                Attach(control, ui);
            }

            ControlPlacement.MoveRightMiddleControl(control, main_control);
            ControlPlacement.ClampToScreen(main_control, (int)ui.controls.Size.X, (int)ui.controls.Size.Y);
        }

        public void AddToControlAbove(IControl control, UIHandler ui)
        {
            if (ui == null)
                return;

            if (main_control.Ui == null)
            {
                main_control.OnSizeChange += () => AddToControlAbove(control, ui);

                Attach(control, ui);
            }

            ControlPlacement.MoveAboveMiddleControl(control, main_control);
            ControlPlacement.ClampToScreen(main_control, (int)ui.controls.Size.X, (int)ui.controls.Size.Y);
        }

        public void AddToControlBellow(IControl control, UIHandler ui)
        {
            if (ui == null)
                return;

            if (main_control.Ui == null)
            {
                main_control.OnSizeChange += () => AddToControlBellow(control, ui);

                Attach(control, ui);
            }

            ControlPlacement.MoveBellowMiddleControl(control, main_control);
            ControlPlacement.ClampToScreen(main_control, (int)ui.controls.Size.X, (int)ui.controls.Size.Y);
        }

        private void Update()
        {
            if (main_control.Ui != null && main_control.Ui.Navigation.Back_pressed)
                main_control.CloseWithAnimation();
        }

        private void Attach(IControl control, UIHandler ui)
        {
            if (ui == null)
                return;

            ui.AddControl(main_control);
            // Nests the panel under the control's nested parent when GetNestedParent returns one,
            // otherwise under the control itself.
            ui.AddNestedControl(main_control, engine.Main_scene.UI.GetNestedParent(control) ?? control);
            ui.TryFindNavigation();

            // With keyboard control and a search box, focus goes to the search text; otherwise it
            // goes to the panel.
            if (search_control != null && engine.Keys.control_type == JALVOTRO.Engine.ControlType.Keyboard)
                ui.Focus(search_control);
            else
                ui.Focus(main_control);
        }

        private void GetMainControl(byte type)
        {
            main_control = new Panel(ContentRectangle.Zero, MainData.Panel_general_back);
            main_control.Margin_local = new FloatSpace(MainData.Margin_content_items);
            main_control.use_multi_texture = true;
            main_control.can_focus = true;
            main_control.Absolute_zoom = true;
            main_control.Zoom_local = Main.Settings.ui_zoom;

            main_control.OnUpdate += Update;

            ISpriteUI backMain = MainData.Panel_general;

            // Type 1 and 2 select the settings and cheat backgrounds, and any other value keeps
            // the general one. The same values pick the item hover backgrounds in PopulateItems.
            if (type == 1)
                backMain = MainData.Panel_button_settings;
            else if (type == 2)
                backMain = MainData.Panel_button_cheat;

            body = new Panel(ContentRectangle.Stretched, backMain);
            body.Margin_local = new FloatSpace(MainData.Margin_content_items);
            body.use_multi_texture = true;

            main_control.TransferContent(body);

            // Closes the panel when a mouse action press on it matches the UI close hotkey.
            main_control.OnMouseActionPress += () =>
            {
                if (Hotkeys.UIClosePressed())
                    main_control.CloseWithAnimation();
            };
        }

        private IControl GetItems(int width, DropdownSettings settings)
        {
            items_collection = new ControlCollection(ContentRectangle.Zero);
            PopulateItems(width, settings);

            // The default maximum height is 60% of the back-buffer height in UI units: 1080 × 0.6
            // = 648 at zoom 1, or 324 at zoom 2.
            if (settings.height <= 0)
                settings.height = (int)((engine.Graphics.PreferredBackBufferHeight * 0.6f) / engine.Main_scene.UI.Zoom);

            // Natural size: list width and height plus the body margins, plus 32 for the search
            // row when search is on.
            main_control.Size_local = new Vector2(items_collection.Size_local.X + body.Margin_local.Width, items_collection.Size_local.Y + body.Margin_local.Height + GetSearchHeight(settings));

            // When the panel is taller than the limit, the list is wrapped in a vertical scroll
            // area and the panel height is capped at settings.height.
            if (main_control.Size_local.Y > settings.height)
            {
                this.settings = ContentPreset.GetScrollSettings();

                IControl sliderContainer = ScrollPreset.GetVertical(ContentRectangle.Stretched, items_collection, this.settings, null);

                main_control.Size_local = new Vector2(main_control.Size_local.X, settings.height);

                return sliderContainer;
            }

            return items_collection;
        }

        private int GetSearchHeight(DropdownSettings settings)
        {
            if (settings.search)
                return 32;

            return 0;
        }

        private void PopulateItems(int width, DropdownSettings settings)
        {
            items_collection.ClearWithAnimation();

            // Row height for generated text buttons; custom controls use their own height.
            float height = 32;

            float start_y = 0;

            GrowArray<SimpleDropdownItem> items = settings.Items;
            int current_id = settings.get_current == null ? -1 : settings.get_current.Invoke();

            for (int j = 0; j < items.Count; j++)
            {
                SimpleDropdownItem _item = items[j];

                // search is already lowercased, so this is a case-insensitive substring match.
                if (search != "")
                {
                    if (!_item.Text.ToLower().Contains(search))
                        continue;
                }

                Button _button;
                Label label = null;

                ISpriteUI backDrop = MainData.Panel_button_hover;

                if (settings.type == 1)
                    backDrop = MainData.Panel_button_settings_hover;
                else if (settings.type == 2)
                    backDrop = MainData.Panel_button_cheat_hover;

                // A button cached from an earlier populate is reused and only moved to its new y.
                if (_item.control != null)
                {
                    _button = _item.control as Button;
                    _button.Location_local = new Vector2(0, start_y);
                }
                else if (settings.Get_control == null)
                {
                    ButtonItem buttonItem = ButtonPresets.Text(new ContentRectangle(0, start_y, 0, height), _item.Text, engine, null, backDrop, MainData.Sound_button_03_press, MainData.Sound_button_03_hover);

                    _button = buttonItem.Control;
                    label = buttonItem.Label;
                }
                else
                {
                    // Get_control builds custom content for the item's Id, and the button takes
                    // that content's height.
                    IControl control = settings.Get_control.Invoke(_item.Id);

                    _button = ButtonPresets.Get(new ContentRectangle(0, start_y, 0, control.Size_local.Y), engine, out ControlCollection _, null, backDrop, false, MainData.Sound_button_03_press, MainData.Sound_button_03_hover);

                    _button.TransferContent(control);
                }

                _button.horizontal_alignment = HorizontalAlignment.Stretch;

                items_collection.Transfer(_button);

                // wired.Add returns false for a reused button, so its press handler is added only
                // the first time.
                if (wired.Add(_button))
                {
                    _button.OnButtonPress += () =>
                    {
                        settings.On_select.Invoke(_item);

                        if (!_item.extends)
                            main_control.CloseWithAnimation();
                    };
                }

                _button.OnMouseEnter += () =>
                {
                    this.settings?.focus.Invoke(_button);
                };

                // Rows stack: three 32-high rows sit at y 0, 32 and 64, giving a total height of
                // 96.
                start_y += _button.Size_local.Y;

                _item.control = _button;

                if (_item.tooltip != null)
                    _button.OnMouseStillTime += () => _item.tooltip.Invoke(_item);

                if (label != null)
                {
                    // Width grows to fit the widest label plus a margin on each side and never
                    // drops below the width passed in.
                    int text_width = (int)(label.GetSizeText.X + MainData.Margin_content * 2);

                    if (text_width > width)
                        width = text_width;
                }
                else if (_button.Size_local.X > width)
                    width = (int)_button.Size_local.X;

                // The row of the current selection is disabled.
                if (_item.Id == current_id)
                {
                    ((Button)items_collection[items_collection.Count - 1]).Enabled = false;
                }
            }

            NavigationLinks.CreateTopDown(items_collection);

            // Sets a very large link weight on the first index whose entry in settings.Items does
            // not have the current id.
            for (int i = 0; i < items_collection.Count; i++)
            {
                if (items[i].Id != current_id)
                {
                    items_collection[i].Links.weight = 1000000;

                    break;
                }
            }

            items_collection.Size_local = new Vector2(width, start_y);
        }

        private void GetSearch(int width, DropdownSettings settings)
        {
            Grid main = new Grid(ContentRectangle.Stretched, 1, 2, SizeType.Weight);

            // Row 0 has a fixed 32-pixel height for the search bar; row 1 gets the remaining
            // weight for the list.
            main.SetRow(0, SizeType.Pixels, GetSearchHeight(settings));

            // GetItems counts the 32-pixel search row in the panel height because settings.search
            // is on here.
            IControl itemsPanel = GetItems(width, settings);

            main.Transfer(itemsPanel, 0, 1, 1, 1);

            IControl searchPart = TypeBarUI.GetSearch(out TextBlock block, engine);

            main.Transfer(searchPart, 0, 0, 1, 1);

            block.OnTextChange += () =>
            {
                // Rebuilds with the current list width, so the panel never narrows while
                // filtering, then resizes the body.
                search = block.Text.ToLower();

                PopulateItems((int)items_collection.Size_local.X, settings);

                body.UpdateSize();
            };

            search_control = block;

            body.TransferContent(main);
        }
    }
}
