/*
 * Wraps a compiled Effect that comes from a definition, a content or file path, or saved data.
 * Every route adds the new instance to engine.Data.shaders under a lock on that list. The
 * definition and save routes also choose a debug directory and record a load time. SetData(Matrix,
 * name) writes a matrix parameter by name and silently skips names the effect does not declare.
 */
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Utility;
using PriraVio.DefReader;

namespace JALVOTRO.Engine;

public class GameShader : IDisposable, IDataSave
{
    private string path, debug_path;
    private DateTime load_time;

    public string Name { get; private set; }
    public Effect Effect { get; private set; }
    public string Saving_section => "Shaders";
    public string Type_name => "shader";
    public GameShader()
    {
    }
    public GameShader(DefValueArray definition, GameEngine engine)
    {
        Name = definition.Name;
        path = definition.GetString("path", "").Trim(); // Ignore returns for later
        Effect = engine.Data.Content.Load<Effect>(path);
        load_time = DateTime.Now;
        // A debug path from the definition is kept only if the directory exists.
        debug_path = definition.GetPathString("debug", null);
        if (debug_path != null && !Directory.Exists(debug_path))
            debug_path = null;
        // An existing engine-wide shader debug directory overrides the per-definition one.
        if (engine.Data.Debug.Shaders != null &&
            Directory.Exists(engine.Data.Debug.Shaders))
        {
            debug_path = engine.Data.Debug.Shaders;
        }
        // Locking the list keeps this add serialized with other code that locks the same
        // collection.
        lock (engine.Data.shaders)
        {
            engine.Data.shaders.Add(this);
        }
    }
    /// <summary>
    /// With assembly true, path is a content asset name. Otherwise it is a file of compiled effect
    /// bytes read straight into a new Effect.
    /// </summary>
    internal GameShader(GameEngine engine, string path, string name, bool assembly = false)
    {
        this.path = path;
        if (assembly)
            Effect = engine.Data.Content.Load<Effect>(path);
        else
            Effect = new Effect(engine.Device, File.ReadAllBytes(path));
        load_time = DateTime.Now;
        lock (engine.Data.shaders)
        {
            engine.Data.shaders.Add(this);
        }
    }
    public void Update(GameEngine engine)
    {
    }
    public void SetMatrix(Microsoft.Xna.Framework.Matrix matrix)
    {
        // "MatrixTransform" is the parameter name this helper fills; effects without it are left
        // unchanged.
        SetData(matrix, "MatrixTransform");
    }
    public void SetData(Microsoft.Xna.Framework.Matrix data, string name)
    {
        // The parameter indexer returns null for an unknown name, so the call below does nothing
        // in that case.
        EffectParameter parameter = Effect.Parameters[name];
        parameter?.SetValue(data);
    }
    internal static GameShader GetDefault(GameEngine engine)
    {
        return new GameShader(engine, "ShaderDefault", "shader_default", true);
    }
    internal static GameShader GetDefaultMulti(GameEngine engine)
    {
        return new GameShader(engine, "ShaderMultiply", "shader_default_multi", true);
    }
    public void Dispose()
    {
        Effect.Dispose();
    }
    public override string ToString()
    {
        return Name;
    }
    public void GetData(DataSavingHeader header, DataSavingSection section)
    {
        _ = section.S_Stream + Name + path;
    }
    public void SetData(DataSavingHeader header, DataSavingSection section)
    {
        ReadingStream reader = section.R_Stream;
        Name = reader;
        path = reader;
        // Wraps a load failure so that the message names the content path, with the original
        // exception kept as the inner one.
        try
        {
            Effect = header.Engine.Data.Content.Load<Effect>(path);
        }
        catch (Exception e)
        {
            throw new Exception("Failed to load shader: " + path, e);
        }
        load_time = DateTime.Now;
        // Restored shaders get a debug path only from the engine-wide setting, since no definition
        // is present.
        if (header.Engine.Data.Debug.Shaders != null &&
    Directory.Exists(header.Engine.Data.Debug.Shaders))
        {
            debug_path = header.Engine.Data.Debug.Shaders;
        }
        lock (header.Engine.Data.shaders)
        {
            header.Engine.Data.shaders.Add(this);
        }
    }
}
