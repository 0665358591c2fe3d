/*
 * Groups vehicles that run the same route instructions into one line, keeping each vehicle's
 * RouteInstance in Routes and the shared Route in instructions. A line is either started from its
 * first vehicle or read back from a save stream by SetData, which must read fields in the exact
 * order GetData writes them. CanAdd both tests a vehicle and joins it, realigning its position
 * when its cities are the same cycle started at another city. The reporting methods sum, or for
 * efficiency average, each vehicle's balance, efficiency and throughput. Update and MarkCycle keep
 * a running cycle counter that grows by the session delta and is pulled back against a per-vehicle
 * share of the round trip.
 */
using JALVOTRO.Utility;
using PriraVio.Utility;
using Version = PriraVio.Utility.Version;
using IXVIRO.UI;
using IXVIRO.GameWorld.Users;
using IXVIRO.Data.Entities;
using IXVIRO.Data;

namespace IXVIRO.GameWorld;

public class Line
{
    public int ID { get; private set; }

    /// <summary>
    /// 0 road, 1 train, 2 plane, 3 ship, as set by GetVehicleType; 3 also covers any entity that is
    /// none of the first three types.
    /// </summary>
    private byte vehicle_type;
    private string name;
    /// <summary>
    /// Session delta accumulated since MarkCycle last adjusted it; it is saved with the line.
    /// </summary>
    private int cycle;
    /// <summary>
    /// Route shared by the vehicles on this line; CanAdd and LineManager compare against it by
    /// reference before anything else.
    /// </summary>
    private Route instructions;

    public GrowArray<RouteInstance> Routes { get; private set; }

    public bool Has_name => name != null;
    public int Vehicles => Routes.Count;
    public Route Instructions => instructions;
    public byte Vehicle_type => vehicle_type;

    /// <summary>
    /// Starts the line with one vehicle and takes its route's instructions object as the line's
    /// own, so later vehicles holding that same object match by reference in CanAdd.
    /// </summary>
    public Line(VehicleBaseUser vehicle, int id)
    {
        ID = id;
        Routes = new GrowArray<RouteInstance>(2);
        Routes.Add(vehicle.Route);
        instructions = vehicle.Route.Instructions;
        vehicle_type = GetVehicleType(vehicle);
    }
    /// <summary>
    /// Routes starts empty here, because SetData restores only name, type, cycle and instructions;
    /// vehicles are attached afterwards.
    /// </summary>
    public Line(int id, Version version, ReadingStream stream, GameScene scene)
    {
        ID = id;
        Routes = new GrowArray<RouteInstance>(2);
        SetData(version, stream, scene);
    }

    /// <summary>
    /// Scans cities in route order and returns the first hub of this company that is not full; if
    /// every hub found is full it returns the first one found, and null when no city has one.
    /// Example: A has no hub, B is full, C has room gives C; if C were also full, B.
    /// </summary>
    public Hub GetHubForVehicle(ushort company)
    {
        Hub res = null;

        for (int i = 0; i < Instructions.Cities.Length; i++)
        {
            Hub hub = Instructions.Cities[i].GetHub(company);
            if (hub != null)
            {
                if (!hub.Full())
                    return hub;
                else if (res == null)
                    res = hub;
            }
        }

        return res;
    }

    public void Update(GameScene scene)
    {
        cycle += scene.Session.Delta;
    }

    /// <summary>
    /// With one vehicle or none the cycle resets and 0 is returned. Otherwise the round trip
    /// divided by the vehicle count is a target gap, diff is cycle minus that gap, cycle keeps half
    /// of diff and -diff is returned. Example: roundtrip 1200 and 3 vehicles give gap 400; cycle
    /// 500 gives diff 100, cycle 50, result -100; cycle 300 gives cycle -50, result 100. Integer
    /// division truncates toward zero.
    /// </summary>
    public int MarkCycle(int roundtrip)
    {
        if (Vehicles <= 1)
        {
            cycle = 0;
            return 0;
        }

        roundtrip /= Vehicles;
        int diff = cycle - roundtrip;
        cycle = diff / 2;
        return -diff;
    }

    /// <summary>
    /// An empty line falls back to the first entry of the MainData list for its type, otherwise the
    /// first vehicle's entity; a type above 3 yields null.
    /// </summary>
    public VehicleBaseEntity GetEntity()
    {
        if (vehicle_type == 0)
            return Vehicles == 0 ? Data.MainData.Road_vehicles[0] : Routes[0].Vehicle.Entity_base;
        if (vehicle_type == 1)
            return Vehicles == 0 ? Data.MainData.Trains[0] : Routes[0].Vehicle.Entity_base;
        if (vehicle_type == 2)
            return Vehicles == 0 ? Data.MainData.Planes[0] : Routes[0].Vehicle.Entity_base;
        if (vehicle_type == 3)
            return Vehicles == 0 ? Data.MainData.Ships[0] : Routes[0].Vehicle.Entity_base;

        return null;
    }

    /// <summary>
    /// The numbers returned here are the ones HasRoadVehicles through HasShips and the icon choice
    /// in GetName test for.
    /// </summary>
    public static byte GetVehicleType(VehicleBaseEntity entity)
    {
        if (entity is RoadVehicleEntity)
            return 0;
        if (entity is TrainEntity)
            return 1;
        if (entity is PlaneEntity)
            return 2;
        return 3;
    }
    public static byte GetVehicleType(VehicleBaseUser vehicle)
    {

        return GetVehicleType(vehicle.Entity_base);
    }

    /// <summary>
    /// Only vehicles whose route is not loading add their next trip price; loading ones add
    /// nothing.
    /// </summary>
    public long GetPassengersRefund()
    {
        long ttl = 0;

        for (int i = 0; i < Vehicles; i++)
        {
            VehicleBaseUser item = Routes[i].Vehicle;

            if (!item.Route.Loading)
                ttl += item.Passengers.GetNextTripPrice(item.Route);
        }

        return ttl;
    }
    public VehicleBaseUser[] GetVehicles()
    {
        VehicleBaseUser[] res = new VehicleBaseUser[Routes.Count];
        for (int i = 0; i < res.Length; i++)
            res[i] = Routes[i].Vehicle;

        return res;
    }
    public long GetVehiclesPrice(GameScene scene)
    {
        long value = 0;

        for (int i = 0; i < Vehicles; i++)
            value += Routes[i].Vehicle.GetValue();

        // The vehicle values are summed first, then scaled by the session price adjustment in
        // decimal; the cast to long drops the fraction.
        return (long)((decimal)value * scene.Session.GetPriceAdjust());
    }

    public long GetBalance()
    {
        long ttl = 0;
        for (int i = 0; i < Routes.Count; i++)
            ttl += Routes[i].Vehicle.Balance.GetCurrentMonth();

        return ttl;
    }
    public long GetQuarterAverage()
    {
        long ttl = 0;
        for (int i = 0; i < Routes.Count; i++)
            ttl += Routes[i].Vehicle.Balance.GetQuarterAverage();

        return ttl;
    }
    /// <summary>
    /// Efficiency is averaged over vehicles while balance and throughput are summed; the zero check
    /// keeps an empty line from dividing by zero.
    /// </summary>
    public long GetQuarterAverageEfficiency()
    {
        if (Vehicles == 0)
            return 0;

        long ttl = 0;
        for (int i = 0; i < Routes.Count; i++)
            ttl += Routes[i].Vehicle.Efficiency.GetQuarterAverage();

        return ttl / Vehicles;
    }
    public long GetQuarterAverageThroughput()
    {
        long ttl = 0;
        for (int i = 0; i < Routes.Count; i++)
            ttl += Routes[i].Vehicle.Throughput.GetQuarterAverage();

        return ttl;
    }

    public long GetBalance(DateOffset date)
    {
        long ttl = 0;
        for (int i = 0; i < Routes.Count; i++)
            ttl += Routes[i].Vehicle.Balance.Get(date);

        return ttl;
    }
    /// <summary>
    /// Vehicles younger than the offset are left out, so an offset of 3 counts only vehicles whose
    /// Age is at least 3.
    /// </summary>
    public long GetBalanceOffset(int offset)
    {
        long ttl = 0;
        for (int i = 0; i < Routes.Count; i++)
        {
            if (offset <= Routes[i].Vehicle.Age)
                ttl += Routes[i].Vehicle.Balance.GetOffset(offset);
        }

        return ttl;
    }

    public long GetEfficiency()
    {
        if (Vehicles == 0)
            return 0;

        long ttl = 0;
        for (int i = 0; i < Routes.Count; i++)
            ttl += Routes[i].Vehicle.Efficiency.GetCurrentMonth();

        return ttl / Vehicles;
    }
    public long GetEfficiency(DateOffset date)
    {
        if (Vehicles == 0)
            return 0;

        long ttl = 0;
        for (int i = 0; i < Routes.Count; i++)
            ttl += Routes[i].Vehicle.Efficiency.Get(date);

        return ttl / Vehicles;
    }

    public long GetThroughput()
    {
        long ttl = 0;
        for (int i = 0; i < Routes.Count; i++)
            ttl += Routes[i].Vehicle.Throughput.GetCurrentMonth();

        return ttl;
    }
    public long GetThroughput(DateOffset date)
    {
        long ttl = 0;
        for (int i = 0; i < Routes.Count; i++)
            ttl += Routes[i].Vehicle.Throughput.Get(date);

        return ttl;
    }

    public bool HasRoadVehicles()
    {
        return vehicle_type == 0;
    }
    public bool HasTrains()
    {
        return vehicle_type == 1;
    }
    public bool HasPlanes()
    {
        return vehicle_type == 2;
    }
    public bool HasShips()
    {
        return vehicle_type == 3;
    }

    /// <summary>
    /// A null, empty or whitespace-only name clears the custom name so a generated one is shown; a
    /// non-blank name is stored untrimmed.
    /// </summary>
    public void SetName(string name)
    {
        if (name == null || name.Trim().Length == 0)
            this.name = null;
        else
            this.name = name;
    }

    /// <summary>
    /// Without a custom name the result is ID plus one, then ". ", the first city, " &gt; " and the
    /// last city, so ID 4 shows as number 5.
    /// </summary>
    public string GetEmptyName()
    {
        if (name != null)
            return name;

        return StrConversions.CleanNumber(ID + 1) + ". " + Instructions.Cities[0].Name + " > " + Instructions.Cities[Instructions.Cities.Length - 1].Name;
    }

    /// <summary>
    /// Any vehicle_type other than 0 to 2 gets the ship icon. Generated names of routes with more
    /// than two cities put an ellipsis between two arrows; two-city routes get a single arrow.
    /// </summary>
    public string GetName(bool prefix = true)
    {
        string icon = "";
        if (prefix)
        {
            if (vehicle_type == 0)
                icon = "<!cicon_road_vehicle> ";
            else if (vehicle_type == 1)
                icon = "<!cicon_train> ";
            else if (vehicle_type == 2)
                icon = "<!cicon_plane> ";
            else
                icon = "<!cicon_ship> ";
        }

        if (name == null)
        {
            if (Instructions.Cities.Length > 2)
                return icon + StrConversions.CleanNumber(ID + 1) + ". " + Instructions.Cities[0].Name + " <!cicon_right>...<!cicon_right> " + Instructions.Cities[Instructions.Cities.Length - 1].Name;
            else
                return icon + StrConversions.CleanNumber(ID + 1) + ". " + Instructions.Cities[0].Name + " <!cicon_right> " + Instructions.Cities[Instructions.Cities.Length - 1].Name;
        }
        else
            return icon + name;
    }

    public void RemoveVehicle(VehicleBaseUser vehicle)
    {
        // Only the vehicle's RouteInstance is removed; instructions stay, so GetEntity's fallback
        // and the generated name still work on an empty line.
        Routes.Remove(vehicle.Route);
    }
    /// <summary>
    /// A true result means the vehicle has already joined: it is marked with this line's
    /// instructions and its route appended. The type must match first; the same instructions object
    /// or one that Same accepts joins directly.
    /// </summary>
    public bool CanAdd(VehicleBaseUser vehicle)
    {
        if (vehicle_type != GetVehicleType(vehicle))
            return false;

        if (vehicle.Route.Instructions == instructions || vehicle.Route.Instructions.Same(instructions))
        {
            vehicle.MarkLine(instructions);
            Routes.Add(vehicle.Route);
            return true;
        }
        else if (SameButShifted(vehicle.Route.Instructions))
        {
            // Current and last are read before MarkLine, then their positions are searched in the
            // route's instructions as they stand after that call and passed to SetCurrent. A city
            // not found leaves its index at 0, and if current and last are the same city only
            // current_index is set because of the else-if.
            CityUser current = vehicle.Route.Current;
            CityUser last = vehicle.Route.Last;
            vehicle.MarkLine(instructions);
            Routes.Add(vehicle.Route);

            int current_index = 0;
            int last_index = 0;

            for (int i = 0; i < vehicle.Route.Instructions.Cities.Length; i++)
            {
                if (vehicle.Route.Instructions.Cities[i] == current)
                    current_index = i;
                else if (vehicle.Route.Instructions.Cities[i] == last)
                    last_index = i;
            }

            vehicle.Route.SetCurrent(current_index, last_index);
            return true;
        }

        return false;
    }
    /// <summary>
    /// Lengths must be equal. Two-city routes match in either direction. Longer routes match only
    /// when both are cyclic and a rotation from 1 to length minus one lines up; longer non-cyclic
    /// routes never match, and rotation 0 is not tried.
    /// </summary>
    private bool SameButShifted(Route instructions)
    {
        if (this.instructions.Cities.Length != instructions.Cities.Length)
            return false;

        if (instructions.Cities.Length == 2)
            return (this.instructions.Cities[0] == instructions.Cities[1] && this.instructions.Cities[1] == instructions.Cities[0]) ||
                (this.instructions.Cities[0] == instructions.Cities[0] && this.instructions.Cities[1] == instructions.Cities[1]);
        
        if (this.instructions.Cyclic != instructions.Cyclic)
            return false;

        if (instructions.Cyclic)
        {
            for (int i = 1; i < instructions.Cities.Length; i++)
            {
                if (ShiftMatches(i, instructions))
                    return true;
            }
        }

        return false;
    }
    /// <summary>
    /// Requires other[(i + shift) % count] to equal this[i] for every i. Example: this A, B, C and
    /// other C, A, B with shift 1 compare other[1]=A, other[2]=B and other[0]=C, so it matches.
    /// </summary>
    private bool ShiftMatches(int shift, Route instructions)
    {
        int count = instructions.Cities.Length;
        for (int i = 0; i < count; i++)
        {
            if (instructions.Cities[(i + shift) % count] != this.instructions.Cities[i])
                return false;
        }

        return true;
    }

    /// <summary>
    /// Only the shared route reference is replaced; the RouteInstances in Routes are not touched
    /// here.
    /// </summary>
    public void ChangeInstructions(Route instructions)
    {
        this.instructions = instructions;
    }

    /// <summary>
    /// Order is name (empty string for none), type byte, cycle int, then the route; SetData reads
    /// in the same order, so both must change together.
    /// </summary>
    public void GetData(SavingStream stream)
    {
        if (name != null)
            stream += name;
        else
            stream += "";

        stream += vehicle_type;
        stream += cycle;

        instructions.GetData(stream);
    }
    public void SetData(Version version, ReadingStream stream, GameScene scene)
    {
        name = (string)stream;
        // Maps the empty string back to no name, mirroring GetData.
        if (name == "")
            name = null;

        vehicle_type = (byte)stream;

        cycle = (int)stream;

        instructions = new Route(stream, scene);
    }
}
