/*
 * Holds a music track. Load records the name, author and content path, EndLoad loads the Song
 * through the content manager, and Get returns it, which is null before EndLoad. Saving stores
 * only the name, author and path.
 */
using Microsoft.Xna.Framework.Media;
using JALVOTRO.Utility;
using PriraVio.DefReader;
namespace JALVOTRO.Engine;

public class GameMusic : ILoadData, IDataSave
{
    private string path;
    private Song song;

    public int ID { get; set; }
    public string Name { get; private set; }
    public string Author { get; private set; }
    public string Saving_section => "Music";
    public string Type_name => "music";
    public GameMusic()
    {
    }
    public void Load(DefValueArray definition, GameEngineData data)
    {
        Name = definition.Name;
        Author = (string)definition.GetString("author", "");
        path = definition.GetPathString("path", "");
    }
    public void EndLoad(DefValueArray definition, GameEngineData data)
    {
        // A definition without "path" leaves path empty, and that empty path is passed to the
        // content manager as is.
        song = data.Content.Load<Song>(path);
    }
    public void Dispose()
    {
        // The null check covers instances whose song was never loaded, for example ones restored
        // through SetData.
        song?.Dispose();
    }
    public Song Get()
    {
        return song;
    }
    public void GetData(DataSavingHeader header, DataSavingSection section)
    {
        _ = section.S_Stream + Name + Author + path;
    }
    public void SetData(DataSavingHeader header, DataSavingSection section)
    {
        ReadingStream reader = section.R_Stream;
        Name = reader;
        Author = reader;
        path = reader;
    }
}
