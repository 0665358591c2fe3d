/*
 * Creates one sprite for each file in a directory. A single sprite definition is built from the
 * given entry and reused, with only its name and path changed for each file.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using PriraVio.DefReader;

namespace JALVOTRO.Engine
{
    public class MassSpriteLoad
    {
        public MassSpriteLoad(DefValueArray definition, GameEngine engine)
        {
            string path = definition.GetString("path", "");
            string originPath = definition.GetString("path_origin", engine.Data_path) + path;

            DefValueArray vuild = new DefValueArray();
            vuild.Values.Add(new DefValue() { name = "type", value = "sprite" });
            // Index 1 must stay this path entry, because the loop rewrites it for each file.
            vuild.Values.Add(new DefValue() { name = "path", value = "" });
            vuild.Values.Add(definition.GetValue("path_origin"));
            vuild.Children.Add(definition.Children);

            // Only files directly in the folder are read, not those in subfolders.
            string[] files = Directory.GetFiles(originPath);
            for (int i = 0; i < files.Length; i++)
            {
                FileInfo info = new FileInfo(files[i]);
                // For example, "hero.png" gives the name "hero" and the path value path +
                // "hero.png".
                string name = info.Name.Replace(info.Extension, "");

                vuild.Name = name;
                vuild.Values[1].value = path + info.Name;
                new GameSprite(vuild, engine);
            }
        }
    }
}
