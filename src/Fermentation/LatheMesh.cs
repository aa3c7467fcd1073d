using System.Collections.Generic;
using UnityEngine;

namespace Winemaking.Features.Fermentation
{
    /// <summary>A mesh turned on a lathe: a profile of (radius, height) points swept around the Y axis.</summary>
    internal static class LatheMesh
    {
        /// <summary>
        /// Each profile point becomes a ring of <paramref name="segments"/> vertices (plus a seam
        /// copy for the texture); consecutive rings are joined by quads. A cap closes the first or
        /// the last ring with a fan around the axis.
        /// </summary>
        public static Mesh Build(string name, List<Vector2> profile, int segments, bool capStart, bool capEnd)
        {
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            int ring = segments + 1;
            for (int p = 0; p < profile.Count; p++)
            {
                for (int s = 0; s <= segments; s++)
                {
                    float a = s * Mathf.PI * 2f / segments;
                    v.Add(new Vector3(Mathf.Cos(a) * profile[p].x, profile[p].y, Mathf.Sin(a) * profile[p].x));
                    uv.Add(new Vector2((float)s / segments, profile.Count > 1 ? (float)p / (profile.Count - 1) : 0f));
                }
            }
            // The sides, wound to face outward.
            for (int p = 0; p + 1 < profile.Count; p++)
            {
                for (int s = 0; s < segments; s++)
                {
                    int a = p * ring + s, b = a + 1, c = a + ring, d = c + 1;
                    t.Add(a); t.Add(c); t.Add(b);
                    t.Add(b); t.Add(c); t.Add(d);
                }
            }
            if (capStart) Cap(v, uv, t, profile[0], 0, ring, segments, false);
            if (capEnd) Cap(v, uv, t, profile[profile.Count - 1], (profile.Count - 1) * ring, ring, segments, true);

            var mesh = new Mesh { name = name };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>A fan from the axis at the ring's height; the top faces up, the bottom down.</summary>
        private static void Cap(List<Vector3> v, List<Vector2> uv, List<int> t, Vector2 point, int first, int ring, int segments, bool up)
        {
            int center = v.Count;
            v.Add(new Vector3(0f, point.y, 0f));
            uv.Add(new Vector2(0.5f, up ? 1f : 0f));
            for (int s = 0; s < segments; s++)
            {
                int a = first + s, b = a + 1;
                if (up) { t.Add(center); t.Add(b); t.Add(a); }
                else { t.Add(center); t.Add(a); t.Add(b); }
            }
        }
    }
}
