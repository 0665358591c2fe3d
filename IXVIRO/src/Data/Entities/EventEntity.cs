/*
 * Holds one event definition, filled from a definition block by Load and written to or read from a
 * save section by GetData and SetData in one fixed field sequence. Translated_name and Description
 * are looked up through Localization each time they are read, so only the raw keys are kept and
 * saved. Country is saved as a count followed by one ISO string per link, and it is rebuilt as new
 * CountryLink objects when read back.
 */
using System.Text;
using PriraVio.DefReader;
using JALVOTRO.Engine;

namespace IXVIRO.Data.Entities
{
    public class EventEntity : ILoadData, INamedData
    {
        /// <summary>
        /// Raw localization key; the public Description property passes it through Localization on
        /// every read.
        /// </summary>
        string description;
        #region Properties
        public int ID { get; set; }
        public string Name { get; private set; }
        public string Translated_name => Localization.GetEvents(Name);
        public bool Important { get; private set; }
        public CountryLink[] Country { get; private set; }
        public string City { get; private set; }
        public byte Month { get; private set; }
        public ushort Year { get; private set; }
        public int Tourism { get; private set; }
        public string Description => Localization.GetEvents(description);
        #endregion Properties

        public string Saving_section => "Events";
        public string Type_name => "event";

        public EventEntity()
        {
        }

        public void Load(DefValueArray definition, GameEngineData data)
        {
            Name = definition.Name;
            // When the definition has no "description" entry, the key falls back to the name plus
            // "_info", e.g. an event named "expo" uses "expo_info".
            description = definition.GetString("description", Name + "_info");
            Country = CountryLink.Get(definition.GetArray("country", null, true));
            Year = (ushort)definition.GetInt("year");
            // Month defaults to 1 when the definition omits it; year and tourism use the reader's
            // own default.
            Month = (byte)definition.GetInt("month", 1);
            Tourism = definition.GetInt("tourism");
            City = definition.GetString("city");
            Important = definition.GetBool("important");
        }
        public void EndLoad(DefValueArray definition, GameEngineData data)
        {
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Field order here must match SetData exactly, since the stream carries no field tags.
        /// </summary>
        public void GetData(DataSavingHeader header, DataSavingSection section)
        {
            var s = section.S_Stream;
            s += Name;
            s += description;
            s += Month;
            s += Tourism;
            s += Year;
            s += City;
            s += Important;
            // The length goes first so SetData knows how many ISO strings follow.
            s += Country.Length;
            for (int i = 0; i < Country.Length; i++)
                s += Country[i].ISO;
        }
        public void SetData(DataSavingHeader header, DataSavingSection section)
        {
            var r = section.R_Stream;
            Name = (string)r;
            description = (string)r;
            Month = (byte)r;
            Tourism = (int)r;
            Year = (ushort)r;
            City = (string)r;
            Important = (bool)r;
            // Reads the count written by GetData, sizes the array, then reads that many ISO
            // strings into new links.
            Country = new CountryLink[(int)r];
            for (int i = 0; i < Country.Length; i++)
                Country[i] = new CountryLink((string)r);
        }
    }
}
