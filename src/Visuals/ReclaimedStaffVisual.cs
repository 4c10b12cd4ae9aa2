/*
 * Builds and restores the visuals of staffs cloned from live donors. CreateIsolatedItemPrefab
 * clones a donor through Jotunn and gives the clone its own material copies. Callers capture a
 * SourceVisualSnapshot of the donor before building and call Restore afterwards, which writes back
 * any visual property that changed and logs how many. Apply then turns off the clone's lights,
 * particle emission and upgrade glow, recolours its mesh materials as bark, and adds three moss
 * tufts under a growth axis fitted to the rendered bounds. RemoveGeneratedOvergrowth finds that
 * axis by name and destroys it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace BELROLIA.RootboundWitch;

/// <summary>
/// The reclaimed-branch staff body: an isolated clone of a live donor staff,
/// bark-and-moss materials, no flames or upgrade glow, optional moss overgrowth.
/// </summary>
internal static class ReclaimedStaffVisual
{
    /// <summary>
    /// Only the growth axis carries exactly this name, while the tufts add a suffix.
    /// RemoveGeneratedOvergrowth therefore matches the axis, and destroying it takes the tufts with
    /// it.
    /// </summary>
    private const string OvergrowthName = "ReclaimedStaff_Overgrowth";
    private static readonly Color BarkDark = new(0.11f, 0.075f, 0.045f, 1f);
    private static readonly Color BarkLight = new(0.36f, 0.27f, 0.17f, 1f);
    private static readonly Color Moss = new(0.17f, 0.27f, 0.09f, 1f);
    /// <summary>
    /// Each of these that the shader defines is recoloured. The others are skipped.
    /// </summary>
    private static readonly string[] ColourProperties = { "_Color", "_BaseColor", "_TintColor" };

    /// <summary>The donor's visual state, put back after the new staff is built.</summary>
    internal sealed class SourceVisualSnapshot
    {
        private readonly string _donor;
        private readonly List<(GameObject Node, bool Active)> _nodes = new();
        private readonly List<(Renderer Renderer, bool Enabled, Material[] Materials)> _renderers = new();
        private readonly List<(Light Light, bool Enabled, Color Colour, float Intensity, float Range)> _lights = new();
        private readonly List<(ParticleSystem Particles, bool Emitting, Color Min, Color Max)> _particles = new();

        /// <summary>
        /// With no donor, only the label is kept, so Restore has nothing to compare and logs
        /// nothing.
        /// </summary>
        internal SourceVisualSnapshot(GameObject source)
        {
            _donor = source ? source.name : "(missing donor)";
            if (!source)
                return;
            // Inactive children are included, so hidden parts are restored as well.
            foreach (var node in source.GetComponentsInChildren<Transform>(true))
                _nodes.Add((node.gameObject, node.gameObject.activeSelf));
            foreach (var renderer in source.GetComponentsInChildren<Renderer>(true))
                _renderers.Add((renderer, renderer.enabled, renderer.sharedMaterials));
            foreach (var light in source.GetComponentsInChildren<Light>(true))
                _lights.Add((light, light.enabled, light.color, light.intensity, light.range));
            foreach (var particles in source.GetComponentsInChildren<ParticleSystem>(true))
            {
                var colour = particles.main.startColor;
                // Only the two start colours are stored, and Restore writes them back as a
                // two-colour MinMaxGradient.
                _particles.Add((particles, particles.emission.enabled, colour.colorMin, colour.colorMax));
            }
        }

        /// <summary>
        /// Compares each stored value with the live one, writes back only the ones that differ and
        /// counts each write. Objects destroyed since the capture are skipped.
        /// </summary>
        internal void Restore(string label)
        {
            int corrections = 0;
            foreach (var (node, active) in _nodes)
                if (node && node.activeSelf != active) { node.SetActive(active); corrections++; }
            foreach (var (renderer, enabled, materials) in _renderers)
            {
                if (!renderer) continue;
                if (renderer.enabled != enabled) { renderer.enabled = enabled; corrections++; }
                // Compares material references position by position, so a new array holding the
                // same materials counts as unchanged.
                if (!renderer.sharedMaterials.SequenceEqual(materials)) { renderer.sharedMaterials = materials; corrections++; }
            }
            foreach (var (light, enabled, colour, intensity, range) in _lights)
            {
                // Light values are compared with float tolerance. Any difference rewrites all four
                // properties and counts as one correction.
                if (!light || light.enabled == enabled && Same(light.color, colour)
                    && Mathf.Approximately(light.intensity, intensity) && Mathf.Approximately(light.range, range)) continue;
                light.enabled = enabled; light.color = colour; light.intensity = intensity; light.range = range;
                corrections++;
            }
            foreach (var (particles, emitting, min, max) in _particles)
            {
                if (!particles) continue;
                // The emission and main modules are struct wrappers, and setting a property on the
                // local copy changes the particle system itself.
                var emission = particles.emission;
                if (emission.enabled != emitting) { emission.enabled = emitting; corrections++; }
                var main = particles.main;
                if (!Same(main.startColor.colorMin, min) || !Same(main.startColor.colorMax, max))
                {
                    main.startColor = new ParticleSystem.MinMaxGradient(min, max);
                    corrections++;
                }
            }
            if (corrections > 0)
                RootboundWitchPlugin.Log.LogWarning(
                    $"{label} restored {corrections} visual properties on its donor {_donor}.");
        }
    }

    internal static SourceVisualSnapshot CaptureSource(GameObject source) => new(source);

    private static bool Same(Color left, Color right) =>
        Mathf.Approximately(left.r, right.r) && Mathf.Approximately(left.g, right.g)
        && Mathf.Approximately(left.b, right.b) && Mathf.Approximately(left.a, right.a);

    /// <summary>A clone of the donor whose materials are its own copies; its renderers,
    /// lights and particles are the clone's own components.</summary>
    internal static GameObject CreateIsolatedItemPrefab(GameObject source, string prefabName)
    {
        if (!source)
            throw new ArgumentNullException(nameof(source));
        var prefab = PrefabManager.Instance.CreateClonedPrefab(prefabName, source);
        // Makes one copy per distinct material, so renderers that shared a material on the donor
        // still share a single copy on the clone. Each copy keeps the original's name.
        var copies = new Dictionary<Material, Material>();
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            for (int index = 0; index < materials.Length; index++)
            {
                var original = materials[index];
                if (!original) continue;
                if (!copies.TryGetValue(original, out var copy))
                    copies[original] = copy = new Material(original) { name = original.name };
                materials[index] = copy;
            }
            // Written back because the array is a copy, and editing it alone changes nothing.
            renderer.sharedMaterials = materials;
        }
        return prefab;
    }

    /// <summary>Bark-and-moss materials, quenched flames and glow, and a moss overgrowth.</summary>
    internal static void Apply(GameObject staff)
    {
        if (!staff)
            return;
        DisableUpgradeGlow(staff);
        foreach (var light in staff.GetComponentsInChildren<Light>(true))
            light.enabled = false;
        foreach (var particles in staff.GetComponentsInChildren<ParticleSystem>(true))
        {
            var emission = particles.emission;
            emission.enabled = false;
        }
        Material moss = null;
        foreach (var renderer in staff.GetComponentsInChildren<Renderer>(true))
        {
            // Particle, trail and line renderers keep their materials.
            if (renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer)
                continue;
            var materials = renderer.sharedMaterials;
            for (int index = 0; index < materials.Length; index++)
            {
                if (!materials[index]) continue;
                // Each material becomes a bark copy. The moss material is made once, from the
                // first bark copy, with the fixed Moss tint.
                materials[index] = Recolour(materials[index], "_ReclaimedBark", null);
                moss ??= Recolour(materials[index], "_ReclaimedMoss", Moss);
            }
            renderer.sharedMaterials = materials;
        }

        // The axis goes under "attach" when the staff has one, and under the root otherwise.
        var growth = CreateGrowthAxis(FindEquippedVisualRoot(staff.transform));
        growth.name = OvergrowthName;
        // Three flattened spheres spaced along the axis at 0.35, 0.65 and 0.95, turned 0, 120 and
        // 240 degrees about it.
        for (int index = 0; index < 3; index++)
        {
            var tuft = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            tuft.name = OvergrowthName + "_Tuft" + index;
            var collider = tuft.GetComponent<Collider>();
            // The collider is removed at once, so the tufts do not collide.
            if (collider) UnityEngine.Object.DestroyImmediate(collider);
            tuft.transform.SetParent(growth, false);
            tuft.transform.localPosition = new Vector3(0f, 0.35f + 0.3f * index, 0f);
            tuft.transform.localRotation = Quaternion.Euler(0f, 120f * index, 0f);
            tuft.transform.localScale = new Vector3(0.09f, 0.05f, 0.09f);
            var renderer = tuft.GetComponent<Renderer>();
            // If no renderer had a material, no moss exists and the tufts keep the primitive's
            // default material.
            if (renderer && moss) renderer.sharedMaterial = moss;
        }
    }

    /// <summary>Removes what <see cref="Apply"/> grew, leaving the bare branch.</summary>
    internal static void RemoveGeneratedOvergrowth(GameObject staff)
    {
        if (!staff)
            return;
        // Collected into an array before destroying, so the hierarchy does not change while it is
        // being enumerated.
        foreach (var node in staff.GetComponentsInChildren<Transform>(true)
                     .Where(node => node && node.name == OvergrowthName).ToArray())
            UnityEngine.Object.DestroyImmediate(node.gameObject);
    }

    /// <summary>Switches off attach/UpgraderGlow (or UpgraderGlow on an equipped instance).</summary>
    internal static bool DisableUpgradeGlow(GameObject staff)
    {
        if (!staff)
            return false;
        // Returns true only when it switched an active glow off. It returns false when the glow is
        // missing or already off.
        var glow = staff.transform.Find("attach/UpgraderGlow");
        if (!glow)
            glow = staff.transform.Find("UpgraderGlow");
        if (!glow || !glow.gameObject.activeSelf)
            return false;
        glow.gameObject.SetActive(false);
        return true;
    }

    internal static Transform FindEquippedVisualRoot(Transform staff)
    {
        if (!staff)
            return null;
        var attach = staff.Find("attach");
        return attach ? attach : staff;
    }

    /// <summary>A new child of <paramref name="root"/> at the grip whose local up runs
    /// along the staff's longest rendered extent, towards its far end.</summary>
    internal static Transform CreateGrowthAxis(Transform root)
    {
        // With no mesh renderers, the axis stays at the root's origin with no rotation.
        var axis = new GameObject("ReclaimedStaff_GrowthAxis").transform;
        axis.SetParent(root, false);
        var renderers = root.GetComponentsInChildren<Renderer>(true)
            .Where(renderer => renderer is MeshRenderer || renderer is SkinnedMeshRenderer).ToArray();
        if (renderers.Length == 0)
            return axis;
        // Starts at the first renderer's centre with zero size, then takes in all eight corners of
        // each renderer's world bounds, expressed in the root's local space.
        var local = new Bounds(root.InverseTransformPoint(renderers[0].bounds.center), Vector3.zero);
        foreach (var renderer in renderers)
        {
            Bounds world = renderer.bounds;
            for (int corner = 0; corner < 8; corner++)
                local.Encapsulate(root.InverseTransformPoint(world.center + Vector3.Scale(world.extents, new Vector3(
                    (corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f))));
        }
        Vector3 size = local.size, min = local.min, max = local.max, centre = local.center;
        Vector3 along;
        // When y is the longest extent, or ties, the axis points to the end farther from the
        // root's origin: with min.y -0.2 and max.y 1.4 it points up. It sits at y 0, with the
        // centre's x and z.
        if (size.y >= size.x && size.y >= size.z)
        {
            along = Mathf.Abs(max.y) >= Mathf.Abs(min.y) ? Vector3.up : Vector3.down;
            axis.localPosition = new Vector3(centre.x, 0f, centre.z);
            axis.localRotation = Quaternion.LookRotation(Vector3.forward, along);
        }
        else
        {
            // Otherwise x wins unless z is longer, and the axis sits at 0 on that axis. The
            // rotation puts its local up along the chosen direction, which is the direction the
            // tuft offsets follow.
            bool onX = size.x >= size.z;
            float far = onX ? (Mathf.Abs(max.x) >= Mathf.Abs(min.x) ? 1f : -1f) : (Mathf.Abs(max.z) >= Mathf.Abs(min.z) ? 1f : -1f);
            along = onX ? Vector3.right * far : Vector3.forward * far;
            axis.localPosition = onX ? new Vector3(0f, centre.y, centre.z) : new Vector3(centre.x, centre.y, 0f);
            axis.localRotation = Quaternion.LookRotation(Vector3.up, along);
        }
        return axis;
    }

    private static Material Recolour(Material source, string suffix, Color? tint)
    {
        // Works on a new copy, so the source material is left unchanged.
        var material = new Material(source) { name = source.name + suffix };
        foreach (var property in ColourProperties)
        {
            if (!material.HasProperty(property)) continue;
            Color original = material.GetColor(property);
            // Without a tint, the colour's luminance, using weights 0.2126, 0.7152 and 0.0722 and
            // clamped to 0 to 1, blends dark bark towards light bark. White gives BarkLight and
            // black gives BarkDark. The original alpha is kept.
            Color colour = tint ?? Color.Lerp(BarkDark, BarkLight,
                Mathf.Clamp01(original.r * 0.2126f + original.g * 0.7152f + original.b * 0.0722f));
            colour.a = original.a;
            material.SetColor(property, colour);
        }
        // Emission is cleared three ways: the colour is set to black, the keyword is disabled and
        // the global illumination flag marks it as black.
        if (material.HasProperty("_EmissionColor"))
            material.SetColor("_EmissionColor", Color.black);
        material.DisableKeyword("_EMISSION");
        material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        return material;
    }
}

/// <summary>The Charred Root's isolated, deadened Dverger fire-staff body.</summary>
internal static class TearboundTrollstavVisual
{
    internal static void ApplyDeadDvergerVisual(GameObject staff)
    {
        // A missing staff passes null for both arguments.
        var drop = staff ? staff.GetComponent<ItemDrop>() : null;
        RootboundCallerVisuals.Deaden(staff, drop != null ? drop.m_itemData.m_shared : null);
    }
}
