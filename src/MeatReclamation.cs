/*
 * Builds a case-insensitive set of item prefab names counted as meat and registers one Galdr
 * Charter recipe per name that turns one such item into one vanilla Sap. Register first takes
 * Consumable and Material items from ObjectDB that match animal-food checks or tokens. It then
 * repeatedly adds any item crafted from an item already in the set, and finally creates the
 * recipes. It throws when ObjectDB or Sap is missing. The finished set is copied into MeatItems,
 * which CreatureYieldsMeat reads, so that method returns false for every creature until Register
 * has completed once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    internal static class RootboundMeatReclamation
    {
        /// <summary>
        /// Matched as substrings of the lowercased prefab name plus shared item name, so "egg"
        /// matches any item whose combined text contains "egg" anywhere.
        /// </summary>
        private static readonly string[] DirectAnimalTokens =
        {
            "meat", "fish", "necktail", "neck_tail", "bloodbag", "blood_bag",
            "egg", "sausage", "serpentstew", "wolfjerky", "deerstew",
            "loxpie", "bloodpudding", "meatplatter", "misthare",
            "chickensoup", "harepie", "seekeraspic"
        };

        /// <summary>
        /// Written only at the end of a successful Register and read by CreatureYieldsMeat.
        /// </summary>
        private static readonly HashSet<string> MeatItems =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set only after every recipe is registered, so a call that throws earlier leaves it false
        /// and a later call runs the whole build again.
        /// </summary>
        private static bool _registered;

        internal static void Register()
        {
            if (_registered)
            {
                return;
            }

            if (ObjectDB.instance == null)
            {
                throw new InvalidOperationException(
                    "ObjectDB is unavailable for Charter meat reclamation.");
            }

            GameObject sapObject = RootboundContent.FindPrefab("Sap");
            ItemDrop sap = sapObject != null
                ? sapObject.GetComponent<ItemDrop>()
                : null;
            if (sap == null)
            {
                throw new InvalidOperationException(
                    "Vanilla Sap is unavailable for Charter meat reclamation.");
            }

            // Keys are prefab names with "(Clone)" stripped, and only Consumable or Material items
            // are kept. When several prefabs share a name, the first one is kept. Empty names are
            // dropped.
            Dictionary<string, ItemDrop> items = ObjectDB.instance.m_items
                .Where(prefab => (bool)prefab)
                .Select(prefab => prefab.GetComponent<ItemDrop>())
                .Where(IsConvertibleItemType)
                .GroupBy(PrefabName, StringComparer.OrdinalIgnoreCase)
                .Where(group => !string.IsNullOrEmpty(group.Key))
                .ToDictionary(group => group.Key, group => group.First(),
                    StringComparer.OrdinalIgnoreCase);

            HashSet<string> meatItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, ItemDrop> item in items)
            {
                if (IsDirectAnimalItem(item.Value))
                {
                    meatItems.Add(item.Key);
                }
            }

            // Repeats whole passes until one adds nothing, so crafting chains of any depth are
            // caught whatever the recipe order. Example: A is meat, C is crafted from B and B from
            // A, and C's recipe comes first; pass one adds B, pass two adds C, pass three adds
            // nothing and ends.
            bool changed;
            do
            {
                changed = false;
                foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                {
                    if (recipe == null || recipe.m_item == null
                        || !IsConvertibleItemType(recipe.m_item)
                        || recipe.m_resources == null)
                    {
                        continue;
                    }

                    string outputName = PrefabName(recipe.m_item);
                    // Skipping outputs already in the set means each name is added once, which
                    // lets the loop end.
                    if (string.IsNullOrEmpty(outputName)
                        || meatItems.Contains(outputName))
                    {
                        continue;
                    }

                    // One meat ingredient among the requirements is enough to mark the output as
                    // meat.
                    bool consumesMeat = recipe.m_resources.Any(requirement =>
                        requirement != null
                        && requirement.m_resItem != null
                        && meatItems.Contains(PrefabName(requirement.m_resItem)));
                    if (consumesMeat)
                    {
                        meatItems.Add(outputName);
                        changed = true;
                    }
                }
            }
            while (changed);

            int registered = 0;
            // Sorting by name keeps the registration order the same from run to run.
            foreach (string meatName in meatItems.OrderBy(name => name,
                         StringComparer.OrdinalIgnoreCase))
            {
                // Outputs that are not in ObjectDB's item list have no ItemDrop here and are
                // skipped. Sap is also skipped even if it was reached through a recipe, so no
                // Sap-to-Sap recipe is made.
                if (!items.TryGetValue(meatName, out ItemDrop meat) || meat == sap)
                {
                    continue;
                }

                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                // SafeName keeps the recipe name to letters, digits and underscores.
                recipe.name = "Recipe_RootboundReclaimToSap_" + SafeName(meatName);
                recipe.m_item = sap;
                recipe.m_amount = 1;
                recipe.m_enabled = true;
                recipe.m_resources = new Piece.Requirement[]
                {
                    new Piece.Requirement
                    {
                        m_resItem = meat,
                        m_amount = 1,
                        m_recover = true
                    }
                };

                RootboundGaldrCharter.RegisterCharterOnlyRecipe(recipe);
                registered++;
            }

            // Clearing before the union replaces the previous contents instead of adding to them.
            MeatItems.Clear();
            MeatItems.UnionWith(meatItems);
            _registered = true;
            RootboundWitchPlugin.Log.LogInfo(
                $"Galdr Charter registered {registered} live meat-to-Sap reclamation recipes at one Sap per item.");
        }

        /// <summary>
        /// True when the creature's CharacterDrop lists any prefab whose name, stripped like
        /// PrefabName, is in MeatItems. Players and null always give false.
        /// </summary>
        internal static bool CreatureYieldsMeat(Character creature)
        {
            if (creature == null || creature is Player)
            {
                return false;
            }

            CharacterDrop drops = creature.GetComponent<CharacterDrop>();
            return drops != null
                && drops.m_drops != null
                && drops.m_drops.Any(drop =>
                    drop != null
                    && drop.m_prefab
                    && MeatItems.Contains(
                        drop.m_prefab.name.Replace("(Clone)", string.Empty).Trim()));
        }

        /// <summary>
        /// Also serves as the null guard that lets IsDirectAnimalItem read m_itemData and m_shared
        /// without checks.
        /// </summary>
        private static bool IsConvertibleItemType(ItemDrop drop)
        {
            if (drop == null || drop.m_itemData == null
                || drop.m_itemData.m_shared == null)
            {
                return false;
            }

            ItemDrop.ItemData.ItemType type = drop.m_itemData.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.Consumable
                || type == ItemDrop.ItemData.ItemType.Material;
        }

        private static bool IsDirectAnimalItem(ItemDrop drop)
        {
            ItemDrop.ItemData item = drop.m_itemData;
            if (RootboundState.IsAnimalFood(item))
            {
                return true;
            }

            // Configured tokens are read on each call. Splitting "troll, ;hide" on comma,
            // semicolon or pipe gives "troll" and "hide", and the empty piece is dropped.
            string classified = (PrefabName(drop) + " " + item.m_shared.m_name).ToLowerInvariant();
            IEnumerable<string> configured = (RootboundWitchPlugin.AnimalFoodTokens.Value
                    ?? string.Empty)
                .Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(token => token.Trim().ToLowerInvariant())
                .Where(token => token.Length > 0);

            return DirectAnimalTokens.Concat(configured).Any(token => classified.Contains(token));
        }

        private static string PrefabName(ItemDrop drop)
        {
            // A null drop gives an empty name, which callers treat as having no name.
            return drop == null
                ? string.Empty
                : drop.gameObject.name.Replace("(Clone)", string.Empty).Trim();
        }

        private static string SafeName(string value)
        {
            // Every character other than a letter or digit becomes an underscore, so "Fish Wraps"
            // becomes "Fish_Wraps".
            return new string(value.Select(character =>
                    char.IsLetterOrDigit(character) ? character : '_')
                .ToArray());
        }
    }
}
