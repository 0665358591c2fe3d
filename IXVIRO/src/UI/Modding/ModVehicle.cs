/*
 * Base for the plane, ship, train and road vehicle editors. Subclasses locate their loaded entity,
 * then call CreateBaseControls to add the common numeric, wealth and dropdown fields before their
 * own. The company and graphics dropdowns list MainData entries by index and resolve the current
 * index from the name stored in the definition. On selection they write the chosen name back and
 * save.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using JALVOTRO.Engine;
using PriraVio.DefReader;
using PriraVio.Utility;

namespace IXVIRO.UI.Modding;

public abstract class ModVehicle: ModEditTools
{
    protected ModVehicle(ModDefineEdit edit, DefValueArray definition): base(edit, definition) {}

    /// <summary>
    /// existing may be null for a vehicle not yet loaded. Each field then falls back to a fixed
    /// default, such as tier 1 within the range 1 to 6, or a price of 1000.
    /// </summary>
    protected void CreateBaseControls(VehicleBaseEntity? existing)
    {
        AddValue("tier", Localization.GetInfo("vehicle_tier"), 1, 6, existing == null? 1: existing.Tier);
        AddWealth("price", Localization.GetGeneral("price"), 1, long.MaxValue,
            existing == null? 1000: existing.Price
        );
        AddValue("capacity", Localization.GetInfo("capacity"), 1, int.MaxValue,
            existing == null? 1: existing.Capacity
        );
        // (1 << 30) - 1 caps minimum passengers at 1073741823.
        AddValue("min_passengers", Localization.GetMods("d_vehicle_min_passengers"), 1, (1 << 30) - 1,
            existing == null? 1: existing.Min_passengers_mod
        );
        AddValue("speed", Localization.GetStats("speed"), 1, int.MaxValue,
            existing == null? 1: existing.Speed
        );
        AddValue("inventory", Localization.GetInfo("vehicle_inventory"), 1, int.MaxValue,
            existing == null? 1: existing.Inventory
        );
        AddWealth("spent_company", Localization.GetMods("d_vehicle_spent_company"), 0, long.MaxValue,
            existing == null? 0: existing.Spent_company
        );
        AddWealth("spent_category", Localization.GetMods("d_vehicle_spent_category"), 0, long.MaxValue,
            existing == null? 0: existing.Spent_category
        );
        AddWealth("passenger_pay_per_km", Localization.GetMods("d_vehicle_passenger_pay_per_km"), 0, int.MaxValue,
            existing == null? 100: existing.Passenger_pay_per_km,
            false
        );
        // The stored value is the company's internal name, while FormatCompany shows its
        // translated name in the list.
        AddDropdown("company", Localization.GetMods("vehicle_company"),
            GetCompanySettings(existing), existing == null? "vehicle_company_cloudsurfer": existing.Company.Name,
            FormatCompany, 400
        );
        AddDropdown("graphics", Localization.GetMods("vehicle_graphics"),
            GetGraphicsSettings(existing), existing == null? "graphics_230": existing.Graphics.Name,
            FormatGraphics, 400
        );
    }

    /// <summary>
    /// Item ids equal positions in MainData.Vehicle_companies, matching the index GetCurrentCompany
    /// returns.
    /// </summary>
    private DropdownSettings GetCompanySettings(VehicleBaseEntity existing)
    {
        GrowArray<SimpleDropdownItem> options = new(MainData.Vehicle_companies.Length);
        for(int i = 0; i < MainData.Vehicle_companies.Length; i++) options.Add(new SimpleDropdownItem(i, MainData.Vehicle_companies[i].Name));
        return new(
            () => GetCurrentCompany(existing), options,
            OnCompanySelected
        );
    }
    private int GetCurrentCompany(VehicleBaseEntity existing)
    {
        // The entity's company name, or vehicle_company_cloudsurfer for a new vehicle, is passed
        // to GetString as the fallback for the company key.
        string company_name = Definition.GetString("company", existing == null? "vehicle_company_cloudsurfer": existing.Company.Name);
        for(int i = 0; i < MainData.Vehicle_companies.Length; i++)
            if(MainData.Vehicle_companies[i].Name == company_name) return i;
        // An unmatched name selects the first company.
        return 0;
    }
    private void OnCompanySelected(SimpleDropdownItem item)
    {
        Definition.GetOrAddValue("company").value = item.Text;
        Edit.Save();
    }
    /// <summary>
    /// Names with no matching company are shown unchanged.
    /// </summary>
    private string FormatCompany(string name)
    {
        for(int i = 0; i < MainData.Vehicle_companies.Length; i++)
            if(MainData.Vehicle_companies[i].Name == name) return MainData.Vehicle_companies[i].Translated_name;
        return name;
    }

    private DropdownSettings GetGraphicsSettings(VehicleBaseEntity existing)
    {
        GrowArray<SimpleDropdownItem> options = new(MainData.Vehicle_graphics.Length);
        for(int i = 0; i < MainData.Vehicle_graphics.Length; i++) options.Add(new SimpleDropdownItem(i, MainData.Vehicle_graphics[i].Name));
        return new(
            () => GetCurrentGraphics(existing), options,
            OnGraphicsSelected
        );
    }
    /// <summary>
    /// Same lookup as for companies: the stored name, else the entity's graphics, else
    /// graphics_230. Index 0 is used when nothing matches.
    /// </summary>
    private int GetCurrentGraphics(VehicleBaseEntity existing)
    {
        string name = Definition.GetString("graphics", existing == null? "graphics_230": existing.Graphics.Name);
        for(int i = 0; i < MainData.Vehicle_graphics.Length; i++)
            if(MainData.Vehicle_graphics[i].Name == name) return i;
        return 0;
    }
    private void OnGraphicsSelected(SimpleDropdownItem item)
    {
        Definition.GetOrAddValue("graphics").value = item.Text;
        Edit.Save();
    }
    /// <summary>
    /// Graphics entries are shown by their raw name.
    /// </summary>
    private string FormatGraphics(string name) => name;
}
