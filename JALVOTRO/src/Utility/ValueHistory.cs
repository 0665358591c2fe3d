/*
 * Saves an int ValueHistory by writing each interval's last value followed by its values, and
 * loads it by reading them back in the same order. No lengths are stored, so loading needs a
 * history with the same number and sizes of intervals as the one saved.
 */
using PriraVio.Utility;

namespace JALVOTRO.Utility
{
    public static class ValueHistory
    {
        public static void GetData(this ValueHistory<int> history, SavingStream stream)
        {
            for (int i = 0; i < history.intervals.Length; i++)
            {
                stream += history.intervals[i].last;

                for (int j = 0; j < history.intervals[i].values.Length; j++)
                {
                    stream += history.intervals[i].values[j];
                }
            }
        }
        public static void SetData(this ValueHistory<int> history, ReadingStream stream)
        {
            for (int i = 0; i < history.intervals.Length; i++)
            {
                history.intervals[i].last = (int)stream;

                for (int j = 0; j < history.intervals[i].values.Length; j++)
                {
                    history.intervals[i].values[j] = (int)stream;
                }
            }
        }
    }
}
