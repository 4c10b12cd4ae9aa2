// Stand-in for Valheim's MonsterAI (plain: rides when saddled, picks the nearest enemy, chases and attacks with its weapon, else follows or wanders).
using UnityEngine;

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f, m_fleeIfLowHealth, m_maxChaseDistance, m_minAttackInterval;
    /// <summary>
    /// This stub stores these flags but never reads them, while the game's MonsterAI uses them to
    /// decide when to flee, when noise wakes it and whether to attack built pieces.
    /// </summary>
    public bool m_fleeIfHurtWhenTargetCantBeReached = true, m_fleeIfNotAlerted, m_attackPlayerObjects = true, m_noiseWakeup;
    private Character m_targetCreature;
    private GameObject m_follow;
    private float m_lastAttackTime = -999f;

    /// <summary>
    /// This update never handles sleeping or eating, which the game's MonsterAI also manages.
    /// </summary>
    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_tamable && m_tamable.m_saddle && m_tamable.m_saddle.UpdateRiding(dt)) return true;
        if (m_targetCreature && (m_targetCreature.IsDead() || !IsEnemy(m_targetCreature)
            || (m_follow && m_maxChaseDistance > 0f && Vector3.Distance(m_targetCreature.transform.position, m_follow.transform.position) > m_maxChaseDistance)))
            m_targetCreature = null;
        if (!m_targetCreature && (!m_passiveAggresive || m_alerted))
        {
            var enemy = FindEnemy();
            if (enemy) SetTarget(enemy);
        }
        var target = m_targetCreature;
        if (target)
        {
            if (Vector3.Distance(target.transform.position, transform.position) <= m_alertRange) SetAlerted(true);
            if (m_fleeIfLowHealth > 0f && m_character.GetHealth() < m_character.GetMaxHealth() * m_fleeIfLowHealth)
            {
                MoveTo(transform.position * 2f - target.transform.position, true);
                return true;
            }
            if (TargetDistance(target) > AttackRange()) MoveTo(target.transform.position, true);
            else
            {
                StopMoving();
                m_character.SetLookDir(target.GetCenterPoint() - m_character.GetEyePoint());
                if (Time.time - m_lastAttackTime >= m_minAttackInterval && !m_character.InAttack() && DoAttack(target, false)) m_lastAttackTime = Time.time;
            }
            return true;
        }
        if (m_follow) Follow(m_follow, dt);
        else IdleMovement(dt);
        return true;
    }

    private float TargetDistance(Character target)
    {
        var collider = target.GetCollider();
        Vector3 origin = transform.position + Vector3.up * 0.6f;
        return collider ? Mathf.Sqrt(collider.bounds.SqrDistance(origin)) : Vector3.Distance(origin, target.transform.position);
    }

    private float AttackRange()
    {
        var weapon = m_character is Humanoid humanoid ? humanoid.GetCurrentWeapon() : null;
        var attack = weapon?.m_shared.m_attack;
        if (attack == null) return 2f;
        return attack.m_attackType == Attack.AttackType.Projectile || attack.m_attackProjectile ? Mathf.Min(30f, m_viewRange) : attack.m_attackRange;
    }

    private bool DoAttack(Character target, bool isFriend) => m_character is Humanoid humanoid && humanoid.StartAttack(target, false);

    public void SetTarget(Character attacker)
    {
        if (!attacker || attacker.IsDead() || attacker == m_character) return;
        m_targetCreature = attacker;
        SetAlerted(true);
    }

    public override void OnDamaged(HitData hit)
    {
        base.OnDamaged(hit);
        var attacker = hit.GetAttacker();
        if (attacker && !m_targetCreature && IsEnemy(attacker)) SetTarget(attacker);
    }

    public void MakeTame()
    {
        GetComponent<Character>().SetTamed(true);
        SetAlerted(false);
        m_targetCreature = null;
    }

    public void SetFollowTarget(GameObject go) => m_follow = go;
    public GameObject GetFollowTarget() => m_follow;
    public Character GetTargetCreature() => m_targetCreature;
}
