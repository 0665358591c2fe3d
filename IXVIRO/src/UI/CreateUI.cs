/*
 * Builds and maintains the bottom-centre toolbar of the game scene, with buttons for a new route,
 * new road, new rails, remove mode and map views. The constructor creates a five-column grid,
 * fills it according to which transport types the scene settings allow, and adds it to the scene
 * UI. Update runs each frame. It hides and fades the toolbar while the scene has an active action,
 * restores it when the action ends, and keeps the views icon in step with the map view. Each build
 * button starts an action through SetOverrideAction, and the views button stores its open state in
 * UIHistory under "views".
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;

namespace IXVIRO.UI
{
    public class CreateUI
    {
        /// <summary>
        /// Scene whose UI, settings, map view and current action drive the toolbar.
        /// </summary>
        private GameScene scene;

        /// <summary>
        /// One-row grid of five columns; Update reads its Mouse_visible flag to tell whether the
        /// toolbar is currently shown, so each branch there acts only on a transition.
        /// </summary>
        private Grid main_grid;

        private Button button_new_route;
        /// <summary>
        /// The road and rails buttons stay null when the scene settings disable that transport
        /// type, which is why Update checks them for null.
        /// </summary>
        private Button button_new_road;
        private Button button_new_rails;
        private Button button_remove;
        private Button button_views;
        /// <summary>
        /// Icon inside the views button, swapped by Update to show the current map view.
        /// </summary>
        private Image icon_views;

        /// <summary>
        /// Side length of the main button in UI units: the grid is five of these wide (500) and one
        /// high (100), and the small buttons use 75% of it (75).
        /// </summary>
        public static int Button_size
        {
            get
            {
                return 100;
            }
        }

        public Button Button_new_route
        {
            get
            {
                return button_new_route;
            }
        }

        /// <summary>
        /// Order matters: the grid must exist before GetNewRoute transfers buttons into it, and it
        /// is added to the scene UI only after every button is in place.
        /// </summary>
        public CreateUI(GameScene scene)
        {
            this.scene = scene;

            GetMainControl();

            GetNewRoute(scene.UI);

            // Reopens the views panel if ToggleViews last recorded it as open.
            if (UIHistory.Get("views", false))
                ViewsUI.Open(scene);

            scene.UI.AddControl(main_grid);
        }

        public void Update()
        {
            // Entering an action: this branch sets Mouse_visible to false, so its condition fails
            // on later frames until the action ends.
            if (scene.Action != null && main_grid.Mouse_visible)
            {
                ViewsUI.Close();

                main_grid.Mouse_visible = false;
                button_new_route.Mouse_visible = false;

                if (button_new_road != null)
                    button_new_road.Mouse_visible = false;

                if (button_new_rails != null)
                    button_new_rails.Mouse_visible = false;

                // A fade is started only when no other animation is running, so a fade requested
                // during the opening animation is not started.
                if (main_grid.Opacity > 0 && main_grid.Current_animation == null)
                    main_grid.SetAnimation(AnimationPresets.Opacity(0, 0.2f));
            }
            else if (scene.Action == null && !main_grid.Mouse_visible)
            {
                // Leaving an action: the views panel is reopened only if the saved state says it
                // was open.
                if (UIHistory.Get("views", false))
                    ViewsUI.Open(scene);

                main_grid.Mouse_visible = true;
                button_new_route.Mouse_visible = true;

                if (button_new_road != null)
                    button_new_road.Mouse_visible = true;

                if (button_new_rails != null)
                    button_new_rails.Mouse_visible = true;

                if (main_grid.Opacity < 1 && main_grid.Current_animation == null)
                    main_grid.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            }

            // While the views panel is open, the button shows the left icon. Otherwise it shows
            // the icon for map view 0, 1 or 2, and any other view value leaves the previous
            // graphic in place.
            if (ViewsUI.Opened)
                icon_views.Graphics = MainData.Icon_left.Upscale;
            else if (scene.Map.view == 0)
                icon_views.Graphics = MainData.Icon_views;
            else if (scene.Map.view == 1)
                icon_views.Graphics = MainData.Icon_view_company;
            else if (scene.Map.view == 2)
                icon_views.Graphics = MainData.Icon_view_profit;

            // The icon is resized to its texture's pixel size because the graphics swapped above
            // may differ in dimensions.
            icon_views.Size_local = new Vector2(icon_views.Graphics.Width, icon_views.Graphics.Height);
        }

        private void GetMainControl()
        {
            // Anchored at the bottom centre and raised by Margin_content, with five equally
            // weighted columns.
            main_grid = new Grid(new ContentRectangle(0, -MainData.Margin_content, Button_size * 5, Button_size, 1), 5, 1, SizeType.Weight);
            main_grid.horizontal_alignment = HorizontalAlignment.Center;
            main_grid.vertical_alignment = VerticalAlignment.Bottom;

            // Starts transparent and at zoom 0 so the opening animation fades it in and grows it
            // to full size over 0.2 seconds with ease-out.
            main_grid.Opacity = 0;
            main_grid.Zoom_local = 0;

            Animation a = AnimationPresets.Opacity(1, 0.2f, Keyframe.EaseOut);
            a.Add(AnimationPresets.Zoom(1, 0.2f, Keyframe.EaseOut));

            main_grid.SetAnimation(a);

            // The close animation reverses this with ease-in, fading and shrinking back to 0.
            a = AnimationPresets.Opacity(0, 0.2f, Keyframe.EaseIn);
            a.Add(AnimationPresets.Zoom(0, 0.2f, Keyframe.EaseIn));

            main_grid.SetCloseAnimation(a);
        }

        private void GetNewRoute(UIHandler ui)
        {
            // The large route button takes the centre column, index 2.
            button_new_route = ButtonPresets.Icon(ContentRectangle.Stretched, MainData.Icon_new_route, scene.Engine, MainData.Panel_round_button, MainData.Panel_round_button_hover, MainData.Sound_button_01_press, MainData.Sound_button_01_hover).Control;
            button_new_route.OnButtonPress += () => StartNewRoute(ui);
            button_new_route.OnMouseStillTime += () => GetNewRouteTooltip(ui);
            button_new_route.Effect = MainData.Shader_overlay_with_back.Effect;

            main_grid.Transfer(button_new_route, 2, 0, 1, 1);

            // The small containers are 75 by 75 (0.75 × Button_size) and bottom-aligned within
            // their cells.
            ControlContainer container = new ControlContainer(new ContentRectangle(0, 0, Button_size * 0.75f, Button_size * 0.75f, 1));
            container.vertical_alignment = VerticalAlignment.Bottom;

            // With roads only, the road container sits in column 1 next to the route button. With
            // both roads and trains it moves to column 0 so that rails can take column 1. Example:
            // both enabled gives road 0, rails 1, route 2, remove 3, views 4; roads only leaves
            // column 0 empty.
            if (scene.Settings.RoadVehicles() && !scene.Settings.Trains())
                main_grid.Transfer(container, 1, 0, 1, 1);
            else if (scene.Settings.RoadVehicles())
                main_grid.Transfer(container, 0, 0, 1, 1);

            if (scene.Settings.RoadVehicles())
            {
                button_new_road = ButtonPresets.Icon(ContentRectangle.Stretched, MainData.Icon_new_road, scene.Engine, MainData.Panel_round_button_small, MainData.Panel_round_button_small_hover, MainData.Sound_button_01_press, MainData.Sound_button_01_hover).Control;
                button_new_road.OnButtonPress += () => StartNewRoad(ui);
                button_new_road.OnMouseStillTime += () => GetNewRoadTooltip(ui);
                button_new_road.Effect = MainData.Shader_overlay_with_back.Effect;

                container.TransferContent(button_new_road);
            }

            // A new container is created even when trains are off; in that case it is never added
            // to the grid.
            container = new ControlContainer(new ContentRectangle(0, 0, Button_size * 0.75f, Button_size * 0.75f, 1));
            container.vertical_alignment = VerticalAlignment.Bottom;

            if (scene.Settings.Trains())
                main_grid.Transfer(container, 1, 0, 1, 1);

            if (scene.Settings.Trains())
            {
                button_new_rails = ButtonPresets.Icon(ContentRectangle.Stretched, MainData.Icon_new_rails, scene.Engine, MainData.Panel_round_button_small, MainData.Panel_round_button_small_hover, MainData.Sound_button_01_press, MainData.Sound_button_01_hover).Control;
                button_new_rails.OnButtonPress += () => StartNewRails(ui);
                button_new_rails.OnMouseStillTime += () => GetNewRailsTooltip(ui);
                button_new_rails.Effect = MainData.Shader_overlay_with_back.Effect;

                container.TransferContent(button_new_rails);
            }

            container = new ControlContainer(new ContentRectangle(0, 0, Button_size * 0.75f, Button_size * 0.75f, 1));
            // Right-aligned so the remove and views buttons sit at the right side of their
            // columns.
            container.horizontal_alignment = HorizontalAlignment.Right;
            container.vertical_alignment = VerticalAlignment.Bottom;

            main_grid.Transfer(container, 3, 0, 1, 1);

            ButtonItem item = ButtonPresets.Icon(ContentRectangle.Stretched, MainData.Icon_dozer, scene.Engine, MainData.Panel_round_button_small, MainData.Panel_round_button_small_hover, MainData.Sound_button_01_press, MainData.Sound_button_01_hover);
            // The dozer icon is scaled to 75% inside its button.
            item.Icon.Zoom_local = 0.75f;

            button_remove = item.Control;
            button_remove.OnButtonPress += () => StartRemoveMode();
            button_remove.OnMouseStillTime += () => GetRemoveTooltip(ui);
            button_remove.Effect = MainData.Shader_overlay_with_back.Effect;

            container.TransferContent(button_remove);

            // Remove mode is disabled when neither roads nor trains are allowed.
            button_remove.Enabled = scene.Settings.RoadVehicles() || scene.Settings.Trains();

            container = new ControlContainer(new ContentRectangle(0, 0, Button_size * 0.75f, Button_size * 0.75f, 1));
            container.horizontal_alignment = HorizontalAlignment.Right;
            container.vertical_alignment = VerticalAlignment.Bottom;

            main_grid.Transfer(container, 4, 0, 1, 1);

            item = ButtonPresets.Icon(ContentRectangle.Stretched, MainData.Icon_views, scene.Engine, MainData.Panel_round_button_small, MainData.Panel_round_button_small_hover, MainData.Sound_button_01_press, MainData.Sound_button_01_hover);
            // Kept so that Update can swap the graphic shown on the views button.
            icon_views = item.Icon;

            button_views = item.Control;
            button_views.OnButtonPress += () => ToggleViews();
            button_views.OnMouseStillTime += () => GetViewsTooltip(ui);
            button_views.Effect = MainData.Shader_overlay_with_back.Effect;

            container.TransferContent(button_views);
        }

        /// <summary>
        /// The tooltip title is the hotkey text, a space, then the localized name. It is shown
        /// above the button when the mouse rests on it.
        /// </summary>
        private void GetNewRouteTooltip(UIHandler ui)
        {
            TooltipPreset tooltip = TooltipPreset.Get(Hotkeys.GetHotkey(GameKeys.New_route) + " " + Localization.GetInfrastructure("new_route"), scene.Engine, icon: MainData.Icon_new_route);
            tooltip.AddDescription(Localization.GetInfo("new_route"));
            tooltip.AddToControlAbove(button_new_route, ui);
        }

        private void StartNewRoute(UIHandler ui)
        {
            CreateNewRouteAction action = new CreateNewRouteAction(scene);
            scene.SetOverrideAction(action);
        }

        private void GetNewRoadTooltip(UIHandler ui)
        {
            TooltipPreset tooltip = TooltipPreset.Get(Hotkeys.GetHotkey(GameKeys.New_road) + " " + Localization.GetInfrastructure("new_road"), scene.Engine, icon: MainData.Icon_new_road);
            tooltip.AddDescription(Localization.GetInfo("new_road"));
            tooltip.AddToControlAbove(button_new_road, ui);
        }

        /// <summary>
        /// Roads and rails share CreateNewRoadAction: the flag is true here for road and false in
        /// StartNewRails for rails.
        /// </summary>
        private void StartNewRoad(UIHandler ui)
        {
            CreateNewRoadAction action = new CreateNewRoadAction(true, scene);
            scene.SetOverrideAction(action);
        }

        private void GetNewRailsTooltip(UIHandler ui)
        {
            TooltipPreset tooltip = TooltipPreset.Get(Hotkeys.GetHotkey(GameKeys.New_rails) + " " + Localization.GetInfrastructure("new_rails"), scene.Engine, icon: MainData.Icon_new_rails);
            tooltip.AddDescription(Localization.GetInfo("new_rails"));
            tooltip.AddToControlAbove(button_new_rails, ui);
        }

        private void StartNewRails(UIHandler ui)
        {
            CreateNewRoadAction action = new CreateNewRoadAction(false, scene);
            scene.SetOverrideAction(action);
        }

        private void GetRemoveTooltip(UIHandler ui)
        {
            TooltipPreset tooltip = TooltipPreset.Get(Hotkeys.GetHotkey(GameKeys.Remove_mode) + " " + Localization.GetInfrastructure("remove_mode"), scene.Engine, icon: MainData.Icon_dozer);
            tooltip.AddDescription(Localization.GetInfo("remove_mode"));
            tooltip.AddToControlAbove(button_remove, ui);
        }

        private void StartRemoveMode()
        {
            RemoveModeAction action = new RemoveModeAction(false, scene);
            scene.SetOverrideAction(action);
        }

        private void GetViewsTooltip(UIHandler ui)
        {
            // Unlike the other tooltips, this one has no hotkey or icon and opens to the left of
            // the button, which sits in the rightmost column.
            TooltipPreset tooltip = TooltipPreset.Get(Localization.GetInfrastructure("views"), scene.Engine);
            tooltip.AddDescription(Localization.GetInfo("views"));
            tooltip.AddToControlLeft(button_views, ui);
        }

        /// <summary>
        /// Toggles the panel first, then records the resulting open state so that the constructor
        /// and Update can restore it.
        /// </summary>
        private void ToggleViews()
        {
            ViewsUI.Toggle(scene);

            UIHistory.Add("views", ViewsUI.Opened);
        }
    }
}
