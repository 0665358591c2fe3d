/*
 * Tracks a company-size goal by comparing the player company's passengers this month with a fixed
 * threshold for the current Level. Both constructors set the requirement before the first progress
 * call, because progress divides by it. Each progress read also rewrites the State text, and
 * Finished counts as reached once the ratio hits 1. Update reacts only when the player company
 * object changes; it then picks a new Level from last month's passengers. Saving writes Level
 * alone, and loading rebuilds the requirement from it.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using IXVIRO.UI.Floating;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;

namespace IXVIRO.GameWorld.Tasks
{
    /// <summary>
    /// Company-size goal: this month's passengers against the requirement for Level.
    /// </summary>
    public class CompanyTask : ITask
    {
        /// <summary>
        /// Compared by reference in Update to detect that the player company was replaced.
        /// </summary>
        private Company player;

        public int Level { get; private set; }

        /// <summary>
        /// Divisor for Progress and Last, so it has to be filled from Level before either is read.
        /// </summary>
        private long requirement;

        /// <summary>
        /// Holds whatever the last GetProgress call wrote; State only returns it.
        /// </summary>
        private string state;

        public float Progress => GetProgress();
        /// <summary>
        /// Last month's ratio; unlike Progress it leaves state untouched.
        /// </summary>
        public float Last => GetLast();

        public string Header => "<!cicon_company> " + GetHeader();
        public string State => state;
        public bool Bonus => false;

        public CompanyTask(int level, Session session)
        {
            player = session.GetPlayer();
            Level = level;

            // The requirement comes first, since GetProgress divides by it and also builds the
            // first State text.
            GetRequirement();
            GetProgress();
        }
        public CompanyTask(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            player = scene.Session.GetPlayer();
            SetData(header, stream, scene);
            // Called once Level and requirement are restored, so State is not empty after a load.
            GetProgress();
        }

        public void LanguageChange(Session session)
        {

        }
        public void Select(Session session)
        {
            if (!session.Scene.Selection.IsSelected(player))
                session.Scene.Selection.AddUI(new CompanyUI(player, session.Scene));
        }

        /// <summary>
        /// Sets things up again only when the player company object changes, with Level based on
        /// last month's passengers.
        /// </summary>
        public void Update(Session session)
        {
            // Reference check: the task keeps its Level as long as the same company object stays
            // the player.
            if (player == session.GetPlayer())
                return;

            player = session.GetPlayer();

            // For example, 40,000 passengers last month is not below level 5's 40,000, so the
            // result is level 6 with a requirement of 100,000.
            Level = GetLevel(player, true);
            GetRequirement();
            GetProgress();
        }
        public void NextMonth(Session session)
        {

        }
        /// <summary>
        /// This goes through GetProgress, so checking completion also refreshes State; 300 of 300
        /// at level 1 gives 1.0 and finishes.
        /// </summary>
        public bool Finished(Session session) => GetProgress() >= 1;
        public void AddInfo(TooltipPreset tooltip, GameScene scene)
        {
            tooltip.AddDescription(Localization.GetInfo("company_clasification"));
            tooltip.AddSeparator();

            tooltip.AddStatsLine(Localization.GetCompany("company_clasification"), GetHeader() + " <!cicon_star> " + StrConversions.CleanNumber(Level));
            // The next-level line is added only below level 10, using the size name and star for
            // Level + 1.
            if(Level < 10) tooltip.AddStatsLine(Localization.GetGeneral("next"), Localization.GetCompany("company_size_" + (Level + 1)) +  " <!cicon_star> " + StrConversions.CleanNumber(Level + 1), true, 1);

            tooltip.AddSeparator();

            tooltip.AddBoldLabel(Localization.GetGeneral("passengers"));
            // These values are passed as lambdas, so the figures are read when the lambda runs
            // rather than fixed when the tooltip is built.
            tooltip.AddStatsLine("<!cl:month:" + Localization.GetVehicle("this_month") + ">", () => "<!cicon_passenger> " + StrConversions.CleanNumber(player.Passengers.GetCurrentMonth()));
            tooltip.AddStatsLine(Localization.GetGeneral("requirements"), () => "<!cicon_passenger> " + StrConversions.CleanNumber(requirement), true, 1);
            tooltip.AddStatsLine("<!cl:month:" + Localization.GetVehicle("last_month") + ">", () => "<!cicon_passenger> " + StrConversions.CleanNumber(player.Passengers.GetLastMonth()));

            tooltip.AddSeparator();

            tooltip.AddBoldLabel(Localization.GetTasks("reward"));
            tooltip.AddStatsLine("<!cl:subsidies:" + Localization.GetGeneral("investment_subsidies") + ">", () => StrConversions.PercentChange(-MainData.Defaults.Subsidy_change / 50f)).Color = LabelPresets.Color_positive;

            tooltip.AddSpace();
            tooltip.AddDescription(Localization.GetInfo("investment_subsidies"));
        }

        private string GetHeader() => Localization.GetCompany("company_size_" + Level);
        /// <summary>
        /// Also refreshes the State text as a side effect, so calling Progress keeps State current.
        /// </summary>
        private float GetProgress()
        {
            long players = player.Passengers.GetCurrentMonth();
            state = "<!cicon_passenger> " + StrConversions.OutOf(players, requirement);

            // Converting to double first avoids integer division; 150 passengers against a
            // requirement of 300 gives 0.5.
            return (float)((double)players / requirement);
        }
        private float GetLast() => (float)((double)player.Passengers.GetLastMonth() / requirement);

        private void GetRequirement()
        {
            requirement = GetRequirement(Level);
        }
        /// <summary>
        /// Levels 9 and up, along with 0 or less, all need 1,000,000 passengers.
        /// </summary>
        public static int GetRequirement(int level)
        {
            // The thresholds rise with level and set the passenger count the task needs before
            // Finished.
            switch (level)
            {
                case 1:
                    return 300;

                case 2:
                    return 1500;

                case 3:
                    return 5000;

                case 4:
                    return 15000;

                case 5:
                    return 40000;

                case 6:
                    return 100000;

                case 7:
                    return 250000;

                case 8:
                    return 500000;

                default: return 1000000;
            }
        }

        /// <summary>
        /// Returns the lowest level whose requirement is not reached yet, capped at 9; for example,
        /// 2,000 passengers falls under 5,000 and gives level 3.
        /// </summary>
        public static int GetLevel(Company company, bool last = false)
        {
            int a = 1;
            int b = GetRequirement(a);
            // With last set to true, the level is judged on the finished previous month rather
            // than the running one.
            long players = last ? company.Passengers.GetLastMonth() : company.Passengers.GetCurrentMonth(); 

            // Anything under 300 stops at level 1.
            if (players < b)
                return a;

            // The loop never goes past 9; for example 600,000 passengers passes level 8's 500,000
            // and ends at 9 with 1,000,000 needed.
            while (a < 9)
            {
                a++;
                b = GetRequirement(a);

                if (players < b)
                    return a;
            }

            return a;
        }

        public void GetData(SavingHeader header, SavingStream stream)
        {
            // Level is the only value written; SetData must read it back in the same position.
            stream += Level;
        }
        /// <summary>
        /// The requirement is not saved, so it is rebuilt from Level.
        /// </summary>
        private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            // The stream's conversion to int reads the value that GetData wrote.
            Level = stream;
            GetRequirement();
        }
    }
}
