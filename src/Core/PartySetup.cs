/*
 * Static storage that persists across scene changes: a list of party members with their class
 * family and passive ids, four optional hotkey abilities, and a configured flag. Reset returns all
 * three to their empty state.
 */
using System.Collections.Generic;
using AshesOfGrace.Characters;
using AshesOfGrace.Combat;

namespace AshesOfGrace.Core
{
    /// <summary>
    /// Stores the player's chosen party configuration between scene transitions.
    /// </summary>
    public static class PartySetup
    {
        public class MemberSetup
        {
            public string DisplayName;
            public ClassFamily ClassFamily;
            public List<string> PassiveIds = new List<string>();
        }

        public static bool IsConfigured;

        public static readonly List<MemberSetup> Members = new List<MemberSetup>();
        public static readonly ActiveAbilityId?[] Hotkeys = new ActiveAbilityId?[4];

        public static void Reset()
        {
            IsConfigured = false;
            Members.Clear();
            // Hotkeys is a fixed-size array, so its slots are set to null rather than removed, and
            // its length stays at four.
            for (int i = 0; i < Hotkeys.Length; i++) Hotkeys[i] = null;
        }
    }
}
