/*
 * Gives an item's visuals a drained, earthy look. It swaps its armour material and all renderer
 * materials for recoloured copies, sets particle start colours to muted greens, and dims every
 * light. Deaden is the entry point. BuildDeadMaterial copies each material, passes its common
 * colour properties through DeadenColour, then turns off emission. The source materials are never
 * edited, only replaced on the item.
 */
using UnityEngine;

namespace BELROLIA.RootboundWitch;

internal static class RootboundCallerVisuals
{
    internal static void Deaden(GameObject isolatedItem, ItemDrop.ItemData.SharedData shared)
    {
        // A destroyed or null item, or missing shared data, makes the call a no-op.
        if (!isolatedItem || shared == null)
        {
            return;
        }
        if (shared.m_armorMaterial)
        {
            shared.m_armorMaterial = BuildDeadMaterial(shared.m_armorMaterial);
        }
        // Passing true includes inactive children, so parts that are hidden now are recoloured
        // too.
        foreach (Renderer renderer in isolatedItem.GetComponentsInChildren<Renderer>(true))
        {
            Material[] sources = renderer.sharedMaterials;
            Material[] dead = new Material[sources.Length];
            for (int index = 0; index < sources.Length; index++)
            {
                // Null slots stay null, so the array keeps the same length and order as the
                // renderer's submeshes.
                dead[index] = sources[index] ? BuildDeadMaterial(sources[index]) : null;
            }
            renderer.sharedMaterials = dead;
        }
        foreach (ParticleSystem particle in isolatedItem.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = particle.main;
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.24f, 0.27f, 0.20f, 0.42f),
                new Color(0.48f, 0.44f, 0.32f, 0.62f));
        }
        foreach (Light light in isolatedItem.GetComponentsInChildren<Light>(true))
        {
            light.color = new Color(0.42f, 0.46f, 0.31f, 1f);
            // Keeps 20% of each light's brightness. For example, intensity 1.5 becomes 0.3.
            light.intensity *= 0.2f;
        }
    }

    private static Material BuildDeadMaterial(Material source)
    {
        Material dead = new(source)
        {
            name = source.name + "_RootboundCallerDead"
        };
        DeadenColour(dead, "_Color");
        DeadenColour(dead, "_BaseColor");
        DeadenColour(dead, "_TintColor");
        if (dead.HasProperty("_EmissionColor"))
        {
            Color emission = dead.GetColor("_EmissionColor");
            // Scales emission down to about 3.5–5% per channel and keeps alpha unchanged.
            dead.SetColor("_EmissionColor", new Color(emission.r * 0.045f, emission.g * 0.050f, emission.b * 0.035f, emission.a));
        }
        dead.DisableKeyword("_EMISSION");
        // With the keyword off and emissive GI set to black, the copy neither glows nor adds
        // emissive light.
        dead.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        return dead;
    }

    private static void DeadenColour(Material material, string property)
    {
        if (!material.HasProperty(property))
        {
            return;
        }
        Color original = material.GetColor(property);
        // Uses the standard Rec. 709 luminance weights, clamped to 0–1.
        float luminance = Mathf.Clamp01(
            original.r * 0.2126f + original.g * 0.7152f + original.b * 0.0722f);
        // Maps brightness onto a dark-to-pale earth ramp. Black gives (0.11, 0.095, 0.07) and
        // white gives (0.49, 0.45, 0.35). At luminance 0.5, 0.5^0.8 ≈ 0.574, so red is about 0.11
        // + 0.574 × 0.38 ≈ 0.328.
        Color grave = Color.Lerp(
            new Color(0.11f, 0.095f, 0.070f, original.a),
            new Color(0.49f, 0.45f, 0.35f, original.a),
            Mathf.Pow(luminance, 0.8f));
        grave.a = original.a;
        material.SetColor(property, grave);
    }
}
