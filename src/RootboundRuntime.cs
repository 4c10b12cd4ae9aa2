/*
 * Runs the local player's per-frame set behaviour. Update refreshes aura, network state,
 * double-jump ground state and visuals every frame. Only while the local player is alive and wears
 * a full set does it go on to run the rooting state machine, and then, once per accumulated
 * second, apply tree healing, stone damage and metal rejection. When that condition fails,
 * ResetInactive clears the timers and the static IsRootedLocal flag. LateUpdate then adjusts
 * stature and back-growth visuals from the shoulder-slot crown.
 */
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    /// <summary>
    /// The large order value places Update and LateUpdate after scripts with lower order values, so
    /// they see this frame's player state.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class RootboundRuntime : MonoBehaviour
    {
        /// <summary>
        /// Reused buffer for OverlapSphereNonAlloc. Hits beyond 96 colliders are not reported, so
        /// the tree search sees at most 96 colliders per check.
        /// </summary>
        private readonly Collider[] _treeHits = new Collider[96];

        /// <summary>
        /// Seconds the player has been continuously grounded and nearly still. It returns to 0 on
        /// any moving frame and whenever rooting starts.
        /// </summary>
        private float _stationaryFor;
        /// <summary>
        /// Earliest time an uproot request can take effect; until then the player stays rooted
        /// regardless of requests.
        /// </summary>
        private float _rootedUntil;
        /// <summary>
        /// Rooting cannot start again before this time. ResetInactive leaves it alone, so the
        /// cooldown survives taking the set off.
        /// </summary>
        private float _rootCooldownUntil;
        /// <summary>
        /// Accumulates frame time until it reaches one second, so environment effects run about
        /// once per second.
        /// </summary>
        private float _environmentTick;
        /// <summary>
        /// Detects the first active frame so metal is stripped at once when the set becomes
        /// complete.
        /// </summary>
        private bool _wasActive;
        private bool _uprootRequested;

        internal static bool IsRootedLocal { get; private set; }

        /// <summary>
        /// Only marks the request. UpdateRootHold uproots once the rooted duration has passed. An
        /// early request stays pending until then, but a request made while not rooted is cleared
        /// when rooting next starts.
        /// </summary>
        internal void RequestUproot()
        {
            _uprootRequested = true;
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            RootboundAura.UpdateLocal(player);
            RootboundNetworkState.UpdateLocal(player);
            RootboundDoubleJump.UpdateGroundState(player);
            bool active = player && !player.IsDead() && RootboundState.IsFullSet(player);
            PermafrostVisuals.PruneInactive(player);
            RootboundAshlandsVisuals.Update(player);
            PermafrostVisuals.UpdateAll(player);

            if (!active)
            {
                ResetInactive();
                return;
            }
            if (!_wasActive)
            {
                RootboundState.RejectEquippedMetal(player);
                _wasActive = true;
            }

            float now = Time.time;
            float dt = Time.deltaTime;
            UpdateRootHold(player, now, dt);

            _environmentTick += dt;
            // At 60 fps this fires after about 60 frames. The real accumulated time, for example
            // 1.0125 s, is passed on so per-second rates stay accurate.
            if (_environmentTick >= 1f)
            {
                float seconds = _environmentTick;
                _environmentTick = 0f;
                ApplyEnvironment(player, seconds);
                RootboundState.RejectEquippedMetal(player);
            }
        }

        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            RootboundStature.UpdateAll(player);
            bool mature = player && !player.IsDead() && RootboundState.GrowthCrownVisualState(player) > 0;
            BogWitchBackGrowth.Update(player, mature);
        }

        /// <summary>
        /// Once rooted, the player stays rooted until both the minimum duration has passed and an
        /// uproot is requested, with no upper limit. On the uprooting frame the code falls through
        /// to the stationary check. The cooldown just set normally stops an immediate re-root.
        /// </summary>
        private void UpdateRootHold(Player player, float now, float dt)
        {
            // With rooting disabled, the flag is cleared every frame, so turning the option off
            // mid-root releases the player.
            if (!RootboundWitchPlugin.EnableRooting.Value)
            {
                IsRootedLocal = false;
                _stationaryFor = 0f;
                _uprootRequested = false;
                return;
            }

            if (IsRootedLocal)
            {
                // Holding a weapon in either hand suspends root healing but not the root itself.
                if (!RootboundState.HasWeaponInHands(player))
                {
                    player.Heal(RootboundWitchPlugin.RootHealPerSecond.Value * dt);
                }
                if (now < _rootedUntil || !_uprootRequested)
                {
                    return;
                }
                IsRootedLocal = false;
                _uprootRequested = false;
                _rootCooldownUntil = now + Mathf.Max(0f, RootboundWitchPlugin.RootCooldown.Value);
                RootboundState.Show("$msg_rootbound_uprooted");
            }

            Vector3 velocity = player.GetVelocity();
            velocity.y = 0f;
            // The threshold 0.0225 is 0.15 squared, so horizontal speed must be under 0.15 units
            // per second. Vertical motion is ignored.
            bool stationary = player.IsOnGround() && velocity.sqrMagnitude < 0.0225f;
            _stationaryFor = stationary ? _stationaryFor + dt : 0f;
            // The delay is clamped to at least 0.25 s, so a config value of 0 still needs a
            // quarter second of stillness.
            if (!stationary || now < _rootCooldownUntil || _stationaryFor < Mathf.Max(0.25f, RootboundWitchPlugin.RootDelay.Value))
            {
                return;
            }
            IsRootedLocal = true;
            // The duration also has a 0.25 s floor.
            _rootedUntil = now + Mathf.Max(0.25f, RootboundWitchPlugin.RootDuration.Value);
            _uprootRequested = false;
            _stationaryFor = 0f;
            RootboundState.Show("$msg_rootbound_rooted");
        }

        /// <summary>
        /// The two checks are independent, so a tick can both heal and drain health.
        /// </summary>
        private void ApplyEnvironment(Player player, float seconds)
        {
            if (RootboundWitchPlugin.EnableTreeBlessing.Value && EnvironmentSupports(player))
            {
                player.Heal(RootboundWitchPlugin.TreeHealPerSecond.Value * seconds);
            }
            if (RootboundWitchPlugin.EnableStoneWither.Value && IsStandingOnWorkedStone(player))
            {
                player.UseHealth(RootboundWitchPlugin.StoneWitherPerSecond.Value * seconds);
            }
        }

        /// <summary>
        /// A permafrost-tier wearer is supported only in the DeepNorth biome, with no tree check.
        /// Anyone else needs a non-trigger collider within the radius (at least 1) on any layer
        /// whose parent chain has a TreeBase.
        /// </summary>
        private bool EnvironmentSupports(Player player)
        {
            if (RootboundState.IsPermafrost(player))
            {
                return player.GetCurrentBiome() == Heightmap.Biome.DeepNorth;
            }
            int count = Physics.OverlapSphereNonAlloc(player.transform.position, Mathf.Max(1f, RootboundWitchPlugin.TreeRadius.Value), _treeHits,
                ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                if (_treeHits[i] != null && _treeHits[i].GetComponentInParent<TreeBase>() != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The ray starts 0.25 above the player's position and travels 2.25 down, so it finds
        /// ground up to 2 units below the feet. Only hits inside a Piece count, matched by its
        /// object name containing "stone" or "marble".
        /// </summary>
        private static bool IsStandingOnWorkedStone(Player player)
        {
            if (!Physics.Raycast(player.transform.position + Vector3.up * 0.25f, Vector3.down, out RaycastHit hit, 2.25f, ~0,
                QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            Piece piece = hit.collider != null ? hit.collider.GetComponentInParent<Piece>() : null;
            if (!piece)
            {
                return false;
            }
            string probe = piece.gameObject.name.ToLowerInvariant();
            return probe.Contains("stone") || probe.Contains("marble");
        }

        /// <summary>
        /// Clears the frame-to-frame state, but not the root end time or cooldown.
        /// </summary>
        private void ResetInactive()
        {
            IsRootedLocal = false;
            _stationaryFor = 0f;
            _uprootRequested = false;
            _environmentTick = 0f;
            _wasActive = false;
        }
    }
}
