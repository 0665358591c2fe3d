/*
 * Describes a playable region as a set of countries with longitude and latitude ranges, plus named
 * boxes listed as exclusions. Load discards a definition by clearing Name when a region of that
 * name is already loaded (the data is merged into it) or when it lists no country. Longitude
 * ranges may wrap past 180: when the end is below the start, 360 is added to the end, so ranges
 * stay ordered on an extended axis. GetData and SetData stream the scalar fields, then counted
 * country ISO codes, then counted exclusions, in matching order.
 */
using System;
using PriraVio.DefReader;
using PriraVio.Utility;
using JALVOTRO.Engine;
using IXVIRO.GameWorld.Users;

namespace IXVIRO.Data.Entities
{
    public class RegionEntity : ILoadData, INamedData
    {
        /// <summary>
        /// One excluded box within a region; its constructor applies the same wrap rule, e.g.
        /// longitude (170, -170) becomes (170, 190).
        /// </summary>
        public struct Exclusion
        {
            #region Properties
            public string Name { get; private set; }
            public DVector Longitude { get; private set; }
            public DVector Latitude { get; private set; }
            #endregion Properties

            public Exclusion(string name, DVector longitude, DVector latitude)
            {
                Name = name;
                Longitude = longitude;
                Latitude = latitude;
                if (Longitude.Y < Longitude.X)
                    Longitude = new DVector(Longitude.X, Longitude.Y + 360);
            }
        }

        #region Properties
        public int ID { get; set; }
        public string Name { get; private set; }
        public string Translated_name => Localization.GetEntities(Name);
        public CountryLink[] Country { get; private set; }
        public DVector Longitude { get; private set; }
        public DVector Latitude { get; private set; }
        public Exclusion[] Exclusions { get; private set; }
        public int AI_limit { get; private set; }
        #endregion Properties

        public string Saving_section => "PlayRegions";
        public string Type_name => "region";

        public RegionEntity() : base()
        {
        }

        public void Load(DefValueArray definition, GameEngineData data)
        {
            Name = definition.Name;

            var other = data.load_data.Get<RegionEntity>(d => ((INamedData)d).Name == Name);
            if (other != null)
            {
                other.Merge(definition);
                // Name is cleared on this instance once its settings have gone into the existing
                // region.
                Name = null;
                return;
            }

            // A missing "country" gives an empty array, and a region with no countries is
            // discarded by clearing its name.
            Country = CountryLink.Get(definition.GetArray("country", new string[0], true));
            if (Country.Length == 0)
            {
                Name = null;
                return;
            }

            Longitude = GetClampedLongitude(definition.GetDVector("longitude"));
            Latitude = GetClampedLatitude(definition.GetDVector("latitude"));
            // The AI limit defaults to 10 and is clamped to zero or more.
            AI_limit = Math.Clamp(definition.GetInt("ai_limit", 10), 0, int.MaxValue);

            // The definition variable is reused for the "Exclude" child; each of its children
            // becomes one exclusion, with missing longitude defaulting to -180..180 and missing
            // latitude to -90..90.
            definition = definition.GetChild("Exclude");
            if (definition == null || definition.Children.Count == 0)
            {
                // An empty array rather than null, so GetData can always write its length.
                Exclusions = new Exclusion[0];
                return;
            }

            Exclusions = new Exclusion[definition.Children.Count];
            for (int i = 0; i < Exclusions.Length; i++)
                Exclusions[i] = new Exclusion(definition.Children[i].Name,
                        definition.Children[i].GetDVector("longitude", new DVector(-180, 180)),
                        definition.Children[i].GetDVector("latitude", new DVector(-90, 90)));
        }

        public static DVector GetClampedLongitude(DVector longitude)
        {
            // Each end is shifted by 180, reduced modulo 720, shifted back and clamped to
            // -180..540; e.g. 600 becomes (780 % 720) - 180 = -120, while -200 stays negative
            // after the modulo and clamps to -180.
            longitude = new DVector(
                Math.Clamp((longitude.X + 180) % 720 - 180, -180, 180 + 360),
                Math.Clamp((longitude.Y + 180) % 720 - 180, -180, 180 + 360));
            // A wrapping range such as (170, -170) gets 360 added to its end, giving (170, 190).
            if (longitude.Y < longitude.X)
                longitude = new DVector(longitude.X, longitude.Y + 360);
            return longitude;
        }
        public static DVector GetClampedLatitude(DVector latitude)
        {
            latitude = new DVector(
                Math.Clamp(latitude.X, -90, 90),
                Math.Clamp(latitude.Y, -90, 90));
            // Latitude does not wrap, so reversed ends are swapped instead; e.g. (40, -10) becomes
            // (-10, 40).
            if (latitude.Y < latitude.X)
                latitude = new DVector(latitude.Y, latitude.X);
            return latitude;
        }
        /// <summary>
        /// Applies a repeated definition: omitted keys keep their current values, and an Exclude
        /// block with children replaces the whole exclusion list, otherwise the list is left as it
        /// was.
        /// </summary>
        private void Merge(DefValueArray definition)
        {
            if (definition.ContainsValue("country"))
                Country = CountryLink.Get(definition.GetArray("country", null, true));

            Longitude = GetClampedLongitude(definition.GetDVector("longitude", Longitude));
            Latitude = GetClampedLatitude(definition.GetDVector("latitude", Latitude));
            AI_limit = Math.Clamp(definition.GetInt("ai_limit", AI_limit), 0, int.MaxValue);

			definition = definition.GetChild("Exclude");
            if (definition == null || definition.Children.Count == 0)
            {
                return;
            }

			Exclusions = new Exclusion[definition.Children.Count];
            // Unlike Load, no default ranges are passed here for a missing longitude or latitude.
            for (int i = 0; i < Exclusions.Length; i++)
                Exclusions[i] = new Exclusion(definition.Children[i].Name,
                        definition.Children[i].GetDVector("longitude"),
                        definition.Children[i].GetDVector("latitude"));
        }

        public void EndLoad(DefValueArray definition, GameEngineData data)
        {
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Scans the country links and returns true at the first whose Item is this country; false
        /// when the region has no countries.
        /// </summary>
        public bool Contains(GameWorld.Country country)
        {
            int i = 0;
            while (i < Country.Length)
            {
                // The cast to object makes this a reference comparison, bypassing any == overload
                // on the country types.
                if ((object)Country[i].Item == country)
                    return true;
                ++i;
            }
            return false;
        }

        public void GetData(DataSavingHeader header, DataSavingSection section)
        {
            var s = section.S_Stream;

            s += Name;
            s += Longitude;
            s += Latitude;
            s += AI_limit;

            s += Country.Length;
            for (int i = 0; i < Country.Length; i++)
                s += Country[i].ISO;

            // The exclusion count precedes the entries so SetData can size the array.
            s += Exclusions.Length;
            for (int i = 0; i < Exclusions.Length; i++)
            {
                s += Exclusions[i].Name;
                s += Exclusions[i].Longitude;
                s += Exclusions[i].Latitude;
            }
        }
        public void SetData(DataSavingHeader header, DataSavingSection section)
        {
            var r = section.R_Stream;

            Name = (string)r;
            Longitude = (DVector)r;
            Latitude = (DVector)r;
            AI_limit = (int)r;

            Country = new CountryLink[(int)r];
            for (int i = 0; i < Country.Length; i++)
                Country[i] = new CountryLink((string)r);

            Exclusions = new Exclusion[(int)r];
            for (int i = 0; i < Exclusions.Length; i++)
                Exclusions[i] = new Exclusion((string)r, (DVector)r, (DVector)r);
        }
    }
}
