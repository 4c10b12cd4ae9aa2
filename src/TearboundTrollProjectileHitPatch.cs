/*
 * Harmony patches on Projectile that let a player's projectiles hit and damage that player's own
 * troll. Private projectile fields are read and written through field references. The
 * IsValidTarget prefix answers true for the owner's troll and skips the original check. The OnHit
 * prefix sets the friendly-hit flags and authorizes the troll as an execution target, and the
 * postfix and finalizer clear that authorization after the hit.
 */
using HarmonyLib;
using UnityEngine;

namespace BELROLIA.RootboundWitch;

[HarmonyPatch]
internal static class TearboundTrollProjectileHitPatch
{
    /// <summary>
    /// Field references access private Projectile fields by name, both for reading and assignment.
    /// </summary>
    private static readonly AccessTools.FieldRef<Projectile, Character> Owner =
        AccessTools.FieldRefAccess<Projectile, Character>("m_owner");

    private static readonly AccessTools.FieldRef<Projectile, bool> HitFriendly =
        AccessTools.FieldRefAccess<Projectile, bool>("m_hitFriendly");

    private static readonly AccessTools.FieldRef<Projectile, bool> NoDamageFriendly =
        AccessTools.FieldRefAccess<Projectile, bool>("m_noDamageFriendly");

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.IsValidTarget))]
    [HarmonyPrefix]
    private static bool IsValidTargetPrefix(Projectile __instance, IDestructible __0, ref bool __result)
    {
        Character target = __0 as Character;
        Player player = Owner(__instance) as Player;
        TearboundTrollOwnership ownership = target != null ? target.GetComponent<TearboundTrollOwnership>() : null;
        // Non-troll targets, other players' trolls and projectiles without a player owner fall
        // through to the normal check; IsOwnedBy is false for a null player.
        if (ownership == null || !ownership.IsOwnedBy(player))
        {
            return true;
        }

        // Let this projectile hit the summoner's own Tearbound Troll.
        HitFriendly(__instance) = true;
        NoDamageFriendly(__instance) = false;
        __result = true;
        // Returning false skips the original IsValidTarget, so the forced __result is what the
        // caller receives.
        return false;
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    [HarmonyPrefix]
    private static void OnHitPrefix(Projectile __instance, Collider __0)
    {
        // The hit collider may belong to a child object, so the Character is searched for up the
        // parent chain.
        Character target = __0 != null ? __0.GetComponentInParent<Character>() : null;
        TearboundTrollOwnership ownership = target != null ? target.GetComponent<TearboundTrollOwnership>() : null;
        Player player = Owner(__instance) as Player;
        if (ownership != null && ownership.IsOwnedBy(player))
        {
            HitFriendly(__instance) = true;
            NoDamageFriendly(__instance) = false;
            // The authorization is meant to last only for this OnHit call, since the postfix and
            // finalizer clear it.
            TearboundTrollstav.AuthorizeExecutionTarget(target);
        }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    [HarmonyPostfix]
    private static void OnHitPostfix()
    {
        TearboundTrollstav.ClearExecutionTarget();
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    [HarmonyFinalizer]
    private static System.Exception OnHitFinalizer(System.Exception __exception)
    {
        // Clear the execution target on both normal and exceptional exits.
        TearboundTrollstav.ClearExecutionTarget();
        // Returning the exception unchanged lets it propagate after cleanup; returning null would
        // suppress it.
        return __exception;
    }
}
