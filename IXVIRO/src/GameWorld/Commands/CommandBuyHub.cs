namespace IXVIRO.GameWorld.Commands
{
    /// <summary>
    /// Command of buying hub in city
    /// </summary>
    public class CommandBuyHub : ICommand
    {
        /// <summary>
        /// Index of command type
        /// </summary>
        public byte ID => 3;
        /// <summary>
        /// Index of faction to whom the command belongs
        /// </summary>
        public ushort Company
        {
            get;
            private set;
        }
        /// <summary>
        /// Index of city to whom the command belongs
        /// </summary>
        public ushort City
        {
            get;
            private set;
        }
        /// <summary>
        /// If true will play sound
        /// </summary>
        public bool Sound
        {
            get;
            private set;
        }
        /// <summary>
        /// If true, it is selling instead of buying
        /// </summary>
        public bool Sell
        {
            get;
            private set;
        }
        /// <summary>
        /// Sorting id
        /// </summary>
        public int Sort_id => 1000000 + Company + City * 1000;
        /// <summary>
        /// Creates command of faction with given index buying hub in city with given index
        /// </summary>
        /// <param name="company">Index of company</param>
        /// <param name="city">Index of city</param>
        /// <param name="sound">Play sound</param>
        /// <param name="sell">Sell instead</param>
        public CommandBuyHub(ushort company, ushort city, bool sound = false, bool sell = false)
        {
            Company = company;
            City = city;
            Sound = sound;
            Sell = sell;
        }
        /// <summary>
        /// Creates new command from given saved data
        /// </summary>
        public CommandBuyHub(SavingHeader header, JALVOTRO.Utility.ReadingStream stream, GameScene scene)
        {
            SetData(header, stream, scene);
        }
        /// <summary>
        /// Apply command to given starting state
        /// </summary>
        public void Apply(GameScene scene)
        {
            Company cmp = scene.Session.Companies[Company];
            // A missing company, such as one removed, makes the command do nothing.
            if (cmp == null)
            {
                return;
            }
            City city = scene.Cities[City];
            if (Sell)
            {
                // Selling happens before any check on price or permission.
                cmp.SellAHub(city, scene.Session);
                return;
            }
            else if (!scene.Cities[City].User.CanBuildHub(cmp) || (cmp.Wealth + cmp.Frame_balance < (decimal)Data.MainData.Defaults.Hub_price * scene.Session.GetPriceAdjust()))
            {
                if (!cmp.Cheats)
                {
                    if (city.User.Hubs.Count > 0 && scene.Session.Companies[city.User.Hubs[0].Company].IsOwner(cmp, scene))
                    {
                        // The hub is taken for a price of 0 because the current owner belongs to
                        // this company.
                        cmp.BuyoutHub(city, scene.Session, 0);
                        scene.Session.Commands.company_info_changed = true;
                    }
                    return;
                }
            }
            if (city.User.Hubs.Count > 0)
            {
                // Nothing happens when this company already owns the company that holds the hub.
                if (cmp.IsOwner(scene.Session.Companies[city.User.Hubs[0].Company], scene))
                {
                    return;
                }
                long price_to_pay = city.User.Hubs[0].GetBuyoutPrice(scene);
                if (scene.Session.Companies[city.User.Hubs[0].Company].IsOwner(cmp, scene))
                {
                    // A hub held by a company that this company owns is taken for free.
                    price_to_pay = 0;
                }
                // Payment must be strictly below wealth plus this frame's balance; cheating
                // companies skip the check.
                if (price_to_pay < cmp.Wealth + cmp.Frame_balance || cmp.Cheats)
                {
                    cmp.BuyoutHub(city, scene.Session, price_to_pay);
                    scene.Session.Commands.company_info_changed = true;
                }
                return;
            }
            cmp.BuyHub(city, scene.Session);
            if (Company == scene.Session.Player)
            {
                // Statistics keys use the English city name so they match across languages.
                string _name = city.Name.GetTranslation("en");
                // A hub count of 1 after buying means this was the company's first hub, which has
                // its own counter and saves a past play.
                if (cmp.Hubs == 1)
                {
                    scene.Statistics.ChangeCounter("hubf_" + _name, 1);
                    Main.Statistics.ChangeCounter("hubf_" + _name, 1);
                    Main.Connection.SendCounter("hubf_" + _name, 1, true);
                    Data.PastPlays.Save(cmp, scene);
                }
                scene.Statistics.ChangeCounter("hub_" + _name, 1);
                Main.Statistics.ChangeCounter("hub_" + _name, 1);
                Main.Connection.SendCounter("hub_" + _name, 1, true);
                scene.Statistics.MaxCounter("hubs_max", cmp.Hubs);
                Main.Statistics.MaxCounter("hubs_max", cmp.Hubs);
                Main.Connection.SendCounter("hubs_max", cmp.Hubs, true, true);
            }
        }
        /// <summary>
        /// Check if command action is same as another's
        /// </summary>
        public bool Same(ICommand command)
        {
            // Commands for the same city count as the same no matter the company or whether buying
            // or selling.
            return ((CommandBuyHub)command).City == City;
        }
        /// <summary>
        /// Save all command data to given stream
        /// </summary>
        public void GetData(SavingHeader header, JALVOTRO.Utility.SavingStream stream)
        {
            stream += ID;
            stream += Company;
            stream += City;
            stream += Sound;
            stream += Sell;
        }
        /// <summary>
        /// Load all command data from given stream
        /// </summary>
        public void SetData(SavingHeader header, JALVOTRO.Utility.ReadingStream stream, GameScene scene)
        {
            Company = (ushort)stream;
            City = (ushort)stream;
            // Older saves lack these fields; Sound stays false unless the save is new enough, and
            // Sell is false in older saves.
            if (header.Version_game >= new PriraVio.Utility.Version(0, 1, 5))
                Sound = (bool)stream;
            if (header.Version_game >= new PriraVio.Utility.Version(1, 0, 4))
                Sell = (bool)stream;
            else
                Sell = false;
        }
    }
}
