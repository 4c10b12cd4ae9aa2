/*
 * Turns a tamed companion into a mount by cloning the saddle object from the first loaded donor
 * prefab that has one. The clone loses its nested networking and physics, is scaled and placed
 * against the companion's mesh bounds, tinted, and wired into the companion's Tameable with saddle
 * items and saddle drops disabled. A runtime component on the companion marks the saddle as
 * present in the ZDO on the owner, activates the clone, and keeps trying to reparent saddle and
 * seat onto an animated bone or large renderer. Harmony prefixes send a mounted local player's
 * attack input through an RPC to native attack items and refuse mounting by anyone but the
 * recorded owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    /// <summary>
    /// Fits a conventional Valheim mount saddle to the actual Charter Abomination body.
    /// </summary>
    internal static class RootboundLivingYoke
    {
        /// <summary>
        /// Tried in this order. The first prefab that has a Tameable with a non-null m_saddle
        /// becomes the donor, and the rest are not looked at.
        /// </summary>
        private static readonly string[] DonorCandidates = { "Lox", "Asksvin", "Moose" };

        /// <summary>
        /// Returns false and leaves the companion without a yoke when the feature is off, the
        /// companion has no Tameable, no donor is loaded, or the cloned geometry has no Sadle. In
        /// that last case the clone is destroyed first. On true, the clone is a child of the
        /// companion but inactive, and RootboundLivingYokeRuntime has been added to do the rest.
        /// </summary>
        internal static bool ConfigurePrefab(GameObject companion)
        {
            // The Unity bool conversion on companion also treats a destroyed object as missing.
            if (!RootboundWitchPlugin.EnableLivingYoke.Value || !companion)
            {
                return false;
            }

            Tameable tameable = companion.GetComponent<Tameable>();
            if (tameable == null)
            {
                RootboundWitchPlugin.Log.LogWarning("Living Yoke could not bind because the Charter Abomination has no Tameable component.");
                return false;
            }

            Tameable donorTameable = null;
            GameObject donorPrefab = null;
            foreach (string candidate in DonorCandidates)
            {
                GameObject prefab = RootboundContent.FindPrefab(candidate);
                // FindPrefab may return nothing, so the ternary avoids calling GetComponent on a
                // missing prefab.
                Tameable candidateTameable = prefab ? prefab.GetComponent<Tameable>() : null;
                if (candidateTameable != null && candidateTameable.m_saddle != null)
                {
                    donorPrefab = prefab;
                    donorTameable = candidateTameable;
                    break;
                }
            }

            if (donorTameable == null || donorTameable.m_saddle == null)
            {
                RootboundWitchPlugin.Log.LogWarning("Living Yoke found no loaded Lox, Asksvin or Moose saddle controller; the Charter Abomination remains a companion but is not rideable.");
                return false;
            }

            // Body bounds are measured in the companion's own local space and include inactive
            // renderers. Without any meshed renderer, the fallback is a 4×5×4 box whose base sits
            // at local y = 0, since its centre is at 2.5 and its height is 5.
            if (!TryLocalRendererBounds(companion, companion.GetComponentsInChildren<Renderer>(true), out Bounds bodyBounds))
            {
                bodyBounds = new Bounds(new Vector3(0f, 2.5f, 0f), new Vector3(4f, 5f, 4f));
            }

            // The clone starts at the companion's local origin with unit scale, so
            // FitToAbomination can later set its scale and position from known values. DontSave
            // keeps it out of scene serialisation.
            GameObject yoke = UnityEngine.Object.Instantiate(donorTameable.m_saddle.gameObject, companion.transform, worldPositionStays: false);
            yoke.name = "RootboundLivingYoke";
            yoke.hideFlags = HideFlags.DontSave;
            yoke.transform.localPosition = Vector3.zero;
            yoke.transform.localRotation = Quaternion.identity;
            yoke.transform.localScale = Vector3.one;

            // Keep only the native geometry and attach/dismount controller. The Charter
            // Abomination owns persistence, networking, locomotion and state synchronisation.
            foreach (ZNetView nestedView in yoke.GetComponentsInChildren<ZNetView>(true))
            {
                // DestroyImmediate removes these during this call instead of at the end of the
                // frame, so the lookups further down never see them.
                UnityEngine.Object.DestroyImmediate(nestedView);
            }

            foreach (Rigidbody nestedBody in yoke.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(nestedBody);
            }

            // The controller may sit on the clone's root or on any child, including inactive ones.
            Sadle sadle = yoke.GetComponent<Sadle>() ?? yoke.GetComponentInChildren<Sadle>(true);
            if (sadle == null)
            {
                UnityEngine.Object.DestroyImmediate(yoke);
                RootboundWitchPlugin.Log.LogWarning("Living Yoke donor geometry contained no Sadle controller.");
                return false;
            }

            sadle.m_hoverText = "$piece_rootbound_living_yoke";
            // The use range is raised to at least 30 so a rider can reach the saddle on a large
            // body. A donor value above 30 is kept.
            sadle.m_maxUseRange = Mathf.Max(30f, sadle.m_maxUseRange);

            FitToAbomination(yoke, bodyBounds);
            // The seat anchor is a separate object, placed from the companion's collider or body
            // bounds rather than from the fitted yoke geometry.
            sadle.m_attachPoint = CreateLocalSeatAnchor(companion, bodyBounds);
            RethemeAsLivingWood(yoke);

            // If the donor has no collider anywhere, a trigger box is added so there is something
            // to interact with. Its 2.4×1.2×2.4 size is in yoke-local units, so it grows or
            // shrinks with the scale FitToAbomination applied.
            if (!yoke.GetComponentsInChildren<Collider>(true).Any())
            {
                BoxCollider trigger = yoke.AddComponent<BoxCollider>();
                trigger.center = Vector3.zero;
                trigger.size = new Vector3(2.4f, 1.2f, 2.4f);
                trigger.isTrigger = true;
            }

            // The Charter must own saddle state and volatile attachment. The donor's
            // fallback item assignment/drop behaviour must not create a second rider truth.
            tameable.m_saddle = sadle;
            tameable.m_saddleItem = null;
            tameable.m_dropSaddleOnDeath = false;
            // The yoke stays hidden until RootboundLivingYokeRuntime.Update switches it on at its
            // first check.
            yoke.SetActive(false);
            companion.AddComponent<RootboundLivingYokeRuntime>();

            RootboundWitchPlugin.Log.LogInfo($"Living Yoke fitted to the Charter Abomination from the live {donorPrefab.name} saddle controller; mount ownership remains Charter-bound.");
            return true;
        }

        /// <summary>
        /// Scales the yoke so it covers 58% of the body's width or length, whichever fit is
        /// smaller, then multiplies by the configured scale, which has a floor of 0.1. The result
        /// is clamped to 0.08–8. Example: a body 4 wide and 6 long with a yoke 1.2 wide and 1.5
        /// long gives 2.32/1.2 = 1.933 and 3.48/1.5 = 2.32, so the scale is 1.933 at a config scale
        /// of 1.
        /// </summary>
        private static void FitToAbomination(GameObject yoke, Bounds bodyBounds)
        {
            // With no meshed renderer, the yoke is only moved and not scaled, and x stays at 0
            // instead of the body's centre x.
            if (!TryLocalRendererBounds(yoke, yoke.GetComponentsInChildren<Renderer>(true), out Bounds yokeBounds))
            {
                yoke.transform.localPosition = new Vector3(
                    0f,
                    bodyBounds.min.y + bodyBounds.size.y * Mathf.Clamp01(RootboundWitchPlugin.LivingYokeHeightFraction.Value),
                    bodyBounds.center.z + bodyBounds.size.z * RootboundWitchPlugin.LivingYokeBackOffset.Value);
                return;
            }

            // The 0.05 floor stops a flat or empty yoke dimension from dividing by zero.
            float widthFit = bodyBounds.size.x * 0.58f / Mathf.Max(0.05f, yokeBounds.size.x);
            float lengthFit = bodyBounds.size.z * 0.58f / Mathf.Max(0.05f, yokeBounds.size.z);
            float donorToBody = Mathf.Clamp(Mathf.Min(widthFit, lengthFit) * Mathf.Max(0.1f, RootboundWitchPlugin.LivingYokeScale.Value), 0.08f, 8f);
            yoke.transform.localScale = Vector3.one * donorToBody;

            Vector3 desiredLocalCenter = new Vector3(
                bodyBounds.center.x,
                bodyBounds.min.y + bodyBounds.size.y * Mathf.Clamp01(RootboundWitchPlugin.LivingYokeHeightFraction.Value),
                bodyBounds.center.z + bodyBounds.size.z * RootboundWitchPlugin.LivingYokeBackOffset.Value);

            // The yoke's rotation is identity and its scale uniform, so its bounds centre ends up
            // at localPosition + yokeBounds.center × scale. Subtracting that offset puts the
            // scaled yoke's centre exactly on the desired point.
            yoke.transform.localPosition = desiredLocalCenter - yokeBounds.center * donorToBody;
        }

        /// <summary>
        /// Prefers the Character's capsule so the rider sits on the collision body. Unity's
        /// direction codes are 0 = X, 1 = Y, 2 = Z, and any other value is treated as Y here. The
        /// configured height fraction runs from one end of the capsule axis (0) to the other (1).
        /// Example: centre (0,2,0), height 4 and fraction 0.75 give (0,3,0) in the capsule's space,
        /// which is then converted to companion-local through world space.
        /// </summary>
        private static Transform CreateLocalSeatAnchor(GameObject companion, Bounds bodyBounds)
        {
            Vector3 seatPoint;
            Character character = companion.GetComponent<Character>();
            CapsuleCollider capsule = character != null ? character.GetCollider() : null;
            if (capsule != null)
            {
                Vector3 axis = capsule.direction switch
                {
                    0 => Vector3.right,
                    2 => Vector3.forward,
                    _ => Vector3.up
                };

                // Place the rider origin along the native collision body's axis at the
                // configured height fraction.
                float heightFraction = Mathf.Clamp01(RootboundWitchPlugin.LivingYokeHeightFraction.Value);
                Vector3 capsuleRiderPoint = capsule.center + axis * (capsule.height * (heightFraction - 0.5f));
                Vector3 worldSeat = capsule.transform.TransformPoint(capsuleRiderPoint);
                seatPoint = companion.transform.InverseTransformPoint(worldSeat);
                // The seat is pushed along local z by the capsule diameter times the back offset.
                // Example: radius 1 and offset −0.1 give −0.2.
                seatPoint.z += capsule.radius * 2f * RootboundWitchPlugin.LivingYokeBackOffset.Value;
            }
            else
            {
                // Without a capsule, the seat sits on the vertical axis at the height fraction of
                // the body bounds, clamped to 1.5–4.5 local units.
                seatPoint = new Vector3(0f, Mathf.Clamp(bodyBounds.min.y + bodyBounds.size.y * Mathf.Clamp01(RootboundWitchPlugin.LivingYokeHeightFraction.Value), 1.5f, 4.5f), 0f);
            }

            GameObject anchor = new GameObject("RootboundLivingYokeSeat") { hideFlags = HideFlags.DontSave };
            anchor.transform.SetParent(companion.transform, false);
            anchor.transform.localPosition = seatPoint;
            anchor.transform.localRotation = Quaternion.identity;
            anchor.transform.localScale = Vector3.one;

            // The fit component is attached now so that BindToAnimatedBody can later capture its
            // base after reparenting.
            anchor.AddComponent<RootboundRiderSeatFit>();

            RootboundWitchPlugin.Log.LogInfo($"Living Yoke local seat anchor: {seatPoint.ToString("F2")}{(capsule != null ? " from the Charter Abomination collision body." : " from the bounded renderer fallback.")}");
            return anchor.transform;
        }


        /// <summary>Rebinds the already-fitted yoke onto the Charter-owned body for its current state.</summary>
        internal static bool BindToAnimatedBody(GameObject companion, Sadle saddle, string creatureLabel = "Abomination")
        {
            // Fails early unless ConfigurePrefab has already assigned a seat anchor to this
            // saddle.
            if (!companion || saddle == null || saddle.m_attachPoint == null)
            {
                return false;
            }

            Transform yoke = saddle.transform;
            Transform seat = saddle.m_attachPoint;

            // A set is used because several skinned renderers often share the same bones.
            HashSet<Transform> skinnedBones = new();
            foreach (SkinnedMeshRenderer renderer in companion.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer == null)
                {
                    continue;
                }

                if (renderer.rootBone != null)
                {
                    skinnedBones.Add(renderer.rootBone);
                }

                foreach (Transform bone in renderer.bones ?? Array.Empty<Transform>())
                {
                    if (bone != null)
                    {
                        skinnedBones.Add(bone);
                    }
                }
            }

            // The companion root, the seat, the yoke and anything under the yoke are excluded so
            // the yoke can never end up parented to itself or to its own seat.
            Transform[] candidates = skinnedBones.Where(candidate =>
                candidate != null &&
                candidate != companion.transform &&
                candidate != seat &&
                candidate != yoke &&
                !candidate.IsChildOf(yoke)).ToArray();

            if (candidates.Length == 0)
            {
                return BindToAnimatedRenderer(companion, yoke, seat, creatureLabel);
            }

            string[] centralTokens = { "spine", "chest", "torso", "body", "hips", "pelvis", "root" };
            string[] limbTokens = { "arm", "leg", "hand", "foot", "branch", "tentacle", "finger", "toe" };

            // A bone counts as central when its normalised name contains a torso token and no limb
            // token. For example, "Spine_02" qualifies, but "Arm_Spine" does not because it
            // contains "arm".
            Transform[] preferred = candidates.Where(candidate =>
            {
                string name = NormalizeTransformName(candidate.name);
                return centralTokens.Any(name.Contains) && !limbTokens.Any(name.Contains);
            }).ToArray();

            Vector3 desiredSeat = seat.position;
            // Central bones are used when any exist; otherwise every candidate is considered. The
            // one closest to the seat's current world position wins, and squared distance is
            // enough for ordering.
            Transform parent = (preferred.Length > 0 ? preferred : candidates)
                .OrderBy(candidate => (candidate.position - desiredSeat).sqrMagnitude)
                .FirstOrDefault();

            if (parent == null)
            {
                return false;
            }

            // Passing true keeps the current world pose, so the yoke and seat stay where they are
            // and then follow the bone's animation. CaptureBase must run after the seat is
            // reparented so its stored base is relative to the new parent.
            yoke.SetParent(parent, true);
            seat.SetParent(parent, true);
            RootboundRiderSeatFit seatFit = seat.GetComponent<RootboundRiderSeatFit>();
            if (seatFit != null)
            {
                seatFit.CaptureBase();
            }
            RootboundWitchPlugin.Log.LogInfo($"Living Yoke and seat bound to animated {creatureLabel} bone: {HierarchyPath(parent, companion.transform)}");
            return true;
        }


        /// <summary>
        /// Used when the body has no usable bones. Candidates are meshed renderers that are not the
        /// root, yoke or seat, are not particle, trail or line renderers, and have no effect token
        /// anywhere in their hierarchy path. The winner has the largest world bounds volume,
        /// counted four times over when the path contains a body token. Example: a path with "body"
        /// and size 2×2×2 scores 32 and beats an unnamed 3×3×3 mesh at 27.
        /// </summary>
        private static bool BindToAnimatedRenderer(GameObject companion, Transform yoke, Transform seat, string creatureLabel)
        {
            string[] effectTokens = { "effect", "particle", "smoke", "mist", "cloud", "glow", "flare", "fire", "light", "vfx", "sfx", "tentacle", "projectile", "yoke", "seat" };
            string[] bodyTokens = { "body", "mesh", "gjall", "visual", "model" };

            Renderer[] candidates = companion.GetComponentsInChildren<Renderer>(true).Where(renderer =>
            {
                if (renderer == null || renderer.transform == companion.transform || renderer.transform == yoke || renderer.transform == seat || renderer.transform.IsChildOf(yoke))
                {
                    return false;
                }

                if (renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer)
                {
                    return false;
                }

                string path = NormalizeTransformName(HierarchyPath(renderer.transform, companion.transform));
                if (effectTokens.Any(path.Contains))
                {
                    return false;
                }

                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                return (skinned != null && skinned.sharedMesh != null) || (filter != null && filter.sharedMesh != null);
            }).ToArray();

            if (candidates.Length == 0)
            {
                RootboundWitchPlugin.Log.LogWarning($"{creatureLabel} exposed neither an animated bone nor a solid renderer for its yoke.");
                return false;
            }

            Renderer chosen = candidates.OrderByDescending(renderer =>
            {
                Vector3 size = renderer.bounds.size;
                // A floor of 0.001 keeps flat meshes from scoring zero before the name multiplier
                // is applied.
                float volume = Mathf.Max(0.001f, size.x * size.y * size.z);
                string path = NormalizeTransformName(HierarchyPath(renderer.transform, companion.transform));
                float multiplier = bodyTokens.Any(path.Contains) ? 4f : 1f;
                return volume * multiplier;
            }).First();

            Transform parent = chosen.transform;
            yoke.SetParent(parent, true);
            seat.SetParent(parent, true);
            RootboundRiderSeatFit seatFit = seat.GetComponent<RootboundRiderSeatFit>();
            if (seatFit != null)
            {
                seatFit.CaptureBase();
            }
            RootboundWitchPlugin.Log.LogInfo($"Living Yoke and seat bound to animated {creatureLabel} renderer: {HierarchyPath(parent, companion.transform)}");
            return true;
        }


        /// <summary>
        /// Spaces, hyphens and underscores are removed and the text is lowercased so tokens match
        /// across naming styles. For example, "Spine_Upper-01" becomes "spineupper01". Null becomes
        /// an empty string.
        /// </summary>
        private static string NormalizeTransformName(string value)
        {
            return (value ?? string.Empty).Replace(" ", string.Empty).Replace("-", string.Empty).Replace("_", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Walks up from the transform and stops before root, then reverses the list. For example,
        /// Root/Armature/Hips gives "Armature/Hips". If root is not an ancestor, the path runs all
        /// the way to the scene top.
        /// </summary>
        private static string HierarchyPath(Transform transform, Transform root)
        {
            List<string> parts = new();
            for (Transform current = transform; current != null && current != root; current = current.parent)
            {
                parts.Add(current.name);
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// Each shared material is copied before tinting, so the donor prefab's own materials are
        /// not changed. Even material slots lean towards the bark colour and odd slots towards
        /// moss: the colour is blended 66% of the way to the target and emission is set to 8% of
        /// it. Empty slots stay null so the slot count still matches the submeshes.
        /// </summary>
        internal static void RethemeAsLivingWood(GameObject yoke)
        {
            Color pale = new(0.25f, 0.17f, 0.075f, 1f);
            Color moss = new(0.17f, 0.24f, 0.08f, 1f);

            foreach (Renderer renderer in yoke.GetComponentsInChildren<Renderer>(true))
            {
                Material[] original = renderer.sharedMaterials ?? Array.Empty<Material>();
                Material[] replaced = new Material[original.Length];
                for (int i = 0; i < original.Length; i++)
                {
                    // The Unity bool conversion also turns a destroyed material into a null slot.
                    Material material = original[i] ? new Material(original[i]) : null;
                    if (material != null)
                    {
                        material.name = "Rootbound_LivingYoke_" + material.name;
                        material.hideFlags = HideFlags.DontSave;
                        Color target = i % 2 == 0 ? pale : moss;
                        if (material.HasProperty("_Color"))
                        {
                            material.color = Color.Lerp(material.color, target, 0.66f);
                        }

                        if (material.HasProperty("_EmissionColor"))
                        {
                            material.SetColor("_EmissionColor", target * 0.08f);
                        }
                    }

                    replaced[i] = material;
                }

                renderer.sharedMaterials = replaced;
            }
        }

        /// <summary>
        /// Uses each mesh's own bounds, which for skinned meshes are in the unskinned mesh space.
        /// The bounds are taken into root-local space through the renderer's local-to-world matrix
        /// followed by the root's world-to-local matrix, and the result is an axis-aligned box in
        /// root space. Renderers without a mesh are skipped, and the method returns false if none
        /// remain.
        /// </summary>
        internal static bool TryLocalRendererBounds(GameObject root, Renderer[] renderers, out Bounds bounds)
        {
            bounds = default;
            bool found = false;
            Matrix4x4 worldToRoot = root.transform.worldToLocalMatrix;

            foreach (Renderer renderer in renderers)
            {
                Mesh mesh = null;
                if (renderer is SkinnedMeshRenderer skinned)
                {
                    mesh = skinned.sharedMesh;
                }
                else
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    mesh = filter ? filter.sharedMesh : null;
                }

                if (!mesh)
                {
                    continue;
                }

                Bounds localBounds = mesh.bounds;
                Matrix4x4 rendererToRoot = worldToRoot * renderer.transform.localToWorldMatrix;

                // Transforming all eight corners yields an oriented bound-prism approximation.
                for (int xs = -1; xs <= 1; xs += 2)
                for (int ys = -1; ys <= 1; ys += 2)
                for (int zs = -1; zs <= 1; zs += 2)
                {
                    Vector3 corner = localBounds.center + Vector3.Scale(localBounds.extents, new Vector3(xs, ys, zs));
                    Vector3 transformed = rendererToRoot.MultiplyPoint3x4(corner);
                    if (!found)
                    {
                        // The first corner starts a zero-size box. Encapsulating into the default
                        // Bounds instead would pull the root's origin into the result.
                        bounds = new Bounds(transformed, Vector3.zero);
                        found = true;
                    }
                    else
                    {
                        bounds.Encapsulate(transformed);
                    }
                }
            }

            return found;
        }
    }

    /// <summary>
    /// Remembers the seat's parent and local position, and on each Fit resets the seat to that pose
    /// before lowering it for the rider's stature.
    /// </summary>
    internal sealed class RootboundRiderSeatFit : MonoBehaviour
    {
        private Transform _baseParent;
        private Vector3 _baseLocalPosition;
        private bool _captured;

        internal void CaptureBase()
        {
            _baseParent = transform.parent;
            _baseLocalPosition = transform.localPosition;
            // A capture only counts when the seat has a parent, because the base is meant to be a
            // parent-relative pose.
            _captured = _baseParent != null;
        }

        internal void Fit(Player rider)
        {
            // Recaptures when the seat has been reparented since the last capture, for example
            // after a bind moved it onto a bone.
            if (!_captured || transform.parent != _baseParent)
            {
                CaptureBase();
            }

            if (!_captured)
            {
                return;
            }

            transform.localPosition = _baseLocalPosition;
            float scale = RootboundStature.ScaleFactorFor(rider, null);
            // Lowers the seat in world space by (1 − scale) × 0.85. Example: a scale of 0.8 moves
            // it down 0.17, while a scale above 1 raises it.
            transform.position += Vector3.down * ((1f - scale) * 0.85f);

            // Any RootboundGjallSurfaceSeatFollower on the same object is recalibrated after the
            // move, so it sees the adjusted seat position.
            RootboundGjallSurfaceSeatFollower follower = GetComponent<RootboundGjallSurfaceSeatFollower>();
            if (follower != null)
            {
                follower.RecalibrateOffset();
            }
        }
    }

    internal sealed class RootboundLivingYokeRuntime : MonoBehaviour
    {
        /// <summary>
        /// The RPC is registered and invoked under this name, so every peer must use the same
        /// string.
        /// </summary>
        private const string MountedAttackRpc = "RootboundLivingYokeAttack";
        private const string ArmSwingPrefab = "Abomination_attack1";
        private const string CentroidSmashPrefab = "Abomination_attack3";
        private Tameable _tameable;
        private ZNetView _view;
        private Humanoid _humanoid;
        private float _nextCheck;
        private bool _boundToAnimatedBody;
        private bool _reportedMissingArmSwing;
        private bool _reportedMissingCentroidSmash;

        /// <summary>
        /// Without a ZNetView the RPC is never registered, and RequestMountedAttack returns before
        /// sending anything.
        /// </summary>
        private void Awake()
        {
            _tameable = GetComponent<Tameable>();
            _view = GetComponent<ZNetView>();
            _humanoid = GetComponent<Humanoid>();
            if (_view != null)
            {
                _view.Register<int>(MountedAttackRpc, RPC_MountedAttack);
            }
        }

        /// <summary>
        /// Runs at most every 0.5 seconds and does nothing until a saddle is assigned.
        /// </summary>
        private void Update()
        {
            if (Time.time < _nextCheck || _tameable == null || _tameable.m_saddle == null)
            {
                return;
            }

            _nextCheck = Time.time + 0.5f;

            // Only the owner writes the saddle flag, and only when it is not set yet, so the game
            // treats the mount as saddled without a saddle item.
            if (_view != null && _view.GetZDO() != null && _view.IsOwner() && !_view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash))
            {
                _view.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
            }

            if (!_tameable.m_saddle.gameObject.activeSelf)
            {
                _tameable.m_saddle.gameObject.SetActive(true);
            }

            // Binding is retried at each check until it succeeds, and is never attempted again
            // after that.
            if (!_boundToAnimatedBody)
            {
                _boundToAnimatedBody = RootboundLivingYoke.BindToAnimatedBody(gameObject, _tameable.m_saddle);
            }
        }

        /// <summary>
        /// Uses the local view of the rider state as a cheap gate. InvokeRPC without a target peer
        /// routes the call to the ZDO owner, whose handler checks again. The attack kind is sent as
        /// 1 for the smash and 0 for the swing.
        /// </summary>
        internal void RequestMountedAttack(bool centroidSmash)
        {
            if (_view == null || !_view.IsValid() || _tameable == null || _tameable.m_saddle == null || !_tameable.HaveRider())
            {
                return;
            }

            _view.InvokeRPC(MountedAttackRpc, centroidSmash ? 1 : 0);
        }

        private void RPC_MountedAttack(long sender, int attackKind)
        {
            // Only the owner starts attacks, and only while someone is still riding. The sender is
            // not checked.
            if (_view == null || !_view.IsOwner() || _tameable == null || !_tameable.HaveRider())
            {
                return;
            }

            StartNativeAttack(attackKind != 0);
        }

        /// <summary>
        /// Both attack kinds use the primary attack of an inventory item found by its prefab name.
        /// No new attack starts while one is already running.
        /// </summary>
        private void StartNativeAttack(bool centroidSmash)
        {
            if (_humanoid == null)
            {
                _humanoid = GetComponent<Humanoid>();
            }

            if (_humanoid == null || _humanoid.InAttack())
            {
                return;
            }

            string prefabName = centroidSmash ? CentroidSmashPrefab : ArmSwingPrefab;
            ItemDrop.ItemData weapon = FindInventoryWeapon(prefabName);
            if (weapon == null)
            {
                ReportMissingAttackOnce(prefabName, centroidSmash);
                return;
            }

            // The item is equipped without equip effects only when it isn't equipped already. If
            // equipping fails, the attack is dropped with a warning.
            if (!_humanoid.IsItemEquiped(weapon) && !_humanoid.EquipItem(weapon, triggerEquipEffects: false))
            {
                RootboundWitchPlugin.Log.LogWarning($"Living Yoke could not equip native mounted attack {prefabName}.");
                return;
            }

            if (_humanoid.StartAttack(null, secondaryAttack: false))
            {
                RootboundWitchPlugin.Log.LogDebug(centroidSmash ? "Living Yoke accepted secondary input: native centroid smash." : "Living Yoke accepted primary input: native arm swing.");
            }
        }

        /// <summary>
        /// Returns the first item, in inventory order, whose drop prefab name matches ignoring
        /// case, either exactly or after removing "(Clone)" and trimming. For example,
        /// "abomination_attack3(Clone)" matches the smash.
        /// </summary>
        private ItemDrop.ItemData FindInventoryWeapon(string prefabName)
        {
            Inventory inventory = _humanoid.GetInventory();
            if (inventory == null)
            {
                return null;
            }

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_dropPrefab == null)
                {
                    continue;
                }

                string itemPrefabName = item.m_dropPrefab.name ?? string.Empty;
                if (string.Equals(itemPrefabName, prefabName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(itemPrefabName.Replace("(Clone)", string.Empty).Trim(), prefabName, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Warns once per attack kind for each runtime instance, so repeated input does not flood
        /// the log.
        /// </summary>
        private void ReportMissingAttackOnce(string prefabName, bool centroidSmash)
        {
            if (centroidSmash && _reportedMissingCentroidSmash)
            {
                return;
            }

            if (!centroidSmash && _reportedMissingArmSwing)
            {
                return;
            }

            if (centroidSmash)
            {
                _reportedMissingCentroidSmash = true;
            }
            else
            {
                _reportedMissingArmSwing = true;
            }

            RootboundWitchPlugin.Log.LogWarning($"Living Yoke could not find native attack weapon {prefabName} in the Charter Abomination inventory.");
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class RootboundLivingYokeMountedAttackPatch
    {
        /// <summary>
        /// Changes the local player's input before SetControls sees it, and only does so while they
        /// are in a saddle.
        /// </summary>
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool crouch)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }

            // The Gjall yoke's mounted controls take precedence over the Living Yoke,
            // so check it first.
            Sadle sadle = __instance.GetDoodadController() as Sadle;
            RootboundGjallYokeRuntime gjallRuntime = sadle != null ? sadle.GetComponentInParent<RootboundGjallYokeRuntime>() : null;
            if (gjallRuntime != null)
            {
                // On a Gjall mount, crouch is cleared and primary attack fires a fireball along
                // the look direction. Secondary attack is passed through unchanged.
                crouch = false;

                if (attack)
                {
                    gjallRuntime.RequestFireball(__instance.GetLookDir());
                    attack = false;
                    attackHold = false;
                }

                return;
            }

            // Route primary and secondary attack input to the mount's native attacks.
            RootboundLivingYokeRuntime runtime = sadle != null ? sadle.GetComponentInParent<RootboundLivingYokeRuntime>() : null;
            if (runtime == null)
            {
                return;
            }

            // When both attacks are pressed, the primary arm swing wins; secondary alone asks for
            // the smash.
            bool primaryRequested = attack;
            bool secondaryRequested = secondaryAttack;
            if (!primaryRequested && !secondaryRequested)
            {
                return;
            }

            runtime.RequestMountedAttack(secondaryRequested && !primaryRequested);
            // All attack inputs are cleared so the rider does not swing their own weapon while the
            // mount attacks.
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
        }
    }

    [HarmonyPatch(typeof(Sadle), nameof(Sadle.Interact))]
    internal static class RootboundLivingYokeInteractPatch
    {
        /// <summary>
        /// Returning true lets Sadle.Interact run normally. Returning false skips it and reports
        /// failure through __result.
        /// </summary>
        private static bool Prefix(Sadle __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
        {
            // Only saddles under an Abomination or Gjall ownership component are gated. When both
            // exist, the Abomination's owner id is used.
            RootboundAbominationOwnership abominationOwnership = __instance != null ? __instance.GetComponentInParent<RootboundAbominationOwnership>() : null;
            RootboundGjallOwnership gjallOwnership = __instance != null ? __instance.GetComponentInParent<RootboundGjallOwnership>() : null;
            if (abominationOwnership == null && gjallOwnership == null)
            {
                return true;
            }

            Player player = character as Player;
            long ownerId = abominationOwnership != null ? abominationOwnership.OwnerId() : gjallOwnership.OwnerId();
            // Alt-interact, non-player humanoids and other players are all refused. The rejection
            // message appears only for the local player on a fresh, non-alt press.
            if (alt || player == null || ownerId != player.GetPlayerID())
            {
                if (!repeat && !alt && player == Player.m_localPlayer)
                {
                    RootboundState.Show(abominationOwnership != null ? "$msg_rootbound_yoke_reject" : "$msg_rootbound_aerostat_yoke_reject");
                }

                __result = false;
                return false;
            }

            return true;
        }
    }
}
