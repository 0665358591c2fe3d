/*
 * Builds five dropdowns for a model definition: one for the mesh and four for texture slots
 * (albedo, normals, settings, masks). Each option list is rebuilt from the engine's current meshes
 * or textures, indexed in engine order. A dropdown finds its selection by looking up the name
 * stored in the definition. If the key is missing, it falls back to the loaded model's asset or a
 * built-in default name. A pick writes the item text back under the same key and saves at once.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using JALVOTRO.Engine;
using PriraVio.DefReader;
using PriraVio.Utility;

namespace IXVIRO.UI.Modding;

public class ModModel: ModEditTools
{
    private GameModel existing;

    private ModModel(ModDefineEdit edit, DefValueArray definition): base(edit, definition)
    {
        existing = edit.Engine.Data.GetLoadData(definition.Name) as GameModel;
        CreateControls();
    }

    public static void Add(ModDefineEdit edit, DefValueArray definition) { new ModModel(edit, definition); }

    private void CreateControls()
    {
        // When no loaded model shares the definition's name, fixed default asset names are used.
        // The same name is passed both as the fallback for the current index and as the control's
        // default value.
        AddDropdown("mesh", Localization.GetMods("mesh"),
            GetMeshSettings("mesh", existing == null? "mesh_230_body": existing.Mesh.Original.Name),
            existing == null? "mesh_230_body": existing.Mesh.Original.Name, (n) => n, 400
        );
        AddDropdown("albedo", Localization.GetMods("d_mesh_albedo"),
            GetTextureSettings("albedo", existing == null || existing.Albedo == null? "texture_230_albedo": existing.Albedo.Name),
            existing == null || existing.Albedo == null? "texture_230_albedo": existing.Albedo.Name, (n) => n, 400
        );
        AddDropdown("normals", Localization.GetMods("d_mesh_normals"),
            GetTextureSettings("normals", existing == null || existing.Normals == null? "texture_230_normals": existing.Normals.Name),
            existing == null || existing.Normals == null? "texture_230_normals": existing.Normals.Name, (n) => n, 400
        );
        AddDropdown("settings", Localization.GetMods("d_mesh_settings"),
            GetTextureSettings("settings", existing == null || existing.Settings == null? "texture_230_settings": existing.Settings.Name),
            existing == null || existing.Settings == null? "texture_230_settings": existing.Settings.Name, (n) => n, 400
        );
        AddDropdown("masks", Localization.GetMods("d_mesh_masks"),
            GetTextureSettings("masks", existing == null || existing.Masks == null? "texture_230_masks": existing.Masks.Name),
            existing == null || existing.Masks == null? "texture_230_masks": existing.Masks.Name, (n) => n, 400
        );
    }
    /// <summary>
    /// Each item id equals the texture's engine index, so the index returned by GetCurrentTexture
    /// lines up with the options list.
    /// </summary>
    private DropdownSettings GetTextureSettings(string name, string existing)
    {
        GrowArray<SimpleDropdownItem> options = new(Edit.Engine.Data.Textures);
        for(int i = 0; i < Edit.Engine.Data.Textures; i++) options.Add(new SimpleDropdownItem(i, ((INamedData)Edit.Engine.Data.GetTexture(i)).Name));
        return new(
            () => GetCurrentTexture(name, existing), options,
            (i) => OnTextureSelected(name, i)
        );
    }
    private int GetCurrentTexture(string name, string existing)
    {
        string texture_name = Definition.GetString(name, existing);
        for(int i = 0; i < Edit.Engine.Data.Textures; i++)
            if(((INamedData)Edit.Engine.Data.GetTexture(i)).Name == texture_name) return i;
        // A stored name that matches no texture selects index 0, the first texture in the engine.
        return 0;
    }
    private void OnTextureSelected(string name, SimpleDropdownItem item)
    {
        // Item text is the asset name, so the definition stores names rather than indices.
        Definition.GetOrAddValue(name).value = item.Text;
        Edit.Save();
    }
    private DropdownSettings GetMeshSettings(string name, string existing)
    {
        GrowArray<SimpleDropdownItem> options = new(Edit.Engine.Data.Meshes);
        for(int i = 0; i < Edit.Engine.Data.Meshes; i++) options.Add(new SimpleDropdownItem(i, Edit.Engine.Data.GetMesh(i).Name));
        return new(
            () => GetCurrentMesh(name, existing), options,
            (i) => OnMeshSelected(name, i)
        );
    }
    private int GetCurrentMesh(string name, string existing)
    {
        string mesh_name = Definition.GetString(name, existing);
        for(int i = 0; i < Edit.Engine.Data.Meshes; i++)
            if(Edit.Engine.Data.GetMesh(i).Name == mesh_name) return i;
        // As with textures, an unknown mesh name falls back to the first entry.
        return 0;
    }
    private void OnMeshSelected(string name, SimpleDropdownItem item)
    {
        Definition.GetOrAddValue(name).value = item.Text;
        Edit.Save();
    }
}
