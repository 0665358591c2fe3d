/*
 * Explains the game speed controls and fills the hotkey placeholders in the localized text with
 * the current bindings. Tab 0 always lists pause and speed up/down, adds the direct speed hotkeys
 * only under keyboard control, and highlights the time panel once. A second tab is reached only
 * when the session has more than one company. Otherwise tab 0 ends the tutorial by marking Time.
 */
using System;
using IXVIRO.Data;
using IXVIRO.UI;
using JALVOTRO.Engine;
using JALVOTRO.UI.Control;

namespace IXVIRO.GameWorld.Tutorial
{
    public class TimeTutorial : BaseTutorial
    {
        public override string Name => Localization.GetTutorial("time");
        public override bool Finished => Main.Tutorial.Time;

        protected override void FillTab()
        {
            Tooltip.ClearContent();
            GameScene scene = (GameScene)GameEngine.Last.Main_scene;

            if (Tab == 0)
            {
                string text = Localization.GetTutorial("time_info_1");
                text = text.Replace("{pause}", Hotkeys.GetHotkey(GameKeys.Toggle_pause));
                text = text.Replace("{up}", Hotkeys.GetHotkey(GameKeys.Speed_increase));
                text = text.Replace("{down}", Hotkeys.GetHotkey(GameKeys.Speed_decrease));

                Tooltip.AddDescription(text);

                if (GameEngine.Last.Keys.control_type == ControlType.Keyboard)
                {
                    Tooltip.AddSeparator();

                    text = Localization.GetTutorial("time_info_2");
                    text = text.Replace("{play}", Hotkeys.GetHotkey(GameKeys.Speed_play));
                    text = text.Replace("{fast}", Hotkeys.GetHotkey(GameKeys.Speed_fast));
                    text = text.Replace("{fastest}", Hotkeys.GetHotkey(GameKeys.Speed_fastest));

                    Tooltip.AddDescription(text);
                }

                // Example: a session with 3 companies shows Next and goes on to tab 1. With 1
                // company, Got It marks Time on this tab.
                if (scene.Session.Companies.Count > 1)
                    AddNext();
                else
                    AddGotIt(Main.Tutorial.MarkTime);


                // Runs on the tooltip's first update so the time panel is highlighted once, then
                // clears the handler.
                Tooltip.Main_control.OnUpdate += () =>
                {
                    TutorialSystem.HighlightControl(Tooltip.Main_control, scene.Time_ui.Main_control, scene);
                    Tooltip.Main_control.OnUpdate!.Clear();
                };
            }
            else
            {
                Tooltip.AddDescription(Localization.GetTutorial("time_info_3"));
                AddGotIt(Main.Tutorial.MarkTime);
            }
        }
    }
}
