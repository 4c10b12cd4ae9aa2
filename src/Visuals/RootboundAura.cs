/*
 * Gives the local player a short-lived stamina-regeneration effect while another living player
 * with kinship is within a configured radius. It also tells callers whether a kinship wearer has
 * any other living player nearby. Register builds the effect once. UpdateLocal runs at most every
 * 0.75 seconds and either refreshes or removes the effect, and its 2.5-second lifetime lets it
 * expire if updates stop. Distances are compared as squared values against the squared radius.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BELROLIA.RootboundWitch;

internal static class RootboundAura
{
    private const string EffectName = "SE_RootboundSharedVigor";
    private static StatusEffect _effect;
    /// <summary>
    /// Time.time before which UpdateLocal does nothing.
    /// </summary>
    private static float _nextUpdate;

    internal static void Register(Sprite icon)
    {
        // Later calls keep the first effect and its icon.
        if (_effect != null)
        {
            return;
        }

        SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
        effect.name = EffectName;
        effect.m_name = "$se_rootbound_shared_vigor";
        effect.m_tooltip = "$se_rootbound_shared_vigor_tooltip";
        effect.m_icon = icon;
        effect.m_hidden = false;
        effect.m_effectsOnlyOnPlayer = true;
        effect.m_ttl = 2.5f;
        // A negative config value is clamped to zero. The value is read only when the effect is
        // registered.
        effect.m_staminaRegenMultiplier = Mathf.Max(
            0f,
            RootboundWitchPlugin.SharedStaminaMultiplier.Value);
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, fixReference: false));
        _effect = effect;
    }

    internal static void UpdateLocal(Player receiver)
    {
        if (Time.time < _nextUpdate)
        {
            return;
        }

        // The next time is set before the null and dead checks, so even an early return waits the
        // full interval.
        _nextUpdate = Time.time + 0.75f;
        if (receiver == null || receiver.IsDead() || _effect == null)
        {
            return;
        }

        SEMan manager = receiver.GetSEMan();
        // Turning the aura off removes the effect right away instead of waiting for it to expire.
        if (!RootboundWitchPlugin.EnableSharedStaminaAura.Value)
        {
            manager.RemoveStatusEffect(_effect.NameHash(), quiet: true);
            return;
        }
        if (HasEmitterInRange(receiver))
        {
            // resetTime restarts the 2.5-second lifetime. Refreshing every 0.75 seconds keeps the
            // effect on for as long as an emitter stays in range.
            manager.AddStatusEffect(_effect, resetTime: true);
        }
        else
        {
            manager.RemoveStatusEffect(_effect.NameHash(), quiet: true);
        }
    }

    internal static bool ShouldSlowWearer(Player wearer)
    {
        if (!RootboundWitchPlugin.EnableSharedStaminaAura.Value || !IsEmitter(wearer))
        {
            return false;
        }
        float radiusSquared = AuraRadiusSquared();
        List<Player> players = Player.GetAllPlayers();
        for (int index = 0; index < players.Count; index++)
        {
            Player candidate = players[index];
            // Any living player other than the wearer counts here, whether or not they have
            // kinship.
            if (IsEligibleOtherPlayer(wearer, candidate) && (candidate.transform.position - wearer.transform.position).sqrMagnitude <= radiusSquared)
            {
                return true;
            }
        }
        return false;
    }

    private static bool HasEmitterInRange(Player receiver)
    {
        float radiusSquared = AuraRadiusSquared();
        List<Player> players = Player.GetAllPlayers();
        for (int index = 0; index < players.Count; index++)
        {
            Player candidate = players[index];
            // The receiver's own kinship never counts. Only other living players with kinship act
            // as emitters.
            if (!IsEligibleOtherPlayer(receiver, candidate) || !IsEmitter(candidate))
            {
                continue;
            }
            if ((candidate.transform.position - receiver.transform.position).sqrMagnitude <= radiusSquared)
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsEmitter(Player player)
    {
        return player != null && !player.IsDead() && RootboundNetworkState.HasKinship(player);
    }

    private static bool IsEligibleOtherPlayer(Player origin, Player candidate)
    {
        return candidate != null && candidate != origin && !candidate.IsDead();
    }

    private static float AuraRadiusSquared()
    {
        // For example, a radius of 10 gives 100. A negative value becomes 0, which matches only
        // players at exactly the same position.
        float radius = Mathf.Max(0f, RootboundWitchPlugin.SharedStaminaRadius.Value);
        return radius * radius;
    }
}
