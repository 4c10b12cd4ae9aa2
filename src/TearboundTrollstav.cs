/*
 * Builds a staff item whose primary attack fires a cloned magic-ball projectile and whose
 * secondary places a cloned meteor delivery that spawns an enemy-only impact instead of a
 * creature. Register finds source prefabs in the live prefab table, clones and edits them through
 * Jotunn's PrefabManager, derives both Attack objects from cloned source attacks, and then adds
 * the item and its recipe. Register has to run before HandleAttack, because HandleAttack's
 * secondary path reads the delivery prefab that Register stores in a static field. The remaining
 * builders, coroutines and register helpers produce red lightning, Yagluth beam and meteor
 * projectiles, a tamed troll, and generic rewritten delivery graphs. A static execution-target
 * field is set around each Damage call in DamageStrike, so IsAuthorizedExecutionTarget answers
 * true only inside that window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    /// <summary>
    /// Charred Root: a Hexen magic-ball primary and an empty Trollstav
    /// delivery-meteor secondary. It is registered under the historical
    /// TearboundTrollstav prefab so existing items continue to work.
    /// </summary>
    internal static class TearboundTrollstav
    {
        /// <summary>
        /// Names given to the cloned prefabs. DeliveryPrefix is joined with the caller's identity
        /// in BuildNativeDelivery, so each identity produces a distinct root prefab name.
        /// </summary>
        private const string LightningPrefab = "TearboundTrollstav_RedObliteratorLightning";
        private const string TrollPrefab     = "TearboundTrollstav_FriendlyTroll";
        private const string DeliveryPrefix  = "TearboundTrollstav_Delivery_";
        private const string HexenBallPrefab = "CharredRoot_HexenMagicBall";
        private const string EmptyImpactPrefab = "CharredRoot_EmptyTrollMeteorImpact";
        private const string EmptyDeliveryPrefab = "CharredRoot_EmptyTrollMeteorDelivery";

        /// <summary>
        /// Instantiated by SpawnLightning, which does nothing while this is null. Register resets
        /// it to null.
        /// </summary>
        private static GameObject _lightning;
        /// <summary>
        /// Read by BuildFireblastAttack as its projectile at the moment it is called. Register
        /// resets it to null.
        /// </summary>
        private static GameObject _yagluthBeam;
        /// <summary>
        /// Each soft reference is overwritten per candidate by its Load method. Once an asset
        /// resolves, HoldReference is called on it so the loaded asset stays held.
        /// </summary>
        private static SoftReferenceableAssets.SoftReference<GameObject> _yagluthBeamReference;
        private static SoftReferenceableAssets.SoftReference<GameObject> _obliteratorLightningReference;
        private static SoftReferenceableAssets.SoftReference<GameObject> _yagluthMeteorReference;
        /// <summary>
        /// Instantiated per meteor by CastMeteorStorm, which stops as soon as this is unset.
        /// Register resets it to null.
        /// </summary>
        private static GameObject _yagluthMeteor;
        private static GameObject _hexenBall;
        private static GameObject _emptyMeteorDelivery;
        private static SoftReferenceableAssets.SoftReference<GameObject> _hexenBallReference;
        /// <summary>
        /// The character currently allowed through IsAuthorizedExecutionTarget. DamageStrike
        /// assigns it just before a Damage call and clears it in a finally block, so it is non-null
        /// only during that call or between outside Authorize and Clear calls.
        /// </summary>
        private static Character _authorizedExecutionTarget;

        /// <summary>
        /// Harmony field references that read private fields by name. They give the attacking
        /// humanoid and the weapon of an Attack, and whether a humanoid's current attack is the
        /// secondary one.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Humanoid, bool> IsSecondary =
            AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");

        /// <summary>
        /// A null target never matches. While no target is authorised, the field is null, so every
        /// call returns false.
        /// </summary>
        internal static bool IsAuthorizedExecutionTarget(Character target)
        {
            return target != null && target == _authorizedExecutionTarget;
        }

        /// <summary>
        /// AuthorizeExecutionTarget and ClearExecutionTarget let other code open and close the same
        /// window that DamageStrike sets around its own Damage calls.
        /// </summary>
        internal static void AuthorizeExecutionTarget(Character target)
        {
            _authorizedExecutionTarget = target;
        }

        internal static void ClearExecutionTarget()
        {
            _authorizedExecutionTarget = null;
        }

        /// <summary>
        /// Any failure to resolve a required prefab throws, which aborts the whole registration.
        /// The delivery and ball prefabs are built before the attacks, because the attack builders
        /// read the static fields these steps fill.
        /// </summary>
        internal static void Register()
        {
            _lightning = null;
            // Uses BMP_SurtlingStaff when that prefab exists and otherwise StaffFireball. Require
            // throws if the chosen prefab is missing, and this item's primary attack is cloned
            // from it.
            GameObject baseItem = Require(
                RootboundContent.FindPrefab("BMP_SurtlingStaff") ? "BMP_SurtlingStaff" : "StaffFireball");
            GameObject bodySource = RootboundContent.FindPrefab("BDS_DvergerStaffFire");
            // A missing body source, or one without an ItemDrop, falls back to the base staff.
            // This changes only the visual body, not the attacks.
            if (!bodySource || bodySource.GetComponent<ItemDrop>() == null)
            {
                bodySource = baseItem;
                RootboundWitchPlugin.Log.LogWarning("Charred Root could not resolve BDS_DvergerStaffFire; using its isolated player-staff fallback visual.");
            }
            ItemDrop.ItemData.SharedData baseData = baseItem.GetComponent<ItemDrop>().m_itemData.m_shared;
            // BuildHexenMagicBallAttack clones this attack, so a staff without a primary attack
            // cannot be used.
            if (baseData.m_attack == null)
            {
                throw new InvalidOperationException("Charred Root requires the live Trollstav presentation and a player staff-cast architecture.");
            }

            _yagluthBeam = null;
            _yagluthMeteor = null;
            _hexenBall = RegisterHexenMagicBall();
            _emptyMeteorDelivery = RegisterEmptyTrollMeteorDelivery();
            ReclaimedStaffVisual.SourceVisualSnapshot restoreSource =
                ReclaimedStaffVisual.CaptureSource(bodySource);
            CustomItem item = new CustomItem(
                ReclaimedStaffVisual.CreateIsolatedItemPrefab(bodySource, "TearboundTrollstav"), true);
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name        = "$item_tearbound_trollstav";
            shared.m_description = "$item_tearbound_trollstav_desc";
            // A maximum quality of 4 matches the 1..4 clamps used in TearboundDamagePacket and
            // CharredMeteorDamagePacket.
            shared.m_maxQuality  = 4;
            shared.m_skillType   = Skills.SkillType.ElementalMagic;
            shared.m_attack = BuildHexenMagicBallAttack(baseData.m_attack);
            shared.m_secondaryAttack = BuildEmptyTrollMeteorAttack();
            // Fire damage comes from config and is clamped to zero or more.
            // CharredMeteorDamagePacket later reads these damages through GetDamage and doubles
            // them.
            shared.m_damages = new HitData.DamageTypes { m_chop = 20f, m_fire = Mathf.Max(0f, RootboundWitchPlugin.CharredHexenFireDamage.Value), m_lightning = 110f, m_spirit = 15f };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_chop = 10f, m_fire = 10f, m_lightning = 10f, m_spirit = 10f };
            shared.m_attackForce = 45f;
            shared.m_backstabBonus = 1f;
            // Clears any on-hit status effect inherited from the cloned body, so hits with this
            // item apply none.
            shared.m_attackStatusEffect = null;
            shared.m_attackStatusEffectChance = 0f;
            TearboundTrollstavVisual.ApplyDeadDvergerVisual(item.ItemPrefab);
            RootboundStaffIcons.Apply(shared, RootboundStaffIcon.TearboundTrollstav);
            restoreSource.Restore("Charred Root");
            ItemManager.Instance.AddItem(item);
            // AddRecipe throws if an ingredient or the crafting station is missing, or if Jotunn
            // rejects the recipe. By then the item has already been added.
            AddRecipe(item.ItemDrop);
            // The log names the body by checking whether the dverger source was actually resolved
            // or the fallback staff was used.
            RootboundWitchPlugin.Log.LogInfo("Charred Root registered under its save-compatible TearboundTrollstav prefab with " +
                (bodySource.name == "BDS_DvergerStaffFire"
                    ? "the isolated, deadened Dverger fire-staff body"
                    : "an isolated, deadened fallback staff body") +
                ": Hexen magic-ball primary and a summon-free Trollstav delivery-meteor secondary.");
        }

        /// <summary>
        /// Matches by the weapon's prefab name. A null attack is never ours.
        /// </summary>
        internal static bool IsOurAttack(Attack attack)
        {
            return attack != null && RootboundState.HasPrefab(AttackWeapon(attack), "TearboundTrollstav");
        }

        /// <summary>
        /// Clones the live Trollstav projectile graph under the name DeliveryPrefix + identity and
        /// redirects every SpawnAbility it reaches to spawnPrefab, capped by maximumLiving. It
        /// throws on a null prefab, a missing source projectile, or a graph with nothing to
        /// rewrite.
        /// </summary>
        internal static GameObject BuildNativeDelivery(GameObject spawnPrefab, string identity, int maximumLiving)
        {
            if (!spawnPrefab) throw new ArgumentNullException(nameof(spawnPrefab));
            Attack sourceAttack = FindTrollstav().GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
            if (sourceAttack == null || !sourceAttack.m_attackProjectile)
            {
                throw new InvalidOperationException("The live Trollstav has no usable delivery projectile graph.");
            }

            // Clone the complete delivery graph rather than borrowing the
            // vanilla projectile. The source graph is hostile and must remain
            // untouched; every connected SpawnAbility below is rewritten to the
            // given spawn prefab.
            int rewritten = 0;
            // A fresh dictionary per call means a sub-prefab shared by several projectiles is
            // cloned once within this graph, but never reused across calls.
            GameObject delivery = CloneDeliveryGraph(
                sourceAttack.m_attackProjectile, DeliveryPrefix + identity,
                new Dictionary<GameObject, GameObject>(), 0, spawnPrefab, maximumLiving, ref rewritten);
            // The rewritten counter totals every SpawnAbility changed across all cloned nodes.
            // Zero means the returned graph would still summon whatever the source spawns.
            if (rewritten <= 0)
            {
                throw new InvalidOperationException("The live Trollstav delivery graph contained no rewritable SpawnAbility; refusing to leave the hostile vanilla summon connected.");
            }
            return delivery;
        }

        /// <summary>
        /// Clones the live Trollstav attack, so the cast keeps its animation and timing, then swaps
        /// in the delivery and removes every health cost. Example: projectiles 0 becomes 1, spread
        /// -2 becomes 0, and eitr -5 becomes 0.
        /// </summary>
        internal static Attack BuildNativeDeliveryAttack(GameObject delivery, float eitr, int projectiles, float spread)
        {
            if (!delivery) throw new ArgumentNullException(nameof(delivery));
            Attack source = FindTrollstav().GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
            Attack attack = source.Clone();
            attack.m_attackProjectile = delivery;
            attack.m_projectiles = Mathf.Max(1, projectiles);
            // There is a single burst with no interval, and per-burst usage is off, so the eitr
            // cost is charged once per cast.
            attack.m_projectileBursts = 1;
            attack.m_burstInterval = 0f;
            attack.m_perBurstResourceUsage = false;
            attack.m_projectileAccuracy = Mathf.Max(0f, spread);
            attack.m_projectileAccuracyMin = Mathf.Max(0f, spread);
            attack.m_attackEitr = Mathf.Max(0f, eitr);
            attack.m_attackEitrAdd = 0f;
            attack.m_attackHealth = 0f;
            attack.m_attackHealthPercentage = 0f;
            attack.m_attackHealthLowBlockUse = false;
            attack.m_attackHealthReturnHit = 0f;
            // With both multipliers at zero, any damage comes from what the delivery spawns rather
            // than from the attack's own scaled hit.
            attack.m_damageMultiplier = 0f;
            attack.m_forceMultiplier = 0f;
            return attack;
        }

        /// <summary>
        /// Returns false when the attacker is not a player or has no weapon. It returns true for a
        /// primary attack. A secondary attack always returns false, whether or not the meteor was
        /// placed.
        /// </summary>
        internal static bool HandleAttack(Attack attack)
        {
            Player player = AttackCharacter(attack) as Player;
            ItemDrop.ItemData weapon = AttackWeapon(attack);
            if (player == null || weapon == null) return false;

            if (!IsSecondary(player)) return true;
            // The meteor is placed only when the player holds local attack authority and the
            // attack transaction can begin. If either fails, nothing is spawned.
            if (!RootboundSummonRecall.HasLocalAttackAuthority(player)
                || !RootboundAttackTransaction.TryBegin(attack)) return false;
            DeployEmptyMeteorAtReticle(player, weapon);
            return false;
        }

        /// <summary>
        /// Spawns the delivery directly at the aimed ground point, instead of firing it from the
        /// staff.
        /// </summary>
        private static void DeployEmptyMeteorAtReticle(Player player, ItemDrop.ItemData weapon)
        {
            // Does nothing when Register has not produced the delivery prefab.
            if (!_emptyMeteorDelivery) return;
            Vector3 target = FindTargetPoint(player);
            // FindTargetPoint already lifts a ground hit by 0.05, so the delivery sits about 0.1
            // above the surface that was hit.
            GameObject delivery = UnityEngine.Object.Instantiate(
                _emptyMeteorDelivery, target + Vector3.up * 0.05f, Quaternion.identity);
            // The delivery is activated first. Each SpawnAbility, including ones on inactive
            // children, is then given the player as owner and the staff as weapon, with zero
            // velocity.
            delivery.SetActive(true);
            foreach (SpawnAbility ability in delivery.GetComponentsInChildren<SpawnAbility>(true))
                ability.Setup(player, Vector3.zero, -1f, null, weapon, null);
            // The instance is removed after 30 seconds, however long its spawns take.
            UnityEngine.Object.Destroy(delivery, 30f);
        }
        /// <summary>
        /// Derived from the base staff's primary attack. It fires one ball per cast at a fixed
        /// speed of 15, with accuracy 1. The multipliers of 1 keep the staff's own damages on the
        /// hit, while the ball prefab itself carries none.
        /// </summary>
        private static Attack BuildHexenMagicBallAttack(Attack source)
        {
            Attack attack = source.Clone();
            attack.m_attackProjectile = _hexenBall;
            attack.m_projectiles = 1; attack.m_projectileBursts = 1; attack.m_burstInterval = 0f;
            attack.m_perBurstResourceUsage = false;
            attack.m_projectileVel = 15f; attack.m_projectileVelMin = 15f;
            attack.m_projectileAccuracy = 1f; attack.m_projectileAccuracyMin = 1f;
            attack.m_useCharacterFacing = false; attack.m_useCharacterFacingYAim = false;
            // The eitr cost comes from config and is clamped to zero or more. All health costs are
            // removed.
            attack.m_attackEitr = Mathf.Max(0f, RootboundWitchPlugin.CharredHexenEitr.Value);
            attack.m_attackEitrAdd = 0f; attack.m_attackHealth = 0f; attack.m_attackHealthPercentage = 0f;
            attack.m_attackHealthLowBlockUse = false; attack.m_attackHealthReturnHit = 0f;
            attack.m_damageMultiplier = 1f; attack.m_forceMultiplier = 1f;
            return attack;
        }

        /// <summary>
        /// One delivery per cast with spread 1, using the configured eitr for the empty meteor.
        /// </summary>
        private static Attack BuildEmptyTrollMeteorAttack()
        {
            return BuildNativeDeliveryAttack(_emptyMeteorDelivery,
                RootboundWitchPlugin.CharredEmptyMeteorEitr.Value, 1, 1f);
        }

        /// <summary>
        /// Fires 20 bursts 0.1 seconds apart, about two seconds of beam, while charging eitr once
        /// because per-burst usage is off. The zero multipliers leave the beam without damage of
        /// its own.
        /// </summary>
        private static Attack BuildFireblastAttack(Attack source)
        {
            Attack attack = source.Clone();
            attack.m_attackProjectile = _yagluthBeam;
            attack.m_projectiles = 1;
            attack.m_projectileBursts = 20;
            attack.m_burstInterval = 0.1f;
            attack.m_perBurstResourceUsage = false;
            attack.m_projectileVel = 40f;
            attack.m_projectileVelMin = 30f;
            attack.m_projectileAccuracy = 1f;
            attack.m_projectileAccuracyMin = 1f;
            attack.m_useCharacterFacing = false;
            attack.m_useCharacterFacingYAim = false;
            attack.m_attackEitr = Mathf.Max(0f, RootboundWitchPlugin.TearboundLightningEitr.Value);
            attack.m_attackEitrAdd = 0f;
            attack.m_attackHealth = 0f;
            attack.m_attackHealthPercentage = 0f;
            attack.m_attackHealthLowBlockUse = false;
            attack.m_attackHealthReturnHit = 0f;
            attack.m_damageMultiplier = 0f;
            attack.m_forceMultiplier = 0f;
            return attack;
        }

        /// <summary>
        /// Keeps the source projectile and costs twice the configured lightning eitr. For example,
        /// a config of 40 costs 80, and a negative config costs 0.
        /// </summary>
        private static Attack BuildMeteorAttack(Attack source)
        {
            Attack attack = source.Clone();
            attack.m_projectiles = 1;
            attack.m_projectileBursts = 1;
            attack.m_perBurstResourceUsage = false;
            attack.m_useCharacterFacing = false;
            attack.m_useCharacterFacingYAim = false;
            attack.m_attackEitr = Mathf.Max(0f, RootboundWitchPlugin.TearboundLightningEitr.Value) * 2f;
            attack.m_attackEitrAdd = 0f;
            attack.m_attackHealth = 0f;
            attack.m_attackHealthPercentage = 0f;
            attack.m_attackHealthLowBlockUse = false;
            attack.m_attackHealthReturnHit = 0f;
            attack.m_damageMultiplier = 0f;
            attack.m_forceMultiplier = 0f;
            return attack;
        }

        /// <summary>
        /// A coroutine that drops one meteor every half second onto points spiralling out from the
        /// aimed point. Each meteor carries doubled weapon damage and is owned by the player.
        /// </summary>
        private static IEnumerator CastMeteorStorm(Player player, ItemDrop.ItemData weapon)
        {
            Vector3 center = FindTargetPoint(player);
            // The count is clamped to 1..24. With 24 meteors, the last falls 11.5 seconds after
            // the first.
            int count = Mathf.Clamp(RootboundWitchPlugin.CharredMeteorCount.Value, 1, 24);
            float radius = Mathf.Max(0f, RootboundWitchPlugin.CharredMeteorRadius.Value);
            float rotation = UnityEngine.Random.Range(0f, 360f);
            for (int index = 0; index < count; index++)
            {
                // The storm stops early if the player is gone or dead, or if the meteor prefab is
                // unset.
                if (!player || player.IsDead() || !_yagluthMeteor) yield break;
                Vector3 point = center;
                // Index 0, or a radius of 0.01 or less, puts the meteor on the centre.
                if (index > 0 && radius > 0.01f)
                {
                    // The square root spreads points evenly by area. With count 5 and radius 10,
                    // index 1 gives 0.75/4 = 0.1875, whose root 0.433 places it 4.33 out, while
                    // index 4 gives 0.9375, placing it 9.68 out.
                    float normalised = (index - 0.25f) / Mathf.Max(1f, count - 1f);
                    float r = radius * Mathf.Sqrt(Mathf.Clamp01(normalised));
                    // Each successive point turns a further 137.5077641 degrees from a random
                    // starting rotation, so consecutive points do not line up.
                    float angle = rotation + (index - 1) * 137.5077641f;
                    point += Quaternion.Euler(0f, angle, 0f) * Vector3.forward * r;
                }
                // Without ground below, the meteor targets the raw spiral point.
                if (!TryFindGround(point, out Vector3 ground)) ground = point;
                // Starts 50 above the target and moves straight down at 30 per second.
                Vector3 origin = ground + Vector3.up * 50f;
                Vector3 velocity = (ground - origin).normalized * 30f;
                GameObject meteor = UnityEngine.Object.Instantiate(_yagluthMeteor, origin, Quaternion.LookRotation(velocity));
                Projectile projectile = meteor.GetComponent<Projectile>();
                HitData hit = new HitData();
                hit.m_damage = CharredMeteorDamagePacket(weapon);
                hit.m_dodgeable = false; hit.m_blockable = false; hit.m_ranged = true;
                // The hit cannot be dodged or blocked. It pushes with force 70 and doubles
                // stagger.
                hit.m_point = ground; hit.m_dir = Vector3.down; hit.m_pushForce = 70f;
                hit.m_backstabBonus = 1f; hit.m_staggerMultiplier = 2f;
                hit.m_skill = weapon.m_shared.m_skillType;
                hit.m_itemLevel = (short)Mathf.Max(1, weapon.m_quality);
                hit.SetAttacker(player);
                projectile.Setup(player, velocity, 45f, hit, weapon, null);
                // Activated only after Setup has given the projectile its owner, velocity and hit
                // data.
                meteor.SetActive(true);
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// A coroutine that strikes red lightning every 0.12 seconds. The first strike lands on the
        /// aimed point and later ones spiral outward. Each strike also deals direct damage through
        /// DamageStrike.
        /// </summary>
        private static IEnumerator CastLightningStorm(Player player, ItemDrop.ItemData weapon)
        {
            Vector3 center = FindTargetPoint(player);
            // The count is clamped to 1..48, and the radius is held at 3 or more.
            int count = Mathf.Clamp(RootboundWitchPlugin.TearboundLightningCount.Value, 1, 48);
            float radius = Mathf.Max(3f, RootboundWitchPlugin.TearboundLightningRadius.Value);
            float rotation = UnityEngine.Random.Range(0f, 360f);

            for (int index = 0; index < count; index++)
            {
                if (!player || player.IsDead()) yield break;

                Vector3 point;
                if (index == 0)
                {
                    point = center;
                }
                else
                {
                    // Later strikes fall between 2 and radius out from the centre. With count 48
                    // and radius 10, index 1 gives 0.5/47, whose root 0.103 places it 2.82 out,
                    // and index 47 lands about 9.96 out.
                    float normalised = (index - 0.5f) / Mathf.Max(1f, count - 1f);
                    float distance = Mathf.Lerp(2f, radius, Mathf.Sqrt(normalised));
                    float angle = rotation + ((index - 1) * 137.5077641f);
                    point = center + (Quaternion.Euler(0f, angle, 0f) * Vector3.forward * distance);
                }

                // A point with no ground under it gets no strike, but the loop still waits before
                // the next one.
                if (TryFindGround(point, out Vector3 ground))
                {
                    SpawnLightning(ground, weapon.m_quality);
                    // Damage reaches characters whose centre lies within 4.25 of the ground point.
                    DamageStrike(player, weapon, ground, 4.25f);
                }

                yield return new WaitForSeconds(0.12f);
            }
        }

        /// <summary>
        /// Does nothing until _lightning is set. Only the first AOE that hits props keeps the
        /// quality-scaled packet. Later prop-hitting AOEs are zeroed and stop hitting props, and
        /// AOEs that never hit props are left as they are.
        /// </summary>
        private static void SpawnLightning(Vector3 point, int quality)
        {
            if (!_lightning) return;
            GameObject lightning = UnityEngine.Object.Instantiate(_lightning, point, Quaternion.identity);
            bool keptDamage = false;
            foreach (Aoe aoe in lightning.GetComponentsInChildren<Aoe>(true))
            {
                if (aoe.m_hitProps && !keptDamage)
                {
                    aoe.m_damage = TearboundDamagePacket(quality);
                    keptDamage = true;
                }
                else if (aoe.m_hitProps)
                {
                    aoe.m_damage = new HitData.DamageTypes();
                    aoe.m_hitProps = false;
                }
            }
            lightning.SetActive(true);
        }

        /// <summary>
        /// Hits every living enemy of the player, plus any troll owned by this player, within
        /// impactRadius of the point, using the Tearbound packet for the weapon's quality.
        /// </summary>
        private static void DamageStrike(Player player, ItemDrop.ItemData weapon, Vector3 point, float impactRadius)
        {
            // The loop runs over a copy, so changes to the character list during Damage do not
            // disturb it.
            foreach (Character character in Character.GetAllCharacters().ToArray())
            {
                TearboundTrollOwnership ownership = character != null
                    ? character.GetComponent<TearboundTrollOwnership>() : null;
                // The owned-troll check runs before the null check, which is why it guards against
                // a null character itself.
                bool ownedTroll = ownership != null && ownership.IsOwnedBy(player);
                if (character == null || character == player || character.IsDead()
                    || Vector3.Distance(character.GetCenterPoint(), point) > impactRadius) continue;
                // Trolls owned by this player are hit even when they are not enemies. Everyone
                // else is hit only if BaseAI counts them as an enemy.
                if (!ownedTroll && !BaseAI.IsEnemy(player, character)) continue;

                HitData hit = new HitData();
                hit.m_damage = TearboundDamagePacket(weapon.m_quality);
                hit.m_dodgeable = false;
                hit.m_blockable = false;
                hit.m_ranged = true;
                hit.m_point = character.GetCenterPoint();
                hit.m_dir = Vector3.down;
                hit.m_pushForce = 45f;
                hit.m_backstabBonus = 1f;
                hit.m_staggerMultiplier = 1.5f;
                hit.m_skill = weapon.m_shared.m_skillType;
                hit.m_itemLevel = (short)Mathf.Max(1, weapon.m_quality);
                hit.SetAttacker(player);
                // The window is opened only for an owned troll. For an enemy, the field is null
                // during its Damage call.
                _authorizedExecutionTarget = ownedTroll ? character : null;
                // The finally block clears the field even if Damage throws, so no authorisation
                // outlives its hit.
                try { character.Damage(hit); }
                finally { _authorizedExecutionTarget = null; }
            }
        }

        /// <summary>
        /// Resolves the lightning AOE in order: first the incinerator's m_lightingAOEs, then the
        /// lightningAOE prefab, then a soft-reference load. It throws when none succeeds. The
        /// result is cloned, disarmed against characters and tinted red.
        /// </summary>
        private static GameObject RegisterRedLightning()
        {
            GameObject incinerator = RootboundContent.FindPrefab("piece_incinerator");
            Incinerator incineratorComponent = incinerator ? incinerator.GetComponent<Incinerator>() : null;
            GameObject source = incineratorComponent != null
                ? incineratorComponent.m_lightingAOEs : null;
            if (!source) source = RootboundContent.FindPrefab("lightningAOE");
            if (!source) source = LoadObliteratorLightning();
            if (!source)
            {
                throw new InvalidOperationException(
                    "The live Obliterator lightning AOE could not be resolved from either the prefab registry or its full asset path.");
            }

            GameObject red = PrefabManager.Instance.CreateClonedPrefab(LightningPrefab, source);
            bool keptObliteratorDamage = false;
            foreach (Aoe aoe in red.GetComponentsInChildren<Aoe>(true))
            {
                // Keep the live Obliterator Lightning object and its native
                // AOE graph. Only the first AOE owns a Tearbound packet; later
                // child/burst AOEs are disarmed.
                aoe.m_damage = keptObliteratorDamage ? new HitData.DamageTypes() : TearboundDamagePacket(1);
                aoe.m_damagePerLevel = new HitData.DamageTypes();
                aoe.m_damageSelf = 0f;
                aoe.m_useAttackSettings = false;
                // No AOE hits characters, enemies, friends or the owner. Characters are damaged
                // only by DamageStrike's direct hits.
                aoe.m_hitCharacters = false;
                aoe.m_hitEnemy = false;
                aoe.m_hitFriendly = false;
                aoe.m_hitOwner = false;
                // Only the first AOE can hit props, carrying the quality-1 packet. SpawnLightning
                // replaces that packet with the caster's quality.
                aoe.m_hitProps = !keptObliteratorDamage;
                aoe.m_statusEffect = string.Empty;
                aoe.m_statusEffectIfBoss = string.Empty;
                aoe.m_statusEffectIfPlayer = string.Empty;
                keptObliteratorDamage = true;
            }
            RecolourRedLightning(red);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(red, true));
            return red;
        }

        /// <summary>
        /// Uses the registered prefab when present and otherwise loads it by soft reference. It
        /// throws if neither yields an object with a Projectile.
        /// </summary>
        private static GameObject RegisterHexenMagicBall()
        {
            GameObject source = RootboundContent.FindPrefab("JotunWitch_projectile_lightningbolt")
                ?? LoadHexenMagicBall();
            Projectile sourceProjectile = source ? source.GetComponent<Projectile>() : null;
            if (!source || sourceProjectile == null)
            {
                throw new InvalidOperationException("Charred Root could not resolve the live Jotun Witch magic-ball projectile.");
            }

            GameObject ball = PrefabManager.Instance.CreateClonedPrefab(HexenBallPrefab, source);
            Projectile projectile = ball.GetComponent<Projectile>();
            // Hexen already supplies the cast-attack damage. This graph supplies
            // identity/appearance only, so leaving it zero avoids a second hit.
            projectile.m_damage = default;
            // The AOE is raised to at least 3, so a source of 1.5 becomes 3 while 5 stays 5.
            projectile.m_aoe = Mathf.Max(3f, projectile.m_aoe);
            // The ball never hits its owner or friendly characters, spawns no item, returns no
            // health and applies no status effect.
            projectile.m_hitOwner = false;
            projectile.m_hitFriendly = false;
            projectile.m_noDamageFriendly = true;
            projectile.m_respawnItemOnHit = false;
            projectile.m_spawnItem = null;
            projectile.m_healthReturn = 0f;
            projectile.m_statusEffect = string.Empty;
            projectile.m_onlySpawnedProjectilesDealDamage = false;
            projectile.m_divideDamageBetweenProjectiles = false;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(ball, true));
            return ball;
        }

        /// <summary>
        /// Clones the Trollstav delivery projectile and the AOE prefab from its first SpawnAbility.
        /// Every SpawnAbility on the delivery is pointed at the cloned impact, so the delivery
        /// spawns that impact and never the source's creature.
        /// </summary>
        private static GameObject RegisterEmptyTrollMeteorDelivery()
        {
            Attack sourceAttack = FindTrollstav().GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
            GameObject source = sourceAttack != null ? sourceAttack.m_attackProjectile : null;
            SpawnAbility spawn = source ? source.GetComponentInChildren<SpawnAbility>(true) : null;
            GameObject vanillaImpact = spawn != null ? spawn.m_aoePrefab : null;
            // Throws unless the live delivery, a SpawnAbility under it, and that ability's AOE
            // prefab all resolve.
            if (!source || spawn == null || !vanillaImpact)
            {
                throw new InvalidOperationException("Charred Root could not resolve the live Trollstav delivery and impact graph.");
            }

            GameObject impact = PrefabManager.Instance.CreateClonedPrefab(EmptyImpactPrefab, vanillaImpact);
            foreach (Aoe aoe in impact.GetComponentsInChildren<Aoe>(true))
            {
                // The cloned impact hits enemies only, never its owner or friends.
                aoe.m_hitCharacters = true;
                aoe.m_hitEnemy = true;
                aoe.m_hitFriendly = false;
                aoe.m_hitOwner = false;
                // PVP is ignored, and the impact deals no self-damage.
                aoe.m_ignorePVP = true;
                aoe.m_damageSelf = 0f;
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(impact, true));

            // Only the root delivery prefab is cloned here. Unlike CloneDeliveryGraph, it does not
            // follow the projectile's spawn-on-hit references.
            GameObject delivery = PrefabManager.Instance.CreateClonedPrefab(EmptyDeliveryPrefab, source);
            int rewritten = 0;
            foreach (SpawnAbility ability in delivery.GetComponentsInChildren<SpawnAbility>(true))
            {
                // Spawn the cloned impact in place of the hostile troll and
                // drop the vanilla AOE.
                ability.m_spawnPrefab = new[] { impact };
                // Exactly one impact is spawned per ability, on the ability's own position snapped
                // to terrain, with no radius, circle, rotation or ground offset.
                ability.m_minToSpawn = 1;
                ability.m_maxToSpawn = 1;
                ability.m_maxSpawned = 0;
                ability.m_commandOnSpawn = false;
                ability.m_alertSpawnedCreature = false;
                ability.m_passiveAggressive = false;
                ability.m_spawnAtTarget = false;
                ability.m_spawnRadius = 0f;
                ability.m_circleSpawn = false;
                ability.m_snapToTerrain = true;
                ability.m_randomYRotation = false;
                ability.m_spawnGroundOffset = 0f;
                ability.m_aoePrefab = null;
                rewritten++;
            }
            // With no SpawnAbility changed, the delivery would still spawn the source's creature,
            // so registration stops here.
            if (rewritten == 0)
            {
                throw new InvalidOperationException("Charred Root's cloned Trollstav delivery contained no SpawnAbility to disarm.");
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(delivery, true));
            return delivery;
        }

        /// <summary>
        /// Same resolution pattern as the magic ball, using Yagluth's beam. The clone carries no
        /// damage, hits neither owner nor friends, and spawns no item.
        /// </summary>
        private static GameObject RegisterYagluthBeam()
        {
            GameObject source = RootboundContent.FindPrefab("projectile_beam")
                ?? LoadYagluthBeam();
            Projectile sourceProjectile = source ? source.GetComponent<Projectile>() : null;
            if (!source || sourceProjectile == null)
            {
                throw new InvalidOperationException("Charred Root could not resolve Yagluth's live projectile_beam prefab.");
            }

            GameObject beam = PrefabManager.Instance.CreateClonedPrefab(
                "CharredRoot_YagluthFireblast", source);
            Projectile projectile = beam.GetComponent<Projectile>();
            projectile.m_damage = default;
            projectile.m_hitOwner = false;
            projectile.m_hitFriendly = false;
            projectile.m_noDamageFriendly = true;
            projectile.m_respawnItemOnHit = false;
            projectile.m_spawnItem = null;
            projectile.m_healthReturn = 0f;
            projectile.m_statusEffect = string.Empty;
            projectile.m_onlySpawnedProjectilesDealDamage = false;
            projectile.m_divideDamageBetweenProjectiles = false;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(beam, true));
            return beam;
        }

        /// <summary>
        /// Tries the prefab name first and then the full asset path. An invalid reference skips to
        /// the next candidate, and any exception is logged before moving on. Null is returned if
        /// every candidate fails.
        /// </summary>
        private static GameObject LoadHexenMagicBall()
        {
            string[] references = { "JotunWitch_projectile_lightningbolt", "Assets/Characters/Jotnar/attacks/JotunWitch_projectile_lightningbolt.prefab" };
            // If Hexen is absent or changes, RegisterHexenMagicBall will fail
            // with an exact prefab requirement rather than silently substituting
            // an unrelated projectile.
            foreach (string reference in references)
            {
                try
                {
                    _hexenBallReference = AssetManager.Instance.GetSoftReference<GameObject>(reference);
                    if (!_hexenBallReference.IsValid) continue;
                    _hexenBallReference.Load();
                    // Blocks until the load finishes, so the asset is ready for use straight away.
                    _hexenBallReference.WaitForLoadToComplete();
                    GameObject asset = _hexenBallReference.Asset;
                    if (asset)
                    {
                        // Holding the reference keeps the loaded asset held for the cloned prefab
                        // built from it.
                        _hexenBallReference.HoldReference();
                        RootboundWitchPlugin.Log.LogInfo($"Resolved Jotun Witch magic ball through soft-reference asset '{reference}'.");
                        return asset;
                    }
                }
                catch (Exception exception)
                {
                    RootboundWitchPlugin.Log.LogWarning($"Jotun Witch magic-ball soft-reference candidate '{reference}' failed: {exception.Message}");
                }
            }
            return null;
        }

        /// <summary>
        /// Same resolution pattern as the beam. The clone carries no damage, its AOE is at least 6,
        /// and its lifetime is at least 8 seconds. That easily covers the 50-unit drop at 30 per
        /// second used in CastMeteorStorm, which takes about 1.7 seconds.
        /// </summary>
        private static GameObject RegisterYagluthMeteor()
        {
            GameObject source = RootboundContent.FindPrefab("projectile_meteor")
                ?? LoadYagluthMeteor();
            Projectile sourceProjectile = source ? source.GetComponent<Projectile>() : null;
            if (!source || sourceProjectile == null)
            {
                throw new InvalidOperationException("Charred Root could not resolve Yagluth's live projectile_meteor prefab.");
            }

            GameObject meteor = PrefabManager.Instance.CreateClonedPrefab(
                "CharredRoot_YagluthMeteor", source);
            Projectile projectile = meteor.GetComponent<Projectile>();
            projectile.m_damage = default;
            projectile.m_aoe = Mathf.Max(6f, projectile.m_aoe);
            projectile.m_ttl = Mathf.Max(8f, projectile.m_ttl);
            projectile.m_hitOwner = false;
            projectile.m_hitFriendly = false;
            projectile.m_noDamageFriendly = true;
            projectile.m_respawnItemOnHit = false;
            projectile.m_spawnItem = null;
            projectile.m_healthReturn = 0f;
            projectile.m_statusEffect = string.Empty;
            projectile.m_onlySpawnedProjectilesDealDamage = false;
            projectile.m_divideDamageBetweenProjectiles = false;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(meteor, true));
            return meteor;
        }

        /// <summary>
        /// Each of five damage types is its configured value clamped to zero or more, plus 10 for
        /// each quality level above 1. Quality 3 adds 20, quality 0 is treated as 1 and adds 0, and
        /// quality 9 is treated as 4 and adds 30.
        /// </summary>
        private static HitData.DamageTypes TearboundDamagePacket(int quality)
        {
            float qualityBonus = 10f * Mathf.Max(0, Mathf.Clamp(quality, 1, 4) - 1);
            return new HitData.DamageTypes
            {
                m_lightning = Mathf.Max(0f, RootboundWitchPlugin.TearboundLightningDamage.Value) + qualityBonus,
                m_fire = Mathf.Max(0f, RootboundWitchPlugin.TearboundFireDamage.Value) + qualityBonus,
                m_spirit = Mathf.Max(0f, RootboundWitchPlugin.TearboundSpiritDamage.Value) + qualityBonus,
                m_blunt = Mathf.Max(0f, RootboundWitchPlugin.TearboundBluntDamage.Value) + qualityBonus,
                m_pierce = Mathf.Max(0f, RootboundWitchPlugin.TearboundPierceDamage.Value) + qualityBonus
            };
        }

        /// <summary>
        /// Doubles every damage type of the weapon's own damage at its clamped quality and the
        /// current world level. A null weapon yields an all-zero packet.
        /// </summary>
        private static HitData.DamageTypes CharredMeteorDamagePacket(ItemDrop.ItemData weapon)
        {
            int quality = weapon != null ? Mathf.Clamp(weapon.m_quality, 1, 4) : 1;
            HitData.DamageTypes source = weapon != null
                ? weapon.GetDamage(quality, Game.m_worldLevel) : default;
            return new HitData.DamageTypes
            {
                m_damage = source.m_damage * 2f,
                m_blunt = source.m_blunt * 2f, m_slash = source.m_slash * 2f,
                m_pierce = source.m_pierce * 2f, m_chop = source.m_chop * 2f,
                m_pickaxe = source.m_pickaxe * 2f, m_fire = source.m_fire * 2f,
                m_frost = source.m_frost * 2f, m_lightning = source.m_lightning * 2f,
                m_poison = source.m_poison * 2f, m_spirit = source.m_spirit * 2f
            };
        }

        /// <summary>
        /// Same candidate loop as the magic ball, trying the name first and then the full path, and
        /// holding the reference on success.
        /// </summary>
        private static GameObject LoadYagluthMeteor()
        {
            string[] references =
            {
                "projectile_meteor",
                "Assets/Characters/GoblinKing/attacks/projectile_meteor.prefab"
            };
            foreach (string reference in references)
            {
                try
                {
                    _yagluthMeteorReference = AssetManager.Instance.GetSoftReference<GameObject>(reference);
                    if (!_yagluthMeteorReference.IsValid) continue;
                    _yagluthMeteorReference.Load();
                    _yagluthMeteorReference.WaitForLoadToComplete();
                    GameObject asset = _yagluthMeteorReference.Asset;
                    if (asset)
                    {
                        _yagluthMeteorReference.HoldReference();
                        RootboundWitchPlugin.Log.LogInfo($"Resolved Yagluth meteor through soft-reference asset '{reference}'.");
                        return asset;
                    }
                }
                catch (Exception exception)
                {
                    RootboundWitchPlugin.Log.LogWarning(
                        $"Yagluth meteor soft-reference candidate '{reference}' failed: {exception.Message}");
                }
            }
            return null;
        }

        /// <summary>
        /// Same candidate loop for the beam, storing the reference in _yagluthBeamReference.
        /// </summary>
        private static GameObject LoadYagluthBeam()
        {
            string[] references =
            {
                "projectile_beam",
                "Assets/Characters/GoblinKing/attacks/projectile_beam.prefab"
            };
            foreach (string reference in references)
            {
                try
                {
                    _yagluthBeamReference = AssetManager.Instance
                        .GetSoftReference<GameObject>(reference);
                    if (!_yagluthBeamReference.IsValid) continue;
                    _yagluthBeamReference.Load();
                    _yagluthBeamReference.WaitForLoadToComplete();
                    GameObject asset = _yagluthBeamReference.Asset;
                    if (asset)
                    {
                        _yagluthBeamReference.HoldReference();
                        RootboundWitchPlugin.Log.LogInfo(
                            $"Resolved Yagluth fireblast through soft-reference asset '{reference}'.");
                        return asset;
                    }
                }
                catch (Exception exception)
                {
                    RootboundWitchPlugin.Log.LogWarning(
                        $"Yagluth fireblast soft-reference candidate '{reference}' failed: {exception.Message}");
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike the other loaders, this tries the full asset path before the bare name.
        /// </summary>
        private static GameObject LoadObliteratorLightning()
        {
            string[] references =
            {
                "Assets/GameElements/Pieces/_res/incinerator/lightningAOE.prefab",
                "lightningAOE"
            };
            foreach (string reference in references)
            {
                try
                {
                    _obliteratorLightningReference = AssetManager.Instance
                        .GetSoftReference<GameObject>(reference);
                    if (!_obliteratorLightningReference.IsValid) continue;
                    _obliteratorLightningReference.Load();
                    _obliteratorLightningReference.WaitForLoadToComplete();
                    GameObject asset = _obliteratorLightningReference.Asset;
                    if (asset)
                    {
                        _obliteratorLightningReference.HoldReference();
                        RootboundWitchPlugin.Log.LogInfo(
                            $"Resolved Obliterator lightning through soft-reference asset '{reference}'.");
                        return asset;
                    }
                }
                catch (Exception exception)
                {
                    RootboundWitchPlugin.Log.LogWarning(
                        $"Obliterator lightning soft-reference candidate '{reference}' failed: {exception.Message}");
                }
            }
            return null;
        }

        /// <summary>
        /// Each material is copied before tinting, so the source lightning's shared materials stay
        /// unchanged. Empty material slots stay null. Emission is set to 2.25 times the emission
        /// colour.
        /// </summary>
        private static void RecolourRedLightning(GameObject lightning)
        {
            Color red = new Color(0.82f, 0.025f, 0.018f, 1f);
            Color emission = new Color(1.0f, 0.055f, 0.02f, 1f);
            foreach (Renderer renderer in lightning.GetComponentsInChildren<Renderer>(true))
            {
                Material[] sources = renderer.sharedMaterials;
                Material[] tinted = new Material[sources.Length];
                for (int index = 0; index < sources.Length; index++)
                {
                    if (!sources[index]) continue;
                    Material material = new Material(sources[index])
                    {
                        name = sources[index].name + "_TearboundRed"
                    };
                    SetColour(material, "_Color", red);
                    SetColour(material, "_BaseColor", red);
                    SetColour(material, "_TintColor", red);
                    SetColour(material, "_EmissionColor", emission * 2.25f);
                    tinted[index] = material;
                }
                renderer.sharedMaterials = tinted;
            }
            foreach (ParticleSystem particles in lightning.GetComponentsInChildren<ParticleSystem>(true))
            {
                // MainModule is a struct view over the particle system, so assigning startColor
                // through the copy changes the system.
                ParticleSystem.MainModule main = particles.main;
                main.startColor = red;
            }
            foreach (Light light in lightning.GetComponentsInChildren<Light>(true)) light.color = red;
        }

        /// <summary>
        /// Clones the summoned troll into a player-faction creature that starts tamed and cannot be
        /// commanded. It gets wider sensing ranges, never flees, drops nothing, loses its fire
        /// effects, and carries an ownership component that DamageStrike checks. It throws if
        /// Character, MonsterAI or ZNetView is missing.
        /// </summary>
        private static GameObject RegisterFriendlyTroll()
        {
            GameObject source = Require("Troll_Summoned");
            GameObject troll = PrefabManager.Instance.CreateClonedPrefab(TrollPrefab, source);
            Character character = troll.GetComponent<Character>();
            MonsterAI monsterAI = troll.GetComponent<MonsterAI>();
            ZNetView net = troll.GetComponent<ZNetView>();
            if (character == null || monsterAI == null || net == null)
            {
                throw new InvalidOperationException("Troll_Summoned is missing its live Character, MonsterAI, or ZNetView contract.");
            }

            character.m_name = "$enemy_tearbound_troll";
            character.m_faction = Character.Faction.PlayerSpawned;
            // Health is never lowered. A configured value below the source's health keeps the
            // source value.
            character.m_health = Mathf.Max(character.m_health, RootboundWitchPlugin.TearboundTrollHealth.Value);
            monsterAI.m_fleeIfLowHealth = 0f;
            monsterAI.m_fleeIfHurtWhenTargetCantBeReached = false;
            monsterAI.m_viewRange = Mathf.Max(monsterAI.m_viewRange, 65f);
            monsterAI.m_hearRange = Mathf.Max(monsterAI.m_hearRange, 45f);
            monsterAI.m_alertRange = Mathf.Max(monsterAI.m_alertRange, 50f);
            monsterAI.m_maxChaseDistance = Mathf.Max(monsterAI.m_maxChaseDistance, 90f);

            // A Tameable is added only when the clone has none, so an existing one is reused.
            Tameable tameable = troll.GetComponent<Tameable>() ?? troll.AddComponent<Tameable>();
            tameable.m_startsTamed = true;
            tameable.m_commandable = false;
            tameable.m_unsummonOnOwnerLogoutSeconds = 10f;

            CharacterDrop drop = troll.GetComponent<CharacterDrop>();
            if (drop != null) drop.m_drops.Clear();
            RemoveFire(troll);
            troll.AddComponent<TearboundTrollOwnership>();

            PrefabManager.Instance.AddPrefab(new CustomPrefab(troll, true));
            return troll;
        }

        /// <summary>
        /// Recursively clones a projectile graph and rewrites SpawnAbility components on each
        /// cloned node. The clones map returns the existing clone for a source already seen, so
        /// shared or cyclic references reuse one clone. It throws past depth 8 rather than return a
        /// partly rewritten graph.
        /// </summary>
        private static GameObject CloneDeliveryGraph(
            GameObject source, string name, Dictionary<GameObject, GameObject> clones,
            int depth, GameObject spawnPrefab, int maximumLiving, ref int rewritten)
        {
            if (!source) return null;
            if (depth > 8)
            {
                throw new InvalidOperationException(
                    "The live Trollstav delivery graph exceeded the bounded clone depth; refusing an incompletely rewritten summon graph.");
            }
            if (clones.TryGetValue(source, out GameObject existing)) return existing;
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, source);
            // The clone is recorded before recursing, so a reference back to this source returns
            // the clone in progress instead of recursing forever.
            clones[source] = clone;
            ConfigureSpawnAbilities(clone, spawnPrefab, maximumLiving, ref rewritten);
            int children = 0;
            foreach (Projectile projectile in clone.GetComponentsInChildren<Projectile>(true))
            {
                // Only sub-prefabs that lead to a SpawnAbility within four levels are cloned and
                // relinked. Others keep pointing at the originals. One counter names the children,
                // for example root_Hit0 and then root_Random1.
                if (projectile.m_spawnOnHit && ContainsSpawnAbilityGraph(projectile.m_spawnOnHit, new HashSet<GameObject>(), 0)) projectile.m_spawnOnHit = CloneDeliveryGraph(projectile.m_spawnOnHit, name + "_Hit" + children++, clones, depth + 1, spawnPrefab, maximumLiving, ref rewritten);
                if (projectile.m_randomSpawnOnHit != null)
                    for (int index = 0; index < projectile.m_randomSpawnOnHit.Count; index++)
                    {
                        GameObject candidate = projectile.m_randomSpawnOnHit[index];
                        if (candidate && ContainsSpawnAbilityGraph(candidate, new HashSet<GameObject>(), 0))
                            projectile.m_randomSpawnOnHit[index] =
                                CloneDeliveryGraph(candidate, name + "_Random" + children++,
                                    clones, depth + 1, spawnPrefab, maximumLiving, ref rewritten);
                    }
            }
            // Each node is registered after its children have been relinked.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, true));
            return clone;
        }

        /// <summary>
        /// Rewrites every SpawnAbility on the node, including inactive children, to spawn exactly
        /// one spawnPrefab. A negative maximumLiving is stored as 0.
        /// </summary>
        private static void ConfigureSpawnAbilities(
            GameObject node, GameObject spawnPrefab, int maximumLiving, ref int rewritten)
        {
            foreach (SpawnAbility ability in node.GetComponentsInChildren<SpawnAbility>(true))
            {
                ability.m_spawnPrefab = new[] { spawnPrefab };
                ability.m_minToSpawn = 1;
                ability.m_maxToSpawn = 1;
                ability.m_maxSpawned = Mathf.Max(0, maximumLiving);
                ability.m_commandOnSpawn = false;
                ability.m_alertSpawnedCreature = true;
                ability.m_passiveAggressive = false;
                rewritten++;
            }
        }

        /// <summary>
        /// Reports whether a node, or any spawn-on-hit prefab reachable from its projectiles, holds
        /// a SpawnAbility. One visited set is shared across all branches, so each node is checked
        /// once. Nodes beyond depth 4 count as not containing one.
        /// </summary>
        private static bool ContainsSpawnAbilityGraph(GameObject node, HashSet<GameObject> visited, int depth)
        {
            if (!node || depth > 4 || !visited.Add(node)) return false;
            if (node.GetComponentInChildren<SpawnAbility>(true) != null) return true;
            foreach (Projectile projectile in node.GetComponentsInChildren<Projectile>(true))
            {
                if (ContainsSpawnAbilityGraph(projectile.m_spawnOnHit, visited, depth + 1)) return true;
                if (projectile.m_randomSpawnOnHit != null &&
                    projectile.m_randomSpawnOnHit.Any(candidate => ContainsSpawnAbilityGraph(candidate, visited, depth + 1))) return true;
            }
            return false;
        }

        /// <summary>
        /// Switches off lights and stops and clears particles. Every renderer gets copied materials
        /// with black, disabled emission, so the source troll's materials stay unchanged.
        /// </summary>
        private static void RemoveFire(GameObject troll)
        {
            foreach (Light light in troll.GetComponentsInChildren<Light>(true))
            {
                light.enabled = false;
                light.intensity = 0f;
            }
            foreach (ParticleSystem particles in troll.GetComponentsInChildren<ParticleSystem>(true))
            {
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.EmissionModule emission = particles.emission;
                emission.enabled = false;
            }
            foreach (Renderer renderer in troll.GetComponentsInChildren<Renderer>(true))
            {
                Material[] sources = renderer.sharedMaterials;
                Material[] plain = new Material[sources.Length];
                for (int index = 0; index < sources.Length; index++)
                {
                    if (!sources[index]) continue;
                    Material material = new Material(sources[index])
                    {
                        name = sources[index].name + "_TearboundFlameless"
                    };
                    SetColour(material, "_EmissionColor", Color.black);
                    material.DisableKeyword("_EMISSION");
                    material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
                    plain[index] = material;
                }
                renderer.sharedMaterials = plain;
            }
        }

        /// <summary>
        /// Casts along the look direction for up to 4096 against every layer, ignoring triggers. On
        /// a miss it uses the point 60 ahead, and then snaps the result to ground when ground is
        /// found below it.
        /// </summary>
        private static Vector3 FindTargetPoint(Player player)
        {
            Vector3 eye = player.GetEyePoint();
            Vector3 direction = player.GetLookDir().normalized;
            Vector3 candidate = Physics.Raycast(eye, direction, out RaycastHit hit, 4096f,
                ~0, QueryTriggerInteraction.Ignore) ? hit.point : eye + direction * 60f;
            return TryFindGround(candidate, out Vector3 ground) ? ground : candidate;
        }

        /// <summary>
        /// Casts down from 40 above the candidate for 100, so it finds ground between 40 above and
        /// 60 below. On a hit it returns the hit point raised by 0.05. On a miss it returns the
        /// candidate unchanged with false.
        /// </summary>
        private static bool TryFindGround(Vector3 candidate, out Vector3 ground)
        {
            int mask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece", "piece_nonsolid");
            if (Physics.Raycast(candidate + Vector3.up * 40f, Vector3.down, out RaycastHit hit,
                100f, mask, QueryTriggerInteraction.Ignore))
            {
                ground = hit.point + Vector3.up * 0.05f;
                return true;
            }
            ground = candidate;
            return false;
        }

        /// <summary>
        /// Crafted and repaired at the mage table, which must be at least level 4. Require throws
        /// if the table or any ingredient prefab is missing.
        /// </summary>
        private static void AddRecipe(ItemDrop result)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_TearboundTrollstav";
            recipe.m_item = result;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = Require("piece_magetable").GetComponent<CraftingStation>();
            recipe.m_repairStation = recipe.m_craftingStation;
            recipe.m_minStationLevel = 4;
            recipe.m_resources = new[]
            {
                Requirement("BellFragment", 3),
                Requirement("GemstoneRed", 3),
                Requirement("GemstoneBlue", 3),
                Requirement("Thunderstone", 10),
                Requirement("BlackCore", 10),
                Requirement("Eitr", 65),
                Requirement("YagluthDrop", 25)
            };
            // A rejected recipe throws instead of leaving the item without one.
            if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, false, false)))
            {
                throw new InvalidOperationException("Jotunn rejected " + recipe.name);
            }
        }

        /// <summary>
        /// Builds a fixed-amount requirement with no per-level amount. It throws if the prefab is
        /// missing or has no ItemDrop.
        /// </summary>
        private static Piece.Requirement Requirement(string prefabName, int amount)
        {
            ItemDrop item = Require(prefabName).GetComponent<ItemDrop>();
            if (item == null) throw new InvalidOperationException("Tearbound recipe item has no ItemDrop: " + prefabName);
            return new Piece.Requirement
            {
                m_resItem = item,
                m_amount = amount,
                m_amountPerLevel = 0,
                m_recover = true,
                m_upgraderResource = false
            };
        }

        /// <summary>
        /// Tries two prefab names that must carry an ItemDrop. Failing that, it scans ObjectDB for
        /// an item whose name key matches, ignoring case. It throws when nothing matches.
        /// </summary>
        private static GameObject FindTrollstav()
        {
            foreach (string candidate in new[] { "StaffRedTroll", "Trollstav" })
            {
                GameObject prefab = RootboundContent.FindPrefab(candidate);
                if (prefab && prefab.GetComponent<ItemDrop>() != null) return prefab;
            }

            // Fall back to the live item table, matched by the item's
            // display-name key.
            if (ObjectDB.instance != null)
            {
                GameObject discovered = ObjectDB.instance.m_items.FirstOrDefault(
                    prefab =>
                    {
                        ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
                        return item != null && string.Equals(item.m_itemData.m_shared.m_name,
                            "$item_staffredtroll", StringComparison.OrdinalIgnoreCase);
                    });
                if (discovered) return discovered;
            }
            throw new InvalidOperationException("The live Trollstav item prefab could not be resolved.");
        }
        /// <summary>
        /// Turns a missing prefab into an exception naming it, so callers can use the result
        /// without a null check.
        /// </summary>
        private static GameObject Require(string name)
        {
            GameObject prefab = RootboundContent.FindPrefab(name);
            if (!prefab) throw new InvalidOperationException($"Tearbound Trollstav requires live prefab: {name}");
            return prefab;
        }

        /// <summary>
        /// Shaders without the property are skipped, so one tint call works across materials with
        /// different colour properties.
        /// </summary>
        private static void SetColour(Material material, string property, Color colour)
        {
            if (material.HasProperty(property)) material.SetColor(property, colour);
        }
    }
}
