/*
 * Builds and switches the three visual variants of a vine prefab. Build adds one child root for
 * plant models and one for grape bunches, each holding one child per style named after that style.
 * It assembles each variant from VineKit stakes, rails, trunks, leaves, bunches and a box
 * collider, and leaves only the trellis variant active. Apply later activates the children whose
 * name matches a given style under both roots, relying on the names Build assigns.
 */
using System.Collections.Generic;
using UnityEngine;
using Winemaking.Core;
using static Winemaking.Core.VineKit;

namespace Winemaking.Features.WildVines;

internal static class VineModels
{
    /// <summary>
    /// Child names that Build creates and Apply looks up.
    /// </summary>
    public const string StylesRoot = "styles";
    public const string BunchesRoot = "bunches";

    public static void Build(GameObject prefab, GrapeVariety v)
    {
        var stylesRoot = new GameObject(StylesRoot);
        stylesRoot.transform.SetParent(prefab.transform, false);
        var bunchesRoot = new GameObject(BunchesRoot);
        bunchesRoot.transform.SetParent(prefab.transform, false);

        // A style's model and fruit share the style name, so Apply can switch both sets together.
        foreach (VineStyle style in new[] { VineStyle.Trellis, VineStyle.Fence, VineStyle.Wall })
        {
            var m = new GameObject(style.ToString());
            m.transform.SetParent(stylesRoot.transform, false);
            var fruit = new GameObject(style.ToString());
            fruit.transform.SetParent(bunchesRoot.transform, false);

            switch (style)
            {
                case VineStyle.Trellis: BuildTrellis(m.transform, fruit.transform, v); break;
                case VineStyle.Fence: BuildFence(m.transform, fruit.transform, v); break;
                case VineStyle.Wall: BuildWall(m.transform, fruit.transform, v); break;
            }

            // Trellis is the variant shown by default.
            bool on = style == VineStyle.Trellis;
            m.SetActive(on);
            fruit.SetActive(on);
        }
    }

    public static void Apply(Transform root, VineStyle style)
    {
        foreach (string name in new[] { StylesRoot, BunchesRoot })
        {
            var set = root.Find(name);
            // A root missing from the hierarchy is skipped rather than treated as an error.
            if (set == null) continue;
            foreach (Transform child in set)
            {
                // Only the child named after the style stays active, and SetActive is called only
                // when the state changes.
                bool on = child.name == style.ToString();
                if (child.gameObject.activeSelf != on) child.gameObject.SetActive(on);
            }
        }
    }

    /// <summary>
    /// Quarter turn about the vertical axis, used as the base orientation for leaf clusters; each
    /// style's second cluster is turned a further half turn.
    /// </summary>
    private static readonly Quaternion Face = Quaternion.Euler(0f, 90f, 0f);

    private static void BuildTrellis(Transform m, Transform fruit, GrapeVariety v)
    {
        // Two stakes at x = ±0.95, with an upper and a lower rail reaching slightly past them.
        AddStake(m, new Vector3(-0.95f, 0f, -0.12f), 1.85f, 0.30f);
        AddStake(m, new Vector3(0.95f, 0f, -0.12f), 1.80f, 0.30f);
        AddRail(m, new Vector3(-1.08f, 1.63f, -0.12f), new Vector3(1.08f, 1.60f, -0.12f), 0.70f);
        AddRail(m, new Vector3(-1.05f, 0.95f, -0.12f), new Vector3(1.05f, 0.97f, -0.12f), 0.50f);

        // The shared branch point ends the trunk and starts both arms, so the arms grow from the
        // trunk's top.
        var branchY = new Vector3(0f, 1.58f, -0.1f);
        AddTrunk(m, new[] { new Vector3(0.05f, -0.05f, 0.02f), new Vector3(0.10f, 0.40f, 0.00f),
            new Vector3(-0.02f, 0.85f, -0.05f), new Vector3(0.06f, 1.25f, -0.08f), branchY }, 0.60f, 0.42f);
        AddTrunk(m, new[] { branchY, new Vector3(-0.45f, 1.67f, -0.08f), new Vector3(-0.97f, 1.64f, -0.10f) }, 0.38f, 0.22f);
        AddTrunk(m, new[] { branchY, new Vector3(0.50f, 1.65f, -0.08f), new Vector3(0.97f, 1.60f, -0.10f) }, 0.38f, 0.22f);

        AddLeaves(m, v, LeafPart.Full, new Vector3(-0.05f, 1.02f, -0.10f), Face, 0.74f);
        AddLeaves(m, v, LeafPart.Full, new Vector3(0.12f, 1.20f, -0.16f), Face * Quaternion.Euler(0f, 180f, 0f), 0.6f);

        // Five bunches hang on the front (+z) side facing forward, and two hang on the back facing
        // back.
        AddBunches(fruit, v, new[] {
            new Vector3(-0.74f, 1.30f, 0.12f), new Vector3(-0.30f, 1.18f, 0.15f),
            new Vector3(0.18f, 1.28f, 0.13f), new Vector3(0.62f, 1.15f, 0.15f),
            new Vector3(0.90f, 1.32f, 0.12f),
        }, Vector3.forward, 0.6f, 15f);
        AddBunches(fruit, v, new[] { new Vector3(-0.45f, 1.25f, -0.34f), new Vector3(0.40f, 1.20f, -0.34f) },
            Vector3.back, 0.6f, 15f);

        // The collider roughly covers the frame; AddCollider places it on the piece_nonsolid
        // layer.
        AddCollider(m, new Vector3(0f, 1.1f, -0.10f), new Vector3(2.2f, 2.1f, 0.7f));
    }

    private static void BuildFence(Transform m, Transform fruit, GrapeVariety v)
    {
        // The fence style uses a single stake offset to one side and no rails.
        AddStake(m, new Vector3(0.24f, 0f, -0.1f), 1.45f, 0.24f);

        var branchY = new Vector3(0f, 1.32f, -0.14f);
        AddTrunk(m, new[] { new Vector3(0.02f, -0.05f, 0.02f), new Vector3(0.08f, 0.35f, 0.00f),
            new Vector3(-0.02f, 0.75f, -0.05f), new Vector3(0.04f, 1.08f, -0.10f), branchY }, 0.58f, 0.42f);
        AddTrunk(m, new[] { branchY, new Vector3(-0.45f, 1.40f, -0.14f), new Vector3(-0.92f, 1.35f, -0.16f) }, 0.36f, 0.20f);
        AddTrunk(m, new[] { branchY, new Vector3(0.46f, 1.38f, -0.14f), new Vector3(0.90f, 1.33f, -0.16f) }, 0.36f, 0.20f);

        AddLeaves(m, v, LeafPart.Full, new Vector3(0f, 0.80f, -0.14f), Face, 0.66f);
        AddLeaves(m, v, LeafPart.Full, new Vector3(-0.20f, 0.95f, -0.20f), Face * Quaternion.Euler(0f, 180f, 0f), 0.52f);

        AddBunches(fruit, v, new[] {
            new Vector3(-0.70f, 1.08f, 0.10f), new Vector3(-0.27f, 0.98f, 0.13f),
            new Vector3(0.20f, 1.06f, 0.12f), new Vector3(0.62f, 0.97f, 0.13f),
        }, Vector3.forward, 0.6f, 15f);

        AddCollider(m, new Vector3(0f, 0.95f, -0.05f), new Vector3(2f, 1.8f, 0.55f));
    }

    private static void BuildWall(Transform m, Transform fruit, GrapeVariety v)
    {
        // The wall vine has no stake. Its trunk passes through this mid point and continues to 1.8
        // m, where two arms branch, and a third, shorter arm leaves from the mid point.
        var branchY = new Vector3(-0.04f, 1.05f, -0.08f);
        AddTrunk(m, new[] { new Vector3(0.0f, -0.05f, 0.05f), new Vector3(0.07f, 0.50f, -0.02f),
            branchY, new Vector3(0.05f, 1.45f, -0.12f), new Vector3(0.03f, 1.80f, -0.14f) }, 0.62f, 0.42f);
        AddTrunk(m, new[] { new Vector3(0.03f, 1.80f, -0.14f), new Vector3(-0.45f, 1.84f, -0.16f), new Vector3(-0.80f, 1.74f, -0.17f) }, 0.34f, 0.20f);
        AddTrunk(m, new[] { new Vector3(0.03f, 1.80f, -0.14f), new Vector3(0.42f, 1.80f, -0.16f), new Vector3(0.75f, 1.68f, -0.17f) }, 0.34f, 0.20f);
        AddTrunk(m, new[] { branchY, new Vector3(-0.30f, 1.20f, -0.12f), new Vector3(-0.62f, 1.30f, -0.15f) }, 0.30f, 0.18f);

        AddLeaves(m, v, LeafPart.Full, new Vector3(0f, 0.72f, -0.20f), Face, 0.85f);
        AddLeaves(m, v, LeafPart.Full, new Vector3(0.30f, 1.55f, -0.24f), Face * Quaternion.Euler(0f, 180f, 0f), 0.62f);

        // All five bunches hang on the front side.
        AddBunches(fruit, v, new[] {
            new Vector3(-0.66f, 1.38f, 0.10f), new Vector3(-0.22f, 1.20f, 0.12f),
            new Vector3(0.24f, 1.42f, 0.10f), new Vector3(0.68f, 1.24f, 0.10f),
            new Vector3(0.02f, 1.62f, 0.08f),
        }, Vector3.forward, 0.6f, 15f);

        AddCollider(m, new Vector3(0f, 1.30f, -0.06f), new Vector3(2f, 2.5f, 0.45f));
    }

    private static void AddCollider(Transform parent, Vector3 center, Vector3 size)
    {
        // The layer is looked up by name on each call.
        var col = new GameObject("collider") { layer = LayerMask.NameToLayer("piece_nonsolid") };
        col.transform.SetParent(parent, false);
        var box = col.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
    }

    /// <summary>
    /// Copies the children into a list before returning, so later changes to the hierarchy do not
    /// alter the returned sequence.
    /// </summary>
    public static IEnumerable<Transform> Children(Transform t)
    {
        var list = new List<Transform>();
        foreach (Transform ch in t) list.Add(ch);
        return list;
    }
}
