// Stand-in for Valheim's ItemDrop with ItemData and SharedData (plain: item data, damage per quality, text tooltip).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // As the game: a live drop shares its prefab's SharedData and knows its prefab.
    private void Awake()
    {
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        var source = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!source) return;
        m_itemData.m_dropPrefab = prefab;
        m_itemData.m_shared = source.m_itemData.m_shared;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;
        [NonSerialized] public bool m_equipped;

        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9,
            Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17,
            Utility = 18, Tool = 19, Attach_Atgeir = 20, TwoHandedWeaponLeft = 22, Trinket = 24
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public ItemType m_attachOverride;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxQuality = 1;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_value;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public string m_ammoType = "";
            public bool m_projectileToolTip = true;
            public Material m_armorMaterial;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
        }

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

        public float GetWeight() => m_shared.m_weight * m_stack;

        public float GetArmor(int quality) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        // Base damage plus the per-level damage for every quality above the first.
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            // worldLevel is not used here, so only quality changes the damage; Valheim also raises
            // the damage by the world level.
            var damage = m_shared.m_damages;
            damage.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, quality - 1));
            return damage;
        }

        public bool IsEquipable() => m_shared.m_itemType switch
        {
            ItemType.OneHandedWeapon or ItemType.Bow or ItemType.Shield or ItemType.Helmet or ItemType.Chest or ItemType.Legs
                or ItemType.Hands or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Torch or ItemType.Shoulder
                or ItemType.Utility or ItemType.Tool or ItemType.Attach_Atgeir or ItemType.Trinket or ItemType.Ammo => true,
            _ => false
        };

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
        {
            var s = item.m_shared;
            var text = new StringBuilder(s.m_name).Append('\n').Append(s.m_description).Append('\n');
            if (s.m_maxQuality > 1) text.Append("\n$item_quality: <color=orange>").Append(qualityLevel).Append("</color>");
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            text.Append("\n$item_weight: <color=orange>").Append((s.m_weight * stack).ToString("0.0")).Append("</color>");
            if (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f)
                text.Append("\n$item_food_health: <color=orange>").Append(s.m_food).Append("</color>")
                    .Append("\n$item_food_stamina: <color=orange>").Append(s.m_foodStamina).Append("</color>")
                    .Append("\n$item_food_eitr: <color=orange>").Append(s.m_foodEitr).Append("</color>");
            var d = item.GetDamage(qualityLevel, worldLevel);
            Line(text, "$inventory_damage", d.m_damage); Line(text, "$inventory_blunt", d.m_blunt); Line(text, "$inventory_slash", d.m_slash);
            Line(text, "$inventory_pierce", d.m_pierce); Line(text, "$inventory_fire", d.m_fire); Line(text, "$inventory_frost", d.m_frost);
            Line(text, "$inventory_lightning", d.m_lightning); Line(text, "$inventory_poison", d.m_poison); Line(text, "$inventory_spirit", d.m_spirit);
            Line(text, "$inventory_chop", d.m_chop); Line(text, "$inventory_pickaxe", d.m_pickaxe);
            Line(text, "$item_armor", s.m_armor > 0f ? item.GetArmor(qualityLevel) : 0f);
            if (s.m_attack != null) Line(text, "$item_eitruse", s.m_attack.m_attackEitr);
            return text.ToString();
        }

        private static void Line(StringBuilder text, string label, float value)
        {
            if (value > 0f) text.Append('\n').Append(label).Append(": <color=orange>").Append(value.ToString("0.#")).Append("</color>");
        }
    }
}
