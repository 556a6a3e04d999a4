/*
 * Marks whether an active ability is cast in melee or at range.
 */
namespace AshesOfGrace.Combat;

public enum AbilityCastType
{
    Melee,
    Ranged
}
