/*
 * Names the geometric shapes available for area-of-effect abilities.
 */
namespace AshesOfGrace.Combat;

public enum AoeShape
{
    Circle,
    Rectangle,
    Cone
}
