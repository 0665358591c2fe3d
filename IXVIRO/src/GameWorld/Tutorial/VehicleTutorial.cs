/*
 * Two-tab explanation of vehicles. The first tab offers Next, and the second offers Got It, which
 * marks Vehicle finished and saves. Both tabs clear the tooltip before adding text.
 */
using IXVIRO.Data;

namespace IXVIRO.GameWorld.Tutorial
{
    public class VehicleTutorial : BaseTutorial
    {
        public override string Name => Localization.GetInfrastructure("vehicles");
        public override bool Finished => Main.Tutorial.Vehicle;

        protected override void FillTab()
        {
            Tooltip.ClearContent();

            if (Tab == 0)
            {
                Tooltip.AddDescription(Localization.GetTutorial("vehicle_info_1"));
                Tooltip.AddSeparator();
                Tooltip.AddDescription(Localization.GetTutorial("vehicle_info_2"));
                AddNext();
            }
            else
            {
                Tooltip.AddDescription(Localization.GetTutorial("vehicle_info_3"));
                Tooltip.AddSeparator();
                // The literal token a180 in this localized string is replaced with stratus_156
                // before it is shown.
                Tooltip.AddDescription(Localization.GetTutorial("vehicle_info_4").Replace("a180", "stratus_156"));

                AddGotIt(Main.Tutorial.MarkVehicle);
            }
        }
    }
}
