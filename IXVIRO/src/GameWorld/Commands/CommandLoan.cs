/*
 * Borrows or repays a company loan. A positive amount goes to BorrowLoan, and zero or a negative
 * amount goes to PayBackLoan with its sign flipped, so -500 repays 500. Only the company and the
 * amount are stored.
 */
using JALVOTRO.Utility;

namespace IXVIRO.GameWorld.Commands
{
    public class CommandLoan : ICommand
    {
        #region -- Parameters --
        public byte ID => 11;

        public ushort Company { get; private set; }

        /// <summary>
        /// Positive = borrowing, less than zero = paying back.
        /// </summary>
        public long Amount { get; private set; }

        public int Sort_id => -Company; // company always first
        #endregion

        #region -- Init --

        public CommandLoan(ushort company, long amount)
        {
            Company = company;
            Amount = amount;
        }

        public CommandLoan(SavingHeader header, ReadingStream stream, GameScene scene) => SetData(header, stream, scene);
        #endregion

        #region -- Methods --

        public void Apply(GameScene scene)
        {
            IXVIRO.GameWorld.Company company = scene.Session.Companies[Company];

            if (Amount > 0)
                company.BorrowLoan(Amount);
            else
                company.PayBackLoan(-Amount);
        }

        public bool Same(ICommand command)
        {
            CommandLoan loan = (CommandLoan)command;

            // Duplicates only when both company and amount match, so two different amounts for one
            // company stay separate orders.
            return loan.Company == Company && loan.Amount == Amount;
        }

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
