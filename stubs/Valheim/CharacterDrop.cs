// Stand-in for Valheim's CharacterDrop with Drop (plain: when its character dies each drop is spawned by chance, amount and level).
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();

    internal void OnDeath()
    {
        var character = GetComponent<Character>();
        int level = character ? character.GetLevel() : 1;
        foreach (var drop in m_drops)
        {
            if (drop == null || !drop.m_prefab || Random.value > drop.m_chance) continue;
            // The amount grows linearly with level, whereas Valheim doubles drops per level (level
            // 3 gives 4x, not 3x).
            int amount = Random.Range(drop.m_amountMin, drop.m_amountMax + 1) * (drop.m_levelMultiplier ? level : 1);
            for (int i = 0; i < amount; i++)
                Instantiate(drop.m_prefab, transform.position + Vector3.up * 0.5f + Random.insideUnitSphere * 0.5f, Quaternion.identity);
        }
    }
}
