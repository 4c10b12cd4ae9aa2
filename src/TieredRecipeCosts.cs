using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace BELROLIA.RootboundWitch;

/// <summary>
/// Per-quality bills: a registered requirement costs its registered amount at
/// its quality and nothing at any other, so each upgrade level pays only its own row.
/// </summary>
internal static class TieredRecipeCosts
{
    /// <summary>
    /// Keys match by reference, and an entry does not keep its requirement alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Piece.Requirement, Dictionary<int, int>> Costs = new();

    internal static void Register(Piece.Requirement requirement, int quality, int amount)
    {
        if (requirement == null)
            throw new ArgumentNullException(nameof(requirement));
        // A negative amount is stored as 0, and registering the same quality again replaces the
        // old amount.
        Costs.GetOrCreateValue(requirement)[quality] = Math.Max(0, amount);
    }

    internal static bool TryGetAmount(Piece.Requirement requirement, int quality, out int amount)
    {
        amount = 0;
        if (requirement == null || !Costs.TryGetValue(requirement, out var tiers))
            return false;
        // A registered requirement with no row for this quality still returns true with 0, so that
        // level costs nothing.
        tiers.TryGetValue(quality, out amount);
        return true;
    }
}

[HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
internal static class TieredRecipeCostsPatch
{
    /// <summary>
    /// Returning false skips the game's GetAmount and keeps __result; unregistered requirements
    /// fall through to it.
    /// </summary>
    private static bool Prefix(Piece.Requirement __instance, int qualityLevel, ref int __result) =>
        !TieredRecipeCosts.TryGetAmount(__instance, qualityLevel, out __result);
}
