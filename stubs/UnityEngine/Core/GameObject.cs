// Stand-in for Unity's GameObject (plain: a named node of components in the scene hierarchy).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true, m_inRoots;
        private readonly Transform m_transform;

        public int layer;
        /// <summary>
        /// Any string is accepted here, while Unity throws when a tag not defined in the project is
        /// assigned.
        /// </summary>
        public string tag = "Untagged";

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool inScene)
        {
            m_name = name ?? "";
            m_transform = new Transform();
            Attach(m_transform);
            if (inScene) Engine.AddRoot(this);
        }

        public Transform transform => m_transform;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool before = activeInHierarchy;
            m_activeSelf = value;
            if (!before && activeInHierarchy) Engine.Activate(this);
            else if (before && !activeInHierarchy) Engine.Deactivate(this);
        }

        internal void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
            if (component is Collider collider) Physics.s_colliders.Add(collider);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return m_transform;
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (require.m_Type0 != null && !GetComponent(require.m_Type0)) AddComponent(require.m_Type0);
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy) Engine.Wake(behaviour);
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.m_components.OfType<T>()).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.m_components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Ancestors(includeInactive).SelectMany(g => g.m_components.OfType<T>()).FirstOrDefault();

        internal IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            var stack = new Stack<GameObject>();
            stack.Push(this);
            while (stack.Count > 0)
            {
                var go = stack.Pop();
                if (!includeInactive && !go.m_activeSelf) continue;
                yield return go;
                var children = go.transform.Children();
                for (int i = children.Count - 1; i >= 0; i--) stack.Push(children[i].gameObject);
            }
        }

        private IEnumerable<GameObject> Ancestors(bool includeInactive)
        {
            for (var t = m_transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.Mesh(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Primitives.DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                // Plane and Quad both get a flat 10 by 10 BoxCollider, so a Quad's collider is ten
                // times wider than its 1 by 1 mesh. Unity gives both of these primitives a
                // MeshCollider fitted to their mesh.
                default: go.AddComponent<BoxCollider>().size = new Vector3(10f, 0f, 10f); break;
            }
            return go;
        }
    }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    internal static class Primitives
    {
        private static Material s_material;
        internal static Material DefaultMaterial => s_material ? s_material : s_material = new Material(Shader.Find("Standard")) { name = "Default-Material" };

        internal static Mesh Mesh(PrimitiveType type)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            if (type == PrimitiveType.Plane || type == PrimitiveType.Quad)
            {
                float h = type == PrimitiveType.Plane ? 5f : 0.5f;
                // Quad lies flat in the XZ plane like Plane, whereas Unity's Quad stands in the XY
                // plane facing negative Z.
                vertices.AddRange(new[] { new Vector3(-h, 0, -h), new Vector3(h, 0, -h), new Vector3(h, 0, h), new Vector3(-h, 0, h) });
                triangles.AddRange(new[] { 0, 2, 1, 0, 3, 2 });
            }
            else
            {
                // Every other shape becomes a straight prism with flat caps: four sides for Cube
                // and eight for Sphere, Capsule and Cylinder. Unity's primitives are a round
                // sphere, a capsule with hemispherical ends and a smooth cylinder.
                int sides = type == PrimitiveType.Cube ? 4 : 8;
                float half = type == PrimitiveType.Cube || type == PrimitiveType.Sphere ? 0.5f : 1f, radius = type == PrimitiveType.Cube ? 0.7071f : 0.5f;
                for (int i = 0; i < sides; i++)
                {
                    float a = (i + 0.5f) * 2f * Mathf.PI / sides;
                    vertices.Add(new Vector3(Mathf.Cos(a) * radius, -half, Mathf.Sin(a) * radius));
                    vertices.Add(new Vector3(Mathf.Cos(a) * radius, half, Mathf.Sin(a) * radius));
                }
                for (int i = 0; i < sides; i++)
                {
                    int a = i * 2, b = (i + 1) % sides * 2;
                    triangles.AddRange(new[] { a, a + 1, b + 1, a, b + 1, b });
                    if (i > 0 && i < sides - 1) triangles.AddRange(new[] { 0, b, a, 1, a + 1, b + 1 });
                }
            }
            var mesh = new Mesh { name = type.ToString(), vertices = vertices.ToArray(), triangles = triangles.ToArray() };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
