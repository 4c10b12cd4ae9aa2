// Stand-in for Valheim's SpawnAbility with LevelUpSettings (plain: on Setup spawns its prefabs around itself or the owner's target, levelled, alerted or commanded).
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

public class SpawnAbility : MonoBehaviour, IProjectile
{
    [Serializable]
    public class LevelUpSettings
    {
        public Skills.SkillType m_skill;
        public int m_skillLevel, m_setLevel = 1, m_maxSpawns;
    }

    public GameObject[] m_spawnPrefab = new GameObject[0];
    public int m_minToSpawn = 1, m_maxToSpawn = 1, m_maxSpawned = 3;
    public bool m_setMaxInstancesFromWeaponLevel, m_commandOnSpawn, m_alertSpawnedCreature = true, m_passiveAggressive, m_spawnAtTarget, m_circleSpawn, m_snapToTerrain = true, m_randomYRotation;
    public List<LevelUpSettings> m_levelUpSettings = new List<LevelUpSettings>();
    public float m_spawnRadius = 3f, m_spawnGroundOffset;
    public GameObject m_aoePrefab;
    private bool m_done;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        if (m_done) return;
        m_done = true;
        Vector3 center = m_spawnAtTarget && owner ? TargetPoint(owner) : transform.position;
        if (m_aoePrefab) Instantiate(m_aoePrefab, center, Quaternion.identity).GetComponent<IProjectile>()?.Setup(owner, Vector3.zero, -1f, hitData, item, null);
        int level = 1, max = m_setMaxInstancesFromWeaponLevel && item != null ? item.m_quality : m_maxSpawned;
        var skills = owner ? owner.GetSkills() : null;
        foreach (var settings in m_levelUpSettings)
        {
            if (!skills || skills.GetSkillLevel(settings.m_skill) < settings.m_skillLevel) continue;
            level = settings.m_setLevel;
            if (settings.m_maxSpawns > 0) max = settings.m_maxSpawns;
        }
        int count = Random.Range(m_minToSpawn, m_maxToSpawn + 1);
        for (int i = 0; i < count && m_spawnPrefab.Length > 0; i++)
        {
            var prefab = m_spawnPrefab[Random.Range(0, m_spawnPrefab.Length)];
            string name = prefab && prefab.GetComponent<Character>() ? prefab.GetComponent<Character>().m_name : "";
            if (!prefab || (max > 0 && name.Length > 0 && Character.GetAllCharacters().FindAll(c => c && !c.IsDead() && c.m_name == name).Count >= max)) continue;
            Vector2 ring = m_circleSpawn ? new Vector2(Mathf.Sin(i * Mathf.PI * 2f / count), Mathf.Cos(i * Mathf.PI * 2f / count)) : Random.insideUnitCircle;
            Vector3 pos = center + new Vector3(ring.x, 0f, ring.y) * m_spawnRadius;
            if (m_snapToTerrain && Physics.Raycast(pos + Vector3.up * 50f, Vector3.down, out RaycastHit ground, 100f, LayerMask.GetMask("terrain", "Default", "static_solid", "piece"), QueryTriggerInteraction.Ignore))
                pos.y = ground.point.y;
            pos.y += m_spawnGroundOffset;
            var go = Instantiate(prefab, pos, m_randomYRotation ? Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) : transform.rotation);
            var character = go.GetComponent<Character>();
            if (!character)
            {
                go.GetComponent<IProjectile>()?.Setup(owner, Vector3.zero, -1f, hitData, item, null);
                continue;
            }
            if (level > 1) character.SetLevel(level);
            var ai = go.GetComponent<MonsterAI>();
            if (!ai) continue;
            if (m_commandOnSpawn && owner)
            {
                ai.MakeTame();
                ai.SetFollowTarget(owner.gameObject);
            }
            if (m_alertSpawnedCreature) ai.SetAlerted(true);
            if (m_passiveAggressive) ai.m_passiveAggresive = true;
        }
        // This stub spawns everything inside one Setup call and then removes its own object,
        // whereas the game's SpawnAbility spawns over time in a coroutine.
        Destroy(gameObject);
    }

    private static Vector3 TargetPoint(Character owner)
    {
        var ai = owner.GetComponent<MonsterAI>();
        if (ai && ai.GetTargetCreature()) return ai.GetTargetCreature().transform.position;
        Vector3 eye = owner.GetEyePoint(), look = owner.GetLookDir();
        return Physics.Raycast(eye, look, out RaycastHit hit, 50f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) ? hit.point : eye + look * 50f;
    }
}
