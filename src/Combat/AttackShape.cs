/*
 * Names the geometric shapes an attack's hit area can take.
 */
namespace AshesOfGrace.Combat;

public enum AttackShape
{
    Arc,
    Cone,
    Line,
    Circle
}
