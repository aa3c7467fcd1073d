// Stand-in for the game's building and world parts: hover and interaction interfaces, the Hud's
// crosshair text and hotkey bar, the camera at the player's eye, the player's placement (ghost, ray
// test, place, resources), hover, Use key, hotbar keys and the build tool's remove, the
// terrain's cultivated ground and the world generator's biomes (settable by the host), wards,
// shields, no-build locations, dungeons (interiors), global keys, pieces' wear (its visuals) and
// demolition (dropping its resources), the vanilla Fermenter component, item drops' stacks, drop
// scaling, Game.Start, and the RPCs sent to a peer outside this process (kept in an outbox).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>The Hud's crosshair: each frame it shows the hover text of what the player aims at.</summary>
public partial class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    public TMPro.TMP_Text m_hoverName;

    private void Awake()
    {
        instance = this;
        var label = new GameObject("HoverName");
        label.transform.SetParent(transform, false);
        m_hoverName = label.AddComponent<TMPro.TextMeshProUGUI>();
        var bar = new GameObject("HotKeyBar", typeof(RectTransform));
        bar.transform.SetParent(transform, false);
        bar.AddComponent<HotkeyBar>().m_elementPrefab = SlotPrefab.Make(false);
    }

    private void Update()
    {
        if (Player.m_localPlayer != null) UpdateCrosshair(Player.m_localPlayer, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hover = player.GetHoverObject();
        Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? hoverable.GetHoverText() : "";
    }
}

/// <summary>The game's camera: after each frame it stands at the local player's eye, looking where the player looks.</summary>
public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }
    private void Awake() => instance = this;

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        transform.position = player.GetEyePoint();
        transform.rotation = Quaternion.LookRotation(player.GetLookDir());
    }
}

public partial class Player
{
    public float m_maxPlaceDistance = 8f;
    public float m_maxInteractDistance = 5f;
    [NonSerialized] public Vector3 m_lookDir = Vector3.forward;

    private static readonly int s_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    private static readonly int s_interactMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "character", "item");

    public Vector3 GetLookDir() => m_lookDir;
    public void SetLookDir(Vector3 dir) => m_lookDir = dir.normalized;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;

    /// <summary>What the crosshair rests on: the first collider along the look, triggers too.</summary>
    public override GameObject GetHoverObject() =>
        Physics.Raycast(GetEyePoint(), m_lookDir, out RaycastHit hit, m_maxInteractDistance, s_interactMask, QueryTriggerInteraction.Collide)
            ? hit.collider.gameObject : null;

    private PieceTable BuildPieces => m_rightItem?.m_shared.m_buildPieces;
    private static readonly int s_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
    [NonSerialized] public float m_lastHoverInteractTime;

    /// <summary>The Use key on what the crosshair rests on (held, it repeats; with AltPlace held,
    /// the alternative use), and the hotbar keys.</summary>
    private void UpdateUseInput()
    {
        bool alt = ZInput.GetButton("AltPlace");
        if (ZInput.GetButtonDown("Use")) Interact(GetHoverObject(), false, alt);
        else if (ZInput.GetButton("Use")) Interact(GetHoverObject(), true, alt);
        for (int i = 1; i <= 8; i++)
            if (ZInput.GetButtonDown("Hotbar" + i)) UseHotbarItem(i);
    }

    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || hold && Time.time - m_lastHoverInteractTime < 0.2f) return;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable == null) return;
        m_lastHoverInteractTime = Time.time;
        interactable.Interact(this, hold, alt);
    }

    /// <summary>The item in the hotbar's slot (1-8: the first inventory row), used.</summary>
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    /// <summary>The build tool's remove: the piece the crosshair rests on goes when it allows it,
    /// through its wear (which drops its resources).</summary>
    public bool RemovePiece()
    {
        if (!Physics.Raycast(GetEyePoint(), m_lookDir, out RaycastHit hit, m_maxPlaceDistance, s_removeRayMask)) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (piece == null || !piece.m_canBeRemoved) return false;
        if (!piece.CanBeRemoved())
        {
            Message(MessageHud.MessageType.Center, "$msg_cantremovenow");
            return false;
        }
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove();
        else
        {
            piece.DropResources();
            ZNetScene.instance.Destroy(piece.gameObject);
        }
        return true;
    }

    /// <summary>With a build tool in hand: the ghost of the selected piece follows the aim, and the
    /// place button places it, paying its resources.</summary>
    public void UpdatePlacement(bool takeInput, float dt)
    {
        Piece selected = BuildPieces?.GetSelectedPiece();
        if (selected == null)
        {
            if (m_placementGhost != null) Object.Destroy(m_placementGhost);
            m_placementGhost = null;
            return;
        }
        UpdatePlacementGhost(false);
        if (takeInput && ZInput.GetButtonDown("Remove") && BuildPieces.m_canRemovePieces) RemovePiece();
        if (!takeInput || !ZInput.GetButtonDown("Attack")) return;
        if (!HaveRequirements(selected))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        if (TryPlacePiece(selected) && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost))
            ConsumeResources(selected.m_resources, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = BuildPieces?.GetSelectedPiece();
        if (selected == null) return;
        if (m_placementGhost == null || Utils.GetPrefabName(m_placementGhost) != selected.name)
        {
            if (m_placementGhost != null) Object.Destroy(m_placementGhost);
            ZNetView.m_forceDisableInit = true;
            m_placementGhost = Object.Instantiate(selected.gameObject);
            ZNetView.m_forceDisableInit = false;
            m_placementGhost.name = selected.name;
            foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        }
        if (!PieceRayTest(out Vector3 point, out _, out _, out Heightmap heightmap, out _, selected.m_waterPiece))
        {
            m_placementStatus = PlacementStatus.NoRayHits;
            m_placementGhost.SetActive(false);
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = point;
        m_placementStatus = PlacementStatus.Valid;
        if (selected.m_cultivatedGroundOnly && (heightmap == null || !heightmap.IsCultivated(point))) m_placementStatus = PlacementStatus.NeedCultivated;
        else if (selected.m_groundOnly && heightmap == null) m_placementStatus = PlacementStatus.Invalid;
        else if (Location.IsInsideNoBuildLocation(point)) m_placementStatus = PlacementStatus.NoBuildZone;
        else if (!PrivateArea.CheckAccess(point, 0f, flashGuardStone)) m_placementStatus = PlacementStatus.PrivateZone;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    public void SetPlacementGhostValid(bool valid) => m_placementGhost.GetComponent<Piece>()?.SetInvalidPlacementHeightlight(!valid);

    /// <summary>The look ray against the flat terrain (at the ground height) and placed colliders.</summary>
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        Vector3 eye = GetEyePoint();
        bool hitSomething = Physics.Raycast(eye, m_lookDir, out RaycastHit hit, m_maxPlaceDistance, s_placeRayMask, QueryTriggerInteraction.Ignore);
        float ground = ZoneSystem.instance.GetGroundHeight(eye);
        float toGround = m_lookDir.y < 0f && eye.y > ground ? (ground - eye.y) / m_lookDir.y : float.MaxValue;
        waterSurface = null;
        if (toGround <= m_maxPlaceDistance && (!hitSomething || toGround < hit.distance))
        {
            point = eye + m_lookDir * toGround;
            normal = Vector3.up;
            piece = null;
            heightmap = Heightmap.FindHeightmap(point);
            return true;
        }
        point = hit.point;
        normal = hit.normal;
        piece = hitSomething ? hit.collider.GetComponentInParent<Piece>() : null;
        heightmap = null;
        return hitSomething;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(true);
        if (m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        Transform ghost = m_placementGhost.transform;
        GameObject placed = Object.Instantiate(piece.gameObject, ghost.position, ghost.rotation);
        placed.GetComponent<Piece>().SetCreator(GetPlayerID());
        piece.m_placeEffect.Create(ghost.position, ghost.rotation, placed.transform);
        return true;
    }

    public bool HaveRequirements(Piece piece) =>
        ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost)
        || piece.m_resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1)
    {
        foreach (Piece.Requirement r in requirements)
            if (r.m_resItem != null && r.m_amount > 0) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount, itemQuality);
    }
}

public partial class Piece
{
    public bool m_noVines;

    /// <summary>The resources that are recovered, dropped where the piece stands.</summary>
    public void DropResources() =>
        CharacterDrop.DropItems(m_resources.Where(r => r.m_resItem != null && r.m_recover)
            .Select(r => new KeyValuePair<GameObject, int>(r.m_resItem.gameObject, r.m_amount)).ToList(), transform.position + Vector3.up * 0.5f, 0.5f);
}

public partial class Inventory
{
    public bool CanAddItem(GameObject prefab, int stack = -1) => CanAddItem(NewItem(prefab, stack), stack);
    public bool AddItem(GameObject prefab, int amount) => AddItem(NewItem(prefab, amount));

    private static ItemDrop.ItemData NewItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Max(1, amount);
        ItemDrop.OnCreateNew(item);
        return item;
    }
}

public partial class PieceTable
{
    [NonSerialized] public Piece m_selectedPiece;
    public void SetSelected(Piece piece) => m_selectedPiece = m_pieces.Contains(piece != null ? piece.gameObject : null) ? piece : null;
    public Piece GetSelectedPiece() => m_selectedPiece;
}

public partial class Heightmap
{
    /// <summary>Whether the host's ground is cultivated at a point (the host cultivates).</summary>
    public static Func<Vector3, bool> CultivatedAt = _ => false;

    private static Heightmap s_terrain;

    /// <summary>The host's terrain: one heightmap under the whole flat world.</summary>
    private static Heightmap Terrain => s_terrain != null ? s_terrain : s_terrain = new GameObject("Terrain").AddComponent<Heightmap>();
}

public partial class WorldGenerator
{
    public Heightmap.Biome GetBiome(Vector3 point) => Heightmap.BiomeAt(point);
}

public partial class Plant : MonoBehaviour { }

public partial class Pickable
{
    public EffectList m_pickEffector = new();
}

public enum GlobalKeys { NoBuildCost, DungeonBuild }

public partial class ZoneSystem
{
    private readonly HashSet<GlobalKeys> m_globalKeys = new();
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);
    public void RemoveGlobalKey(GlobalKeys key) => m_globalKeys.Remove(key);
}

public partial class EnvMan
{
    /// <summary>The environment allows building inside (set by the host's environment).</summary>
    public bool m_interiorBuildingOverride;
    public bool CheckInteriorBuildingOverride() => m_interiorBuildingOverride;
}

public partial class Character
{
    /// <summary>Interiors (dungeons) lie high above the world.</summary>
    public static bool InInterior(Vector3 position) => position.y > 3000f;
}

/// <summary>A ward: enabled, it keeps everyone but its creator and the permitted out of its radius.</summary>
public partial class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new();
    public float m_radius = 10f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);
    public void SetEnabled(bool enabled) => m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled);

    public void AddPermitted(long playerID, string playerName)
    {
        ZDO zdo = m_nview.GetZDO();
        int n = zdo.GetInt("permitted");
        zdo.Set("pu_id" + n, playerID);
        zdo.Set("pu_name" + n, playerName);
        zdo.Set("permitted", n + 1);
    }

    public bool IsPermitted(long playerID)
    {
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < zdo.GetInt("permitted"); i++)
            if (zdo.GetLong("pu_id" + i) == playerID) return true;
        return false;
    }

    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return !m_allAreas.Any(a => a != null && a.IsEnabled() && a.IsInside(point, radius)
            && a.GetComponent<Piece>()?.GetCreator() != me && !a.IsPermitted(me));
    }
}

public partial class ShieldGenerator : MonoBehaviour
{
    public static readonly List<ShieldGenerator> m_instances = new();
    public float m_radius = 20f;
    private void Awake() => m_instances.Add(this);
    private void OnDestroy() => m_instances.Remove(this);
    public static bool IsInsideShield(Vector3 point) => m_instances.Any(s => s != null && Vector3.Distance(s.transform.position, point) < s.m_radius);
}

public partial class Location : MonoBehaviour
{
    public static readonly List<Location> m_allLocations = new();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;
    private void Awake() => m_allLocations.Add(this);
    private void OnDestroy() => m_allLocations.Remove(this);
    public static bool IsInsideNoBuildLocation(Vector3 point) =>
        m_allLocations.Any(l => l != null && l.m_noBuild && Utils.DistanceXZ(l.transform.position, point) < l.m_exteriorRadius);
}

/// <summary>A building piece's wear; demolished, it tells m_onDestroyed and leaves the world.</summary>
public partial class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public float m_health = 100f;
    public MaterialType m_materialType;
    public bool m_noRoofWear;
    public bool m_noSupportWear;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public GameObject[] m_fragmentRoots;
    public bool m_supports = true;
    public bool m_autoCreateFragments = true;
    public HitData.DamageModifiers m_damages;
    public EffectList m_hitEffect = new();
    public EffectList m_destroyedEffect = new();
    public EffectList m_switchEffect = new();
    public Action m_onDestroyed;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Demolished with the hammer by the owner.</summary>
    public void Remove(bool blockDrop = false)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) Destroy(null, blockDrop);
    }

    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (!blockDrop) GetComponent<Piece>()?.DropResources();
        m_onDestroyed?.Invoke();
        m_destroyedEffect?.Create(transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class ItemDrop
{
    /// <summary>A new item made in the world: it takes the world's level.</summary>
    public static void OnCreateNew(ItemData itemData) => itemData.m_worldLevel = Game.m_worldLevel;

    /// <summary>A new item made in the world as a drop; the flag is what one caller passes, and is
    /// not read.</summary>
    public static void OnCreateNew(ItemDrop item, bool flag = false)
    {
        OnCreateNew(item.m_itemData);
        item.Save();
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = stack;
        Save();
    }

    private void Save()
    {
        if (m_nview != null && m_nview.IsValid()) SaveToZDO(m_itemData, m_nview.GetZDO());
    }
}

public partial class Game
{
    public static float m_resourceRate = 1f;

    /// <summary>The world session starts (the host has set it up); plug-ins hook it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    public int ScaleDrops(GameObject drop, int amount) => Mathf.RoundToInt(amount * m_resourceRate);
}

public partial class ZRoutedRpc
{
    /// <summary>RPCs to a peer outside this process, as the network takes them away: (target, name, args).</summary>
    public readonly List<(long target, string name, object[] args)> Outbox = new();
}

public static partial class ZDOVars
{
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
}

public partial class Fermenter : MonoBehaviour { }
