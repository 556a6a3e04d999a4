/*
 * Names the four sides, using top and bottom rather than up and down.
 */
namespace AshesOfGrace.World;

public enum Direction
{
    Left,
    Right,
    Top,
    Bottom
}
