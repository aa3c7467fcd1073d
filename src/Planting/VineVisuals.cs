using System.Collections.Generic;
using UnityEngine;
using Winemaking.Core;

namespace Winemaking.Features.Planting;

/// <summary>
/// The trellis vine's visual, one per side. A cutting is a sapling with a stake. A growing vine
/// has a trunk and leaves, and a ripe one also carries bunches. Each vine is a child of the
/// trellis, so removing the trellis removes the vine too.
/// </summary>
internal static class VineVisuals
{
    // Native sizes of the full and top leaf parts.
    private static readonly Vector3 FullSize = new(0.46f, 2.39f, 2.54f);
    private static readonly Vector3 TopSize = new(0.30f, 1.52f, 1.44f);

    /// <summary>
    /// Up to eight bunch positions (x across, y up) in the crown. Build uses them in order, so a
    /// vine with three bunches always fills the first three spots.
    /// </summary>
    private static readonly Vector2[] BunchSpots = { new(-0.42f, 0.86f), new(0.34f, 0.90f),
        new(-0.04f, 0.80f), new(0.68f, 0.84f), new(-0.70f, 0.82f), new(0.14f, 0.98f),
        new(-0.24f, 1.00f), new(0.50f, 1.02f) };

    /// <summary>Tinted leaf materials, cached per variety and source material.</summary>
    private static readonly Dictionary<string, Material> Materials = new();

    private sealed class Look
    {
        public Vector3 BunchShape;
        public float CanopyHeight;
        public bool ExtraLayer;               // dense canopy, more leaves
        public bool WideCrown;                // leaves spread to both sides at the top
        public float LeafShade = 1f;          // multiplier on the leaf tint
    }

    /// <summary>Builds one side's vine under the trellis.</summary>
    /// <param name="stage">Cutting, young, ripe or harvested.</param>
    /// <param name="side">Zero or positive for one side, negative for the other. It sets the
    /// facing and the depth offset.</param>
    /// <param name="bunches">Bunches in the crown on the ripe vine.</param>
    /// <param name="groundOffset">Metres relative to the ground, clamped to ±0.4 m.</param>
    public static GameObject Build(Transform trellis, GrapeVariety v, VineStage stage,
        int side, int bunches, float groundOffset)
    {
        // The name depends only on the side's sign, so zero and positive sides share "vine_1".
        var go = new GameObject("vine_" + (side >= 0 ? 1 : 0));
        go.transform.SetParent(trellis, false);

        // A variety without its own entry borrows the "light" look, so the "light" entry must stay
        // in Looks.
        var look = Looks.TryGetValue(v.Id, out var lk) ? lk : Looks["light"];
        // Keeps the base within 0.4 m of the trellis ground, whatever offset is passed in.
        var ground = Mathf.Clamp(groundOffset, -0.4f, 0.4f);
        // The depth scales with side itself. Side 1 gives 0.35, -1 gives -0.35, and side 0 puts
        // the stake and trunk in the trellis plane.
        var baseZ = side * Trellis.SlotOffset;               // depth of stake and trunk
        // Only a positive side faces +90°. Side 0 faces the same way as a negative side.
        var fromWall = Quaternion.Euler(0, side > 0 ? 90f : -90f, 0);
        // With side 0 this direction is the zero vector.
        var direction = new Vector3(0, 0, side);

        switch (stage)
        {
            case VineStage.Cutting:
                Tint(VineKit.AddSapling(go.transform, v, new Vector3(0, ground, baseZ), 0.42f), v);
                // the stick the cut vine will climb
                VineKit.AddStake(go.transform, new Vector3(0.14f, ground - 0.10f, baseZ), 0.75f, 0.12f);
                break;
            case VineStage.Young:
                Trunk(go.transform, ground, baseZ, side, height: 0.9f);
                Tint(VineKit.AddSapling(go.transform, v, new Vector3(0, ground, baseZ), 0.45f), v);
                // the first leaves
                Leaves(go.transform, v, VineKit.LeafPart.Top, TopSize,
                    new Vector3(0, 0.30f, side * 0.14f), fromWall, new Vector3(0.35f, 0.6f, 0.85f));
                break;
            case VineStage.Ripe:
            case VineStage.Harvested:
                Trunk(go.transform, ground, baseZ, side, height: 0.95f);
                Leaves(go.transform, v, VineKit.LeafPart.Full, FullSize,
                    new Vector3(0, 0.72f, side * 0.10f), fromWall,
                    new Vector3(0.28f, look.CanopyHeight, 1.85f));
                // Only the ripe and harvested stages read these look flags. Cutting and young
                // vines look the same for every variety.
                if (look.ExtraLayer) // shade cultivar: a second leafy surface inside
                    Leaves(go.transform, v, VineKit.LeafPart.Top, TopSize,
                        new Vector3(0.10f, 0.95f, side * 0.20f), fromWall,
                        new Vector3(0.22f, 0.85f, 1.5f));
                if (look.WideCrown) // leaves to both sides at the top
                {
                    Leaves(go.transform, v, VineKit.LeafPart.Top, TopSize,
                        new Vector3(-0.55f, 1.55f, side * 0.12f), fromWall, new Vector3(0.2f, 0.6f, 0.8f));
                    Leaves(go.transform, v, VineKit.LeafPart.Top, TopSize,
                        new Vector3(0.55f, 1.55f, side * 0.12f), fromWall, new Vector3(0.2f, 0.6f, 0.8f));
                }
                // A harvested vine keeps its canopy but never gets bunches. Zero or negative
                // counts add none.
                if (stage == VineStage.Ripe && bunches > 0)
                {
                    var spots = new List<Vector3>();
                    // More bunches than spots are silently capped at BunchSpots.Length.
                    for (var i = 0; i < Mathf.Min(bunches, BunchSpots.Length); i++)
                        spots.Add(new Vector3(BunchSpots[i].x, BunchSpots[i].y, side * 0.34f));
                    var grape = VineKit.AddBunches(go.transform, v, spots, direction);
                    // Overrides whatever scale AddBunches gave each child, so the variety's
                    // BunchShape decides the final size.
                    foreach (Transform b in grape.transform)
                        b.localScale = look.BunchShape;
                }
                break;
        }
        return go;
    }

    /// <summary>Adds a leaf part and scales it from its native size to the given size. Then it
    /// tints the part.</summary>
    private static GameObject Leaves(Transform parent, GrapeVariety v, VineKit.LeafPart part,
        Vector3 partSize, Vector3 position, Quaternion face, Vector3 size)
    {
        var green = VineKit.AddLeaves(parent, v, part, position, face, 1f);
        var s = green.transform.localScale;
        // Converts the target size into a factor on the native size. For example, a canopy height
        // of 1.25 against the full part's 2.39 gives about 0.52 times the existing y scale.
        green.transform.localScale =
            new Vector3(s.x * size.x / partSize.x, s.y * size.y / partSize.y, s.z * size.z / partSize.z);
        Tint(green, v);
        return green;
    }

    /// <summary>Swaps the renderer's materials for copies tinted in the variety's leaf colour.
    /// The copies are cached per variety and material.</summary>
    internal static void Tint(GameObject go, GrapeVariety v)
    {
        var mr = go.GetComponent<MeshRenderer>();
        // This is written back whole below, so every slot gets its tinted copy.
        var mats = mr.sharedMaterials;
        for (var i = 0; i < mats.Length; i++)
        {
            // One cached copy per variety and source material, so trellises of the same variety
            // share materials.
            var key = v.Id + "/" + mats[i].name;
            if (!Materials.TryGetValue(key, out var tinted))
            {
                var shade = Looks.TryGetValue(v.Id, out var lk) ? lk.LeafShade : Looks["light"].LeafShade;
                // The leaf tint is damped most in blue, then red, and least in green, then scaled
                // by the look's shade. "light" darkens it to 0.8.
                var tint = new Color(v.LeafTint.r * 0.85f * shade, v.LeafTint.g * 0.97f * shade,
                    v.LeafTint.b * 0.65f * shade);
                tinted = Visuals.Tinted(mats[i], tint, "winemaking_trellisleaves_" + v.Id);
                Materials[key] = tinted;
            }
            mats[i] = tinted;
        }
        mr.sharedMaterials = mats;
    }

    /// <summary>The trunk: one rail from the ground up to the given height.</summary>
    private static void Trunk(Transform parent, float ground, float baseZ, int side, float height)
    {
        // Starts 5 cm below the ground so the rail shows no gap at its foot.
        VineKit.AddRail(parent, new Vector3(0, ground - 0.05f, baseZ), new Vector3(0.05f, height, side * 0.12f), 0.24f);
    }

    /// <summary>Each cultivar's own look. Unknown ids fall back to "light".</summary>
    private static readonly Dictionary<string, Look> Looks = new()

    {
        ["light"] = new Look { BunchShape = new Vector3(0.48f, 0.66f, 0.48f), CanopyHeight = 1.25f, LeafShade = 0.8f },
        ["dark"] = new Look { BunchShape = new Vector3(0.50f, 0.42f, 0.50f), CanopyHeight = 1.25f, ExtraLayer = true },
        ["sun"] = new Look { BunchShape = new Vector3(0.62f, 0.68f, 0.62f), CanopyHeight = 1.40f, WideCrown = true },
    };
}
