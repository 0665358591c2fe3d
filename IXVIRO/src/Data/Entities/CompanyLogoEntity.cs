/*
 * Describes a company logo as paired back and front sprite lists taken from the "back" and "front"
 * child blocks and matched by index. Load only takes the name, and skips even that when a logo of
 * the same name is already loaded. EndLoad builds the sprites. GetData and SetData store nothing.
 */
using JALVOTRO.Engine;
using PriraVio.DefReader;
using System.IO;

namespace IXVIRO.Data.Entities
{
    public class CompanyLogoEntity : ILoadData, INamedData
    {
        public int ID { get; set; }
        public string Name { get; private set; }
        public GameSprite[] Sprites_back { get; private set; }
        public GameSprite[] Sprites_front { get; private set; }
		
		//
        
		public string Saving_section => "CLogo";
		public string Type_name => "company_logo";

        //

		public CompanyLogoEntity()
		{
		}

        public void Load(DefValueArray definition, GameEngineData data)
        {
            if (data.load_data.Get<CompanyLogoEntity>((d) => ((INamedData)d).Name == definition.Name) is not null)
            {
                return;
            }
            Name = definition.Name;
        }

        public void EndLoad(DefValueArray definition, GameEngineData data)
        {
            DefValueArray front = definition.GetChild("front");
            DefValueArray back = definition.GetChild("back");
            // Both lists must exist and be the same length, or the sprite arrays stay null.
            if (front is null || back is null || front.Children.Count != back.Children.Count)
            {
                return;
            }
            Sprites_back = new GameSprite[front.Children.Count];
            Sprites_front = new GameSprite[Sprites_back.Length];
            for (int i = 0; i < Sprites_back.Length; i++)
            {
                string path_back = ToFilePath(back.Children[i].Name, definition, data);
                string path_front = ToFilePath(front.Children[i].Name, definition, data);
                // An existing sprite with the child's name is reused; otherwise one is made from
                // the file in "main_atlas". When the file is missing, the slot stays empty here
                // and falls back below to the first sprite in the engine data.
                if (path_back is not null)
                {
                    Sprites_back[i] = (data.GetSprite(back.Children[i].Name) as GameSprite) ??
                        new GameSprite(back.Children[i].Name, path_back, "main_atlas", default, data.Engine, false);
                }
                if (path_front is not null)
                {
                    Sprites_front[i] = (data.GetSprite(front.Children[i].Name) as GameSprite) ??
                        new GameSprite(front.Children[i].Name, path_front, "main_atlas", default, data.Engine, false);
                }
                if (Sprites_back[i] is null)
                {
                    Sprites_back[i] = (data.GetSprites()[0] as GameSprite);
                }
                if (Sprites_front[i] is null)
                {
                    Sprites_front[i] = (data.GetSprites()[0] as GameSprite);
                }
            }
        }

        public static string ToFilePath(string path, DefValueArray definition, GameEngineData data)
        {
            // Both slash kinds become the platform separator, and then the origin is prefixed with
            // no separator added. For example, "logos/a.png" with origin "Data/" becomes
            // "Data/logos/a.png" on Linux. A null result means no such file exists.
            path = path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            path = definition.GetString("path_origin", data.Engine.Data_path) + path;
            if (File.Exists(path))
            {
                return path;
            }
            return null;
        }

        public void Dispose()
        {
        }

        //

		public void GetData(DataSavingHeader header, DataSavingSection section)
        {
		}

		public void SetData(DataSavingHeader header, DataSavingSection section)
        {
		}
    }
}
