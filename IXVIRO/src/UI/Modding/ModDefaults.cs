/*
 * Builds the editor page for global game defaults. Add creates an instance, and the constructor
 * calls CreateControls once; the base constructor has already run with the same editor and
 * definition. CreateControls makes one call per key. Each call passes the key, a localized label,
 * a lower and upper bound, and the current MainData.Defaults value, and Edit.AddSpace separates
 * the groups. Field calls go through the AddValue and AddWealth helpers, and AddWealth is used for
 * the money amounts.
 */
using IXVIRO.Data;
using JALVOTRO;
using PriraVio.DefReader;
using Color = Microsoft.Xna.Framework.Color;

namespace IXVIRO.UI.Modding
{
    /// <summary>
    /// Editor page for global default values. Each field falls back to the current
    /// MainData.Defaults value and is limited to the given min and max.
    /// </summary>
    public class ModDefaults : ModEditTools
    {
        /// <summary>
        /// Private, so Add is the only way in from outside. The base constructor runs first, so
        /// Edit and Definition are set before CreateControls uses them.
        /// </summary>
        private ModDefaults(ModDefineEdit edit, DefValueArray definition) : base(edit, definition)
        {
            CreateControls();
        }

        /// <summary>
        /// Same signature as the Add methods of the other editor pages in this document. It
        /// discards the new instance, so all of its work happens in the constructor.
        /// </summary>
        public static void Add(ModDefineEdit edit, DefValueArray definition)
        {
            new ModDefaults(edit, definition);
        }

        /// <summary>
        /// Called once per instance. It keeps no state of its own; every value comes from
        /// MainData.Defaults or from the limits written here.
        /// </summary>
        private void CreateControls()
        {
            // Level and path-search limits start at 1, so a zero limit cannot be entered.
            AddValue("max_level_destination", Localization.GetMods("d_max_level_destination"), 1, int.MaxValue, MainData.Defaults.Max_level_destination_mod);
            // The discover variant of the level limit, with its fallback taken from the field
            // ending in _mod, like the line above.
            AddValue("max_level_destination_discover", Localization.GetMods("d_max_level_destination_discover"), 1, int.MaxValue, MainData.Defaults.Max_level_destination_discover_mod);
            // The fallback here is the plain Max_path_search_steps field, not a _mod variant.
            AddValue("max_path_search_steps", Localization.GetMods("d_max_path_search_steps"), 1, int.MaxValue, MainData.Defaults.Max_path_search_steps);

            // Spacer that ends the level and path-search group.
            Edit.AddSpace();
            // Building counts per city size are limited to 0–4.
            AddValue("city_buildings_small", Localization.GetMods("d_city_buildings_small"), 0, 4, MainData.Defaults.City_buildings_small);
            // Both bounds are int literals, so each of the three city-size counts is limited to
            // the same 0–4 range.
            AddValue("city_buildings_normal", Localization.GetMods("d_city_buildings_normal"), 0, 4, MainData.Defaults.City_buildings_normal);
            AddValue("city_buildings_big", Localization.GetMods("d_city_buildings_big"), 0, 4, MainData.Defaults.City_buildings_big);
            // The lock value starts at 1 and has no cap of 4, unlike the three size counts above.
            AddValue("city_buildings_lock", Localization.GetMods("d_city_buildings_lock"), 1, int.MaxValue, MainData.Defaults.City_buildings_lock);

            Edit.AddSpace();
            // Share purchases are at least 1000 per buy and take 1–20 steps.
            AddValue("shares_buy_amount", Localization.GetMods("d_shares_buy_amount"), 1000, int.MaxValue, MainData.Defaults.Shares_buy_amount);
            // With buy amount at least 1000 and steps at most 20, one step is never below 50 if
            // the amount is split evenly. This assumes an even split, which this page does not
            // itself perform.
            AddValue("shares_buy_steps", Localization.GetMods("d_shares_buy_steps"), 1, 20, MainData.Defaults.Shares_buy_steps);
            // A money field with a floor of 0, so a negative minimum price cannot be entered; its
            // ceiling is int.MaxValue rather than long.MaxValue.
            AddWealth("shares_min_price", Localization.GetMods("d_shares_min_price"), 0, int.MaxValue, MainData.Defaults.Shares_min_price, false);
            AddValue("shares_unlock_months", Localization.GetMods("d_shares_unlock_months"), 1, int.MaxValue, MainData.Defaults.Shares_unlock_months);
            // Bounded only by the decimal range, so any value, including zero or a negative
            // modifier, is accepted.
            AddValue("shares_bought_modifier", Localization.GetMods("d_shares_bought_modifier"), decimal.MinValue, decimal.MaxValue, MainData.Defaults.Shares_bought_modifier, true);
            // Dividends are a fraction in the range −1 to 1. The true flag is passed to this and
            // the other fractional fields.
            AddValue("shares_dividends", Localization.GetMods("d_shares_dividends"), -1, 1, MainData.Defaults.Shares_dividends, true);
            // Like the bought modifier, the tax has no practical bound, so a negative tax can be
            // entered.
            AddValue("shares_tax", Localization.GetMods("d_shares_tax"), decimal.MinValue, decimal.MaxValue, MainData.Defaults.Shares_tax, true);

            Edit.AddSpace();
            // Loan amounts and the loan step are at least 1. The step must be positive, so a zero
            // step cannot be entered.
            AddWealth("starting_loan", Localization.GetMods("d_starting_loan"), 1, long.MaxValue, MainData.Defaults.Starting_loan, true);
            // Both loan amounts start at 1, so a zero loan cannot be entered. Nothing here keeps
            // the starting loan below the maximum.
            AddWealth("max_loan", Localization.GetMods("d_max_loan"), 1, long.MaxValue, MainData.Defaults.Max_loan, true);
            // A decimal field rather than a money field, with a floor of 0. It is passed false
            // where the fraction fields pass true.
            AddValue("loan_per_company_value", Localization.GetMods("d_loan_per_company_value"), 0, decimal.MaxValue, MainData.Defaults.Loan_per_company_value, false);
            AddWealth("loan_step", Localization.GetMods("d_loan_step"), 1, long.MaxValue, MainData.Defaults.Loan_step, true);
            // Interest is an int with a floor of 1, so a zero rate cannot be entered.
            AddValue("loan_interest", Localization.GetMods("d_loan_interest"), 1, int.MaxValue, MainData.Defaults.Loan_interest);

            Edit.AddSpace();
            // The subsidy start may be 0, unlike most counters on this page, which start at 1.
            AddValue("subsidy_start", Localization.GetMods("d_subsidy_start"), 0, int.MaxValue, MainData.Defaults.Subsidy_start);
            // Subsidy change and inflation are allowed to be negative.
            AddValue("subsidy_change", Localization.GetMods("d_subsidy_change"), int.MinValue, int.MaxValue, MainData.Defaults.Subsidy_change);
            AddValue("inflation", Localization.GetMods("d_inflation"), int.MinValue, int.MaxValue, MainData.Defaults.Inflation);
            // Bounded only by the decimal range, so the value may be negative or zero.
            AddValue("vehicles_import", Localization.GetMods("d_vehicles_import"), decimal.MinValue, decimal.MaxValue, MainData.Defaults.Vehicles_import, false);
            // Hub costs and grants accept the full signed long range, so negative values are
            // allowed.
            AddWealth("grant_per_level", Localization.GetMods("d_grant_per_level"), long.MinValue, long.MaxValue, MainData.Defaults.Grant_per_level, true);
            // The trust bonus must be at least 1.
            AddValue("country_trust_bonus", Localization.GetMods("d_country_trust_bonus"), 1, int.MaxValue, MainData.Defaults.Country_trust_bonus);


            Edit.AddSpace();
            // The month caption is joined to the label with a space, so the label reads as a count
            // of months. The line below uses the same pattern.
            AddValue("discover_timer_city", Localization.GetMods("d_discover_timer_city") + " " + Localization.GetMods("d_time_month"), 1, int.MaxValue, MainData.Defaults.Discover_timer_city);
            AddValue("discover_timer_country_per_city", Localization.GetMods("d_discover_timer_country_per_city") + " " + Localization.GetMods("d_time_month"), 1, int.MaxValue, MainData.Defaults.Discover_timer_country_per_city);
            // Not bounded beyond the decimal range, and passed false like the import field above.
            AddValue("discover_price_adjust", Localization.GetMods("d_discover_price_adjust"), decimal.MinValue, decimal.MaxValue, MainData.Defaults.Discover_price_adjust, false);


            Edit.AddSpace();
            // The low and high demand-price fields are fractions in 0–1. The UI does not enforce
            // that low is below high.
            AddValue("demand_price_low", Localization.GetMods("d_demand_price_low"), 0, 1, MainData.Defaults.Demand_price_low, true);
            AddValue("demand_price_high", Localization.GetMods("d_demand_price_high"), 0, 1, MainData.Defaults.Demand_price_high, true);

            // Price increase and decrease steps both start at 1, so a zero step cannot be entered.
            AddValue("demand_price_increase", Localization.GetMods("d_demand_price_increase"), 1, int.MaxValue, MainData.Defaults.Demand_price_increase);
            AddValue("demand_price_decrease", Localization.GetMods("d_demand_price_decrease"), 1, int.MaxValue, MainData.Defaults.Demand_price_decrease);
            // The demand price max and min are limited to the byte range 0–255, and they are not
            // checked against each other.
            AddValue("demand_price_max", Localization.GetMods("d_demand_price_max"), byte.MinValue, byte.MaxValue, MainData.Defaults.Demand_price_max);
            // byte.MinValue and byte.MaxValue widen to 0 and 255, so the same AddValue overload as
            // the other int fields takes them.
            AddValue("demand_price_min", Localization.GetMods("d_demand_price_min"), byte.MinValue, byte.MaxValue, MainData.Defaults.Demand_price_min);

            // Six signed money fields. Three are for discovered hubs and three are plain; most
            // take their fallback from the _mod variants of MainData.Defaults.
            Edit.AddSpace();
            AddWealth("hub_price_discover", Localization.GetMods("d_hub_price_discover"), long.MinValue, long.MaxValue, MainData.Defaults.Hub_price_discover_mod, true);
            AddWealth("hub_level_cost_discover", Localization.GetMods("d_hub_level_cost_discover"), long.MinValue, long.MaxValue, MainData.Defaults.Hub_level_cost_discover_mod, true);
            AddWealth("hub_maintenance_discover", Localization.GetMods("d_hub_maintenance_discover"), long.MinValue, long.MaxValue, MainData.Defaults.Hub_maintenance_discover_mod, true);
            AddWealth("hub_price", Localization.GetMods("d_hub_price"), long.MinValue, long.MaxValue, MainData.Defaults.Hub_price_mod, true);
            AddWealth("hub_level_cost", Localization.GetMods("d_hub_level_cost"), long.MinValue, long.MaxValue, MainData.Defaults.Hub_level_cost_mod, true);
            AddWealth("hub_maintenance", Localization.GetMods("d_hub_maintenance"), long.MinValue, long.MaxValue, MainData.Defaults.Hub_maintenance_mod, true);
            // The vehicle cap is at least 1, so a hub limit of zero cannot be entered.
            AddValue("hub_max_vehicles", Localization.GetMods("d_hub_max_vehicles"), 1, int.MaxValue, MainData.Defaults.Hub_max_vehicles);

            // The manager price accepts the full signed long range, like the hub costs above.
            AddWealth("hub_manager_price", Localization.GetMods("d_hub_manager_price"), long.MinValue, long.MaxValue, MainData.Defaults.Hub_manager_price, true);
            // The manager tax is bounded only by the decimal range, unlike the 0–1 buyout
            // fractions that follow.
            AddValue("hub_manager_tax", Localization.GetMods("d_hub_manager_tax"), decimal.MinValue, decimal.MaxValue, MainData.Defaults.Hub_manager_tax, true);
            // The buyout trust and buyout percent are fractions in 0–1.
            AddValue("buyout_trust", Localization.GetMods("d_buyout_trust"), 0, 1, MainData.Defaults.Buyout_trust, true);
            AddValue("buyout_percent", Localization.GetMods("d_buyout_percent"), 0, 1, MainData.Defaults.Buyout_percent, true);

            Edit.AddSpace();
            // Road and rail prices accept the full signed long range, so negative build prices can
            // be entered.
            AddWealth("road_price", Localization.GetMods("d_road_price"), long.MinValue, long.MaxValue, MainData.Defaults.Road_price, true);
            AddWealth("rails_price", Localization.GetMods("d_rails_price"), long.MinValue, long.MaxValue, MainData.Defaults.Rails_price, true);

            Edit.AddSpace();
            // Keys keep their mixed case, such as "vc_Loyalty_step", exactly as written here. The
            // loyalty step and maximum loyalty both start at 1 and are not checked against each
            // other.
            AddValue("vc_Loyalty_step", Localization.GetMods("d_vc_Loyalty_step"), 1, int.MaxValue, MainData.Defaults.VC_Loyalty_step);
            AddValue("vc_Max_loyalty", Localization.GetMods("d_vc_Max_loyalty"), 1, int.MaxValue, MainData.Defaults.VC_Max_loyalty);

            Edit.AddSpace();
            // Passenger search limits all start at 1, so no search can be limited to zero
            // connections, distance or paths.
            AddValue("passenger_max_search_connections", Localization.GetMods("d_passenger_max_search_connections"), 1, int.MaxValue, MainData.Defaults.Passenger_max_search_connections);
            AddValue("passenger_max_search_distance", Localization.GetMods("d_passenger_max_search_distance"), 1, int.MaxValue, MainData.Defaults.Passenger_max_search_distance);
            AddValue("passenger_max_search_best_path", Localization.GetMods("d_passenger_max_search_best_path"), 1, int.MaxValue, MainData.Defaults.Passenger_max_search_best_path);
            AddValue("passenger_returnal_waiting_threshold", Localization.GetMods("d_passenger_returnal_waiting_threshold"), 1, int.MaxValue, MainData.Defaults.Passenger_returnal_waiting_threshold);
            // The cap on returning passengers also starts at 1.
            AddValue("max_returning_passengers", Localization.GetMods("d_max_returning_passengers"), 1, int.MaxValue, MainData.Defaults.Max_returning_passengers);

            Edit.AddSpace();
            // The labels join the hotkey name, the month unit and a speed caption. The '\n' splits
            // the label over two lines.
            AddValue("speed_1", Localization.GetHotkeys("Speed_Normal") + " " + Localization.GetMods("d_time_month") + "\n" + Localization.GetMods("d_speed"), 1, int.MaxValue, MainData.Defaults.Speed_1);
            // Same label pattern as speed_1, with the hotkey name of the next speed level.
            AddValue("speed_2", Localization.GetHotkeys("Speed_Fast1") + " " + Localization.GetMods("d_time_month") + "\n" + Localization.GetMods("d_speed"), 1, int.MaxValue, MainData.Defaults.Speed_2);
            // The three speed values are independent, so nothing keeps them in order from normal
            // to fastest.
            AddValue("speed_3", Localization.GetHotkeys("Speed_Fastest") + " " + Localization.GetMods("d_time_month") + "\n" + Localization.GetMods("d_speed"), 1, int.MaxValue, MainData.Defaults.Speed_3);

            Edit.AddSpace();
            // These use the int range, unlike the long-range wealth fields above.
            AddWealth("servicing_bus_station", Localization.GetMods("d_servicing_bus_station"), int.MinValue, int.MaxValue, MainData.Defaults.Servicing_bus_station, false);
            // Like the bus station line above, the train station servicing cost may be negative.
            AddWealth("servicing_train_station", Localization.GetMods("d_servicing_train_station"), int.MinValue, int.MaxValue, MainData.Defaults.Servicing_train_station, false);
            AddWealth("servicing_airport", Localization.GetMods("d_servicing_airport"), int.MinValue, int.MaxValue, MainData.Defaults.Servicing_airport, false);
            AddWealth("servicing_port", Localization.GetMods("d_servicing_port"), int.MinValue, int.MaxValue, MainData.Defaults.Servicing_port, false);

            Edit.AddSpace();
            // Each label gets the shared time_extra caption after a space; every stop time is at
            // least 1.
            AddValue("bus_station_time", Localization.GetMods("d_bus_station_time") + " " + Localization.GetMods("d_time_extra"), 1, int.MaxValue, MainData.Defaults.Bus_station_time);
            AddValue("train_station_time", Localization.GetMods("d_train_station_time") + " " + Localization.GetMods("d_time_extra"), 1, int.MaxValue, MainData.Defaults.Train_station_time);
            AddValue("plane_airport_time", Localization.GetMods("d_plane_airport_time") + " " + Localization.GetMods("d_time_extra"), 1, int.MaxValue, MainData.Defaults.Plane_airport_time);
            // The port time completes the four transport kinds: bus, train, plane and ship.
            AddValue("ship_port_time", Localization.GetMods("d_ship_port_time") + " " + Localization.GetMods("d_time_extra"), 1, int.MaxValue, MainData.Defaults.Ship_port_time);

            Edit.AddSpace();

            // The progress cap and monthly progress both take their fallbacks from the _mod fields
            // and start at 1.
            AddValue("city_destination_progress_cap", Localization.GetMods("d_city_destination_progress_cap"), 1, int.MaxValue, MainData.Defaults.City_destination_progress_cap_mod);
            // The month caption goes on its own line here, after a newline, not after a space.
            AddValue("city_destination_progress", Localization.GetMods("d_city_destination_progress") + "\n" + Localization.GetMods("d_time_month"), 1, int.MaxValue, MainData.Defaults.City_destination_progress_mod);
            // Vehicle leave timer may be 0, unlike the other timers, which start at 1.
            AddValue("city_vehicle_leave_timer", Localization.GetMods("d_city_vehicle_leave_timer"), 0, int.MaxValue, MainData.Defaults.City_vehicle_leave_timer);
            // The shrink threshold and destination change are fractions in 0–1.
            AddValue("city_shrink_threshold", Localization.GetMods("d_city_shrink_threshold"), 0, 1, MainData.Defaults.City_shrink_threshold, true);
            // The shrink level is at least 1, while the threshold on the line above is a 0–1
            // fraction.
            AddValue("city_shrink_level", Localization.GetMods("d_city_shrink_level"), 1, int.MaxValue, MainData.Defaults.City_shrink_level);
            AddValue("city_destination_change", Localization.GetMods("d_city_destination_change"), 0, 1, MainData.Defaults.City_destination_change, true);

            Edit.AddSpace();
            // The label joins the name, the load_speed_extra caption, a newline and the month
            // caption, so it spans two lines. The next three lines repeat the pattern.
            AddValue("bus_passenger_load_speed", Localization.GetMods("d_bus_passenger_load_speed") + " " + Localization.GetMods("d_load_speed_extra") + "\n" + Localization.GetMods("d_time_month"), 1, int.MaxValue, MainData.Defaults.Bus_passenger_load_speed);
            AddValue("train_passenger_load_speed", Localization.GetMods("d_train_passenger_load_speed") + " " + Localization.GetMods("d_load_speed_extra") + "\n" + Localization.GetMods("d_time_month"), 1, int.MaxValue, MainData.Defaults.Train_passenger_load_speed);
            AddValue("plane_passenger_load_speed", Localization.GetMods("d_plane_passenger_load_speed") + " " + Localization.GetMods("d_load_speed_extra") + "\n" + Localization.GetMods("d_time_month"), 1, int.MaxValue, MainData.Defaults.Plane_passenger_load_speed);
            // Ship loading completes the set; every load speed is at least 1.
            AddValue("ship_passenger_load_speed", Localization.GetMods("d_ship_passenger_load_speed") + " " + Localization.GetMods("d_load_speed_extra") + "\n" + Localization.GetMods("d_time_month"), 1, int.MaxValue, MainData.Defaults.Ship_passenger_load_speed);

            Edit.AddSpace();
            // The colour fields use the colour overload of AddValue, which takes no range.
            AddValue("color_main", Localization.GetMods("d_color_main"), MainData.Defaults.Color_main);
            // Each colour takes its fallback from the matching MainData.Defaults colour.
            AddValue("color_secondary", Localization.GetMods("d_color_secondary"), MainData.Defaults.Color_secondary);
            AddValue("color_positive", Localization.GetMods("d_color_positive"), MainData.Defaults.Color_positive);
            AddValue("color_negative", Localization.GetMods("d_color_negative"), MainData.Defaults.Color_negative);
            AddValue("color_stats", Localization.GetMods("d_color_stats"), MainData.Defaults.Color_stats);
            AddValue("color_link", Localization.GetMods("d_color_link"), MainData.Defaults.Color_link);
            // The last field on the page.
            AddValue("color_cheat", Localization.GetMods("d_color_cheat"), MainData.Defaults.Color_cheat);
        }
    }
}
