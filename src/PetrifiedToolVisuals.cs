/*
 * Reworks tool prefabs so their materials read as dark, non-metallic wood, and hooks equipment
 * colour refreshes so a separate skin is applied again afterwards. The Harmony postfix runs after
 * each VisEquipment.UpdateColors call, finds the owning Player and calls ReapplyDvergerSkin when
 * PermafrostVisuals.IsPermafrostVisual accepts that owner. ApplyPick and ApplyAxe choose a
 * treatment, and Apply swaps each renderer material for a tinted copy. Material and texture copies
 * are cached for one call, so shared sources are converted only once.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BELROLIA.RootboundWitch {
    internal sealed class RootboundPermafrostCrystalMarker : MonoBehaviour { }

    [HarmonyPatch(typeof(VisEquipment), "UpdateColors")]
    internal static class RootboundPermafrostSkinRefreshPatch {
        private static void Postfix(VisEquipment __instance) {
            Player owner = PermafrostVisuals.FindOwner(__instance);
            if(!PermafrostVisuals.IsPermafrostVisual(owner, null))return;
            PermafrostVisuals.ReapplyDvergerSkin(owner, __instance);
        }
    }

    internal static class PetrifiedToolVisuals {
        private enum Treatment {
            WalnutAntler,
            CorewoodBlade
        }

        private static readonly Color Walnut = new Color(0.22f, 0.105f, 0.04f, 1f);
        private static readonly Color Corewood = new Color(0.30f, 0.155f, 0.060f, 1f);

        internal static void ApplyPick(GameObject prefab) {
            Apply(prefab, Treatment.WalnutAntler);
        }

        internal static void ApplyAxe(GameObject prefab) {
            Apply(prefab, Treatment.CorewoodBlade);
        }

        private static void Apply(GameObject prefab, Treatment treatment) {
            // Unity's bool conversion also treats a destroyed object as false, so a null or
            // destroyed prefab does nothing and logs nothing.
            if(!prefab)return;
            // These caches live for one prefab only. Renderers that shared a material still share
            // one copy afterwards, and a texture used by several materials is recoloured once.
            var materialCache = new Dictionary<Material, Material>();
            var textureCache = new Dictionary<Texture, Texture2D>();
            foreach(var renderer in prefab.GetComponentsInChildren<Renderer>(true)) {
                // The getter hands back an array copy, so edits only take effect through the
                // write-back below.
                var shared = renderer.sharedMaterials;
                bool changed = false;
                for(int i = 0; i < shared.Length; i++) {
                    // Empty slots stay empty and don't count as a change.
                    var source = shared[i];if(!source)continue;
                    if(!materialCache.TryGetValue(source, out var replacement)) {
                        replacement = BuildMaterial(source, treatment, textureCache);
                        materialCache[source] = replacement;
                    }
                    shared[i] = replacement;
                    changed = true;
                }
                if(changed)renderer.sharedMaterials = shared;
            }
            RootboundWitchPlugin.Log.LogInfo(prefab.name + " received the " + (treatment == Treatment.WalnutAntler ? "walnut-antler" : "corewood-grain") + " non-metal visual treatment.");
        }

        private static Material BuildMaterial(Material source, Treatment treatment, Dictionary<Texture,Texture2D> textureCopies) {
            // Copying the material leaves the source asset untouched for anything else that uses
            // it.
            var material = new Material(source) {
                name = source.name + (treatment == Treatment.WalnutAntler ? "_PetrifiedWalnut" : "_PetrifiedCorewood")
            };
            // Both colour-texture names are tried because a shader may expose either; each call
            // returns early when the property is absent.
            RecolourTextureProperty(material, "_MainTex", treatment, textureCopies);
            RecolourTextureProperty(material, "_BaseMap", treatment, textureCopies);
            // Zero metallic, 0.22 smoothness and disabled emission remove metal sheen and glow.
            // The GI flag keeps lighting from treating the copy as emissive.
            if(material.HasProperty("_Metallic"))material.SetFloat("_Metallic", 0f);
            if(material.HasProperty("_Glossiness"))material.SetFloat("_Glossiness", 0.22f);
            if(material.HasProperty("_Smoothness"))material.SetFloat("_Smoothness", 0.22f);
            if(material.HasProperty("_EmissionColor"))material.SetColor("_EmissionColor", Color.black);
            material.DisableKeyword("_EMISSION");
            material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
            return material;
        }

        private static void RecolourTextureProperty(Material material, string property, Treatment treatment, Dictionary<Texture,Texture2D> textureCopies) {
            if(!material.HasProperty(property))return;
            var source = material.GetTexture(property);
            if(!source)return;
            // A failed build caches null too, so it isn't retried and the material keeps its
            // original texture.
            if(!textureCopies.TryGetValue(source, out var replacement)) {
                replacement = BuildTexture(source, treatment);
                textureCopies[source] = replacement;
            }
            if(replacement)material.SetTexture(property, replacement);
        }

        private static Texture2D BuildTexture(Texture source, Treatment treatment) {
            var active = RenderTexture.active;
            // The blit copies the source into a readable render target. Linear read/write copies
            // values without sRGB conversion.
            var temp = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            try {
                Graphics.Blit(source, temp);
                RenderTexture.active = temp;
                var replacement = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false) {
                    name = source.name + (treatment == Treatment.WalnutAntler ? "_PetrifiedWalnutTexture" : "_PetrifiedCorewoodTexture"),
                    filterMode = source.filterMode,
                    wrapMode = source.wrapMode,
                    hideFlags = HideFlags.HideAndDontSave
                };
                // ReadPixels reads from RenderTexture.active, which is why temp was made active
                // first.
                replacement.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0, false);
                var pixels = replacement.GetPixels();
                int width = Mathf.Max(1, replacement.width);
                for(int i = 0; i < pixels.Length; i++) {
                    var c = pixels[i];
                    // Nearly transparent pixels are left as they are.
                    if(c.a <= 0.001f)continue;
                    float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                    float min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
                    float saturation = max <= 0.001f ? 0f : (max - min) / max;
                    // Rec. 709 luminance weights.
                    float luminance = c.r * 0.2126f + c.g * 0.7152f + c.b * 0.0722f;
                    float growthMask;
                    Color growth;
                    if(treatment == Treatment.WalnutAntler) {
                        // Luminance 0.6 and saturation 0.15 give (0.36/0.48)=0.75 × (0.45/0.45)=1,
                        // a mask of 0.75. Pixels below luminance 0.24, or with saturation of 0.6
                        // and above, stay unchanged.
                        growthMask = Mathf.Clamp01((luminance - 0.24f) / 0.48f) *
                                     Mathf.Clamp01((0.6f - saturation) / 0.45f);
                        // Luminance 0 scales the walnut colour by 0.58 and luminance 1 by 1.32, so
                        // the source shading survives.
                        float contrast = Mathf.Lerp(0.58f, 1.32f, luminance);
                        growth = new Color(Walnut.r * contrast, Walnut.g * contrast, Walnut.b * contrast, c.a);
                    }
                    else {
                        // The mask starts where red exceeds blue by 0.025 and saturates at about
                        // 0.207. With r=0.5 and b=0.3: (0.2-0.025)*5.5=0.9625.
                        float cool = Mathf.Clamp01((c.r - c.b - 0.025f) * 5.5f);
                        // Rises from 0 at luminance 0.18 to 1 at 0.70.
                        float paleWood = Mathf.Clamp01((luminance - 0.18f) / 0.52f);
                        growthMask = cool * paleWood;
                        // Pixel coordinates come back from the flat row-major index; the width
                        // floor of 1 keeps the modulo and division defined.
                        int x = i % width;
                        int y = i / width;
                        // Vein stays between 0.76 and 1.0. It forms bands along y, bent by a sine
                        // of x, giving grain lines.
                        float vein = 0.88f + 0.12f * Mathf.Sin(y * 0.31f + Mathf.Sin(x * 0.13f) * 2.4f);
                        float contrast = Mathf.Lerp(0.62f, 1.28f, luminance) * vein;
                        growth = new Color(Corewood.r * contrast, Corewood.g * contrast, Corewood.b * contrast, c.a);
                    }
                    // Even at full mask, 3% of the original colour remains.
                    pixels[i] = Color.Lerp(c, growth, growthMask * 0.97f);
                }
                replacement.SetPixels(pixels);
                // Uploads without mipmaps and drops the CPU-side pixel copy.
                replacement.Apply(false, true);
                return replacement;
            } catch(Exception e) {
                RootboundWitchPlugin.Log.LogWarning("Could not build the petrified tool texture from " + source.name + ": " + e.Message);
                return null;
            }
            finally {
                // Restores the caller's render target and returns the temporary to Unity's pool on
                // every path.
                RenderTexture.active = active;
                RenderTexture.ReleaseTemporary(temp);
            }
        }
    }
}
