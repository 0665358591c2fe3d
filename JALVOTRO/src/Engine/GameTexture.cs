/*
 * Wraps one texture's pixel data and GPU texture, built from a definition entry, raw pixel data, a
 * file, a saved section stream or an existing draw texture. Definition-based and save-based
 * instances register themselves in the engine's shared texture list, and AddOrReplace replaces any
 * earlier entry of the same name. Such a texture either loads at once or waits for Load, which Get
 * and GetDrawTexture call on demand. GetData and SetData write and read the same field order, so a
 * saved texture can be rebuilt from its section. Unload and Dispose drop the data so that a later
 * Load reads it again.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.M3D;
using JALVOTRO.Utility;
using PriraVio.DefReader;
using PriraVio.Utility;

namespace JALVOTRO.Engine
{

    public class GameTexture : IGameTexture
    {
        string path;
        DrawTexture draw_texture;
        SurfaceFormat format;
        bool preload;
        bool mipmaps;
        DataSavingSection section;
        int section_id;


        public string Name { get; private set; }
        public TextureData Atlas { get; private set; }
        public virtual bool Block_gather { get; set; } = false;
        public string Saving_section => "Textures";
        public string Type_name => "texture";

        public bool Preload => preload;
        public bool Mipmaps => mipmaps;


        public GameTexture()
        {

        }
        public GameTexture(string name)
        {
            Name = name;
        }
        public GameTexture(DefValueArray definition, GameEngine engine)
        {
            // Without a path entry the object is left unnamed and is not registered.
            if (!definition.ContainsValue("path")) return;

            Name = definition.Name;
            // The full path is path_origin, which defaults to the engine data path, with the path
            // value appended.
            path = definition.GetString("path_origin", engine.Data_path) + definition.GetPathString("path", "");
            mipmaps = definition.GetBool("mipmaps", false);
            format = (SurfaceFormat)definition.GetEnum("format", SurfaceFormat.Color, typeof(SurfaceFormat));

            // The check comes before registration, so a missing file throws and leaves the texture
            // list unchanged.
            if (!File.Exists(path)) throw new FileNotFoundException("File not found: " + path);

            preload = definition.GetBool("preload", false);
            // Otherwise Atlas stays null until Load, Get or GetDrawTexture is called.
            if (preload) Load(engine);

            AddOrReplace(engine.Data);
        }
        public GameTexture(GameEngine engine, TextureData texture, string name, string path)
        {
            Name = name;
            this.path = path;
            format = SurfaceFormat.Color;
            Atlas = texture;

            Atlas.GenerateTexture2D(engine.Device, format, false);
            preload = true;

            // A null name skips registration, so the texture is held only by its caller.
            if (name != null) AddOrReplace(engine.Data);
        }
        public GameTexture(GraphicsDevice device, string path)
        {
            this.path = path;
            format = SurfaceFormat.Color;
            Atlas = new TextureData(path);
            Atlas.Premultiply();
            Atlas.GenerateTexture2D(device, format, false);
            preload = true;
        }
        public GameTexture(GraphicsDevice device, DataSavingSection section, int id)
        {
            format = SurfaceFormat.Color;
            Atlas = new TextureData(section.GetStream(id));
            Atlas.Premultiply();
            Atlas.GenerateTexture2D(device, format, false);
            preload = true;
        }
        public GameTexture(DrawTexture texture)
        {
            draw_texture = texture;
            Atlas = texture.Data;
        }
        public void AddOrReplace(GameEngineData data)
        {
            // Entries are matched by name. A found entry is swapped out, and its data is released
            // after the lock is left.
            GameTexture replace = data.GetTexture(Name) as GameTexture;

            if (replace != null)
            {
                // The swap runs under the same lock that guards the plain add below.
                lock (data.textures)
                {
                    data.textures.Remove(replace);
                    data.textures.Add(this);
                }

                replace.Unload();
                return;
            }

            lock (data.textures)
            {
                data.textures.Add(this);
            }
        }

        public void Unload()
        {
            Dispose();
        }
        public void Load(GameEngine engine)
        {
            // Data that is already loaded is kept, so repeated calls do nothing. After Dispose,
            // Atlas is null and the next call reads the data again.
            if (Atlas != null) return;

            // A texture restored through SetData reads from its save section instead of from the
            // path.
            if (section != null) Atlas = new TextureData(section.ReadFileData(section_id));
            else Atlas = new TextureData(path);

            Atlas.GenerateTexture2D(engine.Device, format, mipmaps);
        }
        public void GetData(DataSavingHeader header, DataSavingSection section)
        {
            // Writes the name, the format and the path made relative to the engine data path, then
            // the source file itself, and last the preload flag, matching the read order in
            // SetData.
            string text = path.Replace(header.Engine.Data_path, "");
            SavingStream stream = section.S_Stream + Name + (int)format + text;

            section.WriteFile(text);
            _ = stream + preload;
        }
        public void SetData(DataSavingHeader header, DataSavingSection section)
        {
            // Fields are read in the order GetData writes them: name, format, path, the file entry
            // id, then the preload flag.
            ReadingStream stream = section.R_Stream;

            Name = stream;
            format = (SurfaceFormat)(int)stream;
            path = stream;
            section_id = section.ReadFileID();
            this.section = section;
            preload = stream;

            if (preload) Load(header.Engine);

            // The texture is added directly, under the same lock AddOrReplace takes, with no check
            // for an existing name.
            lock (header.Engine.Data.textures)
            {
                header.Engine.Data.textures.Add(this);
            }
        }

        public void Dispose()
        {
            Atlas?.Dispose();
            Atlas = null;
        }
        public override string ToString()
        {
            return Name;
        }


        internal static GameTexture GetEmpty(GameEngine engine, Color color, string name)
        {
            Color[] colors = new Color[16];
            // A 4 by 4 texture holds 16 pixels, all filled with the one colour.
            for (int i = 0; i < colors.Length; i++) colors[i] = color;

            return new GameTexture(engine, new TextureData(colors, 4, 4), name, "");
        }

#pragma warning disable CS0618 // Type or member is obsolete

        public Vector2 Texel => new Vector2(1f / Width, 1f / Height);

        /// <summary>
        /// An unloaded texture reports 1 by 1, so Texel never divides by zero and gives (1, 1).
        /// </summary>
        public int Width => Atlas != null ? Atlas.Width : 1;

        public int Height => Atlas != null ? Atlas.Height : 1;

        /// <summary>
        /// The UV area is the whole texture, from (0,0) to (1,1).
        /// </summary>
        public VectorRectangle UV => new VectorRectangle(0f, 0f, 1f, 1f);


        public TextureData Get(GameEngine engine)
        {
            Load(engine);

            return Atlas;
        }

        public DrawTexture GetDrawTexture(GameEngine engine)
        {
            Load(engine);

            // The draw wrapper is created once around the loaded data and reused on later calls.
            if (draw_texture == null) draw_texture = new DrawTexture(Atlas);

            return draw_texture;
        }

#pragma warning restore CS0618 // Type or member is obsolete
    }
}
