using Godot;
using System;
using System.Collections.Generic;
using AshesOfGrace.Characters;
using AshesOfGrace.Core;

namespace AshesOfGrace.Combat
{
	// Central router for party-class active abilities: slot assignment,
	// cooldowns, hold-to-aim preview, and dispatch of the released effect
	// (VFX zones, projectiles, ally charge) on top of the existing
	// AoEZone / Projectile / HealingZone systems. Each slot is bound to
	// the member whose class can legally cast it (see ResolveOwner).
	public partial class ActiveAbilityManager : Node
	{
		public const int SlotCount = 4;

		// Per-slot caster ownership is resolved against the PartyMember list
		// in AssignSlot and again in Initialize, since the party may not be
		// built yet when the slots are first assigned.

		private readonly ActiveAbilityDefinition[] _slots = new ActiveAbilityDefinition[SlotCount];
		private readonly PartyMember[] _slotCasters = new PartyMember[SlotCount];
		private readonly float[] _cooldownTimers = new float[SlotCount];

		private List<PartyMember> _party = new();
		private Node2D _commander;

		// Windup state - set by StartWindup, cleared on release / cancel / death.
		// Everything below those in the same group is "live" only while
		// _windupSlot >= 0; the next press re-seeds these fields.
		private int _windupSlot = -1;
		private PartyMember _windupCaster;
		private Vector2 _windupAim;
		private bool _windupFired;
		private AbilityPreview _preview;
		private CastBar _castBar;
		private bool _isAiming;            // hold-to-aim hasn't released yet
		private float _windupElapsed;
		private float _channelElapsed;

		public bool IsWindingUp => _windupSlot >= 0;
		public bool IsChanneling => _windupFired && _windupSlot >= 0;

		// Channel-tick state. Each channelled ability needs the cursor /
		// player position captured at wind-up end and an accumulator that
		// fires one effect per tick interval. Reset on every new wind-up.
		private Vector2 _channelAimDir = Vector2.Right;
		private Vector2 _channelAimPos;
		private float _channelArrowAccum;
		private const float LineVolleyArrowInterval = 0.08f;
		private const float TargetVolleyArrowInterval = 0.12f;

		public void Initialize(List<PartyMember> party)
		{
			_party = party;
			_commander = GetTree().GetFirstNodeInGroup("commander") as Node2D;
			// Slots assigned before the party list was populated are
			// re-resolved against the now-known members.
			for (int i = 0; i < SlotCount; i++)
			{
				// Casters are resolved again here because AssignSlot may have run against an empty
				// party list and left the caster null.
				if (_slots[i] != null) _slotCasters[i] = ResolveOwner(_slots[i]);
			}
		}

		public void AssignSlot(int slotIndex, ActiveAbilityId abilityId)
		{
			if (slotIndex < 0 || slotIndex >= SlotCount) return;
			_slots[slotIndex] = ActiveAbilityDatabase.Get(abilityId);
			_slotCasters[slotIndex] = ResolveOwner(_slots[slotIndex]);
			// Reassigning a slot always resets its cooldown to ready.
			_cooldownTimers[slotIndex] = 0f;
		}

		private PartyMember ResolveOwner(ActiveAbilityDefinition def)
		{
			if (def == null) return null;
			foreach (var m in _party)
			{
				if (m?.AssignedClass == null) continue;
				// The first member in party order whose class family is allowed becomes the
				// caster. Later eligible members are never chosen.
				if (def.IsAllowedFor(m.AssignedClass.Family)) return m;
			}
			return null;
		}

		public ActiveAbilityDefinition GetSlot(int slotIndex)
		{
			if (slotIndex < 0 || slotIndex >= SlotCount) return null;
			return _slots[slotIndex];
		}

		public float GetChargePercent(int slotIndex)
		{
			var def = GetSlot(slotIndex);
			// An empty slot or a slot with no cooldown always reads as fully charged.
			if (def == null || def.Cooldown <= 0f) return 1f;
			// Cooldown 10 with 2.5 seconds left gives 1 - 0.25 = 0.75. The clamp covers timers
			// that have ticked below zero.
			return Mathf.Clamp(1f - _cooldownTimers[slotIndex] / def.Cooldown, 0f, 1f);
		}

		public bool IsCharged(int slotIndex) => GetSlot(slotIndex) != null && _cooldownTimers[slotIndex] <= 0f;

		public override void _PhysicsProcess(double delta)
		{
			float dt = (float)delta;
			// Per-slot cooldowns always tick (regardless of which member is alive)
			for (int i = 0; i < SlotCount; i++)
			{
				// Timers tick down even while a wind-up is in progress and can overshoot slightly
				// below zero. IsCharged treats any value of 0 or less as ready.
				if (_cooldownTimers[i] > 0f) _cooldownTimers[i] -= dt;
			}
			TickWindup(dt);
		}

		// Drive the post-commit wind-up timer so the cast bar fills even
		// when no Input.IsActionPressed activity is pumping it. Fires the
		// ability + starts cooldown at wind-up end. Cancellation paths
		// wire through ClearWindup.
		private void TickWindup(float dt)
		{
			if (_windupSlot < 0) return;
			var def = _slots[_windupSlot];
			var caster = _windupCaster;
			// The caster may have been freed while winding up. IsInstanceValid catches a disposed
			// node that a plain null check would miss.
			if (def == null || caster == null || !GodotObject.IsInstanceValid(caster))
			{
				ClearWindup();
				return;
			}
			// Caster death / downed / stunned cancels the wind-up: drop the
			// preview VFX, free the cast bar, and keep the slot ready if the
			// ability hadn't fired yet.
			if (caster.Health.IsDead || caster.IsDowned || caster.IsStunned)
			{
				// A refund happens only when nothing has fired yet. A channel interrupted partway
				// through keeps its full cooldown.
				if (!_windupFired)
				{
					_cooldownTimers[_windupSlot] = 0f;
				}
				ClearWindup();
				return;
			}
			if (!_windupFired)
			{
				// Press-and-hold abilities hold the wind-up in the aiming state -
				// hold position follows the cursor in UpdateWindup, the commit
				// timer starts on the release. Tap abilities never set _isAiming.
				if (_isAiming) return;
				_windupElapsed += dt;
				if (_castBar != null)
				{
					_castBar.Progress = def.WindupDuration > 0f
						? Mathf.Clamp(_windupElapsed / def.WindupDuration, 0f, 1f)
						: 1f;
				}
				if (_windupElapsed >= def.WindupDuration)
				{
					FireFromWindup();
				}
			}
			else
			{
				// Channelled effect post-fire: tick the periodic effect while
				// the cast bar counts down, then auto-clear.
				float prev = _channelElapsed;
				_channelElapsed += dt;
				if (_castBar != null)
				{
					_castBar.IsChanneling = true;
					_castBar.Progress = def.ChannelDuration > 0f
						? Mathf.Clamp(_channelElapsed / def.ChannelDuration, 0f, 1f)
						: 1f;
				}
				TickChannel(def, caster, prev, _channelElapsed);
				// The check comes after TickChannel, so the final slice of time still gets its
				// effects before ClearWindup resets the state.
				if (_channelElapsed >= def.ChannelDuration) ClearWindup();
			}
		}

		private void TickChannel(ActiveAbilityDefinition def, PartyMember caster, float prev, float now)
		{
			switch (def.Id)
			{
				case ActiveAbilityId.RangerLineVolley:
					ChannelLineVolley(caster, prev, now);
					break;
				case ActiveAbilityId.RangerTargetVolley:
					ChannelTargetVolley(caster, prev, now);
					break;
				case ActiveAbilityId.HealerLifebloom:
					ChannelLifebloom(caster, prev, now);
					break;
			}
		}

		private void FireFromWindup()
		{
			int idx = _windupSlot;
			var def = _slots[idx];
			var caster = _windupCaster;
			var aim = _windupAim;
			// Cast the effect now, then start the cooldown.
			ExecuteAbility(def, caster, aim);
			// The cooldown starts only when the effect actually fires. A wind-up cancelled before
			// this point leaves the slot charged.
			_cooldownTimers[idx] = def.Cooldown;
			// For instant casts we're done; channelled casts continue.
			_windupFired = true;
			_channelElapsed = 0f;
			// _windupFired is set before the instant-cast clear. Once the ability has fired, the
			// death/stun cancel path will not refund the cooldown set above.
			if (def.ChannelDuration <= 0f) ClearWindup();
		}

		public void OnPartyAttackLanded(PartyMember member)
		{
			// No active abilities are wired to respond to ordinary attacks.
		}

		// Shave seconds off every cooling-down slot owned by this member.
		public void ReduceOwnedSlotCooldowns(PartyMember member, float seconds)
		{
			if (member == null || seconds <= 0f) return;
			for (int i = 0; i < SlotCount; i++)
			{
				// Only slots whose resolved caster is this member are affected. Timers are floored
				// at 0 so a large reduction can't push them far negative.
				if (_slotCasters[i] != member) continue;
				if (_cooldownTimers[i] <= 0f) continue;
				_cooldownTimers[i] = Mathf.Max(0f, _cooldownTimers[i] - seconds);
			}
		}

		// Press ability key. Starts a wind-up; returns silently when the
		// slot is empty (or the wind-up criteria aren't met).
		public void StartWindup(int slotIndex, Vector2 cursorWorld)
		{
			// Only one ability at a time. Pressing a second ability key while
			// one is winding up is ignored until the first one release/cancels.
			if (IsWindingUp) return;
			var def = GetSlot(slotIndex);
			if (def == null || !IsCharged(slotIndex)) return;
			var caster = _slotCasters[slotIndex];
			// A stunned caster is not rejected here. TickWindup cancels the wind-up on the next
			// physics frame and refunds the cooldown, because nothing has fired yet.
			if (caster == null || caster.Health.IsDead || caster.IsDowned) return;

			_windupSlot = slotIndex;
			_windupCaster = caster;
			_windupAim = cursorWorld;
			_windupElapsed = 0f;
			_windupFired = false;
			_channelElapsed = 0f;
			// Tap abilities start the wind-up timer right away. Hold-to-aim abilities wait in the
			// aiming state until ReleaseWindup.
			_isAiming = def.HoldToAim;
			// For hold-to-aim abilities this is set again on release. ClearWindup always resets
			// it, whatever path ends the cast.
			if (def.LocksCaster) caster.IsAbilityCasting = true;

			// Preview VFX persists for the duration of the wind-up.
			_preview = new AbilityPreview { PreviewColor = def.Color };
			GetTree().CurrentScene.AddChild(_preview);

			// Cast bar appears only for casts that have either a wind-up or
			// a channel duration, and only for non-hold-to-aim abilities -
			// hold-to-aim casts wait for the release before starting the bar.
			if (!_isAiming)
			{
				// An ability with zero wind-up and zero channel gets no bar. Every later use of
				// _castBar is null-checked for that reason.
				bool hasBar = def.WindupDuration > 0f || def.ChannelDuration > 0f;
				if (hasBar)
				{
					_castBar = new CastBar { Caster = caster, BarColor = def.Color };
					GetTree().CurrentScene.AddChild(_castBar);
				}
			}

			// Both are run once at the press so the hold position and preview appear before the
			// first UpdateWindup call.
			UpdateCasterPosition(def);
			UpdatePreview(def);
		}

		// Per-frame aim update while the key is held (hold-to-aim shapes)
		// or while winding up a tap-cast.
		public void UpdateWindup(Vector2 cursorWorld)
		{
			if (!IsWindingUp || _windupCaster == null) return;
			// Tap-casts keep the firing position locked at commit; only
			// press-and-hold abilities drive their hold position and preview
			// from the live cursor.
			if (!_isAiming) return;
			_windupAim = cursorWorld;
			var def = _slots[_windupSlot];
			UpdateCasterPosition(def);
			UpdatePreview(def);
		}

		// Held-to-aim key released: start the cast bar, and fire right away
		// for abilities without a wind-up.
		public void ReleaseWindup(int slotIndex)
		{
			// Releasing a key other than the one that started the wind-up is ignored. So is a
			// release after the wind-up has already been cleared.
			if (_windupSlot != slotIndex || _windupCaster == null) return;
			var def = _slots[slotIndex];
			if (def == null) { ClearWindup(); return; }
			if (!def.HoldToAim) return; // only hold-to-aim casts respond to release
			// A second release event after aiming has ended must not create another bar or fire
			// twice.
			if (!_isAiming) return;     // wind-up already firing per the normal commit path

			_isAiming = false;
			if (def.LocksCaster) _windupCaster.IsAbilityCasting = true;
			if (def.WindupDuration > 0f || def.ChannelDuration > 0f)
			{
				_castBar = new CastBar { Caster = _windupCaster, BarColor = def.Color };
				GetTree().CurrentScene.AddChild(_castBar);
			}
			// Instant casts fire now; the rest fire from TickWindup.
			if (def.WindupDuration <= 0f) FireFromWindup();
		}

		/// <summary>
		/// This is the single teardown for release, cancel, death and channel end. It resets every
		/// windup field so the next StartWindup starts from a clean state. QueueFree is deferred,
		/// so the nodes vanish at the end of the frame.
		/// </summary>
		private void ClearWindup()
		{
			if (_windupCaster != null)
			{
				_windupCaster.IsAbilityCasting = false;
				// A null hold position releases the caster from the position pinned during the
				// wind-up.
				_windupCaster.AbilityHoldPosition = null;
			}
			if (_preview != null && GodotObject.IsInstanceValid(_preview))
				_preview.QueueFree();
			if (_castBar != null && GodotObject.IsInstanceValid(_castBar))
				_castBar.QueueFree();
			_preview = null;
			_castBar = null;
			_windupSlot = -1;
			_windupCaster = null;
			_isAiming = false;
			_windupElapsed = 0f;
			_windupFired = false;
			_channelElapsed = 0f;
		}

		// Caster positioning during wind-up: in front of the commander
		// (toward the aim point) for projectile casts, behind him (opposite
		// the cast direction) for everything else. Uses the captured
		// _windupAim as the aim point.
		private void UpdateCasterPosition(ActiveAbilityDefinition def)
		{
			if (_commander == null || _windupCaster == null) return;
			var origin = _commander.GlobalPosition;
			var fromAim = _windupAim - origin;
			// If the aim sits on the commander (squared length under 0.01, i.e. less than 0.1
			// units away), the code falls back to facing right rather than normalizing a near-zero
			// vector.
			var aimDir = fromAim.LengthSquared() > 0.01f ? fromAim.Normalized() : Vector2.Right;
			Vector2 hold;
			switch (def.CastType)
			{
				case AbilityCastType.Ranged:
					// Projectile casters stand 18 units toward the aim point, and all other
					// casters stand 18 units behind the commander. The position is measured from
					// the commander, not from the caster.
					hold = origin + aimDir * 18f;
					break;
				default:
					hold = origin - aimDir * 18f;
					break;
			}
			_windupCaster.AbilityHoldPosition = hold;
		}

		private void UpdatePreview(ActiveAbilityDefinition def)
		{
			// The preview is anchored on the caster's own position. The hold position above, by
			// contrast, is anchored on the commander.
			if (_preview == null || _windupCaster == null) return;
			var origin = _windupCaster.GlobalPosition;
			var fromAim = _windupAim - origin;
			var aimDir = fromAim.LengthSquared() < 0.01f ? Vector2.Right : fromAim.Normalized();
			// These sizes mirror the ones used in the matching Execute methods. Changing one
			// without the other makes the preview misreport the hit area. Ability ids not listed
			// here leave the preview's default shape.
			switch (def.Id)
			{
				case ActiveAbilityId.ShieldCharge:
					_preview.Shape = AoeShape.Rectangle;
					_preview.Length = 260f;  // ~13 tiles - long lane
					_preview.Width = 70f;    // ~3.5 tiles - lane crew
					_preview.Facing = aimDir.Angle();
					_preview.GlobalPosition = origin;
					break;
				case ActiveAbilityId.SoldierGreatSwing:
					_preview.Shape = AoeShape.Cone;
					_preview.Radius = 110f;  // ~5.5 tiles - chunky arc
					_preview.ArcWidth = Mathf.DegToRad(153f);
					_preview.Facing = aimDir.Angle();
					_preview.GlobalPosition = origin;
					break;
				case ActiveAbilityId.Sanctuary:
					_preview.Shape = AoeShape.Circle;
					_preview.Radius = 110f;  // ~5.5 tiles
					_preview.GlobalPosition = _windupAim;
					break;
				case ActiveAbilityId.ShadowStrike:
					_preview.Shape = AoeShape.Circle;
					_preview.Radius = 80f;
					_preview.GlobalPosition = _windupAim;
					break;
				case ActiveAbilityId.Volley:
					_preview.Shape = AoeShape.Cone;
					_preview.Radius = 320f;  // ~16 tiles - long range
					_preview.ArcWidth = Mathf.DegToRad(63f);
					_preview.Facing = aimDir.Angle();
					_preview.GlobalPosition = origin;
					break;
				case ActiveAbilityId.Fireball:
					_preview.Shape = AoeShape.Circle;
					_preview.Radius = 80f;
					_preview.GlobalPosition = _windupAim;
					break;
				case ActiveAbilityId.ApprenticeIceBlast:
					_preview.Shape = AoeShape.Circle;
					_preview.Radius = 140f; // ~7 tiles - big blast
					_preview.GlobalPosition = origin;
					break;
				case ActiveAbilityId.ApprenticeLightning:
					_preview.Shape = AoeShape.Circle;
					_preview.Radius = 90f;  // ~4.5 tiles
					_preview.GlobalPosition = _windupAim;
					break;
				case ActiveAbilityId.ApprenticeTornado:
					_preview.Shape = AoeShape.Circle;
					_preview.Radius = 90f;  // ~4.5 tiles
					_preview.GlobalPosition = _windupAim;
					break;
				case ActiveAbilityId.RangerLineVolley:
					_preview.Shape = AoeShape.Rectangle;
					_preview.Length = 600f;  // ~30 tiles - long sight-line
					_preview.Width = 24f;    // skinny lane
					_preview.Facing = aimDir.Angle();
					_preview.GlobalPosition = origin;
					break;
				case ActiveAbilityId.RangerTargetVolley:
					_preview.Shape = AoeShape.Circle;
					_preview.Radius = 90f;   // ~4.5 tile target window
					_preview.GlobalPosition = _windupAim;
					break;
				case ActiveAbilityId.RangerConeOfArrows:
					_preview.Shape = AoeShape.Cone;
					_preview.Radius = 240f;  // ~12 tiles - burst cone
					_preview.ArcWidth = Mathf.DegToRad(81f);
					_preview.Facing = aimDir.Angle();
					_preview.GlobalPosition = origin;
					break;
				case ActiveAbilityId.RangerHeavyArrow:
					_preview.Shape = AoeShape.Rectangle;
					_preview.Length = 800f;  // ~40 tiles - line all the way to the cursor
					_preview.Width = 14f;    // skinny - reads as a single-projectile lane
					_preview.Facing = aimDir.Angle();
					_preview.GlobalPosition = origin;
					break;
				case ActiveAbilityId.RogueDecoy:
					_preview.Shape = AoeShape.Circle;
					_preview.Radius = 70f;   // ~3.5 tile ring around the rogue
					_preview.GlobalPosition = origin;
					break;
				case ActiveAbilityId.RogueChargeSlash:
					_preview.Shape = AoeShape.Rectangle;
					_preview.Length = 320f;  // ~16 tiles - long dash line
					_preview.Width = 32f;    // ~1.6 tiles - slash thickness
					_preview.Facing = aimDir.Angle();
					_preview.GlobalPosition = origin;
					break;
				case ActiveAbilityId.HealerBenediction:
					_preview.Shape = AoeShape.Circle;
					_preview.Radius = 80f;   // widened for the magic-circle
					_preview.GlobalPosition = origin;
					break;
				case ActiveAbilityId.HealerLifebloom:
					_preview.Shape = AoeShape.Circle;
					_preview.Radius = 60f;   // ~3 tiles - narrow bond aura
					_preview.GlobalPosition = origin;
					break;
				case ActiveAbilityId.HealerChampionsBoon:
					_preview.Shape = AoeShape.Circle;
					_preview.Radius = 40f;   // cursor-radius single-target boon
					_preview.GlobalPosition = _windupAim;
					break;
			}
		}

		private void ExecuteAbility(ActiveAbilityDefinition def, PartyMember caster, Vector2 cursorWorld)
		{
			switch (def.Id)
			{
				case ActiveAbilityId.ShieldCharge:
					ExecuteChargeRush(caster, cursorWorld);
					break;
				case ActiveAbilityId.SoldierGreatSwing:
					ExecuteSoldierGreatSwing(caster, cursorWorld);
					break;
				case ActiveAbilityId.Sanctuary:
					ExecuteSanctuary(caster, cursorWorld);
					break;
				case ActiveAbilityId.ShadowStrike:
					ExecuteShadowStrike(caster, cursorWorld);
					break;
				case ActiveAbilityId.Volley:
					ExecuteVolley(caster, cursorWorld);
					break;
				case ActiveAbilityId.Fireball:
					ExecuteFireball(caster, cursorWorld);
					break;
				case ActiveAbilityId.ApprenticeIceBlast:
					ExecuteIceBlast(caster, cursorWorld);
					break;
				case ActiveAbilityId.ApprenticeLightning:
					ExecuteLightningStrike(caster, cursorWorld);
					break;
				case ActiveAbilityId.ApprenticeTornado:
					ExecuteTornado(caster, cursorWorld);
					break;
				case ActiveAbilityId.RangerLineVolley:
					ExecuteRangerLineVolley(caster, cursorWorld);
					break;
				case ActiveAbilityId.RangerTargetVolley:
					ExecuteRangerTargetVolley(caster, cursorWorld);
					break;
				case ActiveAbilityId.RangerConeOfArrows:
					ExecuteRangerConeOfArrows(caster, cursorWorld);
					break;
				case ActiveAbilityId.RangerHeavyArrow:
					ExecuteRangerHeavyArrow(caster, cursorWorld);
					break;
				case ActiveAbilityId.RogueDecoy:
					ExecuteRogueDecoy(caster, cursorWorld);
					break;
				case ActiveAbilityId.RogueChargeSlash:
					ExecuteRogueChargeSlash(caster, cursorWorld);
					break;
				case ActiveAbilityId.HealerBenediction:
					ExecuteHealerBenediction(caster, cursorWorld);
					break;
				case ActiveAbilityId.HealerLifebloom:
					ExecuteHealerLifebloom(caster, cursorWorld);
					break;
				case ActiveAbilityId.HealerChampionsBoon:
					ExecuteHealerChampionsBoon(caster, cursorWorld);
					break;
			}
		}

		private void ExecuteChargeRush(PartyMember caster, Vector2 cursorWorld)
		{
			// Soldier Charge (Shield Guard): one-shot dash along the cursor
			// axis, ~13 tiles. The zone covers the whole rectangle so enemies
			// caught in the dash lane get hit. Damage scales with the
			// member's attack damage.
			var dir = (cursorWorld - caster.GlobalPosition).Normalized();
			// A cursor sitting exactly on the caster normalizes to zero, so the code falls back to
			// facing right.
			if (dir == Vector2.Zero) dir = Vector2.Right;
			float dashDamage = caster.AttackDamage * 2.0f;
			var charge = new AoeZone
			{
				Hostile = false,
				Shape = AoeShape.Rectangle,
				Facing = dir.Angle(),
				Length = 260f,  // ~13 tiles - long lane sweep
				Width = 70f,    // ~3.5 tiles - lane crew
				Damage = dashDamage,
				KnockbackForce = 280f,
				StunDuration = 0.25f,
				TelegraphDuration = 0.05f,
				LingerDuration = 0.0f,
				GlobalPosition = caster.GlobalPosition,
			};
			GetTree().CurrentScene.AddChild(charge);
			// Kick the soldier forward so the dash covers the lane length
			// over the impulse duration.
			caster.ApplyImpulse(dir * 928.5714f /* 260 / 0.28 */, 0.28f);
		}

		private void ExecuteSoldierGreatSwing(PartyMember caster, Vector2 cursorWorld)
		{
			var dir = (cursorWorld - caster.GlobalPosition).Normalized();
			if (dir == Vector2.Zero) dir = Vector2.Right;
			// Wide chunky swing. Hits everything in the arc.
			var sweep = new AoeZone
			{
				Hostile = false,
				Shape = AoeShape.Cone,
				Facing = dir.Angle(),
				Radius = 110f,  // ~5.5 tiles - chunky swing
				ArcWidth = Mathf.DegToRad(153f),
				Damage = caster.AttackDamage * 2.0f,
				KnockbackForce = 220f,
				StunDuration = 0.5f,
				TelegraphDuration = 0.05f,
				LingerDuration = 0.0f,
				GlobalPosition = caster.GlobalPosition,
			};
			GetTree().CurrentScene.AddChild(sweep);
		}

		private void ExecuteSanctuary(PartyMember caster, Vector2 cursorWorld)
		{
			// Soldier Sanctuary (Shield Guard): healing zone at the cursor.
			var aura = new HealingZone
			{
				GlobalPosition = cursorWorld,
				Radius = 110f,
				HealPerTick = 12f,
				Duration = 4f,
			};
			GetTree().CurrentScene.AddChild(aura);
		}

		private void ExecuteShadowStrike(PartyMember caster, Vector2 cursorWorld)
		{
			// Teleport to cursor position with damage at the destination.
			caster.GlobalPosition = cursorWorld;
			var pop = new AoeZone
			{
				Hostile = false,
				Shape = AoeShape.Circle,
				Radius = 80f,
				Damage = 55f,
				KnockbackForce = 150f,
				StunDuration = 0.3f,
				TelegraphDuration = 0.05f,
				LingerDuration = 0.0f,
				GlobalPosition = cursorWorld,
			};
			GetTree().CurrentScene.AddChild(pop);
		}

		private void ExecuteVolley(PartyMember caster, Vector2 cursorWorld)
		{
			var dir = (cursorWorld - caster.GlobalPosition).Normalized();
			if (dir == Vector2.Zero) dir = Vector2.Right;
			// Cone of arrows.
			var cone = new AoeZone
			{
				Hostile = false,
				Shape = AoeShape.Cone,
				Facing = dir.Angle(),
				Radius = 320f,  // ~16 tiles - long bow range
				ArcWidth = Mathf.DegToRad(63f),
				Damage = 50f,
				KnockbackForce = 80f,
				StunDuration = 0.2f,
				TelegraphDuration = 0.1f,
				LingerDuration = 0.0f,
				GlobalPosition = caster.GlobalPosition,
			};
			GetTree().CurrentScene.AddChild(cone);
		}

		private void ExecuteFireball(PartyMember caster, Vector2 cursorWorld)
		{
			// Flies to the cursor and detonates; every enemy inside the
			// blast radius is set on fire.
			var bolt = new ExplodingProjectile
			{
				Speed = 420f,
				TargetPosition = cursorWorld,
				ExplosionRadius = 80f,
				ExplosionDamage = 38f,
				ExplosionTelegraphDuration = 0.05f,
				ExplosionKnockback = 150f,
				ExplosionStunDuration = 0.2f,
				VisualColor = new Color(1f, 0.5f, 0.15f, 1f),
				GlobalPosition = caster.GlobalPosition,
				// OnDetonate receives the blast zone, so the lambda can read
				// zone.GlobalPosition for a per-enemy radius check.
				OnDetonate = (AoeZone zone) =>
				{
					foreach (Node e in GetTree().GetNodesInGroup("enemies"))
					{
						if (e is Enemy enemyNode)
						{
							// The radius check uses the zone handed to the callback, so Burn
							// reaches only enemies inside the blast at detonation time.
							if (enemyNode.GlobalPosition.DistanceTo(zone.GlobalPosition) > zone.Radius) continue;
							enemyNode.Status?.Apply(StatusEffectKind.Burn, 3f, 5f);
						}
					}
				},
			};
			GetTree().CurrentScene.AddChild(bolt);
		}

		private void ExecuteIceBlast(PartyMember caster, Vector2 cursorWorld)
		{
			// Centered on the caster, as the spell reads. Light damage plus
			// a freeze on every nearby enemy.
			var chill = new AoeZone
			{
				Hostile = false,
				Shape = AoeShape.Circle,
				Radius = 140f,  // ~7 tiles - big blast
				Damage = 20f,
				KnockbackForce = 0f,
				StunDuration = 0f,
				TelegraphDuration = 0.05f,
				LingerDuration = 0.0f,
				GlobalPosition = caster.GlobalPosition,
			};
			GetTree().CurrentScene.AddChild(chill);
			foreach (Node e in GetTree().GetNodesInGroup("enemies"))
			{
				if (e is Enemy enemyNode)
				{
					// Freeze is applied immediately, at cast time. The damage zone only takes
					// effect after its 0.05s telegraph.
					if (enemyNode.GlobalPosition.DistanceTo(caster.GlobalPosition) > chill.Radius) continue;
					enemyNode.Status?.Apply(StatusEffectKind.Freeze, 2f, 1f);
				}
			}
		}

		private void ExecuteLightningStrike(PartyMember caster, Vector2 cursorWorld)
		{
			// Centered on the cursor, as the spell reads. Small high-damage
			// vaporizer with a tiny stun.
			var bolt = new AoeZone
			{
				Hostile = false,
				Shape = AoeShape.Circle,
				Radius = 90f,   // ~4.5 tiles
				Damage = 70f,
				KnockbackForce = 60f,
				StunDuration = 0.3f,
				TelegraphDuration = 1f,
				LingerDuration = 0.0f,
				GlobalPosition = cursorWorld,
			};
			GetTree().CurrentScene.AddChild(bolt);
		}

		private void ExecuteTornado(PartyMember caster, Vector2 cursorWorld)
		{
			var tornado = new TornadoZone
			{
				TargetPosition = cursorWorld,
				TravelSpeed = 90f,    // crawls before it commits to a pull
				Radius = 90f,         // ~4.5 tiles - big pull zone
				Duration = 4f,
				DamagePerTick = 7f,
				TickInterval = 0.4f,
				PullVelocity = 320f,  // strong enough to drag enemies across the zone
				SpinVelocity = 90f,   // light tangential swirl for the visual
				GlobalPosition = caster.GlobalPosition,
			};
			GetTree().CurrentScene.AddChild(tornado);
		}

		private void ExecuteRangerLineVolley(PartyMember caster, Vector2 cursorWorld)
		{
			var dir = (cursorWorld - caster.GlobalPosition).Normalized();
			if (dir == Vector2.Zero) dir = Vector2.Right;
			// Channelled line volley: lock the aim and let TickChannel rain
			// arrows down the lane until the channel timer runs out. Each
			// arrow is its own piercing Projectile with a small angular
			// jitter so the lane reads as a downpour rather than a laser.
			_channelAimDir = dir;
			_channelAimPos = cursorWorld;
		}

		private void ExecuteRangerTargetVolley(PartyMember caster, Vector2 cursorWorld)
		{
			// Channelled target volley: capture the aim point now, then drip
			// AoE zones across a circle around it for the channel duration.
			// TickChannel handles the per-arrow burst.
			_channelAimDir = (cursorWorld - caster.GlobalPosition).Normalized();
			_channelAimPos = cursorWorld;
		}

		private void ExecuteRangerConeOfArrows(PartyMember caster, Vector2 cursorWorld)
		{
			var dir = (cursorWorld - caster.GlobalPosition).Normalized();
			if (dir == Vector2.Zero) dir = Vector2.Right;
			// Single instant cone burst. Damage is heavier per-target than TargetVolley
			// and the arc is wider so multiple shamblers can be caught at once.
			var cone = new AoeZone
			{
				Hostile = false,
				Shape = AoeShape.Cone,
				Facing = dir.Angle(),
				Radius = 240f,  // ~12 tiles - burst cone
				ArcWidth = Mathf.DegToRad(81f),  // 81deg - wider burst cone
				Damage = caster.AttackDamage * 1.4f,
				KnockbackForce = 60f,
				StunDuration = 0.1f,
				TelegraphDuration = 0.05f,
				LingerDuration = 0.0f,
				GlobalPosition = caster.GlobalPosition,
			};
			GetTree().CurrentScene.AddChild(cone);
		}

		private void ExecuteRangerHeavyArrow(PartyMember caster, Vector2 cursorWorld)
		{
			// Heavy arrow (Ranger long-bow precision): launches one piercing
			// projectile from the ranger toward the cursor's commit point,
			// dealing 5x the ranger's basic attack.
			var dir = (cursorWorld - caster.GlobalPosition).Normalized();
			if (dir == Vector2.Zero) dir = Vector2.Right;
			var arrow = new Projectile
			{
				Speed = 900f,                 // much faster than a basic arrow so it lands on time
				Damage = caster.AttackDamage * 5f,  // baseline = 5x a basic attack per enemy
				Lifetime = 1.5f,
				Direction = dir,
				MaxPierces = 2,
				Hostile = false,
				GlobalPosition = caster.GlobalPosition,
			};
			GetTree().CurrentScene.AddChild(arrow);
		}

		// Rogue Decoy: spawns three decoy bodies in a triad formation around
		// the rogue, force-targets each enemy onto the nearest decoy within
		// its aggro range, and sends the rogue into hiding near the commander.
		private void ExecuteRogueDecoy(PartyMember caster, Vector2 cursorWorld)
		{
			var origin = caster.GlobalPosition;
			const int decoyCount = 3;

			// Small radial burst so the cast has visual weight.
			var pop = new AoeZone
			{
				Hostile = false,
				Shape = AoeShape.Circle,
				Radius = 70f,
				Damage = caster.AttackDamage * 1.2f,
				KnockbackForce = 80f,
				StunDuration = 0.15f,
				TelegraphDuration = 0.05f,
				LingerDuration = 0.0f,
				GlobalPosition = origin,
			};
			GetTree().CurrentScene.AddChild(pop);

			// Spawn the triad around the rogue with a random radial offset so
			// repeated casts don't read as identical.
			var clones = new List<DecoyClone>(decoyCount);
			for (int i = 0; i < decoyCount; i++)
			{
				// Each of the three clones sits 120° from the next (Tau / 3), and each is shifted
				// by up to ±0.4 rad so repeated casts vary.
				float baseAngle = Mathf.Tau * i / decoyCount + (float)GD.RandRange(-0.4, 0.4);
				var offsetDir = new Vector2(Mathf.Cos(baseAngle), Mathf.Sin(baseAngle));
				var clone = new DecoyClone
				{
					MoveDirection = offsetDir,
					ColorTint = caster.AssignedClass?.ClassColor ?? new Color(0.7f, 0.4f, 0.85f, 1f),
					GlobalPosition = origin + offsetDir * 12f,
				};
				GetTree().CurrentScene.AddChild(clone);
				clones.Add(clone);
			}

			// Redirect every enemy that has a clone inside its aggro range
			// onto the closest clone.
			foreach (Node node in GetTree().GetNodesInGroup("enemies"))
			{
				if (!(node is Enemy enemy)) continue;
				DecoyClone bestClone = null;
				// Starting the search at AggroRange means a clone beyond that range is never
				// chosen. An enemy with no clone in range keeps its current target.
				float bestDist = enemy.AggroRange;
				foreach (var clone in clones)
				{
					float d = enemy.GlobalPosition.DistanceTo(clone.GlobalPosition);
					if (d < bestDist)
					{
						bestDist = d;
						bestClone = clone;
					}
				}
				if (bestClone != null) enemy.ForceTarget(bestClone);
			}

			Vector2 hidePos = origin;
			if (_commander is Commander cmd)
			{
				// The rogue hides opposite the commander's facing. It falls back to straight up
				// when the facing is near zero, and to the rogue's own origin when there is no
				// commander.
				var facing = -cmd.FacingDirection;
				if (facing.LengthSquared() < 0.01f) facing = Vector2.Up;
				hidePos = cmd.GlobalPosition + facing * 24f;
			}
			else if (_commander != null)
			{
				hidePos = _commander.GlobalPosition + Vector2.Up * 24f;
			}
			caster.EnterDecoyHide(clones, hidePos);
		}

		// Rogue Charge Slash: a fast forward dash that deals a burst of
		// damage along the dash lane. Uses a Rectangle AoE centered on the
		// rogue with a long length so enemies caught along the lane take
		// the hit, then an ApplyImpulse slides the rogue forward.
		private void ExecuteRogueChargeSlash(PartyMember caster, Vector2 cursorWorld)
		{
			var dir = (cursorWorld - caster.GlobalPosition).Normalized();
			if (dir == Vector2.Zero) dir = Vector2.Right;
			var dash = new AoeZone
			{
				Hostile = false,
				Shape = AoeShape.Rectangle,
				Facing = dir.Angle(),
				Length = 320f,  // ~16 tiles - long dash line
				Width = 32f,    // ~1.6 tiles - slash thickness
				Damage = caster.AttackDamage * 4.0f,
				KnockbackForce = 120f,  // shove small enemies aside
				StunDuration = 0.3f,    // brief stun so the arrival lands solo
				TelegraphDuration = 0.05f,
				LingerDuration = 0.0f,
				GlobalPosition = caster.GlobalPosition,
			};
			GetTree().CurrentScene.AddChild(dash);
			// Kick the rogue forward so the dash covers the lane length
			// over the impulse duration.
			caster.ApplyImpulse(dir * 1142.8572f /* 320 / 0.28 */, 0.28f);
		}

		// Per-tick channel handlers ---------------------------------------
		// Each call (from TickChannel) crossing a tick boundary fires one
		// additional effect: a single arrow for the lane / target
		// channels (Line Volley, Target Volley) and a small healing pulse
		// for Lifebloom.
		private void ChannelLineVolley(PartyMember caster, float prev, float now)
		{
			// The first tick of a fresh channel has prev at 0, so the accumulator is reset here.
			// This drops any remainder left over from an earlier cast. The accumulator is shared
			// with Target Volley, and only one channel can run at a time.
			if (prev <= 0.0001f) _channelArrowAccum = 0f;
			_channelArrowAccum += now - prev;
			// Angular jitter so the lane isn't pixel-identical - reads as
			// archery rather than a laser beam.
			while (_channelArrowAccum >= LineVolleyArrowInterval)
			{
				_channelArrowAccum -= LineVolleyArrowInterval;
				float jitter = (float)GD.RandRange(-0.06, 0.06);
				float aim = _channelAimDir.Angle();
				var dir = new Vector2(Mathf.Cos(aim + jitter), Mathf.Sin(aim + jitter));
				var arrow = new Projectile
				{
					Speed = 700f,
					Damage = caster.AttackDamage * 0.6f,
					Lifetime = 1.2f,
					Direction = dir,
					MaxPierces = 1,
					Hostile = false,
					GlobalPosition = caster.GlobalPosition,
				};
				GetTree().CurrentScene.AddChild(arrow);
			}
		}

		private void ChannelTargetVolley(PartyMember caster, float prev, float now)
		{
			// Same reset rule as Line Volley. Both channels share _channelArrowAccum, and this is
			// safe only because a new wind-up can't start while another is live.
			if (prev <= 0.0001f) _channelArrowAccum = 0f;
			_channelArrowAccum += now - prev;
			// Each arrow lands at a random angle and distance inside the
			// target circle rather than on a fixed grid.
			while (_channelArrowAccum >= TargetVolleyArrowInterval)
			{
				_channelArrowAccum -= TargetVolleyArrowInterval;
				float angle = (float)GD.RandRange(0.0, Mathf.Tau);
				// Arrows land up to 70 units from the aim point. With a 24-unit radius each, the
				// hits can reach 94 units out, slightly past the 90-unit preview circle.
				float dist = (float)GD.RandRange(0.0, 70.0);
				var dest = _channelAimPos + new Vector2(Mathf.Cos(angle) * dist, Mathf.Sin(angle) * dist);
				var arrow = new AoeZone
				{
					Hostile = false,
					Shape = AoeShape.Circle,
					Radius = 24f,  // arrow-composed target window
					Damage = caster.AttackDamage * 0.55f,
					KnockbackForce = 30f,
					TelegraphDuration = 0.15f,
					LingerDuration = 0.0f,
					GlobalPosition = dest,
				};
				GetTree().CurrentScene.AddChild(arrow);
			}
		}

		// Healer Benediction: heals the commander and every living party
		// member by 35, and grants each a 4s SpeedBuff and an 8s
		// one-hit shield.
		private void ExecuteHealerBenediction(PartyMember caster, Vector2 cursorWorld)
		{
			// The commander gets the same kit: heal through his
			// HealthComponent, plus the buffs when he has a status component.
			if (_commander is Node2D cmdNode)
			{
				// The commander is healed through a child node looked up by name. If that node is
				// missing, the heal is skipped silently.
				var hp = cmdNode.GetNodeOrNull<HealthComponent>("HealthComponent");
				hp?.Heal(35f);
				if (_commander is Commander cmd && cmd.Status != null)
				{
					cmd.Status.Apply(StatusEffectKind.SpeedBuff,           4f, 1.8f);
					cmd.Status.Apply(StatusEffectKind.OneHitShield, 8f, 1f);
				}
			}
			foreach (var m in _party)
			{
				if (m == null || m.Health.IsDead || m.IsDowned) continue;
				m.HealComposure(35f);
				m.Status?.Apply(StatusEffectKind.SpeedBuff,           4f, 1.8f);
				m.Status?.Apply(StatusEffectKind.OneHitShield, 8f, 1f);
			}
			// Magic-circle telegraph at the caster so the cast still has
			// a visual identity.
			var pop = new AoeZone
			{
				Hostile = false,
				Shape = AoeShape.Circle,
				Radius = 80f,
				Damage = 0f,
				TelegraphDuration = 0.05f,
				LingerDuration = 0.0f,
				GlobalPosition = caster.GlobalPosition,
			};
			GetTree().CurrentScene.AddChild(pop);
		}

		// Healer Lifebloom: the channel ticks a heal pulse every
		// LifebloomTickInterval until the channel bar runs out.
		private void ExecuteHealerLifebloom(PartyMember caster, Vector2 cursorWorld)
		{
			// No initial pop AoE - the per-tick pulse itself is the effect.
		}

		private const float LifebloomTickInterval = 0.5f;
		private const float LifebloomHealPerTick = 8f;
		private float _lifebloomAccum;

		private void ChannelLifebloom(PartyMember caster, float prev, float now)
		{
			// Lifebloom keeps its own accumulator and resets it on the first tick for the same
			// reason. A channel duration of 2s at a 0.5s interval yields 4 pulses of 8 heal each.
			if (prev <= 0.0001f) _lifebloomAccum = 0f;
			_lifebloomAccum += now - prev;
			while (_lifebloomAccum >= LifebloomTickInterval)
			{
				_lifebloomAccum -= LifebloomTickInterval;
				// Commander is healed through his HealthComponent.
				if (_commander != null)
				{
					var hp = _commander.GetNodeOrNull<HealthComponent>("HealthComponent");
					hp?.Heal(LifebloomHealPerTick);
				}
				// Every living party member gets the same heal.
				foreach (var m in _party)
				{
					if (m == null || m.Health.IsDead || m.IsDowned) continue;
					m.HealComposure(LifebloomHealPerTick);
				}
			}
		}

		// Healer Champion's Boon: buffs the single ally (commander or party
		// member) closest to the cursor with 6s of damage shield, speed
		// buff and attack-speed buff.
		private void ExecuteHealerChampionsBoon(PartyMember caster, Vector2 cursorWorld)
		{
			// Pick the ally closest to the cursor. No buff-the-caster
			// fallback - this is a targeted single-ally cast.
			Node2D target = null;
			float best = float.MaxValue;
			if (_commander is Node2D cmdNode)
			{
				var d = cmdNode.GlobalPosition.DistanceTo(cursorWorld);
				// The commander is always a candidate when present. Party members must be alive
				// and not downed to compete for the buff.
				if (d < best) { best = d; target = cmdNode; }
			}
			foreach (var m in _party)
			{
				if (m == null || m.Health.IsDead || m.IsDowned) continue;
				var d = m.GlobalPosition.DistanceTo(cursorWorld);
				if (d < best) { best = d; target = m; }
			}
			// Only possible when there is no commander and no living member. In that case nothing
			// is buffed, not even the caster.
			if (target == null) return;
			// Resolve the StatusEffectComponent on whichever ally we picked
			// (PartyMember.Status / Commander.Status hold the component).
			StatusEffectComponent status = target switch
			{
				PartyMember pm => pm.Status,
				Commander c => c.Status,
				_ => target.GetNodeOrNull<StatusEffectComponent>("StatusEffectComponent"),
			};
			status?.Apply(StatusEffectKind.DamageShield, 6f, 120f);
			status?.Apply(StatusEffectKind.SpeedBuff, 6f, 2.5f);
			status?.Apply(StatusEffectKind.AttackSpeedBuff, 6f, 2.5f);
		}
	}
}
