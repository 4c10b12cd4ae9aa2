// Stand-in for Jotunn.Managers: PrefabManager, ItemManager and AssetManager (small working replacements).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Entities;
using SoftReferenceableAssets;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private readonly Dictionary<string, CustomPrefab> _prefabs = new Dictionary<string, CustomPrefab>();
        private GameObject _container;

        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        internal static Action VanillaPrefabsAvailable => OnVanillaPrefabsAvailable;
        internal bool Registered { get; private set; }

        internal Transform Container
        {
            get
            {
                if (!_container)
                {
                    _container = new GameObject("Jotunn_Prefabs");
                    _container.SetActive(false);
                    Object.DontDestroyOnLoad(_container);
                }
                return _container.transform;
            }
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (string.IsNullOrEmpty(name) || !prefab)
            {
                Main.Log.LogError($"Failed to clone prefab '{prefab}' as '{name}': name or prefab missing");
                return null;
            }
            GameObject clone = Object.Instantiate(prefab, Container);
            clone.name = name;
            return clone;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (!source) Main.Log.LogError($"Failed to clone prefab '{baseName}' as '{name}': no such prefab");
            return source ? CreateClonedPrefab(name, source) : null;
        }

        public void AddPrefab(CustomPrefab customPrefab) => TryAddPrefab(customPrefab?.Prefab, customPrefab);

        internal bool TryAddPrefab(GameObject prefab, CustomPrefab customPrefab)
        {
            if (!prefab)
            {
                Main.Log.LogWarning("Custom prefab is null or has no prefab; not added");
                return false;
            }
            if (_prefabs.TryGetValue(prefab.name, out CustomPrefab existing))
            {
                if (existing.Prefab == prefab) return true;
                Main.Log.LogWarning($"Custom prefab {prefab.name} already exists; not added");
                return false;
            }
            _prefabs[prefab.name] = customPrefab ?? new CustomPrefab(prefab, false);
            if (Registered) Register(prefab);
            return true;
        }

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out CustomPrefab custom) && custom.Prefab) return custom.Prefab;
            return GetGamePrefab(name);
        }

        /// <summary>
        /// Looks only in ZNetScene and ObjectDB's item list, so before those exist, or for objects
        /// outside them, this gives null; Jotunn's prefab lookup also searches every loaded
        /// GameObject by name.
        /// </summary>
        internal static GameObject GetGamePrefab(string name)
        {
            GameObject found = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            return found ? found : ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        internal void RegisterAll()
        {
            Registered = ZNetScene.instance;
            if (!Registered) return;
            foreach (CustomPrefab custom in _prefabs.Values.ToList()) Register(custom.Prefab);
        }

        internal static void Register(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (!scene || !prefab) return;
            GameObject present = scene.GetPrefab(prefab.name);
            if (present)
            {
                if (present != prefab) Main.Log.LogWarning($"Prefab {prefab.name} already exists in ZNetScene; custom prefab not registered");
                return;
            }
            (prefab.GetComponent<ZNetView>() ? scene.m_prefabs : scene.m_nonNetViewPrefabs).Add(prefab);
            scene.UpdateRegisters();
        }
    }

    public class ItemManager
    {
        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomRecipe> _recipes = new List<CustomRecipe>();
        private readonly List<CustomStatusEffect> _effects = new List<CustomStatusEffect>();
        private ObjectDB _db;

        public static ItemManager Instance { get; } = new ItemManager();
        public static event Action OnItemsRegistered;
        internal static Action ItemsRegistered => OnItemsRegistered;

        private static bool Reject(string why)
        {
            Main.Log.LogWarning(why);
            return false;
        }

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.ItemPrefab) return Reject("Custom item is null or has no prefab; not added");
            string name = customItem.ItemPrefab.name;
            if (!customItem.ItemDrop) return Reject($"Custom item {name} has no ItemDrop component; not added");
            if (GetItem(name) != null) return Reject($"Custom item {name} was already added");
            GameObject game = PrefabManager.GetGamePrefab(name);
            if (game && game != customItem.ItemPrefab) return Reject($"Custom item {name} clashes with the game's prefab of that name; not added");
            if (!PrefabManager.Instance.TryAddPrefab(customItem.ItemPrefab, null)) return false;
            _items.Add(customItem);
            if (_db) RegisterAll(_db);
            return true;
        }

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            Recipe recipe = customRecipe?.Recipe;
            if (!recipe) return Reject("Custom recipe is null or has no recipe; not added");
            if (_recipes.Any(r => r.Recipe.name == recipe.name)) return Reject($"Custom recipe {recipe.name} was already added");
            _recipes.Add(customRecipe);
            if (_db) RegisterAll(_db);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            StatusEffect effect = customStatusEffect?.StatusEffect;
            if (!effect) return Reject("Custom status effect is null or has no status effect; not added");
            if (_effects.Any(e => e.StatusEffect.name == effect.name)) return Reject($"Custom status effect {effect.name} was already added");
            _effects.Add(customStatusEffect);
            if (_db) RegisterAll(_db);
            return true;
        }

        public CustomItem GetItem(string itemName) => _items.FirstOrDefault(i => i.ItemPrefab && i.ItemPrefab.name == itemName);

        internal void RegisterAll(ObjectDB db)
        {
            _db = db;
            foreach (CustomItem item in _items)
            {
                item.ItemDrop.m_itemData.m_dropPrefab = item.ItemPrefab;
                if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            }
            foreach (CustomRecipe custom in _recipes)
            {
                if (db.m_recipes.Contains(custom.Recipe)) continue;
                if (!custom.Recipe.m_item) Main.Log.LogWarning($"Recipe {custom.Recipe.name} has no item; not registered");
                else db.m_recipes.Add(custom.Recipe);
            }
            foreach (CustomStatusEffect custom in _effects)
                if (!db.m_StatusEffects.Contains(custom.StatusEffect)) db.m_StatusEffects.Add(custom.StatusEffect);
            db.UpdateRegisters();
        }
    }

    public class AssetManager
    {
        public static AssetManager Instance { get; } = new AssetManager();

        public SoftReference<T> GetSoftReference<T>(string name) where T : Object
        {
            // Finds only prefabs known to ZNetScene or ObjectDB, by file name without extension,
            // and for other types only a component on such a prefab; Jotunn looks the name up
            // among the game's soft-referenced assets, so assets that are not prefabs give a
            // reference wrapping null here.
            GameObject prefab = PrefabManager.GetGamePrefab(Path.GetFileNameWithoutExtension(name ?? string.Empty));
            Object asset = !prefab ? null : typeof(T) == typeof(GameObject) || typeof(T) == typeof(Object) ? prefab : prefab.GetComponent(typeof(T));
            return new SoftReference<T>(asset as T);
        }
    }
}
