// Stand-in for the game's world generation around locations: the zone id (Vector2s), the world
// seed (WorldGenerator), ZoneSystem's location instances and PlaceLocations (the networked objects
// of a zone's location made when the zone is generated, under ghost init in Ghost mode, with the
// location's proxy and its clear area), ZDOMan.FindObjects over a zone, and the plain components a
// location holds (doors, chests, spawners, fires...) that other code tells apart by type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A zone's id: short x and y.</summary>
public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s o) => o.x == x && o.y == y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

public partial class WorldGenerator
{
    public static WorldGenerator instance { get; internal set; }
    private readonly int m_seed;
    public WorldGenerator(int seed) { m_seed = seed; }
    public int GetSeed() => m_seed;
}

public partial class ZoneSystem
{
    public enum SpawnMode { Full, Client, Ghost }

    public class ClearArea
    {
        public Vector3 m_center;
        public float m_radius;
        public ClearArea(Vector3 p, float r) { m_center = p; m_radius = r; }
    }

    /// <summary>A kind of location: its prefab (networked pieces as children) and its extent.</summary>
    public class ZoneLocation
    {
        public string m_prefabName;
        public GameObject m_prefab;
        public float m_exteriorRadius = 10f;
        public bool m_clearArea;
    }

    /// <summary>Where world generation put a location; placed once its zone is generated.</summary>
    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    /// <summary>A sector by its index in the world grid.</summary>
    public struct SectorIndex
    {
        public int m_index;
        public SectorIndex(Vector2s zone) { m_index = zone.y * 10000 + zone.x; }
    }

    public readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new();

    public static Vector3 GetZonePos(Vector2s id) => new(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    /// <summary>Places the zone's location when the zone is generated: Full and Ghost make its
    /// networked pieces and its proxy (turned by a roll seeded by world and zone), Ghost under
    /// ghost init handing them back in spawnedObjects; a client places nothing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceLocations(Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap,
        List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        if (mode == SpawnMode.Client || !m_locationInstances.TryGetValue(zoneID, out LocationInstance li) || li.m_placed) return;
        UnityEngine.Random.InitState(WorldGenerator.instance.GetSeed() + zoneID.x * 4271 + zoneID.y * 9187);
        Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        var parts = li.m_location.m_prefab.GetComponentsInChildren<ZNetView>(true)
            .Select(v => (v.gameObject, li.m_position + rot * v.transform.localPosition, rot * v.transform.localRotation))
            .Append((ZNetScene.instance.GetPrefab("LocationProxy"), li.m_position, rot));
        foreach (var (prefab, pos, r) in parts)
        {
            if (mode == SpawnMode.Ghost) ZNetView.StartGhostInit();
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, r);
            if (mode == SpawnMode.Ghost) { spawnedObjects.Add(go); ZNetView.FinishGhostInit(); }
        }
        li.m_placed = true;
        m_locationInstances[zoneID] = li;
        if (li.m_location.m_clearArea) clearAreas.Add(new ClearArea(li.m_position, li.m_location.m_exteriorRadius));
    }
}

public partial class ZDOMan
{
    /// <summary>The ZDOs in a zone; a sector already in the set is not searched again.</summary>
    public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> searched)
    {
        if (!searched.Add(new ZoneSystem.SectorIndex(sector))) return;
        objects.AddRange(m_objects.Values.Where(z => z.GetSector().x == sector.x && z.GetSector().y == sector.y));
    }
}

public partial class Heightmap
{
    /// <summary>The host paints no paths or fields on its ground.</summary>
    public Color GetPaintMask(Vector3 point) => Color.clear;
}

/// <summary>Shows a placed location's own look; its position is the location's.</summary>
public partial class LocationProxy : MonoBehaviour { }

public partial class DropOnDestroyed : MonoBehaviour { }
public partial class Destructible : MonoBehaviour { }
public partial class Door : MonoBehaviour { }
public partial class Container : MonoBehaviour { }
public partial class CreatureSpawner : MonoBehaviour { }
public partial class SpawnArea : MonoBehaviour { }
public partial class Fireplace : MonoBehaviour { }
public partial class Beehive : MonoBehaviour { }
public partial class Bed : MonoBehaviour { }
public partial class OfferingBowl : MonoBehaviour { }
public partial class RuneStone : MonoBehaviour { }
