// Stand-in for Unity's physics queries (plain: colliders are tested by their world bounds; no simulation).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Physics
    {
        internal static readonly List<Collider> s_colliders = new List<Collider>();
        private static readonly HashSet<(Collider, Collider)> s_ignored = new HashSet<(Collider, Collider)>();
        public const int AllLayers = -1;
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        private static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction qti) => s_colliders.ToArray().Where(c =>
            c && c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0
            && (!c.isTrigger || qti == QueryTriggerInteraction.Collide || qti == QueryTriggerInteraction.UseGlobal && queriesHitTriggers));

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        /// <summary>
        /// Each collider is tested as its axis-aligned world box, grown by the radius on every
        /// side, rather than by its real shape as in Unity. A collider whose grown box already
        /// holds the origin is skipped, so a sphere cast never reports the zero-distance starting
        /// overlaps that Unity's SphereCastAll returns.
        /// </summary>
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction qti)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            var dir = direction.normalized;
            foreach (var c in Live(layerMask, qti))
            {
                var b = c.bounds;
                b.Expand(radius * 2f);
                if (b.Contains(origin) || !Slab(b, origin, dir, out float distance, out Vector3 normal) || distance > maxDistance) continue;
                hits.Add(new RaycastHit { m_Point = origin + dir * distance - normal * radius, m_Normal = normal, m_Distance = distance, m_Collider = c });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static bool Slab(Bounds b, Vector3 o, Vector3 d, out float distance, out Vector3 normal)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            normal = Vector3.zero;
            Vector3 min = b.min, max = b.max;
            for (int axis = 0; axis < 3; axis++)
            {
                float origin = o[axis], dir = d[axis];
                if (Mathf.Abs(dir) < 1e-9f)
                {
                    if (origin < min[axis] || origin > max[axis]) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (min[axis] - origin) / dir, t2 = (max[axis] - origin) / dir;
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > tmin)
                {
                    tmin = t1;
                    normal = Vector3.zero;
                    normal[axis] = sign;
                }
                tmax = Mathf.Min(tmax, t2);
            }
            distance = tmin;
            return tmin <= tmax && tmin >= 0f;
        }

        /// <summary>
        /// Overlap is checked against each collider's axis-aligned world box, not its real shape as
        /// in Unity. A sphere near a box corner can therefore count as overlapping here when Unity
        /// would report no overlap.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Live(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        /// <summary>
        /// This only records the ordered pair, so (a, b) and (b, a) are separate entries, and no
        /// query here ever reads the set. Unity instead makes the two colliders ignore contacts
        /// with each other.
        /// </summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) s_ignored.Add((collider1, collider2));
            else s_ignored.Remove((collider1, collider2));
        }

        private static int Fill<T>(IList<T> found, T[] results)
        {
            int n = Mathf.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
    }

    public class Collision
    {
        public Collision(Collider collider) => this.collider = collider;
        public Collider collider { get; }
    }

    public class Collider : Component
    {
        private bool m_enabledCollider = true;
        public bool enabled { get => m_enabledCollider; set => m_enabledCollider = value; }
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        /// <summary>
        /// This clamps the point to the world bounds box, unlike Unity, which returns the nearest
        /// point on the collider's actual shape.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        internal Bounds LocalBox(Vector3 center, Vector3 size)
        {
            var m = transform.localToWorldMatrix;
            var e = size * 0.5f;
            var result = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                result.Encapsulate(m.MultiplyPoint3x4(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return result;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => LocalBox(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public override Bounds bounds => LocalBox(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        public override Bounds bounds
        {
            get
            {
                var size = Vector3.one * radius * 2f;
                size[direction] = Mathf.Max(height, radius * 2f);
                return LocalBox(center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds => sharedMesh ? LocalBox(sharedMesh.bounds.center, sharedMesh.bounds.size) : base.bounds;
    }

    public class Rigidbody : Component { }

    public struct LayerMask
    {
        private static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            // Layer names come from this fixed table instead of from the project's layer settings,
            // which Unity reads.
            var table = new (int, string)[]
            {
                (0, "Default"), (1, "TransparentFX"), (2, "Ignore Raycast"), (4, "Water"), (5, "UI"), (8, "Hidden"), (9, "character"),
                (10, "piece"), (11, "terrain"), (12, "item"), (13, "ghost"), (14, "character_trigger"), (15, "static_solid"),
                (16, "piece_nonsolid"), (17, "character_net"), (18, "character_ghost"), (19, "hitbox"), (20, "pathblocker"),
                (21, "effect"), (22, "vehicle"), (23, "smoke"), (24, "viewblock"), (25, "WaterVolume"), (26, "character_noenv"),
                (27, "blocker"), (28, "Distant_lod"), (29, "skybox"), (30, "weapon"), (31, "projectile")
            };
            foreach (var (layer, name) in table) s_names[layer] = name;
        }
        public static int NameToLayer(string layerName) => System.Array.IndexOf(s_names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
