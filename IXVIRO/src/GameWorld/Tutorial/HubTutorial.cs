/*
 * Hub tutorial that waits for the player to build a first hub. Page 0 explains hubs and offers a
 * button that picks a random city. While the player looks at cities, the button highlights the hub
 * button of each newly selected city. When the player's hub count leaves zero, page 0 moves itself
 * to the next page. That page names the building-lock level and ends with a got-it button that
 * marks the hub tutorial done. The scene is read once per FillTab and captured by the update
 * handlers.
 */
using Microsoft.Xna.Framework;
using JALVOTRO.UI.Control;
using IXVIRO.GameWorld.Tasks;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using IXVIRO.UI.Floating;
using System;
using System.Linq;
using IXVIRO.Data;

namespace IXVIRO.GameWorld.Tutorial
{
    public class HubTutorial : BaseTutorial
    {
        public override string Name => Localization.GetCompany("hub");
        public override bool Finished => Main.Tutorial.Hub;

        protected override void FillTab()
        {
            Tooltip.ClearContent();
            // Taken from the last engine's main scene and kept for the handlers below, so they act
            // on the scene that was current when the page was built.
            GameScene scene = (GameScene)JALVOTRO.Engine.GameEngine.Last.Main_scene;

            switch (Tab)
            {
                case 0:
                    {
                        Tooltip.AddDescription(Localization.GetTutorial("hub_info_1"));

                        Tooltip.AddSeparator();

                        // The icon tag is appended after the localized text, so the storage icon
                        // ends the line.
                        string request = Localization.GetInfo("buy_hub");
                        request += " <!cicon_storage>";
                        var info_control = Tooltip.AddDescription(request);

                        // Add 'Find a city' button
                        var find_city_button = ButtonPresets.TextBlack(new ContentRectangle(0, 0, 300, MainData.Size_button), Localization.GetTutorial("find_a_city"), JALVOTRO.Engine.GameEngine.Last).Control;
                        find_city_button.horizontal_alignment = HorizontalAlignment.Center;
                        find_city_button.Margin_local = new PriraVio.Utility.FloatSpace(MainData.Margin_content, MainData.Margin_content_items);
                        // Each press asks FirstHubTask to pick a random city for the current
                        // session.
                        find_city_button.OnButtonPress += () =>
                        {
                            FirstHubTask.SelectRandomCity((JALVOTRO.Engine.GameEngine.Last.Main_scene as GameScene).Session);
                        };
                        Tooltip.AddContent(find_city_button, null, false);

                        AddNext();

                        // Remembers the city last seen as selected, so the highlight is raised
                        // once per new selection and not on every frame.
                        CityUser? last = null;

                        find_city_button.OnUpdate += () =>
                        {
                            CityUI? city_ui = scene.Selection.GetCityUI();
                            // With no selection, last resets to null, so picking the same city
                            // again later highlights it anew. When the selection is unchanged,
                            // nothing happens.
                            if (city_ui == null || city_ui.City == last)
                            {
                                last = city_ui == null ? null : city_ui.City;
                                return;
                            }
                            last = city_ui.City;

                            // Points the tutorial at the hub button of the newly selected city's
                            // UI.
                            TutorialSystem.HighlightControl(Tooltip.Main_control, city_ui.Button_hub, scene);
                        };

                        byte next = (byte)(this.Tab + 1);
                        // The watcher is attached only if the player has no hub yet; with a hub
                        // already owned, page 0 stays until Next is pressed.
                        if (scene.Session.GetPlayer().Hubs == 0)
                        {
                            info_control.OnUpdate += () =>
                            {
                                if (scene.Session.GetPlayer().Hubs == 0)
                                    return;

                                SetTab(next);
                                // SetTab rebuilds the page, and clearing the handlers stops this
                                // check from running again.
                                info_control.OnUpdate.Clear();
                            };
                        }
                        break;
                    }
                default:
                    string text;
                    text = Localization.GetTutorial("hub_info_2");
                    // {level} becomes a star icon followed by the cleaned number from
                    // MainData.Defaults.City_buildings_lock.
                    text = text.Replace("{level}", "<!cicon_star> " + StrConversions.CleanNumber(MainData.Defaults.City_buildings_lock));

                    Tooltip.AddDescription(text);
                    AddGotIt(() => Main.Tutorial.MarkHub());
                    break;
            }
        }
    }
}
