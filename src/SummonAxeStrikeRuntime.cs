/*
 * Runtime helpers for the summon items: scaling player models, marking each Attack instance as
 * handled once, building a zero-cost axe-strike attack template, and killing characters. A Harmony
 * prefix on Attack.DoMeleeAttack recognises the mod's summon and spirit-caller attacks and skips
 * the normal melee hit for them. Each recognised attack goes once through its handler, and only on
 * the client that owns the local player. RootboundStature keeps per-player scale state in a static
 * dictionary that UpdateAll refreshes and Clear restores.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    internal static class RootboundStature
    {
        /// <summary>
        /// Holds the unscaled base scale and the last scale written, so changes made by other code
        /// can be told apart from this class's own writes.
        /// </summary>
        private sealed class PlayerFit
        {
            internal Player Player;
            internal Transform Visual;
            internal Vector3 BaseVisualScale;
            internal Vector3 LastAppliedScale;
            internal bool HasApplied;
        }

        /// <summary>
        /// Keyed by Player; UpdateAll drops entries for destroyed or departed players on each call.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Player, PlayerFit> Players = new();

        internal static void UpdateAll(Player localPlayer)
        {
            var current = new System.Collections.Generic.HashSet<Player>();
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null)
                    continue;
                current.Add(player);
                // The entry is rebuilt when it is missing or its cached Visual has been destroyed.
                // A player with no Visual child is skipped without caching and tried again on the
                // next call.
                if (!Players.TryGetValue(player, out var fit) || fit == null || !fit.Visual)
                {
                    var visual = FindNamedChild(player.transform, "Visual");
                    if (!visual)
                        continue;
                    fit = new PlayerFit { Player = player, Visual = visual, BaseVisualScale = visual.localScale };
                    Players[player] = fit;
                }
                Apply(fit, ScaleFactorFor(player, localPlayer));
            }

            // The keys are copied with ToArray before removal because a dictionary cannot change
            // while it is enumerated. Unity's overloaded null check also catches destroyed
            // players.
            foreach (var removed in Players.Keys.Where(player => player == null || !current.Contains(player)).ToArray())
                Players.Remove(removed);
        }

        /// <summary>
        /// Each visual is set back to its base scale with factor 1 before the state is dropped, so
        /// no model stays shrunk.
        /// </summary>
        internal static void Clear()
        {
            foreach (var fit in Players.Values)
                Apply(fit, 1f);
            Players.Clear();
        }

        internal static float ScaleFactorFor(Player player, Player localPlayer = null)
        {
            if (player == null || player.IsDead())
                return 1f;
            // The reference player is judged by its own full-set state, and every other player by
            // the network support tier.
            var reference = localPlayer != null ? localPlayer : Player.m_localPlayer;
            var receivesFullSetSilhouette = player == reference
                ? RootboundState.IsFullSet(player)
                : RootboundNetworkState.GetSupportTier(player) > 0;
            // The configured scale is clamped to 0.55..1: 0.4 becomes 0.55, 0.8 stays 0.8, and 1.2
            // becomes 1.
            return receivesFullSetSilhouette ? Mathf.Clamp(RootboundWitchPlugin.FullSetVisualScale.Value, 0.55f, 1f) : 1f;
        }

        private static void Apply(PlayerFit fit, float factor)
        {
            if (fit == null || !fit.Visual)
                return;

            // If something else changed the scale since the last write, by a distance above 0.001
            // (squared 0.000001), the current scale becomes the new base and the factor applies on
            // top of it.
            if (fit.HasApplied &&
                (fit.Visual.localScale - fit.LastAppliedScale).sqrMagnitude > 0.000001f)
                fit.BaseVisualScale = fit.Visual.localScale;

            var desired = fit.BaseVisualScale * factor;
            // The transform is written only when it really differs, which avoids redundant writes
            // each update.
            if ((fit.Visual.localScale - desired).sqrMagnitude > 0.000001f)
                fit.Visual.localScale = desired;
            fit.LastAppliedScale = desired;
            fit.HasApplied = true;
        }

        /// <summary>
        /// Depth-first search in child order; the first match found at any depth wins, and null
        /// means no match.
        /// </summary>
        private static Transform FindNamedChild(Transform root, string name)
        {
            foreach (Transform child in root)
            {
                if (child.name == name)
                    return child;
                var found = FindNamedChild(child, name);
                if (found)
                    return found;
            }
            return null;
        }
    }

    internal static class RootboundAttackTransaction
    {
        /// <summary>
        /// The weak table lets entries vanish once an Attack is collected, and one shared marker
        /// object serves as every value. The lock makes the check and the add a single step.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, object> Handled = new();
        private static readonly object Marker = new();

        internal static bool TryBegin(Attack attack)
        {
            if (attack == null)
                return false;
            lock (Handled)
            {
                // A second call for the same Attack instance returns false, and HandleOnce logs it
                // as a duplicate.
                if (Handled.TryGetValue(attack, out _))
                    return false;
                Handled.Add(attack, Marker);
                return true;
            }
        }
    }

    internal static class RootboundSummonRecall
    {
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        internal static readonly AccessTools.FieldRef<Humanoid, bool> IsSecondary =
            AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");
        /// <summary>
        /// Found by reflection and invoked only when present, with Kill's damage fallback covering
        /// the case where it is absent.
        /// </summary>
        private static readonly System.Reflection.MethodInfo CheckDeath =
            AccessTools.Method(typeof(Character), "CheckDeath");

        internal static Player GetAttackingPlayer(Attack attack) =>
            attack == null ? null : AttackCharacter(attack) as Player;

        internal static Attack BuildAxeStrikeAttack()
        {
            // The axes are tried in this order, and the first one whose secondary attack is
            // available becomes the template.
            foreach (var axeName in new[] { "AxeBlackMetal", "AxeIron", "AxeBronze", "AxeFlint", "AxeStone", "AxeJotunBane" })
            {
                var axePrefab = RootboundContent.FindPrefab(axeName);
                var itemDrop = axePrefab ? axePrefab.GetComponent<ItemDrop>() : null;
                var sourceAttack = itemDrop != null ? itemDrop.m_itemData.m_shared.m_secondaryAttack : null;
                if (sourceAttack == null)
                    continue;
                var attack = sourceAttack.Clone();
                // Every cost, damage multiplier, force and self-damage value is zeroed, so the
                // strike keeps the axe's secondary-attack data without spending stamina, eitr or
                // health.
                attack.m_attackStamina = 0f;
                attack.m_attackEitr = 0f;
                attack.m_attackEitrAdd = 0f;
                attack.m_attackHealth = 0f;
                attack.m_attackHealthPercentage = 0f;
                attack.m_attackHealthLowBlockUse = false;
                attack.m_attackHealthReturnHit = 0f;
                attack.m_damageMultiplier = 0f;
                attack.m_damageMultiplierPerMissingHP = 0f;
                attack.m_damageMultiplierByTotalHealthMissing = 0f;
                attack.m_forceMultiplier = 0f;
                attack.m_selfDamage = 0;
                RootboundWitchPlugin.Log.LogInfo("Summon recall now uses the live " + axeName + " downward secondary-strike contract.");
                return attack;
            }
            // Throws when none of the listed axes gives a secondary attack.
            throw new InvalidOperationException("No live one-handed axe secondary attack was available for summon recall.");
        }

        internal static bool HasLocalAttackAuthority(Player player)
        {
            if (player == null || player != Player.m_localPlayer)
                return false;
            var zNetView = player.GetComponent<ZNetView>();
            // Without a ZNetView or ZDO, the local player counts as having authority; otherwise it
            // must own its ZDO.
            return zNetView == null || zNetView.GetZDO() == null || zNetView.IsOwner();
        }

        /// <summary>
        /// Kills the character after claiming network ownership, using the native death
        /// check and falling back to overwhelming damage.
        /// </summary>
        internal static void Kill(Character character, ZNetView view)
        {
            if (!character || character.IsDead())
                return;
            // Ownership is claimed before health is changed, so the owner's copy is the one that
            // dies.
            if (view != null && view.GetZDO() != null && !view.IsOwner())
                view.ClaimOwnership();
            // Health is set to zero, then the native death check runs; damage is used only if the
            // character is still alive after that.
            character.SetHealth(0f);
            if (CheckDeath != null)
                CheckDeath.Invoke(character, null);
            if (!character.IsDead())
            {
                var hit = new HitData();
                // The damage is eight times max health, clamped to 10000..90000: 500 gives 10000,
                // 2000 gives 16000, and 20000 gives 90000.
                hit.m_damage.m_damage = Mathf.Min(90000f, Mathf.Max(10000f, character.GetMaxHealth() * 8f));
                hit.m_point = character.GetCenterPoint();
                hit.m_dir = Vector3.down;
                character.Damage(hit);
            }
        }
    }

    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class RootboundSummonRecallAxeStrikePatch
    {
        /// <summary>
        /// Always returns false, so the vanilla DoMeleeAttack is skipped for every recognised
        /// attack, whether it is accepted, a duplicate or rejected.
        /// </summary>
        private static bool HandleOnce(Attack attack, string transaction, Action<Attack> use)
        {
            // The identity hash ignores any Equals or GetHashCode overrides and is used only in
            // the logs to match repeated calls on one Attack.
            var hash = RuntimeHelpers.GetHashCode(attack);
            var player = RootboundSummonRecall.GetAttackingPlayer(attack);
            var zNetView = player != null ? player.GetComponent<ZNetView>() : null;
            var isLocal = player != null && player == Player.m_localPlayer;
            var hasZdo = zNetView != null && zNetView.GetZDO() != null;
            var isOwner = zNetView != null && zNetView.IsOwner();
            if (!RootboundSummonRecall.HasLocalAttackAuthority(player))
            {
                RootboundWitchPlugin.Log.LogInfo(
                    "Rootbound summon transaction " + transaction + ": attack=" + hash + ", " +
                    "frame=" + Time.frameCount + ", time=" + Time.time.ToString("F3") + ", " +
                    "player=" + (player != null ? player.GetPlayerID() : 0L) + ", " +
                    "local=" + isLocal + ", zdo=" + hasZdo + ", owner=" + isOwner + ", " +
                    "result=authority-rejected.");
                return false;
            }
            // The attack is marked only after the authority check passes, so a rejected call
            // leaves it unmarked.
            var accepted = RootboundAttackTransaction.TryBegin(attack);
            RootboundWitchPlugin.Log.LogInfo(
                "Rootbound summon transaction " + transaction + ": attack=" + hash + ", " +
                "frame=" + Time.frameCount + ", time=" + Time.time.ToString("F3") + ", " +
                "player=" + player.GetPlayerID() + ", " +
                "local=" + isLocal + ", zdo=" + hasZdo + ", owner=" + isOwner + ", " +
                "result=" + (accepted ? "accepted" : "duplicate-suppressed") + ".");
            if (accepted)
                use(attack);
            return false;
        }

        /// <summary>
        /// The checks run in order and the first match handles the attack; an unrecognised attack
        /// returns true and the normal melee attack runs.
        /// </summary>
        private static bool Prefix(Attack __instance)
        {
            if (RootboundCharterAbomination.IsOurAttack(__instance))
                return HandleOnce(__instance, "charter-abomination", RootboundCharterAbomination.Use);
            if (RootboundKvasturScroll.IsOurAttack(__instance))
                return HandleOnce(__instance, "kvastur", RootboundKvasturScroll.Use);
            if (RootboundModerCompanion.IsOurAttack(__instance))
                return HandleOnce(__instance, "moder", RootboundModerCompanion.Use);
            if (RootboundGreydwarfWarbandScroll.IsOurAttack(__instance))
                return HandleOnce(__instance, "greydwarf-warband", RootboundGreydwarfWarbandScroll.Use);
            if (RootboundGjallAerostat.IsOurAttack(__instance))
                return HandleOnce(__instance, "gjall-aerostat", RootboundGjallAerostat.Use);
            if (RootboundMorgenCompanion.IsOurAttack(__instance))
                return HandleOnce(__instance, "morgen", RootboundMorgenCompanion.Use);
            if (SpiritCallerExtensions.IsVanillaAttack(__instance))
                return HandleOnce(__instance, "spirit-caller", SpiritCallerExtensions.RecallVanilla);
            if (SpiritCallerExtensions.IsSoulAttack(__instance))
                return HandleOnce(__instance, "soul-caller", SpiritCallerExtensions.RecallSoul);
            return true;
        }
    }
}
