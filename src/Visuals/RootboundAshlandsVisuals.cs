/*
 * Gives players' worn helmet, chest and leg visuals a charred dark-walnut look, and remembers each
 * change so it can be undone. Each Update call walks all players. The local player's state comes
 * from RootboundState and other players' state from RootboundNetworkState, and only state 2 counts
 * as visible. Each affected player gets an AshlandsInstance. It swaps renderer materials for
 * copies from BuildExternalCharredMaterials, and restores the originals when gear changes or the
 * visible state ends. Charred textures are cached per source texture, shared across all materials,
 * and destroyed only by Clear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BELROLIA.RootboundWitch;

internal static class RootboundAshlandsVisuals
{
    /// <summary>
    /// Reflection accessors built once to read private fields of Humanoid and VisEquipment.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> Equipment =
        AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> HelmetInstance =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_helmetItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> ChestInstances =
        AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_chestItemInstances");
    private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> LegInstances =
        AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_legItemInstances");
    /// <summary>
    /// One instance per player, keyed by Player. Entries for players who have left are removed in
    /// Update.
    /// </summary>
    private static readonly Dictionary<Player, AshlandsInstance> Instances = new();
    /// <summary>
    /// Keyed by source texture, so a texture shared by many materials is charred only once.
    /// </summary>
    private static readonly Dictionary<Texture, Texture2D> CharredTextures = new();
    private static readonly Color DarkWalnut = new(0.2f, 0.075f, 0.022f, 1f);

    internal static void Update(Player localPlayer)
    {
        // Collects the players seen this pass, so tracked players who are no longer listed can be
        // dropped afterwards.
        HashSet<Player> current = new();
        foreach (Player player in Player.GetAllPlayers().Where(candidate => candidate != null))
        {
            current.Add(player);
            int armour = player == localPlayer
                ? RootboundState.ArmourVisualState(player)
                : RootboundNetworkState.GetArmourVisualState(player);
            int crown = player == localPlayer
                ? RootboundState.GrowthCrownVisualState(player)
                : RootboundNetworkState.GetVisualState(player);
            bool armourVisible = armour == 2;
            bool crownVisible = crown == 2;
            // A player with neither part visible has any earlier changes restored, and their entry
            // is discarded.
            if (!armourVisible && !crownVisible)
            {
                Remove(player);
                continue;
            }
            if (!Instances.TryGetValue(player, out AshlandsInstance instance))
            {
                instance = new AshlandsInstance(player);
                Instances[player] = instance;
            }
            // Only the armour flag changes which renderers are charred here.
            instance.Update(armourVisible, crownVisible);
        }
        // Also catches players Unity reports as destroyed. ToArray takes a snapshot because Remove
        // changes the dictionary.
        foreach (Player player in Instances.Keys
                                           .Where(player => player == null || !current.Contains(player))
                                           .ToArray())
        {
            Remove(player);
        }
    }

    internal static Material[] BuildExternalCharredMaterials(Material[] originals)
    {
        // A null input gives an empty array. Null slots in the input stay null in the output.
        Material[] charred = new Material[originals == null ? 0 : originals.Length];
        for (int index = 0; index < charred.Length; index++)
        {
            Material original = originals[index];
            if (!original)
            {
                continue;
            }
            // Works on copies, so the game's shared materials stay unchanged. AshlandsInstance
            // keeps the originals so it can restore them.
            Material material = new(original)
            {
                name = original.name + "_RootboundAshlandsWalnut"
            };
            // Both the legacy and the URP-style texture slots are charred when the material has
            // them.
            CharTextureProperty(material, "_MainTex");
            CharTextureProperty(material, "_BaseMap");
            SetColour(material, "_Color", DarkWalnut);
            SetColour(material, "_BaseColor", DarkWalnut);
            SetColour(material, "_TintColor", DarkWalnut);
            // Sets a faint ember emission on top of the dark walnut tint.
            SetColour(material, "_EmissionColor", new Color(0.035f, 0.006f, 0.001f, 1f));
            charred[index] = material;
        }
        return charred;
    }

    internal static void Clear()
    {
        // Restores every tracked renderer before the dictionary is emptied, so no player is left
        // wearing charred copies.
        foreach (AshlandsInstance instance in Instances.Values.ToArray())
        {
            instance.Clear();
        }
        Instances.Clear();
        // The cached textures are created with HideAndDontSave, so Unity does not unload them on
        // its own and they must be destroyed here.
        foreach (Texture2D texture in CharredTextures.Values.Where(texture => texture))
        {
            UnityEngine.Object.Destroy(texture);
        }
        CharredTextures.Clear();
    }

    private static void Remove(Player player)
    {
        if (player is not null && Instances.TryGetValue(player, out AshlandsInstance instance))
        {
            instance.Clear();
            Instances.Remove(player);
        }
    }

    /// <summary>
    /// Yields the helmet, then each chest and leg instance, skipping destroyed objects. Yields
    /// nothing if the player has no VisEquipment.
    /// </summary>
    private static IEnumerable<GameObject> GetSetVisuals(Player player)
    {
        VisEquipment equipment = player != null ? Equipment(player) : null;
        if (equipment == null)
        {
            yield break;
        }
        GameObject helmet = HelmetInstance(equipment);
        if (helmet)
        {
            yield return helmet;
        }
        List<GameObject> chestItems = ChestInstances(equipment);
        if (chestItems != null)
        {
            foreach (GameObject chest in chestItems)
            {
                if (chest)
                {
                    yield return chest;
                }
            }
        }
        List<GameObject> legItems = LegInstances(equipment);
        if (legItems != null)
        {
            foreach (GameObject leg in legItems)
            {
                if (leg)
                {
                    yield return leg;
                }
            }
        }
    }

    private static void CharTextureProperty(Material material, string property)
    {
        if (!material.HasProperty(property))
        {
            return;
        }
        Texture2D charred = BuildCharredTexture(material.GetTexture(property));
        // If charring fails, the material keeps its original texture.
        if (charred)
        {
            material.SetTexture(property, charred);
        }
    }

    private static Texture2D BuildCharredTexture(Texture source)
    {
        if (!source)
        {
            return null;
        }
        // A cache hit counts only if the texture is still alive. Otherwise a new one is built and
        // replaces the entry.
        if (CharredTextures.TryGetValue(source, out Texture2D cached) && cached)
        {
            return cached;
        }
        // Blits the source into a temporary sRGB render target and reads that back. This way the
        // source texture does not have to be CPU-readable.
        RenderTexture previous = RenderTexture.active;
        RenderTexture temporary = RenderTexture.GetTemporary(
            source.width,
            source.height,
            0,
            RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.sRGB);
        try
        {
            Graphics.Blit(source, temporary);
            // ReadPixels reads from the active render texture, so this assignment must come before
            // it.
            RenderTexture.active = temporary;
            Texture2D stylised = new(source.width, source.height, TextureFormat.RGBA32, false)
            {
                name = source.name + "_RootboundAshlandsWalnut",
                filterMode = source.filterMode,
                wrapMode = source.wrapMode,
                hideFlags = HideFlags.HideAndDontSave
            };
            stylised.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0, false);
            Color[] pixels = stylised.GetPixels();
            Color shadow = new(0.018f, 0.009f, 0.005f, 1f);
            Color ember = new(0.300f, 0.095f, 0.018f, 1f);
            for (int index = 0; index < pixels.Length; index++)
            {
                Color source_pixel = pixels[index];
                float luminance = Mathf.Clamp01(
                    source_pixel.r * 0.2126f
                    + source_pixel.g * 0.7152f
                    + source_pixel.b * 0.0722f);
                // Maps brightness from near-black shadow to ember. At luminance 0.5, 0.5^0.72 ≈
                // 0.607, so red is about 0.018 + 0.607 × 0.282 ≈ 0.189. The source alpha is kept.
                Color charred = Color.Lerp(shadow, ember, Mathf.Pow(luminance, 0.72f));
                charred.a = source_pixel.a;
                pixels[index] = charred;
            }
            stylised.SetPixels(pixels);
            // Uploads to the GPU without mipmaps and drops the CPU copy, so the texture cannot be
            // read again later.
            stylised.Apply(false, true);
            CharredTextures[source] = stylised;
            return stylised;
        }
        catch (Exception exception)
        {
            RootboundWitchPlugin.Log.LogWarning(
                "Could not build tier-three charred texture: " + exception.Message);
            return null;
        }
        finally
        {
            // Runs on every path. It puts the previous active render texture back and returns the
            // temporary one to Unity's pool.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temporary);
        }
    }

    private static void SetColour(Material material, string property, Color colour)
    {
        if (material && material.HasProperty(property))
        {
            material.SetColor(property, colour);
        }
    }

    /// <summary>
    /// Tracks one player's changed renderers. For each it stores the original materials and the
    /// charred copies that replaced them.
    /// </summary>
    private sealed class AshlandsInstance
    {
        private readonly Player _player;
        private readonly Dictionary<Renderer, Material[]> _originalMaterials = new();
        private readonly Dictionary<Renderer, Material[]> _charredMaterials = new();

        internal AshlandsInstance(Player player)
        {
            _player = player;
        }

        internal void Update(bool armour, bool crown)
        {
            HashSet<Renderer> current = new();
            // When armour is false, the current set stays empty, so the loop below restores every
            // tracked renderer.
            if (armour)
            {
                foreach (GameObject visual in RootboundAshlandsVisuals.GetSetVisuals(_player))
                {
                    foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
                    {
                        current.Add(renderer);
                        // Skips renderers that are already charred. This keeps the stored
                        // originals as the true originals and avoids building new copies on every
                        // call.
                        if (_originalMaterials.ContainsKey(renderer))
                        {
                            continue;
                        }
                        Material[] original = renderer.sharedMaterials;
                        _originalMaterials[renderer] = original;
                        renderer.sharedMaterials = _charredMaterials[renderer] = RootboundAshlandsVisuals.BuildExternalCharredMaterials(original);
                    }
                }
            }
            // Restores renderers that were destroyed or that no longer belong to the worn set,
            // such as after the player changes gear.
            foreach (Renderer renderer in _originalMaterials.Keys
                                                           .Where(renderer => !renderer || !current.Contains(renderer))
                                                           .ToArray())
            {
                Restore(renderer);
            }
        }

        internal void Clear()
        {
            foreach (Renderer renderer in _originalMaterials.Keys.ToArray())
            {
                Restore(renderer);
            }
        }

        private void Restore(Renderer renderer)
        {
            // A destroyed renderer cannot be restored, but its entries are still removed and its
            // charred copies destroyed.
            if (renderer && _originalMaterials.TryGetValue(renderer, out Material[] original))
            {
                renderer.sharedMaterials = original;
            }
            _originalMaterials.Remove(renderer);
            if (_charredMaterials.TryGetValue(renderer, out Material[] charred))
            {
                // Destroys only the per-renderer material copies. The cached textures they use are
                // shared and stay alive.
                foreach (Material material in charred.Where(material => material))
                {
                    UnityEngine.Object.Destroy(material);
                }
            }
            _charredMaterials.Remove(renderer);
        }
    }
}
