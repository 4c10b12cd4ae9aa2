// Stand-in for Valheim's StatusEffect, SE_Stats and SE_Rested (plain: timers and stat modifiers, no visuals).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public bool m_hidden;
    public bool m_effectsOnlyOnPlayer;
    public float m_ttl;
    public float m_cooldown;
    protected Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();

    public virtual void Setup(Character character) => m_character = character;

    public virtual bool CanAdd(Character character) => true;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public void ResetTime() => m_time = 0f;
    public virtual void Stop() { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
    public virtual void ModifyMaxFallSpeed(float baseMaxFallSpeed, ref float maxFallSpeed) { }
}

public class SE_Stats : StatusEffect
{
    public float m_staminaRegenMultiplier = 1f;
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;
    public Skills.SkillType m_skillLevel2;
    public float m_skillLevelModifier2;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_addMaxCarryWeight;
    public float m_speedModifier;
    public float m_jumpStaminaUseModifier;
    public float m_maxMaxFallSpeed;
    public float m_fallDamageModifier;

    public override void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= m_staminaRegenMultiplier;
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed += baseSpeed * m_speedModifier;
    public override void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) => staminaUse += baseStaminaUse * m_jumpStaminaUseModifier;
    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) => modifiers.Apply(m_mods);
    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) => limit += m_addMaxCarryWeight;
    public override void ModifyFallDamage(float baseDamage, ref float damage) => damage += baseDamage * m_fallDamageModifier;

    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (m_skillLevel != Skills.SkillType.None && (m_skillLevel == skill || m_skillLevel == Skills.SkillType.All)) level += m_skillLevelModifier;
        if (m_skillLevel2 != Skills.SkillType.None && (m_skillLevel2 == skill || m_skillLevel2 == Skills.SkillType.All)) level += m_skillLevelModifier2;
    }

    public override void ModifyMaxFallSpeed(float baseMaxFallSpeed, ref float maxFallSpeed)
    {
        if (m_maxMaxFallSpeed > 0f && maxFallSpeed > m_maxMaxFallSpeed) maxFallSpeed = m_maxMaxFallSpeed;
    }
}

public class SE_Rested : SE_Stats
{
    public const float c_comfortRadius = 10f;

    /// <summary>
    /// This overload passes false for shelter, so it always returns 1 here; the game's version asks
    /// the player whether they are in shelter.
    /// </summary>
    public static int CalculateComfortLevel(Player player) => CalculateComfortLevel(false, player.transform.position);

    // Base 1; in shelter +1 and each comfort group's best piece within 10 m (a piece without group counts by its prefab name).
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int comfort = 1;
        if (!inShelter) return comfort;
        comfort++;
        comfort += Piece.s_allPieces.Where(p => p && p.m_comfort > 0 && Vector3.Distance(p.transform.position, position) <= c_comfortRadius)
            .GroupBy(p => p.m_comfortGroup != Piece.ComfortGroup.None ? p.m_comfortGroup.ToString() : Utils.GetPrefabName(p.gameObject))
            .Sum(g => g.Max(p => p.m_comfort));
        return comfort;
    }
}
