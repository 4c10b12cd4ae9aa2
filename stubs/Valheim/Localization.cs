// Stand-in for Valheim's Localization: English only; Localize replaces $tokens from the word table ([token] when unknown).
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    private static Localization s_instance;
    private static readonly Regex s_token = new Regex(@"\$([A-Za-z0-9_]+)");
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => s_instance ??= new Localization();

    /// <summary>
    /// Only this fixed English table is ever loaded, whereas the game's Localization reads
    /// translation files and can switch languages.
    /// </summary>
    private Localization()
    {
        foreach (var line in English.Split('\n'))
        {
            int eq = line.IndexOf('=');
            if (eq > 0) m_translations[line.Substring(0, eq)] = line.Substring(eq + 1);
        }
    }

    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;

    public string Translate(string word) => m_translations.TryGetValue(word, out var text) ? text : "[" + word + "]";

    public string Localize(string text) => string.IsNullOrEmpty(text) ? text : s_token.Replace(text, m => Translate(m.Groups[1].Value));

    private const string English =
        "item_quality=Quality\nitem_weight=Weight\nitem_armor=Armor\nitem_eitruse=Eitr use\nitem_food_health=Health\n" +
        "item_food_stamina=Stamina\nitem_food_eitr=Eitr\ninventory_damage=Damage\ninventory_blunt=Blunt\ninventory_slash=Slash\n" +
        "inventory_pierce=Pierce\ninventory_fire=Fire\ninventory_frost=Frost\ninventory_lightning=Lightning\ninventory_poison=Poison\n" +
        "inventory_spirit=Spirit\ninventory_chop=Chop\ninventory_pickaxe=Pickaxe\nmsg_skillup=Skill improved\npiece_workbench=Workbench\n" +
        "piece_magetable=Galdr table\nnpc_bogwitch=Bog Witch\nKEY_Use=E\ninventory_pickup=Pick up";
}
