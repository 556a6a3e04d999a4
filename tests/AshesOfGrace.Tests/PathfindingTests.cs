/*
 * Tests PathGrid and Pathfinder on their own, without a game. Tiles are 25 units square, and
 * WorldToTile floors coordinates, as the tile (-1, 1) centre at (-12.5, 37.5) shows. MarkRect
 * blocks every tile the world rectangle overlaps.
 */
using AshesOfGrace.World;
using Godot;
using Xunit;

namespace AshesOfGrace.Tests;

public class PathfindingTests
{
    [Fact]
    public void FindPathGoesAroundAMarkedWallAndIsNullWhenTheGoalIsWalledIn()
    {
        var grid = new PathGrid();
        // Column x = 4, rows 1 to 8: straight across from (1, 4) to (7, 4) is shut.
        grid.MarkRect(new Vector2(112.5f, 125f), new Vector2(25f, 200f));

        var path = Pathfinder.FindPath(grid, new Vector2I(1, 4), new Vector2I(7, 4));

        Assert.NotNull(path);
        Assert.Equal(new Vector2I(7, 4), path[^1]);
        Assert.DoesNotContain(path, grid.IsBlocked);
        // The path must reach row 0 or row 9 at some point, passing an end of the column.
        Assert.Contains(path, tile => tile.Y <= 0 || tile.Y >= 9);

        // A closed ring of walls around (20, 20).
        grid.MarkRect(new Vector2(512.5f, 462.5f), new Vector2(125f, 25f));
        grid.MarkRect(new Vector2(512.5f, 562.5f), new Vector2(125f, 25f));
        grid.MarkRect(new Vector2(462.5f, 512.5f), new Vector2(25f, 125f));
        grid.MarkRect(new Vector2(562.5f, 512.5f), new Vector2(25f, 125f));

        // An unreachable goal gives null rather than a partial path.
        Assert.Null(Pathfinder.FindPath(grid, new Vector2I(1, 4), new Vector2I(20, 20)));
    }

    [Fact]
    public void MarkRectBlocksTheTilesItCoversByAreaAndLineOfSightStopsAtThem()
    {
        var grid = new PathGrid();
        // Exactly tile (-1, 1): its edges lie on tile borders.
        grid.MarkRect(new Vector2(-12.5f, 37.5f), new Vector2(25f, 25f));
        Assert.True(grid.IsBlocked(-1, 1));
        Assert.False(grid.IsBlocked(0, 1) || grid.IsBlocked(-2, 1) || grid.IsBlocked(-1, 0) || grid.IsBlocked(-1, 2));
        // Two units wide across the corner of four tiles.
        grid.MarkRect(new Vector2(100f, 100f), new Vector2(2f, 2f));
        Assert.True(grid.IsBlocked(3, 3) && grid.IsBlocked(4, 3) && grid.IsBlocked(3, 4) && grid.IsBlocked(4, 4));
        // Flooring sends -0.1 to tile -1 and 24.9 to tile 0.
        Assert.Equal(new Vector2I(-1, 0), PathGrid.WorldToTile(new Vector2(-0.1f, 24.9f)));
        Assert.Equal(new Vector2(-12.5f, 37.5f), PathGrid.TileCenterToWorld(new Vector2I(-1, 1)));

        // Rows 0 and 2 are clear, but any line through tile (-1, 1) is blocked. This includes the
        // diagonal and a zero-length line at a point inside that tile.
        Assert.False(grid.HasLineOfSight(new Vector2(-60f, 37.5f), new Vector2(40f, 37.5f)));
        Assert.False(grid.HasLineOfSight(new Vector2(-60f, 60f), new Vector2(40f, 10f)));
        Assert.True(grid.HasLineOfSight(new Vector2(-60f, 10f), new Vector2(40f, 10f)));
        Assert.True(grid.HasLineOfSight(new Vector2(-60f, 60f), new Vector2(40f, 60f)));
        Assert.False(grid.HasLineOfSight(new Vector2(-10f, 30f), new Vector2(-10f, 30f)));
    }
}
