/*
 * Editor for vehicle graphics. When a loaded entry of the same name exists it shows a preview
 * icon, then offers a model dropdown, a three-level shadow dropdown and a button that queues
 * generation. Generation records an output folder and the mod's path in the definition and enables
 * and saves the mod. It then loads or merges the definition into the entity and asks it to
 * generate its graphics.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using IXVIRO.UI.MainMenu;
using JALVOTRO.Engine;
using PriraVio.DefReader;
using PriraVio.Utility;

namespace IXVIRO.UI.Modding;

public class ModVehicleGraphics: ModEditTools
{
    private VehicleGraphicsEntity existing;
    private ModVehicleGraphics(ModDefineEdit edit, DefValueArray definition): base(edit, definition)
    {
        existing = null;
        for(int i = 0; i < MainData.Vehicle_graphics.Length; i++)
            if(MainData.Vehicle_graphics[i].Name == Definition.Name) { existing = MainData.Vehicle_graphics[i]; break; }
        CreateControls();
    }

    public static void Add(ModDefineEdit edit, DefValueArray definition) { new ModVehicleGraphics(edit, definition); }

    private void CreateControls()
    {
        // The preview uses a custom company colouring of white and red.
        if(existing != null) Edit.AddImagePreview(new VehicleSprite(existing.Icon, new CompanyCustom("", Color.White, Color.Red, 0)));
        AddDropdown("model", Localization.GetMods("model"),
            GetModelSettings(), existing == null? "model_230": existing.Model.Name,
            (s) => s, 400
        );
        AddDropdown("shadows", "", GetShadowsSettings(), existing == null? "1": existing.Shadows.ToString(),
            FormatShadows, 200
        );
        AddButton(Localization.GetMods("generate_graphics"), Generate);
    }

    private void Generate()
    {
        // Generation is queued on Main rather than run inline, and the mods UI is reloaded
        // straight after queuing.
        Main.AddTask(m => GenerateTask());
        ModsUI.Reload();
    }

    private void GenerateTask()
    {
        // Output goes under Graphics/Vehicles/, then the definition name, then Generated/.
        Definition.GetOrAddValue("output").value = "Graphics/Vehicles/" + Definition.Name + "/Generated/";
        Edit.Save();
        Definition.GetOrAddValue("path_origin").value = Edit.Header.Path;
        ModsManager.EnableMod(Edit.Header.Path);
        ModsManager.Save();
        // A new entity is loaded from the definition, while an existing one is updated with Merge.
        // Both then pass through EndLoad before generating, and the created entity is kept in
        // existing for later runs.
        if(existing == null)
        {
            existing = new();
            existing.Load(Definition, Edit.Engine.Data);
        } else
            existing.Merge(Definition);
        existing.EndLoad(Definition, Edit.Engine.Data);
        existing.GenerateGraphics(Edit.Engine);
    }

    private DropdownSettings GetModelSettings()
    {
        GrowArray<SimpleDropdownItem> options = new(MainData.Models.Length);
        for(int i = 0; i < MainData.Models.Length; i++) options.Add(new SimpleDropdownItem(i, MainData.Models[i].Name));
        return new(
            GetCurrentModel, options,
            OnModelSelected
        );
    }
    private int GetCurrentModel()
    {
        string name = Definition.GetString("model", existing == null? "model_230": existing.Model.Name);
        for(int i = 0; i < MainData.Models.Length; i++)
            if(MainData.Models[i].Name == name) return i;
        return 0;
    }
    private void OnModelSelected(SimpleDropdownItem item)
    {
        Definition.GetOrAddValue("model").value = item.Text;
        Edit.Save();
    }

    private DropdownSettings GetShadowsSettings()
    {
        GrowArray<SimpleDropdownItem> options = new(3);
        options.Add(new SimpleDropdownItem(0, "1"));
        options.Add(new SimpleDropdownItem(1, "0.5"));
        options.Add(new SimpleDropdownItem(2, "0"));
        return new(GetCurrentShadows, options, OnShadowsSelected);
    }
    private int GetCurrentShadows()
    {
        // Stored values compare exactly to 0 and 0.5. Any other value, such as 0.75, selects index
        // 0, the "1" option.
        float amount = Definition.GetFloat("shadows", existing == null? 1: existing.Shadows);
        if(amount == 0) return 2;
        if(amount == 0.5f) return 1;
        return 0;
    }
    private void OnShadowsSelected(SimpleDropdownItem item)
    {
        Definition.GetOrAddValue("shadows").value = item.Text;
        Edit.Save();
    }
    /// <summary>
    /// Labels for the three shadow levels. Anything other than "0" and "0.5" gets the full label.
    /// </summary>
    private string FormatShadows(string name)
    {
        if(name == "0") return Localization.GetInfrastructure("planes");
        if(name == "0.5") return Localization.GetInfrastructure("trains");
        return Localization.GetMainMenu("full");
    }
}
