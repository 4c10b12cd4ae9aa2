/*
 * Adds Spirit Caller features at startup and provides the Attack hooks that run during casting.
 * The three Register methods read live prefabs found through RootboundContent and throw
 * InvalidOperationException when anything they depend on is missing.
 * RegisterNorthernVengeanceShield stores the Staff of Protection's projectile and status effect in
 * static fields, and the Northern Vengeance attack hooks read those fields, so it has to run
 * before them. RegisterSoulCaller clones the ShadowPerson into the soul warrior and builds a new
 * staff whose spawn projectile calls that warrior. The Attack extensions recognise an attack by
 * its weapon prefab, then queue ownership, enforce the per-owner soul cap, swap in a per-cast
 * weapon copy, or recall summons through RootboundSpiritCallerOwnership.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using SoftReferenceableAssets;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    internal static class SpiritCallerExtensions
    {
        /// <summary>
        /// Prefab names of the animal spirits the vanilla Spirit Caller can summon. Each one must
        /// already be loaded and must carry Character, BaseAI and ZNetView for registration to
        /// succeed.
        /// </summary>
        private static readonly string[] VanillaSpiritPrefabs =
        {
            "Bjorn_spiritcaller",
            "Moose_spiritcaller",
            "Wolf_spiritcaller",
            "Boar_spiritcaller"
        };

        private const string VanillaSpiritCallerPrefab = "StaffSpiritCaller";
        private const string NorthernVengeancePrefab = "StaffFrostOrbs";
        private const string ProtectionStaffPrefab = "StaffShield";
        private const string SoulWarriorPrefab = "RootboundSoulWarrior";
        private const string SoulSpawnPrefab = "RootboundSoulCallerSpawn";

        /// <summary>
        /// Harmony field accessors that read and write Attack's non-public m_character and m_weapon
        /// fields. PrepareNorthernVengeanceShieldAttack uses the writable AttackWeapon reference to
        /// put a per-cast weapon into the attack.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
        /// <summary>
        /// Object.MemberwiseClone is protected, so it is called through reflection to make a
        /// shallow copy of SharedData for each Northern Vengeance shield cast.
        /// </summary>
        private static readonly MethodInfo MemberwiseCloneMethod =
            AccessTools.Method(typeof(object), "MemberwiseClone");
        /// <summary>
        /// Set by RegisterNorthernVengeanceShield or RegisterSoulCaller. The shield hooks treat a
        /// missing projectile or status effect as not registered: the check returns false and the
        /// prepare step throws.
        /// </summary>
        private static GameObject _soulWarrior;
        private static GameObject _protectionAttackProjectile;
        private static StatusEffect _protectionStatusEffect;
        // Keep loaded soft references held so the source prefabs stay
        // available while their clones are built.
        private static SoftReference<GameObject> _shadowPersonReference;
        private static SoftReference<GameObject> _fallenWarriorReference;

        internal static void RegisterVanillaQol()
        {
            // Replaces the vanilla staff's secondary attack with the recall strike, which later
            // reaches RecallVanilla.
            RequireItem(VanillaSpiritCallerPrefab).m_itemData.m_shared.m_secondaryAttack =
                RootboundSummonRecall.BuildAxeStrikeAttack();

            foreach (string prefabName in VanillaSpiritPrefabs)
            {
                GameObject spirit = Require(prefabName);
                // All three components are required, and a missing one stops registration with the
                // prefab name in the message. This check runs before the ownership component is
                // added.
                if (spirit.GetComponent<Character>() == null ||
                    spirit.GetComponent<BaseAI>() == null ||
                    spirit.GetComponent<ZNetView>() == null)
                {
                    throw new InvalidOperationException(
                        "Spirit Caller summon is missing its live character/AI/network contract: " +
                        prefabName);
                }

                // Checking for the component first means a second call does not attach a duplicate
                // ownership component.
                if (spirit.GetComponent<RootboundSpiritCallerOwnership>() == null)
                {
                    spirit.AddComponent<RootboundSpiritCallerOwnership>();
                }
            }

            RootboundWitchPlugin.Log.LogInfo(
                "Vanilla Spirit Caller QOL registered: all four live animal " +
                "spirits keep a 15-metre owner boundary, ignore owner collision, " +
                "and answer an owner-only secondary recall.");
        }

        internal static void RegisterNorthernVengeanceShield()
        {
            ItemDrop vengeance = RequireItem(NorthernVengeancePrefab);
            ItemDrop protection = RequireItem(ProtectionStaffPrefab);
            // The shield cast reuses the Staff of Protection's primary attack, so a staff without
            // one is treated as a fatal setup error.
            Attack live = protection.m_itemData.m_shared.m_attack;
            if (live == null)
            {
                throw new InvalidOperationException(
                    "The live Staff of Protection has no primary shield attack.");
            }

            // These two statics form the fingerprint and the payload for later casts. The
            // projectile identifies the cast, and the status effect is put into each per-cast copy
            // of the shared data.
            _protectionAttackProjectile = live.m_attackProjectile;
            _protectionStatusEffect = protection.m_itemData.m_shared.m_attackStatusEffect;
            if (!_protectionAttackProjectile || !_protectionStatusEffect)
            {
                throw new InvalidOperationException(
                    "The live Staff of Protection is missing its projectile or protection status effect.");
            }

            // Share only the cast template. The prepare hook clones Item and
            // SharedData for every secondary activation, so Northern
            // Vengeance's live item prefab never becomes mutable shared state.
            vengeance.m_itemData.m_shared.m_secondaryAttack = live.Clone();
            RootboundWitchPlugin.Log.LogInfo(
                "Northern Vengeance secondary now carries the live Staff of " +
                "Protection cast plus an attack-local protection status " +
                "carrier, allowing its blue and red bubbles to coexist. The " +
                "primary frost shield and both donors are unchanged.");
        }

        internal static void RegisterSoulCaller()
        {
            // Prefers the already-registered prefab and falls back to loading it through a soft
            // reference. Either source must still pass the Humanoid, MonsterAI and ZNetView check.
            GameObject source = RootboundContent.FindPrefab("ShadowPerson") ??
                LoadShadowPerson();
            if (source == null || source.GetComponent<Humanoid>() == null ||
                source.GetComponent<MonsterAI>() == null ||
                source.GetComponent<ZNetView>() == null)
            {
                throw new InvalidOperationException(
                    "The live Deep North ShadowPerson prefab is unavailable or lacks its armed humanoid AI contract.");
            }

            // The warrior is configured before it is handed to Jotunn, so every spawned instance
            // starts from the changed prefab.
            _soulWarrior = PrefabManager.Instance.CreateClonedPrefab(
                SoulWarriorPrefab,
                source);
            ConfigureSoulWarriorPrefab(_soulWarrior);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(
                _soulWarrior,
                fixReference: true));

            ItemDrop staff = RequireItem(VanillaSpiritCallerPrefab);
            // The new item is built from the Spirit Caller prefab. Its shared data is then changed
            // field by field, and the vanilla staff keeps its own values.
            var customItem = new CustomItem("SoulCaller", VanillaSpiritCallerPrefab);
            ItemDrop.ItemData.SharedData shared = customItem.ItemDrop.m_itemData.m_shared;

            // Works on a clone of the vanilla primary attack, so pointing it at the new projectile
            // below leaves the vanilla staff's spawn unchanged.
            Attack spawn = staff.m_itemData.m_shared.m_attack.Clone();
            if (!spawn.m_attackProjectile)
            {
                throw new InvalidOperationException(
                    "The live Spirit Caller has no SpawnAbility projectile to convert.");
            }

            // The projectile is cloned as its own prefab so its SpawnAbility can call the soul
            // warrior without changing the vanilla projectile that spawns animal spirits.
            GameObject projectile = PrefabManager.Instance.CreateClonedPrefab(
                SoulSpawnPrefab,
                spawn.m_attackProjectile);

            SpawnAbility soulSpawn = projectile.GetComponent<SpawnAbility>();
            if (soulSpawn == null)
            {
                throw new InvalidOperationException(
                    "The cloned Spirit Caller projectile has no SpawnAbility.");
            }

            soulSpawn.m_spawnPrefab = new[] { _soulWarrior };
            // The warrior has an empty name, so the engine's name-based
            // spawn census is disabled; Rootbound's per-owner quality cap
            // is the real Soul Caller limit.
            soulSpawn.m_maxSpawned = 0;
            // Level-based instance limits are turned off, and any level-up settings are cleared,
            // so no built-in count caps the souls. PrepareSoulSpawn enforces the limit instead.
            soulSpawn.m_setMaxInstancesFromWeaponLevel = false;
            if (soulSpawn.m_levelUpSettings != null)
            {
                soulSpawn.m_levelUpSettings.Clear();
            }
            // Spawned souls are commanded and alerted as soon as they appear.
            soulSpawn.m_commandOnSpawn = true;
            soulSpawn.m_alertSpawnedCreature = true;

            // The projectile is registered before the attack refers to it, and fixReference lets
            // Jotunn resolve references inside the cloned prefab.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(
                projectile,
                fixReference: true));

            spawn.m_attackProjectile = projectile;
            shared.m_name = "$item_rootbound_soul_caller";
            shared.m_description = "$item_rootbound_soul_caller_desc";
            // Quality runs from 1 to 4. This matches the clamp in PrepareSoulSpawn and the four
            // recipe tiers built in RegisterSoulCallerRecipe.
            shared.m_maxQuality = 4;
            shared.m_maxStackSize = 1;
            shared.m_weight = staff.m_itemData.m_shared.m_weight;
            shared.m_attack = spawn;
            // The secondary attack uses the same recall strike as the vanilla staff. RecallSoul
            // tells the two apart by the soulWarrior flag.
            shared.m_secondaryAttack = RootboundSummonRecall.BuildAxeStrikeAttack();

            // The staff itself deals no impact damage.
            shared.m_damages = default;
            shared.m_damagesPerLevel = default;
            shared.m_attackForce = 0f;

            ItemManager.Instance.AddItem(customItem);
            // Called after AddItem. The recipe refers to customItem.ItemDrop as its result.
            RegisterSoulCallerRecipe(customItem.ItemDrop);

            RootboundWitchPlugin.Log.LogInfo(
                "Soul Caller registered from the genuine blue ShadowPerson " +
                "village spirit: nameless, armed, owner-bound, quiet while " +
                "idle, no drops, 15-metre boundary, secondary recall, and a " +
                "per-owner quality cap of one through four souls.");
        }

        /// <summary>
        /// An attack counts as the shield cast only if its projectile is the same object as the
        /// stored Staff of Protection projectile and its weapon is Northern Vengeance. The Staff of
        /// Protection itself fails the second test, and the frost-orb primary fails the first.
        /// Before registration the stored projectile is missing, so this returns false.
        /// </summary>
        internal static bool IsNorthernVengeanceShieldAttack(this Attack attack)
        {
            // Only the secondary cast shares the Staff of Protection's projectile.
            return attack != null &&
                _protectionAttackProjectile &&
                attack.m_attackProjectile == _protectionAttackProjectile &&
                RootboundState.HasPrefab(AttackWeapon(attack), NorthernVengeancePrefab);
        }

        /// <summary>
        /// Gives a single cast its own weapon. The item and its SharedData are both copied, the
        /// copy gets the protection status effect, and the copy is written into the attack's
        /// m_weapon. The attack then applies the blue bubble through its own item while the
        /// player's real item stays unchanged.
        /// </summary>
        internal static void PrepareNorthernVengeanceShieldAttack(this Attack attack)
        {
            ItemDrop.ItemData weapon = AttackWeapon(attack);
            if (weapon == null || weapon.m_shared == null ||
                !_protectionStatusEffect)
            {
                throw new InvalidOperationException(
                    "Northern Vengeance protection cast could not construct its isolated status carrier.");
            }

            ItemDrop.ItemData ability = weapon.Clone();
            // The copy is shallow: fields of the new SharedData object point to the same objects
            // as the original, and only the field assigned below is replaced.
            ability.m_shared = (ItemDrop.ItemData.SharedData)
                MemberwiseCloneMethod.Invoke(weapon.m_shared, null);

            // Replace only this attack's copied shared data, not the live
            // Northern Vengeance item.
            ability.m_shared.m_attackStatusEffect = _protectionStatusEffect;
            AttackWeapon(attack) = ability;
        }

        /// <summary>
        /// The attack is recognised purely by the prefab of the weapon it was made with. A null
        /// attack returns false.
        /// </summary>
        internal static bool IsVanillaAttack(this Attack attack)
        {
            return attack != null &&
                RootboundState.HasPrefab(AttackWeapon(attack), VanillaSpiritCallerPrefab);
        }

        internal static bool IsSoulAttack(this Attack attack)
        {
            return attack != null &&
                RootboundState.HasPrefab(AttackWeapon(attack), "SoulCaller");
        }

        /// <summary>
        /// Queues ownership only when the local client has authority over the caster and the attack
        /// has a positive eitr cost. The 0.001 threshold skips free or zero-cost attacks. A
        /// non-player caster produces a null player, and the result then depends on
        /// HasLocalAttackAuthority.
        /// </summary>
        internal static void PrepareVanillaSpawn(this Attack attack)
        {
            var player = AttackCharacter(attack) as Player;
            if (RootboundSummonRecall.HasLocalAttackAuthority(player) &&
                attack.m_attackEitr > 0.001f)
            {
                RootboundSpiritCallerOwnership.QueueSpawn(player, soulWarrior: false);
            }
        }

        /// <summary>
        /// Returns false only when the caster is at the soul cap, after showing the cap message.
        /// Every other path returns true, including when this client lacks authority or the cast
        /// has no eitr cost; in those cases nothing is queued.
        /// </summary>
        internal static bool PrepareSoulSpawn(this Attack attack)
        {
            var player = AttackCharacter(attack) as Player;
            if (!RootboundSummonRecall.HasLocalAttackAuthority(player) ||
                attack.m_attackEitr <= 0.001f)
            {
                return true;
            }

            // Weapon quality sets the cap and is clamped to 1 through 4. For example, a missing
            // weapon gives 1 and a quality of 6 gives 4. The clamped value and the player ID go to
            // CanCallSoul.
            int quality = Mathf.Clamp(AttackWeapon(attack)?.m_quality ?? 1, 1, 4);
            if (!RootboundSpiritCallerOwnership.CanCallSoul(
                player.GetPlayerID(), quality))
            {
                RootboundState.Show("$msg_rootbound_soul_caller_cap");
                return false;
            }

            RootboundSpiritCallerOwnership.QueueSpawn(player, soulWarrior: true);
            return true;
        }

        /// <summary>
        /// The message is shown only when Recall returns true. A null or non-player caster does
        /// nothing.
        /// </summary>
        internal static void RecallVanilla(Attack attack)
        {
            var player = AttackCharacter(attack) as Player;
            if (player != null && RootboundSpiritCallerOwnership.Recall(
                player.GetPlayerID(), soulWarrior: false))
            {
                RootboundState.Show("$msg_rootbound_spirit_caller_recalled");
            }
        }

        /// <summary>
        /// Same path as RecallVanilla, but with soulWarrior set to true, so only the player's soul
        /// warriors are recalled.
        /// </summary>
        internal static void RecallSoul(Attack attack)
        {
            var player = AttackCharacter(attack) as Player;
            if (player != null && RootboundSpiritCallerOwnership.Recall(
                player.GetPlayerID(), soulWarrior: true))
            {
                RootboundState.Show("$msg_rootbound_soul_warrior_recalled");
            }
        }

        /// <summary>
        /// Receives the fresh clone from RegisterSoulCaller and assumes it still has the Humanoid
        /// and MonsterAI components checked there. Every change lands on the prefab before it is
        /// registered.
        /// </summary>
        private static void ConfigureSoulWarriorPrefab(GameObject clone)
        {
            Humanoid warrior = clone.GetComponent<Humanoid>();
            MonsterAI ai = clone.GetComponent<MonsterAI>();

            // The warrior is nameless.
            warrior.m_name = string.Empty;
            // PlayerSpawned faction. Both target flags are cleared, so the warrior can target and
            // be targeted by AI.
            warrior.m_faction = Character.Faction.PlayerSpawned;
            warrior.m_aiSkipTarget = false;
            warrior.m_aiCannotTargetOthers = false;
            // Never present the warrior as a boss.
            warrior.m_hideHud = false;
            warrior.m_boss = false;
            warrior.m_dontHideBossHud = false;
            warrior.m_bossEvent = string.Empty;
            warrior.m_defeatSetGlobalKey = string.Empty;

            // The Fallen Warrior donor is optional. If it cannot be found or loaded, the
            // equipment, defence and AI timing blocks below are skipped, and the warrior keeps the
            // ShadowPerson's own values.
            GameObject donor = RootboundContent.FindPrefab("FallenWarrior") ??
                LoadFallenWarrior();
            Humanoid fallenWarrior = donor
                ? donor.GetComponent<Humanoid>()
                : null;
            MonsterAI fallenAi = donor
                ? donor.GetComponent<MonsterAI>()
                : null;
            // Borrow the Fallen Warrior's defences and equipment pools.
            if (fallenWarrior != null)
            {
                // These fields are taken directly from the donor, so the warrior's defences and
                // its weapon, shield, armour and item pools match the Fallen Warrior's.
                warrior.m_damageModifiers = fallenWarrior.m_damageModifiers;
                warrior.m_defaultItems = fallenWarrior.m_defaultItems;
                warrior.m_randomWeapon = fallenWarrior.m_randomWeapon;
                warrior.m_randomShield = fallenWarrior.m_randomShield;
                warrior.m_randomArmor = fallenWarrior.m_randomArmor;
                warrior.m_randomItems = fallenWarrior.m_randomItems;
                warrior.m_randomSets = fallenWarrior.m_randomSets;
                warrior.m_unarmedWeapon = fallenWarrior.m_unarmedWeapon;
            }
            if (fallenAi != null)
            {
                // Alerting and noise wake-up are enabled only alongside the donor's view angle and
                // attack interval, inside this donor-present branch.
                ai.m_canBeAlerted = true;
                ai.m_passiveAggresive = false;
                ai.m_noiseWakeup = true;
                ai.m_viewAngle = fallenAi.m_viewAngle;
                ai.m_minAttackInterval = fallenAi.m_minAttackInterval;
            }
            // Whatever the donor, the warrior never flees and does not attack player-built
            // objects.
            ai.m_fleeIfLowHealth = 0f;
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_fleeIfNotAlerted = false;
            ai.m_attackPlayerObjects = false;
            // Each sense range is raised to at least a floor and never lowered. For example, a
            // view range of 30 becomes 55, and 70 stays 70.
            ai.m_viewRange = Mathf.Max(ai.m_viewRange, 55f);
            ai.m_hearRange = Mathf.Max(ai.m_hearRange, 45f);
            ai.m_alertRange = Mathf.Max(ai.m_alertRange, 45f);
            ai.m_maxChaseDistance = Mathf.Max(ai.m_maxChaseDistance, 90f);

            // No drops on death.
            CharacterDrop drops = clone.GetComponent<CharacterDrop>();
            // Clearing the list empties the drop table in place. A clone without CharacterDrop, or
            // with a null list, is left as it is.
            if (drops != null && drops.m_drops != null)
            {
                drops.m_drops.Clear();
            }

            // Keep the idle warrior quiet: no Talker and no looping audio.
            Talker talker = clone.GetComponent<Talker>();
            if (talker != null)
            {
                // DestroyImmediate is used because this is a prefab being set up, not a live scene
                // object, so the Talker must be gone before the prefab is registered and
                // instantiated.
                UnityEngine.Object.DestroyImmediate(talker);
            }
            // The search includes inactive children. Only looping sources are stopped and
            // disabled, so one-shot sounds such as attack or hit effects keep working.
            foreach (AudioSource source in clone.GetComponentsInChildren<AudioSource>(true))
            {
                if (!source.loop)
                {
                    continue;
                }

                source.playOnAwake = false;
                source.Stop();
                source.enabled = false;
            }

            // Spawned tamed but not commandable.
            Tameable tameable = clone.GetComponent<Tameable>() ??
                clone.AddComponent<Tameable>();
            tameable.m_startsTamed = true;
            tameable.m_commandable = false;
            tameable.m_unsummonDistance = 150f;
            tameable.m_unsummonOnOwnerLogoutSeconds = 10f;
            tameable.m_dropSaddleOnDeath = false;
            tameable.m_nameBeforeText = false;
            tameable.m_tameText = "$hud_tamelove";

            // Owner, capacity slot, leash and recall.
            if (clone.GetComponent<RootboundSpiritCallerOwnership>() == null)
            {
                clone.AddComponent<RootboundSpiritCallerOwnership>();
            }
        }

        private static void RegisterSoulCallerRecipe(ItemDrop result)
        {
            // Crafted at a fully upgraded Mage Table from a Spirit Caller.
            GameObject tablePrefab = Require("piece_magetable");
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_SoulCaller";
            recipe.m_item = result;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = tablePrefab.GetComponent<CraftingStation>();
            recipe.m_repairStation = recipe.m_craftingStation;
            recipe.m_minStationLevel = 4;
            var requirements = new List<Piece.Requirement>();
            // Quality 1 needs the vanilla Spirit Caller, 20 Norn Thread and 50 Eitr. Qualities 2
            // to 4 each add Norn Thread and Eitr, from 10/20 up to 20/40. The real per-tier
            // amounts are held by TieredRecipeCosts.
            AddTier(requirements, 1, VanillaSpiritCallerPrefab, 1);
            AddTier(requirements, 1, "NornThread", 20);
            AddTier(requirements, 1, "Eitr", 50);
            AddTier(requirements, 2, "NornThread", 10);
            AddTier(requirements, 2, "Eitr", 20);
            AddTier(requirements, 3, "NornThread", 15);
            AddTier(requirements, 3, "Eitr", 30);
            AddTier(requirements, 4, "NornThread", 20);
            AddTier(requirements, 4, "Eitr", 40);
            recipe.m_resources = requirements.ToArray();

            // Both boolean flags are passed as false. If Jotunn refuses the recipe, registration
            // fails with the recipe name.
            if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, false, false)))
            {
                throw new InvalidOperationException(
                    "Jotunn rejected " + recipe.name);
            }
        }

        /// <summary>
        /// Adds one requirement tied to a single quality tier. The base amount is 1 only for tier 1
        /// and 0 otherwise, with no per-level growth. For example, tier 2 Norn Thread gets m_amount
        /// 0, and (requirement, 2, 10) is registered with TieredRecipeCosts.
        /// </summary>
        private static void AddTier(List<Piece.Requirement> requirements, int quality,
            string prefabName, int amount)
        {
            Piece.Requirement requirement = Requirement(prefabName, quality == 1 ? 1 : 0);
            // These two values are already set by Requirement and are set again here.
            requirement.m_amountPerLevel = 0;
            requirement.m_upgraderResource = false;
            requirements.Add(requirement);
            TieredRecipeCosts.Register(requirement, quality, amount);
        }

        /// <summary>
        /// Builds a requirement with recovery enabled. RequireItem throws if the prefab is missing
        /// or has no ItemDrop.
        /// </summary>
        private static Piece.Requirement Requirement(string prefabName, int amount)
        {
            return new Piece.Requirement
            {
                m_resItem = RequireItem(prefabName),
                m_amount = amount,
                m_amountPerLevel = 0,
                m_upgraderResource = false,
                m_recover = true
            };
        }

        /// <summary>
        /// Goes through Require, so a missing prefab and a prefab without ItemDrop both end with an
        /// InvalidOperationException that names the prefab.
        /// </summary>
        private static ItemDrop RequireItem(string prefabName)
        {
            var item = Require(prefabName).GetComponent<ItemDrop>();
            if (item == null)
            {
                throw new InvalidOperationException(
                    "Required item prefab has no ItemDrop: " + prefabName);
            }
            return item;
        }

        private static GameObject Require(string prefabName)
        {
            // The truth test uses Unity's object check, so a destroyed object is handled the same
            // as null.
            var value = RootboundContent.FindPrefab(prefabName);
            if (!value)
            {
                throw new InvalidOperationException(
                    "Required live prefab is missing: " + prefabName);
            }
            return value;
        }

        /// <summary>
        /// Each failing candidate is either skipped because its reference is invalid or logged as a
        /// warning after an exception, and the next candidate is tried. Returns null when none
        /// loads, and RegisterSoulCaller turns that into an exception.
        /// </summary>
        private static GameObject LoadShadowPerson()
        {
            // Try the prefab name, then its asset path, and hold the first
            // reference that loads.
            foreach (string candidate in new[]
            {
                "ShadowPerson",
                "Assets/Characters/FallenWarrior/ShadowPerson.prefab"
            })
            {
                try
                {
                    // Every attempt overwrites the field, so after a failure it holds the last
                    // reference tried. HoldReference is called only on a reference whose asset
                    // actually loaded.
                    _shadowPersonReference = AssetManager.Instance.GetSoftReference<GameObject>(candidate);
                    if (!_shadowPersonReference.IsValid)
                    {
                        continue;
                    }
                    _shadowPersonReference.Load();
                    // Waits for the load to finish, because the prefab is cloned right away on the
                    // same call path.
                    _shadowPersonReference.WaitForLoadToComplete();
                    GameObject loaded = _shadowPersonReference.Asset;
                    if (loaded)
                    {
                        _shadowPersonReference.HoldReference();
                        return loaded;
                    }
                }
                catch (Exception ex)
                {
                    RootboundWitchPlugin.Log.LogWarning(
                        "Soul Caller ShadowPerson candidate '" + candidate +
                        "' failed: " + ex.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Same candidate loop as LoadShadowPerson. Returns null when neither the name nor the
        /// asset path loads, and ConfigureSoulWarriorPrefab then skips every donor-based setting.
        /// </summary>
        private static GameObject LoadFallenWarrior()
        {
            // Try the prefab name, then its asset path, and hold the first
            // reference that loads.
            foreach (string candidate in new[]
            {
                "FallenWarrior",
                "Assets/Characters/FallenWarrior/FallenWarrior.prefab"
            })
            {
                try
                {
                    // The field is replaced on each try and is held only once a loaded asset is
                    // confirmed.
                    _fallenWarriorReference = AssetManager.Instance
                        .GetSoftReference<GameObject>(candidate);
                    if (!_fallenWarriorReference.IsValid)
                    {
                        continue;
                    }
                    _fallenWarriorReference.Load();
                    // Blocks until loading ends, so the donor's components can be read straight
                    // away.
                    _fallenWarriorReference.WaitForLoadToComplete();
                    GameObject loaded = _fallenWarriorReference.Asset;
                    if (loaded)
                    {
                        _fallenWarriorReference.HoldReference();
                        return loaded;
                    }
                }
                catch (Exception ex)
                {
                    RootboundWitchPlugin.Log.LogWarning(
                        "Soul Caller FallenWarrior candidate '" + candidate +
                        "' failed: " + ex.Message);
                }
            }
            return null;
        }
    }
}
