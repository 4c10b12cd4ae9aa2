// Stand-in for Valheim's Projectile and IProjectile (plain: flies by its velocity, hits the first valid thing on its path, spawns on hit, expires after its ttl).
using System.Collections.Generic;
using UnityEngine;

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

public class Projectile : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_aoe, m_ttl = 4f, m_rayRadius, m_hitNoise = 50f, m_gravity, m_healthReturn;
    /// <summary>
    /// m_doOwnerRaytest, m_onlySpawnedProjectilesDealDamage and m_divideDamageBetweenProjectiles
    /// are never read in this stub, while the game acts on them.
    /// </summary>
    public bool m_doOwnerRaytest, m_hitOwner, m_hitFriendly, m_noDamageFriendly, m_respawnItemOnHit, m_onlySpawnedProjectilesDealDamage, m_divideDamageBetweenProjectiles;
    public string m_statusEffect = "";
    public ItemDrop.ItemData m_spawnItem;
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public EffectList m_hitEffects = new EffectList();
    private Character m_owner;
    private Vector3 m_vel, m_startPoint;
    private bool m_haveStartPoint, m_didHit, m_setup;
    private HitData m_originalHitData;
    private ItemDrop.ItemData m_weapon, m_ammo;
    private float m_time;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        if (hitNoise >= 0f) m_hitNoise = hitNoise;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
        if (hitData != null)
        {
            m_damage.Add(hitData.m_damage);
            m_healthReturn += hitData.m_healthReturn;
        }
        m_startPoint = transform.position;
        m_haveStartPoint = true;
        if (velocity.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(velocity);
        m_setup = true;
    }

    private void Update()
    {
        if (!m_setup || m_didHit) return;
        float dt = Time.deltaTime;
        if ((m_time += dt) > m_ttl)
        {
            // Expiry destroys only the local object here, whereas the game removes networked
            // projectiles through ZNetScene.
            Destroy(gameObject);
            return;
        }
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 from = transform.position, step = m_vel * dt;
        if (step.sqrMagnitude > 1e-8f)
        {
            var hits = Physics.SphereCastAll(from, m_rayRadius, step, step.magnitude, Physics.AllLayers, QueryTriggerInteraction.Ignore);
            foreach (var hit in hits)
            {
                var collider = hit.collider;
                if (collider.transform.IsChildOf(transform)) continue;
                var destructible = collider.GetComponentInParent<IDestructible>();
                if (destructible != null && !IsValidTarget(destructible)) continue;
                transform.position = hit.point;
                OnHit(collider, hit.point, false, hit.normal);
                return;
            }
            transform.position = from + step;
            transform.rotation = Quaternion.LookRotation(m_vel);
        }
    }

    public bool IsValidTarget(IDestructible destr)
    {
        var character = destr as Character;
        if (!character) return true;
        if (character.IsDead()) return false;
        if (character == m_owner) return m_hitOwner;
        return !m_owner || m_hitFriendly || BaseAI.IsEnemy(m_owner, character);
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        // No noise is raised from m_hitNoise on impact in this stub, whereas the game uses it to
        // alert nearby AI.
        m_didHit = true;
        m_hitEffects.Create(hitPoint, Quaternion.LookRotation(normal.sqrMagnitude > 0f ? normal : Vector3.up));
        if (m_aoe > 0f)
        {
            var done = new HashSet<IDestructible>();
            foreach (var near in Physics.OverlapSphere(hitPoint, m_aoe, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                var target = near.GetComponentInParent<IDestructible>();
                if (target != null && done.Add(target) && IsValidTarget(target)) DamageTarget(target, near.ClosestPoint(hitPoint));
            }
        }
        else
        {
            var target = collider ? collider.GetComponentInParent<IDestructible>() : null;
            if (target != null && IsValidTarget(target)) DamageTarget(target, hitPoint);
        }
        var spawn = m_randomSpawnOnHit.Count > 0 ? m_randomSpawnOnHit[Random.Range(0, m_randomSpawnOnHit.Count)] : m_spawnOnHit;
        if (spawn)
            Instantiate(spawn, hitPoint, Quaternion.LookRotation(m_vel.sqrMagnitude > 0f ? m_vel : Vector3.forward)).GetComponent<IProjectile>()
                ?.Setup(m_owner, m_vel, m_hitNoise, m_originalHitData, m_weapon, m_ammo);
        if (m_respawnItemOnHit && m_spawnItem != null && m_spawnItem.m_dropPrefab) Instantiate(m_spawnItem.m_dropPrefab, hitPoint + normal * 0.2f, Quaternion.identity);
        Destroy(gameObject);
    }

    private void DamageTarget(IDestructible target, Vector3 point)
    {
        var character = target as Character;
        bool friendly = character && m_owner && character != m_owner && !BaseAI.IsEnemy(m_owner, character);
        if (friendly && m_noDamageFriendly) return;
        var hit = m_originalHitData != null ? m_originalHitData.Clone() : new HitData();
        hit.m_damage = m_damage;
        hit.m_point = point;
        hit.m_dir = m_vel.normalized;
        hit.m_ranged = true;
        if (!string.IsNullOrEmpty(m_statusEffect)) hit.m_statusEffectHash = m_statusEffect.GetStableHashCode();
        hit.SetAttacker(m_owner);
        target.Damage(hit);
        if (character && m_owner && m_healthReturn > 0f) m_owner.Heal(m_healthReturn);
    }
}
