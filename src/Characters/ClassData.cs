/*
 * Enumerates class families, their three tiers, and party roles.
 */
namespace AshesOfGrace.Characters;

public enum ClassFamily
{
    Soldier,
    Apprentice,
    Healer,
    Ranger,
    Rogue
}

public enum ClassTier
{
    Tier1,
    Tier2,
    Tier3
}

public enum Role
{
    Guard,
    Skirmish,
    Backline,
    Support
}
