/*
 * Buys or sells one share slot of a target company for another company. Ownership is kept in the
 * target's Shares.Owners array, where ushort.MaxValue marks an unowned slot and any other value is
 * the owning company's ID. A purchase takes a free slot if there is one; otherwise it takes a slot
 * from its holder, who is paid the price minus Shares_tax. A sale releases the first slot the
 * seller holds. Both paths flag company info as changed and update player statistics, and an AI
 * that comes to own all of a non-player company queues a buyout.
 */
using JALVOTRO.Utility;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using System;
using System.Linq;

namespace IXVIRO.GameWorld.Commands
{
    public class CommandBuyShares : ICommand
    {
        public byte ID => 20;

        #region -- Parameters --

        public ushort Company { get; private set; }

        public ushort Target { get; private set; }

        /// <summary>
        /// Slot to take when no slot is free; it is read only from saves of version 1.1.4 or later,
        /// so older saves leave it at 0.
        /// </summary>
        public ushort Prefer { get; private set; }

        public bool Buy { get; private set; }

        /// <summary>
        /// Key in the 1,000,000 range, which dividend orders share; company 2 buying into company 5
        /// gives 1,000,007.
        /// </summary>
        public int Sort_id { get => 1_000_000 + Company + Target; }

        #endregion

        #region -- Init --

        public CommandBuyShares(ushort company, ushort target, bool buy = true, ushort prefer = 0)
        {
            Company = company;
            Target = target;
            Buy = buy;
            Prefer = prefer;
        }

        public CommandBuyShares(SavingHeader header, ReadingStream stream, GameScene scene) => SetData(header, stream, scene);
        #endregion

        #region -- Methods --

        public void Apply(GameScene scene)
        {
            // Company indices outside the company list end the order with no effect.
            if (Company >= scene.Session.Companies.Count || Target >= scene.Session.Companies.Count) return;

            Company company = scene.Session.Companies[Company];
            Company target = scene.Session.Companies[Target];

            if (Buy)
            {
                long price = target.Shares.GetSharePrice(scene, true);

                // Cheating companies pay nothing; any other buyer needs the price covered by its
                // wealth plus the current frame balance.
                if (company.Cheats)
                    price = 0;
                else
                    if (price > company.Wealth + company.Frame_balance)
                    return; // check if company can afford that

                int id = GetFreeSharesID(target);

                // No free slot was found, so the order falls back to taking a slot that already
                // has an owner.
                if (id < 0 || id >= target.Shares.Owners.Length || target.Shares.Owners[id] < ushort.MaxValue)
                {
                    id = Prefer;

                    // An owned slot may be taken only once every slot has an owner.
                    if (!target.Shares.AllAreOwned()) return;

                    // If the preferred slot already belongs to the buyer, the first slot held by
                    // anyone else is used instead; when the buyer holds every slot, the order
                    // ends.
                    if (target.Shares.Owners[id] == company.ID)
                    {
                        id = GetBuySharesID(target, company);

                        if (id < 0 || target.Shares.Owners[id] == company.ID)
                            return;
                    }
                }

                if (target.Shares.Owners[id] < ushort.MaxValue)
                {
                    // Notifies the player when they lose a share in another company to this
                    // purchase.
                    if (target.Shares.Owners[id] == scene.Session.Player && scene.Session.Player != Target)
                    {
                        NotificationPresets.shares_bought.Add(target);
                        NotificationPresets.shares_bought.Add(company);
                    }

                    // A slot held by the target itself is reassigned without paying a seller; any
                    // other holder is paid the price minus Shares_tax, for example 900 of 1000 if
                    // the tax were 0.1.
                    if (target.Shares.Owners[id] != Target) // if owner is not-own stock
                        scene.Session.Companies[target.Shares.Owners[id]].SellShares(target, id, (long)((decimal)price * (1 - MainData.Defaults.Shares_tax)), scene);
                }
                else if (Target == scene.Session.Player && Company != Target)
                {
                    // Buying a free share of the player's company also notifies the player, unless
                    // the player is the buyer.
                    NotificationPresets.shares_bought.Add(target);
                    NotificationPresets.shares_bought.Add(company);
                }

                company.BuyShares(target, id, price, scene);

                scene.Session.Commands.company_info_changed = true;

                // An AI that now owns 100% of a company other than itself and the player queues a
                // CommandBuyout for it.
                if (company.AI != null && Target != scene.Session.Player && target != company && target.Shares.GetOwnedBy(company) == 1f)
                    scene.Session.Commands.Add(new CommandBuyout(Company, Target, false));

                if (Company == scene.Session.Player)
                {
                    scene.Statistics.ChangeLongCounter("bought_shares", MainData.Defaults.Shares_buy_amount);
                    Main.Statistics.ChangeLongCounter("bought_shares", MainData.Defaults.Shares_buy_amount);

                    scene.Statistics.ChangeLongCounter("bought_shares_price", price);
                    Main.Statistics.ChangeLongCounter("bought_shares_price", price);
                }
            }
            else
            {
                // Selling uses the first slot the company holds; if it holds none, the order ends.
                int id = GetOwnedSharesID(target, company);

                if (id < 0 || id >= target.Shares.Owners.Length || target.Shares.Owners[id] != Company)
                    return;

                long price = target.Shares.GetShareSellPrice(scene, true);

                company.SellShares(target, id, price, scene);

                scene.Session.Commands.company_info_changed = true;

                if (Company == scene.Session.Player)
                {
                    scene.Statistics.ChangeLongCounter("sold_shares", MainData.Defaults.Shares_buy_amount);
                    Main.Statistics.ChangeLongCounter("sold_shares", MainData.Defaults.Shares_buy_amount);

                    scene.Statistics.ChangeLongCounter("sold_shares_price", price);
                    Main.Statistics.ChangeLongCounter("sold_shares_price", price);
                }
            }
        }

        /// <summary>
        /// Returns the first unowned slot, or -1 when every slot has an owner.
        /// </summary>
        private int GetFreeSharesID(Company company)
        {
            for (int i = 0; i < company.Shares.Owners.Length; i++)
                if (company.Shares.Owners[i] == ushort.MaxValue)
                    return i;

            return -1;
        }

        private int GetOwnedSharesID(Company company, Company owner)
        {
            for (int i = 0; i < company.Shares.Owners.Length; i++)
                if (company.Shares.Owners[i] == owner.ID)
                    return i;

            return -1;
        }

        /// <summary>
        /// Returns the first slot not held by owner, and free slots also match; it returns -1 only
        /// when owner holds every slot.
        /// </summary>
        private int GetBuySharesID(Company company, Company owner)
        {
            for (int i = 0; i < company.Shares.Owners.Length; i++)
                if (company.Shares.Owners[i] != owner.ID)
                    return i;

            return -1;
        }

        public bool Same(ICommand command)
        {
            CommandBuyShares s = (CommandBuyShares)command;

            // Duplicates are matched on target and direction only, so the acting company and
            // Prefer are ignored.
            return s.Target == Target && s.Buy == Buy;
        }

        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += ID;
            stream += Company;
            stream += Target;
            stream += Buy;
            stream += Prefer;
        }

        public void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
        {
            Company = stream;
            Target = stream;
            Buy = stream;
            // Prefer exists only in saves of 1.1.4 and later.
            if (header.Version_game >= new PriraVio.Utility.Version(1, 1, 4))
                Prefer = stream;
        }
        #endregion
    }
}
