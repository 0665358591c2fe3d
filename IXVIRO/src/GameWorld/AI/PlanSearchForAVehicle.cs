/*
 * Scores the vehicle models offered for a planned route (settings.Cities) so the AI can pick one
 * to buy. Each Update first resolves the company's hub in the first city and the longest
 * straight-line leg distance, then lets Tick score one vehicle company's models per call through
 * TryAddVehicle, keeping the highest score in best and best_weight. After the last company, a
 * winning train may first pull in-between rail cities onto the route once, and then ChooseVehicle
 * either queues a GeneratedPlan weighted by score per price or records the city pair as invalid.
 * Road, rail and sea path results are cached in the price and flag fields, and each check
 * overwrites the shared v_distance that the scoring reads. GetData and SetData save and restore
 * the search progress, and hub and distances are rebuilt on the next Update.
 */
using System;
using System.Collections.Generic;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using JALVOTRO.Utility;
using PriraVio.Utility;

namespace IXVIRO.GameWorld.AI;

/// <summary>
/// This plan searches for a vehicle to travel along a route.
/// </summary>
public class PlanSearchForAVehicle : IAIPlan
{
    /// <summary>
    /// How long is the maximum we can ride a bus between cities.
    /// </summary>
    public static int Max_distance_road
    {
        get
        {
            // Used both as the straight-line cut-off in HasRoad and as the limit handed to
            // RoadPathSearch.GetRoute.
            return 1000;
        }
    }

    /// <summary>
    /// How long is the maximum we can ride a train between cities.
    /// </summary>
    public static int Max_distance_rail
    {
        get
        {
            // Used both as the straight-line cut-off in HasRails and as the limit handed to
            // RoadPathSearch.GetRails.
            return 1000;
        }
    }

    /// <summary>
    /// The invalid locations for a vehicle to travel between.
    /// </summary>
    private ushort[] invalid;

    /// <summary>
    /// The route we want to generate a vehicle for.
    /// </summary>
    private NewRouteSettings settings;

    /// <summary>
    /// The level of the new route.
    /// </summary>
    private decimal level;

    /// <summary>
    /// The specified origin city to generate a vehicle at.
    /// In AI plans this is always determined by the first city.
    /// </summary>
    private Hub hub;

    /// <summary>
    /// What is the total distance between the cities.
    /// </summary>
    private int distance;

    /// <summary>
    /// What is the total distance between the cities, when using road vehicles.
    /// </summary>
    private int distance_road;

    /// <summary>
    /// What is the total distance between the cities, when using trains.
    /// </summary>
    private int distance_rails;

    /// <summary>
    /// What is the total distance between the cities, when using sea vehicles.
    /// </summary>
    private int distance_sea;

    /// <summary>
    /// The distance in kilometers from the beginning to the end.
    /// </summary>
    private int v_distance;

    /// <summary>
    /// Does a road or rails already exist between the cities.
    /// </summary>
    private bool has_road;
    /// <summary>
    /// Summed road path price over all legs, where 0 means not searched yet and -1 means searched
    /// with no road or a zero total; it is added to a road vehicle's price and a quarter of it goes
    /// into the ChooseVehicle divisor.
    /// </summary>
    private long road_price;
    /// <summary>
    /// Cached answer of HasRoad, valid only once road_price is non-zero.
    /// </summary>
    private bool has_rails;
    /// <summary>
    /// Same caching rule as road_price, but for rails, with a third of it going into the
    /// ChooseVehicle divisor.
    /// </summary>
    private long rails_price;
    /// <summary>
    /// Three-state cache for HasSea: 0 not searched, 1 no sea route, 2 sea route found.
    /// </summary>
    private byte has_sea;

    /// <summary>
    /// The results of the search.
    /// </summary>
    private VehicleBaseEntity best;
    /// <summary>
    /// Score of best, starting at -10000; DummySearch returns this start value when TryAddVehicle
    /// rejects the entity.
    /// </summary>
    private decimal best_weight;

    /// <summary>
    /// And did the search finish.
    /// </summary>
    private int step;
    /// <summary>
    /// Set when Update finds no hub or when ChooseVehicle has produced its result.
    /// </summary>
    private bool completed;

    /// <summary>
    /// Has this plan been fully finished?
    /// </summary>
    public bool Completed => completed;

    /// <summary>
    /// Default constructor.
    /// </summary>
    public PlanSearchForAVehicle(NewRouteSettings settings, ushort[] invalid, Company company)
    {
        this.invalid = invalid;
        this.settings = settings;
        // Needs settings assigned first, because level is summed over settings.Cities; the call
        // also lowers company.AI.think_steps when the company has an AI.
        GetRealLevel(company);

        best = null;
        best_weight = -10000;
    }

    /// <summary>
    /// Construct this plan from stream.
    /// </summary>
    public PlanSearchForAVehicle(SavingHeader header, ReadingStream stream, GameScene scene, Company company)
    {
        // hub, distances and path caches are not in the stream, so the first Update after loading
        // recomputes them through GetBasicData, HasRoad, HasRails and HasSea.
        SetData(header, stream, scene, company);
    }

    /// <summary>
    /// Think about something,
    /// </summary>
    public void Update(Company company, GameScene scene)
    {
        // Runs once, lazily; hub stays null when the first city has no hub for this company, which
        // ends the plan below.
        if (hub == null)
        {
            GetBasicData(company, scene);
        }

        if (hub == null)
        {
            // A null settings makes GetNext fall back to a fresh route search.
            settings = null;
            completed = true;
            return;
        }

        // Info may not be a CompanyEntity, in which case Tick gets null and uses the global
        // vehicle company list.
        Tick(company, company.Info as CompanyEntity, scene);
    }

    /// <summary>
    /// Generate the result of a possible vehicle.
    /// </summary>
    public decimal DummySearch(VehicleBaseEntity entity, Company company, GameScene scene)
    {
        if (hub == null)
        {
            GetBasicData(company, scene);
        }

        // Clears any running result so the returned value is this entity's own score, or -10000
        // when it is rejected; this also discards the best found so far by Tick.
        best = null;
        best_weight = -10000;
        TryAddVehicle(company, entity, scene);
        return best_weight;
    }

    /// <summary>
    /// Get the next plan.
    /// </summary>
    public IAIPlan GetNext(Company company, GameScene scene)
    {
        if (settings == null)
        {
            // Reached when Update found no hub; the current invalid list is passed on so those
            // city pairs can be skipped.
            return new PlanSearchForARoute(company, scene, invalid);
        }

        if (settings.vehicle == -1 && settings.Cities.Count == 2)
        {
            return new PlanAddTrainStops(settings, invalid, company);
        }

        // A waiting time before the AI plans again: 3600 seconds at difficulty 0, 60 at difficulty
        // 1, and 0 otherwise, which PlanWait reports as completed at once.
        if (scene.Settings.AI_difficulty == 0)
        {
            return new PlanWait(60 * 60);
        }
        else if (scene.Settings.AI_difficulty == 1)
        {
            return new PlanWait(60);
        }
        else
        {
            return new PlanWait(0);
        }
    }

    #region Testing

    public static int GetCityLevel(CityUser a, CityUser b, int weight)
    {
        // The distance is cut to an int before multiplying, e.g. 250.7 with weight 3 gives 250 * 3
        // = 750.
        return (int)GameScene.GetDistance(a, b) * weight;
    }

    public static string OutputTestReults(CityUser from, CityUser to, string vehicle, Company company, GameScene scene)
    {
        // Searches road vehicles, trains, planes and ships in that order by exact Name, and the
        // first match is scored.
        foreach (var item in MainData.Road_vehicles)
        {
            if (item.Name == vehicle)
            {
                return OutputTestResults(from, to, item, company, scene);
            }
        }
        foreach (var item in MainData.Trains)
        {
            if (item.Name == vehicle)
            {
                return OutputTestResults(from, to, item, company, scene);
            }
        }
        foreach (var item in MainData.Planes)
        {
            if (item.Name == vehicle)
            {
                return OutputTestResults(from, to, item, company, scene);
            }
        }
        foreach (var item in MainData.Ships)
        {
            if (item.Name == vehicle)
            {
                return OutputTestResults(from, to, item, company, scene);
            }
        }
        return "Vehicle \"" + vehicle + "\" was not found.";
    }

    private static string OutputTestResults(CityUser from, CityUser to, VehicleBaseEntity entity, Company company, GameScene scene)
    {
        // Builds a two-city route with an empty invalid list, so the score reflects only this
        // pair.
        NewRouteSettings settings = new NewRouteSettings(-1);

        settings.Cities.Add(from);
        settings.Cities.Add(to);

        PlanSearchForAVehicle next = new PlanSearchForAVehicle(settings, new ushort[0], company);
        // Called directly instead of Update, so no Tick runs and only the given entity is scored
        // below.
        next.GetBasicData(company, scene);

        //Find the best vehicle for this route
        next.TryAddVehicle(company, entity, scene);

        string result = entity.Translated_name;

        if (next.hub == null)
        {
            return result + " - hub was not found.";
        }

        // Repeats the price and divisor of ChooseVehicle without its demand and trust bonuses, so
        // the printed AI value shows the raw score per price.
        long price = entity.GetPrice(scene, company, scene.Cities[next.hub.City].User);

        if (next.hub.Full())
        {
            price += (long)((decimal)(MainData.Defaults.Hub_level_cost * next.hub.Level) * scene.Session.GetPriceAdjust());
        }
        // Keeps the divisor below at least 1.
        if (price <= 0)
        {
            price = 1;
        }

        decimal weight = next.best_weight;
        if (weight < -10000)
        {
            return result + " - is invalid for this route.";
        }
        else if (entity is RoadVehicleEntity)
        {
            // For example best_weight 50000, price 10000 and road_price 20000 give 50000 / (10000
            // + 5000) = 3.3.
            weight = next.best_weight / (price + (next.road_price / 4));
            price += next.road_price;
        }
        else if (entity is TrainEntity)
        {
            weight = next.best_weight / (price + (next.rails_price / 3));
            price += next.rails_price;
        }
        else
        {
            weight = next.best_weight / (price);
        }

        result += " - Weight (" + StrConversions.CleanNumber(next.best_weight, 1) + ")";
        result += " - AI (" + StrConversions.CleanNumber(weight, 1) + ")";

        return result;
    }

    #endregion

    private void GetRealLevel(Company company)
    {
        // Stores the route's demand level, used by TryAddVehicle for affordability and passenger
        // estimates.
        level = GetRealLevel(company, settings.Cities.GetSpan());
    }

    public static decimal GetRealLevel(Company company, ReadOnlySpan<CityUser> users)
    {
        decimal level = 0;

        // Visits each unordered city pair once and adds both directions; 3 cities give 3 pairs, 6
        // GetLevel calls and 12 think steps spent.
        for (int i = 0; i < users.Length; i++)
        {
            for (int ii = i + 1; ii < users.Length; ii++)
            {
                level += GetLevel(users[i], users[ii], 1, company);
                level += GetLevel(users[ii], users[i], 1, company);

                if (company.AI != null)
                {
                    company.AI.think_steps -= 4;
                }
            }
        }

        return level;
    }

    /// <summary>
    /// Adds the unserved part of from's demand towards to, then with depth above 0 repeats for each
    /// directly connected city with one less depth, so depth 1 also counts the neighbours' demand
    /// for to.
    /// </summary>
    private static decimal GetLevel(CityUser from, CityUser to, int depth, Company company)
    {
        decimal level = 0;

        for (int i = 0; i < from.Destinations.Items.Count; i++)
        {
            if (from.Destinations.Items[i].Destination.User == to)
            {
                // Only the first matching entry counts, because of the break; e.g. Percent 0.25,
                // Level 10 and Demand_price 40 add 0.75 * 10 * 40 / 100 = 3.
                level += ((1.0m - from.Destinations.Items[i].Percent) * from.Destinations.Items[i].Level * from.Destinations.Items[i].Demand_price) / 100;
                break;
            }
        }

        if (depth > 0)
        {
            for (int i = 0; i < from.Connections.Count; i++)
            {
                level += GetLevel(from.Connections[i].User, to, depth - 1, company);
            }
        }

        return level;
    }

    /// <summary>
    /// Go another step. Is impossible if this is completed.
    /// </summary>
    private void Tick(Company company, CompanyEntity entity, GameScene scene)
    {
        //Read the settings
        int vehicles = MainData.Vehicle_companies.Length;
        // step indexes this list, so one vehicle company is scored per Tick; a company entity with
        // its own list uses that length instead of the global one.
        if (entity != null && entity.Vehicles.Length != 0)
        {
            vehicles = entity.Vehicles.Length;
        }

        if (step >= vehicles)
        {
            if (completed)
            {
                return;
            }

            // Only when step equals the count exactly, so the middle-city search runs once: it
            // increments step itself, and the choice then happens on a later Tick.
            if (step == vehicles &&
                best is TrainEntity train && FindMiddleTrainDestination(train))
            {
                company.AI.think_steps = 0;
                return;
            }

            ChooseVehicle(company, scene);
            return;
        }

        if (company.Info is CompanyGenerated generated)
        {
            // Spends 10 think steps per vehicle company up front, and each model rejected by
            // VehicleIsValid gives 10 back.
            company.AI.think_steps -= MainData.Vehicle_companies.Length * 10;

            var vehicles1 = MainData.Vehicle_companies[step];
            step++;

            for (int i = 0; i < vehicles1.Vehicles.Count; i++)
            {
                // Planes are scored only for routes of at most two cities.
                if (vehicles1.Vehicles[i] is PlaneEntity && settings.Cities.Count > 2) continue;

                var entity1 = vehicles1.Vehicles[i];
                if (generated.VehicleIsValid(entity1))
                {
                    TryAddVehicle(company, entity1, scene);
                }
                else
                {
                    company.AI.think_steps += 10;
                }
            }

            return;
        }

        if (entity != null && entity.Vehicles.Length != 0)
        {
            company.AI.think_steps -= entity.Vehicles.Length * 10;

            // Same scoring as below, but over the company entity's own vehicle companies.
            var vehicles2 = entity.Vehicles[step].Entity;
            step++;

            for (int i = 0; i < vehicles2.Vehicles.Count; i++)
            {
                if (vehicles2.Vehicles[i] is PlaneEntity && settings.Cities.Count > 2) continue;

                TryAddVehicle(company, vehicles2.Vehicles[i], scene);
            }

            return;
        }

        company.AI.think_steps -= MainData.Vehicle_companies.Length * 10;

        var vehicles3 = MainData.Vehicle_companies[step];
        step++;

        for (int i = 0; i < vehicles3.Vehicles.Count; i++)
        {
            if (vehicles3.Vehicles[i] is PlaneEntity && settings.Cities.Count > 2) continue;

            TryAddVehicle(company, vehicles3.Vehicles[i], scene);
        }
    }

    private void TryAddVehicle(Company company, VehicleBaseEntity entity, GameScene scene)
    {
        // The hub is needed for the buy check and the price, so nothing is scored without one.
        if (entity.Graphics.Entity == null || hub == null)
        {
            return;
        }

        // The entity must be buyable at the hub's longitude, in stock for the first city's
        // country, allowed by the scene settings, and unlocked when it has an achievement.
        if (!entity.CanBuy(company, hub.Longitude) ||
            company.GetInventory(entity, settings.Cities[0].City.GetCountry(scene), scene) == 0 ||
            !scene.Settings.VehicleIsValid(entity) ||
            (entity.Achievement != null && !entity.Achievement.Unlocked))
        {
            return;
        }

        long last_month = company.GetLastMonthBalance();

        long v_price = entity.GetPrice(scene, company, scene.Cities[hub.City].User);
        // Starts from the longest straight-line leg; the road, rail and sea checks below replace
        // it with their path distance, while planes keep it.
        v_distance = distance;

        if (entity is PlaneEntity plane && plane.Range < distance)
        {
            return;
        }
        else if (entity is RoadVehicleEntity)
        {
            if (!HasRoad(scene))
            {
                return;
            }
            // Adding the road price makes the affordability check cover building the road as well.
            v_price += road_price;
        }
        else if (entity is TrainEntity)
        {
            if (!HasRails(scene))
            {
                return;
            }
            else
            {
                v_price += rails_price;
            }
        }
        else if (entity is ShipEntity)
        {
            if (!HasSea())
            {
                return;
            }
        }

        // For example wealth 100000, last month 20000 and level 5 allow prices below 100000 +
        // 20000 * 5 / 10 = 110000; when last month is zero or negative, the price must also not
        // exceed wealth plus that balance.
        if (v_price >= company.Wealth + (last_month * level / 10) ||
            (v_price > company.Wealth + last_month && last_month <= 0))
        {
            return;
        }

        // Yearly demand estimate that grows linearly with level, e.g. a City_destination_progress
        // of 3600 gives 288 * level.
        decimal passengers = (decimal)(1036800 / MainData.Defaults.City_destination_progress) * level;

        int trips = entity.TripsPerYear(v_distance);

        // A vehicle that cannot make a trip on this distance gives no capacity, so it is dropped.
        if (trips == 0)
        {
            return;
        }

        // Models above tier 1 must be fillable to their minimum load on every trip with the
        // estimated demand.
        if (entity.Tier > 1 && (trips * entity.Real_min_passengers) > passengers)
        {
            return;
        }

        int capacity = trips * entity.Capacity;
        if (entity is TrainEntity trains)
        {
            capacity = (trips * trains.Max_capacity);
        }
        // Passengers that can actually be carried: the smaller of yearly demand and yearly
        // capacity.
        decimal limit_passengers = passengers < capacity ? passengers : capacity;

        // The score is the sum of fare income, per-km cost and per-trip station servicing, with
        // the servicing default chosen by vehicle type.
        if (entity is RoadVehicleEntity)
        {
            limit_passengers = (entity.Passenger_pay_per_km * v_distance * limit_passengers) +
            (entity.Cost_per_km * v_distance * trips) + (MainData.Defaults.Servicing_bus_station * trips);
        }
        else if (entity is TrainEntity)
        {
            limit_passengers = (entity.Passenger_pay_per_km * v_distance * limit_passengers) +
            (entity.Cost_per_km * v_distance * trips) + (MainData.Defaults.Servicing_train_station * trips);
        }
        else if (entity is PlaneEntity)
        {
            limit_passengers = (entity.Passenger_pay_per_km * v_distance * limit_passengers) +
            (entity.Cost_per_km * v_distance * trips) + (MainData.Defaults.Servicing_airport * trips);
        }
        else
        {
            limit_passengers = (entity.Passenger_pay_per_km * v_distance * limit_passengers) +
            (entity.Cost_per_km * v_distance * trips) + (MainData.Defaults.Servicing_port * trips);
        }

        //Things that a AI should not buy at certain distances
        if (entity is PlaneEntity)
        {
            // Distance preferences per type: planes favoured above 1000 km and halved below 200
            // km; buses favoured below 400, halved above 600, rejected above 1000; trains rejected
            // above 1500 and halved above 1000.
            if (v_distance > 1000)
            {
                limit_passengers *= 1.5m;
            }
            else if (v_distance < 200)
            {
                limit_passengers *= 0.5m;
            }
        }
        else if (entity is RoadVehicleEntity)
        {
            if (v_distance < 400)
            {
                limit_passengers *= 1.5m;
            }
            else if (v_distance > 1000)
            {
                return;
            }
            else if (v_distance > 600)
            {
                limit_passengers *= 0.5m;
            }
        }
        else if (entity is TrainEntity)
        {
            if (v_distance > 1500)
            {
                return;
            }
            else if (v_distance > 1000)
            {
                limit_passengers *= 0.5m;
            }
            else if (passengers >= (capacity * 0.8m))
            {
                // Trains within 1000 km get 1.5 when demand reaches 80% of capacity, otherwise
                // 1.25 when longer than 300 km.
                limit_passengers *= 1.5m;
            }
            else if (v_distance > 300)
            {
                limit_passengers *= 1.25m;
            }
        }
        else if (entity is ShipEntity)
        {
            if (v_distance < 200)
            {
                limit_passengers *= 1.5m;
            }
            else if (v_distance > 800)
            {
                // Long ship routes need ten times the capacity in km, e.g. capacity 50 allows at
                // most 500 km, so a 900 km route is rejected.
                if (entity.Capacity * 10 < v_distance)
                {
                    return;
                }
                else
                {
                    limit_passengers *= 0.5m;
                }
            }
        }

        // An equal score replaces the current best, so the later of two tied models wins.
        if (best != null && best_weight > limit_passengers)
        {
            return;
        }

        best = entity;
        best_weight = limit_passengers;
    }

    private bool HasRoad(GameScene scene)
    {
        // Searched once per plan; later calls reuse has_road and only reset v_distance.
        if (road_price == 0)
        {
            has_road = true;
            // Routes at or beyond the limit keep road_price at 0 here, which becomes -1 below, and
            // has_road is cleared.
            if (GameScene.GetDistance(settings.Cities[0], settings.Cities.Last) < Max_distance_road)
            {
                for (int i = 0; i < settings.Cities.Count - 1; i++)
                {
                    // Each leg is searched separately, summing the price and path distance; any
                    // leg without a route marks the whole road as missing.
                    RoadRoute route = RoadPathSearch.GetRoute(settings.Cities[i], settings.Cities[i + 1], false, Max_distance_road);

                    if (route.Distance > 0)
                    {
                        road_price += route.GetPrice(MainData.Defaults.Road_price, true, scene.Session);
                        distance_road += route.Distance;
                    }
                    else
                    {
                        has_road = false;
                        road_price = -1;
                        break;
                    }
                }
            }
            else
            {
                has_road = false;
            }

            // Marks the cache as filled even when every leg priced at 0, in which case has_road
            // stays true.
            if (road_price == 0)
            {
                road_price = -1;
            }
        }

        v_distance = distance_road;

        return has_road;
    }

    private bool HasRails(GameScene scene)
    {
        // Same caching and leg-by-leg search as HasRoad, using rail paths and the rail price
        // default.
        if (rails_price == 0)
        {
            has_rails = true;
            if (GameScene.GetDistance(settings.Cities[0], settings.Cities.Last) < Max_distance_rail)
            {
                for (int i = 0; i < settings.Cities.Count - 1; i++)
                {
                    RoadRoute route = RoadPathSearch.GetRails(settings.Cities[i], settings.Cities[i + 1], false, Max_distance_rail);

                    if (route.Distance > 0)
                    {
                        rails_price += route.GetPrice(MainData.Defaults.Rails_price, false, scene.Session);
                        distance_rails += route.Distance;
                    }
                    else
                    {
                        has_rails = false;
                        rails_price = -1;
                        break;
                    }
                }
            }
            else
            {
                has_rails = false;
            }

            if (rails_price == 0)
            {
                rails_price = -1;
            }
        }

        v_distance = distance_rails;

        return has_rails;
    }

    private bool HasSea()
    {
        if (has_sea == 0)
        {
            // Only the first two cities are searched, so longer routes use the first leg's sea
            // distance.
            SeaRoute route = SeaPathSearch.GetRoute(settings.Cities[0], settings.Cities[1], 0);
            distance_sea = route.Distance;

            has_sea = (byte)(route.Distance > 0 ? 2 : 1);
        }

        v_distance = distance_sea;

        return has_sea == 2;
    }

    private void ChooseVehicle(Company company, GameScene scene)
    {
        if (best != null)
        {
            // Price to compare against: the vehicle, plus a hub upgrade when the hub is full, kept
            // at least 1 for the division below.
            long price = best.GetPrice(scene, company, scene.Cities[hub.City].User);
            if (hub.Full())
            {
                price += (long)((decimal)(MainData.Defaults.Hub_level_cost * hub.Level) * scene.Session.GetPriceAdjust());
            }
            if (price <= 0)
            {
                price = 1;
            }

            decimal weight = best_weight;
            if (best is RoadVehicleEntity)
            {
                weight = best_weight / (price + (road_price / 4));
                price += road_price;
            }
            else if (best is TrainEntity)
            {
                weight = best_weight / (price + (rails_price / 3));
                price += rails_price;
            }
            else
            {
                weight = best_weight / (price);
            }

            //Generate the bonus rates
            if (!MainDestination())
            {
                // Pairs where the first city lists no destination for the second are scaled by
                // 0.0085 times the reverse demand price; main destinations get 0.12 times the
                // forward demand price when the first city is in the AI's target country, or when
                // its fulfilment last month exceeds 0.75 and difficulty is above 0, e.g. demand
                // price 50 gives 0.425 against 6.
                weight *= 0.0085m * settings.Cities[1].Destinations.GetDemandPrice(settings.Cities[0]);
            }
            else if (settings.Cities[0].City.Country_id == company.AI.Country_target)
            {
                weight *= 0.12m * settings.Cities[0].Destinations.GetDemandPrice(settings.Cities[1]);
            }
            else if (settings.Cities[0].GetFullfilmentLastMonth() > 0.75f && scene.Settings.AI_difficulty > 0)
            {
                weight *= 0.12m * settings.Cities[0].Destinations.GetDemandPrice(settings.Cities[1]);
            }
            if (settings.Cities[1].City.User.Trust.Dominated == ushort.MaxValue && settings.Cities[0].Cities_interest.Contains(settings.Cities[1]))
            {
                // A second city whose trust Dominated value is ushort.MaxValue and which is among
                // the first city's interests multiplies the weight by its level plus 2.
                weight *= (settings.Cities[1].City.User.Level + 2);
            }

            settings.SetVehicleEntity(best);
            // The queued price includes the road or rail cost added above.
            company.AI.AddNewPlan(new GeneratedPlan(weight, settings, price, null));

            company.AI.think_steps = 0;
            best = null;
        }
        else
        {
            //Write down the invalid answer
            ushort[] _invalid = new ushort[invalid.Length + 2];
            invalid.CopyTo(_invalid, 0);
            _invalid[invalid.Length] = settings.Cities[0].City.City_id;
            _invalid[invalid.Length + 1] = settings.Cities[1].City.City_id;
            invalid = _invalid;

            company.AI.think_steps = 0;

            company.AI.AddInvalid(new GeneratedPlan(Decimal.Zero, settings, 0, null));
            settings.SetVehicleEntity(null);
        }

        completed = true;
    }

    private bool FindMiddleTrainDestination(TrainEntity entity)
    {
        // Moves step past the vehicle count so Tick never calls this again for the same plan.
        step++;

        // Returns after scanning the first leg, so the result is true whenever the route has at
        // least two cities.
        for (int i = 0; i < settings.Cities.Count - 1; i++)
        {
            RoadRoute route = RoadPathSearch.GetRails(settings.Cities[i], settings.Cities[i + 1], false, 0);

            // Skips the path's starting node and inserts each city not yet on the route right
            // after the previous insert, e.g. A→B through C and D becomes A, C, D, B.
            for (int ii = 1; ii < route.Road.Length; ii++)
            {
                City city = route.Road[ii].City;
                if (city != null && settings.Cities.Find(city.User) == -1)
                {
                    i++;
                    settings.Cities.Add(city.User, i);
                    settings.cyclic = false;

                    // Stops inserting once the route has more than 10 cities.
                    if (settings.Cities.Count > 10)
                    {
                        return true;
                    }
                }
            }
            return true;
        }

        return false;
    }

    private bool MainDestination()
    {
        // True when any destination entry of the first city points at the second city.
        return settings.Cities[0].Destinations.Items.Contains(a => a.Destination == settings.Cities[1].City);
    }

    private void GetBasicData(Company company, GameScene scene)
    {
        // Distance is the longest straight-line leg, e.g. legs of 300 and 450 give 450; a
        // non-cyclic route with more than two cities also counts the first-to-last distance, so a
        // 600 there would win.
        hub = settings.Cities[0].GetHub(company.ID);

        distance = (int)GameScene.GetDistance(settings.Cities[0], settings.Cities[1]);
        for (int i = 2; i < settings.Cities.Count; i++)
        {
            distance = (int)Math.Max(distance, GameScene.GetDistance(settings.Cities[i - 1], settings.Cities[i]));
        }
        if (!settings.cyclic && settings.Cities.Count > 2)
        {
            distance = (int)Math.Max(distance, GameScene.GetDistance(settings.Cities[0], settings.Cities[settings.Cities.Count - 1]));
        }
    }

    /// <summary>
    /// Get the data.
    /// </summary>
    public void GetData(SavingHeader header, SavingStream stream)
    {
        // The type ID is written here but not read back in SetData, which starts at settings; the
        // other fields must stay in this order for loading.
        stream += (byte)2;//ID

        settings.GetData(header, stream);

        stream += step;
        stream += best_weight;

        stream += level;

        if (best != null)
        {
            stream += true;
            header.SaveEntity(stream, best);
        }
        else
        {
            stream += false;
        }

        stream += invalid.Length;
        for (int i = 0; i < invalid.Length; i++)
        {
            stream += invalid[i];
        }
    }

    /// <summary>
    /// Set the data.
    /// </summary>
    public void SetData(SavingHeader header, ReadingStream stream, GameScene scene, Company company)
    {
        // Reads the fields in the order GetData wrote them; completed is not stored, so a loaded
        // plan starts as not completed.
        settings = new NewRouteSettings(header, stream, scene);

        step = stream;
        best_weight = stream;

        level = stream;

        bool has_best = stream;
        if (has_best)
        {
            best = header.LoadEntity<VehicleBaseEntity>(stream);
        }

        int count = stream;
        invalid = new ushort[count];
        for (int i = 0; i < invalid.Length; i++)
        {
            invalid[i] = stream;
        }
    }
}
