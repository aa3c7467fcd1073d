// Stand-in for the game's parts the winemaker's table, its lore items and chest loot use: the
// hover and use interfaces, wards (PrivateArea access), chests (Container: the open request to
// its owner, the in-use state, its inventory), the inventory window that keeps an open chest in
// use, the world generator's biome, the menu, console and chat, the hotkey bar, item styles and
// MaterialMan's per-object material values, picking an item up with its message, and the
// inventory's older load path.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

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

public static partial class ZDOVars
{
    public static readonly int s_enabled = "enabled".GetStableHashCode();
}

/// <summary>A ward: inside its radius only its builder and the players it permits have access
/// while it is on.</summary>
public partial class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new();
    public float m_radius = 32f;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Piece m_piece;
    [NonSerialized] public readonly List<long> m_permitted = new();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);
    public void SetEnabled(bool enabled) => m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled);
    public bool IsPermitted(long playerID) => m_permitted.Contains(playerID);
    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        Player player = Player.m_localPlayer;
        long id = player != null ? player.GetPlayerID() : 0L;
        return !m_allAreas.Any(a => a != null && a.IsEnabled() && a.IsInside(point, radius)
            && !(a.m_piece != null && a.m_piece.IsCreator()) && !a.IsPermitted(id));
    }
}

/// <summary>A chest: using it asks its owner to open it; the owner hands over ownership and the
/// inventory window shows it, keeping it in use while open.</summary>
public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public bool m_checkGuardStone = true;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Inventory m_inventory;
    [NonSerialized] public bool m_inUse;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public bool IsOwner() => m_nview.IsOwner();
    public string GetHoverName() => m_name;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        if (!m_nview.IsOwner() || m_inUse == inUse) return;
        m_inUse = inUse;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return true;
        m_nview.InvokeRPC("RequestOpen", ((Player)character).GetPlayerID());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        if (IsInUse())
        {
            m_nview.InvokeRPC(uid, "OpenRespons", false);
            return;
        }
        m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "OpenRespons", true);
    }

    private void RPC_OpenRespons(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted) InventoryGui.instance.Show(this);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }
}

/// <summary>The inventory window: opened by the inventory key or a chest; while a chest is shown,
/// each frame keeps it in use; hiding releases it.</summary>
public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; internal set; }
    [NonSerialized] public Container m_currentContainer;
    [NonSerialized] public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_currentContainer = container;
        m_visible = true;
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (ZInput.GetButtonDown("Inventory"))
        {
            if (m_visible) Hide(); else Show(null);
        }
        UpdateContainer(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        if (!m_visible || m_currentContainer == null) return;
        if (m_currentContainer.IsOwner()) m_currentContainer.SetInUse(true);
        else Hide();
    }
}

public partial class WorldGenerator
{
    public static WorldGenerator instance { get; internal set; } = new();

    /// <summary>The biome of the host's map (Heightmap.BiomeAt) at a world point.</summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) =>
        Heightmap.BiomeAt(new Vector3(wx, 0f, wy));
}

/// <summary>The game's menu: the escape key shows it.</summary>
public partial class Menu : MonoBehaviour
{
    public static Menu instance { get; internal set; }
    [NonSerialized] public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() => m_visible = true;

    public void Hide() => m_visible = false;

    private void Update()
    {
        if (Player.m_localPlayer != null && !m_visible && ZInput.GetKeyDown(KeyCode.Escape)) Show();
    }
}

/// <summary>The developer console; the host opens it.</summary>
public partial class Console : MonoBehaviour
{
    public static Console instance { get; internal set; }
    [NonSerialized] public bool m_visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

/// <summary>The chat window; it has focus while the player types.</summary>
public partial class Chat : MonoBehaviour
{
    public static Chat instance { get; internal set; }
    [NonSerialized] public bool m_focus;
    private void Awake() => instance = this;
    public bool HasFocus() => m_focus;
}

/// <summary>The hotkey bar: each frame redraws its slot icons (nothing is drawn here).</summary>
public partial class HotkeyBar : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() => UpdateIcons(Player.m_localPlayer);

    public void UpdateIcons(Player player) { }
}

/// <summary>Sets an item model's style (its variant) on its material values.</summary>
public partial class ItemStyle : MonoBehaviour
{
    private static readonly int s_style = Shader.PropertyToID("_Style");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(int style) => MaterialMan.instance.SetValue(gameObject, s_style, (float)style);
}

/// <summary>Per-object material values, kept in the property blocks of the object's renderers.</summary>
public partial class MaterialMan
{
    public static MaterialMan instance { get; } = new();

    public void SetValue<T>(GameObject go, int nameID, T value)
    {
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
        {
            var block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            if (value is Color c) block.SetColor(nameID, c);
            else if (value is float f) block.SetFloat(nameID, f);
            else if (value is int i) block.SetFloat(nameID, i);
            r.SetPropertyBlock(block);
        }
    }
}

public partial class Character
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ShowPickupMessage(ItemDrop.ItemData item, int amount) =>
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());
}

public partial class Humanoid
{
    /// <summary>Picks a dropped item up into the inventory, with the pickup message.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !m_inventory.CanAddItem(drop.m_itemData)) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        int amount = item.m_stack;
        item.m_pickedUp = true;
        if (!m_inventory.AddItem(item)) return false;
        ShowPickupMessage(item, amount);
        ZNetScene.instance.Destroy(go);
        return true;
    }
}

public partial class ItemDrop : Hoverable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name;
        if (m_itemData.m_stack > 1) text += " x" + m_itemData.m_stack;
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }
}

public partial class Inventory
{
    /// <summary>The older load path, kept by the game beside Load(ZPackage).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg, bool oldFormat) => Load(pkg);
}
