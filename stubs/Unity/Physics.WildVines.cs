// Stand-in for UnityEngine's physics queries and layers: rays, sphere casts and box overlaps test
// the box colliders in the scene (active, enabled, on a layer of the mask; triggers unless told to
// ignore them), such as the ground and the pieces the host places; other collider shapes are not
// hit. Layers are the game's, by name.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public struct LayerMask
    {
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Default_small", "piece", "piece_nonsolid", "terrain", "static_solid", "vehicle", "character", "item",
        };

        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(Names, name);

        public static int GetMask(params string[] names) =>
            names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public static partial class Physics
    {
        /// <summary>Transforms are always current here.</summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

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
