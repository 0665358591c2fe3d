using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;

namespace Tests;

/// <summary>
/// Roads, routes and vehicles in a new game, through the commands the map tools add to the
/// session's queue (TestGame makes the game as the new game menu does).
/// </summary>
[Collection("Program")]
public class TransportJobTests
{
    /// <summary>
    /// The nearest two cities that the road search joins with road still to buy.
    /// </summary>
    static RoadRoute UnboughtRoad(GameScene scene)
    {
        var users = scene.Cities.ToArray().Select(c => c.User).ToArray();
        var pairs = users.SelectMany((a, i) => users.Skip(i + 1).Select(b => (a, b)))
            .OrderBy(p => GameScene.GetDistance(p.a.Location, p.b.Location));
        foreach (var (a, b) in pairs)
        {
            RoadRoute road = RoadPathSearch.GetRoute(a, b, false);
            if (road.Road != null && road.Road.Length > 1)
                return road;
        }
        throw new Xunit.Sdk.XunitException("no two cities are joined by road");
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
            Assert.InRange(price, 1, wealth);

            session.Commands.Add(new CommandBuyRoad(session.Player, road, true));
            TestGame.Frames(scene, 2);

            Assert.Equal(wealth - price, player.Wealth);
            Assert.All(road.Road, r => Assert.True(r.bought));
            // The queue keeps each applied command in its history.
            Assert.False(session.Commands.History.Completed);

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
            CityUser b = scene.Cities.ToArray().Skip(1).Select(c => c.User)
                .Where(c => GameScene.GetDistance(a.Location, c.Location) <= plane.Range)
                .OrderByDescending(c => c.City.Real_population).First();

            session.Commands.Add(new CommandBuyHub(session.Player, a.City.City_id));
            TestGame.Frames(scene, 2);
            var route = new NewRouteSettings(plane);
            route.Cities.Add(a);
            route.Cities.Add(b);
            session.Commands.Add(new CommandNewRoute(session.Player, route, true));
            session.Commands.Add(new CommandTime(session.Player, Session.PlaySpeed.Fastest));
            TestGame.Frames(scene, 2);
            Assert.Equal(1, player.Planes);

            for (int i = 0; i < 400 && (player.Passengers.GetSum(12) == 0 || player.Income_planes.GetCurrentMonth() + player.Income_planes.GetLastMonth() <= 0); i++)
                TestGame.Frames(scene, 50);

            Assert.True(player.Passengers.GetSum(12) > 0);
            Assert.True(player.Income_planes.GetCurrentMonth() + player.Income_planes.GetLastMonth() > 0);

            PlaneUser user = Enumerable.Range(0, session.Planes.Capacity).Select(i => session.Planes[i]).First(v => v != null && v.Company == session.Player);
            session.Commands.Add(new CommandTime(session.Player, Session.PlaySpeed.Pause));
            TestGame.Frames(scene, 2);
            long wealth = player.Wealth, value = (long)(user.GetValue() * session.GetPriceAdjust());
            session.Commands.Add(new CommandSell(user));
            TestGame.Frames(scene, 2);

            Assert.Equal(0, player.Planes);
            Assert.Equal(wealth + value, player.Wealth);
        });
    }
}
