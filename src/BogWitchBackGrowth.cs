/*
 * Extracts the branch-like geometry from the live BogWitch prefab, splits it into an upper and a
 * lower mesh, and shows copies of both on the back of each player whose visual state is positive.
 * Prepare gathers matching submeshes into one combined mesh and cuts it at a height threshold. It
 * then reshapes parts of each half and stores two inactive templates plus three material sets.
 * Update is called with the local player each tick; it creates, rebinds, recolours or removes
 * per-player copies, which are kept in one shared dictionary. Clear drops every copy and the
 * templates, so the next Update has to rebuild them through Prepare.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    /// <summary>
    /// Builds local, hide-flagged copies whose only mesh is the branch crown extracted from the
    /// live BogWitch prefab, and attaches one upper and one lower section to each visible player.
    /// </summary>
    internal static class BogWitchBackGrowth
    {
        /// <summary>
        /// Lower-case substrings matched against renderer names and against material-plus-texture
        /// names; a submesh is kept when any one of them appears.
        /// </summary>
        private static readonly string[] GrowthTokens =
        {
            "branch", "root", "twig", "bark", "vine", "growth", "wood", "stick"
        };

        /// <summary>
        /// One entry per player who currently shows the growth; keys are removed by RemoveInstance,
        /// by the stale sweep at the end of Update, or all at once by ClearInstances.
        /// </summary>
        private static readonly Dictionary<Player, GrowthInstance> Instances = new Dictionary<Player, GrowthInstance>();
        /// <summary>
        /// Inactive, hide-flagged source objects cloned for each player; a non-null upper template
        /// is what stops Prepare from running again.
        /// </summary>
        private static GameObject _upperTemplate;
        private static GameObject _lowerTemplate;
        /// <summary>
        /// Bounds of the combined crown before splitting, in BogWitch root space; PositionOnBack
        /// and CrownBaseScale both derive the crown's scale from it.
        /// </summary>
        private static Bounds _combinedBounds;
        /// <summary>
        /// Three parallel arrays with one material per combined submesh, in the order the submeshes
        /// were combined; Update picks one of them by visual state.
        /// </summary>
        private static Material[] _ordinaryMaterials;
        private static Material[] _charredMaterials;
        private static Material[] _permafrostMaterials;
        /// <summary>
        /// Realtime moment before which Prepare will not retry, so a missing prefab is probed at
        /// most every 5 seconds.
        /// </summary>
        private static float _nextResolveAt;
        /// <summary>
        /// Keeps each failure warning to a single log line until a successful extraction resets it.
        /// </summary>
        private static bool _loggedFailure;

        /// <summary>
        /// Per-player pair of crown objects plus the last visual state whose materials were
        /// applied, so materials are only reassigned when that state changes.
        /// </summary>
        private sealed class GrowthInstance
        {
            internal Player Owner;
            internal GameObject Upper;
            internal GameObject Lower;
            internal bool MaterialStateKnown;
            internal int LastMaterialState;

            /// <summary>
            /// Uses Unity's overloaded null check, so a destroyed player or crown object counts as
            /// invalid and makes Update rebuild the pair.
            /// </summary>
            internal bool IsValid => Owner != null && Upper != null && Lower != null;
        }

        internal static void Prepare()
        {
            // Returns at once after a success, and is throttled while the prefab is still
            // unavailable.
            if (_upperTemplate != null || Time.realtimeSinceStartup < _nextResolveAt)
            {
                return;
            }

            _nextResolveAt = Time.realtimeSinceStartup + 5f;
            GameObject witch = RootboundContent.FindPrefab("BogWitch");
            if (witch == null)
            {
                if (!_loggedFailure)
                {
                    RootboundWitchPlugin.Log.LogWarning("Bog Witch back-growth experiment is waiting for the live BogWitch prefab.");
                    _loggedFailure = true;
                }

                return;
            }

            Mesh crownMesh = null, upperMesh = null;
            try
            {
                List<CombineInstance> branchParts = new List<CombineInstance>();
                List<Material> materials = new List<Material>();
                List<string> accepted = new List<string>();
                List<string> inventory = new List<string>();
                // Each part's matrix is root-inverse times the renderer's local-to-world matrix,
                // which puts all parts in the witch root's local space whatever the prefab's own
                // world placement is.
                Matrix4x4 rootInverse = witch.transform.worldToLocalMatrix;
                Renderer[] renderers = witch.GetComponentsInChildren<Renderer>(true);

                foreach (Renderer renderer in renderers)
                {
                    // Skinned renderers give their shared mesh in bind pose; other renderers need
                    // a MeshFilter, and renderers with neither are skipped.
                    Mesh sourceMesh = SourceMesh(renderer);
                    if (sourceMesh == null || sourceMesh.subMeshCount <= 0)
                    {
                        continue;
                    }

                    Material[] sourceMaterials = renderer.sharedMaterials ?? new Material[0];
                    string rendererPath = RelativePath(renderer.transform, witch.transform);
                    bool namedGrowthRenderer = ContainsGrowthToken(renderer.name);
                    // Records every renderer and its material names, used only in the warning when
                    // nothing matches.
                    inventory.Add(rendererPath + " :: " + string.Join(", ", sourceMaterials.Where(material => material).Select(material => material.name)));

                    for (int subMeshIndex = 0; subMeshIndex < sourceMesh.subMeshCount; subMeshIndex++)
                    {
                        // Submeshes past the end of the material array reuse the last material;
                        // with 3 submeshes and 2 materials, submesh 2 takes material 1.
                        Material sourceMaterial = sourceMaterials.Length == 0
                            ? null
                            : sourceMaterials[Math.Min(subMeshIndex, sourceMaterials.Length - 1)];
                        string textureName = sourceMaterial && sourceMaterial.mainTexture
                            ? sourceMaterial.mainTexture.name
                            : string.Empty;
                        string identity = (sourceMaterial ? sourceMaterial.name : string.Empty) + " " + textureName;
                        // A renderer whose own name matches keeps all its submeshes; otherwise
                        // each submesh is judged by its material name plus main texture name.
                        if (!namedGrowthRenderer && !ContainsGrowthToken(identity))
                        {
                            continue;
                        }

                        branchParts.Add(new CombineInstance
                        {
                            mesh = sourceMesh,
                            subMeshIndex = subMeshIndex,
                            transform = rootInverse * renderer.transform.localToWorldMatrix
                        });
                        // Appended in lockstep with branchParts so that material i lines up with
                        // combined submesh i.
                        materials.Add(sourceMaterial);
                        accepted.Add(rendererPath + "[" + subMeshIndex + "] / " + (sourceMaterial ? sourceMaterial.name : "<no material>"));
                    }
                }

                // No matching geometry: return without templates, so Update keeps calling Prepare
                // on its 5-second throttle.
                if (branchParts.Count == 0)
                {
                    if (!_loggedFailure)
                    {
                        RootboundWitchPlugin.Log.LogWarning("Bog Witch branch extraction found no named growth geometry. Live renderer inventory: " + string.Join(" | ", inventory.ToArray()));
                        _loggedFailure = true;
                    }

                    return;
                }

                // 32-bit indices let the combined mesh pass 65,535 vertices.
                crownMesh = new Mesh
                {
                    name = "Rootbound_BogWitchBranchCrownMesh",
                    indexFormat = UnityEngine.Rendering.IndexFormat.UInt32
                };
                // mergeSubMeshes false keeps one submesh per accepted part, matching the materials
                // list; useMatrices true applies the root-space transforms; no lightmap data is
                // carried.
                crownMesh.CombineMeshes(branchParts.ToArray(), false, true, false);
                crownMesh.RecalculateBounds();
                // Stored before the reshaping calls below, because CrownBaseScale reads it to
                // convert metre offsets into mesh units.
                _combinedBounds = crownMesh.bounds;
                // Higher root attachments form the upper dark crown; the centre trunk and side taps
                // remain the dangling lower layer. The cutoff is fixed from the combined geometry's
                // own bounds.
                float splitY = crownMesh.bounds.min.y + crownMesh.bounds.size.y * 0.38f;
                // Worked cut: bounds min.y 0 and height 2 give splitY 0.76; a triangle with corner
                // heights 0.7, 0.8, 0.9 averages 0.8 and goes to the upper half.
                upperMesh = SplitMesh(crownMesh, splitY, false);
                Mesh lowerMesh = SplitMesh(crownMesh, splitY, true);
                // Both halves already hold copies of the vertex data, so the combined mesh is no
                // longer needed.
                UnityEngine.Object.Destroy(crownMesh);
                PullCentralSpineBranchesForward(upperMesh);
                LiftDetachedCentralLowerBranch(lowerMesh);

                // Must be set before CreateTemplate, which assigns these ordinary materials to
                // both templates.
                _ordinaryMaterials = materials.ToArray();
                _charredMaterials = RootboundAshlandsVisuals.BuildExternalCharredMaterials(_ordinaryMaterials);
                _permafrostMaterials = PermafrostVisuals.BuildExternalWhiteMaterials(_ordinaryMaterials);
                _upperTemplate = CreateTemplate("Rootbound_BogWitchBranchCrownUpperTemplate", upperMesh);
                _lowerTemplate = CreateTemplate("Rootbound_BogWitchBranchCrownLowerTemplate", lowerMesh);
                // Re-arms failure logging in case the templates are later cleared and rebuilt.
                _loggedFailure = false;
                RootboundWitchPlugin.Log.LogInfo("Bog Witch back-growth extracted " + branchParts.Count + " exact branch submeshes: " + string.Join(" | ", accepted.ToArray()));
            }
            catch (Exception error)
            {
                // An exception from either split, from the reshaping or from the material builders
                // ends here; Update keeps calling Prepare under its throttle while no templates
                // exist.
                if (crownMesh != null)
                {
                    UnityEngine.Object.Destroy(crownMesh);
                }
                if (upperMesh != null)
                {
                    UnityEngine.Object.Destroy(upperMesh);
                }
                if (!_loggedFailure)
                {
                    RootboundWitchPlugin.Log.LogWarning("Bog Witch branch-only extraction failed safely; gameplay content remains intact: " + error.GetBaseException().Message);
                    _loggedFailure = true;
                }
            }
        }

        /// <summary>
        /// player is the local player; active gates only that player's own crown, while other
        /// players follow their networked state.
        /// </summary>
        internal static void Update(Player player, bool active)
        {
            // Turning the setting off removes every player copy but keeps the templates for later
            // reuse.
            if (!RootboundWitchPlugin.EnableBogWitchBackGrowth.Value)
            {
                ClearInstances();
                return;
            }

            if (_upperTemplate == null || _lowerTemplate == null)
            {
                Prepare();
                if (_upperTemplate == null || _lowerTemplate == null)
                {
                    return;
                }
            }

            // Collects every non-null player seen this pass so the sweep at the end can tell which
            // dictionary keys have left.
            HashSet<Player> currentPlayers = new HashSet<Player>();
            foreach (Player candidate in Player.GetAllPlayers().Where(candidate => candidate != null))
            {
                currentPlayers.Add(candidate);
                // Values 0 or below hide the crown; 2 selects charred materials, 3 or more selects
                // permafrost, and any other positive value selects the ordinary set.
                int visualState = candidate == player
                    ? (active ? RootboundState.GrowthCrownVisualState(candidate) : 0)
                    : RootboundNetworkState.GetVisualState(candidate);
                if (visualState <= 0)
                {
                    RemoveInstance(candidate);
                    continue;
                }

                // Also rebuilds when any part of an existing pair has been destroyed, first
                // dropping whatever of the old pair is left.
                if (!Instances.TryGetValue(candidate, out GrowthInstance instance) || !instance.IsValid)
                {
                    RemoveInstance(candidate);
                    instance = new GrowthInstance
                    {
                        Owner = candidate,
                        Upper = CreateInstance(_upperTemplate, "Rootbound_BogWitchBranchCrownUpper", candidate),
                        Lower = CreateInstance(_lowerTemplate, "Rootbound_BogWitchBranchCrownLower", candidate)
                    };
                    // Attach only after the local copy is hide-flagged.
                    AttachToAnimatedTorso(instance.Upper, candidate, false);
                    AttachToAnimatedTorso(instance.Lower, candidate, true);
                    // Copies of the inactive template start inactive, so they have to be switched
                    // on explicitly.
                    instance.Upper.SetActive(true);
                    instance.Lower.SetActive(true);
                    Instances[candidate] = instance;
                }

                // The first pass always applies materials; after that, only a change in visual
                // state does.
                if (!instance.MaterialStateKnown || instance.LastMaterialState != visualState)
                {
                    Material[] materials = visualState >= 3
                        ? _permafrostMaterials
                        : (visualState == 2 ? _charredMaterials : _ordinaryMaterials);
                    ApplyMaterials(instance.Upper, materials);
                    ApplyMaterials(instance.Lower, materials);
                    instance.LastMaterialState = visualState;
                    instance.MaterialStateKnown = true;
                }
            }

            // ToArray takes a snapshot because RemoveInstance edits the dictionary; a key that is
            // Unity-null (destroyed player) is swept out as well.
            foreach (Player stale in Instances.Keys.Where(existing => existing == null || !currentPlayers.Contains(existing)).ToArray())
            {
                RemoveInstance(stale);
            }
        }

        /// <summary>
        /// Full teardown; the next Update finds no templates and calls Prepare, which may still be
        /// waiting on its 5-second retry delay.
        /// </summary>
        internal static void Clear()
        {
            ClearInstances();
            if (_upperTemplate != null)
            {
                UnityEngine.Object.Destroy(_upperTemplate);
            }
            if (_lowerTemplate != null)
            {
                UnityEngine.Object.Destroy(_lowerTemplate);
            }

            _upperTemplate = null;
            _lowerTemplate = null;
            _ordinaryMaterials = null;
            _charredMaterials = null;
            _permafrostMaterials = null;
        }

        private static void ClearInstances()
        {
            // Iterates a copy of the values, then empties the dictionary in one step.
            foreach (GrowthInstance instance in Instances.Values.ToArray())
            {
                DestroyInstance(instance);
            }

            Instances.Clear();
        }

        private static void RemoveInstance(Player player)
        {
            // ReferenceEquals is used instead of Unity's null check, so a destroyed player whose
            // reference is still held can still be found and removed.
            if (!ReferenceEquals(player, null) && Instances.TryGetValue(player, out GrowthInstance instance))
            {
                DestroyInstance(instance);
                Instances.Remove(player);
            }
        }

        /// <summary>
        /// Destroys whichever crown parts still exist; the dictionary entry is left to the caller.
        /// </summary>
        private static void DestroyInstance(GrowthInstance instance)
        {
            if (instance == null)
            {
                return;
            }

            if (instance.Upper != null)
            {
                UnityEngine.Object.Destroy(instance.Upper);
            }
            if (instance.Lower != null)
            {
                UnityEngine.Object.Destroy(instance.Lower);
            }
        }

        /// <summary>
        /// Parents under the player root without keeping world position, so the template's identity
        /// pose becomes local to the player before PositionOnBack sets the real transform.
        /// </summary>
        private static GameObject CreateInstance(GameObject template, string name, Player player)
        {
            GameObject instance = UnityEngine.Object.Instantiate(template, player.transform, false);
            instance.name = name;
            instance.hideFlags = HideFlags.DontSave;
            PositionOnBack(instance, CurrentStatureFactor(player));
            return instance;
        }

        private static void PositionOnBack(GameObject crown, float statureFactor)
        {
            // A zero-size bounds falls back to a unit cube, so the divisions below never see a
            // zero size.
            Bounds usedBounds = _combinedBounds.size.sqrMagnitude > 0f
                ? _combinedBounds
                : new Bounds(Vector3.zero, Vector3.one);
            float width = Mathf.Max(0.5f, RootboundWitchPlugin.BogWitchGrowthWidth.Value);
            float height = Mathf.Max(0.5f, RootboundWitchPlugin.BogWitchGrowthHeight.Value);
            // Fits the crown inside the configured width and height while keeping its proportions:
            // a 2 by 4 crown with width 1 and height 1.6 gives min(0.5, 0.4) = 0.4.
            float uniformScale = Mathf.Min(width / Mathf.Max(0.05f, usedBounds.size.x), height / Mathf.Max(0.05f, usedBounds.size.y));
            uniformScale = Mathf.Clamp(uniformScale, 0.05f, 12f);

            crown.transform.localRotation = Quaternion.identity;
            // Stature shrinks both scale and offset by the same factor, between 0.55 and 1.
            statureFactor = Mathf.Clamp(statureFactor, 0.55f, 1f);
            crown.transform.localScale = Vector3.one * uniformScale * statureFactor;
            Vector3 target = new Vector3(
                0f,
                RootboundWitchPlugin.BogWitchGrowthVerticalOffset.Value,
                RootboundWitchPlugin.BogWitchGrowthBackOffset.Value);
            // Subtracting the scaled bounds centre puts the crown's centre on the target point:
            // centre (0,2,0) at scale 0.4 becomes (0,0.8,0), target (0,1.2,0.3) gives (0,0.4,0.3),
            // and a stature of 0.8 makes it (0,0.32,0.24).
            crown.transform.localPosition = (target - usedBounds.center * uniformScale) * statureFactor;
        }

        /// <summary>
        /// Runs after PositionOnBack, so the pose already set relative to the player root is what
        /// gets carried onto the bone.
        /// </summary>
        private static void AttachToAnimatedTorso(GameObject crown, Player player, bool lower)
        {
            Transform attachment = lower ? FindLowerBackAttachment(player) : FindBackAttachment(player);
            // With no bone found, or the lower search falling back to the player root, the crown
            // stays a plain child of the player and does not follow animation.
            if (attachment == null || attachment == player.transform)
            {
                RootboundWitchPlugin.Log.LogWarning("Bog Witch branch crown found no animated torso anchor; retaining player-root attachment.");
                return;
            }

            if (lower)
            {
                // Forward nudge in world space along the player's facing, 0.11 for the lower part
                // and 0.065 for the upper part, both scaled by stature.
                crown.transform.position += player.transform.forward * (0.11f * CurrentStatureFactor(player));
            }
            else
            {
                crown.transform.position += player.transform.forward * (0.065f * CurrentStatureFactor(player));
            }
            // worldPositionStays true keeps the nudged world pose, so from here on the crown
            // follows the bone's animation.
            crown.transform.SetParent(attachment, true);
            RootboundWitchPlugin.Log.LogInfo("Bog Witch branch crown " + (lower ? "lower" : "upper") + " section bound to animated anchor: " + HierarchyPath(attachment, player.transform));
        }

        private static float CurrentStatureFactor(Player player)
        {
            if (player == null)
            {
                return 1f;
            }

            // The local player is checked directly, while remote players are judged by their
            // networked support tier; only a full set shrinks the crown, clamped to 0.55 to 1.
            bool fullWitch = player == Player.m_localPlayer
                ? RootboundState.IsFullSet(player)
                : RootboundNetworkState.GetSupportTier(player) > 0;
            return fullWitch ? Mathf.Clamp(RootboundWitchPlugin.FullSetVisualScale.Value, 0.55f, 1f) : 1f;
        }

        private static Transform FindLowerBackAttachment(Player player)
        {
            if (player == null)
            {
                return null;
            }

            // Uses the first humanoid Animator found; Hips is tried before Spine.
            Animator animator = player.GetComponentsInChildren<Animator>(true)
                .FirstOrDefault(candidate => candidate && candidate.isHuman);
            if (animator)
            {
                foreach (HumanBodyBones bone in new[] { HumanBodyBones.Hips, HumanBodyBones.Spine })
                {
                    Transform boneTransform = animator.GetBoneTransform(bone);
                    if (boneTransform)
                    {
                        return boneTransform;
                    }
                }
            }

            Transform[] transforms = player.GetComponentsInChildren<Transform>(true);
            // Without a humanoid rig, tokens are tried in order against normalized names, and the
            // first transform containing the current token wins; "hip" also matches names such as
            // "hips".
            foreach (string token in new[] { "pelvis", "hips", "hip", "spine1", "spine" })
            {
                Transform transform = transforms.FirstOrDefault(candidate => Normalize(candidate.name).Contains(token));
                if (transform)
                {
                    return transform;
                }
            }

            // Returning the root here makes AttachToAnimatedTorso log a warning and skip
            // reparenting.
            return player.transform;
        }

        private static GameObject CreateTemplate(string name, Mesh mesh)
        {
            GameObject template = new GameObject(name);
            // Deactivated before any components are added, so the template never renders and
            // copies made from it start inactive.
            template.SetActive(false);
            // HideAndDontSave keeps the template out of the hierarchy view and out of saves; its
            // lifetime is managed by Clear alone.
            template.hideFlags = HideFlags.HideAndDontSave;
            MeshFilter filter = template.AddComponent<MeshFilter>();
            MeshRenderer renderer = template.AddComponent<MeshRenderer>();
            filter.sharedMesh = mesh;
            renderer.sharedMaterials = _ordinaryMaterials;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;
            return template;
        }

        private static void ApplyMaterials(GameObject instance, Material[] materials)
        {
            if (!instance)
            {
                return;
            }

            MeshRenderer renderer = instance.GetComponent<MeshRenderer>();
            if (renderer)
            {
                // Swaps the whole material array; its length has to match the mesh's submesh
                // count, which holds because all three sets come from the same list.
                renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Builds a mesh that shares every vertex attribute with the source but keeps only
        /// triangles on one side of splitY, so the original vertex indices stay valid and unused
        /// vertices are simply left unreferenced.
        /// </summary>
        private static Mesh SplitMesh(Mesh source, float splitY, bool lower)
        {
            Mesh result = new Mesh
            {
                name = source.name + (lower ? "_Lower" : "_Upper"),
                indexFormat = source.indexFormat,
                vertices = source.vertices,
                normals = source.normals,
                tangents = source.tangents,
                colors32 = source.colors32,
                uv = source.uv,
                uv2 = source.uv2,
                uv3 = source.uv3,
                uv4 = source.uv4,
                subMeshCount = source.subMeshCount
            };

            Vector3[] vertices = source.vertices;
            int preservedTriangles = 0;
            for (int subMeshIndex = 0; subMeshIndex < source.subMeshCount; subMeshIndex++)
            {
                int[] triangles = source.GetTriangles(subMeshIndex);
                List<int> selected = new List<int>(triangles.Length);
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    float triangleY = (
                        vertices[triangles[i]].y +
                        vertices[triangles[i + 1]].y +
                        vertices[triangles[i + 2]].y) / 3f;
                    // A triangle whose average height equals splitY exactly goes to the lower
                    // half, so each triangle lands in exactly one half.
                    bool keep = lower ? triangleY <= splitY : triangleY > splitY;
                    if (!keep)
                    {
                        continue;
                    }

                    selected.Add(triangles[i]);
                    selected.Add(triangles[i + 1]);
                    selected.Add(triangles[i + 2]);
                    preservedTriangles++;
                }

                // calculateBounds is false here because bounds are computed once after all
                // submeshes are set.
                result.SetTriangles(selected, subMeshIndex, false);
            }

            // An empty half throws, and Prepare's catch handles it, so no template is ever built
            // from a blank mesh.
            if (preservedTriangles == 0)
            {
                UnityEngine.Object.Destroy(result);
                throw new InvalidOperationException("Bog Witch branch crown split produced an empty " + (lower ? "lower" : "upper") + " section.");
            }

            result.RecalculateBounds();
            return result;
        }

        /// <summary>
        /// The lower crown can leave a small central component visibly disconnected. Translate only
        /// that separate component upward in the local crown; all other components stay untouched.
        /// </summary>
        private static void LiftDetachedCentralLowerBranch(Mesh mesh)
        {
            if (!mesh || mesh.vertexCount == 0)
            {
                return;
            }

            Vector3[] vertices = mesh.vertices;
            // Union-find parent array: -1 marks a vertex no triangle uses, and such vertices
            // belong to no component.
            int[] parent = Enumerable.Repeat(-1, vertices.Length).ToArray();
            for (int subMesh = 0; subMesh < mesh.subMeshCount; subMesh++)
            {
                int[] triangles = mesh.GetTriangles(subMesh);
                for (int index = 0; index + 2 < triangles.Length; index += 3)
                {
                    int a = triangles[index];
                    int b = triangles[index + 1];
                    int c = triangles[index + 2];
                    Activate(parent, a);
                    Activate(parent, b);
                    Activate(parent, c);
                    // Linking a to b and b to c joins all three corners, so vertices joined by
                    // triangle edges end up in one component.
                    Union(parent, a, b);
                    Union(parent, b, c);
                }
            }

            Dictionary<int, List<int>> components = new Dictionary<int, List<int>>();
            for (int vertex = 0; vertex < parent.Length; vertex++)
            {
                if (parent[vertex] < 0)
                {
                    continue;
                }

                int root = Find(parent, vertex);
                if (!components.TryGetValue(root, out List<int> values))
                {
                    values = new List<int>();
                    components[root] = values;
                }
                values.Add(vertex);
            }

            // A single connected piece has nothing detached to move.
            if (components.Count < 2)
            {
                RootboundWitchPlugin.Log.LogWarning("Bog Witch lower crown had no separable central branch; leaving its mesh unchanged.");
                return;
            }

            Bounds overall = BoundsFor(vertices, components.Values.SelectMany(value => value));
            float width = Mathf.Max(0.01f, overall.size.x);
            float height = Mathf.Max(0.01f, overall.size.y);
            List<int> selected = null;
            Bounds selectedBounds = default(Bounds);
            float bestScore = float.MaxValue;
            foreach (List<int> component in components.Values)
            {
                // Skip tiny fragments; only a central, low-sitting component of sufficient height qualifies.
                if (component.Count < 6)
                {
                    continue;
                }
                Bounds bounds = BoundsFor(vertices, component);
                // All three measures are fractions of the overall lower bounds: horizontal offset
                // from the centre, height of the component centre, and component height.
                float lateral = Mathf.Abs(bounds.center.x - overall.center.x) / width;
                float heightFraction = (bounds.center.y - overall.min.y) / height;
                float componentHeight = bounds.size.y / height;
                // Accepts only pieces within 24% of the width from the centre, centred in the
                // bottom 64%, and at least 12% of the full height.
                if (lateral > 0.24f || heightFraction > 0.64f || componentHeight < 0.12f)
                {
                    continue;
                }

                // Lower score wins, and centrality counts double: lateral 0.1, centre height 0.4
                // and height 0.3 score 0.2 + 0.4 - 0.045 = 0.555.
                float score = lateral * 2f + heightFraction - componentHeight * 0.15f;
                if (score < bestScore)
                {
                    bestScore = score;
                    selected = component;
                    selectedBounds = bounds;
                }
            }

            if (selected == null)
            {
                RootboundWitchPlugin.Log.LogWarning("Bog Witch lower crown found no safe central dangling component to lift.");
                return;
            }

            // Convert the 0.18 m lift into local mesh units.
            float existingScale = CrownBaseScale();
            // Dividing by the template scale makes the shift 0.18 world units at full stature; at
            // scale 0.4 the mesh moves 0.45 local units, and a smaller stature factor shrinks it
            // in proportion.
            float localLift = 0.18f / Mathf.Max(0.01f, existingScale);
            foreach (int vertex in selected)
            {
                // Only the chosen component's vertices move; since the halves own separate vertex
                // copies, the upper mesh is not affected.
                vertices[vertex].y += localLift;
            }

            mesh.vertices = vertices;
            mesh.RecalculateBounds();
            RootboundWitchPlugin.Log.LogInfo("Bog Witch central lower branch lifted by 0.18m at full stature (component center " + selectedBounds.center + ", vertices " + selected.Count + ").");
        }

        /// <summary>
        /// Moves the three central spine branches of the upper crown forward. If exactly three
        /// separable branches cannot be identified, the mesh is left unchanged.
        /// </summary>
        private static void PullCentralSpineBranchesForward(Mesh mesh)
        {
            if (!mesh || mesh.vertexCount == 0)
            {
                return;
            }

            Vector3[] vertices = mesh.vertices;
            int[] parent = Enumerable.Repeat(-1, vertices.Length).ToArray();
            for (int subMesh = 0; subMesh < mesh.subMeshCount; subMesh++)
            {
                int[] triangles = mesh.GetTriangles(subMesh);
                for (int index = 0; index + 2 < triangles.Length; index += 3)
                {
                    int a = triangles[index];
                    int b = triangles[index + 1];
                    int c = triangles[index + 2];
                    Activate(parent, a);
                    Activate(parent, b);
                    Activate(parent, c);
                    Union(parent, a, b);
                    Union(parent, b, c);
                }
            }

            Dictionary<int, List<int>> components = new Dictionary<int, List<int>>();
            for (int vertex = 0; vertex < parent.Length; vertex++)
            {
                if (parent[vertex] < 0)
                {
                    continue;
                }

                int root = Find(parent, vertex);
                if (!components.TryGetValue(root, out List<int> values))
                {
                    values = new List<int>();
                    components[root] = values;
                }
                values.Add(vertex);
            }

            // Three pieces are needed because exactly three are moved below.
            if (components.Count < 3)
            {
                RootboundWitchPlugin.Log.LogWarning("Bog Witch upper crown exposed fewer than three separable spine branches; retaining its accepted fit.");
                return;
            }

            Bounds usedBounds = BoundsFor(vertices, components.Values.SelectMany(value => value));
            float width = Mathf.Max(0.01f, usedBounds.size.x);
            float height = Mathf.Max(0.01f, usedBounds.size.y);
            // Only components inside the central footprint that start low and are tall enough
            // qualify; take the three most central, lowest-starting ones.
            List<List<int>> selected = components.Values
                .Where(component => component.Count >= 6)
                .Select(component => new { Vertices = component, Bounds = BoundsFor(vertices, component) })
                .Where(component =>
                {
                    // Keeps pieces centred within 22% of the width, starting in the bottom 28% of
                    // the height, and at least 14% of the height tall.
                    bool inCentralFootprint = Mathf.Abs(component.Bounds.center.x - usedBounds.center.x) / width <= 0.22f;
                    bool abovePelvis = (component.Bounds.min.y - usedBounds.min.y) / height <= 0.28f;
                    bool compactSpine = component.Bounds.size.y / height >= 0.14f;
                    return inCentralFootprint && abovePelvis && compactSpine;
                })
                .OrderBy(component =>
                {
                    // Sorted by twice the lateral offset plus the starting height, so the most
                    // central, lowest-starting pieces come first.
                    float lateralWeight = Mathf.Abs(component.Bounds.center.x - usedBounds.center.x) / width * 2f;
                    float heightWeight = (component.Bounds.min.y - usedBounds.min.y) / height;
                    return lateralWeight + heightWeight;
                })
                .Take(3)
                .Select(component => component.Vertices)
                .ToList();

            // Fewer than three qualifying pieces leaves the mesh as it is rather than moving a
            // partial set.
            if (selected.Count != 3)
            {
                RootboundWitchPlugin.Log.LogWarning("Bog Witch upper crown could not safely identify exactly three spine branches; moved none.");
                return;
            }

            // Convert the intended world forward push into local mesh units.
            float existingScale = CrownBaseScale();
            // 0.085 world units converted to mesh units: at template scale 0.4 that is 0.2125
            // local units along z.
            float localForward = 0.085f / Mathf.Max(0.01f, existingScale);
            HashSet<int> moved = new HashSet<int>();
            foreach (List<int> component in selected)
            {
                foreach (int vertex in component)
                {
                    // The set stops any vertex from being shifted twice in this pass.
                    if (moved.Add(vertex))
                    {
                        vertices[vertex].z += localForward;
                    }
                }
            }

            // The two lowest of those branches receive a further forward push.
            float extraLocalForward = 0.13f / Mathf.Max(0.01f, existingScale);
            // Sorted by centre height; z moves above leave y untouched, so the order matches the
            // unmoved mesh. These two get 0.085 + 0.13 = 0.215 world units in total.
            foreach (List<int> component in selected.OrderBy(component => BoundsFor(vertices, component).center.y).Take(2))
            {
                foreach (int vertex in component)
                {
                    vertices[vertex].z += extraLocalForward;
                }
            }

            mesh.vertices = vertices;
            mesh.RecalculateBounds();
            RootboundWitchPlugin.Log.LogInfo("Bog Witch upper crown seated three central spine branches 0.085m forward; the two kidney-height roots received a further 0.13m lumbar seat.");
        }

        /// <summary>
        /// Same fitted scale as PositionOnBack without the stature factor, so mesh edits expressed
        /// in metres match a full-stature crown.
        /// </summary>
        private static float CrownBaseScale()
        {
            Bounds usedBounds = _combinedBounds.size.sqrMagnitude > 0f
                ? _combinedBounds
                : new Bounds(Vector3.zero, Vector3.one);
            float width = Mathf.Max(0.5f, RootboundWitchPlugin.BogWitchGrowthWidth.Value);
            float height = Mathf.Max(0.5f, RootboundWitchPlugin.BogWitchGrowthHeight.Value);
            return Mathf.Clamp(Mathf.Min(width / Mathf.Max(0.05f, usedBounds.size.x), height / Mathf.Max(0.05f, usedBounds.size.y)), 0.05f, 12f);
        }

        /// <summary>
        /// Starts from the first vertex with zero size and grows from there; an empty index set
        /// returns default bounds.
        /// </summary>
        private static Bounds BoundsFor(Vector3[] vertices, IEnumerable<int> indices)
        {
            bool found = false;
            Bounds result = default(Bounds);
            foreach (int vertex in indices)
            {
                if (!found)
                {
                    result = new Bounds(vertices[vertex], Vector3.zero);
                    found = true;
                }
                else
                {
                    result.Encapsulate(vertices[vertex]);
                }
            }

            return result;
        }

        /// <summary>
        /// Makes a vertex its own root the first time a triangle uses it; indices outside the array
        /// are ignored.
        /// </summary>
        private static void Activate(int[] parent, int vertex)
        {
            if (vertex >= 0 && vertex < parent.Length && parent[vertex] < 0)
            {
                parent[vertex] = vertex;
            }
        }

        /// <summary>
        /// Path halving: each visited node is pointed at its grandparent, which keeps later lookups
        /// short.
        /// </summary>
        private static int Find(int[] parent, int vertex)
        {
            while (parent[vertex] != vertex)
            {
                parent[vertex] = parent[parent[vertex]];
                vertex = parent[vertex];
            }

            return vertex;
        }

        /// <summary>
        /// Hangs the right root under the left root; union by rank is not used, which path halving
        /// makes up for.
        /// </summary>
        private static void Union(int[] parent, int left, int right)
        {
            int leftRoot = Find(parent, left);
            int rightRoot = Find(parent, right);
            if (leftRoot != rightRoot)
            {
                parent[rightRoot] = leftRoot;
            }
        }

        private static Transform FindBackAttachment(Player player)
        {
            if (player == null)
            {
                return null;
            }

            // Tried in this order against whole normalized names; the first exact match wins
            // before any rig bone is considered.
            string[] exactTokens = { "attach_back", "attachback", "back_attach", "attach_backtool", "backtool" };
            Transform[] transforms = player.GetComponentsInChildren<Transform>(true);
            foreach (string target in exactTokens)
            {
                Transform transform = transforms.FirstOrDefault(candidate =>
                    string.Equals(Normalize(candidate.name), target, StringComparison.OrdinalIgnoreCase));
                if (transform)
                {
                    return transform;
                }
            }

            Animator animator = player.GetComponentsInChildren<Animator>(true)
                .FirstOrDefault(candidate => candidate && candidate.isHuman);
            if (animator)
            {
                // Bones tried from highest to lowest, so UpperChest is preferred when the rig has
                // one.
                foreach (HumanBodyBones bone in new[] { HumanBodyBones.UpperChest, HumanBodyBones.Chest, HumanBodyBones.Spine })
                {
                    Transform boneTransform = animator.GetBoneTransform(bone);
                    if (boneTransform)
                    {
                        return boneTransform;
                    }
                }
            }

            Transform spine = transforms.FirstOrDefault(candidate => Normalize(candidate.name).Contains("spine2"));
            // May return null when nothing matches, which AttachToAnimatedTorso treats as no
            // anchor.
            return spine ?? transforms.FirstOrDefault(candidate => Normalize(candidate.name).Contains("spine1"));
        }

        private static string Normalize(string value)
        {
            // Removes spaces and hyphens and lower-cases, so "Attach-Back" compares equal to
            // "attachback"; underscores are kept.
            return (value ?? string.Empty).Replace(" ", string.Empty).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Builds the slash-joined path from just below root down to the given transform; if root
        /// is not an ancestor the walk runs to the top of the hierarchy.
        /// </summary>
        private static string HierarchyPath(Transform transform, Transform root)
        {
            List<string> names = new List<string>();
            for (Transform current = transform; current != null && current != root; current = current.parent)
            {
                names.Add(current.name);
            }

            names.Reverse();
            return string.Join("/", names.ToArray());
        }

        private static Mesh SourceMesh(Renderer renderer)
        {
            if (renderer is SkinnedMeshRenderer skinned)
            {
                return skinned.sharedMesh;
            }

            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            return filter ? filter.sharedMesh : null;
        }

        private static bool ContainsGrowthToken(string identity)
        {
            string normalized = (identity ?? string.Empty).ToLowerInvariant();
            // Plain substring test on the lower-cased text, so "woodland" or "rooted" also count
            // as matches.
            return GrowthTokens.Any(normalized.Contains);
        }

        /// <summary>
        /// Same walk as HierarchyPath, used for the renderer labels in extraction logs.
        /// </summary>
        private static string RelativePath(Transform transform, Transform root)
        {
            List<string> names = new List<string>();
            for (Transform current = transform; current != null && current != root; current = current.parent)
            {
                names.Add(current.name);
            }

            names.Reverse();
            return string.Join("/", names.ToArray());
        }
    }
}
