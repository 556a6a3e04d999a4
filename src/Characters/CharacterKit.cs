/*
 * Holds a character's starting passive and active ability ids and checks both list sizes against
 * caps, reporting breaches through Godot's error log instead of throwing.
 */
using Godot;
using System.Collections.Generic;
using AshesOfGrace.Combat;

namespace AshesOfGrace.Characters;

// Starter kit for a playable character: passive ids + up to 2 active ability ids.
public class CharacterKit
{
    public List<string> StarterPassiveIds { get; set; } = new();
    public List<ActiveAbilityId> StarterActiveIds { get; set; } = new();

    public const int MaxActivesPerCharacter = 2;

    /// <summary>
    /// Runs both checks even after one fails, so both breaches get logged; returns true only when
    /// neither count exceeds its cap, and a count equal to the cap passes.
    /// </summary>
    public bool Validate(string ownerLabel, int passiveCap)
    {
        bool ok = true;
        if (StarterPassiveIds.Count > passiveCap)
        {
            GD.PushError($"CharacterKit '{ownerLabel}': {StarterPassiveIds.Count} starter passives exceeds cap of {passiveCap}");
            ok = false;
        }
        if (StarterActiveIds.Count > MaxActivesPerCharacter)
        {
            GD.PushError($"CharacterKit '{ownerLabel}': {StarterActiveIds.Count} starter actives exceeds cap of {MaxActivesPerCharacter}");
            ok = false;
        }
        return ok;
    }
}
