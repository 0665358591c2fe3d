/*
 * Builds the sea navigation graph, in which each node has a location, a radius, an optional city
 * and connections to nearby nodes. Nodes come from the world editor or from two save layouts. On
 * load, neighbours are stored as locations and matched to already loaded nodes, and each match
 * fills an empty slot on both sides; ValidateConnections later drops slots that stayed empty.
 * GenerateData groups chains of nodes with one or two connections into SeaLinks, stopping at
 * junctions, cities and nodes that already belong to a link. Draw shows the graph only in the
 * editor's sea tab.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.UI;
using JALVOTRO.Engine;
using JALVOTRO.Utility;
using PriraVio.Utility;
using Version = PriraVio.Utility.Version;

namespace IXVIRO.GameWorld.Users
{
    /// <summary>
    /// Edge to a neighbour; its distance is computed once, when the connection is made.
    /// </summary>
    public struct SeaConnection
    {
        public SeaNodeUser User { get; private set; }
        public decimal Distance { get; private set; }
        public DVector Location => User.Location;

        public SeaConnection(SeaNodeUser parent, SeaNodeUser user)
        {
            User = user;
            Distance = (decimal)GameScene.GetDistance(parent.Location, user.Location);
        }
    }

    public class SeaNodeUser : IStaticUser
    {
        public int ID { get; private set; }
        public SeaLink? Link { get; private set; }
        public SeaConnection[] Connections { get; private set; }

        public DVector Location { get; private set; }
        public City? City { get; private set; }
        public float Height { get; private set; }
        public float Size { get; private set; }

        public SeaNodeUser(ReadingStream stream, Version version, GameScene scene, int id)
        {
            ID = id;
            SetData(stream, version, scene);
            // Only nodes with connection slots go into the chunk index, so later lookups cannot
            // find an unconnected node, and such a node clears its city's sea node.
            if (Connections.Length > 0)
            {
                scene.Chunks.Get(Location).AddStaticUser(this);
            }
            else if (City != null) City.User.SetSea(null);
        }

        public SeaNodeUser(SavingHeader header, ReadingStream stream, GameScene scene, int id)
        {
            ID = id;
            SetData(header, stream, scene);
            if (Connections.Length > 0)
            {
                scene.Chunks.Get(Location).AddStaticUser(this);
            }
            else if (City != null) City.User.SetSea(null);
        }

        public SeaNodeUser(SeaAdd add, GameScene scene)
        {
            // A new node takes the next index in the scene's node list as its ID.
            ID = scene.Sea_nodes.Count;
            scene.Sea_nodes.Add(this);
            Connections = new SeaConnection[0];
            Location = add.Location;
            Size = add.Size;

            //Search for city
            CityUser? user = scene.Chunks.GetClosest<CityUser>(Location);
            // When a city is found, the node moves onto the city's location and height and becomes
            // its sea node; otherwise it takes the terrain height.
            if (user != null)
            {
                City = user.City;
                Location = user.Location;
                Height = City.Height;
                City.User.SetSea(this);
            }
            else
            {
                Height = GameScene.World_grid.GetHeight(Location);
            }
            scene.Chunks.Get(Location).AddStaticUser(this);
        }

        public void Draw(int offset, ThreadDrawLayer layers, GameEngine engine)
        {
            // Nodes are drawn only while the world editor's tab 3 is open, and they are dimmed to
            // half in remove mode.
            if (layers.Scene.Action is not WorldEditAction a || a.Tab != 3)
                return;
            Color c = Color.Violet;

            if (a.Action == "remove") c *= 0.5f;

            var sprite = MainData.Panel_circle_node;
            VectorRectangle bb = new VectorRectangle(0.05f);
            Coordinates co = new Coordinates((double)Location.Y, (double)Location.X + offset);
            Coordinates self_co = co;

            bb.Offset((float)co.GetPositionX(),
                        (float)co.GetPositionYMercator());

            MainData.Icon_ship_a.Upscale.DrawHeight(layers.Debug(), bb, c, WorldMap.GetHeight(Height));

            // The outer circle is sized from Size; after expanding, x1 and y1 are moved by half
            // the size to the circle's center.
            bb = bb.Expand(Size * 2 - 0.05f);
            sprite.DrawHeight(layers.Debug(), bb, c * 0.15f, WorldMap.GetHeight(Height));

            bb.x1 += bb.Width / 2;
            bb.y1 += bb.Height / 2;

            // Each edge is drawn from one end only: a node whose X plus Y is smaller than its
            // neighbour's skips the edge, so the neighbour draws it. When the sums are equal, both
            // ends draw it.
            decimal lid = Location.X + Location.Y;
            for (int i = 0; i < Connections.Length; i++)
            {
                if (lid < Connections[i].Location.X + Connections[i].Location.Y)
                {
                    continue;
                }
                co = new Coordinates((double)Connections[i].Location.Y, (double)Connections[i].Location.X);

                // The neighbour's longitude is shifted by 360 either way when that brings it
                // closer, so edges across the date line stay short: at own longitude 179 and
                // neighbour -179 the difference is 358, but -179+360 differs by only 2, so 181 is
                // used.
                double diff = System.Math.Abs((double)Connections[i].Location.X - self_co.Longitude);
                if (diff > System.Math.Abs((double)Connections[i].Location.X + 360 - self_co.Longitude))
                {
                    co = new Coordinates((double)Connections[i].Location.Y, (double)Connections[i].Location.X + 360);
                }
                else if (diff > System.Math.Abs((double)Connections[i].Location.X - 360 - self_co.Longitude))
                {
                    co = new Coordinates((double)Connections[i].Location.Y, (double)Connections[i].Location.X - 360);
                }

                Vector2 neighbour_position = new Vector2((float)co.GetPositionX(),
                                                (float)co.GetPositionYMercator());


                Vector2 diro = new Vector2(bb.x1 - neighbour_position.X, bb.y1 - neighbour_position.Y);
                diro.Normalize();
                // Turning the unit vector a quarter circle gives the width direction of the edge's
                // band.
                diro = new Vector2(-diro.Y, diro.X);

                // A faint band joins the two circles; each end reaches 0.91 of that node's radius
                // to either side.
                float s = Connections[i].User.Size * 0.91f;
                MainData.Panel_empty.Draw(layers.Debug(),
                    new Vector3(bb.x1 - diro.X * Size * 0.91f, bb.y1 - diro.Y * Size * 0.91f, WorldMap.GetHeight(Height)),
                    new Vector3(bb.x1 + diro.X * Size * 0.91f, bb.y1 + diro.Y * Size * 0.91f, WorldMap.GetHeight(Height)),
                    new Vector3(neighbour_position.X - diro.X * s, neighbour_position.Y - diro.Y * s, WorldMap.GetHeight(Connections[i].User.Height)),
                    new Vector3(neighbour_position.X + diro.X * s, neighbour_position.Y + diro.Y * s, WorldMap.GetHeight(Connections[i].User.Height)),
                    c * 0.1f, 1f);

                diro.Normalize();
                // A narrow strip, 0.015 to either side of the center line, is drawn on top of the
                // band.
                diro *= 0.015f;

                MainData.Icon_road_vehicle_a.Upscale.Draw(layers.Debug(), new Vector3(bb.x1 - diro.X, bb.y1 - diro.Y, WorldMap.GetHeight(Height)),
                                                                          new Vector3(bb.x1 + diro.X, bb.y1 + diro.Y, WorldMap.GetHeight(Height)),
                                                                          new Vector3(neighbour_position.X - diro.X, neighbour_position.Y - diro.Y, WorldMap.GetHeight(Connections[i].User.Height)),
                                                                          new Vector3(neighbour_position.X + diro.X, neighbour_position.Y + diro.Y, WorldMap.GetHeight(Connections[i].User.Height)),
                                                                          c * 0.5f, 1f);
            }
        }

        public bool Hover(GameScene scene)
        {
            return scene.Selection.Hover == this;
        }

        public void Select(GameScene scene)
        {
        }

        private void AddConnection(SeaNodeUser user)
        {
            // Connections go both ways, so the neighbour records this node as well.
            TryAddConnection(user);
            user.TryAddConnection(this);
        }

        private void TryAddConnection(SeaNodeUser user)
        {
            // Fills only an empty slot of the preallocated array and never grows it; an existing
            // link to the same node, or having no empty slot, leaves the array unchanged.
            for (int i = 0; i < Connections.Length; i++)
            {
                if (Connections[i].User == user) return;
                if (Connections[i].User == null)
                {
                    Connections[i] = new(this, user);
                    return;
                }
            }
        }

        public void GenerateData(GrowArray<SeaLink> links)
        {
            // Each node joins only one link, so nodes claimed by an earlier walk are skipped.
            if (Link != null) return;
            Link = new(links.Count);
            links.Add(Link);
            // Junctions with more than two connections, isolated nodes and city nodes each form a
            // link of their own, with themselves as the only end.
            if (Connections.Length > 2 || Connections.Length == 0 || City != null)
            {
                Link.SetEnds(this);
                return;
            }
            GrowArray<SeaNodeUser> ends = new(2);
            // For chain nodes, both directions are walked. Example: junction J, then A, B, C, then
            // junction K; starting from B, A and C are claimed, each finds a junction next to it
            // and adds itself, so the ends are A and C.
            ExpandLink(ends);
            if (ends.Count == 2)
                Link.SetEnds(ends[0], ends[1]);
            else Link.SetEnds(ends.Count > 0 ? ends[0] : this);
        }

        private void ExpandLink(GrowArray<SeaNodeUser> ends)
        {
            // A node with a single connection is a dead end, so it is an end itself and the walk
            // continues in one direction only.
            if (Connections.Length == 1)
            {
                ends.Add(this);
                Connections[0].User.TryExpandLink(Link, ends);
                return;
            }
            // The non-short-circuit & makes sure both neighbours are expanded; if either side
            // stopped at a node outside this link, this node is the last of the chain on that side
            // and becomes an end.
            if (!(Connections[0].User.TryExpandLink(Link, ends) & Connections[1].User.TryExpandLink(Link, ends)))
            {
                ends.Add(this);
            }
        }

        private bool TryExpandLink(SeaLink link, GrowArray<SeaNodeUser> ends)
        {
            // A node already in a link, a junction or a city stops the walk; it counts as
            // continuing only if it already belongs to this same link, as when a loop closes.
            if (Link != null || Connections.Length > 2 || City != null)
            {
                return Link == link;
            }
            Link = link;
            ExpandLink(ends);
            return true;
        }

        /// <summary>
        /// Creates new connection w/o checks
        /// </summary>
        public void AddNewConnection(SeaNodeUser user)
        {
            // A node without an array yet gets a one-entry array. An existing connection to the
            // same node is kept and nothing is added; otherwise the array grows by one. The
            // neighbour is not updated here.
            if (Connections == null)
            {
                Connections = new SeaConnection[] { new(this, user) };
                return;
            }
            for (int i = 0; i < Connections.Length; i++)
            {
                if (Connections[i].User == user) return;
            }

            SeaConnection[] arr = new SeaConnection[Connections.Length + 1];
            Connections.CopyTo(arr, 0);
            arr[Connections.Length] = new(this, user);
            Connections = arr;
        }
        public bool HasConnection(SeaNodeUser user)
        {
            for (int i = 0; i < Connections.Length; i++)
            {
                if (Connections[i].User == user) return true;
            }
            return false;
        }
        
        public SeaConnection GetConnection(SeaNodeUser user)
        {
            for (int i = 0; i < Connections.Length; i++)
            {
                if (Connections[i].User == user) return Connections[i];
            }
            // When no connection exists, default is returned, with a null User and zero Distance.
            return default;
        }

        public decimal GetConnectionDistance(SeaNodeUser user)
        {
            for (int i = 0; i < Connections.Length; i++)
            {
                if (Connections[i].User == user) return Connections[i].Distance;
            }
            // 0 is returned both when there is no connection and for a connection of zero length.
            return 0;
        }

        public void OverrideCity(City city)
        {
            // Only this node's city changes; the city's own sea node reference is left as it was.
            City = city;
        }

        public void ValidateConnections()
        {
            // Loading leaves empty slots for neighbours that were not found, and the array is
            // rebuilt without them: three slots with one empty give two.
            int count = 0;
            for (int i = 0; i < Connections.Length; i++)
            {
                if (Connections[i].User != null) count++;
            }
            if (count == Connections.Length) return;
            if (count == 0)
            {
                Connections = new SeaConnection[0];
                return;
            }
            GrowArray<SeaConnection> array = new GrowArray<SeaConnection>(count);
            for (int i = 0; i < Connections.Length; i++)
            {
                if (Connections[i].User != null) array.Add(Connections[i]);
            }
            Connections = array.ToArrayOrSelf();
        }

        public void GetData(SavingStream stream)
        {
            stream += Location;
            stream += Height;
            // Cities are saved by id, with ushort.MaxValue meaning no city.
            stream += City == null ? ushort.MaxValue : City.City_id;
            stream += Connections.Length;
            for (int i = 0; i < Connections.Length; i++)
            {
                // Neighbours are saved by location, and on load each is matched to the nearest
                // node already in the chunk index.
                stream += Connections[i].User.Location;
            }
            stream += Size;
        }

        private void SetData(ReadingStream stream, Version version, GameScene scene)
        {
            Location = (DVector)stream;
            Height = (float)stream;

            // In this layout a flag says whether the node has a city, and the city is then found
            // as the one closest to the location rather than by id.
            if ((bool)stream)
            {
                CityUser? user = scene.Chunks.GetClosest<CityUser>(Location);
                if (user != null)
                {
                    City = user.City;
                    City.User.SetSea(this);
                    Height = City.Height;
                }
            }

            // A slot is allocated for every saved neighbour; a neighbour not yet loaded leaves its
            // slot empty until it loads and fills the slot through AddConnection.
            Connections = new SeaConnection[(int)stream];
            for (int i = 0; i < Connections.Length; i++)
            {
                var user = scene.Chunks.GetClosestStatic<SeaNodeUser>((DVector)stream);
                if (user != null) AddConnection(user);
            }

            Size = (float)stream;
        }

        private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            Location = (DVector)stream;
            Height = (float)stream;
            // Saves from older game versions carry an extra byte here, which is read and
            // discarded.
            if (header.Version_game <= new Version(0, 1, 14))
            {
                _ = (byte)stream;
            }

            ushort cityId = (ushort)stream;
            if (cityId < ushort.MaxValue)
            {
                // The city comes from the saved id, and the city's sea node is set to this node.
                City = scene.Cities[cityId];
                City.User.SetSea(this);
            }

            Connections = new SeaConnection[(int)stream];
            for (int i = 0; i < Connections.Length; i++)
            {
                var user = scene.Chunks.GetClosestStatic<SeaNodeUser>((DVector)stream);
                if (user != null) AddConnection(user);
            }

            Size = (float)stream;
        }
    }
}
