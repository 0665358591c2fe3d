/*
 * Changes the settings of a company's hub manager in one city. These cover funds to transfer,
 * budget, payout, permission to build roads and rails or to buy each vehicle class, and the
 * allowed vehicle brands. Each field has an unset value: -1 for the amounts, 0 for the flag bytes
 * and null for brands. Apply changes only the fields that are set, so one command can carry any
 * subset of edits. Brands are saved by name and mapped back to indices on load, and fields added
 * in later game versions are read only from saves of those versions.
 */
using JALVOTRO.Utility;
using IXVIRO.Data;
using System;
using System.Linq;

namespace IXVIRO.GameWorld.Commands
{
    public class CommandEditHubManager : ICommand
    {
        #region -- Parameters --

        public byte ID => 17;

        public ushort Company { get; private set; }

        public ushort City { get; private set; }


        /// <summary>If positive, moved from the company to the manager.</summary>
        public long Funds { get; private set; }

        /// <summary>If greater or equal to 0. </summary>
        public long Budget { get; private set; }

        /// <summary>If greater or equal to 0. </summary>
        public long Payout { get; private set; } 
        /// <summary>1 = false, 2 = true</summary>
        public byte Roads { get; private set; }
        /// <summary>1 = false, 2 = true</summary>
        public byte Rails { get; private set; }
        /// <summary>1 = false, 2 = true</summary>
        public byte Buy_road_vehicles { get; private set; }  
        /// <summary>1 = false, 2 = true</summary>
        public byte Buy_trains { get; private set; }    
        /// <summary>1 = false, 2 = true</summary>
        public byte Buy_planes { get; private set; }    
        /// <summary>1 = false, 2 = true</summary>
        public byte Buy_ships { get; private set; }

        /// <summary>
        /// Passed to the manager's SetGoal on every apply, whichever other fields are set.
        /// </summary>
        public bool Only_manage { get; private set; }

        /// <summary>
        /// If null, ignore this.
        /// </summary>
        public ushort[] brands;

        /// <summary>
        /// Key in the 30,000,000 range plus the company times 1,000,000 plus the city; company 2
        /// with city 7 gives 32,000,007.
        /// </summary>
        public int Sort_id => Company * 1000000 + City + 30000000;

        #endregion

        #region -- Init --

        /// <summary>
        /// Transfer-only edit: Budget and Payout are -1 and the flag bytes stay 0, so Apply only
        /// moves funds and sets the goal.
        /// </summary>
        public CommandEditHubManager(ushort company, ushort city, long funds, bool only_manage)
        {
            Funds = funds;
            Only_manage = only_manage;
            Company = company;
            City = city;

            Budget = Payout = -1;
        }

        /// <summary>
        /// Budget and payout edit; Funds of -1 skips the transfer.
        /// </summary>
        public CommandEditHubManager(ushort company, ushort city, long budget, long payout, bool only_manage)
        {
            Budget = budget;
            Payout = payout;
            Only_manage = only_manage;
            Company = company;
            City = city;

            Funds = -1;
        }

        /// <summary>
        /// Road and rail edit; the vehicle flags stay 0 and are left unchanged.
        /// </summary>
        public CommandEditHubManager(ushort company, ushort city, bool roads, bool rails, bool only_manage)
        {
            Roads = (byte)(roads ? 2 : 1);
            Rails = (byte)(rails ? 2 : 1);
            Only_manage = only_manage;
            Company = company;
            City = city;

            Funds = Budget = Payout = -1;
        }

        public CommandEditHubManager(SavingHeader header, ReadingStream stream, GameScene scene) => SetData(header, stream, scene);

        /// <summary>
        /// Each setter stores true as 2 and false as 1, which keeps 0 free to mean unchanged.
        /// </summary>
        public void SetRoads(bool roads) => Roads = (byte)(roads ? 2 : 1);

        public void SetRails(bool rails) => Rails = (byte)(rails ? 2 : 1);

        public void SetRoadVehicles(bool buy) => Buy_road_vehicles = (byte)(buy ? 2 : 1);

        public void SetTrains(bool buy) => Buy_trains = (byte)(buy ? 2 : 1);

        public void SetPlanes(bool buy) => Buy_planes = (byte)(buy ? 2 : 1);

        public void SetShips(bool buy) => Buy_ships = (byte)(buy ? 2 : 1);

        #endregion

        #region -- Methods --


        public void Apply(GameScene scene)
        {
            Company company = scene.Session.Companies[Company];
            Hub hub = scene.Cities[City].User.GetHub(Company);

            // The order ends if the company has no hub in that city or the hub has no manager.
            if (hub == null || hub.Manager == null) return;

            hub.Manager.SetGoal(Only_manage);

            // Only a positive amount is moved, recorded as a hub expense of the company and added
            // to the manager's funds; 0 or -1 moves nothing.
            if (Funds > 0)
            {
                company.AddExpenseHubs(-Funds);

                hub.Manager.AddFunds(Funds);
            }

            if (Budget >= 0)
                hub.Manager.budget = Budget;

            if (Payout >= 0)
                hub.Manager.payout = Payout;

            // Changing road, rail or road-vehicle permission clears the manager's generated state
            // first; the train, plane and ship flags below do not.
            if (Roads > 0)
            {
                hub.Manager.ClearGenerated();
                hub.Manager.buy_roads = (Roads == 2);
            }

            if (Rails > 0)
            {
                hub.Manager.ClearGenerated();
                hub.Manager.buy_rails = (Rails == 2);
            }

            if (Buy_road_vehicles > 0)
            {
                hub.Manager.ClearGenerated();
                hub.Manager.buy_road_vehicles = (Buy_road_vehicles == 2);
            }

            if (Buy_trains > 0)
            {
                hub.Manager.buy_trains = (Buy_trains == 2);
            }

            if (Buy_planes > 0)
            {
                hub.Manager.buy_planes = (Buy_planes == 2);
            }

            if (Buy_ships > 0)
            {
                hub.Manager.buy_ships = (Buy_ships == 2);
            }

            if (brands != null)
            {
                hub.Manager.ClearGenerated();

                // An empty array lifts the brand restriction by storing null.
                if (brands.Length == 0)
                    hub.Manager.brands = null;
                else
                    hub.Manager.brands = brands;
            }
        }

        public bool Same(ICommand command) => ((CommandEditHubManager)command).City == City;

        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += ID;
            stream += Company;
            stream += City;
            stream += Only_manage;
            stream += Funds;
            stream += Budget;
            stream += Payout;
            stream += Roads;
            stream += Rails;
            stream += Buy_road_vehicles;
            stream += Buy_trains;
            stream += Buy_planes;
            stream += Buy_ships;

            // Brands are saved as vehicle company names rather than indices, and -1 means no brand
            // edit.
            if (brands != null)
            {
                stream += brands.Length;
                for (int i = 0; i < brands.Length; i++)
                    stream += MainData.Vehicle_companies[brands[i]].Name;
            }
            else
                stream += -1;
        }

        public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            Company = stream;
            City = stream;
            Only_manage = stream;
            Funds = stream;

            // Budget, payout and the road and rail bytes exist only from 1.1.0; older saves get -1
            // for the amounts and leave the road and rail bytes at 0.
            if (header.Version_game >= new PriraVio.Utility.Version(1, 1, 0))
            {
                Budget = stream;
                Payout = stream;
                Roads = stream;
                Rails = stream;
            }
            else
                Budget = Payout = -1;

            if (header.Version_game >= new PriraVio.Utility.Version(1, 1, 2))
            {
                Buy_road_vehicles = stream;
                Buy_trains = stream;
                Buy_planes = stream;
                Buy_ships = stream;

                // A count of -1 means no brand edit.
                int count = stream;

                if (count >= 0)
                {
                    var list = new PriraVio.Utility.GrowArray<ushort>(count);

                    for (int i = 0; i < count; i++)
                    {
                        string name = stream;

                        // Each saved name maps to the first vehicle company with that name; a name
                        // that matches none is dropped.
                        for (int p = 0; p < MainData.Vehicle_companies.Length; p++)
                        {
                            if (MainData.Vehicle_companies[p].Name == name)
                            {
                                list.Add((ushort)p);
                                break;
                            }
                        }
                    }

                    brands = list.ToArrayOrSelf();
                }
                else
                    brands = null;
            }
            else
            {
                // Saves before 1.1.2 carry no vehicle flags or brands, so all of them stay unset.
                Buy_road_vehicles = 0;
                Buy_trains = 0;
                Buy_planes = 0;
                Buy_ships = 0;
                brands = null;
            }
        }

        #endregion
    }
}
