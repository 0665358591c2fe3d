/*
 * Builds a road or a rail line through the point list in Items, charging the owning company and
 * recording statistics. Apply checks the price against the company's wealth and then walks the
 * points in order, reusing or creating a RoadUser for each, linking each one to the previous, and
 * finally rebuilding link data and island ids for every touched user. Any point whose Y is 1000000
 * or more acts as a break: no connection is made across it, and the pricing and distance sums skip
 * the segments on both sides of it. GetData and SetData must keep the same field order.
 */
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System.Linq;

namespace IXVIRO.GameWorld.Commands
{
    /// <summary>
    /// Command of connecting two points with road
    /// </summary>
    public class CommandBuildCustomRoad : ICommand
    {
        /// <summary>
        /// Index of command type
        /// </summary>
        public byte ID => 12;
        /// <summary>
        /// Index of player to whom the command belongs
        /// </summary>
        public ushort Company
        {
            get;
            private set;
        }
        /// <summary>
        /// All road points
        /// </summary>
        public BuildRoadItem[] Items
        {
            get;
            private set;
        }
        /// <summary>
        /// If true, it is road, otherwise rail
        /// </summary>
        public bool Road
        {
            get;
            private set;
        }
        /// <summary>
        /// Sorting id
        /// </summary>
        public int Sort_id => 3100000 + Company + Items.Length + (Road ? 0 : 100000);
        /// <summary>
        /// Creates command of connecting given company with specified points
        /// </summary>
        /// <param name="company">Index of company that will own the road</param>
        /// <param name="items">Path of points to make road for</param>
        public CommandBuildCustomRoad(ushort company, BuildRoadItem[] items, bool road)
        {
            Company = company;
            Items = items;
            Road = road;
        }
        /// <summary>
        /// Creates new command from given saved data
        /// </summary>
        public CommandBuildCustomRoad(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            SetData(header, stream, scene);
        }
        /// <summary>
        /// Apply command to given starting state
        /// </summary>
        public void Apply(GameScene scene)
        {
            // Returning here is what lets GetPrice, GetPriceBridges and GetUnboughtDistance read
            // Items[0] without a length check.
            if (Items.Length == 0)
            {
                return;
            }
            Company company = scene.Session.Companies[Company];
            // Cheating companies pay nothing; company.AI being set skips the wealth check below,
            // so AI companies can build for more than they hold.
            long price = company.Cheats ? 0 : GetPrice(scene);
            if (company.Cheats)
                price = 0;
            if (price > company.Wealth && company.AI == null)
            {
                return;
            }
            //achievement
            if (Company == scene.Session.Player && !company.Cheats)
            {
                // Despite its name, this sums the straight distance of every segment between
                // consecutive points, whether already bought or not, and truncates the total to a
                // whole number.
                long total = GetUnboughtDistance(scene);
                if (Road)
                {
                    scene.Statistics.ChangeLongCounter("roads", total);
                    Main.Statistics.ChangeLongCounter("roads", total);
                }
                else
                {
                    scene.Statistics.ChangeLongCounter("rails", total);
                    Main.Statistics.ChangeLongCounter("rails", total);
                }
            }
            //THE PROCESS
            long infrastructure_value = 0;
            long priceBridges = GetPriceBridges(scene);
            //cache
            GrowArray<RoadUser> cache = new GrowArray<RoadUser>(Items.Length);
            // The price is booked as a negative infrastructure expense before any RoadUser is
            // touched.
            company.AddExpenseInfrastructure(-price);
            RoadUser before = null;
            for (int i = 0; i < Items.Length; i++)
            {
                // A point at Y of 1000000 or more is a break marker; resetting before keeps the
                // next real point from being connected to the one before the marker.
                if (Items[i].Location.Y < 1000000)
                {
                    // First looks for an existing road or rail at the point with the default
                    // search distance, then retries within half of
                    // CreateNewRoadAction.Min_distance.
                    RoadUser current = Road ? scene.Chunks.GetClosestRoad(Items[i].Location) : scene.Chunks.GetClosestRail(Items[i].Location);
                    if (current == null)
                    {
                        current = Road ? scene.Chunks.GetClosestRoad(Items[i].Location, CreateNewRoadAction.Min_distance / 2) : scene.Chunks.GetClosestRail(Items[i].Location, CreateNewRoadAction.Min_distance / 2);
                        // A new RoadUser is made when nothing is found, or when the nearby one is
                        // already bought or belongs to a city; otherwise the found one is passed
                        // the point's location through Invalidate.
                        if (current == null || current.bought || current.City != null)
                        {
                            current = new RoadUser(Items[i], scene, Road);
                        }
                        else
                        {
                            current.Invalidate(Items[i].Location, cache, scene);
                        }
                    }
                    else
                    {
                        current.Invalidate(Items[i].Location, cache, scene);
                    }
                    //push connections
                    for (int j = 0; j < current.Connections.Length; j++)
                    {
                        // Each neighbour of the current user is invalidated at its own existing
                        // location, with the same cache.
                        current.Connections[j].User.Invalidate(current.Connections[j].User.Location, cache, scene);
                    }
                    // Only users not yet bought become owned by this company and add their
                    // GetValue to the infrastructure value, so reused owned segments are not
                    // counted twice.
                    if (!current.bought)
                    {
                        current.owner = Company;
                        current.bought = true;
                        long r = current.GetValue();
                        infrastructure_value += r;
                    }
                    // The cache can hold the same user more than once if two points resolve to the
                    // same RoadUser.
                    cache.AddSingle(current);
                    if (before != null)
                    {
                        before.AddNewConnection(current);
                        current.AddNewConnection(before);
                    }
                    before = current;
                }
                else
                {
                    before = null;
                }
            }
            //generate data
            for (int i = 0; i < cache.Count; i++)
            {
                // Link data is generated only after every connection is made, so each user sees
                // all of its new neighbours.
                cache[i].GenerateData(Road ? scene.Links_road : scene.Links_rail);
            }
            //set islands
            for (int i = 0; i < cache.Count; i++)
            {
                // Users whose link already has an island id (zero or more) call SetIsland again
                // with that id.
                if (cache[i].Link.Island >= 0)
                    cache[i].Link.SetIsland(cache[i].Link.Island);
            }
            // Links still without an island get consecutive ids starting at the links' Last.ID,
            // because the increment is postfix; for example, with Last.ID 40, two such links get
            // 40 and 41.
            int last_island = Road ? scene.Links_road.Last.ID : scene.Links_rail.Last.ID;
            for (int i = 0; i < cache.Count; i++)
            {
                if (cache[i].Link.Island < 0)
                    cache[i].Link.SetIsland(last_island++);
            }
            CommandsQueue.command_road = true;
            company.ChangeInfrastructureValue(infrastructure_value);
            if (Company == scene.Session.Player)
            {
                // The bridge price is only recorded in the player's metrics; it is not charged
                // separately, since GetPrice already includes the same country-0 terms.
                scene.Session.Metrics.spent_on_bridges += priceBridges;
            }
        }
        /// <summary>
        /// Gets price of all bridges
        /// </summary>
        long GetPriceBridges(GameScene scene)
        {
            // Only segments with at least one end in country 0 are summed here.
            decimal distance = 0;
            float current_h = WorldMap.GetHeightCost(GameScene.World_grid.GetHeight(Items[0].Location));
            for (int i = 1; i < Items.Length; i++)
            {
                // At a break marker i is advanced twice (here and by the loop), so the segment
                // into the marker and the one out of it are both skipped, and the height baseline
                // restarts at the point after the marker.
                if (Items[i].Location.Y >= 1000000)
                {
                    i++;
                    if (i < Items.Length)
                        current_h = WorldMap.GetHeightCost(GameScene.World_grid.GetHeight(Items[i].Location));
                    continue;
                }
                float h = WorldMap.GetHeightCost(GameScene.World_grid.GetHeight(Items[i].Location));
                //extra height cost
                int height_cost = System.Math.Max((int)(System.Math.Abs(current_h - h) * 5 * 20), 1);
                current_h = h;
                //price sum
                decimal distance_of_this = (decimal)GameScene.GetDistance(Items[i].Location, Items[i - 1].Location);
                // With both ends in country 0 a segment adds distance × 400 plus distance × height
                // cost; with one end, distance × 20 plus the same height term. For distance 10 and
                // height cost 25 that is 4250 or 450.
                if (GameScene.World_grid.GetCountry(Items[i].Location) == 0)
                {
                    if (GameScene.World_grid.GetCountry(Items[i - 1].Location) == 0)
                        distance += distance_of_this * 20 * 20 + distance_of_this * height_cost;
                    else
                        distance += distance_of_this * 20 + distance_of_this * height_cost;
                }
                else if (GameScene.World_grid.GetCountry(Items[i - 1].Location) == 0)
                    distance += distance_of_this * 20 + distance_of_this * height_cost;
            }
            //convert to numbers
            long single;
            if (Road)
                single = (long)(distance * (decimal)Data.MainData.Defaults.Road_price);
            else
                single = (long)(distance * (decimal)Data.MainData.Defaults.Rails_price);
            // The weighted distance is multiplied by the road or rail unit price and truncated,
            // then scaled by the session price adjustment and truncated again.
            return (long)(single * scene.Session.GetPriceAdjust());
        }
        /// <summary>
        /// Gets price of unbought road length
        /// </summary>
        long GetUnboughtDistance(GameScene scene)
        {
            decimal distance = 0;
            for (int i = 1; i < Items.Length; i++)
            {
                if (Items[i].Location.Y >= 1000000)
                {
                    i++;
                    continue;
                }
                distance += (decimal)GameScene.GetDistance(Items[i].Location, Items[i - 1].Location);
            }
            return (long)distance;
        }
        /// <summary>
        /// Gets price of building road along all points
        /// </summary>
        long GetPrice(GameScene scene)
        {
            // Every segment adds distance × height cost; country-0 ends add the same 400 or 20
            // multipliers as GetPriceBridges, so this price always contains the bridge amount.
            decimal distance = 0;
            float current_h = WorldMap.GetHeightCost(GameScene.World_grid.GetHeight(Items[0].Location));
            for (int i = 1; i < Items.Length; i++)
            {
                if (Items[i].Location.Y >= 1000000)
                {
                    i++;
                    if (i < Items.Length)
                        current_h = WorldMap.GetHeightCost(GameScene.World_grid.GetHeight(Items[i].Location));
                    continue;
                }
                float h = WorldMap.GetHeightCost(GameScene.World_grid.GetHeight(Items[i].Location));
                //extra height cost
                int height_cost = System.Math.Max((int)(System.Math.Abs(current_h - h) * 5 * 20), 1);
                current_h = h;
                //price sum
                decimal distance_of_this = (decimal)GameScene.GetDistance(Items[i].Location, Items[i - 1].Location);
                distance += distance_of_this * height_cost;
                byte country = GameScene.World_grid.GetCountry(Items[i].Location);
                if (country == 0)
                {
                    if (GameScene.World_grid.GetCountry(Items[i - 1].Location) == 0)
                        distance += distance_of_this * 20 * 20;
                    else
                        distance += distance_of_this * 20;
                }
                else if (GameScene.World_grid.GetCountry(Items[i - 1].Location) == 0)
                    distance += distance_of_this * 20;
                else
                {
                    // When both ends lie in countries, the buff of the end point's country (looked
                    // up at index country − 1) can lower the cost. With distance 10, height cost 1
                    // and Percent 0.25, 10 × 1 × 0.25 = 2.5 is truncated to 2, leaving 8.
                    Data.Entities.CountryBuff buff = scene.Countries[country - 1].Buff;
                    if (buff != null)
                    {
                        if (Road && buff.Buff == Data.Entities.CountryBuff.BuffType.Road_costs)
                        {
                            distance -= (long)(distance_of_this * height_cost * buff.Percent);
                        }
                        else if (!Road && buff.Buff == Data.Entities.CountryBuff.BuffType.Rail_costs)
                        {
                            distance -= (long)(distance_of_this * height_cost * buff.Percent);
                        }
                    }
                }
            }
            //convert to numbers
            long single;
            if (Road)
                single = (long)(distance * (decimal)Data.MainData.Defaults.Road_price);
            else
                single = (long)(distance * (decimal)Data.MainData.Defaults.Rails_price);
            return (long)(single * scene.Session.GetPriceAdjust());
        }
        /// <summary>
        /// Check if command action is same as another's
        /// </summary>
        public bool Same(ICommand command)
        {
            // The cast throws InvalidCastException if a command of another type is passed. Two
            // commands match when the type, point count and first and last locations agree.
            CommandBuildCustomRoad check = (CommandBuildCustomRoad)command;
            return check.Road == Road && check.Items.Length == Items.Length && check.Items[0].Location == Items[0].Location && check.Items[Items.Length - 1].Location == Items[Items.Length - 1].Location;
        }
        /// <summary>
        /// Save all command data to given stream
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            // SetData starts reading at Company, so this leading ID byte is not read back there;
            // the remaining order must match SetData exactly.
            stream += ID;
            stream += Company;
            stream += Road;
            stream += Items.Length;
            for (int i = 0; i < Items.Length; i++)
            {
                stream += Items[i].Location;
                stream += Items[i].Flag;
            }
        }
        /// <summary>
        /// Load all command data from given stream
        /// </summary>
        public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            Company = (ushort)stream;
            Road = (bool)stream;
            Items = new BuildRoadItem[(int)stream];
            for (int i = 0; i < Items.Length; i++)
            {
                // C# evaluates arguments left to right, so each point's Location is read before
                // its Flag, as GetData wrote them.
                Items[i] = new BuildRoadItem((DVector)stream, (int)stream);
            }
        }
    }
}
