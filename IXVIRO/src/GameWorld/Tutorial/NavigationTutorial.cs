/*
 * Two-page camera tutorial: tab 0 explains moving the map and any later tab explains zooming. Each
 * text has its {keys} placeholder filled for the current input method: stick icons on a gamepad,
 * or mouse icons plus the player's current hotkey bindings otherwise. The last page's got-it
 * button marks navigation as done.
 */
using Microsoft.Xna.Framework;
using IXVIRO.UI.Floating;
using System;
using IXVIRO.Data;

namespace IXVIRO.GameWorld.Tutorial
{
    public class NavigationTutorial : BaseTutorial
    {
        public override string Name => Localization.GetTutorial("navigation");
        public override bool Finished => Main.Tutorial.Navigation;

        protected override void FillTab()
        {
            // The text and the button rows are tagged, so when a tab change triggers this again
            // they replace the old ones in place.
            string text;

            // Tab 0 is the movement page; every other value shows the zoom page.
            switch (Tab)
            {
                case 0:
                    text = Localization.GetTutorial("navigation_info_01");
                    // The input type is read at build time, so switching between gamepad and
                    // keyboard shows on the next rebuild.
                    if (Tooltip.Engine.Keys.control_type == JALVOTRO.Engine.ControlType.Gamepad)
                    {
                        text = text.Replace("{keys}", "<!cicon_sd_lstick_left:38> / <!cicon_sd_lstick_right:38> / <!cicon_sd_lstick_up:38> / <!cicon_sd_lstick_down:38>");
                    }
                    else
                    {
                        // Bindings are looked up live, so rebound keys appear in the text. The
                        // order is left, right, up, down.
                        text = text.Replace("{keys}", $"<!cicon_mmb_x2:34> / {Hotkeys.GetHotkey(GameKeys.Move_left)} / {Hotkeys.GetHotkey(GameKeys.Move_right)} / {Hotkeys.GetHotkey(GameKeys.Move_up)} / {Hotkeys.GetHotkey(GameKeys.Move_down)}");
                    }

                    Tooltip.AddDescription(text, "d");
                    AddNext();
                    break;
                default:
                    text = Localization.GetTutorial("navigation_info_02");
                    if (Tooltip.Engine.Keys.control_type == JALVOTRO.Engine.ControlType.Gamepad)
                    {
                        text = text.Replace("{keys}", "<!cicon_sd_rstick_up:38> / <!cicon_sd_rstick_down:38>");
                    }
                    else
                    {
                        // Zoom in is listed before zoom out, after the mouse icon.
                        text = text.Replace("{keys}", "<!cicon_ms_x2:34> / " + Hotkeys.GetHotkey(GameKeys.Zoom_in) + " / " + Hotkeys.GetHotkey(GameKeys.Zoom_out));
                    }

                    Tooltip.AddDescription(text, "d");
                    AddGotIt(() => Main.Tutorial.MarkNavigation());
                    break;
            }
        }
    }
}
