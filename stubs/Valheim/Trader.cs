// Stand-in for Valheim's Trader and ZoneSystem's global keys (plain: goods offered by global key, no store UI).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Trader : MonoBehaviour
{
    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();

    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_buyKey = "";
        public string m_incrementKey = "";
        public int m_incrementAmount;
        public string m_name = "";
        public string m_tooltip = "";
        public Sprite m_icon;
        public EffectList m_buyPlayerEffects = new EffectList();
    }

    public List<TradeItem> GetAvailableItems() =>
        m_items.FindAll(item => string.IsNullOrEmpty(item.m_requiredGlobalKey) || ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey));
}

public class ZoneSystem
{
    /// <summary>
    /// This instance always exists; in the game ZoneSystem is a MonoBehaviour whose instance is set
    /// when it wakes.
    /// </summary>
    public static readonly ZoneSystem instance = new ZoneSystem();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
}
