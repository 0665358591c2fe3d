/*
 * Tests transport in a new classic game with no AI companies. Each test runs inside TestGame.Run
 * and either adds commands to the session's queue or calls a map tool's non-public methods by name
 * through TestGame.Call. It then advances frames with TestGame.Frames before the asserts read
 * wealth, road ownership, vehicle counts and income. The helpers walk city pairs nearest first:
 * UnboughtRoad returns a road search result, and Joined returns a pair a vehicle kind can travel
 * between, buying the road or rail when that kind needs it. Tests that wait for earnings set play
 * speed to Fastest and run blocks of 50 frames up to a fixed cap.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using IXVIRO.UI.Floating;
using JALVOTRO.Utility;

namespace Tests;

/// <summary>
/// Roads, routes and vehicles in a new game, through the commands the map tools add to the
/// session's queue (TestGame makes the game as the new game menu does).
/// </summary>
[Collection("Program")]
public class TransportTests
{
    /// <summary>
    /// The nearest two cities that the road search joins with road still to buy.
    /// </summary>
    static RoadRoute UnboughtRoad(GameScene scene)
    {
        // Pairs arrive nearest first, so the first pair whose search finds more than one road
        // piece is the nearest such pair. Pairs with no route (Road null) or a single piece are
        // passed over.
        foreach (var (a, b) in NearestPairs(scene))
        {
            RoadRoute road = RoadPathSearch.GetRoute(a, b, false);
            if (road.Road != null && road.Road.Length > 1)
                return road;
        }
        // Failing here stops the calling test with a clear message, rather than handing back a
        // route that later asserts would misread.
        throw new Xunit.Sdk.XunitException("no two cities are joined by road");
    }

    /// <summary>Every two cities of the world, the nearest first.</summary>
    static IEnumerable<(CityUser a, CityUser b)> NearestPairs(GameScene scene)
    {
        var users = scene.Cities.ToArray().Select(c => c.User).ToArray();
        // Each city is paired only with the cities after it, so every unordered pair appears once:
        // 4 cities give 6 pairs, not 12. The distances are computed when the sorted sequence is
        // first enumerated.
        return users.SelectMany((a, i) => users.Skip(i + 1).Select(b => (a, b)))
            .OrderBy(p => GameScene.GetDistance(p.a.Location, p.b.Location));
    }

    [Fact]
    public void BuyRoad_CostsItsPrice_AndSellingItFreesTheRoad()
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Classic, ai_count = 0 }, scene =>
        {
            Session session = scene.Session;
            Company player = session.GetPlayer();
            RoadRoute road = UnboughtRoad(scene);
            TestGame.Frames(scene, 1);
            long price = road.GetPrice(MainData.Defaults.Road_price, true, session);
            long wealth = player.Wealth;
            // The road must cost something and be affordable. Otherwise the wealth check after the
            // buy would not prove a purchase took place.
            Assert.InRange(price, 1, wealth);

            session.Commands.Add(new CommandBuyRoad(session.Player, road, true));
            // Two frames let the queued command take effect before wealth and ownership are read.
            TestGame.Frames(scene, 2);

            // Wealth falls by exactly the price read before the buy: for example, 1,000,000 with a
            // price of 40,000 leaves 960,000.
            Assert.Equal(wealth - price, player.Wealth);
            Assert.All(road.Road, r => Assert.True(r.bought));
            // The queue keeps each applied command in its history.
            Assert.False(session.Commands.History.Completed);
            // Buying road the player already owns adds nothing to its infrastructure value.
            long value = player.Value_infrastructure;
            session.Commands.Add(new CommandBuyRoad(session.Player, road, true));
            TestGame.Frames(scene, 2);
            Assert.Equal(value, player.Value_infrastructure);

            // Selling takes the road pieces alone, not the whole route.
            session.Commands.Add(new CommandSellRoad(session.Player, road.Road));
            TestGame.Frames(scene, 2);

            Assert.All(road.Road, r => Assert.False(r.bought));
        });
    }

    [Fact]
    public void NewRoute_PlaneCarriesPassengersAndEarns_AndSellingItReturnsItsValue()
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Classic, ai_count = 0 }, scene =>
        {
            Session session = scene.Session;
            Company player = session.GetPlayer();
            PlaneEntity plane = MainData.Planes[0];
            CityUser a = scene.Cities[0].User;
            // Among the other cities within the plane's range of a, the most populous is taken.
            // First throws, failing the test, when no city is in range.
            CityUser b = scene.Cities.ToArray().Skip(1).Select(c => c.User)
                .Where(c => GameScene.GetDistance(a.Location, c.Location) <= plane.Range)
                .OrderByDescending(c => c.City.Real_population).First();

            // The hub in a is bought and applied before the route from a is queued.
            session.Commands.Add(new CommandBuyHub(session.Player, a.City.City_id));
            TestGame.Frames(scene, 2);
            var route = new NewRouteSettings(plane);
            route.Cities.Add(a);
            route.Cities.Add(b);
            session.Commands.Add(new CommandNewRoute(session.Player, route, true));
            session.Commands.Add(new CommandTime(session.Player, Session.PlaySpeed.Fastest));
            TestGame.Frames(scene, 2);
            Assert.Equal(1, player.Planes);

            // The loop stops once passengers and plane income both show up, or after 400 blocks of
            // 50 frames (20,000 frames). Adding last month's income to the current month's keeps
            // income counted after a month turns over.
            for (int i = 0; i < 400 && (player.Passengers.GetSum(12) == 0 || player.Income_planes.GetCurrentMonth() + player.Income_planes.GetLastMonth() <= 0); i++)
                TestGame.Frames(scene, 50);

            Assert.True(player.Passengers.GetSum(12) > 0);
            Assert.True(player.Income_planes.GetCurrentMonth() + player.Income_planes.GetLastMonth() > 0);

            // Every slot up to Capacity is scanned, and empty slots are skipped. First throws if
            // the player owns no plane.
            PlaneUser user = Enumerable.Range(0, session.Planes.Capacity).Select(i => session.Planes[i]).First(v => v != null && v.Company == session.Player);
            // Pausing before the read keeps income and costs from landing between reading wealth
            // and applying the sale, which the exact equality below depends on.
            session.Commands.Add(new CommandTime(session.Player, Session.PlaySpeed.Pause));
            TestGame.Frames(scene, 2);
            // The expected return is the plane's value scaled by the price adjustment and
            // truncated by the cast: for example, 120,000 × 1.05 gives 126,000.
            long wealth = player.Wealth, value = (long)(user.GetValue() * session.GetPriceAdjust());
            session.Commands.Add(new CommandSell(user));
            TestGame.Frames(scene, 2);

            Assert.Equal(0, player.Planes);
            Assert.Equal(wealth + value, player.Wealth);
        });
    }

    [Fact]
    public void CustomRoadAndRail_CostTheirShownPrice_AndJoinTheCities()
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Classic, ai_count = 0 }, scene =>
        {
            Company player = scene.Session.GetPlayer();
            RoadRoute near = UnboughtRoad(scene);
            // a and b are the cities at the two ends of the road found for them.
            CityUser a = near.Road[0].City.User, b = near.Road[^1].City.User;
            TestGame.Frames(scene, 1);
            foreach (bool road in new[] { true, false })
            {
                // The plan the road tool keeps between openings: two nodes, the first linked to the second.
                var plan = new SavingStream(16);
                plan = plan + 2 + a.Location + b.Location + 1 + b.Location + 0;
                // The plan is stored in the static field for its kind (road when true, rails when
                // false) before the action is constructed.
                if (road) CreateNewRoadAction.last_road = plan.GetBytes(); else CreateNewRoadAction.last_rails = plan.GetBytes();
                var action = new CreateNewRoadAction(road, scene);
                scene.SetOverrideAction(action);
                // GetPrice is called by name and its result is cast to long. It is read before
                // Create so that the wealth check compares against the price the tool shows.
                long price = (long)TestGame.Call(action, "GetPrice"), wealth = player.Wealth;
                Assert.InRange(price, 1, wealth);

                // The road link count is taken before building, so the rail pass can check that it
                // is unchanged.
                int road_links = scene.Links_road.Count;
                TestGame.Call(action, "Create");
                TestGame.Frames(scene, 2);

                Assert.Equal(wealth - price, player.Wealth);
                // Rails make their links in the rail table alone.
                if (!road) Assert.Equal(road_links, scene.Links_road.Count);
                // Each kind is searched for with its own search afterwards. A non-null Road means
                // the cities are now joined by what was built.
                RoadRoute built = road ? RoadPathSearch.GetRoute(a, b) : RoadPathSearch.GetRails(a, b);
                Assert.NotNull(built.Road);
            }
        });
    }

    [Fact]
    public void HubUI_UpgradesTheHub_BuysABuilding_AndHiresAndEditsAManager()
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Classic, ai_count = 0 }, scene =>
        {
            TestGame.Start(scene);
            TestGame.Frames(scene, 1);
            Session session = scene.Session;
            Company player = session.GetPlayer();
            CityUser city = scene.Cities[0].User;
            session.Commands.Add(new CommandBuyHub(session.Player, city.City.City_id));
            TestGame.Frames(scene, 2);
            Hub hub = city.GetHub(session.Player);
            var ui = new HubUI(city, hub, scene);
            scene.Selection.AddUI(ui);

            // The price is read before the upgrade. Level 2 afterwards means one upgrade from the
            // level the bought hub had.
            long wealth = player.Wealth, price = hub.GetNextLevelPrice(session);
            TestGame.Call(ui, "UpgradeHub");
            TestGame.Frames(scene, 2);
            Assert.Equal(2, hub.Level);
            Assert.Equal(wealth - price, player.Wealth);

            BuildingEntity hotel = MainData.GetBuildings("building_hotel");
            wealth = player.Wealth;
            // The item's Id is the hotel's index in MainData.Buildings, as a dropdown row for it
            // would carry. The trailing 0 is passed through unchanged.
            TestGame.Call(ui, "OnItemSelect", new SimpleDropdownItem(Array.IndexOf(MainData.Buildings, hotel), hotel.Translated_name, false), 0);
            TestGame.Frames(scene, 2);
            Assert.Equal(hotel, hub.Buildings[0].Entity);
            // The building's cost is scaled by the price adjustment and truncated, whereas the
            // manager's price below is charged unscaled.
            Assert.Equal(wealth - (long)(hotel.Cost * session.GetPriceAdjust()), player.Wealth);

            wealth = player.Wealth;
            TestGame.Call(ui, "HireManager");
            TestGame.Frames(scene, 2);
            Assert.NotNull(hub.Manager);
            Assert.Equal(wealth - MainData.Defaults.Hub_manager_price, player.Wealth);
            long funds = 10 * MainData.Defaults.Hub_manager_price;
            // This form sets budget and payout to the same amount, with Only_manage false.
            session.Commands.Add(new CommandEditHubManager(hub.Company, hub.City, funds, funds, false));
            TestGame.Frames(scene, 2);
            Assert.Equal((funds, funds, false), (hub.Manager.budget, hub.Manager.payout, hub.Manager.Only_manage));
            session.Commands.Add(new CommandEditHubManager(hub.Company, hub.City, funds, false));
            TestGame.Frames(scene, 2);
            Assert.Equal(funds, hub.Manager.Budget);
            // The open panel rebuilds itself with the manager's section on its next frame.
            TestGame.Draw(1);
            session.Commands.Add(new CommandTime(session.Player, Session.PlaySpeed.Fastest));
            // Up to 100 blocks of 50 frames are run, each followed by one drawn frame, until the
            // hub has a vehicle.
            for (int i = 0; i < 100 && hub.Vehicles.Count == 0; i++)
            {
                TestGame.Frames(scene, 50);
                TestGame.Draw(1);
            }
            // Set to expand, the manager buys a route of its own from the hub's funds.
            Assert.NotEmpty(hub.Vehicles.ToArray());
            // What the manager's vehicles earn is hub income, the whole of the company's income.
            var month = new DateOffset(session);
            // The month is fixed once, before the loop, so both the wait and the asserts read the
            // same month.
            for (int i = 0; i < 100 && player.Income_hubs.Get(month) == 0; i++)
                TestGame.Frames(scene, 50);
            Assert.True(player.Income_hubs.Get(month) > 0);
            Assert.Equal(player.Income_hubs.Get(month), player.GetIncome(month));
        });
    }

    /// <summary>
    /// Two near cities that the vehicle kind can join: by road or rail bought here, or by sea.
    /// </summary>
    static (CityUser, CityUser) Joined(GameScene scene, string kind)
    {
        Session session = scene.Session;
        foreach (var (a, b) in NearestPairs(scene))
        {
            if (kind == "ship")
            {
                // Ship pairs need no purchase: both cities need a Sea, with different values, and
                // a sea path must be found between them.
                if (a.Sea != null && b.Sea != null && a.Sea != b.Sea && SeaPathSearch.GetRoute(a, b).Nodes != null)
                    return (a, b);
                continue;
            }
            RoadRoute road = kind == "road" ? RoadPathSearch.GetRoute(a, b, false) : RoadPathSearch.GetRails(a, b, false);
            // A missing route or a single piece cannot carry a route between two cities, so the
            // next pair is tried.
            if (road.Road == null || road.Road.Length < 2)
                continue;
            // The road flag is true only for road vehicles, so trains get rail. The two frames
            // return the pair already joined.
            session.Commands.Add(new CommandBuyRoad(session.Player, road, kind == "road"));
            TestGame.Frames(scene, 2);
            return (a, b);
        }
        throw new Xunit.Sdk.XunitException("no two cities to join by " + kind);
    }

    [Theory]
    [InlineData("road")]
    [InlineData("train")]
    [InlineData("ship")]
    public void NewRoute_VehicleCarriesPassengersAndEarns(string kind)
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Classic, ai_count = 0 }, scene =>
        {
            TestGame.Start(scene);
            TestGame.Frames(scene, 1);
            Session session = scene.Session;
            Company player = session.GetPlayer();
            // The first train or ship costs more than the starting money.
            session.Commands.Add(new CommandLoan(session.Player, 4 * MainData.Defaults.Starting_loan));
            TestGame.Frames(scene, 1);
            var (a, b) = Joined(scene, kind);
            // The first entity of the kind's list is used, and its income is checked in that
            // kind's own metrics.
            IVehicleEntity entity = kind == "road" ? MainData.Road_vehicles[0] : kind == "train" ? MainData.Trains[0] : MainData.Ships[0];
            YearlyMetrics income = kind == "road" ? player.Income_road_vehicles : kind == "train" ? player.Income_trains : player.Income_ships;
            var route = new NewRouteSettings(entity);
            route.Cities.Add(a);
            route.Cities.Add(b);
            var action = new CreateNewRouteAction(scene, null, route);
            scene.SetOverrideAction(action);
            // Create is called directly, as the tool's confirm would, after the tool is set as the
            // scene's action.
            TestGame.Call(action, "Create");
            session.Commands.Add(new CommandTime(session.Player, Session.PlaySpeed.Fastest));
            TestGame.Frames(scene, 2);
            Assert.Equal(1, player.Vehicles);

            for (int i = 0; i < 400 && (player.Passengers.GetSum(12) == 0 || income.GetCurrentMonth() + income.GetLastMonth() <= 0); i++)
                TestGame.Frames(scene, 50);

            Assert.True(player.Passengers.GetSum(12) > 0);
            Assert.True(income.GetCurrentMonth() + income.GetLastMonth() > 0);
        });
    }

    [Fact]
    public void RouteTool_CopiesAVehiclesRoute_AndEditingItChangesTheRoute()
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Classic, ai_count = 0 }, scene =>
        {
            TestGame.Start(scene);
            TestGame.Frames(scene, 1);
            Session session = scene.Session;
            Company player = session.GetPlayer();
            var (a, b) = Joined(scene, "road");
            var route = new NewRouteSettings(MainData.Road_vehicles[0]);
            route.Cities.Add(a);
            route.Cities.Add(b);
            TestGame.Call(new CreateNewRouteAction(scene, null, route), "Create");
            TestGame.Frames(scene, 2);
            // The first route's bus is the player's road vehicle at index 0.
            RoadVehicleUser bus = player.GetRoadVehicle(0);

            // Copy: a new route picks the bus on the map and takes its cities and vehicle.
            var tool = new CreateNewRouteAction(scene);
            scene.SetOverrideAction(tool);
            // CopyRoute puts the tool into picking mode. The drawn frame lets it act before a
            // vehicle is offered.
            TestGame.Call(tool, "CopyRoute");
            TestGame.Draw(1);
            // Hover is set through reflection to stand for the mouse resting on the bus.
            typeof(UserSelection).GetProperty("Hover").SetValue(scene.Selection, bus);
            TestGame.Call(scene.Action, "TrySelectAVehicle");
            // The copy is read back from scene.Action rather than from tool, as selecting the
            // vehicle leaves the scene with the action to use.
            var copy = (CreateNewRouteAction)scene.Action;
            Assert.Equal(new[] { a, b }, copy.Settings.Cities.ToArray());
            TestGame.Call(copy, "Create");
            TestGame.Frames(scene, 2);
            // The copy bought a second bus with the same two cities.
            Assert.Equal(2, player.Road_vehicles);
            Assert.Equal(new[] { a, b }, player.GetRoadVehicle(1).Route.Instructions.Cities);

            // Change: the bus's own route goes on by road to a third city.
            CityUser c = scene.Cities.ToArray().Select(x => x.User).Where(x => x != a && x != b)
                .OrderBy(x => GameScene.GetDistance(b.Location, x.Location)).First(x => RoadPathSearch.GetRoute(b, x, false).Road != null);
            session.Commands.Add(new CommandBuyRoad(session.Player, RoadPathSearch.GetRoute(b, c, false), true));
            TestGame.Frames(scene, 2);
            // The tool is built on the bus, so its Settings start from the bus's route and Create
            // changes that route.
            var edit = new CreateNewRouteAction(scene, bus);
            scene.SetOverrideAction(edit);
            edit.Settings.Cities.Add(c);
            TestGame.Call(edit, "Create");
            TestGame.Frames(scene, 2);
            Assert.Equal(new[] { a, b, c }, bus.Route.Instructions.Cities);
            // Editing changed the bus's route without buying another vehicle.
            Assert.Equal(2, player.Road_vehicles);
        });
    }
}
