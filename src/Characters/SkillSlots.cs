/*
 * Manages a fixed number of skill slots for one character: each slot holds a skill definition and
 * a charge count, both kept in two parallel lists that Configure and EnsureCapacity hold at equal
 * length. Game code feeds events in through OnAttackLanded, OnHealCast and OnTimerTick, and each
 * event adds one charge to slotted skills whose trigger matches, up to that skill's
 * AttacksToCharge. TryUseSkill then scans the slots in index order, fires the first charged skill
 * whose targeting check passes, and resets that slot's charge. Skills with the Always trigger are
 * never fired. Instead, SetSkill and Configure switch their passive flags on OwnerMember on and
 * off.
 */
using System.Collections.Generic;
using AshesOfGrace.Combat;
using Godot;

namespace AshesOfGrace.Characters;

public partial class SkillSlots : Node
{
    /// <summary>
    /// Slot count used until Configure is called.
    /// </summary>
    public const int DefaultMaxSlots = 2;

    /// <summary>
    /// Carries fractional seconds between OnTimerTick calls so that timer charges follow real
    /// elapsed time whatever the frame length.
    /// </summary>
    private float _timerAccumulator;

    public int MaxSlots { get; private set; } = DefaultMaxSlots;

    /// <summary>
    /// Index i in both lists describes the same slot. An empty slot holds null here and 0 in the
    /// charge list.
    /// </summary>
    private List<SkillDefinition> _skills = new();
    /// <summary>
    /// Holds the charge count for every trigger type, not only for attacks.
    /// </summary>
    private List<int> _attackCharges = new();

    public override void _Ready()
    {
        // Pads both lists with empty slots so that index lookups up to MaxSlots are valid.
        EnsureCapacity(MaxSlots);
    }

    /// <summary>
    /// (Re)configure the slot count. Drops skills in indices beyond the new max.
    /// </summary>
    public void Configure(int maxSlots)
    {
        // A negative count is clamped to zero, which empties every slot.
        if (maxSlots < 0) maxSlots = 0;
        MaxSlots = maxSlots;
        // Grows both lists when the new cap is larger. The loops below shrink them when it is
        // smaller.
        EnsureCapacity(maxSlots);
        // Drop skills above the new cap.
        while (_skills.Count > maxSlots)
        {
            // Slots are removed from the end, so the skills at lower indices keep their positions
            // and their charges.
            int lastIdx = _skills.Count - 1;
            SkillDefinition last = _skills[lastIdx];
            if (last is not null && last.Trigger == SkillTriggerType.Always)
            {
                // The passive flags are cleared before removal, because once the skill leaves the
                // list nothing else would switch them off.
                ApplyAlwaysUnequip(last);
            }
            _skills.RemoveAt(lastIdx);
        }
        while (_attackCharges.Count > maxSlots)
        {
            _attackCharges.RemoveAt(_attackCharges.Count - 1);
        }
    }
    /// <summary>
    /// Only ever adds entries, padding with null skills and zero charges. It never shrinks the
    /// lists.
    /// </summary>
    private void EnsureCapacity(int n)
    {
        while (_skills.Count < n) _skills.Add(null);
        while (_attackCharges.Count < n) _attackCharges.Add(0);
    }

    public void SetSkill(int slot, SkillDefinition skill)
    {
        // Writes outside 0..MaxSlots-1 are ignored silently.
        if (slot < 0 || slot >= MaxSlots) return;
        // Makes the index valid even if _Ready has not run yet.
        EnsureCapacity(slot + 1);
        // Unequip old Always-Active skill if any.
        if (_skills[slot] is not null && _skills[slot].Trigger == SkillTriggerType.Always)
        {
            ApplyAlwaysUnequip(_skills[slot]);
        }
        // Replacing a skill always discards the slot's progress, even when the same definition is
        // set again.
        _skills[slot] = skill;
        _attackCharges[slot] = 0;
        if (skill is not null && skill.Trigger == SkillTriggerType.Always)
        {
            // Runs after the old skill's unequip, so when one Always skill replaces another on the
            // same slot the new one's flags win.
            ApplyAlwaysEquip(skill);
        }
    }

    /// <summary>The member whose state always-active effects write to.</summary>
    public PartyMember OwnerMember { get; set; }

    /// <summary>
    /// Does nothing while OwnerMember is null. Setting OwnerMember later does not replay skills
    /// that are already slotted.
    /// </summary>
    private void ApplyAlwaysEquip(SkillDefinition skill)
    {
        if (OwnerMember is null) return;
        switch (skill.Effect)
        {
            case SkillEffect.RegisterGuardian:
                GuardianRegistry.Register(OwnerMember);
                break;
            case SkillEffect.EnableBasicAttackPierce:
                // Takes the larger value, so a weaker pierce skill cannot lower a stronger
                // existing setting.
                OwnerMember.BasicAttackPierces = Mathf.Max(OwnerMember.BasicAttackPierces, (int)skill.Value);
                break;
            case SkillEffect.EnableBasicAttackSlow:
                OwnerMember.BasicAttackAppliesSlow = true;
                break;
            case SkillEffect.EnableShadowStep:
                OwnerMember.ShadowStepOnAttack = true;
                break;
            case SkillEffect.EnableDodgeChance:
                // As with pierce, the higher dodge chance is kept.
                OwnerMember.DodgeChance = Mathf.Max(OwnerMember.DodgeChance, skill.Value);
                break;
            case SkillEffect.EnableStoneSkin:
                // Stone skin sets all three incoming multipliers to a fixed half rather than
                // scaling their current values.
                OwnerMember.IncomingDamageMultiplier = 0.5f;
                OwnerMember.IncomingKnockbackMultiplier = 0.5f;
                OwnerMember.IncomingStunMultiplier = 0.5f;
                break;
            case SkillEffect.EnableFireAttacks:
                OwnerMember.BasicAttackAppliesBurn = true;
                break;
            case SkillEffect.EnableIceAttacks:
                OwnerMember.BasicAttackAppliesFreeze = true;
                break;
            case SkillEffect.EnableBasicAttackCdr:
                OwnerMember.BasicAttackReducesCooldowns = true;
                break;
            case SkillEffect.EnableHealerRevive:
                OwnerMember.CanReviveAllies = true;
                break;
        }
    }
    /// <summary>
    /// Each case writes a fixed value back rather than restoring whatever was there before the
    /// equip.
    /// </summary>
    private void ApplyAlwaysUnequip(SkillDefinition skill)
    {
        if (OwnerMember is null) return;
        switch (skill.Effect)
        {
            case SkillEffect.RegisterGuardian:
                GuardianRegistry.Unregister(OwnerMember);
                break;
            case SkillEffect.EnableBasicAttackPierce:
                OwnerMember.BasicAttackPierces = 99;
                break;
            case SkillEffect.EnableBasicAttackSlow:
                OwnerMember.BasicAttackAppliesSlow = false;
                break;
            case SkillEffect.EnableShadowStep:
                OwnerMember.ShadowStepOnAttack = false;
                break;
            case SkillEffect.EnableDodgeChance:
                OwnerMember.DodgeChance = 0f;
                break;
            case SkillEffect.EnableStoneSkin:
                OwnerMember.IncomingDamageMultiplier = 1f;
                OwnerMember.IncomingKnockbackMultiplier = 1f;
                OwnerMember.IncomingStunMultiplier = 1f;
                break;
            case SkillEffect.EnableFireAttacks:
                OwnerMember.BasicAttackAppliesBurn = false;
                break;
            case SkillEffect.EnableIceAttacks:
                OwnerMember.BasicAttackAppliesFreeze = false;
                break;
            case SkillEffect.EnableBasicAttackCdr:
                OwnerMember.BasicAttackReducesCooldowns = false;
                break;
            case SkillEffect.EnableHealerRevive:
                OwnerMember.CanReviveAllies = false;
                break;
        }
    }

    /// <summary>
    /// Returns null for out-of-range slots, so callers such as IsCharged and GetChargePercent need
    /// no bounds check of their own.
    /// </summary>
    public SkillDefinition GetSkill(int slot) => slot >= 0 && slot < _skills.Count ? _skills[slot] : null;

    /// <summary>
    /// Called by combat code when a basic attack connects. It charges OnAttack skills only.
    /// </summary>
    public void OnAttackLanded()
    {
        ChargeByTrigger(SkillTriggerType.OnAttack);
    }

    public void OnHealCast()
    {
        ChargeByTrigger(SkillTriggerType.OnHeal);
    }

    /// <summary>
    /// Example: with an accumulator of 0.3 and dt 2.5 the total is 2.8, so two charges are added
    /// and 0.8 is carried to the next tick.
    /// </summary>
    public void OnTimerTick(float dt)
    {
        // Charge OnTimer skills based on seconds
        _timerAccumulator += dt;
        while (_timerAccumulator >= 1f)
        {
            _timerAccumulator -= 1f;
            ChargeByTrigger(SkillTriggerType.OnTimer);
        }
    }

    /// <summary>
    /// Stops at AttacksToCharge, so extra events while a skill is full are lost rather than banked.
    /// </summary>
    private void ChargeByTrigger(SkillTriggerType trigger)
    {
        for (int i = 0; i < _skills.Count; i++)
        {
            SkillDefinition s = _skills[i];
            if (s is not null && s.Trigger == trigger && _attackCharges[i] < s.AttacksToCharge)
            {
                _attackCharges[i]++;
            }
        }
    }

    public bool IsCharged(int slot)
    {
        SkillDefinition s = GetSkill(slot);
        // Safe to index the charge list here because a non-null skill from GetSkill means the slot
        // exists in both lists.
        return s is not null && _attackCharges[slot] >= s.AttacksToCharge;
    }

    public float GetChargePercent(int slot)
    {
        SkillDefinition s = GetSkill(slot);
        if (s is null || s.AttacksToCharge <= 0) return 0f;
        // Example: 3 charges toward 4 gives 0.75. The clamp keeps the result within 0 to 1.
        return Mathf.Clamp((float)_attackCharges[slot] / s.AttacksToCharge, 0f, 1f);
    }

    public int GetCurrentCharges(int slot)
    {
        if (slot < 0 || slot >= _attackCharges.Count) return 0;
        return _attackCharges[slot];
    }
    /// <summary>
    /// Counts non-null slots and is recomputed on every read.
    /// </summary>
    public int FilledSlotCount
    {
        get
        {
            int n = 0;
            for (int i = 0; i < _skills.Count; i++)
            {
                if (_skills[i] is not null) n++;
            }
            return n;
        }
    }

    /// <summary>
    /// Fires at most one skill per call and returns it, or returns null if none fired. A charged
    /// skill whose conditions fail keeps its charge and is retried on the next call.
    /// </summary>
    public SkillDefinition TryUseSkill(Node2D owner, Node2D target, List<Node2D> allies)
    {
        for (int i = 0; i < _skills.Count; i++)
        {
            SkillDefinition s = _skills[i];
            if (s is null || s.Trigger == SkillTriggerType.Always)
            {
                continue;
            }
            if (!IsCharged(i))
            {
                continue;
            }
            if (ShouldUseSkill(s, owner, target, allies))
            {
                ExecuteSkill(s, owner, target, allies);
                // The reset comes after ExecuteSkill. If a heal skill with the OnHeal trigger
                // charges itself through OnHealCast during execution, that charge is wiped here.
                _attackCharges[i] = 0;
                return s;
            }
        }
        return null;
    }

    private bool ShouldUseSkill(SkillDefinition skill, Node2D owner, Node2D target, List<Node2D> allies)
    {
        switch (skill.Targeting)
        {
            case SkillTargeting.NearestEnemy:
            case SkillTargeting.AllEnemiesInRange:
                // Area skills are gated only on the distance to the single target that was passed
                // in, not on any other enemy.
                return target is not null && owner.GlobalPosition.DistanceTo(target.GlobalPosition) <= skill.Range;
            case SkillTargeting.LowestHpAlly:
            case SkillTargeting.AllAlliesInRange:
                Node2D wounded = FindWoundedAlly(owner, allies, skill.Range);
                // The skill holds its charge until some ally within range is below 95% of its
                // resource.
                return wounded is not null;
            case SkillTargeting.Self:
                // Self heals and shields wait until the owner is under 70% of the resource it loses,
                // composure for a party member and HP for others. Other self skills fire whenever
                // they are charged.
                if (skill.Effect == SkillEffect.Heal || skill.Effect == SkillEffect.Shield)
                {
                    float resourcePercent = AllyResourcePercent(owner);
                    // A result of -1 means the owner is dead, downed or has no health component,
                    // and such an owner never self-heals.
                    return resourcePercent >= 0f && resourcePercent < 0.7f;
                }
                return true;
        }
        // Targeting modes not listed above never fire.
        return false;
    }

    private void ExecuteSkill(SkillDefinition skill, Node2D owner, Node2D target, List<Node2D> allies)
    {
        switch (skill.Effect)
        {
            case SkillEffect.Damage:
                if (target is not null)
                {
                    // The damage lands only if the target has a child node named HealthComponent.
                    target.GetNodeOrNull<HealthComponent>("HealthComponent")?.TakeDamage(skill.Value);
                }
                break;
            case SkillEffect.Heal:
                if (skill.Targeting == SkillTargeting.Self)
                {
                    HealAllyResource(owner, skill.Value);
                }
                else if (skill.Targeting == SkillTargeting.AllAlliesInRange)
                {
                    foreach (Node2D a in allies)
                    {
                        if (owner.GlobalPosition.DistanceTo(a.GlobalPosition) <= skill.Range)
                        {
                            HealAllyResource(a, skill.Value);
                        }
                    }
                }
                else
                {
                    Node2D wounded = FindWoundedAlly(owner, allies, skill.Range);
                    if (wounded is not null) HealAllyResource(wounded, skill.Value);
                }
                // Every heal cast charges OnHeal skills, and this heal counts even if no ally was
                // actually healed.
                OnHealCast();
                break;
            case SkillEffect.Taunt:
                // Taunt here deals half of Value to every node in the "enemies" group that lies
                // within Range.
                foreach (Node node in owner.GetTree().GetNodesInGroup("enemies"))
                {
                    if (node is Node2D enemyNode2D
                        && owner.GlobalPosition.DistanceTo(enemyNode2D.GlobalPosition) <= skill.Range)
                    {
                        enemyNode2D.GetNodeOrNull<HealthComponent>("HealthComponent")?.TakeDamage(skill.Value * 0.5f);
                    }
                }
                break;
            case SkillEffect.Shield:
                ApplyShield(skill, owner, allies);
                break;
            case SkillEffect.SpeedBuff:
                ApplyBuffByTargeting(skill, owner, allies, StatusEffectKind.SpeedBuff);
                break;
            case SkillEffect.DamageBuff:
                ApplyBuffByTargeting(skill, owner, allies, StatusEffectKind.DamageBuff);
                break;
            case SkillEffect.AoeBurst:
                SpawnAoeBurst(skill, owner);
                break;
            case SkillEffect.SpawnShieldWall:
                SpawnShieldWall(skill, owner);
                break;
            case SkillEffect.StackBarrier:
                // Any effect cast by a non-PartyMember owner falls through with no effect from
                // here down.
                if (owner is PartyMember pmBar)
                {
                    pmBar.AddBarrierStack();
                }
                break;
            case SkillEffect.BuffNextAttackCrit:
                if (owner is PartyMember rg)
                {
                    rg.PendingCritStacks++;
                }
                break;
            case SkillEffect.BuffNextAttackBleed:
                if (owner is PartyMember assn)
                {
                    assn.PendingBleedStacks++;
                }
                break;
            case SkillEffect.KiteHop:
                if (owner is PartyMember kiter)
                {
                    ApplyKiteHop(kiter, skill);
                }
                break;
            // Always-Active skills are equipped via SetSkill, not executed here.
            case SkillEffect.EnableBasicAttackPierce:
            case SkillEffect.EnableBasicAttackSlow:
            case SkillEffect.EnableShadowStep:
            case SkillEffect.EnableDodgeChance:
            case SkillEffect.EnableStoneSkin:
            case SkillEffect.EnableFireAttacks:
            case SkillEffect.EnableIceAttacks:
            case SkillEffect.EnableBasicAttackCdr:
            case SkillEffect.EnableHealerRevive:
            default:
                break;
        }

        // The ring visual is spawned for every executed skill, including effects that did nothing.
        SpawnSkillVisual(owner, skill);
    }

    /// <summary>
    /// Returns the in-range ally with the lowest resource percent below 0.95, or null. Example:
    /// allies at 0.9 and 0.4 return the 0.4 one. On ties the earlier ally in the list wins.
    /// </summary>
    private Node2D FindWoundedAlly(Node2D owner, List<Node2D> allies, float range)
    {
        Node2D best = null;
        // Starting at the 0.95 cutoff means an ally must be below both the cutoff and the best so
        // far to be picked.
        float lowestResource = 0.95f;
        foreach (Node2D ally in allies)
        {
            if (owner.GlobalPosition.DistanceTo(ally.GlobalPosition) > range)
            {
                continue;
            }
            // PartyMember uses Composure resource, other allies use HealthComponent directly.
            float resourcePercent = AllyResourcePercent(ally);
            // Negative results mark dead or downed allies, or allies with no health component, and
            // these are skipped.
            if (resourcePercent < 0f || resourcePercent >= 0.95f) continue;
            if (resourcePercent < lowestResource)
            {
                lowestResource = resourcePercent;
                best = ally;
            }
        }
        return best;
    }

    /// <summary>
    /// PartyMember reads composure and other nodes read HP. A value of -1 signals that the node
    /// cannot be healed.
    /// </summary>
    private static float AllyResourcePercent(Node2D ally)
    {
        if (ally is PartyMember pm)
        {
            if (pm.Health.IsDead || pm.IsDowned) return -1f;
            return pm.ComposurePercent;
        }
        HealthComponent hc = ally.GetNodeOrNull<HealthComponent>("HealthComponent");
        if (hc is null || hc.IsDead) return -1f;
        return hc.HpPercent;
    }

    /// <summary>
    /// Heals the same resource that AllyResourcePercent measures, so the selection and the heal
    /// always refer to the same pool.
    /// </summary>
    private static void HealAllyResource(Node2D ally, float amount)
    {
        if (ally is PartyMember pm)
        {
            pm.HealComposure(amount);
            return;
        }
        ally.GetNodeOrNull<HealthComponent>("HealthComponent")?.Heal(amount);
    }

    /// <summary>
    /// Prefers the typed Status properties and falls back to a child node named
    /// StatusEffectComponent. A null node yields null.
    /// </summary>
    private static StatusEffectComponent GetStatus(Node2D node)
    {
        if (node is PartyMember pm) return pm.Status;
        if (node is Commander cmdr) return cmdr.Status;
        if (node is Enemy en) return en.Status;
        return node?.GetNodeOrNull<StatusEffectComponent>("StatusEffectComponent");
    }

    private void ApplyShield(SkillDefinition skill, Node2D owner, List<Node2D> allies)
    {
        // Any ShieldKind other than OneHit becomes a damage-absorbing shield.
        StatusEffectKind kind = skill.ShieldKind == ShieldKind.OneHit
            ? StatusEffectKind.OneHitShield
            : StatusEffectKind.DamageShield;
        // Duration of 0 or less falls back to 5 seconds.
        float duration = skill.Duration > 0f ? skill.Duration : 5f;
        // NearestEnemy and AllEnemiesInRange targeting apply no shield.
        switch (skill.Targeting)
        {
            case SkillTargeting.Self:
                GetStatus(owner)?.Apply(kind, duration, skill.Value);
                break;
            case SkillTargeting.AllAlliesInRange:
                foreach (Node2D ally in allies)
                {
                    if (owner.GlobalPosition.DistanceTo(ally.GlobalPosition) <= skill.Range)
                    {
                        GetStatus(ally)?.Apply(kind, duration, skill.Value);
                    }
                }
                break;
            case SkillTargeting.LowestHpAlly:
                Node2D w = FindWoundedAlly(owner, allies, skill.Range);
                if (w is not null)
                {
                    StatusEffectComponent s = GetStatus(w);
                    if (s is null) return;
                    s.Apply(kind, duration, skill.Value);
                }
                break;
        }
    }

    private void SpawnAoeBurst(SkillDefinition skill, Node2D owner)
    {
        // Self-targeted bursts, and bursts cast by non-PartyMember owners, are centred on the
        // owner.
        Vector2 target = owner.GlobalPosition;
        if (skill.Targeting != SkillTargeting.Self
            && owner is PartyMember pm)
        {
            // Aim toward nearest enemy within 1.5x detection range
            float best = pm.DetectionRange * 1.5f;
            foreach (Node node in owner.GetTree().GetNodesInGroup("enemies"))
            {
                if (node is Node2D enemyNode2D
                    && enemyNode2D.GetNodeOrNull<HealthComponent>("HealthComponent") is HealthComponent hc
                    && !hc.IsDead)
                {
                    float d = owner.GlobalPosition.DistanceTo(enemyNode2D.GlobalPosition);
                    if (d < best)
                    {
                        best = d;
                        target = enemyNode2D.GlobalPosition;
                    }
                }
            }
        }
        AoeZone zone = new()
        {
            Hostile = false,
            Shape = AoeShape.Circle,
            Radius = skill.Range,
            Damage = skill.Value,
            KnockbackForce = skill.Duration > 0f ? skill.Duration : 180f,
            StunDuration = 0.15f,
            TelegraphDuration = 0.05f,
            ActiveDuration = 0.2f,
            LingerDuration = 0f,
            GlobalPosition = target,
        };
        // Parented to the current scene rather than the owner, so the zone stays where it was
        // placed.
        owner.GetTree().CurrentScene.AddChild(zone);
    }

    private void ApplyKiteHop(PartyMember caster, SkillDefinition skill)
    {
        // Hops straight up when there is no live enemy. The enemy search has no range limit.
        Vector2 dodgeDir = Vector2.Up;
        Node2D nearest = null;
        float nearDist = float.MaxValue;
        foreach (Node node in caster.GetTree().GetNodesInGroup("enemies"))
        {
            if (node is not Node2D e) continue;
            HealthComponent hc = e.GetNodeOrNull<HealthComponent>("HealthComponent");
            if (hc is null || hc.IsDead) continue;
            float d = caster.GlobalPosition.DistanceTo(e.GlobalPosition);
            if (d < nearDist)
            {
                nearDist = d;
                nearest = e;
            }
        }
        if (nearest is not null)
        {
            // Points from the enemy toward the caster, so the hop moves away from the threat.
            dodgeDir = (caster.GlobalPosition - nearest.GlobalPosition).Normalized();
        }
        // Impulse of strength 600 held for 0.18 seconds.
        caster.ApplyImpulse(dodgeDir * 600f, 0.18f);
        // Value and Duration fall back to a bonus of 3 and 2 seconds when they are not positive.
        float atkBonus = skill.Value > 0f ? skill.Value : 3f;
        float buffDuration = skill.Duration > 0f ? skill.Duration : 2f;
        caster.Status?.Apply(StatusEffectKind.AttackSpeedBuff, buffDuration, atkBonus);
    }

    /// <summary>Spawns a directional shield wall at the caster's position.</summary>
    private void SpawnShieldWall(SkillDefinition skill, Node2D owner)
    {
        // Non-PartyMember owners spawn no wall.
        if (owner is not PartyMember pm) return;
        DirectionalShieldWall wall = new()
        {
            OwnerMember = pm,
            ShieldHp = skill.Value,
            Duration = skill.Duration > 0f ? skill.Duration : 6f,
            GlobalPosition = pm.GlobalPosition,
        };
        // Added to the scene rather than the caster, so the wall stays put when the caster moves.
        owner.GetTree().CurrentScene.AddChild(wall);
    }

    private void ApplyBuffByTargeting(SkillDefinition skill, Node2D owner, List<Node2D> allies, StatusEffectKind kind)
    {
        // Default duration is 3 seconds. NearestEnemy and AllEnemiesInRange targeting apply
        // nothing.
        float duration = skill.Duration > 0f ? skill.Duration : 3f;
        switch (skill.Targeting)
        {
            case SkillTargeting.Self:
                GetStatus(owner)?.Apply(kind, duration, skill.Value);
                break;
            case SkillTargeting.AllAlliesInRange:
                foreach (Node2D ally in allies)
                {
                    if (owner.GlobalPosition.DistanceTo(ally.GlobalPosition) <= skill.Range)
                    {
                        GetStatus(ally)?.Apply(kind, duration, skill.Value);
                    }
                }
                break;
            case SkillTargeting.LowestHpAlly:
                Node2D w = FindWoundedAlly(owner, allies, skill.Range);
                if (w is not null)
                {
                    StatusEffectComponent s = GetStatus(w);
                    if (s is null) return;
                    s.Apply(kind, duration, skill.Value);
                }
                break;
        }
    }

    private void SpawnSkillVisual(Node2D owner, SkillDefinition skill)
    {
        // Builds a 12-point ring of radius 16 px, with points every 30 degrees.
        Polygon2D ring = new();
        const int segments = 12;
        Vector2[] pts = new Vector2[segments];
        for (int i = 0; i < segments; i++)
        {
            float ang = Mathf.Tau * i / segments;
            pts[i] = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 16f;
        }
        ring.Polygon = pts;
        // Keeps the skill's colour but fixes its alpha at 0.6.
        ring.Color = new Color(skill.EffectColor.R, skill.EffectColor.G, skill.EffectColor.B, 0.6f);
        // Parented to the owner so the ring follows it.
        owner.AddChild(ring);

        // Frees the ring after 0.15 seconds. The true argument lets the timer run while the tree
        // is paused.
        owner.GetTree().CreateTimer(0.15, true, false, false).Timeout += () => ring.QueueFree();
    }
}
