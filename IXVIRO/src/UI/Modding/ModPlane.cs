/*
 * Editor for a plane definition. It finds the loaded plane whose name matches the definition,
 * fills the shared vehicle controls from it, then adds a range field.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using JALVOTRO.Engine;
using PriraVio.DefReader;
using PriraVio.Utility;

namespace IXVIRO.UI.Modding;

public class ModPlane: ModVehicle
{
    private PlaneEntity existing;

    private ModPlane(ModDefineEdit edit, DefValueArray definition): base(edit, definition)
    {
        existing = null;
        for(int i = 0; i < MainData.Planes.Length; i++) 
            if(MainData.Planes[i].Name == Definition.Name) { existing = MainData.Planes[i]; break; }
        CreateBaseControls(existing);
        CreateControls();
    }

    public static void Add(ModDefineEdit edit, DefValueArray definition) { new ModPlane(edit, definition); }

    private void CreateControls()
    {
        // Range must be at least 1; a new plane starts at 1000.
        AddValue("range", Localization.GetMods("d_vehicle_range"), 1, int.MaxValue,
            existing == null? 1000: existing.Range
        );
    }
}
