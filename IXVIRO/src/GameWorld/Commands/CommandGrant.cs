/*
 * Gives a company a grant of the stored amount. When that company is the player, the amount is
 * also added to the "grants" counter in both the scene and the global statistics.
 */
using JALVOTRO.Utility;

namespace IXVIRO.GameWorld.Commands
{
    public class CommandGrant : ICommand
    {
        #region -- Parameters --
        public byte ID => 9;

        public ushort Company { get; private set; }

        public long Amount { get; private set; }

        /// <summary>
        /// Grant commands should be extremely rare.
        /// </summary>
        public int Sort_id => -Company;
        #endregion

        #region -- Init --

        public CommandGrant(ushort company, long amount)
        {
            Company = company;
            Amount = amount;
        }

        public CommandGrant(SavingHeader header, ReadingStream stream, GameScene scene) => SetData(header, stream, scene);
        #endregion

        #region -- Methods --

        public void Apply(GameScene scene)
        {
            // No sign or range check is made here; the amount goes straight to AddGrant and the
            // counters.
            scene.Session.Companies[Company].AddGrant(Amount);

            if (Company == scene.Session.Player)
            {
                scene.Statistics.ChangeLongCounter("grants", Amount);
                Main.Statistics.ChangeLongCounter("grants", Amount);
            }
        }

        public bool Same(ICommand command) => false; // there should not be two grant commands

        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += ID;
            stream += Company;
            stream += Amount;
        }

        public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            // Reads the company and then the amount, matching GetData after its ID byte.
            Company = stream;
            Amount = stream;
        }
        #endregion
    }
}
