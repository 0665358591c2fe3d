/*
 * Walks the player through creating a first route in three tabs: open the route tool, pick two
 * cities, then pick a vehicle and, for road or rail vehicles, buy the road. Each tab registers
 * OnUpdate handlers that poll the scene's current action every frame. On tabs 0 and 1 these
 * handlers advance to the next tab once the player has done the step, then clear themselves.
 * Highlights are drawn through TutorialSystem.HighlightControl. If route creation is already open
 * when the tutorial is built, it starts on the second tab.
 */
using System;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.UI;
using JALVOTRO.Engine;
using JALVOTRO.UI.Control;

namespace IXVIRO.GameWorld.Tutorial
{
    public class RouteTutorial : BaseTutorial
    {
        public override string Name => Localization.GetVehicle("route");
        public override bool Finished => Main.Tutorial.Route;

        public RouteTutorial()
        {
            GameScene scene = (GameScene)GameEngine.Last.Main_scene;

            if (scene.Action is CreateNewRouteAction)
                SetTabOnCreate(1);
        }

        protected override void FillTab()
        {
            Tooltip.ClearContent();
            GameScene scene = (GameScene)GameEngine.Last.Main_scene;

            if (Tab == 0)
            {
                Tooltip.AddDescription(Localization.GetInfo("route"));
                Tooltip.AddSeparator();

                IControl control = Tooltip.AddDescription(Localization.GetTutorial("route_info_1"));
                AddNext();


                // The next tab is captured in a local, so the handler moves to the tab after the
                // one it was built for, whatever Tab holds when it fires.
                byte tab = (byte)(Tab + 1);

                // This handler is added only while route creation is not yet open. It waits for
                // the player to open it and then moves on.
                if (!(scene.Action is CreateNewRouteAction))
                    control.OnUpdate += () =>
                    {
                        if (!(scene.Action is CreateNewRouteAction))
                            return;

                        SetTab(tab);
                        control.OnUpdate!.Clear();
                    };

                // Points at the new-route button only when no other action is active, and does so
                // just once on the first update.
                if (scene.Action == null)
                    Tooltip.Main_control.OnUpdate += () =>
                    {
                        TutorialSystem.HighlightControl(Tooltip.Main_control, scene.Create_ui.Button_new_route, scene);
                        Tooltip.Main_control.OnUpdate!.Clear();
                    };
            }
            else if (Tab == 1)
            {
                Tooltip.AddDescription(Localization.GetTutorial("route_info_2"));
                Tooltip.AddSeparator();

                IControl control = Tooltip.AddDescription(Localization.GetTutorial("route_info_3"));
                AddNext();


                byte tab = (byte)(Tab + 1);

                if (scene.Action is CreateNewRouteAction)
                    control.OnUpdate += () =>
                    {
                        if (!(scene.Action is CreateNewRouteAction action))
                            return;

                        // Stays on this tab unless exactly two cities are chosen and the first one
                        // has a hub for the player. It also stays when the second city's level
                        // toward the first is 0 while the first's level toward the second is 1.
                        if (
                            action.Settings.Cities.Count != 2 ||
                            action.Settings.Cities[0].GetHub(scene.Session.Player) == null ||
                            (action.Settings.Cities[1].Destinations.GetLevel(action.Settings.Cities[0].City) == 0 &&
                            action.Settings.Cities[0].Destinations.GetLevel(action.Settings.Cities[1].City) == 1))
                            return;

                        SetTab(tab);
                        control.OnUpdate!.Clear();
                    };

                // Highlights the add-city button once the route action exists, then clears the
                // handler.
                Tooltip.Main_control.OnUpdate += () =>
                {
                    if (!(scene.Action is CreateNewRouteAction action))
                        return;

                    TutorialSystem.HighlightControl(Tooltip.Main_control, action.Button_add_city, scene);
                    Tooltip.Main_control.OnUpdate!.Clear();
                };
            }
            else
            {
                Tooltip.AddDescription(Localization.GetTutorial("route_info_4"));
                AddGotIt(Main.Tutorial.MarkRoute);

                // These flags make each highlight happen once. The handler is cleared only after
                // both have fired, so for a vehicle that is neither road nor train it keeps
                // polling.
                bool vehicle = false;
                bool road = false;

                Tooltip.Main_control.OnUpdate += () =>
                {
                    if (!(scene.Action is CreateNewRouteAction action))
                        return;

                    if (!vehicle)
                    {
                        TutorialSystem.HighlightControl(Tooltip.Main_control, action.Button_select_vehicle, scene);
                        vehicle = true;
                    }
                    else if (!road)
                    {
                        // The road button is highlighted only after it and its Ui exist, so the
                        // highlight waits until that button is actually shown.
                        if (action.Settings.GetVehicleEntity() is RoadVehicleEntity || action.Settings.GetVehicleEntity() is TrainEntity)
                            if (action.BUtton_buy_road != null && action.BUtton_buy_road.Ui != null)
                            {
                                TutorialSystem.HighlightControl(Tooltip.Main_control, action.BUtton_buy_road, scene);
                                road = true;
                            }
                    }

                    if (vehicle && road)
                        Tooltip.Main_control.OnUpdate!.Clear();
                };
            }
        }
    }
}
