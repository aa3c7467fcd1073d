using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Winemaking.Core;

/// Vine visuals built from the vanilla vines' own parts.
///
/// Leaves are VineGreen's own default foliage, copied as a visual, with the
/// leaf tint on top. Bunches are VineAsh's own clusters, tinted to the wine.
/// Stakes, rails and trunks reuse the wood of the vanilla wall stake.
internal static class VineKit {
    /// <summary>
    /// The templates are cached Transforms inside vanilla prefabs; they are read, never modified.
    /// </summary>
    static GameObject _vine;
    static Transform _bunchTemplate, _stakeTemplate, _railTemplate, _saplingTemplate;

    /// <summary>
    /// Looked up lazily on first use, so the vanilla prefabs must already be in Jötunn's cache by
    /// then; if the lookup finds nothing, the next access tries again.
    /// </summary>
    static GameObject Vine => _vine != null ? _vine : _vine = Prefab("VineGreen");
    static Transform BunchTemplate => _bunchTemplate != null ? _bunchTemplate
        : _bunchTemplate = Prefab("VineAsh").transform.Find("Berries/attach");
    static Transform StakeTemplate => _stakeTemplate != null ? _stakeTemplate
        : _stakeTemplate = Prefab("stake_wall").transform.Find("New/high/Stake");
    static Transform RailTemplate => _railTemplate != null ? _railTemplate
        : _railTemplate = Prefab("stake_wall").transform.Find("New/high/top_support");
    static Transform SaplingTemplate => _saplingTemplate != null ? _saplingTemplate
        : _saplingTemplate = Prefab("VineGreen_sapling").transform.Find("healthy");

    /// One part of a vanilla vine's foliage, as the vine itself defines it.
    /// The renderers live under the graph: Vine{part}/default.
    public enum LeafPart { Full, Top, Bottom, Left, Right }

    static readonly Dictionary<string, Material> LeafMaterials = new();

    /// Leaves copied from the vine's own foliage, tinted to the variety.
    public static GameObject AddLeaves(Transform parent, GrapeVariety v,
        LeafPart part, Vector3 position, Quaternion rotation, float scale = 1f) {
        // The part name must match the vine's own child names, e.g. LeafPart.Top finds
        // "VineTop/default".
        var src = Vine.transform.Find($"Vine{part}/default");
        var leaves = CopyVisual(src, Vine.transform, parent, $"leaves_{part}",
            position, rotation, scale);
        // Every submesh gets the same tinted material, whatever the vanilla renderer had per slot.
        var material = LeafMaterial(v, src.GetComponent<MeshRenderer>().sharedMaterial);
        var materials = leaves.GetComponent<MeshRenderer>().sharedMaterials;
        for (int i = 0; i < materials.Length; i++) materials[i] = material;
        leaves.GetComponent<MeshRenderer>().sharedMaterials = materials;
        return leaves;
    }

    /// Vanilla bunches at the given points, tilted by `tilt` degrees against
    /// the outward direction and turned a little from one bunch to the next.
    public static GameObject AddBunches(Transform parent, GrapeVariety v,
        IEnumerable<Vector3> points, Vector3 outward,
        float scale = 0.6f, float tilt = 15f) {
        var group = new GameObject("bunches");
        group.transform.SetParent(parent, false);
        // Only the horizontal part of outward counts; an outward straight up or down normalizes to
        // zero and leaves no direction.
        outward.y = 0f;
        outward.Normalize();
        // Yaw faces the bunch across the outward direction: outward along +z gives 0 + 90 = 90
        // degrees.
        float yaw = Mathf.Atan2(outward.x, outward.z) * Mathf.Rad2Deg + 90f;
        // Tilts the hanging axis away from straight down: with tilt 15, down gets outward *
        // tan(15°) ≈ 0.27 added, a 15 degree lean.
        var base_tilt = Quaternion.FromToRotation(Vector3.down,
            (Vector3.down - outward * Mathf.Tan(tilt * Mathf.Deg2Rad)));
        var material = Visuals.BerryMaterial(v,
            BunchTemplate.GetComponent<MeshRenderer>().sharedMaterial);
        int i = 0;
        foreach (var point in points) {
            var graph = new GameObject($"bunch{i}");
            graph.transform.SetParent(group.transform, false);
            graph.transform.localPosition = point;
            // Neighbouring bunches turn by -12, 0, +12 degrees in a cycle of three, so a row does
            // not look stamped.
            graph.transform.localRotation = base_tilt
                * Quaternion.Euler(0f, yaw + (i % 3 - 1) * 12f, 0f)
                * BunchTemplate.localRotation;
            graph.transform.localScale = Vector3.one * scale;
            graph.AddComponent<MeshFilter>().sharedMesh =
                BunchTemplate.GetComponent<MeshFilter>().sharedMesh;
            graph.AddComponent<MeshRenderer>().sharedMaterial = material;
            i++;
        }
        return group;
    }

    /// One wood stake of the vanilla wall stake, standing and scaled to size.
    public static GameObject AddStake(Transform parent, Vector3 position,
        float height, float thickness = 0.45f)
        => AddBeam(parent, "stake", StakeTemplate, position, position + Vector3.up * height, thickness);

    /// A support rail of the trellis between two points.
    /// The rail knows its own long direction from its mesh: whatever
    /// axis its bounds are longest along, it lands on the segment.
    public static GameObject AddRail(Transform parent, Vector3 a, Vector3 b,
        float thickness = 0.8f)
        => AddBeam(parent, "rail", RailTemplate, a, b, thickness);

    /// A trunk of rail segments in bark material running through the path
    /// points, thinning toward the end.
    public static GameObject AddTrunk(Transform parent, IList<Vector3> points,
        float thickness = 0.3f, float endThickness = -1f) {
        var group = new GameObject("trunk");
        group.transform.SetParent(parent, false);
        var bark = new[] { BarkMaterial };
        // Without a positive endThickness the trunk ends at 70% of its start, e.g. 0.3 thins to
        // 0.21.
        float end = endThickness > 0 ? endThickness : thickness * 0.7f;
        for (int i = 0; i + 1 < points.Count; i++) {
            // Overlap the joints a little so the trunk looks whole.
            var dir = (points[i + 1] - points[i]).normalized * 0.03f;
            // t runs from 0 on the first segment to 1 on the last: 4 points give segments at t =
            // 0, 0.5, 1.
            float t = points.Count > 2 ? (float)i / (points.Count - 2) : 0f;
            AddBeam(group.transform, $"seg{i}", RailTemplate,
                points[i] - dir, points[i + 1] + dir,
                Mathf.Lerp(thickness, end, t)).GetComponent<MeshRenderer>().sharedMaterials = bark;
        }
        return group;
    }

    static Material _bark;
    /// <summary>
    /// Shared by every trunk; created once from the rail's material with a bark-brown tint.
    /// </summary>
    public static Material BarkMaterial => _bark != null ? _bark
        : _bark = Visuals.Tinted(
            RailTemplate.GetComponent<MeshRenderer>().sharedMaterial,
            new Color(0.5f, 0.38f, 0.28f), "winemaking_vine_bark");

    /// A sapling while the vine is young: the vanilla sapling's healthy
    /// graph, tinted to the variety's leaves.
    public static GameObject AddSapling(Transform parent, GrapeVariety v,
        Vector3 position, float scale = 0.6f) {
        var sapling = CopyVisual(SaplingTemplate, SaplingTemplate.parent, parent,
            "sapling", position, Quaternion.identity, scale);
        sapling.GetComponent<MeshRenderer>().sharedMaterial = LeafMaterial(v,
            SaplingTemplate.GetComponent<MeshRenderer>().sharedMaterial);
        return sapling;
    }

    /// Distinct materials keep the vine's light settings and swap only the
    /// tint, cached per variety and vanilla material.
    public static Material LeafMaterial(GrapeVariety v, Material vanilla) {
        // Keyed by variety and vanilla material name, so leaves and sapling of one variety keep
        // separate materials when their vanilla ones differ.
        string key = $"{v.Id}/{vanilla.name}";
        if (!LeafMaterials.TryGetValue(key, out var m))
            LeafMaterials[key] = m = Visuals.Tinted(vanilla, v.LeafTint,
                "winemaking_leaves_" + v.Id);
        return m;
    }

    static GameObject CopyVisual(Transform src, Transform srcRoot, Transform parent,
        string name, Vector3 position, Quaternion rotation, float scale) {
        var visual = Visual(parent, name, src.GetComponent<MeshFilter>().sharedMesh,
            src.GetComponent<MeshRenderer>().sharedMaterials);
        // The part's pose is taken relative to its prefab root, then placed and scaled from the
        // given position, so parts keep their arrangement within the vine.
        var localPosition = srcRoot.InverseTransformPoint(src.position);
        var localRotation = Quaternion.Inverse(srcRoot.rotation) * src.rotation;
        visual.transform.localPosition = position + rotation * (localPosition * scale);
        visual.transform.localRotation = rotation * localRotation;
        // lossyScale folds in the prefab's parent scales, which the new object, parented without
        // them, would otherwise lose.
        visual.transform.localScale = src.lossyScale * scale;
        return visual;
    }

    static GameObject Visual(Transform parent, string name, Mesh mesh, Material[] materials) {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterials = materials;
        return go;
    }

    /// A beam shaped like a template's part: its mesh is stretched along its
    /// longest axis between the two points. The vanilla mesh is shared by
    /// every copy and never mutated.
    static GameObject AddBeam(Transform parent, string name, Transform template,
        Vector3 from, Vector3 to, float thickness) {
        var mesh = template.GetComponent<MeshFilter>().sharedMesh;
        var bounds = mesh.bounds;
        var size = bounds.size;
        // The longest bounds axis is the stretch axis; ties go to x first, then y.
        int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
        var stretch = Vector3.up;
        if (axis == 0) stretch = Vector3.right;
        else if (axis == 2) stretch = Vector3.forward;
        var segment = to - from;
        var scale = Vector3.one * thickness;
        // Only that axis stretches to the segment length; the other two take the thickness as a
        // plain scale factor.
        scale[axis] = segment.magnitude / size[axis];
        var rotation = Quaternion.FromToRotation(stretch, segment.normalized);
        var go = Visual(parent, name, mesh,
            template.GetComponent<MeshRenderer>().sharedMaterials);
        go.transform.localRotation = rotation;
        go.transform.localScale = scale;
        // The mesh's bounds centre is offset so the stretched beam is centred between the two
        // points, not at its pivot.
        go.transform.localPosition = (from + to) * 0.5f
            - rotation * Vector3.Scale(bounds.center, scale);
        return go;
    }

    static GameObject Prefab(string name) {
        var prefab = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(name);
        // Logged but returned as null; callers then fail on the null.
        if (prefab == null)
            WinemakingPlugin.Log.LogError(
                $"VineKit: vanilla prefab {name} not found");
        return prefab;
    }
}
