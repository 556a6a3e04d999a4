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
        Assert.Contains(path, tile => tile.Y <= 0 || tile.Y >= 9);

        // A closed ring of walls around (20, 20).
        grid.MarkRect(new Vector2(512.5f, 462.5f), new Vector2(125f, 25f));
        grid.MarkRect(new Vector2(512.5f, 562.5f), new Vector2(125f, 25f));
        grid.MarkRect(new Vector2(462.5f, 512.5f), new Vector2(25f, 125f));
        grid.MarkRect(new Vector2(562.5f, 512.5f), new Vector2(25f, 125f));

        Assert.Null(Pathfinder.FindPath(grid, new Vector2I(1, 4), new Vector2I(20, 20)));
    }
}
