// Stand-in for the game's world: Game (world level, food rate), EnvMan (the day cycle over ZNet's
// clock), Heightmap biomes, ZoneSystem zones, pieces and their tables, effect lists, and the
// game's Utils helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance { get; internal set; }
    public static int m_worldLevel;
    public static float m_foodRate = 1f;
    private void Awake() => instance = this;
    public Player GetPlayerProfile() => Player.m_localPlayer;
}

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; internal set; }
    public long m_dayLengthSec = 1200L;
    private void Awake() => instance = this;
    public int GetDay() => GetDay(ZNet.instance.GetTimeSeconds());
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    public float GetDayFraction() => (float)(ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec);
    public bool IsNight() { float f = GetDayFraction(); return f < 0.25f || f > 0.75f; }
    public bool IsDay() => !IsNight();
    /// <summary>
    /// Always false in this stub, whereas the game's EnvMan reports whether the current environment
    /// is wet.
    /// </summary>
    public static bool IsWet() => false;
    public Vector3 GetWindDir() => m_windDir;
    public float GetWindIntensity() => m_windIntensity;
    public Vector4 GetWindForce() => new(m_windDir.x * m_windIntensity, m_windDir.y * m_windIntensity, m_windDir.z * m_windIntensity, m_windIntensity);
    public Vector3 m_windDir = Vector3.forward;
    public float m_windIntensity = 0.5f;
}

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }

    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }

    /// <summary>The biome the host's world has at a point (the host sets the map).</summary>
    public static Func<Vector3, Biome> BiomeAt = _ => Biome.Meadows;
    public static Biome FindBiome(Vector3 point) => BiomeAt(point);
    public static Heightmap FindHeightmap(Vector3 point) => Terrain;
    /// <summary>
    /// An empty body in this stub; the game's version generates the terrain of every heightmap.
    /// </summary>
    public static void ForceGenerateAll() { }
    public Biome GetBiome(Vector3 point, float oceanLevel = 30f, bool waterAlwaysOcean = false) => BiomeAt(point);
    public bool IsCultivated(Vector3 point) => CultivatedAt(point);
}

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; internal set; }
    public const float c_ZoneSize = 64f;
    public float m_waterLevel = 30f;
    private void Awake() => instance = this;
    public static Vector2i GetZone(Vector3 point) =>
        new(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    public static Vector3 GetZonePos(Vector2i id) => new(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);
    /// <summary>
    /// Always 32 in this stub, whatever the point. The game's ZoneSystem samples the terrain under
    /// the point, so the out overload below likewise always reports success here.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => 32f;
    public bool GetGroundHeight(Vector3 p, out float height) { height = GetGroundHeight(p); return true; }
}

[Serializable]
public partial class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    /// <summary>
    /// This stub ignores baseParent, scale and variant, as well as each entry's m_attach and
    /// m_scale flags. Every enabled prefab is only instantiated at basePos and baseRot, whereas the
    /// game's EffectList uses these to parent and scale the effects it spawns.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var list = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
            if (e.m_enabled && e.m_prefab != null) list.Add(UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot));
        return list.ToArray();
    }
    public bool HasEffects() => m_effectPrefabs.Any(e => e.m_enabled && e.m_prefab != null);
}

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
    public bool m_useCategories = true;
    public bool m_canRemovePieces = true;
}

public partial class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public partial class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static readonly int m_placeRayMask = 0;
    public static readonly List<Piece> s_allPieces = new();
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public GameObject m_comfortObject;
    public bool m_groundPiece;
    public bool m_allowAltGroundPlacement;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_waterPiece;
    public bool m_clipGround;
    public bool m_clipEverything;
    public bool m_noInWater;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_inCeilingOnly;
    public bool m_notOnFloor;
    public bool m_noClipping;
    public bool m_onlyInTeleportArea;
    public bool m_allowedInDungeons;
    public float m_spaceRequirement;
    public bool m_repairPiece;
    public bool m_canRotate = true;
    public bool m_canBeRemoved = true;
    public bool m_allowRotatedOverlap;
    public bool m_vegetationGroundOnly;
    public Heightmap.Biome m_onlyInBiome;
    public bool m_dlc;
    public EffectList m_placeEffect = new();
    public string m_craftingStation;
    public CraftingStation m_craftingStationRef;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public GameObject m_destroyedLootPrefab;
    public bool m_isUpgrade;
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
    public bool m_targetNonPlayerBuilt = true;
    public long m_creator;
    [NonSerialized] public ZNetView m_nview;

    public static readonly int zdoKeyNoCombine = "noCombine".GetStableHashCode();

    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator);
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }
    public long GetCreator() => m_creator;
    public bool IsPlacedByPlayer() => m_creator != 0L;
    public bool IsCreator() => m_creator == Player.m_localPlayer?.GetPlayerID();
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => m_canBeRemoved;
    /// <summary>
    /// An empty body in this stub; in the game this switches the placement ghost's look when
    /// placement is invalid.
    /// </summary>
    public void SetInvalidPlacementHeightlight(bool enabled) { }
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) =>
        pieces.AddRange(s_allPieces.Where(x => x != null && Vector3.Distance(x.transform.position, p) < radius));
}

public static partial class Utils
{
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (i >= 0) name = name.Substring(0, i);
        int s = name.IndexOf(' ');
        return s >= 0 ? name.Substring(0, s) : name;
    }
    public static float DistanceXZ(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return Mathf.Sqrt(dx * dx + dz * dz); }
    public static float LengthXZ(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
    public static Vector3 DirectionXZ(Vector3 d) { d.y = 0f; return d.normalized; }
    /// <summary>
    /// searchType is ignored in this stub, and the recursive call passes none, so the search is
    /// always depth-first.
    /// </summary>
    public static Transform FindChild(Transform parent, string name, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        foreach (Transform c in parent)
        {
            if (c.name == name) return c;
            Transform r = FindChild(c, name);
            if (r != null) return r;
        }
        return null;
    }
    /// <summary>
    /// root is ignored in this stub, which only returns Unity's activeInHierarchy for go.
    /// </summary>
    public static bool IsEnabledInheirarcy(GameObject go, GameObject root) => go.activeInHierarchy;
    public static double Pull(float value) => value;
    public enum IterativeSearchType { DepthFirst, BreadthFirst }
}
