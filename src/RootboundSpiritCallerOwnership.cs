/*
 * Binds summoned spirit creatures to the player who called them, and keeps a staff's light and
 * particle colours plus its upgrade glow in a fixed state. A caller queues a spawn request with
 * the player's ID and position. When a creature with the ownership component starts, it claims the
 * closest request of its own kind within 75 units and writes the owner ID into its ZDO. It then
 * tames itself, follows that player and ignores collisions with them. The static Active and
 * Pending collections are shared by every instance and feed the recall and soul-cap checks. The
 * guard and Harmony postfix reset fixed light, particle and glow settings on the staff prefab and
 * on equipped instances of the staffs whose hashes are listed.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BELROLIA.RootboundWitch;

internal sealed class RootboundSpiritCallerOwnership : MonoBehaviour
{
    /// <summary>
    /// ZDO key that holds the owner's player ID, so every client that loads the creature reads the
    /// same owner.
    /// </summary>
    private const string OwnerKey = "BELROLIA_RootboundSpiritCallerOwner";
    private const string SoulWarriorPrefab = "RootboundSoulWarrior";
    /// <summary>
    /// A request can be claimed only by a creature that starts within this distance of where the
    /// player stood when queuing it.
    /// </summary>
    private const float ClaimRadius = 75f;
    /// <summary>
    /// During recall, a spirit with no owner yet that is this close to the caller is removed along
    /// with that caller's own spirits.
    /// </summary>
    private const float RecallUnclaimedRadius = 120f;
    /// <summary>
    /// Soul warriors of the same owner that are closer than this on the horizontal plane push away
    /// from each other.
    /// </summary>
    private const float SoulPersonalRadius = 2f;
    /// <summary>
    /// Registry of every started instance; it is filled in Start and emptied in OnDestroy.
    /// </summary>
    private static readonly HashSet<RootboundSpiritCallerOwnership> Active =
        new HashSet<RootboundSpiritCallerOwnership>();
    /// <summary>
    /// Unclaimed spawn requests, each expiring 20 seconds after it is queued.
    /// </summary>
    private static readonly List<PendingSpawn> Pending = new List<PendingSpawn>();
    private ZNetView _view;
    private BaseAI _ai;
    private Character _character;
    private long _ownerId;
    /// <summary>
    /// The last player whose colliders were set to ignore, so the pairwise collider loop is not
    /// repeated for the same owner.
    /// </summary>
    private Player _collisionOwner;
    private float _nextUpdate;
    private bool _started;

    private sealed class PendingSpawn
    {
        internal readonly long OwnerId;
        internal readonly Vector3 Position;
        internal readonly bool SoulWarrior;
        internal readonly float ExpiresAt;

        internal PendingSpawn(long ownerId, Vector3 position, bool soulWarrior, float expiresAt)
        {
            OwnerId = ownerId;
            Position = position;
            SoulWarrior = soulWarrior;
            ExpiresAt = expiresAt;
        }
    }

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _ai = GetComponent<BaseAI>();
        _character = GetComponent<Character>();
    }

    /// <summary>
    /// Registration only happens once all three components exist; otherwise the component turns
    /// itself off and never joins Active.
    /// </summary>
    private void Start()
    {
        if (_view == null || _character == null || _ai == null)
        {
            enabled = false;
            return;
        }

        _started = true;
        Active.Add(this);
        TryClaimPendingSpawn();
    }

    private void OnDestroy()
    {
        // _started is set only after Active.Add, so removal here pairs with a successful
        // registration.
        if (_started)
        {
            Active.Remove(this);
        }
    }

    private void Update()
    {
        // Throttles the work to once per second. Each pass retries the claim and reapplies taming,
        // follow target and collision ignoring for the current owner.
        if (Time.time < _nextUpdate)
        {
            return;
        }

        _nextUpdate = Time.time + 1f;
        TryClaimPendingSpawn();
        Player player = FindOwner(OwnerId());
        if (player != null)
        {
            Configure(player);
            IgnoreOwnerCollision(player);
        }
    }

    internal static void QueueSpawn(Player player, bool soulWarrior)
    {
        if (player == null)
        {
            return;
        }

        // Expired requests are pruned before the new one is added, so the list cannot grow from
        // stale entries.
        Pending.RemoveAll(request => request.ExpiresAt <= Time.time);
        Pending.Add(new PendingSpawn(
            player.GetPlayerID(),
            player.transform.position,
            soulWarrior,
            Time.time + 20f));
    }

    internal static bool Recall(long ownerId, bool soulWarrior)
    {
        bool removed = false;
        Player owner = FindOwner(ownerId);
        foreach (RootboundSpiritCallerOwnership ownership in Active.ToArray())
        {
            if (ownership == null || ownership.IsSoulWarrior() != soulWarrior)
            {
                continue;
            }

            long claimedOwner = ownership.OwnerId();
            // A spirit with owner ID zero is matched only when the calling player is found and is
            // within 120 units. If the player is not found, only spirits whose stored owner equals
            // ownerId are removed.
            bool unclaimedNearbyLocalSpirit = owner != null
                && claimedOwner == 0L
                && Vector3.Distance(
                    ownership.transform.position,
                    owner.transform.position) <= RecallUnclaimedRadius;
            if (claimedOwner != ownerId && !unclaimedNearbyLocalSpirit)
            {
                continue;
            }

            RootboundSummonRecall.Kill(ownership._character, ownership._view);
            removed = true;
        }

        // Queued requests of this type for the owner are dropped too, so a creature that spawns
        // after the recall cannot claim one of them.
        Pending.RemoveAll(request =>
            request.OwnerId == ownerId && request.SoulWarrior == soulWarrior);
        return removed;
    }

    internal static bool CanCallSoul(long ownerId, int cap)
    {
        Pending.RemoveAll(request => request.ExpiresAt <= Time.time);
        // Counts living soul warriors already bound to the owner plus soul requests still waiting
        // to be claimed. For example, cap 6 is clamped to 4, and 2 live plus 1 pending gives 3 <
        // 4, so calling is allowed. A cap of 0 becomes 1.
        int live = Active.Count(ownership =>
            ownership != null
            && ownership.IsSoulWarrior()
            && ownership.OwnerId() == ownerId
            && ownership._character != null
            && !ownership._character.IsDead());
        int pending = Pending.Count(request =>
            request.OwnerId == ownerId && request.SoulWarrior);
        return live + pending < Mathf.Clamp(cap, 1, 4);
    }

    /// <summary>
    /// Returns true when it has taken over movement this frame and false when the caller should go
    /// on normally. Soul warriors use spacing from each other instead of a stop distance.
    /// </summary>
    internal bool HoldAtFollowDistance(GameObject target)
    {
        if (IsSoulWarrior())
        {
            return SeparateSoulFormation(target);
        }

        Player owner = target != null ? target.GetComponent<Player>() : null;
        // The stop distance is the configured follow distance but never less than 3. A setting of
        // 2 therefore halts the creature once it is within 3 units of its owner.
        if (owner == null || owner.GetPlayerID() != OwnerId() || _character == null
            || Vector3.Distance(
                transform.position,
                owner.transform.position) >= Mathf.Max(
                3f,
                RootboundWitchPlugin.CharterAbominationFollowDistance.Value))
        {
            return false;
        }

        // Clears the move direction, running and horizontal velocity, then tells the AI to stop,
        // so the creature stands still instead of crowding the owner.
        _character.SetMoveDir(Vector3.zero);
        _character.SetRun(false);
        _character.StopMovementXZ();
        _ai.StopMoving();
        return true;
    }

    private bool SeparateSoulFormation(GameObject target)
    {
        Player owner = target != null ? target.GetComponent<Player>() : null;
        MonsterAI monster = _ai as MonsterAI;
        long ownerId = OwnerId();
        // Spacing applies only while following the owner and with no creature targeted. This keeps
        // the push from interfering with combat.
        if (owner == null || owner.GetPlayerID() != ownerId || monster == null
            || monster.GetTargetCreature() != null)
        {
            return false;
        }

        Vector3 separation = Vector3.zero;
        bool nearby = false;
        int selfId = GetInstanceID();
        foreach (RootboundSpiritCallerOwnership other in Active)
        {
            if (other == null || other == this || !other.IsSoulWarrior()
                || other.OwnerId() != ownerId || other._character == null
                || other._character.IsDead())
            {
                continue;
            }

            Vector3 offset = transform.position - other.transform.position;
            offset.y = 0f;
            float distance = offset.magnitude;
            if (distance >= SoulPersonalRadius)
            {
                continue;
            }

            nearby = true;
            // Two warriors at the same spot have no direction to push along. The lower instance ID
            // moves left and the other moves right, so they split apart.
            if (distance <= 0.001f)
            {
                offset = selfId < other.GetInstanceID()
                    ? Vector3.left
                    : Vector3.right;
                distance = 0f;
            }
            else
            {
                offset /= distance;
            }

            // The push weight grows as the gap shrinks, with a floor of 0.1. At 0.5 units apart
            // the weight is (2 − 0.5) / 2 = 0.75. At 1.9 units it would be 0.05, which is raised
            // to 0.1.
            separation += offset * Mathf.Max(
                0.1f,
                (SoulPersonalRadius - distance) / SoulPersonalRadius);
        }

        if (!nearby || separation.sqrMagnitude <= 0.0001f)
        {
            return false;
        }

        monster.MoveTowards(separation.normalized, false);
        return true;
    }

    private void TryClaimPendingSpawn()
    {
        // Only an unowned creature whose ZDO is owned by this client claims a request. This stops
        // several clients from binding the same creature.
        if (OwnerId() != 0L || _view == null || _view.GetZDO() == null || !_view.IsOwner())
        {
            return;
        }

        Pending.RemoveAll(request => request.ExpiresAt <= Time.time);
        bool soul = IsSoulWarrior();
        // Chooses the nearest request of the matching kind (soul warrior or not) within the claim
        // radius.
        PendingSpawn match = Pending
            .Where(candidate => candidate.SoulWarrior == soul
                && Vector3.Distance(candidate.Position, transform.position) <= ClaimRadius)
            .OrderBy(candidate => Vector3.Distance(candidate.Position, transform.position))
            .FirstOrDefault();
        if (match == null)
        {
            return;
        }

        // The request is used up even if its player can no longer be found. In that case the
        // creature stays unowned.
        Pending.Remove(match);
        Player owner = FindOwner(match.OwnerId);
        if (owner != null)
        {
            Assign(owner);
        }
    }

    private void Assign(Player owner)
    {
        // The ID is cached in the field as well as written to the ZDO, so OwnerId still returns it
        // when no ZDO is available.
        _ownerId = owner.GetPlayerID();
        if (_view != null && _view.GetZDO() != null)
        {
            _view.GetZDO().Set(OwnerKey, _ownerId);
        }

        Configure(owner);
        IgnoreOwnerCollision(owner);
        if (IsSoulWarrior() && owner == Player.m_localPlayer)
        {
            RootboundState.Show("$msg_rootbound_soul_warrior_summoned");
        }
    }

    private void Configure(Player owner)
    {
        if (_ai is MonsterAI monster)
        {
            // Soul warriors are set to be alertable and to fight rather than flee. Other summons
            // keep their prefab's alert settings and are only tamed and set to follow.
            if (IsSoulWarrior())
            {
                monster.m_canBeAlerted = true;
                monster.m_passiveAggresive = false;
                monster.m_noiseWakeup = true;
                monster.m_fleeIfNotAlerted = false;
            }

            monster.MakeTame();
            monster.SetFollowTarget(owner.gameObject);
            monster.SetDespawnInDay(false);
        }

        if (_character != null)
        {
            _character.m_faction = Character.Faction.PlayerSpawned;
            if (IsSoulWarrior())
            {
                _character.m_aiSkipTarget = false;
                _character.m_aiCannotTargetOthers = false;
                _character.m_hideHud = false;
            }
        }
    }

    private void IgnoreOwnerCollision(Player owner)
    {
        if (_collisionOwner == owner)
        {
            return;
        }

        // Inactive child colliders are included (the true argument). Each own collider is paired
        // with each owner collider, and destroyed entries are skipped.
        Collider[] ownColliders = GetComponentsInChildren<Collider>(true);
        Collider[] ownerColliders = owner.GetComponentsInChildren<Collider>(true);
        foreach (Collider ownCollider in ownColliders)
        {
            if (!ownCollider)
            {
                continue;
            }

            foreach (Collider ownerCollider in ownerColliders)
            {
                if (ownerCollider)
                {
                    Physics.IgnoreCollision(ownCollider, ownerCollider, true);
                }
            }
        }

        _collisionOwner = owner;
    }

    private bool IsSoulWarrior()
    {
        // The kind is decided by prefab name, compared without regard to case.
        return string.Equals(
            Utils.GetPrefabName(gameObject),
            SoulWarriorPrefab,
            StringComparison.OrdinalIgnoreCase);
    }

    private long OwnerId()
    {
        if (_view != null && _view.GetZDO() != null)
        {
            // A stored value of zero does not overwrite the cached ID, so a locally assigned owner
            // survives a ZDO that has not yet received the key.
            long value = _view.GetZDO().GetLong(OwnerKey, 0L);
            if (value != 0L)
            {
                _ownerId = value;
            }
        }

        return _ownerId;
    }

    private static Player FindOwner(long ownerId)
    {
        return Player.GetAllPlayers().FirstOrDefault(player =>
            player != null && player.GetPlayerID() == ownerId);
    }
}

internal static class StaffFireballVisualGuard
{
    private static readonly Color EmberLight = new Color(1f, 0.4611f, 0.1647f, 1f);
    private static readonly Color UpgradeLight = new Color(0.4824f, 0.803f, 1f, 1f);

    internal static void RestorePrefab(string phase)
    {
        // Corrects the shared staff prefab, counts how many properties differed, and logs a
        // warning only when at least one was changed.
        GameObject staff = RootboundContent.FindPrefab("StaffFireball");
        if (!staff)
        {
            return;
        }

        int corrections = RestoreStaffVisual(staff, restoreParticles: true);
        if (ReclaimedStaffVisual.DisableUpgradeGlow(staff))
        {
            corrections++;
        }
        if (corrections > 0)
        {
            RootboundWitchPlugin.Log.LogWarning(
                $"StaffFireball clean-asset guard corrected {corrections} visual properties during " +
                $"{phase}.");
        }
    }

    internal static int RestoreStaffVisual(GameObject root, bool restoreParticles)
    {
        if (!root)
        {
            return 0;
        }

        int corrections = 0;
        foreach (Light light in root.GetComponentsInChildren<Light>(true))
        {
            // Children are told apart by their path below the root, matched on the path's end
            // without regard to case. Lights on other paths are not changed.
            string path = PathFrom(root.transform, light.transform);
            if (path.EndsWith("attach/default (1)/effects/Point light",
                    StringComparison.OrdinalIgnoreCase))
            {
                corrections += SetLight(light, true, EmberLight, 1.5f, 3f);
            }
            else if (path.EndsWith("attach/UpgraderGlow/Point light",
                    StringComparison.OrdinalIgnoreCase))
            {
                corrections += SetLight(light, true, UpgradeLight, 0.4f, 3f);
            }
        }

        if (!restoreParticles)
        {
            return corrections;
        }

        foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            string path = PathFrom(root.transform, particles.transform);
            // PathFrom on the root itself returns just the root's name, so this branch matches the
            // particle system on the root object.
            if (path.Equals(root.name, StringComparison.OrdinalIgnoreCase))
            {
                corrections += SetParticle(
                    particles,
                    new Color(1f, 0.8862f, 0.25f, 1f),
                    new Color(1f, 0.3971f, 0.3971f, 1f));
            }
            else if (path.EndsWith("attach/equiped/flames_world", StringComparison.OrdinalIgnoreCase))
            {
                corrections += SetParticle(
                    particles,
                    new Color(0.625f, 0.625f, 0.625f, 1f),
                    new Color(1f, 0.1765f, 0.0078f, 1f));
            }
            else if (path.EndsWith("attach/equiped/embers", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(
                    "attach/default (1)/effects/embers (1)",
                    StringComparison.OrdinalIgnoreCase))
            {
                corrections += SetParticle(
                    particles,
                    new Color(1f, 0.7995f, 0f, 1f),
                    new Color(1f, 0f, 0f, 1f));
            }
            else if (path.EndsWith("attach/equiped/flames", StringComparison.OrdinalIgnoreCase))
            {
                corrections += SetParticle(
                    particles,
                    new Color(1f, 0.0677f, 0f, 1f),
                    new Color(1f, 0.7567f, 0.0627f, 1f));
            }
        }

        return corrections;
    }

    private static int SetLight(
        Light light,
        bool enabled,
        Color color,
        float intensity,
        float range)
    {
        // Values are always written, but a change is counted only when the old value differed.
        // Colour channels may differ by up to 0.002, while intensity and range use
        // Mathf.Approximately.
        bool changed = light.enabled != enabled
            || !Approximately(light.color, color, 0.002f)
            || !Mathf.Approximately(light.intensity, intensity)
            || !Mathf.Approximately(light.range, range);
        light.enabled = enabled;
        light.color = color;
        light.intensity = intensity;
        light.range = range;
        return changed ? 1 : 0;
    }

    /// <summary>
    /// Replaces the start colour with a random-between-two-colours gradient. Only the min and max
    /// colours are compared when deciding whether to count a change.
    /// </summary>
    private static int SetParticle(ParticleSystem particles, Color minimum, Color maximum)
    {
        ParticleSystem.MainModule main = particles.main;
        ParticleSystem.MinMaxGradient current = main.startColor;
        bool changed = !Approximately(current.colorMin, minimum, 0.002f)
            || !Approximately(current.colorMax, maximum, 0.002f);
        main.startColor = new ParticleSystem.MinMaxGradient(minimum, maximum);
        return changed ? 1 : 0;
    }

    private static string PathFrom(Transform root, Transform leaf)
    {
        // Collects names from the leaf up to and including the root, then reverses them. For
        // example, a light under attach/UpgraderGlow gives
        // "StaffFireball/attach/UpgraderGlow/Point light". A leaf outside the root walks up to the
        // scene top.
        List<string> names = new List<string>();
        for (Transform current = leaf; current != null; current = current.parent)
        {
            names.Add(current.name);
            if (current == root)
            {
                break;
            }
        }

        names.Reverse();
        return string.Join("/", names);
    }

    private static bool Approximately(Color left, Color right, float tolerance)
    {
        return Approximately(left.r, right.r, tolerance)
            && Approximately(left.g, right.g, tolerance)
            && Approximately(left.b, right.b, tolerance)
            && Approximately(left.a, right.a, tolerance);
    }

    private static bool Approximately(float left, float right, float tolerance)
    {
        return Mathf.Abs(left - right) <= tolerance;
    }
}

[HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
internal static class StaffFireballAttachedVisualPatch
{
    /// <summary>
    /// Field accessors read VisEquipment's private right-hand item hash and its spawned instance.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, int> CurrentRightItemHash =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightItemInstance =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
    /// <summary>
    /// The hashes are compared with the equipped item hash that VisEquipment stores, so StableHash
    /// has to produce the same values for these names.
    /// </summary>
    private static readonly HashSet<int> ProtectedStaffHashes = new HashSet<int>
    {
        StableHash("StaffFireball"),
        StableHash("RootboundCrook"),
        StableHash("FrostedRoot"),
        StableHash("MycelialCrook")
    };

    private static void Postfix(VisEquipment __instance)
    {
        // Runs after every equipment visual update. It acts only when the right hand holds one of
        // the listed staffs.
        if (__instance == null
            || !ProtectedStaffHashes.Contains(CurrentRightItemHash(__instance)))
        {
            return;
        }

        // The glow is turned off on the spawned right-hand instance after the game has rebuilt it.
        ReclaimedStaffVisual.DisableUpgradeGlow(RightItemInstance(__instance));
    }

    private static int StableHash(string value)
    {
        unchecked
        {
            // Two djb2-style accumulators start at 5381 and handle the even and odd characters
            // separately. For an odd-length string the loop breaks after the last character, so
            // that character affects only the left value. For "a", right stays 5381.
            int left = 5381;
            int right = left;
            for (int index = 0; index < value.Length; index += 2)
            {
                left = ((left << 5) + left) ^ value[index];
                if (index == value.Length - 1)
                {
                    break;
                }

                right = ((right << 5) + right) ^ value[index + 1];
            }

            // The odd-character accumulator is multiplied by a fixed factor and added to the even
            // one, with overflow allowed by unchecked.
            return left + (right * 1566083941);
        }
    }
}
