/*
 * Describes one computer company. Load reads its country code, think-step count, two colours and a
 * list of vehicle references, and EndLoad then calls Load on each reference with the engine data.
 * The country link is resolved elsewhere, so Valid returns false until the link points at a
 * country with at least one city. GetData and SetData store the country as its code and the
 * vehicles as entity names, and rebuild new links and references from them.
 */
using JALVOTRO.Engine;
using IXVIRO.GameWorld;
using PriraVio.DefReader;
using JALVOTRO.Utility;
using IXVIRO.GameWorld.Users;
using Microsoft.Xna.Framework;

namespace IXVIRO.Data.Entities
{
    public class CompanyEntity : ILoadData, INamedData, GameWorld.ICompanyInfo
    {
        public int ID { get; set; }
        public string Name { get; private set; }
        public CountryLink Country { get; private set; }
        public int Think_steps { get; private set; }
        public Color Color_main { get; private set; }
        public Color Color_secondary { get; private set; }
        public EntityReference<VehicleCompanyEntity>[] Vehicles { get; private set; }

        //

        public int Logo => 0;
        public string Saving_section => "Companies";
        public string Type_name => "company";
        public string Translated_name => Localization.GetEntities(Name);
        /// <summary>
        /// Code that uses the entity through ICompanyInfo sees the translated name, while the
        /// public Name stays the raw definition name that is saved.
        /// </summary>
        string ICompanyInfo.Name => Translated_name;

        //

        public CompanyEntity()
        {
        }

        public void Load(DefValueArray definition, GameEngineData data)
        {
            Name = definition.Name;
            Country = new CountryLink(definition);
            // Defaults apply when keys are missing: 10 think steps, a white main colour and a
            // black secondary colour; the country defaults to "US" inside CountryLink.
            Think_steps = definition.GetInt("think_steps", 10);
            Color_main = definition.GetColor("color_main", Color.White);
            Color_secondary = definition.GetColor("color_secondary", Color.Black);
            Vehicles = EntityReference<VehicleCompanyEntity>.Get(definition.GetChild("Vehicles"));
        }

        public void EndLoad(DefValueArray definition, GameEngineData data)
        {
            for (int i = 0; i < Vehicles.Length; i++)
            {
                Vehicles[i].Load(data);
            }
        }

        public void Dispose()
        {
        }

        //

        public bool Valid(Session session)
        {
            return Country.Item is not null && Country.Item.Cities.Length > 0;
        }

        public Country GetCountry(GameScene scene)
        {
            return Country.Item;
        }

        //

        public void GetData(DataSavingHeader header, DataSavingSection section)
        {
            SavingStream stream = section.S_Stream;
            stream += Name;
            stream += Country.ISO;
            stream += Color_main;
            stream += Color_secondary;
            stream += Think_steps;
            stream += Vehicles.Length;
            for (int i = 0; i < Vehicles.Length; i++)
            {
                // Every reference must have its Entity set here, because only the entity's name is
                // written and SetData rebuilds each reference from that name.
                stream += Vehicles[i].Entity.Name;
            }
        }
        public void SetData(DataSavingHeader header, DataSavingSection section)
        {
            ReadingStream stream = section.R_Stream;
            Name = stream;
            Country = new CountryLink((string)stream);
            Color_main = stream;
            Color_secondary = stream;
            Think_steps = stream;
            Vehicles = new EntityReference<VehicleCompanyEntity>[stream];
            for (int i = 0; i < Vehicles.Length; i++)
            {
                Vehicles[i] = new EntityReference<VehicleCompanyEntity>((string)stream);
            }
        }
    }
}
