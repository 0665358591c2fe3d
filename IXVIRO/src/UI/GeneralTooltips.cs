/*
 * Builds the game's tooltip presets. Each builder pairs localized explanatory text with stats
 * lines read from MainData.Defaults, static entity data or the live GameScene session, and returns
 * the preset without placing it. GetGenericTooltip maps a link key to one of these builders and
 * can attach the result to a control. Many builders emit <!cl:key:text> tags whose keys are the
 * same ones GetGenericTooltip dispatches on ("road_vehicles", "e.Name", "country_ISO" and so on),
 * so tooltips point into one another. Most builders cast Main_scene to GameScene and read the
 * player's company, and they handle a missing scene or company in different ways.
 */
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI.Explorer;
using PriraVio.Utility;
using JALVOTRO;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using System;

namespace IXVIRO.UI
{
    /// <summary>
    /// Stateless helper class. Every tooltip is built fresh on each call, and nothing is cached
    /// between calls.
    /// </summary>
    public static class GeneralTooltips
    {
        /// <summary>
        /// Attaches close auto for any control type
        /// </summary>
        public static void AttachCloseAuto(IControl control, GameEngine engine)
        {
            // Each call adds another handler and never removes it, so attaching twice to the same
            // control shows the close tooltip twice per trigger. Each trigger builds a new preset
            // through GetClose and places it with the auto placement.
            control.OnMouseStillTime += () => {
                GetClose(engine).AddToControlAuto(control);
            };
        }

        /// <summary>
        /// Attaches close right for any control type
        /// </summary>
        public static void AttachCloseRight(IControl control, GameEngine engine)
        {
            // Same pattern as AttachCloseAuto, but the new close tooltip is placed to the right of
            // the control.
            control.OnMouseStillTime += () => {
                GetClose(engine).AddToControlRight(control);
            };
        }

        /// <summary>
        /// Attaches close bellow for any control type
        /// </summary>
        public static void AttachCloseBellow(IControl control, GameEngine engine)
        {
            // Same pattern, with the tooltip placed below the control.
            control.OnMouseStillTime += () => {
                GetClose(engine).AddToControlBellow(control);
            };
        }

        /// <summary>
        /// Attaches close above for any control type
        /// </summary>
        public static void AttachCloseAbove(IControl control, GameEngine engine)
        {
            // Same pattern, with the tooltip placed above the control.
            control.OnMouseStillTime += () => {
                GetClose(engine).AddToControlAbove(control);
            };
        }

        /// <summary>
        /// Builds the one-line close hint. The text depends on the input mode at the moment the
        /// hint is built, not at the moment it is attached, because the Attach methods call this
        /// inside their handlers.
        /// </summary>
        private static TooltipPreset GetClose(GameEngine engine)
        {
            // In keyboard control mode an extra <!cicon_rmb> icon tag goes between the close icon
            // and the label. Every other control type gets only the close icon.
            if (engine.Keys.control_type == ControlType.Keyboard) return TooltipPreset.Get("<!cicon_close> <!cicon_rmb> " +
                Localization.GetGeneral("close"), engine);
            return TooltipPreset.Get("<!cicon_close> " + Localization.GetGeneral("close"), engine);
        }

        /// <summary>
        /// Returns a standard tooltip if link matches something
        /// </summary>
        public static TooltipPreset GetGenericTooltip(IControl control, string link, GameEngine engine)
        {
            // Stays null when no key matches. Callers must handle a null return, and the final
            // attach step skips it.
            TooltipPreset result = null;
            // Exact-match keys go first. The prefix checks below run afterwards and overwrite any
            // result set here, but none of these exact keys carries the prefixes they test for.
            switch (link)
            {
                // Parameter
                case "inflation":
                    result = GetInflation(engine);
                    break;
                case "demand":
                    result = GetDemand(engine);
                    break;
                case "subsidies":
                    result = GetSubsidies(engine);
                    break;
                // Vehicle Parameter
                case "company_loyalty":
                    result = GetCompanyLoyalty(engine);
                    break;
                case "inventory":
                    result = GetInventory(engine);
                    break;
                case "capacity":
                    result = GetCapacity(engine);
                    break;
                case "range":
                    result = GetRange(engine);
                    break;
                case "import":
                    result = GetImport(engine);
                    break;
                case "tier":
                    result = GetTier(engine);
                    break;
                case "minimum_efficiency":
                    result = GetMinEfficiency(engine);
                    break;
                case "estimated_profit":
                    result = GetEstimatedProfit(engine);
                    break;
                case "top_speed":
                    result = GetTopSpeed(engine);
                    break;
                case "road_vehicles":
                    result = GetRoadVehicles(engine);
                    break;
                case "trains":
                    result = GetTrains(engine);
                    break;
                case "planes":
                    result = GetPlanes(engine);
                    break;
                case "ships":
                    result = GetShips(engine);
                    break;
                case "vehicles":
                    result = GetVehicles(engine);
                    break;
                // City Building Parameter
                case "hub":
                    result = GetHub(engine);
                    break;
                case "trust":
                    result = GetTrust(engine);
                    break;
                case "month":
                    result = GetMonth(engine);
                    break;
                case "city":
                    result = GetCity(engine);
                    break;
                case "indirect_capacity":
                    result = GetIndirectCapacity(engine);
                    break;
                case "destination":
                    result = GetDestination(engine);
                    break;
                case "route":
                    result = GetRoute(engine);
                    break;
                case "roads":
                    result = GetRoads(engine);
                    break;
                case "railroads":
                    result = GetRailroads(engine);
                    break;
                case "passengers":
                    result = GetPassengers(engine);
                    break;
                case "time":
                    result = GetTime(engine);
                    break;
                case "loan":
                    result = GetLoan(engine);
                    break;
                case "event":
                    result = GetEvent(engine);
                    break;
                case "tourism":
                    result = GetTourism(engine);
                    break;
                case "marketing":
                    result = GetMarketing(engine);
                    break;
                case "hotel":
                    result = GetHotel(engine);
                    break;
                case "company":
                    result = GetCompany(engine);
                    break;
                // Screen Tooltip Links
                case "company_value":
                    result = GetCompanyValue(engine);
                    break;
                case "pollution":
                    result = GetPollution(engine);
                    break;
                case "grants":
                    result = GetGrants(engine);
                    break;
                case "tasks":
                    result = GetTasks(engine);
                    break;
            }

            // Special links //

            if (link.StartsWith("event_"))
            {
                // Events are matched on their internal Name, which includes the "event_" prefix,
                // so the full link string is compared.
                for (int i = 0; i < MainData.Events.Length; i++)
                {
                    if (MainData.Events[i].Name == link)
                        result = GetEvent(engine, MainData.Events[i]);
                }
            }
            // An exact "company_value" link is handled by the switch and does not reach this
            // branch. Only the suffixed form, such as "company_value_2", selects a company by
            // index.
            if (link.StartsWith("company_value_"))
            {
                // The suffix must be a plain integer. int.Parse throws FormatException otherwise,
                // and an out-of-range number fails when the Companies list is indexed.
                int comp_index = int.Parse(link.Replace("company_value_", ""));
                // This is a hard cast, so the branch assumes the current scene is a GameScene. The
                // country branch below checks the scene type instead.
                result = GetCompanyValue(engine, ((GameScene)engine.Main_scene).Session.Companies[comp_index]);
            }
            if (link.StartsWith("country_"))
            {
                // When the scene isn't a GameScene, a country link quietly yields no tooltip.
                if (engine.Main_scene is GameScene gs)
                {
                    string iso = link.Replace("country_", "");
                    for (int i = 0; i < gs.Countries.Length; i++)
                    {
                        // Countries are matched by their ISO3166_1 code, the same code GetBuilding
                        // writes into its "country_" links. The first match wins.
                        if (gs.Countries[i].ISO3166_1 == iso)
                        {
                            result = GetCountry(gs.Countries[i], engine);
                            break;
                        }
                    }
                }
            }
            // Entity links are tried only as a fallback, after every other branch has failed to
            // produce a tooltip.
            if (result == null && link.StartsWith("e."))
            {
                link = link.Replace("e.", "");
                // The stripped name is resolved through the engine's loaded data. The runtime type
                // of the result picks the builder, and any other type leaves the result null.
                var ld = engine.Data.GetLoadData(link);
                if (ld is VehicleBaseEntity vb)
                {
                    result = GetVehicle(vb, engine);
                }
                else if (ld is VehicleCompanyEntity vc)
                {
                    result = GetCompany(vc, engine);
                }
                else if (ld is BuildingEntity be)
                {
                    // Buildings opened from a link have no city, so GetBuilding gets null and
                    // skips the country buff pricing. The level defaults to 1.
                    result = GetBuilding(be, null, engine);
                }
            }

            // With a null control the caller gets an unattached preset and places it itself. With
            // a null result nothing is attached.
            if (control != null) result?.AddToControlAuto(control);
            return result;
        }

        /// <summary>
        /// Shows the session's current inflation next to the monthly change from the game settings.
        /// Both come from the GameScene, and the cast is not checked.
        /// </summary>
        public static TooltipPreset GetInflation(GameEngine engine)
        {
            var tooltip = TooltipPreset.Get(Localization.GetGeneral("inflation"), engine);
            tooltip.AddDescription(Localization.GetInfo("inflation"));
            tooltip.AddSeparator();
            GameScene _scene = engine.Main_scene as GameScene;
            // Inflation is stored scaled by 1000, so a stored 25 becomes 0.025f before
            // PercentChange formats it. The lambda reads the session when the tooltip calls it,
            // not when the tooltip is built.
            tooltip.AddStatsLine(Localization.GetGeneral("inflation"), () => { return (_scene.Session.Inflation / 1000f).PercentChange(); });
            // The monthly change uses the same 1000 scale, taken from the settings rather than the
            // session.
            tooltip.AddStatsLine(Localization.GetCompany("monthly_change"), () => { return (_scene.Settings.GetInflation() / 1000f).PercentChange(); }, false, 1);
            return tooltip;
        }

        /// <summary>
        /// Fills the placeholders in the demand description from defaults. The four placeholders
        /// use two different scalings.
        /// </summary>
        public static TooltipPreset GetDemand(GameEngine engine)
        {
            var tooltip = TooltipPreset.Get(Localization.GetCity("demand_price"), engine);
            string desc = Localization.GetInfo("demand_price");
            // The low and high thresholds are cast to float and passed straight to Percent with no
            // division, so the stored value must already be in the form Percent expects.
            desc = desc.Replace("{min}", ((float)MainData.Defaults.Demand_price_low).Percent());
            desc = desc.Replace("{max}", ((float)MainData.Defaults.Demand_price_high).Percent());
            // The decrease and increase steps are stored in hundredths. A stored 150 becomes
            // 1.50m, and CleanNumber(2) formats it with two decimal places.
            desc = desc.Replace("{decrease}", ((decimal)MainData.Defaults.Demand_price_decrease / 100m).CleanNumber(2));
            desc = desc.Replace("{increase}", ((decimal)MainData.Defaults.Demand_price_increase / 100m).CleanNumber(2));
            tooltip.AddDescription(desc);
            tooltip.AddSeparator();
            // The min and max demand prices use the same hundredths scale as the steps above. They
            // are supplied as delegates, though the defaults they read don't depend on the
            // session.
            tooltip.AddStatsLine(Localization.GetGeneral("min"), () => { return ((decimal)MainData.Defaults.Demand_price_min / 100m).CleanNumber(2); });
            tooltip.AddStatsLine(Localization.GetGeneral("max"), () => { return ((decimal)MainData.Defaults.Demand_price_max / 100m).CleanNumber(2); });
            return tooltip;
        }

        /// <summary>
        /// Shows the current subsidy rate next to the fixed monthly change.
        /// </summary>
        public static TooltipPreset GetSubsidies(GameEngine engine)
        {
            var tooltip = TooltipPreset.Get(Localization.GetGeneral("subsidies"), engine);
            // The {percent} placeholder is always filled with zero formatted as a percentage. It
            // is not taken from settings.
            tooltip.AddDescription(Localization.GetInfo("subsidies").Replace("{percent}", 0f.Percent()));
            tooltip.AddSeparator();
            GameScene _scene = engine.Main_scene as GameScene;
            // Subsidies are stored in hundredths, so 35 shows as 0.35f passed to Percent.
            tooltip.AddStatsLine(Localization.GetGeneral("subsidies"), () => { return (_scene.Session.Subsidies / 100f).Percent(); });
            // Subsidy_change uses the same hundredths scale but goes through PercentChange, which
            // formats it as a change rather than a level.
            tooltip.AddStatsLine(Localization.GetCompany("monthly_change"), () => { return (MainData.Defaults.Subsidy_change / 100f).PercentChange(); }, false, 1);
            return tooltip;
        }

        #region VEHICLE PARAMETERS

        /// <summary>
        /// Describes vehicle-company loyalty and lists every vehicle company as a link that
        /// GetGenericTooltip resolves through its "e." fallback.
        /// </summary>
        public static TooltipPreset GetCompanyLoyalty(GameEngine engine)
        {
            var tooltip = TooltipPreset.Get(Localization.GetCompany("company_loyalty"), engine);
            // Both loyalty defaults are stored in hundredths. A step of 5 gives 0.05f and a max of
            // 25 gives 0.25f before Percent.
            tooltip.AddDescription(Localization.GetInfo("company_loyalty")
                .Replace("{percent}", (MainData.Defaults.VC_Loyalty_step / 100f).Percent())
                .Replace("{max}", (MainData.Defaults.VC_Max_loyalty / 100f).Percent()));
            tooltip.AddSeparator();
            tooltip.AddBoldLabel(Localization.GetCompany("companies"));
            for (int i = 0; i < MainData.Vehicle_companies.Length; i++)
            {
                // The link target is the internal Name and the visible text is the translated
                // name. The third argument turns on for odd rows (1, 3, 5 and so on), which
                // alternates the row style.
                tooltip.AddStatsLine($"<!cl:e.{MainData.Vehicle_companies[i].Name}:{MainData.Vehicle_companies[i].Translated_name}>", "", i % 2 == 1);
            }
            return tooltip;
        }

        /// <summary>
        /// A text-only tooltip made of two description paragraphs with no live values.
        /// </summary>
        public static TooltipPreset GetInventory(GameEngine engine)
        {
            var tooltip = TooltipPreset.Get(Localization.GetGeneral("inventory"), engine);
            tooltip.AddDescription(Localization.GetInfo("vehicle_inventory"));
            tooltip.AddDescription(Localization.GetInfo("vehicle_inventory_increase"));
            return tooltip;
        }

        public static TooltipPreset GetTopSpeed(GameEngine engine)
        {
            var tooltip = TooltipPreset.Get(Localization.GetStats("speed"), engine);
            tooltip.AddDescription(Localization.GetInfo("top_speed"));
            return tooltip;
        }

        /// <summary>
        /// The builders from here onward pass true as the third argument to TooltipPreset.Get. The
        /// inflation, demand and subsidy builders above do not.
        /// </summary>
        public static TooltipPreset GetCapacity(GameEngine engine)
        {
            var tooltip = TooltipPreset.Get(Localization.GetGeneral("capacity"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("capacity"));
            return tooltip;
        }

        /// <summary>
        /// Lists every plane with its range after the range explanation. Each plane links to its
        /// own vehicle tooltip.
        /// </summary>
        public static TooltipPreset GetRange(GameEngine engine)
        {
            var tooltip = TooltipPreset.Get(Localization.GetGeneral("range"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("range"));
            tooltip.AddSeparator();
            // The copy is sized to the plane count. Sorting this copy leaves the order of
            // MainData.Planes unchanged.
            GrowArray<PlaneEntity> plane_list = new(MainData.Planes.Length);
            plane_list.Add(MainData.Planes);
            // The predicate says a comes before b when a's range is smaller. Unlike the category
            // lists below, which sort by translated name, this list follows Range.
            plane_list.Sort((a, b) => { return a.Range < b.Range; });
            for (int j = 0; j < plane_list.Count; j++)
            {
                tooltip.AddStatsLine($"<!cl:e.{plane_list[j].Name}:{plane_list[j].GetNameWithIcons()}>",
                    StrConversions.GetDistance(plane_list[j].Range),
                    j % 2 == 1);
            }
            return tooltip;
        }

        public static TooltipPreset GetImport(GameEngine engine)
        {
            var tooltip = TooltipPreset.Get(Localization.GetGeneral("import"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("vehicle_price"));
            return tooltip;
        }

        public static TooltipPreset GetTier(GameEngine engine)
        {
            var tooltip = TooltipPreset.Get(Localization.GetVehicle("tier"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("vehicle_tier"));
            return tooltip;
        }

        public static TooltipPreset GetMinEfficiency(GameEngine engine)
        {
            var tooltip = TooltipPreset.Get(Localization.GetVehicle("minimum_efficiency"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("minimum_efficiency"));
            return tooltip;
        }

        public static TooltipPreset GetEstimatedProfit(GameEngine engine)
        {
            var tooltip = TooltipPreset.Get(Localization.GetVehicle("estimated_profit"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("estimated_profit"));
            return tooltip;
        }

        /// <summary>
        /// Lists every road vehicle by translated name and marks the ones the player can't buy yet.
        /// GetTrains, GetPlanes and GetShips follow the same steps for their own categories.
        /// </summary>
        public static TooltipPreset GetRoadVehicles(GameEngine engine)
        {
            var tooltip = TooltipPreset.Get(Localization.GetInfrastructure("road_vehicles"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("road_vehicles"));
            tooltip.AddSeparator();
            tooltip.AddDescription(Localization.GetInfo("vehicle_price"));
            tooltip.AddSeparator();
            tooltip.AddBoldLabel(Localization.GetInfrastructure("vehicles"));
            GameScene gs = engine.Main_scene as GameScene;
            // Unlike GetVehicle, this builder and the three after it don't guard against a null
            // player before calling CanBuy with the player below.
            Company local_company = gs.Session.GetPlayer();
            // Only the first entry is checked, and it stands for the whole category. The index
            // requires at least one road vehicle. When the settings reject it, the tooltip is
            // returned with the heading but no list.
            if (!gs.Settings.VehicleIsValid(MainData.Road_vehicles[0]))
            {
                return tooltip;
            }
            // The list starts with capacity 8, and Add copies in the whole array, so sorting
            // doesn't reorder MainData.Road_vehicles.
            GrowArray<RoadVehicleEntity> road_list = new(8);
            road_list.Add(MainData.Road_vehicles);
            // Sorts by the translated name with an ordinal-or-culture CompareTo on strings, so the
            // order follows the current language rather than the internal names.
            road_list.Sort((a, b) => { return a.Translated_name.CompareTo(b.Translated_name) < 0; });
            for (int j = 0; j < road_list.Count; j++)
            {
                // A buyable vehicle gets an empty value cell. A locked one gets a lock icon and
                // the localized "locked" label.
                tooltip.AddStatsLine($"<!cl:e.{road_list[j].Name}:{road_list[j].GetNameWithIcons()}>",
                    road_list[j].CanBuy(local_company, -1000) ? "" : "<!cicon_lock> " + Localization.GetVehicle("locked"),
                    j % 2 == 1);
            }
            return tooltip;
        }

        /// <summary>
        /// Same structure as GetRoadVehicles, applied to MainData.Trains.
        /// </summary>
        public static TooltipPreset GetTrains(GameEngine engine)
        {
            var tooltip = TooltipPreset.Get(Localization.GetInfrastructure("trains"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("trains"));
            tooltip.AddSeparator();
            tooltip.AddDescription(Localization.GetInfo("vehicle_price"));
            tooltip.AddSeparator();
            tooltip.AddBoldLabel(Localization.GetInfrastructure("vehicles"));
            GameScene gs = engine.Main_scene as GameScene;
            Company local_company = gs.Session.GetPlayer();
            // Only the first train is checked against the settings, so the array must have at
            // least one entry.
            if (!gs.Settings.VehicleIsValid(MainData.Trains[0]))
            {
                return tooltip;
            }
            GrowArray<TrainEntity> train_list = new(8);
            train_list.Add(MainData.Trains);
            train_list.Sort((a, b) => { return a.Translated_name.CompareTo(b.Translated_name) < 0; });
            for (int j = 0; j < train_list.Count; j++)
            {
                tooltip.AddStatsLine($"<!cl:e.{train_list[j].Name}:{train_list[j].GetNameWithIcons()}>",
                    train_list[j].CanBuy(local_company, -1000) ? "" : "<!cicon_lock> " + Localization.GetVehicle("locked"),
                    j % 2 == 1);
            }
            return tooltip;
        }

        /// <summary>
        /// Same structure for planes, except there is no vehicle_price paragraph between the
        /// description and the list.
        /// </summary>
        public static TooltipPreset GetPlanes(GameEngine engine)
        {
            var tooltip = TooltipPreset.Get(Localization.GetInfrastructure("planes"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("planes"));
            tooltip.AddSeparator();
            tooltip.AddBoldLabel(Localization.GetInfrastructure("vehicles"));
            GameScene gs = engine.Main_scene as GameScene;
            Company local_company = gs.Session.GetPlayer();
            // Only the first plane is checked against the settings before the whole list is shown
            // or hidden.
            if (!gs.Settings.VehicleIsValid(MainData.Planes[0]))
            {
                return tooltip;
            }
            GrowArray<PlaneEntity> plane_list = new(8);
            plane_list.Add(MainData.Planes);
            plane_list.Sort((a, b) => { return a.Translated_name.CompareTo(b.Translated_name) < 0; });
            for (int j = 0; j < plane_list.Count; j++)
            {
                tooltip.AddStatsLine($"<!cl:e.{plane_list[j].Name}:{plane_list[j].GetNameWithIcons()}>",
                    plane_list[j].CanBuy(local_company, -1000) ? "" : "<!cicon_lock> " + Localization.GetVehicle("locked"),
                    j % 2 == 1);
            }
            return tooltip;
        }

        /// <summary>
        /// Same structure for ships, also without the vehicle_price paragraph.
        /// </summary>
        public static TooltipPreset GetShips(GameEngine engine)
        {
            var tooltip = TooltipPreset.Get(Localization.GetInfrastructure("ships"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("ships"));
            tooltip.AddSeparator();
            tooltip.AddBoldLabel(Localization.GetInfrastructure("vehicles"));
            GameScene gs = engine.Main_scene as GameScene;
            Company local_company = gs.Session.GetPlayer();
            // Only the first ship is checked against the settings, and the array must not be
            // empty.
            if (!gs.Settings.VehicleIsValid(MainData.Ships[0]))
            {
                return tooltip;
            }
            GrowArray<ShipEntity> ship_list = new(8);
            ship_list.Add(MainData.Ships);
            ship_list.Sort((a, b) => { return a.Translated_name.CompareTo(b.Translated_name) < 0; });
            for (int j = 0; j < ship_list.Count; j++)
            {
                tooltip.AddStatsLine($"<!cl:e.{ship_list[j].Name}:{ship_list[j].GetNameWithIcons()}>",
                    ship_list[j].CanBuy(local_company, -1000) ? "" : "<!cicon_lock> " + Localization.GetVehicle("locked"),
                    j % 2 == 1);
            }
            return tooltip;
        }

        /// <summary>
        /// Gives an overview of all four categories. Each heading is a link to the matching
        /// category builder, and each paragraph repeats that category's description.
        /// </summary>
        public static TooltipPreset GetVehicles(GameEngine engine)
        {
            var tooltip = TooltipPreset.Get(Localization.GetInfrastructure("vehicles"), engine);
            tooltip.AddDescription(Localization.GetInfo("vehicles"));
            tooltip.AddSeparator();
            // The key "road_vehicles" matches the switch case in GetGenericTooltip, so this
            // heading leads to GetRoadVehicles.
            tooltip.AddBoldLabel("<!cl:road_vehicles:" + Localization.GetInfrastructure("road_vehicles") + ">");
            tooltip.AddSpace();
            tooltip.AddDescription(Localization.GetInfo("road_vehicles"));
            tooltip.AddSeparator();
            tooltip.AddBoldLabel("<!cl:trains:" + Localization.GetInfrastructure("trains") + ">");
            tooltip.AddSpace();
            tooltip.AddDescription(Localization.GetInfo("trains"));
            tooltip.AddSeparator();
            tooltip.AddBoldLabel("<!cl:planes:" + Localization.GetInfrastructure("planes") + ">");
            tooltip.AddSpace();
            tooltip.AddDescription(Localization.GetInfo("planes"));
            tooltip.AddSeparator();
            tooltip.AddBoldLabel("<!cl:ships:" + Localization.GetInfrastructure("ships") + ">");
            tooltip.AddSpace();
            tooltip.AddDescription(Localization.GetInfo("ships"));

            return tooltip;
        }

        #endregion

        #region CITY BUILDING PARAMETERS

        /// <summary>
        /// Combines the company trust explanation with the country trust bonus.
        /// </summary>
        public static TooltipPreset GetTrust(GameEngine engine)
        {
            var tooltip = TooltipPreset.Get("<!cicon_trust> " + Localization.GetCity("company_trust"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("company_trust"));
            tooltip.AddSeparator();
            // Country_trust_bonus is stored in tenths, not hundredths, so a stored 5 becomes 0.5f
            // before Percent.
            tooltip.AddDescription(Localization.GetInfo("country_trust").Replace("{percent}", (MainData.Defaults.Country_trust_bonus / 10f).Percent()));
            return tooltip;
        }

        public static TooltipPreset GetHub(GameEngine engine)
        {
            var tooltip = TooltipPreset.Get("<!cicon_storage> " + Localization.GetCompany("hub"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("hub"));
            tooltip.AddSpace();
            tooltip.AddDescription(Localization.GetInfo("upgrade_hub"));
            return tooltip;
        }

        /// <summary>
        /// Reuses the "time" info text as its first paragraph, so this tooltip opens with the same
        /// text as GetTime.
        /// </summary>
        public static TooltipPreset GetMonth(GameEngine engine)
        {
            var tooltip = TooltipPreset.Get(Localization.GetGeneral("month"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("time"));
            tooltip.AddSpace();
            tooltip.AddDescription(Localization.GetInfo("month"));
            return tooltip;
        }

        /// <summary>
        /// Builds the tooltip for one specific event. This overload is reached through "event_"
        /// links. The one-argument overload further down only gives the generic explanation.
        /// </summary>
        public static TooltipPreset GetEvent(GameEngine engine, EventEntity entity)
        {
            // The result of this soft cast is not checked, so the city lookup below needs a
            // GameScene whenever the event names a city.
            GameScene scene = engine.Main_scene as GameScene;
            var tooltip = TooltipPreset.Get(entity.Translated_name, engine, true);
            tooltip.AddDescription(entity.Description);
            tooltip.AddSeparator();
            // Event tourism is stored in hundredths, so 20 shows as a 0.2f change.
            tooltip.AddStatsLine(Localization.GetCity("tourism"), (entity.Tourism / 100f).PercentChange());
            tooltip.AddSeparator();
            if (entity.Country != null)
            {
                for (int i = 0; i < entity.Country.Length; i++)
                {
                    // Each country row gets a flag icon tag built from its ISO code, followed by
                    // the country name in the current language.
                    string str = "<!cicon_" + entity.Country[i].ISO + ">";
                    str += entity.Country[i].Item.Name.GetTranslation(Localization.Language);
                    tooltip.AddStatsLine(str, "");
                }
            }
            if (entity.City != null)
            {
                for (int i = 0; i < scene.Cities.Count; i++)
                {
                    // Cities are matched on their untranslated name. Only the first match is
                    // shown, and an event city with no match in the scene adds nothing.
                    if (scene.Cities[i].Name.Original == entity.City)
                    {
                        tooltip.AddStatsLine(scene.Cities[i].User.GetNameWithIcon(scene), "");
                        break;
                    }
                }
            }
            return tooltip;
        }

        public static TooltipPreset GetIndirectCapacity(GameEngine engine)
        {
            // Title
            var tooltip = TooltipPreset.Get(Localization.GetCity("indirect_capacity"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("indirect_capacity"));
            return tooltip;
        }

        /// <summary>
        /// With no city this describes cities in general and shows the scene's maximum city level.
        /// With a city it shows that city's level out of the maximum. The dispatcher always uses
        /// the general form.
        /// </summary>
        public static TooltipPreset GetCity(GameEngine engine, CityUser city = null)
        {
            GameScene scene = engine.Main_scene as GameScene;
            // Title
            var tooltip = TooltipPreset.Get("<!cicon_city> " +
                (city == null ? Localization.GetGeneral("class_city") : city.Name), engine, true);
            tooltip.AddDescription(Localization.GetInfo("city"));
            tooltip.AddSeparator();
            if (city == null)
                tooltip.AddStatsLine(Localization.GetCity("max_level"), "<!cicon_star> " + scene.Max_level_city.CleanNumber());
            else
                tooltip.AddStatsLine(Localization.GetCity("level"), "<!cicon_star> " + city.Level.OutOf(scene.Max_level_city));
            tooltip.AddSpace();
            // City_shrink_threshold is cast to float and passed to Percent without scaling, so it
            // must already be in the form Percent expects.
            tooltip.AddDescription(Localization.GetInfo("city_shrink")
                .Replace("{level}", MainData.Defaults.City_shrink_level.CleanNumber())
                .Replace("{percent}", ((float)MainData.Defaults.City_shrink_threshold).Percent()));
            return tooltip;
        }

        public static TooltipPreset GetDestination(GameEngine engine)
        {
            // Title
            var tooltip = TooltipPreset.Get(Localization.GetVehicle("destination"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("destination"));
            tooltip.AddSpace();
            // City_destination_change is also passed to Percent unscaled.
            tooltip.AddDescription(Localization.GetInfo("destination_last").Replace("{percent}", ((float)MainData.Defaults.City_destination_change).Percent()));
            tooltip.AddSeparator();
            tooltip.AddStatsLine(Localization.GetCity("max_level"), "<!cicon_star> " + MainData.Defaults.Max_level_destination.CleanNumber());
            // The value cell is left empty on purpose. The line acts as a subheading for the min
            // and max lines after it, which carry the final argument 1.
            tooltip.AddStatsLine(Localization.GetCity("passengers_per_month"), "");
            tooltip.AddStatsLine(Localization.GetGeneral("min"), "<!cicon_passenger> " + MainData.Defaults.GetMinPassengersPerMonth().CleanNumber(), false, 1);
            // The alternation flag is true here and false on the min line, so the two sub-rows
            // alternate their style.
            tooltip.AddStatsLine(Localization.GetGeneral("max"), "<!cicon_passenger> " + MainData.Defaults.GetMaxPassengersPerMonth().CleanNumber(), true, 1);
            return tooltip;
        }

        public static TooltipPreset GetRoute(GameEngine engine)
        {
            // Title
            var tooltip = TooltipPreset.Get(Localization.GetVehicle("route"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("route"));
            return tooltip;
        }

        public static TooltipPreset GetRoads(GameEngine engine)
        {
            // Title
            var tooltip = TooltipPreset.Get(Localization.GetGeneral("roads"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("roads"));
            return tooltip;
        }

        public static TooltipPreset GetRailroads(GameEngine engine)
        {
            // Title
            var tooltip = TooltipPreset.Get(Localization.GetGeneral("railroads"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("railroads"));
            return tooltip;
        }

        /// <summary>
        /// The title carries the passenger icon as a fourth argument, and three placeholders in the
        /// description are filled from passenger search defaults.
        /// </summary>
        public static TooltipPreset GetPassengers(GameEngine engine)
        {
            // Title
            var tooltip = TooltipPreset.Get(Localization.GetGeneral("passengers"), engine, true, MainData.Icon_passenger);
            string desc = Localization.GetInfo("passengers");
            desc = desc.Replace("{amount}", MainData.Defaults.Passenger_max_search_connections.CleanNumber());
            // The maximum search distance goes to GetTimes unscaled.
            desc = desc.Replace("{times}", MainData.Defaults.Passenger_max_search_distance.GetTimes());
            // The best-path factor is stored in tenths: 15 becomes 1.5f before GetTimes.
            desc = desc.Replace("{best}", (MainData.Defaults.Passenger_max_search_best_path / 10f).GetTimes());
            tooltip.AddDescription(desc);
            return tooltip;
        }

        public static TooltipPreset GetTime(GameEngine engine)
        {
            // Title
            var tooltip = TooltipPreset.Get(Localization.GetGeneral("time"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("time"));
            return tooltip;
        }

        /// <summary>
        /// Fills in the starting loan in the player's chosen currency and the loan-to-company-value
        /// multiplier.
        /// </summary>
        public static TooltipPreset GetLoan(GameEngine engine)
        {
            // The currency comes from the global settings through the loaded data. The as-cast
            // yields null if that entry isn't a CurrencyEntity, and null is then passed on to
            // GetBalance.
            CurrencyEntity currency = engine.Data.GetLoadData(Main.Settings.currency) as CurrencyEntity;
            GameScene scene = engine.Main_scene as GameScene;
            // Title
            var tooltip = TooltipPreset.Get(Localization.GetGeneral("loan"), engine, true);
            string desc = Localization.GetInfo("loan");
            // The scene cast is not checked here, so this builder requires a GameScene.
            desc = desc.Replace("{loan}", scene.Settings.GetStartingLoan().GetBalance(currency));
            // Loan_per_company_value is cast to float and formatted as a multiplier without
            // scaling.
            desc = desc.Replace("{amount}", ((float)MainData.Defaults.Loan_per_company_value).GetTimes());
            tooltip.AddDescription(desc);
            return tooltip;
        }

        /// <summary>
        /// The generic event explanation used for the plain "event" link.
        /// </summary>
        public static TooltipPreset GetEvent(GameEngine engine)
        {
            // Title
            var tooltip = TooltipPreset.Get(Localization.GetEvents("event"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("event"));
            return tooltip;
        }

        public static TooltipPreset GetTourism(GameEngine engine)
        {
            // Title
            var tooltip = TooltipPreset.Get(Localization.GetCity("tourism"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("tourism"));
            return tooltip;
        }

        public static TooltipPreset GetMarketing(GameEngine engine)
        {
            // Title
            var tooltip = TooltipPreset.Get(Localization.GetCity("marketing"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("marketing"));
            return tooltip;
        }


        public static TooltipPreset GetHotel(GameEngine engine)
        {
            // Title
            var tooltip = TooltipPreset.Get(Localization.GetCity("hotel"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("building_hotel"));
            return tooltip;
        }

        public static TooltipPreset GetCompany(GameEngine engine)
        {
            // Title
            var tooltip = TooltipPreset.Get("<!cicon_company> " + Localization.GetCompany("company"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("company"));
            return tooltip;
        }

        /// <summary>
        /// No key in GetGenericTooltip leads here, so callers must use this builder directly.
        /// </summary>
        public static TooltipPreset GetBalance(GameEngine engine)
        {
            // Title
            var tooltip = TooltipPreset.Get(Localization.GetGeneral("balance"), engine);
            tooltip.AddDescription(Localization.GetInfo("balance_general"));
            return tooltip;
        }

        public static TooltipPreset GetGrants(GameEngine engine)
        {
            // Title
            var tooltip = TooltipPreset.Get(Localization.GetTasks("grants"), engine);
            tooltip.AddDescription(Localization.GetInfo("grants"));
            return tooltip;
        }

        public static TooltipPreset GetTasks(GameEngine engine)
        {
            // Title
            var tooltip = TooltipPreset.Get(Localization.GetTasks("tasks"), engine);
            tooltip.AddDescription(Localization.GetInfo("tasks"));
            return tooltip;
        }
        #endregion

        #region CUSTOM ANCHOR PARAMETERS

        /// <summary>
        /// Titles the tooltip with the country's flag and name. When the country has a buff, it
        /// adds the buff's name and description; otherwise the tooltip has only a title.
        /// </summary>
        public static TooltipPreset GetCountry(Country country, GameEngine engine)
        {
            var tooltip = TooltipPreset.Get(country.GetNameWithFlag(), engine, true);
            if (country.Buff != null)
            {
                tooltip.AddBoldLabel(country.Buff.Translated_name, null, true);
                tooltip.AddDescription(country.Buff.GetDescription());
            }
            return tooltip;
        }

        /// <summary>
        /// Explains the pollution expense and shows the tax bracket that the company's income falls
        /// into, with the bracket's lower bound and, when there is one, its upper bound. The
        /// bracket data is skipped entirely when the scene isn't a GameScene.
        /// </summary>
        public static TooltipPreset GetPollution(GameEngine engine, Company company = null)
        {
            // Title
            var tooltip = TooltipPreset.Get(Localization.GetCompany("expense_pollution"), engine);
            tooltip.AddDescription(Localization.GetInfo("expense_pollution"));
            GameScene scene = engine.Main_scene as GameScene;
            if (scene != null)
            {
                // When no company is passed, the player's company is used. Nothing checks the
                // player for null before the income calls.
                company = company ?? scene.Session.GetPlayer();
                tooltip.AddSeparator();
                // Takes the larger of last month's income and the income so far in the current
                // period, so an early-month dip doesn't drop the company into a lower bracket.
                long income = Math.Max(company.GetIncomeLastMonth(), company.GetIncome(new DateOffset(scene.Session)));

                // Walks the brackets, which are assumed to be ordered by rising Gross, looking for
                // the last one whose Gross is at or below the income. With Gross values 0, 1000
                // and 5000 and an income of 3000, the walk passes indexes 0 and 1 and stops at 2
                // because 3000 < 5000.
                int tax_bracket = 0;
                while (tax_bracket < MainData.Defaults.Tax_brackets.Length)
                {
                    if (income < MainData.Defaults.Tax_brackets[tax_bracket].Gross)
                    {
                        // Steps back to the last bracket whose threshold was met. In the example
                        // above this gives index 1.
                        tax_bracket--;
                        break;
                    }
                    tax_bracket++;
                }
                // Reached when the income is at or above every bracket's Gross: the loop ran off
                // the end, so the top bracket is used. If the income is below the first Gross, the
                // index ends at -1 and the first bracket is used.
                if (tax_bracket >= MainData.Defaults.Tax_brackets.Length)
                {
                    tax_bracket = MainData.Defaults.Tax_brackets.Length - 1;
                }
                // With Gross values 0, 1000 and 5000, an income of 7000 ends at 3 and is clamped
                // to 2, and an income of -50 ends at -1 and becomes 0.
                if (tax_bracket < 0) tax_bracket = 0;
                // The lambdas capture tax_bracket after its final value is set, and nothing
                // assigns it later, so every line reads the same bracket.
                tooltip.AddStatsLine(Localization.GetCompany("current_tax"), () => {
                    return (MainData.Defaults.Tax_brackets[tax_bracket].Tax / 100f).Percent(); });
                // A subheading with an empty value. The from and to lines under it are indented
                // with the final argument 1.
                tooltip.AddStatsLine(Localization.GetCompany("income_bracket"), "");
                tooltip.AddStatsLine(Localization.GetGeneral("from"), () => {
                    return MainData.Defaults.Tax_brackets[tax_bracket].Gross.GetBalance(scene.currency); }, false, 1);
                // The top bracket has no upper bound, so the "to" line appears only when a next
                // bracket exists. The next bracket's Gross serves as the upper bound.
                if (tax_bracket < MainData.Defaults.Tax_brackets.Length - 1)
                {
                    tooltip.AddStatsLine(Localization.GetGeneral("to"), () => {
                        return MainData.Defaults.Tax_brackets[tax_bracket + 1].Gross.GetBalance(scene.currency);
                    }, true, 1);
                }
            }
            return tooltip;
        }

        #endregion

        #region CUSTOM ANCHOR TOOLTIPS

        /// <summary>
        /// Breaks the company value into its parts. Each price line is a delegate, so the values
        /// come from the company's live state when they are evaluated.
        /// </summary>
        public static TooltipPreset GetCompanyValue(GameEngine engine, Company company = null)
        {
            var tooltip = TooltipPreset.Get(Localization.GetCompany("company_value"), engine, true);
            tooltip.AddDescription(Localization.GetInfo("company_value"));
            GameScene scene = engine.Main_scene as GameScene;
            if (scene != null)
            {
                // Company links from the dispatcher pass a company by index, while the plain
                // "company_value" link falls back to the player here.
                company ??= scene.Session.GetPlayer();
                tooltip.AddPrice(() => { return company.GetValue(scene); }, scene.currency, Localization.GetCompany("company_value"));
                tooltip.AddPrice(() => { return company.Wealth; }, scene.currency, Localization.GetGeneral("bank_balance"), 1);
                tooltip.AddPrice(() => { return company.GetHubsValue(scene); }, scene.currency, Localization.GetCompany("hubs"), 1);
                tooltip.AddPrice(() => { return company.GetVehiclesValue(); }, scene.currency, Localization.GetInfrastructure("vehicles"), 1);
                // The loan is negated so it appears as a negative amount among the parts.
                tooltip.AddPrice(() => { return -company.Loan; }, scene.currency, Localization.GetGeneral("loan"), 1);
                tooltip.AddPrice(() => { return company.Value_infrastructure; }, scene.currency, Localization.GetInfrastructure("infrastructure"), 1);
            }
            return tooltip;
        }

        #endregion

        #region CURRENT ONLY

        /// <summary>
        /// Builds the full vehicle card: lock reasons, icon, maker and tier, inventory, performance
        /// stats, price and estimated profit. The distance argument is not read in this method.
        /// Longitude and country shape the lock check, the region hint and the inventory buff.
        /// </summary>
        public static TooltipPreset GetVehicle(VehicleBaseEntity entity, GameEngine engine, int distance = 0, int longitude = -10000, Country country = null)
        {
            GameScene scene = engine.Main_scene as GameScene;
            // A null player is allowed. Every player-dependent section below checks local_company
            // before using it.
            Company local_company = scene.Session.GetPlayer();
            var tooltip = TooltipPreset.Get(entity.GetNameWithIcons(), engine);
            if (local_company != null)
                tooltip.player_wealth = () => local_company.Wealth;
            CityUser route_city = null;
            // While the player is creating a route, that route's city is passed to the price
            // calculation, so the price reflects the route.
            if (scene.Action is CreateNewRouteAction ra) route_city = ra.City;

            // Locked //
            if (entity.Achievement != null && !entity.Achievement.Unlocked)
            {
                tooltip.AddBoldLabel("<!cicon_lock> " + Localization.GetVehicle("locked"));
                tooltip.AddDescription(entity.Achievement.Description);
            }
            else if (local_company != null && !entity.CanBuy(local_company, longitude))
            {
                tooltip.AddBoldLabel("<!cicon_lock> " + Localization.GetVehicle("locked"));
                // Company-specific spending still needed is the vehicle's Spent_company threshold
                // minus what the player has spent with this maker. The line appears only while the
                // difference is positive.
                long remain = entity.Spent_company - local_company.Loyalty.GetSpent(entity.Company.Entity);
                if (remain > 0)
                {
                    tooltip.AddStatsLine(Localization.GetVehicle("spend_at_company"), remain.GetBalance(scene.currency));
                }
                // Each category then checks its own spending threshold against the matching
                // loyalty total. Only road vehicles and trains go on to the hub region check, and
                // only once their spending is met. Planes and ships show no region hint.
                if (entity is RoadVehicleEntity)
                {
                    remain = entity.Spent_category - local_company.Loyalty.Road_vehicles;
                    if (remain > 0)
                    {
                        tooltip.AddStatsLine(Localization.GetVehicle("spend_road_vehicles"), remain.GetBalance(scene.currency));
                    }
                    else if (!entity.HubIsInRegion(local_company, longitude))
                    {
                        tooltip.AddStatsLine(Localization.GetVehicle("no_hub_longitude"), entity.Company.Entity.GetRegionName());
                    }
                }
                else if (entity is TrainEntity)
                {
                    remain = entity.Spent_category - local_company.Loyalty.Trains;
                    if (remain > 0)
                    {
                        tooltip.AddStatsLine(Localization.GetVehicle("spend_trains"), remain.GetBalance(scene.currency));
                    }
                    else if (!entity.HubIsInRegion(local_company, longitude))
                    {
                        tooltip.AddStatsLine(Localization.GetVehicle("no_hub_longitude"), entity.Company.Entity.GetRegionName());
                    }
                }
                else if (entity is PlaneEntity)
                {
                    remain = entity.Spent_category - local_company.Loyalty.Planes;
                    if (remain > 0)
                    {
                        tooltip.AddStatsLine(Localization.GetVehicle("spend_planes"), remain.GetBalance(scene.currency));
                    }
                }
                else if (entity is ShipEntity)
                {
                    remain = entity.Spent_category - local_company.Loyalty.Ships;
                    if (remain > 0)
                    {
                        tooltip.AddStatsLine(Localization.GetVehicle("spend_ships"), remain.GetBalance(scene.currency));
                    }
                }
                tooltip.AddSeparator();
            }

            // Icon //
            VehicleGraphicsEntity graphics = entity.Graphics.Entity;
            if (graphics != null)
            {
                // A stretch container 100 units tall holds the icon. The image is zoomed to that
                // height and centred.
                var container = new ControlContainer(new ContentRectangle(0, 0, 0, 100));
                container.horizontal_alignment = HorizontalAlignment.Stretch;
                tooltip.AddContent(container);
                var image = new Panel(new VehicleSprite(graphics.Icon));
                image.horizontal_alignment = HorizontalAlignment.Center;
                image.Custom_draw = true;
                image.ZoomFitHeight(container.Size_local.Y);
                container.TransferContent(image);
                // && binds tighter than ||, so the dimming applies when the player exists and
                // can't buy the vehicle, or when the achievement is still locked. This matches the
                // two lock cases at the top.
                if (local_company != null && !entity.CanBuy(scene.Session.GetPlayer(), longitude) ||
                    (entity.Achievement != null && !entity.Achievement.Unlocked))
                {
                    // A black tint with alpha 150 darkens the sprite, and a centred, upscaled lock
                    // icon is laid over it.
                    image.Color = new(0, 0, 0, 150);
                    Image lock_icon = new Image(MainData.Icon_lock.Upscale);
                    lock_icon.horizontal_alignment = HorizontalAlignment.Center;
                    lock_icon.vertical_alignment = VerticalAlignment.Center;
                    image.TransferContent(lock_icon);
                }
            }
            // The type-specific paragraph reuses the category text from GetRoadVehicles and the
            // others. An entity of any other type gets none.
            if (entity is RoadVehicleEntity)
                tooltip.AddDescription(Localization.GetInfo("road_vehicles"));
            else if (entity is TrainEntity)
                tooltip.AddDescription(Localization.GetInfo("trains"));
            else if (entity is PlaneEntity)
                tooltip.AddDescription(Localization.GetInfo("planes"));
            else if (entity is ShipEntity)
                tooltip.AddDescription(Localization.GetInfo("ships"));

            tooltip.AddSeparator();
            // The label links to the loyalty explanation and the value links to the maker's own
            // tooltip through the "e." fallback.
            tooltip.AddStatsLine("<!cl:company_loyalty:" + Localization.GetCompany("company") + ">",
                $"<!cl:e.{entity.Company.Entity.Name}:{entity.Company.Entity.Translated_name}>");
            tooltip.AddStatsLine("<!cl:tier:" + Localization.GetVehicle("tier") + ">",
                $"<!cicon_tier_{entity.Tier}>");
            // Inventory is shown only when there is a player and the game isn't in Discover mode.
            if (local_company != null && scene.Settings.Game_mode != GameMode.Discover)
            {
                var cur_inv = tooltip.AddStatsLine("<!cl:inventory:" + Localization.GetGeneral("inventory") + ">",
                    () =>
                    {
                        // The maximum stock is the base inventory plus the player's loyalty
                        // additions for this vehicle.
                        int inventory = entity.Inventory + local_company.Loyalty.GetAdditions(entity);
                        // The Local_stock buff applies only when the country passed in is the
                        // maker's own country. When the country is null it never matches.
                        if (country == entity.Company.Entity.Country.Item)
                        {
                            CountryBuff buff = country.Buff;
                            if (buff != null && buff.Buff == CountryBuff.BuffType.Local_stock)
                            {
                                // The multiplication happens in decimal and is truncated to int: a
                                // maximum of 7 with a 25% buff gives 8.75, shown as 8.
                                inventory = (int)(inventory * ((decimal)1 + buff.Percent));
                            }
                        }
                        // Shows the current stock, taken from GetInventory for this player,
                        // country and scene, out of the buffed maximum.
                        return entity.GetInventory(local_company, country, scene).OutOf(inventory);
                    });
                // Recolours the inventory line on each update: the negative colour at zero or
                // below, the normal stats colour otherwise.
                cur_inv.OnUpdate += () => {
                    if (entity.GetInventory(local_company, country, scene) <= 0)
                        cur_inv.Color = LabelPresets.Color_negative;
                    else cur_inv.Color = LabelPresets.Color_stats;
                };
            }

            tooltip.AddSeparator();
            tooltip.AddStatsLine("<!cl:top_speed:" + Localization.GetStats("speed") + ">", ((float)entity.Speed).GetSpeed());
            // Trains show their full capacity plus the per-wagon capacity and wagon count as
            // indented sub-lines. Other vehicles show one capacity line.
            if (entity is TrainEntity te)
            {
                tooltip.AddStatsLine("<!cl:capacity:" + Localization.GetGeneral("capacity") + ">", te.Max_capacity.CleanNumber());
                tooltip.AddStatsLine(Localization.GetVehicle("capacity_per_wagon"), te.Capacity.CleanNumber(), false, 1);
                tooltip.AddStatsLine(Localization.GetVehicle("max_wagons"), te.Max_wagons.CleanNumber(), false, 1);
            }
            else tooltip.AddStatsLine("<!cl:capacity:" + Localization.GetGeneral("capacity") + ">", entity.Capacity.CleanNumber());
            // The minimum efficiency value is the vehicle's Real_min_passengers, shown with a
            // passenger icon.
            tooltip.AddStatsLine("<!cl:minimum_efficiency:" + Localization.GetVehicle("minimum_efficiency") + ">",
                "<!cicon_passenger> " + entity.Real_min_passengers.CleanNumber(), false, 1);
            tooltip.AddStatsLine(Localization.GetVehicle("ticket_price"), entity.Passenger_pay_per_km.GetPricePerDistance(scene.currency));
            tooltip.AddStatsLine(Localization.GetVehicle("fuel_price"), entity.Cost_per_km.GetPricePerDistance(scene.currency));
            if (entity is PlaneEntity pe)
            {
                tooltip.AddStatsLine("<!cl:range:" + Localization.GetGeneral("range") + ">", StrConversions.GetDistance(pe.Range));
            }
            // Without a player the list price is shown. With a player the price accounts for the
            // player and any route city, and ExplorerVehicleEntity appends its own breakdown lines
            // after it.
            if (local_company == null)
                tooltip.AddPrice(entity.Price, scene.currency);
            else
            {
                tooltip.AddPrice(entity.GetPrice(scene, local_company, route_city), scene.currency);
                ExplorerVehicleEntity.AppendPrice(tooltip, entity, route_city, local_company, scene);
            }
            tooltip.AddSeparator();
            tooltip.AddStatsLine("<!cl:estimated_profit:" + Localization.GetVehicle("estimated_profit") + ">", (entity.GetEstimatedProfit() / 100000 * 100000).GetBalance(scene.currency));

            return tooltip;
        }

        /// <summary>
        /// Shows a building's effects multiplied by the given level, then its upkeep and an
        /// adjusted build cost. The icon is always taken for the highest level, entity.Levels,
        /// whatever level is passed.
        /// </summary>
        public static TooltipPreset GetBuilding(BuildingEntity entity, CityUser city, GameEngine engine, int level = 1)
        {
            var tooltip = TooltipPreset.Get(entity.Translated_name, engine);
            tooltip.AddDescription(entity.Description);
            var icon = entity.GetIcon(entity.Levels, engine);
            if (icon != null)
            {
                Image img = new Image(icon);
                img.horizontal_alignment = HorizontalAlignment.Center;
                tooltip.AddContent(img);
            }
            tooltip.AddSeparator();
            // Single-level buildings show no level line.
            if (entity.Levels > 1)
                tooltip.AddStatsLine(Localization.GetCity("level"), level.OutOf(entity.Levels));
            // Each effect appears only when non-zero and is scaled linearly by level. An inventory
            // change of 2 at level 3 shows 6.
            if (entity.Vehicle_inventory != 0)
                tooltip.AddStatsLine(Localization.GetVehicle("inventory_change"), (entity.Vehicle_inventory * level).CleanNumber());
            // The percentage effects are cast to float after multiplying by level and passed to
            // PercentChange without any further scaling.
            if (entity.Vehicle_costs != 0)
                tooltip.AddStatsLine(Localization.GetCompany("expense_operating"), ((float)(entity.Vehicle_costs * level)).PercentChange());
            if (entity.Indirect_capacity != 0)
                tooltip.AddStatsLine(Localization.GetCity("indirect_capacity"), ((float)(entity.Indirect_capacity * level)).PercentChange());
            if (entity.Traffic_from != 0)
                tooltip.AddStatsLine(Localization.GetInfrastructure("traffic"), ((float)(entity.Traffic_from * level)).PercentChange());
            if (entity.Trust_city != 0)
                tooltip.AddStatsLine(Localization.GetCity("city_trust"), ((float)(entity.Trust_city * level)).PercentChange());
            if (entity.Trust_country != 0)
                tooltip.AddStatsLine(Localization.GetCity("country_trust"), ((float)(entity.Trust_country * level)).PercentChange());
            if (entity.Tax_take != 0)
                tooltip.AddStatsLine(Localization.GetCity("tax_collect"), ((float)(entity.Tax_take * level)).PercentChange());

            // This is a hard cast, so it throws when the scene isn't a GameScene.
            GameScene scene = (GameScene)engine.Main_scene;
            // Price //
            tooltip.AddSeparator();
            // Upkeep scales with level but isn't affected by the country buff or the session price
            // adjustment.
            tooltip.AddStatsLine(Localization.GetGeneral("upkeep"), (entity.Upkeep * level).GetBalance(scene.currency));
            Country country = null;
            // The country is known only when a city is passed. Link-opened building tooltips pass
            // null and skip the buff.
            if (city != null)
                country = city.City.GetCountry(scene);
            long cost = entity.Cost;
            if (country != null)
            {
                var buff = country.Buff;
                if (buff != null && buff.Buff == CountryBuff.BuffType.Infrastructure)
                {
                    // An Infrastructure buff scales the base cost first: a cost of 1000 with a 0.1
                    // buff becomes 1100.
                    cost = (long)(cost * (1 + buff.Percent));
                }
            }
            // The session price adjustment is applied after the buff, and each step truncates to
            // long. Continuing the example, a 1.5 adjustment gives 1650.
            cost = (long)(cost * scene.Session.GetPriceAdjust());
            tooltip.AddPrice(cost, scene.currency);
            // The adjustment line is added before the buff line, even though the buff was applied
            // to the cost first.
            ExplorerVehicleEntity.AppendPriceAdjust(tooltip, scene);
            if (country != null)
            {
                var buff = country.Buff;
                if (buff != null && buff.Buff == CountryBuff.BuffType.Infrastructure)
                {
                    // The buff row links to "country_ISO", which GetGenericTooltip resolves to
                    // this country's GetCountry tooltip.
                    tooltip.AddPricePercentage((float)buff.Percent, $"<!cl:country_{country.ISO3166_1}:{buff.Translated_name}>");
                }
            }
            return tooltip;
        }

        /// <summary>
        /// Shows a vehicle maker with the player's loyalty level, the number of vehicles the player
        /// has bought from it, the maker's country and its vehicle list.
        /// </summary>
        public static TooltipPreset GetCompany(VehicleCompanyEntity entity, GameEngine engine)
        {
            GameScene scene = engine.Main_scene as GameScene;
            // Only the scene is needed here. A null player simply omits the loyalty lines and the
            // lock marks.
            Company local_company = scene.Session.GetPlayer();
            var tooltip = TooltipPreset.Get(entity.Translated_name, engine);
            tooltip.AddDescription(Localization.GetInfo("vehicle_company"));
            tooltip.AddSpace();
            tooltip.AddDescription(Localization.GetInfo("company_loyalty")
                .Replace("{percent}", (MainData.Defaults.VC_Loyalty_step / 100f).Percent())
                .Replace("{max}", (MainData.Defaults.VC_Max_loyalty / 100f).Percent()));
            if (local_company != null)
            {
                tooltip.AddStatsLine(Localization.GetCompany("company_loyalty"), () =>
                {
                    // Loyalty is the step times vehicles bought, capped at the max, in hundredths.
                    // With a step of 2, 7 vehicles and a max of 10, min(14, 10) = 10 gives 0.1f.
                    return (Math.Min(MainData.Defaults.VC_Loyalty_step * local_company.Loyalty.GetVehicles(entity),
                        MainData.Defaults.VC_Max_loyalty) / 100f).Percent();
                });
                tooltip.AddStatsLine(Localization.GetCompany("vehicles_bought"), () => {
                    return local_company.Loyalty.GetVehicles(entity).CleanNumber();
                }, false, 1);
            }

            tooltip.AddSeparator();
            tooltip.AddStatsLine(Localization.GetCity("country"), entity.Country.Item.Name.GetTranslation(Localization.Language));

            tooltip.AddSeparator();
            tooltip.AddBoldLabel(Localization.GetInfrastructure("vehicles"));
            for (int i = 0; i < entity.Vehicles.Count; i++)
            {
                // The || short-circuits, so CanBuy is only called when there is a player. With no
                // player every row shows as unlocked.
                tooltip.AddStatsLine($"<!cl:e.{entity.Vehicles[i].Name}:{entity.Vehicles[i].GetNameWithIcons()}>",
                    local_company == null || entity.Vehicles[i].CanBuy(local_company, -1000) ? "" : "<!cicon_lock> " + Localization.GetVehicle("locked"),
                    i % 2 == 1);
            }
            return tooltip;
        }

        #endregion
    }
}
