/*
 * Editor for a vehicle company: a country picker seeded with the loaded company's ISO code (or
 * US), and a region dropdown with four fixed coordinate pairs. The pair is stored as text in the
 * definition. GetCurrentRegion and FormatRegion both map it back by exact string comparison after
 * trimming.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using JALVOTRO.Engine;
using PriraVio.DefReader;
using PriraVio.Utility;

namespace IXVIRO.UI.Modding;

public class ModVehicleCompany: ModEditTools
{
    private VehicleCompanyEntity existing;
    private ModVehicleCompany(ModDefineEdit edit, DefValueArray definition): base(edit, definition)
    {
        existing = null;
        for(int i = 0; i < MainData.Vehicle_companies.Length; i++)
            if(MainData.Vehicle_companies[i].Name == Definition.Name) { existing = MainData.Vehicle_companies[i]; break; }
        CreateControls();
    }

    public static void Add(ModDefineEdit edit, DefValueArray definition) { new ModVehicleCompany(edit, definition); }

    private void CreateControls()
    {
        AddCountry("country", Localization.GetMods("d_company_country"), existing == null? "US": existing.Country.ISO);
        AddDropdown("region", Localization.GetMods("d_company_region"),
            GetRegionSettings(), existing == null? "-190, 190": Get(existing.Region),
            FormatRegion, 200
        );
    }

    private DropdownSettings GetRegionSettings()
    {
        // Item order fixes the indices GetCurrentRegion returns, so the two must change together.
        GrowArray<SimpleDropdownItem> options = new(4);
        options.Add(new SimpleDropdownItem(0, "-190, 190"));
        options.Add(new SimpleDropdownItem(1, "40, 190"));
        options.Add(new SimpleDropdownItem(2, "-30, 50"));
        options.Add(new SimpleDropdownItem(3, "-190, -25"));
        return new(
            GetCurrentRegion, options,
            OnRegionSelected
        );
    }

    /// <summary>
    /// Formats a Point the same way as the option texts, so a loaded region compares equal to its
    /// option. For example, X 40, Y 190 becomes "40, 190".
    /// </summary>
    private string Get(Point point) => $"{point.X}, {point.Y}";

    private int GetCurrentRegion()
    {
        string region = Definition.GetString("region", existing == null? "-190, 190": Get(existing.Region)).Trim();
        if(region == "40, 190") return 1;
        if(region == "-30, 50") return 2;
        if(region == "-190, -25") return 3;
        // Any text not matching the last three pairs maps to index 0. This includes differently
        // spaced input such as "40,190".
        return 0;
    }
    private void OnRegionSelected(SimpleDropdownItem item)
    {
        Definition.GetOrAddValue("region").value = item.Text;
        Edit.Save();
    }
    private string FormatRegion(string region)
    {
        region = region.Trim();
        if(region == "40, 190") return Localization.GetVehicle("region_asia");
        if(region == "-30, 50") return Localization.GetVehicle("region_eu");
        if(region == "-190, -25") return Localization.GetVehicle("region_america");
        // Unrecognised pairs are labelled with the world region name.
        return Localization.GetEntities("region_world");
    }
}
