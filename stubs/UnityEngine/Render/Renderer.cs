// Stand-in for Unity's renderers (plain: they keep materials, property blocks, colours and bounds; nothing is drawn).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        bool on = true;
        Material[] mats = new Material[0];
        MaterialPropertyBlock block;
        ShadowCastingMode shadowMode = ShadowCastingMode.On;
        bool receive = true;

        public bool enabled { get => on; set => on = value; }
        public ShadowCastingMode shadowCastingMode { get => shadowMode; set => shadowMode = value; }
        public bool receiveShadows { get => receive; set => receive = value; }

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material material { get => Own(0); set => sharedMaterial = value; }
        public Material[] materials
        {
            get { for (int i = 0; i < mats.Length; i++) Own(i); return sharedMaterials; }
            set => sharedMaterials = value;
        }

        // As Unity: reading material(s) gives this renderer its own copy of each shared material once.
        Material Own(int i)
        {
            if (i >= mats.Length || !mats[i]) return null;
            if (mats[i].owner != this) mats[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)", owner = this };
            return mats[i];
        }

        internal virtual Mesh BoundsMesh { get { MeshFilter filter = GetComponent<MeshFilter>(); return filter ? filter.sharedMesh : null; } }
        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh;
                if (!mesh) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 world = transform.localToWorldMatrix;
                Bounds local = mesh.bounds;
                var result = new Bounds(world.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    result.Encapsulate(world.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
                return result;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = properties == null ? null : new MaterialPropertyBlock();
            if (block != null) block.values.AddRange(properties.values);
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (block != null) properties.values.AddRange(block.values);
        }
        public bool HasPropertyBlock() => block != null && !block.isEmpty;
    }

    public class MeshRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        Mesh shared;
        Transform root;
        Transform[] boneList = new Transform[0];

        public Mesh sharedMesh { get => shared; set => shared = value; }
        public Transform rootBone { get => root; set => root = value; }
        public Transform[] bones { get => (Transform[])boneList.Clone(); set => boneList = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        /// <summary>
        /// Bounds come from the shared mesh's own box placed by this transform, while Unity's
        /// skinned renderer bounds follow its local bounds around the root bone.
        /// </summary>
        internal override Mesh BoundsMesh => shared;

        // Plain: the "posed" mesh is the shared mesh's geometry as it is.
        public void BakeMesh(Mesh mesh)
        {
            mesh.Clear();
            if (!shared) return;
            mesh.CopyFrom(shared);
            mesh.weights = null;
            mesh.poses = null;
        }
    }

    public class LineRenderer : Renderer
    {
        Color start = Color.white, end = Color.white;

        public Color startColor { get => start; set => start = value; }
        public Color endColor { get => end; set => end = value; }
    }

    public class TrailRenderer : Renderer
    {
        Color start = Color.white, end = Color.white;

        public Color startColor { get => start; set => start = value; }
        public Color endColor { get => end; set => end = value; }
    }
}
