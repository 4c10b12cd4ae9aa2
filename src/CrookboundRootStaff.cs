/*
 * Builds a staff item from a cloned player-cast staff prefab. Its primary fires one shrunken root
 * projectile, and that projectile's seed component then fires 24 more shots from the owner's
 * muzzle. A separate path summons a disc of tamed root creatures: CastField runs it for a
 * secondary attack recognised by IsOurSecondary, and a postfix on RPC_Damage runs it when an enemy
 * hits an encumbered local player wearing the full set, limited by a per-player cooldown. Each
 * root stores its owner, expiry and damage in its ZDO. A prefix on Character.Damage swaps a root's
 * hits for that stored damage and heals the owner. The projectile and field-root prefabs must be
 * registered before any attack is built, because BuildPrimary copies the cached projectile into
 * the attack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    // Builds the Crookbound Root staff from a cloned player-cast staff prefab,
    // together with its volley projectile and the allied field root.
    internal static class CrookboundRootStaff
    {
        /// <summary>
        /// Harmony field refs read private fields directly: the attack's caster and weapon, and
        /// whether the humanoid's current attack is its secondary.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Humanoid, bool> IsSecondary =
            AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");
        /// <summary>
        /// Names under which the cloned volley projectile and field-root prefabs are created.
        /// </summary>
        private const string ProjectilePrefab = "CrookboundRoot_ElderProjectile";
        private const string FieldRootPrefab = "CrookboundRoot_FieldRoot";
        /// <summary>
        /// Lazily created prefab caches. Unity's bool test treats a destroyed object as missing, so
        /// a destroyed cache would be built again.
        /// </summary>
        private static GameObject _projectile;
        private static GameObject _fieldRoot;
        /// <summary>
        /// Maps each player ID to the Time.time at which that player's next retaliation may fire.
        /// </summary>
        private static readonly Dictionary<long, float> NextRetaliation =
            new Dictionary<long, float>();

        /// <summary>
        /// Can be called repeatedly; the cache check means the field root is cloned only once.
        /// </summary>
        internal static void RegisterArmourRetaliation()
        {
            if (!_fieldRoot)
                _fieldRoot = RegisterFieldRoot();
        }

        /// <summary>
        /// Gives another item the same volley primary, using it as a secondary. Throws unless both
        /// the root spell attack and a player-cast attack exist. The projectile is registered first
        /// because BuildPrimary stores _projectile in the attack it returns.
        /// </summary>
        internal static Attack BuildMergedSecondary(ItemDrop.ItemData.SharedData rootSpell)
        {
            if (rootSpell == null || rootSpell.m_attack == null)
                throw new InvalidOperationException(
                    "Rootbound Crook's Elder secondary requires the live StaffGreenRoots attack.");
            if (!_projectile)
                _projectile = RegisterProjectile();
            // Prefers BMP_SurtlingStaff when it exists and falls back to StaffFireball; Require
            // throws if the chosen prefab is absent.
            var playerCast = Require(
                RootboundContent.FindPrefab("BMP_SurtlingStaff") ? "BMP_SurtlingStaff" : "StaffFireball");
            var playerCastAttack = playerCast.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
            if (playerCastAttack == null)
                throw new InvalidOperationException(
                    "Rootbound Crook's Elder secondary has no player projectile-cast architecture.");
            return BuildPrimary(playerCastAttack, rootSpell.m_attack);
        }

        /// <summary>
        /// Order matters here: both prefabs exist before BuildPrimary runs and before the item is
        /// added to ItemManager. Throws if any source prefab or attack is missing.
        /// </summary>
        internal static void Register()
        {
            var playerCast = Require(
                RootboundContent.FindPrefab("BMP_SurtlingStaff") ? "BMP_SurtlingStaff" : "StaffFireball");
            var root = Require("StaffGreenRoots");
            var casterShared = playerCast.GetComponent<ItemDrop>().m_itemData.m_shared;
            var rootShared = root.GetComponent<ItemDrop>().m_itemData.m_shared;
            if (casterShared.m_attack == null || rootShared.m_attack == null)
                throw new InvalidOperationException(
                    "Crookbound Root requires live player-cast and StaffGreenRoots attack architectures.");
            if (!_projectile)
                _projectile = RegisterProjectile();
            RegisterArmourRetaliation();

            // The capture is taken before cloning, and Restore runs only after
            // ApplyBareCrookVisual, so it spans every visual change made to the clone.
            var sourceVisual = ReclaimedStaffVisual.CaptureSource(playerCast);
            var item = new CustomItem(
                ReclaimedStaffVisual.CreateIsolatedItemPrefab(playerCast, "CrookboundRoot"),
                true);
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name = "$item_crookbound_root";
            shared.m_description = "$item_crookbound_root_desc";
            // Quality cap, skill, damage, force, status effect and hit effects come from
            // StaffGreenRoots; the model and base attack settings come from the player-cast staff.
            shared.m_maxQuality = rootShared.m_maxQuality;
            shared.m_skillType = rootShared.m_skillType;
            shared.m_attack = BuildPrimary(casterShared.m_attack, rootShared.m_attack);
            shared.m_secondaryAttack = BuildSecondary(rootShared);
            shared.m_damages = rootShared.m_damages;
            shared.m_damagesPerLevel = rootShared.m_damagesPerLevel;
            shared.m_attackForce = rootShared.m_attackForce;
            shared.m_backstabBonus = rootShared.m_backstabBonus;
            shared.m_attackStatusEffect = rootShared.m_attackStatusEffect;
            shared.m_attackStatusEffectChance = rootShared.m_attackStatusEffectChance;
            shared.m_hitEffect = rootShared.m_hitEffect;
            shared.m_hitTerrainEffect = rootShared.m_hitTerrainEffect;
            ApplyBareCrookVisual(item.ItemPrefab);
            sourceVisual.Restore("Crookbound Root");

            ItemManager.Instance.AddItem(item);
            AddRecipe(item.ItemDrop);
            RootboundWitchPlugin.Log.LogInfo(
                "Crookbound Root registered: bare reclaimed branch, Elder 25-shot vine volley, 25 metre allied root field, and lifesteal on both attack modes.");
        }

        /// <summary>
        /// True only while the attack's character is performing its secondary attack with a
        /// CrookboundRoot weapon. A null attack or a null character gives false.
        /// </summary>
        internal static bool IsOurSecondary(Attack attack)
        {
            if (attack == null)
                return false;
            var character = AttackCharacter(attack);
            return character != null
                && IsSecondary(character)
                && RootboundState.HasPrefab(AttackWeapon(attack), "CrookboundRoot");
        }

        /// <summary>
        /// A non-player caster becomes null through the as-cast before the authority check. The
        /// field spawns only with local attack authority, a weapon and a cached field prefab.
        /// </summary>
        internal static void CastField(Attack attack)
        {
            var player = AttackCharacter(attack) as Player;
            var weapon = AttackWeapon(attack);
            if (!RootboundSummonRecall.HasLocalAttackAuthority(player) || weapon == null || !_fieldRoot)
                return;
            SpawnField(player, weapon);
        }

        /// <summary>
        /// The field spawns only for the local, living player who wears the full set, is
        /// encumbered, and is past their cooldown. Its damage comes from a clone of the Rootbound
        /// Crook item, not from the equipped weapon. Returns whether a field was spawned.
        /// </summary>
        internal static bool TryArmourRetaliation(Player player)
        {
            if (player == null || player != Player.m_localPlayer || player.IsDead()
                || !RootboundState.IsFullSet(player) || !player.IsEncumbered() || !_fieldRoot)
                return false;
            long playerId = player.GetPlayerID();
            // A player with no entry has never retaliated, so their first qualifying hit passes.
            if (NextRetaliation.TryGetValue(playerId, out float readyAt)
                && Time.time < readyAt)
                return false;
            var crookPrefab = RootboundContent.FindPrefab("RootboundCrook");
            var crook = crookPrefab ? crookPrefab.GetComponent<ItemDrop>() : null;
            if (crook == null)
            {
                RootboundWitchPlugin.Log.LogWarning(
                    "Overencumbered retaliation could not resolve the Rootbound Crook damage ladder.");
                return false;
            }
            // Works on a clone, so setting m_quality leaves the prefab's own item data untouched.
            var flawless = crook.m_itemData.Clone();
            // The minimum set quality is clamped into 1..4; for example 0 becomes 1 and 6 becomes
            // 4.
            flawless.m_quality = Mathf.Clamp(RootboundState.MinimumQuality(player), 1, 4);
            // The cooldown is set before spawning, and any configured value below 1 is raised to
            // 1; for example 0.2 means the next retaliation is ready after 1 second.
            NextRetaliation[playerId] = Time.time
                + Mathf.Max(1f, RootboundWitchPlugin.CrookboundFieldRetaliationCooldown.Value);
            SpawnField(player, flawless);
            return true;
        }

        /// <summary>
        /// Count is clamped to 1..64 and radius is at least 3 m. Points where the ground raycast
        /// misses are skipped, so the logged spawned count can fall below count.
        /// </summary>
        private static void SpawnField(Player player, ItemDrop.ItemData weapon)
        {
            int count = Mathf.Clamp(RootboundWitchPlugin.CrookboundFieldRootCount.Value, 1, 64);
            float radius = Mathf.Max(3f, RootboundWitchPlugin.CrookboundFieldRadius.Value);
            float rotation = UnityEngine.Random.Range(0f, 360f);
            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                // A randomly rotated golden-angle spiral with square-root
                // spacing spreads the roots evenly over the disc.
                float radiusT = (i + 0.5f) / count;
                float distance = Mathf.Lerp(2.5f, radius, Mathf.Sqrt(radiusT));
                // Successive roots turn by 137.50777 degrees, so neighbours in the sequence don't
                // line up along one ray.
                float angle = rotation + i * 137.50777f;
                Vector3 candidate = player.transform.position
                    + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * distance;
                if (!TryFindGround(candidate, out Vector3 ground))
                    continue;
                var root = UnityEngine.Object.Instantiate(
                    _fieldRoot, ground, Quaternion.Euler(0f, angle + 180f, 0f));
                root.SetActive(true);
                var field = root.GetComponent<CrookboundFieldRoot>();
                // Assign writes owner, expiry and damage to the ZDO; a root without the component
                // still counts as spawned.
                if (field != null)
                    field.Assign(player, weapon);
                spawned++;
            }
            RootboundWitchPlugin.Log.LogInfo(
                $"Rootbound overencumbered retaliation for {player.GetPlayerName()}: {spawned}/{count} roots across {radius:0.#} m.");
        }

        /// <summary>
        /// Read by every continuation shot of the volley; a null value ends that volley.
        /// </summary>
        internal static GameObject Projectile => _projectile;

        /// <summary>
        /// Clones the player-cast attack, so the cast's base settings come from it. The attack
        /// fires exactly one projectile in one burst; the other 24 shots come from
        /// CrookboundVolleySeed. Eitr cost and force come from the root spell.
        /// </summary>
        private static Attack BuildPrimary(Attack playerCast, Attack rootAttack)
        {
            var a = playerCast.Clone();
            a.m_attackProjectile = _projectile;
            a.m_projectiles = 1;
            a.m_projectileBursts = 1;
            a.m_burstInterval = 0f;
            a.m_perBurstResourceUsage = false;
            a.m_projectileAccuracy = 10f;
            a.m_projectileAccuracyMin = 20f;
            a.m_randomVelocity = false;
            a.m_useCharacterFacing = false;
            a.m_useCharacterFacingYAim = false;
            a.m_damageMultiplier = 1f;
            a.m_forceMultiplier = rootAttack.m_forceMultiplier;
            a.m_attackEitr = rootAttack.m_attackEitr;
            a.m_attackEitrAdd = rootAttack.m_attackEitrAdd;
            // No health cost; each hit returns life to the caster instead.
            a.m_attackHealth = 0f;
            a.m_attackHealthPercentage = 0f;
            a.m_attackHealthLowBlockUse = false;
            // Negative configured life return is treated as 0.
            a.m_attackHealthReturnHit = Mathf.Max(
                0f, RootboundWitchPlugin.CrookboundProjectileLifeReturn.Value);
            return a;
        }

        // The secondary itself deals no damage and carries no health cost
        // or spawns; it only keeps the root spell's eitr cost.
        private static Attack BuildSecondary(ItemDrop.ItemData.SharedData rootSpell)
        {
            // With no root spell attack, the eitr cost stays whatever BuildAttack set, and the
            // added eitr cost becomes 0.
            var a = RootboundCrookSecondary.BuildAttack(rootSpell);
            a.m_attackEitr = rootSpell.m_attack != null ? rootSpell.m_attack.m_attackEitr : a.m_attackEitr;
            a.m_attackEitrAdd = rootSpell.m_attack != null ? rootSpell.m_attack.m_attackEitrAdd : 0f;
            a.m_attackHealth = 0f;
            a.m_attackHealthPercentage = 0f;
            a.m_attackHealthLowBlockUse = false;
            a.m_attackHealthReturnHit = 0f;
            a.m_spawnOnTrigger = null;
            a.m_spawnOnHit = null;
            a.m_spawnOnHitChance = 0f;
            a.m_damageMultiplier = 0f;
            a.m_forceMultiplier = 0f;
            return a;
        }

        /// <summary>
        /// Throws unless gdking_root_projectile carries a Projectile. The clone gets the seed
        /// component so every fired instance can drive or join a volley.
        /// </summary>
        private static GameObject RegisterProjectile()
        {
            var source = Require("gdking_root_projectile");
            if (source.GetComponent<Projectile>() == null)
                throw new InvalidOperationException(
                    "gdking_root_projectile is not a live Projectile prefab.");
            var prefab = PrefabManager.Instance.CreateClonedPrefab(ProjectilePrefab, source);
            // Scales only width and height; for example a scale of (1, 1, 1) becomes (0.075,
            // 0.075, 1), keeping the length along Z.
            prefab.transform.localScale = Vector3.Scale(
                prefab.transform.localScale, new Vector3(0.075f, 0.075f, 1f));
            prefab.AddComponent<CrookboundVolleySeed>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, true));
            return prefab;
        }

        /// <summary>
        /// Tries TentaRoot, then TentaRoot_wild. Throws unless the prefab has a Character, a
        /// MonsterAI and a ZNetView.
        /// </summary>
        private static GameObject RegisterFieldRoot()
        {
            var source = RootboundContent.FindPrefab("TentaRoot")
                ?? RootboundContent.FindPrefab("TentaRoot_wild");
            if (!source || source.GetComponent<Character>() == null
                || source.GetComponent<MonsterAI>() == null
                || source.GetComponent<ZNetView>() == null)
            {
                throw new InvalidOperationException(
                    "Neither live Elder TentaRoot prefab can host the Crookbound field.");
            }
            var prefab = PrefabManager.Instance.CreateClonedPrefab(FieldRootPrefab, source);
            var character = prefab.GetComponent<Character>();
            var ai = prefab.GetComponent<MonsterAI>();
            character.m_name = "$enemy_crookbound_field_root";
            // Player-spawned faction with doubled health (for example 100 becomes 200, with a
            // floor of 1), and fleeing disabled.
            character.m_faction = Character.Faction.PlayerSpawned;
            character.m_health = Mathf.Max(1f, character.m_health * 2f);
            ai.m_fleeIfLowHealth = 0f;
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            var drop = prefab.GetComponent<CharacterDrop>();
            if (drop != null)
                drop.m_drops.Clear();
            var spawnArea = prefab.GetComponent<SpawnArea>();
            // Removed from the clone so summoned roots carry no SpawnArea.
            if (spawnArea != null)
                UnityEngine.Object.DestroyImmediate(spawnArea);
            // Reuses an existing Tameable or adds one. Roots start tamed, cannot be commanded, and
            // are unsummoned 10 seconds after their owner logs out.
            var tameable = prefab.GetComponent<Tameable>() ?? prefab.AddComponent<Tameable>();
            tameable.m_startsTamed = true;
            tameable.m_commandable = false;
            tameable.m_unsummonOnOwnerLogoutSeconds = 10f;
            prefab.AddComponent<CrookboundFieldRoot>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, true));
            return prefab;
        }

        /// <summary>
        /// The true flag also reaches inactive children, so every light and particle emitter under
        /// the staff is switched off.
        /// </summary>
        private static void ApplyBareCrookVisual(GameObject staff)
        {
            ReclaimedStaffVisual.Apply(staff);
            ReclaimedStaffVisual.RemoveGeneratedOvergrowth(staff);
            FrostedStaffVisual.RemoveDeadCoreOnly(staff, "Crookbound Root");
            foreach (var light in staff.GetComponentsInChildren<Light>(true))
                light.enabled = false;
            foreach (var particle in staff.GetComponentsInChildren<ParticleSystem>(true))
            {
                var emission = particle.emission;
                emission.enabled = false;
            }
        }

        /// <summary>
        /// Casts 80 m down from 35 m above the candidate, so it finds surfaces from 35 m above to
        /// 45 m below it, ignoring triggers. A hit is lifted 5 cm; on a miss, ground is set to the
        /// candidate and the method returns false.
        /// </summary>
        private static bool TryFindGround(Vector3 candidate, out Vector3 ground)
        {
            int mask = LayerMask.GetMask(
                "terrain", "Default", "static_solid", "piece", "piece_nonsolid");
            if (Physics.Raycast(candidate + Vector3.up * 35f, Vector3.down,
                out RaycastHit hit, 80f, mask, QueryTriggerInteraction.Ignore))
            {
                ground = hit.point + Vector3.up * 0.05f;
                return true;
            }
            ground = candidate;
            return false;
        }

        /// <summary>
        /// Level 1 workbench recipe, also used as the repair station. Jotunn rejecting the recipe
        /// throws, which stops registration.
        /// </summary>
        private static void AddRecipe(ItemDrop result)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_CrookboundRoot";
            recipe.m_item = result;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            var workbench = Require("piece_workbench");
            recipe.m_craftingStation = workbench.GetComponent<CraftingStation>();
            recipe.m_repairStation = recipe.m_craftingStation;
            recipe.m_minStationLevel = 1;
            var bill = new List<Piece.Requirement>();
            AddTier(bill, 1, "MycelialCrook", 1);
            AddTier(bill, 1, "CryptKey", 1);
            AddTier(bill, 1, "Wishbone", 1);
            AddTier(bill, 1, "Eitr", 30);
            // Eitr is listed in two tiers, so the bill holds two separate Eitr requirements.
            AddTier(bill, 2, "Eitr", 15);
            AddTier(bill, 2, "YggdrasilWood", 10);
            AddTier(bill, 2, "Mandible", 5);
            AddTier(bill, 3, "AskHide", 6);
            AddTier(bill, 3, "CelestialFeather", 4);
            AddTier(bill, 3, "CharredBone", 8);
            // FirstExisting resolves each of these materials to whichever spelling is registered.
            AddTier(bill, 4, FirstExisting("FrostCore", "Frostcore"), 3);
            AddTier(bill, 4, FirstExisting("Frostwood", "FrostWood", "Timberwood"), 12);
            AddTier(bill, 4, FirstExisting("MooseHide", "Moosehide"), 4);
            recipe.m_resources = bill.ToArray();
            if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, false, false)))
                throw new InvalidOperationException("Jotunn rejected " + recipe.name);
        }

        /// <summary>
        /// The requirement's own cost is 1 for the tier-1 row and 0 for every other row, with no
        /// per-level cost. The real amount for each tier goes to TieredRecipeCosts.Register
        /// together with the same requirement object.
        /// </summary>
        private static void AddTier(List<Piece.Requirement> requirements, int quality,
            string prefabName, int amount)
        {
            var item = Require(prefabName).GetComponent<ItemDrop>();
            if (item == null)
                throw new InvalidOperationException(
                    "Crookbound Root recipe item has no ItemDrop: " + prefabName);
            var requirement = new Piece.Requirement
            {
                m_resItem = item,
                m_amount = quality == 1 ? 1 : 0,
                m_amountPerLevel = 0,
                m_recover = true,
                m_upgraderResource = false
            };
            requirements.Add(requirement);
            TieredRecipeCosts.Register(requirement, quality, amount);
        }

        /// <summary>
        /// Returns the first name whose prefab passes Unity's bool test. If none does, it throws
        /// listing every candidate joined by |.
        /// </summary>
        private static string FirstExisting(params string[] candidates)
        {
            string found = candidates.FirstOrDefault(candidate =>
                RootboundContent.FindPrefab(candidate));
            if (found == null)
                throw new InvalidOperationException(
                    "Crookbound Root upgrade material is missing: " + string.Join("|", candidates));
            return found;
        }

        /// <summary>
        /// Unity's bool test rejects both null and destroyed prefabs, and the exception names the
        /// missing prefab.
        /// </summary>
        private static GameObject Require(string name)
        {
            var prefab = RootboundContent.FindPrefab(name);
            if (!prefab)
                throw new InvalidOperationException(
                    "Crookbound Root requires live prefab: " + name);
            return prefab;
        }
    }

    // The first projectile of a cast fires the rest of the 25-shot volley;
    // shots marked as continuations spawn nothing further.
    internal sealed class CrookboundVolleySeed : MonoBehaviour
    {
        /// <summary>
        /// Reads the projectile's private velocity so the continuation shots reuse the seed's
        /// launch speed.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, Vector3> Velocity =
            AccessTools.FieldRefAccess<Projectile, Vector3>("m_vel");
        /// <summary>
        /// The coroutine sets this right after Instantiate returns. Start runs later than that, so
        /// the flag is already set when Start checks it.
        /// </summary>
        private bool _continuation;

        internal void MarkContinuation()
        {
            _continuation = true;
        }

        /// <summary>
        /// Only an unmarked projectile starts a volley, and only when the plugin exists and the
        /// owner is the local player or not a player at all. It first moves the seed 0.45 m ahead
        /// of the owner's eye, using transform.forward when the look direction is near zero. The
        /// coroutine runs on the plugin, so it is not tied to this projectile's lifetime.
        /// </summary>
        private void Start()
        {
            if (_continuation || !RootboundWitchPlugin.Instance)
                return;
            var seed = GetComponent<Projectile>();
            var owner = seed ? FrostedRootProjectileState.Owner(seed) : null;
            var ownerPlayer = owner as Player;
            if (!seed || (ownerPlayer != null && ownerPlayer != Player.m_localPlayer))
                return;
            if (owner)
            {
                var facing = owner.GetLookDir();
                if (facing.sqrMagnitude < 0.01f)
                    facing = owner.transform.forward;
                seed.transform.position = owner.GetEyePoint() + facing.normalized * 0.45f;
            }
            RootboundWitchPlugin.Instance.StartCoroutine(ContinueVolley(seed));
        }

        /// <summary>
        /// Owner, hit data, weapon and ammo are captured once from the seed. The sequence runs from
        /// 1 to 24, 0.1 s apart, so 24 shots follow the seed over about 2.4 s, 25 in all. Speed is
        /// at least 8. The volley stops early if the owner or the prefab disappears.
        /// </summary>
        private static IEnumerator ContinueVolley(Projectile seed)
        {
            var owner = FrostedRootProjectileState.Owner(seed);
            var hit = FrostedRootProjectileState.HitData(seed);
            var weapon = FrostedRootProjectileState.Weapon(seed);
            var ammo = FrostedRootProjectileState.Ammo(seed);
            // The muzzle is stored in the owner's local space, so later shots move and turn with
            // the owner.
            Vector3 localMuzzle = owner
                ? owner.transform.InverseTransformPoint(seed.transform.position)
                : Vector3.zero;
            Vector3 launch = Velocity(seed);
            float speed = Mathf.Max(8f, launch.magnitude);
            // Fallback direction order: launch velocity, then the owner's look direction, then
            // world forward.
            Vector3 fallbackForward = launch.sqrMagnitude > 0.01f
                ? launch.normalized
                : owner ? owner.GetLookDir().normalized : Vector3.forward;
            float hitNoise = seed.m_hitNoise;
            for (int sequence = 1; sequence < 25; sequence++)
            {
                yield return new WaitForSeconds(0.1f);
                var projectilePrefab = CrookboundRootStaff.Projectile;
                if (!owner || !projectilePrefab)
                    yield break;
                var muzzle = owner.transform.TransformPoint(localMuzzle);
                // Each shot leaves from the owner's muzzle point along the
                // current look direction, scattered randomly by up to 5 degrees.
                var forward = owner.GetLookDir().normalized;
                if (forward.sqrMagnitude < 0.01f)
                    forward = fallbackForward;
                Vector2 spray = UnityEngine.Random.insideUnitCircle * 5f;
                // For example, a spray of (3, -4) gives Euler(4, 3, 0): 4 degrees of pitch and 3
                // of yaw around the look direction.
                var direction = Quaternion.Euler(-spray.y, spray.x, 0f) * forward;
                var shot = UnityEngine.Object.Instantiate(
                    projectilePrefab, muzzle, Quaternion.LookRotation(direction));
                var continuation = shot.GetComponent<CrookboundVolleySeed>();
                if (continuation != null)
                    continuation.MarkContinuation();
                // Each shot gets its own HitData clone, or a fresh HitData when the seed had none,
                // so shots never share one instance.
                shot.GetComponent<Projectile>().Setup(owner, direction * speed, hitNoise,
                    hit != null ? hit.Clone() : new HitData(), weapon, ammo);
            }
        }
    }

    // Lives on every summoned field root. The owner, expiry and damage are
    // synced through the ZDO; the root dies once its time runs out.
    internal sealed class CrookboundFieldRoot : MonoBehaviour
    {
        private const string OwnerKey = "BELROLIA_CrookboundRootOwner";
        private const string ExpiresKey = "BELROLIA_CrookboundRootExpires";
        private const string QualityKey = "BELROLIA_CrookboundRootQuality";
        /// <summary>
        /// Prefix for the damage keys; each damage type is stored under the prefix plus its own
        /// suffix.
        /// </summary>
        private const string DamageKey = "BELROLIA_CrookboundRootDamage_";

        /// <summary>
        /// Local copies refreshed from the ZDO by ReadState; they only hold meaning of their own
        /// for a root that has no ZDO.
        /// </summary>
        private ZNetView _view;
        private MonsterAI _ai;
        private Character _character;
        private long _ownerId;
        private float _expiresAt;
        private HitData.DamageTypes _damage;

        /// <summary>
        /// Tames the root and stops it despawning by day. ReadState then loads any values already
        /// synced, so a client that loads an existing root picks them up.
        /// </summary>
        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();
            _character = GetComponent<Character>();
            if (_ai != null)
            {
                _ai.MakeTame();
                _ai.SetDespawnInDay(false);
            }
            ReadState();
        }

        /// <summary>
        /// Does nothing until an expiry is set (above 0) and the network time reaches it. Only the
        /// ZDO owner, or a root without a ZDO, performs the kill, so other clients don't issue it.
        /// </summary>
        private void Update()
        {
            ReadState();
            if (_expiresAt <= 0f || ZNet.instance.GetTimeSeconds() < _expiresAt
                || _character == null || _character.IsDead())
                return;
            if (_view == null || _view.GetZDO() == null || _view.IsOwner())
                RootboundSummonRecall.Kill(_character, _view);
        }

        /// <summary>
        /// Called on the spawning client right after the root is instantiated. Expiry is now plus
        /// the configured duration, at least 5 s; for example a setting of 3 gives 5 s. Damage is a
        /// snapshot of the weapon taken at this moment.
        /// </summary>
        internal void Assign(Player owner, ItemDrop.ItemData weapon)
        {
            _ownerId = owner.GetPlayerID();
            _expiresAt = (float)ZNet.instance.GetTimeSeconds()
                + Mathf.Max(5f, RootboundWitchPlugin.CrookboundFieldDuration.Value);
            _damage = weapon.GetDamage();
            if (_view != null && _view.GetZDO() != null)
            {
                var zdo = _view.GetZDO();
                zdo.Set(OwnerKey, _ownerId);
                zdo.Set(ExpiresKey, _expiresAt);
                zdo.Set(QualityKey, weapon.m_quality);
                WriteDamage(zdo, _damage);
            }
            if (_ai != null)
                _ai.MakeTame();
        }

        /// <summary>
        /// Returning false cancels the hit in the prefix. Only the ZDO owner proceeds. The owning
        /// player must be found among the loaded players and the target must be their enemy, or the
        /// hit is dropped. The hit then takes the stored damage, elemental magic skill and quality.
        /// The owner heals by a fraction clamped to 0..1 of the total; for example 40 damage with a
        /// fraction of 0.25 heals 10.
        /// </summary>
        internal bool TryPrepareHit(Character target, ref HitData hit)
        {
            ReadState();
            // Damage RPC goes to the field-root owner. Never let each client
            // strike independently when several players are nearby.
            if (_view != null && _view.GetZDO() != null && !_view.IsOwner())
                return false;
            var owner = Player.GetAllPlayers().FirstOrDefault(
                player => player != null && player.GetPlayerID() == _ownerId);
            if (owner == null || target == null || target.IsDead()
                || !BaseAI.IsEnemy(owner, target))
                return false;

            hit.m_damage = _damage;
            hit.m_skill = Skills.SkillType.ElementalMagic;
            if (_view != null && _view.GetZDO() != null)
                hit.m_itemLevel = (short)Mathf.Max(1, _view.GetZDO().GetInt(QualityKey, 1));
            float heal = Mathf.Max(0f, hit.GetTotalDamage())
                * Mathf.Clamp01(RootboundWitchPlugin.CrookboundFieldLifeStealFraction.Value);
            if (heal > 0.001f)
                owner.Heal(heal, true);
            return true;
        }

        /// <summary>
        /// The current fields serve as fallbacks, so missing keys leave the cached values
        /// unchanged.
        /// </summary>
        private void ReadState()
        {
            if (_view == null || _view.GetZDO() == null)
                return;
            var zdo = _view.GetZDO();
            _ownerId = zdo.GetLong(OwnerKey, _ownerId);
            _expiresAt = zdo.GetFloat(ExpiresKey, _expiresAt);
            _damage = ReadDamage(zdo, _damage);
        }

        /// <summary>
        /// Writes eleven damage fields, each under its own key; the suffixes must match those in
        /// ReadDamage.
        /// </summary>
        private static void WriteDamage(ZDO zdo, HitData.DamageTypes damage)
        {
            zdo.Set(DamageKey + "raw", damage.m_damage);
            zdo.Set(DamageKey + "blunt", damage.m_blunt);
            zdo.Set(DamageKey + "slash", damage.m_slash);
            zdo.Set(DamageKey + "pierce", damage.m_pierce);
            zdo.Set(DamageKey + "fire", damage.m_fire);
            zdo.Set(DamageKey + "frost", damage.m_frost);
            zdo.Set(DamageKey + "lightning", damage.m_lightning);
            zdo.Set(DamageKey + "poison", damage.m_poison);
            zdo.Set(DamageKey + "spirit", damage.m_spirit);
            zdo.Set(DamageKey + "chop", damage.m_chop);
            zdo.Set(DamageKey + "pickaxe", damage.m_pickaxe);
        }

        private static HitData.DamageTypes ReadDamage(
            ZDO zdo, HitData.DamageTypes fallback)
        {
            return new HitData.DamageTypes
            {
                m_damage = zdo.GetFloat(DamageKey + "raw", fallback.m_damage),
                m_blunt = zdo.GetFloat(DamageKey + "blunt", fallback.m_blunt),
                m_slash = zdo.GetFloat(DamageKey + "slash", fallback.m_slash),
                m_pierce = zdo.GetFloat(DamageKey + "pierce", fallback.m_pierce),
                m_fire = zdo.GetFloat(DamageKey + "fire", fallback.m_fire),
                m_frost = zdo.GetFloat(DamageKey + "frost", fallback.m_frost),
                m_lightning = zdo.GetFloat(DamageKey + "lightning", fallback.m_lightning),
                m_poison = zdo.GetFloat(DamageKey + "poison", fallback.m_poison),
                m_spirit = zdo.GetFloat(DamageKey + "spirit", fallback.m_spirit),
                m_chop = zdo.GetFloat(DamageKey + "chop", fallback.m_chop),
                m_pickaxe = zdo.GetFloat(DamageKey + "pickaxe", fallback.m_pickaxe)
            };
        }
    }

    // Field roots have no weapon; their hits take the stored staff damage,
    // skill and quality, and heal the owning player.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class CrookboundFieldLifestealPatch
    {
        /// <summary>
        /// Returning false skips the original Character.Damage. Hits whose attacker has no
        /// CrookboundFieldRoot pass through unchanged.
        /// </summary>
        private static bool Prefix(Character __instance, ref HitData hit)
        {
            var attacker = hit != null ? hit.GetAttacker() : null;
            var field = attacker ? attacker.GetComponent<CrookboundFieldRoot>() : null;
            return field == null || field.TryPrepareHit(__instance, ref hit);
        }
    }

    // When an enemy damages the player, try to answer with a root field
    // (full set and overencumbered, subject to a cooldown).
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class RootboundOverencumberedRetaliationPatch
    {
        /// <summary>
        /// __1 is the HitData argument of RPC_Damage. Self-damage, hits totalling 0.001 or less and
        /// non-enemy attackers are ignored, and TryArmourRetaliation further limits this to the
        /// local player.
        /// </summary>
        private static void Postfix(Character __instance, HitData __1)
        {
            var target = __instance as Player;
            var attacker = __1 != null ? __1.GetAttacker() : null;
            if (target == null || attacker == null || attacker == target
                || __1.GetTotalDamage() <= 0.001f
                || !BaseAI.IsEnemy(target, attacker))
                return;
            CrookboundRootStaff.TryArmourRetaliation(target);
        }
    }
}
