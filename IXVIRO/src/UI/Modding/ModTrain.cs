/*
 * Editor for a train definition: the shared vehicle controls plus wagon settings, seeded from the
 * loaded train with the matching name.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using JALVOTRO.Engine;
using PriraVio.DefReader;
using PriraVio.Utility;

namespace IXVIRO.UI.Modding;

public class ModTrain: ModVehicle
{
    private TrainEntity existing;

    private ModTrain(ModDefineEdit edit, DefValueArray definition): base(edit, definition)
    {
        existing = null;
        for(int i = 0; i < MainData.Trains.Length; i++) 
            if(MainData.Trains[i].Name == Definition.Name) { existing = MainData.Trains[i]; break; }
        CreateBaseControls(existing);
        CreateControls();
    }

    public static void Add(ModDefineEdit edit, DefValueArray definition) { new ModTrain(edit, definition); }

    private void CreateControls()
    {
        // At least one wagon is required. Cost per wagon may be zero, which is also the default.
        AddValue("max_wagons", Localization.GetMods("d_vehicle_max_wagons"), 1, int.MaxValue,
            existing == null? 1: existing.Max_wagons
        );
        AddValue("cost_per_wagon", Localization.GetMods("d_vehicle_cost_per_wagon"), 0, int.MaxValue,
            existing == null? 0: existing.Cost_per_wagon
        );
    }
}
