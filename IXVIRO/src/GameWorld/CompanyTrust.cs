/*
 * Tracks how much trust each company holds in one place and finds the company with the largest
 * share. AddTrust and CleanTrust change the per-company amounts. GetTotal then recomputes the sum
 * and the dominant company. Whenever the sum exceeds the given cap, DivideTrust halves every
 * amount and calls GetTotal again, so the two repeat until the sum fits. Saved data holds only the
 * company and trust pairs, and SetData rebuilds the derived fields by calling GetTotal.
 */
using PriraVio.Utility;

namespace IXVIRO.GameWorld
{
    public class CompanyTrust
    {
        /// <summary>
        /// Company id with the highest trust, or 65535 when there is none. GetTotal briefly stores
        /// a list index here before converting it to a company id.
        /// </summary>
        public ushort Dominated { get; private set; }

        public GrowArray<TrustItem> Items { get; private set; }

        /// <summary>
        /// Sum of all item trust, recomputed by GetTotal; GetPercent divides by it.
        /// </summary>
        public int Total { get; private set; }

        public CompanyTrust()
        {
            this.Items = new GrowArray<TrustItem>(2);
            this.Dominated = 65535;
        }

        /// <summary>
        /// Before the company lookup, Dominated is used as an index into Items. Strict "&gt;" means
        /// the first item in list order wins a tie. If the sum is over the cap, control goes into
        /// DivideTrust, which calls back here. Example: sum 250 with cap 100 halves once to about
        /// 125, then again to about 62.
        /// </summary>
        public void GetTotal(GameScene scene, int divide)
        {
            Dominated = 65535;

            Total = 0;

            if (Items.Count > 1)
            {
                // Sorting by company id first fixes the list order, and that order decides which
                // company wins a tie in the loop below.
                Items.Sort((a, b) => a.Company < b.Company);
            }

            for (ushort i = 0; i < Items.Count; i++)
            {
                Total += Items[i].trust;

                if (Dominated == 65535 || Items[i].trust > Items[Dominated].trust)
                {
                    Dominated = i;
                }
            }

            if (Dominated != 65535)
            {
                // Turns the winning index into the company id stored in that item.
                Dominated = Items[Dominated].Company;
            }

            if (Total > divide)
            {
                DivideTrust(scene, divide);
            }
        }

        /// <summary>
        /// Trust held by a bankrupt company goes to its Owner, unless the company owns itself. Its
        /// own entry is then zeroed. Items that end up below 1 are removed before totals are
        /// recomputed.
        /// </summary>
        public void CleanTrust(GameScene scene, int divide)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                if (scene.Session.Companies[Items[i].Company].Bankrupt)
                {
                    var company = scene.Session.Companies[Items[i].Company];

                    if (company.Owner != company.ID)
                    {
                        // This can append a new item during the loop, and because the loop bound
                        // is read again, the new item is visited too.
                        AddTrust(company.Owner, Items[i].trust);
                    }

                    Items.Items[i].trust = 0;
                }
            }

            // Walks backwards so RemoveAt does not shift items that have not been checked yet.
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                if (Items[i].trust < 1)
                {
                    Items.RemoveAt(i);
                }
            }

            // GetTotal
            GetTotal(scene, divide);
        }

        /// <summary>
        /// Adds to an existing entry for the company, or appends a new one. A negative amount
        /// lowers trust, and any entry that drops below 1 is removed on the next cleanup or divide.
        /// </summary>
        public void AddTrust(ushort company, int amount)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i].Company == company)
                {
                    Items.Items[i].trust += amount;
                    return;
                }
            }

            Items.Add(new TrustItem(company, amount));
        }

        /// <summary>
        /// Returns 0 for a company with no entry.
        /// </summary>
        public int GetTrust(ushort company)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i].Company == company)
                {
                    return Items[i].trust;
                }
            }

            return 0;
        }

        /// <summary>
        /// Integer halving, so a trust of 1 becomes 0 and is removed. Bankrupt companies are
        /// dropped outright.
        /// </summary>
        public void DivideTrust(GameScene scene, int divide)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                if (scene.Session.Companies[Items[i].Company].Bankrupt)
                {
                    Items.Items[i].trust = 0;
                }
                else
                {
                    Items.Items[i].trust /= 2;
                }
            }

            for (int i = Items.Count - 1; i >= 0; i--)
            {
                if (Items[i].trust < 1)
                {
                    Items.RemoveAt(i);
                }
            }

            // GetTotal
            GetTotal(scene, divide);
        }

        /// <summary>
        /// Returns a fraction from 0 to 1, not a percentage. Example: trust 30 of a total of 120
        /// gives 0.25. It returns zero when the total is 0 or the company has no entry.
        /// </summary>
        public decimal GetPercent(ushort company)
        {
            if (Total > 0)
            {
                for (int i = 0; i < Items.Count; i++)
                {
                    if (Items[i].Company == company)
                    {
                        return Items[i].trust / (decimal)Total;
                    }
                }
            }

            return decimal.Zero;
        }

        /// <summary>
        /// Writes the count, then a company (ushort) and trust (int) pair for each item; SetData
        /// reads them in the same order.
        /// </summary>
        public void GetData(SavingHeader header, JALVOTRO.Utility.SavingStream stream)
        {
            stream += Items.Count;

            for (int i = 0; i < Items.Count; i++)
            {
                stream += Items[i].Company;
                stream += Items[i].trust;
            }
        }

        public void SetData(SavingHeader header, JALVOTRO.Utility.ReadingStream stream, GameScene scene, int divide)
        {
            Items.Clear();

            // The first read is the item count; each loop step then reads a company and a trust,
            // in that order.
            for (int i = (int)stream, o = 0; o < i; o++)
            {
                Items.Add(new TrustItem((ushort)stream, (int)stream));
            }

            // Rebuilds Total and Dominated, and may halve the loaded amounts if they exceed the
            // cap.
            GetTotal(scene, divide);
        }

        public struct TrustItem
        {
            ushort ctk;
            public ushort Company
            {
                readonly get => ctk; private set => ctk = value;
            }
            public int trust;

            public TrustItem(ushort company, int trust)
            {
                Company = company;
                this.trust = trust;
            }
        }
    }
}
