/*
 * Chooses where wild vines go at a location. Plan gathers candidate spots beside matching anchor
 * objects and, if the rule allows, on rings of trellis points around the centre. Validate then
 * grounds each spot and rejects it with a reason string for zone or location edge, water, slope,
 * unevenness, cover, blockage, missing support, nearby special objects or paths. Validate moves
 * candidates as it grounds and snaps them, so scoring uses the final position. Each surviving spot
 * gets random jitter plus edge and proximity bonuses, and spots are taken by descending score
 * while keeping the rule's separation, up to the requested count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Winemaking.Core;

namespace Winemaking.Features.WildVines;

internal static class SitePlanner
{
    /// <summary>
    /// Minimum height above the water level for a vine spot.
    /// </summary>
    private const float WaterMargin = 1f;
    /// <summary>
    /// Inset from each zone border: a spot must stay within 32 minus this of the zone position on
    /// both axes.
    /// </summary>
    private const float ZoneMargin = 3f;
    /// <summary>
    /// Spacing unit for trellis rings; each ring point takes this plus 1 m of circumference.
    /// </summary>
    private const float VineWidth = 2f;

    /// <summary>
    /// Object that vines must keep away from, with its keep-out radius and the label used in the
    /// rejection reason.
    /// </summary>
    private sealed class Special
    {
        public Vector3 Position;
        public float MinDistance;
        public string Kind;
    }

    /// <summary>
    /// A proposed spot; Validate rewrites Position and Plan adds to Score.
    /// </summary>
    private sealed class Candidate
    {
        public Vector3 Position;
        public Vector3 Forward;
        public VineStyle Style;
        public GameObject Anchor;
        public float Score;
    }

    /// <summary>
    /// Masks are cached on first use, with zero meaning not yet computed.
    /// </summary>
    private static int _solid, _terrain;
    private static int Solid => _solid == 0
        ? _solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle")
        : _solid;
    private static int Terrain => _terrain == 0 ? _terrain = LayerMask.GetMask("terrain") : _terrain;

    public static PlanResult Plan(SiteRule rule, SiteContext ctx, int count, System.Random rng)
    {
        var result = new PlanResult();
        var specials = CollectSpecials(ctx);
        // Positions of objects whose prefab names the rule lists; a valid spot within NearRadius
        // of any of them gains NearBonus once.
        var nearby = ctx.Objects.Where(o => o != null && rule.NearPrefabs.Contains(Utils.GetPrefabName(o)))
            .Select(o => o.transform.position).ToList();

        var candidates = new List<Candidate>();
        AddAnchorCandidates(rule, ctx, candidates);
        if (rule.AllowTrellis) AddTrellisCandidates(ctx, candidates);
        result.Candidates = candidates.Count;

        var valid = new List<Candidate>();
        foreach (var c in candidates)
        {
            // Jitter is drawn for every candidate before validation, so the random sequence
            // advances the same way whether a candidate passes or not.
            float jitter = (float)rng.NextDouble() * 0.8f;
            string fail = Validate(ctx, c, specials);
            if (fail != null) { result.Reject(fail); continue; }

            float d = Utils.DistanceXZ(c.Position, ctx.Center);
            // The edge bonus grows linearly with horizontal distance from the centre. With Radius
            // 10 and a spot 5 m out it adds half of EdgeBonus, and at or beyond the radius it adds
            // all of it. Max(1, Radius) keeps the divisor at least 1.
            c.Score += jitter + rule.EdgeBonus * Mathf.Clamp01(d / Mathf.Max(1f, ctx.Radius));
            if (nearby.Any(n => Utils.DistanceXZ(n, c.Position) < rule.NearRadius))
                c.Score += rule.NearBonus;
            valid.Add(c);
        }
        result.Valid = valid.Count;

        // Greedy pick, highest score first: a spot closer than Separation to an accepted one is
        // dropped, and the loop ends once count placements exist. A count of zero yields none.
        foreach (var c in valid.OrderByDescending(c => c.Score))
        {
            if (result.Placements.Count >= count) break;
            if (result.Placements.Any(p => Utils.DistanceXZ(p.Position, c.Position) < rule.Separation)) continue;
            // LookRotation turns the model's forward axis to the candidate's Forward.
            result.Placements.Add(new VinePlacement
            {
                Position = c.Position,
                Rotation = Quaternion.LookRotation(c.Forward),
                Style = c.Style,
                Anchor = c.Anchor != null ? Utils.GetPrefabName(c.Anchor) : null,
                Score = c.Score
            });
        }
        return result;
    }

    private static void AddAnchorCandidates(SiteRule rule, SiteContext ctx, List<Candidate> list)
    {
        // Gap between the anchor's face and the vine, slightly smaller for wall-style vines.
        float margin = rule.AnchorStyle == VineStyle.Wall ? 0.30f : 0.34f;
        foreach (var obj in ctx.Objects)
        {
            if (obj == null) continue;
            if (!rule.AnchorPieces.Contains(Utils.GetPrefabName(obj))) continue;
            if (!LocalBounds(obj, out var b)) continue;
            var tr = obj.transform;
            // The longer horizontal side of the local bounds picks which transform axis runs along
            // the piece. Pieces shorter than 0.9 m or thicker than 1.2 m are not used as anchors.
            bool alongX = b.size.x >= b.size.z;
            float len = alongX ? b.size.x : b.size.z;
            float wid = alongX ? b.size.z : b.size.x;
            if (len < 0.9f || wid > 1.2f) continue;
            var u = Flat(alongX ? tr.right : tr.forward);
            var n = Flat(alongX ? tr.forward : tr.right);
            var wc = tr.TransformPoint(b.center);

            // Pieces 2.6 m or longer get two spots at quarter lengths and shorter ones get one at
            // the middle. Each spot is offered on both faces, giving two or four candidates per
            // piece. Example: length 3, width 0.4 and margin 0.3 put spots 0.75 m either side of
            // centre and 0.5 m out from each face.
            float[] offsets = len >= 2.6f ? new[] { -len / 4f, len / 4f } : new[] { 0f };
            foreach (var off in offsets)
            foreach (var s in new[] { 1f, -1f })
            {
                Vector3 face = n * s;
                Vector3 p = wc + u * off + face * (wid / 2f + margin);
                // A spot whose face points away from the centre counts as outside and gets
                // OutsideBonus on top of AnchorBonus.
                bool outside = Vector3.Dot(face, Flat(p - ctx.Center)) > 0f;
                list.Add(new Candidate { Position = p, Forward = face, Style = rule.AnchorStyle,
                    Anchor = obj, Score = rule.AnchorBonus + (outside ? rule.OutsideBonus : 0f) });
            }
        }
    }

    private static void AddTrellisCandidates(SiteContext ctx, List<Candidate> list)
    {
        float[] rings = { 0.30f, 0.45f, 0.60f, 0.75f, 0.88f };
        for (int ri = 0; ri < rings.Length; ri++)
        {
            float r = rings[ri] * ctx.Radius;
            // The point count per ring follows its circumference in steps of VineWidth plus 1 m,
            // clamped to 8–24. With Radius 20 the inner ring (6 m) gets round(37.7 / 3) = 13
            // points, and the outer ring (17.6 m) would get 37, clamped to 24.
            int n = Mathf.Clamp(Mathf.RoundToInt(r * 2f * Mathf.PI / (VineWidth + 1f)), 8, 24);
            for (int i = 0; i < n; i++)
            {
                // The half-step offset per ring index staggers the points of successive rings, and
                // each trellis faces the centre.
                float a = (i + 0.5f * ri) / n * 2f * Mathf.PI;
                var dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                list.Add(new Candidate { Position = ctx.Center + dir * r, Forward = -dir, Style = VineStyle.Trellis });
            }
        }
    }

    private static string Validate(SiteContext ctx, Candidate c, List<Special> specials)
    {
        var zp = ZoneSystem.GetZonePos(ctx.Zone);
        if (Mathf.Abs(c.Position.x - zp.x) > 32f - ZoneMargin ||
            Mathf.Abs(c.Position.z - zp.z) > 32f - ZoneMargin)
            return "zone edge";

        // With ClearArea the bounds are a square inset 1.2 m from the radius; otherwise they are a
        // circle widened by 1.5 m.
        if (ctx.ClearArea
            ? Mathf.Abs(c.Position.x - ctx.Center.x) > ctx.Radius - 1.2f ||
              Mathf.Abs(c.Position.z - ctx.Center.z) > ctx.Radius - 1.2f
            : Utils.DistanceXZ(c.Position, ctx.Center) > ctx.Radius + 1.5f)
            return "outside location";

        // Grounding comes before the style checks so that later tests use terrain height. A wall
        // spot is grounded again after snapping because its horizontal position moved.
        if (!Ground(c.Position, out float y, out var ground)) return "no ground";
        c.Position.y = y;

        if (c.Style == VineStyle.Wall)
        {
            // Wall vines must face away from the centre.
            if (Vector3.Dot(c.Forward, Flat(c.Position - ctx.Center)) <= 0f) return "inside";
            if (!SnapToWall(c, y)) return "no support behind";
            if (!Ground(c.Position, out y, out ground)) return "no ground";
            c.Position.y = y;
        }

        if (y < ZoneSystem.instance.m_waterLevel + WaterMargin) return "water";
        // The terrain normal must lie within 30 degrees of vertical.
        if (ground.y < Mathf.Cos(30f * Mathf.Deg2Rad)) return "slope";

        var rot = Quaternion.LookRotation(c.Forward);
        var left = rot * Vector3.right;
        var front = c.Forward;

        // Levelness across and behind.
        float min = y, max = y;
        // Samples are taken 0.9 m to each side, 0.4 m ahead and 0.3 m behind. The spot fails if
        // they and its own height span more than 0.7 m.
        foreach (var p in new[] { left * 0.9f, -left * 0.9f, front * 0.4f, -front * 0.3f })
        {
            if (!Ground(c.Position + p, out float yy, out _)) return "no ground";
            min = Mathf.Min(min, yy); max = Mathf.Max(max, yy);
        }
        if (max - min > 0.7f) return "uneven";

        // A point 1.3 m ahead must exist, lie within 0.8 m of the spot's height and sit at least
        // 0.3 m above water.
        if (!Ground(c.Position + front * 1.3f, out float yf, out _) ||
            Mathf.Abs(yf - y) > 0.8f || yf < ZoneSystem.instance.m_waterLevel + 0.3f)
            return "no footing in front";

        // Downward rays start 3.2 m (wall) or 14 m above, at the centre and 0.85 m to each side,
        // and stop 0.2 m above the spot. The first solid hit rejects the spot: as roof when the
        // hit is at least 0.6 m above ground, otherwise as covered ground.
        float up = c.Style == VineStyle.Wall ? 3.2f : 14f;
        foreach (float p in new[] { 0f, -0.85f, 0.85f })
            if (Physics.Raycast(c.Position + left * p + Vector3.up * up, Vector3.down,
                out var hit, up - 0.2f, Solid, QueryTriggerInteraction.Ignore))
            {
                if (!(hit.point.y < y + 0.6f)) return "roof above";
                return "covered ground";
            }

        // A solid hit within 3.5 m ahead at 1.2 m height rejects the spot only when it belongs to
        // one of the location's own objects.
        if (Physics.Raycast(c.Position + Vector3.up * 1.2f, front, out var enc, 3.5f, Solid,
                QueryTriggerInteraction.Ignore) && IsLocationObject(ctx, enc.collider))
            return "enclosed";

        // These overlap boxes use half extents in the vine's rotated frame: one for the vine body,
        // one for the space in front and, for trellises, one for the space behind. Any solid
        // collider inside a box rejects the spot.
        if (Blocked(c.Position + rot * new Vector3(0f, 1.2f, -0.02f), new Vector3(0.95f, 1f, 0.2f), rot, null))
            return "body blocked";
        if (Blocked(c.Position + rot * new Vector3(0f, 1f, 1.12f), new Vector3(0.8f, 0.75f, 0.75f), rot, null))
            return "front blocked";
        if (c.Style == VineStyle.Trellis && Blocked(c.Position + rot * new Vector3(0f, 1f, -1f),
                new Vector3(0.8f, 0.75f, 0.6f), rot, null))
            return "back blocked";

        // Anchored spots probe backwards with thin sphere casts at several heights. Wall vines
        // need a hit at every height, and other styles need at least one.
        if (c.Anchor != null)
        {
            var levels = c.Style == VineStyle.Wall ? new[] { 0.5f, 1.1f, 1.7f } : new[] { 0.6f, 1.0f };
            int hits = 0;
            foreach (var lvl in levels)
                if (Physics.SphereCast(c.Position + Vector3.up * lvl, 0.08f, -front,
                        out _, 0.85f, Solid, QueryTriggerInteraction.Ignore))
                    hits++;
            if (c.Style == VineStyle.Wall ? hits < levels.Length : hits == 0)
                return "no support behind";
        }

        // The first special whose keep-out radius contains the spot names the rejection.
        foreach (var s in specials)
            if (Utils.DistanceXZ(s.Position, c.Position) < s.MinDistance)
                return "near " + s.Kind;

        var hm = Heightmap.FindHeightmap(c.Position);
        // A heightmap paint mask whose blue channel exceeds 0.5 rejects the spot as path.
        if (hm != null && hm.GetPaintMask(c.Position).b > 0.5f) return "path";

        // Null means the candidate passed every check.
        return null;
    }

    /// Starts 2 m out from the wall and pulls the vine in until it sits 0.3 m off the nearest
    /// wall surface found behind it.
    private static bool SnapToWall(Candidate c, float ground)
    {
        var from = c.Position + c.Forward * 2f;
        float dist = float.MaxValue;
        // Five rays, from 0.3 to 2.6 m above ground, are cast back up to 3.2 m. The nearest hit
        // wins, and with no hit the snap fails.
        foreach (float h in new[] { 0.3f, 0.9f, 1.5f, 2.1f, 2.6f })
        {
            var o = new Vector3(from.x, ground + h, from.z);
            if (Physics.Raycast(o, -c.Forward, out var hit, 3.2f, Solid, QueryTriggerInteraction.Ignore))
                dist = Mathf.Min(dist, hit.distance);
        }
        if (dist == float.MaxValue) return false;
        // Example: a wall 0.5 m behind the spot is hit at 2.5 m, so the spot moves 0.2 m back and
        // ends 0.3 m off the wall.
        c.Position = from - c.Forward * (dist - 0.3f);
        return true;
    }

    private static bool IsLocationObject(SiteContext ctx, Collider col)
    {
        // A collider matches a location object through a ZNetView on it or an ancestor.
        var znv = col.GetComponentInParent<ZNetView>();
        return znv != null && ctx.ObjectSet.Contains(znv.gameObject);
    }

    private static bool Blocked(Vector3 center, Vector3 half, Quaternion rot, GameObject ignore)
    {
        // Returns true on the first overlapping collider not under ignore; a null ignore makes any
        // overlap count.
        foreach (var col in Physics.OverlapBox(center, half, rot, Solid, QueryTriggerInteraction.Ignore))
            if (ignore == null || !col.transform.IsChildOf(ignore.transform)) return true;
        return false;
    }

    private static bool Ground(Vector3 p, out float y, out Vector3 normal)
    {
        // The ray starts 1000 m above and runs 3000 m down against terrain only, so placed objects
        // never count as ground. On a miss, y keeps the input height and the normal points up.
        if (Physics.Raycast(new Vector3(p.x, p.y + 1000f, p.z), Vector3.down, out var hit, 3000f, Terrain))
        {
            y = hit.point.y; normal = hit.normal; return true;
        }
        y = p.y; normal = Vector3.up; return false;
    }

    private static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;
        // Drops the vertical part and normalises. A vertical or zero vector falls back to world
        // forward, so the result is never zero.
        return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
    }

    private static List<Special> CollectSpecials(SiteContext ctx)
    {
        var specials = new List<Special>();
        foreach (var obj in ctx.Objects)
        {
            if (obj == null) continue;
            string kind = null;
            float d = 0f;
            string prefabName = Utils.GetPrefabName(obj).ToLowerInvariant();

            // Checks run in this order, and the first match sets the kind and radius, so an object
            // with both a door and a container counts only as a door. Name tests on the
            // lower-cased prefab name apply only when no component matched.
            if (obj.GetComponent<Door>()) { kind = "door"; d = 3.5f; }
            else if (obj.GetComponent<Container>()) { kind = "chest"; d = 2.5f; }
            else if (obj.GetComponent<CreatureSpawner>() || obj.GetComponent<SpawnArea>()) { kind = "spawner"; d = 5f; }
            else if (obj.GetComponent<Fireplace>()) { kind = "fire"; d = 6f; }
            else if (obj.GetComponent<Beehive>()) { kind = "beehive"; d = 3f; }
            else if (obj.GetComponent<Bed>()) { kind = "bed"; d = 2f; }
            else if (obj.GetComponent<CraftingStation>()) { kind = "station"; d = 2.5f; }
            else if (obj.GetComponent<OfferingBowl>() || obj.GetComponent<RuneStone>()) { kind = "altar"; d = 3f; }
            else if (obj.GetComponent<Pickable>()) { kind = "pickable"; d = 1.2f; }
            else if (prefabName.Contains("stair") || prefabName.Contains("ladder")) { kind = "stairs"; d = 2.5f; }
            else if (prefabName.Contains("gate")) { kind = "gate"; d = 3.5f; }
            else if (prefabName.Contains("totem")) { kind = "totem"; d = 2.5f; }

            if (kind != null) specials.Add(new Special { Position = obj.transform.position, MinDistance = d, Kind = kind });
        }
        return specials;
    }

    /// Collider bounds expressed in the object's local space. Mesh colliders carry no size, so
    /// the bounds of their shared mesh are used.
    internal static bool LocalBounds(GameObject root, out Bounds bounds)
    {
        bounds = default;
        bool any = false;
        var tr = root.transform;

        // Triggers and disabled colliders are skipped, and the result is false when none remain.
        foreach (var col in root.GetComponentsInChildren<Collider>())
        {
            if (col.isTrigger || !col.enabled) continue;

            Vector3 c, s;
            Transform local = col.transform;
            // Box and mesh colliders give centre and size in their own transform's space. Any
            // other collider uses its world bounds, with the centre moved into root space and the
            // corners built there.
            switch (col)
            {
                case BoxCollider box:
                    c = box.center; s = box.size;
                    break;
                case MeshCollider mc when mc.sharedMesh != null:
                    c = mc.sharedMesh.bounds.center; s = mc.sharedMesh.bounds.size;
                    break;
                default:
                    c = tr.InverseTransformPoint(col.bounds.center); s = col.bounds.size;
                    local = tr;
                    break;
            }

            // Each of the eight corners, chosen by the bits of i, is mapped into root local space.
            // The first corner seeds the bounds and the rest extend them, so rotated child
            // colliders yield an axis-aligned box around their corners.
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = c + Vector3.Scale(s * 0.5f,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 v = tr.InverseTransformPoint(local.TransformPoint(p));
                if (!any) { bounds = new Bounds(v, Vector3.zero); any = true; }
                else bounds.Encapsulate(v);
            }
        }
        return any;
    }
}
