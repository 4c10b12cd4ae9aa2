/*
 * Fits a riding saddle onto a companion creature and makes that saddle fly it. A saddle is copied
 * from the first donor prefab that has one, then scaled and placed on top of the companion's
 * renderer bounds. A new seat object becomes the saddle's attach point. At runtime a component
 * keeps the saddle active, binds the seat to a body bone and relays the rider's vertical input and
 * fireball requests by RPC to the ZDO owner, who applies them. Harmony patches feed the riding
 * update, the projectile aim direction, dismounting and world interaction into that component.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    internal static class RootboundGjallYoke
    {
        /// <summary>
        /// Donor prefab names, tried in this order; the first one whose Tameable has a saddle
        /// supplies the geometry.
        /// </summary>
        private static readonly string[] Donors = { "Lox", "Asksvin", "Moose" };

        /// <summary>
        /// Returns false and leaves the companion untouched unless it has a Tameable, a donor is
        /// found and the copied saddle has a Sadle component.
        /// </summary>
        internal static bool ConfigurePrefab(GameObject companion)
        {
            Tameable target = companion ? companion.GetComponent<Tameable>() : null;
            if (target == null) return false;
            GameObject donorObject = null; Tameable donor = null;
            foreach (string name in Donors)
            {
                var candidateObject = RootboundContent.FindPrefab(name);
                var candidate = candidateObject ? candidateObject.GetComponent<Tameable>() : null;
                if (candidate != null && candidate.m_saddle != null) { donorObject = candidateObject; donor = candidate; break; }
            }
            if (donor == null) return false;
            // If no renderer bounds can be measured, an 8 by 6 by 8 box centred 3 units up stands
            // in for the body, so the later placement maths still has sizes to work with.
            if (!RootboundLivingYoke.TryLocalRendererBounds(companion, companion.GetComponentsInChildren<Renderer>(true), out Bounds bodyBounds))
                bodyBounds = new Bounds(new Vector3(0f, 3f, 0f), new Vector3(8f, 6f, 8f));
            GameObject yoke = UnityEngine.Object.Instantiate(donor.m_saddle.gameObject, companion.transform, false);
            yoke.name = "RootboundAerostatYoke"; yoke.hideFlags = HideFlags.DontSave;
            yoke.transform.localPosition = Vector3.zero; yoke.transform.localRotation = Quaternion.identity; yoke.transform.localScale = Vector3.one;
            // Stripping network views and rigidbodies means the copied saddle exists only as a
            // child of the companion, not as its own networked or physics object.
            foreach (var net in yoke.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(net);
            foreach (var body in yoke.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(body);
            Sadle sadle = yoke.GetComponent<Sadle>() ?? yoke.GetComponentInChildren<Sadle>(true);
            // A copy without a Sadle is useless as a saddle, so it is destroyed before anything
            // else on the companion changes.
            if (sadle == null) { UnityEngine.Object.DestroyImmediate(yoke); return false; }
            if (RootboundLivingYoke.TryLocalRendererBounds(yoke, yoke.GetComponentsInChildren<Renderer>(true), out Bounds yokeBounds))
            {
                // Uses the tighter of the width and depth ratios, times 0.32, clamped to 0.08–5.
                // With the fallback body (8 by 8) and a yoke 2 wide and 4 deep: min(4, 2) × 0.32 =
                // 0.64. The 0.05 floor stops a flat yoke from dividing by zero.
                float scale = Mathf.Clamp(Mathf.Min(bodyBounds.size.x / Mathf.Max(0.05f, yokeBounds.size.x), bodyBounds.size.z / Mathf.Max(0.05f, yokeBounds.size.z)) * 0.32f, 0.08f, 5.0f);
                yoke.transform.localScale = Vector3.one * scale;
                // Sits just above the body top, lowered by one unit and moved slightly back. With
                // the fallback box: y = 6 + 0.15 − 1 = 5.15 and z = −0.32.
                Vector3 targetCenter = new Vector3(bodyBounds.center.x, bodyBounds.max.y + bodyBounds.size.y * 0.025f - 1.0f, bodyBounds.center.z - bodyBounds.size.z * 0.04f);
                // Subtracting the scaled bounds centre puts the centre of the yoke's geometry, not
                // its pivot, at targetCenter.
                yoke.transform.localPosition = targetCenter - yokeBounds.center * scale;
            }
            var seat = new GameObject("RootboundAerostatSeat");
            seat.hideFlags = HideFlags.DontSave;
            seat.transform.SetParent(companion.transform, false);
            // Sits higher than the yoke (0.12 of the body height instead of 0.025). With the
            // fallback box this gives y = 6 + 0.72 − 1 = 5.72 and z = −0.24.
            seat.transform.localPosition = new Vector3(bodyBounds.center.x, bodyBounds.max.y + bodyBounds.size.y * 0.12f - 1.0f, bodyBounds.center.z - bodyBounds.size.z * 0.03f);
            seat.transform.localRotation = Quaternion.identity;
            seat.AddComponent<RootboundRiderSeatFit>();
            seat.AddComponent<RootboundGjallSurfaceSeatFollower>();
            RootboundWitchPlugin.Log.LogInfo($"Aerostat seat lowered half a world metre onto the upper body: {seat.transform.localPosition.ToString("F2")}.");
            sadle.m_hoverText = "$piece_rootbound_aerostat_yoke";
            // Raises the use range to at least 30 so a large body can still be mounted from the
            // ground.
            sadle.m_maxUseRange = Mathf.Max(30f, sadle.m_maxUseRange);
            sadle.m_attachPoint = seat.transform;
            RootboundLivingYoke.RethemeAsLivingWood(yoke);
            // No saddle item is tied to this saddle, and nothing drops when the companion dies.
            target.m_saddle = sadle; target.m_saddleItem = null; target.m_dropSaddleOnDeath = false;
            // The prefab keeps the yoke inactive. RootboundGjallYokeRuntime.MaintainYoke turns it
            // back on in live instances.
            yoke.SetActive(false);
            companion.AddComponent<RootboundGjallYokeRuntime>();
            RootboundWitchPlugin.Log.LogInfo($"Aerostat Yoke fitted from live {donorObject.name} saddle geometry.");
            return true;
        }
    }

    /// <summary>
    /// Moves the rider seat from wherever it was first parented onto one deforming bone of the
    /// body. This happens once and nothing is tracked per frame afterwards.
    /// </summary>
    internal sealed class RootboundGjallSurfaceSeatFollower : MonoBehaviour
    {
        internal void Configure(GameObject companion, Tameable tameable)
        {
            // Picks the largest skinned renderer by world bounds volume that has bones and is not
            // under the seat itself.
            var body = companion == null ? null : companion.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(renderer => renderer != null && renderer.sharedMesh != null && renderer.bones != null && renderer.bones.Length > 0 && !renderer.transform.IsChildOf(transform))
                .OrderByDescending(renderer => renderer.bounds.size.x * renderer.bounds.size.y * renderer.bounds.size.z)
                .FirstOrDefault();
            if (body == null) { RootboundWitchPlugin.Log.LogWarning("Gjall seat found no weighted skinned body; retaining its stable armature-root binding."); return; }
            var sample = new Mesh { name = "RootboundGjallSeatBoneSample" };
            // Baking gives the current posed vertex positions, so the distances below match what
            // is on screen right now.
            body.BakeMesh(sample);
            var vertices = sample.vertices;
            var weights = body.sharedMesh.boneWeights;
            var bones = body.bones;
            // Bone weights are read by vertex index, so they must line up one-to-one with the
            // baked vertices. Otherwise the seat keeps its present parent.
            if (vertices == null || vertices.Length == 0 || weights == null || weights.Length != vertices.Length) { UnityEngine.Object.Destroy(sample); RootboundWitchPlugin.Log.LogWarning("Gjall body did not expose a vertex-to-bone map; retaining its stable armature-root binding."); return; }
            Vector3 seatWorld = transform.position;
            // Sorts every vertex by world distance to the seat and keeps at most the 64 closest.
            var nearest = Enumerable.Range(0, vertices.Length).OrderBy(index => Vector3.SqrMagnitude(body.transform.TransformPoint(vertices[index]) - seatWorld)).Take(Math.Min(64, vertices.Length)).ToArray();
            // Holds summed skin weight per bone, indexed the same way as the renderer's bones
            // array.
            float[] influence = new float[bones.Length];
            foreach (int index in nearest)
            {
                var weight = weights[index];
                AddInfluence(influence, weight.boneIndex0, weight.weight0); AddInfluence(influence, weight.boneIndex1, weight.weight1);
                AddInfluence(influence, weight.boneIndex2, weight.weight2); AddInfluence(influence, weight.boneIndex3, weight.weight3);
            }
            var unstableTokens = new[] { "tentacle", "tongue", "jaw", "mouth", "eye", "tail", "leg", "wing", "particle", "ember", "fire", "vfx", "sfx" };
            // Skips bones whose names contain an appendage or effect token, as well as bones with
            // negligible total weight. Among the rest, the most weight wins, and the nearer bone
            // breaks ties.
            var best = Enumerable.Range(0, bones.Length).Where(index => bones[index] && influence[index] > 0.001f && !unstableTokens.Any(token => (bones[index].name ?? string.Empty).IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderByDescending(index => influence[index]).ThenBy(index => Vector3.SqrMagnitude(bones[index].position - seatWorld)).Select(index => bones[index]).FirstOrDefault();
            UnityEngine.Object.Destroy(sample);
            if (best == null) { RootboundWitchPlugin.Log.LogWarning("Gjall surface weights resolved only to unstable appendages; retaining the stable armature-root binding."); return; }
            // Keeping world position means the seat stays where it is and only its parent changes.
            transform.SetParent(best, true);
            var fit = GetComponent<RootboundRiderSeatFit>();
            // The fit component records its base pose again after the reparent, because its local
            // pose is now relative to the bone.
            if (fit != null) fit.CaptureBase();
            RootboundWitchPlugin.Log.LogInfo($"Aerostat rider seat permanently bound to weighted Gjall body bone {best.name} from {nearest.Length} one-time surface samples; no live mesh or particle following remains.");
        }

        internal void RecalibrateOffset() { }

        private static void AddInfluence(float[] totals, int index, float weight)
        {
            // Ignores out-of-range bone indices and zero weights. Unused weight slots in
            // BoneWeight may hold index 0 with weight 0.
            if (index >= 0 && index < totals.Length && weight > 0f) totals[index] += weight;
        }
    }

    /// <summary>
    /// Sits on the companion itself. It finds its sibling components once in Awake and is driven by
    /// Update, by the RPCs and by the two riding and aim patches.
    /// </summary>
    internal sealed class RootboundGjallYokeRuntime : MonoBehaviour
    {
        private const string FireballRpc = "RootboundGjallFireball";
        private const string VerticalRpc = "RootboundGjallVertical";
        /// <summary>
        /// Starts as NaN so the first comparison fails and the first input is always sent.
        /// </summary>
        private float _lastSentIntent = float.NaN;
        private Tameable _tameable; private ZNetView _view; private Humanoid _humanoid; private Character _character; private MonsterAI _ai;
        private float _verticalIntent, _nextInputSend, _nextYokeCheck;
        private Vector3 _commandedAim; private float _commandedAimExpires;
        private bool _bound, _reportedAttacks;
        private void Awake()
        {
            _tameable = GetComponent<Tameable>(); _view = GetComponent<ZNetView>(); _humanoid = GetComponent<Humanoid>(); _character = GetComponent<Character>(); _ai = GetComponent<MonsterAI>();
            // Both RPCs are registered on the companion's own network view, so a call reaches the
            // same object on the owner's client.
            if (_view != null) { _view.Register<Vector3>(FireballRpc, RPC_Fireball); _view.Register<float>(VerticalRpc, RPC_Vertical); }
        }
        private void Update()
        {
            MaintainYoke();
            CaptureLocalVerticalInput();
        }
        private void MaintainYoke()
        {
            // Checked at most every 0.5 seconds.
            if (Time.time < _nextYokeCheck || _tameable == null || _tameable.m_saddle == null) return;
            _nextYokeCheck = Time.time + 0.5f;
            // Only the owner writes the ZDO, and only when the saddle flag is not already set.
            if (_view != null && _view.GetZDO() != null && _view.IsOwner() && !_view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false)) _view.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
            if (!_tameable.m_saddle.gameObject.activeSelf) _tameable.m_saddle.gameObject.SetActive(true);
            // Binding is retried on every check until it reports success. After that, the seat
            // follower is configured once.
            if (!_bound)
            {
                _bound = RootboundLivingYoke.BindToAnimatedBody(gameObject, _tameable.m_saddle, "Gjall floating body");
                if (_bound && _tameable.m_saddle.m_attachPoint != null)
                {
                    var follower = _tameable.m_saddle.m_attachPoint.GetComponent<RootboundGjallSurfaceSeatFollower>();
                    if (follower != null) follower.Configure(gameObject, _tameable);
                }
            }
        }
        private void CaptureLocalVerticalInput()
        {
            var player = Player.m_localPlayer;
            // Runs only for the local player who is riding this very saddle.
            if (player == null || _tameable == null || _tameable.m_saddle == null || (object)player.GetDoodadController() != _tameable.m_saddle) return;
            bool ascend = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
            bool descend = ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch");
            // Pressing both buttons or neither gives 0. Use alone gives 1 and crouch alone gives
            // −1.
            float intent = ascend == descend ? 0f : ascend ? 1f : -1f;
            // Sends when the intent changes, and otherwise repeats it every 0.1 seconds so the
            // owner's value keeps being refreshed.
            if (Mathf.Approximately(intent, _lastSentIntent) && Time.time < _nextInputSend) return;
            _lastSentIntent = intent; _nextInputSend = Time.time + 0.1f;
            if (_view != null && _view.IsValid()) _view.InvokeRPC(VerticalRpc, intent);
        }
        internal bool IsMountedByLocalPlayer() => Player.m_localPlayer != null && _tameable != null && _tameable.m_saddle != null && (object)Player.m_localPlayer.GetDoodadController() == _tameable.m_saddle;
        internal void RequestFireball(Vector3 aim) { if (_view != null && _view.IsValid() && _tameable != null && _tameable.HaveRider()) _view.InvokeRPC(FireballRpc, aim.normalized); }
        internal bool TryGetCommandedAim(out Vector3 aim)
        {
            aim = _commandedAim;
            // A fireball aim stays valid for 3 seconds after the RPC, and only while someone is
            // riding.
            return Time.time <= _commandedAimExpires && aim.sqrMagnitude > 0.01f && _tameable != null && _tameable.HaveRider();
        }

        internal void ApplyVertical(ref bool ridingHandled, int speed, Vector3 controlDirection)
        {
            if (_view == null || !_view.IsOwner() || _tameable == null || !_tameable.HaveRider() || _character == null) return;
            // Setting the flag hands the riding update's result back through the patch, marking
            // movement as handled.
            ridingHandled = true;
            // Speed values 0 and 3 drop the planar steering, leaving only vertical movement.
            var planarControl = speed == 0 || speed == 3 ? Vector3.zero : new Vector3(controlDirection.x, 0f, controlDirection.z);
            Vector3 force = planarControl + Vector3.up * _verticalIntent;
            // Steering (1,0,0) with ascent 1 gives (1,1,0), whose squared length is 2, so it
            // becomes about (0.71,0.71,0).
            if (force.sqrMagnitude > 1f) force.Normalize();
            _character.SetMoveDir(force); _character.SetRun(false);
            if (_ai != null) _ai.ResetRandomMovement();
        }
        private void RPC_Vertical(long sender, float intent)
        {
            // Clamps the remote value so a sender cannot push more than full ascent or descent.
            if (_view != null && _view.IsOwner() && _tameable != null && _tameable.HaveRider()) _verticalIntent = Mathf.Clamp(intent, -1f, 1f);
        }
        private void RPC_Fireball(long sender, Vector3 aim)
        {
            // Ignored unless this client owns the companion, it is ridden and no attack is already
            // running.
            if (_view == null || !_view.IsOwner() || _tameable == null || !_tameable.HaveRider() || _humanoid == null || _humanoid.InAttack()) return;
            var weapon = FindFireballWeapon();
            if (weapon == null) { ReportInventoryOnce(); return; }
            if (aim.sqrMagnitude > 0.01f)
            {
                _commandedAim = aim.normalized;
                _commandedAimExpires = Time.time + 3f;
                _character.SetLookDir(aim.normalized, 0.05f);
                var yaw = new Vector3(aim.x, 0f, aim.z);
                // Turns the whole body to the horizontal part of the aim. A nearly vertical aim
                // leaves the heading unchanged.
                if (yaw.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(yaw.normalized, Vector3.up);
            }
            if (!_humanoid.IsItemEquiped(weapon) && !_humanoid.EquipItem(weapon, false)) { RootboundWitchPlugin.Log.LogWarning("Aerostat Yoke could not equip the Gjall's native fireball weapon."); return; }
            // The attack uses whichever weapon is equipped, which is why the fireball weapon is
            // equipped first.
            _humanoid.StartAttack(null, false);
        }
        private ItemDrop.ItemData FindFireballWeapon()
        {
            var inventory = _humanoid.GetInventory(); if (inventory == null) return null;
            // Returns the best-scoring inventory item that has an attack. Items scoring zero or
            // less are never chosen.
            return inventory.GetAllItems().Where(item => item != null && item.m_dropPrefab != null && item.m_shared != null && item.m_shared.m_attack != null).Select(item => new { Item = item, Score = AttackScore(item) }).Where(candidate => candidate.Score > 0).OrderByDescending(candidate => candidate.Score).Select(candidate => candidate.Item).FirstOrDefault();
        }
        private static int AttackScore(ItemDrop.ItemData item)
        {
            var attack = item.m_shared.m_attack; string projectileName = attack.m_attackProjectile ? attack.m_attackProjectile.name : string.Empty;
            string identity = ((item.m_dropPrefab ? item.m_dropPrefab.name : string.Empty) + " " + item.m_shared.m_name + " " + projectileName).ToLowerInvariant();
            // Scores the drop prefab name, item name and projectile name together. For example,
            // "gjall_fireball" with a projectile named "gjall_fireball_projectile" gets 30 + 100 +
            // 30 + 20 = 180.
            int score = 0; if (identity.Contains("gjall")) score += 30; if (identity.Contains("fire")) score += 100; if (identity.Contains("projectile")) score += 30; if (identity.Contains("spit") || identity.Contains("bile")) score += 25; if (attack.m_attackProjectile) score += 20;
            // A match for spawn or tick drops the score by 120. In the example above that would
            // leave 60.
            if (identity.Contains("spawn") || identity.Contains("tick")) score -= 120;
            return score;
        }
        private void ReportInventoryOnce()
        {
            // Logs only once per component so a missing weapon does not flood the log on every
            // request.
            if (_reportedAttacks) return; _reportedAttacks = true;
            var inventory = _humanoid != null ? _humanoid.GetInventory() : null;
            string items = inventory == null ? "<no inventory>" : string.Join(", ", inventory.GetAllItems().Where(item => item != null && item.m_dropPrefab != null).Select(item => item.m_dropPrefab.name));
            RootboundWitchPlugin.Log.LogWarning($"Aerostat Yoke could not identify the native Gjall fireball. Live inventory: {items}");
        }
    }

    [HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
    internal static class RootboundGjallProjectileAimPatch
    {
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

        /// <summary>
        /// Replaces the projectile direction with the commanded aim while it is still valid. Other
        /// attackers are left alone.
        /// </summary>
        private static void Postfix(Attack __instance, ref Vector3 aimDir)
        {
            var character = __instance == null ? null : AttackCharacter(__instance);
            var yoke = character ? character.GetComponent<RootboundGjallYokeRuntime>() : null;
            if (yoke != null && yoke.TryGetCommandedAim(out Vector3 commandedAim)) aimDir = commandedAim.normalized;
        }
    }

    [HarmonyPatch(typeof(Sadle), "UpdateRiding")]
    internal static class RootboundGjallRidingPatch
    {
        /// <summary>
        /// Private saddle fields are read through Harmony accessors.
        /// </summary>
        private static readonly AccessTools.FieldRef<Sadle, Vector3> ControlDirection = AccessTools.FieldRefAccess<Sadle, Vector3>("m_controlDir");
        private static readonly FieldInfo Speed = AccessTools.Field(typeof(Sadle), "m_speed");

        private static void Postfix(Sadle __instance, ref bool __result)
        {
            var yoke = __instance ? __instance.GetComponentInParent<RootboundGjallYokeRuntime>() : null;
            if (yoke != null)
            {
                // Convert.ToInt32 turns the boxed field value into an int. If the field is not
                // found, 0 is used.
                int speed = Speed != null ? Convert.ToInt32(Speed.GetValue(__instance)) : 0;
                yoke.ApplyVertical(ref __result, speed, ControlDirection(__instance));
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.StopDoodadControl))]
    internal static class RootboundGjallUseAscentDismountPatch
    {
        /// <summary>
        /// Returning false cancels the dismount while Use is held on a Gjall yoke, because Use
        /// doubles as the ascend button.
        /// </summary>
        private static bool Prefix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return true;
            var controller = __instance.GetDoodadController();
            bool gjallYoke = controller is Sadle sadle && sadle != null && sadle.GetComponentInParent<RootboundGjallYokeRuntime>() != null;
            if (!gjallYoke) return true;
            return !(ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"));
        }
    }

    [HarmonyPatch(typeof(Player), "Interact")]
    internal static class RootboundGjallMountedWorldUsePatch
    {
        /// <summary>
        /// Returning false skips Player.Interact while this player rides a Gjall yoke, so pressing
        /// Use to climb does not also use world objects.
        /// </summary>
        private static bool Prefix(Player __instance)
        {
            Sadle sadle = __instance != null ? __instance.GetDoodadController() as Sadle : null;
            return sadle == null || sadle.GetComponentInParent<RootboundGjallYokeRuntime>() == null;
        }
    }
}
