/*
 * Binds a summoned troll to the player who summoned it. QueueSpawn records a request with the
 * player's id and position that expires after 25 seconds. When a troll object wakes, and on its
 * once-per-second update, the peer that owns its ZDO claims the nearest unexpired request within
 * 70 units and writes the owner id into the ZDO, so other peers read it back through OwnerId. Each
 * update then finds that player among loaded players and reapplies tameness, following and
 * faction; only the ZDO owner sets the level and the one-time full heal. Active and Pending are
 * static and shared by every instance.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BELROLIA.RootboundWitch;

internal sealed class TearboundTrollOwnership : MonoBehaviour
{
    private const float ArrivalProtectionSeconds = 5f;
    private const string OwnerKey = "BELROLIA_TearboundTrollOwner";
    private const string StrengthenedKey = "BELROLIA_TearboundTrollStrengthened";

    private ZNetView _view;
    private MonsterAI _ai;
    private Character _character;
    private long _ownerId;
    private float _nextAttach;
    private float _arrivalProtectedUntil;
    /// <summary>
    /// Every instance adds itself in Awake and removes itself in OnDestroy, so HasLiving can scan
    /// all trolls in the scene.
    /// </summary>
    private static readonly HashSet<TearboundTrollOwnership> Active = new HashSet<TearboundTrollOwnership>();
    private static readonly List<PendingSpawn> Pending = new List<PendingSpawn>();

    private sealed class PendingSpawn
    {
        internal readonly long OwnerId;
        internal readonly Vector3 Position;
        internal readonly float ExpiresAt;

        internal PendingSpawn(long ownerId, Vector3 position, float expiresAt)
        {
            OwnerId = ownerId;
            Position = position;
            ExpiresAt = expiresAt;
        }
    }
    /// <summary>
    /// True for the first 5 seconds after Awake, measured in game time.
    /// </summary>
    internal bool IsArrivalProtected => Time.time < _arrivalProtectedUntil;

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _ai = GetComponent<MonsterAI>();
        _character = GetComponent<Character>();
        _arrivalProtectedUntil = Time.time + ArrivalProtectionSeconds;
        Active.Add(this);
        // Claiming here binds a troll spawned right after QueueSpawn at once, instead of waiting
        // up to a second for Update.
        TryClaimPendingSpawn();
    }

    private void OnDestroy() => Active.Remove(this);

    private void Update()
    {
        if (Time.time < _nextAttach) return;
        // Claim and attach work runs at most once per second, not every frame.
        _nextAttach = Time.time + 1f;
        TryClaimPendingSpawn();
        AttachToOwner();
    }

    internal static void QueueSpawn(Player player, Vector3 position)
    {
        if (player == null) return;
        long ownerId = player.GetPlayerID();
        // Expired requests are pruned before adding, so the list holds only live requests; each
        // one lives 25 seconds from queuing.
        Pending.RemoveAll(request => request.ExpiresAt <= Time.time);
        Pending.Add(new PendingSpawn(ownerId, position, Time.time + 25f));
    }

    internal static bool HasLiving(long playerId)
    {
        Pending.RemoveAll(request => request.ExpiresAt <= Time.time);
        // A queued but unclaimed request counts as living, so a second summon within its 25-second
        // window reports a troll as already present.
        if (Pending.Any(request => request.OwnerId == playerId)) return true;

        return Active.Any(ownership => ownership != null &&
            ownership._character != null &&
            !ownership._character.IsDead() &&
            ownership.OwnerId() == playerId);
    }

    private void Assign(Player player)
    {
        _ownerId = player.GetPlayerID();
        if (_view != null && _view.GetZDO() != null)
            _view.GetZDO().Set(OwnerKey, _ownerId);
        Configure(player);
    }

    private void AttachToOwner()
    {
        long ownerId = OwnerId();
        var owner = Player.GetAllPlayers().FirstOrDefault(player =>
            player != null && player.GetPlayerID() == ownerId);
        if (owner != null) Configure(owner);
    }

    private void Configure(Player owner)
    {
        if (_ai != null)
        {
            _ai.MakeTame();
            _ai.SetFollowTarget(owner.gameObject);
            _ai.SetDespawnInDay(false);
        }
        if (_character != null)
            _character.m_faction = Character.Faction.PlayerSpawned;
        // Tameness, following and faction are set on every peer, but level and health writes are
        // done only by the ZDO owner.
        if (_character == null || _view == null || _view.GetZDO() == null || !_view.IsOwner()) return;

        // Settings below 1 clamp to 1; a configured 0 yields level 1.
        int level = Mathf.Max(1, RootboundWitchPlugin.TearboundTrollLevel.Value);
        if (_character.GetLevel() != level)
            _character.SetLevel(level);

        // The ZDO owner heals the troll to full once.
        if (!_view.GetZDO().GetBool(StrengthenedKey))
        {
            _character.SetHealth(_character.GetMaxHealth());
            // The flag lives in the ZDO, so the per-second Configure calls never heal again once
            // it is set.
            _view.GetZDO().Set(StrengthenedKey, true);
        }
    }

    /// <summary>
    /// Returns true and halts horizontal movement when the target is closer than the follow
    /// distance (minimum 3). For example, with a setting of 2 the distance becomes 3, so at 2.5 it
    /// stops; at 3 or more it returns false and leaves movement alone.
    /// </summary>
    internal bool HoldAtFollowDistance(GameObject target)
    {
        // Stop moving while already within follow distance of the target.
        float followDistance = Mathf.Max(
            3f,
            RootboundWitchPlugin.CharterAbominationFollowDistance.Value);
        if (!target ||
            _character == null ||
            Vector3.Distance(transform.position, target.transform.position) >= followDistance)
            return false;

        _character.SetMoveDir(Vector3.zero);
        _character.SetRun(false);
        _character.StopMovementXZ();
        return true;
    }

    internal bool IsOwnedBy(Player player) => player != null && OwnerId() == player.GetPlayerID();

    /// <summary>
    /// A nonzero ZDO value overrides and is cached in _ownerId; 0 means the troll has no owner yet.
    /// </summary>
    private long OwnerId()
    {
        if (_view != null && _view.GetZDO() != null)
        {
            long replicated = _view.GetZDO().GetLong(OwnerKey, 0L);
            if (replicated != 0L) _ownerId = replicated;
        }
        return _ownerId;
    }

    private void TryClaimPendingSpawn()
    {
        // Only an unowned troll whose ZDO this peer owns may claim, so only one peer performs the
        // assignment.
        if (OwnerId() != 0L || _view == null || _view.GetZDO() == null || !_view.IsOwner()) return;

        Pending.RemoveAll(request => request.ExpiresAt <= Time.time);
        // Picks the closest request within 70 units; requests at 30 and 60 units both qualify and
        // the one at 30 wins.
        PendingSpawn request = Pending.Where(candidate =>
                Vector3.Distance(candidate.Position, transform.position) <= 70f)
            .OrderBy(candidate => Vector3.Distance(candidate.Position, transform.position))
            .FirstOrDefault();
        if (request == null) return;

        // The request is consumed even if its player is not loaded, so it cannot be claimed again.
        Pending.Remove(request);
        var owner = Player.GetAllPlayers().FirstOrDefault(player =>
            player != null && player.GetPlayerID() == request.OwnerId);
        if (owner != null) Assign(owner);
    }
}
