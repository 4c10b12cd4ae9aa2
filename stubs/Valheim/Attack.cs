// Stand-in for Valheim's Attack (plain: ammunition and costs paid at start, a melee hit in front or projectile bursts over time; no animation).
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile }

    private const float c_minDuration = 0.3f;
    public AttackType m_attackType;
    public float m_attackStamina = 20f, m_attackEitr, m_attackEitrAdd, m_attackHealth, m_attackHealthPercentage;
    public bool m_attackHealthLowBlockUse;
    public float m_attackHealthReturnHit;
    public float m_damageMultiplier = 1f, m_damageMultiplierPerMissingHP, m_damageMultiplierByTotalHealthMissing, m_forceMultiplier = 1f;
    public int m_selfDamage;
    public float m_attackRange = 1.5f, m_attackHeight = 0.6f, m_attackAngle = 90f;
    public string m_attackOriginJoint = "";
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f, m_projectileVelMin = 2f, m_projectileAccuracy, m_projectileAccuracyMin, m_launchAngle;
    public bool m_useCharacterFacing, m_useCharacterFacingYAim;
    public int m_projectiles = 1, m_projectileBursts = 1;
    public float m_burstInterval;
    public bool m_perBurstResourceUsage, m_randomVelocity;
    public GameObject m_spawnOnHit, m_spawnOnTrigger;
    public float m_spawnOnHitChance = 1f;
    public EffectList m_startEffect = new EffectList(), m_triggerEffect = new EffectList(), m_trailStartEffect = new EffectList(), m_burstEffect = new EffectList();
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private int m_burstsLeft;
    private float m_burstTimer, m_time;

    public Attack Clone() => (Attack)MemberwiseClone();

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        string ammoType = weapon != null ? weapon.m_shared.m_ammoType : "";
        // Takes the first matching stack in inventory order, whereas Valheim tries the equipped
        // ammo first.
        var ammo = ammoType.Length == 0 ? null : character.GetInventory().GetAllItems().Find(i => i.m_shared.m_ammoType == ammoType && i != weapon);
        if (ammoType.Length > 0 && ammo == null)
        {
            character.Message(MessageHud.MessageType.Center, "$msg_outof " + ammoType);
            return false;
        }
        float stamina = GetAttackStamina(), eitr = GetAttackEitr(character, weapon), health = GetAttackHealth();
        if (!CanPay(stamina, eitr, health)) return false;
        if (!m_perBurstResourceUsage) Pay(stamina, eitr, health);
        if (ammo != null)
        {
            character.GetInventory().RemoveOneItem(ammo);
            if (ammo.m_shared.m_attack.m_attackProjectile) m_attackProjectile = ammo.m_shared.m_attack.m_attackProjectile;
        }
        var t = character.transform;
        m_startEffect.Create(t.position, t.rotation, t);
        m_triggerEffect.Create(t.position, t.rotation, t);
        if (m_spawnOnTrigger)
        {
            var spawned = Object.Instantiate(m_spawnOnTrigger, t.position, t.rotation);
            spawned.GetComponent<IProjectile>()?.Setup(character, Vector3.zero, -1f, CreateHitData(), weapon, null);
        }
        if (m_attackType == AttackType.Projectile || m_attackProjectile)
        {
            m_trailStartEffect.Create(t.position, t.rotation, t);
            m_burstsLeft = Mathf.Max(1, m_projectileBursts);
            NextBurst();
        }
        else DoMeleeAttack();
        return true;
    }

    private bool CanPay(float stamina, float eitr, float health)
    {
        string msg = stamina > 0f && !m_character.HaveStamina(stamina) ? "$msg_nostamina"
            : eitr > 0f && !m_character.HaveEitr(eitr) ? "$hud_eitrrequired"
            : health > 0f && m_attackHealthLowBlockUse && m_character.GetHealth() <= health ? "$msg_nohealth" : null;
        if (msg != null) m_character.Message(MessageHud.MessageType.Center, msg);
        return msg == null;
    }

    private void Pay(float stamina, float eitr, float health)
    {
        m_character.UseStamina(stamina);
        m_character.UseEitr(eitr);
        m_character.UseHealth(health);
    }

    public void Update(float dt)
    {
        m_time += dt;
        if (m_burstsLeft > 0 && (m_burstTimer -= dt) <= 0f) NextBurst();
    }

    public bool IsDone() => !m_character || m_character.IsDead() || (m_burstsLeft <= 0 && m_time >= c_minDuration);

    private void NextBurst()
    {
        m_burstsLeft--;
        m_burstTimer = m_burstInterval;
        if (m_perBurstResourceUsage)
        {
            float stamina = GetAttackStamina(), eitr = GetAttackEitr(m_character, m_weapon), health = GetAttackHealth();
            if (!CanPay(stamina, eitr, health)) { m_burstsLeft = 0; return; }
            Pay(stamina, eitr, health);
        }
        FireProjectileBurst();
    }

    private float SkillFactor() => m_weapon != null ? m_character.GetSkillFactor(m_weapon.m_shared.m_skillType) : 0f;
    public float GetAttackStamina() => m_attackStamina * (1f - SkillFactor() * 0.33f);
    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) =>
        m_attackEitr * (1f - (weapon != null && character ? character.GetSkillFactor(weapon.m_shared.m_skillType) : 0f) * 0.33f);
    public float GetAttackHealth() => (m_attackHealth + m_character.GetMaxHealth() * m_attackHealthPercentage / 100f) * (1f - SkillFactor() * 0.33f);

    private HitData CreateHitData()
    {
        var hit = new HitData { m_dodgeable = true, m_blockable = true, m_healthReturn = m_attackHealthReturnHit };
        if (m_weapon != null)
        {
            var s = m_weapon.m_shared;
            hit.m_damage = m_weapon.GetDamage();
            hit.m_pushForce = s.m_attackForce * m_forceMultiplier;
            hit.m_backstabBonus = s.m_backstabBonus;
            hit.m_skill = s.m_skillType;
            hit.m_itemLevel = (short)m_weapon.m_quality;
            hit.m_toolTier = (short)s.m_toolTier;
            if (s.m_attackStatusEffect && Random.value < s.m_attackStatusEffectChance) hit.m_statusEffectHash = s.m_attackStatusEffect.NameHash();
        }
        float max = Mathf.Max(1f, m_character.GetMaxHealth()), missing = max - m_character.GetHealth();
        float multiplier = m_damageMultiplier + m_damageMultiplierPerMissingHP * missing + m_damageMultiplierByTotalHealthMissing * missing / max;
        if (!m_character.IsPlayer()) multiplier *= 1f + (m_character.GetLevel() - 1) * 0.5f;
        hit.ApplyModifier(multiplier);
        hit.SetAttacker(m_character);
        return hit;
    }

    public void DoMeleeAttack()
    {
        if (!m_character) return;
        var t = m_character.transform;
        Vector3 origin = t.position + Vector3.up * m_attackHeight, forward = m_character.GetLookDir();
        forward.y = 0f;
        if (forward.sqrMagnitude < 1e-4f) forward = t.forward;
        var done = new HashSet<IDestructible>();
        foreach (var collider in Physics.OverlapSphere(origin, m_attackRange, Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            var target = collider.transform.IsChildOf(t) ? null : collider.GetComponentInParent<IDestructible>();
            if (target == null || !done.Add(target)) continue;
            Vector3 point = collider.ClosestPoint(origin), to = point - origin;
            to.y = 0f;
            if (to.sqrMagnitude > 0.01f && Vector3.Angle(forward, to) > m_attackAngle * 0.5f) continue;
            var character = target as Character;
            // A player's melee may also strike the Dvergr, who are neutral until hurt.
            if (character && (character.IsDead() || !(BaseAI.IsEnemy(m_character, character) || (m_character.IsPlayer() && character.m_faction == Character.Faction.Dverger)))) continue;
            var hit = CreateHitData();
            hit.m_point = point;
            hit.m_dir = forward.normalized;
            target.Damage(hit);
            if (m_weapon != null) m_weapon.m_shared.m_hitEffect.Create(point, Quaternion.identity);
            if (character && m_attackHealthReturnHit > 0f) m_character.Heal(m_attackHealthReturnHit);
            if (m_spawnOnHit && Random.value < m_spawnOnHitChance)
                Object.Instantiate(m_spawnOnHit, point, Quaternion.identity).GetComponent<IProjectile>()?.Setup(m_character, Vector3.zero, -1f, hit, m_weapon, null);
        }
        if (m_selfDamage > 0) m_character.UseHealth(m_selfDamage);
        if (done.Count > 0 && m_weapon != null) m_character.RaiseSkill(m_weapon.m_shared.m_skillType);
    }

    public void FireProjectileBurst()
    {
        if (!m_character || !m_attackProjectile) return;
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        float skill = SkillFactor(), spread = Mathf.Lerp(m_projectileAccuracyMin, m_projectileAccuracy, skill);
        m_burstEffect.Create(spawnPoint, Quaternion.LookRotation(aimDir));
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            Vector3 right = Vector3.Cross(Vector3.up, aimDir);
            if (right.sqrMagnitude < 1e-4f) right = m_character.transform.right;
            Vector3 dir = Quaternion.AngleAxis(Random.Range(-spread, spread), Vector3.up) * Quaternion.AngleAxis(Random.Range(-spread, spread) - m_launchAngle, right.normalized) * aimDir;
            float speed = m_randomVelocity ? Random.Range(m_projectileVelMin, m_projectileVel) : m_projectileVel;
            var go = Object.Instantiate(m_attackProjectile, spawnPoint, Quaternion.LookRotation(dir));
            var hit = CreateHitData();
            hit.m_point = spawnPoint;
            hit.m_dir = dir;
            hit.m_ranged = true;
            var projectile = go.GetComponent<Projectile>();
            if (projectile && m_spawnOnHit && Random.value < m_spawnOnHitChance) projectile.m_spawnOnHit = m_spawnOnHit;
            go.GetComponent<IProjectile>()?.Setup(m_character, dir * speed, -1f, hit, m_weapon, null);
        }
        if (m_weapon != null) m_character.RaiseSkill(m_weapon.m_shared.m_skillType);
    }

    public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        var t = m_character.transform;
        Vector3 look = m_character.GetLookDir(), eye = m_character.GetEyePoint();
        var joint = string.IsNullOrEmpty(m_attackOriginJoint) ? null : Find(t, m_attackOriginJoint);
        spawnPoint = joint ? joint.position : eye + look * 0.6f;
        if (m_useCharacterFacing)
        {
            aimDir = t.forward;
            if (m_useCharacterFacingYAim) aimDir.y = look.y;
            aimDir.Normalize();
            return;
        }
        Vector3 aimPoint = eye + look * 1000f;
        float best = float.MaxValue;
        foreach (var hit in Physics.RaycastAll(eye, look, 1000f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            if (hit.distance < best && !hit.collider.transform.IsChildOf(t)) { best = hit.distance; aimPoint = hit.point; }
        aimDir = (aimPoint - spawnPoint).sqrMagnitude > 1e-4f ? (aimPoint - spawnPoint).normalized : look;
    }

    private static Transform Find(Transform root, string name)
    {
        foreach (Transform child in root)
        {
            var found = child.name == name ? child : Find(child, name);
            if (found) return found;
        }
        return null;
    }
}
