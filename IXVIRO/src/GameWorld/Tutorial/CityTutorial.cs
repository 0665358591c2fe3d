/*
 * One-page city tutorial: it shows the general city info, a separator, the city tutorial text and
 * a got-it button that records the city tutorial as finished, which Finished then reports.
 */
using Microsoft.Xna.Framework;
using IXVIRO.UI.Floating;
using IXVIRO.Data;

namespace IXVIRO.GameWorld.Tutorial
{
    public class CityTutorial : BaseTutorial
    {
        public override string Name => Localization.GetGeneral("class_city");
        public override bool Finished => Main.Tutorial.City;

        protected override void FillTab()
        {
            Tooltip.AddDescription(Localization.GetInfo("city"));

            Tooltip.AddSeparator();

            Tooltip.AddDescription(Localization.GetTutorial("city"));
            AddGotIt(() => Main.Tutorial.MarkCity());
        }
    }
}
