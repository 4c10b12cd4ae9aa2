// Stand-in for Unity's textures, Graphics.Blit, ImageConversion and Sprite (plain: textures keep their pixels on the CPU).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Texture : Object
    {
        // Pixels row by row from the bottom-left corner, as GetPixels returns them.
        internal int w, h;
        internal Color[] pixels = new Color[0];
        FilterMode filter = FilterMode.Bilinear;
        TextureWrapMode wrap;

        protected Texture() { }

        public virtual int width { get => w; set => Size(value, h); }
        public virtual int height { get => h; set => Size(w, value); }
        public FilterMode filterMode { get => filter; set => filter = value; }
        public TextureWrapMode wrapMode { get => wrap; set => wrap = value; }

        internal void Size(int width, int height)
        {
            w = Math.Max(0, width);
            h = Math.Max(0, height);
            pixels = new Color[w * h];
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D white;

        private Texture2D() { }
        public Texture2D(int width, int height) => Size(width, height);
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }

        public static Texture2D whiteTexture => white ? white : white = Filled("UnityWhite", Color.white);
        static Texture2D Filled(string name, Color color)
        {
            var texture = new Texture2D(4, 4) { name = name };
            Array.Fill(texture.pixels, color);
            return texture;
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public Color GetPixel(int x, int y) => pixels[Index(x, y)];
        int Index(int x, int y) => Wrap(y, h) * w + Wrap(x, w);
        int Wrap(int v, int n) => wrapMode == TextureWrapMode.Repeat ? (v % n + n) % n : Math.Clamp(v, 0, n - 1);

        /// <summary>
        /// Empty here because the pixels already live in the array; in Unity, Apply uploads the
        /// changes to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public bool Reinitialize(int width, int height) { Size(width, height); return true; }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture from = RenderTexture.active;
            // With no active render texture nothing is copied here, whereas Unity reads from the
            // screen.
            if (!from) return;
            int sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx >= 0 && fy >= 0 && fx < from.w && fy < from.h && tx >= 0 && ty >= 0 && tx < w && ty < h)
                        pixels[ty * w + tx] = from.pixels[fy * from.w + fx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();

        public static RenderTexture active { get; set; }

        private RenderTexture() { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default) => Size(width, height);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            // Reuse matches on width and height only; depth, format and read-write mode are
            // ignored here, unlike Unity's pool.
            foreach (RenderTexture free in pool)
                if (free && free.w == width && free.h == height) { pool.Remove(free); return free; }
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp && !pool.Contains(temp)) pool.Add(temp);
        }
    }

    public class Graphics
    {
        // Copies the source pixels into dest (nearest sample when the sizes differ); dest becomes the active target.
        public static void Blit(Texture source, RenderTexture dest)
        {
            RenderTexture.active = dest;
            if (!source || !dest || source.w == 0 || source.h == 0) return;
            for (int y = 0; y < dest.h; y++)
            {
                int sy = Math.Min(source.h - 1, (int)((y + 0.5) * source.h / dest.h));
                for (int x = 0; x < dest.w; x++)
                    dest.pixels[y * dest.w + x] = source.pixels[sy * source.w + Math.Min(source.w - 1, (int)((x + 0.5) * source.w / dest.w))];
            }
        }
    }

    public static class ImageConversion
    {
        static readonly byte[] png = { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 };

        // Reads the size from the PNG header; the pixels are not decoded (plain white).
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Data whose leading bytes differ from the fixed header gives false, so JPG data is
            // refused here although Unity loads JPG too.
            if (!tex || data == null || data.Length < 24 || !data.AsSpan(0, 16).SequenceEqual(png)) return false;
            int width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)), height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            if (width <= 0 || height <= 0) return false;
            tex.Reinitialize(width, height);
            Array.Fill(tex.pixels, Color.white);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        Texture2D tex;
        Rect area;

        private Sprite() { }

        public Texture2D texture => tex;
        public Rect rect => area;

        /// <summary>
        /// Pivot, pixels per unit, extrude and mesh type are dropped here; Unity's sprite keeps
        /// pivot and pixels per unit.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
            => texture ? new Sprite { tex = texture, area = rect } : null;
    }
}
