using Godot;
using System.Collections.Generic;

namespace AshesOfGrace.Characters
{
    /// <summary>
    /// Per-tick positioning, targeting and attack decisions for party members, all biased toward
    /// defending the commander.
    /// </summary>
    public static class RoleBehavior
    {
        // Threat-prioritization tunables (commander-proximity bias)
        private const float GuardComfortRadius    = 120f;
        /// <summary>
        /// Larger strength means enemies outside the comfort radius are penalised more steeply when
        /// choosing a target.
        /// </summary>
        private const float GuardBiasStrength     = 1.5f;
        private const float SkirmishComfortRadius = 180f;
        private const float SkirmishBiasStrength  = 1.0f;
        private const float BacklineComfortRadius = 220f;
        private const float BacklineBiasStrength  = 0.6f;
        private const float SupportComfortRadius  = 160f;
        private const float SupportBiasStrength   = 1.2f;
        private const float DefaultComfortRadius  = 180f;
        private const float DefaultBiasStrength   = 1.0f;

        // Guard: how far in front of the commander a guard prefers to stand.
        private const float GuardLeadDistance      = 60f;

        // Guard distance-clamp: never drag the formation further forward than this from the commander's live position.
        private const float GuardMaxInterceptDist  = 110f;

        // Guard: how far in front of the commander the role anchor sits when Shield Wall is active.
        private const float ShieldWallStandoff     = 32f;

        // Backline: extra pixels of pad past the enemy's melee threat radius for safe-kiting distance.
        private const float DangerMargin           = 15f;

        // Backline: fraction of attack range to hold from the target.
        private const float BacklineIdealRange     = 0.85f;

        // Backline: step length when kiting away from a threat; also caps the healer's fall-back distance.
        private const float BacklineKiteSpeed      = 80f;

        /// <summary>
        /// Result of one evaluation; a null Target with ShouldAttack false means hold position or
        /// move only.
        /// </summary>
        public struct RoleAction
        {
            public Vector2 DesiredPosition;
            public Node2D Target;
            public bool ShouldAttack;
        }

        /// <summary>
        /// Stateless: call every tick with the current enemy and ally lists. A null commander makes
        /// the member stand still and never attack.
        /// </summary>
        public static RoleAction Evaluate(
            Role role,
            PartyMember self,
            Node2D commander,
            IList<Node2D> enemies,
            IList<Node2D> allies)
        {
            if (commander == null)
                return new RoleAction { DesiredPosition = self.GlobalPosition, Target = null, ShouldAttack = false };

            return role switch
            {
                Role.Guard    => GuardBehavior(self, commander, enemies, allies),
                Role.Skirmish => SkirmishBehavior(self, commander, enemies, allies),
                Role.Backline => BacklineBehavior(self, commander, enemies, allies),
                Role.Support  => SupportBehavior(self, commander, enemies, allies),
                _             => DefaultBehavior(self, commander, enemies)
            };
        }

        /// <summary>
        /// Guards search for threats around the commander, not around themselves, within twice
        /// their detection range.
        /// </summary>
        private static RoleAction GuardBehavior(
            PartyMember self, Node2D commander,
            IList<Node2D> enemies, IList<Node2D> allies)
        {
            // Shield wall: anchor at commander + facing * ShieldWallStandoff with no target swap and no attack.
            if (self.HasActiveShieldWall)
            {
                // Biased so a far-off enemy doesn't drag the shield wall anchor toward the threat.
                Node2D shieldTarget = FindNearestEnemyBiased(commander.GlobalPosition, enemies,
                    self.DetectionRange * 2f, commander.GlobalPosition,
                    GuardComfortRadius, GuardBiasStrength);

                // Used only when there is neither a threat nor a Combat.Commander to read a facing
                // from.
                Vector2 shieldDir = Vector2.Down;
                if (shieldTarget != null)
                {
                    var toThreat = shieldTarget.GlobalPosition - commander.GlobalPosition;
                    // The shield wall turns toward the threat; the commander's facing is used only
                    // when no threat is found.
                    shieldDir = toThreat.Normalized();
                }
                else if (commander is Combat.Commander cmd)
                {
                    shieldDir = cmd.FacingDirection;
                }

                return new RoleAction
                {
                    DesiredPosition = commander.GlobalPosition + shieldDir * ShieldWallStandoff,
                    Target          = shieldTarget,
                    ShouldAttack    = false
                };
            }

            // Search is centred on the commander, so the guard reacts to enemies near the
            // commander even when the guard itself is far away.
            var target = FindNearestEnemyBiased(commander.GlobalPosition, enemies, self.DetectionRange * 2f,
                commander.GlobalPosition, GuardComfortRadius, GuardBiasStrength);

            if (target == null)
            {
                // No threat near the commander — stand ahead of the commander along its facing.
                Vector2 escortBias = Vector2.Down;
                if (commander is Combat.Commander cmdFallback)
                    escortBias = cmdFallback.FacingDirection;

                return new RoleAction
                {
                    DesiredPosition = commander.GlobalPosition + escortBias * GuardLeadDistance,
                    Target = null,
                    ShouldAttack = false
                };
            }

            // Bidirectional clamp: the intercept point is scaled toward the commander and kept between the lead and max intercept distances.
            var toRaw = target.GlobalPosition - commander.GlobalPosition;
            // Worked example: an enemy 300px out gives 300 * 0.6 = 180, capped to 110; one 50px
            // out gives 30, raised to the 60px lead distance.
            float dist = toRaw.Length();
            // The 0.01 floor avoids dividing by zero when the enemy stands exactly on the
            // commander.
            var interceptDir = toRaw / Mathf.Max(dist, 0.01f);
            float interceptDist = Mathf.Min(dist * 0.6f, GuardMaxInterceptDist);
            interceptDist = Mathf.Max(interceptDist, GuardLeadDistance);
            var desired = commander.GlobalPosition + interceptDir * interceptDist;
            // The attack check uses the guard's own distance to the target, not the intercept
            // point.
            bool shouldAttack = self.GlobalPosition.DistanceTo(target.GlobalPosition) < self.AttackRange;

            return new RoleAction
            {
                DesiredPosition = desired,
                Target = target,
                ShouldAttack = shouldAttack
            };
        }

        /// <summary>
        /// Skirmishers pick weak targets near themselves, scored by HP plus biased distance.
        /// </summary>
        private static RoleAction SkirmishBehavior(
            PartyMember self, Node2D commander,
            IList<Node2D> enemies, IList<Node2D> allies)
        {
            // Biased commander-proximity acquisition: a far-off weak enemy can't steal the kill.
            var target = FindLowestHpEnemyBiased(enemies, self.GlobalPosition, self.DetectionRange,
                commander.GlobalPosition, SkirmishComfortRadius, SkirmishBiasStrength);

            // Nothing worth poking at — resume rally-around-commander behaviour.
            if (target == null)
                return Follow(self, commander, forwardOffset: 30f);

            // --- Safe kiting: back off toward an angle away from the enemy's melee threat. ---
            float enemyThreatRadius = 0f;
            // Stays as the default when the target is not a Combat.Enemy or has no target to face.
            Vector2 awayDir = Vector2.Down;

            if (target is Combat.Enemy e)
            {
                enemyThreatRadius = e.MeleeThreatRadius;
                // An aggroed enemy faces its current target; anchor on the opposite side of the enemy from that target.
                if (e.IsAggrod)
                {
                    Node2D enemyTarget = GetEnemyTarget(e, commander);
                    if (enemyTarget != null)
                    {
                        var toEnemyTarget = enemyTarget.GlobalPosition - e.GlobalPosition;
                        // Moving along the negated direction puts the skirmisher on the enemy's
                        // far side from whatever it is chasing.
                        awayDir = toEnemyTarget.Normalized();
                    }
                }
            }

            // Anchor 85% of attack range out, but never inside (enemy threat radius + DangerMargin).
            float idealRange = self.AttackRange * 0.85f;
            // Example: AttackRange 100 gives an ideal range of 85; an enemy with threat radius 90
            // raises this to 105.
            float safeDist = Mathf.Max(idealRange, enemyThreatRadius + DangerMargin);
            Vector2 desired = target.GlobalPosition - awayDir * safeDist;

            bool shouldAttack = self.GlobalPosition.DistanceTo(target.GlobalPosition) < self.AttackRange;

            return new RoleAction
            {
                DesiredPosition = shouldAttack ? self.GlobalPosition : desired,
                Target = target,
                ShouldAttack = shouldAttack
            };
        }

        /// <summary>The node the enemy is currently after; falls back to the commander when the enemy has no target.</summary>
        private static Node2D GetEnemyTarget(Combat.Enemy enemy, Node2D commander)
        {
            // Non-aggroed enemies never reach here, so a null target only occurs mid-aggro.
            return enemy.CurrentTarget ?? commander;
        }

        /// <summary>
        /// Ranged role: retreats from anything inside its ideal range, closes in when the target is
        /// too far, and otherwise holds.
        /// </summary>
        private static RoleAction BacklineBehavior(
            PartyMember self, Node2D commander,
            IList<Node2D> enemies, IList<Node2D> allies)
        {
            // Nearest enemy, biased toward enemies close to the commander.
            var target = FindNearestEnemyBiased(self.GlobalPosition, enemies,
                self.DetectionRange, commander.GlobalPosition, BacklineComfortRadius, BacklineBiasStrength);

            if (target == null)
            {
                // No target: fall back to the commander.
                return Follow(self, commander, forwardOffset: 0f);
            }

            float distToEnemy = self.GlobalPosition.DistanceTo(target.GlobalPosition);
            float idealRange = self.AttackRange * BacklineIdealRange;
            // The threat can be a different enemy from the target; it is the unbiased nearest
            // enemy inside the ideal range.
            var threat       = FindNearestEnemyTo(self.GlobalPosition, enemies, idealRange);

            float distToThreat = threat != null
                ? self.GlobalPosition.DistanceTo(threat.GlobalPosition)
                : float.MaxValue;

            Vector2 desired;
            // The threat is non-null here, since otherwise distToThreat is MaxValue.
            if (distToThreat < idealRange)
            {
                var retreat = (self.GlobalPosition - threat.GlobalPosition).Normalized();
                float urgency = 1f - (distToThreat / idealRange);
                // The step scales from 40px at the edge of the ideal range to 120px with the enemy
                // on top of the member (80 * (0.5 + urgency)).
                desired = self.GlobalPosition + retreat * (BacklineKiteSpeed * (0.5f + urgency));
            }
            else if (distToEnemy > idealRange + 20f)
            {
                var toward = (target.GlobalPosition - self.GlobalPosition).Normalized();
                desired = target.GlobalPosition - toward * idealRange;
            }
            else
            {
                desired = self.GlobalPosition;
            }

            return new RoleAction
            {
                DesiredPosition = desired,
                Target = target,
                ShouldAttack = distToEnemy < self.AttackRange
            };
        }

        /// <summary>
        /// Support puts reviving first, then hovers near the most wounded ally in reach.
        /// </summary>
        private static RoleAction SupportBehavior(
            PartyMember self, Node2D commander,
            IList<Node2D> enemies, IList<Node2D> allies)
        {
            // Revive trumps staying put — go to the nearest downed ally first.
            if (self.CanReviveAllies)
            {
                var downedAlly = FindDownedAlly(self, allies);
                if (downedAlly != null)
                {
                    return new RoleAction
                    {
                        DesiredPosition = downedAlly.GlobalPosition,
                        Target = null,
                        ShouldAttack = false
                    };
                }
            }

            // Otherwise hold a position set back from the most wounded nearby ally (or the commander).

            var lowest = FindLowestComposureAlly(self, allies, self.AttackRange * 1.4f);

            Vector2 focusPoint = lowest?.GlobalPosition ?? commander.GlobalPosition;

            var fromFocus = self.GlobalPosition - focusPoint;
            // Example: AttackRange 100 gives min(70, 80) = 70px back from the focus point.
            float retreatDist = Mathf.Min(self.AttackRange * 0.7f, BacklineKiteSpeed);
            Vector2 fallBackPos = focusPoint +
                (fromFocus.LengthSquared() > 1f ? fromFocus.Normalized() * retreatDist : new Vector2(0, -retreatDist));

            // The target here is an ally, so ShouldAttack marks it as within range of the support
            // action.
            bool shouldAttack = lowest != null
                && self.GlobalPosition.DistanceTo(lowest.GlobalPosition) < self.AttackRange;

            return new RoleAction
            {
                DesiredPosition = fallBackPos,
                Target = lowest,
                ShouldAttack = shouldAttack
            };
        }

        private static PartyMember FindDownedAlly(PartyMember self, IList<Node2D> allies)
        {
            PartyMember closest = null;
            float closestDist = float.MaxValue;
            foreach (var ally in allies)
            {
                // Excludes self and any non-PartyMember node in the list.
                if (ally is PartyMember pm && pm != self && pm.IsDowned)
                {
                    float d = self.GlobalPosition.DistanceTo(pm.GlobalPosition);
                    if (d < closestDist)
                    {
                        closestDist = d;
                        closest = pm;
                    }
                }
            }
            return closest;
        }

        private static PartyMember FindLowestComposureAlly(PartyMember self, IList<Node2D> allies, float maxDist)
        {
            PartyMember lowest = null;
            // 1f sentinel: any wounded ally inside maxDist beats the unwounded-leader fallback.
            float lowestComp = 1f;
            foreach (var ally in allies)
            {
                // The 0.999 threshold skips allies at full composure, and downed allies are left
                // to FindDownedAlly.
                if (ally is PartyMember pm && pm != self && !pm.IsDowned && pm.ComposurePercent < 0.999f)
                {
                    if (self.GlobalPosition.DistanceTo(pm.GlobalPosition) > maxDist) continue;
                    if (pm.ComposurePercent < lowestComp)
                    {
                        lowestComp = pm.ComposurePercent;
                        lowest = pm;
                    }
                }
            }
            return lowest;
        }

        /// <summary>
        /// Every caller ends up forwardOffset ahead of the commander, along its facing, with no
        /// target.
        /// </summary>
        private static RoleAction Follow(PartyMember self, Node2D commander, float forwardOffset)
        {
            Vector2 desired = commander.GlobalPosition;
            if (commander is Combat.Commander cmd)
                desired += cmd.FacingDirection * forwardOffset;

            return new RoleAction
            {
                DesiredPosition = desired,
                Target = null,
                ShouldAttack = false
            };
        }

        private static RoleAction DefaultBehavior(
            PartyMember self, Node2D commander, IList<Node2D> enemies)
        {
            var target = FindNearestEnemyBiased(self.GlobalPosition, enemies, self.DetectionRange,
                commander.GlobalPosition, DefaultComfortRadius, DefaultBiasStrength);

            return new RoleAction
            {
                DesiredPosition = target?.GlobalPosition ?? commander.GlobalPosition,
                Target = target,
                ShouldAttack = target != null
                    && self.GlobalPosition.DistanceTo(target.GlobalPosition) < self.AttackRange
            };
        }

        // Commander-proximity bias. A soldier standing 600px away must lose to one bearing down on the commander, even at the same HP.
        // Linear bias beyond the comfort radius outweighs small HP swings so the party reads as defending the commander, not chasing kills.
        private static float CommanderProximityPenalty(Vector2 enemyPos, Vector2 commanderPos,
            float comfortRadius, float biasStrength)
        {
            float distToCommander = enemyPos.DistanceTo(commanderPos);
            // There is no penalty inside the comfort radius. Example for a guard: an enemy 300px
            // from the commander adds (300 - 120) * 1.5 = 270.
            if (distToCommander <= comfortRadius) return 0f;
            return (distToCommander - comfortRadius) * biasStrength;
        }

        private static Node2D FindNearestEnemyTo(Vector2 pos, IList<Node2D> enemies, float maxDist)
        {
            // maxDist works as the starting best, so enemies at or beyond it are never chosen; an
            // empty list returns null.
            float closest = maxDist;
            Node2D nearest = null;
            foreach (var enemy in enemies)
            {
                float dist = pos.DistanceTo(enemy.GlobalPosition);
                if (dist < closest)
                {
                    closest = dist;
                    nearest = enemy;
                }
            }
            return nearest;
        }

        // Commander-proximity-biased "nearest enemy" — uses effective distance from the PartyMember so a far-off threat can't beat a near one.
        private static Node2D FindNearestEnemyBiased(Vector2 pos, IList<Node2D> enemies, float maxDist,
            Vector2 commanderPos, float comfortRadius, float biasStrength)
        {
            // The range limit applies to the penalised distance, so a near enemy that is far from
            // the commander can still be excluded.
            float closest = maxDist;
            Node2D nearest = null;
            foreach (var enemy in enemies)
            {
                float dist = pos.DistanceTo(enemy.GlobalPosition);
                dist += CommanderProximityPenalty(enemy.GlobalPosition, commanderPos, comfortRadius, biasStrength);
                if (dist < closest)
                {
                    closest = dist;
                    nearest = enemy;
                }
            }
            return nearest;
        }

        private static Node2D FindLowestHpEnemy(IList<Node2D> enemies, Vector2 fromPos, float maxDist)
        {
            Node2D lowest = null;
            float lowestHp = float.MaxValue;
            foreach (var enemy in enemies)
            {
                if (fromPos.DistanceTo(enemy.GlobalPosition) > maxDist) continue;
                var health = enemy.GetNodeOrNull<Combat.HealthComponent>("HealthComponent");
                // Enemies without a HealthComponent are ignored.
                if (health != null && !health.IsDead && health.CurrentHp < lowestHp)
                {
                    lowestHp = health.CurrentHp;
                    lowest = enemy;
                }
            }
            return lowest;
        }

        // Combined score: HP-then-distance, plus commander-proximity bias to favor enemies near the commander.
        private static Node2D FindLowestHpEnemyBiased(IList<Node2D> enemies, Vector2 fromPos, float maxDist,
            Vector2 commanderPos, float comfortRadius, float biasStrength)
        {
            Node2D lowest = null;
            float lowestScore = float.MaxValue;
            foreach (var enemy in enemies)
            {
                float distSelf = fromPos.DistanceTo(enemy.GlobalPosition);
                float effectiveDist = distSelf + CommanderProximityPenalty(enemy.GlobalPosition, commanderPos, comfortRadius, biasStrength);
                // Like the nearest search, the cut-off uses penalised distance.
                if (effectiveDist > maxDist) continue;
                var health = enemy.GetNodeOrNull<Combat.HealthComponent>("HealthComponent");
                if (health == null || health.IsDead) continue;
                // Mix in a small distance weight so a low-HP enemy near the commander can still out-score a slightly-lower-HP one across the field.
                float score = health.CurrentHp + effectiveDist * 0.5f;
                if (score < lowestScore)
                {
                    lowestScore = score;
                    lowest = enemy;
                }
            }
            return lowest;
        }
    }
}
