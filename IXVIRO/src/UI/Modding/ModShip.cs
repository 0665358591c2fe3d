/*
 * Editor for a ship definition. It looks up the loaded ship by name and builds only the shared
 * vehicle controls, since CreateControls adds nothing.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using JALVOTRO.Engine;
using PriraVio.DefReader;
using PriraVio.Utility;

namespace IXVIRO.UI.Modding;

public class ModShip: ModVehicle
{
    private ShipEntity existing;

    private ModShip(ModDefineEdit edit, DefValueArray definition): base(edit, definition)
    {
        existing = null;
        for(int i = 0; i < MainData.Ships.Length; i++) 
            if(MainData.Ships[i].Name == Definition.Name) { existing = MainData.Ships[i]; break; }
        CreateBaseControls(existing);
        CreateControls();
    }

    public static void Add(ModDefineEdit edit, DefValueArray definition) { new ModShip(edit, definition); }

    private void CreateControls()
    {}
}
