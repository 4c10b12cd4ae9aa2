/*
 * On Start, rewrites the projectile's original hit data in place through the reference returned by
 * FrostedRootProjectileState, so the change lands on the object the projectile holds. Damage comes
 * from the weapon when one is set, and otherwise from the existing hit data.
 */
using System.Linq;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    /// <summary>
    /// Converts the cloned root LOS shell into Eikthyr-style magical lightning.
    /// </summary>
    internal sealed class FrostedRootLightningDamage : MonoBehaviour
    {
        private void Start()
        {
            var projectile = GetComponent<Projectile>();
            var hitData = projectile ? FrostedRootProjectileState.HitData(projectile) : null;
            if (projectile == null || hitData == null) return;

            // The weapon's Frost becomes Lightning; its Pierce and Spirit
            // combine into Spirit.
            var weapon = FrostedRootProjectileState.Weapon(projectile);
            // Quality has a floor of 1, and defaults to 1 when there is no weapon.
            var itemLevel = weapon != null ? Mathf.Max(1, weapon.m_quality) : 1;
            var weaponDamage = weapon != null ? weapon.GetDamage() : hitData.m_damage;
            // Only lightning and spirit are set, so each other damage type becomes zero, and
            // negative sources clamp to 0. For example, frost 40, pierce 10 and spirit 5 give
            // lightning 40 and spirit 15.
            hitData.m_damage = new HitData.DamageTypes
            {
                m_lightning = Mathf.Max(0f, weaponDamage.m_frost),
                m_spirit = Mathf.Max(0f, weaponDamage.m_pierce) + Mathf.Max(0f, weaponDamage.m_spirit)
            };
            hitData.m_ranged = true;
            hitData.m_dodgeable = true;
            hitData.m_blockable = true;
            hitData.m_skill = Skills.SkillType.ElementalMagic;
            hitData.m_itemLevel = (short)itemLevel;
        }
    }
}
