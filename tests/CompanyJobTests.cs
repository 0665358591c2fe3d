using Xunit.Abstractions;
using IXVIRO;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Tasks;
using Microsoft.Xna.Framework;

namespace Tests;

/// <summary>
/// Company jobs in a game made as the program makes it: the program's Main loads its Data to the
/// main menu, and a new game is a GameScene of NewGameSettings, as the new game menu starts it.
/// The session then runs its own frames.
/// </summary>
[Collection("Program")]
public class CompanyJobTests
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
