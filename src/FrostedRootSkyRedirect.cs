/*
 * Turns a projectile into a strike from above: it is moved over the point the owner is looking at,
 * aimed straight down and given a downward speed. RedirectNow is tried from a Projectile.Setup
 * postfix, from Start and on each Update, and only the first call that finds an owner takes
 * effect.
 */
#pragma warning disable CS0618

using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    internal sealed class FrostedRootSkyRedirect : MonoBehaviour
    {
        /// <summary>
        /// Reflection accessors for Projectile's private fields, used to read the owner and
        /// overwrite velocity and start point.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, Character> Owner = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
        private static readonly AccessTools.FieldRef<Projectile, Vector3> Velocity = AccessTools.FieldRefAccess<Projectile, Vector3>("m_vel");
        private static readonly AccessTools.FieldRef<Projectile, Vector3> StartPoint = AccessTools.FieldRefAccess<Projectile, Vector3>("m_startPoint");
        private static readonly AccessTools.FieldRef<Projectile, bool> HaveStartPoint = AccessTools.FieldRefAccess<Projectile, bool>("m_haveStartPoint");

        [SerializeField] private float _height;
        [SerializeField] private float _spread;
        [SerializeField] private float _speed;
        private Projectile _projectile;
        private bool _redirected;

        internal void Configure(float height, float spread, float speed)
        {
            _height = height; _spread = spread; _speed = speed;
        }

        private void Awake() => _projectile = GetComponent<Projectile>();
        private void Start() => RedirectNow();
        /// <summary>
        /// Retries every frame because RedirectNow returns without setting the flag while the owner
        /// is still null.
        /// </summary>
        private void Update() { if (!_redirected) RedirectNow(); }

        internal void RedirectNow()
        {
            if (_redirected || _projectile == null) return;
            Character owner = Owner(_projectile); if (owner == null) return;
            Vector3 target = FindTargetPoint(owner);
            Vector2 spread = UnityEngine.Random.insideUnitCircle * Mathf.Max(0f, _spread);
            // Height is at least 3, and the sideways offset is a random point inside a circle of
            // radius spread; height 2 with spread 1 puts the origin 3 units above the target and
            // up to 1 unit aside.
            Vector3 origin = target + new Vector3(spread.x, 0f, spread.y) + Vector3.up * Mathf.Max(3f, _height);
            Vector3 direction = Vector3.down;
            transform.position = origin; transform.rotation = Quaternion.LookRotation(direction);
            // Speed is at least 8, and the start point is reset to the new origin together with
            // the velocity.
            Velocity(_projectile) = direction * Mathf.Max(8f, _speed); StartPoint(_projectile) = origin; HaveStartPoint(_projectile) = true;
            _redirected = true;
        }

        private static Vector3 FindTargetPoint(Character owner)
        {
            Vector3 eye = owner.GetEyePoint(); Vector3 forward = owner.GetLookDir().normalized;
            // Aims along the owner's look direction for up to 4096 units; on a miss the target is
            // 512 units ahead of the eye.
            Vector3 target = Physics.Raycast(eye, forward, out RaycastHit hit, 4096f, -1, QueryTriggerInteraction.Ignore) ? hit.point : eye + forward * 512f;
            // Snaps the target onto whatever lies below it, casting from 30 units above for up to
            // 180 units and lifting it by 0.1; if nothing is hit, the first point is kept.
            if (Physics.Raycast(target + Vector3.up * 30f, Vector3.down, out RaycastHit ground, 180f, -1, QueryTriggerInteraction.Ignore))
                target = ground.point + Vector3.up * 0.1f;
            return target;
        }
    }

    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class FrostedRootImmediateRedirectPatch
    {
        private static void Postfix(Projectile __instance)
        {
            FrostedRootSkyRedirect redirect = __instance != null ? __instance.GetComponent<FrostedRootSkyRedirect>() : null;
            if (redirect) redirect.RedirectNow();
        }
    }
}
