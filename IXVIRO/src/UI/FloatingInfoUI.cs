/*
 * Shows a centred floating banner in the game scene while a route is being copied or the game is
 * paused. The constructor builds the control tree once and attaches it to the scene UI. Each
 * Update refreshes the label, picks the next opacity animation, and attaches a tooltip with the
 * same text and a pause hint when the banner is hovered.
 */
using IXVIRO.Data;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using IXVIRO.GameWorld;

namespace IXVIRO.UI
{
    public class FloatingInfoUI
    {
        private readonly GameWorld.GameScene scene;
        private ControlCollection main_collection;
        private Label label;

        public FloatingInfoUI(GameWorld.GameScene scene)
        {
            this.scene = scene;
            GetMainControl();
            scene.UI.AddControl(main_collection);
        }

        public void Update()
        {
            bool have_content = GetLabelContent();
            // Fading out starts only while opacity is still at or above 0.5, so a banner that is
            // already below half is left to finish its fade.
            if (!have_content && main_collection.Opacity >= 0.5f)
            {
                main_collection.SetAnimation(AnimationPresets.Opacity(0, 0.2f));
            }
            else if(have_content && main_collection.Current_animation == null)
            {
                if(main_collection.Opacity <= 0.5f)
                {
                    main_collection.SetAnimation(AnimationPresets.Opacity(1f, 1, Keyframe.EaseInOut));
                }
                else if(main_collection.Opacity >= 1f)
                {
                    main_collection.SetAnimation(AnimationPresets.Opacity(0.5f, 1, Keyframe.EaseInOut));
                }
            }

            // Converts the global x, y, width and height into corner form; a rectangle at x 100
            // with width 300 spans 100 to 400.
            var rectangle = main_collection.GetRectangleGlobal().global;
            var vec_rectangle = new PriraVio.Utility.VectorRectangle(
                rectangle.x, rectangle.y,
                rectangle.x + rectangle.width, rectangle.y + rectangle.height); 
            // A hover only counts while the banner is attached, at least half visible and no
            // nested control is open on the UI.
            if (main_collection.Ui != null && main_collection.Opacity >= 0.5f
                && vec_rectangle.Intersects(
                    main_collection.Ui.Mouse.Position.X, 
                    main_collection.Ui.Mouse.Position.Y) && main_collection.Ui.Nested_count == 0)
            {
                GetTooltip();
            }
        }

        private void GetTooltip()
        {
            // Stops a second tooltip from being attached while one is already nested under this
            // collection.
            if (main_collection.Ui.HasNestedControl(main_collection)) return;

            var tooltip = TooltipPreset.Get(label.Text, scene.Engine, false);
            if(scene.Session.Speed == Session.PlaySpeed.Pause)
            {
                string paused_text = Localization.GetInfo("game_paused");
                paused_text = paused_text.Replace("{hotkey}", Hotkeys.GetHotkey(GameKeys.Toggle_pause));
                tooltip.AddDescription(paused_text);
            }

            tooltip.AddToControlBellow(main_collection);
        }

        private bool GetLabelContent()
        {
            string text = null;
            // The copy-route prompt takes precedence over the pause message when both apply.
            if(scene.Action is CopyRouteAction)
            {
                text = Localization.GetInfrastructure("route_select_vehicle");
            }
            else if(scene.Session.Speed == Session.PlaySpeed.Pause)
            {
                text = Localization.GetGeneral("game_paused");
            }

            if (text == null) return false;

            label.Text = text;
            // Pads the text by two button sizes horizontally and one vertically; with a button
            // size of 40 and text of 200 by 20 the panel becomes 280 by 60.
            main_collection.Size_local = new Microsoft.Xna.Framework.Vector2(MainData.Size_button * 2, MainData.Size_button) + 
                label.GetSizeText;
            return true;
        }

        private void GetMainControl()
        {
            main_collection = new ControlCollection(new ContentRectangle(0, 150, 1000, 64));
            main_collection.horizontal_alignment = HorizontalAlignment.Center;

            var blur = new Image(ContentRectangle.Stretched, MainData.Panel_blur_shadow);
            blur.Opacity = 0.5f;
            blur.Zoom_local = 2;
            main_collection.Transfer(blur);

            label = LabelPresets.GetMainMenu("", scene.Engine, LabelPresets.Color_link);
            label.horizontal_alignment = HorizontalAlignment.Center;
            label.Zoom_local = 0.75f;

            main_collection.Transfer(label);
        }
    }
}
