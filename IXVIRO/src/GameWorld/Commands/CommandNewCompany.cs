/*
 * Creates a company of a given type in the country of a given city, optionally with cheats, by
 * passing these values and the city's user to Session.CreateACompany. The stored company index is
 * used for ordering and duplicate matching.
 */
using JALVOTRO.Utility;
using PriraVio.Utility;

namespace IXVIRO.GameWorld.Commands
{
    public class CommandNewCompany : ICommand
    {
        #region -- Parameters --
        public byte ID => 10;

        public ushort Company { get; private set; }

        public ushort City { get; private set; }

        public CompanyGenerated.CompanyType Company_type { get; private set; }

        public bool Cheats { get; private set; }    


        public int Sort_id => -Company; // company always first
        #endregion

        #region -- Init --

        public CommandNewCompany(ushort company, ushort city, CompanyGenerated.CompanyType type, bool cheats = false)
        {
            Company = company;

            City = city;

            Company_type = type;

            Cheats = cheats;
        }

        public CommandNewCompany(SavingHeader header, ReadingStream stream, GameScene scene) => SetData(header, stream, scene);
        #endregion

        #region -- Methods --

        public void Apply(GameScene scene)
        {
            var company = scene.Session.Companies[Company];

            var city = scene.Cities[City];

            scene.Session.CreateACompany(city.GetCountry(scene), Company_type, Cheats, city.User);
        }

        /// <summary>
        /// Two orders with the same company index count as duplicates.
        /// </summary>
        public bool Same(ICommand command) => ((CommandNewCompany)command).Company == Company;

        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += ID;
            stream += Company;
            stream += City;
            // The type enum is written as one byte, and SetData casts it back the same way, so its
            // values must fit in a byte.
            stream += (byte)Company_type;
            stream += Cheats;
        }

        public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            Company = stream;
            City = stream;
            Company_type = (CompanyGenerated.CompanyType)(byte)stream;
            Cheats = stream;
        }
        #endregion
    }
}
