/*
 * Links spawned creatures to the player who summoned them. QueueSpawn records a pending request:
 * the player id and position, valid for 20 seconds. A creature carrying this component claims the
 * nearest request within 20 units, either on Awake or on its two-second Update check, but only on
 * the instance that owns its network object. Claiming writes the owner id into the creature's ZDO,
 * tames it and makes it follow that player. Recall and HasLiving scan the static Active set. They
 * also count an unowned creature within 80 units of the player as that player's.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    internal sealed class RootboundKvasturOwnership : MonoBehaviour
    {
        /// <summary>
        /// A request waiting for a creature to appear near Position before ExpiresAt, measured in
        /// Time.time.
        /// </summary>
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

        private const string OwnerKey = "BELROLIA_RootboundKvasturOwner";
        /// <summary>
        /// Creatures add themselves in Awake and remove themselves in OnDestroy.
        /// </summary>
        private static readonly HashSet<RootboundKvasturOwnership> Active =
            new HashSet<RootboundKvasturOwnership>();
        private static readonly List<PendingSpawn> Pending =
            new List<PendingSpawn>();

        private ZNetView _view;
        private MonsterAI _ai;
        private long _ownerId;
        private float _nextFollowCheck;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();
            Active.Add(this);
            // If the ZDO is missing or another peer owns it here, Update retries later.
            TryClaimPendingSpawn();
        }

        private void OnDestroy()
        {
            Active.Remove(this);
        }

        private void Update()
        {
            // Limits claiming and follow setup to once every two seconds; the first Update runs at
            // once because the field starts at zero.
            if (Time.time < _nextFollowCheck) return;

            _nextFollowCheck = Time.time + 2f;
            TryClaimPendingSpawn();
            AttachToOwner();
        }

        internal static void QueueSpawn(Player player, Vector3 position)
        {
            if (player == null) return;

            long ownerId = player.GetPlayerID();
            // Keeps at most one request per player and prunes expired ones while doing so.
            Pending.RemoveAll(request =>
                request.OwnerId == ownerId || request.ExpiresAt <= Time.time);
            Pending.Add(new PendingSpawn(ownerId, position, Time.time + 20f));
        }

        internal void Assign(Player player)
        {
            if (player == null) return;

            _ownerId = player.GetPlayerID();
            // The local field is set even without a ZDO; OwnerId prefers any non-zero ZDO value.
            if (_view != null && _view.GetZDO() != null)
            {
                _view.GetZDO().Set(OwnerKey, _ownerId);
            }

            Configure(player);
        }

        internal static bool Recall(long playerId)
        {
            bool recalled = false;
            Player caller = Player.GetAllPlayers()
                .FirstOrDefault(player => player != null &&
                    player.GetPlayerID() == playerId);

            // Iterates a copy so any removal from Active during Kill does not disturb the loop.
            foreach (var ownership in Active.ToArray())
            {
                if (ownership == null) continue;

                long ownerId = ownership.OwnerId();
                // An unclaimed creature within 80 units of the caller is treated as the caller's
                // own.
                bool sameSpawn = ownerId == 0L && caller != null &&
                    Vector3.Distance(
                        ownership.transform.position,
                        caller.transform.position) <= 80f;
                if (ownerId != playerId && !sameSpawn) continue;

                ownership.Kill();
                recalled = true;
            }

            // Drops the player's outstanding request too, so a creature spawning later will not
            // claim it.
            Pending.RemoveAll(request => request.OwnerId == playerId);
            return recalled;
        }

        internal static bool HasLiving(long playerId)
        {
            Pending.RemoveAll(request => request.ExpiresAt <= Time.time);
            // A live request counts as living before the creature exists.
            if (Pending.Any(request => request.OwnerId == playerId)) return true;

            Player caller = Player.GetAllPlayers()
                .FirstOrDefault(player => player != null &&
                    player.GetPlayerID() == playerId);
            return Active.Any(ownership =>
            {
                if (ownership == null) return false;

                Character character =
                    ownership.GetComponent<Character>();
                // Dead creatures never count.
                if (character == null || character.IsDead()) return false;

                long ownerId = ownership.OwnerId();
                if (ownerId == playerId) return true;
                return ownerId == 0L && caller != null &&
                    Vector3.Distance(
                        ownership.transform.position,
                        caller.transform.position) <= 80f;
            });
        }

        private void AttachToOwner()
        {
            long ownerId = OwnerId();
            Player owner = Player.GetAllPlayers()
                .FirstOrDefault(player => player != null &&
                    player.GetPlayerID() == ownerId);
            // Re-applied every check; if the owner is not among current players, nothing changes.
            if (owner != null) Configure(owner);
        }

        private void Configure(Player owner)
        {
            if (_view == null) _view = GetComponent<ZNetView>();
            if (_ai == null) _ai = GetComponent<MonsterAI>();
            if (_ai != null)
            {
                _ai.MakeTame();
                _ai.SetFollowTarget(owner.gameObject);
                _ai.SetDespawnInDay(false);
            }
        }

        private long OwnerId()
        {
            if (_view != null && _view.GetZDO() != null)
            {
                long synced = _view.GetZDO().GetLong(OwnerKey, 0L);
                // A zero in the ZDO never overwrites a locally known owner.
                if (synced != 0L) _ownerId = synced;
            }

            return _ownerId;
        }

        private void TryClaimPendingSpawn()
        {
            // Only an unowned creature whose ZDO this peer owns may claim, so one peer does the
            // assignment.
            if (OwnerId() != 0L || _view == null || _view.GetZDO() == null)
                return;

            if (!_view.IsOwner()) return;

            Pending.RemoveAll(request => request.ExpiresAt <= Time.time);
            // Picks the closest request within 20 units. With requests 5 and 12 units away, the
            // one at 5 wins.
            PendingSpawn request = Pending
                .Where(candidate => Vector3.Distance(
                    candidate.Position, transform.position) <= 20f)
                .OrderBy(candidate => Vector3.Distance(
                    candidate.Position, transform.position))
                .FirstOrDefault();
            if (request == null) return;

            // The request is consumed even when its player is not found, leaving the creature
            // unowned.
            Pending.Remove(request);
            Player owner = Player.GetAllPlayers()
                .FirstOrDefault(player => player != null &&
                    player.GetPlayerID() == request.OwnerId);
            if (owner != null) Assign(owner);
        }

        private void Kill()
        {
            RootboundSummonRecall.Kill(
                GetComponent<Character>(),
                _view);
        }
    }
}
