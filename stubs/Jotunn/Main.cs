// Stand-in for Jotunn's plug-in (com.jotunn.jotunn): hooks ObjectDB.Awake to raise its events and register custom content.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.20.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        internal static ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");
        private static bool s_vanillaRaised;
        private Harmony _harmony;

        private void Awake()
        {
            _harmony = new Harmony(ModGuid);
            _harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(Main), nameof(ObjectDBAwakePostfix)));
            Log.LogInfo("Jotunn awake: custom content is registered when ObjectDB awakes.");
        }

        private void OnDestroy() => _harmony?.UnpatchSelf();

        private static void ObjectDBAwakePostfix(ObjectDB __instance)
        {
            if (!s_vanillaRaised)
            {
                s_vanillaRaised = true;
                LoadTranslations();
                InvokeSafe(PrefabManager.VanillaPrefabsAvailable, nameof(PrefabManager.OnVanillaPrefabsAvailable));
            }
            PrefabManager.Instance.RegisterAll();
            ItemManager.Instance.RegisterAll(__instance);
            InvokeSafe(ItemManager.ItemsRegistered, nameof(ItemManager.OnItemsRegistered));
        }

        internal static void InvokeSafe(Action action, string name)
        {
            if (action == null) return;
            foreach (Action handler in action.GetInvocationList().Cast<Action>())
            {
                try { handler(); }
                catch (Exception e) { Log.LogError($"Exception thrown at event {name} in {handler.Method.DeclaringType}.{handler.Method.Name}:\n{e}"); }
            }
        }

        // Translations/<Language>/*.json (flat token -> text, token without "$") beside each loaded plug-in's assembly.
        private static void LoadTranslations()
        {
            Localization localization = Localization.instance;
            // Only the English folder is read, while Jotunn loads translations for every language
            // folder it finds, so files for other languages are skipped in this stub.
            var languages = new[] { "English" };
            var folders = Chainloader.PluginInfos.Values.Select(p => Path.GetDirectoryName(p.Location))
                .Where(d => !string.IsNullOrEmpty(d)).Distinct();
            foreach (string folder in folders)
            foreach (string language in languages)
            {
                string dir = Path.Combine(folder, "Translations", language);
                if (!Directory.Exists(dir)) continue;
                foreach (string file in Directory.GetFiles(dir, "*.json").OrderBy(f => f, StringComparer.Ordinal))
                {
                    try
                    {
                        var words = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file));
                        foreach (var word in words) localization.AddWord(word.Key.TrimStart('$'), word.Value);
                        Log.LogInfo($"Added {words.Count} {language} translations from {file}");
                    }
                    catch (Exception e)
                    {
                        Log.LogError($"Could not load translations from {file}: {e.Message}");
                    }
                }
            }
        }
    }
}
