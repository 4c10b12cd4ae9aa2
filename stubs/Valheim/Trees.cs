// Stand-in for Valheim's TreeBase, TreeLog and ImpactEffect (plain: chopping, a log that falls and strikes what it lands on).
using System.Collections.Generic;
using UnityEngine;

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public GameObject m_logPrefab;

    public void Damage(HitData hit)
    {
        if (m_health <= 0f || hit.m_toolTier < m_minToolTier) return;
        // Only chop damage counts here; the game's TreeBase applies its damage modifiers and uses
        // the total damage.
        m_health -= hit.m_damage.m_chop;
        if (m_health > 0f) return;
        if (m_logPrefab) Instantiate(m_logPrefab, transform.position + Vector3.up * 2f, transform.rotation);
        Destroy(gameObject);
    }
}

// Falls under gravity until it rests on something; each object it touches on the way is struck once through its ImpactEffects.
public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public float m_radius = 1f;
    private Vector3 m_velocity;
    private bool m_resting;
    private readonly HashSet<Transform> m_touched = new HashSet<Transform>();

    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.m_chop;
        if (m_health <= 0f) Destroy(gameObject);
    }

    private void FixedUpdate()
    {
        if (m_resting) return;
        float dt = Time.fixedDeltaTime;
        m_velocity += Vector3.down * 9.81f * dt;
        var next = transform.position + m_velocity * dt;
        if (Physics.Raycast(transform.position, Vector3.down, out RaycastHit ground, m_velocity.magnitude * dt + m_radius, LayerMask.GetMask("terrain", "static_solid", "piece"), QueryTriggerInteraction.Ignore))
        {
            next = ground.point + Vector3.up * m_radius;
            m_resting = true;
        }
        transform.position = next;
        foreach (var collider in Physics.OverlapSphere(next, m_radius, ~0, QueryTriggerInteraction.Ignore))
        {
            if (collider.transform.IsChildOf(transform) || collider.gameObject.layer == LayerMask.NameToLayer("terrain") || !m_touched.Add(collider.transform.root)) continue;
            var info = new Collision(collider);
            foreach (var impact in GetComponentsInChildren<ImpactEffect>()) impact.OnCollisionEnter(info);
        }
    }
}

public class ImpactEffect : MonoBehaviour
{
    public HitData.DamageTypes m_damages;
    public EffectList m_hitEffect = new EffectList();

    /// <summary>
    /// TreeLog calls this by hand; unlike the game's ImpactEffect, it checks no impact speed before
    /// dealing damage.
    /// </summary>
    public void OnCollisionEnter(Collision info)
    {
        if (info == null || !info.collider) return;
        var point = info.collider.ClosestPoint(transform.position);
        m_hitEffect.Create(point, Quaternion.identity);
        var target = info.collider.GetComponentInParent<IDestructible>();
        if (target == null || m_damages.GetTotalDamage() + m_damages.m_chop <= 0f) return;
        target.Damage(new HitData { m_damage = m_damages, m_point = point, m_dir = (info.collider.transform.position - transform.position).normalized });
    }
}
