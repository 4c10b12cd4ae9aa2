// Stand-in for Valheim's Character and Faction (plain: health, damage through modifiers and armour, death, walking/flying on colliders, jump, attach).
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, Boss = 8, MistlandsMonsters, Dverger, PlayerSpawned }

    private static readonly List<Character> s_characters = new List<Character>();
    private static int s_groundMask, s_waterMask;
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss, m_dontHideBossHud, m_aiSkipTarget, m_aiCannotTargetOthers, m_hideHud, m_flying;
    public string m_bossEvent = "", m_defeatSetGlobalKey = "";
    public float m_health = 10f, m_regenAllHPTime = 3600f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_speed = 4f, m_runSpeed = 7f, m_flySlowSpeed = 5f, m_flyFastSpeed = 12f, m_jumpForce = 8f, m_jumpStaminaUsage = 10f;
    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected CapsuleCollider m_collider;
    protected BaseAI m_baseAI;
    private HitData m_lastHit;
    protected Vector3 m_moveDir, m_lookDir = Vector3.forward, m_currentVel;
    protected bool m_run, m_onGround, m_dead, m_tamed, m_attached;
    private int m_level = 1;
    private float m_maxHealth, m_hp, m_lastDamageTime = -999f, m_maxAirAltitude;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        m_lookDir = transform.forward;
        m_hp = m_maxHealth = m_health * m_level;
        m_maxAirAltitude = transform.position.y;
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected bool IsOwner() => !m_nview || m_nview.IsOwner();

    protected virtual void Update()
    {
        if (m_dead || !IsOwner()) return;
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        if (!IsPlayer() && m_regenAllHPTime > 0f && Time.time - m_lastDamageTime > 10f) Heal(m_maxHealth / m_regenAllHPTime * dt, false);
        CheckDeath();
    }

    protected virtual void FixedUpdate()
    {
        if (m_dead || !IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        if (m_attached)
        {
            if (m_attachPoint) transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
            m_currentVel = Vector3.zero;
            m_onGround = false;
            m_maxAirAltitude = transform.position.y;
            return;
        }
        float speed = GetMoveSpeed();
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        Vector3 move = m_moveDir * speed;
        if (m_flying) m_currentVel = move;
        else
        {
            m_currentVel = new Vector3(move.x, m_currentVel.y + Physics.gravity.y * dt, move.z);
            float maxFall = 20f;
            m_seman.ModifyMaxFallSpeed(20f, ref maxFall);
            if (m_currentVel.y < -maxFall) m_currentVel.y = -maxFall;
        }
        // The position is written to the transform directly and only ground below is probed, so
        // walls and ceilings do not stop movement, unlike Valheim, which moves a Rigidbody.
        Vector3 pos = transform.position + m_currentVel * dt;
        bool wasOnGround = m_onGround;
        m_onGround = false;
        if (m_currentVel.y <= 0f && GroundBelow(pos, 0.55f - m_currentVel.y * dt, out float ground))
        {
            pos.y = ground;
            if (!m_flying)
            {
                m_currentVel.y = 0f;
                m_onGround = true;
                if (!wasOnGround) Landed(m_maxAirAltitude - ground);
            }
        }
        if (m_onGround || m_flying || pos.y > m_maxAirAltitude) m_maxAirAltitude = pos.y;
        transform.position = pos;
    }

    private bool GroundBelow(Vector3 pos, float reach, out float y)
    {
        if (s_groundMask == 0) s_groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
        y = 0f;
        float best = float.MaxValue;
        foreach (var hit in Physics.RaycastAll(pos + Vector3.up * 0.5f, Vector3.down, reach, s_groundMask, QueryTriggerInteraction.Ignore))
            if (hit.distance < best && !hit.collider.transform.IsChildOf(transform)) { best = hit.distance; y = hit.point.y; }
        return best < float.MaxValue;
    }

    private void Landed(float height)
    {
        if (height <= 4f) return;
        float damage = Mathf.Clamp01((height - 4f) / 16f) * 100f;
        m_seman.ModifyFallDamage(damage, ref damage);
        if (damage > 0f) Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = damage }, m_point = transform.position, m_dir = Vector3.down });
    }

    protected virtual float GetMoveSpeed() => m_flying ? (m_run ? m_flyFastSpeed : m_flySlowSpeed) : m_run ? m_runSpeed : m_speed;

    public void Damage(HitData hit)
    {
        if (hit == null || (m_nview && !m_nview.IsValid())) return;
        // The handler runs locally instead of being sent to the owner, so on a peer that does not
        // own this character the owner check in RPC_Damage drops the hit, whereas Valheim routes
        // it over the network to the owner.
        RPC_Damage(ZNet.GetUID(), hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead || !IsOwner() || (hit.m_dodgeable && InDodge())) return;
        var attacker = hit.GetAttacker();
        var mods = GetDamageModifiers();
        hit.ApplyResistance(mods, out _);
        if (attacker && !attacker.IsPlayer()) hit.ApplyModifier(HitData.DamageModifiers.Multiplier(mods.m_nonPlayer));
        float armor = GetBodyArmor(), total = hit.GetTotalDamage();
        if (armor > 0f && total > 0f) hit.ApplyModifier((total < armor * 2f ? total * total / (armor * 4f) : total - armor) / total);
        m_lastHit = hit;
        float damage = hit.GetTotalDamage();
        if (damage > 0f)
        {
            m_hp = Mathf.Max(0f, m_hp - damage);
            m_lastDamageTime = Time.time;
        }
        if (hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel);
        if (m_baseAI) m_baseAI.OnDamaged(hit);
        CheckDeath();
    }

    private void CheckDeath()
    {
        if (!m_dead && m_hp <= 0f) OnDeath();
    }

    protected virtual void OnDeath()
    {
        m_dead = true;
        m_hp = 0f;
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey)) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        var drop = GetComponent<CharacterDrop>();
        if (drop) drop.OnDeath();
        if (!IsPlayer()) Destroy(gameObject);
    }

    protected virtual HitData.DamageModifiers GetDamageModifiers()
    {
        var mods = m_damageModifiers;
        m_seman.ModifyDamageMods(ref mods);
        return mods;
    }

    protected virtual float GetBodyArmor() => 0f;
    public virtual bool IsPlayer() => false;

    public float GetHealth() => m_hp;
    public float GetMaxHealth() => m_maxHealth;
    public void SetHealth(float health) => m_hp = Mathf.Clamp(health, 0f, m_maxHealth);

    public void SetMaxHealth(float health)
    {
        if (health > m_maxHealth) m_hp += health - m_maxHealth;
        m_maxHealth = health;
        m_hp = Mathf.Min(m_hp, health);
    }

    public void Heal(float hp, bool showText = true)
    {
        // showText is ignored here; Valheim shows a floating heal number when it is set.
        if (!m_dead && hp > 0f) m_hp = Mathf.Min(m_hp + hp, m_maxHealth);
    }

    public void UseHealth(float hp)
    {
        if (!m_dead && hp > 0f) m_hp = Mathf.Max(0f, m_hp - hp);
    }

    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        SetMaxHealth(m_health * level);
    }

    public bool IsDead() => m_dead;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public bool IsOnGround() => m_onGround;
    public bool IsAttached() => m_attached;

    public bool IsSwimming()
    {
        if (s_waterMask == 0) s_waterMask = LayerMask.GetMask("Water", "WaterVolume");
        return Physics.CheckSphere(transform.position + Vector3.up * 0.5f, 0.1f, s_waterMask, QueryTriggerInteraction.Collide);
    }

    public virtual bool InAttack() => false;
    public virtual bool InDodge() => false;
    public virtual bool IsEncumbered() => false;
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void UseEitr(float eitr) { }
    public virtual Skills GetSkills() => null;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);

    public float GetSkillFactor(Skills.SkillType skill)
    {
        var skills = GetSkills();
        return skills ? skills.GetSkillFactor(skill) : 0f;
    }

    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public CapsuleCollider GetCollider() => m_collider;
    public Vector3 GetCenterPoint() => m_collider ? m_collider.bounds.center : transform.position + Vector3.up;
    public Vector3 GetEyePoint() => m_collider ? GetCenterPoint() + Vector3.up * m_collider.bounds.extents.y * 0.8f : transform.position + Vector3.up * 1.6f;
    public Vector3 GetLookDir() => m_lookDir;
    public Vector3 GetVelocity() => m_currentVel;

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude < 1e-6f) return;
        m_lookDir = dir.normalized;
        var flat = new Vector3(dir.x, 0f, dir.z);
        if (flat.sqrMagnitude > 1e-6f && !m_attached) transform.rotation = Quaternion.LookRotation(flat.normalized);
    }

    public void SetMoveDir(Vector3 dir) => m_moveDir = Vector3.ClampMagnitude(dir, 1f);
    public void SetRun(bool run) => m_run = run;

    public void StopMovementXZ()
    {
        m_currentVel.x = 0f;
        m_currentVel.z = 0f;
    }

    public void ForceJump(Vector3 vel, bool effects = true)
    {
        m_currentVel = vel;
        m_onGround = false;
    }

    public void Jump(bool force = false)
    {
        if (m_dead || m_attached || m_flying || !(m_onGround || force) || IsEncumbered()) return;
        float stamina = m_jumpStaminaUsage;
        m_seman.ModifyJumpStaminaUsage(m_jumpStaminaUsage, ref stamina);
        if (!HaveStamina(stamina)) return;
        UseStamina(stamina);
        m_currentVel.y = m_jumpForce * (1f + GetSkillFactor(Skills.SkillType.Jump) * 0.4f);
        m_onGround = false;
        RaiseSkill(Skills.SkillType.Jump);
    }

    public virtual void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_moveDir = m_currentVel = Vector3.zero;
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        m_attached = false;
        if (m_attachPoint) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attachPoint = null;
        m_currentVel = Vector3.zero;
    }
}
