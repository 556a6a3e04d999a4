/*
 * Identifies the kinds of enemy that the combat code distinguishes.
 */
namespace AshesOfGrace.Combat;

public enum EnemyType
{
    Charger,
    Shooter,
    Bomber,
    Lunger
}
