/*
 * Turns players whose armour visual state is 3 into a frosted "permafrost" look, and restores the
 * originals when they stop qualifying. For each qualifying player, UpdateAll does four things: it
 * swaps the body material's chest and leg textures for luminance-based frosted copies, paints skin
 * colour blue, replaces the renderers of helmet, chest, leg and optional satchel visuals with
 * white material copies plus a tint block, and spawns small ice-crystal clusters beside the armour
 * pieces. Every change is recorded in static dictionaries keyed by renderer or player, holding the
 * values seen before the first change. Restore, RestoreBodyTextures and ClearCrystalAccents use
 * those records to undo it, driven by UpdateAll, PruneInactive or Clear. The satchel visuals come
 * through an optional API bound by reflection in BindBackpackApi.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BELROLIA.RootboundWitch;

internal static class PermafrostVisuals
{
    /// <summary>
    /// Harmony field refs read the private fields by name on every call, so the lists returned for
    /// chest and legs are the equipment's own live lists, not copies.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> Equipment =
        AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
    private static readonly AccessTools.FieldRef<VisEquipment, SkinnedMeshRenderer> BodyModel =
        AccessTools.FieldRefAccess<VisEquipment, SkinnedMeshRenderer>("m_bodyModel");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> HelmetInstance =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_helmetItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> ChestInstances =
        AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_chestItemInstances");
    private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> LegInstances =
        AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_legItemInstances");

    /// <summary>
    /// Previous holds the property block seen before a renderer was first tinted, and a key here
    /// marks the renderer as tinted. PreviousMaterials holds its original shared materials,
    /// WhiteMaterials the copies made for it, which Restore destroys, and RendererOwners the player
    /// it was tinted for, used by PruneInactive.
    /// </summary>
    private static readonly Dictionary<Renderer, MaterialPropertyBlock> Previous = new Dictionary<Renderer, MaterialPropertyBlock>();
    private static readonly Dictionary<Renderer, Material[]> PreviousMaterials = new Dictionary<Renderer, Material[]>();
    private static readonly Dictionary<Renderer, Material[]> WhiteMaterials = new Dictionary<Renderer, Material[]>();
    private static readonly Dictionary<Renderer, Player> RendererOwners = new Dictionary<Renderer, Player>();
    /// <summary>
    /// Frosted copies keyed by source texture, so players and slots that share a texture also share
    /// one frosted copy.
    /// </summary>
    private static readonly Dictionary<Texture, Texture2D> FrostedTextures = new Dictionary<Texture, Texture2D>();

    /// <summary>
    /// Set by BindBackpackApi. _backpackApiFailed latches true after any invoke throws and switches
    /// off both satchel paths until BindBackpackApi runs again.
    /// </summary>
    private static MethodInfo? _getEquippedBackpack;
    private static MethodInfo? _getBackpackVisual;
    private static bool _backpackApiFailed;
    /// <summary>
    /// Built lazily once and shared by every crystal mesh renderer.
    /// </summary>
    private static Material? _crystalMaterial;
    private static readonly Color Permafrost = new Color(0.82f, 0.89f, 0.94f, 1f);
    /// <summary>
    /// Property IDs are cached once so per-update Get/Set calls avoid string hashing.
    /// </summary>
    private static readonly int ChestTexture = Shader.PropertyToID("_ChestTex");
    private static readonly int LegsTexture = Shader.PropertyToID("_LegsTex");
    private static readonly int SkinColor = Shader.PropertyToID("_SkinColor");
    private static readonly Color DvergerBlue = new Color(0.35f, 0.50f, 0.72f, 1f);
    /// <summary>
    /// Per-player records: the body tint snapshot and the crystal accents currently spawned.
    /// </summary>
    private static readonly Dictionary<Player, BodyVisualState> BodyStates = new Dictionary<Player, BodyVisualState>();
    private static readonly Dictionary<Player, CrystalVisualState> CrystalStates = new Dictionary<Player, CrystalVisualState>();

    /// <summary>
    /// Snapshot of one player's body renderer and material. It is used to notice when either is
    /// replaced and to put back the chest and leg textures, skin colour and property block.
    /// PreviousSkinColours keeps the first colour seen on each material instance.
    /// </summary>
    private sealed class BodyVisualState
    {
        internal Material? BodyMaterial;
        internal SkinnedMeshRenderer? BodyRenderer;
        internal MaterialPropertyBlock? OriginalBodyBlock;
        internal bool BodyBlockCaptured;
        internal Texture? OriginalChest;
        internal Texture? OriginalLegs;
        internal Texture? FrostedChest;
        internal Texture? FrostedLegs;
        internal Color OriginalSkinColor;
        internal bool SkinColorCaptured;
        internal readonly Dictionary<Material, Color> PreviousSkinColours = new Dictionary<Material, Color>();
    }

    /// <summary>
    /// Hosts is the ordered list of armour objects the Accents were built for; the order is
    /// compared element by element to decide on a rebuild.
    /// </summary>
    private sealed class CrystalVisualState
    {
        internal readonly List<GameObject> Accents = new List<GameObject>();
        internal readonly List<GameObject> Hosts = new List<GameObject>();
    }

    /// <summary>
    /// A null assembly or a missing type leaves both handles null, which makes both satchel paths
    /// return nothing. A rebind also clears the failure latch.
    /// </summary>
    internal static void BindBackpackApi(System.Reflection.Assembly? assembly)
    {
        Type? api = assembly?.GetType("Backpacks.API", false);
        // Only a public static overload with no parameters matches; the visual lookup further down
        // must take exactly one Player.
        _getEquippedBackpack = api?.GetMethod(
            "GetEquippedBackpack",
            BindingFlags.Public | BindingFlags.Static,
            null,
            Type.EmptyTypes,
            null);
        _getBackpackVisual = api?.GetMethod(
            "GetBackpackVisual",
            BindingFlags.Public | BindingFlags.Static,
            null,
            new[] { typeof(Player) },
            null);
        _backpackApiFailed = false;
    }

    /// <summary>
    /// True only for a live player while the tint setting is on and the armour state equals 3. The
    /// local player's state is read from RootboundState, and anyone else's from the networked
    /// state. Callers may pass a cached local player; otherwise Player.m_localPlayer is used.
    /// </summary>
    internal static bool IsPermafrostVisual(Player? player, Player? localPlayer = null)
    {
        if (player == null || player.IsDead() || !RootboundWitchPlugin.EnablePermafrostTint.Value)
        {
            return false;
        }

        Player? actualLocalPlayer = localPlayer != null ? localPlayer : Player.m_localPlayer;
        if (player == actualLocalPlayer)
        {
            return RootboundState.ArmourVisualState(player) == 3;
        }

        return RootboundNetworkState.GetArmourVisualState(player) == 3;
    }

    internal static void PruneInactive(Player localPlayer)
    {
        // The set of players who still qualify this pass; anything tied to a player outside it is
        // undone.
        HashSet<Player> active = new HashSet<Player>(Player.GetAllPlayers().Where(player => IsPermafrostVisual(player, localPlayer)));
        foreach (Renderer renderer in Previous.Keys.ToArray())
        {
            // Renderers with no recorded owner, or whose owner was destroyed, are restored too.
            if (!RendererOwners.TryGetValue(renderer, out Player? owner) || owner == null || !active.Contains(owner))
            {
                Restore(renderer);
            }
        }

        // The keys are copied with ToArray because RestoreBodyTextures and ClearCrystalAccents
        // remove entries while this loop runs.
        foreach (Player player in BodyStates.Keys.Where(player => player == null || !active.Contains(player)).ToArray())
        {
            RestoreBodyTextures(player);
        }

        foreach (Player player in CrystalStates.Keys.Where(player => player == null || !active.Contains(player)).ToArray())
        {
            ClearCrystalAccents(player);
        }
    }

    /// <summary>
    /// Every renderer tinted in this pass goes into current. Afterwards, any renderer still in
    /// Previous but not touched is restored, for example an armour piece that was unequipped or
    /// whose instance was replaced.
    /// </summary>
    internal static void UpdateAll(Player localPlayer)
    {
        HashSet<Renderer> current = new HashSet<Renderer>();
        foreach (Player player in Player.GetAllPlayers().Where(candidate => IsPermafrostVisual(candidate, localPlayer)))
        {
            VisEquipment equipment = Equipment(player);
            if (equipment == null)
            {
                continue;
            }

            ApplyBodyTextures(player, equipment);
            // Materialised once because the same ordered list drives both whitening and the
            // crystal host comparison.
            List<GameObject> setVisuals = new List<GameObject>(GetSetVisuals(equipment));
            foreach (GameObject visual in setVisuals)
            {
                ApplyWhiteVisual(player, visual, current);
            }
            foreach (GameObject visual in GetRootboundSatchelVisuals(player))
            {
                ApplyWhiteVisual(player, visual, current);
            }
            UpdateCrystalAccents(player, setVisuals);
        }

        foreach (Renderer renderer in Previous.Keys.Where(renderer => !current.Contains(renderer)).ToArray())
        {
            Restore(renderer);
        }
    }

    /// <summary>
    /// Undoes everything: body textures first, then renderer materials and blocks, then crystals.
    /// Restore already removes each entry, so the trailing Clear calls only empty whatever is left.
    /// </summary>
    internal static void Clear()
    {
        foreach (Player player in BodyStates.Keys.ToArray())
        {
            RestoreBodyTextures(player);
        }

        foreach (Renderer renderer in Previous.Keys.ToArray())
        {
            Restore(renderer);
        }
        foreach (Player player in CrystalStates.Keys.ToArray())
        {
            ClearCrystalAccents(player);
        }
        Previous.Clear();
        PreviousMaterials.Clear();
        RendererOwners.Clear();
    }

    internal static Player? FindOwner(VisEquipment equipment)
    {
        // Linear scan that matches by reference to the equipment object; returns null when no
        // player owns it.
        return equipment == null ? null : Player.GetAllPlayers().FirstOrDefault(player => player != null && Equipment(player) == equipment);
    }

    internal static void ReapplyDvergerSkin(Player player, VisEquipment equipment)
    {
        SkinnedMeshRenderer? body = equipment != null ? BodyModel(equipment) : null;
        if (!body || player == null)
        {
            return;
        }
        // Reading .material yields the renderer's own instance. If it differs from the cached one,
        // the renderer's material was replaced after the state was captured.
        Material vanillaBody = body!.material;
        // VisEquipment can swap SMR materials after the tint state exists.
        // Do a full texture/skin refresh (cached) so an equipment swap does not strip Dverger skin.
        if (!BodyStates.TryGetValue(player, out BodyVisualState? state) || state!.BodyRenderer != body || state.BodyMaterial != vanillaBody)
        {
            ApplyBodyTextures(player, equipment!);
            return;
        }
        ApplyDvergerSkin(player, body, state);
    }
    /// <summary>
    /// Null input becomes an empty array. These copies are not recorded in WhiteMaterials, so
    /// Restore never destroys them and the caller owns them.
    /// </summary>
    internal static Material[] BuildExternalWhiteMaterials(Material[]? source)
    {
        return BuildWhiteMaterials(source ?? Array.Empty<Material>());
    }

    /// <summary>
    /// Yields the helmet, then every chest entry, then every leg entry, lazily. The order matters:
    /// UpdateCrystalAccents sizes and places crystals by index, so a worn helmet is always index 0.
    /// </summary>
    private static IEnumerable<GameObject> GetSetVisuals(VisEquipment equipment)
    {
        GameObject? helmet = HelmetInstance(equipment);
        if (helmet)
        {
            yield return helmet!;
        }

        List<GameObject>? chest = ChestInstances(equipment);
        if (chest != null)
        {
            foreach (GameObject item in chest)
            {
                yield return item;
            }
        }

        List<GameObject>? legs = LegInstances(equipment);
        if (legs != null)
        {
            foreach (GameObject item in legs)
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Only the local player can score. The result is 3 when the equipped item's prefab and display
    /// name, joined with spaces and underscores removed, contain "RootboundSatchel" in any case and
    /// its quality is at least 4; otherwise it is 0. Example: prefab "Rootbound_Satchel" becomes
    /// "RootboundSatchel" and matches, but at quality 3 the result is still 0.
    /// </summary>
    internal static int GetLocalSatchelVisualState(Player player)
    {
        if (_backpackApiFailed || _getEquippedBackpack == null || player == null || player != Player.m_localPlayer)
        {
            return 0;
        }

        object? equipped;
        try
        {
            equipped = _getEquippedBackpack.Invoke(null, null);
        }
        catch (Exception exception)
        {
            // A failed optional bridge should degrade cleanly without constant reflection cost.
            _backpackApiFailed = true;
            RootboundWitchPlugin.Log.LogWarning("Rootbound Satchel permafrost bridge disabled: " + exception.GetBaseException().Message);
            return 0;
        }

        ItemDrop.ItemData? item = equipped as ItemDrop.ItemData;
        string prefab = RootboundState.PrefabName(item) ?? string.Empty;
        string name = item?.m_shared?.m_name ?? string.Empty;
        // Because the two names are joined, a match in either one counts.
        string identity = (prefab + name).Replace(" ", string.Empty).Replace("_", string.Empty);
        return item != null &&
               identity.IndexOf("RootboundSatchel", StringComparison.OrdinalIgnoreCase) >= 0 &&
               item!.m_quality >= 4
            ? 3
            : 0;
    }

    /// <summary>
    /// An iterator, so the reflection call and the failure latch run only when UpdateAll enumerates
    /// it. Visuals are fetched only when the networked satchel state is at least 3. Any enumerable
    /// result is accepted, and only live GameObjects from it are yielded.
    /// </summary>
    private static IEnumerable<GameObject> GetRootboundSatchelVisuals(Player player)
    {
        if (_backpackApiFailed || _getBackpackVisual == null || player == null)
        {
            yield break;
        }

        // Only the networked quality-four Satchel state enables this cosmetic bridge.
        if (RootboundNetworkState.GetSatchelVisualState(player) < 3)
        {
            yield break;
        }

        object? value;
        try
        {
            value = _getBackpackVisual.Invoke(null, new object[] { player });
        }
        catch (Exception exception)
        {
            _backpackApiFailed = true;
            RootboundWitchPlugin.Log.LogWarning("Rootbound Satchel visual bridge disabled: " + exception.GetBaseException().Message);
            yield break;
        }

        // A non-enumerable or null result yields nothing.
        if (value is not System.Collections.IEnumerable visuals)
        {
            yield break;
        }
        foreach (object? entry in visuals)
        {
            if (entry is GameObject gameObject && gameObject)
            {
                yield return gameObject;
            }
        }
    }

    private static void ApplyWhiteVisual(Player owner, GameObject visual, HashSet<Renderer> current)
    {
        if (!visual)
        {
            return;
        }

        // Passing true includes inactive children, so parts hidden now are already white when they
        // are shown.
        foreach (Renderer renderer in visual!.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer!.GetComponentInParent<RootboundPermafrostCrystalMarker>() != null)
            {
                // The staff-style crystal should retain its own colour; only the vanilla armour diffuse turns white.
                continue;
            }
            current.Add(renderer!);
            RendererOwners[renderer!] = owner;
            // The snapshot is taken only on first contact. Later passes would otherwise record the
            // already tinted state as the "original", and Restore could never undo it.
            if (!Previous.ContainsKey(renderer!))
            {
                MaterialPropertyBlock original = new MaterialPropertyBlock();
                renderer!.GetPropertyBlock(original);
                Previous[renderer!] = original;
            }

            if (!PreviousMaterials.ContainsKey(renderer!))
            {
                Material[] originalMaterials = renderer!.sharedMaterials;
                PreviousMaterials[renderer!] = originalMaterials;

                // External renderer effects can override block colours, so swap in a white material instance too.
                renderer.sharedMaterials = WhiteMaterials[renderer!] = BuildWhiteMaterials(originalMaterials);
            }

            // The tint is layered onto the renderer's current block and rewritten on every pass,
            // so values set by other code on the same block survive.
            MaterialPropertyBlock tint = new MaterialPropertyBlock();
            renderer!.GetPropertyBlock(tint);
            tint.SetColor("_Color", Permafrost);
            // Shaders that sample _BaseColor would otherwise ignore a _Color-only tint.
            tint.SetColor("_BaseColor", Permafrost);
            tint.SetColor("_TintColor", Permafrost);
            tint.SetColor("_EmissionColor", Color.black);
            renderer!.SetPropertyBlock(tint);
        }
    }

    /// <summary>
    /// Reverses ApplyWhiteVisual. For a destroyed renderer, the block and material writes are
    /// skipped, but its dictionary entries are still removed, so nothing is kept for it.
    /// </summary>
    private static void Restore(Renderer renderer)
    {
        if (renderer && Previous.TryGetValue(renderer!, out MaterialPropertyBlock? original))
        {
            renderer!.SetPropertyBlock(original!);
        }
        Previous.Remove(renderer);
        if (renderer && PreviousMaterials.TryGetValue(renderer!, out Material[]? materials))
        {
            renderer.sharedMaterials = materials!;
        }
        PreviousMaterials.Remove(renderer);
        // No liveness check here, so the white copies are destroyed even when their renderer is
        // already gone.
        if (WhiteMaterials.TryGetValue(renderer, out Material[]? white))
        {
            foreach (Material material in white!.Where(material => material))
            {
                UnityEngine.Object.Destroy(material);
            }
        }
        WhiteMaterials.Remove(renderer);
        RendererOwners.Remove(renderer);
    }

    /// <summary>
    /// Rebuilds only when the host list differs in count, order or identity, or when a spawned
    /// accent has been destroyed. Example: putting on a helmet while chest and legs are worn
    /// changes the count from 2 to 3, so every accent is cleared and rebuilt.
    /// </summary>
    private static void UpdateCrystalAccents(Player player, List<GameObject> hosts)
    {
        if (!CrystalStates.TryGetValue(player, out CrystalVisualState? state))
        {
            state = new CrystalVisualState();
            CrystalStates[player] = state;
        }
        bool sameActiveArmour = hosts.Count == state.Hosts.Count;
        if (sameActiveArmour)
        {
            for (int index = 0; index < hosts.Count; index++)
            {
                if (hosts[index] != state.Hosts[index])
                {
                    sameActiveArmour = false;
                    break;
                }
            }
        }

        // All() on an empty accent list is true, so when no accents could be built, nothing is
        // retried until the hosts change.
        if (sameActiveArmour && state.Accents.All(accent => accent))
        {
            return;
        }

        ClearCrystalAccents(player);
        state = new CrystalVisualState();
        state.Hosts.AddRange(hosts);
        CrystalStates[player] = state;

        for (int index = 0; index < hosts.Count; index++)
        {
            GameObject? host = hosts[index];
            // The renderer with the largest bounds volume anchors the cluster, which favours the
            // main mesh over small attachments.
            Renderer? source = host ? host!.GetComponentsInChildren<Renderer>(true)
                .OrderByDescending(candidate => candidate!.bounds.size.sqrMagnitude)
                .FirstOrDefault() : null;
            if (source == null)
            {
                continue;
            }

            // The first host gets scale 0.15, the second 0.18 and every later one 0.13.
            float scale = index == 0 ? 0.15f : index == 1 ? 0.18f : 0.13f;
            // Direction from the player to the anchor, flattened to horizontal. Within 0.1 units
            // (squared 0.01), it falls back to the player's right, flipping sides between even and
            // odd indices.
            Vector3 outward = source!.bounds.center - player.transform.position;
            outward.y = 0f;
            if (outward.sqrMagnitude < 0.01f)
            {
                outward = player.transform.right * (index % 2 == 0 ? 1f : -1f);
            }

            // Pushed 0.10 outward for the first host and 0.07 for the rest. The yaw steps 37
            // degrees per index, so index 2 turns 74 degrees.
            Vector3 position = source.bounds.center + outward.normalized * (index == 0 ? 0.10f : 0.07f);
            GameObject? accent = BuildCrystalCluster(player.transform, position, scale, index * 37f);
            if (accent)
            {
                state.Accents.Add(accent!);
            }
        }
    }

    /// <summary>
    /// Returns null when no crystal material exists. Otherwise it builds three crystals whose
    /// offsets and sizes scale with scale. Example: at 0.15, the second crystal sits at (0.108,
    /// -0.024, 0.018) with scale 0.102.
    /// </summary>
    private static GameObject? BuildCrystalCluster(Transform? parent, Vector3 worldPosition, float scale, float yaw)
    {
        Material? material = GetCrystalMaterial();
        if (!material)
        {
            return null;
        }

        GameObject cluster = new GameObject("Rootbound_PermafrostCrystalAccent");
        // The marker makes ApplyWhiteVisual skip these renderers, so the crystals keep their blue.
        cluster!.AddComponent<RootboundPermafrostCrystalMarker>();
        // Parented with world position kept, then placed in world space, so the cluster follows
        // the player but starts at the computed point.
        cluster.transform.SetParent(parent, true);
        cluster.transform.position = worldPosition;
        cluster.transform.rotation = Quaternion.Euler(0f, yaw, 0f);

        AddCrystal(cluster!.transform, new Vector3(0f, 0f, 0f), Quaternion.Euler(8f, 0f, -8f), scale, material!);
        AddCrystal(cluster.transform, new Vector3(scale * 0.72f, -scale * 0.16f, scale * 0.12f), Quaternion.Euler(-12f, 28f, 18f), scale * 0.68f, material);
        AddCrystal(cluster.transform, new Vector3(-scale * 0.58f, -scale * 0.20f, -scale * 0.08f), Quaternion.Euler(15f, -30f, -22f), scale * 0.56f, material);
        return cluster;
    }

    /// <summary>
    /// Each crystal is stretched 2.4 times vertically and gets its own freshly built mesh, which
    /// ClearCrystalAccents destroys explicitly.
    /// </summary>
    private static void AddCrystal(Transform parent, Vector3 position, Quaternion rotation, float scale, Material material)
    {
        GameObject crystal = new GameObject("IceStaffTipCrystal");
        crystal!.transform.SetParent(parent, false);
        crystal.transform.localPosition = position;
        crystal.transform.localRotation = rotation;
        crystal.transform.localScale = new Vector3(scale, scale * 2.4f, scale);

        MeshFilter meshFilter = crystal.AddComponent<MeshFilter>();
        MeshRenderer meshRenderer = crystal.AddComponent<MeshRenderer>();
        meshFilter!.sharedMesh = BuildCrystalMesh();
        meshRenderer!.sharedMaterial = material;
    }

    /// <summary>
    /// A bipyramid: a square ring of radius 0.42 at y 0, an apex at 0.65 and a lower tip at -0.35,
    /// giving eight triangles. At scale 0.15 with the 2.4 stretch, the total height is 1.0 * 0.15 *
    /// 2.4 = 0.36.
    /// </summary>
    private static Mesh BuildCrystalMesh()
    {
        Vector3[] vertices =
        {
            new Vector3(0f, 0.65f, 0f), new Vector3(0.42f, 0f, 0f),
            new Vector3(0f, 0f, 0.42f), new Vector3(-0.42f, 0f, 0f),
            new Vector3(0f, 0f, -0.42f), new Vector3(0f, -0.35f, 0f)
        };
        int[] triangles =
        {
            0, 1, 2, 0, 2, 3, 0, 3, 4, 0, 4, 1,
            5, 2, 1, 5, 3, 2, 5, 4, 3, 5, 1, 4
        };
        Mesh mesh = new Mesh
        {
            name = "Rootbound_IceStaffTipCrystalMesh",
            vertices = vertices,
            triangles = triangles
        };
        mesh!.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static Material? GetCrystalMaterial()
    {
        // The Unity truthiness check also rebuilds the material if it was destroyed.
        if (_crystalMaterial)
        {
            return _crystalMaterial;
        }

        GameObject? staff = RootboundContent.FindPrefab("StaffIce") ?? RootboundContent.FindPrefab("StaffIceShards") ?? RootboundContent.FindPrefab("StaffFrostOrbs");
        // The three prefab names are tried in order. Across all renderer materials, one whose
        // lowercase name contains ice, frost or crystal wins; because OrderByDescending is stable,
        // the first such material is chosen, or the first material of any kind when none match.
        Material? source = staff ? staff!.GetComponentsInChildren<Renderer>(true)
            .SelectMany(renderer => renderer!.sharedMaterials)
            .Where(material => material)
            .OrderByDescending(material =>
            {
                string identity = material!.name.ToLowerInvariant();
                return identity.Contains("ice") || identity.Contains("frost") || identity.Contains("crystal") ? 1 : 0;
            })
            .FirstOrDefault() : null;
        if (!source)
        {
            RootboundWitchPlugin.Log.LogWarning("No live vanilla ice-staff material was available for tier-four crystal accents.");
            return null;
        }

        // Copy the ice staff's material and tint it ice blue.
        _crystalMaterial = new Material(source)
        {
            name = "Rootbound_VanillaIceStaffAccent"
        };
        // Multiplying the colour also scales alpha, so the emission becomes about (0.377, 0.533,
        // 0.65, 0.598).
        Color accent = new Color(0.58f, 0.82f, 1f, 0.92f);
        if (_crystalMaterial.HasProperty("_Color"))
        {
            _crystalMaterial.SetColor("_Color", accent);
        }
        if (_crystalMaterial.HasProperty("_BaseColor"))
        {
            _crystalMaterial.SetColor("_BaseColor", accent);
        }
        if (_crystalMaterial.HasProperty("_EmissionColor"))
        {
            _crystalMaterial.SetColor("_EmissionColor", accent * 0.65f);
        }
        return _crystalMaterial;
    }

    /// <summary>
    /// Meshes created at runtime are not freed with their GameObject, so they are destroyed first.
    /// The state is removed even when every accent was already gone.
    /// </summary>
    private static void ClearCrystalAccents(Player player)
    {
        if (player is null || !CrystalStates.TryGetValue(player, out CrystalVisualState? state))
        {
            return;
        }
        foreach (GameObject accent in state!.Accents)
        {
            if (accent)
            {
                foreach (MeshFilter filter in accent!.GetComponentsInChildren<MeshFilter>(true))
                {
                    UnityEngine.Object.Destroy(filter.sharedMesh);
                }
                UnityEngine.Object.Destroy(accent!);
            }
        }
        CrystalStates.Remove(player);
    }

    /// <summary>
    /// The output matches the source length. Null or destroyed slots stay null, so submesh indices
    /// still line up with the original materials.
    /// </summary>
    private static Material[] BuildWhiteMaterials(Material[] source)
    {
        Material[] white = new Material[source.Length];
        for (int index = 0; index < source.Length; index++)
        {
            Material? original = source[index];
            if (!original)
            {
                continue;
            }
            Material instance = new Material(original)
            {
                name = original!.name + "_RootboundPermafrostWhite"
            };
            FrostTextureProperty(instance, "_MainTex");
            FrostTextureProperty(instance, "_BaseMap");
            SetMaterialColour(instance!, "_Color", Permafrost);
            SetMaterialColour(instance!, "_BaseColor", Permafrost);
            SetMaterialColour(instance!, "_TintColor", Permafrost);
            SetMaterialColour(instance!, "_EmissionColor", Color.black);
            // Zeroing emission alone can leave baked or keyword-driven glow, so the keyword and GI
            // flag are switched off as well.
            instance!.DisableKeyword("_EMISSION");
            instance!.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
            white[index] = instance;
        }
        return white;
    }

    /// <summary>
    /// The texture is replaced only when a frosted copy was built. A missing property or a null
    /// texture leaves the material untouched.
    /// </summary>
    private static void FrostTextureProperty(Material material, string property)
    {
        if (!material!.HasProperty(property))
        {
            return;
        }
        Texture2D? frosted = BuildFrostedTexture(material!.GetTexture(property), material.name + property + "White");
        if (frosted)
        {
            material.SetTexture(property, frosted);
        }
    }

    private static void SetMaterialColour(Material material, string property, Color colour)
    {
        if (material!.HasProperty(property))
        {
            material.SetColor(property, colour);
        }
    }

    /// <summary>
    /// Without a body renderer, any earlier body tint is undone. A new snapshot is taken the first
    /// time a player is seen, or when the renderer or its material instance changes; the old
    /// snapshot is restored first so its textures are not lost.
    /// </summary>
    private static void ApplyBodyTextures(Player player, VisEquipment equipment)
    {
        SkinnedMeshRenderer? body = BodyModel(equipment);
        if (!body)
        {
            RestoreBodyTextures(player);
            return;
        }

        BodyStates.TryGetValue(player, out BodyVisualState? state);
        // Accessing .material yields the renderer's own instance, so the textures written below do
        // not change the shared asset.
        Material vanillaBody = body!.material;
        if (state == null || state.BodyRenderer != body || state.BodyMaterial != vanillaBody)
        {
            RestoreBodyTextures(player);
            state = new BodyVisualState
            {
                BodyRenderer = body,
                BodyMaterial = vanillaBody,
                OriginalBodyBlock = new MaterialPropertyBlock(),
                BodyBlockCaptured = true,
                OriginalChest = vanillaBody!.GetTexture(ChestTexture),
                OriginalLegs = vanillaBody.GetTexture(LegsTexture)
            };
            // The pre-tint block is captured here; RestoreBodyTextures later writes it back onto
            // the renderer.
            body.GetPropertyBlock(state.OriginalBodyBlock);
            if (vanillaBody.HasProperty(SkinColor))
            {
                state.OriginalSkinColor = vanillaBody.GetColor(SkinColor);
                state.SkinColorCaptured = true;
            }
            state.FrostedChest = BuildFrostedTexture(state.OriginalChest, "Rootbound_PermafrostChest");
            state.FrostedLegs = BuildFrostedTexture(state.OriginalLegs, "Rootbound_PermafrostLegs");
            BodyStates[player] = state;
        }

        // Runs on every pass, even with a cached state, because gear changes can put new textures
        // on the same material.
        RefreshSlot(vanillaBody, ChestTexture, ref state.OriginalChest, ref state.FrostedChest, "Rootbound_PermafrostChest");
        RefreshSlot(vanillaBody, LegsTexture, ref state.OriginalLegs, ref state.FrostedLegs, "Rootbound_PermafrostLegs");
        ApplyDvergerSkin(player, body, state);
    }

    /// <summary>
    /// Every renderer under the player, inactive ones included, has its skin colour set to blue on
    /// each material that has the property. The first colour seen per material is kept for restore.
    /// </summary>
    private static void ApplyDvergerSkin(Player player, SkinnedMeshRenderer body, BodyVisualState state)
    {
        if (!body)
        {
            return;
        }

        IEnumerable<Renderer> renderers = player != null
            ? player.GetComponentsInChildren<Renderer>(true)
            : new Renderer[] { body! };

        foreach (Renderer renderer in renderers!)
        {
            // Reading .materials yields this renderer's own instances, so other objects that share
            // the asset keep their skin colour.
            Material[] materials = renderer!.materials;
            foreach (Material material in materials)
            {
                if (!material || !material!.HasProperty(SkinColor))
                {
                    continue;
                }

                if (!state.PreviousSkinColours.ContainsKey(material))
                {
                    state.PreviousSkinColours[material] = material.GetColor(SkinColor);
                }

                material.SetColor(SkinColor, DvergerBlue);
            }
        }

        // Keep a block write for runtime cloned material instances without losing isolated cosmetic ownership.
        MaterialPropertyBlock skin = new MaterialPropertyBlock();
        body.GetPropertyBlock(skin);
        skin.SetColor(SkinColor, DvergerBlue);
        body.SetPropertyBlock(skin);
    }
    /// <summary>
    /// Example: armour gives the chest slot a new texture T, which is neither the frosted copy nor
    /// the recorded original. T becomes the original, and its frosted copy is built or taken from
    /// the cache. When the slot already shows the frosted copy, nothing is rebuilt.
    /// </summary>
    private static void RefreshSlot(Material material, int property, ref Texture? original, ref Texture? frosted, string name)
    {
        // VisEquipment assigns a fresh shared-material set whenever gear changes.
        // Re-freeze only genuinely new textures; repeated Update calls reuse the frosted texture.
        Texture? current = material.GetTexture(property);
        if (current && current != frosted && current != original)
        {
            original = current;
            frosted = BuildFrostedTexture(current, name);
        }
        if (frosted)
        {
            material.SetTexture(property, frosted);
        }
    }

    /// <summary>
    /// Copies the texture through a temporary render texture, so even non-readable sources can be
    /// sampled. Each pixel is then recoloured from its luminance, using the Rec. 709 weights.
    /// </summary>
    private static Texture2D? BuildFrostedTexture(Texture? source, string name)
    {
        if (!source)
        {
            return null;
        }

        // A cached copy is reused only while it is alive; a destroyed one is rebuilt.
        if (FrostedTextures.TryGetValue(source!, out Texture2D? cached) && cached)
        {
            return cached;
        }

        // The previous active target is put back and the temporary texture released in finally,
        // even when reading fails.
        RenderTexture? previous = RenderTexture.active;
        RenderTexture target = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        try
        {
            Graphics.Blit(source!, target);
            RenderTexture.active = target;
            Texture2D copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false)
            {
                name = name,
                filterMode = source.filterMode,
                wrapMode = source.wrapMode,
                hideFlags = HideFlags.HideAndDontSave
            };
            copy!.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0, false);

            Color[]? pixels = copy!.GetPixels();

            // Use the luminance of the original texture so shadows, linen, leather and metal seams survive.
            for (int index = 0; index < pixels!.Length; index++)
            {
                Color pixel = pixels![index];
                float brightness = Mathf.Clamp01(pixel!.r * 0.2126f + pixel!.g * 0.7152f + pixel!.b * 0.0722f);
                // Example: brightness 0.5 gives 0.5^0.76 ≈ 0.590, so frost ≈ 0.754 and the pixel
                // becomes about (0.588, 0.679, 0.754). Pure black maps to (0.312, 0.36, 0.40).
                float frost = Mathf.Lerp(0.40f, 1f, Mathf.Pow(brightness, 0.76f));
                pixels[index] = new Color(frost * 0.78f, frost * 0.90f, frost, pixel.a);
            }

            copy!.SetPixels(pixels!);
            // Uploads the pixels without mipmaps and marks the texture non-readable, which frees
            // its CPU-side copy.
            copy.Apply(false, true);
            FrostedTextures[source!] = copy;
            return copy;
        }
        catch (Exception exception)
        {
            RootboundWitchPlugin.Log.LogWarning("Could not build the quality-four permafrost texture: " + exception.Message);
            return null;
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target!);
        }
    }

    /// <summary>
    /// The original chest or leg texture is put back only while the slot still shows the frosted
    /// copy, so a texture assigned since then is left alone. After that come skin colour, the body
    /// block and each recorded material's colour, and then the record is dropped. The frosted
    /// textures stay in the cache.
    /// </summary>
    private static void RestoreBodyTextures(Player player)
    {
        if (player is null || !BodyStates.TryGetValue(player, out BodyVisualState? state))
        {
            return;
        }

        if (state!.BodyMaterial)
        {
            if (state.FrostedChest && state.BodyMaterial!.GetTexture(ChestTexture) == state.FrostedChest)
            {
                state.BodyMaterial.SetTexture(ChestTexture, state.OriginalChest);
            }
            if (state.FrostedLegs && state.BodyMaterial.GetTexture(LegsTexture) == state.FrostedLegs)
            {
                state.BodyMaterial.SetTexture(LegsTexture, state.OriginalLegs);
            }
            if (state.SkinColorCaptured && state.BodyMaterial.HasProperty(SkinColor))
            {
                state.BodyMaterial.SetColor(SkinColor, state.OriginalSkinColor);
            }
        }

        if (state.BodyRenderer && state.BodyBlockCaptured && state.OriginalBodyBlock != null)
        {
            state.BodyRenderer!.SetPropertyBlock(state.OriginalBodyBlock);
        }

        foreach (KeyValuePair<Material, Color> entry in state.PreviousSkinColours.ToArray())
        {
            if (entry.Key && entry.Key!.HasProperty(SkinColor))
            {
                entry.Key.SetColor(SkinColor, entry.Value);
            }
        }

        BodyStates.Remove(player);
    }
}
