/*
 * Builds a per-tile visibility map from the registered sight sources, hides off-sight enemies, and
 * shades the camera's view with rectangles. Each physics frame it does three things in order.
 * First it rebuilds the visible set from the live sources, which also adds to the explored set.
 * Then it shows or hides each node in the "enemies" group by its tile. Finally it requests a
 * redraw. Visible tiles are left undrawn, explored tiles get a translucent cover and never-seen
 * tiles get an opaque one. Both sets use the same packed tile keys.
 */
using System.Collections.Generic;
using Godot;

namespace AshesOfGrace.World;

/// <summary>
/// Tile-based (25x25) fog of war drawn over everything outside the sight
/// circles of the registered sight sources. Tiles seen before are drawn
/// tinted instead of black, and enemies outside sight are hidden.
/// </summary>
public partial class FogOfWar : Node2D
{
    /// <summary>
    /// Shared by the tile keys, world-to-tile conversion and the drawn rectangle size, so all three
    /// stay on the same grid.
    /// </summary>
    public const int TileSize = 25;
    public const float SightRange = 280f;

    /// <summary>Cells currently inside a sight circle this frame.</summary>
    private readonly HashSet<long> _visible = new();

    /// <summary>Cells revealed at least once; drawn tinted instead of black.</summary>
    private readonly HashSet<long> _explored = new();

    private readonly List<Node2D> _sightSources = new();

    public override void _Ready()
    {
        // Raises the fog's draw order so its rectangles cover nodes with a lower ZIndex.
        ZIndex = 100;
    }

    public void RegisterSightSource(Node2D source)
    {
        if (source != null && !_sightSources.Contains(source))
        {
            _sightSources.Add(source);
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        // Must run before the enemy update, which reads the freshly rebuilt visible set.
        UpdateVisibility();
        UpdateEnemyVisibility();
        QueueRedraw();
    }

    private void UpdateVisibility()
    {
        _visible.Clear();

        // Iterates backwards so RemoveAt does not shift an unchecked element into the current
        // index.
        for (int i = _sightSources.Count - 1; i >= 0; i--)
        {
            if (!GodotObject.IsInstanceValid(_sightSources[i]))
            {
                _sightSources.RemoveAt(i);
            }
        }

        foreach (Node2D source in _sightSources)
        {
            MarkCircleAround(source.GlobalPosition);
        }
    }

    private void MarkCircleAround(Vector2 origin)
    {
        Vector2I centre = WorldToTile(origin);
        // 280 / 25 = 11.2 rounds up to 12 tiles, so radiusSquared is 144 and a tile offset of (12,
        // 0) is still included.
        int radiusTiles = Mathf.CeilToInt(SightRange / TileSize);
        int radiusSquared = radiusTiles * radiusTiles;

        for (int dx = -radiusTiles; dx <= radiusTiles; dx++)
        {
            for (int dy = -radiusTiles; dy <= radiusTiles; dy++)
            {
                if (dx * dx + dy * dy <= radiusSquared)
                {
                    AddVisible(new Vector2I(centre.X + dx, centre.Y + dy));
                }
            }
        }
    }

    private void AddVisible(Vector2I tile)
    {
        long key = TileKey(tile.X, tile.Y);
        _visible.Add(key);
        _explored.Add(key);
    }

    /// <summary>
    /// Casting to uint first keeps a negative y from sign-extending into the x half; for example,
    /// (-1, 2) packs to 0xFFFFFFFF00000002.
    /// </summary>
    private static long TileKey(int x, int y) => ((long)(uint)x << 32) | (uint)y;

    /// <summary>
    /// Flooring rather than truncating maps a position of -1 px to tile -1, not tile 0.
    /// </summary>
    private static Vector2I WorldToTile(Vector2 worldPos) => new(
        Mathf.FloorToInt(worldPos.X / TileSize),
        Mathf.FloorToInt(worldPos.Y / TileSize));

    public bool IsWorldPositionVisible(Vector2 worldPos)
    {
        Vector2I tile = WorldToTile(worldPos);
        return _visible.Contains(TileKey(tile.X, tile.Y));
    }

    private void UpdateEnemyVisibility()
    {
        foreach (Node node in GetTree().GetNodesInGroup("enemies"))
        {
            if (node is Node2D enemy)
            {
                enemy.Visible = IsWorldPositionVisible(enemy.GlobalPosition);
            }
        }
    }

    public override void _Draw()
    {
        Camera2D? camera = GetViewport().GetCamera2D();
        if (camera == null)
        {
            return;
        }

        // Cover the full viewport: size is in pixels but _Draw is in world space.
        Vector2 viewportSize = GetViewport().GetVisibleRect().Size;
        Vector2 zoom = camera.Zoom;
        // Converts pixels to world units; a 1280-pixel-wide viewport at zoom 2 gives 320 units
        // either side of the camera.
        Vector2 halfExtent = new(viewportSize.X / (2f * zoom.X), viewportSize.Y / (2f * zoom.Y));
        Vector2 min = camera.GlobalPosition - halfExtent;
        Vector2 max = camera.GlobalPosition + halfExtent;

        // The extra tile on each side covers tiles only partly inside the view.
        int minX = Mathf.FloorToInt(min.X / TileSize) - 1;
        int maxX = Mathf.FloorToInt(max.X / TileSize) + 1;
        int minY = Mathf.FloorToInt(min.Y / TileSize) - 1;
        int maxY = Mathf.FloorToInt(max.Y / TileSize) + 1;

        Color black = new(0f, 0f, 0f, 1f);
        Color tinted = new(0f, 0f, 0f, 0.65f);

        for (int tx = minX; tx <= maxX; tx++)
        {
            for (int ty = minY; ty <= maxY; ty++)
            {
                long key = TileKey(tx, ty);
                if (_visible.Contains(key))
                {
                    continue;
                }

                // Only tiles outside the current sight reach here; explored tiles use the
                // 0.65-alpha colour.
                Color drawColor = _explored.Contains(key) ? tinted : black;
                DrawRect(new Rect2(tx * TileSize, ty * TileSize, TileSize, TileSize), drawColor);
            }
        }
    }
}
