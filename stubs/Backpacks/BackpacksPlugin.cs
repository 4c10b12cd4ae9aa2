// Stand-in for Smoothbrain's Backpacks plug-in (org.bepinex.plugins.backpacks): its "Use External YAML" setting, its game hooks and Backpacks.API.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Backpacks
{
    public enum Toggle { Off = 0, On = 1 }

    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class BackpacksPlugin : BaseUnityPlugin
    {
        public const string ModGUID = "org.bepinex.plugins.backpacks";
        public const string ModName = "Backpacks";
        public const string ModVersion = "1.3.8";
        internal static ManualLogSource Log;
        internal static ConfigEntry<Toggle> useExternalYaml;
        private static readonly Dictionary<Humanoid, (ItemDrop.ItemData item, GameObject visual)> s_visuals = new Dictionary<Humanoid, (ItemDrop.ItemData, GameObject)>();
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            useExternalYaml = Config.Bind("2 - Backpack", "Use External YAML", Toggle.Off,
                "If on, the Backpacks.*.yml files in the config folder define the backpacks.");
            _harmony = new Harmony(ModGUID);
            Postfix(typeof(ObjectDB), "Awake", nameof(ObjectDBAwake), Priority.First);
            Postfix(typeof(Piece.Requirement), "GetAmount", nameof(GetAmount));
            Postfix(typeof(Humanoid), "EquipItem", nameof(EquipItem));
            Postfix(typeof(Humanoid), "UnequipItem", nameof(UnequipItem));
        }

        private void OnDestroy() => _harmony?.UnpatchSelf();

        private void Postfix(System.Type type, string method, string patch, int priority = Priority.Normal)
            => _harmony.Patch(AccessTools.Method(type, method), postfix: new HarmonyMethod(typeof(BackpacksPlugin), patch) { priority = priority });

        private static void ObjectDBAwake(ObjectDB __instance) => ConfigLoader.RegisterAll(__instance);

        private static void GetAmount(Piece.Requirement __instance, int __0, ref int __result)
        {
            if (ConfigLoader.Amounts.TryGetValue(__instance, out int[] amounts)) __result = __0 >= 1 && __0 <= amounts.Length ? amounts[__0 - 1] : 0;
        }

        private static void EquipItem(Humanoid __instance, ItemDrop.ItemData __0, bool __result)
        {
            if (!__result || ConfigLoader.Find(__0) is not { Prefab: { } prefab }) return;
            if (s_visuals.TryGetValue(__instance, out var worn) && worn.item == __0 && worn.visual) return;
            RemoveVisual(__instance);
            Transform attach = prefab.transform.Find("attach");
            GameObject visual = Instantiate(attach.gameObject, __instance.transform, false);
            visual.name = prefab.name + "_visual";
            s_visuals[__instance] = (__0, visual);
        }

        private static void UnequipItem(Humanoid __instance, ItemDrop.ItemData __0)
        {
            if (ConfigLoader.Find(__0) != null) RemoveVisual(__instance);
        }

        private static void RemoveVisual(Humanoid wearer)
        {
            if (s_visuals.Remove(wearer, out var worn) && worn.visual) Destroy(worn.visual);
        }

        internal static GameObject Visual(Player player) => player && s_visuals.TryGetValue(player, out var worn) && worn.visual ? worn.visual : null;
    }

    public static class API
    {
        public static ItemDrop.ItemData GetEquippedBackpack()
        {
            Player player = Player.m_localPlayer;
            return player ? player.GetInventory().GetAllItems().FirstOrDefault(i => ConfigLoader.Find(i) != null && player.IsItemEquiped(i)) : null;
        }

        public static List<GameObject> GetBackpackVisual(Player player)
        {
            GameObject visual = BackpacksPlugin.Visual(player);
            return visual ? new List<GameObject> { visual } : null;
        }
    }
}
