/*
 * Holds a sea path as an ordered node array and moves an object along it. The current field is the
 * segment's first node index, next is the segment length, and progress is the distance covered
 * within it. Start and end are the segment's endpoints, with end pushed sideways by a
 * deterministic offset. Move carries leftover distance into the following segments, while
 * GetLocation and GetHeight interpolate by progress / next. Nodes are saved as IDs and resolved
 * through the scene's sea node list on load.
 */
using Microsoft.Xna.Framework;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;

namespace IXVIRO.GameWorld;
public class SeaRoute
{
    public SeaNodeUser[] Nodes { get; private set; }
    public int Distance { get; private set; }

    private int random;
    private DVector start;
    private DVector end;
    private decimal progress;
    private decimal next;
    private int current;

    public SeaRoute()
    {
        Nodes = new SeaNodeUser[0];
        Distance = 0;
    }

    public SeaRoute(SeaNodeUser[] road, int distance, int random)
    {
        this.random = random;
        Nodes = road;
        Distance = distance;

        if (Nodes.Length == 0)
            return;

        // End is seeded with the first node's location because GetNextDistance copies end into
        // start before computing the new end.
        end = Nodes[0].Location;
        GetNextDistance();
    }

    public SeaRoute(SavingHeader header, ReadingStream stream, GameScene scene)
    {
        SetData(header, stream, scene);
    }

    #region Route-copy
    public SeaRoute GetCopy()
    {
        // The copy shares the same node array. The constructor computes the first segment, and the
        // initializer then overwrites that with this route's current movement state.
        return new SeaRoute(Nodes, Distance, random)
        {
            start = start,
            end = end,
            progress = progress,
            next = next,
            current = current
        };
    }
    #endregion

    #region Output

    public float GetHeight()
    {
        if (Nodes.Length == 0)
            return 0;

        // Last node reached
        if (current >= Nodes.Length - 1)
        {
            return WorldMap.GetHeight(Nodes[Nodes.Length - 1].Height);
        }

        float old = Nodes[current].Height;

        // Interpolate
        return WorldMap.GetHeight((Nodes[current + 1].Height - old) * (float)(progress / next) + old);
    }

    public DVector GetLocation()
    {
        // Last node reached
        if (current >= Nodes.Length - 1)
        {
            return end;
        }

        // Interpolate
        double interpolation = (double)(progress / next);

        // Y is passed as latitude and X as longitude, and the result is mapped back the same way.
        Coordinates interpolated = CoordinatesToVector.Interpolate(new((double)start.Y, (double)start.X), new((double)end.Y, (double)end.X), interpolation);

        return new DVector((decimal)interpolated.Longitude, (decimal)interpolated.Latitude);
    }
    #endregion

    #region Movement

    /// <summary>
    /// Random is kept, so the same sideways offsets are reproduced after a reset.
    /// </summary>
    public void Reset()
    {
        progress = decimal.Zero;
        current = 0;
        next = decimal.Zero;
        end = Nodes[0].Location;
        GetNextDistance();
    }

    /// <summary>
    /// Advances one node without touching progress.
    /// </summary>
    public void MoveCurrent()
    {
        current++;
        GetNextDistance();
    }

    /// <summary>
    /// Example: with next 10 and progress 8, moving 5 gives 13. The loop subtracts 10, leaving 3 on
    /// the following segment. At the last node, movement stops and the leftover stays in progress.
    /// </summary>
    public void Move(decimal amount)
    {
        // Final node is reached -> cannot move
        if (current >= Nodes.Length - 1)
            return;

        progress += amount;

        // Transfer overflow distance into next node
        while (progress > next)
        {
            // Make sure that the next node is actually there!
            if (current >= Nodes.Length - 1)
                break;

            progress -= next;
            current++;
            GetNextDistance();
        }
    }

    /// <summary>
    /// Start takes the previous (already offset) end. End becomes the next node plus an offset
    /// perpendicular to the segment, sized by GetRandom / 1024 × 0.5 and the node's Size.
    /// </summary>
    private void GetNextDistance()
    {
        // First distance is already set -> update second distance (and first distance)
        if (current < Nodes.Length - 1)
        {
            SeaNodeUser a = Nodes[current + 1];

            next = Nodes[current].GetConnectionDistance(a);

            start = end;
            end = a.Location;

            //Add randomization though
            Vector2 a_loc = new((float)Nodes[current].Location.X, (float)Nodes[current].Location.Y);
            Vector2 b_loc = new((float)a.Location.X, (float)a.Location.Y);
            Vector2 offset = Vector2.Normalize(b_loc - a_loc);
            offset = new Vector2(-offset.Y, offset.X) * 0.5f;
            offset *= (1f / 1024f) * GetRandom();

            // To ensure that different locations do not have different routes, offset is based on the route only
            Vector2 s_loc = new((float)start.X, (float)start.Y);

            // The sign is flipped so the offset end lies on the side nearer the segment start.
            if (Vector2.Distance(s_loc, b_loc + offset) > Vector2.Distance(s_loc, b_loc - offset))
                offset *= -1;
            float size = a.Size;

            // Beyond 60° latitude the offset shrinks as (1 - (|lat| - 60) / 30)^1.25. For example,
            // 75° gives about 0.42, and 90° gives 0.
            if (end.Y >= 60 || end.Y <= -60)
            {
                size *= (float)Math.Pow(1f - (Math.Abs((float)end.Y) - 60) / 30, 1.25);
            }

            end = new DVector(end.X + (decimal)(offset.X * size), end.Y + (decimal)(offset.Y * size));
        }
        // Second distance is final -> just update second distance
        else
        {
            end = Nodes[current].Location;
        }
    }
    #endregion

    #region Misc

    /// <summary>
    /// Deterministic "random" amount between 0 and 1023
    /// </summary>
    private int GetRandom()
    {
        // Example: 10 nodes, random 5 and current 2 give (2120 + 5 + 622) % 1024 = 699.
        return (Nodes.Length * 212 + random + current * 311) % 1024;
    }

    public float GetProgress()
    {
        return (float)progress;
    }
    #endregion

    #region IO
    /// <summary>
    /// The field order here must match the read order in SetData.
    /// </summary>
    public void GetData(SavingHeader header, SavingStream stream)
    {
        stream += Distance;
        stream += progress;
        stream += next;
        stream += current;
        stream += start;
        stream += end;
        stream += random;

        stream += Nodes.Length;
        for (int i = 0; i < Nodes.Length; i++)
        {
            stream += Nodes[i].ID;
        }
    }

    private void SetData(SavingHeader header, ReadingStream stream, GameScene scene)
    {
        Distance = (int)stream;
        progress = (decimal)stream;
        next = (decimal)stream;
        current = (int)stream;
        start = (DVector)stream;
        end = (DVector)stream;
        random = (int)stream;

        Nodes = new SeaNodeUser[(int)stream];

        for (int i = 0; i < Nodes.Length; i++)
        {
            // Node IDs index into scene.Sea_nodes, so the scene's sea nodes must already be
            // loaded.
            Nodes[i] = scene.Sea_nodes[(int)stream];
        }
    }
    #endregion
}
