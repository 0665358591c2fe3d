/*
 * Describes a country bonus of one BuffType, with its percent, an extra value and the countries it
 * is attached to. AddMore and Redefine pick countries from the scene by scanning from a random
 * start and testing each with Valid against the buff type's rules. For each chosen country they
 * resolve the link and call SetBuff on it. GetDescription fills the buff's localized text from
 * these values. Two pairs of GetData and SetData save and restore the fields in matching order,
 * one through a data section and one through a plain stream.
 */
using IXVIRO.GameWorld;
using IXVIRO.UI;
using JALVOTRO.Engine;
using PriraVio.DefReader;
using PriraVio.IO;
using PriraVio.Utility;

namespace IXVIRO.Data.Entities
{
    public class CountryBuff : ILoadData, INamedData
    {
        public int ID { get; set; }
        public string Name { get; private set; }
        public CountryLink[] Country { get; private set; }
        public decimal Percent { get; private set; }
        public int Other { get; private set; }
        public BuffType Buff { get; private set; }
        /// <summary>
        /// Upper bound that Valid applies to a country's city count; the definition default of
        /// int.MaxValue sets no bound.
        /// </summary>
        public int Max_cities { get; private set; }

        //

        public string Translated_name => Localization.GetCity(Name);

        //

        public string Saving_section => "CountryBuffs";
        public string Type_name => "buff";

        //

        public CountryBuff()
        {
        }

        public CountryBuff(SavingHeader header, ReadingStream stream)
        {
            SetData(header, stream);
        }

        /// <summary>
        /// Copies get new links built from the ISO codes only, so their Item is null until Get is
        /// called on them, and no link is shared with the source.
        /// </summary>
        public CountryBuff(CountryBuff copy)
        {
            Name = copy.Name;
            Country = new CountryLink[copy.Country.Length];
            for (int i = 0; i < Country.Length; i++)
            {
                Country[i] = new CountryLink(copy.Country[i].ISO);
            }
            Percent = copy.Percent;
            Other = copy.Other;
            Buff = copy.Buff;
            Max_cities = copy.Max_cities;
        }

        public void Load(DefValueArray definition, GameEngineData data)
        {
            Name = definition.Name;
            Country = CountryLink.Get(definition.GetArray("country", null, true));
            Percent = definition.GetDecimal("percent", 0);
            Other = definition.GetInt("other", 0);
            Buff = (BuffType)definition.GetEnum("buff", BuffType.None, typeof(BuffType));
            Max_cities = definition.GetInt("max_cities", int.MaxValue);
        }

        public void EndLoad(DefValueArray definition, GameEngineData data)
        {
        }

        public void Dispose()
        {
        }

        //

        public string GetDescription()
        {
            string info = Localization.GetInfo(Name);
            // {range} takes Other as a distance and is filled only for Long_haul; {countries} is
            // filled only for Family.
            info = info.Replace("{percent}", StrConversions.PercentChange((float)Percent));
            if (Buff == BuffType.Long_haul)
            {
                info = info.Replace("{range}", StrConversions.GetDistance(Other));
            }
            else if (Buff == BuffType.Family)
            {
                string list = "";
                for (int i = 0; i < Country.Length; i++)
                {
                    // Builds a markup entry per country from its ISO code and translated name,
                    // separated by "/ ". Codes FR and DE give "<!cl:country_FR:name>/
                    // <!cl:country_DE:name>". Every link must already be resolved.
                    list += "<!cl:country_" + Country[i].ISO + ":" + Country[i].Item.Name.GetTranslation(Localization.Language) + ">";
                    if (i < Country.Length - 1)
                    {
                        list += "/ ";
                    }
                }
                info = info.Replace("{countries}", list);
            }
            return info;
        }

        public bool AddMore(GameScene scene, CHash16Bit random, bool special = false)
        {
            // Scanning wraps around from a random start, so each country is tried once: with 5
            // countries and start 3, the order is 3, 4, 0, 1, 2. The new country is tested as slot
            // Country.Length, and the method returns false when none passes.
            int start = random.NextInt() % scene.Countries.Length;
            for (int i = 0; i < scene.Countries.Length; i++)
            {
                Country selected = scene.Countries[(i + start) % scene.Countries.Length];
                if (Valid(selected, Country.Length, special))
                {
                    CountryLink[] array = new CountryLink[Country.Length + 1];
                    Country.CopyTo(array, 0);
                    array[Country.Length] = new CountryLink(selected.ISO3166_1);
                    array[Country.Length].Get(scene, true);
                    array[Country.Length].Item.SetBuff(this);
                    Country = array;
                    return true;
                }
            }
            return false;
        }

        public void Redefine(GameScene scene, CHash16Bit random, bool special = false)
        {
            // Each slot is picked again in order. Slot i is tested with id i, so for Family it is
            // checked against slots 0 to i-1 as chosen earlier in this same call.
            for (int i = 0; i < Country.Length; i++)
            {
                bool success = false;
                int start = random.NextInt() % scene.Countries.Length;
                for (int j = 0; j < scene.Countries.Length; j++)
                {
                    Country selected = scene.Countries[(j + start) % scene.Countries.Length];
                    if (Valid(selected, i, special))
                    {
                        success = true;
                        Country[i] = new CountryLink(selected.ISO3166_1);
                        Country[i].Get(scene, true);
                        Country[i].Item.SetBuff(this);
                        break;
                    }
                }
                if (!success)
                {
                    // A failed slot cuts the list there. Losing slot 0, or slot 1 of a Family
                    // buff, empties the list; otherwise the first i slots are kept, so three slots
                    // with slot 2 failing leave two.
                    if (i == 0 || (Buff == BuffType.Family && i == 1))
                    {
                        // Delete
                        Country = [];
                        return;
                    }
                    CountryLink[] array = new CountryLink[i];
                    for (int j = 0; j < i; j++)
                    {
                        array[j] = Country[j];
                    }
                    Country = array;
                    return;
                }
            }
        }

        private bool Valid(Country country, int id, bool special)
        {
            // Any country with too many cities or an existing buff is rejected; special skips only
            // the type rules that follow.
            if (country.Cities.Length > Max_cities || country.Buff is not null)
            {
                return false;
            }
            if (special)
            {
                return true;
            }
            // Local_stock needs a vehicle company whose country code equals this country's.
            if (Buff == BuffType.Local_stock)
            {
                for (int i = 0; i < MainData.Vehicle_companies.Length; i++)
                {
                    if (MainData.Vehicle_companies[i].Country.ISO == country.ISO3166_1)
                    {
                        return true;
                    }
                }
                return false;
            }
            if (Buff == BuffType.Road_speed || Buff == BuffType.Road_costs)
            {
                int connected = 0;
                for (int i = 0; i < country.Cities.Length; i++)
                {
                    if (country.Cities[i].User.Road is not null)
                    {
                        connected++;
                    }
                }
                // Needs at least three cities whose user has a road; two connected cities are not
                // enough.
                return connected > 2;
            }
            if (Buff == BuffType.Rail_costs)
            {
                int connected = 0;
                for (int i = 0; i < country.Cities.Length; i++)
                {
                    if (country.Cities[i].User.Rail is not null)
                    {
                        connected++;
                    }
                }
                return connected > 2;
            }
            // Long_haul needs some pair of the country's cities that are farther apart than Other.
            // Pairs are compared until one qualifies, so the work grows with the square of the
            // city count.
            if (Buff == BuffType.Long_haul)
            {
                for (int i = 0; i < country.Cities.Length; i++)
                {
                    for (int j = i + 1; j < country.Cities.Length; j++)
                    {
                        if (GameScene.GetDistance(country.Cities[i].Location, country.Cities[j].Location) > Other)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            if (Buff == BuffType.Family)
            {
                // The first Family country needs four or more cities; each later one must be a
                // destination country of some city in an earlier slot.
                if (id == 0)
                {
                    return country.Cities.Length > 3;
                }
                for (int i = 0; i < id; i++)
                {
                    for (int j = 0; j < Country[i].Item.Cities.Length; j++)
                    {
                        if (Country[i].Item.Cities[j].User.Destinations is not null)
                        {
                            for (int k = 0; k < Country[i].Item.Cities[j].User.Destinations.Items.Count; k++)
                            {
                                if (Country[i].Item.Cities[j].User.Destinations.Items[k].Destination.Country_id == country.Id)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
                return false;
            }
            // Buff types without a rule, including None, accept any country that passed the first
            // check.
            return true;
        }

        //

        public void GetData(DataSavingHeader header, DataSavingSection section)
        {
            // Writes Max_cities between Buff and Other; the SetData overload for a data section
            // reads back in this same order.
            JALVOTRO.Utility.SavingStream stream = section.S_Stream;
            stream += Name;
            stream += Percent;
            stream += (byte)Buff;
            stream += Max_cities;
            stream += Other;
            stream += Country.Length;
            for (int i = 0; i < Country.Length; i++)
            {
                stream += Country[i].ISO;
            }
        }
        /// <summary>
        /// Writes the same fields as the section overload except Max_cities, so a buff read back
        /// through the matching SetData keeps whatever Max_cities it already had.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += Name;
            stream += Percent;
            stream += (byte)Buff;
            stream += Other;
            stream += Country.Length;
            for (int i = 0; i < Country.Length; i++)
            {
                stream += Country[i].ISO;
            }
        }
        //

        public void SetData(DataSavingHeader header, DataSavingSection section)
        {
            JALVOTRO.Utility.ReadingStream stream = section.R_Stream;
            Name = stream;
            Percent = stream;
            // Buff is stored as a single byte, which holds every BuffType value from 0 to 11.
            Buff = (BuffType)(byte)stream;
            Max_cities = stream;
            Other = stream;
            Country = new CountryLink[stream];
            for (int i = 0; i < Country.Length; i++)
            {
                Country[i] = new CountryLink((string)stream);
            }
        }
        public void SetData(SavingHeader header, ReadingStream stream)
        {
            Name = stream;
            Percent = stream;
            Buff = (BuffType)(byte)stream;
            // Saves from game versions before the one checked here carry no Other value, so for
            // them Other keeps its current value.
            if (header.Version_game >= new PriraVio.Utility.Version(1, 0, 18))
            {
                Other = stream;
            }
            Country = new CountryLink[stream];
            for (int i = 0; i < Country.Length; i++)
            {
                Country[i] = new CountryLink((string)stream);
            }
        }

        //

        public enum BuffType
        {
            None =              0,
            Road_vehicles =     1,
            Local_stock =       2,
            Extra_profits =     3,
            Road_speed =        4,
            Train_capacity =    5,
            Rail_costs =        6,
            Long_haul =         7,
            Infrastructure =    8,
            Road_costs =        9,
            Demand_price =      10,
            Family =            11,
        }
    }
}
