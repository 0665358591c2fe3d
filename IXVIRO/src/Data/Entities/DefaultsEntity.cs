/*
 * Holds a named set of tunable game rules: economy, loans, shares, hubs, passengers, stations,
 * city growth, pollution tax brackets and colors. Load reads each key with a fallback and clamps
 * it into range. When an entity with the same name already exists, Load instead passes the block
 * to that entity's Merge, which overrides only the keys present. EndLoad and AdjustSettings copy
 * raw loaded values into the public properties the game reads, choosing normal or discover
 * variants and scaling passenger settings by the scene's passenger amount. GetData and SetData
 * write and read the raw values in one mirrored order, and SetData does not fill the
 * mode-dependent properties.
 */
using Microsoft.Xna.Framework;
using IXVIRO.GameWorld;
using JALVOTRO.Engine;
using JALVOTRO.Utility;
using PriraVio.DefReader;
using System;

namespace IXVIRO.Data.Entities;

/// <summary>
/// Mode-dependent values live twice: a private field with the value as loaded, and a public
/// property that AdjustSettings fills from the right field. Every other setting is read directly
/// from its property.
/// </summary>
public class DefaultsEntity : ILoadData, IDisposable, IDataSave, INamedData
{
    /// <summary>
    /// The `_mod` properties expose the private as-loaded values whatever the current game mode is.
    /// The same-named properties without `_mod`, such as Max_level_destination and Hub_price, hold
    /// only the value AdjustSettings picked for the current mode.
    /// </summary>
    int max_level_destination;
    public int Max_level_destination_mod => max_level_destination;
    int max_level_destination_discover;
    public int Max_level_destination_discover_mod => max_level_destination_discover;
    /// <summary>
    /// Money fields are stored as the definition value times 100. A `hub_price` of 250 in the
    /// definition is kept as 25000. Merge divides by 100 to recover the definition-scale fallback
    /// before multiplying again.
    /// </summary>
    long hub_price;
    public long Hub_price_discover_mod => hub_price_discover;
    long hub_level_cost;
    public long Hub_level_cost_discover_mod => hub_level_cost_discover;
    /// <summary>
    /// The maintenance fields are `int`, unlike the `long` price and level-cost fields, so the ×100
    /// scaling is done in `int`. Their `_mod` getters widen the value to `long`.
    /// </summary>
    int hub_maintenance;
    public long Hub_maintenance_discover_mod => hub_maintenance_discover;
    long hub_price_discover;
    public long Hub_price_mod => hub_price;

    long hub_level_cost_discover;
    public long Hub_level_cost_mod => hub_level_cost;
    int hub_maintenance_discover;
    public long Hub_maintenance_mod => hub_maintenance;
    /// <summary>
    /// These two progress fields keep the unscaled values. AdjustSettings always derives the public
    /// City_destination_progress_cap and City_destination_progress from them, so repeated calls
    /// never compound the halving or doubling.
    /// </summary>
    int city_destination_progress_cap;
    public int City_destination_progress_cap_mod => city_destination_progress_cap;
    int city_destination_progress;
    public int City_destination_progress_mod => city_destination_progress;
    public int ID { get; set; }
    public string Name { get; private set; }
    /// <summary>
    /// Stays 0 until AdjustSettings runs. It is then set to either `max_level_destination` or
    /// `max_level_destination_discover`, depending on the game mode.
    /// </summary>
    public int Max_level_destination { get; private set; }
    public int Max_path_search_steps { get; private set; }
    public decimal Discover_price_adjust { get; private set; }
    public int City_buildings_small { get; private set; }
    public int City_buildings_normal { get; private set; }
    public int City_buildings_big { get; private set; }
    public int City_buildings_lock { get; private set; }
    public int Shares_buy_amount { get; private set; }
    public int Shares_buy_steps { get; private set; }
    public int Shares_min_price { get; private set; }
    public int Shares_unlock_months { get; private set; }
    public decimal Shares_bought_modifier { get; private set; }
    public decimal Shares_dividends { get; private set; }
    public decimal Shares_tax { get; private set; }
    /// <summary>
    /// Starting_loan, Max_loan and Loan_step are scaled ×100 and clamped to at least 1. A
    /// definition value of 0 therefore becomes 1, not 0.
    /// </summary>
    public long Starting_loan { get; private set; }
    public long Max_loan { get; private set; }
    public decimal Loan_per_company_value { get; private set; }
    public long Loan_step { get; private set; }
    public int Loan_interest { get; private set; }
    public int Subsidy_start { get; private set; }
    public int Subsidy_change { get; private set; }
    public int Inflation { get; private set; }
    public decimal Vehicles_import { get; private set; }
    public long Grant_per_level { get; private set; }
    public int Country_trust_bonus { get; private set; }
    public int Marketing_trust_bonus { get; private set; }
    public int Discover_timer_city { get; private set; }
    public int Discover_timer_country_per_city { get; private set; }
    public decimal Demand_price_low { get; private set; }
    public decimal Demand_price_high { get; private set; }
    public int Demand_price_increase { get; private set; }
    public int Demand_price_decrease { get; private set; }
    public int Demand_price_max { get; private set; }
    public int Demand_price_min { get; private set; }
    /// <summary>
    /// Hub_price, Hub_level_cost and Hub_maintenance are not set by Load, Merge or SetData. Only
    /// AdjustSettings assigns them, copying from the normal or discover fields.
    /// </summary>
    public long Hub_price { get; private set; }
    public int Hub_max_vehicles { get; private set; }
    public long Hub_level_cost { get; private set; }
    public int Hub_maintenance { get; private set; }
    public long Hub_manager_price { get; private set; }
    public decimal Hub_manager_tax { get; private set; }
    public decimal Buyout_trust { get; private set; }
    public decimal Buyout_percent { get; private set; }
    public long Road_price { get; private set; }
    public long Rails_price { get; private set; }
    public int VC_Loyalty_step { get; private set; }
    public int VC_Max_loyalty { get; private set; }
    public int Passenger_max_search_connections { get; private set; }
    public int Passenger_max_search_distance { get; private set; }
    public int Passenger_max_search_best_path { get; private set; }
    public int Passenger_returnal_waiting_threshold { get; private set; }
    public int Speed_1 { get; private set; }
    public int Speed_2 { get; private set; }
    public int Speed_3 { get; private set; }
    public int Max_returning_passengers { get; private set; }
    public int Servicing_bus_station { get; private set; }
    public int Servicing_train_station { get; private set; }
    public int Servicing_airport { get; private set; }
    public int Servicing_port { get; private set; }
    /// <summary>
    /// The four station times are the definition value times 60, clamped to at least 1. A
    /// definition value of 3 is stored as 180.
    /// </summary>
    public int Bus_station_time { get; private set; }
    public int Train_station_time { get; private set; }
    public int Plane_airport_time { get; private set; }
    public int Ship_port_time { get; private set; }
    /// <summary>
    /// Set by EndLoad to the raw value and later rescaled by AdjustSettings. Both
    /// GetMinPassengersPerMonth and GetMaxPassengersPerMonth divide by City_destination_progress.
    /// </summary>
    public int City_destination_progress_cap { get; private set; }
    public int City_destination_progress { get; private set; }
    public int City_vehicle_leave_timer { get; private set; }
    public decimal City_shrink_threshold { get; private set; }
    public int City_shrink_level { get; private set; }
    public decimal City_destination_change { get; private set; }
    public int Bus_passenger_load_speed { get; private set; }
    public int Train_passenger_load_speed { get; private set; }
    public int Plane_passenger_load_speed { get; private set; }
    public int Ship_passenger_load_speed { get; private set; }
    /// <summary>
    /// Brackets keep the order of the `Pollution_tax` children. GetPollutionTax scans them in
    /// sequence and assumes that order rises by Gross.
    /// </summary>
    public TaxBracket[] Tax_brackets { get; private set; }
    public Color Color_main { get; private set; }
    public Color Color_secondary { get; private set; }
    public Color Color_positive { get; private set; }
    public Color Color_negative { get; private set; }
    public Color Color_stats { get; private set; }
    public Color Color_link { get; private set; }
    public Color Color_cheat { get; private set; }
    /// <summary>
    /// Saving_section and Type_name are fixed strings, so every instance reports the same section
    /// and type name.
    /// </summary>
    public string Saving_section => "Defaults";
    public string Type_name => "defaults";
    /// <summary>
    /// Copies the definition's name first so the duplicate lookup can compare against it. Each key
    /// is read with a fallback used when the key is absent, and most are clamped into a range.
    /// Values that the game mode or passenger setting change are written to private fields here and
    /// published later by EndLoad and AdjustSettings.
    /// </summary>
    public void Load(DefValueArray definition, GameEngineData data)
    {
        Name = definition.Name;
        // Looks for an already loaded defaults entity with the same name through the INamedData
        // view. A non-null result means this block should override that entity rather than form a
        // second one.
        DefaultsEntity duplicate = data.load_data.Get<DefaultsEntity>(d => ((INamedData)d).Name == Name);
        if (duplicate != null)
        {
            duplicate.Merge(definition);
            // After merging into the earlier entity, this instance keeps none of the block's
            // values. Its name is cleared, and it is left with default-zero settings and a null
            // Tax_brackets.
            Name = null;
            return;
        }
        // Some clamps raise the fallback itself. For example, Shares_buy_amount falls back to 10
        // but is clamped to at least 1000, so an absent key yields 1000.
        max_level_destination = Math.Clamp(definition.GetInt("max_level_destination", 1), 0, int.MaxValue);
        max_level_destination_discover = Math.Clamp(definition.GetInt("max_level_destination_discover", 1), 0, int.MaxValue);
        Max_path_search_steps = Math.Clamp(definition.GetInt("max_path_search_steps", 1), 1, int.MaxValue);
        Discover_price_adjust = definition.GetDecimal("discover_price_adjust", 1);
        City_buildings_small = Math.Clamp(definition.GetInt("city_buildings_small", 1), 0, 4);
        City_buildings_normal = Math.Clamp(definition.GetInt("city_buildings_normal", 1), 0, 4);
        City_buildings_big = Math.Clamp(definition.GetInt("city_buildings_big", 1), 0, 4);
        City_buildings_lock = Math.Clamp(definition.GetInt("city_buildings_lock", 1), 1, int.MaxValue);
        // The lower bound of 1000 applies to any configured value too: a definition value of 400
        // becomes 1000. Shares_buy_steps is kept between 1 and 20.
        Shares_buy_amount = Math.Clamp(definition.GetInt("shares_buy_amount", 10), 1000, int.MaxValue);
        Shares_buy_steps = Math.Clamp(definition.GetInt("shares_buy_steps", 1), 1, 20);
        Shares_min_price = Math.Clamp(definition.GetInt("shares_min_price", 1), 0, int.MaxValue);
        Shares_unlock_months = Math.Clamp(definition.GetInt("shares_unlock_months", 1), 1, int.MaxValue);
        Shares_bought_modifier = definition.GetDecimal("shares_bought_modifier", 1);
        // Dividends are capped above at 1 but have no lower bound other than `decimal.MinValue`,
        // so negative values pass through unchanged.
        Shares_dividends = Math.Clamp(definition.GetDecimal("shares_dividends", 1), decimal.MinValue, 1);
        Shares_tax = definition.GetDecimal("shares_tax", 1);
        // The ×100 happens before the clamp. A definition value of 5 becomes 500, and 0 becomes 0
        // and is then raised to 1.
        Starting_loan = Math.Clamp(definition.GetLong("starting_loan", 1) * 100, 1, long.MaxValue);
        Max_loan = Math.Clamp(definition.GetLong("max_loan", 1) * 100, 1, long.MaxValue);
        Loan_per_company_value = Math.Clamp(definition.GetDecimal("loan_per_company_value", 1), 0, decimal.MaxValue);
        Loan_step = Math.Clamp(definition.GetLong("loan_step", 1) * 100, 1, long.MaxValue);
        Loan_interest = definition.GetInt("loan_interest", 1);
        Subsidy_start = Math.Clamp(definition.GetInt("subsidy_start", 0), 0, int.MaxValue);
        Subsidy_change = definition.GetInt("subsidy_change", 0);
        Inflation = definition.GetInt("inflation", 0);
        Vehicles_import = definition.GetDecimal("vehicles_import", 0);
        // Grant_per_level is scaled ×100 without any clamp, so zero and negative definition values
        // are kept.
        Grant_per_level = definition.GetLong("grant_per_level", 0) * 100;
        Country_trust_bonus = definition.GetInt("country_trust_bonus", 0);
        // Both discover timers fall back to 0 but are clamped to at least 1. An absent key
        // therefore gives 1.
        Discover_timer_city = Math.Clamp(definition.GetInt("discover_timer_city", 0), 1, int.MaxValue);
        Discover_timer_country_per_city = Math.Clamp(definition.GetInt("discover_timer_country_per_city", 0), 1, int.MaxValue);
        // Demand_price_low and Demand_price_high are each kept within 0 to 1. Nothing here forces
        // low to be below high.
        Demand_price_low = Math.Clamp(definition.GetDecimal("demand_price_low", 0), 0, 1);
        Demand_price_high = Math.Clamp(definition.GetDecimal("demand_price_high", 1), 0, 1);
        Demand_price_increase = Math.Clamp(definition.GetInt("demand_price_increase", 0), 1, int.MaxValue);
        Demand_price_decrease = Math.Clamp(definition.GetInt("demand_price_decrease", 0), 1, int.MaxValue);
        // Demand_price_max and Demand_price_min are kept within 0 to 255 independently, so min may
        // end up above max if configured that way.
        Demand_price_max = Math.Clamp(definition.GetInt("demand_price_max", 100), 0, 255);
        Demand_price_min = Math.Clamp(definition.GetInt("demand_price_min", 0), 0, 255);
        // Discover and normal hub costs are both loaded and scaled ×100 without clamps.
        // AdjustSettings decides which set the public Hub_price, Hub_level_cost and
        // Hub_maintenance receive.
        hub_price_discover = definition.GetLong("hub_price_discover", 1) * 100;
        hub_level_cost_discover = definition.GetLong("hub_level_cost_discover", 1) * 100;
        hub_maintenance_discover = definition.GetInt("hub_maintenance_discover", 1) * 100;
        hub_price = definition.GetLong("hub_price", 1) * 100;
        Hub_max_vehicles = definition.GetInt("hub_max_vehicles", 1);
        hub_level_cost = definition.GetLong("hub_level_cost", 1) * 100;
        hub_maintenance = definition.GetInt("hub_maintenance", 1) * 100;
        Hub_manager_price = definition.GetLong("hub_manager_price", 1) * 100;
        Hub_manager_tax = definition.GetDecimal("hub_manager_tax", 0);
        Buyout_trust = definition.GetDecimal("buyout_trust", 0);
        Buyout_percent = definition.GetDecimal("buyout_percent", 1);
        Road_price = definition.GetLong("road_price", 1) * 100;
        Rails_price = definition.GetLong("rails_price", 1) * 100;
        VC_Loyalty_step = definition.GetInt("vc_Loyalty_step", 1);
        VC_Max_loyalty = definition.GetInt("vc_Max_loyalty", 1);
        Passenger_max_search_connections = Math.Clamp(definition.GetInt("passenger_max_search_connections", 1), 1, int.MaxValue);
        Passenger_max_search_distance = Math.Clamp(definition.GetInt("passenger_max_search_distance", 1), 1, int.MaxValue);
        Passenger_max_search_best_path = Math.Clamp(definition.GetInt("passenger_max_search_best_path", 1), 1, int.MaxValue);
        Passenger_returnal_waiting_threshold = Math.Clamp(definition.GetInt("passenger_returnal_waiting_threshold", 1), 1, int.MaxValue);
        Max_returning_passengers = Math.Clamp(definition.GetInt("max_returning_passengers", 1), 1, int.MaxValue);
        Speed_1 = Math.Clamp(definition.GetInt("speed_1", 1), 1, int.MaxValue);
        Speed_2 = Math.Clamp(definition.GetInt("speed_2", 1), 1, int.MaxValue);
        Speed_3 = Math.Clamp(definition.GetInt("speed_3", 1), 1, int.MaxValue);
        Servicing_bus_station = definition.GetInt("servicing_bus_station", 1);
        Servicing_train_station = definition.GetInt("servicing_train_station", 1);
        Servicing_airport = definition.GetInt("servicing_airport", 1);
        Servicing_port = definition.GetInt("servicing_port", 1);
        // Multiplying by 60 before clamping means a definition value of 0 gives 0, which is then
        // raised to 1.
        Bus_station_time = Math.Clamp(definition.GetInt("bus_station_time", 1) * 60, 1, int.MaxValue);
        Train_station_time = Math.Clamp(definition.GetInt("train_station_time", 1) * 60, 1, int.MaxValue);
        Plane_airport_time = Math.Clamp(definition.GetInt("plane_airport_time", 1) * 60, 1, int.MaxValue);
        Ship_port_time = Math.Clamp(definition.GetInt("ship_port_time", 1) * 60, 1, int.MaxValue);
        // These go to the private base fields only. The public City_destination_progress_cap and
        // City_destination_progress stay 0 until EndLoad copies them over.
        city_destination_progress_cap = Math.Clamp(definition.GetInt("city_destination_progress_cap", 1), 1, int.MaxValue);
        city_destination_progress = Math.Clamp(definition.GetInt("city_destination_progress", 1), 1, int.MaxValue);
        City_vehicle_leave_timer = Math.Clamp(definition.GetInt("city_vehicle_leave_timer", 1), 0, int.MaxValue);
        City_shrink_threshold = Math.Clamp(definition.GetDecimal("city_shrink_threshold", 0), 0, 1);
        City_shrink_level = Math.Clamp(definition.GetInt("city_shrink_level", 0), 1, int.MaxValue);
        City_destination_change = Math.Clamp(definition.GetDecimal("city_destination_change", 0), 0, 1);
        Bus_passenger_load_speed = Math.Clamp(definition.GetInt("bus_passenger_load_speed", 1), 1, int.MaxValue);
        Train_passenger_load_speed = Math.Clamp(definition.GetInt("train_passenger_load_speed", 1), 1, int.MaxValue);
        Plane_passenger_load_speed = Math.Clamp(definition.GetInt("plane_passenger_load_speed", 1), 1, int.MaxValue);
        Ship_passenger_load_speed = Math.Clamp(definition.GetInt("ship_passenger_load_speed", 1), 1, int.MaxValue);
        // Each color falls back to a fixed RGB value when its key is missing.
        Color_main = DefValueArrayUtility.GetColor(definition, "color_main", new Color(235, 235, 235));
        Color_secondary = DefValueArrayUtility.GetColor(definition, "color_secondary", new Color(15, 15, 25));
        Color_positive = DefValueArrayUtility.GetColor(definition, "color_positive", new Color(82, 255, 59));
        Color_negative = DefValueArrayUtility.GetColor(definition, "color_negative", new Color(255, 134, 103));
        Color_stats = DefValueArrayUtility.GetColor(definition, "color_stats", new Color(214, 240, 255));
        Color_link = DefValueArrayUtility.GetColor(definition, "color_link", new Color(195, 215, 255));
        Color_cheat = DefValueArrayUtility.GetColor(definition, "color_cheat", new Color(235, 38, 209));
        // A missing `Pollution_tax` child gives an empty bracket array. Otherwise each child
        // becomes one TaxBracket in the order the children appear.
        DefValueArray taxes = definition.GetChild("Pollution_tax");
        Tax_brackets = new TaxBracket[taxes == null ? 0 : taxes.Children.Count];
        for (int i = 0; i < Tax_brackets.Length; i++)
            Tax_brackets[i] = new TaxBracket(taxes.Children[i]);
    }
    /// <summary>
    /// Applies an override block onto this already loaded entity. Each key falls back to the
    /// current value, so keys absent from the block leave their setting unchanged. The same clamps
    /// as Load are reapplied. Merge additionally clamps Hub_max_vehicles to at least 1 and
    /// Buyout_trust and Buyout_percent to 0 to 1.
    /// </summary>
    public void Merge(DefValueArray definition)
    {
        max_level_destination = Math.Clamp(definition.GetInt("max_level_destination", max_level_destination), 0, int.MaxValue);
        max_level_destination_discover = Math.Clamp(definition.GetInt("max_level_destination_discover", max_level_destination_discover), 0, int.MaxValue);
        Max_path_search_steps = Math.Clamp(definition.GetInt("max_path_search_steps", Max_path_search_steps), 1, int.MaxValue);
        Discover_price_adjust = definition.GetDecimal("discover_price_adjust", Discover_price_adjust);
        City_buildings_small = Math.Clamp(definition.GetInt("city_buildings_small", City_buildings_small), 0, 4);
        City_buildings_normal = Math.Clamp(definition.GetInt("city_buildings_normal", City_buildings_normal), 0, 4);
        City_buildings_big = Math.Clamp(definition.GetInt("city_buildings_big", City_buildings_big), 0, 4);
        City_buildings_lock = Math.Clamp(definition.GetInt("city_buildings_lock", City_buildings_lock), 1, int.MaxValue);
        Shares_buy_amount = Math.Clamp(definition.GetInt("shares_buy_amount", Shares_buy_amount), 1000, int.MaxValue);
        Shares_buy_steps = Math.Clamp(definition.GetInt("shares_buy_steps", Shares_buy_steps), 1, 20);
        Shares_min_price = Math.Clamp(definition.GetInt("shares_min_price", Shares_min_price), 0, int.MaxValue);
        Shares_unlock_months = Math.Clamp(definition.GetInt("shares_unlock_months", Shares_unlock_months), 1, int.MaxValue);
        Shares_bought_modifier = definition.GetDecimal("shares_bought_modifier", Shares_bought_modifier);
        Shares_dividends = Math.Clamp(definition.GetDecimal("shares_dividends", Shares_dividends), decimal.MinValue, 1);
        Shares_tax = definition.GetDecimal("shares_tax", Shares_tax);
        // The current stored value is divided by 100 to get back to definition scale, then
        // multiplied again. For example, 500 becomes 5 and then 500. A stored 1 becomes 0 and then
        // 0, and the clamp raises it back to 1.
        Starting_loan = Math.Clamp(definition.GetLong("starting_loan", Starting_loan / 100) * 100, 1, long.MaxValue);
        Max_loan = Math.Clamp(definition.GetLong("max_loan", Max_loan / 100) * 100, 1, long.MaxValue);
        Loan_per_company_value = Math.Clamp(definition.GetDecimal("loan_per_company_value", Loan_per_company_value), 0, decimal.MaxValue);
        Loan_step = Math.Clamp(definition.GetLong("loan_step", Loan_step / 100) * 100, 1, long.MaxValue);
        Loan_interest = definition.GetInt("loan_interest", Loan_interest);
        Subsidy_start = Math.Clamp(definition.GetInt("subsidy_start", Subsidy_start), 0, int.MaxValue);
        Subsidy_change = definition.GetInt("subsidy_change", Subsidy_change);
        Inflation = definition.GetInt("inflation", Inflation);
        Vehicles_import = definition.GetDecimal("vehicles_import", Vehicles_import);
        Grant_per_level = definition.GetLong("grant_per_level", Grant_per_level / 100) * 100;
        Country_trust_bonus = definition.GetInt("country_trust_bonus", Country_trust_bonus);
        Discover_timer_city = Math.Clamp(definition.GetInt("discover_timer_city", Discover_timer_city), 1, int.MaxValue);
        Discover_timer_country_per_city = Math.Clamp(definition.GetInt("discover_timer_country_per_city", Discover_timer_country_per_city), 1, int.MaxValue);
        Demand_price_low = Math.Clamp(definition.GetDecimal("demand_price_low", Demand_price_low), 0, 1);
        Demand_price_high = Math.Clamp(definition.GetDecimal("demand_price_high", Demand_price_high), 0, 1);
        Demand_price_increase = Math.Clamp(definition.GetInt("demand_price_increase", Demand_price_increase), 1, int.MaxValue);
        Demand_price_decrease = Math.Clamp(definition.GetInt("demand_price_decrease", Demand_price_decrease), 1, int.MaxValue);
        Demand_price_max = Math.Clamp(definition.GetInt("demand_price_max", Demand_price_max), 0, 255);
        Demand_price_min = Math.Clamp(definition.GetInt("demand_price_min", Demand_price_min), 0, 255);
        hub_price_discover = definition.GetLong("hub_price_discover", hub_price_discover / 100) * 100;
        hub_level_cost_discover = definition.GetLong("hub_level_cost_discover", hub_level_cost_discover / 100) * 100;
        // `int` division by 100 undoes the Load scaling exactly, because Load and Merge only ever
        // store multiples of 100 here.
        hub_maintenance_discover = definition.GetInt("hub_maintenance_discover", hub_maintenance_discover / 100) * 100;
        hub_price = definition.GetLong("hub_price", hub_price / 100) * 100;
        // The lower bound of 1 is applied in Merge; the value stored by Load is the raw definition
        // value.
        Hub_max_vehicles = Math.Clamp(definition.GetInt("hub_max_vehicles", Hub_max_vehicles), 1, int.MaxValue);
        hub_level_cost = definition.GetLong("hub_level_cost", hub_level_cost / 100) * 100;
        hub_maintenance = definition.GetInt("hub_maintenance", hub_maintenance / 100) * 100;
        Hub_manager_price = definition.GetLong("hub_manager_price", Hub_manager_price / 100) * 100;
        Hub_manager_tax = definition.GetDecimal("hub_manager_tax", Hub_manager_tax);
        // Both buyout values are bounded to 0 to 1 in Merge.
        Buyout_trust = Math.Clamp(definition.GetDecimal("buyout_trust", Buyout_trust), 0, 1);
        Buyout_percent = Math.Clamp(definition.GetDecimal("buyout_percent", Buyout_percent), 0, 1);
        Road_price = definition.GetLong("road_price", Road_price / 100) * 100;
        Rails_price = definition.GetLong("rails_price", Rails_price / 100) * 100;
        VC_Loyalty_step = definition.GetInt("vc_Loyalty_step", VC_Loyalty_step);
        VC_Max_loyalty = definition.GetInt("vc_Max_loyalty", VC_Max_loyalty);
        Passenger_max_search_connections = Math.Clamp(definition.GetInt("passenger_max_search_connections", Passenger_max_search_connections), 1, int.MaxValue);
        Passenger_max_search_distance = Math.Clamp(definition.GetInt("passenger_max_search_distance", Passenger_max_search_distance), 1, int.MaxValue);
        Passenger_max_search_best_path = Math.Clamp(definition.GetInt("passenger_max_search_best_path", Passenger_max_search_best_path), 1, int.MaxValue);
        Passenger_returnal_waiting_threshold = Math.Clamp(definition.GetInt("passenger_returnal_waiting_threshold", Passenger_returnal_waiting_threshold), 1, int.MaxValue);
        Max_returning_passengers = Math.Clamp(definition.GetInt("max_returning_passengers", Max_returning_passengers), 1, int.MaxValue);
        Speed_1 = Math.Clamp(definition.GetInt("speed_1", Speed_1), 1, int.MaxValue);
        Speed_2 = Math.Clamp(definition.GetInt("speed_2", Speed_2), 1, int.MaxValue);
        Speed_3 = Math.Clamp(definition.GetInt("speed_3", Speed_3), 1, int.MaxValue);
        Servicing_bus_station = definition.GetInt("servicing_bus_station", Servicing_bus_station);
        Servicing_train_station = definition.GetInt("servicing_train_station", Servicing_train_station);
        Servicing_airport = definition.GetInt("servicing_airport", Servicing_airport);
        Servicing_port = definition.GetInt("servicing_port", Servicing_port);
        // Dividing by 60 recovers the definition value, as long as the stored time is a multiple
        // of 60. A stored time of 1, from a clamped 0, gives 0 and is clamped back to 1.
        Bus_station_time = Math.Clamp(definition.GetInt("bus_station_time", Bus_station_time / 60) * 60, 1, int.MaxValue);
        Train_station_time = Math.Clamp(definition.GetInt("train_station_time", Train_station_time / 60) * 60, 1, int.MaxValue);
        Plane_airport_time = Math.Clamp(definition.GetInt("plane_airport_time", Plane_airport_time / 60) * 60, 1, int.MaxValue);
        Ship_port_time = Math.Clamp(definition.GetInt("ship_port_time", Ship_port_time / 60) * 60, 1, int.MaxValue);
        // Only the private base values change. The public progress properties keep their old
        // values until EndLoad or AdjustSettings runs again.
        city_destination_progress_cap = Math.Clamp(definition.GetInt("city_destination_progress_cap", city_destination_progress_cap), 1, int.MaxValue);
        city_destination_progress = Math.Clamp(definition.GetInt("city_destination_progress", city_destination_progress), 1, int.MaxValue);
        City_vehicle_leave_timer = Math.Clamp(definition.GetInt("city_vehicle_leave_timer", City_vehicle_leave_timer), 0, int.MaxValue);
        City_shrink_threshold = Math.Clamp(definition.GetDecimal("city_shrink_threshold", City_shrink_threshold), 0, 1);
        City_shrink_level = Math.Clamp(definition.GetInt("city_shrink_level", City_shrink_level), 1, int.MaxValue);
        City_destination_change = Math.Clamp(definition.GetDecimal("city_destination_change", City_destination_change), 0, 1);
        Bus_passenger_load_speed = Math.Clamp(definition.GetInt("bus_passenger_load_speed", Bus_passenger_load_speed), 1, int.MaxValue);
        Train_passenger_load_speed = Math.Clamp(definition.GetInt("train_passenger_load_speed", Train_passenger_load_speed), 1, int.MaxValue);
        Plane_passenger_load_speed = Math.Clamp(definition.GetInt("plane_passenger_load_speed", Plane_passenger_load_speed), 1, int.MaxValue);
        Ship_passenger_load_speed = Math.Clamp(definition.GetInt("ship_passenger_load_speed", Ship_passenger_load_speed), 1, int.MaxValue);
        Color_main = DefValueArrayUtility.GetColor(definition, "color_main", Color_main);
        Color_secondary = DefValueArrayUtility.GetColor(definition, "color_secondary", Color_secondary);
        Color_positive = DefValueArrayUtility.GetColor(definition, "color_positive", Color_positive);
        Color_negative = DefValueArrayUtility.GetColor(definition, "color_negative", Color_negative);
        Color_stats = DefValueArrayUtility.GetColor(definition, "color_stats", Color_stats);
        Color_link = DefValueArrayUtility.GetColor(definition, "color_link", Color_link);
        Color_cheat = DefValueArrayUtility.GetColor(definition, "color_cheat", Color_cheat);
        // Unlike Load, an override block without `Pollution_tax` keeps the existing brackets. A
        // block that has it replaces the whole array rather than merging entries.
        DefValueArray taxes = definition.GetChild("Pollution_tax");
        if (taxes == null)
            return;
        Tax_brackets = new TaxBracket[taxes.Children.Count];
        for (int i = 0; i < Tax_brackets.Length; i++)
            Tax_brackets[i] = new TaxBracket(taxes.Children[i]);
    }
    /// <summary>
    /// Publishes the raw progress values so GetMinPassengersPerMonth and GetMaxPassengersPerMonth
    /// have a divisor before AdjustSettings scales them. The definition and data parameters are not
    /// used.
    /// </summary>
    public void EndLoad(DefValueArray definition, GameEngineData data)
    {
        City_destination_progress_cap = city_destination_progress_cap;
        City_destination_progress = city_destination_progress;
    }
    /// <summary>
    /// Nothing is held that needs releasing.
    /// </summary>
    public void Dispose() { }
    /// <summary>
    /// Computes the largest loan a company may take: last month's company value times
    /// Loan_per_company_value, rounded down to a step, plus the scene's starting loan, capped at
    /// Max_loan.
    /// </summary>
    public long GetMaxLoan(Company company, GameScene scene)
    {
        // The decimal product is cast to `long`, which truncates toward zero. A value of
        // 2,500,000,000 at a ratio of 0.5 gives 1,250,000,000.
        long loan = (long)(company.Value.GetLastMonth() * Loan_per_company_value);
        // Integer division and multiplication round down to a multiple of 100,000,000:
        // 1,250,000,000 becomes 1,200,000,000. The starting loan comes from scene settings, not
        // from this entity's Starting_loan.
        loan = ((loan / 100000000) * 100000000) + scene.Settings.GetStartingLoan();
        // The cap is applied after the starting loan is added, so the sum never exceeds Max_loan.
        if (loan > Max_loan)
            loan = Max_loan;
        return loan;
    }
    /// <summary>
    /// 86400 divided by the current progress value. A progress of 60 gives 1440. The result depends
    /// on EndLoad or AdjustSettings having set City_destination_progress.
    /// </summary>
    public int GetMinPassengersPerMonth() => 24 * 3600 / City_destination_progress;
    /// <summary>
    /// The multiplication runs before the division, so the remainder is not truncated per level. A
    /// level of 5 with progress 60 gives 86400 × 5 = 432000, then ÷ 60 = 7200. The product is
    /// computed in `int`.
    /// </summary>
    public int GetMaxPassengersPerMonth() => 24 * 3600 * Max_level_destination / City_destination_progress;

    /// <summary>
    /// Returns the tax of the last bracket whose successor's Gross is above `gross`. At least one
    /// bracket must exist, because the final read indexes from the end.
    /// </summary>
    public int GetPollutionTax(long gross)
    {
        // The loop starts at 1 and compares each bracket's Gross against the input. With brackets
        // at Gross 0/1000/5000, an input of 3000 first fails at 1000 and then stops at 5000,
        // returning bracket 1's tax. An input of 500 returns bracket 0's tax, and bracket 0's own
        // Gross is never compared.
        for (int i = 1; i < Tax_brackets.Length; i++)
        {
            if (Tax_brackets[i].Gross > gross)
                return Tax_brackets[i - 1].Tax;
        }
        // Reached when no later bracket's Gross exceeds the input, including when there is only
        // one bracket. For example, an input of 6000 with the brackets above returns the last
        // bracket's tax.
        return Tax_brackets[^1].Tax;
    }
    /// <summary>
    /// Recomputes the mode-dependent public values from the private base fields and sets the static
    /// `VehicleBaseEntity.price_adjust`, which is shared by everything reading it. Because it
    /// always starts from the base fields, calling it again with different settings is safe.
    /// </summary>
    public void AdjustSettings(GameScene scene)
    {
        // A passenger amount of 0 halves the cap and doubles the progress divisor, and 2 does the
        // reverse. Integer division truncates, so a cap of 5 becomes 2 and a progress of 5 becomes
        // 2. Any other value uses the base values unchanged.
        if (scene.Settings.Passengers_amount == 0)
        {
            City_destination_progress_cap = city_destination_progress_cap / 2;
            City_destination_progress = city_destination_progress * 2;
        }
        else if (scene.Settings.Passengers_amount == 2)
        {
            City_destination_progress_cap = city_destination_progress_cap * 2;
            City_destination_progress = city_destination_progress / 2;
        }
        else
        {
            City_destination_progress_cap = city_destination_progress_cap;
            City_destination_progress = city_destination_progress;
        }
        // Discover mode selects the discover hub costs and level limit and applies
        // Discover_price_adjust to vehicle prices. Every other mode selects the normal values and
        // resets the vehicle price factor to 1.
        if (scene.Settings.Game_mode == GameMode.Discover)
        {
            Hub_price = hub_price_discover;
            Hub_maintenance = hub_maintenance_discover;
            Hub_level_cost = hub_level_cost_discover;
            Max_level_destination = max_level_destination_discover;
            VehicleBaseEntity.price_adjust = Discover_price_adjust;
        }
        else
        {
            Hub_price = hub_price;
            Hub_maintenance = hub_maintenance;
            Hub_level_cost = hub_level_cost;
            Max_level_destination = max_level_destination;
            VehicleBaseEntity.price_adjust = 1;
        }
    }

    /// <summary>
    /// Appends the raw settings to the section's stream in a fixed order that SetData reads back
    /// identically. Adding, removing or reordering any value here requires the same change in
    /// SetData.
    /// </summary>
    public void GetData(DataSavingHeader header, DataSavingSection section)
    {
        SavingStream stream = section.S_Stream;
        // The private hub and progress base fields are written instead of the mode-adjusted public
        // properties. A saved entity therefore keeps both the normal and discover variants.
        stream += Name;
        stream += max_level_destination;
        stream += max_level_destination_discover;
        stream += Max_path_search_steps;
        stream += Discover_price_adjust;
        stream += City_buildings_small;
        stream += City_buildings_normal;
        stream += City_buildings_big;
        stream += City_buildings_lock;
        stream += Shares_buy_amount;
        stream += Shares_buy_steps;
        stream += Shares_min_price;
        stream += Shares_unlock_months;
        stream += Shares_bought_modifier;
        stream += Shares_dividends;
        stream += Shares_tax;
        stream += Starting_loan;
        stream += Max_loan;
        stream += Loan_per_company_value;
        stream += Loan_step;
        stream += Loan_interest;
        stream += Subsidy_start;
        stream += Subsidy_change;
        stream += Inflation;
        stream += Vehicles_import;
        stream += Grant_per_level;
        stream += Country_trust_bonus;
        stream += Discover_timer_city;
        stream += Discover_timer_country_per_city;
        stream += Demand_price_low;
        stream += Demand_price_high;
        stream += Demand_price_increase;
        stream += Demand_price_decrease;
        stream += Demand_price_max;
        stream += Demand_price_min;
        stream += hub_price_discover;
        stream += hub_level_cost_discover;
        stream += hub_maintenance_discover;
        stream += hub_price;
        stream += Hub_max_vehicles;
        stream += hub_level_cost;
        stream += hub_maintenance;
        stream += Hub_manager_price;
        stream += Hub_manager_tax;
        stream += Buyout_trust;
        stream += Buyout_percent;
        stream += Road_price;
        stream += Rails_price;
        stream += VC_Loyalty_step;
        stream += VC_Max_loyalty;
        stream += Passenger_max_search_connections;
        stream += Passenger_max_search_distance;
        stream += Passenger_max_search_best_path;
        stream += Passenger_returnal_waiting_threshold;
        // Written between the passenger search values and Speed_1 rather than next to
        // `city_destination_progress`. SetData reads it at the same position.
        stream += city_destination_progress_cap;
        stream += Speed_1;
        stream += Speed_2;
        stream += Speed_3;
        stream += Max_returning_passengers;
        stream += Servicing_bus_station;
        stream += Servicing_train_station;
        stream += Servicing_airport;
        stream += Servicing_port;
        stream += Bus_station_time;
        stream += Train_station_time;
        stream += Plane_airport_time;
        stream += Ship_port_time;
        stream += city_destination_progress;
        stream += City_vehicle_leave_timer;
        stream += City_shrink_threshold;
        stream += City_shrink_level;
        stream += City_destination_change;
        stream += Bus_passenger_load_speed;
        stream += Train_passenger_load_speed;
        stream += Plane_passenger_load_speed;
        stream += Ship_passenger_load_speed;
        // The bracket count is written before the Gross/Tax pairs so SetData can size the array
        // before reading them.
        stream += Tax_brackets.Length;
        for (int i = 0; i < Tax_brackets.Length; i++)
        {
            stream += Tax_brackets[i].Gross;
            stream += Tax_brackets[i].Tax;
        }
        stream += Color_main;
        stream += Color_secondary;
        stream += Color_positive;
        stream += Color_negative;
        stream += Color_stats;
        stream += Color_link;
        stream += Color_cheat;
    }
    /// <summary>
    /// Reads values in the exact order GetData wrote them. Each assignment converts the stream to
    /// the target's type and consumes the next value. No clamping is applied. The public hub, level
    /// and progress properties are not set here, so AdjustSettings or EndLoad has to run before
    /// they hold values.
    /// </summary>
    public void SetData(DataSavingHeader header, DataSavingSection section)
    {
        ReadingStream stream = section.R_Stream;
        // The name is read first, mirroring GetData.
        Name = stream;
        max_level_destination = stream;
        max_level_destination_discover = stream;
        Max_path_search_steps = stream;
        Discover_price_adjust = stream;
        City_buildings_small = stream;
        City_buildings_normal = stream;
        City_buildings_big = stream;
        City_buildings_lock = stream;
        Shares_buy_amount = stream;
        Shares_buy_steps = stream;
        Shares_min_price = stream;
        Shares_unlock_months = stream;
        Shares_bought_modifier = stream;
        Shares_dividends = stream;
        Shares_tax = stream;
        Starting_loan = stream;
        Max_loan = stream;
        Loan_per_company_value = stream;
        Loan_step = stream;
        Loan_interest = stream;
        Subsidy_start = stream;
        Subsidy_change = stream;
        Inflation = stream;
        Vehicles_import = stream;
        Grant_per_level = stream;
        Country_trust_bonus = stream;
        Discover_timer_city = stream;
        Discover_timer_country_per_city = stream;
        Demand_price_low = stream;
        Demand_price_high = stream;
        Demand_price_increase = stream;
        Demand_price_decrease = stream;
        Demand_price_max = stream;
        Demand_price_min = stream;
        hub_price_discover = stream;
        hub_level_cost_discover = stream;
        hub_maintenance_discover = stream;
        hub_price = stream;
        Hub_max_vehicles = stream;
        hub_level_cost = stream;
        hub_maintenance = stream;
        Hub_manager_price = stream;
        Hub_manager_tax = stream;
        Buyout_trust = stream;
        Buyout_percent = stream;
        Road_price = stream;
        Rails_price = stream;
        VC_Loyalty_step = stream;
        VC_Max_loyalty = stream;
        Passenger_max_search_connections = stream;
        Passenger_max_search_distance = stream;
        Passenger_max_search_best_path = stream;
        Passenger_returnal_waiting_threshold = stream;
        city_destination_progress_cap = stream;
        Speed_1 = stream;
        Speed_2 = stream;
        Speed_3 = stream;
        Max_returning_passengers = stream;
        Servicing_bus_station = stream;
        Servicing_train_station = stream;
        Servicing_airport = stream;
        Servicing_port = stream;
        Bus_station_time = stream;
        Train_station_time = stream;
        Plane_airport_time = stream;
        Ship_port_time = stream;
        city_destination_progress = stream;
        City_vehicle_leave_timer = stream;
        City_shrink_threshold = stream;
        City_shrink_level = stream;
        City_destination_change = stream;
        Bus_passenger_load_speed = stream;
        Train_passenger_load_speed = stream;
        Plane_passenger_load_speed = stream;
        Ship_passenger_load_speed = stream;
        // The count read first sizes the array. Each bracket then takes two values in the order
        // GetData wrote them, Gross then Tax, since C# evaluates constructor arguments left to
        // right.
        Tax_brackets = new TaxBracket[stream];
        for (int i = 0; i < Tax_brackets.Length; i++)
            Tax_brackets[i] = new TaxBracket(stream, stream);
        // Colors come last, after the tax brackets, matching GetData.
        Color_main = stream;
        Color_secondary = stream;
        Color_positive = stream;
        Color_negative = stream;
        Color_stats = stream;
        Color_link = stream;
        Color_cheat = stream;
    }
}
