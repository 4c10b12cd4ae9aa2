// Stand-in for Valheim's Humanoid with ItemSet and RandomItem (plain: inventory, equipment slots with their status effects, attacks with the held weapon).
using System;
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public GameObject[] m_items = new GameObject[0];
    }

    [Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    public GameObject[] m_defaultItems = new GameObject[0], m_randomWeapon = new GameObject[0], m_randomArmor = new GameObject[0], m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public ItemDrop m_unarmedWeapon;
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected VisEquipment m_visEquipment;
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem;
    protected Attack m_currentAttack;
    protected bool m_currentAttackIsSecondary;
    private readonly List<StatusEffect> m_equipmentStatusEffects = new List<StatusEffect>();

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    protected virtual void Start()
    {
        foreach (var prefab in m_defaultItems) GiveDefaultItem(prefab);
        GiveDefaultItem(Pick(m_randomWeapon));
        GiveDefaultItem(Pick(m_randomArmor));
        GiveDefaultItem(Pick(m_randomShield));
        if (m_randomSets.Length > 0)
            foreach (var prefab in m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)].m_items) GiveDefaultItem(prefab);
        foreach (var random in m_randomItems)
            if (random != null && UnityEngine.Random.value < random.m_chance) GiveDefaultItem(random.m_prefab);
    }

    private static GameObject Pick(GameObject[] prefabs) => prefabs.Length > 0 ? prefabs[UnityEngine.Random.Range(0, prefabs.Length)] : null;

    private void GiveDefaultItem(GameObject prefab)
    {
        if (!prefab || !prefab.GetComponent<ItemDrop>()) return;
        var item = m_inventory.AddItem(prefab, 1);
        if (item != null && item.IsEquipable() && !(IsWeapon(item) && GetCurrentWeapon() != null && GetCurrentWeapon() != UnarmedData())) EquipItem(item, false);
    }

    protected override void Update()
    {
        base.Update();
        if (m_currentAttack == null) return;
        m_currentAttack.Update(Time.deltaTime);
        if (m_currentAttack.IsDone()) m_currentAttack = null;
    }

    public Inventory GetInventory() => m_inventory;

    private ItemDrop.ItemData UnarmedData() => m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;

    private static bool IsWeapon(ItemDrop.ItemData item) => item != null && item.m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon
        or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Attach_Atgeir or ItemType.Torch;

    private static bool IsTwoHanded(ItemDrop.ItemData item) => item != null && item.m_shared.m_itemType is ItemType.TwoHandedWeapon
        or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Attach_Atgeir;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (IsWeapon(m_rightItem)) return m_rightItem;
        if (IsWeapon(m_leftItem)) return m_leftItem;
        return UnarmedData();
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_dead || m_attached || InAttack()) return false;
        var weapon = GetCurrentWeapon();
        var template = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null) return false;
        if (target) SetLookDir(target.GetCenterPoint() - GetEyePoint());
        m_currentAttackIsSecondary = secondaryAttack;
        m_currentAttack = template.Clone();
        if (m_currentAttack.Start(this, weapon)) return true;
        m_currentAttack = null;
        return false;
    }

    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();

    /// <summary>
    /// triggerEquipEffects is ignored here and in UnequipItem, so no equip effects ever play;
    /// Valheim's Humanoid triggers the item's equip effects when it is true.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemType.OneHandedWeapon or ItemType.Torch or ItemType.Tool:
                UnequipItem(m_rightItem, false);
                if (IsTwoHanded(m_leftItem)) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (IsTwoHanded(m_rightItem)) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemType.Bow or ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemType.TwoHandedWeapon or ItemType.Attach_Atgeir:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !IsItemEquiped(item)) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && Array.IndexOf(Equipment(), item) >= 0;

    private ItemDrop.ItemData[] Equipment() => new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem };

    private void SetupEquipment()
    {
        if (m_visEquipment) m_visEquipment.SetItems(Equipment());
        var wanted = new List<StatusEffect>();
        var sets = new Dictionary<string, int>();
        foreach (var item in Equipment())
        {
            if (item == null) continue;
            var s = item.m_shared;
            if (s.m_equipStatusEffect && !wanted.Contains(s.m_equipStatusEffect)) wanted.Add(s.m_equipStatusEffect);
            if (string.IsNullOrEmpty(s.m_setName) || !s.m_setStatusEffect) continue;
            sets[s.m_setName] = sets.TryGetValue(s.m_setName, out int n) ? n + 1 : 1;
            if (sets[s.m_setName] >= s.m_setSize && !wanted.Contains(s.m_setStatusEffect)) wanted.Add(s.m_setStatusEffect);
        }
        foreach (var se in m_equipmentStatusEffects)
            if (se && !wanted.Contains(se)) m_seman.RemoveStatusEffect(se.NameHash(), true);
        foreach (var se in wanted)
            if (!m_equipmentStatusEffects.Contains(se)) m_seman.AddStatusEffect(se);
        m_equipmentStatusEffects.Clear();
        m_equipmentStatusEffects.AddRange(wanted);
    }

    protected IEnumerable<ItemDrop.ItemData> WornItems()
    {
        foreach (var item in Equipment())
            if (item != null) yield return item;
    }

    protected override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (var item in WornItems())
            if (!IsWeapon(item) && item.m_shared.m_itemType != ItemType.Shield) armor += item.GetArmor(item.m_quality);
        return armor;
    }

    protected override HitData.DamageModifiers GetDamageModifiers()
    {
        var mods = base.GetDamageModifiers();
        foreach (var item in WornItems()) mods.Apply(item.m_shared.m_damageModifiers);
        return mods;
    }

    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false) =>
        item != null && !m_dead && item.m_shared.m_itemType == ItemType.Consumable && (!checkWorldLevel || item.m_worldLevel >= Game.m_worldLevel);
}
