/*
 * Holds one point of a road being built: a location whose X is wrapped into the range -180 up to
 * 180, and a Flag saying what the point attaches to. Cities are stored as -(City_id + 1) and roads
 * as ID + 1, so id 0 still gives a nonzero flag and the sign alone tells the kinds apart.
 */
using IXVIRO.GameWorld.Users;
using PriraVio.Utility;

namespace IXVIRO.GameWorld;

public struct BuildRoadItem
{
    /// <summary>
    /// Flag = 0 - any place
    /// Flag &lt; 0 - a city
    /// Flag &gt; 0 - a bleeding road
    /// </summary>
    public int Flag { get; private set; }
    public DVector Location { get; private set; }
    public bool Has_city => Flag < 0;
    public bool Has_road => Flag > 0;

    public BuildRoadItem(DVector location)
    {
        Flag = 0;
        // Example: X = 190 gives (190 + 540) % 360 - 180 = -170. The wrap holds only for X of at
        // least -540.
        location.X = (location.X + 180 + 360) % 360 - 180;
        Location = location;
    }

    public BuildRoadItem(DVector location, CityUser city)
    {
        Flag = -city.City.City_id - 1;
        location.X = (location.X + 180 + 360) % 360 - 180;
        Location = location;
    }

    public BuildRoadItem(DVector location, RoadUser road)
    {
        Flag = road.ID + 1;
        location.X = (location.X + 180 + 360) % 360 - 180;
        Location = location;
    }

    /// <summary>
    /// The raw flag is stored without any check.
    /// </summary>
    public BuildRoadItem(DVector location, int flag)
    {
        Flag = flag;
        location.X = (location.X + 180 + 360) % 360 - 180;
        Location = location;
    }
}
