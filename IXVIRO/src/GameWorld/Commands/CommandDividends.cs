/*
 * Either sets a company's dividend rate or pays dividends from one company to another. When
 * company and target are the same, Amount is a percentage passed to SetDividends. Otherwise the
 * payment is capped at what the payer has, and the receiver gets it minus Shares_tax.
 */
using JALVOTRO.Utility;
using IXVIRO.Data;

namespace IXVIRO.GameWorld.Commands
{
    public class CommandDividends : ICommand
    {
        #region -- Parameters --
        public byte ID => 21;


        public ushort Company { get; private set; }

        public ushort Target { get; private set; }

        public long Amount { get; private set; }

        /// <summary>
        /// Same 1,000,000 key range as share orders.
        /// </summary>
        public int Sort_id => Company + Target + 1_000_000;

        #endregion

        #region -- Init --

        public CommandDividends(ushort company, ushort target, long amount)
        {
            Company = company;
            Target = target;
            Amount = amount;
        }

        public CommandDividends(SavingHeader header, ReadingStream stream, GameScene scene) => SetData(header, stream, scene);

        #endregion

        #region -- Methods --

        public void Apply(GameScene scene)
        {
            Company company = scene.Session.Companies[Company];
            Company target = scene.Session.Companies[Target];

            if (company == target)
            {
                // Amount is a percentage here: 25 becomes 0.25.
                company.Shares.SetDividends(Amount / 100m);
                return;
            }

            // The cap is stored back into Amount, so a later GetData writes the capped value.
            if (Amount > (company.Wealth + company.Frame_balance))
                Amount = company.Wealth + company.Frame_balance;

            // A negative result, either from a negative order or from a payer whose wealth plus
            // frame balance is below zero, cancels the payment.
            if (Amount < 0)
                return;

            company.PayDividends(-Amount);
            target.GetDividends((long)((decimal)Amount * (1 - MainData.Defaults.Shares_tax)));
        }

        /// <summary>
        /// Never treated as a duplicate.
        /// </summary>
        public bool Same(ICommand command) => false;

        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += ID;

            stream += Company;

            stream += Target;

            stream += Amount;
        }

        public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            Company = stream;
            Target = stream;
            Amount = stream;
        }
        #endregion
    }
}
