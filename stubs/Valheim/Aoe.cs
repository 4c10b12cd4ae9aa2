// Stand-in for Valheim's Aoe (plain: one hit on each valid target within its radius on its first frame, then it expires; friends get only its status effect).
using System.Collections.Generic;
using UnityEngine;

public class Aoe : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage, m_damagePerLevel;
    public float m_damageSelf, m_radius = 4f, m_ttl = 4f;
    public bool m_useAttackSettings = true, m_hitCharacters = true, m_hitEnemy = true, m_hitFriendly = true, m_hitOwner, m_hitProps = true, m_ignorePVP;
    public string m_statusEffect = "", m_statusEffectIfBoss = "", m_statusEffectIfPlayer = "";
    private Character m_owner;
    private ItemDrop.ItemData m_weapon;
    private HitData m_hitData;
    private bool m_done;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_weapon = item;
        if (m_useAttackSettings) m_hitData = hitData;
    }

    private void Update()
    {
        if (m_done) return;
        m_done = true;
        var done = new HashSet<IDestructible>();
        foreach (var collider in Physics.OverlapSphere(transform.position, m_radius, Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            var target = collider.GetComponentInParent<IDestructible>();
            if (target == null || !done.Add(target)) continue;
            var character = target as Character;
            if (character ? !m_hitCharacters || character.IsDead() || !Allowed(character) : !m_hitProps) continue;
            target.Damage(MakeHit(character, collider.ClosestPoint(transform.position)));
        }
        Destroy(gameObject, Mathf.Max(0f, m_ttl));
    }

    private bool Allowed(Character character)
    {
        if (character == m_owner) return m_hitOwner;
        return !m_owner || BaseAI.IsEnemy(m_owner, character) ? m_hitEnemy : m_hitFriendly;
    }

    private HitData MakeHit(Character character, Vector3 point)
    {
        var hit = m_hitData != null ? m_hitData.Clone() : new HitData();
        if (m_hitData == null)
        {
            hit.m_damage = m_damage;
            hit.m_damage.Add(m_damagePerLevel, Mathf.Max(0, (m_weapon != null ? m_weapon.m_quality : m_owner ? m_owner.GetLevel() : 1) - 1));
        }
        string effect = character && character.m_boss && !string.IsNullOrEmpty(m_statusEffectIfBoss) ? m_statusEffectIfBoss
            : character && character.IsPlayer() && !string.IsNullOrEmpty(m_statusEffectIfPlayer) ? m_statusEffectIfPlayer : m_statusEffect;
        if (!string.IsNullOrEmpty(effect)) hit.m_statusEffectHash = effect.GetStableHashCode();
        if (character && (character == m_owner || (m_owner && !BaseAI.IsEnemy(m_owner, character))))
            hit.m_damage = new HitData.DamageTypes { m_damage = character == m_owner ? m_damageSelf : 0f };
        hit.m_point = point;
        hit.m_dir = (point - transform.position).normalized;
        hit.SetAttacker(m_owner);
        return hit;
    }
}
