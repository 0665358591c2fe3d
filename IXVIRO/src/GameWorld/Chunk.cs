/*
 * Files world objects into a fixed 360 × 180 grid of one-degree cells, so searches near a point
 * only read the cells around it. Each Chunk holds its grid column and row, a list of moving users
 * and a lazily created list of static users. ChunkCollection keeps all 64,800 of them in one
 * row-major array, indexed by (longitude + 180) + (latitude + 90) * 360. Positions are truncated
 * to whole degrees and clamped to the grid; the GetWithOffset methods and GetRangeToCheck also
 * wrap longitude. Users are filed by their Location, so adding, removing and moving must use the
 * Location they were filed under.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IXVIRO.GameWorld.Users;
using PriraVio.Utility;

namespace IXVIRO.GameWorld
{
    /// <summary>
    /// Chunk of game world
    /// </summary>
    public struct Chunk
    {
        /// <summary>
        /// Chunk longitude position
        /// </summary>
        public int X { get; private set; }
        /// <summary>
        /// Chunk latitude position
        /// </summary>
        public int Y { get; private set; }
        /// <summary>
        /// Users inside chunk coordinates
        /// </summary>
        public GrowArray<IUser> Users { get; private set; }
        /// <summary>
        /// Static users inside chunk coordinates
        /// </summary>
        public GrowArray<IStaticUser> Static_users { get; private set; }

        /// <summary>
        /// Creates new <see cref="Chunk"/>
        /// </summary>
        public Chunk(int x, int y)
        {
            // X and Y are the grid column and row as set by ChunkCollection, not degrees. Users
            // starts with room for two. Static_users stays null until the first static user is
            // added, so readers must check it for null.
            X = x;
            Y = y;
            Users = new GrowArray<IUser>(2);
            Static_users = null;
        }

        /// <summary>
        /// Adds <see cref="IUser"/> to this <see cref="Chunk"/>
        /// </summary>
        public void AddUser(IUser user)
        {
            // Users is locked for adding and removing, and GetClosest<T>(location) locks it while
            // reading. The other searches iterate it without the lock.
            lock (Users)
                Users.Add(user);
        }
        /// <summary>
        /// Removes <see cref="IUser"/> from this <see cref="Chunk"/>
        /// </summary>
        public void RemoveUser(IUser user)
        {
            lock (Users)
                Users.Remove(user);
        }

        /// <summary>
        /// Adds <see cref="IStaticUser"/> to this <see cref="Chunk"/>
        /// </summary>
        public void AddStaticUser(IStaticUser user)
        {
            // Chunk is a struct, so the lazily created list is stored only in the instance this
            // runs on. Call it through a ref to the stored element (the indexer or a ref local
            // from Get); on a copy, the new list stays with the copy. Static users are not locked.
            if (Static_users == null)
                Static_users = new GrowArray<IStaticUser>(2);
            Static_users.Add(user);
        }
        /// <summary>
        /// Removes <see cref="IStaticUser"/> from this <see cref="Chunk"/>
        /// </summary>
        public void RemoveStaticUser(IStaticUser user)
        {
            // Does nothing when the chunk never received a static user.
            if (Static_users != null)
                Static_users.Remove(user);
        }
    }

    public class ChunkCollection
    {
        /// <summary>
        /// Width spans longitude and Height spans latitude. Height (180) also serves as the
        /// longitude offset that maps -180 to column 0.
        /// </summary>
        const int Width = 360;
        const int Height = 180;

        /// <summary>
        /// Row-major layout: index = column + row * Width, with column i % Width and row i / Width
        /// as the constructor assigns them.
        /// </summary>
        Chunk[] chunks;

        /// <summary>
        /// Count of all chunks
        /// </summary>
        public int Count => chunks.Length;
        /// <summary>
        /// Chunk at index
        /// </summary>
        public ref Chunk this[int i] => ref chunks[i];

        /// <summary>
        /// Creates chunk collection
        /// </summary>
        public ChunkCollection()
        {
            // Allocates every chunk up front, each with its own Users list.
            chunks = new Chunk[Width * Height];
            for (int i = 0; i < chunks.Length; i++)
                chunks[i] = new Chunk(i % Width, i / Width);
        }

        /// <summary>
        /// Returns chunk location from position coordinates
        /// </summary>
        public ref Chunk Get(Coordinates coordinates)
        {
            // Get chunk X and Y
            var x = (int)coordinates.Longitude;
            // The casts truncate toward zero, so longitudes -0.5 and 0.5 both land in column 180,
            // and values outside the grid stick to the edge cells. Longitude -73.9 and latitude
            // 40.7 give column 107, row 130 and index 107 + 130 * 360 = 46907.
            var y = (int)coordinates.Latitude;
            // Clamp X and Y to found chunks
            x = Math.Clamp(x + Height, 0, Width - 1);
            y = Math.Clamp(y + 90, 0, Height - 1);
            // Get index
            var index = x + y * Width;
            // Return chunk
            return ref chunks[index];
        }

        /// <summary>
        /// Returns chunk location from position coordinates and updates offset if out of bounds
        /// </summary>
        public ref Chunk GetWithOffset(Coordinates coordinates, out int offset)
        {
            // Get chunk X and Y
            var x = (int)coordinates.Longitude;
            var y = (int)coordinates.Latitude;
            // offset records how many degrees were taken off to bring longitude into -180..179, so
            // original = wrapped + offset. 200 becomes -160 with offset 360 (column 20), and -190
            // becomes 170 with offset -360. Latitude is only clamped.
            offset = 0;

            // Wrap x position
            if (x < -Height)
            {
                while (x < -Height)
                {
                    x += Width;
                    offset -= Width;
                }
            }
            else if (x >= Height)
            {
                while (x >= Height)
                {
                    x -= Width;
                    offset += Width;
                }
            }

            // Clamp X and Y to found chunks
            x = Math.Clamp(x + Height, 0, Width - 1);
            y = Math.Clamp(y + 90, 0, Height - 1);

            // Return chunk
            return ref chunks[x + y * Width];
        }

        /// <summary>
        /// Returns chunk at position
        /// </summary>
        public ref Chunk GetWithOffset(int longitude, int latitude, out int offset)
        {
            // Same wrapping on whole-degree input; a longitude already in range leaves offset at
            // 0.
            offset = 0;

            // Wrap x position
            if (longitude < -Height)
            {
                while (longitude < -Height)
                {
                    longitude += Width;
                    offset -= Width;
                }
            }
            else if (longitude >= Height)
            {
                while (longitude >= Height)
                {
                    longitude -= Width;
                    offset += Width;
                }
            }

            // Clamp X and Y to found chunks
            var x = Math.Clamp(longitude + Height, 0, Width - 1);
            var y = Math.Clamp(latitude + 90, 0, Height - 1);

            // Return chunk
            return ref chunks[x + y * Width];
        }

        /// <summary>
        /// Collects the (2r + 1) × (2r + 1) chunks centred on the vector's cell, with X as
        /// longitude and Y as latitude. range is limited to 1..90, so 0 or a negative value still
        /// scans a 3 × 3 block.
        /// </summary>
        public GrowArrayRead<Chunk> GetRangeToCheck(DVector vector, int range = 0)
        {
            if (range > Height / 2)
                range = Height / 2;
            else if (range <= 0)
                range = 1;

            // Get chunk X and Y
            var x = (int)vector.X;
            var y = (int)vector.Y;
            // Clamp X and Y to found chunks
            x = Math.Clamp(x + Height, 0, Width - 1);
            y = Math.Clamp(y + 90, 0, Height - 1);

            var array = new GrowArray<Chunk>(range * range + 1);

            // Example: vector (10.5, 20.3) with range 1 gives cell (190, 110) and start (189,
            // 109). The scan then covers columns 189 to 191 and rows 109 to 111.
            x -= range;
            y -= range;
            range = range * 2 + 1;

            // Start from x/y
            // Go HORIZONTALLY
            // Loop, skip from x - range / 2 to x + range / 2
            // Each loop use modulo for position

            for (int i = 0; i < range; i++)
            {
                for (int j = 0; j < range; j++)
                {
                    if (j < 0 || j >= Height)
                        continue;
                    // Columns wrap by modulo, and adding Width * 10 keeps the left operand
                    // non-negative, so column -2 becomes 358. Rows beyond a pole are clamped, so
                    // edge rows can appear more than once.
                    var index = (x + i + Width * 10) % Width + Math.Clamp(y + j, 0, Height - 1) * Width;
                    // These are struct copies, but they share the list objects the stored chunks
                    // held at this point.
                    array.Add(chunks[index]);
                }
            }

            return array.GetReadOnly();
        }
        /// <summary>
        /// Exclusively checks chunk at coordinates
        /// </summary>
        public ref Chunk Get(DVector vector)
        {
            // Get chunk X and Y
            var x = (int)vector.X;
            // X is longitude and Y is latitude. As in the Coordinates overload, values truncate
            // toward zero and clamp to the grid without wrapping.
            var y = (int)vector.Y;
            // Clamp X and Y to found chunks
            x = Math.Clamp(x + Height, 0, Width - 1);
            y = Math.Clamp(y + 90, 0, Height - 1);
            // Return chunk
            return ref chunks[x + y * Width];
        }

        /// <summary>
        /// Optimized <see cref="IUser"/> insertion
        /// </summary>
        public void AddUser(IUser user)
        {
            // var copies the returned Chunk, which works here because the copy shares the stored
            // Users list.
            var chunk = Get(user.Location);
            chunk.AddUser(user);
        }
        /// <summary>
        /// Optimized <see cref="IUser"/> removing
        /// </summary>
        public void RemoveUser(IUser user)
        {
            // Looks the user up by its current Location, so this must run before Location changes.
            var chunk = Get(user.Location);
            chunk.RemoveUser(user);
        }
        /// <summary>
        /// Optimized <see cref="IUser"/> move
        /// </summary>
        public void MoveUser(IUser user, DVector location)
        {
            // The old cell comes from user.Location, so call this before updating Location; this
            // method does not set it. Comparing the two Users list references detects that both
            // positions share a cell, and the move is skipped.
            var chunk = Get(user.Location);
            var onechunk = Get(location);
            if (chunk.Users == onechunk.Users)
                return;
            chunk.RemoveUser(user);
            onechunk.AddUser(user);
        }

        /// <summary>
        /// Returns closest user at calculated chunk
        /// </summary>
        public T GetClosest<T>(DVector location) where T : class, IUser
        {
            // Scans only the location's own cell, under its lock. Returns the first T whose
            // DistanceSimple to the location is below 0.00001, or null; candidates are not ranked.
            var chunk = Get(location);
            lock (chunk.Users)
            {
                for (int i = 0; i < chunk.Users.Count; i++)
                {
                    var user = chunk.Users[i] as T;
                    if (user == null)
                        continue;
                    if (DVector.DistanceSimple(user.Location, location) < 0.00001m)
                        return user;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns closest user or null
        /// </summary>
        public T GetClosest<T>(DVector location, decimal distance) where T : class, IUser
        {
            // The scanned box reaches the full distance to each side. Hits are filtered by the
            // full distance, and the scan covers cells between the two clamped corner cells.
            var chunk_start = Get(new DVector(location.X - distance, location.Y - distance));
            var chunk_end = Get(new DVector(location.X + distance, location.Y + distance));
            // Keeps the smallest DistanceSimple that does not exceed distance. The <= lets a later
            // user at an equal distance replace an earlier one. A negative distance leaves the
            // loops empty and returns null. The lists are read without locking.
            T closest = null;
            decimal closest_distance = 0;
            for (int x = chunk_start.X; x <= chunk_end.X; x++)
            {
                for (int y = chunk_start.Y; y <= chunk_end.Y; y++)
                {
                    var c = chunks[x + y * Width];
                    for (int i = 0; i < c.Users.Count; i++)
                    {
                        var user = c.Users[i] as T;
                        if (user == null)
                            continue;
                        var d = DVector.DistanceSimple(user.Location, location);
                        if (d > distance)
                            continue;
                        if (d <= closest_distance || closest == null)
                        {
                            closest_distance = d;
                            closest = user;
                        }
                    }
                }
            }
            return closest;
        }

        /// <summary>
        /// Returns closest static user at calculated chunk
        /// </summary>
        public T GetClosestStatic<T>(DVector location) where T : class, IStaticUser
        {
            // Returns null at once when the cell never got a static user; otherwise returns the
            // first exact hit, as GetClosest<T> does.
            var chunk = Get(location);
            if (chunk.Static_users == null)
                return null;
            for (int i = 0; i < chunk.Static_users.Count; i++)
            {
                var user = chunk.Static_users[i] as T;
                if (user == null)
                    continue;
                if (DVector.DistanceSimple(user.Location, location) < 0.00001m)
                    return user;
            }
            return null;
        }
        /// <summary>
        /// Returns closest static user or null
        /// </summary>
        public T GetClosestStatic<T>(DVector location, decimal distance) where T : class, IStaticUser
        {
            // Same box search over static users, skipping cells whose static list is still null.
            // For location (10.2, 20.7) and distance 1.5 it scans columns 188 to 191 and rows 109
            // to 112.
            var chunk_start = Get(new DVector(location.X - distance, location.Y - distance));
            var chunk_end = Get(new DVector(location.X + distance, location.Y + distance));
            T closest = null;
            decimal closest_distance = 0;
            for (int x = chunk_start.X; x <= chunk_end.X; x++)
            {
                for (int y = chunk_start.Y; y <= chunk_end.Y; y++)
                {
                    var c = chunks[x + y * Width];
                    if (c.Static_users != null)
                        for (int i = 0; i < c.Static_users.Count; i++)
                        {
                            var user = c.Static_users[i] as T;
                            if (user == null)
                                continue;
                            var d = DVector.DistanceSimple(user.Location, location);
                            if (d > distance)
                                continue;
                            if (d <= closest_distance || closest == null)
                            {
                                closest_distance = d;
                                closest = user;
                            }
                        }
                }
            }
            return closest;
        }

        /// <summary>
        /// Returns closest bought road or null
        /// </summary>
        public RoadUser GetClosestBoughtRoad(DVector location, decimal distance)
        {
            // Considers only RoadUser entries with bought set, whatever their Road and Rail flags.
            var chunk_start = Get(new DVector(location.X - distance, location.Y - distance));
            var chunk_end = Get(new DVector(location.X + distance, location.Y + distance));
            RoadUser closest = null;
            decimal closest_distance = 0;
            for (int x = chunk_start.X; x <= chunk_end.X; x++)
            {
                for (int y = chunk_start.Y; y <= chunk_end.Y; y++)
                {
                    var c = chunks[x + y * Width];
                    if (c.Static_users != null)
                        for (int i = 0; i < c.Static_users.Count; i++)
                        {
                            var user = c.Static_users[i] as RoadUser;
                            if (user == null || !user.bought)
                                continue;
                            var d = DVector.DistanceSimple(user.Location, location);
                            if (d > distance)
                                continue;
                            if (d <= closest_distance || closest == null)
                            {
                                closest_distance = d;
                                closest = user;
                            }
                        }
                }
            }
            return closest;
        }

        /// <summary>
        /// Returns <see cref="ModRoadUser"/> at calculated chunk
        /// </summary>
        public ModRoadUser GetClosestModRoad(DVector location, bool road)
        {
            // Searches the moving Users list, not the static one, for a ModRoadUser whose Road
            // flag equals road. Returns the first exact hit and reads the list without the lock.
            var chunk = Get(location);
            if (chunk.Users == null)
                return null;
            for (int i = 0; i < chunk.Users.Count; i++)
            {
                var user = chunk.Users[i] as ModRoadUser;
                if (user == null || user.Road != road)
                    continue;
                if (DVector.DistanceSimple(user.Location, location) < 0.00001m)
                    return user;
            }
            return null;
        }

        /// <summary>
        /// Returns closest road
        /// </summary>
        public RoadUser GetClosestRoad(DVector location)
        {
            // Returns the first exact hit among static RoadUser entries whose Road flag is set.
            var chunk = Get(location);
            if (chunk.Static_users == null)
                return null;
            for (int i = 0; i < chunk.Static_users.Count; i++)
            {
                var user = chunk.Static_users[i] as RoadUser;
                if (user == null || !user.Road)
                    continue;
                if (DVector.DistanceSimple(user.Location, location) < 0.00001m)
                    return user;
            }
            return null;
        }
        /// <summary>
        /// Returns closest road
        /// </summary>
        public RoadUser GetClosestRoad(DVector location, decimal distance)
        {
            // Box search limited to static RoadUser entries with Road set; ties go to the later
            // entry, as in the other ranged searches.
            var chunk_start = Get(new DVector(location.X - distance, location.Y - distance));
            var chunk_end = Get(new DVector(location.X + distance, location.Y + distance));
            RoadUser closest = null;
            decimal closest_distance = 0;
            for (int x = chunk_start.X; x <= chunk_end.X; x++)
            {
                for (int y = chunk_start.Y; y <= chunk_end.Y; y++)
                {
                    var c = chunks[x + y * Width];
                    if (c.Static_users != null)
                        for (int i = 0; i < c.Static_users.Count; i++)
                        {
                            var user = c.Static_users[i] as RoadUser;
                            if (user == null || !user.Road)
                                continue;
                            var d = DVector.DistanceSimple(user.Location, location);
                            if (d > distance)
                                continue;
                            if (d <= closest_distance || closest == null)
                            {
                                closest_distance = d;
                                closest = user;
                            }
                        }
                }
            }
            return closest;
        }

        /// <summary>
        /// Returns closest track
        /// </summary>
        public RoadUser GetClosestRail(DVector location)
        {
            // Filters on Rail instead of Road, so an entry with both flags can be found by either
            // method.
            var chunk = Get(location);
            if (chunk.Static_users == null)
                return null;
            for (int i = 0; i < chunk.Static_users.Count; i++)
            {
                var user = chunk.Static_users[i] as RoadUser;
                if (user == null || !user.Rail)
                    continue;
                if (DVector.DistanceSimple(user.Location, location) < 0.00001m)
                    return user;
            }
            return null;
        }

        /// <summary>
        /// Returns closest track or null
        /// </summary>
        public RoadUser GetClosestRail(DVector location, decimal distance)
        {
            // Ranged counterpart filtered on Rail, with the same box, distance limit and tie
            // handling.
            var chunk_start = Get(new DVector(location.X - distance, location.Y - distance));
            var chunk_end = Get(new DVector(location.X + distance, location.Y + distance));
            RoadUser closest = null;
            decimal closest_distance = 0;
            for (int x = chunk_start.X; x <= chunk_end.X; x++)
            {
                for (int y = chunk_start.Y; y <= chunk_end.Y; y++)
                {
                    var c = chunks[x + y * Width];
                    if (c.Static_users != null)
                        for (int i = 0; i < c.Static_users.Count; i++)
                        {
                            var user = c.Static_users[i] as RoadUser;
                            if (user == null || !user.Rail)
                                continue;
                            var d = DVector.DistanceSimple(user.Location, location);
                            if (d > distance)
                                continue;
                            if (d <= closest_distance || closest == null)
                            {
                                closest_distance = d;
                                closest = user;
                            }
                        }
                }
            }
            return closest;
        }
    }
}
