/*
 * Keeps a mod's header metadata, stored as header.define inside the mod's directory, and resolves
 * the mod's localized name, description, icon and header image. The DefValueArray field def holds
 * the header; the properties mirror parts of it, and each setter updates both and then calls Save
 * to rewrite the file. A new mod is built by the public constructor, which writes the header at
 * once, while Get parses an existing one. Path is joined directly to file names such as
 * "header.define", so it must already end with a directory separator.
 */
using IXVIRO.Data;
using IXVIRO.UI;
using IXVIRO.UI.MainMenu;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using PriraVio.DefReader;
using PriraVio.Utility;
using Microsoft.Xna.Framework;
using System.IO;
using Version = PriraVio.Utility.Version;

namespace IXVIRO.Data
{
    public class ModHeader
    {
        /// <summary>
        /// Cached display name; GetName returns it unless forced to re-read it from def.
        /// </summary>
        string last_name;
        public string Path { get; private set; }
        public Version Version_game { get; private set; }
        public Version Version_mod { get; private set; }
        public string[] Categories { get; private set; }
        public string Creator { get; private set; }
        public string Creator_name { get; private set; }
        public string Language { get; private set; }
        public GrowArray<string> Defines { get; private set; }

        /// <summary>
        /// Creates a brand-new mod: the fields must be set before CreateHeader, because
        /// CreateHeader copies them into def, and Save then writes the directory and header file.
        /// </summary>
        public ModHeader(string path, string name)
        {
            last_name = name;
            Path = path;
            Version_game = Main.Version_game;
            Version_mod = new Version(1, 0, 0);
            Categories = new string[] { "other" };
            Creator = Main.User;
            Creator_name = Main.GetUserName();
            Language = Localization.Language;
            Defines = new GrowArray<string>(8);

            CreateHeader();

            Save();
        }

        /// <summary>
        /// The in-memory header tree; every getter, setter and Save works on this one instance.
        /// </summary>
        DefValueArray def;
        /// <summary>
        /// Builds a header from parsed data; last_name stays null, so the first GetName call reads
        /// the name from def. Missing keys fall back to defaults: categories to "other", creator to
        /// "", creator_name to creator, and language to the current language.
        /// </summary>
        ModHeader(string path, DefValueArray header)
        {
            Path = path;
            def = header;
            Version_game = header.GetVersion("version_game");
            Version_mod = header.GetVersion("version_mod");
            Categories = header.GetArray("categories", new string[] { "other" });
            Creator = header.GetString("creator", "");
            Creator_name = header.GetString("creator_name", Creator);
            Language = header.GetString("language", Localization.Language);
            Defines = new GrowArray<string>(8);
        }
        #region Steam

        public void AddSteamID(string id)
        {
            // Only changes def; the value reaches disk at the next Save.
            def.AddOrReplaceValue(new DefValue { name = "steam_id", value = id }, true, true);
        }

        public string GetSteamID()
        {
            return def.GetString("steam_id");
        }

        /// <summary>
        /// True whenever GetSteamID gives a non-null value.
        /// </summary>
        public bool UploadedToSteam()
        {
            return GetSteamID() != null;
        }
        #endregion
        public void GenerateDefines()
        {
            // Cleared first so that repeated calls don't stack duplicate names.
            Defines.Clear();
            GenerateDefines(Path);
        }
        /// <summary>
        /// Walks the tree depth-first, taking the files of a directory before its subdirectories.
        /// Only files ending in ".define" are parsed, header.define included, and only children
        /// that carry a "type" value add their name.
        /// </summary>
        void GenerateDefines(string path)
        {
            var files = Directory.GetFiles(path);

            for (int i = 0; i < files.Length; i++)
            {
                if (files[i].EndsWith(".define") == false)
                {
                    continue;
                }
                var defs = DefValueParser.GetChildren(files[i], true);
                for (int j = 0; j < defs.Length; j++)
                {
                    if (defs[j].ContainsValue("type"))
                    {
                        Defines.Add(defs[j].Name);
                    }
                }
            }

            var dirs = Directory.GetDirectories(path);
            for (int i = 0; i < dirs.Length; i++)
            {
                GenerateDefines(dirs[i]);
            }
        }

        public DefValueArray GetVariables()
        {
            return def.GetOrAddChild("variables");
        }

        public void Delete()
        {
            Directory.Delete(Path, true);
        }

        public void Rename(string name)
        {
            def.GetChild("name").AddOrReplaceValue(new DefValue { name = Localization.Language, value = name }, true, true);
            GetName(true);
            Save();
        }

        /// <summary>
        /// Writes def to Path + "header.define" and creates the directory if needed.
        /// </summary>
        public void Save()
        {
            if (Directory.Exists(Path) == false)
            {
                Directory.CreateDirectory(Path);
            }

            var writer = new DefValueWriter();
            var dif = def.GetChild("description");
            if (dif != null)
            {
                // Every description child gets a "!" appended for the write, for example "en"
                // becomes "en!", and loses it again afterwards, so def's names are back as they
                // were once Save returns.
                for (int i = 0; i < dif.Children.Count; i++)
                {
                    dif.Children[i].Name += "!";
                }
            }
            def.AddOrReplaceValue(new DefValue { name = "version_game", value = Version_game.ToArrayString() }, true, true);
            // Each save refreshes creator_name from the current user rather than from the
            // Creator_name property.
            def.AddOrReplaceValue(new DefValue { name = "creator_name", value = Main.GetUserName() }, true, true);
            def.GenerateVariables();
            writer.Write(def);
            writer.Save(Path + "header.define");
            if (dif != null)
            {
                for (int i = 0; i < dif.Children.Count; i++)
                {
                    dif.Children[i].Name = dif.Children[i].Name.TrimEnd('!');
                }
            }
        }

        /// <summary>
        /// The name child starts with a single "en" entry holding the given name, whatever the
        /// current language is.
        /// </summary>
        void CreateHeader()
        {
            def = new DefValueArray();
            def.AddOrReplaceValue(new DefValue { name = "version_mod", value = Version_mod.ToArrayString() });
            def.AddOrReplaceValue(new DefValue { name = "version_game", value = Version_game.ToArrayString() });
            def.AddOrReplaceValue(new DefValue { name = "categories", value = GetCategoriesListDef() });
            def.AddOrReplaceValue(new DefValue { name = "creator", value = Creator });
            def.AddOrReplaceValue(new DefValue { name = "creator_name", value = Creator_name });
            def.AddOrReplaceValue(new DefValue { name = "language", value = Language });

            var nameDef = new DefValueArray();
            var dv = new DefValue { name = "en", value = last_name };
            nameDef.Name = "name";
            nameDef.AddOrReplaceValue(dv);
            def.AddOrReplaceChild(nameDef);
        }

        /// <summary>
        /// Returns null unless both the directory and its header.define exist.
        /// </summary>
        public static ModHeader Get(string path)
        {
            if (Directory.Exists(path) && File.Exists(path + "header.define"))
            {
                return new ModHeader(path, DefValueParser.Get(path + "header.define", true));
            }
            return null;
        }

        public DefValueArray GetDefinition()
        {
            return def;
        }

        /// <summary>
        /// Serializes only def's top-level values; child arrays such as name, description and
        /// variables are left out.
        /// </summary>
        public string GetMetadata()
        {
            var writer = new DefValueWriter();
            for (int i = 0; i < def.Values.Count; i++)
            {
                writer.Write(def.Values[i]);
            }
            return writer.GetText();
        }

        /// <summary>
        /// The lookup order is the current language, then "en", then the first stored value, then
        /// "". For example, with language "de" and only "fr"=X stored, the result is X.
        /// </summary>
        public string GetName(bool force = false)
        {
            if (last_name != null && force == false)
            {
                return last_name;
            }

            var name_def = def.GetChild("name") ?? new DefValueArray();
            var dvd = name_def.Values.Count > 0 ? name_def.Values[0].value : "";
            last_name = name_def.GetString(Localization.Language, name_def.GetString("en", dvd));
            
            return last_name;
        }

        public DefValueArray GetLanguageDescription()
        {
            return def.GetOrAddChild("description").GetOrAddChild(Localization.Language);
        }

        /// <summary>
        /// The fallback order is the current language, then "en", then the mod's own Language, then
        /// the first child even if it is empty. When there are no descriptions at all, the freshly
        /// added empty description node is returned itself.
        /// </summary>
        public DefValueArray GetDescription()
        {
            var desc = def.GetOrAddChild("description");
            if (desc.Children.Count == 0)
            {
                return desc;
            }

            var lang_d = desc.GetChild(Localization.Language);
            if (lang_d != null && lang_d.Children.Count > 0)
            {
                return lang_d;
            }

            var lang_en = desc.GetChild("en");
            if (lang_en != null && lang_en.Children.Count > 0)
            {
                return lang_en;
            }

            var lang_m = desc.GetChild(Language);
            if (lang_m != null && lang_m.Children.Count > 0)
            {
                return lang_m;
            }

            return desc.Children[0];
        }

        /// <summary>
        /// Unloads any cached icon sprite, saves a 300x300 JPEG as icon.jpg, flags the mods UI for
        /// reload, and caches a new sprite named Path.
        /// </summary>
        public void SetIcon(string path, GameEngine engine)
        {
            if (icon is GameSprite og)
            {
                og.Unload();
            }
            icon = null;

            var org = new TextureData(path);
            var data = org.ResizePreciseDispose(300, 300);
            
            data.SaveJpeg(Path + "icon.jpg");
            data.Dispose();
            ModsUI.reload_ui = true;

            icon = new GameSprite(Path, Path + "icon.jpg", "main_atlas", Vector2.Zero, engine, false, true)
            {
                Block_gather = true
            };
        }

        /// <summary>
        /// Works like SetIcon but fits the image within 1200x300 and names the sprite by its full
        /// file path, the same key TryGetImage looks up.
        /// </summary>
        public void SetHeader(string path, GameEngine engine)
        {
            if (TryGetImage("header.jpg", engine) is GameSprite og)
            {
                og.Unload();
            }
            var org = new TextureData(path);
            var data = org.ResizeToFitAndDispose(1200, 300);
            path = Path + "header.jpg";
            data.SaveJpeg(path);
            data.Dispose();
            ModsUI.reload_ui = true;

            new GameSprite(path, path, "main_atlas", Vector2.Zero, engine, false, true)
            {
                Block_gather = true
            };
        }

        /// <summary>
        /// Checks the language-specific, then the "en", then the plain icon file, and returns null
        /// if none exists.
        /// </summary>
        public string GetIconPath()
        {
            if (File.Exists(Path + "icon_" + Localization.Language + ".jpg"))
            {
                return Path + "icon_" + Localization.Language + ".jpg";
            }
            if (File.Exists(Path + "icon_" + "en" + ".jpg"))
            {
                return Path + "icon_" + "en" + ".jpg";
            }
            if (File.Exists(Path + "icon" + ".jpg"))
            {
                return Path + "icon" + ".jpg";
            }

            return null;
        }

        ISpriteUI icon;
        /// <summary>
        /// A cached icon is dropped when a language-specific icon file exists and the cache isn't
        /// that language's sprite. It is returned directly only when its name equals Path, that is,
        /// the generic icon.
        /// </summary>
        public ISpriteUI GetIcon(GameEngine engine)
        {
            if (icon != null)
            {
                if (icon.Name != Path + "_" + Localization.Language && File.Exists(Path + "icon_" + Localization.Language + ".jpg"))
                {
                    icon = null;
                }
                else if (icon.Name == Path)
                {
                    return icon;
                }
            }
            // Sprites are keyed by Path + "_" + language for localized icons, and by Path for the
            // generic one.
            icon = engine.Data.GetSprite(Path + "_" + Localization.Language);
            if (icon != null)
            {
                return icon;
            }

            if (File.Exists(Path + "icon_" + Localization.Language + ".jpg"))
            {
                icon = new GameSprite(Path + "_" + Localization.Language, Path + "icon_" + Localization.Language + ".jpg", "main_atlas", Vector2.Zero, engine, false, true)
                {
                    Block_gather = true
                };
            }

            icon = engine.Data.GetSprite(Path);
            if (icon != null)
            {
                return icon;
            }

            if (File.Exists(Path + "icon.jpg"))
            {
                icon = new GameSprite(Path, Path + "icon.jpg", "main_atlas", Vector2.Zero, engine, false, true)
                {
                    Block_gather = true
                };
            }
            else
            {
                // With no icon file at all, the shared MainData.Icon_close sprite is used.
                icon = MainData.Icon_close;
            }
            return icon;
        }

        /// <summary>
        /// Tries the localized header, then header.jpg, and finally falls back to the icon.
        /// </summary>
        public ISpriteUI GetHeader(GameEngine engine)
        {
            return 
                TryGetImage("header_" + Localization.Language + ".jpg", engine) ??
                TryGetImage("header.jpg", engine) ??
                GetIcon(engine);
        }

        /// <summary>
        /// The given name is relative to Path. A sprite already registered under the full path is
        /// reused, otherwise one is created if the file exists, and null is returned when neither
        /// applies.
        /// </summary>
        public ISpriteUI TryGetImage(string path, GameEngine engine)
        {
            path = Path + path;
            var ret = engine.Data.GetSprite(path);
            if (ret != null)
            {
                return ret;
            }

            if (File.Exists(path))
            {
                return new GameSprite(path, path, "main_atlas", Vector2.Zero, engine, false, true)
                {
                    Block_gather = true
                };
            }
            
            return null;
        }

        /// <summary>
        /// Replaces the categories, then stores the joined list in def and saves.
        /// </summary>
        public  void SetCategories(params string[] categories)
        {
            Categories = categories;
            def.AddOrReplaceValue(new DefValue { name = "categories", value = GetCategoriesListDef() }, true, true);
            Save();
        }

        /// <summary>
        /// Joins the raw keys with ", ", so {"map","loc"} becomes "map, loc"; an empty array gives
        /// "".
        /// </summary>
        string GetCategoriesListDef()
        {
            string list = "";

            for (int i = 0; i < Categories.Length; i++)
            {
                list += Categories[i];
                if (i < Categories.Length - 1)
                {
                    list += ", ";
                }
            }

            return list;
        }

        /// <summary>
        /// Produces localized labels. An unknown key adds no text but still gets a separator, so
        /// {"map","x"} gives the map label followed by ", ".
        /// </summary>
        public string GetCategoriesList()
        {
            string list = "";

            for (int i = 0; i < Categories.Length; i++)
            {
                if (Categories[i] == "vehicles")
                {
                    list += Localization.GetInfrastructure("vehicles");
                }
                else if (Categories[i] == "balance")
                {
                    list += Localization.GetMainMenu("feedback_balancing");
                }
                else if (Categories[i] == "map")
                {
                    list += Localization.GetMods("category_map");
                }
                else if (Categories[i] == "loc")
                {
                    list += Localization.GetMainMenu("feedback_loc");
                }
                else if (Categories[i] == "other")
                {
                    list += Localization.GetMods("category_other");
                }

                if (i < Categories.Length - 1)
                {
                    list += ", ";
                }
            }

            return list;
        }

        public string GetVersionMod()
        {
            return Version_mod.ToString();
        }

        public string GetVersionGame()
        {
            return Version_game.ToString();
        }

        /// <summary>
        /// Updates both the property and def's "version_mod", then saves.
        /// </summary>
        public void SetVersion(Version version)
        {
            Version_mod = version;
            def.AddOrReplaceValue(new DefValue { name = "version_mod", value = Version_mod.ToArrayString() }, true, true);
            Save();
        }
    }
}
