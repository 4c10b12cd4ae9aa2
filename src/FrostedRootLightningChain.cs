/*
 * Spreads one lightning hit across a chain of enemies, at most once per component. Resolve reads
 * the owner and original hit data through FrostedRootProjectileState and requires the directly
 * struck character to be a live enemy. It then plays the impact wave and rolls a target count of 3
 * to 5 that includes the first target. Each hop picks the nearest unvisited live enemy within the
 * configured range of the previous target. It damages that enemy with a copy of the hit data aimed
 * along the hop and plays the weapon's hit effect there.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    /// <summary>
    /// Chains the lightning hit from the first enemy struck to nearby enemies.
    /// </summary>
    internal sealed class FrostedRootLightningChain : MonoBehaviour
    {
        /// <summary>
        /// Set at the start of Resolve, before any checks, so a second call does nothing even when
        /// the first one exited early.
        /// </summary>
        private bool _resolved;

        internal void Resolve(Projectile projectile, Collider directCollider, Vector3 hitPoint)
        {
            if (_resolved || projectile == null) return;
            _resolved = true;

            var attacker = FrostedRootProjectileState.Owner(projectile);
            var hitData = FrostedRootProjectileState.HitData(projectile);
            var firstTarget = directCollider != null
                ? directCollider.GetComponentInParent<Character>()
                : null;
            // Any absent piece, a dead first target or a non-enemy ends the call before any effect
            // plays.
            if (attacker == null || hitData == null || firstTarget == null ||
                firstTarget.IsDead() || !BaseAI.IsEnemy(attacker, firstTarget)) return;

            // Network clients may observe the same projectile, but only the
            // projectile owner resolves damage and side effects.
            var netView = projectile.GetComponent<ZNetView>();
            // A projectile without a valid net view proceeds as if it were local.
            if (netView != null && netView.IsValid() && !netView.IsOwner()) return;

            // Play Eikthyr's forward shockwave at the enemy impact point.
            FrostedRootAttacks.PlayEnemyImpactWave(projectile, hitPoint);

            // About 25 percent of rolls give 3 targets, 37.5 percent give 4 and 37.5 percent give
            // 5. The count includes the first target, so 5 means up to four chained hits.
            var totalTargets = 3;
            if (Random.value <= .75f)
            {
                totalTargets = 4;
                if (Random.value <= .5f) totalTargets = 5;
            }

            var visited = new HashSet<Character> { firstTarget };
            var previous = firstTarget;
            // The configured range has a floor of 1, so 0.4 becomes 1.
            var range = Mathf.Max(1f, RootboundWitchPlugin.FrostedLightningChainRange.Value);
            var weapon = FrostedRootProjectileState.Weapon(projectile);
            for (var hit = 1; hit < totalTargets; hit++)
            {
                // Every character is scanned on each hop, and distance is measured from the
                // previous target's centre, not the first target's.
                var next = Character.GetAllCharacters()
                    .Where(candidate =>
                        candidate != null &&
                        candidate != attacker &&
                        !candidate.IsDead() &&
                        !visited.Contains(candidate) &&
                        BaseAI.IsEnemy(attacker, candidate) &&
                        Vector3.Distance(previous.GetCenterPoint(), candidate.GetCenterPoint()) <= range)
                    .OrderBy(candidate => Vector3.Distance(previous.GetCenterPoint(), candidate.GetCenterPoint()))
                    .FirstOrDefault();
                // The chain ends at the first hop that finds no candidate.
                if (next == null) break;

                var previousPoint = previous.GetCenterPoint();
                var nextPoint = next.GetCenterPoint();
                var segment = nextPoint - previousPoint;
                var chainedHit = hitData.Clone();
                chainedHit.m_point = nextPoint;
                // A hop shorter than 0.01 m uses a downward direction instead of normalising a
                // near-zero vector.
                chainedHit.m_dir = segment.sqrMagnitude > 0.0001f
                    ? segment.normalized
                    : Vector3.down;
                chainedHit.m_ranged = true;
                chainedHit.SetAttacker(attacker);
                next.Damage(chainedHit);
                if (weapon != null && weapon.m_shared != null)
                {
                    weapon.m_shared.m_hitEffect.Create(
                        nextPoint,
                        segment.sqrMagnitude > 0.0001f
                            ? Quaternion.LookRotation(segment.normalized)
                            : Quaternion.identity,
                        next.transform);
                }

                visited.Add(next);
                previous = next;
            }
        }
    }
}
