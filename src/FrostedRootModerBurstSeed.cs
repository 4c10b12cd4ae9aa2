using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    /// <summary>
    /// Starts the rapid shard volley from the first projectile; continuation
    /// projectiles are marked so they do not start another volley.
    /// </summary>
    internal sealed class FrostedRootModerBurstSeed : MonoBehaviour
    {
        private bool _continuation;

        internal void MarkContinuation()
        {
            _continuation = true;
        }

        private void Start()
        {
            if (_continuation) return;
            var projectile = GetComponent<Projectile>();
            var player = projectile
                ? FrostedRootProjectileState.Owner(projectile) as Player
                : null;
            // Only a projectile without a player owner, or one owned by the
            // local player, starts the continuation volley.
            var clientVisualViewpoint = player == null || player == Player.m_localPlayer;
            // A missing Projectile leaves player null, which passes the viewpoint check, so this
            // test alone stops the volley.
            if (projectile && clientVisualViewpoint)
            {
                FrostedRootAttacks.BeginModerContinuation(projectile);
            }
        }
    }
}
