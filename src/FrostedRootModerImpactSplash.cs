/*
 * Adds an area splash to certain projectile hits, with a Harmony prefix on Projectile.OnHit
 * resolving it before the normal hit. Resolve reads the owner and hit data stored for the
 * projectile and damages each living enemy of the owner near the impact, each with its own copy of
 * that hit data.
 */
#pragma warning disable CS0618

using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    internal sealed class FrostedRootModerImpactSplash : MonoBehaviour
    {
        private bool _resolved;

        internal void Resolve(Projectile projectile, Collider directCollider)
        {
            // The flag is set before the other checks, so a projectile resolves at most once even
            // when a later check returns early.
            if (_resolved || projectile == null) return;
            _resolved = true;
            Character attacker = FrostedRootProjectileState.Owner(projectile);
            HitData source = FrostedRootProjectileState.HitData(projectile);
            if (attacker == null || source == null) return;
            ZNetView view = projectile.GetComponent<ZNetView>();
            // With a valid network view, only its owner applies the splash.
            if (view != null && view.IsValid() && !view.IsOwner()) return;

            // The directly hit character is skipped in the loop, so it takes no splash on top of
            // the hit.
            Character direct = directCollider != null ? directCollider.GetComponentInParent<Character>() : null;
            Vector3 impact = projectile.transform.position;
            // A setting of 0 or below still gives a radius of 0.25.
            float radius = Mathf.Max(0.25f, RootboundWitchPlugin.FrostedShardImpactRadius.Value);
            Character[] characters = Character.GetAllCharacters().ToArray();
            foreach (Character candidate in characters)
            {
                if (candidate == null || candidate == attacker || candidate == direct || candidate.IsDead()) continue;
                if (Vector3.Distance(candidate.GetCenterPoint(), impact) > radius || !BaseAI.IsEnemy(attacker, candidate)) continue;
                HitData splash = source.Clone();
                Vector3 direction = candidate.GetCenterPoint() - impact;
                // If a target's centre is on the impact point (squared length at most 0.0001), the
                // direction falls back to straight down instead of normalizing a zero vector.
                splash.m_point = candidate.GetCenterPoint(); splash.m_dir = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.down;
                splash.m_ranged = true; splash.SetAttacker(attacker); candidate.Damage(splash);
            }
        }
    }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class FrostedRootModerImpactPatch
    {
        /// <summary>
        /// __0 is the collider that was hit and __1 the hit point, passed on to the lightning
        /// chain.
        /// </summary>
        private static void Prefix(Projectile __instance, Collider __0, Vector3 __1)
        {
            FrostedRootModerImpactSplash impact = __instance != null ? __instance.GetComponent<FrostedRootModerImpactSplash>() : null;
            if (impact) impact.Resolve(__instance, __0);
            FrostedRootLightningChain chain = __instance != null ? __instance.GetComponent<FrostedRootLightningChain>() : null;
            if (chain) chain.Resolve(__instance, __0, __1);
        }
    }
}
