using System.Collections.Generic;
using AshesOfGrace.Characters;
using Godot;

namespace AshesOfGrace.Combat;

/// <summary>
/// Static helper for Soldier Protect Target healing. Guardians register and
/// unregister themselves; FindGuardianFor returns the nearest eligible one.
///
/// This is intentionally a pure static (no autoload, no Node).
/// Identity-based comparison is used when excluding the wounded member.
/// </summary>
public static class GuardianRegistry
{
	private static readonly List<PartyMember> _active = new();

	/// <summary>
	/// Distance cap and tie-break start. Only guardians strictly closer than 200 can be returned.
	/// </summary>
	public const float Range = 200f;
	public const float SoldierShare = 1f / 3f;
	public const float OriginalShare = 2f / 3f;

	public static void Register(PartyMember soldier)
	{
		// Duplicates are ignored, so each guardian is checked once per search.
		if (soldier is null || _active.Contains(soldier))
		{
			return;
		}

		_active.Add(soldier);
	}

	public static void Unregister(PartyMember soldier)
	{
		// Freed guardians that never unregister stay in the list and are skipped during search.
		_active.Remove(soldier);
	}

	/// <summary>
	/// Returns the closest alive, non-downed guardian within Range, or null if none.
	/// Skips freed entries as it iterates.
	/// </summary>
	public static PartyMember FindGuardianFor(PartyMember wounded)
	{
		if (wounded is null)
		{
			return null;
		}

		return FindNearestGuardian(wounded.GlobalPosition, wounded);
	}

	/// <summary>
	/// Overload for cases where only the wounded position is known
	/// (e.g. the body has already been freed).
	/// </summary>
	public static PartyMember FindGuardianForPosition(Vector2 woundedPosition)
	{
		return FindNearestGuardian(woundedPosition, exclude: null);
	}

	private static PartyMember FindNearestGuardian(Vector2 woundedPos, PartyMember exclude)
	{
		PartyMember best = null;
		// Starting at Range makes the strict comparison below also enforce the range limit. When
		// two guardians are equally close, the one registered first wins.
		float bestDist = Range;

		for (int i = 0; i < _active.Count; i++)
		{
			PartyMember guardian = _active[i];
			if (guardian is null || !GodotObject.IsInstanceValid(guardian))
			{
				continue;
			}

			// The == operator on a Godot object compares references, so the wounded member never
			// counts as its own guardian.
			if (guardian == exclude) // identity comparison
			{
				continue;
			}

			if (guardian.IsDowned)
			{
				continue;
			}

			// A guardian without a Health component is still eligible.
			if (guardian.Health is not null && guardian.Health.IsDead)
			{
				continue;
			}

			float dist = guardian.GlobalPosition.DistanceTo(woundedPos);
			if (dist >= bestDist)
			{
				continue;
			}

			bestDist = dist;
			best = guardian;
		}

		return best;
	}
}
