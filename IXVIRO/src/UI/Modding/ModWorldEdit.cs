/*
 * Adds a single button. When the main scene is a GameScene, the button switches it into modding
 * mode for this definition, passing the mod header and the definition's parent.
 */
using IXVIRO.Data;
using IXVIRO.GameWorld;
using JALVOTRO.Engine;
using PriraVio.DefReader;

namespace IXVIRO.UI.Modding;

public class ModWorldEdit: ModEditTools
{
    private ModWorldEdit(ModDefineEdit edit, DefValueArray definition): base(edit, definition)
    {
        CreateControls();
    }

    public static void Add(ModDefineEdit edit, DefValueArray definition) { new ModWorldEdit(edit, definition); }

    private void CreateControls()
    {
        AddButton(Localization.GetMods("enter_world_edit"), EnterInGameEdit);
    }

    private void EnterInGameEdit()
    {
        if(Edit.Engine.Main_scene is GameScene gscene)
            gscene.SetModdingScene(Edit.Header, Definition.Parent, Definition);
    }
}
