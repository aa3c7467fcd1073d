// Stand-in for UnityEngine's layers (LayerMask, the game's layer names) and physics queries:
// rays and capsule overlaps test the enabled colliders of the live objects the host has placed,
// each by its world box; sphere casts and box overlaps test the box colliders as oriented boxes;
// nothing else is there to hit.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Approximates Unity's physics queries with boxes. Raycasts into arrays and capsule overlaps
    /// test each collider's world-axis bounding box, so spheres, capsules and rotated colliders can
    /// be hit where Unity would miss them. Sphere casts, plain raycasts and box overlaps see only
    /// box colliders. Every query walks all placed objects on each call, and transforms count as
    /// current without syncing.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct LayerMask
    {
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece",
            "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost",
            "hitbox", "character_noenv", "smoke", "vehicle", "viewblock", "Default_small", "WaterVolume", "weapon",
            "blocker", "pathblocker", "player", "", "", "",
        };

        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int mask) => new() { m_Mask = mask };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
                if (NameToLayer(n) is var l and >= 0) mask |= 1 << l;
            return mask;
        }
    }

    public static partial class Physics
    {
        /// <summary>Enabled colliders of live objects in the mask, with their world boxes.</summary>
        private static IEnumerable<(Collider c, Bounds b)> Colliders(int layerMask, QueryTriggerInteraction triggers) =>
            GameObject.All.Where(g => g.activeInHierarchy && (layerMask & (1 << g.layer)) != 0)
                .SelectMany(g => g.GetComponents<Collider>())
                .Where(c => c.enabled && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore))
                .Select(c => (c, WorldBounds(c)));

        /// <summary>The collider's shape in its transform, as a world-axis box.</summary>
        private static Bounds WorldBounds(Collider c)
        {
            Vector3 center, size;
            switch (c)
            {
                case BoxCollider box: center = box.center; size = box.size; break;
                case SphereCollider s: center = s.center; size = Vector3.one * (2f * s.radius); break;
                case CapsuleCollider cap:
                    center = cap.center;
                    size = Vector3.one * (2f * cap.radius);
                    size[cap.direction] = Mathf.Max(cap.height, 2f * cap.radius);
                    break;
                case MeshCollider m when m.sharedMesh != null: center = m.sharedMesh.bounds.center; size = m.sharedMesh.bounds.size; break;
                default: center = Vector3.zero; size = Vector3.one; break;
            }
            Vector3 h = size * 0.5f;
            var b = new Bounds(c.transform.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(c.transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
            return b;
        }

        /// <summary>Where the ray enters the box (slab test), with the face's normal.</summary>
        private static bool Enter(Bounds b, Vector3 origin, Vector3 dir, float max, out float dist, out Vector3 normal)
        {
            float tMin = 0f, tMax = max;
            normal = -dir;
            for (int a = 0; a < 3; a++)
            {
                if (Mathf.Abs(dir[a]) < 1e-8f)
                {
                    if (origin[a] < b.min[a] || origin[a] > b.max[a]) { dist = 0f; return false; }
                    continue;
                }
                float t1 = (b.min[a] - origin[a]) / dir[a], t2 = (b.max[a] - origin[a]) / dir[a];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tMin) { tMin = t1; normal = Vector3.zero; normal[a] = -Mathf.Sign(dir[a]); }
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax) { dist = 0f; return false; }
            }
            dist = tMin;
            return true;
        }

        /// <summary>
        /// The default mask of -1 includes the Ignore Raycast layer, unlike Unity's raycast
        /// default, which leaves that layer out.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized;
            int n = 0;
            foreach (var (c, b) in Colliders(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                // A ray that starts inside a box is reported as a hit at distance 0 here, whereas
                // Unity's raycasts do not report a collider that contains the origin.
                if (Enter(b, origin, dir, maxDistance, out float d, out Vector3 normal))
                    results[n++] = new RaycastHit { point = origin + dir * d, normal = normal, distance = d, collider = c };
            }
            return n;
        }

        /// <summary>
        /// Routed through SphereCast with radius 0, so only box colliders can be hit, unlike Unity,
        /// where a raycast meets colliders of every type.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>Colliders within radius of the segment point0–point1 (a capsule).</summary>
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (var (c, b) in Colliders(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                for (int i = 0; i <= 16; i++)
                {
                    Vector3 p = Vector3.Lerp(point0, point1, i / 16f);
                    if (Vector3.Distance(b.ClosestPoint(p), p) > radius) continue;
                    results[n++] = c;
                    break;
                }
            }
            return n;
        }
    

        /// <summary>Transforms are always current here.</summary>
        public static void SyncTransforms() { }

        /// <summary>The nearest box the sphere meets on its way (boxes widened by the radius); one the
        /// cast starts inside is not hit, as in Unity.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            hitInfo.distance = float.MaxValue;
            Vector3 dir = direction.normalized;
            foreach (BoxCollider box in Boxes(layerMask, queryTriggerInteraction))
            {
                Transform t = box.transform;
                Vector3 o = t.InverseTransformPoint(origin), d = t.InverseTransformVector(dir), s = t.lossyScale;
                float enter = float.MinValue, exit = float.MaxValue;
                int axis = -1;
                for (int a = 0; a < 3 && enter <= exit; a++)
                {
                    float h = box.size[a] / 2f + radius / Mathf.Max(1e-6f, Mathf.Abs(s[a]));
                    float lo = box.center[a] - h - o[a], hi = box.center[a] + h - o[a];
                    if (Mathf.Abs(d[a]) < 1e-9f) { if (lo > 0f || hi < 0f) exit = float.MinValue; continue; }
                    float t1 = Mathf.Min(lo / d[a], hi / d[a]), t2 = Mathf.Max(lo / d[a], hi / d[a]);
                    if (t1 > enter) { enter = t1; axis = a; }
                    exit = Mathf.Min(exit, t2);
                }
                if (axis < 0 || enter > exit || enter < 0f || enter > maxDistance || enter >= hitInfo.distance) continue;
                var local = Vector3.zero;
                local[axis] = -Mathf.Sign(d[axis]);
                Vector3 normal = t.TransformDirection(local).normalized;
                hitInfo = new RaycastHit { point = origin + dir * enter - normal * radius, normal = normal, distance = enter, collider = box };
            }
            return hitInfo.collider != null;
        }

        /// <summary>The boxes that overlap an oriented box (separating axis test).</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3[] query = Corners(p => center + orientation * p, Vector3.zero, halfExtents * 2f);
            Vector3[] qAxes = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            var result = new List<Collider>();
            foreach (BoxCollider box in Boxes(layerMask, queryTriggerInteraction))
            {
                Transform t = box.transform;
                Vector3[] corners = Corners(t.TransformPoint, box.center, box.size);
                Vector3[] bAxes = { t.right, t.up, t.forward };
                IEnumerable<Vector3> axes = qAxes.Concat(bAxes).Concat(qAxes.SelectMany(a => bAxes.Select(b => Vector3.Cross(a, b))));
                if (axes.All(a => a.sqrMagnitude < 1e-8f || Overlaps(query, corners, a))) result.Add(box);
            }
            return result.ToArray();
        }

        private static IEnumerable<BoxCollider> Boxes(int mask, QueryTriggerInteraction q) =>
            GameObject.All.ToArray()
                .Where(g => (mask & 1 << g.layer) != 0 && g.components.Any(c => c is BoxCollider) && g.activeInHierarchy)
                .SelectMany(g => g.GetComponents<BoxCollider>())
                .Where(b => b.enabled && !(b.isTrigger && q == QueryTriggerInteraction.Ignore));

        private static Vector3[] Corners(Func<Vector3, Vector3> toWorld, Vector3 center, Vector3 size) =>
            Enumerable.Range(0, 8).Select(i => toWorld(center + Vector3.Scale(size / 2f,
                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)))).ToArray();

        private static bool Overlaps(Vector3[] a, Vector3[] b, Vector3 axis) =>
            a.Max(p => Vector3.Dot(p, axis)) >= b.Min(p => Vector3.Dot(p, axis)) &&
            b.Max(p => Vector3.Dot(p, axis)) >= a.Min(p => Vector3.Dot(p, axis));
    }
}
