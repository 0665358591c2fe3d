/*
 * Holds the start and end indices of one loop range.
 */
namespace PriraVio.Threading
{
    public struct LoopRange
    {
        public int start;
        public int end;
    }
}
