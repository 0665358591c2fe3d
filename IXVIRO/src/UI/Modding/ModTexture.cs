/*
 * Editor for a texture definition: an image preview of the loaded texture, plus preload and mipmap
 * toggles that default to off when no texture of that name is loaded.
 */
using IXVIRO.Data;
using JALVOTRO.Engine;
using PriraVio.DefReader;

namespace IXVIRO.UI.Modding;

public class ModTexture: ModEditTools
{
    private GameTexture? existing;
    private ModTexture(ModDefineEdit edit, DefValueArray definition): base(edit, definition)
    {
        existing = edit.Engine.Data.GetTexture(definition.Name) as GameTexture;
        CreateControls();
    }

    public static void Add(ModDefineEdit edit, DefValueArray definition) => new ModTexture(edit, definition);

    private void CreateControls()
    {
        // The image control takes a sprite, so the texture's draw texture is wrapped in a new
        // GameSprite for the preview.
        AddImage("path", Localization.GetMods("texture"), existing == null? null: new GameSprite(existing.GetDrawTexture(Edit.Engine)));
        AddValue("preload", Localization.GetMods("d_preload"),
            existing == null? false: existing.Preload
        );
        AddValue("mipmaps", Localization.GetMods("d_mipmaps"),
            existing == null? false: existing.Mipmaps
        );
    }
}
