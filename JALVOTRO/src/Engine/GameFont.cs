/*
 * Wraps a FreeFontSystem together with its loading settings and saves or restores it through
 * IDataSave. A font is built from a definition (path, size, atlas size, spacing and fallback
 * fonts), from a file or embedded resource, or from a saved section through SetData. Construction
 * does not load glyphs; Get loads them onto the graphics device the first time it is called. The
 * definition constructor and SetData each add the font to engine.Data.fonts while holding a lock
 * on that list. GetData writes fields in a fixed order, and SetData must read them back in exactly
 * the same order.
 */
using Microsoft.Xna.Framework;
using JALVOTRO.Drawing.FreeType;
using JALVOTRO.Utility;
using PriraVio.DefReader;
using System;
using System.IO;
using System.Text;

namespace JALVOTRO.Engine
{
    public class GameFont : IDisposable,IDataSave
    {
        /// <summary>
        /// Atlas size passed to FreeFontSystem.Load; defaults to 512.
        /// </summary>
        private int atlas;
        private FreeFontSystem? font;

        public string Name { get; private set; }
        public string Saving_section => "Fonts";
        public string Type_name => "font";

        public GameFont()
        {

        }
        public GameFont(DefValueArray definition, GameEngine engine)
        {
            Name = definition.Name;
            string path=definition.GetPathString("path", "");
            int size = definition.GetInt("size", 16);
            atlas = definition.GetInt("atlas", 512);
            // The path is tried relative to Data_path first; if no file exists there, the raw path
            // is joined to the system Fonts folder, e.g. "arial.ttf" becomes the Fonts folder, a
            // separator, then "arial.ttf".
            string data_path = engine.Data_path + path;
            if (!File.Exists(data_path))
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.Fonts) + Path.DirectorySeparatorChar + path;
            }
            else path = data_path;
            font = new(path, size);
            font.line_spacing = definition.GetFloat("line_spacing", size);
            font.shadow = definition.GetFloat("shadow", 0);
            // Fallbacks are added before Setup applies offset, default character, spacing and
            // minimum resolution.
            LoadFallback(definition, engine);
            Setup(definition);
            lock (engine.Data.fonts)
            {
                engine.Data.fonts.Add(this);
            }
        }
        internal GameFont(string path, string name, int size = 16, int atlas = 512,bool assebmly=false)
        {
            this.atlas = atlas;
            Name = name;
            // In assembly mode the path is a resource name read through AssemblyLoading, and the
            // early return skips the file-system lookup.
            if (assebmly)
            {
                font = new FreeFontSystem(AssemblyLoading.LoadFile(path), size);
                return;
            }
            if (!File.Exists(path))
            {
                // This fallback joins with a literal backslash instead of
                // Path.DirectorySeparatorChar.
                path = Environment.GetFolderPath(Environment.SpecialFolder.Fonts) + @"\" + path;
            }
            font = new(path, size);
        }
        public FreeFontSystem Get(GameEngine engine)
        {
            // Lazy load: the first Get loads the font with the stored atlas size, and later calls
            // return the already loaded instance.
            if (!font.Loaded)
            {
                font.Load(engine.Device, atlas);
            }
            return font;
        }
        /// <summary>
        /// Returns the font without loading it; this is null for an instance made with the
        /// parameterless constructor until SetData runs.
        /// </summary>
        public FreeFontSystem? GetSafe()
        {
            return font;
        }
        public void SetResolution(GameEngine engine,float resolution)
        {
            font.SetResolution(engine.Device, resolution);
        }
        public void IncreaseSize(GameEngine engine)
        {
            font.IncreaseSize(engine.Device);
        }
        public void Dispose()
        {
            font.Dispose();
        }

        public override string ToString()
        {
            return Name;
        }
        public static GameFont GetDefault()
        {
            // The default font is an embedded resource loaded at size 16 with a 512 atlas.
            return new("JALVOTRO.Assets.font_default.ttf", "font_engine_default",16,512,true);
        }
        private void LoadFallback(DefValueArray definition,GameEngine engine)
        {
            DefValueArray array = definition.GetChild("Fallback");
            if (array is not null && array.Values.Count > 0)
            {
                for (int i = 0; i < array.Values.Count; i++)
                {
                    // Each value in the Fallback child is read as a path by its own name; paths
                    // are resolved against Data_path, and missing files are skipped silently.
                    string? path = array.GetPathString(array.Values[i].name, null);
                    if (path is not null)
                    {
                        path = engine.Data_path + path;
                        if (File.Exists(path))
                        {
                            TryAddFallback(definition, path, engine);
                        }
                    }
                }
            }
        }
        private void TryAddFallback(DefValueArray definition, string path, GameEngine engine)
        {
            try
            {
                // Fallbacks use the definition's size with a default of 18, while the main font
                // defaults to 16; any failure clears every fallback added so far, not only the one
                // that failed.
                font.AddFallback(path, definition.GetInt("size", 18), font.Font.Resolution);
            }
            catch
            {
                font.ClearFallback();
            }
        }
        private void Setup(DefValueArray definition)
        {
            font.offset = definition.GetVector2("offset", Vector2.Zero);
            // Only the first character of the string is used; an empty string makes [0] throw
            // IndexOutOfRangeException.
            font.char_default = definition.GetString("default_character", "?")[0];
            font.line_spacing = definition.GetInt("line_spacing", 18);
            font.character_spacing = definition.GetInt("character_spacing", 0);
            font.min_resolution = definition.GetFloat("min_resolution", 1);
        }

        public void GetData(DataSavingHeader header, DataSavingSection section)
        {
            SavingStream stream = section.S_Stream;
            // The stored path is made relative by removing the Data_path text wherever it appears.
            string path = font.Font.Path.Replace(header.Engine.Data_path, "");
            SavingStream written = (stream + Name);
            // The font file is written right after the name; SetData reads it at the same point.
            section.WriteFile(path);
            // Field order written: atlas, size, offset X and Y, default character, line spacing,
            // character spacing, minimum resolution, shadow, fallback count, followed by one file
            // per fallback.
            _ = written
                + atlas
                + font.Size
                + font.offset.X
                + font.offset.Y
                + font.char_default
                + font.line_spacing
                + font.character_spacing
                + font.min_resolution
                + font.shadow
                + (font.Fallback == null ? 0 : font.Fallback.Length);
            if (font.Fallback != null)
            {
                for (int i = 0; i < font.Fallback.Length; i++)
                {
                    path = font.Fallback[i].Path.Replace(header.Engine.Data_path, "");
                    section.WriteFile(path);
                }
            }
        }

        public void SetData(DataSavingHeader header, DataSavingSection section)
        {
            ReadingStream stream = section.R_Stream;
            // Each assignment from the stream uses an implicit conversion and consumes the next
            // value in the order GetData wrote it.
            Name = stream;
            byte[]? data = section.ReadFileData();
            atlas = stream;
            int size = stream;
            font = new FreeFontSystem(data, size);
            font.offset = new Vector2(stream, stream);
            // The default character is read as an int and then cast to char.
            font.char_default = (char)(int)stream;
            font.line_spacing = stream;
            font.character_spacing = stream;
            font.min_resolution = stream;
            font.shadow = stream;
            
            int fallbacK_length = stream;
            for (int i = 0; i < fallbacK_length; i++)
            {
                // Restored fallbacks use the main font's size and resolution for every file that
                // was saved.
                font.AddFallback(section.ReadFileData(),font.Size,font.Resolution);
            }

            lock (header.Engine.Data.fonts)
            {
                header.Engine.Data.fonts.Add(this);
            }
        }
    }
}
