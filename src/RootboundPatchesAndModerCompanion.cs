/*
 * Changes how creatures, players and damage interact for players who wear the Rootbound gear, and
 * adds a summonable dragon companion. Harmony patches stop greydwarfs from choosing, keeping or
 * attacking players with kinship, and make dvergers non-hostile to marked players. They also scale
 * fire, frost and stamina for full-set wearers, freeze a rooted local player's input and ignore
 * falling-log impacts on full-set wearers. The Moder Sigil item clones the Dragon prefab into a
 * tamed companion. Use queues a pending spawn before instantiating it, so the new instance can
 * claim its owner through RootboundModerOwnership, which keeps the owner id in the instance's ZDO.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", typeof(Character), typeof(Character))]
    internal static class RootboundGreydwarfAlliancePatch
    {
        /// <summary>
        /// Looks for the Character on the AI's own object first, then on its parents, then on its
        /// children including inactive ones. Returns null when the AI is null or none is found.
        /// </summary>
        internal static Character ResolveActor(BaseAI ai)
        {
            if (ai == null) {
                return null;
            }
            return ai.GetComponent<Character>() ??
                ai.GetComponentInParent<Character>() ??
                ai.GetComponentInChildren<Character>(true);
        }

        /// <summary>
        /// True only when the first character is a greydwarf and the candidate is a Player with
        /// kinship. A non-player or null candidate fails the cast and gives false.
        /// </summary>
        internal static bool Protects(Character greydwarf,
            Character candidate)
        {
            if (!RootboundState.IsGreydwarf(greydwarf)) {
                return false;
            }
            Player player = candidate as Player;
            return player != null && RootboundNetworkState.HasKinship(player);
        }

        /// <summary>
        /// Both argument orders are checked because IsEnemy may receive the player on either side.
        /// Setting __result and returning false skips the original method and reports the pair as
        /// not enemies. Returning true leaves vanilla IsEnemy to decide. The dverger check runs
        /// first, but either match gives the same result.
        /// </summary>
        private static bool Prefix(Character a, Character b,
            ref bool __result)
        {
            Player firstPlayer = a as Player;
            Player secondPlayer = b as Player;
            bool dvergerKinship =
                (RootboundState.IsDvergerMarked(firstPlayer) &&
                    RootboundState.IsDverger(b)) ||
                (RootboundState.IsDvergerMarked(secondPlayer) &&
                    RootboundState.IsDverger(a));
            if (dvergerKinship) {
                __result = false;
                return false;
            }
            bool greydwarfAlliance =
                (RootboundNetworkState.HasKinship(firstPlayer) &&
                    RootboundState.IsGreydwarf(b)) ||
                (RootboundNetworkState.HasKinship(secondPlayer) &&
                    RootboundState.IsGreydwarf(a));
            if (greydwarfAlliance) {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
    internal static class RootboundGreydwarfHuntFallbackPatch
    {
        /// <summary>
        /// Runs after the original search and clears the result when it is a protected player. No
        /// other candidate is looked for, so the AI finds no enemy on this search.
        /// </summary>
        private static void Postfix(BaseAI __instance, ref Character __result)
        {
            Character actor = RootboundGreydwarfAlliancePatch.ResolveActor(
                __instance);
            if (RootboundGreydwarfAlliancePatch.Protects(actor, __result)) {
                __result = null;
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class RootboundGreydwarfRetainedTargetPatch
    {
        /// <summary>
        /// Gives read and write access to MonsterAI's private m_targetCreature field.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI,
                Character> TargetCreature =
            AccessTools.FieldRefAccess<MonsterAI, Character>(
                "m_targetCreature");

        /// <summary>
        /// IsEnemy and FindEnemy only affect new target choices. A target the AI already holds from
        /// earlier updates is cleared here before UpdateAI can act on it.
        /// </summary>
        private static void Prefix(MonsterAI __instance)
        {
            if (__instance == null) {
                return;
            }
            Character actor = RootboundGreydwarfAlliancePatch.ResolveActor(
                __instance);
            Character target = TargetCreature(__instance);
            if (RootboundGreydwarfAlliancePatch.Protects(actor, target)) {
                TargetCreature(__instance) = null;
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "SetTarget")]
    internal static class RootboundGreydwarfSetTargetPatch
    {
        /// <summary>
        /// __0 binds the first argument by position. Returning false skips SetTarget, so a
        /// protected player is never stored as the target.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, Character __0)
        {
            return !RootboundGreydwarfAlliancePatch.Protects(
                RootboundGreydwarfAlliancePatch.ResolveActor(__instance),
                __0);
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "DoAttack")]
    internal static class RootboundGreydwarfAttackGatePatch
    {
        /// <summary>
        /// For a protected target, the original DoAttack is skipped and false is reported, meaning
        /// no attack was made.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, Character target,
            ref bool __result)
        {
            Character actor = RootboundGreydwarfAlliancePatch.ResolveActor(
                __instance);
            if (!RootboundGreydwarfAlliancePatch.Protects(actor, target)) {
                return true;
            }
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class RootboundDamagePatch
    {
        /// <summary>
        /// A greydwarf hit on a kinship player is cancelled entirely, before and regardless of the
        /// EnableRestrictions setting. The fire and frost changes below apply only to full-set
        /// wearers and only when restrictions are on.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit)
        {
            Player wearer = __instance as Player;
            Character attacker = hit != null ? hit.GetAttacker() : null;
            if (wearer != null && hit != null &&
                RootboundNetworkState.HasKinship(wearer) &&
                RootboundState.IsGreydwarf(attacker)) {
                return false;
            }
            if (!RootboundWitchPlugin.EnableRestrictions.Value ||
                !RootboundState.IsFullSet(wearer) || hit == null) {
                return true;
            }
            // Permafrost wearers get their own fire multiplier. Example: 20 fire with a multiplier
            // of 1.5 becomes 30 before the original RPC_Damage runs.
            float multiplier = RootboundState.IsPermafrost(wearer)
                ? RootboundWitchPlugin.PermafrostFireDamageMultiplier.Value
                : RootboundWitchPlugin.FireDamageMultiplier.Value;
            hit.m_damage.m_fire *= multiplier;
            // Permafrost also removes all frost damage from the hit.
            if (RootboundState.IsPermafrost(wearer)) {
                hit.m_damage.m_frost = 0f;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
    internal static class RootboundStaminaPatch
    {
        private static readonly AccessTools.FieldRef<SEMan,
                Character> Character =
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        /// <summary>
        /// Applied after the original has built the multiplier. Clamping the config at 0 keeps a
        /// negative value from reversing regen. Example: 1.0 times a config of 1.25 gives 1.25.
        /// </summary>
        private static void Postfix(SEMan __instance, ref float staminaMultiplier)
        {
            Player player = Character(__instance) as Player;
            if (RootboundState.IsFullSet(player) &&
                RootboundState.IsHomeBiome(player)) {
                staminaMultiplier *= Mathf.Max(0f,
                    RootboundWitchPlugin.BiomeStaminaMultiplier.Value);
            }
        }
    }

    [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
    internal static class RootboundSharedVigorCostPatch
    {
        private static readonly AccessTools.FieldRef<SEMan,
                Character> Character =
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        /// <summary>
        /// Only the local player is slowed, and only while the aura reports it should be. Clamping
        /// to 0–1 means the factor can only slow, never speed up. Example: 0.7 turns a speed of 5
        /// into 3.5.
        /// </summary>
        private static void Postfix(SEMan __instance, ref float speed)
        {
            Player player = Character(__instance) as Player;
            if (player == Player.m_localPlayer &&
                RootboundAura.ShouldSlowWearer(player)) {
                speed *= Mathf.Clamp(
                    RootboundWitchPlugin.SharedStaminaWearerSpeedMultiplier
                        .Value, 0f, 1f);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class RootboundControlsPatch
    {
        /// <summary>
        /// Applies only to the local player while rooted. Any input asks the runtime to uproot; the
        /// 0.0001 squared-magnitude threshold equals a move length of 0.01.
        /// </summary>
        private static void Prefix(Player __instance, ref Vector3 movedir,
            ref bool jump, ref bool run, ref bool autoRun, ref bool dodge)
        {
            if (__instance != Player.m_localPlayer ||
                !RootboundRuntime.IsRootedLocal) {
                return;
            }
            if ((movedir.sqrMagnitude > 0.0001f || jump || run || autoRun ||
                    dodge) && RootboundWitchPlugin.Instance != null) {
                RootboundRuntime runtime = RootboundWitchPlugin.Instance
                    .GetComponent<RootboundRuntime>();
                if (runtime != null) {
                    runtime.RequestUproot();
                }
            }
            // All inputs are zeroed even when an uproot was requested, so the player stays still
            // until the runtime clears IsRootedLocal.
            movedir = Vector3.zero;
            jump = false;
            run = false;
            autoRun = false;
            dodge = false;
        }
    }

    [HarmonyPatch(typeof(ImpactEffect), "OnCollisionEnter")]
    internal static class RootboundFallingTreePatch
    {
        /// <summary>
        /// Only collisions from objects under a TreeLog are considered. Returning false skips the
        /// original impact handling when the log hits a full-set wearer; every other collision runs
        /// normally.
        /// </summary>
        private static bool Prefix(ImpactEffect __instance, Collision info)
        {
            if (__instance.GetComponentInParent<TreeLog>() == null ||
                info == null || info.collider == null) {
                return true;
            }
            Player player = info.collider.GetComponentInParent<Player>();
            return !RootboundState.IsFullSet(player);
        }
    }

    /// <summary>
    /// Builds the sigil item and its recipe, clones the Dragon into the companion prefab, and
    /// handles sigil attacks. The cloned prefab is cached in _companion. If registration fails at
    /// load, it is retried on first use.
    /// </summary>
    internal static class RootboundModerCompanion
    {
        private const string CompanionPrefab = "RootboundModerCompanion";
        private static GameObject _companion;
        /// <summary>
        /// Holds the soft reference from LoadDragon so the loaded Dragon asset stays referenced.
        /// </summary>
        private static SoftReferenceableAssets.SoftReference<
            GameObject> _dragonReference;
        private static bool _companionRegistered;
        private static readonly AccessTools.FieldRef<Attack, Humanoid>
            AttackCharacter = AccessTools.FieldRefAccess<Attack, Humanoid>(
                "m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData>
            AttackWeapon = AccessTools.FieldRefAccess<Attack,
                ItemDrop.ItemData>("m_weapon");


        /// <summary>
        /// The sigil is registered first, and RegisterSigil throws when its sources are missing. A
        /// failed companion registration only logs a warning, because Use tries again.
        /// </summary>
        internal static void Register()
        {
            RegisterSigil();
            if (!TryRegisterCompanion()) {
                RootboundWitchPlugin.Log.LogWarning(
                    "Rootbound Moder Sigil registered; the live Dragon source " +
                    "will be loaded again when first used.");
            }
        }

        /// <summary>
        /// Identifies sigil attacks by the prefab of the attacking weapon.
        /// </summary>
        internal static bool IsOurAttack(Attack attack)
        {
            return attack != null &&
                RootboundState.HasPrefab(AttackWeapon(attack),
                    "RootboundModerSigil");
        }

        /// <summary>
        /// The secondary attack recalls the owner's Moder and does nothing else. The primary attack
        /// registers the companion if needed and refuses a second Moder. Otherwise it queues a
        /// pending spawn, instantiates the clone and assigns its owner.
        /// </summary>
        internal static void Use(Attack attack)
        {
            Player owner = AttackCharacter(attack) as Player;
            if (!RootboundSummonRecall.HasLocalAttackAuthority(owner)) {
                return;
            }
            if (RootboundSummonRecall.IsSecondary(owner)) {
                if (RootboundModerOwnership.Recall(owner.GetPlayerID())) {
                    RootboundState.Show("$msg_rootbound_moder_recalled");
                }
                return;
            }
            if (!_companion && !TryRegisterCompanion()) {
                RootboundWitchPlugin.Log.LogError(
                    "Rootbound Moder requested, but the live Dragon prefab is " +
                    "unavailable.");
                return;
            }
            if (RootboundModerOwnership.HasLiving(owner.GetPlayerID())) {
                // The attack's eitr cost has already been paid, so it is refunded when no summon
                // happens. Clamping at 0 keeps a negative cost from draining eitr.
                owner.AddEitr(Mathf.Max(0f,
                    attack.GetAttackEitr(owner,
                        AttackWeapon(attack))));
                RootboundState.Show("$msg_rootbound_moder_already_present");
                return;
            }
            // The spawn point is 18 m ahead and 8 m up. Example: a player at the origin facing +z
            // gets (0, 8, 18).
            Vector3 spawn = owner.transform.position +
                owner.transform.forward * 18f + Vector3.up * 8f;
            // The spawn is queued before Instantiate, so the pending entry already exists when the
            // new instance's Awake calls TryClaim. HasLiving also counts this entry, which blocks
            // repeat summons while it is pending.
            RootboundModerOwnership.QueueSpawn(owner, spawn);
            GameObject instance = UnityEngine.Object.Instantiate(_companion, spawn,
                owner.transform.rotation);
            instance.SetActive(true);
            RootboundModerOwnership marker =
                instance.GetComponent<RootboundModerOwnership>();
            // Assign writes the owner into the ZDO right away, so a later TryClaim on this
            // instance finds it already owned.
            if (marker != null) {
                marker.Assign(owner);
            }
            RootboundState.Show("$msg_rootbound_moder_summoned");
        }


        /// <summary>
        /// StaffSkeleton is the preferred base item, with StaffFireball as a fallback. Frost
        /// visuals come from StaffIceShards, or StaffFrostOrbs when that is missing. A missing
        /// source throws, which aborts Register.
        /// </summary>
        private static void RegisterSigil()
        {
            string sourcePrefab = RootboundContent.FindPrefab("StaffSkeleton") !=
                null ? "StaffSkeleton" : "StaffFireball";
            GameObject source = RootboundContent.FindPrefab(sourcePrefab);
            GameObject effectSource = RootboundContent.FindPrefab(
                "StaffIceShards") ?? RootboundContent.FindPrefab(
                    "StaffFrostOrbs");
            if (source == null || effectSource == null) {
                throw new System.InvalidOperationException(
                    "A summon item or frost-effect source is missing for the " +
                    "Moder Sigil.");
            }
            CustomItem item = new CustomItem("RootboundModerSigil", sourcePrefab);
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            ItemDrop.ItemData.SharedData sourceShared =
                source.GetComponent<ItemDrop>().m_itemData.m_shared;
            ItemDrop.ItemData.SharedData effectShared =
                effectSource.GetComponent<ItemDrop>().m_itemData.m_shared;
            // Only the four visual effect slots are taken from the frost staff. Everything else in
            // the attack comes from the base staff's attack.
            Attack attack = sourceShared.m_attack.Clone();
            if (effectShared.m_attack != null) {
                attack.m_startEffect = effectShared.m_attack.m_startEffect;
                attack.m_triggerEffect = effectShared.m_attack.m_triggerEffect;
                attack.m_burstEffect = effectShared.m_attack.m_burstEffect;
                attack.m_trailStartEffect =
                    effectShared.m_attack.m_trailStartEffect;
            }
            // The cost is set from config with a floor of 0. Damage and force are zeroed with a
            // single projectile, so the primary attack spends eitr and plays effects without
            // dealing damage.
            attack.m_attackEitr = Mathf.Max(0f,
                RootboundWitchPlugin.ModerCompanionSummonEitr.Value);
            attack.m_attackEitrAdd = 0f;
            attack.m_attackHealth = 0f;
            attack.m_attackHealthPercentage = 0f;
            attack.m_projectiles = 1;
            attack.m_projectileBursts = 1;
            attack.m_damageMultiplier = 0f;
            attack.m_forceMultiplier = 0f;
            shared.m_name = "$item_rootbound_moder_sigil";
            shared.m_description = "$item_rootbound_moder_sigil_desc";
            shared.m_maxQuality = 1;
            shared.m_maxStackSize = 1;
            shared.m_weight = 0.2f;
            shared.m_attack = attack;
            shared.m_secondaryAttack =
                RootboundSummonRecall.BuildAxeStrikeAttack();
            shared.m_damages = new HitData.DamageTypes();
            shared.m_damagesPerLevel = new HitData.DamageTypes();
            shared.m_attackForce = 0f;
            ScrollVisual.Apply(item.ItemPrefab, item.ItemDrop);
            ItemManager.Instance.AddItem(item);
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_RootboundModerSigil";
            recipe.m_item = item.ItemDrop;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            // The recipe needs one of each of three trophies. The third entry accepts whichever of
            // three alternative trophy names is found first.
            recipe.m_resources = new[]
            {
                Trophy("TrophyCultist_Hildir", "$item_trophy_cultist_hildir"),
                Trophy("TrophySkeletonHildir",
                    "$item_trophy_skeleton_hildir"),
                Trophy("TrophyGoblinBruteBros|TrophyGoblinBruteBrosBrute|" +
                    "TrophyGoblinBruteBrosShaman",
                    "$item_trophy_goblinbrute_bros")
            };
            // The recipe goes to RegisterCharterOnlyRecipe rather than to ItemManager.
            RootboundGaldrCharter.RegisterCharterOnlyRecipe(recipe);
            RootboundWitchPlugin.Log.LogInfo(
                "Rootbound Moder Sigil registered only in the Charter's " +
                "stationless Galdr layer using one trophy from each Hildir trial.");
        }

        /// <summary>
        /// Tries each '|'-separated name in order and uses the first prefab that has an ItemDrop.
        /// If none is found it throws with the token and the full list, which aborts RegisterSigil.
        /// </summary>
        private static Piece.Requirement Trophy(string candidates, string token)
        {
            foreach (string candidate in candidates.Split('|')) {
                GameObject prefab = RootboundContent.FindPrefab(candidate);
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null) {
                    return new Piece.Requirement { m_resItem = drop, m_amount = 1,
                        m_recover = true };
                }
            }
            throw new System.InvalidOperationException(
                $"Hildir trophy is missing for {token}: {candidates}");
        }

        /// <summary>
        /// Returns at once when the clone is already cached. stage records the current step, so a
        /// caught exception's log shows where registration failed.
        /// </summary>
        private static bool TryRegisterCompanion()
        {
            if (_companion && _companionRegistered) {
                return true;
            }
            string stage = "resolve Dragon";
            try {
                // A loaded Dragon prefab is preferred; the soft-reference loader is tried only
                // when none is found.
                GameObject dragon = RootboundContent.FindPrefab("Dragon") ??
                    LoadDragon();
                // The clone relies on the Dragon having Character, MonsterAI and ZNetView
                // components, and gives up quietly without them.
                if (dragon == null || dragon.GetComponent<Character>() == null ||
                    dragon.GetComponent<MonsterAI>() == null ||
                    dragon.GetComponent<ZNetView>() == null) {
                    return false;
                }
                stage = "clone Dragon prefab";
                GameObject clone = PrefabManager.Instance.CreateClonedPrefab(
                    CompanionPrefab, dragon);
                Character character = clone ? clone.GetComponent<Character>() :
                    null;
                MonsterAI ai = clone ? clone.GetComponent<MonsterAI>() : null;
                if (clone == null || character == null || ai == null) {
                    return false;
                }
                stage = "configure dormant Dragon clone";
                character.m_name = "$enemy_rootbound_moder";
                // Makes the clone player-spawned and not a boss. The boss event and defeat global
                // key are cleared, so killing it does not start a boss event or set the key.
                character.m_faction = Character.Faction.PlayerSpawned;
                character.m_boss = false;
                character.m_dontHideBossHud = false;
                character.m_bossEvent = string.Empty;
                character.m_defeatSetGlobalKey = string.Empty;
                // Health comes from config with a floor of 1, and a flee threshold of 0 stops it
                // from fleeing at low health.
                character.m_health = Mathf.Max(1f,
                    RootboundWitchPlugin.ModerCompanionHealth.Value);
                ai.m_fleeIfLowHealth = 0f;
                CharacterDrop characterDrop = clone.GetComponent<CharacterDrop>();
                if (characterDrop != null && characterDrop.m_drops != null) {
                    characterDrop.m_drops.Clear();
                }
                Tameable tameable = clone.GetComponent<Tameable>();
                if (tameable != null) {
                    // The clone starts tamed and cannot be commanded, and is unsummoned 10 seconds
                    // after its owner logs out.
                    tameable.m_startsTamed = true;
                    tameable.m_commandable = false;
                    tameable.m_unsummonOnOwnerLogoutSeconds = 10f;
                }
                // Adds the ownership component only when the source does not already carry one, so
                // no instance gets two.
                if (clone.GetComponent<RootboundModerOwnership>() == null) {
                    clone.AddComponent<RootboundModerOwnership>();
                }
                stage = "register network prefab";
                // The clone is registered as a network prefab before it is cached. It is marked
                // registered only when every step has succeeded.
                PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, true));
                _companion = clone;
                _companionRegistered = true;
                RootboundWitchPlugin.Log.LogInfo(
                    $"Rootbound Moder cloned from {dragon.name} as a non-boss " +
                    $"companion with {character.m_health:0} health and " +
                    $"{RootboundWitchPlugin.ModerCompanionDamageMultiplier.Value:0.##}x damage.");
                return true;
            } catch (System.Exception e) {
                // Any exception clears the cache, so the next Use starts registration from the
                // beginning.
                _companion = null;
                _companionRegistered = false;
                RootboundWitchPlugin.Log.LogWarning(
                    $"Rootbound Moder companion registration deferred during " +
                    $"'{stage}':\n{e}");
                return false;
            }
        }

        /// <summary>
        /// Tries three soft-reference addresses in order and waits for each load to finish.
        /// Failures are logged and the next address is tried. Returns null when none yields an
        /// asset. Only the returned asset's reference is held.
        /// </summary>
        private static GameObject LoadDragon()
        {
            string[] candidates = { "Dragon", "Moder", "Assets/Characters/" +
                "Dragon/Dragon.prefab" };
            foreach (string candidate in candidates) {
                try {
                    _dragonReference = Jotunn.Managers.AssetManager
                        .Instance.GetSoftReference<GameObject>(candidate);
                    if (!_dragonReference.IsValid) {
                        continue;
                    }
                    _dragonReference.Load();
                    _dragonReference.WaitForLoadToComplete();
                    GameObject dragon = _dragonReference.Asset;
                    if (dragon) {
                        _dragonReference.HoldReference();
                        return dragon;
                    }
                } catch (System.Exception e) {
                    RootboundWitchPlugin.Log.LogWarning(
                        $"Soft-reference load for Moder candidate '{candidate}' " +
                        $"failed: {e.Message}");
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Each spawned Moder gets one of these. The owner id lives in the ZDO under OwnerKey, so every
    /// client sees the same owner. ConfiguredKey makes the health setup run only once per instance.
    /// </summary>
    internal sealed class RootboundModerOwnership : MonoBehaviour
    {
        private const string OwnerKey = "BELROLIA_RootboundModerOwner";
        private const string ConfiguredKey = "BELROLIA_RootboundModerConfigured";
        /// <summary>
        /// Active holds every live ownership component, and Pending holds unclaimed spawn requests;
        /// both are shared by all instances.
        /// </summary>
        private static readonly HashSet<RootboundModerOwnership> Active =
            new HashSet<RootboundModerOwnership>();
        private static readonly List<PendingSpawn> Pending =
            new List<PendingSpawn>();
        private ZNetView _view;
        private MonsterAI _ai;
        private Character _character;
        private long _ownerId;
        private float _nextUpdate;
        private float _combatIdleSoundInterval;
        private float _combatIdleSoundChance;
        private bool _capturedCombatVoice;

        /// <summary>
        /// Holds a spawn request's owner id, spawn position and expiry time, measured in Time.time
        /// seconds.
        /// </summary>
        private sealed class PendingSpawn
        {
            internal readonly long OwnerId;
            internal readonly Vector3 Position;
            internal readonly float ExpiresAt;

            internal PendingSpawn(long ownerId, Vector3 position,
                float expiresAt)
            {
                OwnerId = ownerId;
                Position = position;
                ExpiresAt = expiresAt;
            }
        }

        /// <summary>
        /// The components are cached first because CaptureCombatVoice and TryClaim both use them.
        /// </summary>
        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();
            _character = GetComponent<Character>();
            CaptureCombatVoice();
            Active.Add(this);
            TryClaim();
        }

        private void OnDestroy()
        {
            Active.Remove(this);
        }

        /// <summary>
        /// Voice handling runs every frame. Claiming and configuring run at most once every 2
        /// seconds, and Configure repeats for as long as the owner is present.
        /// </summary>
        private void Update()
        {
            UpdateCombatVoice();
            if (Time.time < _nextUpdate) {
                return;
            }
            _nextUpdate = Time.time + 2f;
            TryClaim();
            Player owner = Player.GetAllPlayers().FirstOrDefault(p =>
                p != null && p.GetPlayerID() == OwnerId());
            if (owner != null) {
                Configure(owner);
            }
        }

        /// <summary>
        /// Saves the AI's original idle-sound settings once and then mutes idle sounds. Does
        /// nothing without an AI.
        /// </summary>
        private void CaptureCombatVoice()
        {
            if (_ai == null || _capturedCombatVoice) {
                return;
            }
            _combatIdleSoundInterval = _ai.m_idleSoundInterval;
            _combatIdleSoundChance = _ai.m_idleSoundChance;
            _capturedCombatVoice = true;
            _ai.m_idleSoundChance = 0f;
        }

        /// <summary>
        /// Idle sounds return at their saved chance only while the dragon is attacking or alerted,
        /// and are muted otherwise.
        /// </summary>
        private void UpdateCombatVoice()
        {
            if (_ai == null || _character == null) {
                return;
            }
            CaptureCombatVoice();
            if (!_capturedCombatVoice) {
                return;
            }
            bool combatReady = _character.InAttack() || _ai.IsAlerted();
            _ai.m_idleSoundInterval = _combatIdleSoundInterval;
            _ai.m_idleSoundChance =
                combatReady ? _combatIdleSoundChance : 0f;
        }

        /// <summary>
        /// Keeps at most one pending request per owner and drops expired ones. Example: queued at
        /// Time.time 100, the request lasts until 120.
        /// </summary>
        internal static void QueueSpawn(Player player, Vector3 position)
        {
            long owner = player.GetPlayerID();
            Pending.RemoveAll(p => p.OwnerId == owner ||
                p.ExpiresAt <= Time.time);
            Pending.Add(new PendingSpawn(owner, position, Time.time + 20f));
        }

        /// <summary>
        /// Stores the id in the field as well as the ZDO, so OwnerId still has a value when the ZDO
        /// is missing.
        /// </summary>
        internal void Assign(Player player)
        {
            _ownerId = player.GetPlayerID();
            if (_view != null && _view.GetZDO() != null) {
                _view.GetZDO().Set(OwnerKey, _ownerId);
            }
            Configure(player);
        }

        /// <summary>
        /// Loops over a copy of Active, so the loop stays valid if an instance is destroyed and
        /// removes itself in OnDestroy. Pending requests are also dropped, but the method returns
        /// true only when a spawned instance matched.
        /// </summary>
        internal static bool Recall(long playerId)
        {
            bool dismissed = false;
            foreach (RootboundModerOwnership ownership in
                     Active.ToArray()) {
                if (ownership != null && ownership.OwnerId() == playerId) {
                    RootboundSummonRecall.Kill(ownership._character,
                        ownership._view);
                    dismissed = true;
                }
            }
            Pending.RemoveAll(p => p.OwnerId == playerId);
            return dismissed;
        }

        /// <summary>
        /// A pending request counts as living, so a second summon is refused within 20 seconds of
        /// queuing even before the instance exists. Dead characters do not count.
        /// </summary>
        internal static bool HasLiving(long playerId)
        {
            Pending.RemoveAll(request => request.ExpiresAt <= Time.time);
            if (Pending.Any(request => request.OwnerId == playerId)) {
                return true;
            }
            return Active.Any(ownership => ownership != null &&
                ownership._character != null &&
                !ownership._character.IsDead() &&
                ownership.OwnerId() == playerId);
        }

        /// <summary>
        /// The AI is made tame and set to follow the owner on every call. Level and health are set
        /// only once, by the ZDO owner, and ConfiguredKey records that this has been done.
        /// </summary>
        private void Configure(Player owner)
        {
            if (_ai != null) {
                _ai.MakeTame();
                _ai.SetFollowTarget(owner.gameObject);
                _ai.SetDespawnInDay(false);
            }
            if (_character != null && _view != null && _view.GetZDO() != null &&
                _view.IsOwner() &&
                !_view.GetZDO().GetBool(ConfiguredKey, false)) {
                _character.SetLevel(1);
                _character.SetMaxHealth(Mathf.Max(1f,
                    RootboundWitchPlugin.ModerCompanionHealth.Value));
                _character.SetHealth(_character.GetMaxHealth());
                _view.GetZDO().Set(ConfiguredKey, true);
            }
        }

        /// <summary>
        /// The distance has a floor of 3 m. When the target is closer than that, movement is
        /// stopped and true is returned. Example: a config of 2 becomes 3, so a target at 2.5 m
        /// holds and one at 3 m does not.
        /// </summary>
        internal bool HoldAtFollowDistance(GameObject target)
        {
            float distance = Mathf.Max(3f,
                RootboundWitchPlugin.CharterAbominationFollowDistance.Value);
            if (!target || _character == null ||
                Vector3.Distance(transform.position,
                    target.transform.position) >= distance) {
                return false;
            }
            _character.SetMoveDir(Vector3.zero);
            _character.SetRun(false);
            _character.StopMovementXZ();
            return true;
        }

        /// <summary>
        /// A nonzero ZDO value overrides the cached id. 0 means the instance is unowned.
        /// </summary>
        private long OwnerId()
        {
            if (_view != null && _view.GetZDO() != null) {
                long id = _view.GetZDO().GetLong(OwnerKey, 0L);
                if (id != 0L) {
                    _ownerId = id;
                }
            }
            return _ownerId;
        }

        /// <summary>
        /// Only the ZDO owner claims, and only for an unowned instance. It takes the nearest
        /// unexpired request within 45 m. The request is removed even if that player is not
        /// currently found.
        /// </summary>
        private void TryClaim()
        {
            if (OwnerId() != 0L || _view == null ||
                _view.GetZDO() == null || !_view.IsOwner()) {
                return;
            }
            Pending.RemoveAll(p => p.ExpiresAt <= Time.time);
            var request = Pending
                .Where(p => Vector3.Distance(p.Position, transform.position) <= 45f)
                .OrderBy(p => Vector3.Distance(p.Position, transform.position))
                .FirstOrDefault();
            if (request == null) {
                return;
            }
            Pending.Remove(request);
            Player owner = Player.GetAllPlayers().FirstOrDefault(p =>
                p != null && p.GetPlayerID() == request.OwnerId);
            if (owner != null) {
                Assign(owner);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class RootboundModerDamagePatch
    {
        /// <summary>
        /// Every hit dealt by a Moder is scaled by the config multiplier, clamped to 0–1. Example:
        /// 0.25 turns 100 damage into 25.
        /// </summary>
        private static void Prefix(HitData hit)
        {
            Character attacker = hit != null ? hit.GetAttacker() : null;
            if (attacker != null &&
                attacker.GetComponent<RootboundModerOwnership>() != null) {
                float multiplier = Mathf.Clamp(
                    RootboundWitchPlugin.ModerCompanionDamageMultiplier.Value,
                    0f, 1f);
                hit.ApplyModifier(multiplier);
            }
        }
    }
}
