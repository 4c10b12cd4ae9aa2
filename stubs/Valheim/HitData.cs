// Stand-in for Valheim's HitData with DamageTypes and DamageModifiers (plain damage arithmetic).
using System;
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public float m_skillLevel;
    public short m_itemLevel;
    public float m_healthReturn;
    public Skills.SkillType m_skill;
    public Character m_attacker;

    public HitData Clone() => (HitData)MemberwiseClone();
    public void SetAttacker(Character attacker) => m_attacker = attacker;
    /// <summary>
    /// The attacker is kept as a Character reference and read back as is, giving null once that
    /// object is destroyed; Valheim's HitData stores the attacker's ZDOID and finds the object
    /// through ZNetScene.
    /// </summary>
    public Character GetAttacker() => m_attacker ? m_attacker : null;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
    public void ApplyResistance(DamageModifiers damageMods, out DamageModifier significantModifier) =>
        m_damage.ApplyResistance(damageMods, out significantModifier);

    [Flags]
    public enum DamageType { Blunt = 2, Slash = 4, Pierce = 8, Chop = 16, Pickaxe = 32, Fire = 64, Frost = 128, Lightning = 256, Poison = 512, Spirit = 1024 }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        // Each type is scaled by its modifier; the one that changed the most damage is reported.
        public void ApplyResistance(DamageModifiers mods, out DamageModifier significantModifier)
        {
            var best = (DamageModifier.Normal, 0f);
            m_blunt = Scale(m_blunt, mods.m_blunt, ref best); m_slash = Scale(m_slash, mods.m_slash, ref best);
            m_pierce = Scale(m_pierce, mods.m_pierce, ref best); m_chop = Scale(m_chop, mods.m_chop, ref best);
            m_pickaxe = Scale(m_pickaxe, mods.m_pickaxe, ref best); m_fire = Scale(m_fire, mods.m_fire, ref best);
            m_frost = Scale(m_frost, mods.m_frost, ref best); m_lightning = Scale(m_lightning, mods.m_lightning, ref best);
            m_poison = Scale(m_poison, mods.m_poison, ref best); m_spirit = Scale(m_spirit, mods.m_spirit, ref best);
            significantModifier = best.Item1;
        }

        private static float Scale(float value, DamageModifier mod, ref (DamageModifier, float) best)
        {
            float result = value * DamageModifiers.Multiplier(mod);
            if (Math.Abs(value - result) > best.Item2) best = (mod, Math.Abs(value - result));
            return result;
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit, m_nonPlayer;

        public static float Multiplier(DamageModifier mod) => mod switch
        {
            DamageModifier.Resistant => 0.5f, DamageModifier.VeryResistant => 0.25f, DamageModifier.SlightlyResistant => 0.75f,
            DamageModifier.Weak => 1.5f, DamageModifier.VeryWeak => 2f, DamageModifier.SlightlyWeak => 1.25f,
            DamageModifier.Immune or DamageModifier.Ignore => 0f, _ => 1f
        };

        // A pair replaces Normal; otherwise the more protective modifier wins, and Ignore is kept.
        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (var pair in modifiers)
            {
                var t = pair.m_type; var m = pair.m_modifier;
                if ((t & DamageType.Blunt) != 0) Better(ref m_blunt, m);
                if ((t & DamageType.Slash) != 0) Better(ref m_slash, m);
                if ((t & DamageType.Pierce) != 0) Better(ref m_pierce, m);
                if ((t & DamageType.Chop) != 0) Better(ref m_chop, m);
                if ((t & DamageType.Pickaxe) != 0) Better(ref m_pickaxe, m);
                if ((t & DamageType.Fire) != 0) Better(ref m_fire, m);
                if ((t & DamageType.Frost) != 0) Better(ref m_frost, m);
                if ((t & DamageType.Lightning) != 0) Better(ref m_lightning, m);
                if ((t & DamageType.Poison) != 0) Better(ref m_poison, m);
                if ((t & DamageType.Spirit) != 0) Better(ref m_spirit, m);
            }
        }

        private static void Better(ref DamageModifier current, DamageModifier mod)
        {
            if (current == DamageModifier.Ignore) return;
            if (current == DamageModifier.Normal || Multiplier(mod) < Multiplier(current)) current = mod;
        }
    }
}
