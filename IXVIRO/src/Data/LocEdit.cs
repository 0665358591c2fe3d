/*
 * Moves translation text between the game's localization definitions and an Excel workbook in both
 * directions. Export writes one sheet per definition section plus a MapNames sheet built from the
 * scene's countries and cities, with keys in column A, English in column B and, when another
 * language was active, that language in column C. Import reads the first sheet's header row as a
 * list of language codes and switches Localization to each in turn. For each one it writes into
 * that language's file under the given directory only the values that differ from what is
 * currently loaded. Both paths change the global language through Localization.Reload, which can
 * also store it in the user settings, and then switch back.
 */
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using IXVIRO.GameWorld;
using JALVOTRO.Engine;
using PriraVio.DefReader;
using PriraVio.Utility;

namespace IXVIRO.Data;

public static class LocEdit
{
	/// <summary>
	/// A missing workbook is ignored silently, while one that still cannot be opened after the
	/// retries plays the error sound. Row 0 of the first sheet drives the loop: column 0 holds keys
	/// and each later cell names a language, so column i becomes offset i - 1 for the per-sheet
	/// import. Example: the header "key | en | de" runs two passes, en reading column 1 and de
	/// reading column 2, and each pass reads every sheet.
	/// </summary>
	public static void Import(string path, string directory, GameEngine engine)
	{
		if (!System.IO.File.Exists(path))
		{
			return;
		}

		GameScene scene = (GameScene)engine.Main_scene;
		// Map name comparisons need the scene's countries and cities, so default data is loaded
		// first if it is absent.
		if (scene.Country_names == null)
			scene.LoadDefaultData();

		string start_lang = Localization.Language;

		XSSFWorkbook xlsx = TryOpen(path);

		if (xlsx == null)
		{
			MainData.Sound_error.Play(1f);
			return;
		}

		IRow row = xlsx.GetSheetAt(0).GetRow(0);

		for (int i = 1; i < row.LastCellNum; i++)
		{
			// After this call Localization.Definition holds this language, and the per-sheet
			// import compares the workbook against it.
			Localization.Reload(row.GetCell(i).StringCellValue, engine);

			// An existing file is parsed so that its earlier overrides are kept; otherwise a fresh
			// array bound to that path is used.
			DefValueArray current = GetCurrentDefinition(directory + Localization.Language);

			for (int j = 0; j < xlsx.NumberOfSheets; j++)
			{
				Import(xlsx.GetSheetAt(j), i - 1, current, scene);
			}

			SaveCurrentDefinition(current);
		}

		// Forced so the starting language is rebuilt from the files just saved, even when it
		// matches the last imported column.
		Localization.Reload(start_lang, engine, null, true);
	}

	/// <summary>
	/// Makes up to ten attempts, sleeping one second after each failure, so a workbook that stays
	/// unreadable takes about ten seconds before null is returned.
	/// </summary>
	private static XSSFWorkbook TryOpen(string path)
    {
		for (int i = 0; i < 10; i++)
        {
			try
            {
				return new XSSFWorkbook(path);
			}

            catch
            {
				System.Threading.Thread.Sleep(1000);
			}
        }

		return null;
	}

	private static DefValueArray GetCurrentDefinition(string path)
    {
		if (System.IO.File.Exists(path))
        {
			return DefValueParser.Get(path, false, null, null, null, false);
        }

		return new DefValueArray(path, 0, Localization.Language, null);
	}

	/// <summary>
	/// Nothing is written when the array has no child sections; otherwise it is serialized and
	/// saved to the path it was created or parsed with.
	/// </summary>
	private static void SaveCurrentDefinition(DefValueArray current)
    {
		if (current == null || current.Children == null || current.Children.Count == 0)
        {
			return;
        }

		DefValueWriter writer = new() { trim = true };
		writer.Write(current);
		writer.Save(current.File);
	}

	/// <summary>
	/// loaded is the active language's section named after the sheet, and current is the matching
	/// section of the file being built, created if needed. Rows start at 1 to skip the header, and
	/// LastRowNum is inclusive. Missing rows, missing key cells and rows with no cell in column
	/// offset + 1 are skipped.
	/// </summary>
	private static void Import(ISheet sheet, int offset, DefValueArray current, GameScene scene)
	{
		DefValueArray loaded = GetDefinition(sheet.SheetName);
		current = current.GetOrAddChild(sheet.SheetName);

		for (int i = 1; i <= sheet.LastRowNum; i++)
		{
			IRow row = sheet.GetRow(i);

			if (row == null)
				continue;

			if (row.GetCell(0) == null)
				continue;

			string key = GetString(row.GetCell(0));
			ICell cell = row.GetCell(offset + 1);

			if (cell != null)
			{
				if (sheet.SheetName == "MapNames")
					AppendKey(key, GetString(cell), loaded, current, scene);
				else
					AppendKey(key, GetString(cell), loaded, current);
			}
		}
	}

	/// <summary>
	/// Formula, blank and error cells yield an empty string; numbers use the double's ToString, so
	/// 3 becomes "3".
	/// </summary>
	private static string GetString(ICell cell)
    {
		if (cell.CellType == CellType.String)
        {
			return cell.StringCellValue;
		}

		if (cell.CellType == CellType.Numeric)
        {
			return cell.NumericCellValue.ToString();
        }

		if (cell.CellType == CellType.Boolean)
        {
			return cell.BooleanCellValue.ToString();
        }

		return "";
    }

	/// <summary>
	/// Only values that differ from the loaded text are written, so the file holds overrides rather
	/// than a full copy. Example: loaded "yes" = "Yes" with the sheet also saying "Yes" writes
	/// nothing, while "Ja" adds or replaces the entry. A key absent from loaded compares against
	/// "", so an empty cell is skipped as well.
	/// </summary>
	private static void AppendKey(string key, string value, DefValueArray loaded, DefValueArray current)
    {
		if (loaded.GetString(key, "") != value)
        {
			current.AddOrReplaceValue(new DefValue(key, value), true, true);
			return;
		}
    }

	/// <summary>
	/// For MapNames, the default used when the key is missing from the loaded section is the
	/// scene's own translation. Keys starting with "c_" are matched against countries and all
	/// others against cities, so a cell equal to the built-in name is not written.
	/// </summary>
	private static void AppendKey(string key, string value, DefValueArray loaded, DefValueArray current, GameScene scene)
	{
		if (key.StartsWith("c_"))
		{
			if (loaded.GetString(key, GetCountryName(key, scene)) != value)
			{
				current.AddOrReplaceValue(new DefValue(key, value), true, true);
				return;
			}
			return;
		}
		if (loaded.GetString(key, GetCityName(key, scene)) != value)
		{
			current.AddOrReplaceValue(new DefValue(key, value), true, true);
		}
	}

	private static string GetCountryName(string key, GameScene scene)
    {
		for (int i = 0; i < scene.Countries.Length; i++)
        {
			if (scene.Countries[i].Name.Key == key)
				return scene.Countries[i].Name.GetTranslation(Localization.Language);
        }

		return "";
	}

	/// <summary>
	/// Only keys with exactly two underscore-separated parts are looked up: "x_y" searches the
	/// cities, but "x_y_z" returns "" at once.
	/// </summary>
	private static string GetCityName(string key, GameScene scene)
	{
		if (key.Split('_').Length != 2)
			return "";

		for (int i = 0; i < scene.Cities.Count; i++)
		{
			if (scene.Cities[i].Name.Key == key)
				return scene.Cities[i].Name.GetTranslation(Localization.Language);
		}

		return "";
	}

	private static DefValueArray GetDefinition(string name)
	{
		return Localization.Definition.GetChild(name);
	}

	/// <summary>
	/// English goes in column B at offset 0, creating one row per value. The starting language, if
	/// it differs, goes in column C at offset 1 and is matched to those rows by key. When English
	/// is already active the workbook has a single language column. The starting language is active
	/// again on return.
	/// </summary>
	public static void Export(string path, GameEngine engine)
	{
		XSSFWorkbook xlsx = new();
		string start_lang = Localization.Language;

		if (Localization.Language != "en")
        {
			Localization.Reload("en", engine);
        }

		DefValueArray definition = Localization.Definition;

		for (int i = 0; i < definition.Children.Count; i++)
        {
			FillInSheet(xlsx, definition.Children[i]);
        }

		// The map names are taken from the scene's countries and cities, and GetSheet reuses the
		// sheet if a section with that name has already been filled.
		FillMappNames(GetSheet(xlsx, "MapNames"), engine);

		if (Localization.Language != start_lang)
        {
			Localization.Reload(start_lang, engine);
			definition = Localization.Definition;

			for (int i = 0; i < definition.Children.Count; i++)
			{
				FillInSheet(xlsx, definition.Children[i], 1);
			}

			FillMappNames(GetSheet(xlsx, "MapNames"), engine, 1);
		}

		// File.Create overwrites any existing file at path.
		using (System.IO.FileStream stream = System.IO.File.Create(path))
        {
			xlsx.Write(stream);
        }
	}

	/// <summary>
	/// Row 0 already exists because GetSheet creates it with the key header. Countries are added
	/// before cities, each with its translation in the active language.
	/// </summary>
	private static void FillMappNames(ISheet sheet, GameEngine engine, int offset = 0)
    {
		GameScene scene = (GameScene)engine.Main_scene;
		if (scene.Country_names == null)
			scene.LoadDefaultData();

		IRow row = sheet.GetRow(0);
		row.CreateCell(offset + 1).SetCellType(CellType.String);
		row.CreateCell(offset + 1).SetCellValue(Localization.Language);

		for (int i = 0; i < scene.Countries.Length; i++)
        {
			AddValue(sheet, new DefValue(scene.Countries[i].Name.Key, scene.Countries[i].Name.GetTranslation(Localization.Language)), offset);
        }

		for (int i = 0; i < scene.Cities.Count; i++)
        {
			AddValue(sheet, new DefValue(scene.Cities[i].Name.Key, scene.Cities[i].Name.GetTranslation(Localization.Language)), offset);
        }
    }

	/// <summary>
	/// The Languages section is left out of the export.
	/// </summary>
	private static bool IgnoreSheet(string name)
    {
		return name == "Languages";
    }

	/// <summary>
	/// A new sheet gets row 0 with "key" in column A, which FillInSheet and FillMappNames then
	/// extend with language codes.
	/// </summary>
	private static ISheet GetSheet(XSSFWorkbook xlsx, string name)
	{
		if (xlsx.GetSheet(name) is XSSFSheet xlsx_sheet)
        {
			return xlsx_sheet;
        }

		// Create new sheet

		ISheet sheet = xlsx.CreateSheet(name);

		// Create basic key row

		IRow row = sheet.CreateRow(0);

		row.CreateCell(0).SetCellType(CellType.String);
		row.CreateCell(0).SetCellValue("key");

		return sheet;
	}

	private static void FillInSheet(XSSFWorkbook xlsx, DefValueArray definition, int offset = 0)
    {
		if (IgnoreSheet(definition.Name))
        {
			return; // Ignore the "languages" sheet
        }

		// Fetch sheet

		ISheet sheet = GetSheet(xlsx, definition.Name);

		// Create language row

		IRow row = sheet.GetRow(0);
		row.CreateCell(offset + 1).SetCellType(CellType.String);
		row.CreateCell(offset + 1).SetCellValue(Localization.Language);

		for (int i = 0; i < definition.Values.Count; i++)
		{
			AddValue(sheet, definition.Values[i], offset);
		}
	}

	/// <summary>
	/// At offset 0 a row is appended at PhysicalNumberOfRows, which is the next index while rows
	/// run contiguously from 0. At higher offsets the row with the same key is found and the value
	/// goes in column offset + 1, so offset 1 writes column C.
	/// </summary>
	private static void AddValue(ISheet sheet, DefValue value, int offset)
    {
		// Basic record

		if (offset == 0)
        {
			IRow new_row = sheet.CreateRow(sheet.PhysicalNumberOfRows);

			new_row.CreateCell(0).SetCellType(CellType.String);
			new_row.CreateCell(1).SetCellType(CellType.String);

			new_row.CreateCell(0).SetCellValue(value.name);
			new_row.CreateCell(1).SetCellValue(value.value);
			return;
		}

		// Add language value on top of basic record

		IRow row = GetRow(sheet, value.name);
		row.CreateCell(offset + 1).SetCellType(CellType.String);
		row.CreateCell(offset + 1).SetCellValue(value.value);
	}

	/// <summary>
	/// Searches linearly from row 1, comparing the string in column A; an unknown key gets a new
	/// empty row at the end.
	/// </summary>
	private static IRow GetRow(ISheet sheet, string key)
    {
		int rows = sheet.PhysicalNumberOfRows;
		for (int i = 1; i < rows; i++)
        {
			IRow row = sheet.GetRow(i);

			if (row != null && row.GetCell(0) != null && row.GetCell(0).StringCellValue == key)
            {
				return sheet.GetRow(i);
            }
		}

		return sheet.CreateRow(rows);
	}
}
