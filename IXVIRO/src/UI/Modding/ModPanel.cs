/*
 * Editor controls for a panel definition: an image picker that previews the engine's loaded panel
 * of the same name, and a free-text offset normalised to two comma-separated numbers.
 */
using IXVIRO.Data;
using JALVOTRO.Engine;
using PriraVio.DefReader;

namespace IXVIRO.UI.Modding;

public class ModPanel: ModEditTools
{
    private GamePanel? existing;
    private ModPanel(ModDefineEdit edit, DefValueArray definition): base(edit, definition)
    {
        existing = edit.Engine.Data.GetSprite(definition.Name) as GamePanel;
        CreateControls();
        // On first open, a definition without an atlas block receives one naming main_atlas with
        // padding on, and is saved. Later opens find the block and skip this step.
        if(definition.GetChild("atlas") != null) return;
        DefValueArray atlas = definition.GetOrAddChild("atlas");
        atlas.GetOrAddValue("name").value = "main_atlas";
        atlas.GetOrAddValue("padding").value = "true";
        edit.Save();
    }

    public static void Add(ModDefineEdit edit, DefValueArray definition) => new ModPanel(edit, definition);

    private void CreateControls()
    {
        AddImage("path", Localization.GetMods("sprite"), existing);
        AddValue("offset", Localization.GetMods("d_sprite_offset"), "0, 0", (s) =>
            {
                // Blank input becomes 0, 0, and a single number is used for both positions.
                if(s.Trim().Length == 0) return "0, 0";
                DefValue val = new("", s);
                float[] values = val.GetFloatArray();
                if(values.Length == 1) return $"{StrConversions.CleanNumber(values[0])}, {values[0]}";
                return $"{StrConversions.CleanNumber(values[0])}, {values[1]}";
            }
        );
    }
}
