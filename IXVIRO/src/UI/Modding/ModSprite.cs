/*
 * Editor controls for a sprite definition: an image picker previewing the loaded sprite of the
 * same name, and an offset field whose text is rewritten as two comma-separated numbers.
 */
using IXVIRO.Data;
using JALVOTRO.Engine;
using PriraVio.DefReader;

namespace IXVIRO.UI.Modding;

public class ModSprite: ModEditTools
{
    private GameSprite? existing;
    private ModSprite(ModDefineEdit edit, DefValueArray definition): base(edit, definition)
    {
        existing = edit.Engine.Data.GetSprite(definition.Name) as GameSprite;
        CreateControls();
        // A definition lacking an atlas child is given one naming main_atlas with padding set to
        // true, then saved. Definitions that already have one are left as they are.
        if(definition.GetChild("atlas") != null) return;
        DefValueArray atlas = definition.GetOrAddChild("atlas");
        atlas.GetOrAddValue("name").value = "main_atlas";
        atlas.GetOrAddValue("padding").value = "true";
        edit.Save();
    }

    public static void Add(ModDefineEdit edit, DefValueArray definition) => new ModSprite(edit, definition);

    private void CreateControls()
    {
        AddImage("path", Localization.GetMods("sprite"), existing);
        AddValue("offset", Localization.GetMods("d_sprite_offset"), "0, 0", (s) =>
            {
                // Empty or whitespace input becomes 0, 0, and a lone number fills both positions.
                if(s.Trim().Length == 0) return "0, 0";
                DefValue val = new("", s);
                float[] values = val.GetFloatArray();
                if(values.Length == 1) return $"{StrConversions.CleanNumber(values[0])}, {values[0]}";
                return $"{StrConversions.CleanNumber(values[0])}, {values[1]}";
            }
        );
    }
}
