using IXVIRO.GameWorld.Users;
using PriraVio.Utility;

namespace IXVIRO.GameWorld;
/// <summary>
/// A run of sea nodes between two junctions or dead ends. Island is -1 until SetIsland assigns a
/// connected group.
/// </summary>
public class SeaLink
{
    public int Island { get; private set; }
    public int ID { get; private set; }
    public SeaNodeUser End_a { get; private set; }
    public SeaNodeUser End_b { get; private set; }
    public decimal Distance { get; private set; }
    public int Users { get; private set; }

    public SeaLink(int id)
    {
        Island = -1;
        ID = id;
    }

    public void SetIsland(int id)
    {
        // Breadth-first flood fill. A link is queued only while its Island is still negative, so
        // each call should use a new id, or links already given that id would block the spread.
        GrowArray<SeaLink> links = new(8);
        links.Add(this);

        // BFS
        for (int i = 0; i < links.Count; i++)
        {
            SeaLink target = links[i];

            target.Island = id;
            AddLinks(target.End_a, links);
            AddLinks(target.End_b, links);
        }
    }

    private static void AddLinks(SeaNodeUser user, GrowArray<SeaLink> links)
    {
        if (user == null)
            return;

        // Checking each sea road connection
        for (int i = 0; i < user.Connections.Length; i++)
        {
            // AddSingle is used so a link reached from both of its ends is not queued twice.
            if (user.Connections[i].User.Link.Island < 0)
                links.AddSingle(user.Connections[i].User.Link);
        }
    }

    /// <summary>
    /// A single-node link has one user and no length.
    /// </summary>
    public void SetEnds(SeaNodeUser end)
    {
        End_a = end;
        End_b = null;
        Distance = decimal.Zero;
        Users = 1;
    }

    /// <summary>
    /// This walks node to node from end_a until it reaches end_b, summing connection distances into
    /// Distance and counting nodes in Users. It assumes end_b can be reached along the link, or
    /// else the loop does not end.
    /// </summary>
    public void SetEnds(SeaNodeUser end_a, SeaNodeUser end_b)
    {
        End_a = end_a;
        End_b = end_b;
        Distance = decimal.Zero;

        // Searching from end a
        SeaNodeUser old = end_a;
        SeaNodeUser now = end_a;
        // Both ends are counted here, and each step inside the loop adds one more node.
        Users = 2;

        // End of the road is a dead end OR The road continues on 1st connection (the ends are checked first so no problem)
        if (now.Connections.Length == 1 || now.Connections[0].User.Link == now.Link)
        {
            Distance += now.Connections[0].Distance;
            now = now.Connections[0].User;
        }
        // The road continues on 2nd connection
        else
        {
            Distance += now.Connections[1].Distance;
            now = now.Connections[1].User;
        }

        // The road continues until junction or dead end is found (or until it joins road from the other end)
        while (now != End_b)
        {
            // End of the road is a dead end OR The road continues on 1st connection (except if it came from there)
            if (now.Connections.Length == 1 || now.Connections[0].User.Link == now.Link && now.Connections[0].User != old)
            {
                old = now;
                Distance += now.Connections[0].Distance;
                now = now.Connections[0].User;
            }
            // The road continues on 2nd connection
            else
            {
                old = now;
                Distance += now.Connections[1].Distance;
                now = now.Connections[1].User;
            }
            Users++;
        }
    }
}
