/*
 * Shows a single tab about tasks. Its Got It button marks the Tasks tutorial done, which also
 * saves the progress file.
 */
using IXVIRO.Data;

namespace IXVIRO.GameWorld.Tutorial
{
    public class TasksTutorial : BaseTutorial
    {
        public override string Name => Localization.GetTasks("tasks");
        public override bool Finished => Main.Tutorial.Tasks;

        protected override void FillTab()
        {
            Tooltip.AddDescription(Localization.GetTutorial("tasks_info"), "d");
            AddGotIt(Main.Tutorial.MarkTasks);
        }
    }
}
