/*
 * Shows a two-page tooltip tutorial, and Tab picks which page is filled. Page 0 swaps the {key}
 * placeholder for a gamepad or a mouse-and-keyboard marker and adds a Next button. The other page
 * does the same with its own markers and ends with a Got-it button wired to MarkTooltips. Finished
 * reads the saved tutorial flag.
 */
using IXVIRO.Data;
using JALVOTRO.Engine;

namespace IXVIRO.GameWorld.Tutorial
{
    /// <summary>
    /// Two pages about opening and closing tooltips; the key icon depends on whether a controller
    /// is in use.
    /// </summary>
    public class TooltipTutorial : BaseTutorial
    {
        public override string Name => Localization.GetTutorial("tooltips");
        public override bool Finished => Main.Tutorial.Tooltips;

        protected override void FillTab()
        {
            if (Tab == 0)
            {
                string text = Localization.GetTutorial("tooltips_info_01");

                // The control type is checked each time a page is filled, so switching input
                // changes the icons shown.
                if (Tooltip.Engine.Keys.control_type == ControlType.Gamepad)
                    text = text.Replace("{key}", "<!cicon_sd_l2:38>");
                else
                    text = text.Replace("{key}", "<!cicon_mmb_x2:34> / <!ck:" + Localization.GetInput("key_alt") + ">");

                Tooltip.AddDescription(text, "d");
                AddNext();
            }
            else
            {
                string text = Localization.GetTutorial("tooltips_info_02");

                if (Tooltip.Engine.Keys.control_type == ControlType.Gamepad)
                    text = text.Replace("{key}", "<!cicon_sd_x:38>");
                else
                    text = text.Replace("{key}", "<!cicon_rmb_x2:34>");

                Tooltip.AddDescription(text, "d");
                AddGotIt(Main.Tutorial.MarkTooltips);
            }
        }
    }
}
