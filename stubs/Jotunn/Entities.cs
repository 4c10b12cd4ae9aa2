// Stand-in for Jotunn.Entities (CustomItem, CustomPrefab, CustomRecipe, CustomStatusEffect) and the Jotunn namespaces src/ imports.
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab ? ItemPrefab.GetComponent<ItemDrop>() : null;
        }

        /// <summary>
        /// Here and in the other constructors, fixReference is ignored; Jotunn resolves mock
        /// references in the object when it is true, so mocks stay unresolved in this stub.
        /// </summary>
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab ? itemPrefab.GetComponent<ItemDrop>() : null;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
    }

    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
        }

        public GameObject Prefab { get; }
    }

    public class CustomRecipe
    {
        public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences)
        {
            Recipe = recipe;
        }

        public Recipe Recipe { get; }
    }

    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }

        public StatusEffect StatusEffect { get; }
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig { }
}

namespace Jotunn.Extensions
{
    public static class GameObjectExtensions { }
}

namespace Jotunn.Utils
{
    public static class AssetUtils { }
}
