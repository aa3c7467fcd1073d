/*
 * Builds the visible meshes, colliders and an initially hidden fill hierarchy for a round
 * foot-press tub under a given root object, all on the "piece" layer. Build creates a "model"
 * child holding separate wood and metal renderers, then a "colliders" child and a "fill" child as
 * further siblings under the root. Meshes are assembled through MeshBuilder with UVs mapped into
 * regions of one shared texture atlas, and most sizes come from PressGeometry. DiscMesh and
 * ClusterSpots are public, so other code can reuse the pool disc and place up to ClusterSlots
 * grape clusters on the floor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Winemaking.Features.Press
{
// Geometry of the foot press: a round wooden tub with a plank floor, a step
// on one side, iron bands, and the fill shown while pressing.
internal static class PressModel
{
    /// <summary>
    /// BuildFill creates this many cluster children and ClusterSpots returns an array of this
    /// length, so the slot objects and the spots pair up by index.
    /// </summary>
    public const int ClusterSlots = 30;
    // Regions of the shared texture atlas.
    static readonly Rect HotTubWood = new Rect(0.02f, 0.22f, 0.32f, 0.75f);
    static readonly Rect BarrelMetal = new Rect(0.70f, 0.08f, 0.25f, 0.84f);
    /// <summary>
    /// Only the centre of this region is ever sampled, so the ring and disc that use it get a
    /// single flat dark tone.
    /// </summary>
    static readonly Rect BarrelDark = new Rect(0.545f, 0.1f, 0.07f, 0.8f);
    public static void Build(GameObject root, Material wood, Material metal)
    {
        // Every object created below gets this same layer value.
        int layer = LayerMask.NameToLayer("piece");
        GameObject model = new GameObject("model") { layer = layer };
        // Passing false keeps the child's local transform at identity, so all mesh coordinates are
        // in the root's local space.
        model.transform.SetParent(root.transform, false);
        // Two sub-objects so the wood and the iron can carry different shine.
        AddRenderer(model, "wood", WoodMesh(), wood, layer);
        AddRenderer(model, "metal", MetalMesh(), metal, layer);
        BuildColliders(root, layer);
        BuildFill(root, layer);
    }
    static void AddRenderer(GameObject parent, string name, Mesh mesh,
        Material mat, int layer)
    {
        GameObject go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
    }
    /// <summary>
    /// Angles are measured from +Z toward +X, so 0 gives (0,0,1) and π/2 gives (1,0,0), matching
    /// Unity's Y-axis Euler rotation used for the wall panels.
    /// </summary>
    static Vector3 Dir(float angle) =>
        new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
    // UVs inside the atlas region `r`.
    static Vector2 Uv(Rect r, float s, float t) =>
        new Vector2(r.xMin + s * r.width, r.yMin + t * r.height);
    // The tub: a ring of 40 slightly jittered staves, the plank floor, and
    // the step boxes.
    static Mesh WoodMesh()
    {
        MeshBuilder wood = new MeshBuilder();
        // A fixed seed makes the jitter, and so every press built, come out identical.
        System.Random jitter = new System.Random(20260923);
        for (int i = 0; i < PressGeometry.Staves; i++)
        {
            // Trimming 0.0035 rad off each end of a stave's arc leaves a small gap between
            // neighbours, which the side faces below close off.
            float a0 = i * Mathf.PI * 2f / PressGeometry.Staves + 0.0035f;
            float a1 = (i + 1) * Mathf.PI * 2f / PressGeometry.Staves - 0.0035f;
            // bow shifts the outer face by up to ±0.004 m, and the next line varies stave height
            // by up to ±0.006 m around RimY.
            float bow = (float)(jitter.NextDouble() - 0.5) * 0.008f;
            float height = PressGeometry.RimY + (float)(jitter.NextDouble() - 0.5) * 0.012f;
            Vector3 p0 = Dir(a0) * (PressGeometry.OuterR + bow);
            Vector3 p1 = Dir(a1) * (PressGeometry.OuterR + bow);
            Vector3 i0 = Dir(a0) * PressGeometry.InnerR;
            Vector3 i1 = Dir(a1) * PressGeometry.InnerR;
            Vector3 up = Vector3.up;
            Vector3 outward = Dir((a0 + a1) * 0.5f);
            // Which texture strip.
            float uu = (i * 7 % 4) * 0.25f;
            float ue = uu + 0.22f;
            Rect wr = HotTubWood;
            // Outside: full height around the whole circle.
            wood.QuadFacing(outward, p0, p0 + up * height, p1 + up * height, p1,
                Uv(wr, uu, 0f), Uv(wr, uu, height / 1.1f),
                Uv(wr, ue, height / 1.1f), Uv(wr, ue, 0f));
            // Inside: from 0.2 m up.
            float innerBottomY = 0.2f;
            // The inner face runs from ue back to uu so the texture is not mirrored relative to
            // the outside quad, whose corners go the other way round.
            wood.QuadFacing(-outward, i0 + up * innerBottomY, i0 + up * height,
                i1 + up * height, i1 + up * innerBottomY,
                Uv(wr, ue, innerBottomY / 1.1f), Uv(wr, ue, height / 1.1f),
                Uv(wr, uu, height / 1.1f), Uv(wr, uu, innerBottomY / 1.1f));
            // Rim.
            wood.QuadFacing(up, i0 + up * height, p0 + up * height,
                p1 + up * height, i1 + up * height,
                Uv(wr, uu, 0.9f), Uv(wr, uu, 0.97f), Uv(wr, ue, 0.97f), Uv(wr, ue, 0.9f));
            // The stave's two side faces.
            Vector3 tangent0 = Vector3.Cross(Vector3.up, Dir(a0));
            // Up × Dir(a0) points toward increasing angle, so the a0 end faces back along it and
            // the a1 end faces forward. The bottom edge slants from the inner wall at 0.2 m down
            // to the outer wall at 0.
            wood.QuadFacing(-tangent0, i0 + up * innerBottomY, p0, p0 + up * height,
                i0 + up * height, Uv(wr, uu, 0f), Uv(wr, uu + 0.03f, 0f),
                Uv(wr, uu + 0.03f, 0.9f), Uv(wr, uu, 0.9f));
            Vector3 tangent1 = Vector3.Cross(Vector3.up, Dir(a1));
            wood.QuadFacing(tangent1, i1 + up * innerBottomY, p1, p1 + up * height,
                i1 + up * height, Uv(wr, ue, 0f), Uv(wr, ue - 0.03f, 0f),
                Uv(wr, ue - 0.03f, 0.9f), Uv(wr, ue, 0.9f));
        }
        FloorPlanks(wood);
        // The step: three boxes plus the run-up inside the tub.
        Rect box = new Rect(HotTubWood.xMin, HotTubWood.yMin,
            HotTubWood.width * 0.9f, HotTubWood.height * 0.35f);
        for (int i = 0; i < 3; i++)
            wood.Box(PressGeometry.StepCenter(i), PressGeometry.StepSize(i),
                Quaternion.identity, box);
        wood.Box(PressGeometry.StepInsideCenter, PressGeometry.StepInsideSize,
            Quaternion.identity, box);
        return wood.Build("winemaking_press_wood");
    }
    // The floor the pressing happens on: nine planks across the tub, each
    // clipped to the 1.86 m circle.
    static void FloorPlanks(MeshBuilder b)
    {
        // The tub diameter is split evenly among the planks; seams are cut out of this width
        // below.
        const float PlankWidth = PressGeometry.FloorR * 2f / PressGeometry.FloorPlanks;    // 9 planks across the tub
        const float Y = PressGeometry.FloorY;    // floor height
        // v spans 0 to about 0.954 of the region's height as z runs across the full floor
        // diameter.
        float vScale = Mathf.Min(1f, 0.9538461f) / (PressGeometry.FloorR * 2f);
        // Skips degenerate triangles and keeps every one facing up.
        void Tri(Vector3 a, Vector3 s, Vector3 t, Vector2 ua, Vector2 us, Vector2 ut)
        {
            // Near-zero area occurs where a column edge meets the circle (z = 0, so its two
            // corners coincide). Otherwise the vertex order is swapped, with its UVs, so
            // Cross(s−a, t−a) points up.
            Vector3 normal = Vector3.Cross(s - a, t - a);
            if (normal.sqrMagnitude < 1e-10f) return;
            if (normal.y >= 0f) b.Triangle(a, s, t, ua, us, ut);
            else b.Triangle(a, t, s, ua, ut, us);
        }
        for (int i = 0; i < PressGeometry.FloorPlanks; i++)
        {
            const float Gap = PressGeometry.FloorSeam;
            // Inner plank edges are pulled in by the seam gap; the first plank's left edge and the
            // last plank's right edge stay exactly on ±FloorR.
            float x0 = -PressGeometry.FloorR + i * PlankWidth + (i > 0 ? Gap : 0f);
            float x1 = -PressGeometry.FloorR + (i + 1) * PlankWidth - (i < PressGeometry.FloorPlanks - 1 ? Gap : 0f);
            // i*3%4 cycles 0,3,2,1, so neighbouring planks take different texture strips.
            float u0 = (i * 3 % 4) * 0.25f;
            Vector2 At(float x, float z) => Uv(HotTubWood,
                u0 + (x - x0) / (x1 - x0) * 0.22f,
                (z + PressGeometry.FloorR) * vScale);
            // Each plank is a band of columns subdivided to follow the
            // circular rim.
            float a0 = Mathf.Asin(Mathf.Clamp(x0 / PressGeometry.FloorR, -1f, 1f));
            float a1 = Mathf.Asin(Mathf.Clamp(x1 / PressGeometry.FloorR, -1f, 1f));
            int cols = Mathf.Max(2, Mathf.CeilToInt((a1 - a0) * Mathf.Rad2Deg / 3f));
            for (int j = 0; j < cols; j++) // one column every 3 degrees
            {
                // The end columns use x0 and x1 directly, so the plank edges are exact and don't
                // drift through sin(asin(x)).
                float xA = j == 0 ? x0
                    : PressGeometry.FloorR * Mathf.Sin(Mathf.Lerp(a0, a1, j / (float)cols));
                float xB = j == cols - 1 ? x1
                    : PressGeometry.FloorR * Mathf.Sin(Mathf.Lerp(a0, a1, (j + 1) / (float)cols));
                // z is the half-chord of the circle at x. The Max keeps rounding from producing
                // the square root of a negative number. Each column is a trapezoid from −z to +z.
                float zA = Mathf.Sqrt(Mathf.Max(0f, PressGeometry.FloorR * PressGeometry.FloorR - xA * xA));
                float zB = Mathf.Sqrt(Mathf.Max(0f, PressGeometry.FloorR * PressGeometry.FloorR - xB * xB));
                Vector3 p00 = new Vector3(xA, Y, -zA), p01 = new Vector3(xA, Y, zA);
                Vector3 p11 = new Vector3(xB, Y, -zB), p10 = new Vector3(xB, Y, zB);
                Tri(p00, p01, p10, At(xA, -zA), At(xA, zA), At(xB, zB));
                Tri(p00, p10, p11, At(xA, -zA), At(xB, zB), At(xB, -zB));
            }
        }
    }
    static Mesh MetalMesh()
    {
        MeshBuilder m = new MeshBuilder();
        // Two iron bands around the outside of the tub.
        const float r = 1.964f;
        const float ledgeInnerR = 1.94f;
        Rect iron = BarrelMetal;
        // Each pair holds the bottom and top height of one band.
        foreach (float[] band in new float[][] { new[] { 0.13f, 0.22f }, new[] { 0.8f, 0.89f } })
        {
            for (int i = 0; i < 40; i++)
            {
                float a0 = i * Mathf.PI * 2f / 40f;
                float a1 = (i + 1) * Mathf.PI * 2f / 40f;
                Vector3 v0 = Dir(a0), v1 = Dir(a1);
                Vector3 outward = Dir((a0 + a1) * 0.5f);
                // Unlike the wood, s runs across the band's height and t along the circle,
                // stepping a quarter of the region every segment and repeating every 4 segments.
                float uu = (i % 4) * 0.25f;
                float ue = uu + 0.25f;
                m.QuadFacing(outward, v0 * r + Vector3.up * band[0],
                    v0 * r + Vector3.up * band[1], v1 * r + Vector3.up * band[1],
                    v1 * r + Vector3.up * band[0],
                    Uv(iron, 0f, uu), Uv(iron, 1f, uu),
                    Uv(iron, 1f, ue), Uv(iron, 0f, ue));
                // This is the top ledge, facing up at the band's upper height; the next quad is
                // the bottom ledge, facing down at its lower height.
                m.QuadFacing(Vector3.up, v0 * ledgeInnerR + Vector3.up * band[1],
                    v0 * r + Vector3.up * band[1], v1 * r + Vector3.up * band[1],
                    v1 * ledgeInnerR + Vector3.up * band[1],
                    Uv(iron, 0f, uu), Uv(iron, 0.1f, uu),
                    Uv(iron, 0.1f, ue), Uv(iron, 0f, ue));
                m.QuadFacing(Vector3.down, v0 * ledgeInnerR + Vector3.up * band[0],
                    v0 * r + Vector3.up * band[0], v1 * r + Vector3.up * band[0],
                    v1 * ledgeInnerR + Vector3.up * band[0],
                    Uv(iron, 0f, uu), Uv(iron, 0.1f, uu),
                    Uv(iron, 0.1f, ue), Uv(iron, 0f, ue));
            }
        }
        // A dark two-sided ring on the 1.875 m circle.
        float ringRadius = 1.875f, ringHeight = 1.035f;
        Vector2 plugUv = Uv(BarrelDark, 0.5f, 0.5f);
        for (int i = 0; i < 40; i++)
        {
            float a0 = i * Mathf.PI * 2f / 40f;
            float a1 = (i + 1) * Mathf.PI * 2f / 40f;
            Vector3 p0 = Dir(a0) * ringRadius, p1 = Dir(a1) * ringRadius;
            Vector3 outward = Dir((a0 + a1) * 0.5f);
            foreach (Vector3 side in new[] { outward, -outward }) // seen from inside too
                m.QuadFacing(side, p0, p0 + Vector3.up * ringHeight,
                    p1 + Vector3.up * ringHeight, p1, plugUv, plugUv, plugUv, plugUv);
        }
        // A dark upward-facing disc of 1.88 m radius, 0.23 m up.
        const float discY = 0.23f, discRadius = 1.88f;
        const int n = 48;
        Vector2 holeUv = Uv(BarrelDark, 0.5f, 0.5f);
        for (int i = 0; i < n; i++)
        {
            float a = i * Mathf.PI * 2f / n, b = (i + 1) * Mathf.PI * 2f / n;
            Vector3 q0 = Dir(a) * discRadius + Vector3.up * discY;
            Vector3 q1 = Dir(b) * discRadius + Vector3.up * discY;
            Vector3 center = Vector3.up * discY;
            // For consecutive angles, the cross product's y equals R²·sin(b−a), whose sign picks
            // the vertex order that gives an upward normal.
            if (Vector3.Dot(Vector3.Cross(q0 - center, q1 - center), Vector3.up) >= 0f)
                m.Triangle(center, q0, q1, holeUv, holeUv, holeUv);
            else
                m.Triangle(center, q1, q0, holeUv, holeUv, holeUv);
        }
        return m.Build("winemaking_press_metal");
    }
    // Colliders: a floor prism, 24 wall panels, the step boxes and the ramp
    // onto the step.
    static void BuildColliders(GameObject root, int layer)
    {
        GameObject col = new GameObject("colliders") { layer = layer };
        col.transform.SetParent(root.transform, false);
        // Floor prism.
        GameObject floor = new GameObject("floor") { layer = layer };
        floor.transform.SetParent(col.transform, false);
        MeshCollider mc = floor.AddComponent<MeshCollider>();
        // The floor is a solid convex 24-sided prism from y = 0 up to FloorY, as wide as the tub's
        // outside.
        mc.sharedMesh = PrismMesh(24, PressGeometry.OuterR, 0f, PressGeometry.FloorY);
        mc.convex = true;
        // Wall panels on the 1.875 m circle.
        const float r = 1.875f, chord = 0.54113936f;
        for (int i = 0; i < 24; i++)
        {
            // Panels are centred at 7.5°, 22.5° and so on in 15° steps. The Y rotation by the same
            // angle turns each box's local Z to point outward along Dir(angle).
            float angle = (i + 0.5f) * 360f / 24f;
            GameObject wall = new GameObject($"wall{i}") { layer = layer };
            wall.transform.SetParent(col.transform, false);
            wall.transform.localPosition = Dir(angle * Mathf.Deg2Rad) * r + Vector3.up * PressGeometry.RimY * 0.5f;
            wall.transform.localRotation = Quaternion.Euler(0f, angle, 0f);
            wall.AddComponent<BoxCollider>().size = new Vector3(chord, PressGeometry.RimY, 0.19000009f);
        }
        // The step.
        for (int i = 0; i < 3; i++)
            AddBox(col, $"step{i}", PressGeometry.StepCenter(i),
                PressGeometry.StepSize(i), layer);
        AddBox(col, "step_inside", PressGeometry.StepInsideCenter,
                PressGeometry.StepInsideSize, layer);
        // The ramp up onto the step.
        Vector3 rampFrom = new Vector3(0f, 0f, 3.95f), rampTo = new Vector3(0f, PressGeometry.RimY, PressGeometry.OuterR);
        Quaternion rot = Quaternion.LookRotation((rampTo - rampFrom).normalized, Vector3.up);
        GameObject ramp = new GameObject("stair_ramp") { layer = layer };
        ramp.transform.SetParent(col.transform, false);
        ramp.transform.localRotation = rot;
        ramp.transform.localPosition = (rampTo + rampFrom) * 0.5f
            - rot * Vector3.up * 0.05f; // top surface on the centerline
        // The box is 0.1 thick and as long as the slope plus 0.05 m.
        ramp.AddComponent<BoxCollider>().size = new Vector3(PressGeometry.StairWidth,
            0.1f, (rampTo - rampFrom).magnitude + 0.05f);
    }
    static void AddBox(GameObject parent, string name, Vector3 center, Vector3 size, int layer)
    {
        GameObject go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = center;
        go.AddComponent<BoxCollider>().size = size;
    }
    // A closed regular prism with `seg` sides and level top and bottom.
    static Mesh PrismMesh(int seg, float radius, float y0, float y1)
    {
        // Indices 0..seg−1 form the bottom ring and seg..2·seg−1 the top ring directly above.
        Vector3[] v = new Vector3[seg * 2];
        for (int i = 0; i < seg; i++)
        {
            Vector3 p = Dir(i * Mathf.PI * 2f / seg) * radius;
            v[i] = p + Vector3.up * y0;
            v[seg + i] = p + Vector3.up * y1;
        }
        List<int> t = new List<int>();
        for (int i = 0; i < seg; i++)
        {
            // j wraps to 0 so the last side joins back to the first.
            int j = (i + 1) % seg;
            t.AddRange(new[] { i, seg + i, seg + j, i, seg + j, j });
        }
        // Each cap is a fan of seg−2 triangles, 22 for the 24-sided floor. The top is anchored at
        // vertex seg and the bottom at vertex 0, and their index orders are reversed so the caps
        // face opposite ways.
        for (int i = 1; i < seg - 1; i++)
        {
            t.AddRange(new[] { seg, seg + i + 1, seg + i });
            t.AddRange(new[] { 0, i, i + 1 });
        }
        Mesh mesh = new Mesh { name = "winemaking_press_floor_collider",
            vertices = v, triangles = t.ToArray() };
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }
    // A flat disc facing up, UVs spanning the whole texture.
    public static Mesh DiscMesh(float radius, int seg)
    {
        MeshBuilder b = new MeshBuilder();
        for (int i = 0; i < seg; i++)
        {
            float a0 = i * Mathf.PI * 2f / seg, a1 = (i + 1) * Mathf.PI * 2f / seg;
            Vector3 p0 = Dir(a0) * radius, p1 = Dir(a1) * radius;
            // x and z in −radius..radius map to 0..1, so the point (radius, 0, 0) gets UV (1, 0.5)
            // and the centre gets (0.5, 0.5).
            Vector2 w0 = new Vector2(0.5f + p0.x / radius * 0.5f, 0.5f + p0.z / radius * 0.5f);
            Vector2 w1 = new Vector2(0.5f + p1.x / radius * 0.5f, 0.5f + p1.z / radius * 0.5f);
            if (Vector3.Dot(Vector3.Cross(p0, p1), Vector3.up) >= 0f)
                b.Triangle(Vector3.zero, p0, p1, new Vector2(0.5f, 0.5f), w0, w1);
            else
                b.Triangle(Vector3.zero, p1, p0, new Vector2(0.5f, 0.5f), w1, w0);
        }
        return b.Build("winemaking_press_disc");
    }
    static void BuildFill(GameObject root, int layer)
    {
        GameObject fill = new GameObject("fill") { layer = layer };
        fill.transform.SetParent(root.transform, false);
        // The fill is created inactive, so none of its children render until something activates
        // the "fill" object.
        fill.SetActive(false);
        // A 3.58 m pool, level.
        Mesh disc = DiscMesh(1.79f, 40);
        foreach (string part in new[] { "pulp", "juice" })
        {
            GameObject go = new GameObject(part) { layer = layer };
            go.transform.SetParent(fill.transform, false);
            // Both layers sit at floor height.
            go.transform.localPosition = Vector3.up * PressGeometry.FloorY;
            go.AddComponent<MeshFilter>().sharedMesh = disc;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
        }
        GameObject clusters = new GameObject("clusters") { layer = layer };
        clusters.transform.SetParent(fill.transform, false);
        for (int i = 0; i < ClusterSlots; i++)
        {
            GameObject go = new GameObject($"c{i}") { layer = layer };
            go.transform.SetParent(clusters.transform, false);
            // The cluster slots get a filter and renderer but no mesh or material.
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
        }
        GameObject vessel = new GameObject("vessel") { layer = layer };
        vessel.transform.SetParent(fill.transform, false);
        // vessel is only an empty anchor at VesselSpot.
        vessel.transform.localPosition = PressGeometry.VesselSpot;
    }
    // Deterministic spots over the floor for up to ClusterSlots clusters
    // (golden angle, sqrt radial spacing), skipping the step's run-up.
    public static Vector3[] ClusterSpots()
    {
        Vector3[] spots = new Vector3[ClusterSlots];
        const float Ring = 1.52f;
        // π(3 − √5) is the golden angle, about 2.40 rad, which spreads successive points without
        // lining them up.
        float turn = Mathf.PI * (3f - Mathf.Sqrt(5f));
        // n counts candidates and i counts accepted spots. If fewer than ClusterSlots pass the
        // filter within 200 candidates, the remaining entries stay at Vector3.zero.
        for (int i = 0, n = 0; i < ClusterSlots && n < 200; n++)
        {
            // The radius grows as √((n+0.5)/34) times 1.52, so n = 0 lands at about 0.18 m, and
            // from n = 34 on every candidate sits on the 1.52 m ring.
            float r = Ring * Mathf.Min(1f, Mathf.Sqrt((n + 0.5f) / 34f));
            float a = n * turn;
            Vector3 s = new Vector3(Mathf.Sin(a) * r, 0f, Mathf.Cos(a) * r);
            // Outside the step's run-up.
            if (s.z > PressGeometry.StepInsideCenter.z - 0.35f
                && Mathf.Abs(s.x) < 0.65f) continue;
            spots[i++] = s;
        }
        return spots;
    }
}
}
