/*
 * Holds the fixed data for one active ability and decides which class families may use it.
 */
using System;
using System.Collections.Generic;
using AshesOfGrace.Characters;
using Godot;

namespace AshesOfGrace.Combat;

public class ActiveAbilityDefinition
{
    public ActiveAbilityId Id;
    public string Name;
    public float Cooldown;
    public float WindupDuration;
    public float ChannelDuration;
    public bool HoldToAim;
    public Color Color;
    public string Description;
    public AbilityCastType CastType;
    public HashSet<ClassFamily> AllowedClasses = new HashSet<ClassFamily>();
    public bool LocksCaster = true;

    public bool IsAllowedFor(ClassFamily family)
    {
        // A null or empty set means no restriction, so a definition that never adds a family is
        // allowed for every family.
        if (AllowedClasses == null || AllowedClasses.Count == 0) return true;
        return AllowedClasses.Contains(family);
    }
}
