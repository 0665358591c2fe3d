/*
 * Runs the game on the XNA Game loop. The constructor sets up the connection, Steam, the user
 * identity and graphics preferences; Initialize loads settings, hotkeys, statistics and saves;
 * LoadContent hands data loading to a loading scene or, on a reload, runs it at once. Each Update
 * pumps the connection, runs the static Tasks queue, handles F11, gamepad Back and dropped save
 * files, then advances the engine and workers. ReloadData disposes the engine and content and
 * calls Initialize again, while the reload flag steers LoadContent. Playtime is reported in
 * two-minute chunks and once more on unload.
 */
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using IXVIRO.UI;
using IXVIRO.UI.MainMenu;
using JALVOTRO.Drawing;
using JALVOTRO.Drawing.FreeType;
using JALVOTRO.Engine;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;
using Steamworks;
using PriraVio.Threading;
using PriraVio.Utility;
using Version = PriraVio.Utility.Version;

namespace IXVIRO;

public class Main : Game
{
	/// <summary>
	/// Set in the constructor; the static task helpers and input checks reach the running instance
	/// through it.
	/// </summary>
	private static Main main;
	
	/// <summary>
	/// Each read builds a new Version value.
	/// </summary>
	public static Version Version_data
		=> new Version(0, 1, 7);
	public static Version Version_game
		=> new Version(1, 2, 8);

	public GameEngine engine;

	/// <summary>
	/// Batch for the custom cursor, created in Initialize; DrawCursor draws and then clears it on
	/// every frame it is used.
	/// </summary>
	private static DrawBatchLayer<VertexPositionColorTexture, DrawTexture> local_batch = null;
	/// <summary>
	/// Actions queued by the Add*Task helpers; Update runs them all and then empties the list, so
	/// queued work normally runs on the next Update rather than where it was queued.
	/// </summary>
	public static GrowArray<Action> Tasks { get; private set; }

	private GraphicsDeviceManager graphics;

	/// <summary>
	/// Steam ID as text, set by GetUser; it is "0" when Steam did not initialize, and it names the
	/// per-user data folder.
	/// </summary>
	public static string User { get; private set; }
	public static UserSettings Settings { get; private set; }
	public static Connection Connection { get; private set; }
	public static Statistics Statistics { get; private set; }
	public static AchievementManager Achievements { get; private set; }
	public static IXVIRO.GameWorld.Tutorial.TutorialSystem Tutorial { get; private set; }

	/// <summary>
	/// False from the start of ReloadData until PerformLoading finishes again.
	/// </summary>
	public static bool Loaded { get; private set; } = false;
	/// <summary>
	/// True while ReloadData runs; LoadContent then loads directly, and Update skips F11 and
	/// drag-and-drop while it is set.
	/// </summary>
	private bool reload;

	/// <summary>
	/// Data folder passed to the last ReloadData call; GetSettings falls back to GetDataPath when
	/// it is null.
	/// </summary>
	private string path_override;
	/// <summary>
	/// Written by the DragDrop event and consumed on the next Update, which clears it.
	/// </summary>
	static string drag_drop_path = null;

	public static Main Main_window => main;
	/// <summary>
	/// Measures play since the last report; Update reports it and restarts it every two minutes.
	/// </summary>
	private System.Diagnostics.Stopwatch playtime;

	public static ThreadWorkers Workers
		=> GameEngine.Workers;

	public Main()
	{
		StateLog.SetState("Created Main", true);

		// StartConnection keeps a single Connection, so the earlier call from Program does not
		// create a second one.
		StartConnection();

		PathSearch.Initialize();
		RoadPathSearch.Initialize();

		playtime = new System.Diagnostics.Stopwatch();
		playtime.Start();

		// main must be set before ErrorHandle and the task helpers use the instance.
		main = this;
		Tasks = new GrowArray<Action>(8);
		ErrorHandle.main = this;

		// Steam is initialized before GetUser, because GetPlayerID returns 0 while Steam is not
		// initialized.
		SteamManager.Initialize();
		GetUser();

		FreeFontSystem.TryLoadFreeType6();

		engine = new GameEngine();
		graphics = new GraphicsDeviceManager(this);
		
		IControl.Mouse_still_time = 0.05f;

		// Starts at 1280x720 without multisampling; Initialize turns on 8x multisampling once
		// base.Initialize has returned.
		graphics.GraphicsProfile = GraphicsProfile.HiDef;
		graphics.PreferredBackBufferWidth = 1280;
		graphics.PreferredBackBufferHeight = 720;

		// No sleep while the window is inactive and no fixed time step, so Update and Draw run
		// once per frame, paced by vertical sync.
		InactiveSleepTime = TimeSpan.Zero;
		graphics.SynchronizeWithVerticalRetrace = true;
		graphics.PreferMultiSampling = false;
		IsFixedTimeStep = false;

		Settings = new UserSettings();
		Settings.GetDateFormat();
	}
	public static void StartConnection()
	{
		// ??= keeps one Connection across calls; each call also pumps it once.
		Connection ??= new Connection();
		Connection.Update();
	}
	protected override void Initialize()
	{
		ModsManager.Initialize();

		Connection.Update();
		// Initialize also runs again from ReloadData against a freshly created ContentManager, so
		// the root directory is set here rather than in the constructor.
		Content.RootDirectory = "Content";

		ThreadWorkers.SetDefaultCulture();

		// The shared folder is created before the per-user folder inside it.
		Directory.CreateDirectory(GetAppDataPath());
		Directory.CreateDirectory(GetUserDataPath());

		Localization.Initialize(GetDataPath(), engine);

		// Captured before Hotkeys.Load, so a missing hotkeys file marks a first run; the
		// first-time layout is applied below, after Hotkeys.engine is set.
		bool first_time = !File.Exists(GetUserDataPath() + "hotkeys.dat");
		engine.Initialise(graphics, this, new InputKey(Hotkeys.Load(GetUserDataPath() + "hotkeys.dat")), Content);

		Settings.Load(engine);
		Statistics = Statistics.Load(GetUserDataPath() + "statistics.dat");
		Achievements = new AchievementManager();
		Tutorial = new IXVIRO.GameWorld.Tutorial.TutorialSystem();

		engine.Data.LoadDefautls(engine);
		Hotkeys.engine = engine;
		if (first_time)
			Hotkeys.UpdateLayoutFirstTime();

		WorldSaving.Load(engine);

		local_batch = new DrawBatchLayer<VertexPositionColorTexture, DrawTexture>();

		// On a Steam Deck, input starts in gamepad mode.
		if (SteamManager.Steam_deck)
			engine.Keys.control_type = ControlType.Gamepad;

		Connection.Update();
		// The Game base class calls LoadContent from here, so on a reload the whole data load runs
		// inside this call, before the multisampling change and Settings.Validate below.
		base.Initialize();

		graphics.PreferMultiSampling = true;
		graphics.GraphicsDevice.PresentationParameters.MultiSampleCount = 8;
		graphics.ApplyChanges();

		Connection.Update();
		Connection.Update();
		Settings.Validate(engine);
	}

	protected override void LoadContent()
	{
		Connection.Update();

		engine.LoadEnd(GetDataPath());

		if (!playtime.IsRunning)
			playtime.Start();

		// On first start the resolution is applied and loading runs inside a LoadingScene
		// callback; on a reload it runs at once with true.
		if (!reload)
		{
			Settings.LoadResolution(engine);

			engine.CreateScene(new LoadingScene(() => PerformLoadingSafe(false)));
		}
		else
		{
			PerformLoadingSafe(true);
		}
	}

	private void PerformLoadingSafe(bool main)
	{
		// Loading is wrapped only when mods are loaded and safe mode is off; otherwise an
		// exception goes straight up to the caller.
		if (ModsManager.Loaded_count > 0 && !ModsManager.safe_mode)
		{
			try
			{
				PerformLoading();
			}
			catch (Exception e)
			{
				string text = e.Message + "\n" + e.ToString();
				try
				{
					// The failure text is written beside the executable with a .safemode.txt
					// suffix; a failure to write it is ignored.
					File.WriteAllText(Environment.ProcessPath + ".safemode.txt", text);
				}
				catch { }

				// With safe_mode set, the next PerformLoadingSafe call takes the unguarded branch,
				// so a second failure is not caught here.
				ModsManager.safe_mode = true;

				// Queued in this order: reload the data, create an empty GameScene, open the main
				// menu, then show the safe-mode prompt.
				AddReloadTask();
				AddTask(m => m.engine.CreateScene(new GameWorld.GameScene(NewGameSettings.GetEmpty(), false)));
				AddTask(m => MainMenuUI.Open(m.engine));
				AddTask(m => CreateSafeModePrompt());

				// On the reload path the queued work runs at once and the list is emptied; on
				// first start it waits for the next Update.
				if (main)
				{
					for (int i = 0; i < Tasks.Count; i++)
						Tasks[i]();
					Tasks.Clear();
				}
			}
		}
		else
			PerformLoading();
	}
	private void CreateSafeModePrompt()
	{
		// Confirmation dialog with an empty confirm action, shown after safe mode has been
		// switched on.
		ConfirmUI.Get(IXVIRO.Data.Localization.GetMods("safe_mode"), IXVIRO.Data.Localization.GetInfo("safe_mode_loaded"), null, 
			() => { }, engine);
	}
	private void PerformLoading()
	{
		Connection.Update();
		// Engine data loads first; the currency and zoom guesses run only on the very first start,
		// before the currency is validated and the chosen language is loaded.
		engine.Load(GetSettings());
		MainData.Initialize(engine);
		
		if (UserSettings.first_time)
		{
			Settings.SelectCurrencyFromLanguage();
			Settings.ui_zoom = UserSettings.GuessZoom(engine);
		}

		Settings.ValidateCurrency();

		Localization.Reload(Settings.language, engine);

		// On first start the first scene is chosen and the window gains drag-and-drop handlers; a
		// reload attaches no handlers and only sets up the fade-in.
		if (!reload)
		{
			if (UserSettings.first_time)
				engine.CreateScene(new FirstTimeScene());
			else
				engine.CreateScene(new GameScene(NewGameSettings.GetEmpty()));

			engine.Window_control.DragEnter += DragEnter;
			engine.Window_control.DragDrop += DragDrop;
		}
		else
			LoadingScene.SetUpFadeIn(engine);

		PointerControl.Use_graphics = Settings.custom_cursor;

		Connection.Update();
		// Set last, so Loaded stays false if any step above throws.
		Loaded = true;
	}
	private EngineLoadSettings GetSettings()
	{
		// Each entity type below is registered for custom loading, and mod folders are added last.
		var set = new EngineLoadSettings(path_override ?? GetDataPath());
		set.RegisterCustomLoadData(typeof(VehicleGraphicsEntity));
		set.RegisterCustomLoadData(typeof(CompanyEntity));
		set.RegisterCustomLoadData(typeof(PlaneEntity));
		set.RegisterCustomLoadData(typeof(TrainEntity));
		set.RegisterCustomLoadData(typeof(ShipEntity));
		set.RegisterCustomLoadData(typeof(RoadVehicleEntity));
		set.RegisterCustomLoadData(typeof(VehicleCompanyEntity));
		set.RegisterCustomLoadData(typeof(CurrencyEntity));
		set.RegisterCustomLoadData(typeof(DefaultsEntity));
		set.RegisterCustomLoadData(typeof(EventEntity));
		set.RegisterCustomLoadData(typeof(BuildingEntity));
		set.RegisterCustomLoadData(typeof(CountryBuff));
		set.RegisterCustomLoadData(typeof(RegionEntity));
		set.RegisterCustomLoadData(typeof(CompanyLogoEntity));
		set.RegisterCustomLoadData(typeof(WorldEditEntity));
		// LoadMiddle is invoked through the Load_middle event during loading and overrides the
		// vehicle atlas's initial size from the settings.
		set.Load_middle += LoadMiddle;

		set.AddModPath(ModsManager.Mods);

		return set;
	}
	private void LoadMiddle(GameEngineData data)
	{
		engine.Data.GetAtlas("vehicle_atlas").OverrideInitialSize(Settings.GetVehiclesAtlasResolution(engine));
	}
	/// <summary>
	/// Both paths end with a separator, so file names can be appended directly.
	/// </summary>
	public static string GetDataPath()
		=> Path.Combine(AppContext.BaseDirectory, "Data") + Path.DirectorySeparatorChar;
	public static string GetModsPath()
		=> Path.Combine(AppContext.BaseDirectory, "Mods") + Path.DirectorySeparatorChar;
	protected override void UnloadContent()
	{
		JALVOTRO.Utility.StateLog.SetState("Unloading Content", true);

		// Unreported playtime is rounded to whole seconds, e.g. 59.6 s gives (int)60.1 = 60, and
		// is sent before the connection is drained.
		Connection.SendCounter("play", (int)(playtime.Elapsed.TotalSeconds + 0.5), true);
		Statistics.ChangeCounter("play", (int)(playtime.Elapsed.TotalSeconds + 0.5));
		IXVIRO.Data.ModsManager.Save();

		// Blocks until the connection reports completion, pumping it on each pass, so the counter
		// above is sent before the connection is disposed.
		while (!Connection.Complete)
			Connection.Update();

		playtime.Stop();

		MainMenuBack.Dispose();
		// Settings are saved before engine.Dispose, since Save takes the engine.
		Settings?.Save(engine);
		Statistics?.Save(GetUserDataPath() + "statistics.dat");
		IXVIRO.Data.Hotkeys.Save(GetUserDataPath() + "hotkeys.dat");
		engine.Dispose();

		Workers.Kill();
		SteamManager.Exit();
		GOGManager.Exit();

		WorldSaving.Unload();
		Connection.Dispose();
		CrashData.TrySave();

		base.UnloadContent();
		JALVOTRO.Utility.StateLog.SetState("Finished Unloading", true);
	}
	/// <summary>
	/// Each helper wraps its work in a closure that reads main when it runs, not when it is queued.
	/// </summary>
	public static void AddReloadTask(string path = null, string[] constants = null)
		=> Tasks.Add(() => main.ReloadData(path, constants));
	public static void AddCloseTask()
		=> Tasks.Add(() => main.Exit());
	public static void AddTask(Action<Main> action)
		=> Tasks.Add(() => action(main));
	private void ReloadData(string path, params string[] constants)
	{
		// reload is set first, so Update and LoadContent take their reload paths for the rest of
		// this call.
		Loaded = false;
		reload = true;
		GraphicsWrap.FullFlush();

		MainMenuBack.FullDispose();
		WorldSaving.Unload();
		WorldAtlas.DisposeLast();

		// Both worker queues are flushed, each with a graphics flush as the callback, and graphics
		// are flushed again before the engine and content are disposed.
		Workers.tasks.Flush(true, 0, () => GraphicsWrap.Flush(1));
		Workers.background_tasks.Flush(true, 0, () => GraphicsWrap.Flush(1));
		GraphicsWrap.FullFlush();

		engine.Dispose();
		Content.Dispose();

		// The language is read before Initialize runs Settings.Load again, and it is reloaded
		// below.
		string language = Settings.language;
		
		Steamworks.SteamUGC.StopPlaytimeTrackingForAllItems();

		path_override = path;

		engine = new GameEngine(constants);
		// The new ContentManager reuses the old one's service provider; Initialize then sets its
		// root directory back to Content.
		Content = new Microsoft.Xna.Framework.Content.ContentManager(Content.ServiceProvider, "");
		// Runs the whole startup again and, through base.Initialize, the reload branch of
		// LoadContent.
		Initialize();

		// English is loaded with force first, then the language remembered above.
		Localization.Reload("en", engine, force: true);
		Localization.Reload(language, engine);

		reload = false;

		GraphicsWrap.FullFlush();
	}
	protected override void Update(GameTime gameTime)
	{
		Connection.Update();
		UpdateMouseContain();
		Hotkeys.UpdateMouseMode(gameTime);

		// Every two minutes the elapsed time is reported, added to statistics and saved, then the
		// stopwatch restarts; a failed save is ignored. For example, 120.3 s gives (int)120.8 =
		// 120.
		if (playtime.Elapsed.TotalMinutes >= 2d)
		{
			Connection.SendCounter("play", (int)(playtime.Elapsed.TotalSeconds + 0.5), true);
			Statistics.ChangeCounter("play", (int)(playtime.Elapsed.TotalSeconds + 0.5));
			try { Statistics?.Save(GetUserDataPath() + "statistics.dat"); } catch { }
			playtime.Restart();
		}

		// Count is read on each pass, so actions queued by a running action also run now; Clear
		// then drops the whole list.
		if (Tasks.Count > 0)
			for (int i = 0; i < Tasks.Count; i++)
				Tasks[i]();
		Tasks.Clear();
		
		SteamManager.Update();
		GOGManager.Update();

		// F11 switches between windowed and fullscreen at the saved resolution unless a reload is
		// running or input is blocked; the setting is then read back from the window, so it
		// reflects the outcome.
		if (!reload && engine.Keys.GetKey(Microsoft.Xna.Framework.Input.Keys.F11, KeyState.Pressed) && !BlockInput())
		{
			if (Settings.fullscreen)
				engine.Window_control.SetWindowed(Settings.GetResolution(engine));
			else
				engine.Window_control.SetFullScreen(Settings.GetResolution(engine), Settings.borderless);

			Settings.fullscreen = engine.Window_control.Fullscreen;
			Settings.Save(engine);
			Statistics.Save(GetUserDataPath() + "statistics.dat");
		}

		if (engine.Gamepad.GetButton(Microsoft.Xna.Framework.Input.Buttons.Back, KeyState.Pressed))
			GamepadControls.Show(engine);

		// A dropped save is loaded only when the main scene is neither loading nor first-time; in
		// every case the path is cleared, so each drop is handled once.
		if (!reload && drag_drop_path != null)
		{
			if (engine.Main_scene is not LoadingScene && engine.Main_scene is not FirstTimeScene)
			{
				bool was_demo = false;
				if (engine.Main_scene is GameScene _gs && _gs.Demo)
					was_demo = true;

				// Any other scene is replaced by a new GameScene that is made main, so the save
				// has a scene to load into.
				if (engine.Main_scene is not GameScene _scene)
				{
					engine.DeleteScene(engine.Main_scene);
					_scene = (GameScene)engine.CreateScene(new GameScene(NewGameSettings.GetDebug(), was_demo));
					engine.SetMainScene(_scene.ID);
				}
				// Copied to a local because drag_drop_path is cleared right after Open returns,
				// and the callback may run later.
				var _p = drag_drop_path;
				LoadFade.Open(engine, () =>
				{
					WorldSaving.Load(_scene, _p);
				});
			}
			drag_drop_path = null;
		}

		// The engine is told whether the window is active and whether either overlay is open.
		engine.Update(gameTime, IsActive, SteamManager.Overlay_activated || GOGManager.overlay_activated);

		base.Update(gameTime);

		Achievements.Update();

		// Workers.Run is called with the current count of both queues; Draw repeats this.
		Workers.Run(Workers.background_tasks.Count + Workers.tasks.Count);
	}
	protected override void Draw(GameTime gameTime)
	{
		// Drawing holds the device lock. When the window is inactive without run_in_background,
		// the method returns early and skips the worker run and font update below as well.
		lock (engine.Device)
		{
			if (!IsActive && !Settings.run_in_background)
				return;

			engine.Draw();
			DrawCursor();

			base.Draw(gameTime);
		}

		Workers.Run(Workers.background_tasks.Count + Workers.tasks.Count);
		MainData.UpdateFonts(engine);
	}
	/// <summary>
	/// Per-user folder under roaming application data, named by User, with a trailing separator so
	/// file names are appended directly.
	/// </summary>
	public static string GetUserDataPath()
		=> Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create) + $"{Path.DirectorySeparatorChar}Worldwide Rush{Path.DirectorySeparatorChar}{User}{Path.DirectorySeparatorChar}";
	public static string GetAppDataPath()
		=> Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create) + $"{Path.DirectorySeparatorChar}Worldwide Rush{Path.DirectorySeparatorChar}";
	public static string GetUserName()
		=> SteamManager.GetPlayerName();
	private void GetUser()
		=> User = SteamManager.GetPlayerID().ToString();

	public static bool BlockGameInput()
	{
		// BlockGameInput ignores focus inside the main scene's UI; BlockInput below also counts it
		// and treats a missing main scene as unfocused.
		return main.engine.UI.Focused != null || ConfirmUI.Created || LoadFade.Visible || SteamManager.Overlay_activated || GOGManager.overlay_activated;
	}
	public static bool BlockInput()
	{
		if (main.engine.UI.Focused == null && (main.engine.Main_scene == null || main.engine.Main_scene.UI.Focused == null)
			&& !ConfirmUI.Created && !LoadFade.Visible && !SteamManager.Overlay_activated && !GOGManager.overlay_activated)
			return false;
		return true;
	}
	public static void DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
	{
		// Only the first dropped path is checked; the Copy effect is set only when that file
		// exists and WorldSaving accepts it.
		if (!e.Data.GetDataPresent(DataFormats.FileDrop))
			return;

		string[] paths = (string[])e.Data.GetData(DataFormats.FileDrop);
		if (File.Exists(paths[0]) && WorldSaving.Valid(paths[0], main.engine.Data))
			e.Effect = DragDropEffects.Copy;
	}
	public static void DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
	{
		if (!e.Data.GetDataPresent(DataFormats.FileDrop))
			return;

		// Only the first path is stored; Update loads it.
		drag_drop_path = ((string[])e.Data.GetData(DataFormats.FileDrop))[0];
	}
	private void UpdateMouseContain()
	{
		// While the lock is on and the window is active, the cursor is clipped to the window's
		// current bounds every frame; otherwise the default empty rectangle releases the clip.
		if (Settings.lock_cursor && IsActive)
		{
			System.Windows.Forms.Cursor.Clip = new System.Drawing.Rectangle(engine.Window_control.current_bounds.X, engine.Window_control.current_bounds.Y,
				engine.Window_control.current_bounds.Width, engine.Window_control.current_bounds.Height);
		}
		else
			System.Windows.Forms.Cursor.Clip = default;

	}
	private void DrawCursor()
	{
		if (local_batch != null && Settings.custom_cursor)
		{
			// Nothing is drawn with no scenes, during loading, or while the main scene hides its
			// UI.
			if (engine == null || engine.Scenes == 0 || engine.Main_scene is LoadingScene || !engine.Main_scene.show_ui)
				return;
			Color c = Color.White;
			Color c2 = Color.White;
			if (Settings.custom_cursor_color)
			{
				// Outside sandbox mode the cursor takes the player company's main and secondary
				// colors; with no player company both stay white.
				if (engine.Main_scene is GameScene gs && gs.Settings.Game_mode != GameMode.Sandbox)
				{
					Company comp = gs.Session.GetPlayer();
					if (comp != null)
					{
						c = comp.Info.Color_main;
						c2 = comp.Info.Color_secondary;
					}
				}
			}
			// When the window is inactive, the position is read directly from the window's mouse
			// state instead of from engine.Mouse.
			if (IsActive)
				PointerControl.Draw(local_batch, engine.Mouse.mouse_screen, Settings.ui_zoom_mouse, c, c2);
			else
			{
				Vector2 pos = Microsoft.Xna.Framework.Input.Mouse.GetState(Window).Position.ToVector2();
				PointerControl.Draw(local_batch, pos, Settings.ui_zoom_mouse, c, c2);
			}
			// Cleared after each draw, so the next frame starts with an empty batch.
			local_batch.Draw();
			local_batch.Clear();
		}
	}
}
