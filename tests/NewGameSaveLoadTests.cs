using IXVIRO;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Commands;
using PriraVio.IO;
using SDL2;

namespace Tests;

/// <summary>
/// New game and save/load as the menus run them: the loaded program (TestGame) makes a GameScene
/// from NewGameSettings, WorldSaving saves it and loads it into the menu's empty GameScene.
/// </summary>
[Collection("Program")]
public class NewGameSaveLoadTests
{
    /// <summary>
    /// Saves as the save menu does; a background task writes the file (continue.txt last) and
    /// reads the preview on this thread, so frames keep running meanwhile.
    /// </summary>
    static void Save(GameScene scene, string path)
    {
        File.Delete(Main.GetUserDataPath() + "continue.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        WorldSaving.Save(scene, path);
        var time = System.Diagnostics.Stopwatch.StartNew();
        while (!File.Exists(Main.GetUserDataPath() + "continue.txt") && time.Elapsed.TotalSeconds < 20)
            Main.Main_window.RunOneFrame();
        Assert.True(File.Exists(path));
    }

    /// <summary>The empty game behind the main menu, which loading fills.</summary>
    static GameScene MenuGame() => (GameScene)Main.Main_window.engine.CreateSceneAndClear(new GameScene(NewGameSettings.GetEmpty()));

    [Fact]
    public void NewGame_HasTheCountriesAndCitiesOfTheData_AndThePlayerWithItsRivals()
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Classic, ai_count = 2 }, scene =>
        {
            ReadingStream stream = GameScene.GetCountriesStream(scene.Engine);
            PriraVio.Utility.Version _ = stream;
            int countries = stream;
            Assert.True(countries > 0);
            Assert.Equal(countries, scene.Countries.Length);
            Assert.Equal(scene.Countries.Sum(c => c.Cities.Length), scene.Cities.Count);
            Assert.True(scene.Cities.Count > 0);
            Assert.Equal(3, scene.Session.Companies.Count);
            Assert.Equal("Test Company", scene.Session.GetPlayer().Info.Name);
        });
    }

    [Fact]
    public void RandomStart_BuysThePlayersFirstHub_InACountryOfMoreThanEightCities()
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Classic, ai_count = 0, random_start = true }, scene =>
        {
            TestGame.Start(scene);
            TestGame.Frames(scene, 2);
            Company player = scene.Session.GetPlayer();
            Assert.Equal(1, player.Hubs);
            Assert.True(scene.Cities[player.GetHub(0).City].GetCountry(scene).Cities.Length > 8);
        });
    }

    [Fact]
    public void Time_PausedStandsStill_AndEachFasterSpeedRunsTheClockFaster()
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Classic, ai_count = 0 }, scene =>
        {
            Session session = scene.Session;
            long Clock() => (session.Year * 12L + session.Month) * 86400 + session.Second;
            long Run(Session.PlaySpeed speed)
            {
                // As TimeUI's buttons and the speed keys change it: through a command.
                session.Commands.Add(new CommandTime(session.Player, speed));
                TestGame.Frames(scene, 1);
                Assert.Equal(speed, session.Speed);
                long start = Clock();
                TestGame.Frames(scene, 20);
                return Clock() - start;
            }

            Assert.Equal(0, Run(Session.PlaySpeed.Pause));
            long play = Run(Session.PlaySpeed.Play), fast = Run(Session.PlaySpeed.Fast), fastest = Run(Session.PlaySpeed.Fastest);
            Assert.InRange(play, 1, fast - 1);
            Assert.True(fastest > fast, $"{play} {fast} {fastest}");
        });
    }

    [Fact]
    public void SaveAndLoad_KeepsTheDateMoneyAndCompanies()
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Classic, ai_count = 2, starting_loan = 2 }, scene =>
        {
            // As the new game menu starts it: the menu closes. The game starts paused; played, the
            // starting loan reaches the money and the clock runs.
            IXVIRO.UI.MainMenu.MainMenuBack.Close();
            scene.Session.Commands.Add(new CommandTime(scene.Session.Player, Session.PlaySpeed.Play));
            int start = scene.Session.Second;
            var time = System.Diagnostics.Stopwatch.StartNew();
            while (scene.Session.Second == start && time.Elapsed.TotalSeconds < 20)
                Main.Main_window.RunOneFrame();
            Assert.NotEqual(start, scene.Session.Second);
            long wealth = scene.Session.GetPlayer().Wealth;
            Assert.Equal(scene.Settings.GetStartingLoan(), wealth);
            var date = (scene.Session.Year, scene.Session.Month, scene.Session.Second);
            string path = WorldSaving.GetSavePath() + "test.save";
            Save(scene, path);

            GameScene menu = MenuGame();
            WorldSaving.Load(menu, path);

            Assert.Equal(date, (menu.Session.Year, menu.Session.Month, menu.Session.Second));
            Assert.Equal(wealth, menu.Session.GetPlayer().Wealth);
            Assert.Equal(scene.Session.Companies.Count, menu.Session.Companies.Count);
            Assert.Equal("Test Company", menu.Session.GetPlayer().Info.Name);
        });
    }

    [Fact]
    public void SaveDroppedOnTheWindow_LoadsIntoTheGame()
    {
        TestGame.Run(new NewGameCustom { game_mode = GameMode.Classic, ai_count = 1 }, scene =>
        {
            string path = Path.Combine(Path.GetTempPath(), "dropped-" + Guid.NewGuid().ToString("N") + ".save");
            Save(scene, path);

            GameScene menu = MenuGame();
            // SDL sends a dropped file as DROPFILE (the path, freed by whoever handles it) and DROPCOMPLETE.
            uint window = SDL.SDL_GetWindowID(Main.Main_window.Window.Handle);
            var drop = new SDL.SDL_Event();
            drop.drop.type = SDL.SDL_DROPFILE;
            drop.drop.windowID = window;
            drop.drop.file = System.Runtime.InteropServices.Marshal.StringToCoTaskMemUTF8(path);
            SDL.SDL_PushEvent(ref drop);
            var complete = new SDL.SDL_Event();
            complete.drop.type = SDL.SDL_DROPCOMPLETE;
            complete.drop.windowID = window;
            SDL.SDL_PushEvent(ref complete);

            var time = System.Diagnostics.Stopwatch.StartNew();
            while (menu.Session.Companies.Count == 0 && time.Elapsed.TotalSeconds < 20)
                Main.Main_window.RunOneFrame();
            Assert.Equal(2, menu.Session.Companies.Count);
            Assert.Equal("Test Company", menu.Session.GetPlayer().Info.Name);
        });
    }
}
