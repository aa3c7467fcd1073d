using System.Collections.Generic;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace Winemaking.Features.Press;

/// <summary>
/// Plain vertex factory: quads, triangles and boxes with flat normals, built into a mesh.
/// </summary>
internal sealed class MeshBuilder {

    private readonly List<Vector3> _v = [];
    private readonly List<Vector3> _n = [];
    private readonly List<Vector2> _uv = [];
    private readonly List<int> _t = [];

    /// <summary>
    /// A quad of two triangles sharing one flat normal.
    /// </summary>
    public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
            Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud) {
        // Flat normals, so edges stay hard instead of interpolating across the quad.
        Vector3 n = Vector3.Cross(b - a, c - a).normalized;
        // A degenerate a-b-c still gets a normal from the triangle a-c-d.
        if (n == Vector3.zero) n = Vector3.Cross(c - a, d - a).normalized;
        int i = _v.Count;
        _v.Add(a); _v.Add(b); _v.Add(c); _v.Add(d);
        _n.Add(n); _n.Add(n); _n.Add(n); _n.Add(n);
        _uv.Add(ua); _uv.Add(ub); _uv.Add(uc); _uv.Add(ud);
        _t.Add(i); _t.Add(i + 1); _t.Add(i + 2);
        _t.Add(i); _t.Add(i + 2); _t.Add(i + 3);
    }

    /// <summary>
    /// A quad wound to face <paramref name="outward"/> — for meshes that are only
    /// ever seen from outside.
    /// </summary>
    public void QuadFacing(Vector3 outward, Vector3 a, Vector3 b, Vector3 c, Vector3 d,
            Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud) {
        // A non-negative dot with the winding normal keeps a-b-c-d; otherwise the order is
        // reversed, which flips the winding and the normal.
        if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) >= 0f) {
            Quad(a, b, c, d, ua, ub, uc, ud);
        } else {
            Quad(d, c, b, a, ud, uc, ub, ua);
        }
    }

    /// <summary>
    /// One triangle with a flat normal of its own.
    /// </summary>
    public void Triangle(Vector3 a, Vector3 b, Vector3 c, Vector2 ua, Vector2 ub, Vector2 uc) {
        Vector3 n = Vector3.Cross(b - a, c - a).normalized;
        int i = _v.Count;
        _v.Add(a); _v.Add(b); _v.Add(c);
        _n.Add(n); _n.Add(n); _n.Add(n);
        _uv.Add(ua); _uv.Add(ub); _uv.Add(uc);
        _t.Add(i); _t.Add(i + 1); _t.Add(i + 2);
    }

    /// <summary>
    /// The six faces each get the full uvRect; P maps the corner signs ±1 through half-size,
    /// rotation and centre, so a size of (2,2,2) spans ±1 around the centre.
    /// </summary>
    public void Box(Vector3 center, Vector3 size, Quaternion rot, Rect uvRect) {
        Vector3 h = size * 0.5f;
        Vector3 P(float x, float y, float z) =>
            center + rot * new Vector3(x * h.x, y * h.y, z * h.z);
        Vector2 U(float s, float t) =>
            new(uvRect.xMin + s * uvRect.width, uvRect.yMin + t * uvRect.height);

        Quad(P(-1, 1, -1), P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), U(0, 0), U(0, 1), U(1, 1), U(1, 0));
        Quad(P(-1, -1, 1), P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), U(0, 0), U(0, 1), U(1, 1), U(1, 0));
        Quad(P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), P(-1, -1, 1), U(0, 0), U(0, 1), U(1, 1), U(1, 0));
        Quad(P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1), P(1, -1, -1), U(0, 0), U(0, 1), U(1, 1), U(1, 0));
        Quad(P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), P(1, -1, 1), U(0, 0), U(0, 1), U(1, 1), U(1, 0));
        Quad(P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), P(-1, -1, -1), U(0, 0), U(0, 1), U(1, 1), U(1, 0));
    }

    public Mesh Build(string name) {
        var m = new Mesh { name = name };
        // Above 65000 vertices, 16-bit indexes could not address every vertex, so 32-bit is used
        // instead.
        if (_v.Count > 65000) m.indexFormat = Rendering.IndexFormat.UInt32;
        m.SetVertices(_v);
        m.SetNormals(_n);
        m.SetUVs(0, _uv);
        m.SetTriangles(_t, 0);
        m.RecalculateBounds();
        // Tangents need the normals and UVs already set, so this comes last.
        m.RecalculateTangents();
        return m;
    }
}
