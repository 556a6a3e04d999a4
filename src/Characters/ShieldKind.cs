/*
 * Names the two kinds of shield: one-hit and damage.
 */
namespace AshesOfGrace.Characters;

public enum ShieldKind
{
    OneHit,
    Damage
}
