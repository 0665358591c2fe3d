/*
 * Builds floating panels that subclasses fill from top to bottom. AddHeader, StartBack/EndBack and
 * AddControl stack controls into one collection, while a running height tracks the next free y,
 * and Finalize sizes the outer panel from that height. Controls are keyed by name, so adding a
 * name a second time swaps the new control into the old one's slot and closes the old one instead
 * of growing the panel. Dragging the header, or right-dragging the panel, moves it, snaps its
 * edges to nearby floaters from the scene selection, clamps it to the screen and records an
 * edge-relative preferred position that ValidatePreferredLocation can apply again. IFloatUILegacy
 * holds static helpers that add a name/value label row to a plain collection.
 */
using System;
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using PriraVio.Utility;
using static IXVIRO.Data.Localization;

namespace IXVIRO.UI.Floating
{
    /// <summary>
    /// Leftclick unit display usually displayed by clicking on a <see cref="IXVIRO.GameWorld.Users.IUser"/> instance<br></br>
    /// This class is responsible for the comparison of new vs old if needed and its control is added into <see cref="IXVIRO.GameWorld.Selection"/>
    /// </summary>
    public abstract class IFloatUI
	{
		public IUser User { get; protected set; }
        public GameScene Scene { get; private set; }
        public bool Pinned { get; private set; }
		/// <summary>
		/// Signed, edge-relative position written by SetPreferredLocation. A positive axis is the
		/// distance from the left or top plus 100; a zero or negative axis is the offset from the
		/// right or bottom edge.
		/// </summary>
		public Vector2 preferred_position;

		protected LongText Label_header { get; private set; }
        public IControl Main_control => main_panel;

		/// <summary>
		/// Names of the controls in main_collection, kept at the same indices, so AddControl can
		/// find a control to replace by its name.
		/// </summary>
		private GrowArray<string> control_names;
        /// <summary>
        /// Vector from the mouse to the panel's location at the start of a drag, so the grabbed
        /// point stays under the cursor.
        /// </summary>
        private Vector2 offset;

        private Panel main_panel;
        private ControlCollection main_collection;

        /// <summary>
        /// Background panel that is currently open, which AddControl stretches down to the running
        /// height; it is null between EndBack and the next StartBack.
        /// </summary>
        private Panel back;
        /// <summary>
        /// Running y in local units where the next control goes; it becomes the panel's height in
        /// Finalize.
        /// </summary>
        private int height;

        /// <summary>
        /// Builds the empty outer panel at once; subclasses then add content and call Finalize.
        /// User may be null for panels not tied to a unit.
        /// </summary>
        public IFloatUI(IUser user, GameScene scene)
		{
            User = user;
            Scene = scene;
            control_names = new GrowArray<string>(8);
            GetMainControl();
        }
        /// <summary>
        /// Opens a new background panel at the current height, closing any open one first so that
        /// its bottom spacing is counted. The back is named back_ plus its index so the name list
        /// stays parallel to the collection, and the two margins added afterwards put the first
        /// control inside it.
        /// </summary>
        protected void StartBack()
        {
            EndBack();
            back = new Panel(new ContentRectangle(0, height, 0, 0, 1), MainData.Panel_general);
            back.Margin_local = new FloatSpace(MainData.Margin_content_items);
            back.horizontal_alignment = HorizontalAlignment.Stretch;
            back.use_multi_texture = true;
            control_names.Add("back_" + main_collection.Count);
            main_collection.Transfer(back);
            height += MainData.Margin_content_items * 2;
        }
        /// <summary>
        /// Adds the bottom spacing of an open back to height, then forgets the back; with no open
        /// back it changes nothing, so a second call adds nothing.
        /// </summary>
        protected void EndBack()
        {
            if (back is not null)
                height += MainData.Margin_content_items * 2;
            back = null;
        }
        /// <summary>
        /// Runs after all content is added: it closes the last back and fixes the panel size to the
        /// given width and the accumulated height. With margin 8, a header of total height 40 and
        /// one back holding a 30-high button, the height is 40 + 16 + 30 + 16 = 102.
        /// </summary>
        protected void Finalize(int width = 600)
        {
            EndBack();
            main_panel.Size_local = new Vector2(width, height);
        }
        protected void AddControl(IControl control, string name)
        {
            control.horizontal_alignment = HorizontalAlignment.Stretch;
            main_collection.Transfer(control);
            // A matching name means an existing part is being rebuilt. The new control takes the
            // old one's location and, through ChangePlaces, its index, which keeps names and
            // indices aligned; the control left in the last slot, the one just replaced, then
            // fades out. Height is left as it was, so a replacement of a different size does not
            // move the controls below it.
            for (int i = 0; i < control_names.Count; i++)
            {
                if (control_names[i] == name)
                {
                    control.Location_local = main_collection[i].Location_local;
                    main_collection.ChangePlaces(main_collection[i], control);
                    main_collection[main_collection.Count - 1].CloseWithAnimation(true);
                    return;
                }
            }
            // For a new name, the name is recorded, the control goes at the running height, and
            // height moves past its Size_local_total height.
            control_names.Add(name);
            control.Location_local = new Vector2(0, height);
            height += (int)control.Size_local_total.Y;
            // Grows the open back down to the new bottom: a back at y 100 with height now 196 gets
            // a height of 96.
            if (back is not null)
                back.Size_local = new Vector2(0, height - back.Location_local.Y);
        }

        /// <summary>
        /// Header with a fixed title and no locate, rename or name callbacks; a locate button still
        /// appears when User is set.
        /// </summary>
        protected void AddHeader(string name) => AddHeader(() => name, null, null, null);

        /// <summary>
        /// Builds the title bar as a one-row grid: column 0 holds the title, and the pixel-sized
        /// columns 1 to 8 alternate gaps and icon buttons. name is evaluated now and again after a
        /// rename. locate overrides the default of tracking User, set_name enables the rename
        /// button, and get_name, if given, supplies the text the rename dialog starts with.
        /// Everything added after the header lands inside the back that StartBack opens here.
        /// </summary>
        protected void AddHeader(Func<string> name, Action locate, Action<string> set_name = null, Func<string> get_name = null)
        {
            Grid g = new(new ContentRectangle(0, height, 0, MainData.Size_button, 1), 9, 1, SizeType.Weight);
            g.Margin_local = new FloatSpace(MainData.Margin_content_items, MainData.Margin_content_items, MainData.Margin_content_items, 0);
            g.mouse_pass = false;
			
            // mouse_pass is off, so the grid itself receives these presses and dragging the title
            // bar moves the panel.
            g.OnMousePress += () => StartRelocation();
            g.OnMouseHold += () => Relocate();

            // Columns 2, 4, 6 and 8 are button slots with gap columns between them; the weighted
            // column 0 takes the remaining width for the title.
            g.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);
            g.SetColumn(2, SizeType.Pixels, MainData.Size_button);
            g.SetColumn(3, SizeType.Pixels, MainData.Margin_content_items);
            g.SetColumn(4, SizeType.Pixels, MainData.Size_button);
            g.SetColumn(5, SizeType.Pixels, MainData.Margin_content_items);
            g.SetColumn(6, SizeType.Pixels, MainData.Size_button);
            g.SetColumn(7, SizeType.Pixels, MainData.Margin_content_items);
            g.SetColumn(8, SizeType.Pixels, MainData.Size_button);

            LongText label = LabelPresets.GetText(name(), Scene.Engine, 400);
            label.Margin_local = new FloatSpace(MainData.Margin_content);
            label.Font = MainData.Font_bold.Get(Scene.Engine);
            label.snaps_to_pixel = true;
            Label_header = label;

            g.Transfer(label, 0, 0, 1, 1);
            // The grid is sized to the text plus content margins on both sides, which sets the
            // header row's height that AddControl adds.
            Vector2 size = label.GetSizeText;
            g.Size_local = size + new Vector2(MainData.Margin_content * 2);
            // Registered as header, so a second AddHeader call replaces the title bar rather than
            // stacking another one.
            AddControl(g, "header");

            StartBack();


            // Slot for the rename button: column 4 when there is no locate button, moved to column
            // 2 when a locate button takes column 4.
            int rc_letf = 4;
            // An explicit locate action wins; otherwise a panel with a User gets a button that
            // makes the scene track it; with neither, no locate button is made.
            if (locate is not null)
            {
                var locate_button = ButtonPresets.IconGeneral(ContentRectangle.Stretched, MainData.Icon_locate, Scene.Engine, MainData.Sound_track);
                g.Transfer(locate_button.Control, rc_letf, 0, 1, 1);
                rc_letf = 2;

                locate_button.Control.OnMouseStillTime += () => GetLocateTooltip(locate_button.Control);
                locate_button.Control.OnButtonPress += locate;
            }
            else if (User is not null)
            {
                var locate_button = ButtonPresets.IconGeneral(ContentRectangle.Stretched, MainData.Icon_locate, Scene.Engine, MainData.Sound_track);
                g.Transfer(locate_button.Control, rc_letf, 0, 1, 1);
                rc_letf = 2;

                locate_button.Control.OnMouseStillTime += () => GetLocateTooltip(locate_button.Control);
				locate_button.Control.OnButtonPress += () => Scene.tracking = User;
            }

            if (set_name is not null)
            {
                var rename_button = ButtonPresets.IconGeneral(ContentRectangle.Stretched, MainData.Icon_rename, Scene.Engine, null);
                g.Transfer(rename_button.Control, rc_letf, 0, 1, 1);
                rename_button.Control.OnMouseStillTime += () => TooltipPreset.Get(GetGeneral("rename"), Scene.Engine).AddToControlAbove(rename_button.Control);
                // The dialog starts from get_name or the label's current text. TextValid accepts
                // every string and the fail action does nothing, so only confirming has an effect:
                // it stores the name, sets company_info_changed and reads name() into the label
                // again.
                rename_button.Control.OnButtonPress += () =>
                {
                    string text = GetGeneral("rename");
                    string preset_name = get_name is null ? Label_header.Text : get_name();
                    Func<string, bool> text_valid = TextValid;
                    Action fail = () => { };

                    ConfirmUI.Get(text, preset_name, text_valid, fail, (string _n) =>
                    {
                        set_name(_n);
                        Scene.Session.Commands.company_info_changed = true;
                        label.Text = name();
                    }, Scene.Engine, agree: GetGeneral("rename"));
                };
            }

            var pin = ButtonPresets.IconGeneral(ContentRectangle.Stretched, MainData.Icon_pin, Scene.Engine, null);
            g.Transfer(pin.Control, 6, 0, 1, 1);
            pin.Control.OnButtonPress += () =>
            {
                // The icon is swapped at once, and an open tooltip is rebuilt so its pin or unpin
                // text matches the new state.
                SetPinned(!Pinned);
                pin.Icon.Graphics = Pinned ? MainData.Icon_unpin : MainData.Icon_pin;
				if (pin.Control.Ui.HasNestedControl(pin.Control))
				{
					pin.Control.Ui.RemoveNestedControlsByParent(pin.Control);
					GetPinTooltip(pin.Control);
				}
            };
            // Keeps the icon in step when Pinned is changed through SetPinned from elsewhere.
            pin.Control.OnUpdate += () => pin.Icon.Graphics = Pinned ? MainData.Icon_unpin : MainData.Icon_pin;
            pin.Control.OnMouseStillTime += () => GetPinTooltip(pin.Control);

            var close = ButtonPresets.IconClose(ContentRectangle.Stretched, MainData.Icon_close, Scene.Engine, null);
            g.Transfer(close.Control, 8, 0, 1, 1);
            GeneralTooltips.AttachCloseAbove(close.Control, Scene.Engine);
            // Closing goes through the scene selection, which is handed the outer panel.
            close.Control.OnButtonPress += () => Scene.Selection.RemoveUI(Main_control);
        }
        /// <summary>
        /// Validator handed to the rename dialog; returns true for any input.
        /// </summary>
        public static bool TextValid(string text)
        {
            return true;
        }
        public void SetPinned(bool pinned)
        {
            Pinned = pinned;
        }
        protected void GetLocateTooltip(IControl control)
        {
            // The tooltip shows the key bound to GameKeys.Focus next to the localized locate text.
            string text_h = IXVIRO.Data.Hotkeys.GetHotkey(GameKeys.Focus);
            var tooltip = TooltipPreset.Get("<!cicon_locate> " + text_h + " " + GetGeneral("locate"), Scene.Engine);
            tooltip.AddToControlAbove(control);
        }
        private void GetPinTooltip(IControl control)
        {
            // Title and icon follow the current Pinned value, so the tooltip names the action that
            // a click would take.
            TooltipPreset tooltip = TooltipPreset.Get((Pinned ? "<!cicon_unpin> " : "<!cicon_pin> ") + GetGeneral(Pinned ? "unpin" : "pin"), Scene.Engine);
            tooltip.AddDescription(GetInfo("pin"));
            tooltip.AddToControlAbove(control);
        }


        /// <summary>
        /// Records where inside the panel the mouse grabbed it; both values are in screen units.
        /// </summary>
        private void StartRelocation()
        {
            offset = Main_control.Location - Scene.Engine.Mouse.mouse_screen;
        }
        private void Relocate()
        {
            // Does nothing once the panel is detached from a UI.
            if (Main_control.Ui is null)
                return;
            // Dividing by Zoom turns the screen position into local units. Snapping runs before
            // clamping, so the clamp has the last word and may push a snapped spot back on screen;
            // the result then becomes the preferred position.
            Main_control.Location_local = (offset + Scene.Engine.Mouse.mouse_screen) / Main_control.Zoom;
            TrySnap();
            ControlPlacement.ClampToScreen(Main_control, (int)Main_control.Ui.controls.Size.X, (int)Main_control.Ui.controls.Size.Y);
            SetPreferredLocation();
        }
        /// <summary>
        /// Snaps to the closest edge of any other floater in the selection. weight_x and weight_y
        /// start at 40 and shrink to the best distance found so far, shared across all floaters, so
        /// on each axis only an alignment closer than every earlier one wins, and nothing moves
        /// when all are 40 or more away.
        /// </summary>
        private void TrySnap()
        {
            Vector2 best = Main_control.Location_local;
            int weight_x = 40; // defined as best sides distance
            int weight_y = 40;
            for (int i = 0; i < Scene.Selection.Floaters.Count; i++)
                if (Scene.Selection.Floaters[i] != this)
                    TrySnap(Scene.Selection.Floaters[i], ref best, ref weight_x, ref weight_y);
            Main_control.Location_local = best;
        }
        /// <summary>
        /// Tests one floater, and only if the two collision rectangles, each grown by 40,
        /// intersect. Per axis it tries four alignments: this panel's far edge against the
        /// floater's near edge, this near edge against its far edge, the two near edges together,
        /// and the two far edges together. A strict &lt; keeps the earlier candidate on ties, and
        /// distances are truncated to int.
        /// </summary>
        private void TrySnap(IFloatUI floater, ref Vector2 best, ref int weight_x, ref int weight_y)
        {
            VectorRectangle rect = UserSelection.GetCollision(this);
            VectorRectangle rect_float = UserSelection.GetCollision(floater);
            rect.Expand(40);
            rect_float.Expand(40);
            if (!rect.Intersects(rect_float))
                return;

            int snap;

            // Example: a floater at X 500 and this panel at X 205 with width 300 give |500 - 205 -
            // 300| = 5 < 40, so best.X becomes 200 and the right edge touches the floater's left
            // edge.
            snap = (int)Math.Abs(floater.Main_control.Location_local.X - Main_control.Location_local.X - Main_control.Size_local.X);
            if (snap < weight_x)
            {
                weight_x = snap;
                best.X = floater.Main_control.Location_local.X - Main_control.Size_local.X;
            }
            snap = (int)Math.Abs(floater.Main_control.Location_local.X + floater.Main_control.Size_local.X - Main_control.Location_local.X);
            if (snap < weight_x)
            {
                weight_x = snap;
                best.X = floater.Main_control.Location_local.X + floater.Main_control.Size_local.X;
            }

            snap = (int)Math.Abs(floater.Main_control.Location_local.X - Main_control.Location_local.X);
            if (snap < weight_x)
            {
                weight_x = snap;
                best.X = floater.Main_control.Location_local.X;
            }
            snap = (int)Math.Abs(floater.Main_control.Location_local.X + floater.Main_control.Size_local.X - Main_control.Location_local.X - Main_control.Size_local.X);
            if (snap < weight_x)
            {
                weight_x = snap;
                best.X = floater.Main_control.Location_local.X + floater.Main_control.Size_local.X - Main_control.Size_local.X;
            }


            // The same four cases on Y, with heights in place of widths.
            snap = (int)Math.Abs(floater.Main_control.Location_local.Y - Main_control.Location_local.Y - Main_control.Size_local.Y);
            if (snap < weight_y)
            {
                weight_y = snap;
                best.Y = floater.Main_control.Location_local.Y - Main_control.Size_local.Y;
            }
            snap = (int)Math.Abs(floater.Main_control.Location_local.Y + floater.Main_control.Size_local.Y - Main_control.Location_local.Y);
            if (snap < weight_y)
            {
                weight_y = snap;
                best.Y = floater.Main_control.Location_local.Y + floater.Main_control.Size_local.Y;
            }

            snap = (int)Math.Abs(floater.Main_control.Location_local.Y - Main_control.Location_local.Y);
            if (snap < weight_y)
            {
                weight_y = snap;
                best.Y = floater.Main_control.Location_local.Y;
            }
            snap = (int)Math.Abs(floater.Main_control.Location_local.Y + floater.Main_control.Size_local.Y - Main_control.Location_local.Y - Main_control.Size_local.Y);
            if (snap < weight_y)
            {
                weight_y = snap;
                best.Y = floater.Main_control.Location_local.Y + floater.Main_control.Size_local.Y - Main_control.Size_local.Y;
            }
        }

        /// <summary>
        /// Creates the outer panel, invisible at first with opacity 0 and fading to 0 over 0.2 when
        /// closed, with a stretched collection that holds all content. The UI close hotkey removes
        /// the panel from the selection, and a right-button press and hold drag it the same way the
        /// header does.
        /// </summary>
        private void GetMainControl()
        {
            main_panel = new Panel(ContentRectangle.Zero, MainData.Panel_general_back);
            main_panel.use_multi_texture = true;
            main_panel.Opacity = 0;
            main_panel.Effect = MainData.Shader_overlay_with_back.Effect;
			main_panel.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

            main_collection = new ControlCollection(ContentRectangle.Stretched);
            main_panel.TransferContent(main_collection);

            main_panel.OnMouseActionPress += () =>
            {
				if (IXVIRO.Data.Hotkeys.UIClosePressed())
					Scene.Selection.RemoveUI(Main_control);
			};
			main_panel.OnMouseActionPress += () =>
            {
                if (main_panel.Ui is not null && main_panel.Ui.Mouse.Button == MouseButton.Right)
                    StartRelocation();
			};
			main_panel.OnMouseActionHold += () =>
			{
				if (main_panel.Ui is not null && main_panel.Ui.Mouse.Button == MouseButton.Right)
                    Relocate();
			};
        }

        /// <summary>
        /// Stores the location relative to the nearer edge on each axis, chosen by whether the
        /// panel's center lies before the middle of the UI. Near the left or top the value is
        /// location + 100, which is positive for any location above -100; otherwise it is location
        /// minus the UI size. Example: with UI width 1920 and the panel at X 1500 with width 300,
        /// the center 1650 is past 960, so X is stored as -420. Main_control.Ui must be set.
        /// </summary>
        public void SetPreferredLocation()
        {
			if (Main_control.Location_local.X + Main_control.Size_local.X / 2f < Main_control.Ui.controls.Size_local.X / 2f)
				preferred_position.X = Main_control.Location_local.X + 100;
			else
				preferred_position.X = Main_control.Location_local.X - Main_control.Ui.controls.Size_local.X;

			if (Main_control.Location_local.Y + Main_control.Size_local.Y / 2f < Main_control.Ui.controls.Size_local.Y / 2f)
				preferred_position.Y = Main_control.Location_local.Y + 100;
			else
				preferred_position.Y = Main_control.Location_local.Y - Main_control.Ui.controls.Size_local.Y;
		}
		/// <summary>
		/// Inverse of SetPreferredLocation against the current UI size: a positive value gives
		/// value - 100, and any other value gives size + value. With the stored -420 and a UI now
		/// 1280 wide, X becomes 860, still 420 from the right edge. A preferred_position never set
		/// holds 0, so it lands on the right or bottom edge before the clamp.
		/// </summary>
		public void ValidatePreferredLocation()
		{
			Vector2 final = Main_control.Location_local;
			if (preferred_position.X > 0f)
				final.X = preferred_position.X - 100;
			else
				final.X = Main_control.Ui.controls.Size_local.X + preferred_position.X;

			if (preferred_position.Y > 0f)
				final.Y = preferred_position.Y - 100;
			else
				final.Y = Main_control.Ui.controls.Size_local.Y + preferred_position.Y;

			Main_control.Location_local = final;

			ControlPlacement.ClampToScreen(Main_control, (int)Main_control.Ui.controls.Size.X, (int)Main_control.Ui.controls.Size.Y);
		}
    }
    /// <summary>
    /// Static builders for rows of a plain ControlCollection, positioned by a caller-owned y that
    /// each call advances by the row height.
    /// </summary>
    public static class IFloatUILegacy
    {
        /// <summary>
        /// Category header and containing label. Returns the label to be changed by the control interface
        /// </summary>
        public static Label AddLabel(ControlCollection parent, string name, GameEngine engine, ref float y)
        {
            ControlCollection header = new ControlCollection(new(0, y, 0, MainData.Size_button, 1));
            header.horizontal_alignment = HorizontalAlignment.Stretch;
            parent.Transfer(header);
            y += header.Size_local.Y;

            Label label = LabelPresets.GetDefault(name, engine);
            label.Margin_local = new FloatSpace(MainData.Margin_content);
            header.Transfer(label);

            // The second label starts empty and is right-aligned over the same row; it is the one
            // returned for the caller to fill.
            label = LabelPresets.GetDefault("", engine);
            label.Margin_local = new FloatSpace(MainData.Margin_content);
            label.horizontal_alignment = HorizontalAlignment.Right;
            header.Transfer(label);

            return label;
        }
        /// <summary>
        /// Category header and containing label. Returns the label to be changed by the control interface
        /// </summary>
        public static Label AddLabelLocate(ControlCollection parent, string name, GameEngine engine, IUser user, ref float y)
        {
            // Column 1 is a button-wide pixel slot for the locate button; both labels share the
            // weighted column 0.
            Grid grid = new(new(0, y, 0, MainData.Size_button, 1), 2, 1, SizeType.Weight);
            grid.horizontal_alignment = HorizontalAlignment.Stretch;
            grid.SetColumn(1, SizeType.Pixels, MainData.Size_button);
            parent.Transfer(grid);
            y += grid.Size_local.Y;

            Label label = LabelPresets.GetDefault(name, engine);
            label.Margin_local = new FloatSpace(MainData.Margin_content);
            grid.Transfer(label, 0, 0, 1, 1);

            label = LabelPresets.GetDefault("", engine);
            label.Margin_local = new FloatSpace(MainData.Margin_content);
            label.horizontal_alignment = HorizontalAlignment.Right;
            grid.Transfer(label, 0, 0, 1, 1);

            Button locate = ButtonPresets.IconGeneral(ContentRectangle.Stretched, MainData.Icon_locate, engine, null).Control;
            // engine.Main_scene is cast to GameScene on each press, so it must be a GameScene at
            // press time.
            locate.OnButtonPress += () => ((GameScene)engine.Main_scene).tracking = user;
            grid.Transfer(locate, 1, 0, 1, 1);

            return label;
        }
    }
}
