using JALVOTRO.Utility;

namespace IXVIRO.GameWorld.Commands
{
    /// <summary>
    /// Command of one player buying out another or liquidate
    /// </summary>
    public class CommandBuyout : ICommand
    {
        /// <summary>
        /// Index of command type
        /// </summary>
        public byte ID => 14;
        /// <summary>
        /// Index of faction to whom the command belongs
        /// </summary>
        public ushort Company
        {
            get;
            private set;
        }
        /// <summary>
        /// Index of target faction
        /// </summary>
        public ushort Target
        {
            get;
            private set;
        }
        /// <summary>
        /// Is it a liquidation
        /// </summary>
        public bool Liquidate
        {
            get;
            private set;
        }
        /// <summary>
        /// Sorting id
        /// </summary>
        public int Sort_id => 1000000 + Company + Target;
        /// <summary>
        /// Creates command of faction with given index buying out or liquidating the target faction
        /// </summary>
        public CommandBuyout(ushort company, ushort target, bool liquidate = false)
        {
            Company = company;
            Target = target;
            Liquidate = liquidate;
        }
        /// <summary>
        /// Creates new command from given saved data
        /// </summary>
        public CommandBuyout(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            SetData(header, stream, scene);
        }
        /// <summary>
        /// Apply command to given starting state
        /// </summary>
        public void Apply(GameScene scene)
        {
            Company cmp = scene.Session.Companies[Company];
            Company buyout = scene.Session.Companies[Target];
            // Only a company that already owns the target can buy it out, unless the buyer is
            // cheating.
            if (!cmp.Cheats && !buyout.IsOwner(cmp, scene))
                return;
            cmp.Buyout(buyout, scene, Liquidate);
            // Trust data is flagged for cleaning and company info for refresh, since ownership has
            // changed.
            scene.Session.Commands.clean_trust = true;
            scene.Session.Commands.company_info_changed = true;
        }
        /// <summary>
        /// Check if command action is same as another's
        /// </summary>
        public bool Same(ICommand command)
        {
            // Commands on the same target count as the same no matter which company sends them or
            // whether it is a liquidation.
            return ((CommandBuyout)command).Target == Target;
        }
        /// <summary>
        /// Save all command data to given stream
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += ID;
            stream += Company;
            stream += Target;
            stream += Liquidate;
        }
        /// <summary>
        /// Load all command data from given stream
        /// </summary>
        public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            Company = (ushort)stream;
            Target = (ushort)stream;
            // Saves older than the version that added the flag always load as a buyout, not a
            // liquidation.
            if (header.Version_game >= new PriraVio.Utility.Version(1, 1, 5))
                Liquidate = (bool)stream;
            else
                Liquidate = false;
        }
    }
}
