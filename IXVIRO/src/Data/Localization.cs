/*
 * Holds the text of the current language as one merged definition and answers lookups by section
 * and key. Reload builds it in layers: en_core, en, each loaded mod's own language file, the
 * chosen language's core and main files, then each mod's file for that language, each merged over
 * the ones before. FinishLoading then caches the named sections that the getters read. Text comes
 * from a packed "Loc" data file when Load found one, and otherwise from loose files in the
 * Localization folder, so Initialize must run before any reload or lookup. A missing key comes
 * back with a marker appended instead of failing.
 */
using IXVIRO.GameWorld;
using JALVOTRO.Engine;
using PriraVio.DefReader;
using PriraVio.Utility;

namespace IXVIRO.Data;

public static class Localization
{
	private static string directory;

	/// <summary>
	/// Non-null only while packed files are the source; GetText and Exists read from it instead of
	/// the disk.
	/// </summary>
	private static DataSavingSection section;

	/// <summary>
	/// Each of these caches one section of Definition and is reassigned by FinishLoading on every
	/// reload.
	/// </summary>
	private static DefValueArray languages;

	private static DefValueArray order;

	private static DefValueArray steam;

	private static DefValueArray io;

	private static DefValueArray main_menu;

	private static DefValueArray hotkeys;

	private static DefValueArray general;

	private static DefValueArray stats;

	private static DefValueArray electric;

	private static DefValueArray input;

	private static DefValueArray city;

	private static DefValueArray world;

	private static DefValueArray vehicle;

	private static DefValueArray info;

	private static DefValueArray infrastructure;

	private static DefValueArray company;

	private static DefValueArray events;

	private static DefValueArray tasks;

	private static DefValueArray tutorial;

	private static DefValueArray mods;

	/// <summary>
	/// Suffix appended to keys that have no entry, taken from the General section's not_translated
	/// value.
	/// </summary>
	private static string invalid;

	/// <summary>
	/// Null until the first Reload, so the Reload("en") in Initialize always runs.
	/// </summary>
	public static string Language { get; private set; }

	public static DefValueArray Definition { get; private set; }

	public static DefValueArray Currency { get; private set; }

	public static DefValueArray Entities { get; private set; }

	public static DefValueArray Map_names { get; private set; }

	public static DefValueArray Company_name_gen { get; private set; }

	public static DefValueArray Company_name_gen_input { get; private set; }

	public static DefValueArray MainMenu => main_menu;

	public static DefValueArray Hotkeys => hotkeys;

	public static DefValueArray Input => input;

	/// <summary>
	/// True only for the codes "ja", "ko", "zhs" and "zht".
	/// </summary>
	public static bool LanguageMoreCharacters()
	{
		if (!(Language == "ja") && !(Language == "ko") && !(Language == "zhs"))
		{
			return Language == "zht";
		}
		return true;
	}

	/// <summary>
	/// Returns one count per entry of UserSettings.Languages, in the same order. The English
	/// reference, en_core merged with en minus the Entities section, is rebuilt on every pass.
	/// English gets its total word count, and each other language gets the number of words its
	/// merged core and main files lack against that reference. The language's main file must exist;
	/// its core file is optional.
	/// </summary>
	public static int[] GetNonLocalizedWordsCount()
	{
		string[] languages = UserSettings.Languages;
		int[] array = new int[languages.Length];
		for (int i = 0; i < languages.Length; i++)
		{
			DefValueArray defValueArray = DefValueParser.Get(GetText("en_core"), "");
			defValueArray.AddOrReplaceInformation(DefValueParser.Get(GetText("en"), ""));
			defValueArray.Children.RemoveAt(defValueArray.Children.Find((DefValueArray c) => c.Name == "Entities"));
			if (languages[i] == "en")
			{
				array[i] = defValueArray.GetWordCount();
				continue;
			}
			DefValueArray definition = DefValueParser.Get(GetText(languages[i]), "");
			if (Exists(languages[i] + "_core"))
			{
				DefValueArray core = DefValueParser.Get(GetText(languages[i] + "_core"), "");
				core.AddOrReplaceInformation(definition);
				definition = core;
			}
			array[i] = defValueArray.GetMissingWordCount(definition);
		}
		return array;
	}

	/// <summary>
	/// Every file in the Localization folder is stored under its name relative to that folder and
	/// tagged with the engine version. Clearing section afterwards keeps later reads on the loose
	/// files.
	/// </summary>
	public static void Save(string path, GameEngine engine)
	{
		section = new DataSavingSection(null, "Loc");
		string[] files = System.IO.Directory.GetFiles(directory);
		for (int i = 0; i < files.Length; i++)
		{
			section.Files.Add(files[i].Replace(directory, ""));
		}
		section.SaveFilesOnly(path, GameEngineData.Version, directory);
		section = null;
	}

	public static void Load(string path)
	{
		section = new DataSavingSection(null, "Loc");
		section.LoadFilesOnly(path);
		// Without a packed Loc file, the loose files of the Localization folder are read.
		if (section.Files.Count == 0)
			section = null;
	}

	/// <summary>
	/// Load runs before directory is set because it only needs the base path; the first Reload then
	/// builds the English definition.
	/// </summary>
	public static void Initialize(string directory, GameEngine engine)
	{
		Load(directory);
		Localization.directory = $"{directory}Localization{System.IO.Path.DirectorySeparatorChar}";
		Reload("en", engine);
	}

	/// <summary>
	/// Skips the rebuild when the language is unchanged unless force is set, and stores a new
	/// language in the user settings. Example for "de": en_core, en, the mods' base files, de_core,
	/// de, then each mod's "de" file, with any missing file after en_core skipped. en_core has no
	/// existence check and must be present. Without a scene the method stops after refreshing mod
	/// names; with one it also reloads fonts and refreshes city, sea, country and other names, then
	/// tasks and the UI.
	/// </summary>
	public static void Reload(string language, GameEngine engine, GameScene scene = null, bool force = false)
    {
		if (Localization.Language == language && !force)
        {
			return;
        }

		Localization.Language = language;
		if (Main.Settings != null && Main.Settings.language != language)
        {
			Main.Settings.language = language;
			Main.Settings.Save(engine);
		}

		Definition = DefValueParser.Get(GetText("en_core"), "");
		Append("en");
		AppendModsBase();

		if (language != "en")
        {
			Append(language + "_core");
			Append(language);
		}

		AppendMods();
		FinishLoading();

		GrowArrayRead<ModHeader> mods = ModsManager.All_mods;
		for (int i = 0; i < mods.Count; i++)
        {
			mods[i].GetName(true);
        }

		if (scene == null)
			return;

		MainData.Font_default?.Get(scene.Engine).Reload(scene.Engine.Device);
		MainData.Font_bold?.Get(scene.Engine).Reload(scene.Engine.Device);
		MainData.Font_world_text?.Get(scene.Engine).Reload(scene.Engine.Device);
		MainData.Font_main_menu?.Get(scene.Engine).Reload(scene.Engine.Device);

		for (int j = 0; j < scene.Cities.Count; j++)
        {
			scene.Cities[j].User.GetName();
		}

		// Sea, country and other names are refreshed together, and only once sea names are loaded.
		if (scene.Sea_names == null)
			return;

		for (int k = 0; k < scene.Sea_names.Length; k++)
        {
			scene.Sea_names[k].Localize(scene);
        }

		for (int l = 0; l < scene.Country_names.Length; l++)
        {
			scene.Country_names[l].Localize(scene);
		}

		for (int m = 0; m < scene.Other_names.Length; m++)
        {
			scene.Other_names[m].Localize(scene);
		}

		// Task text and the UI are refreshed only when a session holds tasks and at least one
		// company.
		if (scene.Session == null || scene.Session.Tasks == null || scene.Session.Companies.Count == 0)
        {
			return;
        }

		for (int n = 0; n < scene.Session.Tasks.Count; n++)
        {
			scene.Session.Tasks[n].LanguageChange(scene.Session);
		}

		scene.ReloadUI();
	}

	/// <summary>
	/// Counts the words of the merged definition, leaving out the World, Languages and Order
	/// sections.
	/// </summary>
	public static int GetLocWordsCount()
    {
		return Definition.GetWordCount() 
			- world.GetWordCount()
			- languages.GetWordCount()
			- order.GetWordCount();
	}

	/// <summary>
	/// file is a name relative to the Localization folder or to the packed section; both readers
	/// are disposed before returning.
	/// </summary>
	private static string GetText(string file)
    {
		if (section == null)
        {
			return System.IO.File.ReadAllText(directory + file);
		}

		System.IO.MemoryStream stream = new System.IO.MemoryStream(section.ReadFileData(file));
		System.IO.StreamReader reader = new System.IO.StreamReader(stream);
		string text = reader.ReadToEnd();
		reader.Dispose();
		stream.Dispose();
		return text;
	}

	/// <summary>
	/// In packed mode a file exists only when its name exactly matches one of the section's
	/// original names.
	/// </summary>
	private static bool Exists(string file)
    {
		if (section == null)
        {
			return System.IO.File.Exists(directory + file);
		}

		for (int i = 0; i < section.Original_names.Length; i++)
        {
			if (section.Original_names[i] == file)
            {
				return true;
            }
        }

		return false;
	}

	private static void Append(string file)
    {
		if (!Exists(file))
			return;

		DefValueArray definition = DefValueParser.Get(GetText(file), "");

		if (Definition == null)
        {
			Definition = definition;
			return;
		}

		Definition.AddOrReplaceInformation(definition);
	}

	/// <summary>
	/// Unlike Append, this takes a full path and always reads from disk, which is how mod files
	/// outside the Localization folder are merged; a missing file is skipped.
	/// </summary>
	private static void AppendFile(string file)
    {
		if (!System.IO.File.Exists(file))
			return;

		DefValueArray definition = DefValueParser.Get(file, false);

		if (Definition == null)
		{
			Definition = definition;
			return;
		}

		Definition.AddOrReplaceInformation(definition);
	}

	/// <summary>
	/// Merges each loaded mod's file named by its declared language before the chosen language's
	/// own files, so the game's translation can override it.
	/// </summary>
	private static void AppendModsBase()
    {
		GrowArrayRead<ModHeader> mods = ModsManager.All_mods;
		for (int i = 0; i < mods.Count; i++)
        {
			if (ModsManager.Loaded(mods[i].Path))
            {
				AppendFile(mods[i].Path + $"Localization{System.IO.Path.DirectorySeparatorChar}" + mods[i].Language);
            }
        }
	}

    /// <summary>
    /// A mod whose declared language equals the current one is skipped because AppendModsBase
    /// already merged that file. Example: a mod declared "en" with Language "fr" adds the mod's
    /// "fr" file after the game's fr files.
    /// </summary>
    private static void AppendMods()
    {
        GrowArrayRead<ModHeader> mods = ModsManager.All_mods;
        for (int i = 0; i < mods.Count; i++)
        {
            if (ModsManager.Loaded(mods[i].Path) && mods[i].Language != Language)
            {
                AppendFile(mods[i].Path + $"Localization{System.IO.Path.DirectorySeparatorChar}" + Language);
            }
        }
    }

    /// <summary>
    /// MapNames uses GetOrAddChild so that Map_names exists even when no file defines it, letting
    /// GetMapName query it. invalid is read last because GetGeneral needs general; during that call
    /// GetValue still uses the previous marker if not_translated is missing.
    /// </summary>
    private static void FinishLoading()
    {
        languages = Definition.GetChild("Languages");
		order = Definition.GetChild("Order");
		Currency = Definition.GetChild("Currency");
		steam = Definition.GetChild("Steam");
		io = Definition.GetChild("IO");
		main_menu = Definition.GetChild("MainMenu");
		hotkeys = Definition.GetChild("Hotkeys");
		general = Definition.GetChild("General");
		stats = Definition.GetChild("Stats");
		electric = Definition.GetChild("Electric");
		input = Definition.GetChild("Input");
		city = Definition.GetChild("City");
		world = Definition.GetChild("World");
		vehicle = Definition.GetChild("Vehicle");
		info = Definition.GetChild("Info");
		infrastructure = Definition.GetChild("Infrastructure");
		Entities = Definition.GetChild("Entities");
		company = Definition.GetChild("Company");
		events = Definition.GetChild("Events");
		tasks = Definition.GetChild("Tasks");
		tutorial = Definition.GetChild("Tutorial");
		mods = Definition.GetChild("Mods");
		Map_names = Definition.GetOrAddChild("MapNames");
		Company_name_gen = Definition.GetChild("CompanyNameGen");
		Company_name_gen_input = Definition.GetChild("CompanyNameGenInput");
		invalid = GetGeneral("not_translated");
	}

	/// <summary>
	/// Example: GetGeneral("foo") with no "foo" entry returns "foo" followed by the not_translated
	/// text.
	/// </summary>
	private static string GetValue(DefValueArray definition, string text)
    {
		DefValue value = definition.GetValue(text);
		if (value.value != null)
			return value.value;

		return $"{text}{invalid}";
    }

	public static string GetLanguages(string text)
    {
		return GetValue(languages, text);
	}

	public static string GetOrder(string text)
    {
		return GetValue(order, text);
	}

	public static string GetCurrency(string text)
	{
		return GetValue(Currency, text);
	}

	public static string GetSteam(string text)
	{
		return GetValue(steam, text);
	}

	public static string GetIO(string text)
	{
		return GetValue(io, text);
	}

	public static string GetMainMenu(string text)
	{
		return GetValue(main_menu, text);
	}

	public static string GetHotkeys(string text)
	{
		return GetValue(hotkeys, text);
	}

	public static string GetGeneral(string text)
	{
		return GetValue(general, text);
	}

	public static string GetStats(string text)
	{
		return GetValue(stats, text);
	}

	public static string GetElectric(string text)
	{
		return GetValue(electric, text);
	}

	public static string GetInput(string text)
	{
		return GetValue(input, text);
	}

	public static string GetCity(string text)
	{
		return GetValue(city, text);
	}

	public static string GetWorld(string text)
	{
		return GetValue(world, text);
	}

	public static string GetVehicle(string text)
	{
		return GetValue(vehicle, text);
	}

	public static string GetInfo(string text)
	{
		return GetValue(info, text);
	}

	public static string GetInfrastructure(string text)
	{
		return GetValue(infrastructure, text);
	}

	public static string GetEntities(string text)
	{
		return GetValue(Entities, text);
	}

	public static string GetCompany(string text)
	{
		return GetValue(company, text);
	}

	public static string GetEvents(string text)
	{
		return GetValue(events, text);
	}

	public static string GetTasks(string text)
	{
		return GetValue(tasks, text);
	}

	public static string GetTutorial(string text)
	{
		return GetValue(tutorial, text);
	}

	public static string GetMods(string text)
	{
		return GetValue(mods, text);
	}

	/// <summary>
	/// Returns the caller's fallback instead of the not-translated marker when the key is absent.
	/// </summary>
	public static string GetMapName(string text, string fallback)
	{
		DefValue value = Map_names.GetValue(text);
		if (value.value != null)
			return value.value;

		return fallback;
	}

	public static string GetCompanyNameGen(string text)
    {
		return GetValue(Company_name_gen, text);
	}
}
