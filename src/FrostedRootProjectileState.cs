/*
 * Reads four private fields of Valheim's Projectile through Harmony field-reference delegates
 * built once when the class initialises. The accessors return the stored references themselves, so
 * a caller that modifies the returned HitData changes the projectile's own object, as the
 * lightning damage component does. Callers that need independent data clone it first, as the
 * continuation and chain code do.
 */
using HarmonyLib;

namespace BELROLIA.RootboundWitch
{
    /// <summary>
    /// Small projectile accessors shared by the live Deep North staff attacks.
    /// </summary>
    internal static class FrostedRootProjectileState
    {
        /// <summary>
        /// The field names are string literals that are matched by reflection when this class
        /// initialises.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, Character> OwnerField =
            AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
        private static readonly AccessTools.FieldRef<Projectile, HitData> HitDataField =
            AccessTools.FieldRefAccess<Projectile, HitData>("m_originalHitData");
        private static readonly AccessTools.FieldRef<Projectile, ItemDrop.ItemData> WeaponField =
            AccessTools.FieldRefAccess<Projectile, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Projectile, ItemDrop.ItemData> AmmoField =
            AccessTools.FieldRefAccess<Projectile, ItemDrop.ItemData>("m_ammo");

        internal static Character Owner(Projectile projectile)
        {
            return OwnerField.Invoke(projectile);
        }

        internal static HitData HitData(Projectile projectile)
        {
            return HitDataField.Invoke(projectile);
        }

        internal static ItemDrop.ItemData Weapon(Projectile projectile)
        {
            return WeaponField.Invoke(projectile);
        }

        internal static ItemDrop.ItemData Ammo(Projectile projectile)
        {
            return AmmoField.Invoke(projectile);
        }
    }
}
