/*
 * Editor for a region definition. It has an AI limit field, seeded from the loaded region of the
 * same name or set to 10 if none exists, and a button that switches into in-game world editing.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using JALVOTRO.Engine;
using PriraVio.DefReader;
using PriraVio.Utility;

namespace IXVIRO.UI.Modding;

public class ModRegion : ModEditTools
{
    private RegionEntity existing;

    private ModRegion(ModDefineEdit edit, DefValueArray definition) : base(edit, definition)
    {
        existing = null;
        for (int i = 0; i < MainData.Regions.Length; i++)
            if (MainData.Regions[i].Name == Definition.Name) { existing = MainData.Regions[i]; break; }
        CreateControls();
    }

    public static void Add(ModDefineEdit edit, DefValueArray definition) { new ModRegion(edit, definition); }

    private void CreateControls()
    {
        AddValue("ai_limit", Localization.GetMods("d_region_ai_limit"), 0, int.MaxValue,
            existing == null ? 10 : existing.AI_limit
        );
        AddButton(Localization.GetMods("enter_world_edit"), EnterInGameEdit);
    }

    /// <summary>
    /// Does nothing unless the current main scene is a GameScene. Otherwise it hands the scene the
    /// mod header, the definition's parent block and this definition.
    /// </summary>
    private void EnterInGameEdit() { if (Edit.Engine.Main_scene is GameScene gscene) gscene.SetModdingScene(Edit.Header, Definition.Parent, Definition); }
}
