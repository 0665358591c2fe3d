/*
 * Builds a gamepad layout overlay: a gamepad picture with labelled entries for buttons, stick
 * directions and back paddles, plus an animated cursor. Show toggles a full-screen instance, kept
 * in the static main field, that fades in, sits over a dark backdrop and closes on the back or
 * close hotkey. Get instead returns a bare, unattached control tree for embedding elsewhere, with
 * no backdrop or close handling and a more compact placement of some entries. Labels for ordinary
 * buttons come from the engine's key bindings, looked up through the Buttons overload of
 * AddControl.
 */
using Microsoft.Xna.Framework.Input;
using IXVIRO.Data;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using PriraVio.Utility;

namespace IXVIRO.UI
{
    public class GamepadControls
    {
        /// <summary>
        /// Set only on the Show path and never cleared here, so Opened and Visible also check
        /// whether the stored collection is still attached and not closing.
        /// </summary>
        private static GamepadControls main = null;
        /// <summary>
        /// Overwritten by every construction, including Get, and read by the label helpers and the
        /// key-binding lookup.
        /// </summary>
        private static GameEngine engine;
        private ControlCollection Main_collection;
        /// <summary>
        /// Opened turns false as soon as the close animation starts, whereas Visible stays true
        /// until the collection is detached.
        /// </summary>
        public static bool Opened => main != null && main.Main_collection.Ui != null && !main.Main_collection.Closing;
        public static bool Visible => main != null && main.Main_collection.Ui != null;

        private GamepadControls(bool add, GameEngine engine)
        {
            GamepadControls.engine = engine;
            GetMainControl(add);
            GetControls(add);
            GetCursor();
            if (add)
            {
                main = this;
                engine.UI.AddControl(Main_collection);
            }
        }

        /// <summary>
        /// With add false the instance is neither stored in main nor added to the engine UI, so the
        /// caller places the returned control itself.
        /// </summary>
        public static IControl Get(GameEngine engine) => new GamepadControls(false, engine).Main_collection;


        public static void Show(GameEngine engine)
        {
            if(Opened)
            {
                // A second Show while open closes the overlay; once it is closing or detached,
                // Show builds a fresh instance instead.
                main.Main_collection.CloseWithAnimation();
            }
            else
            {
                new GamepadControls(true, engine);
            }
        }

        private void GetMainControl(bool add)
        {
            Main_collection = new ControlCollection(ContentRectangle.Stretched);
            // Starts fully transparent and fades to 1; the close animation reverses this.
            Main_collection.Opacity = 0;

            Main_collection.mouse_pass = false;

            Main_collection.Zoom_local = 0.9f;
            Main_collection.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            Main_collection.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

            if (add)
            {
                // Only the shown overlay gets this handler. Clearing the handlers before closing
                // makes the close request happen once, and a detached or closing collection drops
                // the handler on its next update.
                Main_collection.OnUpdate += delegate
                {
                    if(Main_collection.Ui == null || Main_collection.Closing)
                    {
                        Main_collection.OnUpdate.Clear();
                        return;
                    }
                    if(Hotkeys.BackPressed() || Hotkeys.UIClosePressed())
                    {
                        Main_collection.OnUpdate.Clear();
                        Main_collection.CloseWithAnimation();
                    }
                };

                // The dark backdrop is added only to the shown overlay, not to the embedded copy
                // from Get.
                Image backgroud = new Image(ContentRectangle.Stretched, MainData.Panel_empty);
                backgroud.Color = Microsoft.Xna.Framework.Color.Black;
                backgroud.Opacity = 0.9f;
                Main_collection.Transfer(backgroud);
            }

            Image gamepad = new Image(GetGamePad(out float zoom));
            gamepad.horizontal_alignment = HorizontalAlignment.Center;
            gamepad.vertical_alignment = VerticalAlignment.Center;
            gamepad.Color = LabelPresets.Color_main;
            gamepad.Zoom_local = zoom;
            Main_collection.Transfer(gamepad);
        }

        private ISpriteUI GetGamePad(out float zoom)
        {
            // The 0.85 zoom matches the factor applied to the cursor offset in GetCursor.
            zoom = 0.85f;
            return MainData.Panel_steamdeck;
        }

        private void GetControls(bool add)
        {
            GetLeft(add);
            GetRight(add);
        }

        private void GetCursor()
        {
            var cursor = new Image(MainData.Icon_select);
            cursor.horizontal_alignment = HorizontalAlignment.Center;
            cursor.vertical_alignment = VerticalAlignment.Center;
            Main_collection.Transfer(cursor);

            // Offset (320, 30) scaled by 0.85 gives (272, 25.5) from the centre; every keyframe
            // below is relative to this point.
            var location = cursor.Location_local = new Microsoft.Xna.Framework.Vector2(320, 30) * 0.85f;

            // The looping path sweeps 30 left, 30 right and back to centre with a short hold. It
            // then moves 20 down and 20 up with a slight sideways tilt, returns to centre and
            // holds again.
            var animation = AnimationPresets.Location(location + new Microsoft.Xna.Framework.Vector2(-30, 0), 0.3f, Keyframe.EaseInOut);
            animation.Keyframes[0].AddKeyframe(
                new Keyframe(location + new Microsoft.Xna.Framework.Vector2(30, 0), Keyframe.EaseInOut),
                0.6f);
            animation.Keyframes[0].AddKeyframe(
                new Keyframe(location + new Microsoft.Xna.Framework.Vector2(0, 0), Keyframe.EaseInOut),
                0.3f);
            animation.Keyframes[0].AddKeyframe(
                new Keyframe(location + new Microsoft.Xna.Framework.Vector2(0, 0), Keyframe.EaseInOut),
                0.1f);

            animation.Keyframes[0].AddKeyframe(
                new Keyframe(location + new Microsoft.Xna.Framework.Vector2(-4, 20), Keyframe.EaseInOut),
                0.3f);
            animation.Keyframes[0].AddKeyframe(
                new Keyframe(location + new Microsoft.Xna.Framework.Vector2(4, -20), Keyframe.EaseInOut),
                0.6f);
            animation.Keyframes[0].AddKeyframe(
                new Keyframe(location + new Microsoft.Xna.Framework.Vector2(0, 0), Keyframe.EaseInOut),
                0.3f);
            animation.Keyframes[0].AddKeyframe(
                new Keyframe(location + new Microsoft.Xna.Framework.Vector2(0, 0), Keyframe.EaseInOut),
                0.1f);

            animation.loop = true;

            cursor.SetAnimation(animation);
        }

        private void GetLeft(bool add)
        {
            // The left and right groups are zero-sized anchors 420 to each side of the centre, and
            // each entry's x and y are offsets from its group.
            var left = new ControlCollection(new ContentRectangle(-420, 0, 0, 0));
            left.horizontal_alignment = HorizontalAlignment.Center;
            left.vertical_alignment = VerticalAlignment.Center;
            Main_collection.Transfer(left);

            AddControl(left, MainData.Icon_sd_l1, Buttons.LeftShoulder, true, 400, -180);
            AddControl(left, MainData.Icon_sd_l2, Buttons.LeftTrigger, true, 400, -250);
            AddSpecialControl(left, MainData.Icon_sd_l4, "l4", true, 400, -320);
            // When add is false, the L5 paddle and, below, the left stick's left and right entries
            // move to compact positions; for example, L5 goes from (400, -390) to (70, -250).
            AddSpecialControl(left, MainData.Icon_sd_l5, "l5", true, add ? 400 : 70, add ? -390 : -250);
            AddControl(left, MainData.Icon_sd_view, Localization.GetInput("view_controls"), true, 70, -170);

            AddControl(left, MainData.Icon_sd_dpad_up, Buttons.DPadUp, true, 0, -100);
            AddControl(left, MainData.Icon_sd_dpad_left, Buttons.DPadLeft, true, 20, -30);
            AddControl(left, MainData.Icon_sd_dpad_right, Buttons.DPadRight, true, 40, 40);
            AddControl(left, MainData.Icon_sd_dpad_down, Buttons.DPadDown, true, 60, 110);

            AddControl(left, MainData.Icon_sd_lstick_up, Localization.GetHotkeys("Navigation_Up"), true, 260, 180);
            AddControl(left, MainData.Icon_sd_lstick_down, Localization.GetHotkeys("Navigation_Down"), true, 260, 240);
            AddControl(left, MainData.Icon_sd_lstick_left, Localization.GetHotkeys("Navigation_Left"), true, add ? 260 : 60, 310);
            AddControl(left, MainData.Icon_sd_lstick_right, Localization.GetHotkeys("Navigation_Right"), true, 260, add ? 380 : 310);
            AddControl(left, MainData.Icon_sd_lstick, Buttons.LeftStick, true, 60, 240);
        }

        private void GetRight(bool add)
        {
            // Mirrors GetLeft with negated x offsets.
            var right = new ControlCollection(new ContentRectangle(420, 0, 0, 0));
            right.horizontal_alignment = HorizontalAlignment.Center;
            right.vertical_alignment = VerticalAlignment.Center;
            Main_collection.Transfer(right);

            AddControl(right, MainData.Icon_sd_r1, Buttons.RightShoulder, false, -400, -180);
            AddControl(right, MainData.Icon_sd_r2, Buttons.RightTrigger, false, -400, -250);
            AddSpecialControl(right, MainData.Icon_sd_r4, "r4", false, -400, -320);
            AddSpecialControl(right, MainData.Icon_sd_r5, "r5", false, add ? -400 : -70, add ? -390 : -250);
            AddControl(right, MainData.Icon_sd_menu, Buttons.Start, false, -70, -170);

            AddControl(right, MainData.Icon_sd_y, Buttons.Y, false, 0, -100);
            AddControl(right, MainData.Icon_sd_b, Buttons.B, false, -20, -30);
            AddControl(right, MainData.Icon_sd_x, Buttons.X, false, -40, 40);
            AddControl(right, MainData.Icon_sd_a, Buttons.A, false, -60, 110);

            AddControl(right, MainData.Icon_sd_rstick_up, Localization.GetHotkeys("Navigation_ZoomIn"), false, -260, 180);
            AddControl(right, MainData.Icon_sd_rstick_down, Localization.GetHotkeys("Navigation_ZoomOut"), false, -260, 240);
            AddControl(right, MainData.Icon_sd_rstick_left, Localization.GetHotkeys("Navigation_Rotate_Left"), false, -260, 310);
            // In the compact layout the right-stick right entry moves to (-60, 310), the same row
            // as the stick's left entry.
            AddControl(right, MainData.Icon_sd_rstick_right, Localization.GetHotkeys("Navigation_Rotate_Right"), false, add ? -260 : -60, add ? 380 : 310);
            AddControl(right, MainData.Icon_sd_rstick, Localization.GetMainMenu("mouse_movement"), false, -60, 240);
        }

        private void AddControl(ControlCollection parent, ISpriteUI icon, Buttons button, bool left, float x, float y)
        {
            // ToString gives the enum name, so X and RightTrigger get the fixed close and select
            // labels; every other button falls through to the binding lookup.
            if (AddSpecialControl(parent, icon, button.ToString(), left, x, y)) return;

            // Uses the first binding whose button matches and labels it with that binding's game
            // key name through the string overload; if no binding uses the button, no entry is
            // added.
            for(int i = 0; i < engine.Keys.Key_data.Length; i++)
            {
                if (engine.Keys.Key_data[i].button == button)
                {
                    AddControl(parent, icon, Hotkeys.GetName((GameKeys)engine.Keys.Key_data[i].id), left, x, y);
                    return;
                }
            }
        }

        private bool AddSpecialControl(ControlCollection parent, ISpriteUI icon, 
            string key, bool left, float x, float y)
        {
            // Adds an entry and returns true only for the keys X and RightTrigger; any other key
            // returns false and adds nothing.
            if(key == "X")
            {
                var stack = new Stack(new ContentRectangle(x, y, 0, 0));
                if (left)
                {
                    stack.horizontal_alignment = HorizontalAlignment.Right;
                }
                stack.vertical_alignment = VerticalAlignment.Center;
                if (left)
                {
                    stack.Content_direction = Stack.Direction.RightLeft;
                }
                else
                {
                    stack.Content_direction = Stack.Direction.LeftRight;
                }

                Image image = new Image(icon);
                image.vertical_alignment = VerticalAlignment.Center;
                image.Zoom_local = 0.75f;
                stack.Transfer(image);
                Label label = LabelPresets.GetDefault(Localization.GetGeneral("close"), engine);
                label.Margin_local = new FloatSpace(MainData.Margin_content_items);
                stack.Transfer(label);

                parent.Transfer(stack);
                return true;
            }
            else if (key == "RightTrigger")
            {
                var stack = new Stack(new ContentRectangle(x, y, 0, 0));
                if (left)
                {
                    stack.horizontal_alignment = HorizontalAlignment.Right;
                }
                stack.vertical_alignment = VerticalAlignment.Center;
                if (left)
                {
                    stack.Content_direction = Stack.Direction.RightLeft;
                }
                else
                {
                    stack.Content_direction = Stack.Direction.LeftRight;
                }

                Image image = new Image(icon);
                image.vertical_alignment = VerticalAlignment.Center;
                image.Zoom_local = 0.75f;
                stack.Transfer(image);
                Label label = LabelPresets.GetDefault(Localization.GetGeneral("select"), engine);
                label.Margin_local = new FloatSpace(MainData.Margin_content_items);
                stack.Transfer(label);

                parent.Transfer(stack);
                return true;
            }
            return false;
        }

        private void AddControl(ControlCollection parent, ISpriteUI icon, string text, bool left, float x, float y)
        {
            // Entry layout shared with the two special cases: a zero-sized stack at (x, y), then
            // the icon at 0.75 zoom, then the label with content margin. Left-side stacks are
            // right-aligned and run RightLeft, while right-side ones run LeftRight.
            var stack = new Stack(new ContentRectangle(x, y, 0, 0));
            if (left)
            {
                stack.horizontal_alignment = HorizontalAlignment.Right;
            }
            stack.vertical_alignment = VerticalAlignment.Center;
            if (left)
            {
                stack.Content_direction = Stack.Direction.RightLeft;
            }
            else
            {
                stack.Content_direction = Stack.Direction.LeftRight;
            }

            Image image = new Image(icon);
            image.vertical_alignment = VerticalAlignment.Center;
            image.Zoom_local = 0.75f;
            stack.Transfer(image);
            Label label = LabelPresets.GetDefault(text, engine);
            label.Margin_local = new FloatSpace(MainData.Margin_content_items);
            stack.Transfer(label);

            parent.Transfer(stack);
        }
    }
}
