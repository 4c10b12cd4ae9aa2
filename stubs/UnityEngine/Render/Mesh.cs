// Stand-in for Unity's Mesh, MeshFilter, CombineInstance and BoneWeight (plain: meshes keep their arrays; CombineMeshes concatenates).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        internal Vector3[] verts, norms;
        internal Vector4[] tans;
        internal Vector2[] uv0, uv1, uv2x, uv3x;
        internal Color[] cols;
        internal BoneWeight[] weights;
        internal Matrix4x4[] poses;
        internal List<int[]> subs = new List<int[]> { new int[0] };
        Bounds box;
        IndexFormat format;

        static T[] Out<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        static T[] In<T>(T[] a) => a == null || a.Length == 0 ? null : (T[])a.Clone();

        /// <summary>
        /// The index format is only stored. Unity's 16-bit format limits a mesh to 65535 vertices,
        /// and nothing here enforces that.
        /// </summary>
        public IndexFormat indexFormat { get => format; set => format = value; }
        public Vector3[] vertices { get => Out(verts); set => verts = In(value); }
        public Vector3[] normals { get => Out(norms); set => norms = In(value); }
        public Vector4[] tangents { get => Out(tans); set => tans = In(value); }
        public Vector2[] uv { get => Out(uv0); set => uv0 = In(value); }
        public Vector2[] uv2 { get => Out(uv1); set => uv1 = In(value); }
        public Vector2[] uv3 { get => Out(uv2x); set => uv2x = In(value); }
        public Vector2[] uv4 { get => Out(uv3x); set => uv3x = In(value); }
        public Color32[] colors32 { get => Array.ConvertAll(Out(cols), c => (Color32)c); set => cols = value == null ? null : In(Array.ConvertAll(value, c => (Color)c)); }
        public BoneWeight[] boneWeights { get => Out(weights); set => weights = In(value); }
        public int vertexCount => verts == null ? 0 : verts.Length;
        public Bounds bounds { get => box; set => box = value; }

        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                while (subs.Count > Math.Max(0, value)) subs.RemoveAt(subs.Count - 1);
                while (subs.Count < value) subs.Add(new int[0]);
            }
        }

        public int[] triangles
        {
            get { var all = new List<int>(); foreach (int[] s in subs) all.AddRange(s); return all.ToArray(); }
            set { if (Valid(value)) { subs = new List<int[]> { Out(value) }; RecalculateBounds(); } }
        }

        public int[] GetTriangles(int submesh) => submesh >= 0 && submesh < subs.Count ? Out(subs[submesh])
            : throw new IndexOutOfRangeException("Specified submesh (" + submesh + ") is out of range. Must be greater or equal to 0 and less than subMeshCount (" + subs.Count + ").");

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= subs.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            if (!Valid(triangles)) return;
            subs[submesh] = Out(triangles);
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);

        bool Valid(int[] t)
        {
            string problem = t.Length % 3 != 0 ? "The number of supplied triangle indices must be a multiple of 3."
                : Array.Exists(t, i => i < 0 || i >= vertexCount) ? "Some indices are referencing out of bounds vertices." : null;
            if (problem != null) Debug.LogError("Failed setting triangles. " + problem);
            return problem == null;
        }

        /// <summary>
        /// keepVertexLayout is ignored and every channel is dropped, while Unity keeps the vertex
        /// layout when it is true.
        /// </summary>
        public void Clear(bool keepVertexLayout = true)
        {
            verts = norms = null; tans = null; uv0 = uv1 = uv2x = uv3x = null; cols = null; weights = null; poses = null;
            subs = new List<int[]> { new int[0] };
            box = default;
        }

        public void RecalculateBounds()
        {
            if (vertexCount == 0) { box = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (Vector3 v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            box = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[vertexCount];
            foreach (int[] t in subs)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 face = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                    n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = In(n);
        }

        /// <summary>
        /// hasLightmapData is ignored, whereas Unity uses it to apply each part's lightmap scale
        /// and offset to the second UV set.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true, bool hasLightmapData = false)
        {
            var parts = new List<CombineInstance>();
            foreach (CombineInstance c in combine)
                if (c.mesh && c.subMeshIndex >= 0 && c.subMeshIndex < c.mesh.subs.Count) parts.Add(c);
            Vector3 Dir(Vector3 d, Matrix4x4 m) => useMatrices ? m.MultiplyVector(d).normalized : d;
            Vector3[] v = Join(parts, m => m.verts, (p, m) => useMatrices ? m.MultiplyPoint3x4(p) : p);
            Vector3[] n = Join(parts, m => m.norms, Dir);
            Vector4[] t = Join(parts, m => m.tans, (p, m) => { Vector3 d = Dir(new Vector3(p.x, p.y, p.z), m); return new Vector4(d.x, d.y, d.z, p.w); });
            Vector2[] a = Join<Vector2>(parts, m => m.uv0, null), b = Join<Vector2>(parts, m => m.uv1, null);
            Vector2[] c3 = Join<Vector2>(parts, m => m.uv2x, null), c4 = Join<Vector2>(parts, m => m.uv3x, null);
            Color[] col = Join<Color>(parts, m => m.cols, null);
            var merged = new List<int>();
            var split = new List<int[]>();
            int offset = 0;
            foreach (CombineInstance c in parts)
            {
                int start = offset;
                int[] tri = Array.ConvertAll(c.mesh.subs[c.subMeshIndex], i => i + start);
                if (mergeSubMeshes) merged.AddRange(tri); else split.Add(tri);
                offset += c.mesh.vertexCount;
            }
            Clear();
            verts = v; norms = n; tans = t; uv0 = a; uv1 = b; uv2x = c3; uv3x = c4; cols = col;
            subs = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : split;
            RecalculateBounds();
        }

        static T[] Join<T>(List<CombineInstance> parts, Func<Mesh, T[]> channel, Func<T, Matrix4x4, T> map)
        {
            bool any = false;
            var all = new List<T>();
            foreach (CombineInstance c in parts)
            {
                T[] a = channel(c.mesh);
                any |= a != null;
                for (int i = 0; i < c.mesh.vertexCount; i++)
                    all.Add(a == null || i >= a.Length ? default : map == null ? a[i] : map(a[i], c.transform));
            }
            return any ? all.ToArray() : null;
        }

        internal void CopyFrom(Mesh source)
        {
            verts = In(source.verts); norms = In(source.norms); tans = In(source.tans);
            uv0 = In(source.uv0); uv1 = In(source.uv1); uv2x = In(source.uv2x); uv3x = In(source.uv3x);
            cols = In(source.cols); weights = In(source.weights); poses = In(source.poses);
            subs = source.subs.ConvertAll(s => (int[])s.Clone());
            box = source.box;
            format = source.format;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh shared;

        /// <summary>
        /// Only sharedMesh is offered. Unity's MeshFilter also has mesh, which returns an instance
        /// copy owned by the filter.
        /// </summary>
        public Mesh sharedMesh { get => shared; set => shared = value; }
    }
}
