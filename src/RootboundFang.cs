/*
 * Registers the Rootbound Fang bow, a clone of BowAshlandsRoot that costs eitr instead of
 * ammunition and fires its own recoloured poison-arrow projectile. Register resolves the source
 * bow, builds the projectile through RegisterProjectile, and then reworks a cloned attack and the
 * item's shared data. It then adds the item and calls AddRecipe. RegisterProjectile tries the
 * prefab by name first and falls back to LoadProjectile's soft-reference candidates. A missing
 * prefab, missing item or rejected recipe throws InvalidOperationException.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using SoftReferenceableAssets;

namespace BELROLIA.RootboundWitch
{
    internal static class RootboundFang
    {
        private const string ProjectilePrefab = "RootboundFang_RotArrow";
        /// <summary>
        /// Holds the last soft reference tried. After a successful load, it points at the asset
        /// that HoldReference was called on.
        /// </summary>
        private static SoftReference<GameObject> _projectileReference;

        internal static void Register()
        {
            GameObject rootBow = Require("BowAshlandsRoot");
            ItemDrop root = rootBow.GetComponent<ItemDrop>();
            // The clone needs the source bow's primary attack as its template, so a missing
            // ItemDrop or attack stops registration.
            if (root == null || root.m_itemData.m_shared.m_attack == null)
                throw new InvalidOperationException("Root Fang has no live item or bow attack contract.");

            GameObject projectile = RegisterProjectile();
            var item = new Jotunn.Entities.CustomItem("RootboundFang", "BowAshlandsRoot");
            ItemDrop.ItemData.SharedData share = item.ItemDrop.m_itemData.m_shared;
            // One projectile, one burst, no interval, a flat 35 eitr and no stamina or health
            // cost. Accuracy values are only ever lowered: a source value of 1 becomes 0.75, while
            // 0.5 stays 0.5.
            Attack attack = root.m_itemData.m_shared.m_attack.Clone();
            attack.m_attackProjectile = projectile;
            attack.m_projectiles = 1;
            attack.m_projectileBursts = 1;
            attack.m_burstInterval = 0f;
            attack.m_perBurstResourceUsage = true;
            attack.m_projectileAccuracy = Mathf.Min(attack.m_projectileAccuracy, 0.75f);
            attack.m_projectileAccuracyMin = Mathf.Min(attack.m_projectileAccuracyMin, 0.35f);
            attack.m_attackEitr = 35f;
            attack.m_attackEitrAdd = 0f;
            attack.m_attackStamina = 0f;
            attack.m_attackHealth = 0f;
            attack.m_attackHealthPercentage = 0f;
            attack.m_damageMultiplier = 1f;
            attack.m_forceMultiplier = 1f;

            share.m_name = "$item_rootbound_fang";
            share.m_description = "$item_rootbound_fang_desc";
            share.m_maxQuality = 4;
            // An empty ammo type together with the eitr cost matches the "no ammunition" described
            // in the log.
            share.m_ammoType = string.Empty;
            share.m_projectileToolTip = true;
            share.m_attack = attack;
            // No secondary attack and no on-hit status effect, so the bow has only the cast set
            // above.
            share.m_secondaryAttack = null;
            share.m_damages = new HitData.DamageTypes { m_poison = 100f, m_spirit = 100f, m_pierce = 75f };
            share.m_damagesPerLevel = new HitData.DamageTypes { m_poison = 10f, m_spirit = 10f, m_pierce = 10f };
            share.m_attackForce = 35f;
            share.m_attackStatusEffect = null;
            share.m_attackStatusEffectChance = 0f;
            DraugrRotVisuals.Recolour(item.ItemPrefab, true);
            Jotunn.Managers.ItemManager.Instance.AddItem(item);
            AddRecipe(item.ItemDrop);
            RootboundWitchPlugin.Log.LogInfo("Rootbound Fang registered: no ammunition, 35 eitr, 100 poison + 100 spirit + 75 pierce at quality one.");
        }

        private static GameObject RegisterProjectile()
        {
            // The ?? falls through to LoadProjectile only when FindPrefab returns null.
            GameObject source = RootboundContent.FindPrefab("bow_projectile_poison") ?? LoadProjectile();
            if (!source || source.GetComponent<Projectile>() == null)
                throw new InvalidOperationException("The live poison-arrow projectile could not be resolved for Rootbound Fang.");
            GameObject projectile = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(ProjectilePrefab, source);
            Projectile component = projectile.GetComponent<Projectile>();
            // Clears the damage carried by the projectile prefab itself. The ttl is floored at 10
            // s, so a source ttl of 4 becomes 10.
            component.m_damage = default;
            component.m_ttl = Mathf.Max(10f, component.m_ttl);
            // The projectile cannot hit its owner or friendlies. It spawns or respawns no item,
            // applies no status effect and returns no health.
            component.m_hitOwner = false;
            component.m_hitFriendly = false;
            component.m_noDamageFriendly = true;
            component.m_respawnItemOnHit = false;
            component.m_spawnItem = null;
            component.m_statusEffect = string.Empty;
            component.m_healthReturn = 0f;
            DraugrRotVisuals.Recolour(projectile, false);
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(projectile, true));
            return projectile;
        }

        private static GameObject LoadProjectile()
        {
            // Tries the short name first, then the full asset path. Invalid references are
            // skipped, and exceptions are logged before moving on to the next candidate. Null
            // results only when both fail, which makes RegisterProjectile throw.
            foreach (string path in new[]
                 {
                     "bow_projectile_poison",
                     "Assets/GameElements/Items/weapons/_res/bow/bow_projectile_poison.prefab"
                 })
            {
                try
                {
                    _projectileReference = Jotunn.Managers.AssetManager.Instance.GetSoftReference<GameObject>(path);
                    if (!_projectileReference.IsValid) continue;
                    _projectileReference.Load();
                    _projectileReference.WaitForLoadToComplete();
                    GameObject asset = _projectileReference.Asset;
                    if (asset)
                    {
                        _projectileReference.HoldReference();
                        return asset;
                    }
                }
                catch (Exception exception)
                {
                    RootboundWitchPlugin.Log.LogWarning("Rootbound Fang projectile candidate '" + path + "' failed: " + exception.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// The recipe is crafted and repaired at a mage table of level 4 or higher. All four
        /// resources are marked as recoverable, and a false return from Jotunn's AddRecipe throws.
        /// </summary>
        private static void AddRecipe(ItemDrop result)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_RootboundFang";
            recipe.m_item = result;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = Require("piece_magetable").GetComponent<CraftingStation>();
            recipe.m_repairStation = recipe.m_craftingStation;
            recipe.m_minStationLevel = 4;
            recipe.m_resources = new[]
            {
                Requirement("BowAshlandsRoot", 1), Requirement("Eitr", 35), Requirement("Root", 20), Requirement("MorgenSinew", 10)
            };
            if (!Jotunn.Managers.ItemManager.Instance.AddRecipe(new Jotunn.Entities.CustomRecipe(recipe, false, false)))
                throw new InvalidOperationException("Jotunn rejected " + recipe.name);
        }

        /// <summary>
        /// Throws when the prefab is missing, through Require, or when it has no ItemDrop.
        /// </summary>
        private static Piece.Requirement Requirement(string prefabName, int amount)
        {
            ItemDrop item = Require(prefabName).GetComponent<ItemDrop>();
            if (item == null) throw new InvalidOperationException("Rootbound Fang recipe item is missing: " + prefabName);
            return new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true };
        }

        /// <summary>
        /// Wraps FindPrefab so that any missing dependency fails with the prefab's name in the
        /// message.
        /// </summary>
        private static GameObject Require(string prefabName)
        {
            GameObject prefab = RootboundContent.FindPrefab(prefabName);
            if (!prefab) throw new InvalidOperationException("Rootbound Fang requires live prefab: " + prefabName);
            return prefab;
        }
    }
}
