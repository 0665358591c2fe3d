/*
 * Holds one city of the game world: its country, localized name, map position with a scaled
 * integer copy and terrain height, flags, and the CityUser that places it in the scene. A city is
 * built either from a saved stream or from a CityAdd request. When placed in a scene it takes
 * City_id equal to its index in scene.Cities just before being appended. Position changes go
 * through SetLocation so X, Y and Height stay in step with Location, and GetData(SavingStream)
 * writes fields in the order the stream-reading SetData reads them.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Utility;
using PriraVio.Utility;
using Version = PriraVio.Utility.Version;

namespace IXVIRO.GameWorld
{
    public class City
    {
        public byte Country_id { get; private set; }
        public ushort City_id { get; private set; }
        public NameCollection Name { get; private set; }
        public DVector Location { get; private set; }
        public int X { get; private set; }
        public int Y { get; private set; }
        public int Real_population { get; private set; }
        public CityUser User { get; private set; }
        public bool Capital { get; private set; }
        public bool Resort { get; private set; }
        public bool Big { get; private set; }
        public float Height { get; private set; }
        public bool Draw_inverted { get; private set; }

        /// <summary>
        /// With a null scene the city is only read from the stream and returns before the
        /// capital-implies-Big rule, before getting a CityUser or id, and before joining
        /// scene.Cities.
        /// </summary>
        public City(byte country_id, string country_name, Version version, ReadingStream stream, GameScene scene)
        {
            Country_id = country_id;
            SetData(version, stream, country_name);

            if (scene == null)
                return;

            if (Capital)
                Big = true;

            User = new CityUser(this, scene);
            // The id is taken before Add, so it equals the city's index in scene.Cities;
            // CityDestination saves and reloads destinations by this index.
            City_id = (ushort)scene.Cities.Count;
            scene.Cities.Add(this);
        }

        /// <summary>
        /// When the country is unknown or a city user already lies within 0.1 of the location, this
        /// returns before registering, leaving the object with no name, user or place in
        /// scene.Cities.
        /// </summary>
        public City(CityAdd add, GameScene scene)
        {
            Country country = scene.GetCountry(add.Country);
            if (country == null || scene.Chunks.GetClosest<CityUser>(add.Location, 0.1M) != null)
                return;

            Country_id = country.Id;
            SetData(add, country.Name.Original);

            if (Capital)
                Big = true;

            User = new CityUser(this, scene);
            City_id = (ushort)scene.Cities.Count;
            scene.Cities.Add(this);

            User.TrySetRoad(scene.Chunks.GetClosestRoad(Location, 0.01M));
            User.TrySetRail(scene.Chunks.GetClosestRail(Location, 0.01M));
            User.TrySetSea(scene.Chunks.GetClosestStatic<SeaNodeUser>(Location, 0.01M));
        }

        /// <summary>
        /// The user leaves the chunk index before the location changes and rejoins after, so it is
        /// filed under the new position.
        /// </summary>
        public void Reposition(DVector location, GameScene scene)
        {
            scene.Chunks.RemoveUser(User);
            SetLocation(location);
            scene.Chunks.AddUser(User);
        }

        private void SetLocation(DVector location)
        {
            Location = location;
            // X and Y keep the location times 100, truncated toward zero: 12.345 gives 1234 and
            // -1.239 gives -123.
            X = (int)(Location.X * 100);
            Y = (int)(Location.Y * 100);
            Height = GameScene.World_grid.GetHeight(Location);
        }

        public void Edit(string name, bool value)
        {
            if (name == "capital")
                Capital = value;
            else if (name == "resort")
                Resort = value;
            else if (name == "big")
                Big = value;
            else if (name == "draw_inverted")
                Draw_inverted = value;
        }

        public void Edit(CityEdit edit, GameScene scene)
        {
            Country country = scene.GetCountry(edit.Country);
            if (country == null)
                return;

            // Destroy sets City_id to ushort.MaxValue, so the id is kept here and restored,
            // leaving the city at its old index in scene.Cities without appending it again.
            ushort city_id_buffer = City_id;

            Destroy(scene);

            City_id = city_id_buffer;
            Country_id = country.Id;
            SetData((CityAdd)edit, country.Name.Original);
            // SetData placed the city at the add's Location; this moves it to edit.Move, which is
            // the position that stays.
            SetLocation(edit.Move);

            User = new CityUser(this, scene);

            User.TrySetRoad(scene.Chunks.GetClosestRoad(Location, 0.01M));
            User.TrySetRail(scene.Chunks.GetClosestRail(Location, 0.01M));
            User.TrySetSea(scene.Chunks.GetClosestStatic<SeaNodeUser>(Location, 0.01M));
        }

        /// <summary>
        /// The city counts only if its country belongs to the region, it lies in the region's box,
        /// and it lies in no exclusion box; an empty exclusion list excludes nothing.
        /// </summary>
        public bool InRegion(RegionEntity region, Country country)
        {
            if (!region.Contains(country))
                return false;
            if (!InRegion(region.Longitude, region.Latitude))
                return false;

            if (region.Exclusions.Length > 0)
            {
                for (int i = 0; i < region.Exclusions.Length; i++)
                    if (InRegion(region.Exclusions[i].Longitude, region.Exclusions[i].Latitude))
                        return false;
            }

            return true;
        }

        private bool InRegion(DVector longitude, DVector latitude)
        {
            if (Location.X < longitude.X || Location.X > longitude.Y || Location.Y < latitude.X || Location.Y > latitude.Y)
            {
                // A longitude range past 180 wraps. For example, with a range of 170..190, a city
                // at -175 within the latitude range passes because -175 <= 190 - 360 = -170.
                if (longitude.Y > 180 && Location.X <= longitude.Y - 360 && Location.Y >= latitude.X && Location.Y <= latitude.Y)
                    return true;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Takes the name and Draw_inverted from the first city with the same original name, then
        /// has the user refresh its name; with no match nothing changes.
        /// </summary>
        public void GetData(City[] cities)
        {
            for (int i = 0; i < cities.Length; i++)
                if (Name.Original == cities[i].Name.Original)
                {
                    Name = cities[i].Name;
                    User.GetName();
                    Draw_inverted = cities[i].Draw_inverted;
                    return;
                }
        }

        public void OverrideID(ushort id)
        {
            City_id = id;
        }

        public void Destroy(GameScene scene)
        {
            City_id = ushort.MaxValue;
            User.Destroy(scene);
        }

        public override string ToString()
        {
            return Name.GetTranslation("en");
        }

        public Country GetCountry(GameScene scene)
        {
            return scene.Countries[Country_id];
        }

        public override int GetHashCode()
        {
            return City_id.GetHashCode();
        }

        /// <summary>
        /// Country and City_id are not written. On load X and Y are recomputed from Location, but
        /// Height is taken as saved.
        /// </summary>
        public void GetData(SavingStream stream)
        {
            Name.GetData(stream);
            stream += Location;
            stream += Real_population;
            stream += Capital;
            stream += Resort;
            stream += Big;
            stream += Height;
            stream += Draw_inverted;
        }

        /// <summary>
        /// Real_population is not set here, so a new city keeps 0 and an edited one keeps its
        /// previous value.
        /// </summary>
        private void SetData(CityAdd add, string country_name)
        {
            Name = new NameCollection(add.Name, [], country_name + "_");
            SetLocation(add.Location);
            Capital = add.Capital;
            Resort = add.Resort;
            Big = add.Big;
            Draw_inverted = add.Draw_inverted;
        }

        private void SetData(Version version, ReadingStream stream, string country_name)
        {
            // Each version check skips a field that older saves lack, leaving its default; Big
            // stays false before 0.1.2 unless the constructor's capital rule sets it.
            Name = new NameCollection(version, stream, country_name + "_");
            Location = stream;
            X = (int)(Location.X * 100);
            Y = (int)(Location.Y * 100);
            Real_population = stream;
            if (version >= new Version(0, 1, 1))
            {
                Capital = (bool)stream;
                Resort = (bool)stream;
                if (Capital)
                    Resort = false;
            }
            if (version >= new Version(0, 1, 2))
                Big = (bool)stream;
            if (version >= new Version(0, 1, 3))
                Height = (float)stream;
            if (version >= new Version(0, 1, 7))
                Draw_inverted = (bool)stream;
        }
    }
}
