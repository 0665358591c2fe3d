/*
 * One-page competition tutorial: two tutorial texts split by a separator, then a got-it button
 * that records completion in Main.Tutorial, which Finished reads back.
 */
using Microsoft.Xna.Framework;
using IXVIRO.UI.Floating;
using IXVIRO.Data;

namespace IXVIRO.GameWorld.Tutorial
{
    public class CompetitionTutorial : BaseTutorial
    {
        public override string Name => Localization.GetTutorial("competition");
        public override bool Finished => Main.Tutorial.Competition;

        protected override void FillTab()
        {
            Tooltip.AddDescription(Localization.GetTutorial("competition_info_1"));

            Tooltip.AddSeparator();

            Tooltip.AddDescription(Localization.GetTutorial("competition_info_2"));
            AddGotIt(() => Main.Tutorial.MarkCompetition());
        }
    }
}
