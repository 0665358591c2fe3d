/*
 * Describes a window of whole months that ends month_offset months before the session month and
 * spans count months, for date range display. From and To are derived on each read from the stored
 * first-of-month date. MoveBack and MoveForward change month_offset, and the mode setters switch
 * between one-month and twelve-month windows. Update keeps a window that is not the current month
 * on the same months as the session advances.
 */
using IXVIRO.UI;

namespace IXVIRO.GameWorld
{
    public class DateOffset
    {
        /// <summary>
        /// First day of the start month: subtracting Day - 1 moves to the 1st, then month_offset
        /// months are taken off.
        /// </summary>
        public DateOnly From
        {
            get
            {
                return date.AddDays(-date.Day + 1).AddMonths(-month_offset);
            }
        }

        /// <summary>
        /// First day of the window's last month.
        /// </summary>
        public DateOnly To => From.AddMonths(count - 1);

        DateOnly date;
        public int month_offset;
        public int count;

        private DateOffset(DateOnly date)
        {
            this.date = date;
            this.month_offset = 0;
            this.count = 1;
        }

        /// <summary>
        /// month_offset is the number of months from 'from' to the session month, and count is the
        /// inclusive number of months from 'from' to 'to'. Example: session month 7, from month 3
        /// and to month 5 in the same year give offset 4 and count 3.
        /// </summary>
        private DateOffset(DateOnly date, DateOnly from, DateOnly to)
        {
            this.date = date;
            this.month_offset = date.Month - from.Month;
            this.month_offset += (date.Year - from.Year) * 12;
            count = (to.Year * 12) + to.Month - (from.Year * 12) - from.Month + 1;
        }

        public DateOffset(Session session) : this(new DateOnly((int)session.Year, (int)session.Month, 1)) { }

        public DateOffset(Session session, DateOnly from, DateOnly to) : this(new DateOnly((int)session.Year, (int)session.Month, 1), from, to) { }

        /// <summary>
        /// A single-month window steps back one month; a window of twelve or more steps back
        /// twelve.
        /// </summary>
        public void MoveBack()
        {
            if (count < 12)
            {
                month_offset++;
                date.AddMonths(month_offset);
            }
            else
            {
                month_offset += 12;
                date.AddMonths(month_offset);
            }
        }

        public void MoveForward()
        {
            if (count < 12)
            {
                month_offset--;
                date.AddMonths(month_offset);
            }
            else
            {
                month_offset -= 12;
                date.AddMonths(month_offset);
            }
        }

        /// <summary>
        /// Shows only the session month.
        /// </summary>
        public void SetToMonthMode()
        {
            month_offset = 0;
            count = 1;
        }

        /// <summary>
        /// Offset Month - 1 puts From on January of the session year, so the window covers that
        /// whole year.
        /// </summary>
        public void SetToYearMode()
        {
            month_offset = date.Month - 1;
            count = 12;
        }

        /// <summary>
        /// When the session has moved on, a window that is not the current single month gets one
        /// more month of offset so it keeps showing the same months. The current-month view follows
        /// the session.
        /// </summary>
        public void Update(Session session)
        {
            if (date.Year < session.Year || date.Month < session.Month)
            {
                if (count > 1 || month_offset != 0)
                {
                    month_offset++;
                }
            }

            date = new DateOnly((int)session.Year, (int)session.Month, 1);
        }

        #region overrides

        /// <summary>
        /// The end date is the first day of the month after the last one minus a day, which gives
        /// the last day of that month.
        /// </summary>
        public override string ToString()
        {
            DateOnly ds1, ds2;
            if (count == 1)
            {
                ds1 = From;
                ds2 = From.AddMonths(1).AddDays(-1);
                return StrConversions.Date(ds1.Year, ds1.Month, ds1.Day) + " <!cicon_right> " + StrConversions.Date(ds2.Year, ds2.Month, ds2.Day);
            }
            else
            {
                ds1 = From;
                ds2 = To.AddMonths(1).AddDays(-1);
                return StrConversions.Date(ds1.Year, ds1.Month, ds1.Day) + " <!cicon_right> " + StrConversions.Date(ds2.Year, ds2.Month, ds2.Day);
            }
        }

        #endregion
    }
}
