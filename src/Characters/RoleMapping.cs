/*
 * Maps each class family to the combat role that RoleBehavior.Evaluate switches on: soldiers
 * guard, rogues skirmish, rangers and apprentices share the backline, and healers support.
 */
using Godot;

namespace AshesOfGrace.Characters
{
    public static class RoleMapping
    {
        public static Role GetRole(ClassFamily family)
        {
            // Any family without its own arm gets Guard from the discard case rather than an
            // exception.
            return family switch
            {
                ClassFamily.Soldier    => Role.Guard,
                ClassFamily.Rogue      => Role.Skirmish,
                ClassFamily.Ranger     => Role.Backline,
                ClassFamily.Apprentice => Role.Backline,
                ClassFamily.Healer     => Role.Support,
                _                      => Role.Guard
            };
        }
    }
}
