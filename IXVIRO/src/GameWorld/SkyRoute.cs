/*
 * Builds a path between two cities' locations as an array of points filled by repeated halfway
 * interpolation, and maps a progress value from 0 to 1 onto that path.
 */
using IXVIRO.GameWorld.Users;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;

namespace IXVIRO.GameWorld;

public class SkyRoute
{
    public SkyRoute(CityUser from, CityUser to, int step = 1)
    {
        this.GetLocations(from, to, step);
    }

    public double Distance { get; private set; }
    public Coordinates[] Locations { get; private set; }

    /// <summary>
    /// Assumes evenly spaced points: with 5 points each gap is 0.25, so progress 0.6 lands in gap 2
    /// at fraction 0.4; progress of 1 or more returns the end point.
    /// </summary>
    public DVector GetLocation(double progress)
    {
        var step = 1d / (this.Locations.Length - 1);
        var id = (int)(progress / step);
        if (id >= this.Locations.Length - 1)
            return new DVector((decimal)this.Locations[this.Locations.Length - 1].Longitude, (decimal)this.Locations[this.Locations.Length - 1].Latitude);

        var l = CoordinatesToVector.Interpolate(this.Locations[id], this.Locations[id + 1], (progress % step) / step);

        return new DVector((decimal)l.Longitude, (decimal)l.Latitude);
    }

    private void GetLocations(CityUser from, CityUser to, int step)
    {
        this.Distance = GameScene.GetDistance(from, to);

        // Gives roughly one point per 1000 distance units, rounded down to even and multiplied by
        // step, then raised to 3, 5 or 9, or set to 17 when step is 1: distance 7500 gives 6,
        // which becomes 9.
        var n = Math.Max((int)(this.Distance / 1000), 2) / 2 * 2 * step;

        if (n <= 3)
            n = 3;
        else if (n <= 5)
            n = 5;
        else if (n <= 9)
            n = 9;
        else if (step == 1)
            n = 17;

        this.Locations = new Coordinates[n];

        this.Locations[0] = from.Location.ToCoordinates();
        this.Locations[n - 1] = to.Location.ToCoordinates();

        this.GetLocation(0, n - 1);
    }

    /// <summary>
    /// Fills the middle index, then each half in turn, until the range's two ends are neighbours.
    /// </summary>
    private void GetLocation(int from, int to)
    {
        var mid = (to - from) / 2 + from;
        if (from == mid)
            return;

        this.Locations[mid] = CoordinatesToVector.Interpolate(this.Locations[from], this.Locations[to], 0.5);

        this.GetLocation(from, mid);
        this.GetLocation(mid, to);
    }
}
