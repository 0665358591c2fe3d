/*
 * Tracks a position along a chain of RoadUser nodes using three fields: `current` is the index of
 * the segment's start node, `progress` is how far along that segment, and `next` caches that
 * segment's connection distance. Move advances `progress` and rolls over into later segments,
 * refreshing `next` through GetNextDistance. GetLocation, GetHeight and the segment getters derive
 * everything from those three fields. GetInverted and CopyInfoToInverted let the same path be
 * walked backwards by mapping the position into the reversed index space. The price methods sum
 * connection distances of nodes not yet bought, weighted by height difference and country. GetData
 * and SetData write and read the same field order, with nodes stored as IDs.
 */
namespace IXVIRO.GameWorld
{
    using IXVIRO.Data;
    using IXVIRO.Data.Entities;
    using IXVIRO.GameWorld.Users;
    using JALVOTRO.Utility;
    using System;
    using PriraVio.Utility;
    using Utility = PriraVio.Utility;
    using Microsoft.Xna.Framework;
    using IXVIRO.GameWorld.Commands;
    public class RoadRoute
    {
        /// <summary>
        /// Distance already covered within the current segment, in the same units
        /// GetConnectionDistance returns.
        /// </summary>
        private decimal progress;
        /// <summary>
        /// Length of the segment from Road[current] to Road[current + 1]; GetNextDistance only sets
        /// it while such a segment exists.
        /// </summary>
        private decimal next;
        /// <summary>
        /// Index of the current segment's start node; any value at or past Road.Length - 1 means
        /// the route has been run to its end.
        /// </summary>
        private int current;
        public RoadUser[] Road
        {
            get; private set;
        }
        public int Distance
        {
            get; private set;
        }
        public RoadUser Current
        {
            // Clamps to the last node, so a route run to its end still reports its final node.
            get
            {
                if (current < this.Road.Length)
                    return this.Road[current];
                else
                    return this.Road[this.Road.Length - 1];
            }
        }

        /// <summary>
        /// With an empty Road, GetLocation and GetHeight return zero and Move returns at once,
        /// because current 0 is already &gt;= Road.Length - 1 (-1).
        /// </summary>
        public RoadRoute()
        {
            Road = new RoadUser[0];
            Distance = 0;
        }
        /// <summary>
        /// Keeps the caller's array rather than a copy and starts at the first node, with `next`
        /// set to the first segment's length; Distance is stored as given, not derived from the
        /// nodes.
        /// </summary>
        public RoadRoute(RoadUser[] road, int distance)
        {
            Road = road;
            Distance = distance;
            this.GetNextDistance();
        }
        /// <summary>
        /// Loading constructor; `road` chooses whether node IDs are resolved against scene.Roads or
        /// scene.Rails.
        /// </summary>
        public RoadRoute(SavingHeader header, ReadingStream stream, GameScene scene, bool road)
        {
            this.SetData(header, stream, scene, road);
        }

        public RoadRoute GetCopy()
        {
            // The copy shares the Road array with this route; the object initializer runs after
            // the constructor, so the copied position replaces the one GetNextDistance set.
            return new RoadRoute(Road, Distance) { current = current, progress = progress, next = next };
        }
        /// <summary>
        /// Expects `inverted` to hold this route's nodes in reverse order, as GetInverted builds
        /// them. With L nodes, segment i..i+1 here is segment L-i-2 there, and what remains of it
        /// is next - progress. Example: L = 5, current = 1, next = 10, progress = 3 gives inverted
        /// current 2 and progress 7. GetNextDistance then refreshes the inverted route's `next` for
        /// its new segment.
        /// </summary>
        public void CopyInfoToInverted(RoadRoute inverted)
        {
            inverted.current = this.Road.Length - current - 2;
            inverted.progress = next - progress;
            // Becomes negative when this route is already on its last node (current >= L - 1), so
            // the inverted route restarts at its beginning.
            if (inverted.current < 0)
            {
                inverted.current = 0;
                inverted.progress = 0;
            }
            inverted.GetNextDistance();
        }
        public RoadRoute GetInverted()
        {
            // Reverses the node order and reuses Distance; the new route starts at its first node
            // and keeps no position from this one.
            var road = new RoadUser[Road.Length];
            for (int i = 0; i < this.Road.Length; i++)
                road[i] = this.Road[this.Road.Length - i - 1];

            return new RoadRoute(road, Distance);
        }

        /// <summary>
        /// Interpolates linearly between the two node heights by progress / next and then converts
        /// the result through WorldMap.GetHeight. Example: node heights 10 and 20 with progress 3
        /// of next 4 give 17.5 before conversion.
        /// </summary>
        public float GetHeight()
        {
            if (this.Road.Length == 0)
                return 0;
            if (this.current >= this.Road.Length - 1)
                return WorldMap.GetHeight(Road[Road.Length - 1].Height);

            float start = this.Road[current].Height;
            float value = (this.Road[current + 1].Height - start) * (float)(this.progress / this.next) + start;

            return WorldMap.GetHeight(value);
        }
        /// <summary>
        /// At or past the last node, both segment ends collapse to the last node's location.
        /// </summary>
        public DVector GetSegmentStart()
        {
            if (this.current >= this.Road.Length - 1)
                return this.Road[this.Road.Length - 1].Location;
            return this.Road[current].Location;
        }
        public DVector GetSegmentEnd()
        {
            if (this.current >= this.Road.Length - 1)
                return this.Road[this.Road.Length - 1].Location;
            return this.Road[this.current + 1].Location;
        }
        /// <summary>
        /// Returns the unsmoothed location but updates `direction` in place. When the world
        /// position has changed, the heading becomes 25% of the raw movement direction blended with
        /// 75% of the old one. It is only replaced when the raw direction differs by more than
        /// 0.05, so tiny jitters do not rotate it.
        /// </summary>
        public DVector GetLocation(DVector last, ref Vector2 direction)
        {
            var current = this.GetLocation();

            Vector2 last_pos = GameScene.GetWorldPosition(last);
            Vector2 new_pos = GameScene.GetWorldPosition(current);
            if(last_pos != new_pos)
            {
                var test_direction = Vector2.Normalize(new Vector2((float)(new_pos.X - last_pos.X), (float)(new_pos.Y - last_pos.Y)));
                var new_direction = Vector2.Normalize(test_direction * 0.25f + direction * 0.75f);
                if (Vector2.Distance(direction, test_direction) > 0.05f)
                    direction = new_direction;
            }
            return current;
        }
        /// <summary>
        /// Splits each segment into three legs through the connection's Middle_a and Middle_b. A
        /// fraction below 0.33 runs start to Middle_a, 0.33 to 0.66 runs Middle_a to Middle_b, and
        /// above 0.66 runs Middle_b to end. The fraction is rescaled to 0..1 within its leg; for
        /// example, 0.5 becomes (0.5 - 0.33) / 0.33 ≈ 0.52 between the two middle points.
        /// </summary>
        public DVector GetLocation()
        {
            if (this.Road.Length == 0)
                return DVector.Zero;
            if (this.current >= this.Road.Length - 1)
            {
                // A node can be null here because SetData leaves entries with unresolved IDs
                // empty.
                if (this.Road[Road.Length - 1] == null)
                    return DVector.Zero;

                return Road[Road.Length - 1].Location;
            }

            RoadConnection connection = this.Road[current].GetConnection(this.Road[current + 1]);
            var start = this.Road[current].Location;
            var end = this.Road[current + 1].Location;
            double scale = (double)(this.progress / this.next);

            if (scale < 0.33f)
            {
                end = connection.Middle_a;
                scale /= 0.33f;
            }
            else if (scale > 0.66f)
            {
                start = connection.Middle_b;
                scale = (scale - 0.66f) / 0.34f;
            }
            else
            {
                start = connection.Middle_a;
                end = connection.Middle_b;
                scale = (scale - 0.33f) / 0.33f;
            }

            // Coordinates are built from Y then X, and the interpolated result is unpacked as
            // Longitude then Latitude into the new DVector.
            var connection_pos = CoordinatesToVector.Interpolate(new Coordinates((double)start.Y, (double)start.X), new Coordinates(((double)end.Y), (double)end.X), scale);

            return new DVector((decimal)connection_pos.Longitude, (decimal)connection_pos.Latitude);
        }

        public void Reset()
        {
            this.progress        = 0;
            this.current         = 0;
            // Zeroing `next` first means a route with fewer than two nodes ends with next = 0,
            // since GetNextDistance will not set it.
            this.next            = 0;
            this.GetNextDistance();
        }

        /// <summary>
        /// Leftover progress carries into the following segments. Example: segments of 5 and 4 with
        /// progress 12: the first pass leaves 7 on segment 1, and the second leaves 3 on segment 2.
        /// The test is strict, so progress exactly equal to `next` stays on the same segment.
        /// </summary>
        public void Move(decimal amount)
        {
            if (this.current >= this.Road.Length - 1)
                return;
            this.progress += amount;
            while (this.progress > this.next && this.current < this.Road.Length)
            {
                this.progress -= this.next;
                this.current++;
                this.GetNextDistance();
            }
        }

        private void GetNextDistance()
        {
            // Only a node with a successor has a segment to measure.
            if (this.current < this.Road.Length - 1)
                this.next = Road[this.current].GetConnectionDistance(this.Road[this.current + 1]);
        }

        /// <summary>
        /// Sums the connection length into every node that is not bought, truncated to whole units;
        /// node 0 is never counted because it has no incoming segment.
        /// </summary>
        public long GetUnboughtDistance(GameScene scene)
        {
            decimal price = 0;
            for(int i = 1; i < Road.Length; i++)
            {
                if (!this.Road[i].bought)
                {
                    price += this.Road[i].GetConnectionDistance(this.Road[i - 1]);                    
                }
            }
            return (long)price;
        }
        /// <summary>
        /// For each unbought node i, the weight road_price = max(int(|Δheight| × 100), 1), so flat
        /// segments weigh 1 per distance unit. Country index 0 has no scene.Countries entry,
        /// because other countries are looked up at to_country - 1. A segment between two country-0
        /// points adds 400 × distance, and one touching country 0 on one side adds 20 × distance.
        /// Between two countries, a matching road or rail cost buff of the destination country
        /// subtracts distance × road_price × Percent. Example: distance 2, Δheight 0.05 →
        /// road_price 5 → 10, plus 800 if both points are in country 0.
        /// </summary>
        public long GetPriceBase(long price_per_km, bool road, GameScene scene)
        {
            decimal km = 0;
            for (int i = 1; i < Road.Length; i++)
            {
                if (!this.Road[i].bought)
                {
                    float start_height = WorldMap.GetHeight(GameScene.World_grid.GetHeight(this.Road[i - 1].Location));
                    float end_height = WorldMap.GetHeight(GameScene.World_grid.GetHeight(this.Road[i].Location));
                    int road_price = Math.Max((int)(Math.Abs(start_height - end_height) * 5f * 20), 1);
                    decimal distance = this.Road[i].GetConnectionDistance(this.Road[i - 1]);
                    km += distance * road_price;

                    //Add country discount
                    var to_country = GameScene.World_grid.GetCountry(this.Road[i].Location);
                    if (to_country == 0)
                    {
                        if (GameScene.World_grid.GetCountry(this.Road[i - 1].Location) == 0)
                            km += distance * 400;
                        else
                            km += distance * 20;
                    }
                    else if (GameScene.World_grid.GetCountry(this.Road[i - 1].Location) == 0)
                        km += distance * 20;
                    else
                    {
                        var buff = scene.Countries[to_country - 1].Buff;
                        if (buff != null)
                        {
                            if (road && buff.Buff == CountryBuff.BuffType.Road_costs)
                                km -= (long)(distance * road_price * buff.Percent);
                            else if (!road && buff.Buff == CountryBuff.BuffType.Rail_costs)
                                km -= (long)(distance * road_price * buff.Percent);
                        }
                    }
                }
            }
            // The decimal total is truncated before multiplying, so fractions of a unit are
            // dropped.
            return (long)km * price_per_km;
        }

        /// <summary>
        /// Unlike GetPriceBase, only segments touching country 0 cost anything: distance × (400 +
        /// road_price) when both ends are in country 0 and distance × (20 + road_price) when one
        /// is. Segments between two countries add nothing, and no buffs apply.
        /// </summary>
        public long GetPriceBaseBridges(long price_per_km)
        {
            decimal km = 0;
            for (int i = 1; i < Road.Length; i++)
            {
                if (!this.Road[i].bought)
                {
                    float start_height = WorldMap.GetHeight(GameScene.World_grid.GetHeight(this.Road[i - 1].Location));
                    float end_height = WorldMap.GetHeight(GameScene.World_grid.GetHeight(this.Road[i].Location));
                    int road_price = Math.Max((int)(Math.Abs(start_height - end_height) * 5f * 20), 1);
                    decimal distance = this.Road[i].GetConnectionDistance(this.Road[i - 1]);
                    var to_country = GameScene.World_grid.GetCountry(this.Road[i].Location);
                    if (to_country == 0)
                    {
                        if (GameScene.World_grid.GetCountry(this.Road[i - 1].Location) == 0)
                            km += distance * 400 + distance * road_price;
                        else
                            km += distance * 20 + distance * road_price;
                    }
                    else if (GameScene.World_grid.GetCountry(this.Road[i - 1].Location) == 0)
                        km += distance * 20 + distance * road_price;
                }
            }
            return (long)km * price_per_km;
        }
        public long GetPrice(long price_per_km, bool road, Session session)
        {
            // Scales the base price by the session's adjustment and truncates the result to a
            // long.
            return (long)(this.GetPriceBase(price_per_km, road, session.Scene) * session.GetPriceAdjust());
        }
        public long GetPriceBridges(long price_per_km, Session session)
        {
            return (long)(this.GetPriceBaseBridges(price_per_km) * session.GetPriceAdjust());
        }
        public float GetProgress()
        {
            return (float)this.progress;
        }
        public float GetAproximateDistance()
        {
            if (this.current >= this.Road.Length - 1)
                return this.Distance;
            // Assumes each passed node accounts for an equal share of Distance, then adds the
            // progress on the current segment. Example: Distance 100, 5 nodes, current 2, progress
            // 3 gives 100 / 5 × 2 + 3 = 43.
            return (float)this.Distance / (float)this.Road.Length * this.current + (float)this.progress;
        }

        /// <summary>
        /// Field order must match SetData; a null node is written as -1.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += this.Distance;
            stream += this.progress;
            stream += this.next;
            stream += this.current;
            stream += Road.Length;
            for (int i = 0; i < this.Road.Length; i++)
            {
                if (this.Road[i] != null)
                    stream += this.Road[i].ID;
                else
                    stream += -1;
            }
        }
        /// <summary>
        /// Reads in GetData's order. IDs outside the chosen list, including the -1 written for null
        /// nodes, leave that entry null.
        /// </summary>
        private void SetData(SavingHeader header, ReadingStream stream, GameScene scene, bool road)
        {
            this.Distance = (int)stream;
            this.progress = (decimal)stream;
            this.next = (decimal)stream;
            this.current = (int)stream;
            this.Road = new RoadUser[(int)stream];
            if (road)
            {
                for (int i = 0; i < this.Road.Length; i++)
                {
                    int id = (int)stream;
                    if (id >= 0 && id < scene.Roads.Count)
                        this.Road[i] = scene.Roads[id];
                }
            }
            else
            {
                for (int i = 0; i < this.Road.Length; i++)
                {
                    int id = (int)stream;
                    if (id >= 0 && id < scene.Rails.Count)
                        this.Road[i] = scene.Rails[id];
                }
            }
        }
    }
}
