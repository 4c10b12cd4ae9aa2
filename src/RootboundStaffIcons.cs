/*
 * Loads PNG icons embedded in the assembly, sets them as an item's icon list and caches one sprite
 * per staff identity. Apply calls Load, which maps the identity to a resource name, reads the
 * whole stream, decodes it into a texture and wraps it in a sprite. On failure Load logs and
 * returns null, and the item's icons stay unchanged.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BELROLIA.RootboundWitch;

/// <summary>Embedded staff icons.</summary>
internal static class RootboundStaffIcons
{
    private static readonly Dictionary<RootboundStaffIcon, Sprite?> Cache = [];

    internal static void Apply(ItemDrop.ItemData.SharedData target, RootboundStaffIcon identity)
    {
        if (target is null)
            return;
        var sprite = Load(identity);
        if (sprite)
            target.m_icons = [sprite!];
    }

    private static Sprite? Load(RootboundStaffIcon identity)
    {
        // A cached sprite is reused only while it still exists; failed loads are not cached, so
        // they are retried on every call.
        if (Cache.TryGetValue(identity, out var cached) && cached)
            return cached;
        // Any identity not listed here falls back to draconic_crook.
        var id = identity switch
        {
            RootboundStaffIcon.TearboundTrollstav => "tearbound_trollstav",
            RootboundStaffIcon.MycelialCrook => "mycelial_crook",
            RootboundStaffIcon.FrostedRoot => "frosted_root",
            RootboundStaffIcon.RootboundCrook => "rootbound_crook",
            _ => "draconic_crook"
        };
        var name = "BELROLIA.RootboundWitch.Icons." + id + ".png";
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        if (stream is null)
        {
            RootboundWitchPlugin.Log.LogError(
                "Embedded staff icon is missing: " + name);
            return null;
        }
        var bytes = new byte[stream.Length];
        var offset = 0;
        // Read may return fewer bytes than asked for, so it loops until the buffer is full; a zero
        // read before then throws.
        while (offset < bytes.Length)
        {
            var read = stream.Read(bytes, offset, bytes.Length - offset);
            if (read <= 0)
                throw new EndOfStreamException("Unexpected end of embedded icon " + name);
            offset += read;
        }
        // The 2x2 size is a placeholder, since LoadImage resizes the texture to match the PNG.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        {
            name = "RootboundIconTexture_" + id,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        if (!ImageConversion.LoadImage(texture, bytes, false))
        {
            Object.Destroy(texture);
            RootboundWitchPlugin.Log.LogError(
                "Unity rejected embedded staff icon: " + name);
            return null;
        }
        // Uses a full-image rect, a centered pivot and 64 pixels per unit.
        var sprite = Sprite.Create(
            texture,
            new Rect(0f, 0f, texture.width, texture.height),
            new Vector2(0.5f, 0.5f),
            64f,
            0u,
            SpriteMeshType.FullRect);
        sprite.name = "RootboundIcon_" + id;
        Cache[identity] = sprite;
        return sprite;
    }
}
