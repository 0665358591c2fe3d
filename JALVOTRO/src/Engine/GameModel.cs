/*
 * Describes a drawable model: one mesh instance, a transparency flag, five optional texture slots
 * and an array of placed child models. Loading runs in two passes. Load takes the name and the
 * transparency flag, or, when a model with the same name is already loaded, merges the flag into
 * that model and clears its own name. EndLoad then resolves the mesh, textures and children
 * against the engine data. GetData and SetData write and read the fields in one fixed order, with
 * each child's data following the parent's child count.
 */
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Utility;
using PriraVio.DefReader;
namespace JALVOTRO.Engine;

public class GameModel : ILoadData, IDataSave
{
    public int ID { get; set; }
    public string Name { get; private set; }
    public GameMeshInstance? Mesh { get; private set; }
    public bool Transparent { get; private set; }
    public GameTexture? Albedo { get; private set; } // Main texture
    public GameTexture? Normals { get; private set; }
    public GameTexture? Settings { get; private set; }
    public GameTexture? Height { get; private set; }
    public GameTexture? Masks { get; private set; }
    /// <summary>
    /// Constructors that take a mesh set this to an empty array. The parameterless constructor
    /// leaves it null until EndLoad or SetData assigns it.
    /// </summary>
    public GameModelChild[] Children { get; private set; }
    public string Saving_section => "Models";
    public string Type_name => "model";
    public GameModel()
    {
    }
    /// <summary>
    /// Wraps the raw mesh in a new instance before delegating, so each model gets its own instance.
    /// </summary>
    public GameModel(GameMesh? mesh, GameTexture? albedo, bool transparent = false) : this(new GameMeshInstance(mesh), albedo, transparent)
    {
    }
    public GameModel(GameMeshInstance mesh, GameTexture? albedo, bool transparent = false)
    {
        Mesh = mesh;
        Transparent = transparent;
        Albedo = albedo;
        Children = [];
    }
    public GameModel(GameMeshInstance mesh)
    {
        Mesh = mesh;
        Transparent = false;
        Children = [];
    }
    /// <summary>
    /// Copies the material settings of another model onto a different mesh instance. The Children
    /// array is shared by reference, not cloned.
    /// </summary>
    public GameModel(GameMeshInstance mesh, GameModel model)
    {
        Mesh = mesh;
        Transparent = model.Transparent;
        Albedo = model.Albedo;
        Normals = model.Normals;
        Settings = model.Settings;
        Height = model.Height;
        Masks = model.Masks;
        Children = model.Children;
    }
    public void Load(DefValueArray definition, GameEngineData data)
    {
        Name = definition.Name;
        // Looks for a model with this name that is already loaded. If one is found, this
        // definition only overrides that model's settings.
        GameModel m = data.load_data.Get<GameModel>(d => d.Name == Name);
        if (m != null)
        {
            m.Merge(definition);
            Name = null; // So it can be disposed safely
        }
        else
        {
            // Transparency defaults to false when the key is absent.
            Transparent = definition.GetBool("transparent", false);
        }
    }
    public void Merge(DefValueArray definition)
    {
        // Passing the current value as the default keeps it when the definition has no
        // "transparent" key.
        Transparent = definition.GetBool("transparent", Transparent);
    }
    public void EndLoad(DefValueArray definition, GameEngineData data)
    {
        // With no definition there is nothing to resolve from a file, so only the children's model
        // references are resolved.
        if (definition == null)
        {
            for (int i = 0; i < Children.Length; i++)
            {
                Children[i].EndLoad(data);
            }
            return;
        }
        // A missing "mesh" key falls back to a built-in mesh name. The mesh is replaced only when
        // the lookup returns a mesh, so a failed lookup keeps the old one.
        GameMesh? mesh = data.GetMeshCheck(definition.GetString("mesh", "mesh_230_body"));
        if (mesh != null)
        {
            Mesh = new GameMeshInstance(mesh);
        }
        // Each texture slot changes only when its key is present. If the lookup fails or returns
        // something other than a GameTexture, the "as" cast sets the slot to null.
        if (definition.ContainsValue("albedo"))
        {
            Albedo = data.GetTextureCheck(definition.GetString("albedo", "texture_230_albedo")) as GameTexture;
        }
        if (definition.ContainsValue("normals"))
        {
            Normals = data.GetTextureCheck(definition.GetString("normals", "texture_230_normals")) as GameTexture;
        }
        if (definition.ContainsValue("settings"))
        {
            Settings = data.GetTextureCheck(definition.GetString("settings", "texture_230_settings")) as GameTexture;
        }
        if (definition.ContainsValue("height"))
        {
            // Unlike the other slots, a failed height lookup keeps the previous height texture
            // instead of clearing it.
            Height = (data.GetTextureCheck(definition.GetString("height", null!)) as GameTexture) ?? Height;
        }
        if (definition.ContainsValue("masks"))
        {
            Masks = data.GetTextureCheck(definition.GetString("masks", "texture_230_masks")) as GameTexture;
        }
        // From here on, definition refers to the "Children" node, not the model node.
        definition = definition.GetChild("Children");
        if (definition == null)
        {
            // With no Children section, the existing children (from a constructor, or null
            // replaced by empty) are kept and their references are resolved.
            if (Children == null) Children = [];
            else for (int i = 0; i < Children.Length; i++) Children[i].EndLoad(data);
            return;
        }
        // A Children section replaces the whole array, one child per sub-node, built in order.
        Children = new GameModelChild[definition.Children.Count];
        for (int i = 0; i < Children.Length; i++)
        {
            Children[i] = new GameModelChild(definition.Children[i], data);
        }
    }
    public void Dispose()
    {
        // Game should dispose of everything that's given. This just prevents double-disposal
    }
    public void GetData(DataSavingHeader header, DataSavingSection section)
    {
        // Each operand is sent to the stream from left to right; SetData reads them back in this
        // exact order. The mesh is saved by its original mesh's name, and an absent mesh or
        // texture is written as an empty string. The child count goes last, so the reader knows
        // how many child records follow.
        _ = section.S_Stream + Name +
            Transparent +
            (Mesh == null ? "" : Mesh.Original.Name) +
            (Albedo == null ? "" : Albedo.Name) +
            (Normals == null ? "" : Normals.Name) +
            (Settings == null ? "" : Settings.Name) +
            (Height == null ? "" : Height.Name) +
            (Masks == null ? "" : Masks.Name) +
            Children.Length;
        for (int i = 0; i < Children.Length; i++)
        {
            Children[i].GetData(header, section);
        }
    }
    public void SetData(DataSavingHeader header, DataSavingSection section)
    {
        ReadingStream reader = section.R_Stream;
        // The reader converts implicitly to each field's type, so the order of these assignments
        // is the file format.
        Name = reader;
        Transparent = reader;
        string mname = reader;
        // An empty mesh name leaves Mesh as it was.
        if (mname != "") Mesh = new GameMeshInstance(header.Engine.Data.GetMesh(mname));
        // Names are looked up even when empty. A result that is not a GameTexture becomes null;
        // the trailing "!" only silences the nullable warning.
        Albedo = (header.Engine.Data.GetTexture((string)reader) as GameTexture)!;
        Normals = (header.Engine.Data.GetTexture((string)reader) as GameTexture)!;
        Settings = (header.Engine.Data.GetTexture((string)reader) as GameTexture)!;
        Height = (header.Engine.Data.GetTexture((string)reader) as GameTexture)!;
        Masks = (header.Engine.Data.GetTexture((string)reader) as GameTexture)!;
        // The count read here says how many child records follow in the same stream.
        Children = new GameModelChild[((int)reader)];
        for (int i = 0; i < Children.Length; i++)
        {
            Children[i] = new GameModelChild(header, section);
        }
    }
}
