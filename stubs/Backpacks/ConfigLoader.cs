// Stand-in for Backpacks' ConfigLoader: reads the Backpacks.*.yml files and defines each backpack as a craftable item.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Backpacks
{
    public sealed class BackpackDefinition
    {
        public string Name, PrefabName, Description = "", Unique = "none", Station = "Workbench";
        public int StationLevel = 1, MaxQuality = 1;
        public (int Width, int Height)[] Sizes;
        public Dictionary<string, string> Appearance = new Dictionary<string, string>();
        public Dictionary<string, int[]> Costs = new Dictionary<string, int[]>();
        public GameObject Prefab;
        public Recipe Recipe;

        public (int Width, int Height) GetSize(int quality) => Sizes[Math.Clamp(quality, 1, MaxQuality) - 1];
    }

    public static class ConfigLoader
    {
        private static readonly string[] Parts = { "BackpackBody", "BackpackFlap", "BackpackStrapTop", "PouchFront", "PouchLeft", "PouchRight", "Sleepbag", "MetalclipLeft", "MetalclipFrontLeft", "MetalclipFrontRight" };
        private static readonly Dictionary<string, string> Stations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Workbench"] = "piece_workbench", ["Forge"] = "forge", ["Stonecutter"] = "piece_stonecutter", ["Cauldron"] = "piece_cauldron",
            ["ArtisanTable"] = "piece_artisanstation", ["BlackForge"] = "blackforge", ["GaldrTable"] = "piece_magetable",
        };
        internal static readonly Dictionary<Piece.Requirement, int[]> Amounts = new Dictionary<Piece.Requirement, int[]>();
        private static readonly Dictionary<string, BackpackDefinition> s_definitions = new Dictionary<string, BackpackDefinition>();
        private static GameObject s_container;
        private static ObjectDB s_db;
        private static Sprite s_icon;

        // Host-only (not Backpacks API): the backpacks defined so far, by item prefab name.
        public static IReadOnlyDictionary<string, BackpackDefinition> Definitions => s_definitions;

        public static void reloadConfigFile()
        {
            if (BackpacksPlugin.useExternalYaml?.Value != Toggle.On)
            {
                BackpacksPlugin.Log.LogInfo("Use External YAML is off; Backpacks.*.yml files are not read.");
                return;
            }
            foreach (string file in Directory.GetFiles(Paths.ConfigPath, "Backpacks.*.yml").OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    foreach (var (name, body) in Yaml.Parse(File.ReadAllText(file)))
                    {
                        if (body is not Dictionary<string, object> map) throw new FormatException($"'{name}' is not a map");
                        BackpackDefinition def = Define(name, map);
                        if (s_definitions.TryGetValue(def.PrefabName, out BackpackDefinition old)) (def.Prefab, def.Recipe) = (old.Prefab, old.Recipe);
                        s_definitions[def.PrefabName] = def;
                        BackpacksPlugin.Log.LogInfo($"Backpack '{name}' defined from {Path.GetFileName(file)}: quality 1-{def.MaxQuality}, {def.Costs.Count} materials.");
                    }
                }
                catch (Exception e)
                {
                    BackpacksPlugin.Log.LogError($"Could not load backpacks from {file}: {e.Message}");
                }
            }
            if (s_db) RegisterAll(s_db);
        }

        internal static BackpackDefinition Find(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            if (item.m_dropPrefab && s_definitions.TryGetValue(item.m_dropPrefab.name, out BackpackDefinition def)) return def;
            return s_definitions.Values.FirstOrDefault(d => d.Name == item.m_shared?.m_name);
        }

        private static BackpackDefinition Define(string name, Dictionary<string, object> map)
        {
            var def = new BackpackDefinition { Name = name, PrefabName = new string(name.Where(char.IsLetterOrDigit).ToArray()) };
            def.Description = Text(map, "description") ?? def.Description;
            def.Unique = Text(map, "unique") ?? def.Unique;
            foreach (var part in Map(map, "appearance")) def.Appearance[part.Key] = (string)part.Value;
            var crafting = Map(map, "crafting");
            def.Station = Text(crafting, "station") ?? def.Station;
            def.StationLevel = int.Parse(Text(crafting, "level") ?? "1", CultureInfo.InvariantCulture);
            var costs = Map(crafting, "costs").Select(c => (quality: 1, item: c.Key, value: (string)c.Value)).ToList();
            var sizes = new Dictionary<int, string> { [1] = Text(map, "size") ?? "4x2" };
            foreach (var level in Map(map, "upgrade"))
            {
                int quality = int.Parse(level.Key, CultureInfo.InvariantCulture) + 1;
                def.MaxQuality = Math.Max(def.MaxQuality, quality);
                foreach (var entry in (Dictionary<string, object>)level.Value)
                    if (entry.Key.Equals("size", StringComparison.OrdinalIgnoreCase)) sizes[quality] = (string)entry.Value;
                    else costs.Add((quality, entry.Key, (string)entry.Value));
            }
            def.Sizes = new (int, int)[def.MaxQuality];
            for (int q = 1; q <= def.MaxQuality; q++)
            {
                if (!sizes.TryGetValue(q, out string size)) { def.Sizes[q - 1] = def.Sizes[q - 2]; continue; }
                string[] wh = size.ToLowerInvariant().Split('x');
                def.Sizes[q - 1] = (int.Parse(wh[0].Trim(), CultureInfo.InvariantCulture), int.Parse(wh[1].Trim(), CultureInfo.InvariantCulture));
            }
            foreach (var (quality, item, value) in costs)
            {
                if (!def.Costs.TryGetValue(item, out int[] amounts)) def.Costs[item] = amounts = new int[def.MaxQuality];
                amounts[quality - 1] += int.Parse(value, CultureInfo.InvariantCulture);
            }
            return def;
        }

        private static string Text(Dictionary<string, object> map, string key) => map.TryGetValue(key, out object v) ? v as string : null;
        private static Dictionary<string, object> Map(Dictionary<string, object> map, string key)
            => map.TryGetValue(key, out object v) && v is Dictionary<string, object> m ? m : new Dictionary<string, object>();

        internal static void RegisterAll(ObjectDB db)
        {
            s_db = db;
            foreach (BackpackDefinition def in s_definitions.Values)
            {
                try { Register(def, db); }
                catch (Exception e) { BackpacksPlugin.Log.LogError($"Could not register backpack '{def.Name}': {e}"); }
            }
            db.UpdateRegisters();
        }

        private static void Register(BackpackDefinition def, ObjectDB db)
        {
            GameObject prefab = def.Prefab ? def.Prefab : def.Prefab = CreatePrefab(def.PrefabName);
            var drop = prefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = def.Name;
            shared.m_description = def.Description;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            shared.m_maxQuality = def.MaxQuality;
            shared.m_maxStackSize = 1;
            shared.m_weight = 4f;
            shared.m_icons = new[] { s_icon ? s_icon : s_icon = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f) };
            drop.m_itemData.m_dropPrefab = prefab;
            foreach (Transform part in prefab.transform.Find("attach"))
            {
                string look = def.Appearance.TryGetValue(part.name, out string v) ? v.Trim().TrimStart('#') : "";
                part.gameObject.SetActive(!look.Equals("hidden", StringComparison.OrdinalIgnoreCase));
                part.GetComponent<MeshRenderer>().sharedMaterial.color = look.Length == 6 && int.TryParse(look, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb)
                    ? new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f, 1f) : Color.white;
            }
            foreach (string unknown in def.Appearance.Keys.Except(Parts)) BackpacksPlugin.Log.LogWarning($"Backpack '{def.Name}' has no part '{unknown}' to change.");

            Recipe recipe = def.Recipe ? def.Recipe : def.Recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + def.PrefabName;
            recipe.m_item = drop;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            string station = Stations.TryGetValue(def.Station, out string piece) ? piece : def.Station;
            GameObject stationPrefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(station) : null;
            recipe.m_craftingStation = stationPrefab ? stationPrefab.GetComponent<CraftingStation>() : null;
            if (!recipe.m_craftingStation && !def.Station.Equals("None", StringComparison.OrdinalIgnoreCase))
                BackpacksPlugin.Log.LogWarning($"Backpack '{def.Name}': crafting station '{def.Station}' not found; craftable without one.");
            recipe.m_repairStation = recipe.m_craftingStation;
            recipe.m_minStationLevel = def.StationLevel;
            foreach (Piece.Requirement old in recipe.m_resources ?? Array.Empty<Piece.Requirement>()) Amounts.Remove(old);
            var requirements = new List<Piece.Requirement>();
            foreach (var cost in def.Costs)
            {
                GameObject item = db.GetItemPrefab(cost.Key);
                ItemDrop resource = item ? item.GetComponent<ItemDrop>() : null;
                if (!resource)
                {
                    BackpacksPlugin.Log.LogWarning($"Backpack '{def.Name}': cost item '{cost.Key}' not found; left out.");
                    continue;
                }
                var requirement = new Piece.Requirement { m_resItem = resource, m_amount = cost.Value[0], m_amountPerLevel = 0, m_recover = true };
                Amounts[requirement] = cost.Value;
                requirements.Add(requirement);
            }
            recipe.m_resources = requirements.ToArray();

            if (!db.m_items.Contains(prefab)) db.m_items.Add(prefab);
            if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
            ZNetScene scene = ZNetScene.instance;
            if (scene && !scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
                scene.UpdateRegisters();
            }
            BackpacksPlugin.Log.LogInfo($"Backpack '{def.Name}' registered as {prefab.name} with {recipe.name} ({requirements.Count} cost items).");
        }

        private static GameObject CreatePrefab(string name)
        {
            if (!s_container)
            {
                s_container = new GameObject("Backpacks_Prefabs");
                s_container.SetActive(false);
                Object.DontDestroyOnLoad(s_container);
            }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(s_container.transform, false);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<ItemDrop>();
            var attach = new GameObject("attach");
            attach.transform.SetParent(prefab.transform, false);
            foreach (string part in Parts)
            {
                var go = new GameObject(part);
                go.transform.SetParent(attach.transform, false);
                go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Creature")) { name = name + "_" + part };
            }
            return prefab;
        }
    }

    // The YAML subset Backpacks' files use: nested maps by indentation, scalar values, "#" comments, quoted keys/values.
    internal static class Yaml
    {
        public static Dictionary<string, object> Parse(string text)
        {
            var root = new Dictionary<string, object>();
            var stack = new List<(int indent, Dictionary<string, object> map)> { (-1, root) };
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r', ' ', '\t'), body = line.TrimStart();
                if (body.Length == 0 || body[0] == '#') continue;
                int indent = line.Length - body.Length;
                while (stack[^1].indent >= indent) stack.RemoveAt(stack.Count - 1);
                int colon = -1;
                for (int i = 0, quote = 0; i < body.Length && colon < 0; i++)
                {
                    if (body[i] == '"' || body[i] == '\'') quote = quote == 0 ? body[i] : quote == body[i] ? 0 : quote;
                    else if (body[i] == '\\' && quote == '"') i++;
                    else if (body[i] == ':' && quote == 0 && (i + 1 == body.Length || body[i + 1] == ' ')) colon = i;
                }
                if (colon < 0) throw new FormatException("expected 'key: value' in: " + body);
                string key = Unquote(body.Substring(0, colon).Trim()), value = body.Substring(colon + 1).Trim();
                Dictionary<string, object> map = stack[^1].map;
                if (value.Length == 0)
                {
                    var child = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    map[key] = child;
                    stack.Add((indent, child));
                }
                else map[key] = value[0] == '"' || value[0] == '\'' ? Unquote(value) : value.Split(" #")[0].Trim();
            }
            return root;
        }

        private static string Unquote(string s)
        {
            if (s.Length < 2 || s[0] != s[^1] || s[0] != '"' && s[0] != '\'') return s;
            if (s[0] == '\'') return s.Substring(1, s.Length - 2).Replace("''", "'");
            var sb = new System.Text.StringBuilder();
            for (int i = 1; i < s.Length - 1; i++)
                sb.Append(s[i] == '\\' && i + 2 < s.Length ? s[++i] switch { 'n' => '\n', 't' => '\t', char c => c } : s[i]);
            return sb.ToString();
        }
    }
}
