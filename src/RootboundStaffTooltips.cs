/*
 * A Harmony postfix on the static six-argument ItemData.GetTooltip overload that appends an attack
 * summary for four Rootbound staffs. The item is matched by prefab, and the draconic branch takes
 * priority over the others. Damage figures come either from the item's own GetDamage at the
 * requested quality and world level, or from fixed numbers plus config eitr costs. DescribeDamage,
 * Append and Format turn a damage set into text such as "30 blunt + 12.5 fire".
 */
#nullable disable
using System;
using System.Reflection;
using HarmonyLib;

namespace BELROLIA.RootboundWitch;

/// <summary>
/// Appends the Rootbound attack ledger to the tooltips of the Rootbound staffs.
/// </summary>
[HarmonyPatch]
internal static class RootboundStaffTooltips
{
    /// <summary>
    /// Harmony calls this to pick the overload by its exact parameter types; if that signature
    /// changes, the lookup finds nothing.
    /// </summary>
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(
            typeof(ItemDrop.ItemData),
            nameof(ItemDrop.ItemData.GetTooltip),
            [
                typeof(ItemDrop.ItemData), typeof(int), typeof(bool),
                typeof(float), typeof(int), typeof(bool)
            ]);
    }

    /// <summary>
    /// Harmony binds these parameters to the original's by name, so qualityLevel and worldLevel
    /// must keep those names; __result is the tooltip text being extended.
    /// </summary>
    private static void Postfix(
        ItemDrop.ItemData item,
        int qualityLevel,
        float worldLevel,
        ref string __result)
    {
        if (item is null || item.m_shared is null)
            return;
        var rootbound = RootboundState.HasPrefab(item, "RootboundCrook");
        var frosted = RootboundState.HasPrefab(item, "FrostedRoot");
        var tearbound = RootboundState.HasPrefab(item, "TearboundTrollstav");
        var draconic = RootboundState.HasPrefab(item, "DraconicCrook");
        // Any other item keeps its tooltip unchanged.
        if (!(rootbound || frosted || tearbound || draconic))
            return;

        // A quality of 0 or below is raised to 1 before damage is requested.
        var capped = Math.Max(1, qualityLevel);
        var damage = item.GetDamage(capped, worldLevel);
        var result = new System.Text.StringBuilder(__result ?? string.Empty);
        result.Append(
            "\n\n<color=orange>Rootbound attack ledger</color>");
        if (draconic)
        {
            // The bonus grows by 10 for each quality above 1, clamped to quality 4; quality 3
            // gives 20, so a fissure shows 140 fire + 100 spirit.
            var bonus = 10f * (UnityEngine.Mathf.Clamp(qualityLevel, 1, 4) - 1);
            result.Append("\nPrimary: 12-15 exact Fader fissures at LOS; each live AOE deals ")
                .Append(Format(120f + bonus)).Append(" fire + ").Append(Format(80f + bonus))
                .Append(" spirit, activates after 4 s, and persists for 15 s; ")
                .Append(Format(RootboundWitchPlugin.DraconicFissureEitr.Value)).Append(" eitr");
            result.Append("\nSecondary: 10 exact Fader meteors across 15 m from 90 m overhead " +
                          "at 30 m/s; each impact deals ")
                .Append(Format(40f + bonus)).Append(" blunt + ").Append(Format(120f + bonus))
                .Append(" fire in 5 m and leaves a ").Append(Format(80f + bonus))
                .Append(" fire + ").Append(Format(80f + bonus))
                .Append(" spirit wall; ")
                .Append(Format(RootboundWitchPlugin.DraconicMeteorEitr.Value)).Append(" eitr");
        }
        else if (tearbound)
        {
            // The other branches print the item's real damage from GetDamage, while the draconic
            // text uses fixed figures.
            result.Append("\nPrimary: Hexen magic ball; ").Append(DescribeDamage(damage));
            result.Append("; ").Append(Format(RootboundWitchPlugin.CharredHexenEitr.Value))
                .Append(" eitr");
            result.Append("\nSecondary: summon-free Trollstav delivery meteor; native impact deals "
                          + "50 raw + 100 chop + 100 pickaxe + 300 fire; ")
                .Append(Format(RootboundWitchPlugin.CharredEmptyMeteorEitr.Value))
                .Append(" eitr");
        }
        else if (frosted)
        {
            result.Append("\nPrimary: 6 Moder shards; each ").Append(DescribeDamage(damage));
            result.Append("\nSecondary: 8 Frost Troll timbers (4 x 2 bursts); each ")
                .Append(DescribeDamage(damage)).Append(" in a 5 m impact; ")
                .Append(Format(RootboundWitchPlugin.FrostedLightningEitr.Value)).Append(" eitr");
        }
        else
        {
            result.Append("\nPrimary: 3 root projectiles; each ")
                .Append(DescribeDamage(damage));
            result.Append("\nSecondary: 25 Elder vines; each ").Append(DescribeDamage(damage))
                .Append(", returning ")
                .Append(Format(RootboundWitchPlugin.CrookboundProjectileLifeReturn.Value))
                .Append(" health on connection");
        }
        __result = result.ToString();
    }

    private static string DescribeDamage(HitData.DamageTypes damage)
    {
        var result = new System.Text.StringBuilder();
        Append(result, "raw", damage.m_damage);
        Append(result, "blunt", damage.m_blunt);
        Append(result, "slash", damage.m_slash);
        Append(result, "pierce", damage.m_pierce);
        Append(result, "fire", damage.m_fire);
        Append(result, "frost", damage.m_frost);
        Append(result, "lightning", damage.m_lightning);
        Append(result, "poison", damage.m_poison);
        Append(result, "spirit", damage.m_spirit);
        // A damage set with no channel above 0.001 reads as "0 damage".
        return result.Length > 0 ? result.ToString() : "0 damage";
    }

    private static void Append(System.Text.StringBuilder result, string name, float value)
    {
        // Values at or below 0.001 are dropped so near-zero channels do not print, and the " + "
        // separator is added only after the first entry.
        if (value <= 0.001f)
            return;
        if (result.Length > 0)
            result.Append(" + ");
        result.Append(Format(value)).Append(' ').Append(name);
    }

    private static string Format(float value)
    {
        // Negative values show as 0, and values round to at most one decimal, so 12.46 becomes
        // 12.5 and 30 stays 30; the decimal mark follows the current culture.
        return Math.Max(0f, value).ToString("0.#");
    }
}
