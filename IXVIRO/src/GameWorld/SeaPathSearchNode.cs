/*
 * Nodes for the sea-route A* search, one per sea link reached. The link comes from the start node
 * user. Start_cost accumulates the scaled travel distance and end_cost holds the straight-line
 * estimate to the target. Step sums the Users counts of all ancestor links and is used to size the
 * route array.
 */
using IXVIRO.GameWorld.Users;
using PriraVio.Utility;

namespace IXVIRO.GameWorld;
public class SeaPathSearchNode : INode
{
    public SeaLink Link { get { return Start.Link; } }
    public SeaNodeUser Start { get; private set; }
    public SeaPathSearchNode Parent { get; private set; }
    public int Step { get; private set; }
    public int start_cost, end_cost;

    public float Total_cost
    {
        get
        {
            return start_cost + end_cost;
        }
    }
    public float Start_cost
    {
        get
        {
            return start_cost;
        }
    }
    public float End_cost
    {
        get
        {
            return end_cost;
        }
    }

    public SeaPathSearchNode(SeaNodeUser start, int start_cost, int end_cost, int step = 0, SeaPathSearchNode parent = null)
    {
        Start = start;
        Parent = parent;
        this.start_cost = start_cost;
        this.end_cost = end_cost;
        Step = step;
    }

    public SeaPathSearchNode GetNext(SeaNodeUser start, int distance, int end_cost)
    {
        // A child adds this link's user count to Step. For example, step 3 on a link with 4 users
        // gives a child with step 7, and start cost 250 plus distance 120 gives 370.
        return new SeaPathSearchNode(start, start_cost + distance, end_cost, Step + Link.Users, this);
    }

    public static bool Same(SeaPathSearchNode a, SeaPathSearchNode b)
    {
        // Nodes count as the same when they share a link and this one's cost is not higher.
        // Hashing by link ID groups all nodes of one link together.
        return a.Link == b.Link && a.Start_cost <= b.start_cost;
    }

    public static bool Smaller(SeaPathSearchNode a, SeaPathSearchNode b)
    {
        return a.Total_cost < b.Total_cost;
    }

    public bool Compare(INode node)
    {
        return Same(this, (SeaPathSearchNode)node);
    }

    public override int GetHashCode()
    {
        return Link.ID;
    }
}
