using IXVIRO.Data;
using IXVIRO.GameWorld.Users;
using PriraVio.Utility;
using System;

namespace IXVIRO.GameWorld;
public class SeaPathSearch
{
    public static SeaRoute GetRoute(CityUser a, CityUser b, int random = 0)
    {
        return GetRoute(a.Sea, b.Sea, random);
    }

    public static SeaRoute GetRoute(SeaNodeUser a, SeaNodeUser b, int random = 0)
    {
        // Bad input
        if (a == null || b == null || a.Link.Island != b.Link.Island)
            return new SeaRoute();

        // Impossible!!!
        if (a.Link == b.Link)
            throw new Exception("Impossible!!!!!!!!!!");

        // Preparing for pathfinding
        NodeHash<SeaPathSearchNode> closed = new(16);
        SortedNodeHash<SeaPathSearchNode> open = new(16);

        // Setting initial node (correct from b we want to find a so that we can stop it right at the beginning if needed)
        open.Add(new SeaPathSearchNode(b, 0, PathSearchNode.GetDistance(a.Location, b.Location)));

        // Maximum amount of steps to take
        int max = MainData.Defaults.Max_path_search_steps;

        // Best route found
        SeaPathSearchNode best = null;

        // Running pathfinding until route is found or no options are left
        while (open.Count > 0 && max > 0)
        {
            // The step budget limits the cost of searching on large maps; when it runs out, the
            // best route found so far is used, or an empty route if none was found.
            max--;

            // Getting best node
            SeaPathSearchNode node = open.PopLast();

            // If node is null -> open was empty -> end while cycle
            if (node != null)
            {
                closed.Add(node);

                // Route found!
                if (node.Link == a.Link)
                {
                    // First found route is always the best one
                    if (best == null)
                    {
                        best = node;

                        // 100 steps are enough to search for better routes
                        if (max > 100)
                            max = 100;
                    }
                    // Found a better route
                    else if (best.start_cost > node.start_cost)
                    {
                        best = node;
                    }
                }
                // Route is not equal to target
                else
                {
                    AddLinks(node.Link.End_a, node, closed, open, a);
                    AddLinks(node.Link.End_b, node, closed, open, a);
                }
            }
        }
        // Path was found
        if (best != null)
            return Generate(best, a, b, random);
        // Empty route
        else
            return new SeaRoute();
    }

    private static void AddLinks(SeaNodeUser road, SeaPathSearchNode node, NodeHash<SeaPathSearchNode> closed, SortedNodeHash<SeaPathSearchNode> open, SeaNodeUser target)
    {
        if (road == null)
            return;

        // Each move into a neighbouring link costs this whole link's length plus the connection,
        // in hundredths. For example, 1.25 + 0.5 becomes 175.
        decimal total = road.Link.Distance;

        // Checking each sea road connection
        for (int i = 0; i < road.Connections.Length; i++)
        {
            // Connection is on the same link -> is start or end of this link -> is the same distance as current node -> skip
            if (road.Connections[i].User.Link == road.Link)
                continue;

            // Generating new node
            SeaPathSearchNode next = node.GetNext(road.Connections[i].User, (int)((road.Connections[i].Distance + total) * 100), PathSearchNode.GetDistance(road.Connections[i].Location, target.Location));

            // Not closed
            if (!closed.Contains(next))
                open.Add(next);
        }
    }

    /// <summary>
    /// Generates a new sea route by reversing through node tree
    /// </summary>
    private static SeaRoute Generate(SeaPathSearchNode node, SeaNodeUser a, SeaNodeUser b, int random)
    {
        // Preparing road store
        SeaNodeUser[] road = new SeaNodeUser[node.Step + node.Link.Users];

        decimal distance = default;

        int index = 0;

        // Reversing
        while (node != null)
        {
            SeaNodeUser start = node.Start;

            // User searched one end of the link -> End link from the other side
            if (node.Link.Users > 1)
            {
                // A multi-node link was entered at Start and is left through its opposite end, so
                // the rebuilt path begins there.
                start = node.Start == node.Link.End_a ? node.Link.End_b : node.Link.End_a;
            }

            // Set result
            road[index] = start;

            // Adding distance
            if (index > 0)
                distance += road[index].GetConnectionDistance(road[index - 1]);

            index++;

            // One node was returned = link was covered from other end
            if (node.Link.Users == 1)
            {
                node = node.Parent;
            }

            // Reverse through link
            else
            {
                // Add the next node first
                // Link is connected to this node either twice or once (start of the link, connected only from other side)
                if (start.Connections.Length == 1 || start.Connections[0].User.Link == start.Link)
                {
                    start = start.Connections[0].User;
                    road[index] = start;
                    distance += road[index].GetConnectionDistance(road[index - 1]);
                    index++;
                }
                else
                {
                    start = start.Connections[1].User;
                    road[index] = start;
                    distance += road[index].GetConnectionDistance(road[index - 1]);
                    index++;
                }

                // Adding the other nodes now
                for (int i = 2; i < node.Link.Users; i++)
                {
                    // Each step goes to whichever neighbour is not the node two places back, which
                    // keeps the walk moving in one direction.
                    if (start.Connections[0].User == road[index - 2])
                    {
                        start = start.Connections[1].User;
                    }
                    else
                    {
                        start = start.Connections[0].User;
                    }

                    road[index] = start;
                    distance += road[index].GetConnectionDistance(road[index - 1]);
                    index++;
                }

                // Parent of last node from current link
                node = node.Parent;
            }
        }
        // The accumulated decimal distance is cut down to an int here.
        return new SeaRoute(road, (int)distance, random);
    }
}
