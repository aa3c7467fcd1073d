/*
 * Decides whether a vine may be planted in a trellis slot and returns a PlantResult naming the
 * first rule that fails. Check looks at slot occupancy first and then defers to CheckGround.
 * CheckGround tests, in order: water, cultivated soil, biome temperature against shields, no-build
 * and private areas, interiors, free space, vine spacing and open sky. The physics queries reuse
 * static result buffers and layer masks computed on first use. HasAccess lets the area rules be
 * evaluated for a player other than the local one.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Winemaking.Features.Planting;

internal static class PlantingRules
{
    /// <summary>
    /// MinVineSpacing is the distance passed to Trellis.VineNear; the other two constants are the
    /// capsule radius and the capsule's top height above the slot ground, in metres.
    /// </summary>
    public const float MinVineSpacing = 0.75f;
    public const float SpaceRadius = 0.3f;
    public const float SpaceHeight = 0.65f;

    // The free space above the slot is checked by hand with a capsule.
    private static readonly Collider[] Hits = new Collider[32];
    private static readonly RaycastHit[] RayHits = new RaycastHit[16];
    /// <summary>
    /// Zero means the mask is not yet computed; the first read of SolidMask fills it.
    /// </summary>
    private static int _solidMask;

    private static int SolidMask
    {
        get
        {
            // characters are not part of the mask
            return _solidMask != 0 ? _solidMask : _solidMask = LayerMask.GetMask(
                "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");
        }
    }

    /// <summary>
    /// Only the default, static and piece layers can form a roof, so non-solid pieces and small
    /// objects never count as one.
    /// </summary>
    private static int RoofMask =>
        _roofMask != 0 ? _roofMask : _roofMask = LayerMask.GetMask("Default", "static_solid", "piece");

    private static int _roofMask;

    public static PlantResult Check(Trellis trellis, int slot, long playerId, bool flash)
    {
        // With two slots, 1 - slot is the other side. If slot 0 is planted and slot 1 is empty the
        // result is SlotTaken; if both are planted it is TrellisFull.
        var state = trellis.GetSlot(slot);
        if (!state.IsEmpty)
            return trellis.GetSlot(1 - slot).IsEmpty
                ? PlantResult.SlotTaken
                : PlantResult.TrellisFull;
        return CheckGround(trellis, slot, playerId, flash);
    }

    // the plant can grow: everything except "is this slot free already"
    public static PlantResult CheckGround(Trellis trellis, int slot, long playerId, bool flash)
    {
        var p = trellis.SlotGround(slot);
        // Without a WorldGenerator the biome is None, so the ocean, cold and heat checks below
        // never trigger.
        var biome = WorldGenerator.instance != null
            ? WorldGenerator.instance.GetBiome(p)
            : Heightmap.Biome.None;
        if (p.y < ZoneSystem.instance.m_waterLevel || biome == Heightmap.Biome.Ocean)
            return PlantResult.UnderWater;

        // cultivated ground only: the soil under the vine
        var heightmap = Heightmap.FindHeightmap(p);
        if (heightmap == null || !heightmap.IsCultivated(p)) return PlantResult.NotCultivated;

        // a shield protects against the cold and the heat
        var warded = ShieldGenerator.IsInsideShield(p);
        if (biome is Heightmap.Biome.Mountain or Heightmap.Biome.DeepNorth && !warded) return PlantResult.TooCold;
        if (biome == Heightmap.Biome.AshLands && !warded) return PlantResult.TooHot;

        if (Location.IsInsideNoBuildLocation(p)) return PlantResult.NoBuildZone;
        if (!HasAccess(p, playerId, flash)) return PlantResult.PrivateZone;

        // Interiors are refused unless the environment overrides interior building or the
        // DungeonBuild global key is set.
        if (Character.InInterior(p) && !EnvMan.instance.CheckInteriorBuildingOverride() &&
            !ZoneSystem.instance.GetGlobalKey(GlobalKeys.DungeonBuild)) return PlantResult.NotInDungeon;

        // Space is checked before spacing and roof, so an obstacle is reported ahead of a nearby
        // vine.
        var space = CheckSpace(trellis, p);
        if (space != PlantResult.Ok) return space;

        if (Trellis.VineNear(p, MinVineSpacing, trellis)) return PlantResult.VineTooClose;

        // a vine needs open sky; the trellis itself does not count
        if (HasRoof(trellis, p)) return PlantResult.Roof;

        return PlantResult.Ok;
    }

    /// <summary>
    /// Holds the last collider seen by CheckSpace that is not part of the trellis, as
    /// "prefab/collider (layer)". It is reset to null on every call, so null means nothing blocked.
    /// </summary>
    internal static string LastBlocker;

    private static PlantResult CheckSpace(Trellis trellis, Vector3 ground)
    {
        // With radius 0.3 and height 0.65, the capsule's axis runs from 0.35 to 0.65 above the
        // ground, covering 0.05 to 0.95 m. At most 32 colliders are returned, and triggers are
        // ignored.
        var start = ground + Vector3.up * (SpaceHeight - SpaceRadius);
        var end = ground + Vector3.up * SpaceHeight;
        var count = Physics.OverlapCapsuleNonAlloc(start, end, SpaceRadius, Hits,
            SolidMask, QueryTriggerInteraction.Ignore);
        var inside = false;
        var other = false;
        LastBlocker = null;
        for (var i = 0; i < count; i++)
        {
            var c = Hits[i];
            // Colliders of this trellis never block its own slot.
            if (c == null || c.transform.IsChildOf(trellis.transform)) continue;
            LastBlocker = Utils.GetPrefabName(c.transform.root.gameObject) + "/" + c.name + " (" +
                          LayerMask.LayerToName(c.gameObject.layer) + ")";
            // other buildings are reported separately
            if (c.GetComponentInParent<Piece>() != null && c.GetComponentInParent<Plant>() == null) inside = true;
            else other = true;
        }
        if (inside) return PlantResult.InsideBuilding;
        return other ? PlantResult.NoSpace : PlantResult.Ok;
    }

    private static bool HasRoof(Trellis trellis, Vector3 ground)
    {
        // The ray starts 0.3 above the ground and looks 100 m up. Any hit outside the trellis
        // counts as a roof, whatever order the hits come in.
        var from = ground + Vector3.up * SpaceRadius;
        var count = Physics.RaycastNonAlloc(from, Vector3.up, RayHits, 100f, RoofMask,
            QueryTriggerInteraction.Ignore);
        for (var i = 0; i < count; i++)
            if (!RayHits[i].collider.transform.IsChildOf(trellis.transform)) return true;
        return false;
    }

    // Reflection handles for the area check on behalf of another player.
    private static readonly FieldInfo AllAreasField =
        AccessTools.Field(typeof(PrivateArea), "m_allAreas");
    private static readonly MethodInfo IsPermittedMethod =
        AccessTools.Method(typeof(PrivateArea), "IsPermitted");

    /// <summary>
    /// For the local player the vanilla check decides. For anyone else, every enabled area in XZ
    /// range is tested, and its creator or a permitted player gets access at once. Examples: inside
    /// an area that permits the player, true; inside only areas that do not, false; outside all
    /// areas, true.
    /// </summary>
    public static bool HasAccess(Vector3 p, long playerId, bool flash)
    {
        var local = Player.m_localPlayer;
        // the local player: the game's own check, with the optional flash
        if (local != null && local.GetPlayerID() == playerId)
            return PrivateArea.CheckAccess(p, 0f, flash, false);

        // another player: enabled areas in range decide by creator and permitted list
        if (!(AllAreasField?.GetValue(null) is List<PrivateArea> areas)) return true;
        var inRange = false;
        foreach (var area in areas)
        {
            if (area == null) continue;
            var nview = area.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.GetZDO().GetBool(ZDOVars.s_enabled, false)) continue;
            if (Utils.DistanceXZ(area.transform.position, p) >= area.m_radius) continue;
            inRange = true;

            // the creator of the area always has access
            var piece = area.GetComponent<Piece>();
            if (piece != null && piece.GetCreator() == playerId) return true;
            if (IsPermittedMethod != null && (bool)IsPermittedMethod.Invoke(area, new object[] { playerId }))
                return true;
        }
        return !inRange;
    }
}
