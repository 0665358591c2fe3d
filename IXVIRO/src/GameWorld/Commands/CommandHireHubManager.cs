/*
 * Hires or dismisses the manager of a company's hub in a city. Hiring needs the manager price
 * within wealth plus frame balance, or cheats, and Company.HireHubManager takes the payment.
 * Dismissing destroys the manager and refunds the full price to the company as hub income.
 */
using JALVOTRO.Utility;
using IXVIRO.Data;

namespace IXVIRO.GameWorld.Commands
{
    public class CommandHireHubManager : ICommand
    {
        #region -- Parameters --

        public byte ID => 16;

        public bool Hire { get; private set; }

        public ushort Company { get; private set; }

        public ushort City { get; private set; }

        /// <summary>
        /// Same key range as CommandHubBuilding: company 2 with city 7 gives 22,000,007.
        /// </summary>
        public int Sort_id => Company * 1000000 + City + 20000000;

        #endregion

        #region -- Init --

        public CommandHireHubManager(ushort company, ushort city, bool hire = true)
        {
            Hire = hire;

            Company = company;
            City = city;
        }

        public CommandHireHubManager(SavingHeader header, ReadingStream stream, GameScene scene) => SetData(header, stream, scene);

        #endregion

        #region -- Methods --

        public void Apply(GameScene scene)
        {
            Company company = scene.Session.Companies[Company];
            Hub hub = scene.Cities[City].User.GetHub(Company);

            // Ends when there is no hub, when hiring where a manager already exists, or when
            // dismissing where there is none.
            if (hub == null || (Hire && hub.Manager != null || !Hire && hub.Manager == null))
                return;

            if (!Hire)
            {
                hub.Manager.Destroy(scene.Session);

                // The refund equals the full hiring price.
                company.AddIncomeHubs(MainData.Defaults.Hub_manager_price, scene);
                return;
            }

            long cost = MainData.Defaults.Hub_manager_price;

            if (company.Cheats) cost = 0;

            if (cost <= (company.Wealth + company.Frame_balance))
                company.HireHubManager(hub, scene); // spending money is in here
        }

        /// <summary>
        /// Matched on city only, so a hire and a dismissal for the same city count as duplicates.
        /// </summary>
        public bool Same(ICommand command) => ((CommandHireHubManager)command).City == City;

        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += ID;
            stream += Hire;
            stream += Company;
            stream += City;
        }

        public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            Hire = stream;
            Company = stream;
            City = stream;
        }
        #endregion
    }
}
