/*
 * Holds a country's cities, events, buff, save data and its monthly dominant company.
 * GetCapitalsAndResorts keeps byte index lists of capital, resort and big cities, and must run
 * again whenever Cities is replaced, as the constructor and ValidateCities do. NextMonth weighs
 * each city's dominant company by that city's level to pick the country's dominant company. Static
 * data is written by GetData and read back by the private SetData. The separate session methods
 * store only Dominated and companies.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using JALVOTRO.Engine;
using System.IO.Compression;

namespace IXVIRO.GameWorld
{
    public class Country
    {
        public PriraVio.Utility.ItemFactor<Microsoft.Xna.Framework.Color>[] colors;
        public int companies = 0;

        /// <summary>
        /// Index lists into Cities, rebuilt by GetCapitalsAndResorts; each city appears in at most
        /// one of them.
        /// </summary>
        private byte[] capitals = null;
        private byte[] resorts = null;
        private byte[] big = null;

        public byte Id { get; private set; }

        public NameCollection Name { get; private set; }
        public string ISO3166_1 { get; private set; }
        public PriraVio.Utility.DVector Location { get; private set; }

        public City[] Cities { get; private set; }

        public EventEntity[] Events { get; private set; }

        public CountryBuff Buff { get; private set; }

        public ushort Dominated { get; private set; }

        public bool Left_hand_traffic { get; private set; }

        public int Capitals
        {
            get => capitals.Length;
        }

        public int Resorts => resorts.Length;

        public int Big => big.Length;

        /// <summary>
        /// SetData must run before GetCapitalsAndResorts because the index lists are built from the
        /// loaded Cities.
        /// </summary>
        public Country(byte id, PriraVio.Utility.Version version, JALVOTRO.Utility.ReadingStream stream, GameScene scene)
        {
            Events = new EventEntity[0];

            Id = id;

            SetData(version, stream, scene);

            GetCapitalsAndResorts();
        }

        /// <summary>
        /// Exact match on the untranslated name; returns null if no city matches.
        /// </summary>
        public City GetCity(string name)
        {
            for (int i = 0; i < Cities.Length; i++)
            {
                if (Cities[i].Name.Original == name)
                {
                    return Cities[i];
                }
            }

            return null;
        }

        /// <summary>
        /// True if any city has a level above 0, or if this country is in the region chosen in the
        /// scene settings.
        /// </summary>
        public bool HasVisibleCities(GameScene scene)
        {
            for (int i = 0; i < Cities.Length; i++)
            {
                if (Cities[i].User.Level > 0)
                {
                    return true;
                }
            }

            var selected = scene.Settings.Region;

            if (selected != null && selected.Contains(this))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the name, traffic side and per-city data from the first country with the same ISO
        /// code, and does nothing if none matches.
        /// </summary>
        public void GetData(Country[] countries)
        {
            for (int i = 0; i < countries.Length; i++)
            {
                if (countries[i].ISO3166_1 == ISO3166_1)
                {
                    Name = countries[i].Name;
                    Left_hand_traffic = countries[i].Left_hand_traffic;

                    for (int o = 0; o < Cities.Length; o++)
                    {
                        Cities[o].GetData(countries[i].Cities);
                    }

                    return;
                }
            }
        }

        public void SetBuff(CountryBuff buff)
        {
            Buff = buff;

            // A Demand_price buff raises every destination whose demand price is below Percent
            // times 100 up to that value. Example: Percent 0.8 raises prices under 80 to 80. Other
            // buff types and null are only stored.
            if (Buff != null && buff.Buff == CountryBuff.BuffType.Demand_price)
            {
                for (int i = 0; i < Cities.Length; i++)
                {
                    var user = Cities[i].User;

                    if (user.Destinations != null)
                    {
                        for (int o = 0; o < user.Destinations.Items.Count; o++)
                        {
                            if (user.Destinations.Items[o].Demand_price < Buff.Percent * 100m)
                            {
                                user.Destinations.Items[o].OverridePrice((byte)(Buff.Percent * 100m));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new array one element longer on each call.
        /// </summary>
        public void AddEvent(EventEntity item)
        {
            var data = new EventEntity[Events.Length + 1];
            Events.CopyTo(data, 0);
            data[Events.Length] = item;
            Events = data;
        }

        /// <summary>
        /// Compares only the first city of each country. It returns true if any route from ours has
        /// the other's first city in its instructions. Otherwise it looks for a destination entry
        /// in either direction. The result is false only when such an entry exists and its Percent
        /// is 0 or below; with no entry at all it returns true.
        /// </summary>
        public bool ConnectedTo(Country country)
        {
            var me = GetFirstCity();
            var you = country.GetFirstCity();

            for (int i = 0; i < me.Routes.Count; i++)
            {
                if (me.Routes[i].Instructions.Contains(you))
                {
                    return true;
                }
            }

            CityDestination destination = null;

            for (int i = 0; i < me.Destinations.Items.Count; i++)
            {
                if (me.Destinations.Items[i].Destination.User == you)
                {
                    destination = me.Destinations.Items[i];
                    break;
                }
            }

            if (destination == null)
            {
                for (int i = 0; i < you.Destinations.Items.Count; i++)
                {
                    if (you.Destinations.Items[i].Destination.User == me)
                    {
                        destination = you.Destinations.Items[i];
                        break;
                    }
                }
            }

            if (destination == null || destination.Percent > decimal.Zero)
            {
                return true;
            }

            return false;
        }

        public string GetNameWithFlag()
        {
            // Prefixes the translated name with an inline icon tag built from the ISO code.
            return $"<!cicon_" + ISO3166_1 + ":28> " + Name.GetTranslation(Localization.Language);
        }

        #region overrides

        public override string ToString()
        {
            return Name.GetTranslation("en");
        }
        #endregion

        /// <summary>
        /// Prefers the first capital; otherwise uses city 0, so at least one city is required.
        /// </summary>
        public CityUser GetFirstCity()
        {
            if(Capitals > 0)
            {
                return Cities[capitals[0]].User;
            }

            return Cities[0].User;
        }

        public City GetCapital(int id)
        {
            return Cities[capitals[id]];
        }

        public City GetResort(int id)
        {
            return Cities[resorts[id]];
        }

        public City GetBig(int id)
        {
            return Cities[big[id]];
        }

        /// <summary>
        /// With a scene, rebuilds the list from every scene city whose Country_id matches. Without
        /// one, keeps only cities whose City_id is below ushort.MaxValue. Positions may change
        /// either way, so the index lists are rebuilt.
        /// </summary>
        public void ValidateCities(GameScene scene = null)
        {
            var cities = new PriraVio.Utility.GrowArray<City>(Cities.Length);

            if (scene != null)
            {
                for (int i = 0; i < scene.Cities.Count; i++)
                {
                    if (scene.Cities[i].Country_id == Id)
                    {
                        cities.Add(scene.Cities[i]);
                    }
                }
            }
            else
            {
                for (int i = 0; i < Cities.Length; i++)
                {
                    if (Cities[i].City_id < ushort.MaxValue)
                    {
                        cities.Add(Cities[i]);
                    }
                }
            }

            Cities = cities.ToArrayOrSelf();

            GetCapitalsAndResorts();
        }

        /// <summary>
        /// Gives this country's cities consecutive ids starting at offset and stores them in
        /// scene.Cities at those slots. The offset is advanced by ref so the next country continues
        /// the numbering. Example: offset 10 with 3 cities gives ids 10, 11 and 12 and leaves
        /// offset at 13.
        /// </summary>
        public void RepositionCities(GameScene scene, ref ushort offset)
        {
            for (int i = 0; i < Cities.Length; i++)
            {
                scene.Cities[offset] = Cities[i];
                Cities[i].OverrideID(offset);
                offset++;
            }
        }

        #region private

        private void GetCapitalsAndResorts()
        {
            var caps = new PriraVio.Utility.GrowArray<byte>(2);
            var reso = new PriraVio.Utility.GrowArray<byte>(2);
            var _big = new PriraVio.Utility.GrowArray<byte>(1);

            // The else-if chain gives a capital precedence over resort and resort over big, so
            // each city lands in one list at most.
            for (int i = 0; i < Cities.Length; i++)
            {
                if (Cities[i].Capital)
                {
                    caps.Add((byte)i);
                }
                else if (Cities[i].Resort)
                {
                    reso.Add((byte)i);
                }
                else if (Cities[i].Big)
                {
                    _big.Add((byte)i);
                }
            }

            capitals = caps.ToArray();
            resorts = reso.ToArray();
            big = _big.ToArray();
        }

        /// <summary>
        /// Sort predicate comparing cities per company slot with integer division. The +1 keeps the
        /// divisor above zero. Example: 10 cities and 2 companies gives 10 / 5 = 2.
        /// </summary>
        public static bool SortByUsage(Country a, Country b)
        {
            return (a.Cities.Length / (a.companies * 2 + 1)) > ((b.Cities.Length / (b.companies * 2 + 1)));
        }

        public int GetLevel()
        {
            int result = 0;

            for (int i = 0; i < Cities.Length; i++)
            {
                result += Cities[i].User.Level;
            }

            return result;
        }

        public void OverrideDominated(ushort id)
        {
            Dominated = id;
        }

        /// <summary>
        /// The buffer is supplied and reused by the caller and is cleared here first. Each city
        /// whose own dominant company is set adds its level to that company. The leader after
        /// sorting wins, unless the top two are equal, in which case Dominated stays 65535.
        /// Example: cities led by A (level 3), B (2) and A (1) give A 4 and B 2, so A dominates.
        /// </summary>
        public void NextMonth(PriraVio.Utility.GrowArray<CompanyTrust.TrustItem> buffer)
        {
            Dominated = 65535;

            if (Cities.Length == 0)
            {
                return;
            }

            buffer.Clear();

            // process all items and create trust index
            for (int i = 0; i < Cities.Length; i++)
            {
                if (Cities[i].User.Trust.Dominated != 65535)
                {
                    AddTrust(Cities[i].User.Trust.Dominated, Cities[i].User.Level, buffer);
                }
            }

            if (buffer.Count == 0)
            {
                return;
            }

            // sort items
            if (buffer.Count > 1)
            {
                buffer.Sort((a, b) => a.trust > b.trust);
            }

            Dominated = buffer[0].Company;

            if (buffer.Count > 1 && buffer[1].trust == buffer[0].trust)
            {
                Dominated = 65535;
            }
        }

        /// <summary>
        /// Accumulates a level into the buffer entry for the company, appending an entry on first
        /// sight.
        /// </summary>
        static void AddTrust(ushort company, int level, PriraVio.Utility.GrowArray<CompanyTrust.TrustItem> buffer)
        {
            for (int i = 0; i < buffer.Count; i++)
            {
                if (buffer[i].Company == company)
                {
                    buffer.Items[i].trust += level;
                    return;
                }
            }

            buffer.Add(new CompanyTrust.TrustItem(company, level));
        }

        public int GetVisibleCities()
        {
            int value = 0;

            for (int i = 0; i < Cities.Length; i++)
            {
                if (Cities[i].User.Level > 0)
                {
                    value++;
                }
            }

            return value;
        }

        /// <summary>
        /// Percentage of all cities relative to visible ones. Example: 20 cities with 5 visible
        /// gives 400.
        /// </summary>
        private int GetVisibleCityDelta()
        {
            return (100 * Cities.Length) / GetVisibleCities();
        }

        /// <summary>
        /// True when a has revealed a smaller share of its cities than b.
        /// </summary>
        public static bool CountryDiscoverSmaller(Country a, Country b)
        {
            return a.GetVisibleCityDelta() > b.GetVisibleCityDelta();
        }

        /// <summary>
        /// Per-company multiplier held only in memory; trust_factors is recreated in SetData and
        /// SetSessionData and is never written to the stream.
        /// </summary>
        struct TrustFactor
        {
            public ushort company; 
            public decimal trust;
        }

        PriraVio.Utility.GrowArray<TrustFactor> trust_factors;

        /// <summary>
        /// Factors start at 1 and amounts are added, not multiplied. An entry returning to exactly
        /// 1 is removed. Example: +0.2 gives 1.2, then -0.2 gives 1.0 and removes the entry.
        /// </summary>
        public void ChangeTrust(ushort company, decimal amount)
        {
            for (int i = 0; i < trust_factors.Count; i++)
            {
                if (trust_factors.Items[i].company == company)
                {
                    trust_factors.Items[i].trust += amount;

                    if (trust_factors.Items[i].trust == decimal.One)
                    {
                        trust_factors.RemoveAt(i);
                    }

                    return;
                }
            }

            trust_factors.Add(new TrustFactor() { company = company, trust = decimal.One + amount });
        }

        /// <summary>
        /// Companies without an entry get the neutral factor 1.
        /// </summary>
        public decimal GetTrust(ushort company)
        {
            for (int i = 0; i < trust_factors.Count; i++)
            {
                if (trust_factors.Items[i].company == company)
                {
                    return trust_factors.Items[i].trust;
                }
            }

            return decimal.One;
        }

        #endregion

        /// <summary>
        /// Field order must mirror SetData: name, location, ISO code, traffic side, city count,
        /// then each city.
        /// </summary>
        public void GetData(JALVOTRO.Utility.SavingStream stream)
        {
            Name.GetData(stream);
            stream += Location;
            stream += ISO3166_1;
            stream += Left_hand_traffic;
            stream += Cities.Length;

            for (int i = 0; i < Cities.Length; i++)
            {
                Cities[i].GetData(stream);
            }
        }

        private void SetData(PriraVio.Utility.Version version, JALVOTRO.Utility.ReadingStream stream, GameScene scene)
        {
            trust_factors = new PriraVio.Utility.GrowArray<TrustFactor>(8);
            Name = new NameCollection(version, stream, "c_");
            Location = (PriraVio.Utility.DVector)stream;
            ISO3166_1 = (string)stream;

            // Data older than 0.1.6 has no traffic side field, so it is not read and keeps its
            // default.
            if (version >= new PriraVio.Utility.Version(0, 1, 6))
            {
                Left_hand_traffic = (bool)stream;
            }

            Cities = new City[(int)stream];

            for (int i = 0; i < Cities.Length; i++)
            {
                Cities[i] = new City(Id, Name.Original, version, stream, scene);
            }

            Dominated = 65535;
        }

        public void GetSessionData(SavingHeader header, JALVOTRO.Utility.SavingStream stream)
        {
            stream += Dominated;
            stream += companies;
        }

        /// <summary>
        /// Sessions saved before 0.2.0 hold no country fields, so nothing is read, Dominated is
        /// reset and companies is left as it was.
        /// </summary>
        public void SetSessionData(SavingHeader header, JALVOTRO.Utility.ReadingStream stream, GameScene scene)
        {
            trust_factors = new PriraVio.Utility.GrowArray<TrustFactor>(8);

            if (header.Version_game < new PriraVio.Utility.Version(0, 2, 0))
            {
                Dominated = ushort.MaxValue;
                return;
            }

            Dominated = (ushort)stream;
            companies = (int)stream;
        }
    }
}
