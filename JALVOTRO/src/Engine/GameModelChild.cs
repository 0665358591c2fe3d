/*
 * Places a referenced model at an offset, scale and rotation. A child is built either from a
 * definition node, whose name is the target model, or from saved data, and its model reference is
 * resolved later through EndLoad.
 */
using Microsoft.Xna.Framework;
using JALVOTRO.Utility;
using PriraVio.DefReader;
namespace JALVOTRO.Engine;

public class GameModelChild
{
    private EntityReference<GameModel> model;
    public Vector3 Offset { get; private set; }
    public Vector3 Scale { get; private set; }
    public Quaternion Rotation { get; private set; }
    public GameModel? Model => model.Entity;
    public GameModelChild(DefValueArray definition, GameEngineData data)
    {
        // If the name does not resolve to a GameModel, the reference is built around null.
        model = new EntityReference<GameModel>((data.GetLoadData(definition.Name) as GameModel)!);
        Offset = definition.GetVector3("offset", Vector3.Zero);
        Scale = definition.GetVector3("scale", Vector3.One);
        // Angles default to zero and are passed as radians in yaw, pitch, roll order.
        Rotation = Quaternion.CreateFromYawPitchRoll(
            definition.GetFloat("yaw", 0f),
            definition.GetFloat("pitch", 0f),
            definition.GetFloat("roll", 0f)
        );
    }
    public GameModelChild(DataSavingHeader header, DataSavingSection section)
    {
        SetData(header, section);
    }
    public void EndLoad(GameEngineData data)
    {
        model.Load(data);
    }
    public void GetData(DataSavingHeader header, DataSavingSection section)
    {
        // Writes the model name, then ten floats: offset, scale, then rotation X, Y, Z, W. Model
        // must already be resolved.
        _ = section.S_Stream + Model!.Name + Offset.X + Offset.Y + Offset.Z +
            Scale.X + Scale.Y + Scale.Z + Rotation.X + Rotation.Y + Rotation.Z + Rotation.W;
    }
    public void SetData(DataSavingHeader header, DataSavingSection section)
    {
        ReadingStream reader = section.R_Stream;
        // Holds the reference only by name; EndLoad must resolve it before Model returns a model.
        model = new EntityReference<GameModel>((string)reader);
        // C# evaluates arguments left to right, so the three reads fill X, Y, Z in stream order.
        Offset = new Vector3(reader, reader, reader);
        Scale = new Vector3(reader, reader, reader);
        Rotation = new Quaternion(reader, reader, reader, reader);
    }
}
