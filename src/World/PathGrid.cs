using System.Collections.Generic;
using Godot;

namespace AshesOfGrace.World;

/// <summary>
/// Blocked 25x25 tiles in world space, marked from the wall and pillar rects of a floor and read by
/// Pathfinder and the line-of-sight checks. Tiles start at world (0,0) and may be negative; only
/// blocked tiles are stored, so every unmarked tile is open.
/// </summary>
public class PathGrid
{
    /// <summary>
    /// World units per tile, the same grid as FogOfWar and the room templates' cells.
    /// </summary>
    public const int TileSize = 25;

    private readonly HashSet<Vector2I> _blocked = new();

    /// <summary>
    /// Blocks every tile that the rectangle covers by a positive area, so an edge lying exactly on
    /// a tile border leaves the tile beyond it open.
    /// </summary>
    public void MarkRect(Vector2 worldCentre, Vector2 size)
    {
        // The small inset keeps float noise on a border from claiming the neighbouring tile.
        const float Inset = 0.001f;
        Vector2 min = worldCentre - size / 2f;
        Vector2 max = worldCentre + size / 2f;
        int firstX = Mathf.FloorToInt((min.X + Inset) / TileSize);
        int lastX = Mathf.CeilToInt((max.X - Inset) / TileSize) - 1;
        int firstY = Mathf.FloorToInt((min.Y + Inset) / TileSize);
        int lastY = Mathf.CeilToInt((max.Y - Inset) / TileSize) - 1;

        for (int x = firstX; x <= lastX; x++)
        {
            for (int y = firstY; y <= lastY; y++)
            {
                _blocked.Add(new Vector2I(x, y));
            }
        }
    }

    public bool IsBlocked(Vector2I tile) => _blocked.Contains(tile);

    public bool IsBlocked(int x, int y) => _blocked.Contains(new Vector2I(x, y));

    public static Vector2I WorldToTile(Vector2 worldPos) => new(
        Mathf.FloorToInt(worldPos.X / TileSize),
        Mathf.FloorToInt(worldPos.Y / TileSize));

    public static Vector2 TileCenterToWorld(Vector2I tile) => new(
        (tile.X + 0.5f) * TileSize,
        (tile.Y + 0.5f) * TileSize);

    /// <summary>
    /// Walks every tile the segment passes through, both ends included, and is false as soon as one
    /// of them is blocked.
    /// </summary>
    public bool HasLineOfSight(Vector2 from, Vector2 to)
    {
        Vector2I tile = WorldToTile(from);
        Vector2I end = WorldToTile(to);
        Vector2 dir = to - from;
        int stepX = System.Math.Sign(dir.X);
        int stepY = System.Math.Sign(dir.Y);

        // Distances along the segment, as fractions of it, to the next vertical and horizontal
        // tile border and between two such borders.
        float deltaX = stepX != 0 ? TileSize / Mathf.Abs(dir.X) : float.MaxValue;
        float deltaY = stepY != 0 ? TileSize / Mathf.Abs(dir.Y) : float.MaxValue;
        float nextX = stepX > 0 ? ((tile.X + 1) * TileSize - from.X) / Mathf.Abs(dir.X)
            : stepX < 0 ? (from.X - tile.X * TileSize) / Mathf.Abs(dir.X) : float.MaxValue;
        float nextY = stepY > 0 ? ((tile.Y + 1) * TileSize - from.Y) / Mathf.Abs(dir.Y)
            : stepY < 0 ? (from.Y - tile.Y * TileSize) / Mathf.Abs(dir.Y) : float.MaxValue;

        // Each step crosses one border, so the walk ends on the last tile after exactly this many.
        int steps = Mathf.Abs(end.X - tile.X) + Mathf.Abs(end.Y - tile.Y);
        for (int i = 0; i <= steps; i++)
        {
            if (IsBlocked(tile)) return false;
            if (tile.X != end.X && (nextX < nextY || tile.Y == end.Y))
            {
                nextX += deltaX;
                tile.X += stepX;
            }
            else
            {
                nextY += deltaY;
                tile.Y += stepY;
            }
        }
        return true;
    }
}
