/*
 * Turns a live Abomination creature prefab into a tamed, player-faction companion and spawns it
 * when a Galdr Charter attack fires. Use checks the caller's attack authority and retries the
 * clone if it failed at registration. A secondary attack recalls; otherwise an existing companion
 * refunds the eitr cost, and if none exists a pending spawn is queued and the clone instantiated.
 * RootboundAbominationOwnership keeps static sets of active companions and pending requests, and
 * stores the owner id in the ZDO so an instance with no owner yet can claim the nearest request. A
 * Harmony prefix on BaseAI.Follow lets several companion types stand still inside their follow
 * distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BELROLIA.RootboundWitch;

/// <summary>
/// The Charter casts a tamed clone of the game's live Abomination prefab.
/// </summary>
internal static class RootboundCharterAbomination
{
    private const string SummonPrefabName = "RootboundCharterAbominationCompanion";
    /// <summary>
    /// Cached clone. It stays null until a qualifying Abomination source is found, and after that
    /// TryRegisterCompanionPrefab returns early.
    /// </summary>
    private static GameObject _summonPrefab;
    internal static void Register()
    {
        // Failure here is only logged, because Use calls TryRegisterCompanionPrefab again when the
        // clone is still missing.
        if (!TryRegisterCompanionPrefab())
            RootboundWitchPlugin.Log.LogWarning("The Galdr Charter registered, but its living Abomination source is not loaded yet; the mod will retry when the Charter is used.");
    }

    /// <summary>
    /// Copies the start, trigger, burst and trail effects from the roots item's attack when
    /// present. It then makes eitr the only cost, with no additive eitr and no health cost, and
    /// fires a single projectile in a single burst with zero damage and force, so the attack itself
    /// deals nothing.
    /// </summary>
    internal static void ConfigureSummonAttack(Attack attack, ItemDrop.ItemData.SharedData roots, float eitr)
    {
        if (roots != null && roots.m_attack != null)
        {
            attack.m_startEffect = roots.m_attack.m_startEffect;
            attack.m_triggerEffect = roots.m_attack.m_triggerEffect;
            attack.m_burstEffect = roots.m_attack.m_burstEffect;
            attack.m_trailStartEffect = roots.m_attack.m_trailStartEffect;
        }
        attack.m_attackEitr = eitr;
        attack.m_attackEitrAdd = 0f;
        attack.m_attackHealth = 0f;
        attack.m_attackHealthPercentage = 0f;
        attack.m_projectiles = 1;
        attack.m_projectileBursts = 1;
        attack.m_damageMultiplier = 0f;
        attack.m_forceMultiplier = 0f;
    }

    /// <summary>
    /// A Charter attack is recognised by its weapon's prefab, read through the private field
    /// reference below.
    /// </summary>
    internal static bool IsOurAttack(Attack attack) =>
        attack != null && RootboundState.HasPrefab(AttackWeapon(attack), "RootboundGaldrCharter");

    internal static void Use(Attack attack)
    {
        // The attacker is cast to Player, so a non-player attacker gives null here.
        var caller = AttackCharacter(attack) as Player;
        if (!RootboundSummonRecall.HasLocalAttackAuthority(caller)) return;
        RootboundGaldrCharter.HasHandGaldr(caller);
        // Unity's bool conversion treats a destroyed clone as missing too, so the lazy retry also
        // covers that case.
        if (!_summonPrefab && !TryRegisterCompanionPrefab())
        {
            RootboundWitchPlugin.Log.LogError("Galdr Charter summon requested, but the live Abomination prefab could not be loaded.");
            return;
        }
        // Secondary use only recalls and always returns; the message appears only when at least
        // one companion was removed.
        if (RootboundSummonRecall.IsSecondary(caller))
        {
            if (RootboundAbominationOwnership.Recall(caller.GetPlayerID()))
                RootboundState.Show("$msg_rootbound_abomination_recalled");
            return;
        }

        // Pending spawns and nearby unowned companions count as living, preventing rapid
        // Charter presses from stacking companions.
        if (RootboundAbominationOwnership.HasLiving(caller.GetPlayerID()))
        {
            // No companion is spawned here, so the attack's eitr cost is added back, clamped so a
            // negative cost cannot drain eitr.
            caller.AddEitr(Mathf.Max(0f, attack.GetAttackEitr(caller, AttackWeapon(attack))));
            RootboundState.Show("$msg_rootbound_abomination_already_present");
            return;
        }
        // The spawn point is at least 15 m ahead of the caller, snapped to the ground when
        // possible.
        Vector3 spawnPoint = FindSpawnPoint(caller);
        // The request is queued before instantiating, so the new instance's Awake and later
        // HasLiving calls already see it while the ZDO owner is still unset.
        RootboundAbominationOwnership.QueueSpawn(caller, spawnPoint);
        GameObject companion = UnityEngine.Object.Instantiate(_summonPrefab, spawnPoint, caller.transform.rotation);
        companion.SetActive(true);
        var ownership = companion.GetComponent<RootboundAbominationOwnership>();
        // Assign writes the owner into the ZDO and applies follow, level and the one-time heal;
        // the null check guards a clone lacking the component.
        if (ownership != null) ownership.Assign(caller);
        RootboundState.Show("$msg_rootbound_abomination_summoned");
    }

    /// <summary>
    /// Idempotent. It clones the source, then hardens, tames and strips the clone before
    /// registering it with Jotunn; on any early false, _summonPrefab stays null so a later call can
    /// retry.
    /// </summary>
    private static bool TryRegisterCompanionPrefab()
    {
        if (_summonPrefab) return true;
        GameObject source = RootboundContent.FindPrefab("Abomination");
        // A source qualifies only with Character, MonsterAI and ZNetView components, which is why
        // the lookups below are used without null checks.
        if (!IsLivingAbomination(source)) return false;

        _summonPrefab = PrefabManager.Instance.CreateClonedPrefab(SummonPrefabName, source);
        var character = _summonPrefab.GetComponent<Character>();
        var ai = _summonPrefab.GetComponent<MonsterAI>();
        character.m_name = "$enemy_rootbound_abomination";
        character.m_faction = Character.Faction.PlayerSpawned;
        // Health never drops below the source's value; with a source of 800, a configured 1000
        // gives 1000 and a configured 500 keeps 800.
        character.m_health = Mathf.Max(character.m_health, RootboundWitchPlugin.CharterAbominationBaseHealth.Value);
        character.m_regenAllHPTime = 240f;

        // The modifiers are edited as a whole on a local copy and then assigned back to the
        // character.
        var modifiers = character.m_damageModifiers;
        modifiers.m_blunt = HitData.DamageModifier.Resistant;
        modifiers.m_slash = HitData.DamageModifier.Resistant;
        modifiers.m_pierce = HitData.DamageModifier.VeryResistant;
        modifiers.m_fire = HitData.DamageModifier.Resistant;
        modifiers.m_frost = HitData.DamageModifier.Resistant;
        modifiers.m_lightning = HitData.DamageModifier.Resistant;
        modifiers.m_poison = HitData.DamageModifier.Immune;
        modifiers.m_spirit = HitData.DamageModifier.Immune;
        modifiers.m_nonPlayer = HitData.DamageModifier.Resistant;
        character.m_damageModifiers = modifiers;

        // Each range uses Mathf.Max, so it is only ever raised above the source's value. Fleeing
        // is disabled both at low health and when a target cannot be reached.
        ai.m_mistVision = true;
        ai.m_viewRange = Mathf.Max(ai.m_viewRange, 60f);
        ai.m_hearRange = Mathf.Max(ai.m_hearRange, 40f);
        ai.m_alertRange = Mathf.Max(ai.m_alertRange, 45f);
        ai.m_maxChaseDistance = Mathf.Max(ai.m_maxChaseDistance, 80f);
        ai.m_fleeIfLowHealth = 0f;
        ai.m_fleeIfHurtWhenTargetCantBeReached = false;

        var drops = _summonPrefab.GetComponent<CharacterDrop>();
        // Clearing the drop list means killing the companion yields no loot.
        if (drops != null) drops.m_drops.Clear();
        // Reuses the source's Tameable if it has one. The companion starts tamed, cannot be
        // commanded, is unsummoned 10 seconds after its owner logs out and drops no saddle.
        var tameable = _summonPrefab.GetComponent<Tameable>() ?? _summonPrefab.AddComponent<Tameable>();
        tameable.m_startsTamed = true;
        tameable.m_commandable = false;
        tameable.m_unsummonOnOwnerLogoutSeconds = 10f;
        tameable.m_dropSaddleOnDeath = false;
        RootboundLivingYoke.ConfigurePrefab(_summonPrefab);
        // The component is added to the prefab so that every instantiated companion carries its
        // own ownership tracker.
        _summonPrefab.AddComponent<RootboundAbominationOwnership>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(_summonPrefab, true));
        RootboundWitchPlugin.Log.LogInfo($"Charter Abomination cloned from {source.name}: base health {character.m_health}, " +
            $"level {RootboundWitchPlugin.CharterAbominationLevel.Value}, Mistlands vision, no drops.");
        return true;
    }

    private static bool IsLivingAbomination(GameObject prefab) =>
        prefab &&
        prefab.GetComponent<Character>() != null &&
        prefab.GetComponent<MonsterAI>() != null &&
        prefab.GetComponent<ZNetView>() != null;

    private static Vector3 FindSpawnPoint(Player player)
    {
        // The spawn distance is the follow distance plus 2 m, but never under 15 m; a follow
        // distance of 20 gives 22 m, one of 5 gives 15 m.
        float distance = Mathf.Max(15f, RootboundWitchPlugin.CharterAbominationFollowDistance.Value + 2f);
        Vector3 point = player.transform.position + player.transform.forward * distance;
        // The downward ray starts 10 m above the point and reaches 30 m, so only ground between 10
        // m above and 20 m below is found. On a hit the point is lifted 0.2 m; otherwise the
        // unadjusted point is used.
        if (Physics.Raycast(point + Vector3.up * 10f, Vector3.down, out RaycastHit hit, 30f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            point = hit.point + Vector3.up * 0.2f;
        return point;
    }

    /// <summary>
    /// Field references that read Attack's m_character and m_weapon fields.
    /// </summary>
    private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
        AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
}

/// <summary>
/// Binds a summoned Abomination to its caster: it follows, keeps its level, regenerates,
/// holds at the configured follow distance and can be recalled.
/// </summary>
internal sealed class RootboundAbominationOwnership : MonoBehaviour
{
    /// <summary>
    /// ZDO key holding the owning player's id; 0 is treated as not yet assigned.
    /// </summary>
    private const string OwnerKey = "BELROLIA_RootboundAbominationOwner";
    /// <summary>
    /// ZDO flag set after the first full heal, so that later Configure calls and reloaded copies
    /// are not healed again.
    /// </summary>
    private const string StrengthenedKey = "BELROLIA_RootboundAbominationStrengthened";
    /// <summary>
    /// Companions alive in this process, added in Awake and removed in OnDestroy, and shared by the
    /// static queries below.
    /// </summary>
    private static readonly HashSet<RootboundAbominationOwnership> Active = [];
    /// <summary>
    /// Spawn requests waiting to be claimed, at most one per player, each expiring 20 seconds after
    /// it is queued.
    /// </summary>
    private static readonly List<PendingSpawn> Pending = [];
    private ZNetView _view;
    private MonsterAI _ai;
    private Character _character;
    private Tameable _tameable;
    private long _ownerId;
    private float _nextFollowCheck;
    private float _nextRegeneration;
    /// <summary>
    /// The AI's original idle-sound settings, captured once so they can be restored whenever the
    /// companion stands still.
    /// </summary>
    private float _standingIdleSoundInterval;
    private float _standingIdleSoundChance;
    private bool _capturedStandingVoice;

    /// <summary>
    /// Caches components, records the idle voice and registers the instance. It then tries to claim
    /// a pending spawn, which succeeds only on the ZDO owner when no owner id is set.
    /// </summary>
    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _ai = GetComponent<MonsterAI>();
        _character = GetComponent<Character>();
        _tameable = GetComponent<Tameable>();
        CaptureStandingVoice();
        Active.Add(this);
        TryClaimPendingSpawn();
    }

    private void OnDestroy() => Active.Remove(this);

    /// <summary>
    /// The voice check runs every frame; claiming and reattaching run every 2 seconds, and
    /// regeneration runs every second.
    /// </summary>
    private void Update()
    {
        UpdateWalkingVoice();
        if (Time.time >= _nextFollowCheck)
        {
            _nextFollowCheck = Time.time + 2f;
            TryClaimPendingSpawn();
            AttachToOwner();
        }
        if (Time.time >= _nextRegeneration)
        {
            _nextRegeneration = Time.time + 1f;
            Regenerate();
        }
    }

    private void CaptureStandingVoice()
    {
        // The capture runs only once; otherwise a call made while walking would record the zeroed
        // chance as the standing value.
        if (_ai == null || _capturedStandingVoice) return;
        _standingIdleSoundInterval = _ai.m_idleSoundInterval;
        _standingIdleSoundChance = _ai.m_idleSoundChance;
        _capturedStandingVoice = true;
    }

    // The idle voice only plays while the companion stands still.
    private void UpdateWalkingVoice()
    {
        if (_ai == null || _character == null) return;
        CaptureStandingVoice();
        if (!_capturedStandingVoice) return;
        Vector3 velocity = _character.GetVelocity();
        // Only horizontal speed counts: the squared speed must exceed 0.09, which is more than 0.3
        // m/s, so falling alone does not mute the voice.
        bool walking = velocity.x * velocity.x + velocity.z * velocity.z > 0.09f;
        _ai.m_idleSoundInterval = _standingIdleSoundInterval;
        _ai.m_idleSoundChance = walking ? 0f : _standingIdleSoundChance;
    }

    /// <summary>
    /// Any earlier request from the same player and all expired requests are dropped first, so each
    /// player has at most one pending spawn.
    /// </summary>
    internal static void QueueSpawn(Player player, Vector3 position)
    {
        if (player == null) return;
        long ownerId = player.GetPlayerID();
        Pending.RemoveAll(request => request.OwnerId == ownerId || request.ExpiresAt <= Time.time);
        Pending.Add(new PendingSpawn(ownerId, position, Time.time + 20f));
    }

    /// <summary>
    /// The owner is kept in the field and also written to the ZDO when one exists, so other copies
    /// of the companion can read it.
    /// </summary>
    internal void Assign(Player player)
    {
        if (player == null) return;
        _ownerId = player.GetPlayerID();
        if (_view != null && _view.GetZDO() != null) _view.GetZDO().Set(OwnerKey, _ownerId);
        Configure(player);
    }

    /// <summary>
    /// Kills companions owned by playerId, plus unowned ones within 120 m of that player when the
    /// player is loaded. It loops over a snapshot, so the set can change during the kills. The
    /// player's pending requests are dropped, and it returns true only if something was killed.
    /// </summary>
    internal static bool Recall(long playerId)
    {
        bool removed = false;

        Player caller = Player.GetAllPlayers().FirstOrDefault(player => player != null && player.GetPlayerID() == playerId);
        foreach (RootboundAbominationOwnership companion in Active.ToArray())
        {
            if (companion == null) continue;
            long ownerId = companion.OwnerId();
            bool currentOwnerNotReplicated = ownerId == 0L && caller != null &&
                Vector3.Distance(companion.transform.position, caller.transform.position) <= 120f;
            if (ownerId != playerId && !currentOwnerNotReplicated) continue;
            companion.Kill();
            removed = true;
        }

        Pending.RemoveAll(request => request.OwnerId == playerId);
        return removed;
    }

    /// <summary>
    /// Expired requests are purged, and a pending request counts as living. Otherwise any live
    /// companion counts if it is owned by the player or is unowned within 100 m of them.
    /// </summary>
    internal static bool HasLiving(long playerId)
    {
        Pending.RemoveAll(request => request.ExpiresAt <= Time.time);
        if (Pending.Any(request => request.OwnerId == playerId)) return true;

        Player caller = Player.GetAllPlayers().FirstOrDefault(player => player != null && player.GetPlayerID() == playerId);
        return Active.Any(ownership =>
        {
            if (ownership == null || ownership._character == null || ownership._character.IsDead()) return false;
            long ownerId = ownership.OwnerId();
            return ownerId == playerId || (ownerId == 0L && caller != null &&
                Vector3.Distance(ownership.transform.position, caller.transform.position) <= 100f);
        });
    }

    /// <summary>
    /// Reapplies Configure only while the owning player is among the loaded players.
    /// </summary>
    private void AttachToOwner()
    {
        long ownerId = OwnerId();
        Player owner = Player.GetAllPlayers().FirstOrDefault(player => player != null && player.GetPlayerID() == ownerId);
        if (owner != null) Configure(owner);
    }

    /// <summary>
    /// Components are fetched again if missing. Taming, follow and no day despawn are applied on
    /// every call, while level and the one-time heal are applied only by the ZDO owner.
    /// </summary>
    private void Configure(Player owner)
    {
        if (_view == null) _view = GetComponent<ZNetView>();
        if (_ai == null) _ai = GetComponent<MonsterAI>();
        if (_character == null) _character = GetComponent<Character>();
        if (_tameable == null) _tameable = GetComponent<Tameable>();

        if (_ai != null)
        {
            _ai.MakeTame();
            // While ridden, the companion does not follow its owner.
            if (_tameable == null || !_tameable.HaveRider()) _ai.SetFollowTarget(owner.gameObject);
            _ai.SetDespawnInDay(false);
        }
        if (_character != null && _view != null && _view.GetZDO() != null && _view.IsOwner())
        {
            // The configured level is floored at 1, so a configured 0 gives level 1.
            int level = Mathf.Max(1, RootboundWitchPlugin.CharterAbominationLevel.Value);
            if (_character.GetLevel() != level) _character.SetLevel(level);
            if (!_view.GetZDO().GetBool(StrengthenedKey))
            {
                // The heal runs after the level change, so it fills the health maximum of the new
                // level.
                _character.SetHealth(_character.GetMaxHealth());
                _view.GetZDO().Set(StrengthenedKey, true);
            }
        }
    }
    /// <summary>
    /// Runs once per second and only on the ZDO owner. It heals the smaller of the missing health
    /// and the configured rate, with a negative rate clamped to 0; 30 missing at a rate of 50 heals
    /// 30.
    /// </summary>
    private void Regenerate()
    {
        if (_character == null || _character.IsDead() || _view == null || _view.GetZDO() == null || !_view.IsOwner()) return;
        float missing = _character.GetMaxHealth() - _character.GetHealth();
        if (missing > 0f) _character.Heal(Mathf.Min(missing,
            Mathf.Max(0f, RootboundWitchPlugin.CharterAbominationRegenPerSecond.Value)), true);
    }

    /// <summary>
    /// Returning true makes the Follow patch skip BaseAI.Follow for this frame. The hold radius is
    /// at least 3 m, so a configured follow distance of 1 holds at 3 m.
    /// </summary>
    internal bool HoldAtFollowDistance(GameObject target)
    {
        if (_tameable != null && _tameable.HaveRider()) return false; // mounted: follow freely
        if (!target || _character == null) return false;
        if (Vector3.Distance(transform.position, target.transform.position) >=
            Mathf.Max(3f, RootboundWitchPlugin.CharterAbominationFollowDistance.Value)) return false;

        _character.SetMoveDir(Vector3.zero);
        _character.SetRun(false);
        _character.StopMovementXZ();
        return true;
    }

    /// <summary>
    /// A nonzero ZDO value wins and is cached in the field; the result is 0 while no owner is known
    /// anywhere.
    /// </summary>
    internal long OwnerId()
    {
        if (_view != null && _view.GetZDO() != null)
        {
            long owner = _view.GetZDO().GetLong(OwnerKey);
            if (owner != 0L) _ownerId = owner;
        }
        return _ownerId;
    }

    private void TryClaimPendingSpawn()
    {
        // Only an unowned instance whose ZDO this client owns may claim a request.
        if (OwnerId() != 0L || _view == null || _view.GetZDO() == null || !_view.IsOwner()) return;
        Pending.RemoveAll(request => request.ExpiresAt <= Time.time);
        // Pair only with a pending Charter spawn close to this Abomination.
        PendingSpawn request = Pending
            .Where(candidate => Vector3.Distance(candidate.Position, transform.position) <= 35f)
            .OrderBy(candidate => Vector3.Distance(candidate.Position, transform.position))
            .FirstOrDefault();
        if (request == null) return;
        // The request is consumed even if its player is not loaded, in which case the companion
        // stays unowned.
        Pending.Remove(request);
        Player owner = Player.GetAllPlayers().FirstOrDefault(player => player != null && player.GetPlayerID() == request.OwnerId);
        if (owner != null) Assign(owner);
    }
    private void Kill()
    {
        RootboundSummonRecall.Kill(_character != null ? _character : GetComponent<Character>(), _view);
    }
    /// <summary>
    /// A reference type, so that FirstOrDefault yields null when nothing matches and Remove matches
    /// the exact request.
    /// </summary>
    private sealed class PendingSpawn(long ownerId, Vector3 position, float expiresAt)
    {
        internal readonly long OwnerId = ownerId;
        internal readonly Vector3 Position = position;
        internal readonly float ExpiresAt = expiresAt;
    }
}

/// <summary>
/// Checks each companion type in turn; the first one that holds position returns false and skips
/// the original Follow. The original runs when none hold.
/// </summary>
[HarmonyPatch(typeof(BaseAI), "Follow")]
internal static class RootboundAbominationFollowDistancePatch
{
    private static bool Prefix(BaseAI __instance, GameObject go)
    {
        var companion = __instance != null ? __instance.GetComponent<RootboundAbominationOwnership>() : null;
        if (companion != null && companion.HoldAtFollowDistance(go)) return false;
        var moder = __instance != null ? __instance.GetComponent<RootboundModerOwnership>() : null;
        if (moder != null && moder.HoldAtFollowDistance(go)) return false;
        var troll = __instance != null ? __instance.GetComponent<TearboundTrollOwnership>() : null;
        if (troll != null && troll.HoldAtFollowDistance(go)) return false;
        var gjall = __instance != null ? __instance.GetComponent<RootboundGjallOwnership>() : null;
        if (gjall != null && gjall.HoldAtFollowDistance(go)) return false;
        var spiritCaller = __instance != null ? __instance.GetComponent<RootboundSpiritCallerOwnership>() : null;
        if (spiritCaller != null && spiritCaller.HoldAtFollowDistance(go)) return false;
        var morgen = __instance != null ? __instance.GetComponent<RootboundMorgenOwnership>() : null;
        return morgen == null || !morgen.HoldAtFollowDistance(go);
    }
}
