// Stand-in for Valheim's Skills (plain: levels raised by use, status-effect level modifiers applied when read).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Skills : MonoBehaviour
{
    /// <summary>
    /// Only some of the game's skill types are listed; the game also has others, such as Knives,
    /// Spears and Swim.
    /// </summary>
    public enum SkillType
    {
        None = 0, Swords = 1, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Pickaxes = 12,
        Jump = 100, Sneak = 101, Run = 102, All = 999
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) => m_info = info;

        public float GetNextLevelRequirement() => Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;

        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            if (m_accumulator < GetNextLevelRequirement()) return false;
            m_level = Mathf.Min(100f, m_level + 1f);
            m_accumulator = 0f;
            return true;
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out var skill)) return skill;
        var def = m_skills.FirstOrDefault(d => d.m_skill == skillType) ?? new SkillDef { m_skill = skillType };
        return m_skillData[skillType] = new Skill(def);
    }

    public List<Skill> GetSkillList() => m_skillData.Values.ToList();

    public float GetSkillLevel(SkillType skillType)
    {
        float level = GetSkill(skillType).m_level;
        var character = GetComponent<Character>();
        if (character && character.GetSEMan() != null) character.GetSEMan().ModifySkillLevel(skillType, ref level);
        return level;
    }

    public float GetSkillFactor(SkillType skillType) => skillType == SkillType.None ? 0f : Mathf.Clamp01(GetSkillLevel(skillType) / 100f);

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        if (GetSkill(skillType).Raise(factor) && GetComponent<Character>() is Character c)
            c.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skillType.ToString().ToLowerInvariant() + ": " + (int)GetSkill(skillType).m_level);
    }
}
