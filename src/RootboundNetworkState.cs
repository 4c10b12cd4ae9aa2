/*
 * Publishes the local player's Rootbound appearance and set tier through ZDO keys and keeps three
 * status effects in step with the gear. Register must run first to create the Dverger mark,
 * Permafrost sneak and Caller jump effects; until it does, UpdateLocal skips them. UpdateLocal
 * runs at most once per 0.75 s, writes four integers to the owned ZDO and adds or removes the
 * effects. The Get methods answer from live equipment for the local player and from clamped ZDO
 * values for everyone else, and they return 0 for null or dead players.
 */
using UnityEngine;

namespace BELROLIA.RootboundWitch;

internal static class RootboundNetworkState
{
    /// <summary>
    /// Kinship is only looked up by name here; this class creates no effect with this name.
    /// </summary>
    private const string KinshipName = "SE_RootboundKinship";
    private const string DvergerMarkName = "SE_RootboundDvergerMarked";
    /// <summary>
    /// Writer and readers must use the same key strings; if one is renamed, remote readers get the
    /// default 0.
    /// </summary>
    private const string VisualStateKey = "BELROLIA_RootboundVisualState";
    private const string ArmourVisualStateKey = "BELROLIA_RootboundArmourVisualState";
    private const string SupportTierKey = "BELROLIA_RootboundSupportTier";
    private const string SatchelVisualStateKey = "BELROLIA_RootboundSatchelVisualState";
    private const string PermafrostSneakName = "SE_RootboundPermafrostSneak";
    private static StatusEffect? _dvergerMark;
    private static StatusEffect? _permafrostSneak;
    private const string CallerJumpName = "SE_RootboundCallerJump";
    private static StatusEffect? _callerJump;
    /// <summary>
    /// This field is shared by all calls, so one throttle covers whichever player is passed in.
    /// </summary>
    private static float _nextUpdate;

    internal static void Register(Sprite? icon)
    {
        var effect = ScriptableObject.CreateInstance<SE_Stats>();
        effect.name = DvergerMarkName;
        effect.m_name = "$se_rootbound_dverger_mark";
        effect.m_tooltip = "$se_rootbound_dverger_mark_tooltip";
        // The null-forgiving operator only quiets nullable warnings; a null icon is stored as it
        // is.
        effect.m_icon = icon!;
        effect.m_hidden = true;
        effect.m_effectsOnlyOnPlayer = true;
        // The 2.5 s lifetime outlasts the 0.75 s refresh interval, so the effect stays up while
        // its condition holds and lapses within about 2.5 s after refreshes stop.
        effect.m_ttl = 2.5f;
        Jotunn.Managers.ItemManager.Instance.AddStatusEffect(
            new Jotunn.Entities.CustomStatusEffect(effect, fixReference: false));
        _dvergerMark = effect;

        var sneak = ScriptableObject.CreateInstance<SE_Stats>();
        sneak.name = PermafrostSneakName;
        sneak.m_name = "$se_rootbound_permafrost_sneak";
        sneak.m_tooltip = "$se_rootbound_permafrost_sneak_tooltip";
        sneak.m_icon = icon!;
        sneak.m_hidden = false;
        sneak.m_effectsOnlyOnPlayer = true;
        sneak.m_ttl = 2.5f;
        sneak.m_skillLevel = Skills.SkillType.Sneak;
        sneak.m_skillLevelModifier =
            Mathf.Max(0f, RootboundWitchPlugin.PermafrostSneakBonus.Value);
        Jotunn.Managers.ItemManager.Instance.AddStatusEffect(
            new Jotunn.Entities.CustomStatusEffect(sneak, fixReference: false));
        _permafrostSneak = sneak;

        var jump = ScriptableObject.CreateInstance<SE_Stats>();
        jump.name = CallerJumpName;
        jump.m_name = "$se_rootbound_caller_jump";
        jump.m_tooltip = "$se_rootbound_caller_jump_tooltip";
        jump.m_icon = icon!;
        jump.m_hidden = false;
        jump.m_effectsOnlyOnPlayer = true;
        jump.m_ttl = 2.5f;
        jump.m_skillLevel = Skills.SkillType.Jump;
        jump.m_skillLevelModifier = 50f;
        Jotunn.Managers.ItemManager.Instance.AddStatusEffect(
            new Jotunn.Entities.CustomStatusEffect(jump, fixReference: false));
        _callerJump = jump;
    }

    internal static void UpdateLocal(Player player)
    {
        // The throttle is used up before the null check, so a call with a null player still delays
        // the next update by 0.75 s.
        if (Time.time < _nextUpdate)
            return;
        _nextUpdate = Time.time + 0.75f;
        if (player == null)
            return;
        var nview = player.GetComponent<ZNetView>();
        // Only the ZDO owner writes these values, and a dead player publishes 0 for every key.
        if (nview != null && nview.GetZDO() is not null && nview.IsOwner())
        {
            var visualState = player.IsDead() ? 0 :
                RootboundState.GrowthCrownVisualState(player);
            nview.GetZDO().Set(VisualStateKey, visualState);
            nview.GetZDO().Set(ArmourVisualStateKey, player.IsDead() ? 0 :
                RootboundState.ArmourVisualState(player));
            // The support tier is MinimumQuality while the full set is worn and 0 otherwise, so a
            // player without the full set publishes 0.
            nview.GetZDO().Set(SupportTierKey, player.IsDead()
                ? 0
                : (RootboundState.IsFullSet(player) ? RootboundState.MinimumQuality(player) : 0));
            nview.GetZDO().Set(SatchelVisualStateKey, player.IsDead() ? 0 :
                PermafrostVisuals.GetLocalSatchelVisualState(player));
        }
        UpdatePermafrostSneak(player);
        UpdateCallerJump(player);
        if (player.IsDead() || _dvergerMark == null)
            return;

        // Because && binds tighter than ||, favour means either a full set with MinimumQuality of
        // at least 2, or a mature crook by itself.
        var earnedDvergerFavour = RootboundState.IsFullSet(player)
                                  && RootboundState.MinimumQuality(player) >= 2
                                  || RootboundState.HasMatureCrookEquipped(player);
        if (earnedDvergerFavour)
            player.GetSEMan().AddStatusEffect(_dvergerMark, resetTime: true, 0, 0f, -1);
        else
            player.GetSEMan().RemoveStatusEffect(_dvergerMark.NameHash(), quiet: true);
    }

    internal static bool HasKinship(Player player)
    {
        // Any of three sources grants kinship: the full set, an effect named SE_RootboundKinship,
        // or a support tier above 0, which for remote players comes from the ZDO.
        return player != null && !player.IsDead()
               && (RootboundState.IsFullSet(player)
                   || HasNamedEffect(player, KinshipName)
                   || GetSupportTier(player) > 0);
    }

    internal static int GetVisualState(Player player)
    {
        if (player == null || player.IsDead())
            return 0;
        // The local player is answered from equipment rather than from the ZDO, which can lag by
        // up to 0.75 s.
        if (player == Player.m_localPlayer)
            return RootboundState.GrowthCrownVisualState(player);
        var nview = player.GetComponent<ZNetView>();
        if (nview == null || nview.GetZDO() is null)
            return 0;
        // Remote values are clamped to 0 to 3, so a malformed entry stays in range.
        return Mathf.Clamp(nview.GetZDO().GetInt(VisualStateKey, 0), 0, 3);
    }

    internal static int GetArmourVisualState(Player player)
    {
        if (player == null || player.IsDead())
            return 0;
        if (player == Player.m_localPlayer)
            return RootboundState.ArmourVisualState(player);
        var nview = player.GetComponent<ZNetView>();
        if (nview == null || nview.GetZDO() is null)
            return 0;
        var explicitState = Mathf.Clamp(
            nview.GetZDO().GetInt(ArmourVisualStateKey, 0), 0, 4);
        var supportTier = Mathf.Clamp(
            nview.GetZDO().GetInt(SupportTierKey, 0), 0, 4);
        // The support tier maps to a fallback armour state: 4 gives 3, 3 gives 2, 1 or 2 give 1,
        // and 0 gives 0. The higher of this and the explicit state wins, so explicit 1 with tier 4
        // returns 3.
        var legacyState = supportTier >= 4 ? 3 : supportTier >= 3 ? 2 :
            supportTier > 0 ? 1 : 0;
        return Mathf.Max(explicitState, legacyState);
    }

    internal static int GetSupportTier(Player player)
    {
        if (player == null || player.IsDead())
            return 0;
        if (player == Player.m_localPlayer)
            return RootboundState.IsFullSet(player)
                ? RootboundState.MinimumQuality(player)
                : 0;
        var nview = player.GetComponent<ZNetView>();
        if (nview == null || nview.GetZDO() is null)
            return 0;
        return Mathf.Clamp(nview.GetZDO().GetInt(SupportTierKey, 0), 0, 4);
    }

    internal static int GetSatchelVisualState(Player player)
    {
        if (player == null || player.IsDead())
            return 0;
        if (player == Player.m_localPlayer)
            return PermafrostVisuals.GetLocalSatchelVisualState(player);
        var nview = player.GetComponent<ZNetView>();
        if (nview == null || nview.GetZDO() is null)
            return 0;
        return Mathf.Clamp(nview.GetZDO().GetInt(SatchelVisualStateKey, 0), 0, 3);
    }

    internal static bool HasDvergerMark(Player player)
    {
        // The effect list is checked by object name, so a mark with that name from any source
        // counts.
        return player != null && HasNamedEffect(player, DvergerMarkName);
    }

    private static bool HasNamedEffect(Player player, string effectName)
    {
        // A linear scan that compares Unity object names and skips null entries.
        var effects = player.GetSEMan().GetStatusEffects();
        for (var index = 0; index < effects.Count; index++)
        {
            var effect = effects[index];
            if (effect != null && effect.name == effectName)
                return true;
        }
        return false;
    }

    private static void UpdatePermafrostSneak(Player player)
    {
        if (player == null || _permafrostSneak == null)
            return;
        var seman = player.GetSEMan();
        // Runs on every throttled pass, adding the sneak effect while Permafrost is worn by a
        // living player and removing it otherwise.
        if (!player.IsDead() && RootboundState.IsPermafrost(player))
            seman.AddStatusEffect(_permafrostSneak, resetTime: true, 0, 0f, -1);
        else
            seman.RemoveStatusEffect(_permafrostSneak.NameHash(), quiet: true);
    }

    private static void UpdateCallerJump(Player player)
    {
        if (player == null || _callerJump == null)
            return;
        var seman = player.GetSEMan();
        // Follows the same add-or-remove pattern as the sneak effect, gated by the Caller set.
        if (!player.IsDead() && RootboundState.IsCallerSet(player))
            seman.AddStatusEffect(_callerJump, resetTime: true, 0, 0f, -1);
        else
            seman.RemoveStatusEffect(_callerJump.NameHash(), quiet: true);
    }

}
