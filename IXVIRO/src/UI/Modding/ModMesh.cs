/*
 * Builds the editor controls for a mesh definition: a file picker limited to .obj files and a
 * preload toggle. Both controls take their starting values from the engine's loaded mesh of the
 * same name when one exists. The picker reads its value through GetPath and writes through
 * SetPath, which stores the path relative to the mod folder and saves the definition.
 */
using IXVIRO.Data;
using PriraVio.DefReader;
using PriraVio.Utility;
using System.IO;

namespace IXVIRO.UI.Modding;

public class ModMesh: ModEditTools
{
    private JALVOTRO.Engine.GameMesh existing;
    private ModMesh(ModDefineEdit edit, DefValueArray definition): base(edit, definition)
    {
        existing = edit.Engine.Data.GetMesh(definition.Name);
        CreateControls();
    }

    public static void Add(ModDefineEdit edit, DefValueArray definition) { new ModMesh(edit, definition); }

    private void CreateControls()
    {
        Edit.AddPath("path", "*.obj|*.obj",
            GetPath,
            SetPath
        );
        AddValue("preload", Localization.GetMods("d_preload"),
            existing == null? false: existing.Preload
        );
    }
    private string GetPath() => Definition.GetPathString("path", existing == null? "": existing.Path);
    private void SetPath(string path, JALVOTRO.Engine.GameEngine engine)
    {
        if(!path.EndsWith(".obj")) return;
        // A file already inside the mod folder is referenced where it is. Any other file is first
        // copied next to the definition file as the definition name plus .obj, and the mods UI is
        // flagged for reload.
        if(path.Contains(Edit.Header.Path))
        {
            Definition.GetOrAddValue("path").value = path.Replace(Edit.Header.Path, "");
            Edit.Save();
            return;
        }
        string new_path =Path.GetDirectoryName(Definition.File) + Path.DirectorySeparatorChar + Definition.Name + ".obj";
        // An existing target is overwritten by File.Copy.
        File.Copy(path, new_path, true);
        Definition.GetOrAddValue("path").value = new_path.Replace(Edit.Header.Path, "");
        MainMenu.ModsUI.reload_ui = true;
        Edit.Save();
    }
}
