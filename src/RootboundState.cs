/*
 * Answers questions about the local player's Rootbound gear by reading Humanoid's private
 * equipment slots through Harmony field references. Every item is identified by its drop prefab
 * name, with "(Clone)" removed, compared without regard to case. A full set means one of two exact
 * three-piece combinations in helmet, chest and leg order. From the armour pieces' qualities it
 * derives the lowest-quality tier, static eitr, eitr regen and visual state numbers.
 * Name-substring tests classify animal food, metal gear, greydwarfs and dvergers. The runtime
 * component and the Harmony patches call these helpers every frame or on each patched call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    internal static class RootboundState
    {
        /// <summary>
        /// Field refs bound once to private slot fields give direct read access without reflection
        /// on each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Helmet = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Chest = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Legs = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Right = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Left = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Shoulder = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Utility = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Trinket = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem");

        private const int MatureCrookQuality = 2;
        private const int TierTwoQuality = 2;
        private const int QualityThree = 3;
        private const int QualityFour = 4;
        /// <summary>
        /// Each worn Rootbound armour piece adds a flat 6 eitr plus 6 per effective quality level.
        /// </summary>
        private const float StaticEitrPerClearedPiece = 6f;
        private const float StaticEitrPerQuality = 6f;
        private const float BaseEitrRegen = 0.08f;
        private const float EitrRegenPerExtraQuality = 0.04f;
        private const string CrownPrefab = "RootboundOvergrowth";

        /// <summary>
        /// Yields exactly three entries (helmet, chest, legs), empty slots included as null. It
        /// yields nothing when the player is missing or destroyed. The Length == 3 checks depend on
        /// this.
        /// </summary>
        internal static IEnumerable<ItemDrop.ItemData> Armour(Player player)
        {
            if (!player)
            {
                yield break;
            }
            yield return Helmet(player);
            yield return Chest(player);
            yield return Legs(player);
        }

        /// <summary>
        /// Yields the five non-armour slots in a fixed order, nulls included.
        /// </summary>
        internal static IEnumerable<ItemDrop.ItemData> NonArmourEquipment(Player player)
        {
            if (!player)
            {
                yield break;
            }
            yield return Right(player);
            yield return Left(player);
            yield return Shoulder(player);
            yield return Utility(player);
            yield return Trinket(player);
        }

        internal static bool HasMatureCrookEquipped(Player player)
        {
            if (!player)
            {
                return false;
            }
            ItemDrop.ItemData rightHand = Right(player);
            ItemDrop.ItemData leftHand = Left(player);
            // The && pairs bind tighter than ||, so a crook of quality 2 or more in either hand
            // qualifies.
            return HasPrefab(rightHand, "RootboundCrook")
                && rightHand.m_quality >= MatureCrookQuality
                || HasPrefab(leftHand, "RootboundCrook")
                && leftHand.m_quality >= MatureCrookQuality;
        }

        /// <summary>
        /// Marked by any of three routes: a full set whose lowest quality is at least 2, a mature
        /// crook in hand, or a mark replicated through network state.
        /// </summary>
        internal static bool IsDvergerMarked(Player player)
        {
            return player != null
                && ((IsFullSet(player) && MinimumQuality(player) >= TierTwoQuality)
                    || HasMatureCrookEquipped(player)
                    || RootboundNetworkState.HasDvergerMark(player));
        }

        /// <summary>
        /// Matching is positional and per set, so mixing pieces from both sets or wearing them in
        /// other slots is not a full set.
        /// </summary>
        internal static bool IsFullSet(Player player)
        {
            ItemDrop.ItemData[] pieces = Armour(player).ToArray();
            return pieces.Length == 3 && (IsOriginalSet(pieces) || IsCallerSet(pieces));
        }

        internal static bool IsCallerSet(Player player)
        {
            ItemDrop.ItemData[] pieces = Armour(player).ToArray();
            return pieces.Length == 3 && IsCallerSet(pieces);
        }

        /// <summary>
        /// A full set guarantees three non-null pieces, so Min never sees an empty sequence.
        /// Anything else returns 0.
        /// </summary>
        internal static int MinimumQuality(Player player)
        {
            return IsFullSet(player)
                ? Armour(player).Where(item => item != null).Min(item => item.m_quality)
                : 0;
        }

        /// <summary>
        /// Counts pieces from either set, mixed or partial.
        /// </summary>
        internal static int EquippedPieceCount(Player player)
        {
            return Armour(player).Count(IsRootboundPiece);
        }

        /// <summary>
        /// Example: two pieces at quality 1 and 3 give (6 + 6) + (6 + 18) = 36. The charm bonus,
        /// with negative config clamped to 0, is added on top.
        /// </summary>
        internal static float StaticEitr(Player player)
        {
            float armour = Armour(player)
                .Where(IsRootboundPiece)
                .Sum(item => StaticEitrPerClearedPiece + StaticEitrPerQuality * EffectivePieceQuality(item));
            float charm = IsCharmEquipped(player)
                ? Mathf.Max(0f, RootboundWitchPlugin.CharmStaticEitr.Value)
                : 0f;
            return armour + charm;
        }

        internal static bool IsCharmEquipped(Player player)
        {
            return player && HasPrefab(Trinket(player), "RootboundCharm");
        }

        /// <summary>
        /// Each piece gives 0.08 at quality 1 plus 0.04 per level above it. A full quality-4 set
        /// sums to 3 × 0.20 = 0.60.
        /// </summary>
        internal static float EitrRegenModifier(Player player)
        {
            return Armour(player)
                .Where(IsRootboundPiece)
                .Sum(item => BaseEitrRegen + EitrRegenPerExtraQuality * (EffectivePieceQuality(item) - 1));
        }

        /// <summary>
        /// Either set at lowest quality 4 or more counts as permafrost.
        /// </summary>
        internal static bool IsPermafrost(Player player)
        {
            return IsFullSet(player) && MinimumQuality(player) >= QualityFour;
        }

        /// <summary>
        /// Returns 0 without a full set and 4 for the caller set at any quality. The original set
        /// gives 1, 2 or 3 for lowest quality up to 2, exactly 3, or 4 and above.
        /// </summary>
        internal static int ArmourVisualState(Player player)
        {
            if (!IsFullSet(player))
            {
                return 0;
            }
            if (IsCallerSet(player))
            {
                return 4;
            }
            int quality = MinimumQuality(player);
            return quality >= QualityFour
                ? 3
                : quality >= QualityThree
                    ? 2
                    : 1;
        }

        /// <summary>
        /// Reads only the shoulder slot. Quality 1–2 maps to 1, 3 to 2 and 4 or more to 3; no crown
        /// maps to 0.
        /// </summary>
        internal static int GrowthCrownVisualState(Player player)
        {
            if (!player)
            {
                return 0;
            }
            ItemDrop.ItemData crown = Shoulder(player);
            if (!HasPrefab(crown, CrownPrefab))
            {
                return 0;
            }
            return crown.m_quality >= QualityFour
                ? 3
                : crown.m_quality >= QualityThree
                    ? 2
                    : 1;
        }

        internal static bool HasWeaponInHands(Player player)
        {
            if (!player)
            {
                return false;
            }
            return IsWeaponInHand(Right(player))
                || IsWeaponInHand(Left(player));
        }

        internal static bool HasPrefab(ItemDrop.ItemData item, string prefabName)
        {
            return string.Equals(PrefabName(item), prefabName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts pieces of both three-piece sets, used where partial sets still earn bonuses.
        /// </summary>
        internal static bool IsRootboundPiece(ItemDrop.ItemData item)
        {
            string prefab = PrefabName(item);
            return string.Equals(prefab, "RootboundMask", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefab, "RootboundHarness", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefab, "RootboundLeggings", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefab, "TiaraOfAgony", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefab, "ForestSinew", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefab, "ForestGreaves", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsOriginalSet(ItemDrop.ItemData[] pieces)
        {
            return HasPrefab(pieces[0], "RootboundMask")
                && HasPrefab(pieces[1], "RootboundHarness")
                && HasPrefab(pieces[2], "RootboundLeggings");
        }

        private static bool IsCallerSet(ItemDrop.ItemData[] pieces)
        {
            return HasPrefab(pieces[0], "TiaraOfAgony")
                && HasPrefab(pieces[1], "ForestSinew")
                && HasPrefab(pieces[2], "ForestGreaves");
        }

        /// <summary>
        /// A null item counts as quality 1, and quality above 4 is treated as 4. Quality 5
        /// therefore adds the same eitr as quality 4.
        /// </summary>
        private static int EffectivePieceQuality(ItemDrop.ItemData item)
        {
            return Mathf.Clamp(item?.m_quality ?? 1, 1, QualityFour);
        }

        /// <summary>
        /// Bows and atgeirs count as weapons here; other item types in the hands do not.
        /// </summary>
        private static bool IsWeaponInHand(ItemDrop.ItemData item)
        {
            return item != null
                && item.m_shared != null
                && item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.Attach_Atgeir or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        /// <summary>
        /// Returns an empty string for a null item or a missing drop prefab. Callers comparing
        /// against real names then simply get false.
        /// </summary>
        internal static string PrefabName(ItemDrop.ItemData item)
        {
            return item == null || !item.m_dropPrefab
                ? string.Empty
                : item.m_dropPrefab.name.Replace("(Clone)", string.Empty).Trim();
        }

        /// <summary>
        /// Only items with positive food value are checked. The probe joins the prefab name and the
        /// shared name in lower case, and any configured token found as a substring rejects it. For
        /// example, a token "meat" matches "cookedmeat".
        /// </summary>
        internal static bool IsAnimalFood(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || item.m_shared.m_food <= 0f)
            {
                return false;
            }
            string probe = (PrefabName(item) + " " + item.m_shared.m_name).ToLowerInvariant();
            return SplitTokens(RootboundWitchPlugin.AnimalFoodTokens.Value)
                .Any(token => probe.Contains(token));
        }

        /// <summary>
        /// Rootbound pieces and non-gear types never count. Otherwise an item is metal if its
        /// recipe uses a configured metal prefab, or, failing that, if its names contain one.
        /// </summary>
        internal static bool IsMetalEquipment(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || IsRootboundPiece(item))
            {
                return false;
            }
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            if (type is ItemDrop.ItemData.ItemType.None or ItemDrop.ItemData.ItemType.Material or ItemDrop.ItemData.ItemType.Consumable
                or ItemDrop.ItemData.ItemType.Trophy)
            {
                return false;
            }

            // The set is rebuilt from config on every call, so config changes apply immediately.
            var metals = new HashSet<string>(SplitTokens(RootboundWitchPlugin.MetalIngredientPrefabs.Value), StringComparer.OrdinalIgnoreCase);
            if (ObjectDB.instance &&
                ObjectDB.instance.GetRecipe(item) is { m_resources: { } } recipe
                && recipe
                && recipe.m_resources.Any(requirement => requirement != null && requirement.m_resItem
                    && metals.Contains(requirement.m_resItem.gameObject.name.Replace("(Clone)", string.Empty))))
            {
                return true;
            }

            // The name fallback catches items with no recipe, using the same substring rule as the
            // food test.
            string probe = (PrefabName(item) + " " + item.m_shared.m_name).ToLowerInvariant();
            return metals.Any(metal => probe.Contains(metal.ToLowerInvariant()));
        }

        /// <summary>
        /// Matches both spellings, against the object name and the displayed hover name.
        /// </summary>
        internal static bool IsGreydwarf(Character character)
        {
            if (!character)
            {
                return false;
            }
            string probe = (character.gameObject.name + " " + character.GetHoverName()).ToLowerInvariant();
            return probe.Contains("greyling") || probe.Contains("grayling") || probe.Contains("greydwarf")
                || probe.Contains("graydwarf") || probe.Contains("grey dwarf") || probe.Contains("gray dwarf");
        }

        internal static bool IsDverger(Character character)
        {
            if (!character)
            {
                return false;
            }
            string probe = (character.gameObject.name + " " + character.GetHoverName()).ToLowerInvariant();
            return probe.Contains("dverger") || probe.Contains("dvergr");
        }

        /// <summary>
        /// Permafrost wearers belong only in DeepNorth. Every other player counts BlackForest and
        /// Mistlands as home.
        /// </summary>
        internal static bool IsHomeBiome(Player player)
        {
            Heightmap.Biome biome = player.GetCurrentBiome();
            return IsPermafrost(player) ? biome == Heightmap.Biome.DeepNorth : biome == Heightmap.Biome.BlackForest || biome == Heightmap.Biome.Mistlands;
        }

        /// <summary>
        /// Does nothing when restrictions are off or no full set is worn. ToArray collects the
        /// items before any unequipping changes the slots being read, and Distinct drops an item
        /// returned by more than one slot.
        /// </summary>
        internal static void RejectEquippedMetal(Player player)
        {
            if (!RootboundWitchPlugin.EnableRestrictions.Value || !IsFullSet(player))
            {
                return;
            }
            foreach (ItemDrop.ItemData item in NonArmourEquipment(player).Where(IsMetalEquipment).Distinct().ToArray())
            {
                player.UnequipItem(item, true);
                // One message is shown per removed item.
                Show("$msg_rootbound_reject_metal");
            }
        }

        internal static void Show(string localizationToken)
        {
            if (MessageHud.instance)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, localizationToken);
            }
        }

        /// <summary>
        /// Splits on comma, semicolon or pipe, trimming and lowercasing each part. A null config
        /// value yields no tokens.
        /// </summary>
        private static IEnumerable<string> SplitTokens(string raw)
        {
            return (raw ?? string.Empty).Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(value => value.Trim().ToLowerInvariant())
                .Where(value => value.Length > 0);
        }
    }
}
