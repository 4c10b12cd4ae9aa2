/*
 * Turns a staff into a mushroom-crowned crook and gives unearthed luminous mushrooms a timed
 * light. Apply first silences the staff's lights and particles and builds a crown axis. It then
 * clones the first enabled renderer of the yellow mushroom onto that axis and strips the clone
 * down to visuals. Finally it fits the clone to 0.42 units around a point 1.11 above the axis and
 * gives it emissive material copies. The lifetime component separately turns a mushroom's lights
 * off after thirty seconds or once it is picked.
 */
using System.Linq;
using UnityEngine;

namespace BELROLIA.RootboundWitch;

internal static class MushroomStaffVisual
{
    internal static void Apply(GameObject staff, GameObject yellowMushroom)
    {
        FrostedStaffVisual.RemoveDeadCoreOnly(staff, "Mycelial Crook");
        foreach (var light in staff.GetComponentsInChildren<Light>(true))
            light.enabled = false;
        foreach (var particles in staff.GetComponentsInChildren<ParticleSystem>(true))
        {
            // The emission module is a handle, so setting enabled on this local copy still writes
            // through to the particle system.
            var emission = particles.emission;
            emission.enabled = false;
        }

        var axis = ReclaimedStaffVisual.CreateGrowthAxis(
            ReclaimedStaffVisual.FindEquippedVisualRoot(staff.transform));
        axis.name = "MycelialCrook_CrownAxis";
        var source = yellowMushroom.GetComponentsInChildren<Renderer>(true)
            .FirstOrDefault(r => r.enabled);
        // With no enabled renderer the staff keeps its silenced lights and the empty axis, but it
        // gets no crown.
        if (source == null)
            return;

        var crown = Object.Instantiate(source.gameObject);
        crown.name = "MycelialCrook_LuminousYellowCrown";
        // Scripts and colliders are removed at once rather than at frame end, so the clone carries
        // no behaviour or collision from the mushroom.
        foreach (var script in crown.GetComponentsInChildren<MonoBehaviour>(true))
            Object.DestroyImmediate(script);
        foreach (var collider in crown.GetComponentsInChildren<Collider>(true))
            Object.DestroyImmediate(collider);
        crown.transform.SetParent(axis, false);
        crown.transform.localPosition = new Vector3(0f, 1.11f, 0f);
        crown.transform.localRotation = Quaternion.identity;
        crown.transform.localScale = Vector3.one;
        crown.SetActive(true);
        // The center is passed in world space because the fitting step measures world-space
        // renderer bounds.
        NormalizeAndCenterCrown(
            crown,
            axis.TransformPoint(new Vector3(0f, 1.11f, 0f)),
            0.42f);

        var yellow = new Color(1f, 0.76f, 0.16f, 1f);
        foreach (var renderer in crown.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            var updated = new Material[materials.Length];
            for (var index = 0; index < materials.Length; index++)
            {
                if (!materials[index])
                    continue;
                // Each slot gets a fresh copy, so the yellow mushroom's own shared materials stay
                // unchanged; empty slots stay null in the new array.
                var material = new Material(materials[index])
                {
                    name = materials[index].name + "_MycelialCrown"
                };
                if (material.HasProperty("_EmissionColor"))
                {
                    // Multiplying by 1.8 lifts the color above 1 for an HDR glow, and the keyword
                    // turns emission on in shaders that check for it.
                    material.SetColor("_EmissionColor", yellow * 1.8f);
                    material.EnableKeyword("_EMISSION");
                }
                updated[index] = material;
            }
            renderer.sharedMaterials = updated;
        }

        RootboundWitchPlugin.Log.LogInfo(
            "Mycelial Crook removed its dead core and aligned a 0.42 metre emissive mushroom " +
            "crown without a carried point light.");
    }

    private static void NormalizeAndCenterCrown(GameObject crown, Vector3 desiredCenter, float desiredSize)
    {
        var renderers = crown.GetComponentsInChildren<Renderer>(true)
            .Where(renderer => renderer.enabled).ToArray();
        if (renderers.Length == 0)
            return;
        // Renderer bounds are world-space boxes, and merging them gives one box around every
        // enabled part.
        var bounds = renderers[0].bounds;
        for (var index = 1; index < renderers.Length; index++)
            bounds.Encapsulate(renderers[index].bounds);
        var largest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        // For example, a largest side of 1.4 scales the crown by 0.42 / 1.4 = 0.3; near-zero sizes
        // skip scaling to avoid dividing by almost nothing.
        if (largest > 0.001f)
            crown.transform.localScale *= desiredSize / largest;
        // The bounds are measured again because scaling moved and resized them; then the whole
        // crown is shifted so the box center lands on the desired point.
        bounds = crown.GetComponentsInChildren<Renderer>(true).First(renderer => renderer.enabled).bounds;
        foreach (var renderer in crown.GetComponentsInChildren<Renderer>(true)
                     .Where(renderer => renderer.enabled).Skip(1))
            bounds.Encapsulate(renderer.bounds);
        crown.transform.position += desiredCenter - bounds.center;
    }
}

/// <summary>Fixed thirty-second life for an unearthed luminous mushroom.</summary>
internal sealed class RootboundLuminousMushroomLifetime : MonoBehaviour
{
    private const float LightSeconds = 30f;
    private Pickable _pickable = null!;
    private Light[] _lights = null!;
    /// <summary>
    /// Absolute Time.time at which the lights go out; it is reset on every enable.
    /// </summary>
    private float _expiresAt;
    /// <summary>
    /// Set once the lights are off, so later frames do nothing.
    /// </summary>
    private bool _extinguished;

    private void OnEnable()
    {
        _pickable = GetComponent<Pickable>();
        // Lights are gathered once here, including inactive children, so lights added later are
        // not tracked.
        _lights = GetComponentsInChildren<Light>(true);
        _expiresAt = Time.time + LightSeconds;
        _extinguished = false;
    }

    private void Update()
    {
        // Returns early if the lights are already out, or while time remains and the mushroom is
        // unpicked or has no Pickable; otherwise it disables each cached light that still exists,
        // once.
        if (_extinguished || Time.time < _expiresAt && (_pickable == null || !_pickable.GetPicked()))
            return;
        foreach (var light in _lights ?? [])
        {
            if (light)
                light.enabled = false;
        }
        _extinguished = true;
    }
}
