/*
 * Two-page discovery tutorial. Tab 0 shows the first two texts with a Next button. Any other tab
 * shows the last two texts with a got-it button that marks the discovery tutorial finished.
 */
using Microsoft.Xna.Framework;
using IXVIRO.UI.Floating;
using IXVIRO.Data;

namespace IXVIRO.GameWorld.Tutorial
{
    public class DiscoveryTutorial : BaseTutorial
    {
        public override string Name => Localization.GetMainMenu("gamemode_discover");

        public override bool Finished => Main.Tutorial.Discovery;

        protected override void FillTab()
        {
            // FillTab runs again on each tab change and these descriptions carry no tag, so the
            // old page is cleared before the new one is built.
            Tooltip.ClearContent();

            switch (Tab)
            {
                case 0:
                    Tooltip.AddDescription(Localization.GetTutorial("discovery_info_1"));

                    Tooltip.AddSeparator();

                    Tooltip.AddDescription(Localization.GetTutorial("discovery_info_2"));
                    AddNext();
                    break;
                // Every tab other than 0 lands here, so a tab value past 1 still shows the final
                // page.
                default:
                    Tooltip.AddDescription(Localization.GetTutorial("discovery_info_3"));

                    Tooltip.AddSeparator();

                    Tooltip.AddDescription(Localization.GetTutorial("discovery_info_4"));
                    AddGotIt(() => Main.Tutorial.MarkDiscovery());
                    break;
            }
        }
    }
}
