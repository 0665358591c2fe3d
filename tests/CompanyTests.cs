using Xunit.Abstractions;
using IXVIRO;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Tasks;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using IXVIRO.UI.Explorer;
using IXVIRO.UI.Floating;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using Microsoft.Xna.Framework;
using ButtonState = Microsoft.Xna.Framework.Input.ButtonState;
using XnaMouseState = Microsoft.Xna.Framework.Input.MouseState;

namespace Tests;

/// <summary>
/// Companies in a game made as the program makes it: the program's Main loads its Data to the
/// main menu, and a new game is a GameScene of NewGameSettings, as the new game menu starts it.
/// The session then runs its own frames.
/// </summary>
[Collection("Program")]
public class CompanyTests
{
    [Fact]
    public void Loan_PayingBackLowersMoneyAndDebt_AndBorrowingStopsAtTheMaximum()
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Classic }, scene =>
        {
            Session session = scene.Session;
            Company player = session.GetPlayer();
            TestGame.Frames(scene, 1);
            long wealth = player.Wealth, loan = player.Loan;
            Assert.Equal(scene.Settings.GetStartingLoan(), loan);

            session.Commands.Add(new CommandLoan(session.Player, -100000));
            TestGame.Frames(scene, 2);
            Assert.Equal(loan - 100000, player.Loan);
            Assert.Equal(wealth - 100000, player.Wealth);

            // Borrowing stops at the maximum loan.
            session.Commands.Add(new CommandLoan(session.Player, MainData.Defaults.Max_loan));
            TestGame.Frames(scene, 2);
            Assert.Equal(MainData.Defaults.Max_loan, player.Loan);
            Assert.Equal(wealth - loan + MainData.Defaults.Max_loan, player.Wealth);
        });
    }

    [Fact]
    public void FirstHubTask_CompletesWhenThePlayerBuysAHub()
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Classic }, scene =>
        {
            Session session = scene.Session;
            Assert.Contains(Enumerable.Range(0, session.Tasks.Count), i => session.Tasks[i] is FirstHubTask);

            session.Commands.Add(new CommandBuyHub(session.Player, scene.Cities[0].City_id));
            TestGame.Frames(scene, 3);

            Assert.Equal(1, session.GetPlayer().Hubs);
            Assert.DoesNotContain(Enumerable.Range(0, session.Tasks.Count), i => session.Tasks[i] is FirstHubTask);
            Assert.Equal(1, session.Tasks.Completed_without_fail);
        });
    }

    [Fact]
    public void CompanyAI_BuysAHubAndVehiclesOverTime()
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Classic, ai_count = 1 }, scene =>
        {
            Session session = scene.Session;
            Company ai = session.Companies[1];
            session.Commands.Add(new CommandTime(session.Player, Session.PlaySpeed.Fastest));
            // The small world's cities lie farther apart than roads reach, so only a jet serves
            // them; the grant lets the company afford one, as a sandbox grant does.
            session.Commands.Add(new CommandGrant(ai.ID, 1_000_000_000));

            for (int i = 0; i < 200 && ai.Vehicles == 0; i++)
                TestGame.Frames(scene, 50);

            Assert.True(ai.Hubs > 0);
            Assert.True(ai.Vehicles > 0, $"{session.Year}-{session.Month}: {ai.Hubs} hubs, plan {ai.AI.Current_task}");
            Assert.True(ai.Line_manager.Lines.Count > 0);
        });
    }

    /// <summary>
    /// The player buys every share of the rival one click at a time, as CompanyUI's share slices do.
    /// </summary>
    static void BuyAllShares(Session session, Company company, Company target)
    {
        for (ushort i = 0; i < target.Shares.Owners.Length; i++)
        {
            session.Commands.Add(new CommandBuyShares(company.ID, target.ID, true, i));
            TestGame.Frames(session.Scene, 1);
        }
    }

    [Fact]
    public void Dividends_SetInTheManagePanel_ArePaidToTheShareholderEachMonth()
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Classic, ai_count = 1 }, scene =>
        {
            Session session = scene.Session;
            Company player = session.GetPlayer(), rival = session.Companies[1];
            TestGame.Frames(scene, 1);
            BuyAllShares(session, player, rival);
            // The manage panel's dividend slider, in whole percent.
            session.Commands.Add(new CommandDividends(rival.ID, rival.ID, 20));
            session.Commands.Add(new CommandTime(session.Player, Session.PlaySpeed.Fastest));
            TestGame.Frames(scene, 1);
            Assert.Equal(0.2m, rival.Shares.GetDividends());

            for (int month = session.Month, i = 0; session.Month == month && i < 5000; i++)
                TestGame.Frames(scene, 1);
            TestGame.Frames(scene, 1);

            long paid = -rival.Dividends_payed.GetCurrentMonth();
            Assert.True(paid > 0);
            Assert.Equal((long)(paid / 10 * (1 - MainData.Defaults.Shares_tax)) * 10, player.Dividends_got.GetCurrentMonth());
        });
    }

    [Fact]
    public void Shares_BoughtAndSold_ThenTheOwnerMergesTheRivalIntoItself()
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Classic, ai_count = 1 }, scene =>
        {
            TestGame.Start(scene);
            Session session = scene.Session;
            Company player = session.GetPlayer(), rival = session.Companies[1];
            TestGame.Frames(scene, 1);
            long price = rival.Shares.GetSharePrice(scene, true), wealth = player.Wealth;
            session.Commands.Add(new CommandBuyShares(player.ID, rival.ID));
            TestGame.Frames(scene, 1);
            Assert.Equal(0.1f, rival.Shares.GetOwnedBy(player));
            Assert.Equal(wealth - price, player.Wealth);

            session.Commands.Add(new CommandBuyShares(player.ID, rival.ID, false));
            TestGame.Frames(scene, 1);
            Assert.Equal(0f, rival.Shares.GetOwnedBy(player));

            BuyAllShares(session, player, rival);
            Assert.True(rival.IsOwner(player, scene));
            int hubs = rival.Hubs;
            // The manage panel's merge, confirmed.
            session.Commands.Add(new CommandBuyout(player.ID, rival.ID, false));
            TestGame.Frames(scene, 1);

            Assert.True(rival.Bankrupt);
            Assert.Equal(player.ID, rival.Owner);
            Assert.Equal(hubs, player.Hubs);
        });
    }

    [Fact]
    public void ShareSlice_ClickedWithTheMouse_IsSoldThenBoughtThroughTheDialog()
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Classic, ai_count = 1 }, scene =>
        {
            TestGame.Start(scene);
            Session session = scene.Session;
            Company player = session.GetPlayer();
            TestGame.Frames(scene, 1);
            session.Tasks.Main_task.Select(session);
            TestGame.Draw(3);
            // The company starts with its first share: the mouse presses inside that slice, at
            // its label, then on the dialog's button, to sell it and buy it back.
            void ClickSliceThen(string agree)
            {
                var slice = Tree(scene.Selection.Floaters.Last.Main_control).OfType<Button>()
                    .First(b => b.Graphics is RadialButtonGraphics radial && radial.from == 0f);
                TestGame.Click(Tree(slice).OfType<Label>().First());
                TestGame.Draw(20);
                var button = Tree(scene.Engine.UI.controls).OfType<Button>().Last(b => Tree(b).OfType<Label>().Any(l => l.Text == agree));
                TestGame.Click(button);
                TestGame.Draw(20);
            }
            Assert.Equal(0.1f, player.Shares.GetOwnedBy(player));
            long wealth = player.Wealth, sell_price = player.Shares.GetShareSellPrice(scene, true);
            ClickSliceThen(Localization.GetCompany("sell_shares"));
            Assert.Equal(0f, player.Shares.GetOwnedBy(player));
            Assert.Equal(wealth + sell_price, player.Wealth);

            long price = player.Shares.GetSharePrice(scene, true);
            ClickSliceThen(Localization.GetCompany("buy_shares"));
            Assert.Equal(0.1f, player.Shares.GetOwnedBy(player));
            Assert.Equal(wealth + sell_price - price, player.Wealth);
        });
    }

    [Fact]
    public void CompanySizeTask_RaisesSubsidiesThatWaneMonthly_AndTheSandboxGrantsMoney()
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Sandbox }, scene =>
        {
            TestGame.Start(scene);
            Session session = scene.Session;
            Company player = session.GetPlayer();
            int subsidies = session.Subsidies;
            player.RegisterPassengers(CompanyTask.GetRequirement(1));
            TestGame.Frames(scene, 2);
            Assert.Equal(2, session.Tasks.Main_task.Level);
            Assert.Equal(subsidies - 2 * MainData.Defaults.Subsidy_change, session.Subsidies);
            Assert.True(session.Subsidies > subsidies);

            session.Commands.Add(new CommandTime(session.Player, Session.PlaySpeed.Fastest));
            for (int month = session.Month, i = 0; session.Month == month && i < 5000; i++)
                TestGame.Frames(scene, 1);
            Assert.Equal(subsidies - MainData.Defaults.Subsidy_change, session.Subsidies);

            // The sandbox bar's options, first money entry.
            var options = (DropdownSettings)TestGame.Call(new SandboxUI(scene), "GetOptions");
            long wealth = player.Wealth, grants = player.Grants.GetCurrentMonth();
            options.On_select(options.Items[1]);
            TestGame.Frames(scene, 1);
            Assert.Equal(100000000, player.Grants.GetCurrentMonth() - grants);
            Assert.Equal(wealth + 100000000, player.Wealth);
        });
    }

    internal static IEnumerable<IControl> Tree(IControl control)
    {
        yield return control;
        var children = control is ControlCollection collection ? Enumerable.Range(0, collection.Count).Select(i => collection[i])
            : control is ControlContainer container && container.Content != null ? new[] { container.Content } : [];
        foreach (var child in children)
            foreach (var item in Tree(child))
                yield return item;
    }

    static string[] Texts(IFloatUI panel) =>
        Tree(panel.Main_control).Select(c => c is Label l ? l.Text : (c as LongText)?.Text).Where(t => t != null).ToArray();

    [Fact]
    public void CompaniesExplorer_ShowsEachCompanysValueAndProfitInsideItsPanel()
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Classic, ai_count = 2 }, scene =>
        {
            TestGame.Start(scene);
            // The top bar's companies button.
            TestGame.Call(scene.Info_ui, "OpenCompanies", scene.Info_ui.Main_control);
            TestGame.Draw(3);
            IControl panel = scene.UI.controls[scene.UI.controls.Count - 1];
            var labels = Tree(panel).OfType<Label>().ToArray();
            float right = panel.GetRectangleGlobal().global.x + panel.GetRectangleGlobal().global.width;

            for (int i = 0; i < scene.Session.Companies.Count; i++)
            {
                Company company = scene.Session.Companies[i];
                foreach (string text in new[] { company.GetValue(scene).GetBalance(scene.currency), company.GetCurrentMonthBalance().GetBalanceWithPlus(scene.currency) })
                {
                    Label label = labels.First(l => l.Text == text);
                    var box = label.GetRectangleGlobal().global;
                    Assert.InRange(box.x + box.width, 0, right);
                }
            }
        });
    }

    [Fact]
    public void InfoPanels_OpenFromTheirButtons_ShowTheirFigures_AndDrawTheirCharts()
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Classic, ai_count = 1 }, scene =>
        {
            TestGame.Start(scene);
            Session session = scene.Session;
            Company player = session.GetPlayer();
            CityUser city = scene.Cities[0].User;
            session.Commands.Add(new CommandBuyHub(session.Player, city.City.City_id));
            TestGame.Frames(scene, 2);
            Hub hub = player.GetHub(0);
            var route = new NewRouteSettings(MainData.Planes[0]);
            route.Cities.Add(city);
            route.Cities.Add(scene.Cities.ToArray().Select(c => c.User).First(c => c != city && GameScene.GetDistance(city.Location, c.Location) <= MainData.Planes[0].Range));
            session.Commands.Add(new CommandNewRoute(session.Player, route, true));
            TestGame.Frames(scene, 2);
            Line line = player.Line_manager.Lines[0];

            // Each panel opens in place of the last one, unless that one is pinned; each runs and
            // draws its frames, charts included.
            T Open<T>(Action open) where T : IFloatUI
            {
                open();
                TestGame.Draw(3);
                return Assert.IsType<T>(scene.Selection.Floaters.Last);
            }
            // The company task, the company's finances button, the city on the map, the
            // countries, hubs and routes explorers' rows, and the plane on the map.
            var company = Open<CompanyUI>(() => session.Tasks.Main_task.Select(session));
            Assert.Contains(player.GetValue(scene).GetBalance(scene.currency), Texts(company));
            var wealth = Open<WealthUI>(() => TestGame.Call(company, "OpenWealth"));
            Assert.Contains(player.Wealth.GetBalance(scene.currency), Texts(wealth));
            var city_ui = Open<CityUI>(() => city.Select(scene));
            Assert.Contains("<!cicon_star> " + StrConversions.CleanNumber(city.Level), Texts(city_ui));
            Assert.Equal(600, city_ui.Main_control.Size_local.X);
            var country = Open<CountryUI>(() => TestGame.Call(scene.Info_ui, "OnCountrySelect", new ExplorerCountry(city.City.GetCountry(scene), scene)));
            Assert.Contains(Texts(country), t => t.Contains(city.City.GetCountry(scene).Name.GetTranslation(Localization.Language)));
            var hub_ui = Open<HubUI>(() => TestGame.Call(scene.Info_ui, "OnHubSelect", new ExplorerHubs(city, hub, scene)));
            Assert.Same(hub, hub_ui.Hub);
            var route_ui = Open<RouteUI>(() => TestGame.Call(scene.Info_ui, "OnRouteSelect", new ExplorerLine(line, scene)));
            Assert.Same(line, route_ui.Line);
            var plane = Enumerable.Range(0, session.Planes.Capacity).Select(i => session.Planes[i]).First(v => v != null);
            var vehicle = Open<BaseVehicleUI>(() => plane.Select(scene));
            Assert.Contains(plane.GetName(), Texts(vehicle));
        });
    }
}

/// <summary>
/// The program's Main on the one graphics thread, loaded once to its main menu, with the user
/// data folder in a temporary place.
/// </summary>
/// <summary>
/// The tests that load the whole program (collection "Program") run first: the engine keeps its
/// graphics device in statics, and the engine-only tests after them make their own.
/// </summary>
public class ProgramFirst : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
        collections.OrderBy(collection => collection.DisplayName == "Program" ? 0 : 1);
}

static class TestGame
{
    static Main main;

    [System.Runtime.InteropServices.DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    public static void Run(NewGameCustom custom, Action<GameScene> action) => GraphicsThread.RunOnThread(() =>
    {
        if (main == null)
            Load();
        var players = new CompanyCustom[] { new CompanyCustom("Test Company", Color.White, Color.Crimson, 0) };
        var scene = new GameScene(new NewGameSettings(players, custom, "test"));
        main.engine.CreateSceneAndClear(scene);
        main.RunOneFrame();
        action(scene);
    });

    public static void RunMain(Action<Main> action) => GraphicsThread.RunOnThread(() =>
    {
        if (main == null)
            Load();
        action(main);
    });

    /// <summary>
    /// Runs session frames as GameScene does each update. A frame runs when the engine's last frame
    /// took a frame's time, as it does for a frame drawn without a graphics card.
    /// </summary>
    public static void Frames(GameScene scene, int count)
    {
        for (int i = 0; i < count; i++)
        {
            scene.Session.Update();
        }
    }

    /// <summary>
    /// As the new game menu starts a game, its menu closes; then the player presses Start on the
    /// game's dialog after its first second, and the panels are built.
    /// </summary>
    public static void Start(GameScene scene)
    {
        IXVIRO.UI.MainMenu.MainMenuBack.Close();
        typeof(GameScene).GetProperty("Time_played").SetValue(scene, 1m);
        Call(scene, "GameStartPressed");
    }

    /// <summary>
    /// Runs a private step of a scene or panel, as its button does.
    /// </summary>
    public static object Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(target, args);

    /// <summary>
    /// A left click at one point, as InputMouse reads it from the OS over the frames of a press
    /// and a release.
    /// </summary>
    public static void Click(UIHandler ui, Vector2 at)
    {
        InputMouse mouse = new InputMouse();
        GameTime time = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60f));
        foreach (bool down in new[] { false, true, true, false, false })
        {
            mouse.Update(new XnaMouseState((int)at.X, (int)at.Y, 0, down ? ButtonState.Pressed : ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            ui.Update(mouse, time, true);
        }
    }

    /// <summary>
    /// A left click at the middle of a control, in the interface that holds it.
    /// </summary>
    public static void Click(IControl control)
    {
        var box = control.GetRectangleGlobal().global;
        Click(control.Ui, new Vector2(box.x + box.width / 2, box.y + box.height / 2));
    }

    /// <summary>
    /// Runs whole program frames: the scene, its panels and their drawing.
    /// </summary>
    public static void Draw(int count)
    {
        for (int i = 0; i < count; i++)
            main.RunOneFrame();
        // A worker's error fails the test with the worker's own stack.
        if (error != null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(error);
    }

    static void Load()
    {
        string config = Path.Combine(Path.GetTempPath(), "ixviro-company-" + Guid.NewGuid().ToString("N"), ".config");
        Directory.CreateDirectory(config);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        // With both settings files in place the start skips the first-time scene.
        string user = Path.Combine(Main.GetAppDataPath(), "0");
        Directory.CreateDirectory(user);
        File.WriteAllText(Path.Combine(user, "settings.ini"), "");
        File.WriteAllText(Main.GetAppDataPath() + "0.ini", "");

        // Xvfb has no sound device; OpenAL reads its driver list from the process environment.
        setenv("ALSOFT_DRIVERS", "null", 0);
        // As Program.Main starts it; an error in a worker fails the test.
        JALVOTRO.Utility.StateLog.Initialize();
        PriraVio.Threading.ThreadWorkers.Handle_error = e => error ??= e;
        PriraVio.Threading.ThreadWorkers.auto_set_culture = true;
        main = new Main();
        RunUntilLoaded();
    }

    static Exception error;

    /// <summary>
    /// Runs frames until the program has loaded its data and its game scene, as at the start and
    /// after a data reload.
    /// </summary>
    public static void RunUntilLoaded()
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Game.Run's loop also runs the graphics work that the loading thread hands to this thread.
        var run_ui_work = typeof(Game).Assembly.GetType("Microsoft.Xna.Framework.Threading")
            .GetMethod("Run", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
        while (!(Main.Loaded && main.engine.Main_scene is GameScene) && error == null && watch.Elapsed.TotalMinutes < 10)
        {
            main.RunOneFrame();
            run_ui_work.Invoke(null, null);
        }
        Assert.Null(error);
        Assert.True(main.engine.Main_scene is GameScene, "Loaded " + Main.Loaded + ", scene " + main.engine.Main_scene);
    }
}
