/*
 * Holds four running totals and two flags for a play session and moves them through the save
 * format: GetData writes them to a SavingStream and SetData reads them back in the same order.
 */
using JALVOTRO.Utility;

namespace IXVIRO.GameWorld;

public class SessionMetrics
{
    public SessionMetrics()
    {

    }

    /// <summary>
    /// How much money has the player spent invesing into bridges.
    /// </summary>
    public long spent_on_bridges;

    public long passengers_in_china;
    public long passengers_under_1000;
    public long passengers_over_8000;

    public bool uk_rails;
    public bool uk_road;

    public void GetData(SavingStream stream)
    {
        stream += this.spent_on_bridges;
        stream += this.passengers_in_china;
        stream += this.passengers_under_1000;
        stream += this.passengers_over_8000;

        stream += this.uk_rails;
        stream += this.uk_road;
    }

    /// <summary>
    /// Each read takes the next value from the stream by the field's type, so this order must match
    /// GetData's exactly.
    /// </summary>
    public void SetData(ReadingStream stream)
    {
        this.spent_on_bridges = stream;
        this.passengers_in_china = stream;
        this.passengers_under_1000 = stream;
        this.passengers_over_8000 = stream;
        this.uk_rails = stream;
        this.uk_road = stream;
    }
}
