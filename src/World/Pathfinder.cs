/*
 * Finds a grid path with A* over 8 neighbours. If the goal is blocked, the goal moves to the first
 * open cell within two rings of it. The result is an empty list when start equals goal. It is null
 * when no goal is usable, when the open set empties, or when the expansion cap is hit. Otherwise
 * it lists the cells from the first step up to and including the possibly substituted goal. Step
 * costs are integers, and the octile heuristic is computed with those same costs.
 */
using System.Collections.Generic;
using Godot;

namespace AshesOfGrace.World;

/// <summary>
/// A* with 8-direction movement, an octile heuristic, no corner cutting
/// and a ceiling on the number of expanded nodes.
/// </summary>
public static class Pathfinder
{
    private static readonly Vector2I[] Neighbours =
    {
        new(0, -1), new(1, 0), new(0, 1), new(-1, 0),
        new(1, -1), new(1, 1), new(-1, 1), new(-1, -1)
    };

    /// <summary>
    /// 10 and 14 approximate 1 and the square root of 2 as integers.
    /// </summary>
    private const int CardinalCost = 10;
    private const int DiagonalCost = 14;
    /// <summary>
    /// Counts dequeues, including stale duplicate entries, not distinct cells.
    /// </summary>
    private const int MaxNodes = 4000;

    public static List<Vector2I> FindPath(PathGrid grid, Vector2I start, Vector2I goal)
    {
        if (start == goal)
        {
            return new List<Vector2I>();
        }

        if (grid.IsBlocked(goal))
        {
            // Searches at most two rings out; if none is open, goal stays blocked and the check
            // below returns null.
            Vector2I? alt = NearestUnblocked(grid, goal, 2);
            goal = alt ?? goal;
            if (grid.IsBlocked(goal))
            {
                return null;
            }
        }

        var open = new PriorityQueue<Vector2I, int>();
        var cameFrom = new Dictionary<Vector2I, Vector2I>();
        var gCost = new Dictionary<Vector2I, int>();

        open.Enqueue(start, 0);
        gCost[start] = 0;

        int visited = 0;
        while (open.Count > 0 && visited < MaxNodes)
        {
            // PriorityQueue has no decrease-key, so a cell can be queued several times; a stale
            // copy is re-expanded using the best gCost, which is harmless but uses up the cap.
            Vector2I current = open.Dequeue();
            visited++;

            if (current == goal)
            {
                return Reconstruct(cameFrom, current);
            }

            for (int i = 0; i < Neighbours.Length; i++)
            {
                Vector2I dir = Neighbours[i];
                Vector2I next = current + dir;

                if (grid.IsBlocked(next))
                {
                    continue;
                }

                // No corner cutting: a diagonal step requires both orthogonal
                // neighbours to be open too.
                if (dir.X != 0 && dir.Y != 0)
                {
                    // Blocks a diagonal if either adjacent orthogonal cell is blocked, so paths
                    // never squeeze between two touching walls.
                    if (grid.IsBlocked(current.X + dir.X, current.Y) || grid.IsBlocked(current.X, current.Y + dir.Y))
                    {
                        continue;
                    }
                }

                int stepCost = (dir.X != 0 && dir.Y != 0) ? DiagonalCost : CardinalCost;
                int tentative = gCost[current] + stepCost;

                // A cell is queued again only when a strictly cheaper route is found.
                if (!gCost.TryGetValue(next, out int existing) || tentative < existing)
                {
                    cameFrom[next] = current;
                    gCost[next] = tentative;
                    int f = tentative + Heuristic(next, goal);
                    open.Enqueue(next, f);
                }
            }
        }

        return null;
    }

    private static int Heuristic(Vector2I a, Vector2I b)
    {
        int dx = Mathf.Abs(a.X - b.X);
        int dy = Mathf.Abs(a.Y - b.Y);
        // For dx = 3 and dy = 1: 10 * 4 + (14 - 20) * 1 = 34, which is one diagonal plus two
        // straight steps.
        return CardinalCost * (dx + dy) + (DiagonalCost - 2 * CardinalCost) * Mathf.Min(dx, dy);
    }

    private static List<Vector2I> Reconstruct(Dictionary<Vector2I, Vector2I> cameFrom, Vector2I end)
    {
        var path = new List<Vector2I> { end };
        Vector2I current = end;
        // Ends at start, which never gets a cameFrom entry: its gCost of 0 cannot be beaten by a
        // positive step cost.
        while (cameFrom.TryGetValue(current, out Vector2I prev))
        {
            current = prev;
            path.Add(current);
        }

        path.Reverse();
        // Drop the start node itself — callers consume path[0] as "first step".
        if (path.Count > 0)
        {
            path.RemoveAt(0);
        }
        return path;
    }

    /// <summary>
    /// Searches outward from `origin` for an unblocked cell. Used when the
    /// goal cell is blocked.
    /// </summary>
    private static Vector2I? NearestUnblocked(PathGrid grid, Vector2I origin, int radius)
    {
        for (int r = 1; r <= radius; r++)
        {
            for (int dx = -r; dx <= r; dx++)
            {
                for (int dy = -r; dy <= r; dy++)
                {
                    // Keeps only cells on ring r's border (8 at r = 1, 16 at r = 2); the first
                    // open one in scan order wins, not necessarily the closest.
                    if (Mathf.Abs(dx) != r && Mathf.Abs(dy) != r)
                    {
                        continue;
                    }
                    var cell = new Vector2I(origin.X + dx, origin.Y + dy);
                    if (!grid.IsBlocked(cell))
                    {
                        return cell;
                    }
                }
            }
        }
        return null;
    }
}
