// Stand-in for Valheim's SEMan: a character's status effects (clones added, timed out by Update, stat modifiers summed).
using System.Collections.Generic;
using UnityEngine;

public class SEMan
{
    public static int s_statusEffectWet = "Wet".GetStableHashCode();
    protected Character m_character;
    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    /// <summary>
    /// The ZNetView argument is dropped, so effects stay local to this object, while the game syncs
    /// a character's effects through its network view.
    /// </summary>
    public SEMan(Character character, ZNetView nview) => m_character = character;

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var effect = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return effect ? AddStatusEffect(effect, resetTime, itemLevel, skillLevel) : null;
    }

    /// <summary>
    /// itemLevel, skillLevel and variant are ignored here, whereas the game passes the levels on to
    /// the new clone.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        if (!statusEffect) return null;
        var existing = GetStatusEffect(statusEffect.NameHash());
        if (existing)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        if (!statusEffect.CanAdd(m_character)) return null;
        var clone = Object.Instantiate(statusEffect);
        clone.name = statusEffect.name;
        m_statusEffects.Add(clone);
        clone.Setup(m_character);
        return clone;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var effect = GetStatusEffect(nameHash);
        if (!effect) return false;
        effect.Stop();
        m_statusEffects.Remove(effect);
        return true;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash);

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se && se.NameHash() == nameHash);

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void Update(float dt)
    {
        foreach (var effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) RemoveStatusEffect(effect.NameHash(), true);
        }
    }

    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (var se in m_statusEffects) se.ModifyStaminaRegen(ref staminaMultiplier);
    }

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (var se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, m_character, dir);
        speed = Mathf.Max(0f, speed);
    }

    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (var se in m_statusEffects) se.ModifyJumpStaminaUsage(baseStaminaUse, ref staminaUse);
        if (minZero && staminaUse < 0f) staminaUse = 0f;
    }

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (var se in m_statusEffects) se.ModifySkillLevel(skill, ref level);
    }

    public void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        foreach (var se in m_statusEffects) se.ModifyDamageMods(ref modifiers);
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (var se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit);
    }

    public void ModifyFallDamage(float baseDamage, ref float damage)
    {
        foreach (var se in m_statusEffects) se.ModifyFallDamage(baseDamage, ref damage);
        if (damage < 0f) damage = 0f;
    }

    public void ModifyMaxFallSpeed(float baseMaxFallSpeed, ref float maxFallSpeed)
    {
        foreach (var se in m_statusEffects) se.ModifyMaxFallSpeed(baseMaxFallSpeed, ref maxFallSpeed);
    }
}
