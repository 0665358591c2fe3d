/*
 * Two-page tutorial on indirect travel. Tab 0 shows two texts split by a separator, followed by a
 * Next button. Every later tab shows two more texts and a got-it button that marks the indirect
 * tutorial finished in Main.Tutorial, the flag Finished returns.
 */
using Microsoft.Xna.Framework;
using IXVIRO.UI.Floating;
using IXVIRO.Data;

namespace IXVIRO.GameWorld.Tutorial
{
    public class IndirectTutorial : BaseTutorial
    {
        public override string Name => Localization.GetTutorial("indirect");
        public override bool Finished => Main.Tutorial.Indirect;

        protected override void FillTab()
        {
            // The page is cleared before each rebuild because SetTab calls FillTab again on the
            // same tooltip.
            Tooltip.ClearContent();

            switch (Tab)
            {
                case 0:
                    Tooltip.AddDescription(Localization.GetTutorial("indirect_info_1"));

                    Tooltip.AddSeparator();

                    Tooltip.AddDescription(Localization.GetTutorial("indirect_info_2"));
                    AddNext();
                    break;
                default:
                    Tooltip.AddDescription(Localization.GetTutorial("indirect_info_3"));

                    Tooltip.AddSeparator();

                    Tooltip.AddDescription(Localization.GetTutorial("indirect_info_4"));
                    AddGotIt(() => Main.Tutorial.MarkIndirect());
                    break;
            }
        }
    }
}
