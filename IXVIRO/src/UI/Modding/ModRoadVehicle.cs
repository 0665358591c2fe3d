/*
 * Editor for a road vehicle definition. It adds no fields of its own and only seeds the shared
 * vehicle controls from the loaded road vehicle with the same name, or from defaults when none
 * matches.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using JALVOTRO.Engine;
using PriraVio.DefReader;
using PriraVio.Utility;

namespace IXVIRO.UI.Modding;

public class ModRoadVehicle: ModVehicle
{
    private RoadVehicleEntity existing;

    private ModRoadVehicle(ModDefineEdit edit, DefValueArray definition): base(edit, definition)
    {
        existing = null;
        for(int i = 0; i < MainData.Road_vehicles.Length; i++) 
            if(MainData.Road_vehicles[i].Name == Definition.Name) { existing = MainData.Road_vehicles[i]; break; }
        CreateBaseControls(existing);
        CreateControls();
    }

    public static void Add(ModDefineEdit edit, DefValueArray definition) { new ModRoadVehicle(edit, definition); }

    private void CreateControls()
    {}
}
