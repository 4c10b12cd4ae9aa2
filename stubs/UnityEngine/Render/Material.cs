// Stand-in for Unity's Material, Shader and MaterialPropertyBlock (plain: properties and keywords are data).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags] public enum MaterialGlobalIlluminationFlags { EmissiveIsBlack = 4 }

    // One material/property-block value: a number or colour/vector in v, or a texture.
    [Serializable]
    internal struct ShaderValue
    {
        public int id;
        public Vector4 v;
        public Texture tex;

        internal static int Find(List<ShaderValue> list, int id)
        {
            for (int i = 0; i < list.Count; i++) if (list[i].id == id) return i;
            return -1;
        }
        internal static void Set(List<ShaderValue> list, int id, Vector4 v, Texture tex)
        {
            var value = new ShaderValue { id = id, v = v, tex = tex };
            int i = Find(list, id);
            if (i < 0) list.Add(value); else list[i] = value;
        }
        internal static ShaderValue Get(List<ShaderValue> list, int id) { int i = Find(list, id); return i < 0 ? default : list[i]; }
        internal static Vector4 Of(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        internal static Color ToColor(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<Shader> found = new List<Shader>();

        private Shader() { }

        /// <summary>
        /// This never returns null: an unknown name gets a new cached shader, while Unity returns
        /// null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            foreach (Shader s in found) if (s && s.name == name) return s;
            var shader = new Shader { name = name };
            found.Add(shader);
            return shader;
        }

        public static int PropertyToID(string name)
        {
            // Ids count up from 1 in order of first request, so the first new name gets 1 and the
            // next gets 2.
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        internal List<ShaderValue> values = new List<ShaderValue>();
        internal List<string> keywords = new List<string>();
        internal List<string> tags = new List<string>();
        internal Renderer owner;
        Shader _shader;
        int queue = -1;
        MaterialGlobalIlluminationFlags gi = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        private Material() { }

        public Material(Shader shader)
        {
            _shader = shader;
            SetColor("_Color", Color.white);
            SetTexture("_MainTex", null);
        }

        public Material(Material source)
        {
            name = source.name;
            _shader = source._shader;
            queue = source.queue;
            gi = source.gi;
            tags.AddRange(source.tags);
            CopyPropertiesFromMaterial(source);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// With no queue set, this gives a fixed 2000 instead of the shader's own queue, which
        /// Unity returns.
        /// </summary>
        public int renderQueue { get => queue < 0 ? 2000 : queue; set => queue = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get => gi; set => gi = value; }

        /// <summary>
        /// This is true only for names set on this material, such as the _Color and _MainTex seeded
        /// by the shader constructor. Unity checks the shader's property list instead.
        /// </summary>
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => ShaderValue.Find(values, nameID) >= 0;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => ShaderValue.Set(values, nameID, ShaderValue.Of(value), null);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => ShaderValue.ToColor(ShaderValue.Get(values, nameID).v);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => ShaderValue.Set(values, nameID, new Vector4(value, 0f, 0f, 0f), null);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => ShaderValue.Set(values, nameID, default, value);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => ShaderValue.Get(values, nameID).tex;

        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            values = new List<ShaderValue>(mat.values);
            keywords = new List<string>(mat.keywords);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal List<ShaderValue> values = new List<ShaderValue>();

        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => ShaderValue.Set(values, nameID, ShaderValue.Of(value), null);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => ShaderValue.ToColor(ShaderValue.Get(values, nameID).v);
    }
}
