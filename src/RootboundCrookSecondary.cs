/*
 * Adds an area rooting cast to the Crook weapons and a single mid-air jump for full-set wearers,
 * both hooked in through Harmony prefixes. Register must run before any cast: it creates the
 * shared ensnare status effect once and builds two inactive cosmetic templates from a harvested
 * root visual. BuildAttack supplies the zero-damage attack shell for the secondary. When the
 * FireProjectileBurst prefix sees that attack, Cast picks a center, spawns the matching cosmetic,
 * and ensnares and optionally damages enemies in range. The Character.Jump prefix hands airborne
 * jumps to TryConsume, which sets a spent flag; UpdateGroundState clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    /// <summary>
    /// Secondary cast of the Crook: Rootbound Crook places a poisonous root field at the
    /// aimed point, Frosted Root places a freezing field around the caster. Both briefly
    /// root enemies in place.
    /// </summary>
    internal static class RootboundCrookSecondary
    {
        /// <summary>
        /// Unity object name given to the ensnare effect when Register creates it.
        /// </summary>
        private const string EnsnareEffectName = "SE_RootboundEnsnared";
        /// <summary>
        /// FieldRef delegates read the game's non-public fields directly; IsSecondary is what
        /// separates a secondary cast from a primary one in IsOurSecondary.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Humanoid, bool> IsSecondary =
            AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");

        /// <summary>
        /// Created on the first Register call and shared by every Cast, which passes it straight to
        /// AddStatusEffect.
        /// </summary>
        private static StatusEffect _ensnare;
        /// <summary>
        /// Inactive templates built by Register. Either may be null when no source visual is found,
        /// and Cast then skips the cosmetic.
        /// </summary>
        private static GameObject _rootVisual;
        private static GameObject _frostVisual;

        /// <summary>
        /// The source attack is chosen in this order: the BDS_DvergerStaffIce item's secondary
        /// attack, then the root spell's secondary attack if it has a projectile, then the root
        /// spell's primary attack. It throws only when all three are missing.
        /// </summary>
        internal static Attack BuildAttack(ItemDrop.ItemData.SharedData rootSpell)
        {
            Attack projectile = null;
            GameObject frost = RootboundContent.FindPrefab("BDS_DvergerStaffIce");
            ItemDrop frostItem = frost ? frost.GetComponent<ItemDrop>() : null;
            if (frostItem != null)
                projectile = frostItem.m_itemData.m_shared.m_secondaryAttack;
            // The implicit Unity bool check on m_attackProjectile sends a missing secondary, or
            // one without a projectile, to m_attack.
            projectile = projectile ?? (rootSpell.m_secondaryAttack?.m_attackProjectile ? rootSpell.m_secondaryAttack : rootSpell.m_attack);
            if (projectile == null)
                throw new InvalidOperationException("No projectile attack exists from which to build the Crook's secondary cast.");

            Attack attack = projectile.Clone();
            // Takes the root spell's start, trigger, burst and trail effects. The eitr cost is
            // floored at 20, so a spell costing 12 gives 20 and one costing 30 keeps 30.
            if (rootSpell.m_attack != null)
            {
                attack.m_startEffect = rootSpell.m_attack.m_startEffect;
                attack.m_triggerEffect = rootSpell.m_attack.m_triggerEffect;
                attack.m_burstEffect = rootSpell.m_attack.m_burstEffect;
                attack.m_trailStartEffect = rootSpell.m_attack.m_trailStartEffect;
                attack.m_attackEitr = Mathf.Max(20f, rootSpell.m_attack.m_attackEitr);
            }

            // One projectile in one burst with zero damage and force multipliers, so the harm of
            // the cast comes from Cast's area pass.
            attack.m_projectiles = 1;
            attack.m_projectileBursts = 1;
            attack.m_damageMultiplier = 0f;
            attack.m_forceMultiplier = 0f;
            return attack;
        }

        /// <summary>
        /// Only the first call creates and registers the status effect, so repeat calls add no
        /// duplicate. Both visual templates are rebuilt on every call.
        /// </summary>
        internal static void Register(GameObject rootSpellPrefab)
        {
            if (_ensnare == null)
            {
                var effect = ScriptableObject.CreateInstance<RootboundEnsnareStatusEffect>();
                effect.name = EnsnareEffectName;
                effect.m_name = "$se_rootbound_ensnared";
                effect.m_tooltip = "$se_rootbound_ensnared_tooltip";
                // Duration is floored at 0.25 s: a configured 0.1 gives 0.25, and 3 stays 3.
                effect.m_ttl = Mathf.Max(0.25f, RootboundWitchPlugin.CrookSecondaryEnsnareSeconds.Value);
                // Works alongside the per-frame movement stop in RootboundEnsnareStatusEffect.
                effect.m_speedModifier = -1f;
                // rootSpellPrefab must carry an ItemDrop for its icon to be read.
                effect.m_icon = rootSpellPrefab.GetComponent<ItemDrop>().m_itemData.GetIcon();
                effect.m_hidden = false;
                effect.m_effectsOnlyOnPlayer = false;
                Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(effect, false));
                _ensnare = effect;
            }

            _rootVisual = BuildRootVisual(rootSpellPrefab, false);
            _frostVisual = BuildRootVisual(rootSpellPrefab, true);
        }

        /// <summary>
        /// Returns true only when the weapon passes RootboundState.HasPrefab for RootboundCrook, a
        /// character is set, and that character's current attack is flagged secondary. A null
        /// attack gives false.
        /// </summary>
        internal static bool IsOurSecondary(Attack attack)
        {
            if (attack == null) return false;
            ItemDrop.ItemData item = AttackWeapon.Invoke(attack);
            Humanoid character = AttackCharacter.Invoke(attack);
            return RootboundState.HasPrefab(item, "RootboundCrook")
                && character != null
                && IsSecondary.Invoke(character);
        }

        /// <summary>
        /// Only player casters holding a weapon act. Plain Crook uses the aimed ground point and
        /// poison damage. Frosted Root centers on the caster's feet and uses the weapon's frost
        /// damage.
        /// </summary>
        internal static void Cast(Attack attack)
        {
            var caster = AttackCharacter.Invoke(attack) as Player;
            ItemDrop.ItemData wand = AttackWeapon.Invoke(attack);
            if (caster == null || wand == null) return;

            bool frosted = RootboundState.HasPrefab(wand, "FrostedRoot");
            Vector3 center = frosted
                ? caster.transform.position + Vector3.up * 0.05f
                : FindTargetPoint(caster);
            // Radius is at least 1 m, so a configured 0.5 becomes 1.
            float radius = Mathf.Max(1f, RootboundWitchPlugin.CrookSecondaryRadius.Value);
            HitData.DamageTypes effectDamage = wand.GetDamage();
            // Example: 60 poison with a multiplier of 1.5 gives 90. A negative multiplier or
            // negative damage clamps to 0, which leaves ensnare only.
            float damage = frosted
                ? Mathf.Max(0f, effectDamage.m_frost)
                : Mathf.Max(0f, effectDamage.m_poison) * Mathf.Max(0f, RootboundWitchPlugin.CrookSecondaryPoisonMultiplier.Value);
            GameObject visual = frosted ? _frostVisual : _rootVisual;
            if (visual)
            {
                GameObject field = UnityEngine.Object.Instantiate(visual, center, Quaternion.identity);
                // Scale is radius / 6, clamped to 0.65–2. A radius of 6 gives 1, a radius of 3
                // gives 0.5, raised to 0.65, and a radius of 15 gives 2.5, capped at 2.
                field.transform.localScale = Vector3.one * Mathf.Clamp(radius / 6f, 0.65f, 2f);
                // The template is inactive, so the copy must be activated. Activation fires
                // RootboundVisualExpiry.OnEnable, which starts its lifetime.
                field.SetActive(true);
            }

            // Iterates a ToArray snapshot, so changes to the character list during Damage calls do
            // not disturb the loop.
            foreach (Character character in Character.GetAllCharacters().ToArray())
            {
                if (character == null || character == caster || character.IsDead())
                    continue;
                // Distance is measured in 3D from each target's center point. A target 3 m above
                // the center of a 2 m field is left out.
                if (Vector3.Distance(character.GetCenterPoint(), center) > radius)
                    continue;
                if (!BaseAI.IsEnemy(caster, character))
                    continue;

                // The ensnare is applied before the damage check, so zero-damage casts still root.
                character.GetSEMan().AddStatusEffect(_ensnare, true);
                if (damage <= 0f)
                    continue;

                // The hit cannot be dodged or blocked, carries no push or stagger, uses a neutral
                // backstab bonus, and takes its skill and item level from the wand.
                var hit = new HitData
                {
                    m_damage = frosted ? new HitData.DamageTypes { m_frost = damage } : new HitData.DamageTypes { m_poison = damage },
                    m_dodgeable = false,
                    m_blockable = false,
                    m_ranged = true,
                    m_point = character.GetCenterPoint(),
                    m_dir = Vector3.zero,
                    m_pushForce = 0f,
                    m_backstabBonus = 1f,
                    m_staggerMultiplier = 0f,
                    m_skill = wand.m_shared.m_skillType,
                    m_itemLevel = (short)wand.m_quality
                };
                // Credits the caster as the attacker of the hit.
                hit.SetAttacker(caster);
                character.Damage(hit);
            }
        }

        /// <summary>
        /// Casts a ray up to 16 m along the look direction, falling back to a point 9 m ahead on a
        /// miss. It then drops that point onto whatever lies between 5 m above and 7 m below it,
        /// lifted by 0.05 m. With no ground found, the point stays in the air.
        /// </summary>
        private static Vector3 FindTargetPoint(Player caster)
        {
            Vector3 eye = caster.GetEyePoint();
            Vector3 look = caster.GetLookDir().normalized;
            Vector3 point = Physics.Raycast(eye, look, out var aimHit, 16f, ~0, QueryTriggerInteraction.Ignore)
                ? aimHit.point
                : eye + look * 9f;
            if (Physics.Raycast(point + Vector3.up * 5f, Vector3.down, out var ground, 12f, ~0, QueryTriggerInteraction.Ignore))
                point = ground.point + Vector3.up * 0.05f;
            return point;
        }

        /// <summary>
        /// Candidates are collected from the root spell and two items found by name token. The
        /// first candidate with any particle system or renderer, including inactive children, is
        /// copied.
        /// </summary>
        private static GameObject BuildRootVisual(GameObject rootSpellPrefab, bool frosted)
        {
            var candidates = new List<GameObject>();
            AddAttackVisuals(rootSpellPrefab, candidates);
            AddAttackVisuals(FindItemByToken("$item_crossbow_ripper_nature"), candidates);
            AddAttackVisuals(FindItemByToken("$item_spear_splitner_nature"), candidates);

            // Order matters here, because the first candidate that can draw anything wins.
            GameObject source = candidates.FirstOrDefault(candidate =>
                candidate &&
                (candidate.GetComponentsInChildren<ParticleSystem>(true).Length > 0
                 || candidate.GetComponentsInChildren<Renderer>(true).Length > 0));
            if (!source)
            {
                RootboundWitchPlugin.Log.LogWarning("No jade/primal root visual prefab was found; secondary mechanics remain active without the field cosmetic.");
                return null;
            }

            GameObject visual = UnityEngine.Object.Instantiate(source);
            visual.name = frosted ? "FrostedRoot_FreezingFieldVisual" : "RootboundCrook_RootFieldVisual";
            // Deactivated at once, so the template itself never shows or runs.
            visual.SetActive(false);
            // Collisions, physics, area damage, projectile motion and network sync parts are
            // stripped, leaving a purely cosmetic copy. DestroyImmediate removes them before the
            // template is returned, not at frame end.
            foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
            foreach (Rigidbody body in visual.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(body);
            foreach (Aoe field in visual.GetComponentsInChildren<Aoe>(true))
                UnityEngine.Object.DestroyImmediate(field);
            foreach (Projectile projectile in visual.GetComponentsInChildren<Projectile>(true))
                UnityEngine.Object.DestroyImmediate(projectile);
            foreach (ZNetView view in visual.GetComponentsInChildren<ZNetView>(true))
                UnityEngine.Object.DestroyImmediate(view);
            foreach (ZSyncTransform transform in visual.GetComponentsInChildren<ZSyncTransform>(true))
                UnityEngine.Object.DestroyImmediate(transform);
            if (frosted)
                RecolourFrost(visual);
            else
                DraugrRotVisuals.Recolour(visual, false);
            // The expiry component rides on the template, so every spawned copy carries it.
            // OnEnable only runs once Cast activates a copy.
            visual.AddComponent<RootboundVisualExpiry>();
            // Keeps the template alive across scene loads, because Cast clones it for the rest of
            // the session.
            UnityEngine.Object.DontDestroyOnLoad(visual);
            RootboundWitchPlugin.Log.LogInfo((frosted ? "Frosted Root freezing" : "Crook poison")
                + " field visual harvested from " + source.name + ".");
            return visual;
        }

        /// <summary>
        /// Each renderer gets fresh material copies, so the shared materials of the source prefab
        /// keep their colours. Null material slots stay null.
        /// </summary>
        private static void RecolourFrost(GameObject visual)
        {
            Color frost = new Color(0.72f, 0.88f, 1f, 0.72f);
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                Material[] original = renderer.sharedMaterials;
                var tinted = new Material[original.Length];
                for (int i = 0; i < original.Length; i++)
                {
                    if (!original[i]) continue;
                    var material = new Material(original[i]) { name = original[i].name + "_FrostField" };
                    // Only the colour properties the shader actually has are set, so materials
                    // without them pass through unchanged.
                    if (material.HasProperty("_Color")) material.SetColor("_Color", frost);
                    if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", frost);
                    if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", frost);
                    if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", new Color(0.18f, 0.34f, 0.48f, 1f));
                    tinted[i] = material;
                }
                renderer.sharedMaterials = tinted;
            }
            // Particle start colour and light colour are tinted separately, since these do not
            // come from materials.
            foreach (ParticleSystem particles in visual.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particles.main;
                main.startColor = frost;
            }
            foreach (Light light in visual.GetComponentsInChildren<Light>(true))
                light.color = new Color(0.48f, 0.72f, 1f, 1f);
        }

        /// <summary>
        /// Reads both attacks of an item prefab. A missing prefab, or one without an ItemDrop, adds
        /// nothing.
        /// </summary>
        private static void AddAttackVisuals(GameObject itemPrefab, List<GameObject> candidates)
        {
            ItemDrop item = itemPrefab ? itemPrefab.GetComponent<ItemDrop>() : null;
            if (item == null) return;
            AddAttackVisuals(item.m_itemData.m_shared.m_attack, candidates);
            AddAttackVisuals(item.m_itemData.m_shared.m_secondaryAttack, candidates);
        }

        /// <summary>
        /// Trigger and hit spawns are appended, while a projectile's own hit spawn is inserted at
        /// the front. The last such spawn inserted ranks first: if the spell and the third item
        /// both have one, the third item's wins.
        /// </summary>
        private static void AddAttackVisuals(Attack attack, List<GameObject> candidates)
        {
            if (attack == null) return;
            if (attack.m_spawnOnTrigger) candidates.Add(attack.m_spawnOnTrigger);
            if (attack.m_spawnOnHit) candidates.Add(attack.m_spawnOnHit);
            if (attack.m_attackProjectile)
            {
                Projectile projectile = attack.m_attackProjectile.GetComponent<Projectile>();
                if (projectile != null && projectile.m_spawnOnHit)
                    candidates.Insert(0, projectile.m_spawnOnHit);
                candidates.Add(attack.m_attackProjectile);
            }
        }

        /// <summary>
        /// Matches an item's shared m_name against the token, ignoring case, and takes the first
        /// match. Returns null before ObjectDB exists or when nothing matches.
        /// </summary>
        private static GameObject FindItemByToken(string token)
        {
            if (ObjectDB.instance == null) return null;
            return ObjectDB.instance.m_items.FirstOrDefault(item =>
            {
                ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
                return drop != null && string.Equals(drop.m_itemData.m_shared.m_name, token, StringComparison.OrdinalIgnoreCase);
            });
        }
    }

    /// <summary>
    /// The base update runs first, keeping SE_Stats behaviour. Each update then zeroes the target's
    /// move direction, running and horizontal movement, and stops its AI movement. Dead or missing
    /// targets are skipped.
    /// </summary>
    internal sealed class RootboundEnsnareStatusEffect : SE_Stats
    {
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (m_character == null || m_character.IsDead()) return;
            m_character.SetMoveDir(Vector3.zero);
            m_character.SetRun(false);
            m_character.StopMovementXZ();
            BaseAI ai = m_character.GetComponent<BaseAI>();
            if (ai != null) ai.StopMoving();
        }
    }

    /// <summary>Destroys a spawned field cosmetic once the ensnare duration has passed.</summary>
    internal sealed class RootboundVisualExpiry : MonoBehaviour
    {
        private float _expiresAt;

        private void OnEnable()
        {
            // Lifetime is floored at 1 s, unlike the effect's 0.25 s floor. A configured 0.5
            // therefore roots for 0.5 s but shows the field for 1 s.
            _expiresAt = Time.time + Mathf.Max(1f, RootboundWitchPlugin.CrookSecondaryEnsnareSeconds.Value);
        }

        private void Update()
        {
            // Checked every frame, and Destroy removes the object at the end of that frame.
            if (Time.time >= _expiresAt)
                UnityEngine.Object.Destroy(gameObject);
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
    internal static class RootboundCrookSecondaryPatch
    {
        /// <summary>
        /// The checks run in a fixed order and the first match decides. Returning false skips the
        /// original FireProjectileBurst, while true lets it fire.
        /// </summary>
        private static bool Prefix(Attack __instance)
        {
            if (__instance.IsNorthernVengeanceShieldAttack())
            {
                __instance.PrepareNorthernVengeanceShieldAttack();
                return true;
            }
            if (RootboundCharterAbomination.IsOurAttack(__instance))
            {
                RootboundCharterAbomination.Use(__instance);
                return false;
            }
            if (RootboundKvasturScroll.IsOurAttack(__instance))
            {
                RootboundKvasturScroll.Use(__instance);
                return false;
            }
            if (RootboundModerCompanion.IsOurAttack(__instance))
            {
                RootboundModerCompanion.Use(__instance);
                return false;
            }
            if (RootboundGreydwarfWarbandScroll.IsOurAttack(__instance))
                return RootboundGreydwarfWarbandScroll.HandleAttack(__instance);
            if (RootboundGjallAerostat.IsOurAttack(__instance))
            {
                RootboundGjallAerostat.Use(__instance);
                return false;
            }
            if (RootboundMorgenCompanion.IsOurAttack(__instance))
            {
                RootboundMorgenCompanion.Use(__instance);
                return false;
            }
            // Cast does not return here, so the later checks still run, and unless one of them
            // matches, the original method fires this attack as well.
            if (RootboundCrookSecondary.IsOurSecondary(__instance))
                RootboundCrookSecondary.Cast(__instance);
            if (CrookboundRootStaff.IsOurSecondary(__instance))
            {
                CrookboundRootStaff.CastField(__instance);
                return false;
            }
            if (__instance.IsVanillaAttack())
            {
                __instance.PrepareVanillaSpawn();
                return true;
            }
            if (__instance.IsSoulAttack())
                return __instance.PrepareSoulSpawn();
            if (RootboundMushroomStaff.IsOurAttack(__instance))
            {
                RootboundMushroomStaff.Use(__instance);
                return false;
            }
            if (TearboundTrollstav.IsOurAttack(__instance))
                return TearboundTrollstav.HandleAttack(__instance);
            // Attacks that are not Draconic return true. Draconic attacks let HandleAttack decide.
            return !DraconicCrook.IsOurAttack(__instance) || DraconicCrook.HandleAttack(__instance);
        }
    }

    internal static class RootboundDoubleJump
    {
        /// <summary>
        /// A single static flag, so only one air jump can be held at a time.
        /// </summary>
        private static bool _spent;

        /// <summary>
        /// Clears the flag when there is no player, the full set is not worn, or the player is
        /// grounded, so each landing restores the air jump.
        /// </summary>
        internal static void UpdateGroundState(Player player)
        {
            if (player == null || !RootboundState.IsFullSet(player) || player.IsOnGround())
                _spent = false;
        }

        internal static bool TryConsume(Player player)
        {
            // Only the local player, airborne and in full set, may jump. Death, encumbrance,
            // dodging, swimming or an active grapple block it, as does a jump already spent.
            if (player == null || player != Player.m_localPlayer || _spent ||
                !RootboundState.IsFullSet(player) || player.IsOnGround() || player.IsDead() ||
                player.IsEncumbered() || player.InDodge() || player.IsSwimming() ||
                GrapplingPoint.m_localGrappler)
                return false;

            // The base jump stamina passes through status effect modifiers before the stamina
            // check.
            float stamina = player.m_jumpStaminaUsage;
            player.GetSEMan().ModifyJumpStaminaUsage(player.m_jumpStaminaUsage, ref stamina);
            if (!player.HaveStamina(stamina))
                return false;

            player.UseStamina(stamina);
            // With a jump skill factor of 0.5, the multiplier is 1.2, so force is 1.2 ×
            // m_jumpForce.
            float jump = 1f + player.GetSkillFactor(Skills.SkillType.Jump) * 0.4f;
            float force = player.m_jumpForce * jump;
            Vector3 velocity = player.GetVelocity();
            // Keeps the current upward speed if it already exceeds the jump force, so the jump
            // never slows a faster rise.
            velocity.y = Mathf.Max(velocity.y, force);
            player.ForceJump(velocity);
            _spent = true;
            return true;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Jump))]
    internal static class RootboundDoubleJumpPatch
    {
        /// <summary>
        /// A false return from a Harmony prefix skips the original. When an air jump is spent,
        /// Character.Jump does not run; otherwise it runs normally.
        /// </summary>
        private static bool Prefix(Character __instance) =>
            !RootboundDoubleJump.TryConsume(__instance as Player);
    }
}
