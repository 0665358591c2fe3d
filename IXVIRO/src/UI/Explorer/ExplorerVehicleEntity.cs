/*
 * One row of a vehicle purchase list, built from a VehicleBaseEntity: the constructor works out
 * whether the vehicle is locked, computes its price, then builds a six-column label row whose
 * texts and colours come from that price and the country's stock. GetPrice must run before
 * GetMainControl because the price label reads the price field, and the country must be set before
 * it because the stock label depends on it. Update refreshes stock and affordability colours,
 * FillCategories and Matches tie the row to filter categories by fixed index, and Smaller orders
 * rows for a sortable column. The static Append methods add price breakdown lines to a tooltip.
 */
using System;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using JALVOTRO;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using IXVIRO.Data;
using JALVOTRO.UI.Control;

namespace IXVIRO.UI.Explorer;

public class ExplorerVehicleEntity : IExplorerItem
{
    private ExplorerUI<ExplorerVehicleEntity> explorer;
    private Country country;
    private Button main_button;
    private Grid main_grid;
    private Image alt;
    private long price;
    private long price_adjust;
    private int capacity;
    private int stock;
    
    public bool Valid { get; set; }
    public bool Selected { get; set; }
    public bool Locked { get; set; }
    
    public VehicleBaseEntity Entity { get; private set; }
    public Label[] Labels { get; private set; }
    public int Longitude { get; private set; }
    public Button Main_control => main_button;
    public bool Valid_default => !Locked;
    public Country Country => country;
    public long Price => price;

    public ExplorerVehicleEntity(VehicleBaseEntity entity, GameScene scene, Company company, CityUser city, long price_adjust, int range = 0, VehicleBaseUser[] replace = null)
    {
        // Without a city, -10000 is the longitude passed to CanBuy and to the tooltip.
        Longitude = city == null ? -10000 : (int)city.Location.X;
        Entity = entity;
        // Locked is set before GetMainControl so the name label is built with the lock icon and
        // the negative colour.
        Locked = !entity.CanBuy(company, Longitude);
        // Without a city the country stays null, and that null is what the stock lookups receive.
        if (city != null)
            country = city.City.GetCountry(scene);

        capacity = entity.Capacity;

        // Trains are sorted by their maximum capacity rather than their base capacity.
        if (entity is TrainEntity t)
            capacity = t.Max_capacity;

        this.price_adjust = price_adjust;
        GetPrice(scene, company, city, replace);
        GetMainControl(scene, company, city);

        // Labels exists only after GetMainControl, so this must come after it; a plane whose range
        // is below the requested range gets its first four columns coloured negative.
        if (entity is PlaneEntity p && range > p.Range)
            Labels[0].Color = Labels[1].Color = Labels[2].Color = Labels[3].Color = LabelPresets.Color_negative;
            
        // Only locked rows need the polling below; an unlocked row never relocks itself.
        if (!Locked)
            return;

        // The timer is captured by the closure, so each row keeps its own count.
        float _timer = 0f;
        
        main_grid.OnUpdate += () =>
        {
            // Polling pauses while the grid is not attached to a UI and stops once the row is
            // unlocked.
            if (main_grid.Ui == null || !Locked)
                return;

            _timer += main_grid.Ui.Frame_time;

            // CanBuy is rechecked once per two seconds of accumulated frame time, e.g. about every
            // 125 frames at 0.016 s per frame.
            if (_timer < 2f)
                return;

            _timer = 0f;
            Locked = !entity.CanBuy(company, Longitude);

            // Only the name column is restored; the other columns keep whatever colour they had.
            if (!Locked)
            {
                Labels[0].Color = LabelPresets.Color_main;
                Labels[0].Text = GetName();
            }
        };
    }
    
    /// <summary>
    /// Without replacements the price is the entity's price at the city plus price_adjust scaled by
    /// the session price adjustment. With replacements, each replaced vehicle of a different model
    /// adds the new price at that vehicle's hub city and subtracts its scaled value, while
    /// same-model entries add nothing. Example with adjustment 1: two replacements priced 1000 each
    /// with values 300 and 200 give 2000 - 500 = 1500, plus price_adjust. The total can go below
    /// zero when the values exceed the new prices.
    /// </summary>
    private void GetPrice(GameScene scene, Company company, CityUser city, VehicleBaseUser[] replace)
    {
        if (replace == null)
        {
            price = Entity.GetPrice(scene, company, city) + (long)(price_adjust * scene.Session.GetPriceAdjust());
            return;
        }
        
        price = 0L;
        
        for (int i = 0; i < replace.Length; i++)
        {
            if (replace[i].Entity_base == Entity)
                continue;
            
            price += (long)Entity.GetPrice(scene, company, scene.Cities[replace[i].Hub.City].User);
            price -= (long)(replace[i].GetValue() * scene.Session.GetPriceAdjust());
        }

        price += (long)(price_adjust * scene.Session.GetPriceAdjust());
    }

    public void Update(GameScene scene, Company company)
    {
        // Stock turns negative at zero, and price turns negative when it exceeds the company's
        // wealth.
        Labels[4].Color = stock == 0 ? LabelPresets.Color_negative : LabelPresets.Color_main;
        Labels[5].Color = price > company.Wealth ? LabelPresets.Color_negative : LabelPresets.Color_positive;
        
        // In Discover mode the stock shows as unlimited and the stored stock is not refreshed.
        if (scene.Settings.Game_mode == GameMode.Discover)
        {
            Labels[4].Text = "∞";
            return;
        }

        stock = Entity.GetInventory(scene.Session.GetPlayer(), country, scene);
        // The maximum is the base inventory plus loyalty additions for this model.
        int max = Entity.Inventory + scene.Session.GetPlayer().Loyalty.GetAdditions(Entity);
        
        // In the manufacturer's own country a local stock buff scales the maximum, truncated: 10
        // with Percent 0.25 gives 12.
        if (country == Entity.Company.Entity.Country.Item && country.Buff is { Buff: CountryBuff.BuffType.Local_stock} b3)
            max = (int)(max * (decimal.One + b3.Percent));

        Labels[4].Text = StrConversions.OutOf(stock, max);
    }

    public void SetSelected(bool selected)
    {
        Selected = selected;
    }

    /// <summary>
    /// Category indices are fixed: 2 is vehicle type (road, train, plane, ship), 3 is locked, 4 is
    /// manufacturer indexed by company ID.
    /// </summary>
    public void FillCategories(FilterCategory[] categories)
    {
        // Locked rows are counted even when they are not Valid; the other counts include only
        // Valid rows.
        if (Locked)
            categories[3].Items[0].IncreaseCount();
        
        if (!Valid)
            return;

        if (Entity is RoadVehicleEntity)
            categories[2].Items[0].IncreaseCount();
                
        else if (Entity is TrainEntity)
            categories[2].Items[1].IncreaseCount();
                
        else if (Entity is PlaneEntity)
            categories[2].Items[2].IncreaseCount();
            
        else if (Entity is ShipEntity)
            categories[2].Items[3].IncreaseCount();
            
        categories[4].Items[Entity.Company.Entity.ID].IncreaseCount();
    }

    public bool Matches(FilterCategory[] categories, GameScene scene, Company company, CityUser city)
    {
        // Locked rows are hidden unless something in the locked category is selected.
        if (!categories[3].HasSelected() && Locked)
            return false;
        
        // The price range uses the entity's price at the city divided by 100, not the adjusted
        // price field: 12345 becomes 123.
        if (!categories[0].MinMaxFits((int)(Entity.GetPrice(scene, company, city) / 100)))
            return false;
            
        if (Entity is TrainEntity t)
        {
            if (!categories[1].MinMaxFits(t.Max_capacity))
                return false;
        }
        else if (!categories[1].MinMaxFits(Entity.Capacity))
            return false;
            
        // The type filter applies only when at least one type is selected; the manufacturer filter
        // below works the same way.
        if (categories[2].HasSelected())
        {
            if (Entity is RoadVehicleEntity && !categories[2].Items[0].Selected)
                return false;
                
            else if (Entity is TrainEntity && !categories[2].Items[1].Selected)
                return false;
                
            else if (Entity is PlaneEntity && !categories[2].Items[2].Selected)
                return false;
                
            else if (Entity is ShipEntity && !categories[2].Items[3].Selected)
                return false;
        }

        if (categories[4].HasSelected() && !categories[4].Items[Entity.Company.Entity.ID].Selected)
            return false;

        return true;
    }

    public void SetExplorer(object explorer)
    {
        this.explorer = explorer as ExplorerUI<ExplorerVehicleEntity>;
    }

    public void SetAlt(bool alt)
    {
        // Alternating rows get a faint 5% background stripe.
        this.alt.Opacity = alt ? 0.05f : 0f;
    }

    public void GetSizes(int[] sizes)
    {
        // Each column width grows to fit its label text plus a margin on both sides, so sizes
        // holds at most six entries.
        for (int i = 0; i < sizes.Length; i++)
            sizes[i] = (int)Math.Max(Labels[i].GetSizeText.X + MainData.Margin_content * 2, sizes[i]);
    }

    public void SetSizes(int[] sizes)
    {
        // The last column is skipped and keeps its weight sizing, so it takes the remaining width.
        for (int i = 0; i < sizes.Length - 1; i++)
            main_grid.SetColumn(i, SizeType.Pixels, sizes[i]);
    }

    public bool Smaller(IExplorerItem item, int sort_id)
    {
        ExplorerVehicleEntity b = (ExplorerVehicleEntity)item;

        // Valid rows always sort ahead of invalid ones, because true compares greater than false.
        if (Valid != b.Valid)
            return Valid.CompareTo(b.Valid) > 0;

        // Sort ids 0 to 5 sort by that column ascending; Labels.Length plus the column (6 to 11)
        // sorts it descending. Name sorting compares label text, lock icon included, and has no
        // tiebreak.
        if (sort_id == 0)
            return Labels[0].Text.CompareTo(b.Labels[0].Text) < 0;
        
        if (sort_id - Labels.Length == 0)
            return Labels[0].Text.CompareTo(b.Labels[0].Text) > 0;
        
        // Manufacturer and later columns break ties with BackupCompare, which stays ascending even
        // in descending mode.
        if (sort_id == 1)
        {
            int k = Labels[1].Text.CompareTo(b.Labels[1].Text);
            
            if (k == 0) 
                return BackupCompare(b);
            
            return k < 0;
        }
        
        if (sort_id - Labels.Length == 1)
        {
            int k = Labels[1].Text.CompareTo(b.Labels[1].Text);
            
            if (k == 0) 
                return BackupCompare(b);
            
            return k > 0;
        }
        
        if (sort_id == 2)
        {
            int k = capacity.CompareTo(b.capacity);
            
            if (k == 0) 
                return BackupCompare(b);
            
                return k < 0;
        }
        
        if (sort_id - Labels.Length == 2)
        {
            int k = capacity.CompareTo(b.capacity);
            
            if (k == 0) 
                return BackupCompare(b);
            
            return k > 0;
        }
        
        if (sort_id == 3)
        {
            int k = Entity.Speed.CompareTo(b.Entity.Speed);
            if (k == 0) 
                return BackupCompare(b);

            return k < 0;
        }
        
        if (sort_id - Labels.Length == 3)
        {
            int k = Entity.Speed.CompareTo(b.Entity.Speed);
            
            if (k == 0) 
                return BackupCompare(b);
            
            return k > 0;
        }
        
        if (sort_id == 4)
        {
            int k = stock.CompareTo(b.stock);
            
            if (k == 0) 
                return BackupCompare(b);
            
            return k < 0;
        }
        
        if (sort_id - Labels.Length == 4)
        {
            int k = stock.CompareTo(b.stock);
            
            if (k == 0) 
                return BackupCompare(b);
            
            return k > 0;
        }
        
        if (sort_id == 5)
        {
            int k = price.CompareTo(b.price);
            
            if (k == 0) 
                return BackupCompare(b);
            
            return k < 0;
        }
        
        if (sort_id - Labels.Length == 5)
        {
            int k = price.CompareTo(b.price);
            
            if (k == 0) 
                return BackupCompare(b);
            
            return k > 0;
        }

        // Any other sort id ranks the row as not smaller.
        return false;
    }

    /// <summary>
    /// Ties resolve by price ascending, then by name text ascending.
    /// </summary>
    private bool BackupCompare(ExplorerVehicleEntity item)
    {
        int k = price.CompareTo(item.price);

        if (k == 0) 
            return Labels[0].Text.CompareTo(item.Labels[0].Text) < 0;
            
        return k < 0;
    }

    private void GetMainControl(GameScene scene, Company company, CityUser city)
    {
        Labels = new Label[6];
        int height = 32;
        
        // The row is a transparent, stretched button holding a background image and the label
        // grid; a tooltip appears after the mouse rests on it.
        main_button = ButtonPresets.Get(new ContentRectangle(0f, 0f, 0f, height), scene.Engine, out ControlCollection child, null, MainData.Panel_button_hover, false, MainData.Sound_button_03_press, MainData.Sound_button_03_hover);
        main_button.Opacity = 0f;
        main_button.horizontal_alignment = HorizontalAlignment.Stretch;
        main_button.OnMouseStillTime += () => GetTooltip(scene);
        
        alt = new Image(ContentRectangle.Stretched, MainData.Panel_empty);
        alt.Opacity = 0f;
        // The stripe image is added before the grid so it lies behind the labels.
        child.Transfer(alt);
        
        // Six weight-sized columns in one row, one per label; SetSizes later switches all but the
        // last to pixels.
        main_grid = new Grid(ContentRectangle.Stretched, Labels.Length, 1, SizeType.Weight);
        main_grid.OnFirstUpdate += () => main_grid.update_children = false;
        child.Transfer(main_grid);

        Label label = LabelPresets.GetDefault(GetName(), scene.Engine);
        label.Margin_local = new(MainData.Margin_content);
        main_grid.Transfer(label, 0, 0);
        Labels[0] = label;

        if (Locked)
            Labels[0].Color = LabelPresets.Color_negative;

        label = LabelPresets.GetDefault(Entity.Company.Entity.Translated_name, scene.Engine);
        label.Margin_local = new(MainData.Margin_content);
        main_grid.Transfer(label, 1, 0);
        Labels[1] = label;

        string v1;

        // Trains show base capacity out of maximum capacity.
        if (Entity is TrainEntity tr)
            v1 = StrConversions.OutOf(Entity.Capacity, tr.Max_capacity);
        else
            v1 = StrConversions.CleanNumber(Entity.Capacity);

        label = LabelPresets.GetDefault(v1, scene.Engine);
        label.horizontal_alignment = HorizontalAlignment.Right;
        label.Margin_local = new(MainData.Margin_content);
        main_grid.Transfer(label, 2, 0);
        Labels[2] = label;
        
        label = LabelPresets.GetDefault(StrConversions.GetSpeed(Entity.Speed), scene.Engine);
        label.horizontal_alignment = HorizontalAlignment.Right;
        label.Margin_local = new(MainData.Margin_content);
        main_grid.Transfer(label, 3, 0);
        Labels[3] = label;

        // Stock here uses the same calculation as Update and relies on country already being set
        // by the constructor.
        stock = Entity.GetInventory(scene.Session.GetPlayer(), country, scene);
        int max = Entity.Inventory + scene.Session.GetPlayer().Loyalty.GetAdditions(Entity);
        
        if (country == Entity.Company.Entity.Country.Item && country.Buff is { Buff: CountryBuff.BuffType.Local_stock} b3)
            max = (int)(max * (decimal.One + b3.Percent));

        label = LabelPresets.GetDefault(StrConversions.OutOf(stock, max), scene.Engine);
        label.horizontal_alignment = HorizontalAlignment.Right;
        label.Margin_local = new(MainData.Margin_content);
        main_grid.Transfer(label, 4, 0);
        Labels[4] = label;

        // The price label shows the price GetPrice has just computed.
        label = LabelPresets.GetDefault(StrConversions.GetBalance(price, scene.currency, false), scene.Engine);
        label.horizontal_alignment = HorizontalAlignment.Center;
        label.Margin_local = new(MainData.Margin_content);
        main_grid.Transfer(label, 5, 0);
        Labels[5] = label;
    }
    
    private string GetName()
    {
        // The lock icon prefix disappears when the polling in the constructor rewrites the name
        // after unlocking.
        if (Locked)
            return "<!cicon_lock> " + Entity.GetNameWithIcons();
        
        return Entity.GetNameWithIcons();
    }

    private string GetTierIcon()
    {
        return $"<!cicon_tier_{Entity.Tier}>";
    }
    
    private ISpriteUI GetIcon()
    {
        // Any entity that is not a road vehicle, train or plane gets the ship icon.
        if (Entity is RoadVehicleEntity)
            return MainData.Icon_road_vehicle;
                
        if (Entity is TrainEntity)
            return MainData.Icon_train;
                
        if (Entity is PlaneEntity)
            return MainData.Icon_plane;
            
        return MainData.Icon_ship;
    }

    private void GetTooltip(GameScene scene)
    {
        GeneralTooltips.GetVehicle(Entity, scene.Engine, 0, Longitude, country).AddToControlRight(main_button);
    }

    /// <summary>
    /// Differs from AppendPrice only in labelling the base price with the entity's name and in
    /// leaving out inflation and subsidies.
    /// </summary>
    public static void AppendPriceNoAdjust(TooltipPreset tooltip, VehicleBaseEntity entity, CityUser city, Company company, GameScene scene)
    {
        tooltip.AddPrice(entity.Price, scene.currency, entity.Translated_name);
        AppendImport(tooltip, entity, city, scene);
        AppendPriceLoyalty(tooltip, entity, company);
    }
    
    public static void AppendPrice(TooltipPreset tooltip, VehicleBaseEntity entity, CityUser city, Company company, GameScene scene)
    {
        tooltip.AddPrice(entity.Price, scene.currency, Localization.GetInfrastructure("vehicle"));
        AppendImport(tooltip, entity, city, scene);
        AppendPriceLoyalty(tooltip, entity, company);
        AppendPriceAdjust(tooltip, scene);
    }
    
    public static void AppendImport(TooltipPreset tooltip, VehicleBaseEntity entity, CityUser city, GameScene scene)
    {
        // Import cost applies only to road vehicles and trains bought in a city whose country has
        // capitals and differs from the manufacturer's country.
        if (entity is RoadVehicleEntity || entity is TrainEntity)
        {
            if (city != null && city.City.GetCountry(scene).Capitals > 0)
            {
                Country c = city.City.GetCountry(scene), cp = entity.Company.Entity.Country.Item;
                
                if (c != cp)
                {
                    // The distance is divided by 100, rounded down to a multiple of 0.05, then
                    // scaled: 437 gives 4.37, then 87 twentieths, so 4.35 times Vehicles_import.
                    decimal d = VehicleBaseEntity.GetHorizontalDistance(c.Location, cp.Location) / 100;
                    
                    if (city.Location.X < entity.Company.Entity.Region.X || city.Location.X > entity.Company.Entity.Region.Y)
                        d = (int)(d * new decimal(20)) / new decimal(20) * MainData.Defaults.Vehicles_import;
                    else
                        d = (int)(d * new decimal(20)) / new decimal(20) * MainData.Defaults.Vehicles_import;
                    
                    if (d > 0)
                        tooltip.AddPricePercentage((float)d, "<!cl:import:" + Localization.GetGeneral("import") + ">", 2);
                }
            }
        }

        if (city == null)
            return;

        // The road vehicle buff of the city's country is listed whether or not an import line was
        // added.
        Country c4 = scene.Countries[city.City.Country_id];
        
        if (c4.Buff is {Buff: CountryBuff.BuffType.Road_vehicles } b3)
        {
            if (entity is RoadVehicleEntity)
                tooltip.AddPricePercentage((float)b3.Percent, $"<!cl:country_{c4.ISO3166_1}:{b3.Translated_name}>", 2);
        }
    }

    public static void AppendPriceLoyalty(TooltipPreset tooltip, VehicleBaseEntity entity, Company company)
    {
        // The loyalty discount is the step times the loyalty count, capped at the maximum; step 2
        // and count 3 give 6, shown as -0.06.
        int c2 = company.Loyalty.GetVehicles(entity.Company.Entity);
        c2 = Math.Min(MainData.Defaults.VC_Loyalty_step * c2, MainData.Defaults.VC_Max_loyalty);
                
        if (c2 != 0)
            tooltip.AddPricePercentage(-c2 / 100f, "<!cl:company_loyalty:" + Localization.GetCompany("company_loyalty") + ">", 2);
    }
    
    public static void AppendPriceAdjust(TooltipPreset tooltip, GameScene scene)
    {
        // Inflation is stored in tenths of a percent (25 gives 0.025), and subsidies in whole
        // percent, shown as a reduction.
        if (scene.Session.Inflation != 0)
            tooltip.AddPricePercentage(scene.Session.Inflation / 1000f, "<!cl:inflation:" + Localization.GetGeneral("inflation") + ">", 1);
                    
        if (scene.Session.Subsidies != 0)
            tooltip.AddPricePercentage(-scene.Session.Subsidies / 100f, "<!cl:subsidies:" + Localization.GetGeneral("subsidies") + ">", 1);
    }
}
