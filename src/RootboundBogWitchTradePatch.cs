/*
 * Adds extra trades to the bog witch's stock and builds the look of the scroll item those trades
 * sell. A Harmony postfix on Trader.GetAvailableItems edits the list the game returns. While the
 * wearer of the full set is not yet recognised, the list gets the scroll. Once recognised, it gets
 * the charter instead, and only while the player lacks the hand galdr. ScrollVisual hides a
 * prefab's own renderers, adds a small scroll built from primitives, and replaces its icon with a
 * texture drawn in code.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
    internal static class RootboundBogWitchTradePatch
    {
        private static void Postfix(Trader __instance, ref List<Trader.TradeItem> __result)
        {
            Player player = Player.m_localPlayer;
            // Leaves the list unchanged when the feature is off, the trader is not the bog witch,
            // or the local player lacks the full set.
            if (!RootboundWitchPlugin.EnableKvasturScroll.Value ||
                !RootboundKvasturScroll.IsBogWitch(__instance) ||
                !RootboundState.IsFullSet(player))
            {
                return;
            }

            // Computed once so the scroll and the charter branches test the same value; they can
            // never both add an item in one call.
            bool allied = RootboundGaldrCharter.HasKvasturRecognition(player);
            var scroll = RootboundKvasturScroll.GetTradeItem();
            // The scroll is skipped if any entry already has its prefab, so it appears at most
            // once; a null trade item is never added.
            if (!allied && scroll != null &&
                __result.All(item => item.m_prefab != scroll.m_prefab))
            {
                __result.Add(scroll);
            }

            // The charter has its own config switch and disappears once the player has the hand
            // galdr.
            if (RootboundWitchPlugin.EnableGaldrCharter.Value && allied &&
                !RootboundGaldrCharter.HasHandGaldr(player))
            {
                var charter = RootboundGaldrCharter.GetTradeItem();
                if (charter != null && __result.All(
                    item => item.m_prefab != charter.m_prefab))
                {
                    __result.Add(charter);
                }
            }
        }
    }

    /// <summary>
    /// Gives a prefab a parchment-and-ink scroll look and a matching inventory icon; the two
    /// colours are shared by the mesh materials and the icon pixels.
    /// </summary>
    internal static class ScrollVisual
    {
        private static readonly Color Parchment = new Color(0.62f, 0.50f, 0.30f, 1f);
        private static readonly Color MossInk = new Color(0.16f, 0.28f, 0.11f, 1f);

        internal static void Apply(GameObject prefab, ItemDrop drop)
        {
            var renderer = prefab.GetComponentsInChildren<Renderer>(true).FirstOrDefault();
            // Copies the first renderer's material so colour changes do not touch the shared
            // original. Without a renderer or material, no mesh is added, but renderers are still
            // hidden and the icon is still set.
            Material source = renderer != null && renderer.sharedMaterial ? new Material(renderer.sharedMaterial) : null;
            // The true argument includes inactive children, so no original renderer stays visible.
            foreach (var child in prefab.GetComponentsInChildren<Renderer>(true)) child.enabled = false;

            if (source != null)
            {
                var paper = new Material(source) { name = "RootboundScroll_Parchment" };
                var ink = new Material(source) { name = "RootboundScroll_MossInk" };
                SetColor(paper, Parchment);
                SetColor(ink, MossInk);
                AddScrollMesh(prefab.transform, paper, ink);
            }

            // The sprite uses 64 pixels per unit with a centred pivot.
            Texture2D icon = BuildIcon();
            drop.m_itemData.m_shared.m_icons = new[] {
                Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f), 64f)
            };
        }

        private static void AddScrollMesh(Transform parent, Material paper, Material ink)
        {
            // Each primitive's collider is removed at once, so the added pieces are visual only.
            var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.name = "Rootbound_ScrollBody"; Object.DestroyImmediate(body.GetComponent<Collider>());
            body.transform.SetParent(parent, false); body.transform.localPosition = new Vector3(0, 0.58f, 0);
            body.transform.localScale = new Vector3(0.34f, 0.025f, 0.22f);
            body.GetComponent<Renderer>().sharedMaterial = paper;

            // side takes only -1 and 1, putting the rolls at x = -0.18 and 0.18, just past the
            // body's half width of 0.17.
            for (int side = -1; side <= 1; side += 2)
            {
                var roll = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                roll.name = "Rootbound_ScrollRoll"; Object.DestroyImmediate(roll.GetComponent<Collider>());
                roll.transform.SetParent(parent, false); roll.transform.localPosition = new Vector3(side * 0.18f, 0.58f, 0);
                // Turning the cylinder 90 degrees about X lays its axis along Z. Its length is 2 ×
                // 0.13 = 0.26, slightly longer than the body's 0.22 depth.
                roll.transform.localRotation = Quaternion.Euler(90, 0, 0);
                roll.transform.localScale = new Vector3(0.045f, 0.13f, 0.045f);
                roll.GetComponent<Renderer>().sharedMaterial = paper;
            }

            var mark = GameObject.CreatePrimitive(PrimitiveType.Cube);
            mark.name = "Rootbound_ScrollMark"; Object.DestroyImmediate(mark.GetComponent<Collider>());
            // The body's top is at 0.58 + 0.0125 = 0.5925. The mark spans 0.593 to 0.601, so it
            // sits on the parchment instead of inside it.
            mark.transform.SetParent(parent, false); mark.transform.localPosition = new Vector3(0, 0.597f, 0);
            mark.transform.localScale = new Vector3(0.070f, 0.008f, 0.15f);
            mark.GetComponent<Renderer>().sharedMaterial = ink;
        }

        private static Texture2D BuildIcon()
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Rootbound_KvasturScrollIcon" };
            texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Clamp;
            // Starts fully transparent, so only the drawn scroll is visible.
            var pixels = Enumerable.Repeat(new Color(0, 0, 0, 0), 64 * 64).ToArray();
            // Fills the block x 12–51, y 14–49; the outer four pixels on each side get the dark
            // border colour.
            for (int y=14;y<50;y++)
                for (int x=12;x<52;x++)
                {
                    bool border = x < 16 || x > 47 || y < 18 || y > 45;
                    pixels[y*64+x] = border ? new Color(0.28f,0.19f,0.09f,1f) : Parchment;
                }
            for (int y=22;y<42;y++)
            {
                // A five-pixel-wide wavy stroke for rows 22–41. For example, y = 22 gives
                // sin(12.1) ≈ -0.45, times 6 rounds to -3, so sway is 29 and columns 27–31 are
                // inked.
                int sway = 32 + Mathf.RoundToInt(Mathf.Sin(y*0.55f)*6f);
                for (int offset=-2; offset<=2; offset++) pixels[y*64+Mathf.Clamp(sway+offset,0,63)] = MossInk;
            }
            // No mipmaps are built, and the CPU copy is released, so the texture cannot be edited
            // after this call.
            texture.SetPixels(pixels); texture.Apply(false, true); return texture;
        }

        /// <summary>
        /// Sets both the _Color and _BaseColor names so either shader convention is tinted. It also
        /// clears emission so the copied material does not glow.
        /// </summary>
        private static void SetColor(Material material, Color color)
        {
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            material.DisableKeyword("_EMISSION");
        }
    }
}
