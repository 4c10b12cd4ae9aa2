/*
 * Restyles staff prefabs. Apply switches off lights and particle emission, hides renderers whose
 * materials are all core materials and gives the rest frosted copies of their materials.
 * RemoveDeadCoreOnly hides or makes transparent only the core renderers and materials and leaves
 * the other materials as they are. Both pick targets by case-insensitive name matching and change
 * copies made with new Material, never the original materials. Every frosted copy shares one
 * generated snow texture.
 */
#pragma warning disable CS0618

using System;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    internal static class FrostedStaffVisual
    {
        /// <summary>
        /// Built on first use, then reused by every frosted material.
        /// </summary>
        private static Texture2D _snowTexture;

        internal static void Apply(GameObject itemPrefab)
        {
            if (!itemPrefab) return;
            // Inactive children are included; the intensity is zeroed as well as the light being
            // disabled.
            foreach (Light light in itemPrefab.GetComponentsInChildren<Light>(true)) { light.enabled = false; light.intensity = 0f; }
            foreach (ParticleSystem particles in itemPrefab.GetComponentsInChildren<ParticleSystem>(true))
            { particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); var emission = particles.emission; emission.enabled = false; }
            foreach (Renderer renderer in itemPrefab.GetComponentsInChildren<Renderer>(true))
            {
                Material[] originals = renderer.sharedMaterials; bool hasMaterials = false; bool allDeadCore = true;
                // Null slots are ignored, and a renderer with no materials has hasMaterials false
                // and is kept, so only renderers where every present material is a core material
                // get hidden.
                for (int i = 0; i < originals.Length; i++) if (originals[i]) { hasMaterials = true; if (!IsDeadCore(originals[i])) allDeadCore = false; }
                if (hasMaterials && allDeadCore) { renderer.enabled = false; renderer.gameObject.SetActive(false); RootboundWitchPlugin.Log.LogInfo("Frosted Root removed dead Surtling-core renderer " + renderer.gameObject.name + "."); continue; }
                // Null slots stay null in the new array, so material indices still line up with
                // the renderer's submeshes.
                Material[] replacements = new Material[originals.Length];
                for (int i = 0; i < originals.Length; i++)
                {
                    if (!originals[i]) continue;
                    Material frosted = new Material(originals[i]) { name = originals[i].name + "_FrostedRoot" };
                    // Core materials that share a renderer with other materials are made
                    // transparent, and the renderer is kept.
                    if (IsDeadCore(frosted)) MakeInvisible(frosted); else ApplySnow(frosted);
                    KillEmission(frosted); replacements[i] = frosted;
                }
                renderer.sharedMaterials = replacements;
            }
        }

        internal static void RemoveDeadCoreOnly(GameObject itemPrefab, string visualName)
        {
            if (!itemPrefab) return;
            foreach (Renderer renderer in itemPrefab.GetComponentsInChildren<Renderer>(true))
            {
                Material[] originals = renderer.sharedMaterials;
                // Unlike Apply, a renderer is also removed when its game object's name matches,
                // whatever its materials are.
                bool removeRenderer = IsDeadCoreName(renderer.gameObject.name) || (originals.Any(material => material) && originals.Where(material => material).All(IsDeadCore));
                if (removeRenderer)
                {
                    renderer.enabled = false; renderer.gameObject.SetActive(false);
                    RootboundWitchPlugin.Log.LogInfo(visualName + " removed dead Surtling-core renderer " + renderer.gameObject.name + ".");
                    continue;
                }
                Material[] replacements = new Material[originals.Length]; bool changed = false;
                for (int i = 0; i < originals.Length; i++)
                {
                    Material original = originals[i]; if (!original) continue;
                    Material removed = original;
                    if (IsDeadCore(original)) { removed = new Material(original) { name = original.name + "_RemovedCore" }; MakeInvisible(removed); KillEmission(removed); changed = true; }
                    replacements[i] = removed;
                }
                // The array is reassigned only when at least one core material was replaced.
                if (changed) renderer.sharedMaterials = replacements;
            }
        }

        private static bool IsDeadCore(Material material) => material != null && IsDeadCoreName(material.name);
        private static bool IsDeadCoreName(string name)
        {
            // Case-insensitive substring match on any of these fragments, so a name such as
            // "SurtlingCore_mat" counts.
            return !string.IsNullOrEmpty(name) && (name.IndexOf("RootboundDeadCore", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Rootbound_DeadCore", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("surtling", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("ember", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("firecore", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("flames", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static void ApplySnow(Material material)
        {
            Texture2D snow = GetSnowTexture();
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", snow);
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", snow);
            // Normal and metallic-gloss maps are cleared, so the new texture is shaded without the
            // old surface detail.
            if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
            if (material.HasProperty("_MetallicGlossMap")) material.SetTexture("_MetallicGlossMap", null);
            SetColour(material, Color.white);
        }

        private static Texture2D GetSnowTexture()
        {
            if (_snowTexture) return _snowTexture;
            // 16x16 RGBA with no mipmaps, point-filtered so the pattern stays blocky, repeating
            // across the UVs and kept out of scenes and saves.
            _snowTexture = new Texture2D(16, 16, TextureFormat.RGBA32, false)
            { name = "FrostedRoot_SnowedWoodTexture", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat, hideFlags = HideFlags.HideAndDontSave };
            Color white = new Color(0.72f, 0.82f, 0.84f, 1f);
            Color bright = new Color(0.9f, 0.95f, 0.96f, 1f);
            Color shadow = new Color(0.47f, 0.59f, 0.61f, 1f);
            Color[] pixels = new Color[16 * 16];
            for (int y = 0; y < 16; y++) for (int x = 0; x < 16; x++)
            {
                // Hashes each pixel position into 0..16: values below 3 give shadow, above 12
                // bright, the rest the base tint; x=1, y=0 gives (19+0+7)%17=9, the base tint, and
                // x=0, y=0 gives 0, shadow.
                int spots = (x * 19 + y * 31 + ((x ^ y) * 7)) % 17;
                pixels[y * 16 + x] = spots < 3 ? shadow : spots > 12 ? bright : white;
            }
            // Uploads the pixels without building mipmaps and marks the texture as no longer
            // readable.
            _snowTexture.SetPixels(pixels); _snowTexture.Apply(false, true);
            return _snowTexture;
        }

        private static void MakeInvisible(Material material)
        {
            // Sets every colour property present to fully transparent, then switches the material
            // to alpha blending for both property layouts it may use (_Surface, or _Mode 3).
            SetColour(material, new Color(0, 0, 0, 0));
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
            if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 3f);
            if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // Depth writes are turned off and the queue moved to 3000, the transparent range, so
            // the invisible surface does not hide what is behind it.
            if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); material.EnableKeyword("_ALPHABLEND_ON"); material.renderQueue = 3000;
        }

        private static void SetColour(Material material, Color colour)
        {
            if (material.HasProperty("_Color")) material.SetColor("_Color", colour);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", colour);
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", colour);
        }

        private static void KillEmission(Material material)
        {
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", null);
            // Global illumination is also told that the material emits nothing.
            material.DisableKeyword("_EMISSION"); material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        }
    }
}
